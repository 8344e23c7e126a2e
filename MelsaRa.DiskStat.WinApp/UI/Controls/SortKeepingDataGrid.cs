using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using MelsaRa.DiskStat.WinApp.Logic;

namespace MelsaRa.DiskStat.WinApp.UI.Controls
{
    /// <summary>
    /// DataGrid that remembers a sort order per listing and filters its rows by a callback.
    /// Outside the details view the rows are shown as tiles or icons in a list laid over the grid.
    /// Joined from DiskCommander's SortKeepingDataGrid, without its reused rows, grouped overlays,
    /// embedded preview and column filters, which DiskStat does not have.
    /// </summary>
    public class SortKeepingDataGrid : DataGrid
    {
        /// <summary>
        /// Sorting of the listing shown last; a source with no stored sorting of its own inherits
        /// it, so a new folder opens sorted the way the previous one was.
        /// </summary>
        private List<SortDescription> LastSortDescription;
        /// <summary>
        /// Sorting per listing, held weakly: a listing that is no longer referenced elsewhere
        /// drops its entry instead of being kept alive by this table.
        /// </summary>
        private readonly ConditionalWeakTable<object, List<SortDescription>> SortDescriptions = new ConditionalWeakTable<object, List<SortDescription>>();

        private int defaultColumnIndexFirst;
        private ListSortDirection defaultSortDirectionFirst = ListSortDirection.Ascending;
        private int defaultColumnIndexSecond = -1;
        private ListSortDirection defaultSortDirectionSecond = ListSortDirection.Ascending;

        /// <summary>
        /// Row test supplied from outside; null passes every row.
        /// </summary>
        public Func<object, bool> FilterItemCallback;

        /// <summary>
        /// Default view of the current source; null with no source.
        /// </summary>
        private ICollectionView SourceView => ItemsSource != null ? CollectionViewSource.GetDefaultView(ItemsSource) : null;

        private Predicate<object> BuildViewFilter()
        {
            var callback = FilterItemCallback;
            return callback == null ? null : item => callback(item);
        }

        /// <summary>
        /// Shows the sort arrows in the headers, then sorts the view.
        /// </summary>
        private void ApplySort(ICollectionView view, IReadOnlyList<SortDescription> sorting)
        {
            ShowSortDirections(sorting);
            view.SortDescriptions.Clear();
            foreach (var sortDescription in sorting)
            {
                view.SortDescriptions.Add(sortDescription);
            }
        }

        /// <summary>
        /// Clears every header's arrow, then sets those of the sorted columns.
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
        /// Sorting stored for the current listing, else the last one used anywhere; null if
        /// neither exists.
        /// </summary>
        private List<SortDescription> CurrentSorting()
        {
            var owner = ItemsSource;
            return owner != null && SortDescriptions.TryGetValue(owner, out var sorting)
                ? sorting
                : LastSortDescription;
        }

        /// <summary>
        /// Records sorting for the current listing and as the last one used.
        /// </summary>
        private void StoreSorting(List<SortDescription> sorting)
        {
            var owner = ItemsSource;
            if (owner == null) return;

            // Remove before Add: ConditionalWeakTable.Add throws for an existing key.
            SortDescriptions.Remove(owner);
            SortDescriptions.Add(owner, sorting);
            LastSortDescription = sorting;
        }

        /// <summary>
        /// Header click: the base handler computes the new sorting from the stored one, which is
        /// then kept for this listing.
        /// </summary>
        protected override void OnSorting(DataGridSortingEventArgs eventArgs)
        {
            var view = SourceView;
            if (view == null)
            {
                base.OnSorting(eventArgs);
                return;
            }

            using (view.DeferRefresh())
            {
                var sorting = CurrentSorting();
                view.SortDescriptions.Clear();
                if (sorting != null)
                {
                    foreach (var sortDescription in sorting)
                    {
                        view.SortDescriptions.Add(sortDescription);
                    }
                }
                base.OnSorting(eventArgs);
            }
            StoreSorting(new List<SortDescription>(view.SortDescriptions));
        }

        /// <summary>
        /// A new source gets the filter, and the sorting stored for it, the last sorting, or the
        /// default sort.
        /// </summary>
        protected override void OnItemsSourceChanged(IEnumerable oldValue, IEnumerable newValue)
        {
            base.OnItemsSourceChanged(oldValue, newValue);
            if (_overlayListView is { Visibility: Visibility.Visible })
            {
                _overlayListView.ItemsSource = newValue == null ? null : CollectionViewSource.GetDefaultView(newValue);
            }
            if (newValue == null)
            {
                return;
            }

            var view = CollectionViewSource.GetDefaultView(newValue);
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
                else if (Columns.Count > defaultColumnIndexFirst)
                {
                    // No sorting known anywhere: the defaults apply, without overwriting them.
                    Sort(defaultColumnIndexFirst, defaultSortDirectionFirst, defaultColumnIndexSecond, defaultSortDirectionSecond, setDefault: false);
                    sortDescriptions = CurrentSorting();
                }
            }

            if (sortDescriptions != null)
            {
                StoreSorting(sortDescriptions);
            }
        }

        /// <summary>
        /// Sorts by column indices and optionally makes them the default for sources without a
        /// stored sorting. A second index of -1 means no second key.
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

            var view = SourceView;
            if (view == null)
            {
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
        /// Applies the filter callback again, for example after the filter settings changed.
        /// </summary>
        public void RefreshFilter()
        {
            var view = SourceView;
            if (view != null)
            {
                view.Filter = BuildViewFilter();
            }
        }

        public bool IsSelectedItemFileObject
        {
            get
            {
                // Only the first selected item is checked for the FileObject type.
                return SelectedItems != null && SelectedItems.Count > 0 && SelectedItems[0] is FileObject;
            }
        }

        /// <summary>
        /// The selected file objects, leaving out roots and sub-roots; empty when the first
        /// selected item is not a FileObject.
        /// </summary>
        public FileObjectCollection SelectedItemsClean
        {
            get
            {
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

        public static readonly DependencyProperty ViewModeProperty =
            DependencyProperty.Register(nameof(ViewMode), typeof(ViewMode), typeof(SortKeepingDataGrid),
                new PropertyMetadata(ViewMode.Details, (d, e) => ((SortKeepingDataGrid)d).SwitchViewMode((ViewMode)e.NewValue)));

        /// <summary>Details shows the grid; the tile and icon modes show the overlay list.</summary>
        public ViewMode ViewMode
        {
            get => (ViewMode)GetValue(ViewModeProperty);
            set => SetValue(ViewModeProperty, value);
        }

        private ListView _overlayListView;
        private bool _restoringOverlaySelection;

        /// <summary>
        /// Shows either the grid or the overlay list, carrying the selection across.
        /// </summary>
        private void SwitchViewMode(ViewMode newMode)
        {
            if (newMode == ViewMode.Details)
            {
                Visibility = Visibility.Visible;
                if (_overlayListView != null)
                {
                    _overlayListView.Visibility = Visibility.Collapsed;
                    _overlayListView.ItemsSource = null;
                }
                return;
            }

            if (_overlayListView == null && !InitializeOverlayView())
            {
                return;
            }

            var selected = SelectedItems.Cast<object>().ToList();
            _overlayListView.ItemTemplate = CreateTileTemplate(newMode);
            _overlayListView.ItemsSource = ItemsSource == null ? null : CollectionViewSource.GetDefaultView(ItemsSource);
            _restoringOverlaySelection = true;
            try
            {
                _overlayListView.SelectedItems.Clear();
                foreach (var item in selected)
                {
                    _overlayListView.SelectedItems.Add(item);
                }
            }
            finally
            {
                _restoringOverlaySelection = false;
            }
            Visibility = Visibility.Collapsed;
            _overlayListView.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The overlay list sits in the grid's own panel cell, above the grid; false while the grid
        /// is not in a panel yet.
        /// </summary>
        private bool InitializeOverlayView()
        {
            if (System.Windows.Media.VisualTreeHelper.GetParent(this) is not Panel parent)
            {
                return false;
            }

            _overlayListView = new ListView
            {
                SelectionMode = System.Windows.Controls.SelectionMode.Extended,
                Visibility = Visibility.Collapsed,
            };
            var panel = new FrameworkElementFactory(typeof(WrapPanel));
            _overlayListView.ItemsPanel = new ItemsPanelTemplate(panel);
            ScrollViewer.SetHorizontalScrollBarVisibility(_overlayListView, ScrollBarVisibility.Disabled);

            if (parent is Grid)
            {
                Grid.SetRow(_overlayListView, Grid.GetRow(this));
                Grid.SetColumn(_overlayListView, Grid.GetColumn(this));
                Grid.SetRowSpan(_overlayListView, Grid.GetRowSpan(this));
                Grid.SetColumnSpan(_overlayListView, Grid.GetColumnSpan(this));
            }
            else if (parent is DockPanel)
            {
                DockPanel.SetDock(_overlayListView, DockPanel.GetDock(this));
            }
            parent.Children.Insert(parent.Children.IndexOf(this) + 1, _overlayListView);

            // The grid holds the selection that the commands read, so the overlay's selection is
            // copied into it.
            _overlayListView.SelectionChanged += (_, _) =>
            {
                if (_restoringOverlaySelection || ViewMode == ViewMode.Details)
                    return;

                SelectedItems.Clear();
                foreach (var item in _overlayListView.SelectedItems)
                {
                    SelectedItems.Add(item);
                }
            };
            _overlayListView.MouseDoubleClick += (_, e) =>
            {
                if (_overlayListView.SelectedItem is FileObject fileObject)
                {
                    Main.MainWindow.Instance?.DiskStatContent.OpenFileOrFolderInList(fileObject, Main.Content.SelectedFolderSourceType.DataGrid);
                    e.Handled = true;
                }
            };
            return true;
        }

        /// <summary>
        /// A tile: the icon or thumbnail over the name; the sizes grow from small tiles to icons.
        /// </summary>
        private static DataTemplate CreateTileTemplate(ViewMode mode)
        {
            (double iconSize, double width, string iconPath) = mode switch
            {
                ViewMode.SmallTiles => (32d, 120d, nameof(FileObject.IconPathExtraLarge)),
                ViewMode.MediumTiles => (64d, 140d, nameof(FileObject.IconPathExtraLarge)),
                ViewMode.LargeTiles or ViewMode.LargePreview => (128d, 180d, nameof(FileObject.IconPathJumbo)),
                _ => (48d, 100d, nameof(FileObject.IconPathExtraLarge)),
            };

            var stack = new FrameworkElementFactory(typeof(StackPanel));
            stack.SetValue(FrameworkElement.WidthProperty, width);
            stack.SetValue(FrameworkElement.MarginProperty, new Thickness(4));

            var image = new FrameworkElementFactory(typeof(System.Windows.Controls.Image));
            image.SetValue(FrameworkElement.WidthProperty, iconSize);
            image.SetValue(FrameworkElement.HeightProperty, iconSize);
            image.SetBinding(System.Windows.Controls.Image.SourceProperty, new Binding(iconPath));
            stack.AppendChild(image);

            var text = new FrameworkElementFactory(typeof(TextBlock));
            text.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Center);
            text.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            text.SetBinding(TextBlock.TextProperty, new Binding(nameof(FileObject.Name)));
            stack.AppendChild(text);

            return new DataTemplate { VisualTree = stack };
        }
    }
}
