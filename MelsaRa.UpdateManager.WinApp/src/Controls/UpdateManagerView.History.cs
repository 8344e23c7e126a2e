#pragma warning disable CS1591

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;


using System.Globalization;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;

using static MelsaRa.Shared.Lib.Base.Logging.Internals;

using MelsaRa.Shared.Lib.Base;

using MelsaRa.Shared.Lib.Install;
using MelsaRa.Shared.Lib.Native;
using MelsaRa.Shared.Lib.Products;
using MelsaRa.Shared.Lib.UI;
using MelsaRa.Shared.UpdateManager.Library;
using MelsaRa.Shared.UpdateManager.Library.Discovery;
using MelsaRa.Shared.UpdateManager.Library.Export;
using MelsaRa.Shared.UpdateManager.Library.History;
using MelsaRa.Shared.UpdateManager.Library.Packages;
using MelsaRa.Shared.UpdateManager.Library.Results;
using MelsaRa.Shared.UpdateManager.Library.Targets;
using MelsaRa.Shared.UpdateManager.Library.WindowsUpdate;
using MelsaRa.UpdateManager.WinApp.UI.Controls;
using MelsaRa.UpdateManager.WinApp.UI.Dialogs;
using MelsaRa.UpdateManager.WinApp.UI.Models;
using MelsaRa.UpdateManager.WinApp.UI.Support;
using MelsaRa.UpdateManager.WinApp.Properties;

using ChromeRules = MelsaRa.UpdateManager.WinApp.UI.Support.ChromeRules;

namespace MelsaRa.UpdateManager.WinApp.UI.Controls;

/// <summary>
/// The visual workflow, with the operations themselves provided by the
/// <em>MelsaRa.Shared.UpdateManager.Library</em> engine.
/// </summary>
public partial class UpdateManagerView : UserControl, IUpdateManagerCallbacks
{
    #region Sessions

    /// <summary>
    /// Starts the unmount task of the tab being closed, asking about unsaved changes
    /// first and remembering the tab's key: a failed or cancelled task ends the wait
    /// (the image stays mounted) instead of re-starting in a loop.
    /// </summary>
    /// <returns><see langword="false"/> when nothing ran; keep waiting for the task otherwise.</returns>
    private bool BeginUnmountForClose(TargetItem mount)
    {
        // Only a mounted image has anything to unmount, and without an engine nothing can run, so
        // both cases report that nothing was started.
        if (mount.Target is not MountedImageTarget mountedImage || _engine is null)
        {
            return false;
        }

        // With no uncommitted changes there is nothing to ask about, and the image is unmounted
        // without committing.
        var commit = false;
        if (_engine.HasUncommittedChanges(mountedImage))
        {
            var decision = AskUnmountDecision(mount);
            // A null decision means the user cancelled the question; the key is then not recorded,
            // and the caller ends the deferred closing.
            if (decision is null)
            {
                return false;
            }

            commit = decision.Value;
        }

        // The key is recorded before the task starts, so a task that fails or is cancelled leaves
        // the image mounted without being picked again by the next idle check.
        _ = _closeUnmountAttempted.Add(mount.Target.Key);
        return StartUnmount(mount, commit);
    }

    /// <summary>
    /// Completes a deferred window closing once the relevant work has finished: the
    /// busy task itself, or — once the task ended — the unmount task of a mounted tab
    /// (committing its unsaved changes only after asking), so a mounted image is never
    /// left behind.
    /// </summary>
    private void RunCloseWhenIdle()
    {
        // The closing action is read once; it is only run when no busy task is left, because a
        // running task would otherwise be cut off.
        var closing = _closeWhenIdle;
        if (closing is null || _busy != BusyKind.None)
        {
            return;
        }

        // Mounts already tried are skipped, so each mounted tab gets exactly one unmount attempt
        // per closing, and a mount whose unmount failed cannot keep the window open for ever.
        var openMount = _targets.FirstOrDefault(target => target.IsSessionMount && !_closeUnmountAttempted.Contains(target.Target.Key));
        if (openMount is not null)
        {
            // When the user cancels or nothing starts, the whole closing is dropped and the
            // attempted keys are reset, so a later closing asks about every mount again.
            if (!BeginUnmountForClose(openMount))
            {
                _closeWhenIdle = null;
                _closeUnmountAttempted.Clear();
                UpdateChrome();
            }
            // When an unmount task was started, the finish of that task must call this method
            // again to continue with the next mount or the closing itself.
            return;
        }

        // The field is cleared before invoking, so a closing that re-enters this method finds
        // nothing pending and does not run twice.
        _closeWhenIdle = null;
        closing.Invoke();
    }

    #endregion

    #region History (read-only)

    /// <summary>
    /// Loads the history of the selected source in the background.
    /// </summary>
    /// <remarks>
    /// Without a selected <em>Other histories</em> entry the log of the target itself is
    /// read, otherwise the log of that entry; the list of other histories is read along.
    /// </remarks>
    private void StartLoadHistory()
    {
        if (IsBusy || _target is not { IsAvailable: true } target)
        {
            return;
        }

        // The selection is captured on the UI thread; the worker must not read controls, and the
        // result remembers which source it was loaded for.
        var other = SelectedOtherHistory;
        StartWorker(BusyKind.LoadHistory, target, Properties.Resources.History_Loading,
            context => {
                var historyResult = other is null
                    ? _engine.GetHistory(target.Target)
                    : _engine.GetHistory(other.Key);
                // A failed read may carry no value; the message list then stays empty and the
                // result still reports the failure through its view.
                var stored = historyResult.Value;
                var messages = new List<string?>();
                if (stored is not null) {
                    foreach (var entry in stored.Entries) {
                        // One message per entry, in entry order, so that the finishing step can
                        // pair message and entry by index.
                        messages.Add(_engine.GetEntryMessage(entry));
                    }
                }
                var listing = _engine.GetHistoryTargets();
                context.Result = new HistoryResult(historyResult, messages)
                    {Histories = listing.Value ?? [], Other = other};
            },
            FinishLoadHistory);
    }

    /// <summary>
    /// Rebuilds the contents of the selector from the loaded <em>Other histories</em>,
    /// keeping our own source, the Windows Update entry (offered for a live target only)
    /// and a preselected source. Flips <see cref="_syncingControls"/> while the items
    /// change so that the changes trigger no reload.
    /// </summary>
    /// <param name="target">The target of the Installed tab, or <see langword="null"/> while nothing is selected.</param>
    /// <param name="keepOther">
    /// Selects the previously loaded <em>Other histories</em> entry again.
    /// </param>
    private void RebuildHistorySources(TargetItem? target, bool keepOther = true)
    {
        // The previous selection is read before the items are cleared, because clearing resets the
        // selection of the combo box.
        var previous = HistorySource.SelectedItem as HistorySourceItem;
        var live = target?.IsLive == true;
        // The flag is set before the first change, because clearing and adding raise
        // SelectionChanged, which would otherwise start a reload while the list is half built.
        _syncingControls = true;
        try
        {
            _historySources.Clear();
            _historySources.Add(new HistorySourceItem(HistorySourceKind.Own, Properties.Resources.History_Source_Own));
            if (live)
            {
                _historySources.Add(new HistorySourceItem(HistorySourceKind.WindowsUpdate, Properties.Resources.History_Source_WindowsUpdate));
            }
            foreach (var history in _otherHistories)
            {
                // The own target and the open targets are not listed as other histories.
                if (string.Equals(history.Key, target?.Target.Key, StringComparison.OrdinalIgnoreCase)
                    || _targets.Any(item => string.Equals(item.Target.Key, history.Key, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }
                var name = string.Format(CultureInfo.CurrentCulture, Properties.Resources.History_Source_Other_Format,
                    history.DisplayPath.Length > 0 ? history.DisplayPath : history.Key);
                _historySources.Add(new HistorySourceItem(HistorySourceKind.Other, name, history));
            }
            // The loaded other history wins over the previous selection; with keepOther false only
            // a Windows Update selection survives, otherwise the own source at index 0 is chosen.
            var otherKey = keepOther ? (_historyOther ?? previous?.Other)?.Key : null;
            // An other history that is no longer listed, for example because its target is now
            // open, falls back to the own source.
            HistorySource.SelectedItem = (otherKey is not null
                ? _historySources.FirstOrDefault(item => string.Equals(item.Other?.Key, otherKey, StringComparison.OrdinalIgnoreCase))
                : previous?.Kind == HistorySourceKind.WindowsUpdate
                    ? _historySources.FirstOrDefault(item => item.Kind == HistorySourceKind.WindowsUpdate)
                : null) ?? _historySources[0];
        }
        finally
        {
            // The flag is reset in finally so a failed rebuild cannot leave the selector ignoring
            // every later change.
            _syncingControls = false;
        }
    }

    /// <summary>
    /// Selects one of the fixed sources, falling back to the first entry.
    /// </summary>
    private void SelectHistorySource(HistorySourceKind kind)
    {
        // The second fallback covers an empty list, where the selection becomes null.
        HistorySource.SelectedItem = _historySources.FirstOrDefault(item => item.Kind == kind)
            ?? _historySources.FirstOrDefault();
    }

    /// <summary>
    /// Stores the loaded log, filling the list of runs and their entries with the
    /// messages of the engine.
    /// </summary>
    private void FinishLoadHistory(WorkerContext context)
    {
        if (context.Result is not HistoryResult result || context.Target is not { } target)
        {
            return;
        }

        // The loaded source is stored first, so that rebuilding the selector below selects this
        // source again.
        _historyOther = result.Other;
        if (result.Histories is { } histories)
        {
            // Histories without entries are dropped, so empty logs are never offered as a source.
            _otherHistories = histories.Where(history => history.EntryCount > 0).ToList();
            RebuildHistorySources(_target);
        }
        // Runs are cleared before the success check, so a failed load shows no runs from the
        // previous source.
        _historyRuns.Clear();
        if (!result.View.Success || result.View.Value is not { } view)
        {
            _historyView = null;
            // For an other history its own path is named in the error text; for the own log, the
            // name of the target.
            var path = result.Other?.DisplayPath ?? target.Target.DisplayPath;
            _loadErrors[UmTask.History] = ChromeRules.LoadError(UmTask.History, result.View,
                path,
                result.Other is not null ? path : target.InSentenceName);
            return;
        }

        _historyView = view;
        // Entries are grouped by run id without regard to case, matching the lookup of runs below.
        var itemsByBatch = new Dictionary<string, List<HistoryItemRow>>(StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < view.Entries.Count; index++)
        {
            var entry = view.Entries[index];
            if (entry.Item == "*")
            {
                // A run-level marker summarizes rather than listing an update.
                continue;
            }
            if (!itemsByBatch.TryGetValue(entry.BatchId, out var rows))
            {
                rows = [];
                itemsByBatch[entry.BatchId] = rows;
            }
            // A missing message, when fewer messages than entries were read, gives a row with a
            // null message instead of an index error.
            rows.Add(new HistoryItemRow(entry, index < result.Messages.Count ? result.Messages[index] : null));
        }

        // The lookup of all runs is built first, because a rollback run may refer to a run listed
        // after it.
        var batchesById = new Dictionary<string, BatchSummary>(StringComparer.OrdinalIgnoreCase);
        foreach (var batch in view.Batches)
        {
            batchesById[batch.BatchId] = batch;
        }
        foreach (var batch in view.Batches)
        {
            // A rollback link to a run that is not in this log yields null, and the row shows no
            // undone run.
            var undone = batch.RollbackOfBatchId is { } link ? batchesById.GetValueOrDefault(link) : null;
            _historyRuns.Add(new HistoryRunRow(batch,
                itemsByBatch.GetValueOrDefault(batch.BatchId) ?? [],
                undone, result.Other is not null));
        }

        // The history counts as current only after a successful load; a failed one stays stale and
        // is read again.
        _historyStale = false;
        Log?.Info("History of {0}: {1} run(s), {2} entr(ies), status {3}.", result.Other?.Key ?? target.Target.Key, view.Batches.Count, view.Entries.Count, view.Status);
    }

    #endregion

    #region History actions (Undo)

    /// <summary>
    /// Handles the <span class="term">Undo</span> button of the runs in the history list.
    /// </summary>
    private void HistoryList_Click(object sender, RoutedEventArgs e)
    {
        // The click bubbles up from any element in the list; only the Undo button with a run as
        // context is handled here.
        if (e.OriginalSource is not Button { Name: "UndoButton", DataContext: HistoryRunRow run })
        {
            return;
        }
        e.Handled = true;
        // The event is marked handled before these checks so that a refused click does not reach
        // other handlers either.
        if (IsBusy || CurrentStep != FlowStep.Targets || !run.CanUndoNow)
        {
            return;
        }
        ClearTransientNotice();
        StartPrepareUndo(run);
    }

    /// <summary>
    /// Plans the inverse operations of one run and opens the review page with the plan.
    /// </summary>
    /// <param name="run">The run to undo.</param>
    private void StartPrepareUndo(HistoryRunRow run)
    {
        if (IsBusy || _target is not { } target)
        {
            return;
        }
        var batchId = run.Batch.BatchId;
        StartWorker(BusyKind.PrepareUndo, target,
            Properties.Resources.History_Undo_Preparing,
            context => context.Result = _engine.PlanRollback(target.Target, batchId),
            context => {
                if (context.Result is not EngineResult<RollbackPlan> result)
                {
                    return;
                }
                if (!result.Success || result.Value is not { } rollback)
                {
                    // A cancelled plan is an action of the user and shows no error.
                    if (result.Outcome != OperationOutcome.Cancelled)
                    {
                        ShowError(ItemTexts.DetailText(result.ErrorMessage, result.ErrorCode) ?? Properties.Resources.OperationFailed);
                    }
                    return;
                }
                Log?.Info("Rollback of {0} planned: {1} step(s), {2} not reversible.", batchId, rollback.Steps.Count, rollback.NotReversible.Count);
                _plan = rollback;
                GoToStep(FlowStep.Review);
            });
    }

    /// <summary>
    /// Executes the inverse operations checked on the review page.
    /// </summary>
    private void StartUndo()
    {
        var plan = _plan;
        if (plan is null)
        {
            return;
        }

        var checkedRows = _reviewRows.OfType<UndoItemRow>().Where(row => row.IsStep && row.IsChecked).ToList();
        // Steps keep the order of the plan, not the order of the rows; rows are matched by
        // reference, so a step listed twice in the plan matches the same row.
        var steps = plan.Steps.Where(step => checkedRows.Any(row => ReferenceEquals(row.Step, step))).ToList();
        var rows = steps.Select<RollbackStep, IOperationRow>(step => checkedRows.First(row => ReferenceEquals(row.Step, step))).ToList();
        // A copy of the plan with only the checked steps is executed; the stored plan keeps all of
        // its steps.
        var selected = plan with { Steps = steps };
        StartRun(BusyKind.Undo, rows, context => _engine.ExecuteRollback(selected, context.Stop), null);
    }

    /// <summary>
    /// Saves the history of the displayed target as a CSV spreadsheet or a JSON document
    /// chosen in a save dialog.
    /// </summary>
    /// <remarks>
    /// Only the selected log itself is exported; the suggested file name carries the name
    /// of the target or of the other history.
    /// </remarks>
    private void ExportHistory()
    {
        // An empty or missing log gives no export, as there would be nothing to write.
        if (_historyView is not { Entries.Count: > 0 } view || _target is not { } target)
        {
            return;
        }
        var source = _historyOther is not null
            ? TargetTexts.ExportShortName(_historyOther)
            : TargetTexts.ExportShortName(target.Target);
        if (AskExportFile(Properties.Resources.Export_History_Title, Properties.Resources.Export_History_FileName_Format, source) is (
            {
            } path, var format)) {
            WriteExport(() => UpdateExporter.Format(view.Entries, format), path, format, Properties.Resources.Export_What_History);
        }
    }

    /// <summary>
    /// Switches the history source: a different other history marks the history for
    /// reloading, then the data of the task is loaded.
    /// </summary>
    private void HistorySource_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Changes made while rebuilding the selector, before an engine exists or before loading
        // are ignored, so they start no load.
        if (_syncingControls || _engine is null || !IsLoaded)
        {
            return;
        }
        ClearTransientNotice();
        // Only the choice of a different other history makes the stored log stale; switching
        // between the own source and Windows Update needs no reload of it.
        if (!ShowsWuHistory
            && !string.Equals(SelectedOtherHistory?.Key, _historyOther?.Key, StringComparison.OrdinalIgnoreCase))
        {
            _historyStale = true;
        }
        UpdateChrome();
        LoadTaskData(false);
    }

    #endregion

    #region Windows Update history

    /// <summary>
    /// Loads the Windows Update history of a live target in the background.
    /// </summary>
    private void StartWuHistory()
    {
        if (IsBusy || _target is not { IsLive: true } target)
        {
            return;
        }
        StartWorker(BusyKind.WuHistory, target, Properties.Resources.History_Loading,
            context => context.Result = _engine.GetWindowsUpdateHistory(1000, context.Cancel),
            FinishWuHistory);
    }

    /// <summary>
    /// Marks the rows that are still installed according to the installed list and
    /// stores the loaded entries.
    /// </summary>
    private void FinishWuHistory(WorkerContext context)
    {
        if (context.Result is not EngineResult<IReadOnlyList<WuHistoryEntry>> result || context.Target is not { } target)
        {
            return;
        }

        _wuHistory.Clear();
        if (!result.Success || result.Value is not { } entries)
        {
            // A failed load is marked as not loaded, so the next visit reads it again.
            _wuHistoryLoaded = false;
            _loadErrors[UmTask.History] = ChromeRules.LoadError(UmTask.History, result, target.Target.DisplayPath, target.InSentenceName);
            return;
        }

        // Installed KB numbers of the installed list.
        var installed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in _installedRows)
        {
            if (KbArticle.TryNormalize(row.KbNumber, out var kb))
            {
                // KB numbers are stored in their normalized invariant form, so both lists are
                // compared in the same form.
                _ = installed.Add(kb.ToString(CultureInfo.InvariantCulture));
            }
        }

        foreach (var entry in entries)
        {
            var row = new WuHistoryRow(entry) {
                CanShowInstalled = KbArticle.TryNormalize(entry.KbArticleId, out var kb) && installed.Contains(kb)};
            _wuHistory.Add(row);
        }
        _wuHistoryLoaded = true;
        Log?.Info("Windows Update history: {0} entr(ies).", _wuHistory.Count);
    }

    /// <summary>
    /// Handles <span class="term">Show in Installed</span> on a row of the Windows Update
    /// history list.
    /// </summary>
    private void WuHistoryList_Click(object sender, RoutedEventArgs e)
    {
        if (e.OriginalSource is not Button { Name: "ShowInstalledButton", DataContext: WuHistoryRow row })
        {
            return;
        }
        e.Handled = true;
        // Rows whose KB number does not normalize are ignored, because the filter would then match
        // nothing useful.
        if (IsBusy || CurrentStep != FlowStep.Targets
            || !KbArticle.TryNormalize(row.KbNumber, out var kb))
        {
            return;
        }
        GoToTask(UmTask.Installed);
        // The filter box and the stored filter text are both set, so that they agree before the
        // filter is applied.
        InstalledFilter.FilterText = kb;
        _installedFilterText = kb;
        ApplyInstalledFilter();
        UpdateChrome();
    }

    #endregion

    #region Legacy history import

    /// <summary>
    /// Imports the history of UpdateRemover 1.x: a failure is only logged and counts as
    /// nothing imported.
    /// </summary>
    private int ImportLegacyHistoryOnce()
    {
        // Any exception is caught, since a failed import must not stop the caller; it is logged
        // and recorded for diagnosis.
        try
        {
            var imported = _engine.ImportLegacyHistory();
            if (!imported.Success)
            {
                Log?.Warning("The history of UpdateRemover 1.x was not imported ({0}): {1}", imported.Outcome, imported.ErrorMessage);
                // An unsuccessful result counts as zero entries, so nothing is announced and the
                // history is not marked stale.
                return 0;
            }
            return imported.Value;
        }
        catch (Exception exception)
        {
            Log?.Error(exception, "Importing the history of UpdateRemover 1.x failed");
            RecordDiagnostic(exception.ToString());
            return 0;
        }
    }

    /// <summary>
    /// Announces a non-zero import and marks the history for reloading.
    /// </summary>
    /// <returns><see langword="true"/> when at least one entry was imported.</returns>
    private bool ApplyLegacyImport(int count)
    {
        // Zero or a negative count announces nothing and leaves the history as it is.
        if (count <= 0)
        {
            return false;
        }
        Log?.Info("{0} entr(ies) of UpdateRemover 1.x imported into the history.", count);
        // The loaded history no longer holds the imported entries, so it is read again on the next
        // load.
        _historyStale = true;
        SetTransientNotice(Models.NoticeGlyph.Done, CountText.LegacyImported(count));
        return true;
    }

    #endregion

    #region Installed grid

    /// <summary>
    /// Sets up the installed grid: the order of <see cref="InstalledRowComparer"/> and
    /// the name filter.
    /// </summary>
    private void InitInstalledView()
    {
        _installedView.CustomSort = InstalledRowComparer.Instance;
        // The filter receives every item of the view; anything that is not an installed row is
        // hidden.
        _installedView.Filter = item => item is InstalledUpdateRow row && MatchesInstalledFilter(row);
    }

    #endregion
}
