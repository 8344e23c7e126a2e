/*
 * Drives the header above a file view: it selects one of its tabs from its state properties and
 * runs the scan Start/Stop/Cancel buttons and a progress display. Changes to HasData, DataCount or
 * IsProcessing rerun UpdateVisibility through a static callback, and each change of the control's
 * visibility reruns UpdateControls, which sets up the buttons. Start, UpdateProgress and End queue
 * their UI work with Dispatcher.BeginInvoke at Background priority, so they can be called from a
 * worker thread. IsCancelled is set by the Cancel button and cleared by Start, for a running job
 * to poll.
 */
using MelsaRa.DiskCommander.WinApp.Main;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace MelsaRa.DiskCommander.WinApp.UI.Controls;

/// <summary>
/// Interaktionslogik für HeaderControl.xaml
/// </summary>
public partial class HeaderControl : UserControl
{
    /// <summary>
    /// Highest percent shown since the last Start; UpdateProgress compares against it so the bar
    /// never moves backwards. It is read and written only inside actions queued on the Dispatcher.
    /// </summary>
    private double LastPercent;


    /// <summary>
    /// These six have no change callback, so setting them alone does not reselect the tab. IsFolder
    /// and IsStatic take effect on the next UpdateVisibility, and IsStatic and IsDuplicates on the
    /// next UpdateControls.
    /// </summary>
    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register("Title", typeof(string), typeof(HeaderControl), new PropertyMetadata());
    public static readonly DependencyProperty IsAccessibleProperty = DependencyProperty.Register("IsAccessible", typeof(bool), typeof(HeaderControl), new PropertyMetadata());
    public static readonly DependencyProperty IsFolderProperty = DependencyProperty.Register("IsFolder", typeof(bool), typeof(HeaderControl), new PropertyMetadata());
    public static readonly DependencyProperty IsDuplicatesProperty = DependencyProperty.Register("IsDuplicates", typeof(bool), typeof(HeaderControl), new PropertyMetadata());
    public static readonly DependencyProperty IsStaticProperty = DependencyProperty.Register("IsStatic", typeof(bool), typeof(HeaderControl), new PropertyMetadata());
    public static readonly DependencyProperty UseVolumeOrSubRootProperty = DependencyProperty.Register("UseVolumeOrSubRoot", typeof(bool), typeof(HeaderControl), new PropertyMetadata());



    public static readonly DependencyProperty DataTitleProperty = DependencyProperty.Register("DataTitle", typeof(string), typeof(HeaderControl));
    public static readonly DependencyProperty DataTextProperty = DependencyProperty.Register("DataText", typeof(string), typeof(HeaderControl));
    public static readonly DependencyProperty DataIconPathProperty = DependencyProperty.Register("DataIconPath", typeof(DataTemplate), typeof(HeaderControl));
    /// <summary>
    /// HasData, DataCount and IsProcessing share OnVisibilityChangedCallBack, so any change to one
    /// of them reselects the tab at once.
    /// </summary>
    public static readonly DependencyProperty HasDataProperty = DependencyProperty.Register("HasData", typeof(bool), typeof(HeaderControl), new PropertyMetadata(OnVisibilityChangedCallBack));
    public static readonly DependencyProperty DataCountProperty = DependencyProperty.Register("DataCount", typeof(long), typeof(HeaderControl), new PropertyMetadata(OnVisibilityChangedCallBack));
    public static readonly DependencyProperty ProcessingTitleProperty = DependencyProperty.Register("ProcessingTitle", typeof(string), typeof(HeaderControl));
    public static readonly DependencyProperty ProcessingTextProperty = DependencyProperty.Register("ProcessingText", typeof(string), typeof(HeaderControl));
    public static readonly DependencyProperty ProcessingIconPathProperty = DependencyProperty.Register("ProcessingIconPath", typeof(DataTemplate), typeof(HeaderControl));
    public static readonly DependencyProperty IsProcessingProperty = DependencyProperty.Register("IsProcessing", typeof(bool), typeof(HeaderControl), new PropertyMetadata(OnVisibilityChangedCallBack));



    public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
    public bool IsAccessible { get => (bool)GetValue(IsAccessibleProperty); set => SetValue(IsAccessibleProperty, value); }
    public bool IsFolder { get => (bool)GetValue(IsFolderProperty); set => SetValue(IsFolderProperty, value); }
    public bool IsDuplicates { get => (bool)GetValue(IsDuplicatesProperty); set => SetValue(IsDuplicatesProperty, value); }
    public bool IsStatic { get => (bool)GetValue(IsStaticProperty); set => SetValue(IsStaticProperty, value); }
    public bool UseVolumeOrSubRoot { get => (bool)GetValue(UseVolumeOrSubRootProperty); set => SetValue(UseVolumeOrSubRootProperty, value); }


    public string DataTitle { get => (string)GetValue(DataTitleProperty); set => SetValue(DataTitleProperty, value); }
    public string DataText { get => (string)GetValue(DataTextProperty); set => SetValue(DataTextProperty, value); }
    public DataTemplate DataIconPath { get => (DataTemplate)GetValue(DataIconPathProperty); set => SetValue(DataIconPathProperty, value); }
    public bool HasData { get => (bool)GetValue(HasDataProperty); set => SetValue(HasDataProperty, value); }
    public long DataCount { get => (long)GetValue(DataCountProperty); set => SetValue(DataCountProperty, value); }
    public string ProcessingTitle { get => (string)GetValue(ProcessingTitleProperty); set => SetValue(ProcessingTitleProperty, value); }
    public string ProcessingText { get => (string)GetValue(ProcessingTextProperty); set => SetValue(ProcessingTextProperty, value); }
    public DataTemplate ProcessingIconPath { get => (DataTemplate)GetValue(ProcessingIconPathProperty); set => SetValue(ProcessingIconPathProperty, value); }
    public bool IsProcessing { get => (bool)GetValue(IsProcessingProperty); set => SetValue(IsProcessingProperty, value); }


    /// <summary>
    /// Metadata needs a static method, so the instance comes from sender; the as-cast together with
    /// ?. skips any sender that is not a HeaderControl.
    /// </summary>
    private static void OnVisibilityChangedCallBack(DependencyObject sender, DependencyPropertyChangedEventArgs e)
    {
        var control = sender as HeaderControl;
        control?.UpdateVisibility();
    }

    public HeaderControl()
    {
        InitializeComponent();
        // Makes bindings inside this control's XAML resolve against its own properties, such as
        // Title and DataText.
        DataContext = this;

        // Applies the first tab with the default values. IsStatic, IsProcessing and HasData are
        // all false, so TabItem_NotAnalyzed is selected.
        UpdateVisibility();
    }

    /// <summary>
    /// In static mode the buttons and bar are hidden. In live mode Start is offered only when
    /// FileObject reports no running or scheduled scan. Cancel appears only for duplicates, and
    /// ShowWaitProgress(!IsDuplicates) gives the duplicates view the percentage bar and every other
    /// view the wait indicator.
    /// </summary>
    private void UpdateControls()
    {
        if (IsStatic)
        {
            StartButton.Visibility = Visibility.Hidden;
            StopButton.Visibility = Visibility.Hidden;
            CancelButton.Visibility = Visibility.Hidden;
            ProgressBar.Visibility = Visibility.Hidden;
        }
        else
        {
            // The setter also swaps Start and Stop, so exactly one of them is visible.
            IsStartButtonEnabled = !FileObject.IsAnyScanRunningOrScheduled;

            CancelButton.Visibility = IsDuplicates ? Visibility.Visible : Visibility.Hidden;

            ShowWaitProgress(!IsDuplicates);
        }
    }

    /// <summary>
    /// Sets visibility directly without reselecting a tab. Hidden keeps the control's layout space,
    /// unlike the Collapsed that End uses.
    /// </summary>
    public void UpdateVisibility(bool visible)
    {
        base.Visibility = visible ? Visibility.Visible : Visibility.Hidden;
    }

    /// <summary>
    /// In live mode IsProcessing wins, then missing data, then a zero DataCount split by IsFolder;
    /// static mode ignores IsProcessing. With data and a nonzero count no tab is selected, so the
    /// current tab stays. For example, live mode with IsProcessing false, HasData true, DataCount 0
    /// and IsFolder true selects TabItem_EmptyFolder. The final line makes the control visible
    /// again after End or UpdateVisibility(false).
    /// </summary>
    protected virtual void UpdateVisibility()
    {
        if (IsStatic)
        {
            if (!HasData)
            {
                SelectTabIfNeeded(TabItem_NotAnalyzed);
            }
            else if (DataCount == 0)
            {
                if (IsFolder)
                {
                    SelectTabIfNeeded(TabItem_EmptyFolder);
                }
                else
                {
                    SelectTabIfNeeded(TabItem_NoData);
                }
            }

        }
        else
        {
            if (IsProcessing)
            {
                SelectTabIfNeeded(TabItem_IsProcessing);
            }
            else if (!HasData)
            {
                SelectTabIfNeeded(TabItem_NotAnalyzed);
            }
            else if (DataCount == 0)
            {
                if (IsFolder)
                {
                    SelectTabIfNeeded(TabItem_EmptyFolder);
                }
                else
                {
                    SelectTabIfNeeded(TabItem_NoData);
                }
            }
        }

        base.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Skips a null tab and sets IsSelected only when the tab is not already selected.
    /// </summary>
    private void SelectTabIfNeeded(TabItem targetTab)
    {
        if (targetTab is not null && !targetTab.IsSelected)
            targetTab.IsSelected = true;
    }

    public void Start()
    {
        // Cleared at once on the calling thread, so a poller sees the reset before the queued UI
        // work runs.
        IsCancelled = false;

        Dispatcher.BeginInvoke(() =>
        {
            CancelButton.IsEnabled = true;

            LastPercent = 0;
            ProgressText.Text = string.Empty;
            // With LastPercent at 0, this call passes the percent <= 0.0 check and shows the wait
            // indicator.
            UpdateProgress(0);
            ShowWaitProgress(true);
        }, DispatcherPriority.Background);
    }

    public void End()
    {
        Dispatcher.BeginInvoke(() =>
        {
            try
            {
                // Any exception from collapsing is swallowed. Collapsed frees the layout space,
                // and a later UpdateVisibility() shows the control again.
                Visibility = Visibility.Collapsed;
            }
            catch
            {
            }
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Values of 1 or more show the bar and a rounded text: 42.4 sets the bar to 42.4 and the text
    /// to "42%". A later 30 is ignored because it is below LastPercent. A value of 0 or less always
    /// passes, resets LastPercent and switches back to the wait indicator, as does any rising value
    /// below 1.0, such as 0.5.
    /// </summary>
    public void UpdateProgress(double percent)
    {

        Dispatcher.BeginInvoke(() =>
        {
            if (percent > LastPercent || percent <= 0.0)
            {
                LastPercent = percent;

                if (percent < 1.0)
                {
                    ShowWaitProgress(true);
                }
                else
                {
                    ShowWaitProgress(false);
                    
                    ProgressBar.Value = percent;
                    ProgressText.Text = string.Format("{0:0}%", percent);
                }
            }
        }, DispatcherPriority.Background);
    }

    private void ShowWaitProgress(bool show)
    {
        // Queues the work even when already on the Dispatcher, so a call from inside another
        // queued action runs after that action. The show value switches between the bar with its
        // text and the wait indicator, collapsing whichever is not used.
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
    /// Set by the Cancel button and reset by Start; the private setter keeps callers from changing
    /// it.
    /// </summary>
    public bool IsCancelled { get; private set; }

    /// <summary>
    /// The getter reads StartButton.IsEnabled. The setter keeps the two buttons exclusive: one is
    /// visible and enabled, the other collapsed and disabled.
    /// </summary>
    public bool IsStartButtonEnabled
    {
        get => StartButton.IsEnabled;
        set
        {
            StartButton.IsEnabled = value;
            StartButton.Visibility = value ? Visibility.Visible : Visibility.Collapsed;

            StopButton.IsEnabled = !value;
            StopButton.Visibility = !value ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        // Allows one cancel per run; Start enables the button again.
        CancelButton.IsEnabled = false;
        IsCancelled = true;
    }

    private void StartButton_Click(object sender, RoutedEventArgs e)
    {
        // Switches to the Stop button before requesting the scan. Through ?., no scan is requested
        // when MainWindow.Instance is null.
        IsStartButtonEnabled = false;

        MainWindow.Instance?.StartScan(null, isDupe: false, useVolume: UseVolumeOrSubRoot, clearGridColumnSettings: true);
    }

    private void StopButton_Click(object sender, RoutedEventArgs e)
    {
        // Blocks repeated clicks while the cancel request runs.
        StopButton.IsEnabled = false;

        MainWindow.Instance?.CancelScan();

        // Reads the scan state again after cancelling. If a scan is still running or scheduled,
        // the setter shows Stop again, visible and enabled.
        IsStartButtonEnabled = !FileObject.IsAnyScanRunningOrScheduled;
    }

    /// <summary>
    /// Each visibility change reruns UpdateControls, so the buttons match the scan state whenever
    /// the header appears.
    /// </summary>
    private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        UpdateControls();
    }
}
