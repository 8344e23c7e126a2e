/*
 * Keeps a disk statistics summary view in step with the FileObject set as its DataContext by
 * refreshing its child panels: largest files, largest folders, file categories, used space and
 * file type usage. A refresh runs when the data context changes, when the base class asks for one,
 * or when one of four statistics properties on the FileObject changes. Refreshes are skipped while
 * the control is not visible for updates. Property-change refreshes are queued on the dispatcher
 * rather than run inline.
 */
using MelsaRa.DiskStat.WinApp.Main;
using MelsaRa.DiskStat.WinApp.UI.Controls;
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;

namespace MelsaRa.DiskStat.WinApp.UI.MainControls
{
    /// <summary>
    /// Interaction logic for DiskStatisticsControl.xaml
    /// </summary>
    public partial class DiskStatisticsControl : BaseControl
    {
        public DiskStatisticsControl()
        {
            InitializeComponent();
        }

        #region Public Methods

        public override void UpdateDataContext()
        {
            UpdateData();
        }

        public void UpdateData()
        {
            // Only a FileObject data context can feed the child panels; any other value, including
            // null, leaves them as they are.
            if (    DataContext is not FileObject)
                return;

            // The refresh is skipped while the control is not visible for updates, so hidden tabs
            // do no work.
            if (!IsControlVisibleForUpdate())
                return;

            // summary control
            LargestFilesControl.UpdateDataContext();
            LargestFoldersControl.UpdateDataContext();
            DiskStatFileCategoryStats.UpdateData();
            DiskStatUsedSpaceStats.UpdateData();
            FileTypeUsageControl.UpdateData();
        }

        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            UpdateData();
        }

        #endregion // Public Methods

        #region MainControlBase

        /// <summary>
        /// Visual data is cleared when the new object has no disk statistics yet.
        /// </summary>
        protected override bool ShouldClearVisualDataOnDataContextChange(FileObject newFileObject)
        {
            return !newFileObject.HasDiskStatistics;
        }

        /// <summary>
        /// Runs the same child refreshes as UpdateData but without the DataContext and visibility
        /// checks, so the panels are reset even while hidden.
        /// </summary>
        protected override void ClearVisualData()
        {
            LargestFilesControl.UpdateDataContext();
            LargestFoldersControl.UpdateDataContext();
            DiskStatFileCategoryStats.UpdateData();
            DiskStatUsedSpaceStats.UpdateData();
            FileTypeUsageControl.UpdateData();
        }

        #endregion // MainControlBase


        #region CheckBox updates

        public void UpdateMarkAllCheckBox()
        {
            LargestFilesControl.UpdateMarkAllCheckBox();
            LargestFoldersControl.UpdateMarkAllCheckBox();
        }
        #endregion



        #region File Object Property Changes
        protected override void OnFileObjectPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            base.OnFileObjectPropertyChanged(sender, e);

            // Only changes to the four statistics properties trigger a refresh; every other
            // property change is handled by the base class alone.
            if(e.PropertyName is nameof(FileObject.LargestFilesStats) or
                                 nameof(FileObject.LargestFolderStats) or
                                 nameof(FileObject.FileCategoryStats) or
                                 nameof(FileObject.UsedSpaceStats))
            {
                if (!IsControlVisibleForUpdate())
                    return;

                // The refresh is queued at Background priority, so it runs after higher-priority
                // dispatcher work instead of inside the property change notification.
                Dispatcher.BeginInvoke(this.UpdateDataContext, DispatcherPriority.Background);
            }
        }
        #endregion // File Object Property Changes
    }
}
