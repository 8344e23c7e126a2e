/*
 * Handles the install-packages flow, the review step and preview fixtures for the update manager
 * view. Collected file paths are merged into _queueRows. StartCheck sends the queued paths to the
 * engine on a worker, and FinishCheck writes each verdict back to its row before moving to review.
 * StartInstall runs the checked, selectable review rows in their order, and FinishInstallQueue
 * trims the rows that finished. ApplyPreview clears the view and replays a PreviewState through
 * the same finish methods a live load uses, with _syncingControls set around each control change.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.UpdateManager.Library;
using MelsaRa.Shared.UpdateManager.Library.History;
using MelsaRa.Shared.UpdateManager.Library.Packages;
using MelsaRa.Shared.UpdateManager.Library.Results;
using MelsaRa.Shared.UpdateManager.Library.WindowsUpdate;
using MelsaRa.UpdateManager.WinApp.UI.Models;
using MelsaRa.UpdateManager.WinApp.UI.Support;
using UmBusyKinds = MelsaRa.UpdateManager.WinApp.UI.Support.BusyKinds;

namespace MelsaRa.UpdateManager.WinApp.UI.Controls;

public sealed partial class UpdateManagerView
{
    // ---------------------------------------------------------------- Install packages

    private void FinishCollect(WorkerContext context)
    {
        // Only a CollectResult is handled; any other result leaves the queue as it is.
        if (context.Result is not CollectResult result) return;

        // The set starts with the keys already queued and ignores case, so duplicates are dropped
        // both against the queue and within this result. Example: the queue holds C:\a.msu and the
        // result has c:\A.MSU and D:\b.cab; only b.cab is added, so added = 1.
        var tracked = new HashSet<string>(_queueRows.Select(row => row.ItemKey), StringComparer.OrdinalIgnoreCase);
        var added = 0;
        foreach (var (path, size) in result.Files)
        {
            if (!tracked.Add(path)) continue;

            var row = new PackageFileRow(path, size);
            TrackRow(row);
            _queueRows.Add(row);
            added++;
        }

        Internals.Log?.Info("{0} package file(s) added to the queue, {1} ignored.", added, result.Ignored);

        // Only one notice shows: the ignored-files notice wins over the empty-folder notice.
        if (result.Ignored > 0)
            SetTransientNotice(Models.NoticeGlyph.Info, CountText.FilesIgnored(result.Ignored));
        else if (result.EmptyFolder != null)
            SetTransientNotice(Models.NoticeGlyph.Info, string.Format(CultureInfo.CurrentCulture, Properties.Resources.Notice_FolderEmpty_Format, result.EmptyFolder));

        UpdateChrome();
    }

    /// <summary>
    /// A file that is missing or unreadable counts as 0 bytes instead of throwing, since
    /// FileNotFoundException is an IOException.
    /// </summary>
    private static long SizeOf(string file)
    {
        try { return new FileInfo(file).Length; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException) { return 0; }
    }

    /// <summary>
    /// When the path cannot be normalised, the input comes back unchanged.
    /// </summary>
    private static string FullPathOrSelf(string path)
    {
        try { return Path.GetFullPath(path); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException or SecurityException) { return path; }
    }

    // ---------------------------------------------------------------- Check (Next, part 2)

    /// <summary>
    /// Asks the engine which of the queued package files could be installed; the verdicts land on the rows
    /// and review follows.
    /// </summary>
    private void StartCheck()
    {
        // Returns silently when busy, when no target is available or when the queue is empty; the
        // matched target is the instance used from here on.
        if (IsBusy || _target is not { IsAvailable: true } target || _queueRows.Count == 0) return;

        var rows = _queueRows.ToList();
        // Replaces _runRows with the queued rows, keyed by path and ignoring case, like the
        // dictionary ResetForPreview creates.
        var runRows = new Dictionary<string, IOperationRow>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in rows)
        {
            // Clears both operation state and check state, so verdicts from a previous round do
            // not survive into this one.
            row.ResetOperation();
            row.ResetCheck();
            runRows[row.ItemKey] = row;
        }
        // The worker lambda reads only this captured list, not _queueRows.
        var paths = rows.Select(row => row.ItemKey).ToList();
        _runRows = runRows;

        StartWorker(BusyKind.Check, target, Properties.Resources.Applicability_Checking,
            context => context.Result = _engine.InspectPackageFiles(target.Target, paths, context.Cancel),
            FinishCheck);
    }

    private void FinishCheck(WorkerContext context)
    {
        // Failure covers three cases: a result of another type, an unsuccessful result, or a null
        // value list.
        if (context.Result is not EngineResult<IReadOnlyList<PackageFileInfo>> result
            || !result.Success || result.Value is not { } infos)
        {
            foreach (var row in _queueRows)
                row.ResetCheck(); // no verdicts to show the next time round
            // An error shows only for an engine result whose outcome is neither Succeeded nor
            // NothingToDo. Otherwise the reset is silent, and in every failure the step stays
            // where it is.
            if (context.Result is EngineResult<IReadOnlyList<PackageFileInfo>> failed
                && failed.Outcome is not (OperationOutcome.Succeeded or OperationOutcome.NothingToDo))
                ShowError(ItemTexts.DetailText(failed.ErrorMessage, failed.ErrorCode) ?? Properties.Resources.OperationFailed);
            return;
        }

        var byPath = new Dictionary<string, PackageFileInfo>(StringComparer.OrdinalIgnoreCase);
        // When a path appears twice, the later entry overwrites the earlier one.
        foreach (var info in infos) byPath[info.FilePath] = info; // the same row more than once = the same item
        foreach (var row in _queueRows)
        {
            // Rows the engine did not report are reset, so they carry no stale verdict into
            // review.
            if (byPath.TryGetValue(row.ItemKey, out var info)) row.ApplyCheck(info);
            else row.ResetCheck();
        }

        Internals.Log?.Info("Package check: {0} of {1} file(s) can be installed.",
            _queueRows.Count(row => row.IsSelectable), _queueRows.Count);
        GoToStep(FlowStep.Review);
    }

    // ---------------------------------------------------------------- Install packages (Next in review)

    private void StartInstall()
    {
        // Rows without an order number sort last through int.MaxValue. OrderBy is stable, so equal
        // keys keep review order. Example: order numbers 2, none, 1 give 1, 2, none.
        var rows = _reviewRows.OfType<PackageFileRow>().Where(row => row.IsChecked && row.IsSelectable)
            .OrderBy(row => row.OrderNumber ?? int.MaxValue).ToList();
        var paths = rows.Select(row => row.ItemKey).ToList();

        // The engine pre-check is skipped because the verdicts already exist. Engine ordering is
        // off, so the list order above stands. Files with unknown applicability are still
        // installed, and one failure does not stop the rest.
        var options = new InstallOptions
        {
            PreCheck = false,                        // already ticked in review
            OrderPackages = false,                   // honour «Sort»: snapshot order above
            WhenApplicabilityUnknown = ApplicabilityUnknownPolicy.Install,
            ContinueOnError = true,
        };

        // The Stop token, not a cancel token, goes to the engine; no finish callback is passed
        // here.
        StartRun(BusyKind.Install, rows.ToList<IOperationRow>(),
            context => _engine.InstallPackages(context.Target.Target, paths, options, context.Stop), null);
    }

    private void FinishInstallQueue()
    {
        // Packages installed or superseded are done — no point in re-selecting them on the next round trip;
        // the rest stays in line, so you see what happened and can check it.
        foreach (var row in _queueRows.ToList())
        {
            // A row is done when its operation succeeded in any form or was already present, or
            // when the check found it already installed.
            var done = row.OpState is OperationItemState.Succeeded or OperationItemState.SucceededRebootRequired
                                           or OperationItemState.SucceededServicingChanged or OperationItemState.AlreadyPresent
                || row.Info is { Applicability: Applicability.AlreadyInstalled };
            // The loop walks a ToList snapshot, so removing rows does not break the enumeration.
            if (done)
                _queueRows.Remove(row);
            else
            {
                row.ResetOperation();
                row.ResetCheck(); // a file that still didn't take gets checked again
            }
        }
    }

    // ---------------------------------------------------------------- Preview

    /// <summary>
    /// Applies a UI state fixture on top of a fresh idle view: no engine discovery start, no lazy I/O,
    /// no worker — only data computed up front and handed over.
    /// </summary>
    internal void ApplyPreview(PreviewState state)
    {
        // Preconditions: a non-null state, AutoStart off and no live worker; each violation throws
        // before anything is changed.
        ArgumentNullException.ThrowIfNull(state);
        if (AutoStart)
            throw new InvalidOperationException("The preview needs a view with AutoStart = false.");

        // Never while a worker runs; then start from zero.
        if (_worker is { IsAlive: true })
            throw new InvalidOperationException("The preview cannot be applied while an operation is running.");
        // Busy is read before the reset clears it, so idleness can be announced afterwards.
        var wasBusy = _busy != BusyKind.None;
        ResetForPreview();

        _environment = state.Environment;
        _liveRestart = state.LiveRestart;
        _wuStatus = state.WuStatus;
        _orphans = state.Orphans;

        // The flag stays set while the target list is rebuilt and is cleared in finally even if an
        // add throws.
        _syncingControls = true;
        try
        {
            _targets.Clear();
            foreach (var item in state.Targets) _targets.Add(item);
        }
        finally { _syncingControls = false; }
        // The generation is bumped before contexts are made, so every later PreviewContext carries
        // the new value.
        _targetGeneration++;
        _target = state.Target;
        DropTargetState(state.Target);
        SyncTargetCombo();

        _task = state.Task;
        _modifiedMounts.UnionWith(state.ModifiedMounts);

        // Toggle defaults and the history source by assignment, under the guard.
        _syncingControls = true;
        try
        {
            ShowSuperseded.IsChecked = state.ShowSuperseded;
            WuShowHidden.IsChecked = state.ShowHiddenUpdates;
            WuIncludeDrivers.IsChecked = state.IncludeDriverUpdates;
            LicenseConsent.IsChecked = false;
            _installedFilterText = state.FilterText;
            InstalledFilter.FilterText = state.FilterText;
            // The Windows Update history source is chosen only when the fixture has WU history and
            // the target is live; every other case uses WinSxS.
            SelectHistorySource(state.WuHistory != null && state.Target?.IsLive == true
                ? HistorySourceKind.WUpdate
                : HistorySourceKind.WinSxS);
        }
        finally { _syncingControls = false; }

        // Data goes in first; ApplyPreviewReviewSelection then works on _reviewRows, so it runs
        // only after the move to review.
        ApplyPreviewData(state);
        // Every step other than Discover passes through review, Finish included.
        if (state.Step != FlowStep.Discover)
        {
            GoToStep(FlowStep.Review);
            ApplyPreviewReviewSelection(state);
        }

        // A finished outcome is replayed through FinishRun, with run rows from the checked review
        // rows and the run kind derived from the task.
        if (state is { Step: FlowStep.Finish, Outcome: { } outcome })
        {
            PrepareRunRows(CheckedReviewRows());
            var finish = PreviewContext(RunKindOf(_task), new RunResult(outcome));
            FinishRun(finish);
        }

        // A busy fixture enters the busy state. Otherwise BusyChanged fires once if the view was
        // busy before the reset, so listeners see it go idle.
        if (state.Busy is { } busy) ApplyPreviewBusy(busy);
        else if (wasBusy) BusyChanged?.Invoke(this, EventArgs.Empty); // was busy, now idle

        UpdateChrome();
    }

    /// <summary>Back to an idle state: busy, rows and flow fields.</summary>
    private void ResetForPreview()
    {
        _busy = BusyKind.None;
        _cancelRequested = _stopRequested = _runHasMoreItems = _closingAfterCurrent = false;
        _closeWhenIdle = null; _followUp = _followUpDropped = null;
        _currentContext = null; _activeRow = null;
        // A fresh case-insensitive map, the same comparer StartCheck uses.
        _runRows = new(StringComparer.OrdinalIgnoreCase);
        _runTotal = _runStarted = 0;
        _transientNotice = null; _transientAction = null;
        _modifiedMounts.Clear(); _closeUnmountAttempted.Clear();
        _queueRows.Clear();
        _lastWuSearchUtc = null; _wuStale = false;
        _legacyImportDone = true; // a fixture never reads the legacy history file
        _installOrderHint = false;
        // The task returns to Installed, the default a fixture overrides afterwards.
        _task = UmTask.Installed;
        Progress.IsIndeterminate = false; Progress.Value = 0;
        StatusText.Text = string.Empty;
    }

    /// <summary>Every fixture collection the state carries (Installed/Queue/WU/History/Plan).</summary>
    private void ApplyPreviewData(PreviewState state)
    {
        // Installed list, through the host's own ApplyInstalledList.
        if (state.Installed is { } list && state.Target is { } t)
        {
            // The installed list is applied only when the fixture has both a list and a target.
            ApplyInstalledList(list, t);
            _installedStale = false;
            _installedList = state.InstalledDetailsPending ? null : list;
            // Example: details not pending and list.DetailsComplete false gives true. When details
            // are pending, only state.DetailsIncomplete counts.
            _detailsIncomplete = state.DetailsIncomplete || (!state.InstalledDetailsPending && !list.DetailsComplete);
            // The fixture's own ticks and expansions on top.
            foreach (var row in _installedRows)
            {
                // A fixture tick on a row that is not selectable is ignored.
                row.IsChecked = row.IsSelectable && state.CheckedItems.Contains(row.ItemKey);
                row.IsExpanded = state.ExpandedItems.Contains(row.ItemKey);
            }
        }
        // The filter runs even when no installed list was applied.
        ApplyInstalledFilter();

        // Install packages queue.
        foreach (var file in state.Queue)
        {
            var row = new PackageFileRow(file.Path, file.SizeBytes);
            TrackRow(row);
            _queueRows.Add(row);
            // A queue file without a verdict stays unchecked, as after a reset.
            if (file.Check is { } verdict) row.ApplyCheck(verdict);
        }

        // Windows Update results.
        foreach (var update in state.WuUpdates)
        {
            var row = new AvailableUpdateRow(update);
            TrackRow(row);
            _wuRows.Add(row);
        }
        _lastWuSearchUtc = state.LastWuSearchUtc; _wuStale = state.WuStale; _wuLastSearchEmpty = state.WuLastSearchEmpty;

        // History — through FinishLoadHistory / FinishWuHistory, the code paths a live load uses.
        if (state.History is { } loaded)
        {
            // FirstOrDefault yields null when no summary matches HistoryOtherKey.
            var otherSummary = state.HistoryTargets.FirstOrDefault(summary => summary.Key == state.HistoryOtherKey);
            // Wrapped as a successful engine result with zero duration, so FinishLoadHistory takes
            // its normal success path.
            FinishLoadHistory(PreviewContext(BusyKind.LoadHistory,
                new HistoryResult(EngineResult<HistoryView>.Succeeded(loaded, TimeSpan.Zero, null), state.HistoryMessages)
                {
                    Histories = state.HistoryTargets, Other = otherSummary,
                }));
        }
        if (state.WuHistory is { } wuLoaded)
            FinishWuHistory(PreviewContext(BusyKind.WuHistory,
                EngineResult<IReadOnlyList<WuHistoryEntry>>.Succeeded(wuLoaded, TimeSpan.Zero, null)));

        // An already planned history undo, exactly as a finished analysis would leave it.
        _plan = state.Plan;
        _transientNotice = state.TransientNotice;
    }

    /// <summary>Unticks the fixture's review items and sets the licence box.</summary>
    private void ApplyPreviewReviewSelection(PreviewState state)
    {
        // The bulk flag is held only while unticking and is cleared in finally.
        _bulkSelection = true;
        try
        {
            foreach (var row in _reviewRows.Where(row => row.IsSelectable && state.UncheckedReviewItems.Contains(row.ItemKey)))
                row.IsChecked = false;
        }
        finally { _bulkSelection = false; }
        _syncingControls = true;
        // The licence box is ticked only when the fixture asks for it and the current selection
        // needs a licence.
        try { LicenseConsent.IsChecked = state.LicenceConsent && SelectedNeedLicence(); }
        finally { _syncingControls = false; }
    }

    /// <summary>A captured Working phase — via <see cref="EnterBusyState"/>, exactly like a live start.</summary>
    private void ApplyPreviewBusy(PreviewBusy busy)
    {
        // Run rows are prepared only for stoppable kinds, before entering the busy state, as a
        // live start does.
        if (UmBusyKinds.IsStoppable(busy.Kind))
            PrepareRunRows(CheckedReviewRows());
        EnterBusyState(busy.Kind, busy.Status);
        if (busy.RunningItem is { } running) OnItemStartedOnUi(busy.Kind, running);
        // Example: step 2 of 3 leaves more items pending, while step 3 of 3 does not. A zero total
        // skips this block.
        if (busy.TotalSteps > 0)
        {
            // Only whether further items remain, and the step's status text.
            _runHasMoreItems = busy.CurrentStep < busy.TotalSteps;
            // The status falls back from the step text to the fixture status, then to empty.
            StatusText.Text = StepStatusText(busy.Kind, busy.CurrentStep, busy.TotalSteps,
                busy.StepDescription ?? string.Empty) ?? busy.Status ?? string.Empty;
        }
        if (busy.Percent is { } percent)
        {
            Progress.IsIndeterminate = false;
            // The percent is clamped, so 120 shows as 100 and -5 as 0.
            Progress.Value = Math.Clamp(percent, 0, 100);
        }
    }

    /// <summary>The checked, selectable review rows.</summary>
    private List<IOperationRow> CheckedReviewRows() =>
        _reviewRows.Where(row => row.IsChecked && row.IsSelectable).ToList();

    /// <summary>The BusyKind a task's own Apply would have started.</summary>
    private static BusyKind RunKindOf(UmTask task) => task switch
    {
        UmTask.Packages => BusyKind.Install,
        UmTask.WindowsUpdate => BusyKind.WuInstall,
        UmTask.History => BusyKind.Undo,
        _ => BusyKind.Remove,
    };

    /// <summary>Synthesized call context (no live cancellation) for a fixture.</summary>
    private WorkerContext PreviewContext(BusyKind kind, object result) =>
        new(kind, _target, _targetGeneration, CancellationToken.None, CancellationToken.None) { Result = result };

    // ---------------------------------------------------------------- Review

    /// <summary>Build the review rows from the current selection.</summary>
    private void BuildReviewRows()
    {
        // Rebuilding also drops the last outcome and cautions and records which target this review
        // belongs to.
        _reviewRows.Clear();
        _flowTarget = _target;
        _lastOutcome = null;
        _cautions = [];
        CautionList.ItemsSource = null;

        switch (_task)
        {
            case UmTask.Installed:
                // The filter is reapplied first, then checked, selectable rows are added in
                // InstalledRowComparer order.
                ApplyInstalledFilter();
                foreach (var row in _installedRows.Where(row => row.IsChecked && row.IsSelectable)
                             .OrderBy(row => row, InstalledRowComparer.Instance))
                    _reviewRows.Add(row);
                break;

            case UmTask.Packages:
                BuildInstallReviewRows();
                break;

            case UmTask.WindowsUpdate:
                // Every Windows Update row goes to review, checked or not.
                foreach (var row in _wuRows) _reviewRows.Add(row);
                break;

            case UmTask.History:
                // Without a plan, the history review stays empty.
                if (_plan is { } plan)
                {
                    foreach (var step in plan.Steps)
                    {
                        // Reversible steps are tracked and created with true; non-reversible steps
                        // below get false and are not tracked.
                        var row = new UndoItemRow(step, true);
                        TrackRow(row);
                        _reviewRows.Add(row);
                    }
                    foreach (var step in plan.NotReversible)
                        _reviewRows.Add(new UndoItemRow(step, false));
                }
                break;
        }

        // Only rows deriving from OperationRowBase have their operation state reset.
        foreach (var row in _reviewRows.OfType<OperationRowBase>()) row.ResetOperation();
        ResetLicenseConsent();
    }
}
