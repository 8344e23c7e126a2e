/*
 * Shows the largest files of the FileObject in the DataContext in a data grid. A Compact mode cuts
 * the rows to the ten biggest by SizeOnDisk and hides most columns. A filter callback keeps only
 * items flagged for the current folder and can narrow them by file age. Two filters do this: one
 * for files unchanged for 730 days, and one for a chosen age bucket. Switching either on clears
 * the other. UpdateDataContext and the change-notification path work as in the file types view,
 * but watch LargestFilesStats.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using MelsaRa.DiskCommander.WinApp.Logic;
using MelsaRa.DiskCommander.WinApp.Main;
using MelsaRa.DiskCommander.WinApp.UI.ContextMenus;

namespace MelsaRa.DiskCommander.WinApp.UI.MainControls
{
    public partial class LargestFilesControl
    {
        /// <summary>
        /// Defaults to false. Each change runs OnCompactChanged, which applies the compact column
        /// layout.
        /// </summary>
        public static readonly DependencyProperty CompactProperty =
        DependencyProperty.Register(
            nameof(Compact),
            typeof(bool),
            typeof(LargestFilesControl),
            new FrameworkPropertyMetadata(
                defaultValue: false,
                propertyChangedCallback: OnCompactChanged));
        /// <summary>
        /// Does nothing if the target is not a LargestFilesControl.
        /// </summary>
        private static void OnCompactChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
            => (target as LargestFilesControl)?.UpdateCompact();

        public bool Compact
        {
            get { return (bool)GetValue(CompactProperty); }
            set { SetValue(CompactProperty, value); }
        }
        protected override IEnumerable GetFileObjectCollection(IEnumerable fileObjectCollection)
        {
            if (!Compact)
                return fileObjectCollection;

            // The cast requires a FileObjectCollection. With 25 files, the 10 with the largest
            // SizeOnDisk remain, in descending order; with fewer than 10, all remain.
            IEnumerable newFileObjectCollection = new FileObjectCollection(((FileObjectCollection)fileObjectCollection).OrderByDescending(p => p.SizeOnDisk).Take(10));
            return newFileObjectCollection;
        }
        public LargestFilesControl()
        {
            InitializeComponent();
            SortKeepingDataGrid = DataGrid;
            MarkAllCheckBox = DataGrid_MarkAllCheckBox;
            // Every item the grid shows now goes through FilterItem.
            SortKeepingDataGrid.FilterItemCallback = FilterItem;
        }


        private void DataGridRow_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            
            MainWindow.Instance?.DiskCommanderContent.Menus.DataGridRow_MouseRightButtonUp(SortKeepingDataGrid, ContextMenuType.DataGridRow_FilteredFiles, sender, e);

        }

        protected void UpdateCompact()
        {
            // Skipped until the constructor has assigned the grid.
            if (Compact && SortKeepingDataGrid != null)                
            {
                // A star width of 1 gives column 0 all remaining space. Column 1 and every column
                // from index 3 on are hidden. With six columns, only columns 0 and 2 stay visible.
                SortKeepingDataGrid.Columns[0].Width = new System.Windows.Controls.DataGridLength(1, System.Windows.Controls.DataGridLengthUnitType.Star);
                SortKeepingDataGrid.Columns[1].Visibility = Visibility.Collapsed;
                for (int i = 3; i < SortKeepingDataGrid.Columns.Count; i++)
                    SortKeepingDataGrid.Columns[i].Visibility = Visibility.Collapsed;
            }
        }

        public override void UpdateDataContext()
        {

            if ((DataContext == null) || (DataContext is not FileObject))
            {

                SetItemSource(null, 2, ListSortDirection.Descending, 3, ListSortDirection.Ascending, false);
                UpdateMarkAllCheckBox();
            }
            else
            {
                SetItemSource(((FileObject)DataContext).LargestFilesStats, 2, ListSortDirection.Descending, 3, ListSortDirection.Ascending, false);
                // Both branches refresh the mark-all check box after the source changes.
                UpdateMarkAllCheckBox();
            }
        }

        /// <summary>
        /// Seven hundred thirty days is the span used by the two-year filter.
        /// </summary>
        private const int UnchangedDays = 730;
        private bool _onlyUnchanged;

        // The two-year filter and the age bucket filter exclude each other: switching one on
        // switches the other off.
        public bool OnlyUnchanged
        {
            get => _onlyUnchanged;
            set
            {
                // Setting the same value again skips a needless filter refresh.
                if (_onlyUnchanged == value)
                    return;
                _onlyUnchanged = value;
                // The field is cleared directly rather than through ChangedBucket, so
                // RefreshFilter runs only once.
                if (value)
                    _changedBucket = null;
                RefreshFilter();
            }
        }

        private Logic.Statistics.FileAgeBucket? _changedBucket;

        public Logic.Statistics.FileAgeBucket? ChangedBucket
        {
            get => _changedBucket;
            set
            {
                if (_changedBucket == value)
                    return;
                _changedBucket = value;
                // Setting null leaves the two-year filter as it was; only a real bucket switches
                // it off.
                if (value is not null)
                    _onlyUnchanged = false;
                RefreshFilter();
            }
        }

        protected bool FilterItem(object e)
        {
            // Items that are not FileObjects, or that lack the current-folder flag, are always
            // hidden.
            if (e is FileObject p && p.CheckFilterCurrentFolderOnly)
            {
                // Files changed within the last two years are left out while only unchanged ones are wanted.
                if (_onlyUnchanged && (DateTime.Now - p.ModifiedDate).TotalDays < UnchangedDays)
                    return false;
                // With a bucket chosen, only files whose modification date falls in that bucket as
                // of now pass. The two-year check above has already run, but it is off whenever a
                // bucket is set.
                if (_changedBucket is { } bucket)
                    return FileObject.GetFileAgeBucket(p.ModifiedDate, DateTime.Now) == bucket;
                return true;
            }
            return false;
        }


        // Occurs whenever the displayed data of a control should be updated (due to new or updated data).
        protected override void OnFileObjectPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnFileObjectPropertyChanged(sender, e);

            if (e.PropertyName == nameof(FileObject.LargestFilesStats))
            {

                if (!IsControlVisibleForUpdate())
                    return;

                // Like the file types view, the update is queued at Background priority on the UI
                // thread.
                Dispatcher.BeginInvoke(UpdateDataContext, DispatcherPriority.Background);

            }
        }

        protected override bool ShouldClearVisualDataOnDataContextChange(FileObject newFileObject)
        {
            // The shown data is cleared only when the new file object holds no largest files statistics.
            return !newFileObject.HasLargestFilesStats;
        }

    }

}
