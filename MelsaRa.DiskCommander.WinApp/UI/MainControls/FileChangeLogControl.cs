/*
 * Shows a log of file changes from a FileChangeLogVM in a DataGrid and keeps a pause/resume header
 * command in step with it. IsPaused drives the pause state: a change, whether from the menu click
 * or from outside, is passed on to the view model and refreshes the menu item's label and icon.
 * ItemsCount copies the view model's count so it can be bound.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using MelsaRa.DiskCommander.WinApp.ViewModels;

namespace MelsaRa.DiskCommander.WinApp.UI.MainControls
{
    /// <summary>
    /// Interaction logic for FileChangeLogControl.xaml
    /// </summary>
    public partial class FileChangeLogControl
    {
        public static readonly DependencyProperty IsPausedProperty = DependencyProperty.Register(nameof(IsPaused), typeof(bool), typeof(FileChangeLogControl), new PropertyMetadata(false, OnIsPausedChanged));
        public static readonly DependencyProperty ItemsCountProperty = DependencyProperty.Register(nameof(ItemsCount), typeof(int), typeof(FileChangeLogControl), new PropertyMetadata(0));

        private FileChangeLogVM _viewModel = null!;
        private MenuItem? _pauseResumeCommand;

        public bool IsPaused
        {
            get => (bool)GetValue(IsPausedProperty);
            set => SetValue(IsPausedProperty, value);
        }

        /// <summary>
        /// Changes that arrive before the constructor has created the view model are not passed on.
        /// </summary>
        private static void OnIsPausedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is FileChangeLogControl control && control._viewModel is not null)
            {
                control._viewModel.IsPaused = (bool)e.NewValue;
                control.UpdatePauseResumeMenuItem();
            }
        }

        public int ItemsCount
        {
            get => (int)GetValue(ItemsCountProperty);
            set => SetValue(ItemsCountProperty, value);
        }

        public FileChangeLogControl()
        {
            InitializeComponent();
            
            _viewModel = new FileChangeLogVM();
            DataGrid.ItemsSource = _viewModel.LogItems;

            DataGrid.Sort(0, ListSortDirection.Descending);

            // Bind ViewModel events
            _viewModel.PropertyChanged += ViewModel_PropertyChanged;

            // The menu item is first brought in line with IsPaused when the control is loaded.
            Loaded += (s, e) => UpdatePauseResumeMenuItem();
        }

        private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(FileChangeLogVM.ItemsCount))
            {
                // Only changes to ItemsCount are copied; other view model properties are ignored
                // here.
                ItemsCount = _viewModel?.ItemsCount ?? 0;
            }
        }


        private void PauseResumeMenuItem_Click(object sender, RoutedEventArgs e)
        {
            IsPaused = !IsPaused;
        }

        private void UpdatePauseResumeMenuItem()
        {
            // The menu item is looked up by name in MainControlHeader and cached once found; until
            // then every call tries again and otherwise returns without changes.
            if (_pauseResumeCommand is null && MainControlHeader.TryGetCommand("PauseResumeMenuItem", out Control? control))
            {
                _pauseResumeCommand = control as MenuItem;
            }

            if (_pauseResumeCommand is null)
            {
                return;
            }

            // Label and icon show the action a click will take: resume with a play icon while
            // paused, pause otherwise. The icon stays unchanged if the template resource isn't
            // found.
            _pauseResumeCommand.Header = IsPaused ? Properties.Resources.FileChangeLog_ResumeLogging : Properties.Resources.FileChangeLog_PauseLogging;
            
            if (Application.Current?.TryFindResource(IsPaused ? "ToolbarPlayPath" : "ToolbarPausePath") is DataTemplate pauseTemplate)
            {
                _pauseResumeCommand.Icon = new ContentControl { Width = 16d, Height = 16d, ContentTemplate = pauseTemplate };
            }
        }

        private void ClearLogMenuItem_Click(object? sender, RoutedEventArgs e)
        {
            _viewModel?.ClearLog();
        }
    }
}
