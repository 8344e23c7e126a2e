using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using MelsaRa.DiskCommander.WinApp.Logic;
using MelsaRa.DiskCommander.WinApp.Main;
using static MelsaRa.DiskCommander.WinApp.Main.Content;
using MelsaRa.DiskCommander.WinApp.UI.Controls;
using MelsaRa.DiskCommander.WinApp.UI.ContextMenus;
using MelsaRa.DiskCommander.WinApp.Logic.Marking;
using MelsaRa.Shared.Lib.Base;


namespace MelsaRa.DiskCommander.WinApp.UI.MainControls
{
    /// <summary>
    /// Base for the file list pages. It keeps a grid's rows, a tri-state "mark all" header, the
    /// quick filter and the in-place rename together. Derived pages assign SortKeepingDataGrid and
    /// MarkAllCheckBox after InitializeComponent; until then every member falls back to null, zero
    /// or no-op.
    /// </summary>
    public class BaseFilesControl : BaseControl, IRowFilterablePage
    {
        protected SortKeepingDataGrid? SortKeepingDataGrid;
        protected CheckBox? MarkAllCheckBox;
        private bool _isUpdatingHeader;

        // The mark state changed while this page was not visible. The recomputation is deferred until
        // the page is shown again.
        private bool _markStateStale;

        public IEnumerable? GetItemsSource => SortKeepingDataGrid?.ItemsSource;
        public int ItemsCount => SortKeepingDataGrid?.Items.Count ?? 0;

        // Internal accessor to the grid holding the rows of this page.
        internal SortKeepingDataGrid? ListGrid => SortKeepingDataGrid;

        public BaseFilesControl()
        {
            // The handler is attached to a shared instance and never detached here, so the set
            // holds a reference to every page created.
            MarkedSet.Instance.Changed += MarkedSet_Changed;

            IsVisibleChanged += BaseFilesControl_IsVisibleChanged;
        }

        public void ApplyQuickFilter(string text)
        {
            if (SortKeepingDataGrid != null)
                SortKeepingDataGrid.QuickFilter = text;
        }

        public string? QuickFilterText => SortKeepingDataGrid?.QuickFilter;

        public bool IsQuickFilterActive => !string.IsNullOrEmpty(SortKeepingDataGrid?.QuickFilter);
        public int QuickFilterVisibleCount => SortKeepingDataGrid?.Items.Count ?? 0;
        public int QuickFilterTotalCount => SortKeepingDataGrid?.TotalItemCount ?? 0;

        void IRowFilterablePage.ApplyRowFilter(string term) => ApplyQuickFilter(term);
        /// <summary>
        /// The null-forgiving operator only silences the compiler; with no grid this still yields
        /// null.
        /// </summary>
        string IRowFilterablePage.RowFilter => QuickFilterText!;
        int IRowFilterablePage.FilteredRowCount => QuickFilterVisibleCount;
        int IRowFilterablePage.TotalRowCount => QuickFilterTotalCount;
        /// <summary>
        /// A page with no rows at all cannot be filtered, even when a filter would match nothing
        /// anyway.
        /// </summary>
        bool IRowFilterablePage.CanFilterRows => QuickFilterTotalCount > 0;

        protected void BaseFilesControl_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            OpenFileOrFolderInList(SortKeepingDataGrid);
            e.Handled = true;
        }

        protected void BaseFilesControl_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (MainWindow.Instance != null)
                MainWindow.Instance.DiskCommanderContent.SelectedFolderSource = SelectedFolderSourceType.DataGrid;

            MainWindow.Instance?.UpdateContent(UpdateContentFlags.StatusBar|UpdateContentFlags.Navigation);
        }

        private void BaseFilesControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // F2 starts the in-place rename for a single selected row.
            if (e.Key == Key.F2 && !e.Handled)
            {
                // Rename needs exactly one selection; with several rows selected, F2 falls through
                // to the shared key handling below.
                if (SortKeepingDataGrid?.SelectedItems?.Count == 1 &&
                    SortKeepingDataGrid.SelectedItem is { } selectedItem)
                {
                    // ContainerFromItem returns null for a row scrolled out of a virtualized grid,
                    // and then no rename starts.
                    if (SortKeepingDataGrid.ItemContainerGenerator.ContainerFromItem(selectedItem) is DataGridRow row)
                    {
                        StartInplaceRename(row);
                        e.Handled = true;
                        return;
                    }
                }
            }

            // Every key except a handled F2 reaches the shared handler before the navigation
            // checks run.
            MainWindow.Instance?.DiskCommanderContent.HandlePreviewKeyDown(SelectedItems, e);

            // This range relies on the Key enum keeping Space, PageUp, PageDown, End, Home, Left,
            // Up, Right and Down in consecutive order.
            var navigationKeyLowBoundary = Key.Space; // Space, PageUp, PageDown, End, Home and the arrow keys
            var navigationKeyHighBoundary = Key.Down; // See above
            var key = e.Key;

            if (key >= navigationKeyLowBoundary && key <= navigationKeyHighBoundary)
            {
                // Deferred at Input priority so the grid has moved its selection before the status
                // bar and navigation read it.
                Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(()=>
                {
                    MainWindow.Instance?.UpdateContent(UpdateContentFlags.StatusBar|UpdateContentFlags.Navigation);
                }));
                // Navigation keys return early, so the Ctrl+A check below never sees them.
                return;
            }

            if ((e.Key == Key.A && Keyboard.Modifiers == ModifierKeys.Control)) // ctrl+a
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(()=>
                {
                    MainWindow.Instance?.UpdateContent(UpdateContentFlags.StatusBar|UpdateContentFlags.Navigation);
                }));
            }
        }

        protected void BaseFilesControl_PreviewMouseLeftButtonDown_Container(object sender, MouseButtonEventArgs e)
        {
            // A click outside the control being edited moves focus to the grid, which ends the
            // edit through the control's own focus handling.
            if (CurrentEditingControl != null && e.OriginalSource is DependencyObject source)
                if (FindVisualParent<FileNameControl>(source) != CurrentEditingControl && SortKeepingDataGrid != null)
                    SortKeepingDataGrid.Focus();
        }

        private void OpenFileOrFolderInList(DataGrid? selectedDataGrid)
        {
            // SelectedIndex is -1 when nothing is selected.
            if (selectedDataGrid == null || selectedDataGrid.SelectedIndex <= -1) return;

            var fileObject = selectedDataGrid.SelectedItem as FileObject;
            MainWindow.Instance?.DiskCommanderContent.OpenFileOrFolderInList(fileObject, SelectedFolderSourceType.DataGrid);
        }
        
        private void BaseFilesControl_DataGrid_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is not DataGrid dataGrid) return;
            // The menu is rebuilt on every right-click, so it reflects the current selection.
            dataGrid.ContextMenu = MainWindow.Instance?.DiskCommanderContent.Menus.GetContextMenu(ContextMenuType.DataGrid, null);
        }
        
        protected void SetItemSource(IEnumerable? fileObjectCollection, int columnIndexFirst = 0, ListSortDirection listSortDirectionFirst = ListSortDirection.Ascending, int columnIndexSecond = -1, ListSortDirection listSortDirectionSecond = ListSortDirection.Ascending, bool fillGradually = false)
        {
            if (SortKeepingDataGrid != null)
            {
                if (fileObjectCollection != null)
                {
                    // Derived pages may reshape the collection, for example by trimming it to a
                    // top ten, before it is shown.
                    var foCollection = GetFileObjectCollection(fileObjectCollection);

                    // set first sort option when switching to datagrid
                    if (FirstSort)
                    {
                        FirstSort = false;
                        // The initial sort is applied once per control instance; later calls keep
                        // whatever sort the user chose.
                        SortKeepingDataGrid.Sort(columnIndexFirst, listSortDirectionFirst, columnIndexSecond, listSortDirectionSecond, true);
                    }

                    // A grid that reuses rows would otherwise leave an open editor bound to a row
                    // that now shows a different item. The edit is kept when the same collection
                    // is shown again.
                    if (SortKeepingDataGrid.ReusesRows && !ReferenceEquals(SortKeepingDataGrid.RowsSource, foCollection))
                        CancelInplaceRename();

                    SortKeepingDataGrid.ShowRows(foCollection, fillGradually);
                    SortKeepingDataGrid.UpdateShareReferences();
                }
                else
                    SortKeepingDataGrid.ItemsSource = null;
            }
        }

        // First toggle is set to true to get the filter and sorting set once
        bool FirstSort = true;

        public virtual void UpdateMarkAllCheckBox()
        {
            if (MarkAllCheckBox == null) return;

            // The flag stops the Checked and Unchecked handlers from treating this programmatic
            // assignment as a user click.
            _isUpdatingHeader = true;
            try
            {
                MarkAllCheckBox.IsChecked = AggregateMarkState(SortKeepingDataGrid?.Items);
            }
            finally
            {
                _isUpdatingHeader = false;
            }
        }

        // Tri-state for a header over the rows currently displayed: unchecked when there are no rows, otherwise
        // the common mark state of all file and type rows, or indeterminate when they differ.
        protected static bool? AggregateMarkState(ItemCollection? rows)
        {
            // An empty grid reports false rather than null, so the header shows unchecked.
            if (rows == null || rows.Count == 0) return false;

            bool? aggregate = false;
            bool first = true;
            foreach (var item in rows)
            {
                bool? state;
                if (item is FileObject file)
                    state = file.Marked;
                else if (item is FileObjectType type)
                    state = type.Marked;
                else
                    continue;

                if (first) { aggregate = state; first = false; continue; }
                // Example: rows marked true, true and false give null as soon as the false row is
                // reached. Rows that are neither files nor types are ignored.
                if (aggregate != state) return null;
            }
            // When every row was of another type, the initial false is returned.
            return aggregate;
        }

        protected void MarkedHeader_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            // Only a real user toggle marks or unmarks the rows.
            if (!_isUpdatingHeader)
                MainWindow.Instance?.DiskCommanderContent.MarkAllRows(SortKeepingDataGrid, true);
        }

        protected void MarkedHeader_Unchecked(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!_isUpdatingHeader)
                MainWindow.Instance?.DiskCommanderContent.MarkAllRows(SortKeepingDataGrid, false);
        }

        private void MarkedSet_Changed(object? sender, MarkedSetChangedEventArgs e)
        {
            if (!Dispatcher.CheckAccess())
            {
                // Change events raised off the UI thread are marshalled here, because the handling
                // touches grid items and the checkbox.
                Dispatcher.BeginInvoke(() => OnMarkedSetChanged(e));
                return;
            }

            OnMarkedSetChanged(e);
        }

        // Apply a mark change now if this page is on screen, otherwise remember it and apply it on IsVisibleChanged.
        private void OnMarkedSetChanged(MarkedSetChangedEventArgs e)
        {
            if (!IsVisible)
            {
                // One flag is enough because showing the page again rereads every row, whatever
                // the pending changes were.
                _markStateStale = true;
                return;
            }

            // AffectsDescendants decides whether the file rows reread their state; the type rows
            // and the header are always refreshed.
            RefreshMarkState(e.AffectsDescendants);
        }

        // Notify the type rows, and the file rows too when rereadRows is set, then recompute the header checkbox.
        protected void RefreshMarkState(bool rereadRows)
        {
            if (SortKeepingDataGrid != null)
            {
                foreach (var item in SortKeepingDataGrid.Items)
                {
                    // Type rows are always notified because their state is derived from the rows
                    // they group.
                    if (item is FileObjectType type)
                        type.NotifyMarkedChanged();
                    else if (rereadRows && item is FileObject file)
                        file.NotifyMarkedChanged();
                }
            }

            UpdateMarkAllCheckBox();
        }

        private void BaseFilesControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsVisible && _markStateStale)
            {
                _markStateStale = false;
                // Background priority lets the page finish its layout before all rows are
                // notified.
                Dispatcher.BeginInvoke(() =>
                {
                    // The page may have been hidden again before this ran; keep the state stale then.
                    if (IsVisible)
                        RefreshMarkState(true);
                    else
                        _markStateStale = true;
                }, DispatcherPriority.Background);
            }
        }

        // in-place rename of selected row in datagrid
        protected void InitializeInplaceRenameSupport()
        {
            // PreviewMouseLeftButtonDown lets us read the click before the grid's own selection logic runs.
            if (SortKeepingDataGrid != null)
                SortKeepingDataGrid.PreviewMouseLeftButtonDown += DataGrid_PreviewMouseLeftButtonDown;
        }

        /// <summary>A second click on the same row within this time is treated as a double click, not as a rename.</summary>
        private const int DoubleClickMilliseconds = 500;


        // Tracks the previous mouse click for the rename timing
        private DateTime LastClickTime = DateTime.MinValue;
        /// <summary>
        /// LastClickedRow and LastClickTime together detect a slow second click; both are reset
        /// once the selection is no longer a single row.
        /// </summary>
        private DataGridRow? LastClickedRow = null;
        private FileNameControl? CurrentEditingControl = null;

        /// <summary>
        /// Watches for a slow second click on an already-selected row (ie. real second click after first, not a double click)
        /// This starts the in-place rename
        /// </summary>
        private void DataGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only row clicks count — column header clicks and the empty area below the rows must not arm the rename.
            if (e.OriginalSource is not DependencyObject source) return;
            // Clicks on headers or on the empty area below the rows have no DataGridRow parent.
            var row = FindVisualParent<DataGridRow>(source);
            if (row == null) return;

            // Clicks on a checkbox inside the row keep their own toggle handling.
            if (FindVisualParent<CheckBox>(source) != null) return;

            // A rename only starts from a second click on an already selected row that comes later than
            // DoubleClickMilliseconds after the previous click on that same row.
            if (row.IsSelected && SortKeepingDataGrid?.SelectedItems?.Count == 1)
            {
                var now    = DateTime.Now;
                // The first tracked click is measured against DateTime.MinValue, which gives a
                // huge span, but LastClickedRow is still null then, so no rename starts.
                var clickTimeSpan = now - LastClickTime;

                // track last click and last time
                if (ReferenceEquals(LastClickedRow, row) &&
                    clickTimeSpan.TotalMilliseconds > DoubleClickMilliseconds)
                {
                    // Marking the event handled keeps the grid from processing this click as a
                    // selection change.
                    StartInplaceRename(row);
                    e.Handled = true; // Prevent normal processing
                }

                // The row and time are updated even after a rename starts, so a third slow click
                // starts a rename again.
                LastClickedRow = row;
                LastClickTime  = now;
            }
            else
            {
                // Nothing selected or multiple selections - let normal behavior happen and cleanup the rename tracking
                LastClickedRow = null;
                LastClickTime  = DateTime.MinValue;
            }
        }

        /// <summary>Start in-place rename for row</summary>
        private void StartInplaceRename(DataGridRow row)
        {
            // Cancel any existing edit first
            CancelInplaceRename();

            // A row that is not a file, or one that forbids renaming, leaves any earlier edit
            // cancelled and starts none.
            if (row.Item is not FileObject fileObject || !fileObject.IsRenameAllowed)
                return;

            // Find the FileNameControl in the FileName column
            var fileNameControl = FindVisualChild<FileNameControl>(row);
            if (fileNameControl != null)
            {
                CurrentEditingControl                 =  fileNameControl;

                // Subscribe to events to track completion
                fileNameControl.RenameRequested += FileNameControl_RenameRequested;
                fileNameControl.RenameCancelled += FileNameControl_RenameCancelled;

                // Subscribing before StartEditing ensures a completion or cancellation raised at
                // once is not missed.
                fileNameControl.StartEditing();
            }
        }

        /// <summary>Handle rename completion event</summary>
        private void FileNameControl_RenameRequested(object? sender, RenameRequestedEventArgs e)
        {
            // Unsubscribing first keeps a later event from the same control from renaming a second
            // time.
            if (sender is FileNameControl fileNameControl)
            {
                // Unsubscribe from events
                fileNameControl.RenameRequested -= FileNameControl_RenameRequested;
                fileNameControl.RenameCancelled -= FileNameControl_RenameCancelled;

                // Perform actual file rename
                if (fileNameControl.DataContext is FileObject fileObject)
                    PerformInplaceRename(fileObject, e.NewName);

                // The editing control is cleared only after the rename call.
                CurrentEditingControl = null;
            }
        }

        /// <summary>Handle rename cancellation event</summary>
        private void FileNameControl_RenameCancelled(object? sender, System.EventArgs e)
        {
            if (sender is FileNameControl fileNameControl)
            {
                // Unsubscribe from events
                fileNameControl.RenameRequested -= FileNameControl_RenameRequested;
                fileNameControl.RenameCancelled -= FileNameControl_RenameCancelled;
            }

            CurrentEditingControl = null;
        }

        /// <summary>Cancel current in-place rename</summary>
        private void CancelInplaceRename()
        {
            if (CurrentEditingControl != null)
            {
                // This will trigger RenameCancelled event
                CurrentEditingControl.CancelEditing();
                CurrentEditingControl = null;
            }
        }

        /// <summary>Perform the actual file rename operation for a file object</summary>
        private void PerformInplaceRename(FileObject fileObject, string newName)
        {
            MainWindow.Instance?.DiskCommanderContent.Files.RenameTo(fileObject, newName);
        }

        /// <summary>Helper method to find child control of specific type</summary>
        private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent == null) return null;
            
            // Depth-first search: the first match in child order wins, so in a row this is the
            // first FileNameControl found.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                
                if (child is T t)
                    return t;
                
                var childOfChild = FindVisualChild<T>(child);
                if (childOfChild != null)
                    return childOfChild;
            }
            
            return null;
        }

        /// <summary> Refresh the grid's filter without changing ItemsSource</summary>
        public void RefreshFilter()
        {
            SortKeepingDataGrid?.RefreshFilter();
        }

        /// <summary> The rows currently selected in this page's DataGrid</summary>
        public FileObjectCollection? SelectedItems => SortKeepingDataGrid?.SelectedItemsClean;

        /// <summary> Public entry point for the rename shortcut: start in-place rename on the single
        /// selected row. Exposed so the shortcut handler doesn't need to reach into SortKeepingDataGrid directly
        /// </summary>
        public void StartInplaceRenameForSelectedItem()
        {
            if (SortKeepingDataGrid?.SelectedItems?.Count == 1 &&
                SortKeepingDataGrid.SelectedItem is { } selectedItem)
            {
                if (SortKeepingDataGrid.ItemContainerGenerator.ContainerFromItem(selectedItem) is DataGridRow row)
                    StartInplaceRename(row);
            }
        }

        protected override void ClearVisualData()
        {
            if (SortKeepingDataGrid != null)
                SortKeepingDataGrid.ItemsSource = null;
        }
    }
}
