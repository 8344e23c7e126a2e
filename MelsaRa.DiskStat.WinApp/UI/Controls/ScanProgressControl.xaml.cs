using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace MelsaRa.DiskStat.WinApp.UI.Controls
{
    /// <summary>
    /// Progress of a running scan inside a page: a wait indicator until the first percent, then a
    /// bar with its percentage. Joined from DiskCommander's ScanProgressControl, without its
    /// empty-state, snapshot and remote panels, which DiskStat does not have.
    /// </summary>
    public partial class ScanProgressControl : UserControl
    {
        public static readonly DependencyProperty IsVirtualDiskProperty = DependencyProperty.Register(
            nameof(IsVirtualDisk), typeof(bool), typeof(ScanProgressControl),
            new PropertyMetadata(false));

        /// <summary>
        /// Set for a virtual disk (a loaded analysis or disk image), for which a page has no live
        /// data to scan; the control then shows no progress.
        /// </summary>
        public bool IsVirtualDisk
        {
            get { return (bool)GetValue(IsVirtualDiskProperty); }
            set { SetValue(IsVirtualDiskProperty, value); }
        }

        public ScanProgressControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Hidden rather than Collapsed, so the control keeps its layout space when switched off
        /// this way.
        /// </summary>
        public void UpdateVisibility(bool visible)
        {
            Visibility = visible ? Visibility.Visible : Visibility.Hidden;
        }

        public void Start()
        {
            IsCancelled = false;
            // Reset runs on the dispatcher at Background priority, so it is queued behind pending
            // UI work; IsCancelled is cleared immediately on the calling thread.
            Dispatcher.BeginInvoke(() =>
            {
                Visibility = Visibility.Visible;
                LastPercent = 0;
                ProgressText.Text = string.Empty;
                UpdateProgress(0);
            }, DispatcherPriority.Background);
        }

        /// <summary>
        /// Highest percent shown so far; only touched on the dispatcher thread.
        /// </summary>
        double LastPercent = 0;

        public void UpdateProgress(double percent)
        {
            Dispatcher.BeginInvoke(() =>
            {
                // Progress only moves forward; a value of zero or below resets it. Example: 40
                // then 35 keeps 40; 0 resets to the wait state.
                if (percent > LastPercent || percent <= 0)
                {
                    LastPercent = percent;
                    // Below 1 percent the bar stays hidden, so 0.4 shows no "0%" text.
                    ShowWaitProgress(percent < 1);
                    if (percent >= 1)
                    {
                        ProgressBar.Value = percent;
                        ProgressText.Text = $"{percent:0}%";
                    }
                }
            }, DispatcherPriority.Background);
        }

        private void ShowWaitProgress(bool show)
        {
            if (IsVirtualDisk)
            {
                show = true;
            }
            WaitProgress.Visibility = show && !IsVirtualDisk ? Visibility.Visible : Visibility.Collapsed;
            ProgressBar.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
            ProgressText.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Only a flag for callers to poll; Cancel stops nothing in this control.
        /// </summary>
        public bool IsCancelled { get; private set; }

        public void Cancel()
        {
            IsCancelled = true;
        }
    }
}
