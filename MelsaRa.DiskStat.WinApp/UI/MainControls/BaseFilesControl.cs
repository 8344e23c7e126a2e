using System;
using System.Collections;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MelsaRa.DiskStat.WinApp.Logic;
using MelsaRa.DiskStat.WinApp.Main;
using static MelsaRa.DiskStat.WinApp.Main.Content;
using MelsaRa.DiskStat.WinApp.UI.Controls;


namespace MelsaRa.DiskStat.WinApp.UI.MainControls
{
    /// <summary>
    /// Base for the file list pages. It keeps a grid's rows, a tri-state "mark all" header and the
    /// in-place rename together. Derived pages assign SortKeepingDataGrid and MarkAllCheckBox after
    /// InitializeComponent; until then every member falls back to null, zero or no-op.
    /// Joined from DiskCommander's BaseFilesControl.
    /// </summary>
    public class BaseFilesControl : BaseControl
    {
        protected SortKeepingDataGrid? SortKeepingDataGrid;
        protected CheckBox? MarkAllCheckBox;
        private bool _isUpdatingHeader;

        // Internal accessor to the grid holding the rows of this page.
        internal SortKeepingDataGrid? ListGrid => SortKeepingDataGrid;

        protected void BaseFilesControl_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            OpenFileOrFolderInList(SortKeepingDataGrid);
            e.Handled = true;
        }

        protected void BaseFilesControl_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (MainWindow.Instance != null)
                MainWindow.Instance.DiskStatContent.SelectedFolderSource = SelectedFolderSourceType.DataGrid;

            MainWindow.Instance?.UpdateContent(UpdateContentFlags.StatusBar|UpdateContentFlags.Navigation);
        }

        private void OpenFileOrFolderInList(DataGrid? selectedDataGrid)
        {
            // SelectedIndex is -1 when nothing is selected.
            if (selectedDataGrid == null || selectedDataGrid.SelectedIndex <= -1) return;

            var fileObject = selectedDataGrid.SelectedItem as FileObject;
            MainWindow.Instance?.DiskStatContent.OpenFileOrFolderInList(fileObject, SelectedFolderSourceType.DataGrid);
        }

        protected void SetItemSource(IEnumerable? fileObjectCollection, int columnIndexFirst = 0, ListSortDirection listSortDirectionFirst = ListSortDirection.Ascending, int columnIndexSecond = -1, ListSortDirection listSortDirectionSecond = ListSortDirection.Ascending)
        {
            if (SortKeepingDataGrid != null)
            {
                if (fileObjectCollection != null)
                {
                    // Derived pages may reshape the collection, for example by trimming it to a
                    // top ten, before it is shown.
                    var foCollection = GetFileObjectCollection(fileObjectCollection) ?? fileObjectCollection;

                    // set first sort option when switching to datagrid
                    if (FirstSort)
                    {
                        FirstSort = false;
                        // The initial sort is applied once per control instance; later calls keep
                        // whatever sort the user chose.
                        SortKeepingDataGrid.Sort(columnIndexFirst, listSortDirectionFirst, columnIndexSecond, listSortDirectionSecond, true);
                    }

                    if (!ReferenceEquals(SortKeepingDataGrid.ItemsSource, foCollection))
                        CancelInplaceRename();

                    SortKeepingDataGrid.ItemsSource = foCollection;
                }
                else
                    SortKeepingDataGrid.ItemsSource = null;
            }
        }

        // First toggle is set to true to get the filter and sorting set once
        bool FirstSort = true;

        public virtual void UpdateMarkAllCheckBox()
        {
            UpdateDataGridMarkAllHeaders();
        }

        /// <summary>
        /// Sets the header checkbox to the common mark state of the rows shown.
        /// </summary>
        protected void UpdateDataGridMarkAllHeaders()
        {
            if (MarkAllCheckBox == null) return;

            // The flag stops the Checked and Unchecked handlers from treating this programmatic
            // assignment as a user click.
            _isUpdatingHeader = true;
            try
            {
                MarkAllCheckBox.IsChecked = AggregateMarkState(SortKeepingDataGrid?.Items);
            }
            finally
            {
                _isUpdatingHeader = false;
            }
        }

        // Tri-state for a header over the rows currently displayed: unchecked when there are no rows, otherwise
        // the common mark state of all file and type rows, or indeterminate when they differ.
        protected static bool? AggregateMarkState(IEnumerable? rows)
        {
            bool? aggregate = false;
            bool first = true;
            if (rows == null) return false;
            foreach (var item in rows)
            {
                bool? state;
                if (item is FileObject file)
                    state = file.Marked;
                else if (item is FileObjectType type)
                    state = type.Marked;
                else
                    continue;

                if (first) { aggregate = state; first = false; continue; }
                // Example: rows marked true, true and false give null as soon as the false row is
                // reached. Rows that are neither files nor types are ignored.
                if (aggregate != state) return null;
            }
            // An empty grid, or one whose rows are of another type, reports false.
            return aggregate;
        }

        /// <summary>
        /// The common mark state of the file type rows shown: true or false when all agree, null
        /// when they differ.
        /// </summary>
        protected static bool? AreAllFileObjectTypeItemsChecked(IEnumerable rows) =>
            AggregateMarkState(rows?.OfType<FileObjectType>());

        /// <summary>
        /// The mark check box of a row: the row's file, folder or file type takes the box's state.
        /// </summary>
        protected void SelectedCheckBox_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not CheckBox checkBox)
                return;

            if (checkBox.DataContext is FileObject fileObject)
                fileObject.Marked = checkBox.IsChecked == true;
            else if (checkBox.DataContext is FileObjectType fileObjectType)
                fileObjectType.Marked = checkBox.IsChecked == true;

            MainWindow.Instance?.UpdateContent(UpdateContentFlags.StatusBar | UpdateContentFlags.MarkAllHeaders);
        }

        /// <summary>
        /// A press on the mark check box of a row that is not selected selects that row alone, so
        /// the status bar and the commands follow the row being marked.
        /// </summary>
        protected void SelectedCheckBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is DependencyObject source && FindVisualParent<DataGridRow>(source) is { IsSelected: false } row)
            {
                SortKeepingDataGrid?.SelectedItems.Clear();
                row.IsSelected = true;
            }
        }

        protected void MarkedHeader_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            // Only a real user toggle marks or unmarks the rows.
            if (!_isUpdatingHeader)
                MainWindow.Instance?.DiskStatContent.MarkAllRows(SortKeepingDataGrid, true);
        }

        protected void MarkedHeader_Unchecked(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!_isUpdatingHeader)
                MainWindow.Instance?.DiskStatContent.MarkAllRows(SortKeepingDataGrid, false);
        }

        // in-place rename of selected row in datagrid
        protected void InitializeInplaceRenameSupport()
        {
            // PreviewMouseLeftButtonDown lets us read the click before the grid's own selection logic runs.
            if (SortKeepingDataGrid != null)
                SortKeepingDataGrid.PreviewMouseLeftButtonDown += DataGrid_PreviewMouseLeftButtonDown;
        }

        /// <summary>A second click on the same row within this time is treated as a double click, not as a rename.</summary>
        private const int DoubleClickMilliseconds = 500;

        // Tracks the previous mouse click for the rename timing
        private DateTime LastClickTime = DateTime.MinValue;
        private DataGridRow? LastClickedRow = null;
        private FileNameControl? CurrentEditingControl = null;

        /// <summary>
        /// Watches for a slow second click on an already-selected row (ie. real second click after first, not a double click)
        /// This starts the in-place rename
        /// </summary>
        private void DataGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource is not DependencyObject source) return;
            // Clicks on headers or on the empty area below the rows have no DataGridRow parent.
            var row = FindVisualParent<DataGridRow>(source);
            if (row == null) return;

            // Clicks on a checkbox inside the row keep their own toggle handling.
            if (FindVisualParent<CheckBox>(source) != null) return;

            if (row.IsSelected && SortKeepingDataGrid?.SelectedItems?.Count == 1)
            {
                var now = DateTime.Now;
                var clickTimeSpan = now - LastClickTime;

                if (ReferenceEquals(LastClickedRow, row) &&
                    clickTimeSpan.TotalMilliseconds > DoubleClickMilliseconds)
                {
                    StartInplaceRename(row);
                    e.Handled = true; // Prevent normal processing
                }

                LastClickedRow = row;
                LastClickTime = now;
            }
            else
            {
                // Nothing selected or multiple selections - let normal behavior happen and cleanup the rename tracking
                LastClickedRow = null;
                LastClickTime = DateTime.MinValue;
            }
        }

        /// <summary>Start in-place rename for row</summary>
        private void StartInplaceRename(DataGridRow row)
        {
            CancelInplaceRename();

            if (row.Item is not FileObject fileObject || !fileObject.IsRenameAllowed)
                return;

            var fileNameControl = FindVisualChild<FileNameControl>(row);
            if (fileNameControl != null)
            {
                CurrentEditingControl = fileNameControl;
                fileNameControl.RenameRequested += FileNameControl_RenameRequested;
                fileNameControl.RenameCancelled += FileNameControl_RenameCancelled;
                fileNameControl.StartEditing();
            }
        }

        private void FileNameControl_RenameRequested(object? sender, RenameRequestedEventArgs e)
        {
            if (sender is FileNameControl fileNameControl)
            {
                fileNameControl.RenameRequested -= FileNameControl_RenameRequested;
                fileNameControl.RenameCancelled -= FileNameControl_RenameCancelled;

                if (fileNameControl.DataContext is FileObject fileObject)
                    MainWindow.Instance?.DiskStatContent.RenameTo(fileObject, e.NewName);

                CurrentEditingControl = null;
            }
        }

        private void FileNameControl_RenameCancelled(object? sender, System.EventArgs e)
        {
            if (sender is FileNameControl fileNameControl)
            {
                fileNameControl.RenameRequested -= FileNameControl_RenameRequested;
                fileNameControl.RenameCancelled -= FileNameControl_RenameCancelled;
            }

            CurrentEditingControl = null;
        }

        private void CancelInplaceRename()
        {
            if (CurrentEditingControl != null)
            {
                // This will trigger RenameCancelled event
                CurrentEditingControl.CancelEditing();
                CurrentEditingControl = null;
            }
        }

        /// <summary>Helper method to find child control of specific type</summary>
        private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent == null) return null;

            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);

                if (child is T t)
                    return t;

                var childOfChild = FindVisualChild<T>(child);
                if (childOfChild != null)
                    return childOfChild;
            }

            return null;
        }

        /// <summary> Refresh the grid's filter without changing ItemsSource</summary>
        public void RefreshFilter()
        {
            SortKeepingDataGrid?.RefreshFilter();
        }

        /// <summary> The rows currently selected in this page's DataGrid</summary>
        public FileObjectCollection? SelectedItems => SortKeepingDataGrid?.SelectedItemsClean;

        /// <summary> Public entry point for the rename command: start in-place rename on the single
        /// selected row.
        /// </summary>
        public void StartInplaceRenameForSelectedItem()
        {
            if (SortKeepingDataGrid?.SelectedItems?.Count == 1 &&
                SortKeepingDataGrid.SelectedItem is { } selectedItem)
            {
                if (SortKeepingDataGrid.ItemContainerGenerator.ContainerFromItem(selectedItem) is DataGridRow row)
                    StartInplaceRename(row);
            }
        }

        protected override void ClearVisualData()
        {
            if (SortKeepingDataGrid != null)
                SortKeepingDataGrid.ItemsSource = null;
        }
    }
}
