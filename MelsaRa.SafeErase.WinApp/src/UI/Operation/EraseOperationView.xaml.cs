/*
 * Runs one erasure through the static Controller engine and shows it as a status card, a log grid
 * and a set of time facts. The constructor works out the kind, the method and the cleanup areas
 * from TasksToExecute and builds the running card. The Loaded event then calls StartOnce, which
 * subscribes to the engine and starts it. Progress messages arrive on the engine thread; they
 * update the EraseProgressTracker and the error and warning counters under a static lock, and
 * queue card updates to the dispatcher. The finished handler unsubscribes, picks the result
 * symbol, shows the result and records cleanup history, and it may save the report, shut down or
 * close the host; a TotalErase run also collects per-disk outcomes and errors for a support QR
 * code.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Function.Browser.Configuration.Models;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Orchestration;
using MelsaRa.SafeErase.Function.Reporting;
using MelsaRa.SafeErase.Function.Tasks;
using MelsaRa.SafeErase.Function.Utilities;
using static MelsaRa.SafeErase.Function.Utilities.Constants;
using MelsaRa.SafeErase.Function.Utilities.Common;
using MelsaRa.SafeErase.WinApp.UI.Fortress;
using MelsaRa.Shared.Lib.UI.Controls;
using MelsaRa.Shared.Lib.UI.Support;
using ProgressArgs = MelsaRa.SafeErase.Function.Orchestration.Controller.EngineProgressEventArgs;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Windows.Automation;
using System.Windows.Threading;
using static MelsaRa.SafeErase.Function.Orchestration.MessageChannel;
using MelsaRa.SafeErase.Function.Progress;
using MelsaRa.SafeErase.WinApp.OOSEReport;
using MelsaRa.SafeErase.Function.Logging;
using MelsaRa.SafeErase.Resources.Properties;

namespace MelsaRa.SafeErase.WinApp.UI.Operation; 

#nullable enable

/// <summary>The full-screen erasure run, and its result: a status card on top of the
/// engine's protocol. A total erasure also gets a support code on its result.</summary>
public partial class EraseOperationView : UserControl, INavigationPage
{
    // Guards the tracker, the counters and the support bookkeeping shared between the
    // engine thread and this page.
    private static readonly object LockObject = new object();

    /// <summary>
    /// The request is the only source for simulation mode, report auto-save, the log folders and
    /// the initial shutdown choice, and this view never changes it.
    /// </summary>
    private readonly EraseOperationRequest _request;
    private readonly EraseKind _kind;
    private readonly CleanupAreas _cleanupAreas;
    private readonly EraseMethod _method;
    /// <summary>
    /// Default view over the log rows. ProblemsOnly_Changed sets its filter, so the grid is bound
    /// to this view and not to the collection itself.
    /// </summary>
    private readonly ICollectionView _logView;
    /// <summary>
    /// Built in code so that the same control can be handed to the running card as
    /// ExtraActionContent. ShowResult takes it off the card again.
    /// </summary>
    private readonly CheckBox _shutdownSwitch;
    private readonly string _taskList;
    private readonly IEraseOperationHost? _host;

    private readonly LogDataGridViewModel _log = new();
    private readonly StatusCardViewModel _card = new();
    private readonly StatusCardFactViewModel _factProgress = new() { Label = Strings.Op_Fact_Progress };
    private readonly StatusCardFactViewModel _factItems = new() { Label = Strings.Op_Fact_Items };
    private readonly StatusCardFactViewModel _factPass = new() { Label = Strings.Op_Fact_Pass };
    private readonly StatusCardFactViewModel _factElapsed = new() { Label = Strings.Op_Fact_Elapsed };
    private readonly StatusCardFactViewModel _factTime = new() { Label = Strings.Op_Fact_Remaining };
    private readonly Stopwatch _duration = new();
    /// <summary>
    /// Ticks once a second on the UI thread, so elapsed and remaining time keep moving between
    /// engine messages. ShowResult stops it.
    /// </summary>
    private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Null until StartOnce creates it. Until then the progress handler returns early and
    /// ProgressPercent reports 0.
    /// </summary>
    private EraseProgressTracker? _tracker;
    private readonly RemainingTimeEstimator _remaining = new();
    private readonly DateTime _startTime = DateTime.Now;
    /// <summary>
    /// Raw remaining-time text from the engine. UpdateTimeFacts prefers it only when it contains a
    /// digit, and only dispatcher callbacks write it.
    /// </summary>
    private string _engineTimeLeft = string.Empty;
    /// <summary>
    /// Fallback text picked by GetStatusTimeLeftText. It is shown when neither the engine text nor
    /// the estimator gives a usable value.
    /// </summary>
    private string _statusTimeLeft = Strings.CalculatingRemainingTime;
    /// <summary>
    /// Set on the first Loaded so a repeated Loaded does not start a second run. PageTitle also
    /// uses it to tell "not yet started" from "done".
    /// </summary>
    private bool _started;
    /// <summary>
    /// Counted on the engine thread under LockObject. SaveReport also adds an error when the report
    /// cannot be written.
    /// </summary>
    private int _errors, _warnings;
    /// <summary>
    /// Once this holds a path, SaveReport returns at once, so each view writes the report at most
    /// once.
    /// </summary>
    private string? _reportPath;
    /// <summary>
    /// Last raw tracker progress. UpdateTimeFacts feeds it, together with the elapsed time, to the
    /// remaining-time estimator.
    /// </summary>
    private int _latestProgress;
    /// <summary>
    /// Kept in step with the checkbox, so the finished handler acts on the user's latest choice,
    /// even one changed during the run.
    /// </summary>
    private bool _shutdownAfter;
    /// <summary>
    /// Copy of the Fortress logs to the share, started by ShowResult. When it is set, a shutdown
    /// waits for it first.
    /// </summary>
    private Task? _shareCopy;

    // Support bookkeeping: which drives were part of the run, erased or failed.
    private bool _supportRun;
    /// <summary>
    /// Replaced by StartOnce with the disk targets of the run; it stays empty for every kind but
    /// TotalErase.
    /// </summary>
    private List<DiskTarget> _supportDisks = [];
    /// <summary>
    /// Disk ids that reported a successful message with a finished task.
    /// </summary>
    private readonly HashSet<int> _erasedDisks = [];
    /// <summary>
    /// Disk id mapped to its first non-zero error code. A later error overwrites an entry only
    /// while the recorded code is zero.
    /// </summary>
    private readonly Dictionary<int, uint> _failedDisks = [];
    /// <summary>
    /// Bounded to MaxSupportErrors entries; once more are added, the oldest are dropped, so the
    /// latest ones are kept.
    /// </summary>
    private readonly List<SupportError> _supportErrors = [];
    private const int MaxSupportErrors = 32;

    /// <summary>
    /// Reads the global task collection and configuration, so TasksToExecute must already hold the
    /// marked tasks when the view is created.
    /// </summary>
    public EraseOperationView(EraseOperationRequest request, IEraseOperationHost? host = null)
    {
        InitializeComponent();

        _request = request;
        _host = host;
        _shutdownAfter = request.ShutdownAfter;

        // The kind is fixed here, before the end of the run can clear the task list, and it is
        // used for titles, card text and the support run.
        _kind = DetermineKind();
        _cleanupAreas = CleanupAreas.Of(TasksToExecute.MarkedForExecution);
        // The resolved method names the run on the card and selects the pass count, while the
        // support info reports the requested method instead.
        _method = EraseMethodSelector.ResolveMethod(request.Method, request.IsSsd, SharedConfig.UserSettings.SolidErase);

        _logView = CollectionViewSource.GetDefaultView(_log.LogMessages);
        LogGrid.ItemsSource = _logView;

        // Example: marked tasks named A and B give the RunningTasks text, a space, then "A, B".
        // StartOnce writes this as the first log row.
        _taskList = string.Concat(Strings.RunningTasks, " ",
            string.Join(", ", TasksToExecute.MarkedForExecution.Select(task => task.Name)));

        // In Fortress mode and ValnoLio, the shutdown label is different from the standard one.
        var shutdownLabel = (SharedConfig.IsFortressMode || SharedConfig.IsValnoLio)
            ? Strings.ShutDownNoSave : Strings.Op_ShutdownAfter;
        _shutdownSwitch = new CheckBox
        {
            Content = shutdownLabel,
            IsChecked = _shutdownAfter,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The style comes from a dynamic resource, so it follows theme changes like the XAML
        // checkboxes do.
        _shutdownSwitch.SetResourceReference(StyleProperty, "SettingsCheckBoxTextStyle");
        AutomationProperties.SetName(_shutdownSwitch, shutdownLabel);
        _shutdownSwitch.Checked += (_, _) => _shutdownAfter = true;
        _shutdownSwitch.Unchecked += (_, _) => _shutdownAfter = false;

        // The tick handler only refreshes the time facts. Progress values change only when engine
        // messages arrive.
        _clock.Tick += (_, _) => UpdateTimeFacts();

        _card.Illustration = UiIcons.Get("pack://application:,,,/;component/Resources/artwork/ui22/status/status-illustration.png");
        StatusCard.DataContext = _card;
        // The card starts in the indeterminate running state. The first counted progress message
        // switches it to a real percentage.
        ShowRunningState();

        // Loaded can be raised more than once for the same element in WPF; StartOnce guards
        // against a second start.
        Loaded += (_, _) => StartOnce();
    }

    /// <summary>True once the erasure has been started.</summary>
    public bool IsRunning { get; private set; }

    /// <summary>Overall progress percentage.</summary>
    public int ProgressPercent => _tracker?.Progress ?? 0;

    /// <summary>Whether the user explicitly cancelled the erasure.</summary>
    public static bool UserCancelOperation { get; private set; }

    /// <summary>Raised when the result is shown.</summary>
    public event EventHandler? Finished;

    /// <summary>Raised when progress estimation changed.</summary>
    public event EventHandler? ProgressChanged;

    /// <summary>Raised when the page asks the host to return to the start page.</summary>
    public event EventHandler? CloseRequested;

    public int HelpTopicId { get; } = 211;

    /// <summary>
    /// With no host passed to the constructor, the main window acts as host for background runs,
    /// leave texts and closing.
    /// </summary>
    private IEraseOperationHost? Host => _host ?? MainWindow.Instance;

    public void OnNavigatedTo(object? parameter)
    {
        // The erasure is started explicitly; navigation only shows the view.
    }

    public bool CanNavigateAway() => true;

    /// <summary>
    /// Before the start and while running, the title names the kind. Example: _started true and
    /// IsRunning false, after the result or a refused start, gives the done title.
    /// </summary>
    public string PageTitle => IsRunning || !_started ? RunningTitle : Strings.Op_Title_Done;

    private string RunningTitle
    {
        get
        {
            // A simulation always gets the simulation title, whatever kind the tasks would give.
            if (_request.OnlyAnalyze)
                return Strings.Op_Title_Simulation;

            return _kind switch
            {
                EraseKind.FreeSpace => Strings.Op_Title_FreeSpace,
                EraseKind.Drives => Strings.Op_Title_Drives,
                EraseKind.Privacy => Strings.Op_Title_Privacy,
                EraseKind.CleanAll => Strings.Op_Title_CleanAll,
                EraseKind.TotalErase => Strings.Op_Title_TotalErase,
                _ => Strings.Op_Title_Files
            };
        }
    }

    private string KindName
    {
        get
        {
            if (_request.OnlyAnalyze)
                return Strings.Op_Kind_Simulation;

            return _kind switch
            {
                EraseKind.FreeSpace => Strings.Nav_FreeSpace,
                EraseKind.Drives => Strings.Nav_Drives,
                EraseKind.Privacy => Strings.Nav_Privacy,
                EraseKind.CleanAll => Strings.Op_Kind_CleanAll,
                EraseKind.TotalErase => Strings.Op_Kind_TotalErase,
                _ => Strings.Nav_FilesFolders
            };
        }
    }

    /// <summary>
    /// The checks run in a fixed order and the first match decides. Example: a list holding both a
    /// free-space task and a disk erase task gives Drives, or TotalErase in Fortress mode or
    /// ValnoLio, never FreeSpace.
    /// </summary>
    private static EraseKind DetermineKind()
    {
        if (TasksToExecute.IsAutomaticCreatedCollection)
            return EraseKind.CleanAll;

        var tasks = TasksToExecute.MarkedForExecution;
        // An automatic collection is checked first and wins over everything else. A disk erase
        // counts as TotalErase only in Fortress mode or ValnoLio.
        if (tasks.Any(task => task is DiskEraseTask))
            return SharedConfig.IsFortressMode || SharedConfig.IsValnoLio ? EraseKind.TotalErase : EraseKind.Drives;

        if (tasks.Any(task => task is FreeSpaceWipingTask))
            return EraseKind.FreeSpace;

        // Privacy is detected through the task's Parent, so a task counts when it sits under one
        // of the two privacy parent tasks.
        if (tasks.Any(task => task.Parent is DeleteInternetFilesTask or DeleteWindowsAndAppFilesTask))
            return EraseKind.Privacy;

        return EraseKind.Files;
    }

    /// <summary>Sets up the status card for the running state.</summary>
    private void ShowRunningState()
    {
        _card.Symbol = StatusCardSymbol.Info;
        _card.IsProgressIndeterminate = true;
        _card.ShowProgress = true;
        _card.Headline = Strings.Op_Headline_Running;
        _card.SymbolToolTip = Strings.Op_Headline_Running;
        // The lead line combines the kind name, the resolved method's name and the start time in
        // the short time format of the current culture.
        _card.LeadText = string.Format(Strings.Op_Meta,
            KindName,
            new TMethod(_method).Name,
            _startTime.ToString("t"));
        // The running card shows five facts. ShowResult later replaces them with progress, items,
        // pass and a fixed duration.
        _card.Facts = [_factProgress, _factItems, _factPass, _factElapsed, _factTime];

        _card.PrimaryActionText = Strings.Op_RunInBackground;
        _card.IsPrimaryActionQuiet = true;
        // Running in the background is up to the host; with no host, the action does nothing.
        _card.PrimaryCommand = new RelayCommand(() => Host?.RunInBackground());
        _card.ExtraActionContent = _shutdownSwitch;

        _factProgress.Value = "0 %";
    }

    /// <summary>Starts the erasure once the view is on screen.</summary>
    private void StartOnce()
    {
        if (_started) return;
        _started = true;

        // Checked before anything is set up, so a refused start leaves IsRunning false and no
        // handler attached.
        if (Controller.IsRunInProgress)
        {
            // Another erasure is running (a second instance was let through). Starting
            // one here would take over that run's progress display and shut down without waiting
            // for it - so refuse.
            ShowStartRefused();
            return;
        }

        // IsRunning is set before subscribing, because queued card updates check it and would be
        // skipped while it is false.
        IsRunning = true;
        UserCancelOperation = false;
        _duration.Start();
        UpdateTimeFacts();
        _clock.Start();
        _log.UpdateLogDatagridRow(_taskList, true);

        var tasks = TasksToExecute.MarkedForExecution;
        var isAutomatic = TasksToExecute.IsAutomaticCreatedCollection;
        // The tracker exists before the handlers are attached. A message arriving while it is null
        // would otherwise be dropped.
        _tracker = new EraseProgressTracker(tasks, isAutomatic);

        if (_kind == EraseKind.TotalErase)
        {
            // The drives are whatever the run was told to erase.
            _supportRun = true;
            // Null target lists count as empty, and only DiskTarget entries are kept, so the
            // support run lists just the drives it was told to erase.
            _supportDisks = tasks.OfType<DiskEraseTask>()
                .SelectMany(task => task.UserSelectedEraseTargets ?? [])
                .OfType<DiskTarget>().ToList();
            // Problems found while preparing the logs join the support errors with no disk id and
            // code 0. Blank ones are dropped by AddSupportError.
            foreach (var problem in _request.Logs?.Problems ?? [])
            {
                AddSupportError(Constants.DISKID_NOT_DEFINED, 0, problem);
            }
        }

        // The handlers are attached before Controller.Start, so neither an early message nor a
        // fast finish is missed.
        Controller.EngineProgressMessage += Controller_EngineProgressMessage;
        Controller.EngineFinished += Controller_EngineFinished;

        try
        {
            var isSimulation = _request.OnlyAnalyze;
            foreach (var problem in _request.Logs?.Problems ?? [])
                _log.UpdateLogDatagridRow(problem, false);
            var saveLogs = _request.AutoSaveReport;
            // A false result means the engine refused the run. The handlers come off again so this
            // view does not receive events from another run.
            if (!Controller.Start(tasks, _method, isSimulation, saveLogs, _request.Logs?.Folder ?? string.Empty, isAutomatic))
            {
                Controller.EngineProgressMessage -= Controller_EngineProgressMessage;
                Controller.EngineFinished -= Controller_EngineFinished;
                IsRunning = false;
                ShowStartRefused();
            }
        }
        catch (ArgumentNullException ex)
        {
            // Only an ArgumentNullException from Start is handled here. No finished event will
            // follow, so the failure result and Finished are raised directly.
            CommonUtilities.LogException(ex);
            Controller.EngineProgressMessage -= Controller_EngineProgressMessage;
            Controller.EngineFinished -= Controller_EngineFinished;
            IsRunning = false;
            ShowResult(StatusCardSymbol.Error, Strings.EndsWithErrors);
            Finished?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Another erasure is running, so ours could not start (the engine is
    /// single-run). Shown like any other errored result, with the way back.</summary>
    private void ShowStartRefused()
    {
        LoggingService.WriteToLog("Erase operation not started: another one is running (OOSE-849)");
        // Clearing the support flag keeps ShowResult from drawing a support code for a run that
        // never started.
        _supportRun = false;
        ShowResult(StatusCardSymbol.Error, Strings.Op_RunningStartRefused);
        // ShowResult just set a report action and a duration; the next lines replace them with a
        // single way back, since there is no report to show.
        _card.BodyText = string.Empty;
        _card.PrimaryActionText = Host?.LeaveResultText ?? Strings.Op_ToStart;
        _card.PrimaryCommand = new RelayCommand(() => CloseRequested?.Invoke(this, EventArgs.Empty));
        _card.Alternatives = [];
        _card.MetaText = string.Empty;
        Finished?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Gets called whenever there is a progress message from the engine (the engine's
    /// thread); every counter and the tracker share one lock with the handover at the end.</summary>
    private void Controller_EngineProgressMessage(object? sender, ProgressArgs e)
    {
        int totalItems;
        int progress;
        int? itemNumber;
        ProgressArgs.EngineProgress progressInformation;
        int rawProgress;
        lock (LockObject)
        {
            // Messages that arrive before StartOnce created the tracker are ignored.
            if (_tracker == null)
                return;

            // When Update returns null, the message changes nothing: no card update, no log row,
            // no counter and no ProgressChanged.
            itemNumber = _tracker.Update(e);
            if (itemNumber == null)
                return;

            totalItems = _tracker.TotalItems;
            progress = _tracker.DisplayProgress;
            rawProgress = _tracker.Progress;
            progressInformation = e.Progress;

            // Queued to the UI thread; the engine thread does not wait for it. The values are copied
            // into locals first, so the card shows the same snapshot that the counters below are
            // based on. Once the run has finished, a queued update is skipped.
            Dispatcher.InvokeAsync(() =>
            {
                // The finished handler clears IsRunning on the UI thread. An update queued before
                // the end then returns here instead of overwriting the result card.
                if (!IsRunning)
                    return;
                _card.IsProgressIndeterminate = false;
                _card.ProgressValue = progress;
                _factProgress.Value = progress + " %";
                if (totalItems > 0)
                    _factItems.Value = string.Format(Strings.Op_XOfY, itemNumber.Value + 1, totalItems);
                if (!string.IsNullOrEmpty(progressInformation.Pass))
                {
                    _factPass.Value = progressInformation.Pass;
                }
                else if (string.IsNullOrEmpty(_factPass.Value) && Constants.MethodCycles.TryGetValue(_method, out var cycles))
                {
                    _factPass.Value = string.Format(Strings.Op_XOfY, 1, cycles);
                }

                // These fields feed UpdateTimeFacts, and they are written only here on the UI
                // thread, the same thread the clock ticks on.
                _latestProgress = rawProgress;
                _engineTimeLeft = progressInformation.TimeLeft ?? string.Empty;
                _statusTimeLeft = GetStatusTimeLeftText(progressInformation);
                UpdateTimeFacts();
                // The current object is preferred; when it is empty, the task name is shown
                // instead.
                _card.ProgressText = string.IsNullOrEmpty(progressInformation.CurrentObject)
                    ? progressInformation.CurrentTaskName ?? string.Empty
                    : progressInformation.CurrentObject;
            });

            // Under ValnoLio, only failures are written to the protocol. Everywhere else, every
            // message is written.
            if (!progressInformation.Result || !SharedConfig.IsValnoLio)
            {
                _log.UpdateLogDatagridRow(progressInformation);
            }

            // A failed message counts only as an error, even if it is also marked as a warning.
            if (!progressInformation.Result)
                _errors++;
            else if (progressInformation.IsWarning)
                _warnings++;

            // Support tracking runs inside the lock, so CreateSupportInfo later sees consistent
            // disk and error sets.
            if (_supportRun)
                TrackForSupport(progressInformation);
        }

        // Raised outside the lock on the engine thread, so handlers must switch to the UI thread
        // themselves before touching controls.
        ProgressChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Refreshes the elapsed time and, once known, the estimated time remaining.</summary>
    private void UpdateTimeFacts()
    {
        var elapsed = _duration.Elapsed;
        _factElapsed.Value = EraseJobInfo.FormatDuration(elapsed);
        // The estimator is fed on every call, even when its value is not shown, so it keeps
        // sampling the elapsed time against the progress.
        var estimate = _remaining.Update(elapsed, _latestProgress);
        // Engine text wins only when it contains a digit. A text without digits falls through to
        // the estimator, and only then to the status text.
        if (_engineTimeLeft.Any(char.IsDigit))
            _factTime.Value = _engineTimeLeft;
        else if (estimate is { } e)
            _factTime.Value = EraseJobInfo.FormatEstimate(e);
        else
            _factTime.Value = _statusTimeLeft;
    }

    /// <summary>
    /// Returns the engine's time left when given. Otherwise it returns the status text, except that
    /// an empty status or one of the generic start or deleting texts becomes the calculating text.
    /// </summary>
    private static string GetStatusTimeLeftText(ProgressArgs.EngineProgress p)
    {
        if (!string.IsNullOrEmpty(p.TimeLeft))
            return p.TimeLeft;

        return string.IsNullOrEmpty(p.CurrentStatus)
               || p.CurrentStatus == Strings.Start
               || p.CurrentStatus == Strings.DeletingObjects
               || p.CurrentStatus == Strings.DeletingObject
            ? Strings.CalculatingRemainingTime
            : p.CurrentStatus;
    }

    /// <summary>Gets called by the engine once all tasks have been executed.</summary>
    private void Controller_EngineFinished(object? sender, ProgressArgs e)
    {
        if (!Dispatcher.CheckAccess())
        {
            // Dispatcher.Invoke is synchronous, so the engine thread waits here until the whole
            // handler has run on the UI thread.
            Dispatcher.Invoke(() => Controller_EngineFinished(sender, e));
            return;
        }

        // The engine's finished event is not owned by this page: the view is replaced by the
        // next step in the meantime, and a forgotten handler keeps a reference to the closed
        // view alive, getting the next run's events too. So take the handlers off
        // again first.
        LoggingService.WriteToLog("EraseOperationView.EngineFinished start");
        // The lock covers the whole handover, so no progress message on the engine thread can
        // interleave with the final counts and the result.
        lock (LockObject)
        {
            Controller.EngineProgressMessage -= Controller_EngineProgressMessage;
            Controller.EngineFinished -= Controller_EngineFinished;

            if (!string.IsNullOrEmpty(e.Progress.SavedEraseLogPath))
                _log.UpdateLogDatagridRow(string.Format(Strings.CompleteLogSaved, e.Progress.SavedEraseLogPath), true);
            if (!string.IsNullOrEmpty(e.Progress.SavedErasureRecordPath))
                _log.UpdateLogDatagridRow(string.Format(Strings.ErasureRecordSaved, e.Progress.SavedErasureRecordPath), true);
            if (!string.IsNullOrEmpty(e.Progress.ErasureRecordError))
                _log.UpdateLogDatagridRow(e.Progress.ErasureRecordError, false);
            // Flushed so the saved-path rows are in the grid before the result is shown.
            _log.FlushPendingUpdates();

            _tracker?.SetFinished();
            _duration.Stop();
            // Cleared before ShowResult, so progress updates still queued on the dispatcher are
            // skipped.
            IsRunning = false;

            if (!string.IsNullOrEmpty(e.Progress.SavedReportPath))
                _reportPath = e.Progress.SavedReportPath;
            if (!string.IsNullOrEmpty(e.Progress.EraseLogError))
            {
                _log.UpdateLogDatagridRow(string.Format(Strings.CompleteLogFailed, e.Progress.EraseLogError), false);
                _log.FlushPendingUpdates();
                // A failed complete log is recorded as a support error with no disk and code 0.
                AddSupportError(Constants.DISKID_NOT_DEFINED, 0,
                    string.Format(Strings.CompleteLogFailed, e.Progress.EraseLogError));
            }

            // With auto-save off and a shutdown coming, the report is written now. Because this
            // happens before the headline is chosen, a failed save turns the result into an error.
            if (_request.AutoSaveReport == false && _shutdownAfter)
                SaveReport();

            StatusCardSymbol symbol;
            string headline;
            // Precedence: cancel, then errors, then warnings, then success. Example: no counted
            // errors but an engine Result of false still gives the error headline, with a count of
            // 1 from Math.Max.
            if (UserCancelOperation)
            {
                symbol = StatusCardSymbol.Cancelled;
                headline = Strings.Op_Headline_Cancelled;
            }
            else if (!e.Progress.Result || _errors != 0)
            {
                symbol = StatusCardSymbol.Error;
                headline = string.Format(Strings.Op_Headline_Errors, Math.Max(_errors, 1));
            }
            else if (_warnings != 0)
            {
                symbol = StatusCardSymbol.Warning;
                headline = string.Format(Strings.Op_Headline_Warnings, _warnings);
            }
            else
            {
                symbol = StatusCardSymbol.Success;
                var total = _tracker?.TotalItems ?? 0;
                // Free-space runs get their own success text. Otherwise the item count is shown
                // with culture grouping, for example 12345 becoming "12,345", or the no-count text
                // when it is zero.
                headline = _kind == EraseKind.FreeSpace
                    ? Strings.Op_Headline_FreeSpaceSuccess
                    : total > 0
                        ? string.Format(Strings.Op_Headline_Success, total.ToString("#,##0"))
                        : Strings.Op_Headline_SuccessNoCount;
            }

            ShowResult(symbol, headline);

            // A successful cleanup is recorded in the cleanup history.
            if (!_request.OnlyAnalyze && (symbol is StatusCardSymbol.Success or StatusCardSymbol.Warning)
                                      && !_cleanupAreas.IsEmpty
                                      && !SharedConfig.IsFortressMode && !SharedConfig.IsValnoLio)
            {
                var history = CleanupHistory.Load();
                history.Record(_cleanupAreas, DateTime.Now);
                history.Save();
            }

            // A simulation keeps its task list.
            if (!_request.OnlyAnalyze)
                TasksToExecute.Clear();

            // A cancelled run never shuts down, even when the box is ticked.
            if (_shutdownAfter && !UserCancelOperation)
            {
                // ShowResult, called just above, has set _shareCopy when Fortress logs go to a
                // share, so the shutdown waits for that copy.
                if (_shareCopy != null)
                    _ = ShutDownAfterShareCopyAsync(_shareCopy);
                else
                    ShutDownComputer();
            }

            // A host that closes when finished gets the report saved first.
            if (Host is { CloseWhenFinished: true } host && SharedConfig.UserSettings.AutomaticClose)
            {
                SaveReport();
                host.CloseApplication();
                return;
            }
        }

        Finished?.Invoke(this, EventArgs.Empty);
        LoggingService.WriteToLog("EraseOperationView.EngineFinished end");
    }

    /// <summary>Replaces the progress screen with the outcome of the run.</summary>
    private void ShowResult(StatusCardSymbol symbol, string headline)
    {
        // Stopping the clock freezes the time facts. The duration fact below takes the stopwatch's
        // final value.
        _clock.Stop();
        _card.Symbol = symbol;
        _card.SymbolToolTip = headline;
        _card.Headline = headline;
        _card.IsProgressIndeterminate = false;
        _card.ProgressValue = 100;
        _card.ShowProgress = false;
        _card.ProgressText = string.Empty;
        // The tracker's last progress is shown; a run that never had a tracker shows 100.
        _factProgress.Value = (_tracker?.Progress ?? 100) + " %";
        _card.Facts = [_factProgress, _factItems, _factPass,
            new StatusCardFactViewModel { Label = Strings.Op_Fact_Duration, Value = EraseJobInfo.FormatDuration(_duration.Elapsed) }];
        _card.BodyText = symbol switch
        {
            StatusCardSymbol.Error => Strings.Op_ErrorHint,
            StatusCardSymbol.Cancelled => Strings.Op_CancelledHint,
            _ => string.Empty
        };

        _card.ExtraActionContent = null;
        _card.PrimaryActionText = Strings.Op_ShowReport;
        _card.IsPrimaryActionQuiet = false;
        _card.PrimaryCommand = new RelayCommand(ShowReport);

        _card.Alternatives =
        [
            new StatusCardActionViewModel
            {
                Text = Host?.LeaveResultText ?? Strings.Op_ToStart,
                Command = new RelayCommand(() => CloseRequested?.Invoke(this, EventArgs.Empty))
            }
        ];

        // A report path already saved by the engine appears as meta text. ShowReport sets the same
        // text after a later save.
        _card.MetaText = string.IsNullOrEmpty(_reportPath) ? string.Empty : string.Format(Strings.Op_ReportSavedAt, _reportPath!);

        // In Fortress mode with known log folders, the meta text tells where the logs are and
        // replaces the report path text.
        if (SharedConfig.IsFortressMode && _request.Logs is { } logs)
        {
            if (!string.IsNullOrEmpty(logs.Folder))
            {
                _card.MetaText = string.Format(logs.IsOnTarget
                    ? Strings.FortressLogs_SavedAt : Strings.FortressLogs_OnRamDisk, logs.Folder);
            }

            // The save-logs action is appended after the way back, so the way back stays first.
            _card.Alternatives = [.. _card.Alternatives,
                new StatusCardActionViewModel { Text = Strings.FortressLogs_Save, Command = new RelayCommand(SaveLogs) }];

            if (!string.IsNullOrEmpty(logs.ShareFolder))
                _shareCopy = CopyLogsToShareAsync(logs);
        }

        // Runs after the card is filled and hides the support card for every run that is not a
        // support run.
        ShowSupportCode(symbol);
        Footer.Visibility = Visibility.Collapsed;

        // Errors and warnings open with the problems-only filter ticked, so the failing rows are
        // shown first.
        if (symbol is StatusCardSymbol.Error or StatusCardSymbol.Warning)
            ProblemsOnly.IsChecked = true;

        // When hosted in a tab, the tab title is switched to the done title as well.
        if (Parent is TabItemContentControl mdi)
            mdi.Title = PageTitle;
    }

    /// <summary>Copies the run's log folder from the ramdisk to the configured share
    /// and reports the outcome on the result card and in the protocol.</summary>
    private async Task CopyLogsToShareAsync(FortressLogRun logs)
    {
        // The copying text shows until the await returns; the continuation then replaces it with
        // one of three outcomes.
        _card.MetaText = string.Format(Strings.FortressLogs_CopyingToShare, logs.ShareFolder);
        var outcome = await FortressLogs.CopyRunToShareAsync(logs);
        var onRamDisk = string.Format(Strings.FortressLogs_OnRamDisk, logs.Folder);
        // Full success, a partial copy with at least one file, or a failure; the last two also
        // point to the logs still on the ramdisk.
        if (outcome.Success)
        {
            _card.MetaText = string.Format(Strings.FortressLogs_SavedAt, logs.ShareFolder);
            _log.UpdateLogDatagridRow(string.Format(Strings.FortressLogs_Saved,
                outcome.Result!.Copied, logs.ShareFolder), true);
        }
        else if (outcome.Result is { Copied: > 0 } partly)
        {
            var text = string.Format(Strings.FortressLogs_PartlySaved,
                partly.Copied, logs.ShareFolder, string.Join(Environment.NewLine, partly.Failed));
            _card.MetaText = text + " " + onRamDisk;
            _log.UpdateLogDatagridRow(text, false);
        }
        else
        {
            // The detail is the outcome's error, or the failed names joined by spaces, or the
            // nothing-to-save text when both are blank.
            var detail = outcome.Error ?? string.Join(" ", outcome.Result?.Failed ?? []);
            if (string.IsNullOrWhiteSpace(detail))
                detail = Strings.FortressLogs_NothingToSave;

            var text = string.Format(Strings.FortressLogs_SaveFailed, logs.ShareFolder, detail);
            _card.MetaText = text + " " + onRamDisk;
            _log.UpdateLogDatagridRow(text, false);
        }

        _log.FlushPendingUpdates();
    }

    /// <summary>Waits until the logs are on the share, then switches the computer off.</summary>
    private async Task ShutDownAfterShareCopyAsync(Task shareCopy)
    {
        try
        {
            // A failed copy is only logged, and the shutdown still goes ahead.
            await shareCopy;
        }
        catch (Exception ex)
        {
            CommonUtilities.LogException(ex);
        }

        ShutDownComputer();
    }

    /// <summary>Records a finished disk and the first error per disk for a support run.</summary>
    private void TrackForSupport(ProgressArgs.EngineProgress p)
    {
        // DISKID_NOT_DEFINED marks messages not tied to a disk. They add support errors but no
        // disk outcome.
        var onDisk = p.DiskId != Constants.DISKID_NOT_DEFINED;

        if (!p.Result)
        {
            AddSupportError(p.DiskId, p.ErrorCode, string.IsNullOrEmpty(p.DataGridLogMessage) ? p.CurrentStatus ?? string.Empty : p.DataGridLogMessage);
            // Keeps the first non-zero code per disk. Example: codes 0, then 5, then 7 on one
            // disk: 0 is stored, 5 replaces it, and 7 is ignored.
            if (onDisk && (!_failedDisks.TryGetValue(p.DiskId, out var recorded) || recorded == 0))
                _failedDisks[p.DiskId] = p.ErrorCode;
        }
        else if (onDisk && p.TaskExecutionFinished)
        {
            // A disk that both failed and finished is still reported as failed, because
            // CreateSupportInfo checks failures first.
            _erasedDisks.Add(p.DiskId);
        }
    }

    private void AddSupportError(int diskId, uint code, string message)
    {
        // An entry with neither a message nor a code carries nothing and is skipped.
        if (string.IsNullOrWhiteSpace(message) && code == 0)
            return;

        _supportErrors.Add(new SupportError(diskId, code, message));
        // Example: adding the 33rd entry removes the first, leaving the latest 32.
        if (_supportErrors.Count > MaxSupportErrors)
            _supportErrors.RemoveAt(0);
    }

    /// <summary>Shows the support code of a support run on the result card.</summary>
    private void ShowSupportCode(StatusCardSymbol symbol)
    {
        // Hidden first, so a run that is not a support run, or a failed render, leaves no stale
        // code on screen.
        SupportCard.Visibility = Visibility.Collapsed;
        if (!_supportRun)
            return;

        try
        {
            var payload = SupportQrPayload.Build(CreateSupportInfo(symbol), 620);
            // The payload is logged on one line with its line breaks replaced by spaces, and it
            // also becomes the image's help text for screen readers.
            LoggingService.WriteToLog("Support QR code: " + payload.Replace('\n', ' '));
            var code = SupportQrCode.Render(payload);
            var displaySize = SupportQrCode.DisplaySize(code.PixelWidth);
            SupportImage.Source = code;
            SupportImage.Width = displaySize;
            SupportImage.Height = displaySize;
            SupportText.MaxWidth = displaySize;
            AutomationProperties.SetHelpText(SupportImage, payload);
            // The card is shown only after rendering has succeeded. Any exception leaves it hidden
            // and is logged.
            SupportCard.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            CommonUtilities.LogException(ex);
        }
    }

    private SupportRunInfo CreateSupportInfo(StatusCardSymbol symbol)
    {
        List<SupportError> errors;
        List<SupportDisk> disks;
        // The support sets are copied under the same lock the engine thread uses.
        lock (LockObject)
        {
            errors = [.. _supportErrors];
            // Per disk, failed wins over erased, and a disk in neither set is not reached; the
            // code defaults to 0 for a disk without a failure.
            disks = _supportDisks.Select(disk => new SupportDisk(disk.DiskId, disk.DiskName, disk.Size, disk.StorageBusType,
                disk.DiskType == XmlDiskType.SolidStateDrive,
                _failedDisks.ContainsKey(disk.DiskId) ? SupportDiskResult.Failed
                    : _erasedDisks.Contains(disk.DiskId) ? SupportDiskResult.Erased : SupportDiskResult.NotReached,
                _failedDisks.GetValueOrDefault(disk.DiskId))).ToList();
        }

        // The requested method, not the resolved one, is reported. The Solid suffix is added when
        // the setting is on, any listed disk is an SSD and the method is not NoErasure.
        var method = _request.Method.ToString();
        if (_request.Method != EraseMethod.NoErasure && SharedConfig.UserSettings.SolidErase && disks.Any(disk => disk.IsSsd))
            method += " " + Strings.Solid;

        return new SupportRunInfo
        {
            Product = Constants.ProductName,
            Version = Constants.AssemblyFileVersion,
            Edition = SharedGlobals.BaseApplicationEdition,
            Environment = SharedConfig.IsFortressMode ? "FM" : SharedConfig.IsValnoLio ? "PE" : null,
            Start = _startTime,
            Duration = _duration.Elapsed,
            Method = method,
            Status = symbol switch
            {
                StatusCardSymbol.Success => SupportRunStatus.Success,
                StatusCardSymbol.Warning => SupportRunStatus.Warning,
                StatusCardSymbol.Error => SupportRunStatus.Failed,
                _ => SupportRunStatus.Cancelled
            },
            ErrorCount = _errors,
            Logs = _request.Logs is not { Folder.Length: > 0 } ? SupportLogLocation.None
                : _request.Logs.IsOnTarget ? SupportLogLocation.Target : SupportLogLocation.RamDisk,
            Disks = disks,
            Errors = errors
        };
    }

    /// <summary>Shuts the computer down; in Fortress mode the application is closed instead.</summary>
    private void ShutDownComputer()
    {
        // ValnoLio shuts down through wpeutil, and Fortress mode only closes the application.
        // Otherwise Windows is shut down with force (-f) after a 10-second delay (-t 10), and the
        // given comment text is shown.
        if (SharedConfig.IsValnoLio)
        {
            System.Diagnostics.Process.Start("wpeutil.exe", "shutdown");
        }
        else if (SharedConfig.IsFortressMode)
        {
            Host?.CloseApplication();
        }
        else
        {
            System.Diagnostics.Process.Start("shutdown.exe",
                $"-s -f -t 10 -c \"{string.Format(Strings.ShutdownRequestedByVelmeLio, SharedGlobals.ApplicationName)}\"");
        }
    }

    /// <summary>Asks whether to cancel the running erasure; false when the user keeps it running.</summary>
    public bool Stop()
    {
        // When the engine is not busy, the caller may leave without being asked.
        if (!Controller.IsBusy)
            return true;

        LoggingService.WriteToLog("Stop");
        var question = new ThreeButtonMessageBox(new QuestionParameter
        {
            Caption = Strings.ExecutionAbortQuestionCaption,
            MessageText = Strings.ExecutionAbortQuestion,
            ButtonRightText = Strings.DontStop,
            ButtonRightResult = Strings.DontStop,
            ButtonMiddleText = Strings.ContinueStop,
            ButtonMiddleResult = Strings.ContinueStop,
            ButtonLeftText = Strings.StopNow,
            ButtonLeftResult = Strings.StopNow,
            MessageIcon = EIcon.Question,
            DefaultDialogResult = Strings.DontStop
        });
        question.ShowDialog();
        // The answer is read from the shared MessageChannel after the dialog has closed.
        var answer = MessageChannel.PressedButtonResult;
        LoggingService.WriteToLog("Dialogresult " + answer);
        if (answer == Strings.DontStop)
            return false;

        // Cancellation is requested only while tasks remain. StopNow passes true and ContinueStop
        // passes false; in both cases the method returns true.
        if (!Controller.AllTaksFinished)
        {
            Controller.CancelOperation(answer == Strings.StopNow);
            UserCancelOperation = true;
            CancelButton.IsEnabled = false;
            // The pending headline stays until the finished handler shows the cancelled result.
            _card.Headline = Strings.CancellationPending;
        }

        return true;
    }

    /// <summary>
    /// The answer from Stop is not needed here. The button is disabled once a cancellation has been
    /// requested.
    /// </summary>
    private void CancelButton_Click(object sender, RoutedEventArgs e) => Stop();

    private void SaveReport()
    {
        if (!string.IsNullOrEmpty(_reportPath))
            return;

        LoggingService.WriteToLog("SaveReport start");
        using (new WaitCursor())
        {
            try
            {
                // The save runs on a pool thread while the UI thread blocks on it under the wait
                // cursor; the empty argument is passed through to Controller.SaveReport.
                _reportPath = Task.Run(() => Controller.SaveReport(string.Empty)).GetAwaiter().GetResult();
                _log.AddRow(Strings.ReportWasSaved);
            }
            catch (Exception ex)
            {
                CommonUtilities.LogException(ex);
                _log.AddRow(Strings.ReportCouldnotBeSaved);
                // When this runs before the headline is chosen in the finished handler, the
                // failure turns the result into an error.
                _errors++;
            }
        }

        LoggingService.WriteToLog("SaveReport end");
    }

    private void SaveLogs()
    {
        new SaveLogsDialog { Owner = Window.GetWindow(this) }.ShowDialog();
    }

    private void ShowReport()
    {
        SaveReport();
        // Nothing opens when the save failed or the file has gone missing.
        if (string.IsNullOrEmpty(_reportPath) || !File.Exists(_reportPath))
            return;

        _card.MetaText = string.Format(Strings.Op_ReportSavedAt, _reportPath);
        // The viewer opens modally, owned by this page's window, with the application's base
        // directory as its second argument.
        var viewer = new ReportWindow(_reportPath!, Path.Combine(Path.GetDirectoryName(AppContext.BaseDirectory) ?? ".")) { Owner = Window.GetWindow(this) };
        viewer.ShowDialog();
    }

    private void ProblemsOnly_Changed(object sender, RoutedEventArgs e)
    {
        // A null filter shows every row; otherwise only rows marked as problems remain.
        _logView.Filter = ProblemsOnly.IsChecked == true
            ? item => item is LogDataGridViewModel.LogDataGridViewRow { IsProblem: true } : null;
    }

    private void LogGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Autoscroll stays on only when nothing or the last row is selected, so selecting an older
        // row stops the grid from jumping away from it.
        bool atEnd = LogGrid.Items.Count == 0 || LogGrid.SelectedItem == LogGrid.Items.GetItemAt(LogGrid.Items.Count - 1);
        DataGridBehavior.SetAutoscroll(LogGrid, atEnd || LogGrid.SelectedItem == null);
    }
}
