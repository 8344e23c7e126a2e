using System.Collections;
using System.ComponentModel;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using MelsaRa.DiskCommander.WinApp.Logic;
using MelsaRa.DiskCommander.WinApp.Main;
using MelsaRa.DiskCommander.WinApp.UI.ContextMenus;

namespace MelsaRa.DiskCommander.WinApp.UI.MainControls
{
    public partial class CompactLargestFilesControl : BaseFilesControl
    {
        /// <summary>
        /// Shows the ten entries with the largest SizeOnDisk; ties at the cutoff keep their source
        /// order. The cast throws if anything other than a FileObjectCollection is passed in.
        /// </summary>
        protected override IEnumerable? GetFileObjectCollection(IEnumerable fileObjectCollection) =>
            new FileObjectCollection(((FileObjectCollection) fileObjectCollection).OrderByDescending(p => p.SizeOnDisk).Take(10));

        public CompactLargestFilesControl()
        {
            InitializeComponent();
            SortKeepingDataGrid     = DataGrid;
            MarkAllCheckBox         = DataGrid_MarkAllCheckBox;
            // The filter is applied on top of the top ten, so fewer than ten rows can be shown
            // when some of them lie in subfolders.
            SortKeepingDataGrid.FilterItemCallback = FilterItem;
        }

        private void DataGridRow_MouseRightButtonUp(object sender, MouseButtonEventArgs e) =>
            MainWindow.Instance?.DiskCommanderContent.Menus.DataGridRow_MouseRightButtonUp(SortKeepingDataGrid, ContextMenuType.DataGridRow_FilteredFiles, sender, e);

        public override void UpdateDataContext()
        {
            if (DataContext == null || DataContext is not FileObject fileObject)
            {
                // Column 2 is SizeOnDisk, sorted descending, with column 1, the name, ascending as
                // the tiebreaker.
                SetItemSource(null, 2, ListSortDirection.Descending, 1, ListSortDirection.Ascending);

                // No items → header checkbox must show unchecked, otherwise stale state shows through from the previous dataset.
                UpdateMarkAllCheckBox();
                return;
            }

            SetItemSource(fileObject.LargestFilesStats, 2, ListSortDirection.Descending, 1, ListSortDirection.Ascending);
            // The header is recomputed after the rows change; the new rows raise no mark event on
            // their own.
            UpdateMarkAllCheckBox();
        }

        // Only show files in current folder, not including sub folders
        protected bool FilterItem(object e)
        {
            return e is FileObject {CheckFilterCurrentFolderOnly: true};
        }

        // The visual data is only cleared on a DataContext change when the new folder has no cached LargestFilesStats.
        protected override bool ShouldClearVisualDataOnDataContextChange(FileObject newFileObject) => !newFileObject.HasLargestFilesStats;
    }
}
