/*
 * Connects the update library's callbacks to the view and ends each worker run. Every callback
 * that changes the UI first captures _currentContext on the calling thread, then posts to the
 * dispatcher. On the UI thread, IsCurrentContext checks that the same run is still active, so late
 * notifications from a finished or replaced run are discarded. FinishWorker applies a result only
 * while the target generation is unchanged, then disposes the cancel and stop sources, clears
 * per-run flags and rows, and leaves the busy state. QueueFollowUp holds one pending action pair
 * until ResolvePendingFollowUp runs one of them once the view is idle.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.UpdateManager.Library;
using MelsaRa.Shared.UpdateManager.Library.Results;
using MelsaRa.UpdateManager.WinApp.UI.Models;
using MelsaRa.UpdateManager.WinApp.UI.Support;
using MelsaRa.UpdateManager.WinApp.Properties;

namespace MelsaRa.UpdateManager.WinApp.UI.Controls
{
    /// <summary>
    /// The busy-state handling, progress routing and the callback bridge of the
    /// view. Callbacks may arrive on any thread, so every event that touches the
    /// UI hops to the dispatcher.
    /// </summary>
    public partial class UpdateManagerView : UserControl, IUpdateManagerCallbacks
    {
        /// <summary>
        /// Passes the finished run to finish and then resets all per-run state. The finally block
        /// runs whether finish returns or throws, so the view leaves the busy state either way.
        /// </summary>
        private void FinishWorker(WorkerContext context, Action<WorkerContext> finish)
        {
            try
            {
                // A null Target applies the result unconditionally. Otherwise the generations must
                // match: a context started at generation 3 is dropped once _targetGeneration has
                // moved on to 4.
                if (context.Target == null || context.Generation == _targetGeneration)
                {
                    finish(context);
                }
                else
                {
                    Internals.Log?.Info("Result of {0} dropped: the target changed while it ran.", context.Kind);
                }

                // The crash message follows both the apply and the drop branch, so a crashed run
                // is reported even when its result was discarded.
                if (context.Crashed)
                {
                    MessageBoxEx.Show(Properties.Resources.OperationFailed, Properties.Resources.ApplicationName,
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                // Log the failure and surface it on screen.
                Internals.Log?.Error(ex, "Applying the result of {0} failed", context.Kind);
                RecordDiagnostic(ex.ToString());
                // After a failed apply, both follow-up slots are emptied, so a later
                // ResolvePendingFollowUp invokes nothing.
                _followUp = _followUpDropped = null;
                MessageBoxEx.Show(Properties.Resources.OperationFailed, Properties.Resources.ApplicationName,
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // The sources are disposed and nulled here, which makes later RequestCancel and
                // RequestStop calls return early for this run.
                _cancelSource?.Dispose();
                _cancelSource = null;
                _stopSource?.Dispose();
                _stopSource = null;
                _cancelRequested = _stopRequested = false;
                _currentContext = null;
                // Item lookups in the new map ignore case, so "KB1" and "kb1" reach the same row.
                _runRows = new Dictionary<string, IOperationRow>(StringComparer.OrdinalIgnoreCase);
                LeaveBusyState();
            }
        }

        /// <summary>
        /// Only one follow-up is held. A second call replaces both slots, and omitting onDropped
        /// clears any earlier dropped handler.
        /// </summary>
        private void QueueFollowUp(Action next, Action? onDropped = null)
        {
            _followUp = next;
            _followUpDropped = onDropped;
        }

        private TReturn AskDuringWork<TReturn>(Func<TReturn> ask)
        {
            // Counts nested prompts shown during work. The finally keeps _promptDepth balanced
            // even when ask throws.
            _promptDepth++;
            try
            {
                return ask();
            }
            finally
            {
                _promptDepth--;
            }
        }

        private void ResolvePendingFollowUp(bool drop)
        {
            // While busy, the pending pair is left untouched for a later call.
            if (_busy != BusyKind.None)
            {
                return;
            }
            Action? follow = _followUp;
            Action? dropped = _followUpDropped;
            // Both slots are cleared before invoking. Each queued pair therefore runs at most
            // once, and the invoked action can queue a new follow-up without it being wiped. drop
            // selects the dropped handler instead of the main action.
            _followUp = _followUpDropped = null;
            (drop ? dropped : follow)?.Invoke();
        }

        private void RequestCancel()
        {
            // Only the first request of a run acts. Calls without a cancel source, or repeated
            // calls, return immediately.
            if (_cancelSource == null || _cancelRequested)
            {
                return;
            }
            _cancelRequested = true;
            Internals.Log?.Info("Cancel of {0} requested by the user.", _busy);
            // A source that is already disposed is ignored, and the status text and chrome are
            // still updated.
            try
            {
                _cancelSource.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
            LiveRegion.SetText(StatusText, Properties.Resources.Busy_Cancelling);
            UpdateChrome();
        }

        private void RequestStop()
        {
            // Mirrors RequestCancel for the stop-after-current-item source, but leaves the status
            // text unchanged.
            if (_stopSource == null || _stopRequested)
            {
                return;
            }
            _stopRequested = true;
            Internals.Log?.Info("Stop after the current item of {0} requested by the user.", _busy);
            try
            {
                _stopSource.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
            UpdateChrome();
        }

        /// <summary>
        /// Records an unhandled exception and reports the failure once per worker.
        /// </summary>
        internal void ReportUnhandledException(Exception exception)
        {
            // Every exception goes to the diagnostics. The error box appears at most once per
            // worker context, guarded by UiFailureReported, and not at all when no worker is
            // running.
            ArgumentNullException.ThrowIfNull(exception);
            RecordDiagnostic(exception.ToString());
            WorkerContext? context = _currentContext;
            if (context == null || context.UiFailureReported)
            {
                return;
            }
            context.UiFailureReported = true;
            // BeginInvoke posts the box without waiting, so the reporting thread is not blocked.
            Dispatcher.BeginInvoke(new Func<MessageBoxResult>(() =>
                MessageBoxEx.Show(Properties.Resources.OperationFailed, Properties.Resources.ApplicationName,
                    MessageBoxButton.OK, MessageBoxImage.Error)));
        }

        private bool IsCurrentContext(WorkerContext? context)
        {
            // Requires reference identity with the captured context plus a busy state. A callback
            // captured during run A but processed after run B started is rejected.
            return context != null && ReferenceEquals(_currentContext, context) && _busy != BusyKind.None;
        }

        private void RecordDiagnostic(string text)
        {
            _diagnostics.Record(text);
        }

        void IUpdateManagerCallbacks.OnProgressChanged(double fraction)
        {
            // Progress from Windows Update searches is ignored.
            if (!IsCurrentWorker || _currentContext?.Kind == BusyKind.WuSearch)
            {
                return;
            }
            // Non-finite fractions become 0 and the value is clamped to 0..1 before scaling. For
            // example, 0.456 gives 46, 1.7 gives 100 and NaN gives 0.
            int percent = (int)Math.Round(Math.Clamp(double.IsFinite(fraction) ? fraction : 0, 0, 1) * 100);
            // Exchange stores the new percent and returns the old one. Repeated updates within the
            // same whole percent therefore post nothing to the dispatcher.
            if (Interlocked.Exchange(ref _lastPercent, percent) == percent)
            {
                return;
            }
            WorkerContext? context = _currentContext;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!IsCurrentContext(context))
                {
                    return;
                }
                Progress.IsIndeterminate = false;
                Progress.Value = percent;
            }));
        }

        void IUpdateManagerCallbacks.OnStatusTextChanged(string text)
        {
            // Status text only reaches the log and diagnostics. The visible status comes from step
            // changes.
            Internals.Log?.Info(text);
            RecordDiagnostic(text);
        }

        void IUpdateManagerCallbacks.OnStepChanged(int currentStep, int totalSteps, string stepDescription)
        {
            if (!IsCurrentWorker)
            {
                return;
            }
            RecordDiagnostic(stepDescription);
            WorkerContext? context = _currentContext;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!IsCurrentContext(context))
                {
                    return;
                }

                // Stays true until the last step, e.g. step 3 of 5 gives true and 5 of 5 gives
                // false.
                _runHasMoreItems = currentStep < totalSteps;

                string? status = StepStatusText(context!.Kind, currentStep, totalSteps, stepDescription);
                // Step text is suppressed while closing after the current item or after a cancel,
                // so the cancelling status set by RequestCancel is not overwritten.
                if (status != null && !_closingAfterCurrent && !_cancelRequested)
                {
                    LiveRegion.SetText(StatusText, status);
                }
                // Only stoppable kinds refresh the chrome after the more-items flag changes.
                if (BusyKinds.IsStoppable(context!.Kind))
                {
                    UpdateChrome();
                }
            }));
        }

        /// <summary>
        /// Scan uses its own reading-details format without the description. The listed kinds
        /// append " · " and the description. Every other kind returns null, leaving the status text
        /// unchanged.
        /// </summary>
        private static string? StepStatusText(BusyKind kind, int currentStep, int totalSteps, string stepDescription)
        {
            switch (kind)
            {
                case BusyKind.Scan:
                    return string.Format(CultureInfo.CurrentCulture, Properties.Resources.Installed_ReadingDetails_Format,
                        currentStep, totalSteps);

                case BusyKind.Check:
                case BusyKind.WuDownload: // progress-only downloads
                case BusyKind.Uninstall:
                case BusyKind.WuInstall:
                case BusyKind.Cleanup:
                case BusyKind.Repair:
                    return string.Format(CultureInfo.CurrentCulture, Properties.Resources.ProgressStep, currentStep, totalSteps)
                        + " · " + stepDescription;

                default:
                    return null;
            }
        }

        void IUpdateManagerCallbacks.OnItemStarted(string item)
        {
            if (!IsCurrentWorker || string.IsNullOrEmpty(item))
            {
                return;
            }
            WorkerContext? context = _currentContext;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!IsCurrentContext(context))
                {
                    return;
                }
                OnItemStartedOnUi(context!.Kind, item);
            }));
        }

        /// <summary>
        /// Routes one item-started notification by the active run kind: the scan
        /// highlights the installed row, a check marks the package file row
        /// Checking and every other run marks its row Downloading or Installing.
        /// </summary>
        private void OnItemStartedOnUi(BusyKind kind, string item)
        {
            switch (kind)
            {
                case BusyKind.Scan:
                    // The notification names the family being read: the installed
                    // list shows which package the scan is on.
                    if (_activeRow is InstalledUpdateRow active)
                    {
                        // The previous highlight is cleared first so only one installed row is
                        // active. If the name is unknown, no row is highlighted, but _activeRow
                        // still refers to the old row.
                        active.IsActive = false;
                    }
                    if (_installedByName.TryGetValue(item, out InstalledUpdateRow? row))
                    {
                        row.IsActive = true;
                        _activeRow = row;
                    }
                    break;

                // When the item is not in _runRows, the guard fails and control falls to default,
                // where the same lookup fails again and nothing changes.
                case BusyKind.Check when _runRows.TryGetValue(item, out IOperationRow? target):
                    if (target is PackageFileRow checkRow)
                    {
                        // The previous row is deactivated only when it is a different one, so a
                        // repeated start for the same file keeps it highlighted.
                        if (_activeRow is PackageFileRow previous && !ReferenceEquals(previous, checkRow))
                        {
                            previous.IsActive = false;
                        }
                        checkRow.MarkChecking();
                        _activeRow = checkRow;
                    }
                    break;

                default:
                    if (_runRows.TryGetValue(item, out IOperationRow? row2))
                    {
                        // Only runs routed through default count started items in _runStarted.
                        _runStarted++;
                        _activeRow = row2;
                        if (row2 is OperationRowBase operationRow)
                        {
                            operationRow.IsActive = true;
                        }
                        // Downloads mark their row Downloading. Every other kind reaching here
                        // marks it Installing.
                        row2.OpState = kind == BusyKind.WuDownload ? OperationItemState.Downloading : OperationItemState.Installing;
                    }
                    break;
            }
        }

        void IUpdateManagerCallbacks.OnItemCompleted(OperationItemResult result)
        {
            if (result is null)
            {
                return;
            }
            // Recorded before the worker check, so diagnostics keep results from runs that are no
            // longer current.
            RecordDiagnostic(DescribeResult(result));
            if (!IsCurrentWorker)
            {
                return;
            }
            WorkerContext? context = _currentContext;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!IsCurrentContext(context))
                {
                    return;
                }
                ApplyItemResult(context!, result);
            }));
        }

        private void ApplyItemResult(WorkerContext context, OperationItemResult result)
        {
            // Results for unknown items, or for rows not derived from OperationRowBase, are
            // ignored.
            if (!_runRows.TryGetValue(result.Item, out IOperationRow? target) || target is not OperationRowBase row)
            {
                return;
            }

            if (context.Kind == BusyKind.WuDownload)
            {
                row.IsActive = false;
                // Downloads set state and detail directly. Other kinds delegate to ApplyResult,
                // passing the target's IsLive flag, or true when there is no target.
                row.OpState = ItemTexts.ToDownloadState(result);
                row.OpDetailText = ItemTexts.DetailText(result);
            }
            else
            {
                row.ApplyResult(result, context.Target?.IsLive ?? true);
            }

            // The active pointer is cleared only when it points at this row.
            if (ReferenceEquals(_activeRow, target))
            {
                _activeRow = null;
            }
        }

        private static string DescribeResult(OperationItemResult result)
        {
            string text = result.Item + ": " + result.Outcome;
            // A null or zero code adds nothing. A key and a message are appended only when
            // non-empty, giving e.g. "KB1: Failed [Key] - text".
            if (result.ErrorCode is int code and not 0)
            {
                text += " (" + ItemTexts.FormatCode(code) + ")";
            }
            if (!string.IsNullOrEmpty(result.MessageKey))
            {
                text += " [" + result.MessageKey + "]";
            }
            if (!string.IsNullOrEmpty(result.Message))
            {
                text += " - " + result.Message;
            }
            return text;
        }

        void IUpdateManagerCallbacks.OnError(string message, string title)
        {
            RecordDiagnostic(title + ": " + message);
            if (!IsCurrentWorker)
            {
                return;
            }
            // For these kinds errors are recorded but no message box is shown.
            if (_currentContext?.Kind is BusyKind.Collect or BusyKind.WuSearch or BusyKind.Scan
                or BusyKind.Check or BusyKind.Install)
            {
                return;
            }
            // Invoke blocks the worker thread until the box is dismissed. The inner check skips
            // the box if the run ended before the dispatcher got to it.
            Dispatcher.Invoke(new Action(() =>
            {
                if (_busy == BusyKind.None)
                {
                    return;
                }
                MessageBoxEx.Show(message, string.IsNullOrEmpty(title) ? Properties.Resources.ApplicationName : title,
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }));
        }

        bool IUpdateManagerCallbacks.OnConfirmation(string message, string title)
        {
            // Callbacks from a stale worker are answered No without asking.
            if (!IsCurrentWorker)
            {
                return false;
            }
            // Blocks the worker until the user answers. Only Yes returns true.
            return Dispatcher.Invoke(new Func<bool>(() =>
            {
                var answer = MessageBoxEx.Show(message,
                    string.IsNullOrEmpty(title) ? Properties.Resources.ApplicationName : title,
                    MessageBoxButton.YesNo, MessageBoxImage.Question);
                return answer == MessageBoxResult.Yes;
            }));
        }

        bool IUpdateManagerCallbacks.OnAcceptLicense(string updateTitle, string licenseText)
        {
            // Every license is declined without being shown.
            return false;
        }

        string IUpdateManagerCallbacks.Localize(string resourceKey, string fallback)
        {
            // Looks the key up in the resources culture, or the current UI culture when that is
            // null. A missing key returns fallback.
            return Properties.Resources.ResourceManager.GetString(resourceKey, Properties.Resources.Culture) ?? fallback;
        }
    }
}
