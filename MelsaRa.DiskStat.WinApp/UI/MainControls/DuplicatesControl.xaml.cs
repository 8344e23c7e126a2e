/*
 * Shows the duplicates of the FileObject set as DataContext in a sortable grid built on
 * BaseFilesControl. A dependency property bound to the control's own DataContext calls
 * UpdateDataContext whenever that context changes. UpdateDataContext reloads the grid and shows or
 * hides the control. Right-clicks and key presses are handed to the main window's content, so this
 * grid behaves like the main duplicates list.
 */
using MelsaRa.DiskCommander.LibEngine.DataStructures;
using MelsaRa.DiskStat.WinApp.Main;
using System.Collections;
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;

namespace MelsaRa.DiskStat.WinApp.UI.MainControls
{
    /// <summary>
    /// Interaction logic for DuplicatesControl.xaml
    /// </summary>
    public partial class DuplicatesControl : BaseFilesControl
    {
        #region Properties

        /// <summary>
        /// The empty Binding set in the constructor ties this property to DataContext, so its
        /// change callback works as a DataContext-changed hook.
        /// </summary>
        public static readonly DependencyProperty BoundDataContextProperty = DependencyProperty.Register("BoundDataContext", typeof(object), typeof(DuplicatesControl), new PropertyMetadata(null, OnBoundDataContextChanged));

        #endregion Properties

        #region Eventhandlers

        private static void OnBoundDataContextChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender is DuplicatesControl control)
            {
                control.UpdateDataContext();
            }
        }

        #endregion Eventhandlers

        #region Methods

        protected override IEnumerable? GetFileObjectCollection(IEnumerable? fileObjectCollection)
        {
            return fileObjectCollection;
        }

        #endregion Methods

        #region Constructors

        public DuplicatesControl()
        {
            this.InitializeComponent();
            // The grid is assigned before the binding is set. If a DataContext is already present,
            // setting the binding can run UpdateDataContext at once.
            base.SortKeepingDataGrid = this.DiskStatDuplicatesOfThisFile;
            this.SetBinding(BoundDataContextProperty, new Binding());
        }

        #endregion Constructors

        #region Methods

        public override void UpdateDataContext()
        {
            // Any context that is not a FileObject empties the grid and collapses the control.
            if (this.DataContext == null ||
                this.DataContext is not FileObject)
            {
                // Both branches pass the same sort arguments, so the ordering stays the same
                // whether the grid is filled or cleared.
                this.SetItemSource(null, 2, ListSortDirection.Descending, -1, ListSortDirection.Ascending);
                this.Visibility = Visibility.Collapsed;
            }
            else
            {
                this.SetItemSource((this.DataContext as FileObject)?.DuplicatesOfThisFile, 2, ListSortDirection.Descending, -1, ListSortDirection.Ascending);
                this.DataGrid_MarkAllCheckBox.DataContext = this.DataContext;
                // Visible only when the count is above zero. A null FileObject gives a null count,
                // the comparison is false, and the control collapses.
                this.Visibility = (this.DataContext as FileObject)?.DuplicatesOfThisFileCount > 0 ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        #endregion Methods

        #region Eventhandlers

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Clearing DataContext fires the bound property's callback, which empties the grid and
            // collapses the control.
            this.DataContext = null;
        }

        private void DataGridRow_DuplicatesControl_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Delegates to the main duplicates list's handler, so rows here are handled the same
            // way as rows there.
            MainWindow.Instance?.DiskStatContent.DuplicatesListControl.DataGridRow_MouseRightButtonUp(sender, e);
        }

        #endregion Eventhandlers

        private void DiskStatDuplicatesOfThisFile_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // The main content handles the key using this grid's selected items.
            MainWindow.Instance?.DiskStatContent.HandlePreviewKeyDown(this.SelectedItems, e);
        }
    }
}
