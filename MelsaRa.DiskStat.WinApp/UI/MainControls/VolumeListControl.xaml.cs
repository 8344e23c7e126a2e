/*
 * Shows the children of a FileObject DataContext in a DataGrid. The grid and its mark-all checkbox
 * are handed to BaseFilesControl, and row right-clicks go to the main window's content.
 */
using MelsaRa.DiskStat.WinApp.Main;
using static MelsaRa.DiskStat.WinApp.Main.Content;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.ComponentModel;

namespace MelsaRa.DiskStat.WinApp.UI.MainControls
{
    public partial class VolumeListControl : BaseFilesControl
    {
        protected override System.Collections.IEnumerable GetFileObjectCollection(System.Collections.IEnumerable fileObjectCollection)
        {
            // The collection passes through unchanged.
            return fileObjectCollection;
        }

        public VolumeListControl()
        {
            InitializeComponent();
            // These are set after InitializeComponent, which creates DataGrid and the checkbox.
            SortKeepingDataGrid = DataGrid;
            MarkAllCheckBox = DataGrid_MarkAllCheckBox;
        }
        public long Count
        {
            get
            {
                CollectionView? collectionView = DataGrid.Items as CollectionView;
                // Gives 0 when Items is not a CollectionView.
                return collectionView?.Count ?? 0;
            }
        }

        private void DataGridRow_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Does nothing if MainWindow.Instance is null.
            MainWindow.Instance?.DiskStatContent.DataGridRow_MouseRightButtonUp(SortKeepingDataGrid, ContextMenuType.DataGridRow, sender, e);
        }

        public override void UpdateDataContext()
        {
            if (DataContext == null || DataContext is not FileObject)
            {
                // A missing or non-FileObject context empties the grid, then refreshes the
                // checkbox.
                SetItemSource(null, 0, ListSortDirection.Ascending, -1, ListSortDirection.Ascending);
                UpdateMarkAllCheckBox();
                return;
            }
            // Only in this branch does the checkbox get the FileObject as its DataContext.
            SetItemSource(((FileObject)DataContext).Children, 0, ListSortDirection.Ascending, -1, ListSortDirection.Ascending);
            ((FrameworkElement)DataGrid_MarkAllCheckBox).DataContext = DataContext;

        }

    }
}
