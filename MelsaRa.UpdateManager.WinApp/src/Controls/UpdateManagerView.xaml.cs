/*
 * Hosts the update manager's task tabs as a WPF control and receives the engine's callbacks
 * through the implemented callbacks interface. Each task keeps its own flow step in _steps,
 * indexed by the task's numeric value, and one shared _busy kind gates everything. Tab switches,
 * dropped files and list loads are refused while work runs or while the current task is past its
 * start step. Initialize must be called once to create the engine before any work, and
 * StopBackgroundWork disposes that engine only after the worker thread has ended. Every state
 * change ends in UpdateChrome, and LeaveBusyState decides whether a pending close, a follow-up
 * action or a published target comes next.
 */
using System;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Ink;
using System.Windows.Threading;
using MelsaRa.Shared.Lib.Base;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Products;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.UpdateManager.Library;
using MelsaRa.Shared.UpdateManager.Library.History;
using MelsaRa.Shared.UpdateManager.Library.Packages;
using MelsaRa.Shared.UpdateManager.Library.Servicing;
using MelsaRa.Shared.UpdateManager.Library.Targets;
using MelsaRa.Shared.UpdateManager.Library.WindowsUpdate;
using MelsaRa.UpdateManager.WinApp.Configuration;
using MelsaRa.UpdateManager.WinApp.Properties;
using MelsaRa.UpdateManager.WinApp.UI.Models;
using MelsaRa.UpdateManager.WinApp.UI.Support;

namespace MelsaRa.UpdateManager.WinApp.UI.Controls;

public partial class UpdateManagerView : System.Windows.Controls.UserControl, MelsaRa.Shared.UpdateManager.Library.IUpdateManagerCallbacks
{
    public bool AutoStart { get; set; } = true;

    private const string GlyphWarning = "\uE7BA";
    private const string GlyphInfo = "\uE946";
    private const string GlyphDone = "\uE73E";

    /// <summary>
    /// Assigned only by Initialize; until then it holds null despite its non-nullable type, so any
    /// member reading it must not run before Initialize.
    /// </summary>
    private MelsaRa.UpdateManager.WinApp.Configuration.AppUserSettings _settings = null!;
    /// <summary>
    /// Stays null until Initialize; a non-null value makes a second Initialize throw, and a null
    /// value makes AcceptDroppedPaths decline drops.
    /// </summary>
    private MelsaRa.Shared.UpdateManager.Library.UpdateManagerEngine? _engine;

    private MelsaRa.UpdateManager.WinApp.UI.Models.UmTask _task;
    /// <summary>
    /// One flow step per task, indexed by (int)_task through CurrentStep, so every UmTask value
    /// used here must lie between 0 and 3.
    /// </summary>
    private readonly MelsaRa.UpdateManager.WinApp.UI.Models.FlowStep[] _steps = new MelsaRa.UpdateManager.WinApp.UI.Models.FlowStep[4];
    /// <summary>
    /// Parallel to _steps: GoToStep hands the list at index (int)_task to Stepper when a task
    /// leaves its start step.
    /// </summary>
    private readonly System.Collections.Generic.IReadOnlyList<System.String>[] _stepLabels;

    private readonly System.Collections.ObjectModel.ObservableCollection<MelsaRa.UpdateManager.WinApp.UI.Models.TargetItem> _targets = [];
    private MelsaRa.UpdateManager.WinApp.UI.Models.TargetItem? _target;
    private int _targetGeneration;
    private System.Collections.Generic.IReadOnlyList<MelsaRa.Shared.UpdateManager.Library.Targets.MountedImageTarget> _orphans = [];

    /// <summary>
    /// Volatile so that a read on any thread sees the latest write; it is written only in
    /// EnterBusyState and LeaveBusyState.
    /// </summary>
    private volatile MelsaRa.UpdateManager.WinApp.UI.Models.BusyKind _busy;
    private bool _closingAfterCurrent;

    private MelsaRa.UpdateManager.WinApp.UI.Models.TargetItem? _flowTarget;
    private MelsaRa.UpdateManager.WinApp.UI.Support.TargetRootWatcher? _targetRootWatcher;
    private bool _publishedTargetPending;

    // Data shown in the tabs - each tab has its own load state and its own empty state.
    private bool _installedStale = true;
    private bool _historyStale = true;
    /// <summary>
    /// LoadTaskData removes a task's entry just before reloading that task, so an earlier load
    /// error does not outlive a new attempt.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<MelsaRa.UpdateManager.WinApp.UI.Models.UmTask, MelsaRa.UpdateManager.WinApp.UI.Models.EmptyState> _loadErrors = [];
    /// <summary>
    /// Path keys compare case-insensitively, so two spellings of the same mount path differing only
    /// in case count once.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<System.String> _modifiedMounts = new(StringComparer.OrdinalIgnoreCase);

    private readonly MelsaRa.UpdateManager.WinApp.UI.Support.SessionDiagnostics _diagnostics = new();
    private readonly System.Collections.Generic.HashSet<System.String> _closeUnmountAttempted = new(StringComparer.OrdinalIgnoreCase);

    private bool _cancelRequested;
    private bool _stopRequested;
    private bool _runHasMoreItems;
    private System.Threading.Thread? _worker;
    private System.Threading.CancellationTokenSource? _cancelSource;
    private System.Threading.CancellationTokenSource? _stopSource;
    private int _runTotal;
    private int _runStarted;
    /// <summary>
    /// -1 is the value EnterBusyState restores at the start of every run, before any percentage is
    /// recorded.
    /// </summary>
    private int _lastPercent = -1;
    private WorkerContext? _currentContext;
    private MelsaRa.UpdateManager.WinApp.UI.Models.IOperationRow? _activeRow;
    private System.Action? _followUp;
    private System.Action? _followUpDropped;
    /// <summary>
    /// While above zero, LeaveBusyState leaves the pending follow-up and target adoption to the
    /// prompt's caller.
    /// </summary>
    private int _promptDepth;

    private MelsaRa.Shared.UpdateManager.Library.EngineEnvironment? _environment;
    private MelsaRa.Shared.UpdateManager.Library.LiveRestartState? _liveRestart;
    private MelsaRa.Shared.UpdateManager.Library.WindowsUpdate.WuStatus? _wuStatus;

    private MelsaRa.Shared.UpdateManager.Library.Packages.InstalledUpdateList? _installedList;
    private readonly System.Collections.ObjectModel.ObservableCollection<MelsaRa.UpdateManager.WinApp.UI.Models.InstalledUpdateRow> _installedRows = [];
    private readonly System.Collections.Generic.Dictionary<System.String, MelsaRa.UpdateManager.WinApp.UI.Models.InstalledUpdateRow> _installedByName = new(StringComparer.OrdinalIgnoreCase);
    private readonly System.Windows.Data.ListCollectionView _installedView;
    private System.String _installedFilterText = System.String.Empty;
    private System.Collections.Generic.IReadOnlyList<MelsaRa.UpdateManager.WinApp.UI.Models.CautionItem> _cautions = [];

    private readonly System.Collections.ObjectModel.ObservableCollection<MelsaRa.UpdateManager.WinApp.UI.Models.PackageFileRow> _queueRows = [];
    private readonly System.Collections.ObjectModel.ObservableCollection<MelsaRa.UpdateManager.WinApp.UI.Models.AvailableUpdateRow> _wuRows = [];
    private readonly System.Collections.ObjectModel.ObservableCollection<MelsaRa.UpdateManager.WinApp.UI.Models.HistoryRunRow> _historyRuns = [];
    private readonly System.Collections.ObjectModel.ObservableCollection<MelsaRa.UpdateManager.WinApp.UI.Models.WuHistoryRow> _wuHistory = [];
    private readonly System.Collections.ObjectModel.ObservableCollection<MelsaRa.UpdateManager.WinApp.UI.Models.HistorySourceItem> _historySources = [];
    private System.Collections.Generic.IReadOnlyList<MelsaRa.Shared.UpdateManager.Library.History.HistoryTargetSummary> _otherHistories = [];
    private MelsaRa.Shared.UpdateManager.Library.History.HistoryView? _historyView;
    private MelsaRa.Shared.UpdateManager.Library.History.HistoryTargetSummary _historyOther;
    private MelsaRa.Shared.UpdateManager.Library.History.RollbackPlan _plan;
    private MelsaRa.UpdateManager.WinApp.UI.Models.RunOutcome _lastOutcome;
    private MelsaRa.UpdateManager.WinApp.UI.Models.Notice _transientNotice;
    private System.Nullable<System.DateTimeOffset> _lastWuSearchUtc;
    private bool _wuStale;
    private System.Action? _transientAction;
    private MelsaRa.UpdateManager.WinApp.UI.Models.Notice _notice;
    private MelsaRa.UpdateManager.WinApp.UI.Models.EmptyState _emptyState;
    private bool _legacyImportDone;
    /// <summary>
    /// Set when a close waits for running work; StopBackgroundWork clears it, and LeaveBusyState
    /// posts RunCloseWhenIdle when it is set.
    /// </summary>
    private System.Action? _closeWhenIdle;
    private bool _installedLoaded;
    private bool _detailsIncomplete;
    private bool _wuLastSearchEmpty;
    private bool _wuHistoryLoaded;
    private bool _installOrderHint;
    private bool _syncingControls;
    private bool _bulkSelection;
    /// <summary>
    /// Re-entrancy guard for UpdateChrome; _chromeDirty records requests that arrive while a pass
    /// is already applying.
    /// </summary>
    private bool _updatingChrome;
    private bool _chromeDirty;
    private bool _loadedOnce;

    private readonly System.Collections.ObjectModel.ObservableCollection<MelsaRa.UpdateManager.WinApp.UI.Models.IOperationRow> _reviewRows = [];
    private System.Collections.Generic.Dictionary<System.String, MelsaRa.UpdateManager.WinApp.UI.Models.IOperationRow> _runRows = new(StringComparer.OrdinalIgnoreCase);

    public UpdateManagerView()
    {
        // Must run first, because every named control used below is created by it.
        InitializeComponent();

        // The order of these four lists must match the numeric order of UmTask, since GoToStep
        // picks a list with (int)_task.
        _stepLabels = new[]
        {
            new System.Collections.Generic.List<System.String>
            {
                MelsaRa.UpdateManager.WinApp.Properties.Resources.Wizard_Select,
                MelsaRa.UpdateManager.WinApp.Properties.Resources.Wizard_Remove,
                MelsaRa.UpdateManager.WinApp.Properties.Resources.Finish
            },
            new System.Collections.Generic.List<System.String>
            {
                MelsaRa.UpdateManager.WinApp.Properties.Resources.Wizard_Packages,
                MelsaRa.UpdateManager.WinApp.Properties.Resources.Wizard_Install,
                MelsaRa.UpdateManager.WinApp.Properties.Resources.Finish
            },
            new System.Collections.Generic.List<System.String>
            {
                MelsaRa.UpdateManager.WinApp.Properties.Resources.Wizard_Search,
                MelsaRa.UpdateManager.WinApp.Properties.Resources.Wizard_Install,
                MelsaRa.UpdateManager.WinApp.Properties.Resources.Finish
            },
            new System.Collections.Generic.List<System.String>
            {
                MelsaRa.UpdateManager.WinApp.Properties.Resources.Wizard_Select,
                MelsaRa.UpdateManager.WinApp.Properties.Resources.Wizard_Undo,
                MelsaRa.UpdateManager.WinApp.Properties.Resources.Finish
            }
        };

        // The installed tab binds to this view rather than to _installedRows directly, and
        // InitInstalledView configures it before the binding below.
        _installedView = new System.Windows.Data.ListCollectionView(_installedRows);
        InitInstalledView();

        InstalledList.ItemsSource = _installedView;
        PackageList.ItemsSource = _queueRows;
        HistoryList.ItemsSource = _historyRuns;
        WuHistoryList.ItemsSource = _wuHistory;
        ReviewList.ItemsSource = _reviewRows;
        TargetCombo.ItemsSource = _targets;
        HistorySource.ItemsSource = _historySources;
        RebuildHistorySources(null, true);

        // Runs before Initialize, so the first chrome pass sees no engine and no settings applied
        // yet.
        UpdateChrome();
    }

    /// <summary>
    /// The toolbar row of the content area - the window hands its own controls in.
    /// </summary>
    public System.Object? HeaderRightContent
    {
        get => HeaderRightHost.Content;
        set => HeaderRightHost.Content = value;
    }

    public bool IsBusy => _busy != MelsaRa.UpdateManager.WinApp.UI.Models.BusyKind.None;

    public bool IsServicing => MelsaRa.UpdateManager.WinApp.UI.Support.BusyKinds.IsServicing(_busy);

    /// <summary>Whether there's a (not yet unmounted) session image - the window asks before closing over it.</summary>
    public bool HasSessionMount => _targets.Any(static target => target.IsSessionMount);

    public event System.EventHandler? BusyChanged;

    /// <summary>
    /// Snapshot for support output; every field tolerates a missing target, environment, status or
    /// engine, so it can be read before Initialize. WuSource is "n/a" without a status, the managed
    /// server URL (or a fixed text when that URL is null) for a managed server, and "Microsoft"
    /// otherwise.
    /// </summary>
    internal MelsaRa.UpdateManager.WinApp.UI.Models.SupportInfo SupportInfo
    {
        get
        {
            var session = SessionMount;
            return new MelsaRa.UpdateManager.WinApp.UI.Models.SupportInfo(
                TargetText: _target is null ? null : (_target.Kind + ": " + _target.DisplayText),
                IsReadOnly: _target?.IsReadOnly ?? false,
                SessionMountPath: (session?.Target as MelsaRa.Shared.UpdateManager.Library.Targets.MountedImageTarget)?.MountPath,
                DataDirectory: _environment?.DataDirectory,
                DataDirectoryTrusted: _environment?.IsDataDirectoryTrusted ?? false,
                WuSource: _wuStatus is null ? "n/a" : (_wuStatus.UsesManagedServer ? (_wuStatus.ManagedServerUrl ?? "managed server") : "Microsoft"),
                DismLog: _engine?.DismLogFilePath,
                CbsLog: _engine?.CbsLogFilePath);
        }
    }

    /// <summary>
    /// Creates the engine with this view as its callback receiver, then copies the saved options
    /// into the checkboxes; a null argument or a second call throws.
    /// </summary>
    public void Initialize(MelsaRa.UpdateManager.WinApp.Configuration.AppUserSettings settings)
    {
        System.ArgumentNullException.ThrowIfNull(settings);
        if (_engine is not null)
        {
            throw new System.InvalidOperationException("The view has already been initialized.");
        }

        _settings = settings;
        _engine = new MelsaRa.Shared.UpdateManager.Library.UpdateManagerEngine(this, new MelsaRa.Shared.UpdateManager.Library.UpdateManagerOptions
        {
            ProductName = "Contoso UpdateManager",
            ProductVersion = MelsaRa.Shared.Lib.Base.Config.Product.VersionString,
            HostName = "WinApp"
        });

        // Raised while the saved settings are pushed into the checkboxes and lowered in finally
        // even if an assignment throws.
        _syncingControls = true;
        try
        {
            ShowSuperseded.IsChecked = _settings.ShowSupersededUpdates;
            WuShowHidden.IsChecked = _settings.ShowHiddenUpdates;
            WuIncludeDrivers.IsChecked = _settings.IncludeDriverUpdates;
        }
        finally
        {
            _syncingControls = false;
        }
        // The installed view is filtered only after the saved checkbox states are in place.
        ApplyInstalledFilter();

        UpdateChrome();
    }

    /// <summary>
    /// Called by the window when it closes: the running work is cancelled; while the worker is still alive
    /// the engine is not disposed under it.
    /// </summary>
    public void StopBackgroundWork()
    {
        // The window closes - no follow-up to start.
        _closeWhenIdle = null;
        // Cleared first so that the LeaveBusyState reached through the cancellation below starts
        // no further work.
        _followUp = _followUpDropped = null;
        StopTargetRootWatch();

        try
        {
            // The source may already be disposed once its run has ended; that exception is ignored
            // because there is nothing left to cancel.
            _cancelSource?.Cancel();
        }
        catch (System.ObjectDisposedException)
        {
        }

        // Read once into a local so the null check and the IsAlive check look at the same thread
        // object.
        var worker = _worker;
        if (worker is not null && worker.IsAlive)
        {
            // The engine is deliberately left undisposed here, because the worker may still be
            // calling into it.
            MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Warning("The worker ({0}) is still running while the window closes - the engine is not disposed.", _busy);
            return;
        }

        // Reached only when there is no worker or it has finished, so disposing cannot pull the
        // engine out from under running work.
        _engine?.Dispose();
    }

    /// <summary>
    /// Files or folders dragged from Explorer onto the window. Queueing only works on a start step while
    /// nothing runs - otherwise the drop is declined with a short hint; from another tab the view switches
    /// to Packages first.
    /// </summary>
    public void AcceptDroppedPaths(System.Collections.Generic.IReadOnlyList<System.String> paths)
    {
        // Null or empty input is ignored without a notice.
        if (paths is null || paths.Count == 0)
        {
            return;
        }

        // Declined while busy, past the start step, or before Initialize; the user gets an info
        // notice instead of an error.
        if (IsBusy || CurrentStep != MelsaRa.UpdateManager.WinApp.UI.Models.FlowStep.Start || _engine is null)
        {
            SetTransientNotice(MelsaRa.UpdateManager.WinApp.UI.Models.NoticeGlyph.Info, MelsaRa.UpdateManager.WinApp.Properties.Resources.Notice_DropNotPossible);
            return;
        }

        ClearTransientNotice();
        if (_task != MelsaRa.UpdateManager.WinApp.UI.Models.UmTask.Packages)
        {
            // The check above already confirmed the old task is on its start step, so GoToTask is
            // not blocked by its busy or step guard.
            GoToTask(MelsaRa.UpdateManager.WinApp.UI.Models.UmTask.Packages);
        }
        CollectPackages(paths);
    }

    /// <summary>
    /// Reads the active task's step; GoToStep changes only the entry for the active task, so each
    /// task resumes where it was left.
    /// </summary>
    private MelsaRa.UpdateManager.WinApp.UI.Models.FlowStep CurrentStep => _steps[(System.Int32)_task];

    // ---------------------------------------------------------------- tasks & targets

    private MelsaRa.UpdateManager.WinApp.UI.Models.TargetItem? SessionMount
        => _targets.FirstOrDefault(static target => target.IsSessionMount);

    /// <summary>
    /// Selecting the tab already shown does nothing.
    /// </summary>
    private void GoToTask(MelsaRa.UpdateManager.WinApp.UI.Models.UmTask task)
    {
        if (task == _task)
        {
            return;
        }
        // While work runs or a flow is past its start step the tab stays - the flow has to be backed out first.
        if (IsBusy || CurrentStep != MelsaRa.UpdateManager.WinApp.UI.Models.FlowStep.Start)
        {
            // UpdateChrome still runs, re-applying the chrome for the unchanged _task.
            UpdateChrome();
            return;
        }

        ClearTransientNotice();
        _task = task;
        UpdateChrome();

        // When a published target is adopted, the default load below is skipped.
        if (TryFollowPublishedTarget())
        {
            return;
        }

        LoadTaskData(false);
    }

    /// <summary>
    /// Stores the new step for the active task only; previous is captured before the overwrite
    /// because both branches below compare against it.
    /// </summary>
    private void GoToStep(MelsaRa.UpdateManager.WinApp.UI.Models.FlowStep step)
    {
        var previous = CurrentStep;
        // Leaving the start step: the step indicator shows the task's steps.
        if (previous == MelsaRa.UpdateManager.WinApp.UI.Models.FlowStep.Start && step != MelsaRa.UpdateManager.WinApp.UI.Models.FlowStep.Start)
        {
            // Only the change away from Start sets the labels, so later step changes keep the list
            // picked here.
            Stepper.Steps = _stepLabels[(System.Int32)_task];
        }

        _steps[(System.Int32)_task] = step;
        if (step == MelsaRa.UpdateManager.WinApp.UI.Models.FlowStep.Review && previous == MelsaRa.UpdateManager.WinApp.UI.Models.FlowStep.Start)
        {
            // Rows are built only on Start to Review; coming back to Review from a later step
            // keeps the existing rows instead of rebuilding them.
            BuildReviewRows();
        }
        UpdateChrome();

        if (step == MelsaRa.UpdateManager.WinApp.UI.Models.FlowStep.Start)
        {
            // Back at the start step - adopt a published target if one is waiting.
            TryFollowPublishedTarget();
        }
    }

    /// <summary>Loads the active tab's list - only when the start step is shown, nothing runs and the target is available.</summary>
    private void LoadTaskData(bool refresh = false)
    {
        // Every load is skipped unless nothing runs, the active task is on its start step and the
        // target reports IsAvailable; a null target also fails the pattern.
        if (IsBusy || CurrentStep != MelsaRa.UpdateManager.WinApp.UI.Models.FlowStep.Start || _target is not { IsAvailable: true })
        {
            return;
        }

        // Only Installed and History load here; any other task falls through the switch untouched.
        // Without refresh, a list loads only when its stale or not-loaded flag says so.
        switch (_task)
        {
            case MelsaRa.UpdateManager.WinApp.UI.Models.UmTask.Installed when refresh || _installedStale:
                _loadErrors.Remove(MelsaRa.UpdateManager.WinApp.UI.Models.UmTask.Installed);
                StartScan(false);
                break;
            // History has two sources: with ShowsWuHistory true the Windows Update history loads
            // once per _wuHistoryLoaded, otherwise the view's own history reloads when
            // _historyStale is set.
            case MelsaRa.UpdateManager.WinApp.UI.Models.UmTask.History when ShowsWuHistory && (refresh || !_wuHistoryLoaded):
                _loadErrors.Remove(MelsaRa.UpdateManager.WinApp.UI.Models.UmTask.History);
                StartWuHistory();
                break;
            case MelsaRa.UpdateManager.WinApp.UI.Models.UmTask.History when !ShowsWuHistory && (refresh || _historyStale):
                _loadErrors.Remove(MelsaRa.UpdateManager.WinApp.UI.Models.UmTask.History);
                StartLoadHistory();
                break;
        }
    }

    // ---------------------------------------------------------------- busy & progress

    private void EnterBusyState(MelsaRa.UpdateManager.WinApp.UI.Models.BusyKind kind, System.String status)
    {
        // Every per-run flag is reset on entry, so cancel, stop and close-after-current requests
        // from an earlier run cannot leak into this one.
        _busy = kind;
        _cancelRequested = _stopRequested = false;
        _runHasMoreItems = false;
        _closingAfterCurrent = false;
        // Interlocked.Exchange writes -1 atomically as the starting value for the new run.
        System.Threading.Interlocked.Exchange(ref _lastPercent, -1);

        Progress.Value = 0;
        // The bar starts indeterminate at zero; the status text goes through LiveRegion.SetText.
        Progress.IsIndeterminate = true;
        MelsaRa.UpdateManager.WinApp.UI.Support.LiveRegion.SetText(StatusText, status);

        UpdateChrome();
        BusyChanged?.Invoke(this, System.EventArgs.Empty);
    }

    private void LeaveBusyState()
    {
        // Clears the same flags EnterBusyState resets, so nothing from the finished run carries
        // over.
        _busy = MelsaRa.UpdateManager.WinApp.UI.Models.BusyKind.None;
        _cancelRequested = _stopRequested = false;
        _runHasMoreItems = false;
        _closingAfterCurrent = false;

        // The row marked active during the run loses that mark; only OperationRowBase rows carry
        // the flag.
        if (_activeRow is MelsaRa.UpdateManager.WinApp.UI.Models.OperationRowBase active)
        {
            active.IsActive = false;
        }
        _activeRow = null;

        Progress.IsIndeterminate = false;
        Progress.Value = 0;
        MelsaRa.UpdateManager.WinApp.UI.Support.LiveRegion.SetText(StatusText, System.String.Empty);

        UpdateChrome();
        BusyChanged?.Invoke(this, System.EventArgs.Empty);

        // A waiting close wins: the follow-up is resolved with drop set to true, and
        // RunCloseWhenIdle is posted so it runs after this method and the BusyChanged handlers
        // have returned.
        if (_closeWhenIdle is not null)
        {
            // A close waited for the work to end - the pending follow-up is resolved and the close runs next.
            ResolvePendingFollowUp(drop: true);
            Dispatcher.BeginInvoke(new System.Action(RunCloseWhenIdle));
            return;
        }
        if (_promptDepth > 0)
        {
            // A prompt is open - its caller decides.
            return;
        }

        // With no prompt open, the pending follow-up is resolved with drop set to false before any
        // published target is adopted.
        ResolvePendingFollowUp(drop: false);
        // A target published while this work ran is adopted now.
        TryFollowPublishedTarget();
    }

    // ---------------------------------------------------------------- chrome state

    private void UpdateChrome()
    {
        // Applying the chrome can raise control events that ask for another refresh; such a re-entrant
        // request is remembered and the running pass reapplies, at most three times in all.
        if (_updatingChrome)
        {
            _chromeDirty = true;
            return;
        }

        // The flag is reset in finally, so an exception in ApplyChrome does not leave later
        // UpdateChrome calls permanently swallowed.
        _updatingChrome = true;
        try
        {
            System.Int32 passes = 0;
            do
            {
                // Trace: pass one applies and raises the dirty flag, so passes becomes 1; pass two
                // raises it again, so passes becomes 2; pass three raises it once more, passes
                // becomes 3, and the loop stops after three ApplyChrome calls even though the flag
                // is still set.
                _chromeDirty = false;
                ApplyChrome();
            }
            while (_chromeDirty && ++passes < 3);
        }
        finally
        {
            _updatingChrome = false;
        }
    }
}
