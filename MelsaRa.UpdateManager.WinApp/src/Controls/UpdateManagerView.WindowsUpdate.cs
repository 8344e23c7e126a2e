/*
 * Holds the view's Windows Update steps and the helper that starts background work. A search
 * result becomes review rows, with offered and hidden updates merged once each. Hiding or unhiding
 * one row, and downloading the checked rows, both go through StartWorker: it runs the work on its
 * own thread, then posts FinishWorker back to the dispatcher with the completion callback. A
 * successful download queues an install run as a follow-up, and download failures are merged into
 * that run's result. The steps share the row lists, the busy kind, the worker thread and the
 * cancel/stop token sources.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Markup;
using System.Windows.Threading;
using Microsoft.Win32;
using MelsaRa.Shared.Lib.Base;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.UpdateManager.Library;
using MelsaRa.Shared.UpdateManager.Library.History;
using MelsaRa.Shared.UpdateManager.Library.Results;
using MelsaRa.Shared.UpdateManager.Library.Targets;
using MelsaRa.Shared.UpdateManager.Library.WindowsUpdate;
using MelsaRa.UpdateManager.WinApp.Properties;
using MelsaRa.UpdateManager.WinApp.UI.Dialogs;
using MelsaRa.UpdateManager.WinApp.UI.Models;
using MelsaRa.UpdateManager.WinApp.UI.Support;
using Logging = MelsaRa.Shared.Lib.Base.Logging;
using Size = System.Windows.Size;

namespace MelsaRa.UpdateManager.WinApp.UI.Controls
{
    public partial class UpdateManagerView : UserControl, IUpdateManagerCallbacks
    {
        #region Windows Update

        /// <summary>Turns the engine's found updates into review rows.</summary>
        private void FinishWuSearch(WorkerContext context)
        {
            // Any other result type leaves the current rows, status and step untouched.
            if (!(context.Result is WuSearchRun search))
            {
                return;
            }

            _environment = search.Environment;
            // The environment always comes from this run, but a null status keeps the last known
            // one.
            _wuStatus = search.Status ?? _wuStatus;

            EngineResult<WuSearchResult> available = search.Available;
            // Without an available-updates result nothing else changes, so the earlier rows stay.
            if (available == null)
            {
                return;
            }

            if (!available.Success || available.Value == null)
            {
                // A cancelled search records no load error. Any other failure stores one under the
                // Windows Update task, replacing an earlier one. When the context has no target,
                // empty strings stand in for its path and name.
                if (available.Outcome != OperationOutcome.Cancelled)
                {
                    _loadErrors[UmTask.WindowsUpdate] = ChromeRules.LoadError(
                        UmTask.WindowsUpdate,
                        available,
                        context.Target?.Target.DisplayPath ?? string.Empty,
                        context.Target?.InSentenceName ?? string.Empty);
                }
                return;
            }

            WuSearchResult result = available.Value;
            // A failed hidden search is only logged, and the available list below is still used
            // alone.
            if (search.Hidden != null && !search.Hidden.Success)
            {
                Logging.Internals.Log?.Warning("The search for hidden updates did not finish ({0}); only the available updates are shown.", search.Hidden.Outcome);
            }

            // The hidden search normally excludes updates already offered, but anything in both
            // lists is shown exactly once, as offered.
            List<WuUpdate> updates = result.Updates.ToList();
            // Ids are compared ignoring case, and HashSet.Add returns false for an id already
            // seen. So Where keeps only hidden updates not yet listed, including repeats inside
            // the hidden list. Example: offered {A} and hidden {a, B} give A, B.
            HashSet<string> ids = new HashSet<string>(updates.Select(update => update.UpdateId), StringComparer.OrdinalIgnoreCase);
            if (search.Hidden?.Value != null)
            {
                updates.AddRange(search.Hidden.Value.Updates.Where(update => ids.Add(update.UpdateId)));
            }

            // Rows are rebuilt from scratch, and each new row goes through TrackRow before it
            // joins the list.
            _wuRows.Clear();
            foreach (WuUpdate update in updates)
            {
                AvailableUpdateRow row = new AvailableUpdateRow(update);
                TrackRow(row);
                _wuRows.Add(row);
            }

            // An unset (default) search time falls back to the current UTC time.
            _lastWuSearchUtc = result.SearchedUtc == default ? DateTimeOffset.UtcNow : result.SearchedUtc;
            _wuStale = false;
            Logging.Internals.Log?.Info("Windows Update offers {0} update(s).", _wuRows.Count);

            // An empty result stays on the current step, flags the empty search and refreshes the
            // chrome instead of opening Review.
            if (_wuRows.Count == 0)
            {
                _wuLastSearchEmpty = true;
                UpdateChrome();
                return;
            }

            GoToStep(FlowStep.Review);
        }

        /// <summary>
        /// One row's Hide/Unhide link: hides the update or shows it again.
        /// </summary>
        private void StartWuHide(AvailableUpdateRow row)
        {
            // Does nothing while busy, without a live target, or for a mandatory row, which cannot
            // be hidden.
            if (IsBusy || _target == null || !_target.IsLive || row.IsMandatory)
            {
                return;
            }

            // The action is the opposite of the row's current state: a hidden row is shown again.
            bool hide = !row.IsHidden;
            string status = string.Format(
                CultureInfo.CurrentCulture,
                hide ? MelsaRa.UpdateManager.WinApp.Properties.Resources.Wu_Status_Hiding_Format : MelsaRa.UpdateManager.WinApp.Properties.Resources.Wu_Status_Unhiding_Format,
                row.Title);
            // The key is read here once, so the work and completion callbacks both match results
            // against the same id.
            string id = row.ItemKey;

            StartWorker(BusyKind.WuHide, _target, status,
                context =>
                {
                    // A single-id batch run with CancellationToken.None, so this work cannot be
                    // cancelled.
                    context.Result = _engine.SetWindowsUpdatesHidden([id], hide, CancellationToken.None);
                },
                context =>
                {
                    if (!(context.Result is BatchResult batch))
                    {
                        return;
                    }

                    // The result item is found by id, ignoring case. A missing item gives null,
                    // and `!= true` treats that the same as a failure.
                    OperationItemResult item = batch.Items.FirstOrDefault(result => string.Equals(result.Item, id, StringComparison.OrdinalIgnoreCase));
                    if (item?.IsSuccess != true)
                    {
                        ShowBatchProblem(batch, item);
                        return;
                    }

                    row.SetHidden(hide);
                    // A newly hidden row leaves both lists unless the show-hidden toggle is on; an
                    // unhidden row always stays.
                    if (hide && ((ToggleButton)WuShowHidden).IsChecked != true)
                    {
                        _reviewRows.Remove(row);
                        _wuRows.Remove(row);
                    }

                    // Hiding changes history, so the history view is flagged stale.
                    _historyStale = true;
                    Logging.Internals.Log?.Info("{0} {1}.", id, hide ? "hidden" : "shown again");
                    SetTransientNotice(
                        Models.NoticeGlyph.Done,
                        string.Format(CultureInfo.CurrentCulture, hide ? MelsaRa.UpdateManager.WinApp.Properties.Resources.Notice_Hidden_Format : MelsaRa.UpdateManager.WinApp.Properties.Resources.Notice_Unhidden_Format, row.Title));
                });
        }

        /// <summary>Tells about a failed batch that produced no per-item result.</summary>
        private static void ShowBatchProblem(BatchResult batch, OperationItemResult item)
        {
            // An item's own detail text comes first; the generic message is used only when that
            // text is null.
            if (item != null)
            {
                ShowError(ItemTexts.DetailText(item) ?? MelsaRa.UpdateManager.WinApp.Properties.Resources.OperationFailed);
                return;
            }

            // A NotElevated batch with no item shows no error from here.
            if (batch.Outcome != OperationOutcome.NotElevated)
            {
                ShowError(ItemTexts.DetailText(batch.ErrorMessage, batch.ErrorCode) ?? MelsaRa.UpdateManager.WinApp.Properties.Resources.OperationFailed);
            }
        }

        /// <summary>True when the install choice to accept licences is visible.</summary>
        private bool SelectedNeedLicence()
        {
            // Counts only while the Windows Update task is active and the step is not the default
            // one, and only rows that are checked, selectable and licence-gated.
            return _task == UmTask.WindowsUpdate
                && CurrentStep != default(FlowStep)
                && _reviewRows.OfType<AvailableUpdateRow>().Any(row => row.IsChecked && row.IsSelectable && row.NeedsLicence);
        }

        /// <summary>Clears the licence-consent checkbox without reacting to the change.</summary>
        private void ResetLicenseConsent()
        {
            // Already unchecked means nothing to do. The flag makes LicenseConsent_Changed skip
            // its refresh, and finally clears it even if the setter throws.
            if (((ToggleButton)LicenseConsent).IsChecked != true)
            {
                return;
            }

            _syncingControls = true;
            try
            {
                ((ToggleButton)LicenseConsent).IsChecked = false;
            }
            finally
            {
                _syncingControls = false;
            }
        }

        /// <summary>The licence-consent checkbox was turned on or off.</summary>
        private void LicenseConsent_Changed(object sender, RoutedEventArgs e)
        {
            // Only user changes refresh the chrome; programmatic resets are ignored.
            if (!_syncingControls)
            {
                UpdateChrome();
            }
        }

        /// <summary>Shows the EULA text of the selected licence-gated updates only.</summary>
        private void LicenseViewLink_Click(object sender, RoutedEventArgs e)
        {
            // Uses the same row filter as SelectedNeedLicence but without its task and step
            // checks. No dialog opens when no selected row needs a licence.
            List<LicenseEntry> entries = _reviewRows.OfType<AvailableUpdateRow>()
                .Where(row => row.IsChecked && row.IsSelectable && row.NeedsLicence)
                .Select(row => new LicenseEntry(row.Title, row.Update.LicenseText))
                .ToList();

            if (entries.Count == 0)
            {
                return;
            }

            new LicenseDialog(entries).ShowDialog();
        }

        /// <summary>Downloads the selected updates and hands them to the install.</summary>
        private void StartWuDownload()
        {
            if (IsBusy || _target == null || !_target.IsLive)
            {
                return;
            }

            // Only checked, selectable rows are downloaded; an empty selection is a no-op.
            List<AvailableUpdateRow> rows = _reviewRows.OfType<AvailableUpdateRow>().Where(row => row.IsChecked && row.IsSelectable).ToList();
            if (rows.Count == 0)
            {
                return;
            }

            // Licences are accepted only when a selected row needs one and consent is checked. A
            // consent box left checked with no licence rows still gives false.
            bool accept = SelectedNeedLicence() && ((ToggleButton)LicenseConsent).IsChecked == true;
            List<string> ids = rows.Select(row => row.ItemKey).ToList();
            // Rows are prepared before the worker starts, which is why they must be reset when
            // StartWorker returns false.
            PrepareRunRows(rows);
            WuInstallOptions options = new WuInstallOptions { AcceptLicenses = accept };

            // StartWorker returns false when another run is busy or there is no engine.
            if (!StartWorker(BusyKind.WuDownload, _target, MelsaRa.UpdateManager.WinApp.Properties.Resources.Wu_Status_Downloading,
                context =>
                {
                    // The download gets the context's cancel token, which is None unless this busy
                    // kind is cancellable.
                    context.Result = _engine.DownloadWindowsUpdates(ids, options, context.Cancel);
                },
                context => FinishWuDownload(context, rows, options)))
            {
                // The download did not start: hand the rows back, or their stale results
                // would show up later.
                foreach (AvailableUpdateRow row in rows)
                {
                    row.ResetOperation();
                }
            }
        }

        /// <summary>
        /// Shows down-load results, then starts the install of the updates that were
        /// down-loaded.
        /// </summary>
        private void FinishWuDownload(WorkerContext context, IReadOnlyList<AvailableUpdateRow> rows, WuInstallOptions options)
        {
            // An unexpected result resets every row and shows no notice.
            if (!(context.Result is EngineResult<WuDownloadResult> download))
            {
                foreach (AvailableUpdateRow row in rows)
                {
                    row.ResetOperation();
                }
                return;
            }

            // A cancelled download resets the rows so they can be chosen again, and tells the user
            // with a notice.
            if (download.Outcome == OperationOutcome.Cancelled)
            {
                foreach (AvailableUpdateRow row in rows)
                {
                    row.ResetOperation();
                }
                if (context.Result is EngineResult<WuDownloadResult>)
                {
                    SetTransientNotice(Models.NoticeGlyph.Info, MelsaRa.UpdateManager.WinApp.Properties.Resources.Notice_DownloadCancelled);
                }
                return;
            }

            // The download failed as a whole with no item results, so a not-started install batch
            // carries its outcome and error text to the finish card.
            if (!download.Success || download.Value == null)
            {
                ShowWuFinish(context, rows, BatchResult.NotStarted(
                    OperationType.WindowsUpdateInstall,
                    UpdateTarget.Live,
                    download.Outcome == OperationOutcome.NotElevated ? OperationOutcome.NotElevated : download.Outcome,
                    ItemTexts.DetailText(download.ErrorMessage, download.ErrorCode) ?? MelsaRa.UpdateManager.WinApp.Properties.Resources.OperationFailed,
                    download.Duration, download.Exception, download.ErrorCode));
                return;
            }

            // Each item's download result is shown on its row first.
            foreach (OperationItemResult item in download.Value.Items)
            {
                ApplyItemResult(context, item);
            }

            // Succeeded ids are matched to rows ignoring case. Failed items are kept for merging
            // into the install result. Example: three rows with two downloads succeeding install
            // two, and the one failure is added to the install's log.
            HashSet<string> succeeded = new HashSet<string>(
                download.Value.Items.Where(item => item.IsSuccess).Select(item => item.Item),
                StringComparer.OrdinalIgnoreCase);
            List<AvailableUpdateRow> downloaded = rows.Where(row => succeeded.Contains(row.ItemKey)).ToList();
            List<OperationItemResult> failures = download.Value.Items.Where(item => !item.IsSuccess).ToList();
            Logging.Internals.Log?.Info("Windows Update download: {0} of {1} update(s) ready to install.", downloaded.Count, rows.Count);
            // With nothing downloaded, the download items alone form a completed install batch for
            // the finish card.
            if (downloaded.Count == 0)
            {
                BatchResult failed = BatchResult.Completed(
                    string.Empty,
                    OperationType.WindowsUpdateInstall,
                    UpdateTarget.Live,
                    download.Value.Items,
                    false,
                    false,
                    true,
                    false,
                    false,
                    download.Duration);
                ShowWuFinish(context, rows, failed);
                return;
            }

            List<string> ids = downloaded.Select(row => row.ItemKey).ToList();
            // The first action starts the install run on the downloaded rows with the run's stop
            // token, and its batch gets the download failures merged in. The second action runs
            // instead when the follow-up is dropped.
            QueueFollowUp(
                () => StartRun(
                    BusyKind.WuInstall,
                    downloaded.ToList<IOperationRow>(),
                    install => _engine.InstallWindowsUpdates(ids, options, install.Stop),
                    batch => WithDownloadFailures(batch, failures)),
                () =>
                {
                    // Cancel or closing locked the run before the download returned. Honor it
                    // instead of installing, but leave the run controls usable.
                    foreach (AvailableUpdateRow row in rows)
                    {
                        row.ResetOperation();
                    }

                    Logging.Internals.Log?.Info("Windows Update install dropped: cancel or close was confirmed while the download finished.");
                    SetTransientNotice(Models.NoticeGlyph.Info, MelsaRa.UpdateManager.WinApp.Properties.Resources.Notice_DownloadCancelled);
                });
        }

        /// <summary>
        /// Marks the rows that never finished as skipped and shows the finish card.
        /// </summary>
        private void ShowWuFinish(WorkerContext context, IReadOnlyList<AvailableUpdateRow> rows, BatchResult batch)
        {
            // Rows still queued, running or downloading never finished, so they are marked
            // skipped; every row becomes inactive.
            foreach (AvailableUpdateRow row in rows)
            {
                if (row.OpState == OperationItemState.Queued || row.OpState == OperationItemState.Running || row.OpState == OperationItemState.Downloading)
                {
                    row.OpState = OperationItemState.Skipped;
                }

                row.IsActive = false;
            }

            // The outcome is resolved against the context's target before the Finish step shows
            // it.
            _lastOutcome = ChromeRules.ResolveOutcome(UmTask.WindowsUpdate, batch, context.Target);
            GoToStep(FlowStep.Finish);
        }

        /// <summary>
        /// Down-load failures happen before the install runs; they belong in this run's log next
        /// to what the install itself did, so the finish screen and the history row show the
        /// whole run, not only the install half.
        /// </summary>
        private static BatchResult WithDownloadFailures(BatchResult batch, IReadOnlyList<OperationItemResult> failures)
        {
            // An install that ran nothing and did not succeed keeps its own result.
            if (failures.Count == 0 || (batch.Items.Count == 0 && batch.Outcome > OperationOutcome.PartiallySucceeded))
            {
                return batch;
            }

            // Download failures come first, then the install's own items. Every other field is
            // copied, and the cancelled flag is derived from the install outcome.
            List<OperationItemResult> items = new List<OperationItemResult>(failures.Count + batch.Items.Count);
            items.AddRange(failures);
            items.AddRange(batch.Items);

            return BatchResult.Completed(batch.BatchId, batch.Operation, batch.Target, items,
                batch.RebootRequired, batch.ImageModified, batch.HistoryRecorded, batch.StoppedEarly,
                batch.Outcome == OperationOutcome.Cancelled, batch.Duration, batch.ErrorMessage, batch.ErrorCode);
        }

        #endregion

        #region Background workers

        /// <summary>True on the running run's own thread — callbacks from the work fire there.</summary>
        private bool IsCurrentWorker => _busy != BusyKind.None && Thread.CurrentThread == _worker;

        /// <summary>Starts a background operation, or reports that it did not start (busy/nothing to run).</summary>
        private bool StartWorker(BusyKind kind, TargetItem target, string statusText, Action<WorkerContext> work, Action<WorkerContext> onSuccess)
        {
            // Only one worker runs at a time; a second start is refused and returns false.
            if (_busy != BusyKind.None || _engine == null)
            {
                return false;
            }

            // Token sources exist only for kinds that support cancel or stop; the others get
            // CancellationToken.None.
            _cancelSource = BusyKinds.IsCancellable(kind) ? new CancellationTokenSource() : null;
            _stopSource = BusyKinds.IsStoppable(kind) ? new CancellationTokenSource() : null;
            // The context captures the kind, target, current target generation and both tokens. It
            // is the one object shared between the worker and its completion.
            WorkerContext context = new WorkerContext(kind, target, _targetGeneration, _cancelSource?.Token ?? CancellationToken.None, _stopSource?.Token ?? CancellationToken.None);
            _currentContext = context;
            _diagnostics.BeginRun(kind.ToString(), target?.Target.DisplayPath);
            EnterBusyState(kind, statusText);

            // OperationCanceledException ends the run without marking it crashed. Any other
            // exception is logged, recorded and sets Crashed. finally always posts FinishWorker to
            // the dispatcher, so the UI side runs whatever happened.
            Thread worker = new Thread(() =>
            {
                try
                {
                    work(context);
                }
                catch (OperationCanceledException)
                {
                    // A cancelled run simply ends.
                }
                catch (Exception ex)
                {
                    Logging.Internals.Log?.Error(ex, "Worker {0} failed", kind);
                    RecordDiagnostic(ex.ToString());
                    context.Crashed = true;
                }
                finally
                {
                    Dispatcher.BeginInvoke(() => FinishWorker(context, onSuccess));
                }
            })
            {
                // A background thread does not keep the process alive, and it runs in the
                // multithreaded apartment.
                IsBackground = true,
                Name = "GalteVia." + kind
            };
            worker.SetApartmentState(ApartmentState.MTA);
            // Stored so IsCurrentWorker can recognise callbacks that fire on this thread.
            _worker = worker;
            worker.Start();

            return true;
        }

        #endregion
    }
}
