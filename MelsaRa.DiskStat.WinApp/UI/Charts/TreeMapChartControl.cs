/*
 * Shows a tree map of the FileObject in DataContext by handing that object to TreeMapNodeControl.
 * UpdateData draws only when the object has a tree map, and it sets the object's
 * IsTreeMapProcessing flag around the call. Redraws come from a data context change, a
 * LargestFolderStats property change and a resource scheme toggle, and ClearVisualData empties the
 * node control.
 */
using System.ComponentModel;
using System.Windows;
using MelsaRa.DiskCommander.LibEngine.DataStructures;
using MelsaRa.DiskStat.WinApp.Main;
using MelsaRa.DiskStat.WinApp.UI.MainControls;

namespace MelsaRa.DiskStat.WinApp.UI.Charts
{
    public partial class TreeMapChartControl : BaseControl
    {
        public TreeMapChartControl()
        {
            InitializeComponent();
        }

        public FileObject SelectedItem { get; set; }

        public void UpdateData()
        {
            if (!(DataContext is FileObject))
            {
                return;
            }
            FileObject data = DataContext as FileObject;
            // IsTreeMapProcessing is set just before TreeMapNodeControl.Update and reset right
            // after it. Objects without a tree map are left untouched.
            if (data != null && data.HasTreeMap)
            {
                data.IsTreeMapProcessing = true;
                TreeMapNodeControl.Update(data);
                data.IsTreeMapProcessing = false;
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // The scheme toggle callback calls UpdateData directly rather than UpdateDataContext;
            // UpdateData makes its own FileObject check.
            MainWindow.AddToggleResourceShemeCallback(new System.Action(() =>
            {
                UpdateData();
            }));
        }

        public override void UpdateDataContext()
        {
            if (DataContext == null)
            {
                return;
            }
            if (!(DataContext is FileObject))
            {
                return;
            }

            UpdateData();
        }

        protected override bool ShouldClearVisualDataOnDataContextChange(FileObject newFileObject)
        {
            // Returns true when the new FileObject has no tree map.
            return !newFileObject.HasTreeMap;
        }

        protected override void ClearVisualData()
        {
            TreeMapNodeControl.Clear();
        }

        protected override void OnFileObjectPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnFileObjectPropertyChanged(sender, e);
            
            // The tree map is redrawn on LargestFolderStats changes, queued at Background priority
            // on the dispatcher. The redraw is skipped when IsControlVisibleForUpdate is false.
            if (e.PropertyName == "LargestFolderStats")
            {
                if (!IsControlVisibleForUpdate())
                {
                    return;
                }
                Dispatcher.BeginInvoke(new System.Action(UpdateDataContext), System.Windows.Threading.DispatcherPriority.Background);
            }
        }
    }
}
