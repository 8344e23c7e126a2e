/*
 * Shows the data-context folder as a tree map under a path bar, drawn by TreeMapNodeControl.
 * Data-context updates, theme toggles and LargestFolderStats changes all redraw through
 * UpdateDataContext, which skips the work while the control is not visible for update.
 */
using MelsaRa.DiskCommander.WinApp.Main;
using MelsaRa.DiskCommander.WinApp.UI.Controls;
using MelsaRa.DiskCommander.WinApp.UI.MainControls;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;

namespace MelsaRa.DiskCommander.WinApp.UI.Charts
{
    public partial class TreeMapChartControl : BaseControl
    {
        public FileObject SelectedItem { get; set; }

        public TreeMapChartControl()
        {
            InitializeComponent();
        }

        public void UpdateData()
        {
            if (!(DataContext is FileObject))
            {
                return;
            }

            FileObject fileObject = DataContext as FileObject;
            PathBar.Show(fileObject);
            if (fileObject != null && fileObject.HasTreeMap)
            {
                // IsTreeMapProcessing is raised only around the synchronous Update call. A folder
                // without tree-map data gets just the path bar.
                fileObject.IsTreeMapProcessing = true;
                TreeMapNodeControl.Update(fileObject);
                fileObject.IsTreeMapProcessing = false;
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Each load registers a callback that redraws the map when the resource scheme is
            // toggled.
            MainWindow.AddToggleResourceShemeCallback(() =>
            {
                UpdateDataContext();
            });
        }

        public override void UpdateDataContext()
        {
            if (DataContext == null || !(DataContext is FileObject))
            {
                return;
            }

            if (!IsControlVisibleForUpdate())
            {
                return;
            }

            UpdateData();
        }

        protected override bool ShouldClearVisualDataOnDataContextChange(FileObject newFileObject)
        {
            // Asks for a clear only when the new folder has no tree-map data.
            return !newFileObject.HasTreeMap;
        }

        protected override void ClearVisualData()
        {
            TreeMapNodeControl.Clear();
        }

        protected override void OnFileObjectPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnFileObjectPropertyChanged(sender, e);
            // Only LargestFolderStats changes redraw, deferred at Background priority and skipped
            // while hidden.
            if (e.PropertyName == nameof(FileObject.LargestFolderStats))
            {
                if (!IsControlVisibleForUpdate())
                {
                    return;
                }
                Dispatcher.BeginInvoke((Action)UpdateDataContext, DispatcherPriority.Background);
            }
        }
    }
}
