/*
 * Shows up to ten folders with the largest own size, not counting subfolders, for the FileObject
 * in the DataContext, in a sortable data grid. The constructor hands this control's grid, row
 * filter and mark-all checkbox to the base class. UpdateDataContext either loads
 * LargestFolderStats or empties the grid, and in both cases refreshes the mark-all header
 * afterwards.
 */
using MelsaRa.DiskStat.WinApp.Logic;
using MelsaRa.DiskStat.WinApp.Main;
using static MelsaRa.DiskStat.WinApp.Main.Content;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MelsaRa.DiskStat.WinApp.UI.MainControls
{
    public partial class CompactLargestFoldersControl : BaseFilesControl
    {
        protected override IEnumerable GetFileObjectCollection(IEnumerable fileObjectCollection)
        {
            // OrderByDescending is stable, so folders of equal own size keep their incoming order.
            // With fewer than ten items, all of them are returned. The argument must be a
            // FileObjectCollection or the cast throws.
            return new FileObjectCollection(((FileObjectCollection)fileObjectCollection)
				.OrderByDescending(p => p.FolderSizeOnDiskWithoutSubfolders)
				.Take(10));
		}

        public CompactLargestFoldersControl()
		{
            this.InitializeComponent();
			SortKeepingDataGrid = DataGrid;
			SortKeepingDataGrid.FilterItemCallback = FilterItem;
			MarkAllCheckBox = DataGrid_MarkAllCheckBox;
		}

		private void DataGridRow_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
		{
			MainWindow.Instance?.DiskStatContent.DataGridRow_MouseRightButtonUp(SortKeepingDataGrid, ContextMenuType.DataGridRow_FilteredFiles, sender, e);
		}

        public override void UpdateDataContext()
        {
			// Any context that isn't a FileObject, including null, empties the grid but still
			// refreshes the mark-all header.
			if (DataContext is not FileObject)
			{
				SetItemSource(null, 2, ListSortDirection.Descending, 1, ListSortDirection.Ascending);
				UpdateMarkAllCheckBox();
				return;
			}

            // Both branches pass the same sort arguments, so the grid's sorting stays the same
            // whether it is filled or emptied.
            SetItemSource(((FileObject)DataContext).LargestFolderStats, 2, ListSortDirection.Descending, 1, ListSortDirection.Ascending);
            UpdateMarkAllCheckBox();
        }

        public override void UpdateMarkAllCheckBox()
        {
            UpdateDataGridMarkAllHeaders();
        }

        protected bool FilterItem(object e)
        {
			var fileObject = e as FileObject;

			// Rows that aren't FileObject instances are hidden; the others show only while
			// CheckFilterCurrentFolderOnly is true.
			return (fileObject != null) && fileObject.CheckFilterCurrentFolderOnly;
		}

        protected override bool ShouldClearVisualDataOnDataContextChange(FileObject newFileObject)
        {
            return !newFileObject.HasLargestFolderStats;
        }
    }
}
