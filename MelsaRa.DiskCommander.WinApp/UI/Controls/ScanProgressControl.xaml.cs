/*
 * A WPF user control that lies over a results view and either shows one state panel, chosen by
 * selecting one of its tabs (processing, not analyzed, empty folder, no data, remote error,
 * virtual disk), or collapses so the results show through. Six dependency properties and the
 * process-wide application state both trigger UpdateVisibility, which walks a fixed priority list
 * and stops at the first match. While the processing tab is on screen, a 400 ms timer holds back a
 * switch to an empty-state panel, and each new request restarts the wait. Start, UpdateProgress,
 * ShowWaitProgress and End queue progress-bar updates on the dispatcher, so callers on other
 * threads can drive them. The state-manager subscription made in the constructor is removed on
 * Unloaded, which also stops the timer.
 */
using MelsaRa.DiskCommander.LibEngine;
using MelsaRa.DiskCommander.WinApp.Logic;
using MelsaRa.DiskCommander.WinApp.Main;
using MelsaRa.DiskCommander.WinApp.Properties;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace MelsaRa.DiskCommander.WinApp.UI.Controls
{
    /// <summary>
    /// Interaktionslogik für ScanProgressControl.xaml
    /// </summary>
    public partial class ScanProgressControl : UserControl
    {
        /// <summary>
        /// These have no change callback, so setting IsAccessible, IsFolder, IsDuplicates or
        /// IsStatic never re-runs the visibility decision on its own; IsFolder and IsStatic are
        /// only read on the next pass that a callback property or a state change triggers.
        /// </summary>
        public static readonly DependencyProperty IsAccessibleProperty = DependencyProperty.Register(nameof(IsAccessible), typeof(bool), typeof(ScanProgressControl));
        public static readonly DependencyProperty IsFolderProperty = DependencyProperty.Register(nameof(IsFolder), typeof(bool), typeof(ScanProgressControl));
        public static readonly DependencyProperty IsDuplicatesProperty = DependencyProperty.Register(nameof(IsDuplicates), typeof(bool), typeof(ScanProgressControl));
        public static readonly DependencyProperty IsStaticProperty = DependencyProperty.Register(nameof(IsStatic), typeof(bool), typeof(ScanProgressControl));
        /// <summary>
        /// Created on first use and run as a one-shot. It holds the processing tab for 400 ms
        /// before an empty-state panel may replace it.
        /// </summary>
        private DispatcherTimer? _emptyStateGraceTimer;
        /// <summary>
        /// True only while the timer's Tick handler re-runs UpdateVisibility, so that one pass
        /// skips the deferral; it is reset in a finally block so the next transition gets its own
        /// grace period.
        /// </summary>
        private bool _emptyStateGraceElapsed;

        /// <summary>
        /// Each property registered with OnVisibilityChangedCallBack (IsVirtualDisk, HasData,
        /// DataCount, IsRemoteLoading, RemoteErrorText and IsProcessing) re-runs UpdateVisibility
        /// whenever its value changes.
        /// </summary>
        public static readonly DependencyProperty IsVirtualDiskProperty = DependencyProperty.Register(
            nameof(IsVirtualDisk), typeof(bool), typeof(ScanProgressControl),
            new PropertyMetadata(OnVisibilityChangedCallBack));

        public static readonly DependencyProperty UseVolumeOrSubRootProperty = DependencyProperty.Register(nameof(UseVolumeOrSubRoot), typeof(bool), typeof(ScanProgressControl));
        public static readonly DependencyProperty DataTitleProperty = DependencyProperty.Register(nameof(DataTitle), typeof(string), typeof(ScanProgressControl));
        public static readonly DependencyProperty DataTextProperty = DependencyProperty.Register(nameof(DataText), typeof(string), typeof(ScanProgressControl));
        public static readonly DependencyProperty ActionTextProperty = DependencyProperty.Register(nameof(ActionText), typeof(string), typeof(ScanProgressControl), new PropertyMetadata(MelsaRa.DiskCommander.WinApp.Properties.Resources.Result_Start));
        public static readonly DependencyProperty IsActionAvailableProperty = DependencyProperty.Register(nameof(IsActionAvailable), typeof(bool), typeof(ScanProgressControl), new PropertyMetadata(true));
        public static readonly DependencyProperty DataIconPathProperty = DependencyProperty.Register(nameof(DataIconPath), typeof(DataTemplate), typeof(ScanProgressControl));

        public bool IsAccessible
        {
            get { return (bool)GetValue(IsAccessibleProperty); }
            set { SetValue(IsAccessibleProperty, value); }
        }

        public bool IsFolder
        {
            get { return (bool)GetValue(IsFolderProperty); }
            set { SetValue(IsFolderProperty, value); }
        }

        public bool IsDuplicates
        {
            get { return (bool)GetValue(IsDuplicatesProperty); }
            set { SetValue(IsDuplicatesProperty, value); }
        }

        public bool IsStatic
        {
            get { return (bool)GetValue(IsStaticProperty); }
            set { SetValue(IsStaticProperty, value); }
        }

        public bool IsVirtualDisk
        {
            get { return (bool)GetValue(IsVirtualDiskProperty); }
            set { SetValue(IsVirtualDiskProperty, value); }
        }

        public bool UseVolumeOrSubRoot
        {
            get { return (bool)GetValue(UseVolumeOrSubRootProperty); }
            set { SetValue(UseVolumeOrSubRootProperty, value); }
        }

        public string DataTitle
        {
            get { return (string)GetValue(DataTitleProperty); }
            set { SetValue(DataTitleProperty, value); }
        }

        public string DataText
        {
            get { return (string)GetValue(DataTextProperty); }
            set { SetValue(DataTextProperty, value); }
        }

        public string ActionText
        {
            get { return (string)GetValue(ActionTextProperty); }
            set { SetValue(ActionTextProperty, value); }
        }

        public bool IsActionAvailable
        {
            get { return (bool)GetValue(IsActionAvailableProperty); }
            set { SetValue(IsActionAvailableProperty, value); }
        }

        private void ActionButton_Click(object sender, RoutedEventArgs e)
        {
            // Runs the action of the page that is active in the main window's content; with no
            // main window instance or no content, the click does nothing.
            MainWindow.Instance?.DiskCommanderContent?.RunActivePageAction();
        }

        public static readonly DependencyProperty HasDataProperty = DependencyProperty.Register(
            nameof(HasData), typeof(bool), typeof(ScanProgressControl),
            new PropertyMetadata(OnVisibilityChangedCallBack));

        public static readonly DependencyProperty DataCountProperty = DependencyProperty.Register(
            nameof(DataCount), typeof(long), typeof(ScanProgressControl),
            new PropertyMetadata(OnVisibilityChangedCallBack));

        public static readonly DependencyProperty ProcessingTitleProperty = DependencyProperty.Register(nameof(ProcessingTitle), typeof(string), typeof(ScanProgressControl));
        public static readonly DependencyProperty ProcessingTextProperty = DependencyProperty.Register(nameof(ProcessingText), typeof(string), typeof(ScanProgressControl));
        public static readonly DependencyProperty ProcessingIconPathProperty = DependencyProperty.Register(nameof(ProcessingIconPath), typeof(DataTemplate), typeof(ScanProgressControl));

        public DataTemplate DataIconPath
        {
            get { return (DataTemplate)GetValue(DataIconPathProperty); }
            set { SetValue(DataIconPathProperty, value); }
        }

        public bool HasData
        {
            get { return (bool)GetValue(HasDataProperty); }
            set { SetValue(HasDataProperty, value); }
        }

        public long DataCount
        {
            get { return (long)GetValue(DataCountProperty); }
            set { SetValue(DataCountProperty, value); }
        }

        public string ProcessingTitle
        {
            get { return (string)GetValue(ProcessingTitleProperty); }
            set { SetValue(ProcessingTitleProperty, value); }
        }
        public string ProcessingText
        {
            get { return (string)GetValue(ProcessingTextProperty); }
            set { SetValue(ProcessingTextProperty, value); }
        }

        public DataTemplate ProcessingIconPath
        {
            get { return (DataTemplate)GetValue(ProcessingIconPathProperty); }
            set { SetValue(ProcessingIconPathProperty, value); }
        }

        public static readonly DependencyProperty IsRemoteLoadingProperty = DependencyProperty.Register(
            nameof(IsRemoteLoading), typeof(bool), typeof(ScanProgressControl),
            new PropertyMetadata(OnVisibilityChangedCallBack));

        public static readonly DependencyProperty RemoteErrorTextProperty = DependencyProperty.Register(
            nameof(RemoteErrorText), typeof(string), typeof(ScanProgressControl),
            new PropertyMetadata(OnVisibilityChangedCallBack));

        public static readonly DependencyProperty RemoteNeedsPasswordProperty = DependencyProperty.Register(nameof(RemoteNeedsPassword), typeof(bool), typeof(ScanProgressControl));

        public bool IsRemoteLoading
        {
            get { return (bool)GetValue(IsRemoteLoadingProperty); }
            set { SetValue(IsRemoteLoadingProperty, value); }
        }

        public string RemoteErrorText
        {
            get { return (string)GetValue(RemoteErrorTextProperty); }
            set { SetValue(RemoteErrorTextProperty, value); }
        }

        public bool RemoteNeedsPassword
        {
            get { return (bool)GetValue(RemoteNeedsPasswordProperty); }
            set { SetValue(RemoteNeedsPasswordProperty, value); }
        }

        /// <summary>
        /// Raised by RemoteRetry_Click and RemotePassword_Click with EventArgs.Empty; the control
        /// neither retries nor prompts by itself, so the buttons only take effect through a
        /// subscriber.
        /// </summary>
        public event EventHandler RemoteRetryRequested;
        public event EventHandler RemotePasswordRequested;

        private void RemoteRetry_Click(object sender, RoutedEventArgs e)
        {
            RemoteRetryRequested?.Invoke(this, EventArgs.Empty);
        }

        private void RemotePassword_Click(object sender, RoutedEventArgs e)
        {
            RemotePasswordRequested?.Invoke(this, EventArgs.Empty);
        }

        public static readonly DependencyProperty IsProcessingProperty = DependencyProperty.Register(
            nameof(IsProcessing), typeof(bool), typeof(ScanProgressControl),
            new PropertyMetadata(OnVisibilityChangedCallBack));

        public bool IsProcessing
        {
            get { return (bool)GetValue(IsProcessingProperty); }
            set { SetValue(IsProcessingProperty, value); }
        }

        /// <summary>
        /// Static because property metadata takes a static callback; the instance is recovered from
        /// sender, and a sender of any other type is ignored.
        /// </summary>
        private static void OnVisibilityChangedCallBack(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender is ScanProgressControl ctrl)
            {
                ctrl.UpdateVisibility();
            }
        }

        public ScanProgressControl()
        {
            InitializeComponent();

            // ValnoLio: the direct reclaiming actions have no place here —
            // hide the "Go to (Direct) Reclaiming" buttons on empty states.
            if (MelsaRa.DiskCommander.LibEngine.Configuration.Edition.IsValnoLio)
            {
                NoDataActionButton.Visibility = Visibility.Collapsed;
                NotAnalyzedActionButton.Visibility = Visibility.Collapsed;
            }

            // The snapshot panels depend on the main window's current destination, which is not a
            // property of this control, so they are re-checked whenever the control's visibility
            // or data context changes.
            this.IsVisibleChanged += (_, _) => ShowUnreadSnapshot();
            this.DataContextChanged += (_, _) => ShowUnreadSnapshot();
            // Initial pass, so the control starts in the state implied by its default values and
            // the current application state before any bound value changes.
            UpdateVisibility();

            // OnControlUnloaded removes this handler again, so the process-wide manager stops
            // calling into the control once it leaves the tree.
            ApplicationStateManager.Instance.StateChanged += OnApplicationStateChanged;
            Unloaded += OnControlUnloaded;
        }

        private void OnControlUnloaded(object sender, RoutedEventArgs e)
        {
            ApplicationStateManager.Instance.StateChanged -= OnApplicationStateChanged;
            // Stopping the timer keeps a pending Tick from re-running UpdateVisibility on an
            // unloaded control.
            _emptyStateGraceTimer?.Stop();
        }

        /// <summary>
        /// Returns true, after starting or restarting the 400 ms timer, only when the processing
        /// tab is selected and the control is Visible; the caller then leaves that tab in place.
        /// Stop followed by Start resets the interval, so requests 300 ms apart keep deferring, and
        /// the switch happens 400 ms after the last request, when Tick re-runs UpdateVisibility
        /// with the deferral disabled.
        /// </summary>
        private bool DeferEmptyStateAfterProcessing()
        {
            // During the Tick re-evaluation the grace period is over, so the empty state is let
            // through.
            if (_emptyStateGraceElapsed)
            {
                return false;
            }

            // With the processing tab off screen there is nothing to hold, and the empty state may
            // appear at once.
            if (!TabItem_IsProcessing.IsSelected || Visibility != Visibility.Visible)
            {
                return false;
            }

            if (_emptyStateGraceTimer == null)
            {
                _emptyStateGraceTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(400)
                };
                _emptyStateGraceTimer.Tick += (_, _) =>
                {
                    // Stopped first so each restart yields a single Tick.
                    _emptyStateGraceTimer!.Stop();
                    _emptyStateGraceElapsed = true;
                    try
                    {
                        UpdateVisibility();
                    }
                    finally
                    {
                        _emptyStateGraceElapsed = false;
                    }
                };
            }
            _emptyStateGraceTimer.Stop();
            _emptyStateGraceTimer.Start();
            return true;
        }

        /// <summary>
        /// Makes the control follow the global state machine, covering the transitions
        /// that do not update bound data (e.g. the first scan of an uncached remote share).
        /// </summary>
        private void OnApplicationStateChanged(object sender, ApplicationStateInfo stateInfo)
        {
            if (stateInfo == null)
            {
                return;
            }

            // Re-evaluates when an operation starts before the bound IsProcessing flag has caught
            // up, or when an operation ends while the control is showing. Other transitions are
            // left to the property callbacks, and a hidden or collapsed control ignores an
            // operation ending.
            var inOperation = stateInfo.State == ApplicationState.Scanning
                              || stateInfo.State == ApplicationState.Analyzing;
            if (inOperation && !IsProcessing)
            {
                // Apply immediately: operation state switches the visibility synchronously,
                // so a following empty-state panel would otherwise flash for one frame.
                UpdateVisibility();
            }
            else if (!inOperation && Visibility == Visibility.Visible)
            {
                // An operation ended while a panel is showing, so the processing tab may need to
                // give way to results or an empty state.
                UpdateVisibility();
            }
        }

        /// <summary>
        /// Runs on each visibility change through UserControl_IsVisibleChanged. A static view hides
        /// the bar but keeps its layout space; otherwise a duplicates view gets the percentage bar
        /// and text, and any other view gets the indeterminate wait indicator.
        /// </summary>
        private void UpdateControls()
        {
            if (IsStatic)
            {
                ProgressBar.Visibility = Visibility.Hidden;
            }
            else
            {
                ShowWaitProgress(!IsDuplicates);
            }
        }

        /// <summary>
        /// Bypasses the priority list: it sets Visible or Hidden directly without selecting a tab,
        /// and Hidden keeps the layout space that Collapsed elsewhere gives up.
        /// </summary>
        public void UpdateVisibility(bool visible)
        {
            Visibility = visible ? Visibility.Visible : Visibility.Hidden;
        }

        /// <summary>
        /// Shows the unread-snapshot hero in the not-analyzed state when the browsed
        /// destination has a cached snapshot from an earlier scan. Purely a display
        /// concern, so it lives apart from the state-machine driven visibility.
        /// </summary>
        private void ShowUnreadSnapshot()
        {
            // Returns without change while either named panel is null, so the two panels are only
            // ever toggled together.
            if (NotAnalyzedSnapshot == null || NotAnalyzedGeneric == null)
            {
                return;
            }
            // True only when the main window and its content exist and a snapshot is found for the
            // current destination; otherwise the generic not-analyzed panel is shown.
            bool hasSnapshot = MainWindow.Instance?.DiskCommanderContent is { } content
                               && Main.Content.UnreadSnapshotOf(content.CurrentDestination) != null;
            NotAnalyzedSnapshot.Visibility = hasSnapshot ? Visibility.Visible : Visibility.Collapsed;
            NotAnalyzedGeneric.Visibility = hasSnapshot ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Checks in order and stops at the first match: virtual disk, remote error, first remote
        /// load, results present, processing, grace deferral, static view, then the plain
        /// not-analyzed or empty states. Example: with HasData true, DataCount 0, IsFolder true,
        /// nothing running and the processing tab on screen, the timer defers, and 400 ms later the
        /// pass selects TabItem_EmptyFolder.
        /// </summary>
        protected virtual void UpdateVisibility()
        {
            // Refreshed on every pass, whichever tab ends up selected.
            ShowUnreadSnapshot();

            // The globally reported operation is authoritative about whether a scan or analysis
            // is running — it also covers operations whose visibility this control doesn't own
            // (e.g. the structure view for video previews). Overriding the bound flag without
            // touching Visibility would leave the tab selection default-publishable.
            var stateInfo = ApplicationStateManager.Instance.CurrentState;
            bool inOperation = stateInfo.State == ApplicationState.Scanning
                               || stateInfo.State == ApplicationState.Analyzing;

            // A virtual disk's mount status owns the whole control: reserving, failed and
            // disconnected are answers to a user action, not states to work around.
            if (IsVirtualDisk)
            {
                SelectTabIfNeeded(TabItem_VirtualDisk);
                Visibility = Visibility.Visible;
                return;
            }

            if (!string.IsNullOrEmpty(RemoteErrorText))
            {
                SelectTabIfNeeded(TabItem_RemoteError);
                Visibility = Visibility.Visible;
                return;
            }

            // The initial remote load: show the processing tab while no data is displayed
            // yet — whether the scan was started here or adopted a running background scan.
            // Once results exist, a brief adopted scan leaves the results untouched.
            if (IsRemoteLoading && DataCount == 0)
            {
                SelectTabIfNeeded(TabItem_IsProcessing);
                Visibility = Visibility.Visible;
                return;
            }

            // Keep results in place while more are being streamed in (own scan or adopted) —
            // no flicker of the empty only-processing message above the partial data.
            // On remote folders the processing UI stays visible while the scan also collects
            // metadata; the tree simply fills in from the bottom.
            if (HasData && (DataCount > 0 || (!IsProcessing && !inOperation && !IsFolder)))
            {
                // Example: HasData true, DataCount 0, IsFolder false and nothing running collapses
                // here; the same inputs with IsFolder true fall through toward the empty-folder
                // panel.
                Visibility = Visibility.Collapsed;
                return;
            }

            // A static view ignores a global operation and shows processing only when its own
            // IsProcessing is set.
            if (IsProcessing || (inOperation && !IsStatic))
            {
                SelectTabIfNeeded(TabItem_IsProcessing);
                Visibility = Visibility.Visible;
                return;
            }

            // A results view keeps its empty-state panel while its own scan runs — the
            // global operation state can still report an unrelated operation, and the
            // grace policy stays the oracle for declared emptiness.
            if (DeferEmptyStateAfterProcessing())
            {
                return;
            }

            // From here a static view always ends Visible; the not-analyzed panel takes precedence
            // over the empty panels, and IsFolder picks between empty folder and no data.
            if (IsStatic)
            {
                if (!HasData)
                {
                    SelectTabIfNeeded(TabItem_NotAnalyzed);
                }
                else if (DataCount == 0)
                {
                    SelectTabIfNeeded(IsFolder ? TabItem_EmptyFolder : TabItem_NoData);
                }
                Visibility = Visibility.Visible;
                return;
            }

            // In a non-static view only a folder gets an empty panel; a zero count for anything
            // else collapses the control.
            if (!HasData)
            {
                SelectTabIfNeeded(TabItem_NotAnalyzed);
                Visibility = Visibility.Visible;
            }
            else if (DataCount == 0)
            {
                if (IsFolder)
                {
                    SelectTabIfNeeded(TabItem_EmptyFolder);
                    Visibility= Visibility.Visible;
                }
                else
                {
                    Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Selects the target tab only if it isn't already the selected one. Reassigning
        /// <see cref="TabControl.SelectedItem"/> bumps its revision counter, which the
        /// MainWindow's status timer uses to detect user-driven tab changes — a churn that
        /// would silently dismiss the top-right status pill on every refresh.
        /// </summary>
        private void SelectTabIfNeeded(TabItem targetTab)
        {
            // The property pattern also fails for null, so a missing tab is ignored.
            if (targetTab is { IsSelected: false })
            {
                targetTab.IsSelected = true;
            }
        }

        /// <summary>
        /// Clears the cancel flag at once on the calling thread, then queues the visual reset at
        /// Background priority. LastPercent goes back to 0 so the next run's low percentages pass
        /// UpdateProgress's increasing-only check, and the wait indicator replaces the bar.
        /// </summary>
        public void Start()
        {
            IsCancelled = false;
            Dispatcher.BeginInvoke(() =>
            {
                LastPercent = 0;
                ProgressText.Text = string.Empty;
                UpdateProgress(0);
                ShowWaitProgress(true);
            }, DispatcherPriority.Background);
        }

        public void End()
        {
            // BeginInvoke: the final data update runs on a background task thread while
            // Visibility is a dependency property — writes must run on the control's
            // dispatcher, or WPF raises a cross-thread DependencyObject violation.
            Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    // Collapses without selecting a tab; a later change to a callback property or
                    // to the application state can show the control again.
                    Visibility = Visibility.Collapsed;
                }
                catch (Exception)
                {
                    // ignore
                }
            }, DispatcherPriority.Background);
        }

        /// <summary>
        /// Highest percentage applied so far. It is read and written only inside dispatcher
        /// callbacks, so only on the control's UI thread.
        /// </summary>
        double LastPercent = 0;

        /// <summary>
        /// Queued, so it can be called from any thread. Only values above LastPercent, or at or
        /// below 0, are applied, which drops late stale reports: after 40, a queued 35 is ignored,
        /// while 0 resets. Below 1 the indeterminate indicator shows; from 1 on, the bar takes the
        /// value and the text rounds to a whole number, so 42.7 shows as 43%.
        /// </summary>
        public void UpdateProgress(double percent)
        {
            Dispatcher.BeginInvoke(() =>
            {
                if (percent > LastPercent || percent <= 0)
                {
                    LastPercent = percent;
                    if (percent < 1)
                    {
                        ShowWaitProgress(true);
                    }
                    else
                    {
                        ShowWaitProgress(false);
                        ProgressBar.Value = percent;
                        ProgressText.Text = $"{percent:0}%";
                    }
                }
            }, DispatcherPriority.Background);
        }

        /// <summary>
        /// Switches between the indeterminate WaitProgress and the bar with its text. It is queued
        /// at the same Background priority as its callers' work, so a switch requested from inside
        /// an update runs after that update, in request order.
        /// </summary>
        private void ShowWaitProgress(bool show)
        {
            Dispatcher.BeginInvoke(() =>
            {
                if (show)
                {
                    ProgressBar.Visibility = Visibility.Collapsed;
                    ProgressText.Visibility = Visibility.Collapsed;
                    WaitProgress.Visibility = Visibility.Visible;
                }
                else
                {
                    ProgressBar.Visibility = Visibility.Visible;
                    ProgressText.Visibility = Visibility.Visible;
                    WaitProgress.Visibility = Visibility.Collapsed;
                }
            }, DispatcherPriority.Background);
        }

        /// <summary>
        /// Set by Cancel and cleared by Start, both directly on the calling thread without going
        /// through the dispatcher.
        /// </summary>
        public bool IsCancelled { get; private set; }

        public void Cancel()
        {
            IsCancelled = true;
        }

        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            UpdateControls();
        }
    }
}
