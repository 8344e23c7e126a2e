/*
 * Shows a live log of file and directory changes, backed by a FileChangeLogVM that the control
 * creates and owns. The grid is bound to the view model's LogItems and sorted on column 0
 * descending. IsPaused is a dependency property whose change callback forwards the value to the
 * view model and updates the header's pause/resume menu item. Item-count changes from the view
 * model are mirrored into ItemsCount, and the main window's status bar is refreshed.
 */
using MelsaRa.DiskStat.WinApp.Main;
using MelsaRa.DiskStat.WinApp.ViewModels;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.DiskStat.WinApp.UI.MainControls
{
    /// <summary>
    /// Log control for tracking file and directory changes
    /// </summary>
    public partial class FileChangeLogControl : UserControl
    {
        /// <summary>
        /// Created in the constructor and used by the property callback and the event handlers.
        /// </summary>
        private FileChangeLogVM? _viewModel;

        #region Dependency Properties

        public static readonly DependencyProperty IsPausedProperty = DependencyProperty.Register(
            nameof(IsPaused),
            typeof(bool),
            typeof(FileChangeLogControl),
            new PropertyMetadata(false, OnIsPausedChanged));

        public bool IsPaused
        {
            get => (bool)GetValue(IsPausedProperty);
            set => SetValue(IsPausedProperty, value);
        }

        private static void OnIsPausedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Property changes that arrive before the view model exists are not forwarded and do
            // not update the menu item.
            if (d is FileChangeLogControl control && control._viewModel != null)
            {
                control._viewModel.IsPaused = (bool)e.NewValue;
                control.UpdatePauseResumeMenuItem();
            }
        }

        public static readonly DependencyProperty ItemsCountProperty = DependencyProperty.Register(
            nameof(ItemsCount),
            typeof(int),
            typeof(FileChangeLogControl),
            new PropertyMetadata(0));

        public int ItemsCount
        {
            get => (int)GetValue(ItemsCountProperty);
            set => SetValue(ItemsCountProperty, value);
        }

        #endregion // Dependency Properties

        public FileChangeLogControl()
        {
            InitializeComponent();
            
            _viewModel = new FileChangeLogVM();
            // The grid is bound directly to the view model's collection, so items added there
            // appear without any further calls.
            DataGrid.ItemsSource = _viewModel.LogItems;
            
            // Set initial sort to newest entries first
            DataGrid.Sort(0, ListSortDirection.Descending, -1, ListSortDirection.Ascending, true);
            
            // Subscribe to ViewModel property changes
            _viewModel.PropertyChanged += ViewModel_PropertyChanged;
            
            // Initialize menu state
            Loaded += (s, e) => UpdatePauseResumeMenuItem();
        }

        #region Event Handlers

        /// <summary>
        /// Only ItemsCount is mirrored; other view model property changes are ignored here.
        /// </summary>
        private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(FileChangeLogVM.ItemsCount))
            {
                // A null view model yields zero.
                ItemsCount = _viewModel?.ItemsCount ?? 0;
                
                // Update status bar to show new item count
                MainWindow.Instance?.UpdateStatusBar();
            }
        }

        private void PauseResumeMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Toggling goes through the dependency property, so OnIsPausedChanged updates both the
            // view model and the menu item.
            IsPaused = !IsPaused;
        }

        /// <summary>
        /// While paused, the item offers Resume with the play icon; otherwise it offers Pause with
        /// the pause icon. The icon is passed by its resource name, not its value.
        /// </summary>
        private void UpdatePauseResumeMenuItem()
        {
            if (IsPaused)
            {
                MainControlHeader.SetMenuItemText("PauseResumeMenuItem", Properties.Resources.FileChangeLog_ResumeLogging);
                MainControlHeader.SetMenuItemIcon("PauseResumeMenuItem", nameof(Properties.Resources.ToolbarPlayPath));
            }
            else
            {
                MainControlHeader.SetMenuItemText("PauseResumeMenuItem", Properties.Resources.FileChangeLog_PauseLogging);
                MainControlHeader.SetMenuItemIcon("PauseResumeMenuItem", nameof(Properties.Resources.ToolbarPausePath));
            }
        }

        private void ClearLogMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Clearing goes to the view model; the count shown here follows through its ItemsCount
            // change notification.
            _viewModel?.ClearLog();
        }

        #endregion // Event Handlers
    }
}
