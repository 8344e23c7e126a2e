using System.Collections;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using MelsaRa.DiskCommander.WinApp.Logic;
using MelsaRa.DiskCommander.WinApp.Main;
using MelsaRa.DiskCommander.WinApp.UI.ContextMenus;

namespace MelsaRa.DiskCommander.WinApp.UI.MainControls
{
    /// <summary>
    /// Interaction logic for CompactLargestFoldersControl.xaml
    /// </summary>
    public partial class CompactLargestFoldersControl : BaseFilesControl
    {
        /// <summary>
        /// Returns the top 10 largest subfolders of the current folder based on the folder size on disk.
        /// </summary>
        /// <param name="fileObjectCollection">The original collection of all subfolders, files, etc.</param>
        /// <returns>The top 10 folders filtered.</returns>
        protected override IEnumerable GetFileObjectCollection(IEnumerable fileObjectCollection)
        {
            // Ranks by FolderSizeOnDiskWithoutSubfolders, the same value bound to the "Size on
            // disk" column; with fewer than 10 entries all are kept. The cast throws if the source
            // is not a FileObjectCollection.
            return new FileObjectCollection(((FileObjectCollection)fileObjectCollection).OrderByDescending(p => p.FolderSizeOnDiskWithoutSubfolders).Take(10));
        }

        public CompactLargestFoldersControl()
        {
            InitializeComponent();
            // move the initialisation up to the constructor because none of the properties are not related to the DataContext
            SortKeepingDataGrid = DataGrid;
            MarkAllCheckBox = DataGrid_MarkAllCheckBox;
            // Must run after the grid is assigned, since the callback is set on that instance.
            SortKeepingDataGrid.FilterItemCallback = FilterItem;
        }

        /// <summary>
        /// Opens a context menu for the current row.
        /// </summary>
        /// <param name="sender">The sender of the event.</param>
        /// <param name="e">Further event arguments.</param>
        private void DataGridRow_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Does nothing when no main window instance exists.
            MainWindow.Instance?.DiskCommanderContent.Menus.DataGridRow_MouseRightButtonUp(SortKeepingDataGrid,
                ContextMenuType.DataGridRow_FilteredFiles, sender, e);
        }

        /// <summary>
        /// Updates the data of the grid, because the data context changed.
        /// </summary>
        public override void UpdateDataContext()
        {
            if (DataContext == null || !(DataContext is FileObject))
            {
                // A missing or non-FileObject DataContext empties the grid, but the sort setup
                // stays the same as below so a later folder sorts identically: column 2 (size)
                // descending, then column 1 (name) ascending.
                SetItemSource(null, 2, System.ComponentModel.ListSortDirection.Descending, 1, System.ComponentModel.ListSortDirection.Ascending, false);
                UpdateMarkAllCheckBox();
                return;
            }

            SetItemSource(((FileObject)DataContext).LargestFolderStats, 2, System.ComponentModel.ListSortDirection.Descending, 1, System.ComponentModel.ListSortDirection.Ascending, false);
            // The header checkbox state depends on the rows just set, so it is refreshed only
            // after SetItemSource.
            UpdateMarkAllCheckBox();
        }

        /// <summary>
        /// Filter Callback to filter in or out a file object.
        /// </summary>
        /// <param name="e">The file object or folder object to check.</param>
        /// <returns>True, if the file object will be filtered in. False, if it will be filtered out.</returns>
        protected bool FilterItem(object e)
        {
            var fileObject = e as FileObject;
            if (fileObject == null)
            {
                return false;
            }
            // Only items flagged for the current-folder filter stay visible; any other object is
            // hidden.
            if (fileObject.CheckFilterCurrentFolderOnly)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Decides whether the grid is cleared before loading big data when the file object changes.
        /// When we have to load new file data, we avoid the flicker by keeping the old rows until new data
        /// is available.
        /// </summary>
        /// <param name="newFileObject">The new file object that is the new data context.</param>
        /// <returns>True, if the grid will be cleared. False, if keep displaying the old entries.</returns>
        protected override bool ShouldClearVisualDataOnDataContextChange(FileObject newFileObject)
        {
            // Keeps the old rows only while the new folder already has no stats pending; when
            // HasLargestFolderStats is false the grid is cleared instead of showing stale rows.
            // Throws if newFileObject is null.
            return newFileObject.HasLargestFolderStats == false;
        }
    }
}
