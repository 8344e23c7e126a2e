/*
 * A WPF grid control lists duplicate files and reuses the shared file-grid behaviour of
 * BaseFilesControl. Rows come either from an analyzed folder's Duplicates when the DataContext
 * changes or from a file set passed to ShowFiles, both with the same sort settings. A tri-state
 * header checkbox mirrors the IsDuplicateSelected flag of the rows. Checking or unchecking it sets
 * that flag on every row, and a guard field keeps the control's own header updates from being
 * written back to the rows.
 */
using MelsaRa.DiskCommander.WinApp.Main;
using MelsaRa.DiskCommander.WinApp.UI.ContextMenus;
using System.Collections;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MelsaRa.DiskCommander.WinApp.UI.MainControls
{
    public partial class DuplicatesListControl : BaseFilesControl
    {
        /// <summary>
        /// True only while UpdateMarkAllCheckBox sets the header, so the Checked and Unchecked
        /// events that this raises do not reach the rows.
        /// </summary>
        private bool _isUpdatingSelectionHeader;

        /// <summary>
        /// Returns the collection unchanged, so the grid shows exactly the items it is given.
        /// </summary>
        protected override IEnumerable GetFileObjectCollection(IEnumerable fileObjectCollection)
        {
            return fileObjectCollection;
        }

        public DuplicatesListControl()
        {
            InitializeComponent();

            SortKeepingDataGrid = this.DataGrid;
            MarkAllCheckBox = this.DataGrid_MarkAllCheckBox;

            InitializeInplaceRenameSupport();
        }

        public void DataGridRow_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            MainWindow.Instance?.DiskCommanderContent.Menus.DataGridRow_MouseRightButtonUp(SortKeepingDataGrid, ContextMenuType.DataGridRow_Duplicates, sender, e);
        }

        public override void UpdateDataContext()
        {
            // Only an analyzed folder has duplicates to list; in every other case null is passed,
            // which empties the grid.
            if (DataContext is FileObject fileObject && fileObject.IsFolderAnalyzed)
            {
                SetItemSource(fileObject.Duplicates, 3, ListSortDirection.Descending, -1, ListSortDirection.Ascending, false);
            }
            else
            {
                SetItemSource(null, 3, ListSortDirection.Descending, -1, ListSortDirection.Ascending, false);
            }

            UpdateMarkAllCheckBox();
        }

        public void ShowFiles(IEnumerable files)
        {
            SetItemSource(files, 3, ListSortDirection.Descending, -1, ListSortDirection.Ascending, false);
            UpdateMarkAllCheckBox();
        }

        public FileObject GetSelectedFile()
        {
            return DataGrid?.SelectedItem as FileObject;
        }

        public override void UpdateMarkAllCheckBox()
        {
            if (MarkAllCheckBox == null)
            {
                return;
            }

            // hasItems stays true until the first row is seen. For example, flags [true, true]
            // give checked, [true, false] stop at the second row with null (indeterminate), and no
            // rows leave the header unchecked.
            bool? allSelected = null;
            var hasItems = true;

            foreach (var item in DataGrid.Items)
            {
                bool selected = item is FileObject fileObject && fileObject.IsDuplicateSelected;
                if (hasItems)
                {
                    allSelected = selected;
                    hasItems = false;
                    continue;
                }

                if (allSelected != selected)
                {
                    allSelected = null;
                    break;
                }
            }

            _isUpdatingSelectionHeader = true;
            try
            {
                MarkAllCheckBox.IsChecked = hasItems ? false : allSelected;
            }
            finally
            {
                _isUpdatingSelectionHeader = false;
            }
        }

        private void SelectionHeader_Checked(object sender, RoutedEventArgs e)
        {
            SelectAllRows(true);
        }

        private void SelectionHeader_Unchecked(object sender, RoutedEventArgs e)
        {
            SelectAllRows(false);
        }

        private void SelectAllRows(bool selected)
        {
            if (_isUpdatingSelectionHeader)
            {
                return;
            }

            // Loops over a copy of Items, so any change to Items raised by the flag setters cannot
            // disturb the loop.
            foreach (var fileObject in DataGrid.Items.OfType<FileObject>().ToList())
            {
                fileObject.IsDuplicateSelected = selected;
            }
        }

        private void DataGridRow_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            BaseFilesControl_MouseLeftButtonUp(sender, e);
        }

        protected override bool ShouldClearVisualDataOnDataContextChange(FileObject newFileObject)
        {
            // Visual data is cleared only when the new folder has no duplicates to show.
            return !newFileObject.HasDuplicates;
        }
    }
}
