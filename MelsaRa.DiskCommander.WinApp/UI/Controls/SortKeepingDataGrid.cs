/*
 * A DataGrid that keeps a separate sort for every row source and filters rows through an optional
 * callback, a trimmed quick-filter text and per-column value selections. It can also show the same
 * items as tiles in an overlay ListView, or as an embedded file preview, placed over it in the
 * parent panel. Sorting is stored in a weak table keyed by the rows' underlying source, with the
 * last stored sorting as the fallback for new sources, and is reapplied whenever ItemsSource
 * changes or ShowRows hands over new rows. With ReusesRows on, one ReusedRows collection stays the
 * ItemsSource and is refilled and reordered itself, instead of the view sorting it. PassesFilters
 * is the single predicate used by the default view, the grouped overlay view and the share-bar
 * maxima, so all three agree on which rows are shown.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using MelsaRa.DiskCommander.WinApp.Logic;
using MelsaRa.DiskCommander.WinApp.UI.Controls.ColumnFilter;

namespace MelsaRa.DiskCommander.WinApp.UI.Controls
{

    public class SortKeepingDataGrid : DataGrid
    {
        /// <summary>
        /// Sorting most recently written by StoreSorting. It is used for a source that has no entry
        /// of its own yet, so a newly opened source takes the order last chosen. The same list
        /// instance is also held in SortDescriptions.
        /// </summary>
        private List<SortDescription> LastSortDescription;
        /// <summary>
        /// Keyed by the rows' underlying source (SortOwner). ConditionalWeakTable does not keep its
        /// keys alive, so an entry disappears once nothing else references that source. Lists
        /// stored here are the ones later handed to ApplySort and ComparerFor.
        /// </summary>
        private readonly ConditionalWeakTable<object, List<SortDescription>> SortDescriptions = new ConditionalWeakTable<object, List<SortDescription>>();

        /// <summary>
        /// External row predicate; null lets every row pass. Assigning it changes nothing on screen
        /// by itself: RefreshFilter has to run so that BuildViewFilter picks it up.
        /// </summary>
        public Func<object, bool> FilterItemCallback;
        /// <summary>
        /// Holds either null or a trimmed, non-empty text. The setter below normalises the value,
        /// so whitespace-only text never reaches MatchesQuickFilter.
        /// </summary>
        private string _quickFilter;

        private Popup _columnFilterPopup;
        private ColumnFilterPopup _columnFilterContent;

        public string QuickFilter
        {
            get => _quickFilter;
            set
            {
                // Example: "  doc " is stored as "doc", and "   " or "" becomes null, which
                // switches the quick filter off.
                var normalized = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
                // Compares the normalised values ordinally, so changing "doc" to "doc " is a no-op
                // and does not refilter.
                if (string.Equals(_quickFilter, normalized, StringComparison.Ordinal)) return;
                _quickFilter = normalized;
                // Refiltering also refreshes the grouped overlay and recomputes the share maxima;
                // see RefreshFilter.
                RefreshFilter();
            }
        }

        public int TotalItemCount
        {
            get
            {
                // An ICollection source reports every row, including rows the filter hides.
                // Otherwise Items.Count is used, which counts only the rows the view lets through.
                if (ItemsSource is ICollection collection) return collection.Count;
                return Items.Count;
            }
        }

        /// <summary>
        /// Per-column value selections, looked up by each column's SortMemberPath. They are cleared
        /// whenever the grid moves to another source.
        /// </summary>
        public ColumnFilterState ColumnFilters { get; } = new ColumnFilterState();

        /// <summary>
        /// Sets the attached IsFilterActive flag on each column so that header templates can show
        /// whether a selection restricts that column. It runs after selections change, after
        /// columns change, on load, and after the filters are cleared.
        /// </summary>
        private void UpdateColumnFilterAdornments()
        {
            foreach (var column in Columns)
            {
                ColumnFilterProps.SetIsFilterActive(column, ColumnFilters.HasSelection(column.SortMemberPath));
            }
        }

        /// <summary>
        /// Handler for the OpenColumnFilter command, whose parameter is the clicked column header.
        /// One popup and one content control are created on first use and then reused for every
        /// column; only the shown definition and the anchor change.
        /// </summary>
        private void OnOpenColumnFilter(object sender, ExecutedRoutedEventArgs e)
        {
            if (e.Parameter is not DataGridColumnHeader header || header.Column == null) return;
            // The definition is built from every source row (SourceRows reads ItemsSource, not the
            // filtered view). If it comes back null, the method returns without marking the
            // command handled.
            var definition = ColumnFilters.GetOrCreate(header.Column.SortMemberPath, SourceRows());
            if (definition == null) return;

            if (_columnFilterContent == null)
            {
                _columnFilterContent = new ColumnFilterPopup
                {
                    // A selection changes which rows pass the filter. Columns whose
                    // value depends on the selection (the share bar reads every row's
                    // size) must be told, or they keep the picture of the last render.
                    SelectionChanged = OnColumnFilterSelectionChanged,
                };
            }
            // StaysOpen is false, so a click outside closes the popup on its own. The Closed
            // handler below is what clears the header's open flag in that case.
            if (_columnFilterPopup == null)
            {
                _columnFilterPopup = new Popup
                {
                    Child = _columnFilterContent,
                    StaysOpen = false,
                    AllowsTransparency = true,
                    Placement = PlacementMode.Bottom,
                };
                // Passing null clears IsDropDownOpen on every column, whatever closed the popup.
                _columnFilterPopup.Closed += (_, _) => SetColumnFilterDropDownOpen(null);
            }

            // Only this header is flagged as open; any previously flagged column is reset in the
            // same pass.
            SetColumnFilterDropDownOpen(header.Column);
            _columnFilterContent.Show(definition);
            // Anchors the popup under the element named "FilterButton" in the header's template.
            // If the template has no such element, or is not applied, the whole header is the
            // anchor.
            _columnFilterPopup.PlacementTarget = header.Template?.FindName("FilterButton", header) as UIElement ?? header;
            _columnFilterPopup.IsOpen = true;
            // Marking the command handled stops it from routing further up the tree.
            e.Handled = true;
        }

        /// <summary>
        /// At most one column ends up flagged, because every column is compared against openColumn;
        /// passing null leaves none flagged.
        /// </summary>
        private void SetColumnFilterDropDownOpen(DataGridColumn openColumn)
        {
            foreach (var column in Columns)
            {
                ColumnFilterProps.SetIsDropDownOpen(column, column == openColumn);
            }
        }

        private void OnColumnFilterSelectionChanged()
        {
            // The filter state is invalidated before the view refilters, and the header flags are
            // updated after the new selection is in effect.
            ColumnFilters.Invalidate();
            RefreshFilter();
            UpdateColumnFilterAdornments();
        }

        /// <summary>
        /// Returns the unfiltered rows as objects, or an empty sequence when there is no source.
        /// OfType also drops null entries.
        /// </summary>
        private IEnumerable<object> SourceRows()
        {
            if (ItemsSource == null) return Enumerable.Empty<object>();
            return ItemsSource.OfType<object>();
        }
        /// <summary>
        /// Parsed form of ShareValuePaths. While it is empty, UpdateShareReferences returns at once
        /// and the maxima are never computed.
        /// </summary>
        private string[] _shareValuePaths = Array.Empty<string>();
        /// <summary>
        /// Ensures that the static FileObject.ShareValuesInvalidated event gets this grid's handler
        /// at most once, however often the paths are reassigned.
        /// </summary>
        private bool _hookedShareInvalidation;

        /// <summary>
        /// Comma-separated property paths whose largest shown values the share
        /// bars compare against.
        /// </summary>
        public string ShareValuePaths
        {
            get => string.Join(',', _shareValuePaths);
            set
            {
                // Example: " Size, SizeOnDisk ,," yields ["Size", "SizeOnDisk"] because empty
                // entries are removed and entries are trimmed. The getter then returns
                // "Size,SizeOnDisk".
                _shareValuePaths = string.IsNullOrWhiteSpace(value)
                    ? Array.Empty<string>()
                    : value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                // The subscription is made only once some path exists. If the paths are later
                // cleared, the handler still runs, but UpdateShareReferences returns early.
                if (_shareValuePaths.Length > 0 && !_hookedShareInvalidation)
                {
                    _hookedShareInvalidation = true;
                    FileObject.ShareValuesInvalidated += OnShareValuesInvalidated;
                }
                UpdateShareReferences();
            }
        }

        /// <summary>
        /// Largest shown value per path. Tile share bars bind to it through an indexer path such as
        /// "[SizeOnDisk]".
        /// </summary>
        public ShareReferenceSet ShareReferences { get; } = new ShareReferenceSet();

        /// <summary>
        /// Recompute next turn, outside the handler: the handler may run on
        /// another thread, while the view reads ShareReferences continuously.
        /// </summary>
        private void OnShareValuesInvalidated(object sender, EventArgs e)
        {
            // Background priority lets pending input and rendering go first. Each invalidation
            // queues its own recomputation on the grid's dispatcher.
            Dispatcher.BeginInvoke(UpdateShareReferences, System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Computes, for each configured path, the largest value among the rows that currently pass
        /// every filter, and hands the whole set to ShareReferences. Rows come from RowsSource, so
        /// with reused rows the underlying source is scanned. Example: sizes 10, 40 and 25, with
        /// the 40 row filtered out, give 25. If RowsSource is not enumerable, every path reports 0.
        /// </summary>
        public void UpdateShareReferences()
        {
            if (_shareValuePaths.Length == 0) return;

            // Every configured path gets an entry, starting at 0, even when no row passes. That 0
            // is what Update receives for an empty or fully filtered list.
            var maxima = new Dictionary<string, double>(StringComparer.Ordinal);
            foreach (var path in _shareValuePaths) maxima[path] = 0;

            // Only what is shown. The largest visible value is what the fullest
            // bar represents; a filtered-away row is not on screen to compare with.
            if (RowsSource is IEnumerable rows)
            {
                // Property lookup per row is reflection. The rows are all the
                // same type, so resolve once per type.
                Type rowType = null;
                // One PropertyInfo slot and one running maximum per path, indexed the same way as
                // _shareValuePaths. The doubles start at 0, so values at or below 0 never raise a
                // maximum.
                var properties = new PropertyInfo[_shareValuePaths.Length];
                var largest = new double[_shareValuePaths.Length];

                foreach (var item in rows)
                {
                    // Skipped rows use the same PassesFilters predicate as the views, so the
                    // fullest bar matches the largest row on screen.
                    if (item == null || !PassesFilters(item)) continue;
                    // The lookup is redone whenever a row's type differs from the previous row's.
                    // A run of same-typed rows resolves each path only once.
                    if (item.GetType() != rowType)
                    {
                        rowType = item.GetType();
                        for (var i = 0; i < _shareValuePaths.Length; i++)
                        {
                            properties[i] = ShareReferenceSet.PropertyOf(rowType, _shareValuePaths[i]);
                        }
                    }
                    for (var i = 0; i < _shareValuePaths.Length; i++)
                    {
                        // ShareReferenceSet reads the value through the property resolved for this
                        // row's type; a value that does not exceed the running maximum is ignored.
                        var value = ShareReferenceSet.ReadValue(item, properties[i]);
                        if (value > largest[i]) largest[i] = value;
                    }
                }

                for (var i = 0; i < _shareValuePaths.Length; i++)
                {
                    // Copies the maxima into the dictionary only after the full pass, so Update
                    // never sees a partial result.
                    maxima[_shareValuePaths[i]] = largest[i];
                }
            }

            // The whole set is passed in one call, with all paths together.
            ShareReferences.Update(maxima);
        }
        /// <summary>
        /// Default sort: first column index 0 ascending, and no second key (-1). Sort with
        /// setDefault true overwrites these four fields; DefaultSorting and OnItemsSourceChanged
        /// use them for sources with no stored or last sorting.
        /// </summary>
        private int defaultColumnIndexFirst = 0;
        private int defaultColumnIndexSecond = -1;
        private ListSortDirection defaultSortDirectionFirst = ListSortDirection.Ascending;
        private ListSortDirection defaultSortDirectionSecond = ListSortDirection.Ascending;

        /// <summary>
        /// Prefix built up by consecutive type-ahead keystrokes. It is empty until the first
        /// search.
        /// </summary>
        private string LastSearchString = string.Empty;
        /// <summary>
        /// Caches the public "Name" property of each row type, including a null result for types
        /// without one. It is static, so all grids share it, and concurrent for that reason.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, PropertyInfo> NamePropertyCache = new();

        /// <summary>
        /// The constructor wires the column-filter command, the resource-based styles and the
        /// free-area click handling. The overlay and the preview are created later, because they
        /// need the parent panel.
        /// </summary>
        public SortKeepingDataGrid()
        {
            Loaded += OnControlLoaded;
            // A resource reference rather than a direct value, so the header style follows the
            // resource if it is replaced at runtime.
            SetResourceReference(ColumnHeaderStyleProperty, "SubtleDataGridColumnHeaderStyle");
            // Headers raise OpenColumnFilter, and it routes up to this binding.
            CommandBindings.Add(new CommandBinding(ColumnFilterCommands.OpenColumnFilter, OnOpenColumnFilter));
            ColumnFilterProps.SetAreColumnFiltersEnabled(this, true);

            // Columns added after construction, for example from markup, get the cell style and
            // the filter flags straight away. The handler also runs on removal and reset.
            Columns.CollectionChanged += (_, _) =>
            {
                ApplyCellStyle();
                UpdateColumnFilterAdornments();
            };

            // handledEventsToo makes the free-area check run even when the grid or a child has
            // already handled the mouse-down.
            AddHandler(UIElement.MouseDownEvent, new MouseButtonEventHandler(ActivateOnFreeArea), handledEventsToo: true);
        }

        /// <summary>
        /// Focuses the grid, or the overlay it is attached to, when the mouse goes down on empty
        /// space and focus is not already inside. It walks up from the clicked element; meeting a
        /// row, a header, a list item, a scrollbar or a text box on the way means the click belongs
        /// to that element, so focus is left alone.
        /// </summary>
        private static void ActivateOnFreeArea(object sender, MouseButtonEventArgs e)
        {
            if (sender is not Control control || control.IsKeyboardFocusWithin) return;
            if (e.OriginalSource is not DependencyObject start) return;

            // Non-Visual nodes such as text elements are stepped over through the logical tree,
            // because VisualTreeHelper.GetParent accepts only visuals. The walk stops at the
            // control itself or at the root.
            for (var node = start; node != null && node != control; node = node is Visual ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node))
            {
                if (node is DataGridRow or DataGridColumnHeader or ListBoxItem or System.Windows.Controls.Primitives.ScrollBar or System.Windows.Controls.Primitives.TextBoxBase)
                {
                    return;
                }
            }

            control.Focus();
        }

        internal bool FocusShownView()
        {
            // Focuses the overlay while it is visible, otherwise the grid, and returns whether
            // focus was taken. The embedded preview is not considered here.
            return _overlayListView is { IsVisible: true } overlay ? overlay.Focus() : Focus();
        }

        /// <summary>
        /// Stamps the cell style onto every column.
        /// </summary>
        private void ApplyCellStyle()
        {
            // If the resource cannot be found yet, nothing is stamped; OnControlLoaded and later
            // column changes try again.
            if (TryFindResource("SubtleDataGridCellStyle") is not Style cellStyle) return;
            foreach (var column in Columns)
            {
                // The same Style instance is shared by every column and replaces any cell style a
                // column had.
                column.CellStyle = cellStyle;
            }
        }

        private void OnControlLoaded(object sender, RoutedEventArgs e)
        {
            // A style set after the column template has been applied takes no
            // effect - the template does not re-read it. Resolved here, the cells
            // are stamped while the grid is turned on, and the first screenful
            // comes in with the right padding instead of catching up afterwards.
            ApplyCellStyle();
            // Header flags are set once columns and templates exist, for selections made before
            // loading.
            UpdateColumnFilterAdornments();

            // Started in a non-detail mode: the overlay or preview needs the parent panel, which
            // exists only once loaded.
            if (ViewMode != ViewMode.Details && (ViewMode == ViewMode.EmbeddedFullPreview ? _embeddedPreviewControl == null : _overlayListView == null))
            {
                // Only needed when the control or preview for the current mode is still missing: a
                // ViewMode set before loading found no parent Panel, so nothing was created then.
                SwitchViewMode(ViewMode);
            }
        }

        /// <summary>
        /// Creates the tile ListView as a sibling of the grid in the same parent Panel, with the
        /// same Grid cell and spans and one Z level above it. If the parent is not a Panel, nothing
        /// is created and _overlayListView stays null, so a tile mode then only hides the grid.
        /// </summary>
        private void InitializeOverlayView()
        {
            if (VisualTreeHelper.GetParent(this) is not Panel parent) return;

            _overlayListView = new ListView
            {
                SelectionMode = System.Windows.Controls.SelectionMode.Extended,
                Visibility = Visibility.Collapsed,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                Background = Background,
                BorderBrush = BorderBrush,
                BorderThickness = BorderThickness
            };
            // Recycling virtualization reuses item containers while scrolling, which matters for
            // large folders shown as tiles.
            VirtualizingPanel.SetIsVirtualizing(_overlayListView, true);
            VirtualizingPanel.SetVirtualizationMode(_overlayListView, VirtualizationMode.Recycling);

            // Placement is copied only when the parent is a Grid; other panels simply get the
            // overlay appended.
            if (parent is System.Windows.Controls.Grid)
            {
                var row = System.Windows.Controls.Grid.GetRow(this);
                var col = System.Windows.Controls.Grid.GetColumn(this);
                var rowSpan = System.Windows.Controls.Grid.GetRowSpan(this);
                var colSpan = System.Windows.Controls.Grid.GetColumnSpan(this);
                
                System.Windows.Controls.Grid.SetRow(_overlayListView, row);
                System.Windows.Controls.Grid.SetColumn(_overlayListView, col);
                System.Windows.Controls.Grid.SetRowSpan(_overlayListView, rowSpan);
                System.Windows.Controls.Grid.SetColumnSpan(_overlayListView, colSpan);
            }

            parent.Children.Add(_overlayListView);
            // One above the grid; the embedded preview uses +2, so it also covers the overlay.
            Panel.SetZIndex(_overlayListView, Panel.GetZIndex(this) + 1);

            // Mirrors the overlay selection into the grid's SelectedItems, so code that reads the
            // grid sees what is selected in the tiles. Ignored while SwitchViewMode restores the
            // overlay's selection, in Details mode, and while the overlay is hidden.
            _overlayListView.SelectionChanged += (s, e) =>
            {
                if (_restoringOverlaySelection || ViewMode == ViewMode.Details || _overlayListView.Visibility != Visibility.Visible)
                    return;

                // Batching makes the grid report the whole replacement as one selection change
                // rather than one per item.
                BeginUpdateSelectedItems();
                try
                {
                    SelectedItems.Clear();
                    foreach (var item in _overlayListView.SelectedItems)
                    {
                        SelectedItems.Add(item);
                    }
                }
                finally
                {
                    EndUpdateSelectedItems();
                }
            };

            // Keys and typed text go through the grid's own handlers, so shortcuts and type-ahead
            // work the same in tile modes.
            _overlayListView.PreviewKeyDown += ListView_PreviewKeyDown;
            _overlayListView.TextInput += ListView_TextInput;
            // Same free-area focusing as on the grid itself, applied to the overlay.
            _overlayListView.AddHandler(UIElement.MouseDownEvent, new MouseButtonEventHandler(ActivateOnFreeArea), handledEventsToo: true);

            try
            {
                // A missing resource leaves the ListView's default style.
                if (Application.Current.TryFindResource("NewListView") is Style lvStyle)
                {
                    _overlayListView.Style = lvStyle;
                }
            }
            catch { }

            Style baseItemStyle = null;
            try
            {
                baseItemStyle = Application.Current.TryFindResource("ListViewItemStyle") as Style;
            }
            catch { }

            // Based on the application's ListViewItemStyle when it exists (a null base otherwise).
            // The event setters in the style attach the mouse handlers to every container,
            // including recycled ones.
            var itemStyle = new Style(typeof(ListViewItem), baseItemStyle);
            itemStyle.Setters.Add(new EventSetter(Control.MouseDoubleClickEvent, new MouseButtonEventHandler(ListViewItem_MouseDoubleClick)));
            itemStyle.Setters.Add(new EventSetter(UIElement.MouseLeftButtonUpEvent, new MouseButtonEventHandler(ListViewItem_MouseLeftButtonUp)));
            itemStyle.Setters.Add(new EventSetter(UIElement.MouseRightButtonUpEvent, new MouseButtonEventHandler(ListViewItem_MouseRightButtonUp)));
            _overlayListView.ItemContainerStyle = itemStyle;
        }

        /// <summary>
        /// Creates the embedded preview the same way as the overlay, in the same cell and two Z
        /// levels above the grid. Its close request sets ViewMode back to Details, which runs
        /// SwitchViewMode through the property's change callback.
        /// </summary>
        private void InitializeEmbeddedPreviewControl()
        {
            if (VisualTreeHelper.GetParent(this) is not Panel parent) return;

            _embeddedPreviewControl = new EmbeddedFullPreviewControl
            {
                Visibility = Visibility.Collapsed,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };

            if (parent is System.Windows.Controls.Grid)
            {
                var row = System.Windows.Controls.Grid.GetRow(this);
                var col = System.Windows.Controls.Grid.GetColumn(this);
                var rowSpan = System.Windows.Controls.Grid.GetRowSpan(this);
                var colSpan = System.Windows.Controls.Grid.GetColumnSpan(this);
                
                System.Windows.Controls.Grid.SetRow(_embeddedPreviewControl, row);
                System.Windows.Controls.Grid.SetColumn(_embeddedPreviewControl, col);
                System.Windows.Controls.Grid.SetRowSpan(_embeddedPreviewControl, rowSpan);
                System.Windows.Controls.Grid.SetColumnSpan(_embeddedPreviewControl, colSpan);
            }

            parent.Children.Add(_embeddedPreviewControl);
            Panel.SetZIndex(_embeddedPreviewControl, Panel.GetZIndex(this) + 2);
            _embeddedPreviewControl.CloseRequested += (s, e) =>
            {
                ViewMode = ViewMode.Details;
            };
        }

        /// <summary>
        /// Loads the preview with the shown files only (folders excluded), in Items order, so the
        /// filter and sort apply. Start index: the selected item's position among the files, else
        /// that of the item at selectedIndex, else 0. Example: Items = [folder, a.txt, b.txt] with
        /// b.txt selected gives files [a.txt, b.txt] and index 1; with the folder selected, both
        /// lookups give -1 and Math.Max yields 0.
        /// </summary>
        private void UpdateEmbeddedPreviewFiles(int selectedIndex)
        {
            if (_embeddedPreviewControl == null) return;

            // Runs only for sources typed as FileObject sequences; otherwise the preview keeps
            // what it had.
            if (ItemsSource is IEnumerable<FileObject>)
            {
                var filesOnly = Items.OfType<FileObject>().Where(fileObject => fileObject.IsFile).ToList();
                var currentIndex = SelectedItem is FileObject selectedFile
                    ? filesOnly.IndexOf(selectedFile)
                    : -1;

                if (currentIndex < 0 && selectedIndex >= 0 && selectedIndex < Items.Count && Items[selectedIndex] is FileObject currentFile)
                {
                    currentIndex = filesOnly.IndexOf(currentFile);
                }

                _embeddedPreviewControl.LoadFiles(filesOnly, Math.Max(0, currentIndex));
            }
        }

        /// <summary>
        /// A double-click first makes sure the clicked tile is selected, so the forwarded handler
        /// acts on it rather than on an older selection.
        /// </summary>
        private void ListViewItem_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is ListViewItem item && !e.Handled)
            {
                if (!item.IsSelected)
                {
                    item.IsSelected = true;
                }
                // Forwards to an ancestor's method of this name, the same one the grid's rows
                // reach.
                InvokeParentEventHandler("BaseFilesControl_MouseDoubleClick", sender, e);
            }
        }

        private void ListViewItem_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Left-button release is forwarded without changing the selection.
            if (sender is ListViewItem && !e.Handled)
            {
                InvokeParentEventHandler("BaseFilesControl_MouseLeftButtonUp", sender, e);
            }
        }

        private void ListViewItem_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            // As with a double-click, a right-click selects an unselected tile first, so the
            // context action targets it.
            if (sender is ListViewItem item && !e.Handled)
            {
                if (!item.IsSelected)
                {
                    item.IsSelected = true;
                }
                InvokeParentEventHandler("DataGridRow_MouseRightButtonUp", sender, e);
            }
        }

        private void ListView_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Runs the grid's preview-key logic with the overlay's event args; a Handled flag set
            // there also stops the overlay's own handling.
            OnPreviewKeyDown(e);
        }

        private void ListView_TextInput(object sender, TextCompositionEventArgs e)
        {
            // Typed text runs the grid's type-ahead search; a match marks the event handled.
            if (!e.Handled && HandleTypeAhead(e.Text))
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Walks the visual ancestors of the grid and invokes the first instance method, public or
        /// not, that has the given name, passing the tile's sender and event args. The walk stops
        /// at the first match. If anything throws, a fresh MouseButtonEventArgs carrying the same
        /// routed event is raised from the grid instead.
        /// </summary>
        private void InvokeParentEventHandler(string methodName, object sender, RoutedEventArgs e)
        {
            try
            {
                DependencyObject parent = VisualTreeHelper.GetParent(this);
                while (parent != null)
                {
                    var method = parent.GetType().GetMethod(methodName, 
                        System.Reflection.BindingFlags.Public | 
                        System.Reflection.BindingFlags.NonPublic | 
                        System.Reflection.BindingFlags.Instance);
                    if (method != null)
                    {
                        method.Invoke(parent, new object[] { sender, e });
                        break;
                    }
                    parent = VisualTreeHelper.GetParent(parent);
                }
            }
            catch (Exception)
            {
                try
                {
                    if (e is System.Windows.Input.MouseButtonEventArgs mEvent)
                    {
                        var newEvent = new System.Windows.Input.MouseButtonEventArgs(mEvent.MouseDevice, mEvent.Timestamp, mEvent.ChangedButton)
                        {
                            RoutedEvent = e.RoutedEvent
                        };
                        RaiseEvent(newEvent);
                    }
                }
                catch { }
            }
        }
        /// <summary>
        /// Defaults to Details. WPF calls OnViewModeChanged only when the value actually changes,
        /// so setting the current mode again does nothing.
        /// </summary>
        public static readonly DependencyProperty ViewModeProperty =
            DependencyProperty.Register(nameof(ViewMode), typeof(ViewMode), typeof(SortKeepingDataGrid),
                new PropertyMetadata(ViewMode.Details, OnViewModeChanged));

        public ViewMode ViewMode
        {
            get => (ViewMode)GetValue(ViewModeProperty);
            set => SetValue(ViewModeProperty, value);
        }

        private static void OnViewModeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // The callback forwards the new mode to the instance that changed.
            if (d is SortKeepingDataGrid grid && e.NewValue is ViewMode newMode)
            {
                grid.SwitchViewMode(newMode);
            }
        }

        /// <summary>
        /// Creates the overlay or preview if needed, snapshots the selection, then makes exactly
        /// one of grid, overlay and preview visible. Details gets the selection back at once; a
        /// tile mode gets it later, on the dispatcher, together with the items. If the needed
        /// control could not be created (no Panel parent), the grid is hidden and nothing is shown
        /// in its place.
        /// </summary>
        private void SwitchViewMode(ViewMode newMode)
        {
            // The overlay is created for every mode except Details and EmbeddedFullPreview; the
            // preview only for EmbeddedFullPreview.
            if (_overlayListView == null && newMode != ViewMode.Details && newMode != ViewMode.EmbeddedFullPreview)
            {
                InitializeOverlayView();
            }

            if (_embeddedPreviewControl == null && newMode == ViewMode.EmbeddedFullPreview)
            {
                InitializeEmbeddedPreviewControl();
            }

            // A copy is needed because SelectedItems is live and is cleared and refilled further
            // down.
            var selectedItemsCopy = new List<object>();
            var currentIndex = SelectedIndex;
            if (SelectedItems != null)
            {
                foreach (var item in SelectedItems)
                {
                    selectedItemsCopy.Add(item);
                }
            }

            if (newMode == ViewMode.Details)
            {
                Visibility = Visibility.Visible;
                if (_overlayListView != null)
                {
                    _overlayListView.Visibility = Visibility.Collapsed;
                    // The hidden overlay is detached from the rows; it gets a source again on the
                    // next switch to a tile mode.
                    _overlayListView.ItemsSource = null;
                }
                if (_embeddedPreviewControl != null)
                {
                    _embeddedPreviewControl.Visibility = Visibility.Collapsed;
                }
            }
            else if (newMode == ViewMode.EmbeddedFullPreview)
            {
                Visibility = Visibility.Collapsed;
                if (_overlayListView != null)
                {
                    _overlayListView.Visibility = Visibility.Collapsed;
                    _overlayListView.ItemsSource = null;
                }
                if (_embeddedPreviewControl != null)
                {
                    _embeddedPreviewControl.Visibility = Visibility.Visible;
                    // The index captured before the switch is passed as a fallback for finding the
                    // start file.
                    UpdateEmbeddedPreviewFiles(currentIndex);
                }
            }
            else
            {
                Visibility = Visibility.Collapsed;
                if (_embeddedPreviewControl != null)
                {
                    _embeddedPreviewControl.Visibility = Visibility.Collapsed;
                }

                if (_overlayListView != null)
                {
                    // The panel and template for the mode are set before the overlay becomes
                    // visible, so its first layout already uses them.
                    ApplyListViewTemplate(newMode);
                    _overlayListView.Visibility = Visibility.Visible;

                    var itemsSource = ItemsSource;
                    var selectedCopy = selectedItemsCopy;
                    // The source and selection are captured now and handed over at Background
                    // priority, after the visibility change has taken effect.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // A later switch away from overlay mode, or a new source, makes
                        // this snapshot obsolete (tile clicks navigate to the target
                        // folder before this dispatched hand-off executes).
                        if (_overlayListView == null || _overlayListView.Visibility != Visibility.Visible || !ReferenceEquals(itemsSource, ItemsSource))
                        {
                            return;
                        }

                        // OverlaySource returns a grouped view when grouping is set, otherwise the
                        // source itself.
                        _overlayListView.ItemsSource = OverlaySource(itemsSource);
                        // The flag keeps the overlay's SelectionChanged handler from copying a
                        // half-restored selection back into the grid.
                        _restoringOverlaySelection = true;
                        try
                        {
                            _overlayListView.SelectedItems.Clear();
                            foreach (var item in selectedCopy)
                            {
                                _overlayListView.SelectedItems.Add(item);
                            }
                        }
                        finally
                        {
                            _restoringOverlaySelection = false;
                        }
                    }), System.Windows.Threading.DispatcherPriority.Background);
                }
            }

            // In Details the grid's selection is rewritten from the snapshot, batched so it
            // reports a single change.
            if (newMode == ViewMode.Details && SelectedItems != null)
            {
                BeginUpdateSelectedItems();
                try
                {
                    SelectedItems.Clear();
                    foreach (var item in selectedItemsCopy)
                    {
                        SelectedItems.Add(item);
                    }
                }
                finally
                {
                    EndUpdateSelectedItems();
                }
            }
        }

        /// <summary>
        /// Configures the overlay's panel, scrolling and item template for a tile mode. The numbers
        /// are the panel's per-item slot widths; any mode without an entry, including Details and
        /// the preview, falls back to 212 and gets no new template.
        /// </summary>
        private void ApplyListViewTemplate(ViewMode mode)
        {
            if (_overlayListView == null) return;

            double itemWidth = mode switch
            {
                ViewMode.SmallTiles => 212,
                ViewMode.MediumTiles => 232,
                ViewMode.LargeTiles => 292,
                ViewMode.LargePreview => 324,
                ViewMode.Icons => 140,
                _ => 212
            };

            // Grouping wants a panel that lays groups out one after another;
            // VirtualizingTilePanel continues them and draws each one's items
            // from where the previous group ended.
            if (_overlayGroupDescription != null)
            {
                // A WrapPanel with a fixed item width lays out the group containers one after
                // another. Grouped tiles lose virtualization, and CanContentScroll false makes
                // them scroll by pixels.
                var grouped = new FrameworkElementFactory(typeof(WrapPanel));
                grouped.SetValue(WrapPanel.ItemWidthProperty, itemWidth);
                _overlayListView.ItemsPanel = new ItemsPanelTemplate(grouped);
                ScrollViewer.SetCanContentScroll(_overlayListView, false);
                // The group style is added only once and stays in the collection afterwards.
                if (_overlayListView.GroupStyle.Count == 0)
                {
                    _overlayListView.GroupStyle.Add(new GroupStyle { ContainerStyle = TileGroupItemStyle });
                }
            }
            else
            {
                // Without grouping, the virtualizing tile panel scrolls by item, with
                // CanContentScroll true.
                var tilePanelFactory = new FrameworkElementFactory(typeof(VirtualizingTilePanel));
                tilePanelFactory.SetValue(VirtualizingTilePanel.ItemWidthProperty, itemWidth);
                _overlayListView.ItemsPanel = new ItemsPanelTemplate(tilePanelFactory);
                ScrollViewer.SetCanContentScroll(_overlayListView, true);
            }

            // With horizontal scrolling disabled, the panel gets the view's width and wraps within
            // it.
            _overlayListView.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled);
            _overlayListView.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Auto);

            DataTemplate template = mode switch
            {
                ViewMode.SmallTiles => CreateSmallTileTemplate(),
                ViewMode.MediumTiles => CreateMediumTileTemplate(),
                ViewMode.LargeTiles => CreateLargeTileTemplate(),
                ViewMode.LargePreview => CreateLargePreviewTemplate(),
                ViewMode.Icons => CreateIconTemplate(),
                _ => null
            };

            // A null template leaves whatever item template the overlay already had.
            if (template != null)
            {
                _overlayListView.ItemTemplate = template;
            }
        }
        /// <summary>
        /// Created lazily by InitializeOverlayView; it stays null when the grid has no Panel
        /// parent.
        /// </summary>
        private ListView _overlayListView;
        /// <summary>
        /// True only while SwitchViewMode writes the overlay's selection.
        /// </summary>
        private bool _restoringOverlaySelection;
        /// <summary>
        /// Created lazily for EmbeddedFullPreview mode, with the same parent condition as the
        /// overlay.
        /// </summary>
        private EmbeddedFullPreviewControl _embeddedPreviewControl;

        /// <summary>
        /// Grouped view over the current source, cached by OverlaySource. Cleared when the grouping
        /// changes or the source cannot be grouped.
        /// </summary>
        private ListCollectionView _groupedOverlayView;

        /// <summary>
        /// Backing field for OverlayGroupDescription; null means ungrouped tiles.
        /// </summary>
        private GroupDescription _overlayGroupDescription;

        /// <summary>
        /// Groups the overlay's tiles, exactly as the list's own grouping groups
        /// it. A ListView carries grouping in its view rather than in its panel,
        /// so the view is rebuilt from the items source when the description
        /// changes.
        /// </summary>
        public GroupDescription OverlayGroupDescription
        {
            get => _overlayGroupDescription;
            set
            {
                // Only a different instance counts as a change; an equal but separate description
                // still rebuilds the view.
                if (ReferenceEquals(_overlayGroupDescription, value)) return;
                _overlayGroupDescription = value;
                // Dropping the cached view forces OverlaySource to build a new one with the new
                // description.
                _groupedOverlayView = null;
                if (_overlayListView is { Visibility: Visibility.Visible })
                {
                    // Switching between grouped and ungrouped also swaps the panel type, so the
                    // template is reapplied before the source is reassigned.
                    ApplyListViewTemplate(ViewMode);
                    _overlayListView.ItemsSource = OverlaySource(ItemsSource);
                }
            }
        }

        /// <summary>
        /// Returns the source unchanged when there is no grouping, or when the source is not an
        /// IList, which ListCollectionView requires. Otherwise it returns a cached grouped view,
        /// rebuilt when the source instance changes. The new view gets the grid's current filter,
        /// so tiles show the same rows as the list.
        /// </summary>
        private IEnumerable OverlaySource(IEnumerable source)
        {
            if (_overlayGroupDescription == null || source is not IList list)
            {
                _groupedOverlayView = null;
                return source;
            }

            if (_groupedOverlayView == null || !ReferenceEquals(_groupedOverlayView.SourceCollection, source))
            {
                _groupedOverlayView = new ListCollectionView(list) { Filter = BuildViewFilter() };
                _groupedOverlayView.GroupDescriptions.Add(_overlayGroupDescription);
            }
            return _groupedOverlayView;
        }

        /// <summary>
        /// Brings the grouped overlay's filter in line with the grid's. Assigning a different
        /// predicate refreshes the view by itself. An equal one (PassesFilters is always the same
        /// method on the same grid, and such delegates compare equal) needs an explicit Refresh
        /// when the filter's inputs changed. Example: the quick filter going from "a" to "ab" keeps
        /// an equal delegate, so only refresh: true re-runs it.
        /// </summary>
        private void ApplyFilterToGroupedOverlay(Predicate<object> filter, bool refresh = false)
        {
            if (_groupedOverlayView == null) return;
            if (!Equals(_groupedOverlayView.Filter, filter))
            {
                _groupedOverlayView.Filter = filter;
            }
            else if (refresh)
            {
                _groupedOverlayView.Refresh();
            }
        }

        /// <summary>
        /// Loaded once per process, on the first grouped tile layout, and shared by every grid.
        /// </summary>
        private static ResourceDictionary _tileGroupResources;

        private static Style TileGroupItemStyle
        {
            get
            {
                // The relative pack URI points into the application's own assembly resources.
                _tileGroupResources ??= (ResourceDictionary)Application.LoadComponent(new Uri("/QuareTo;component/UI/Controls/TileGroupStyle.xaml", UriKind.Relative));
                return _tileGroupResources["TileGroupItemStyle"] as Style;
            }
        }

        // Share of the largest value shown, fed from ShareReferences, with its
        // reason as tooltip. Shown for folders that carry a share and for volume
        // roots (without tooltip); otherwise the bar takes whenAbsent, so a
        // hidden bar can keep its layout space.
        private FrameworkElementFactory CreateTileShareBar(double width, Thickness margin, Visibility whenAbsent)
        {
            // The bar is 6 units high and vertically centred; it gets a fixed width only when a
            // number is given.
            var bar = new FrameworkElementFactory(typeof(SizeShareControl));
            bar.SetValue(HeightProperty, 6.0);
            bar.SetValue(MarginProperty, margin);
            bar.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            // NaN leaves Width unset, so the bar stretches across the StackPanel it sits in.
            if (!double.IsNaN(width))
            {
                bar.SetValue(WidthProperty, width);
            }

            // The converter receives, in this order: the row's SizeOnDisk, the shown maximum for
            // SizeOnDisk from ShareReferences, the volume-or-subroot flag and the fill grade.
            var share = new MultiBinding { Converter = new ShareOfLargestConverter(), Mode = BindingMode.OneWay };
            share.Bindings.Add(new Binding("SizeOnDisk") { Mode = BindingMode.OneWay });
            share.Bindings.Add(new Binding("[SizeOnDisk]") { Source = ShareReferences, Mode = BindingMode.OneWay });
            share.Bindings.Add(new Binding("IsVolumeOrSubRoot") { Mode = BindingMode.OneWay });
            share.Bindings.Add(new Binding("FillGradeValue") { Mode = BindingMode.OneWay });
            bar.SetBinding(SizeShareControl.ShareProperty, share);

            // The style setter gives the default visibility, whenAbsent. The triggers override it;
            // for the same property, a later trigger wins over an earlier one.
            var style = new Style(typeof(SizeShareControl));
            style.Setters.Add(new Setter(VisibilityProperty, whenAbsent));
            style.Setters.Add(new Setter(SizeShareControl.DescriptionProperty, new Binding("SizeShareToolTip") { Mode = BindingMode.OneWay }));

            // Both conditions must hold: the row is not a file and its share is visible.
            var folderWithShare = new MultiDataTrigger();
            folderWithShare.Conditions.Add(new Condition(new Binding("IsFile") { Mode = BindingMode.OneWay }, false));
            folderWithShare.Conditions.Add(new Condition(new Binding("IsSizeShareVisible") { Mode = BindingMode.OneWay }, true));
            folderWithShare.Setters.Add(new Setter(VisibilityProperty, Visibility.Visible));
            style.Triggers.Add(folderWithShare);

            // Added after folderWithShare, so for a volume root its null description overrides the
            // tooltip binding even when the folder trigger also applies.
            var volumeRoot = new DataTrigger { Binding = new Binding("IsVolumeOrSubRoot") { Mode = BindingMode.OneWay }, Value = true };
            volumeRoot.Setters.Add(new Setter(VisibilityProperty, Visibility.Visible));
            volumeRoot.Setters.Add(new Setter(SizeShareControl.DescriptionProperty, null));
            style.Triggers.Add(volumeRoot);

            bar.SetValue(StyleProperty, style);
            return bar;
        }

        /// <summary>
        /// Small tile: a 200-wide Border with a 16-pixel icon, the trimmed name in the star column,
        /// and a 48-wide share bar on the right that collapses when absent.
        /// </summary>
        private DataTemplate CreateSmallTileTemplate()
        {
            var template = new DataTemplate();
            var root = new FrameworkElementFactory(typeof(Border));
            root.SetValue(MarginProperty, new Thickness(2));
            root.SetValue(Border.PaddingProperty, new Thickness(2));
            root.SetValue(WidthProperty, 200.0);
            root.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            root.SetValue(Border.BorderThicknessProperty, new Thickness(0));

            var grid = new FrameworkElementFactory(typeof(System.Windows.Controls.Grid));
            var col0 = new FrameworkElementFactory(typeof(ColumnDefinition));
            col0.SetValue(ColumnDefinition.WidthProperty, GridLength.Auto);
            var col1 = new FrameworkElementFactory(typeof(ColumnDefinition));
            col1.SetValue(ColumnDefinition.WidthProperty, new GridLength(1, GridUnitType.Star));
            var col2 = new FrameworkElementFactory(typeof(ColumnDefinition));
            col2.SetValue(ColumnDefinition.WidthProperty, GridLength.Auto);
            grid.AppendChild(col0);
            grid.AppendChild(col1);
            grid.AppendChild(col2);

            // Icon
            var icon = new FrameworkElementFactory(typeof(Image));
            icon.SetValue(WidthProperty, 16.0);
            icon.SetValue(HeightProperty, 16.0);
            icon.SetValue(System.Windows.Controls.Grid.ColumnProperty, 0);
            icon.SetValue(MarginProperty, new Thickness(0, 0, 5, 0));
            icon.SetValue(RenderOptions.BitmapScalingModeProperty, BitmapScalingMode.HighQuality);
            icon.SetBinding(Image.SourceProperty, new Binding("IconPath"));
            grid.AppendChild(icon);

            // Name
            var text = new FrameworkElementFactory(typeof(System.Windows.Controls.TextBlock));
            text.SetValue(System.Windows.Controls.Grid.ColumnProperty, 1);
            text.SetValue(System.Windows.Controls.TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            text.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            text.SetResourceReference(System.Windows.Controls.TextBlock.FontSizeProperty, "ContentTextFontSize");
            text.SetBinding(System.Windows.Controls.TextBlock.TextProperty, new Binding("Name"));
            grid.AppendChild(text);

            // Collapsed when absent, so a file's name takes the full remaining width.
            var bar = CreateTileShareBar(width: 48, margin: new Thickness(6, 0, 2, 0), whenAbsent: Visibility.Collapsed);
            bar.SetValue(System.Windows.Controls.Grid.ColumnProperty, 2);
            grid.AppendChild(bar);

            root.AppendChild(grid);
            template.VisualTree = root;
            return template;
        }


        /// <summary>
        /// Medium tile: a 220-wide Border with a 48-pixel medium thumbnail, then the name, the
        /// share bar and the size text stacked beside it.
        /// </summary>
        private DataTemplate CreateMediumTileTemplate()
        {
            var template = new DataTemplate();
            var root = new FrameworkElementFactory(typeof(Border));
            root.SetValue(MarginProperty, new Thickness(2));
            root.SetValue(Border.PaddingProperty, new Thickness(2));
            root.SetValue(WidthProperty, 220.0);
            root.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            root.SetValue(Border.BorderThicknessProperty, new Thickness(0));

            var grid = new FrameworkElementFactory(typeof(System.Windows.Controls.Grid));
            var col0 = new FrameworkElementFactory(typeof(ColumnDefinition));
            col0.SetValue(ColumnDefinition.WidthProperty, GridLength.Auto);
            var col1 = new FrameworkElementFactory(typeof(ColumnDefinition));
            col1.SetValue(ColumnDefinition.WidthProperty, new GridLength(1, GridUnitType.Star));
            grid.AppendChild(col0);
            grid.AppendChild(col1);

            // IconImage
            var icon = new FrameworkElementFactory(typeof(Image));
            icon.SetValue(WidthProperty, 48.0);
            icon.SetValue(HeightProperty, 48.0);
            icon.SetValue(System.Windows.Controls.Grid.ColumnProperty, 0);
            icon.SetValue(MarginProperty, new Thickness(0, 0, 8, 0));
            icon.SetValue(RenderOptions.BitmapScalingModeProperty, BitmapScalingMode.HighQuality);
            icon.SetBinding(Image.SourceProperty, new Binding("ThumbnailMedium"));
            grid.AppendChild(icon);

            // Stack
            var stack = new FrameworkElementFactory(typeof(StackPanel));
            stack.SetValue(System.Windows.Controls.Grid.ColumnProperty, 1);
            stack.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);

            var nameText = new FrameworkElementFactory(typeof(System.Windows.Controls.TextBlock));
            nameText.SetValue(System.Windows.Controls.TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            nameText.SetResourceReference(System.Windows.Controls.TextBlock.FontSizeProperty, "ContentTextFontSize");
            nameText.SetBinding(System.Windows.Controls.TextBlock.TextProperty, new Binding("Name"));
            stack.AppendChild(nameText);

            // Hidden rather than collapsed when absent, so the size text sits at the same height
            // on file and folder tiles.
            stack.AppendChild(CreateTileShareBar(width: double.NaN, margin: new Thickness(0, 3, 0, 2), whenAbsent: Visibility.Hidden));

            var detailText = new FrameworkElementFactory(typeof(System.Windows.Controls.TextBlock));
            detailText.SetResourceReference(System.Windows.Controls.TextBlock.FontSizeProperty, "ContentCaptionFontSize");
            detailText.SetBinding(System.Windows.Controls.TextBlock.TextProperty, new Binding("TileSizeText") { Mode = BindingMode.OneWay });
            stack.AppendChild(detailText);

            grid.AppendChild(stack);
            root.AppendChild(grid);
            template.VisualTree = root;
            return template;
        }


        /// <summary>
        /// Large tile: a 280-wide Border with a 96-pixel large thumbnail, and beside it the name,
        /// share bar, size, type name and modification date.
        /// </summary>
        private DataTemplate CreateLargeTileTemplate()
        {
            var template = new DataTemplate();
            var root = new FrameworkElementFactory(typeof(Border));
            root.SetValue(MarginProperty, new Thickness(2));
            root.SetValue(Border.PaddingProperty, new Thickness(2));
            root.SetValue(WidthProperty, 280.0);
            root.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            root.SetValue(Border.BorderThicknessProperty, new Thickness(0));

            var grid = new FrameworkElementFactory(typeof(System.Windows.Controls.Grid));
            var col0 = new FrameworkElementFactory(typeof(ColumnDefinition));
            col0.SetValue(ColumnDefinition.WidthProperty, GridLength.Auto);
            var col1 = new FrameworkElementFactory(typeof(ColumnDefinition));
            col1.SetValue(ColumnDefinition.WidthProperty, new GridLength(1, GridUnitType.Star));
            grid.AppendChild(col0);
            grid.AppendChild(col1);

            // IconImage
            var icon = new FrameworkElementFactory(typeof(Image));
            icon.SetValue(WidthProperty, 96.0);
            icon.SetValue(HeightProperty, 96.0);
            icon.SetValue(System.Windows.Controls.Grid.ColumnProperty, 0);
            icon.SetValue(MarginProperty, new Thickness(0, 0, 10, 0));
            icon.SetValue(RenderOptions.BitmapScalingModeProperty, BitmapScalingMode.HighQuality);
            icon.SetBinding(Image.SourceProperty, new Binding("ThumbnailLarge"));
            grid.AppendChild(icon);

            // Stack
            var stack = new FrameworkElementFactory(typeof(StackPanel));
            stack.SetValue(System.Windows.Controls.Grid.ColumnProperty, 1);
            stack.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);

            var nameText = new FrameworkElementFactory(typeof(System.Windows.Controls.TextBlock));
            nameText.SetValue(System.Windows.Controls.TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            nameText.SetResourceReference(System.Windows.Controls.TextBlock.FontSizeProperty, "ContentTextFontSize");
            nameText.SetBinding(System.Windows.Controls.TextBlock.TextProperty, new Binding("Name"));
            stack.AppendChild(nameText);

            // Collapsed when absent; here the size line moves up for tiles without a bar.
            stack.AppendChild(CreateTileShareBar(width: double.NaN, margin: new Thickness(0, 5, 0, 0), whenAbsent: Visibility.Collapsed));

            var sizeText = new FrameworkElementFactory(typeof(System.Windows.Controls.TextBlock));
            sizeText.SetValue(MarginProperty, new Thickness(0, 5, 0, 0));
            sizeText.SetResourceReference(System.Windows.Controls.TextBlock.FontSizeProperty, "ContentSmallTextFontSize");
            sizeText.SetBinding(System.Windows.Controls.TextBlock.TextProperty, new Binding("TileSizeText") { Mode = BindingMode.OneWay });
            stack.AppendChild(sizeText);

            var categoryText = new FrameworkElementFactory(typeof(System.Windows.Controls.TextBlock));
            categoryText.SetResourceReference(System.Windows.Controls.TextBlock.FontSizeProperty, "ContentSmallTextFontSize");
            categoryText.SetBinding(System.Windows.Controls.TextBlock.TextProperty, new Binding("FileTypeName"));
            stack.AppendChild(categoryText);

            var modifiedText = new FrameworkElementFactory(typeof(System.Windows.Controls.TextBlock));
            modifiedText.SetResourceReference(System.Windows.Controls.TextBlock.FontSizeProperty, "ContentSmallTextFontSize");
            // The converter is applied to ModifiedDate before display, so the shown text need not
            // be the raw date.
            modifiedText.SetBinding(System.Windows.Controls.TextBlock.TextProperty, new Binding("ModifiedDate") { Converter = new MelsaRa.DiskCommander.WinApp.Helpers.MinDateAsEmptyConverter() });
            stack.AppendChild(modifiedText);

            grid.AppendChild(stack);
            root.AppendChild(grid);
            template.VisualTree = root;
            return template;
        }


        /// <summary>
        /// Icon tile: a fixed 128 by 128 Border with a centred 96-pixel thumbnail and the name
        /// below it. The name wraps but is capped at 32 units high and trimmed.
        /// </summary>
        private DataTemplate CreateIconTemplate()
        {
            var template = new DataTemplate();
            var root = new FrameworkElementFactory(typeof(Border));
            root.SetValue(MarginProperty, new Thickness(2));
            root.SetValue(Border.PaddingProperty, new Thickness(2));
            root.SetValue(WidthProperty, 128.0);
            root.SetValue(HeightProperty, 128.0);
            root.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            root.SetValue(Border.BorderThicknessProperty, new Thickness(0));

            var stack = new FrameworkElementFactory(typeof(StackPanel));
            stack.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);

            var icon = new FrameworkElementFactory(typeof(Image));
            icon.SetValue(WidthProperty, 96.0);
            icon.SetValue(HeightProperty, 96.0);
            icon.SetValue(RenderOptions.BitmapScalingModeProperty, BitmapScalingMode.HighQuality);
            icon.SetBinding(Image.SourceProperty, new Binding("ThumbnailLarge"));
            stack.AppendChild(icon);

            var text = new FrameworkElementFactory(typeof(System.Windows.Controls.TextBlock));
            text.SetValue(System.Windows.Controls.TextBlock.TextAlignmentProperty, TextAlignment.Center);
            text.SetValue(System.Windows.Controls.TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            text.SetValue(System.Windows.Controls.TextBlock.TextWrappingProperty, TextWrapping.Wrap);
            text.SetValue(MaxHeightProperty, 32.0);
            text.SetValue(MarginProperty, new Thickness(0, 4, 0, 0));
            text.SetResourceReference(System.Windows.Controls.TextBlock.FontSizeProperty, "ContentTextFontSize");
            text.SetBinding(System.Windows.Controls.TextBlock.TextProperty, new Binding("Name"));
            stack.AppendChild(text);

            root.AppendChild(stack);
            template.VisualTree = root;
            return template;
        }

        /// <summary>
        /// Large preview tile: a 300 by 280 Border with the thumbnail scaled uniformly inside a
        /// framed 280 by 220 box, and the small icon with the semi-bold name below it.
        /// </summary>
        private DataTemplate CreateLargePreviewTemplate()
        {
            var template = new DataTemplate();
            var root = new FrameworkElementFactory(typeof(Border));
            root.SetValue(MarginProperty, new Thickness(8));
            root.SetValue(Border.PaddingProperty, new Thickness(10));
            root.SetValue(WidthProperty, 300.0);
            root.SetValue(HeightProperty, 280.0);
            root.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            root.SetValue(Border.BorderThicknessProperty, new Thickness(0));

            var stack = new FrameworkElementFactory(typeof(StackPanel));
            stack.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);

            var imageBorder = new FrameworkElementFactory(typeof(Border));
            imageBorder.SetValue(WidthProperty, 280.0);
            imageBorder.SetValue(HeightProperty, 220.0);
            // Fixed light-grey frame colours, independent of the theme resources used elsewhere.
            imageBorder.SetValue(Border.BackgroundProperty, new SolidColorBrush(System.Windows.Media.Color.FromRgb(240, 240, 240)));
            imageBorder.SetValue(Border.BorderBrushProperty, new SolidColorBrush(System.Windows.Media.Color.FromRgb(200, 200, 200)));
            imageBorder.SetValue(Border.BorderThicknessProperty, new Thickness(1));

            var icon = new FrameworkElementFactory(typeof(Image));
            icon.SetValue(MaxWidthProperty, 280.0);
            icon.SetValue(MaxHeightProperty, 220.0);
            icon.SetValue(Image.StretchProperty, Stretch.Uniform);
            icon.SetValue(RenderOptions.BitmapScalingModeProperty, BitmapScalingMode.HighQuality);
            icon.SetBinding(Image.SourceProperty, new Binding("ThumbnailLarge"));
            imageBorder.AppendChild(icon);

            stack.AppendChild(imageBorder);

            var infoStack = new FrameworkElementFactory(typeof(StackPanel));
            infoStack.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            infoStack.SetValue(MarginProperty, new Thickness(0, 8, 0, 0));
            infoStack.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);

            var infoIcon = new FrameworkElementFactory(typeof(Image));
            infoIcon.SetValue(WidthProperty, 16.0);
            infoIcon.SetValue(HeightProperty, 16.0);
            infoIcon.SetValue(MarginProperty, new Thickness(0, 0, 4, 0));
            infoIcon.SetBinding(Image.SourceProperty, new Binding("IconPath"));
            infoStack.AppendChild(infoIcon);

            var infoText = new FrameworkElementFactory(typeof(System.Windows.Controls.TextBlock));
            infoText.SetValue(System.Windows.Controls.TextBlock.TextAlignmentProperty, TextAlignment.Center);
            infoText.SetValue(System.Windows.Controls.TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            infoText.SetValue(MaxWidthProperty, 260.0);
            infoText.SetValue(System.Windows.Controls.TextBlock.FontWeightProperty, FontWeights.SemiBold);
            infoText.SetBinding(System.Windows.Controls.TextBlock.TextProperty, new Binding("Name"));
            infoStack.AppendChild(infoText);

            stack.AppendChild(infoStack);

            root.AppendChild(stack);
            template.VisualTree = root;
            return template;
        }

        /// <summary>
        /// The default view is shared by every control bound to the same collection, so sorts and
        /// filters set here apply there too.
        /// </summary>
        private ICollectionView SourceView => ItemsSource != null ? CollectionViewSource.GetDefaultView(ItemsSource) : null;

        /// <summary>
        /// Applies a sort list to a view: updates the header arrows, then live sorting, then either
        /// the typed comparer or plain SortDescriptions.
        /// </summary>
        private void ApplySort(ICollectionView view, IReadOnlyList<SortDescription> sorting)
        {
            // Header arrows are updated first, whichever branch below applies the order.
            ShowSortDirections(sorting);
            // A typed sort is applied as the view's custom sort; only when no
            // typed comparer can be built does the view sort by its plain
            // property path, which cannot coexist with the custom sort and so
            // clears it first.
            if (view is ListCollectionView listView)
            {
                // Live sorting is configured before the comparer is set, so it is already in place
                // when the view sorts.
                ApplyLiveSorting(listView, sorting);

                if (TypedSortComparer.TryCreate(sorting, out var comparer))
                {
                    listView.CustomSort = comparer;
                }
                else
                {
                    listView.CustomSort = null;
                    listView.SortDescriptions.Clear();
                    foreach (var sortDescription in sorting)
                    {
                        listView.SortDescriptions.Add(sortDescription);
                    }
                }
            }
            else
            {
                // Other view types get plain sort descriptions only, without live sorting or a
                // typed comparer.
                view.SortDescriptions.Clear();
                foreach (var sortDescription in sorting)
                {
                    view.SortDescriptions.Add(sortDescription);
                }
            }
        }

        /// <summary>
        /// Clears every column's arrow, then sets it for each sort key with a matching
        /// SortMemberPath. A key that matches no column changes no arrow; when two columns share a
        /// path, only the first gets it.
        /// </summary>
        private void ShowSortDirections(IReadOnlyList<SortDescription> sorting)
        {
            foreach (var column in Columns)
            {
                column.SortDirection = null;
            }

            foreach (var sortDescription in sorting)
            {
                var sortedColumn = Columns.FirstOrDefault(p => p.SortMemberPath == sortDescription.PropertyName);
                if (sortedColumn != null)
                {
                    sortedColumn.SortDirection = sortDescription.Direction;
                }
            }
        }

        /// <summary>
        /// Whether the view keeps its items sorted while the sorted properties
        /// change.
        /// </summary>
        public bool IsLiveSortingEnabled { get; set; }

        /// <summary>
        /// Does nothing when live sorting is off or the view cannot change it; settings made
        /// earlier stay as they are. Empty paths are dropped. The property list is rewritten only
        /// when it differs, and live sorting is on exactly when some path remains.
        /// </summary>
        private void ApplyLiveSorting(ListCollectionView listView, IReadOnlyList<SortDescription> sorting)
        {
            if (!IsLiveSortingEnabled || !listView.CanChangeLiveSorting) return;

            var propertyNames = sorting
                .Select(sortDescription => sortDescription.PropertyName)
                .Where(path => !string.IsNullOrEmpty(path))
                .ToList();

            if (!listView.LiveSortingProperties.SequenceEqual(propertyNames))
            {
                listView.LiveSortingProperties.Clear();
                foreach (var propertyName in propertyNames)
                {
                    listView.LiveSortingProperties.Add(propertyName);
                }
            }

            // An empty sort list turns live sorting off.
            listView.IsLiveSorting = propertyNames.Count > 0;
        }

        /// <summary>
        /// Resets the view to the stored order as plain SortDescriptions, removing any CustomSort
        /// first, because a custom sort leaves SortDescriptions empty. This lets base.OnSorting,
        /// which edits the view's SortDescriptions, start from the order the user sees.
        /// </summary>
        private void RestoreSortDescriptions(ICollectionView view)
        {
            if (view is ListCollectionView listView)
            {
                listView.CustomSort = null;
            }

            var sorting = CurrentSorting();
            view.SortDescriptions.Clear();
            // With nothing stored for any source, the view is left unsorted.
            if (sorting == null) return;

            foreach (var sortDescription in sorting)
            {
                view.SortDescriptions.Add(sortDescription);
            }
        }

        /// <summary>
        /// Returns the entry for the current owner, else the last stored sorting; null if there is
        /// neither.
        /// </summary>
        private List<SortDescription> CurrentSorting()
        {
            var owner = SortOwner;
            return owner != null && SortDescriptions.TryGetValue(owner, out var sorting)
                ? sorting
                : LastSortDescription;
        }

        /// <summary>
        /// Builds the sorting a header click asks for. Ascending toggles to descending, and
        /// descending or none to ascending. With Ctrl held the current keys are kept and the
        /// clicked key is replaced or appended; without Ctrl only the clicked key remains. Example:
        /// [Name asc], then Ctrl+click Size gives [Name asc, Size asc]; Ctrl+click Name again gives
        /// [Name desc, Size asc].
        /// </summary>
        private List<SortDescription> SortingAfterClick(DataGridColumn column)
        {
            var path = column.SortMemberPath;
            // A column without a sort path cannot be sorted this way; callers fall back to base
            // handling.
            if (string.IsNullOrEmpty(path)) return null;

            var sortDirection = column.SortDirection == ListSortDirection.Ascending
                ? ListSortDirection.Descending
                : ListSortDirection.Ascending;

            var sortDescriptions = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control && CurrentSorting() is { } current
                ? new List<SortDescription>(current)
                : new List<SortDescription>();

            var changedIndex = sortDescriptions.FindIndex(sortDescription => sortDescription.PropertyName == path);
            if (changedIndex >= 0)
            {
                sortDescriptions[changedIndex] = new SortDescription(path, sortDirection);
            }
            else
            {
                sortDescriptions.Add(new SortDescription(path, sortDirection));
            }

            return sortDescriptions;
        }

        /// <summary>
        /// Routes a header click along one of three paths. With no view, the base handles it. With
        /// reused rows shown, the rows reorder themselves. Otherwise base.OnSorting computes the
        /// new descriptions from the restored order, and ApplySort re-applies them with a typed
        /// comparer and live sorting before they are stored.
        /// </summary>
        protected override void OnSorting(DataGridSortingEventArgs eventArgs)
        {
            var view = SourceView;
            if (view == null)
            {
                base.OnSorting(eventArgs);
                return;
            }

            if (ShowsReusedRows(out var rows))
            {
                var sorting = SortingAfterClick(eventArgs.Column);
                // The background path applies only when a sorting exists and the rows accept its
                // comparer, which may be null.
                if (sorting != null && rows.SortsInBackground(ComparerFor(sorting)))
                {
                    // A sort is a full pass over every item - on a list holding a
                    // directory subtree that freezes the UI for seconds. The reused
                    // rows reorder themselves in the background, and the click is
                    // handled here.
                    eventArgs.Handled = true;
                    ShowSortDirections(sorting);
                    rows.Reorder(ComparerFor(sorting));
                    StoreSorting(sorting);
                    return;
                }

                // Fallback: the base computes the new keys on the view, and they are copied and
                // then removed from it, so only the reused rows order the items. The deferral is
                // disposed at the end of the method, so the view refreshes once.
                using var deferredRefresh = view.DeferRefresh();
                RestoreSortDescriptions(view);
                base.OnSorting(eventArgs);
                // Copied first, because SortDescriptions is live and is cleared on the next line.
                var fallback = new List<SortDescription>(view.SortDescriptions);
                view.SortDescriptions.Clear();
                ShowSortDirections(fallback);
                // ComparerFor may return null here as well; Reorder then receives null.
                rows.Reorder(ComparerFor(fallback));
                StoreSorting(fallback);
                return;
            }

            // Deferring refresh until the method ends turns restore, base sort and re-apply into
            // one re-sort.
            using var clickDeferredRefresh = view.DeferRefresh();
            RestoreSortDescriptions(view);
            base.OnSorting(eventArgs);
            // A copy, because ApplySort may clear the view's SortDescriptions when it sets a
            // custom sort.
            var sortDescriptions = new List<SortDescription>(view.SortDescriptions);
            ApplySort(view, sortDescriptions);
            StoreSorting(sortDescriptions);
        }

        /// <summary>
        /// Keeps everything tied to the source in step: clears column filters, hands the new source
        /// to a visible overlay and preview, installs the filter and the stored or default sort on
        /// the new view, empties reused rows that were left, and recomputes the share maxima.
        /// </summary>
        protected override void OnItemsSourceChanged(IEnumerable oldValue, IEnumerable newValue)
        {
            base.OnItemsSourceChanged(oldValue, newValue);

            // A column's set is a view onto *this* source; carrying it into
            // another one would filter. Dropped, with their drop-down trigger
            // turned out - a header stating a value no row carries is false.
            if (ColumnFilters.HasAnyActive)
            {
                ColumnFilters.Clear();
                UpdateColumnFilterAdornments();
            }

            // The overlay gets the new source at Background priority. The check inside skips the
            // update if the overlay was hidden or the source replaced again before it runs.
            if (_overlayListView is { Visibility: Visibility.Visible })
            {
                var itemsSource = newValue;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (_overlayListView != null && _overlayListView.Visibility == Visibility.Visible && ReferenceEquals(itemsSource, ItemsSource))
                    {
                        _overlayListView.ItemsSource = OverlaySource(itemsSource);
                    }
                }), System.Windows.Threading.DispatcherPriority.Background);
            }

            if (_embeddedPreviewControl is { Visibility: Visibility.Visible })
            {
                UpdateEmbeddedPreviewFiles(SelectedIndex);
            }

            // For reused rows only the filter is set on the view; the rows carry their own order.
            if (newValue is ReusedRows)
            {
                CollectionViewSource.GetDefaultView(newValue).Filter = BuildViewFilter();
            }
            else if (newValue != null)
            {
                var view = CollectionViewSource.GetDefaultView(newValue);
                // Example: returning to a folder sorted by Size descending finds that list in the
                // table; a folder seen for the first time takes LastSortDescription.
                var sortDescriptions = SortDescriptions.TryGetValue(newValue, out var previousSortDescriptions)
                    ? previousSortDescriptions
                    : LastSortDescription;

                using (view.DeferRefresh())
                {
                    view.Filter = BuildViewFilter();
                    if (sortDescriptions != null)
                    {
                        ApplySort(view, sortDescriptions);
                    }
                    else
                    {
                        // With nothing stored, the default columns are applied without overwriting
                        // the defaults. Sort stores its result, and CurrentSorting reads it back
                        // for the store below.
                        Sort(defaultColumnIndexFirst, defaultSortDirectionFirst, defaultColumnIndexSecond, defaultSortDirectionSecond, setDefault: false);
                        sortDescriptions = CurrentSorting();
                    }
                }

                if (sortDescriptions != null)
                {
                    StoreSorting(sortDescriptions);
                }
            }

            // When another source replaces the reused rows, they are emptied with Show(null, null,
            // false).
            if (oldValue is ReusedRows oldRows && !ReferenceEquals(newValue, oldRows))
            {
                // Dropping reused rows for a different source must not keep
                // serving - or appending recycled rows to - the old tree.
                oldRows.Show(null, null, false);
            }

            // The maxima are computed for the new rows and current filters.
            UpdateShareReferences();
        }

        /// <summary>
        /// Records a sorting for the current owner and as the last sorting. Remove then Add is
        /// needed because ConditionalWeakTable.Add throws for an existing key. With no owner,
        /// nothing is stored, not even LastSortDescription.
        /// </summary>
        private void StoreSorting(List<SortDescription> sorting)
        {
            var owner = SortOwner;
            if (owner == null) return;

            SortDescriptions.Remove(owner);
            SortDescriptions.Add(owner, sorting);
            LastSortDescription = sorting;
        }

        /// <summary>
        /// Sorts by column indexes; columnIndexSecond -1 means a single key. Example: Sort(2,
        /// Descending, 0) gives [column 2's path descending, column 0's path ascending]. With
        /// setDefault true the arguments also become the default for sources that have no sorting
        /// yet.
        /// </summary>
        public void Sort(int columnIndexFirst = 0, ListSortDirection sortDirectionFirst = ListSortDirection.Ascending, int columnIndexSecond = -1, ListSortDirection sortDirectionSecond = ListSortDirection.Ascending, bool setDefault = true)
        {
            if (setDefault)
            {
                defaultColumnIndexFirst = columnIndexFirst;
                defaultSortDirectionFirst = sortDirectionFirst;
                defaultColumnIndexSecond = columnIndexSecond;
                defaultSortDirectionSecond = sortDirectionSecond;
            }
            var columnFirst = Columns[columnIndexFirst];

            var sortDescriptions = new List<SortDescription> { new SortDescription(columnFirst.SortMemberPath, sortDirectionFirst) };
            if (columnIndexSecond != -1)
            {
                sortDescriptions.Add(new SortDescription(Columns[columnIndexSecond].SortMemberPath, sortDirectionSecond));
            }

            // With reused rows and either no source yet or the reused rows shown, the order goes
            // to the reused collection. A still-empty collection keeps the comparer for rows that
            // arrive later.
            if (ReusesRows && (ItemsSource == null || ShowsReusedRows(out _)))
            {
                // Items without sources sort the same way - the (possibly still
                // empty) reused collection does it once it holds some.
                ShowSortDirections(sortDescriptions);
                _reusedRows.Reorder(ComparerFor(sortDescriptions));
                // With no source at all, SortOwner is null, so StoreSorting keeps nothing; only
                // the arrows and the rows' comparer change.
                StoreSorting(sortDescriptions);
                return;
            }

            var view = SourceView;
            if (view == null)
            {
                // No view: only the header arrows change, and nothing is stored.
                ShowSortDirections(sortDescriptions);
                return;
            }

            using (view.DeferRefresh())
            {
                ApplySort(view, sortDescriptions);
            }
            StoreSorting(sortDescriptions);
        }

        /// <summary>
        /// Whether rows are kept in a collection of their own and rows whose file
        /// still exists are recycled into it. Starts with no collection of its own.
        /// </summary>
        public bool ReusesRows
        {
            // True while a reused collection exists, whether or not it is currently the
            // ItemsSource.
            get => _reusedRows != null;
            // Turning it on keeps an existing collection or creates one; turning it off drops the
            // collection but leaves ItemsSource as it is.
            set => _reusedRows = value ? _reusedRows ?? new ReusedRows() : null;
        }

        /// <summary>
        /// True only while the reused collection is exactly the ItemsSource. NotNullWhen tells the
        /// compiler that rows is not null on true.
        /// </summary>
        private bool ShowsReusedRows([NotNullWhen(true)] out ReusedRows rows)
        {
            rows = _reusedRows;
            return rows != null && ReferenceEquals(ItemsSource, rows);
        }

        /// <summary>
        /// Sorting is keyed by the underlying source, not by the reused collection, so each source
        /// shown through the same rows keeps its own order.
        /// </summary>
        private object SortOwner => RowsSource;

        /// <summary>
        /// With reused rows shown this is the source they were filled from, otherwise the
        /// ItemsSource itself.
        /// </summary>
        public IEnumerable RowsSource => ShowsReusedRows(out var reusedRows) ? reusedRows.Source : ItemsSource;

        /// <summary>
        /// Returns null when TypedSortComparer cannot build a comparer for the keys; Reorder and
        /// Show receive that null.
        /// </summary>
        private static IComparer ComparerFor(IReadOnlyList<SortDescription> sorting)
        {
            return TypedSortComparer.TryCreate(sorting, out var comparer) ? comparer : null;
        }

        private ReusedRows _reusedRows;

        /// <summary>
        /// Rebuilds the sort list from the stored default indices, in the same way Sort does.
        /// </summary>
        private List<SortDescription> DefaultSorting()
        {
            var sorting = new List<SortDescription> { new SortDescription(Columns[defaultColumnIndexFirst].SortMemberPath, defaultSortDirectionFirst) };
            if (defaultColumnIndexSecond != -1)
            {
                sorting.Add(new SortDescription(Columns[defaultColumnIndexSecond].SortMemberPath, defaultSortDirectionSecond));
            }
            return sorting;
        }


        /// <summary>
        /// Main way to show a source. Without reuse, or with a null source, it is a plain
        /// ItemsSource assignment. With reuse, the reused collection stays the ItemsSource and is
        /// refilled from the source using the sort known for that source. fillGradually is passed
        /// on to ReusedRows.Show.
        /// </summary>
        public void ShowRows(IEnumerable source, bool fillGradually = false)
        {
            var rows = _reusedRows;
            if (rows == null || source == null)
            {
                ItemsSource = source; // nothing to recycle into: normal binding
                return;
            }

            // Detours through another source (an item's preview, say) must come
            // back to the same rows rather than to stale bindings. Onto the
            // rows already shown the call is then free, so views may restate
            // their rows as often as they feel like.
            if (!ReferenceEquals(ItemsSource, rows))
            {
                ItemsSource = rows;
            }
            // Restating the same source ends here, before filters are cleared or selection is
            // left.
            if (ReferenceEquals(rows.Source, source))
            {
                return;
            }

            // A column's set belongs to the rows of that moment: carrying it
            // across navigations would filter by rows not shown. The box closes
            // with them - it would otherwise still state the old set.
            if (ColumnFilters.HasAnyActive)
            {
                ColumnFilters.Clear();
                UpdateColumnFilterAdornments();
            }

            var view = CollectionViewSource.GetDefaultView(rows);

            // Re-applied on every transfer, not only at the start: while the
            // collection is empty the view is never consulted, and a grid that
            // never showed it has nothing of ours on it at all - search results
            // and duplicate finds would then appear unfiltered. Set once, it
            // keeps serving whoever shows the rows next.
            var filter = BuildViewFilter();
            if (!Equals(view.Filter, filter))
            {
                view.Filter = filter;
            }
            // The grouped overlay gets the same predicate, without a forced refresh.
            ApplyFilterToGroupedOverlay(filter);

            // Precedence: the sorting stored for this source, else the last one chosen, else the
            // default columns.
            var sortDescriptions = SortDescriptions.TryGetValue(source, out var previousSortDescriptions)
                ? previousSortDescriptions
                : LastSortDescription ?? DefaultSorting();

            ShowSortDirections(sortDescriptions);
            // Selection and current cell are dropped before the rows change under them.
            LeaveRows();
            rows.Show(source, ComparerFor(sortDescriptions), fillGradually);
            // Stored after Show, because only then is SortOwner (rows.Source) the new source;
            // stored before, it would be keyed to the previous one.
            StoreSorting(sortDescriptions);
            if (_embeddedPreviewControl is { Visibility: Visibility.Visible })
            {
                UpdateEmbeddedPreviewFiles(SelectedIndex);
            }
            UpdateShareReferences();
        }

        /// <summary>
        /// The source went stale: an empty grid until new rows arrive - the next
        /// transfer's, or a plain ItemsSource assignment.
        /// </summary>
        public void DropRows()
        {
            // With reused rows shown, they are emptied but stay the ItemsSource, so the next
            // ShowRows refills them; otherwise the binding is simply cleared.
            if (ShowsReusedRows(out var rows))
            {
                LeaveRows();
                rows.Show(null, null, gradually: false);
                return;
            }

            ItemsSource = null;
        }

        /// <summary>
        /// Selection and editing refer to containers the next transfer detaches -
        /// what references indices into the old sources, like range selection,
        /// would land on unrelated rows once those shift.
        /// </summary>
        private void LeaveRows()
        {
            // The check avoids raising a selection change when nothing is selected.
            if (SelectedItems.Count > 0)
            {
                UnselectAll();
            }

            // The current cell is reset so it no longer refers to an item from the old rows.
            CurrentCell = default;

            // Only when focus sits inside a row container does it move to the grid itself; focus
            // elsewhere, for example in a header or filter box, stays put.
            if (IsKeyboardFocusWithin && Keyboard.FocusedElement is DependencyObject focused && ItemsControl.ContainerFromElement(this, focused) is DataGridRow)
            {
                Focus();
            }
        }

        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);

            // Recycled rows keep a DetailsPresenter with the content it was last
            // given - "show row details" toggled once would otherwise show the
            // previous item on every recycled row.
            if (element is DataGridRow row)
            {
                // Before the row's template is applied there are no visual children, so the lookup
                // yields null and nothing is changed.
                var details = DetailsPresenterOf(row);
                if (details != null && !ReferenceEquals(details.Content, row.Item))
                {
                    details.Content = row.Item;
                }
            }
        }

        /// <summary>
        /// Depth-first search of the row's visual tree for its details presenter. It does not
        /// descend into the cells presenter, and returns the first presenter found, or null.
        /// </summary>
        private static System.Windows.Controls.Primitives.DataGridDetailsPresenter DetailsPresenterOf(DependencyObject parent)
        {
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is System.Windows.Controls.Primitives.DataGridDetailsPresenter presenter)
                {
                    return presenter;
                }
                if (child is not System.Windows.Controls.Primitives.DataGridCellsPresenter)
                {
                    var nested = DetailsPresenterOf(child);
                    if (nested != null) return nested;
                }
            }
            return null;
        }

        /// <summary>
        /// Reinstalls the current filter on the source's default view, refreshes the grouped
        /// overlay with the same predicate, and recomputes the share maxima, which count only
        /// passing rows. Without a source it does nothing.
        /// </summary>
        public void RefreshFilter()
        {
            if (ItemsSource != null)
            {
                var view = CollectionViewSource.GetDefaultView(ItemsSource);
                if (view != null)
                {
                    view.Filter = BuildViewFilter();
                    ApplyFilterToGroupedOverlay(view.Filter, refresh: true);
                    UpdateShareReferences();
                }
            }
        }

        private Predicate<object> BuildViewFilter()
        {
            // With no filter the view must pass everything through.
            if (FilterItemCallback == null && _quickFilter == null && !ColumnFilters.HasAnyActive)
            {
                return null;
            }

            // The same method is returned each time; the resulting delegates compare equal, which
            // the Equals checks in ShowRows and ApplyFilterToGroupedOverlay rely on.
            return PassesFilters;
        }

        /// <summary>
        /// All three must hold and are checked in order with short-circuiting: callback, quick
        /// filter, column filters.
        /// </summary>
        private bool PassesFilters(object item) => (FilterItemCallback?.Invoke(item) ?? true) && MatchesQuickFilter(item) && MatchesColumnFilters(item);

        private bool MatchesColumnFilters(object item)
        {
            // Checked here so a row is not passed to ColumnFilters when no selection is active.
            if (!ColumnFilters.HasAnyActive) return true;
            return ColumnFilters.Passes(item);
        }

        /// <summary>
        /// Case-insensitive ordinal substring match on the row's name; example: "doc" matches
        /// "MyDocs.txt". FileObject rows are read directly, other types through reflection. A row
        /// without a readable string Name fails whenever a quick filter is set.
        /// </summary>
        private bool MatchesQuickFilter(object item)
        {
            if (_quickFilter == null) return true;

            string name = (item is FileObject fo) ? fo.Name : ReadNameForFilter(item);
            return name != null && name.Contains(_quickFilter, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the public Name property as a string, or null when the type has no such
        /// property, the value is not a string, or the getter throws.
        /// </summary>
        private static string ReadNameForFilter(object item)
        {
            var prop = NamePropertyCache.GetOrAdd(item.GetType(), static type => type.GetProperty("Name"));
            try
            {
                return prop?.GetValue(item) as string;
            }
            catch (Exception)
            {
                return null;
            }

        }

        // Type-ahead searching across the rows

        private static readonly TimeSpan TypeAheadTimeout = TimeSpan.FromSeconds(1);

        /// <summary>
        /// Time of the last type-ahead keystroke, in UTC; MinValue means no search has run yet.
        /// </summary>
        private DateTime LastSearchTimeStamp = DateTime.MinValue;

        protected override void OnTextInput(TextCompositionEventArgs e)
        {
            // The base sees the text first; type-ahead runs only for text it left unhandled.
            base.OnTextInput(e);
            if (!e.Handled && HandleTypeAhead(e.Text))
            {
                e.Handled = true;
            }
        }

        /// <summary>Selects the next row whose name starts with the typed prefix.</summary>
        internal bool HandleTypeAhead(string text)
        {
            // Empty text, as from some compositions, starts no search.
            if (string.IsNullOrEmpty(text)) return false;

            var typedChar = text[0];
            // Control characters are ignored. A space cannot start a search but can continue one,
            // so names such as "my file" can be typed.
            if (char.IsControl(typedChar) || (typedChar == ' ' && LastSearchString.Length == 0)) return false;

            var now = DateTime.UtcNow;
            // A keystroke within one second of the previous one extends the prefix. Example: "a"
            // and then "b" 0.4 s later search "ab"; "b" after 1.2 s starts over with "b".
            var continuesSearch = LastSearchTimeStamp > DateTime.MinValue && now - LastSearchTimeStamp < TypeAheadTimeout;

            LastSearchString = continuesSearch ? LastSearchString + typedChar : typedChar.ToString();
            LastSearchTimeStamp = now;

            // A continued word may still match the selected row; a new one
            // starts searching after it.
            var start = continuesSearch ? Math.Max(SelectedIndex, 0) : SelectedIndex + 1;

            // Example: with row 4 selected, a continued search starts at 4, so a row that still
            // matches stays selected; a new search starts at 5, so pressing the same letter
            // repeatedly steps through matches. With nothing selected (-1) both start at 0.
            var match = FindByPrefix(LastSearchString, start);
            if (match == null && LastSearchString.Length > 1)
            {
                // Nothing matches the word any more: type it afresh instead.
                LastSearchString = typedChar.ToString();
                // Example: typing "aa" quickly where no name starts with "aa" falls back to a
                // fresh "a" search after the selected row, so repeating a letter cycles through
                // the rows starting with it.
                match = FindByPrefix(LastSearchString, SelectedIndex + 1);
            }

            if (match == null) return false;

            // The current cell is moved as well, so arrow keys continue from the match.
            SelectedItem = match;
            ScrollIntoView(match);
            MakeCurrentCell(match);
            return true;
        }

        /// <summary>
        /// Scans Items (the filtered, sorted view) once, wrapping around from start. Example: with
        /// 10 items and start 8 it checks 8, 9, 0 through 7. Rows without a Name fall back to
        /// ToString. The comparison is a culture-aware, case-insensitive prefix match.
        /// </summary>
        private object FindByPrefix(string prefix, int start)
        {
            var count = Items.Count;
            if (count == 0) return null;
            // A negative start, as with nothing selected, begins at the first row.
            if (start < 0) start = 0;

            for (var offset = 0; offset < count; offset++)
            {
                var candidate = Items[(start + offset) % count];
                if (candidate == null) continue;

                var name = ReadNameForFilter(candidate) ?? candidate.ToString();
                if (name != null && name.StartsWith(prefix, StringComparison.CurrentCultureIgnoreCase))
                {
                    return candidate;
                }
            }

            return null;
        }

        private void MakeCurrentCell(object item)
        {
            // Keeps the current column; otherwise it takes the first visible column. With no
            // visible column the current cell is left unchanged.
            var column = CurrentColumn ?? Columns.FirstOrDefault(p => p.Visibility == Visibility.Visible);
            if (column != null)
            {
                CurrentCell = new DataGridCellInfo(item, column);
            }
        }
    
        public bool IsSelectedItemFileObject
        {
            get
            {
                // Only the first selected item is checked, so a selection starting with a
                // FileObject counts as FileObject throughout.
                return SelectedItems != null && SelectedItems.Count > 0 && SelectedItems[0] is FileObject;
            }
        }

        public FileObjectCollection SelectedItemsClean
        {
            get
            {
                // A new collection on every read. It leaves out entries flagged as root or subroot
                // and is empty unless IsSelectedItemFileObject holds.
                var clean = new FileObjectCollection();
                if (IsSelectedItemFileObject)
                {
                    foreach (FileObject fo in SelectedItems)
                    {
                        if (!fo.IsSubRoot && !fo.IsRoot) clean.Add(fo);
                    }
                }
                return clean;
            }
        }
    }
}
