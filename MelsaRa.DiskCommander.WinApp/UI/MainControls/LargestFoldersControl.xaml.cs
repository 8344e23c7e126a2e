/*
 * Shows the data context folder's largest-folder statistics in a sortable grid that filters its
 * rows with FilterItem. UpdateDataContext hands the FileObject's LargestFolderStats to
 * SetItemSource, and GetFileObjectCollection can trim that collection before it reaches the grid.
 * Setting Compact runs UpdateCompact, which narrows the visible columns. When
 * GetFileObjectCollection runs, Compact also cuts the rows to the ten biggest folders. A
 * LargestFolderStats change notification queues a rebuild at background priority, but only while
 * the control is visible for updates.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using MelsaRa.DiskCommander.WinApp.Logic;
using MelsaRa.DiskCommander.WinApp.Main;
using MelsaRa.DiskCommander.WinApp.UI;
using MelsaRa.DiskCommander.WinApp.UI.ContextMenus;
using MelsaRa.DiskCommander.WinApp.UI.Controls;

namespace MelsaRa.DiskCommander.WinApp.UI.MainControls
{
    public partial class LargestFoldersControl : BaseFilesControl
    {

        /// <summary>
        /// Defaults to false, and every change is routed through OnCompactChanged into
        /// UpdateCompact.
        /// </summary>
        public static readonly DependencyProperty CompactProperty = DependencyProperty.Register(
            "Compact",
            typeof(bool),
            typeof(LargestFoldersControl),
            new FrameworkPropertyMetadata(false, OnCompactChanged));

        private static void OnCompactChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
        {
            ((LargestFoldersControl)target)?.UpdateCompact();
        }

        public bool Compact
        {
            get
            {
                return (bool)GetValue(CompactProperty);
            }
            set
            {
                SetValue(CompactProperty, value);
            }
        }

        /// <summary>
        /// With Compact off, the input passes through unchanged. With Compact on, the input must be
        /// a FileObjectCollection, because the direct cast throws otherwise. The items are ordered
        /// by FolderSizeOnDiskWithoutSubfolders, largest first, and at most ten are kept: 25
        /// folders give the 10 biggest, while 4 folders give all 4.
        /// </summary>
        protected override IEnumerable GetFileObjectCollection(IEnumerable fileObjectCollection)
        {
            if (!Compact)
            {
                return fileObjectCollection;
            }

            IEnumerable itemSource
                = new FileObjectCollection(((FileObjectCollection)fileObjectCollection)
                    .OrderByDescending(p => p.FolderSizeOnDiskWithoutSubfolders).Take(10));
            return itemSource;
        }

        public LargestFoldersControl()
        {
            InitializeComponent();
            SortKeepingDataGrid = DataGrid;
            MarkAllCheckBox = DataGrid_MarkAllCheckBox;
            // Hands FilterItem to the grid as its item filter callback.
            SortKeepingDataGrid.FilterItemCallback = FilterItem;
        }

        private void DataGridRow_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            MainWindow.Instance?.DiskCommanderContent.Menus.DataGridRow_MouseRightButtonUp(
                SortKeepingDataGrid,
                ContextMenuType.DataGridRow_FilteredFiles,
                sender,
                e);
        }

        protected void UpdateCompact()
        {
            // Does nothing unless Compact is on and the grid has been assigned, so a Compact value
            // applied before the constructor sets SortKeepingDataGrid has no effect here.
            if (Compact && SortKeepingDataGrid != null)
            {
                // The first column takes all spare width. Column 1 and every column from index 3
                // on are collapsed, which leaves columns 0 and 2 visible.
                SortKeepingDataGrid.Columns[0].Width = new DataGridLength(1, DataGridLengthUnitType.Star);
                SortKeepingDataGrid.Columns[1].Visibility = Visibility.Collapsed;
                for (int i = 3; i < SortKeepingDataGrid.Columns.Count; i++)
                {
                    SortKeepingDataGrid.Columns[i].Visibility = Visibility.Collapsed;
                }
            }
        }

        public override void UpdateDataContext()
        {
            // A missing or non-FileObject data context clears the grid by passing null, using the
            // same sort arguments as the filled case.
            if (DataContext == null || !(DataContext is FileObject))
            {
                SetItemSource(null, 2, ListSortDirection.Descending, 5, ListSortDirection.Ascending);
                UpdateMarkAllCheckBox();
                return;
            }
            FileObject fileObject = (FileObject)DataContext;
            SetItemSource(fileObject.LargestFolderStats, 2, ListSortDirection.Descending, 5, ListSortDirection.Ascending);
            UpdateMarkAllCheckBox();
        }

        protected bool FilterItem(object e)
        {
            // The result is false for anything that isn't a FileObject, because the
            // null-conditional result is compared with true.
            return (e as FileObject)?.CheckFilterCurrentFolderOnly == true;
        }

        protected override void OnFileObjectPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnFileObjectPropertyChanged(sender, e);
            // The base handler always runs first, and only LargestFolderStats changes trigger a
            // rebuild here.
            if (e.PropertyName == "LargestFolderStats")
            {
                if (!IsControlVisibleForUpdate())
                {
                    return;
                }
                // Queued on the dispatcher at Background priority, so the rebuild runs after the
                // current work instead of inside the change notification.
                Dispatcher.BeginInvoke(new Action(UpdateDataContext), DispatcherPriority.Background, new object[0]);
            }
        }

        protected override bool ShouldClearVisualDataOnDataContextChange(FileObject newFileObject)
        {
            // Clears the visuals when the new object has no largest-folder stats yet.
            // newFileObject is dereferenced, so it must not be null.
            return !newFileObject.HasLargestFolderStats;
        }
    }
}
