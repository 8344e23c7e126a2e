/*
 * Lists the duplicate files of an analysed folder in a sortable grid and feeds a details panel
 * with the chosen row. UpdateDataContext binds the grid to the FileObject's Duplicates, or clears
 * it when there is no FileObject or the folder is not analysed. After binding, the first row is
 * selected in a deferred dispatcher call. Row clicks, the mark-all buttons and context menus are
 * forwarded to the main window's Content. The duplicates menu is enabled only while no scan is
 * running or scheduled.
 */
using MelsaRa.DiskStat.WinApp.UI.Controls;
using System.ComponentModel;
using System.Windows;
using MelsaRa.DiskStat.WinApp.Main;
using static MelsaRa.DiskStat.WinApp.Main.Content;
using System.Windows.Input;
using System.Windows.Controls;
using System.Collections;
using System.Windows.Threading;

namespace MelsaRa.DiskStat.WinApp.UI.MainControls
{
    
    /// <summary>
    /// Interaction logic for DuplicatesListControl.xaml
    /// </summary>
    public partial class DuplicatesListControl : BaseFilesControl
    {
        #region MainControlBase
        /// <summary>
        /// Duplicates are shown exactly as supplied, with no filtering or reshaping.
        /// </summary>
        protected override IEnumerable? GetFileObjectCollection(IEnumerable? fileObjectCollection)
        {
            return fileObjectCollection;
        }

        #endregion // MainControlBase



        #region DataGrid Event Handling

        public DuplicatesListControl()
        {
            InitializeComponent();

            // Points the base class's SortKeepingDataGrid at this grid; the right-click handler
            // passes that same grid to Content.
            SortKeepingDataGrid = DataGrid;

            InitializeInplaceRenameSupport();
        }

        public void DataGridRow_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            MainWindow.Instance?.DiskStatContent
                              .DataGridRow_MouseRightButtonUp(SortKeepingDataGrid, ContextMenuType.DataGridRow_Duplicates, sender, e);
        }
        #endregion // DataGrid Event Handling



        #region Commands

        public override void UpdateDataContext()
        {
            if (DataContext is null || DataContext is not FileObject)
            {
                // All three branches pass the same sort arguments, so the sort order stays the
                // same whether the grid is filled or emptied.
                SetItemSource(null, 3, ListSortDirection.Descending, -1, ListSortDirection.Ascending);

                UpdateMarkAllCheckBox();
                ClearDuplicatesDetailsPanel();
                return;
            }

            // A null cast result counts as not analysed, so the grid is emptied and the details
            // panel cleared.
            if ((DataContext as FileObject)?.IsFolderAnalyzed ?? false)
            {
                SetItemSource((DataContext as FileObject)?.Duplicates,
                              3, ListSortDirection.Descending, -1, ListSortDirection.Ascending);
                SelectFirstItemIfAvailable();
            }
            else
            {
                SetItemSource(null, 3, ListSortDirection.Descending, -1, ListSortDirection.Ascending);
                UpdateMarkAllCheckBox();
                ClearDuplicatesDetailsPanel();
            }
        }

        private void SelectFirstItemIfAvailable()
        {
            // Deferred to Loaded priority so the grid has taken in the new ItemsSource before
            // Items is inspected. If the grid is empty or already has a selection, the details
            // panel is cleared instead of being set.
            Dispatcher.BeginInvoke(() =>
            {
                if (DataGrid != null &&
                    DataGrid.Items != null &&
                    DataGrid.Items.Count > 0 &&
                    DataGrid.SelectedIndex < 0)
                {
                    DataGrid.SelectedIndex = 0;
                    // The details panel is fed directly because setting SelectedIndex here does
                    // not pass through the row-click handler that normally sets it.
                    DuplicatesControl.DataContext = DataGrid.Items[0];
                    DataGrid.ScrollIntoView(DataGrid.Items[0]);
                }
                else
                {
                    ClearDuplicatesDetailsPanel();
                }
            }, DispatcherPriority.Loaded);
        }

        public FileObject? GetSelectedFile()
        {
            return DataGrid?.SelectedItem as FileObject;
        }

        #endregion // Commands


        #region Commands
        private void ClearDuplicatesDetailsPanel()
        {
            DuplicatesControl.DataContext = null;
        }
        #endregion // Commands


        private void DataGridRow_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The clicked row's item becomes the details panel's context before the shared base
            // click handling runs.
            DuplicatesControl.DataContext = (sender as DataGridRow)?.DataContext;
            BaseFilesControl_MouseLeftButtonUp(sender, e);
        }

        #region Menu Events

        private Content? DiskStatContent => MainWindow.Instance?.DiskStatContent;

        private void MarkAllDuplicatesButton_Click(object sender, RoutedEventArgs e)
        {
            DiskStatContent?.Menu_MarkAllDuplicates_Click(sender, e);
        }

        private void MarkAllOriginalsButton_Click(object sender, RoutedEventArgs e)
        {
            DiskStatContent?.Menu_MarkAllOriginals_Click(sender, e);
        }

        private void Menu_Duplicates_DropDownOpening(object sender, RoutedEventArgs e)
        {
            UpdateDuplicatesMenu();
        }
        #endregion


        
        private void UpdateDuplicatesMenu()
        {
            // Read once, so all three menu entries are judged against the same scan state.
            bool isAnyScanRunningOrScheduled = FileObject.IsAnyScanRunningOrScheduled;
            MainControlHeader.SetEnabled("DuplicatesMenu", !isAnyScanRunningOrScheduled);
            // The mark-all entries also need a selected folder that has duplicates; with no
            // Content or no selected folder they stay disabled.
            MainControlHeader.SetEnabled("MarkAllDuplicatesMenuItem", !isAnyScanRunningOrScheduled && (DiskStatContent?.SelectedFolder?.HasDuplicates ?? false));
            MainControlHeader.SetEnabled("MarkAllOriginalsMenuItem", !isAnyScanRunningOrScheduled && (DiskStatContent?.SelectedFolder?.HasDuplicates ?? false));
        }
        #region MainControlBase

        protected override bool ShouldClearVisualDataOnDataContextChange(FileObject newFileObject)
        {
            // Visual data is cleared when the new object has no duplicates.
            return !newFileObject.HasDuplicates;
        }
        #endregion // MainControlBase

    }
}
