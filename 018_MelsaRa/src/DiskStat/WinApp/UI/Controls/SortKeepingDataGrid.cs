using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using System.Windows.Data;
using MelsaRa.DiskStat.WinApp.Logic;

namespace MelsaRa.DiskStat.WinApp.UI.Controls
{
    /// <summary>
    /// DataGrid that remembers a sort order per listing and filters its rows by a callback.
    /// Joined from DiskCommander's SortKeepingDataGrid, without its reused rows, overlay views and
    /// column filters, which DiskStat does not have.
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
    }
}
