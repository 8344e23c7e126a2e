/*
 * Handles Review clicks and the shared run lifecycle for install, remove, undo and Windows Update.
 * StartRun marks the rows Waiting through PrepareRunRows, which keys them into _runRows. It then
 * starts a worker that runs the batch and, for live targets, reads the restart state. FinishRun
 * applies each item result, marks rows without a final state Skipped, records modified offline
 * mounts, marks cached lists stale and moves to Finish. ApplyResultBanner shows _lastOutcome, and
 * LeaveFinish clears task data and review rows, returns to Start and reloads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.UI.Converter;
using MelsaRa.UpdateManager.WinApp.Properties;
using MelsaRa.UpdateManager.WinApp.UI.Models;
using MelsaRa.UpdateManager.WinApp.UI.Support;
using MelsaRa.Shared.UpdateManager.Library;
using MelsaRa.Shared.UpdateManager.Library.History;
using MelsaRa.Shared.UpdateManager.Library.Packages;
using MelsaRa.Shared.UpdateManager.Library.Results;
using MelsaRa.Shared.UpdateManager.Library.Targets;
using MelsaRa.Shared.UpdateManager.Library.WindowsUpdate;

namespace MelsaRa.UpdateManager.WinApp.UI.Controls
{
    public partial class UpdateManagerView
    {
        private void ReviewAll_Click(object sender, RoutedEventArgs e)
        {
            if (IsBusy || CurrentStep != FlowStep.Review)
            {
                return;
            }
            // If any toggleable row is unchecked, all of them are checked; otherwise all are
            // unchecked. With three rows and one unchecked, all become checked; with all checked,
            // all become unchecked.
            var rows = _reviewRows.Where(row => row.IsSelectable && row.CanToggle).ToList();
            var check = rows.Any(row => !row.IsChecked);
            SetChecked(rows, check);
        }

        private void ReviewList_Click(object sender, RoutedEventArgs e)
        {
            // Per-row actions inside the flattened review list; the
            // source button still bubbles here, the handler identifies
            // it by its distinct name.
            if (!(e.OriginalSource is System.Windows.Controls.Button button && button.Name == "HideButton") ||
                !(button.DataContext is AvailableUpdateRow wuRow))
            {
                return;
            }
            // Hide clicks are marked handled before the busy and step checks, so an ignored hide
            // click still stops bubbling. Other clicks are left untouched.
            e.Handled = true;
            if (IsBusy || CurrentStep != FlowStep.Review || !wuRow.CanHide)
            {
                return;
            }
            ClearTransientNotice();
            StartWuHide(wuRow);
        }

        // --- Shared run machinery (install, remove, undo, WU) ------------

        private bool StartRun(BusyKind kind, IReadOnlyList<IOperationRow> rows,
            Func<WorkerContext, BatchResult> run, Func<BatchResult, BatchResult> combine = null)
        {
            // Returns false without touching any row when busy, when there is no target, or when
            // there are no rows.
            if (IsBusy || _target == null || rows.Count == 0)
            {
                return false;
            }
            PrepareRunRows(rows);
            var started = StartWorker(kind, _target, Properties.Resources.State_Running, context =>
            {
                var batch = run(context);
                // The restart state is read only for live targets; otherwise it is null, so
                // FinishRun keeps the previous _liveRestart.
                var restart = context.Target?.IsLive == true ? _engine.GetLiveRestartState().Value : null;
                context.Result = new RunResult(batch, restart);
            }, context => FinishRun(context, combine));
            if (!started)
            {
                // The worker did not start, so rows already set to Waiting go back to None and do
                // not look queued.
                foreach (var row in rows)
                {
                    row.OpState = OperationItemState.None;
                }
                return false;
            }
            _runHasMoreItems = rows.Count > 1;
            UpdateChrome();
            return true;
        }

        private void PrepareRunRows(IReadOnlyList<IOperationRow> rows)
        {
            // Keys are matched ignoring case. A duplicate ItemKey keeps the last row in the map,
            // while _runTotal still counts every row.
            var map = new Dictionary<string, IOperationRow>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in rows)
            {
                if (row is OperationRowBase resetRow)
                {
                    resetRow.IsActive = false;
                }
                map[row.ItemKey] = row;
                row.OpState = OperationItemState.Waiting;
                row.OpDetailText = null;
            }
            // Replaces the previous run's map and resets its counters.
            _runRows = map;
            _runTotal = rows.Count;
            _runStarted = 0;
        }

        private void FinishRun(WorkerContext context, Func<BatchResult, BatchResult> combine = null)
        {
            BatchResult batch;
            if (context.Result is RunResult runResult)
            {
                batch = runResult.Batch;
                if (runResult.Restart != null)
                {
                    _liveRestart = runResult.Restart;
                }
            }
            else
            {
                // With no RunResult, a failed NotStarted batch for this kind's operation is built,
                // so Finish still gets an outcome.
                batch = BatchResult.NotStarted(OperationOf(context.Kind), context.Target?.Target,
                    OperationOutcome.Failed, Properties.Resources.OperationFailed, TimeSpan.Zero);
            }
            if (combine != null)
            {
                // combine lets the caller reshape the batch before per-item results are applied.
                batch = combine(batch);
            }

            foreach (var item in batch.Items)
            {
                ApplyItemResult(context, item);
            }
            // Rows still Waiting, Running or Downloading got no final result, so they are shown as
            // Skipped. Every row is made inactive.
            foreach (var row in _runRows.Values)
            {
                if (row.OpState == OperationItemState.Waiting || row.OpState == OperationItemState.Running ||
                    row.OpState == OperationItemState.Downloading)
                {
                    row.OpState = OperationItemState.Skipped;
                }
                if (row is OperationRowBase resetRow)
                {
                    resetRow.IsActive = false;
                }
            }

            // Only non-live targets whose batch reports a modified image are recorded, keyed by
            // the target key.
            if (batch.ImageModified && context.Target != null && context.Target.Kind != UpdateTargetKind.Live)
            {
                _modifiedMounts.Add(context.Target.Target.Key);
            }
            Internals.Log?.Info("{0} finished: {1}, {2} succeeded, {3} failed, {4} skipped.", context.Kind, batch.Outcome,
                batch.SucceededCount, batch.FailedCount, batch.SkippedCount);
            // Every finished run, whatever its outcome, marks the installed, history and Windows
            // Update data stale.
            _installedStale = _historyStale = _wuStale = true;
            _lastOutcome = ChromeRules.ResolveOutcome(_task, batch, context.Target);
            GoToStep(FlowStep.Finish);
        }

        private static OperationType OperationOf(BusyKind kind)
        {
            switch (kind)
            {
                case BusyKind.Remove:
                    return OperationType.Remove;
                case BusyKind.Install:
                    return OperationType.Install;
                case BusyKind.Undo:
                    return OperationType.Rollback;
                default:
                    // Every other kind falls through to WindowsUpdateInstall.
                    return OperationType.WindowsUpdateInstall;
            }
        }

        private void ApplyResultBanner()
        {
            var outcome = _lastOutcome;
            if (outcome == null)
            {
                // Without an outcome the banner is left as it is.
                return;
            }

            LiveRegion.SetText(ResultTitle, outcome.BannerTitle);
            ResultText.Text = outcome.BannerText;
            // A resource reference, not a fixed brush, so the background follows later changes to
            // that resource.
            ResultBanner.SetResourceReference(Border.BackgroundProperty, outcome.BannerBrushKey);
        }

        private void LeaveFinish()
        {
            // Ignored while busy or when not on the Finish step.
            if (IsBusy || CurrentStep != FlowStep.Finish)
            {
                return;
            }
            ClearTransientNotice();

            // Task-specific cleanup. History drops its finished plan so it cannot seed a new
            // Review.
            switch (_task)
            {
                case UmTask.Installed:
                    ClearInstalledRows();
                    break;
                case UmTask.Packages:
                    FinishInstallQueue();
                    break;
                case UmTask.WindowsUpdate:
                    _wuRows.Clear();
                    _wuLastSearchEmpty = false;
                    break;
                case UmTask.History:
                    _plan = null;
                    break;
            }

            // Same row reset as LeaveReview, plus clearing _lastOutcome, before returning to Start
            // and reloading the task data.
            foreach (var row in _reviewRows)
            {
                if (row is OperationRowBase resetRow)
                {
                    resetRow.ResetOperation();
                }
            }
            _reviewRows.Clear();
            _lastOutcome = null;
            _flowTarget = null;
            _cautions = Array.Empty<CautionItem>();
            CautionList.ItemsSource = null;
            ResetLicenseConsent();
            GoToStep(FlowStep.Start);
            LoadTaskData(false);
        }
    }
}
