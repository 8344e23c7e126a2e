using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using MelsaRa.DiskCommander.WinApp.Dialogs;
using MelsaRa.DiskCommander.WinApp.Helpers;
using MelsaRa.DiskCommander.WinApp.Logic;
using MelsaRa.DiskCommander.WinApp.Logic.Marking;
using MelsaRa.DiskCommander.WinApp.Main;
using MelsaRa.DiskCommander.WinApp.Properties;
using MelsaRa.Shared.Lib.UI.Converter;

namespace MelsaRa.DiskCommander.WinApp.UI.Controls
{
  /// <summary>
  /// A UserControl that provides a comprehensive status bar for Disk Commander.
  /// 
  /// This control displays various status information including:
  /// - Currently active drives being analyzed
  /// - Time elapsed for the last analysis or file operation
  /// - Application state (idle, analyzing, searching, etc.)
  /// - Number of visible and selected items
  /// - Free disk space information
  /// 
  /// The status bar automatically updates its display based on the current application state,
  /// which is managed by the ApplicationStateManager singleton. Status messages include elapsed
  /// time when an operation is in progress or completed, making it easy for users to see how
  /// long operations are taking.
  /// </summary>
  public partial class StatusBarControl : UserControl
  {
    #region Constants

    /// <summary>
    /// The maximum number of drives to display in the status bar.
    /// If more drives are selected, an ellipsis (...) will be included in the display.
    /// </summary>
    private const int MaxDrivesToDisplay = 3;

    /// <summary>
    /// Cadence at which the status bar re-samples scan progress while a scan/analysis
    /// is running. The percentage and file/folder counts are recomputed from the
    /// shared <see cref="FileObject.ScanTotals"/> aggregate on this interval.
    /// </summary>
    private static readonly System.TimeSpan RunningRefreshInterval = System.TimeSpan.FromSeconds(1);

    /// <summary>
    /// Slow cadence used once the scan completed, just to keep the relative
    /// "last scan finished … ago" label's age current. Nothing else changes in the
    /// resting state, so sampling the aggregate faster would be pure waste.
    /// </summary>
    private static readonly System.TimeSpan CompletedRefreshInterval = System.TimeSpan.FromSeconds(15);

    #endregion

    #region Fields

    private readonly DispatcherTimer _ellipsisTimer;
    private readonly DispatcherTimer _refreshTimer;
    /// <summary>
    /// The value stays in the range 0 to 2 and is reset to 0 whenever the animation starts.
    /// </summary>
    private int _ellipsisState = 0; // 0 = ".", 1 = "..", 2 = "..."
    private string _baseStatusMessage;
    private bool _isProcessing;
    // Colorful cue brushes for the strong Search-panel state badges. Frozen so they can
    // be shared and bound without the UI thread cost of unfrozen brushes.
    private static SolidColorBrush CreateFrozen(Color color) { var b = new SolidColorBrush(color); b.Freeze(); return b; }
    /// <summary>
    /// The brush is frozen, so one static instance can be shared by every control and used across
    /// threads.
    /// </summary>
    private static readonly SolidColorBrush SearchDegradedBrush = CreateFrozen(Color.FromRgb(0xDD, 0x69, 0x00));

    #endregion

    #region Dependency Properties
    //
    /// <summary>
    /// Dependency property for the IsUpdateAvailable property.
    /// </summary>
    public static readonly DependencyProperty IsUpdateAvailableProperty = DependencyProperty.Register("IsUpdateAvailable", typeof(bool?), typeof(StatusBarControl));

    /// <summary>
    /// Gets or sets whether an update is available (Ultimate Edition) or not (Professional Edition).
    /// </summary>
    public bool? IsUpdateAvailable
    {
      get => (bool?)GetValue(IsUpdateAvailableProperty);
      set
      {
        SetValue(IsUpdateAvailableProperty, value);
        // This runs only when the property is set through this CLR wrapper. WPF bindings and
        // styles call SetValue directly and skip the refresh.
        UpdateStatus();
      }
    }

    #endregion

    #region Constructors

    /// <summary>
    /// Initializes a new instance of the StatusBarControl class.
    /// Sets up the control and subscribes to application state changes.
    /// </summary>
    public StatusBarControl()
    {
      // This must run before UpdateStatus and the state update, since both touch named elements
      // created here.
      InitializeComponent();

      // Initialize status bar
      UpdateStatus();

      // Subscribe to application state changes using ApplicationStateManager
      ApplicationStateManager.Instance.StateChanged += OnApplicationStateChanged;

      // Initialize ellipsis animation timer
      _ellipsisTimer = new DispatcherTimer(DispatcherPriority.Background)
      {
        Interval = TimeSpan.FromMilliseconds(500) // Update every 500ms
      };
      _ellipsisTimer.Tick += OnEllipsisTimerTick;

      // Live refresh of scan progress/counts. Started/extended only while a scan runs.
      _refreshTimer = new DispatcherTimer(DispatcherPriority.Background)
      {
        Interval = RunningRefreshInterval
      };
      _refreshTimer.Tick += OnRefreshTimerTick;

      // Update status based on current application state
      Unloaded += OnControlUnloaded;
      Loaded += OnControlLoaded;
      // This runs before Loaded, so timers may start on an unloaded control. The ellipsis tick
      // checks IsLoaded, and OnControlLoaded repeats this call so the display is current once the
      // control is shown.
      UpdateStatusFromApplicationState(ApplicationStateManager.Instance.CurrentState);
    }

    /// <summary>
    /// Stops the ellipsis timer when the control is unloaded to prevent memory leaks.
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">Event arguments.</param>
    private void OnControlUnloaded(object sender, RoutedEventArgs e)
    {
      // Both timers stop on unload. Loaded re-runs the state update, which starts them again as
      // needed.
      _ellipsisTimer?.Stop();
      _refreshTimer?.Stop();
    }

    /// <summary>
    /// Refreshes the status display when the control is loaded.
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">Event arguments.</param>
    private void OnControlLoaded(object sender, RoutedEventArgs e)
    {
      // Ensure display is up to date when control becomes visible
      UpdateStatusFromApplicationState(ApplicationStateManager.Instance.CurrentState);
    }

    #endregion

    #region Event Handlers

    /// <summary>
    /// Handles application state changes from ApplicationStateManager.
    /// This event handler receives notifications when the application state changes
    /// and updates the status bar accordingly.
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="stateInfo">The new application state information.</param>
    private void OnApplicationStateChanged(object sender, ApplicationStateInfo stateInfo)
    {
      // Update status display based on new state
      UpdateStatusFromApplicationState(stateInfo);
    }

    /// <summary>
    /// Handles the ellipsis timer tick event to animate the ellipsis.
    /// Updates the displayed text with animated ellipsis (., .., ...) while processing.
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">Event arguments.</param>
    private void OnEllipsisTimerTick(object sender, EventArgs e)
    {
      // Stop timer if control is not loaded, no text is being displayed, or processing has stopped
      if (!IsLoaded || !_isProcessing || string.IsNullOrEmpty(_baseStatusMessage))
      {
        // The timer stops itself once processing ends or the control unloads. Otherwise it would
        // keep ticking on a detached or idle control.
        _ellipsisTimer.Stop();
        SetStatusDotsVisibility(false);
        return;
      }

      // Cycle through ellipsis states: 0 = ".", 1 = "..", 2 = "..."
      _ellipsisState = (_ellipsisState + 1) % 3;
      UpdateStatusTextWithEllipsis();
    }

    /// <summary>
    /// Recomputes the status from the current state so that progress, elapsed time and
    /// file/folder counts stay live while a scan runs – and settle onto the final values
    /// once all scheduled/parallel scans finished – without UI controllers having to
    /// repeat the call themselves.
    /// </summary>
    private void OnRefreshTimerTick(object sender, EventArgs e)
    {
      UpdateStatusFromApplicationState(ApplicationStateManager.Instance.CurrentState);
    }

    /// <summary>
    /// Updates the status text with the current ellipsis state (. .. ...).
    /// </summary>
    private void UpdateStatusTextWithEllipsis()
    {
      if (string.IsNullOrEmpty(_baseStatusMessage))
      {
        return;
      }

      string ellipsis = _ellipsisState switch
      {
        0 => ".",
        1 => "..",
        2 => "...",
        _ => "..."
      };

      // Display base message without ellipsis; animated dots are rendered in a separate element
      StatusText.Text = _baseStatusMessage;
      // The dots sit in their own element, so the base text is written once and only the dots
      // change on each tick. The leading space separates them from the message.
      StatusTextDots.Text = " " + ellipsis;
    }

    /// <summary>
    /// Tacks the active scan engine ("using MFT fast scan") onto a running-scan status.
    /// Only meaningful while a scan is in flight – callers gate it on running states, and
    /// the assembly drops any status as soon as the whole run is over.
    /// </summary>
    /// <param name="statusMessage">The base status message, e.g. "Scanning \"C:\"".</param>
    /// <param name="stateInfo">The current application state (source of the engine flag).</param>
    /// <returns>The message with the engine note appended, or unchanged for the classic scan.</returns>
    private static string AppendScanEngine(string statusMessage, ApplicationStateInfo stateInfo)
    {
      if (!stateInfo.UsesMftFastScan || string.IsNullOrEmpty(statusMessage))
      {
        return statusMessage;
      }

      return statusMessage + " – " + Properties.Resources.StatusBar_MftFastScan;
    }

    /// <summary>
    /// Updates the status bar based on the current application state.
    /// Formats status messages to include drive letters, elapsed time for completed/in-progress operations,
    /// and appropriate scanning indicators (like ellipsis) for in-progress operations.
    /// </summary>
    /// <param name="stateInfo">The application state information containing drives and operation details.</param>
    private void UpdateStatusFromApplicationState(ApplicationStateInfo stateInfo)
    {
      if (stateInfo == null)
      {
        return;
      }

      string statusMessage = null;
      bool isProcessing = false;

      // Determine status message and processing state based on application state
      switch (stateInfo.State)
      {
        case ApplicationState.Idle:
          // Show completion message with elapsed time if available
          if (stateInfo.WasCancelled)
          {
            statusMessage = Properties.Resources.StatusBar_AnalysisCancelled;
          }
          else if (stateInfo.LastAnalysisCompletedTime.HasValue)
          {
            string formattedTime = TimeFormatter.FormatCompletionTime(stateInfo.LastAnalysisCompletedTime);
            if (!string.IsNullOrEmpty(formattedTime))
            {
              // Use drives from the completed analysis for completion message
              string completedDrivesList = FormatDrivesList(stateInfo.Drives);
              statusMessage = !string.IsNullOrEmpty(completedDrivesList)
                ? string.Format(Properties.Resources.StatusBar_AnalysisFinishedWithDrives, completedDrivesList, formattedTime)
                : string.Format(Properties.Resources.StatusBar_AnalysisFinished, formattedTime);
            }
            else
            {
              // If we have completion time but can't format it, don't show status
              statusMessage = null;
            }
          }
          else
          {
            // No completed analysis and no current operation - don't show status
            statusMessage = null;
          }
          isProcessing = false;
          break;

        case ApplicationState.Scanning:
          string scanDrivesList = FormatDrivesList(stateInfo.Drives);
          // Show queued analysis count if there are files in the queue
          if (stateInfo.QueuedCount > 0)
          {
            statusMessage = string.Format(Properties.Resources.StatusBar_ScanningWithQueue, scanDrivesList, stateInfo.QueuedCount);
          }
          else
          {
            statusMessage = string.Format(Properties.Resources.StatusBar_Scanning, scanDrivesList);
          }
          statusMessage = AppendScanEngine(statusMessage, stateInfo);
          isProcessing = true;
          break;

        case ApplicationState.Analyzing:
          string analysisDrivesList = FormatDrivesList(stateInfo.Drives);
          // Show queued analysis count if there are files in the queue
          if (stateInfo.QueuedCount > 0)
          {
            statusMessage = string.Format(Properties.Resources.StatusBar_AnalyzingWithQueue, analysisDrivesList, stateInfo.QueuedCount);
          }
          else
          {
            statusMessage = string.Format(Properties.Resources.StatusBar_Analyzing, analysisDrivesList);
          }
          statusMessage = AppendScanEngine(statusMessage, stateInfo);
          isProcessing = true;
          break;

        case ApplicationState.SearchingDuplicates:
          // Format with drives being searched for duplicates
          string duplicateDrivesList = FormatDrivesList(stateInfo.Drives);
          statusMessage = string.Format(Properties.Resources.StatusBar_SearchingDuplicates, duplicateDrivesList);
          isProcessing = true;
          break;

        case ApplicationState.Searching:
          // Name what is searched and where (current folder / whole drive / which drives).
          string searchDrivesList = FormatDrivesList(stateInfo.Drives);
          // With no scope given, the current folder is assumed.
          string scope = stateInfo.SearchScope ?? Properties.Resources.StatusBar_SearchScope_CurrentFolder;
          statusMessage = string.Format(Properties.Resources.StatusBar_Searching, stateInfo.SearchPattern ?? "", scope);
          isProcessing = true;
          break;

        case ApplicationState.FileOperation:
          // A null operation type falls back to the literal "Operation".
          statusMessage = string.Format(Properties.Resources.StatusBar_FileOperation, stateInfo.OperationType ?? "Operation");
          isProcessing = true;
          break;
      }

      // Scheduled and parallel scans go through FileObject.Analyze, which never reports a
      // scan-start phase to the state machine – it stays Idle while a scan is running. Any
      // remaining status above means an older analysis completed; drop it once a scan is in
      // flight so the status bar cannot contradict the still-active progress display.
      if (FileObject.IsAnyScanRunningOrScheduled && ScanReport.IsScanRunning(stateInfo))
      {
        // Clearing isProcessing as well stops the ellipsis animation below and collapses the
        // status item, so no dots are left over.
        statusMessage = null;
        isProcessing = false;
      }

      // Store base status and processing state for ellipsis animation
      _baseStatusMessage = statusMessage;
      _isProcessing = isProcessing;

      // Update status text display
      if (!string.IsNullOrEmpty(statusMessage))
      {
        if (isProcessing)
        {
          // Start ellipsis animation for scanning/analyzing states
          if (!_ellipsisTimer.IsEnabled)
          {
            // The dot cycle restarts only when the timer was stopped. Frequent state updates
            // during a scan therefore do not reset the dots to "." every time.
            _ellipsisState = 0; // Reset to first state
            _ellipsisTimer.Start();
            SetStatusDotsVisibility(true);
          }
          // Update with current ellipsis state
          UpdateStatusTextWithEllipsis();
        }
        else
        {
          // Stop animation and show static message (with elapsed time included)
          _ellipsisTimer.Stop();
          SetStatusDotsVisibility(false);
          StatusText.Text = statusMessage;
        }
        StatusItems.Visibility = Visibility.Visible;
      }
      else
      {
        _ellipsisTimer.Stop();
        SetStatusDotsVisibility(false);
        StatusItems.Visibility = Visibility.Collapsed;
      }

      // Gather the shared scan aggregate once; it feeds the scan details and the tooltip.
      FileObject.ScanTotals scanTotals = FileObject.GetScanTotals(stateInfo.Drives);

      UpdateScanDetails(stateInfo, scanTotals);
      UpdateStatusTooltip(stateInfo, statusMessage, scanTotals);
      UpdateRefreshTimer(stateInfo);
    }

    /// <summary>
    /// Hides the scan details segment; the scan engine, elapsed time, progress and
    /// folder / file counts are shown in the status-bar tooltip instead.
    /// </summary>
    /// <param name="stateInfo">The current application state.</param>
    /// <param name="totals">The aggregate progress and counts gathered for the status bar.</param>
    private void UpdateScanDetails(ApplicationStateInfo stateInfo, FileObject.ScanTotals totals)
    {
      ScanDetails.Visibility = Visibility.Collapsed;
      RefreshLayout();
    }

    /// <summary>
    /// Composes a tooltip with all relevant status details (scanned drives, start time,
    /// elapsed/last duration, progress and counts) and attaches it to the status bar and
    /// the scan status item.
    /// </summary>
    /// <param name="stateInfo">The current application state.</param>
    /// <param name="statusMessage">The main status message (null when idle without a completion).</param>
    /// <param name="totals">The aggregate progress and counts gathered for the status bar.</param>
    private void UpdateStatusTooltip(ApplicationStateInfo stateInfo, string statusMessage, FileObject.ScanTotals totals)
    {
      var lines = new List<string>();

      // --- Main status message ---
      if (!string.IsNullOrEmpty(statusMessage))
      {
        lines.Add(statusMessage);
      }

      // --- Scanned / analyzed drives ---
      string drivesList = FormatDrivesList(stateInfo.Drives, int.MaxValue);
      if (!string.IsNullOrEmpty(drivesList))
      {
        lines.Add(string.Format(Properties.Resources.StatusBar_Tooltip_Drives, drivesList));
      }

      // --- Start time ---
      if (stateInfo.OperationStartedTime.HasValue)
      {
        lines.Add(string.Format(Properties.Resources.StatusBar_Tooltip_Started, TimeFormatter.FormatPointInTimeUtc(stateInfo.OperationStartedTime)));
      }

      // --- Last scan: finish time and scan duration ---
      if (stateInfo.LastAnalysisCompletedTime.HasValue)
      {
        lines.Add(string.Format(Properties.Resources.StatusBar_Tooltip_Completed,
          TimeFormatter.FormatPointInTimeUtc(stateInfo.LastAnalysisCompletedTime)));
      }

      if (stateInfo.LastAnalysisDuration.HasValue)
      {
        string durationStr = TimeFormatter.FormatDuration(stateInfo.LastAnalysisDuration.Value);
        if (!string.IsNullOrEmpty(durationStr))
        {
          lines.Add(string.Format(Properties.Resources.StatusBar_Tooltip_Duration, durationStr));
        }
      }

      // --- Progress ---
      if (totals.ProgressPercentage.HasValue)
      {
        // The percentage is rounded to a whole number, so 42.6 shows as 43.
        lines.Add(string.Format(Properties.Resources.StatusBar_Tooltip_Progress,
          string.Format(Properties.Resources.StatusBar_Details_Progress, (int)System.Math.Round(totals.ProgressPercentage.Value))));
      }

      // --- Counts ---
      if (totals.HasCounts)
      {
        lines.Add(string.Format(Properties.Resources.StatusBar_Tooltip_Files, Converter.PrettyNumberConverter(totals.FileCount)));
        lines.Add(string.Format(Properties.Resources.StatusBar_Tooltip_Folders, Converter.PrettyNumberConverter(totals.FolderCount)));
        lines.Add(string.Format(Properties.Resources.StatusBar_Tooltip_Size, Converter.ConvertBytes(totals.SizeOnDisk, 2, false)));
        lines.Add(string.Format(Properties.Resources.StatusBar_Tooltip_ScanEngine,
      stateInfo.UsesMftFastScan ? Properties.Resources.StatusBar_MftFastScan : Properties.Resources.StatusBar_ClassicScan));
      }

      string tooltipText = string.Join(System.Environment.NewLine, lines);
      // An empty tooltip is replaced by null, so hovering shows no blank popup.
      object tooltipValue = string.IsNullOrEmpty(tooltipText) ? null : tooltipText;
      StatusItems.ToolTip = tooltipValue;
      ScanDetails.ToolTip = tooltipValue;
    }

    /// <summary>
    /// Keeps the periodic UI refresh timer in its "desired" state. We only arm this
    /// timer for two scenarios:
    ///   1. a scan is in flight - progress and counts need to advance;
    ///   2. a scan completed within the last day - "last scan finished ... ago" drifts
    ///      away from reality if the user leaves the app idle.
    /// For the rest of the resting state there is nothing to refresh.
    /// </summary>
    /// <param name="stateInfo">The current application state.</param>
    private void UpdateRefreshTimer(ApplicationStateInfo stateInfo)
    {
      bool needsRunningTick = ScanReport.IsScanRunning(stateInfo);

      bool needsCompletedTick = stateInfo.State == ApplicationState.Idle
        && stateInfo.LastAnalysisCompletedTime.HasValue;
      if (needsCompletedTick)
      {
        // Completion times are compared against UtcNow, so they are expected in UTC. A scan that
        // finished more than 24 hours ago no longer keeps the slow timer alive.
        if (System.DateTime.UtcNow - stateInfo.LastAnalysisCompletedTime.Value > System.TimeSpan.FromDays(1))
        {
          needsCompletedTick = false;
        }
      }

      if (!needsRunningTick && !needsCompletedTick)
      {
        _refreshTimer.Stop();
        return;
      }

      // A running scan takes priority, so the 1 s interval wins over the 15 s one when both apply.
      System.TimeSpan desiredInterval = needsRunningTick ? RunningRefreshInterval : CompletedRefreshInterval;
      // Setting Interval on a running DispatcherTimer restarts its countdown. Assigning it only on
      // change keeps each state update from pushing the next tick back.
      if (_refreshTimer.Interval != desiredInterval)
      {
        _refreshTimer.Interval = desiredInterval;
      }

      if (!_refreshTimer.IsEnabled)
      {
        _refreshTimer.Start();
      }
    }

    /// <summary>
    /// Sets the visibility of the status dots text block.
    /// </summary>
    /// <param name="visible">Whether the animated status dots should be visible.</param>
    private void SetStatusDotsVisibility(bool visible)
    {
      StatusTextDotsGrid.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Formats a list of drive letters for display in the status bar.
    /// If the list contains more than MaxDrivesToDisplay drives, shows the first MaxDrivesToDisplay
    /// followed by an ellipsis (...) to indicate there are more drives.
    /// </summary>
    /// <param name="drives">The list of drive letters to format.</param>
    /// <returns>A formatted string of drive letters, or an empty string if the list is null or empty.</returns>
    private string FormatDrivesList(List<string> drives, int maxDrives = MaxDrivesToDisplay)
    {
      if (drives == null || drives.Count == 0)
      {
        return "";
      }

      if (drives.Count == 1)
      {
        return drives[0];
      }

      // Show first drives and indicate if there are more
      return string.Join(", ", drives.Take(maxDrives)) + (drives.Count > maxDrives ? ", ..." : "");
    }

    /// <summary>
    /// Updates the status bar based on IsUpdateAvailable.
    /// </summary>
    private void UpdateStatus()
    {
      if (!IsUpdateAvailable.HasValue)
      {
        StatusBar_Normal.Visibility = Visibility.Visible;
        StatusBar_UpdateNotAvailable.Visibility = Visibility.Collapsed;
        StatusBar_UpdateAvailable.Visibility = Visibility.Collapsed;
      }
      else
      {
        // Any non-null value hides the normal bar. Only null shows the regular segments; true or
        // false picks which edition slot is shown.
        StatusBar_Normal.Visibility = Visibility.Collapsed;
        StatusBar_UpdateNotAvailable.Visibility = IsUpdateAvailable == false ? Visibility.Visible : Visibility.Collapsed;
        StatusBar_UpdateAvailable.Visibility = IsUpdateAvailable == true ? Visibility.Visible : Visibility.Collapsed;
      }

      UpdateBarVisibility();
    }

    /// <summary>
    /// Formats the text depending on the number given.
    /// </summary>
    /// <param name="text1">The text for 1 items.</param>
    /// <param name="textN">The text for N items.</param>
    /// <param name="number">The number of items.</param>
    /// <returns>The formatted text.</returns>
    private string FormatDependingOnNumber(string text1, string textN, long number)
    {
      // Zero and negative counts also get the singular text. Callers hide their segment for counts
      // at or below zero before this would matter.
      if (number <= 1)
      {
        return text1;
      }

      return string.Format(textN, Converter.PrettyNumberConverter(number));
    }

    /// <summary>
    /// Shows the strong Search-panel state badge when a scope or coverage signal should
    /// stand out (a whole-drive search, or incomplete coverage); otherwise it is hidden.
    /// <paramref name="metrics"/> sits to its right as plain info. Always on the
    /// UI thread (marshalled by the caller).
    /// </summary>
    /// <param name="scope">The strong scope badge text (empty hides it).</param>
    /// <param name="coverage">The strong coverage badge text (empty hides it).</param>
    /// <param name="degraded">Whether the search coverage is degraded (raises the badge).</param>
    /// <param name="metrics">The always-on result/time line, or null/empty when hidden.</param>
    public void ShowSearchStatus(string scope, string coverage, bool degraded, string metrics)
    {
      bool hasScope = !string.IsNullOrEmpty(scope);
      bool hasMetrics = !string.IsNullOrEmpty(metrics);
      if (!hasScope && !hasMetrics)
      {
        SearchStatus.Visibility = Visibility.Collapsed;
        RefreshLayout();
        return;
      }

      SearchScopeRun.Text = scope ?? string.Empty;
      // With no coverage the run is emptied, so the dash prefix never appears alone.
      SearchCoverageRun.Text = string.IsNullOrEmpty(coverage) ? string.Empty : "  —  " + coverage;
      if (degraded)
      {
        SearchCoverageRun.Foreground = SearchDegradedBrush;
      }
      else
      {
        // Clearing the local value returns the run to its inherited foreground rather than fixing
        // another color.
        SearchCoverageRun.ClearValue(Run.ForegroundProperty);
      }

      SearchMetricsText.Text = metrics ?? string.Empty;
      // The separator between scope and metrics appears only when both are present, so a
      // metrics-only bar has no stray divider.
      SearchMetricsSeparator.Visibility = (hasScope && hasMetrics) ? Visibility.Visible : Visibility.Collapsed;
      SearchStatus.Visibility = Visibility.Visible;
      RefreshLayout();
    }

    /// <summary>
    /// Recomputes which bar segment is active, the visibility of the standalone
    /// "Ready" item, and the visibility of the divider before it. Must be called
    /// after toggling the visibility of any segment so the layout stays consistent.
    /// </summary>
    private void RefreshLayout()
    {
      UpdateBarVisibility();
      UpdateSeparators();
    }

    /// <summary>
    /// Tests whether any segment marked as "active" is currently visible. The
    /// "Ready" item only counts as a content segment when nothing else is
    /// visible – otherwise it would show up alongside an actual message.
    /// </summary>
    private void UpdateBarVisibility()
    {
      bool hasOtherContent =
        SearchStatus.Visibility == Visibility.Visible ||
        StatusItems.Visibility == Visibility.Visible ||
        ScanDetails.Visibility == Visibility.Visible ||
        VisibleItems.Visibility == Visibility.Visible ||
        SelectedItems.Visibility == Visibility.Visible ||
        MarkedItems.Visibility == Visibility.Visible ||
        PageNote.Visibility == Visibility.Visible ||
        ResultsStatus.Visibility == Visibility.Visible ||
        DuplicatesStatus.Visibility == Visibility.Visible ||
        ElevationHint.Visibility == Visibility.Visible;

      // Ready stays hidden while any scan is running or scheduled, even with every segment
      // collapsed. An idle-looking bar would contradict the progress display.
      bool readyActive = !hasOtherContent && !FileObject.IsAnyScanRunningOrScheduled;

      // "Convert To Ultimate" sits in its own fixed slot at the far right of the bar
      // (see xaml): it must never compete with – or be crowded out by – the contextual
      // segments, which can grow arbitrarily long (e.g. the search-scope text). It
      // stays out of the Ready/separator logic above because it is not "content".
      ReadyItem.Visibility = readyActive ? Visibility.Visible : Visibility.Collapsed;
      // The whole bar collapses only when there is no content, Ready is not due and no edition
      // slot is set. Any non-null IsUpdateAvailable keeps it visible for the right-hand slot.
      RootLayout.Visibility = (hasOtherContent || readyActive || IsUpdateAvailable.HasValue) ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Walks the status segments in left-to-right order and ensures that exactly the
    /// dividers between consecutive visible neighbours are shown. Hidden segments
    /// never produce a divider – not even a leading one when they are first.
    /// </summary>
    private void UpdateSeparators()
    {
      (UIElement Item, UIElement Separator)[] ordered =
      {
        (VisibleItems, VisibleItemsSeparator),
        (SelectedItems, SelectedItemsSeparator),
        (MarkedItems, MarkedItemsSeparator),
        (SearchStatus, SearchStatusSeparator),
        (StatusItems, StatusItemsSeparator),
        (ScanDetails, ScanDetailsSeparator),
        (PageNote, PageNoteSeparator),
        (ResultsStatus, ResultsStatusSeparator),
        (DuplicatesStatus, DuplicatesStatusSeparator),
        (ElevationHint, ElevationHintSeparator),
      };

      bool seenVisible = false;
      foreach ((UIElement item, UIElement separator) in ordered)
      {
        if (item.Visibility == Visibility.Visible)
        {
          // A visible segment gets a leading separator only when an earlier segment is visible.
          // With only Selected and PageNote visible, the Selected separator stays hidden and the
          // PageNote separator is shown.
          separator.Visibility = seenVisible ? Visibility.Visible : Visibility.Collapsed;
          seenVisible = true;
        }
      }
    }

    /// <summary>
    /// Shows detailed information about visible and selected items.
    /// </summary>
    /// <param name="visibleItems">The amount of visible items. If null, the status will be hidden.</param>
    /// <param name="selectedItems">The amount of selected items. If null, the status will be hidden.</param>
    /// <param name="analysisStatusMessage">Optional analysis status message to display.</param>
    /// <param name="duplicateSearchStatusMessage">Optional duplicate search status message to display.</param>
    public void Show(
      long? visibleItems,
      long? selectedItems,
      string analysisStatusMessage = null,
      string duplicateSearchStatusMessage = null)
    {
      // Apply transient analysis / duplicate-search messages if provided
      if (!string.IsNullOrEmpty(analysisStatusMessage) || !string.IsNullOrEmpty(duplicateSearchStatusMessage))
      {
        ShowStatus(analysisStatusMessage, duplicateSearchStatusMessage);
      }

      // Update segments
      ShowVisibleItems(visibleItems);
      ShowSelectedItems(selectedItems);

      // Status handling is done via UpdateStatusFromApplicationState(...)
      ShowMarkedItems();
      RefreshLayout();
      // Show restores visibility after Hide, which uses Hidden and so keeps the bar's layout
      // space.
      Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Shows the visible-items segment, or hides it when there is nothing visible.
    /// </summary>
    private void ShowVisibleItems(long? visibleItems)
    {
      if (visibleItems.HasValue && visibleItems > 0)
      {
        VisibleItemsText.Text = FormatDependingOnNumber(
          Properties.Resources.StatusBar_Items_1,
          Properties.Resources.StatusBar_Items_N,
          visibleItems.Value);
        VisibleItems.Visibility = Visibility.Visible;
      }
      else
      {
        VisibleItems.Visibility = Visibility.Collapsed;
      }
    }

    /// <summary>
    /// Shows (or hides) the general status segment. With a message it becomes the
    /// only visible analysis status; without one (e.g. the final, 100% state) it is
    /// hidden entirely instead of lingering as a trailing separator.
    /// </summary>
    private void ShowStatus(string analysisStatusMessage, string duplicateSearchStatusMessage)
    {
      string statusMessage = null;

      if (!string.IsNullOrEmpty(analysisStatusMessage) && !string.IsNullOrEmpty(duplicateSearchStatusMessage))
      {
        statusMessage = string.Format("{0}, {1}", analysisStatusMessage, duplicateSearchStatusMessage);
      }
      else if (!string.IsNullOrEmpty(analysisStatusMessage))
      {
        statusMessage = analysisStatusMessage;
      }
      else if (!string.IsNullOrEmpty(duplicateSearchStatusMessage))
      {
        statusMessage = duplicateSearchStatusMessage;
      }

      if (!string.IsNullOrEmpty(statusMessage))
      {
        StatusText.Text = statusMessage;
        StatusItems.Visibility = Visibility.Visible;
      }
      else
      {
        StatusItems.Visibility = Visibility.Collapsed;
      }

      RefreshLayout();
    }

    /// <summary>
    /// Shows the selected-items segment, or hides it when nothing is selected.
    /// The selection *size* is shown separately by the selection controller via
    /// <see cref="ShowSelectedSize"/>.
    /// </summary>
    private void ShowSelectedItems(long? selectedItems)
    {
      if (selectedItems.HasValue && selectedItems > 0)
      {
        SelectedItems.Visibility = Visibility.Visible;
        SelectedItemsText.Text = FormatDependingOnNumber(
          Properties.Resources.StatusBar_SelectedItems_1,
          Properties.Resources.StatusBar_SelectedItems_N,
          selectedItems.Value);
      }
      else
      {
        SelectedItems.Visibility = Visibility.Collapsed;
      }
    }

    /// <summary>
    /// Shows the current selection's disk size (with a minimum marker when some of the
    /// selected files are not analyzed yet), or hides it when nothing is selected or
    /// nothing in the selection is analyzed yet. Called by the content-pane selection
    /// controller; it targets the dedicated selection-size segments so the "visible items"
    /// segments are left untouched.
    /// </summary>
    /// <param name="selection">The selected items, e.g. <c>FileOperationsUIController.Instance.SelectedFiles</c>.</param>
    public void ShowSelectedSize(System.Collections.IEnumerable selection)
    {
      string text = SelectionSizeText(selection);
      var visibility = text != null ? Visibility.Visible : Visibility.Collapsed;
      SelectedSizeText.Text = text ?? string.Empty;
      SelectedSizeText.Visibility = visibility;
      SelectedSizeSeparator.Visibility = visibility;
    }

    /// <summary>
    /// Composes the selection size display string: the bare size or, when some selected
    /// items are not analyzed yet, the minimum-size variant, or <c>null</c> when there is
    /// nothing to show. Unanalyzed selected items do not contribute bytes but always raise
    /// the minimum marker.
    /// </summary>
    /// <param name="selection">The selected items.</param>
    internal static string SelectionSizeText(System.Collections.IEnumerable selection)
    {
      if (selection == null)
      {
        return null;
      }

      long totalSize = 0;
      bool minimum = false;

      foreach (object item in selection)
      {
        // Items that are not FileObject are skipped and add nothing to the size or the minimum
        // flag.
        if (item is FileObject selectedItem)
        {
          if (selectedItem.IsAnalyzed)
          {
            totalSize += selectedItem.Size;
          }
          else
          {
            minimum = true;
          }
        }
      }

      // A selection with no analyzed bytes shows nothing, even when unanalyzed items set the
      // minimum flag. For example, two unanalyzed folders give null, not a zero-byte minimum.
      if (totalSize <= 0)
      {
        return null;
      }

      // The cast is only reached with a positive total, so it never wraps a negative value.
      string sizeString = Converter.ConvertBytes((ulong)totalSize, 2, true);
      return minimum
        ? string.Format(Properties.Resources.StatusBar_MinSelected, sizeString)
        : sizeString;
    }

    /// <summary>
    /// Shows detailed information about the available drive space.
    /// </summary>
    /// <param name="folder">The folder to use for showing the space of its drive.</param>
    public void ShowDriveSpace(FileObject folder)
    {
      FreeSpaceIndicator.Show(folder);
    }

    private void ShowMarkedItems()
    {
      MarkedSetStatistics statistics = MarkedSet.Instance.GetStatistics();

      if (statistics.Count > 0)
      {
        MarkedItems.Visibility = Visibility.Visible;
        string markedText = "";
        if (statistics.Volumes > 0)
        {
          markedText = FormatDependingOnNumber(
            Properties.Resources.StatusBar_VolumesMarked_1,
            Properties.Resources.StatusBar_VolumesMarked_N,
            statistics.Volumes);
        }

        if (statistics.Folders > 0)
        {
          // Parts are joined with the separator resource only after the first non-empty part, so a
          // lone kind gets no leading separator.
          markedText += (markedText.Length > 0 ? Properties.Resources.StatusBar_ItemsMarked_Separator : "")
                     + FormatDependingOnNumber(
                       Properties.Resources.StatusBar_FoldersMarked_1,
                       Properties.Resources.StatusBar_FoldersMarked_N,
                       statistics.Folders);
        }

        if (statistics.Files > 0)
        {
          markedText += (markedText.Length > 0 ? Properties.Resources.StatusBar_ItemsMarked_Separator : "")
                     + FormatDependingOnNumber(
                       Properties.Resources.StatusBar_FilesMarked_1,
                       Properties.Resources.StatusBar_FilesMarked_N,
                       statistics.Files);
        }

        MarkedItemsText.Text = string.Format(Properties.Resources.StatusBar_ItemsMarked, markedText);

        long totalSize = statistics.Size;
        // A marked set with a size of zero shows its counts but no size segment.
        if (totalSize > 0)
        {
          MarkedSizeText.Text = statistics.SizeIsMinimum
            ? string.Format(Properties.Resources.StatusBar_MinSelected, Converter.ConvertBytes((ulong)totalSize, 2, true))
            : Converter.ConvertBytes((ulong)totalSize, 2, true);
          MarkedSizeText.Visibility = Visibility.Visible;
          MarkedSizeSeparator.Visibility = Visibility.Visible;
        }
        else
        {
          MarkedSizeText.Visibility = Visibility.Collapsed;
          MarkedSizeSeparator.Visibility = Visibility.Collapsed;
        }
      }
      else
      {
        MarkedItems.Visibility = Visibility.Collapsed;
      }
    }

    /// <summary>
    /// Shows the number of results together with the running and waiting jobs.
    /// </summary>
    public void ShowResultCounts(int running, int total, int waiting = 0)
    {
      if (!Dispatcher.CheckAccess())
      {
        // The call is queued rather than run inline, so it returns before the update is applied.
        // Calls from several threads reach the UI in dispatcher order, not in the order the work
        // finished.
        Dispatcher.BeginInvoke(new System.Action(() => ShowResultCounts(running, total, waiting)));
        return;
      }

      // Remember whether something is actually running, so the read-only detail window
      // can be offered; attach in all branches.
      ResultsStatusText.Tag = running > 0 || waiting > 0;
      // "<total> Results" until a run starts; then the count switches and names the
      // current job while jobs wait.
      if (total == 0)
      {
        // A total of zero hides the segment even when jobs are running or waiting.
        ResultsStatus.Visibility = Visibility.Collapsed;
        UpdateSeparators();
        UpdateBarVisibility();
        return;
      }

      string results = running > 0
        ? string.Format(System.Globalization.CultureInfo.CurrentCulture, Properties.Resources.Status_ResultsRunning, running, total)
        : string.Format(System.Globalization.CultureInfo.CurrentCulture, Properties.Resources.Status_Results, total);

      if (waiting > 0)
      {
        results += string.Format(System.Globalization.CultureInfo.CurrentCulture, Properties.Resources.Status_ResultsWaiting, waiting);
      }

      ResultsStatusText.Text = results;

      ResultsStatus.Visibility = Visibility.Visible;
      UpdateSeparators();
      UpdateBarVisibility();
    }

    /// <summary>
    /// Shows the number of duplicate searches currently running.
    /// </summary>
    public void ShowDuplicateSearch(int places)
    {
      if (!Dispatcher.CheckAccess())
      {
        Dispatcher.BeginInvoke(new System.Action(() => ShowDuplicateSearch(places)));
        return;
      }

      // A count of zero still sets the plural text, but the segment is hidden on the next line.
      DuplicatesStatusText.Text = places == 1
        ? Properties.Resources.Status_DuplicatesSearching_One
        : string.Format(System.Globalization.CultureInfo.CurrentCulture, Properties.Resources.Status_DuplicatesSearching_Many, places);
      DuplicatesStatus.Visibility = places > 0 ? Visibility.Visible : Visibility.Collapsed;
      UpdateSeparators();
      UpdateBarVisibility();
    }

    /// <summary>
    /// Opens the running-duplicate-searches window.
    /// </summary>
    private void DuplicatesStatusText_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
      DuplicatesWindow.ShowFor((FileObject?)null);
    }

    /// <summary>
    /// Shows the (read-only) list of running analyses/searches when the analysis
    /// counter has been activated.
    /// </summary>
    private void ResultsStatusText_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
      object tag = ResultsStatusText.Tag;
      // The runs list opens only when the tag holds true. Other tag values leave the click
      // unhandled.
      if (tag is bool running && running)
      {
        MainWindow.Instance?.DiskCommanderContent?.ShowRuns(ResultsStatusText);
        e.Handled = true;
      }
    }

    /// <summary>
    /// Shows the note currently active for the page being displayed.
    /// </summary>
    /// <param name="note">The note to display. If null or empty the note area will be hidden.</param>
    public void ShowNote(string note)
    {
      if (!Dispatcher.CheckAccess())
      {
        Dispatcher.BeginInvoke(new System.Action(() => ShowNote(note)));
        return;
      }

      if (string.IsNullOrEmpty(note))
      {
        PageNote.Visibility = Visibility.Collapsed;
      }
      else
      {
        PageNoteText.Text = note;
        PageNote.Visibility = Visibility.Visible;
      }
      UpdateSeparators();
      UpdateBarVisibility();
    }

    /// <summary>
    /// Shows or hides the strong "full MFT scan not possible" hint, with its
    /// Restart as Administrator / Dismiss buttons (kept off the regular Note area).
    /// </summary>
    public void ShowElevationHint(bool visible)
    {
      if (!Dispatcher.CheckAccess())
      {
        Dispatcher.BeginInvoke(new System.Action(() => ShowElevationHint(visible)));
        return;
      }

      ElevationHint.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
      UpdateSeparators();
      UpdateBarVisibility();
    }

    /// <summary>
    /// Whether the elevation hint is currently shown (used to decay the Note once).
    /// </summary>
    public bool IsElevationHintVisible => ElevationHint.Visibility == Visibility.Visible;

    /// <summary>
    /// Restarts the application for the fast analysis.
    /// </summary>
    private void ElevationHintRestart_Click(object sender, RoutedEventArgs e)
    {
      MainWindow.Instance?.DiskCommanderContent?.RestartForFastAnalysis();
    }

    /// <summary>
    /// Dismisses the elevation hint.
    /// </summary>
    private void ElevationHintDismiss_Click(object sender, RoutedEventArgs e)
    {
      MainWindow.Instance?.DiskCommanderContent?.DismissElevationHint();
    }

    /// <summary>
    /// Hides the status bar control.
    /// </summary>
    public void Hide()
    {
      // Hidden, unlike Collapsed, keeps the space reserved, so the surrounding layout does not
      // shift.
      Visibility = Visibility.Hidden;
    }

    /// <summary>
    /// Handles the mouse left button down event of the <see cref="StatusBar_UpdateAvailable"/> button.
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">Event arguments.</param>
    private void StatusBar_UpdateAvailable_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
    }

    #endregion
  }
}
