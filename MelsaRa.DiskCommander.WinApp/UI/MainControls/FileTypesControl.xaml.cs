/*
 * Shows the file type statistics of the FileObject in the DataContext in a data grid, using
 * sorting, marking and context-menu support from the base class. The constructor hands its grid
 * and mark-all check box to base members that later calls rely on. UpdateDataContext passes
 * FileTypeStats, or null for any other context, to SetItemSource. A FileTypeStats change
 * notification queues that update on the dispatcher, but only while the control is visible.
 */
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using MelsaRa.DiskCommander.WinApp.Logic;
using MelsaRa.DiskCommander.WinApp.Main;
using MelsaRa.DiskCommander.WinApp.UI.ContextMenus;

namespace MelsaRa.DiskCommander.WinApp.UI.MainControls
{
    public partial class FileTypesControl
    {
        /// <summary>
        /// The collection passes through unchanged; the largest-files view trims here, this view
        /// does not.
        /// </summary>
        protected override IEnumerable GetFileObjectCollection(IEnumerable fileObjectCollection)
        {
            return fileObjectCollection;
        }
        public FileTypesControl()
        {
            InitializeComponent();
            // Assigned after InitializeComponent, because the named grid and check box exist only
            // once the markup has loaded.
            SortKeepingDataGrid = DataGrid;
            MarkAllCheckBox = DataGrid_MarkAllCheckBox;

            // Rows re-sort on their own when a sorted value changes, not only when the item source
            // is reset.
            DataGrid.IsLiveSortingEnabled = true;
        }


        private void DataGridRow_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            
            MainWindow.Instance?.DiskCommanderContent.Menus.DataGridRow_MouseRightButtonUp(SortKeepingDataGrid, ContextMenuType.DataGridRow_FileTypeStats, sender, e);

        }


        // Main method that is called to update the control. 
        public override void UpdateDataContext()
        {

            // Any context that is not a FileObject, including null, leaves the grid empty.
            if ((DataContext == null) || (DataContext is not FileObject))
            {

                SetItemSource(null, 3, ListSortDirection.Descending, -1, ListSortDirection.Ascending, false);
                UpdateMarkAllCheckBox();
            }
            else
            {

                SetItemSource(((FileObject)DataContext).FileTypeStats, 3, ListSortDirection.Descending, -1, ListSortDirection.Ascending, false);
            }
        }




        // Occurs whenever the displayed data of a control should be updated (due to new or updated data).
        protected override void OnFileObjectPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnFileObjectPropertyChanged(sender, e);

            if (e.PropertyName == nameof(FileObject.FileTypeStats))
            {

                if (!IsControlVisibleForUpdate())
                    return;

                // Queuing at Background priority returns control to whoever raised the
                // notification. The update then runs on the UI thread after more urgent work.
                Dispatcher.BeginInvoke(UpdateDataContext, DispatcherPriority.Background);
            }
        }

        protected override bool ShouldClearVisualDataOnDataContextChange(FileObject newFileObject)
        {
            // The shown data is cleared only when the new file object holds no file type statistics.
            return !newFileObject.HasFileTypeStats;
        }

    }

}
