using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.UpdateManager.Library;
using MelsaRa.Shared.UpdateManager.Library.WindowsUpdate;
using MelsaRa.UpdateManager.WinApp.UI.Models;
using MelsaRa.UpdateManager.WinApp.UI.Support;
using MelsaRa.Shared.UpdateManager.Library.Results;
using MelsaRa.Shared.UpdateManager.Library.Targets;

namespace MelsaRa.UpdateManager.WinApp.UI.Controls
{
    public partial class UpdateManagerView
    {
        private void DetectTargets()
        {
            // The legacy history import runs only with the first detection in the session; the
            // flag is set before the worker starts.
            var importLegacy = !_legacyImportDone;
            _legacyImportDone = true;
            StartWorker(BusyKind.DetectTargets, null, Properties.Resources.Target_Detecting, context =>
            {
                var environment = _engine.GetEnvironment();
                var targets = _engine.DiscoverTargets(context.Cancel);
                var orphans = _engine.GetOrphanedMounts(context.Cancel);
                // Servicing-machine state, probed off-thread; a probe that
                // yields nothing stays null so the last known reading survives.
                LiveRestartState restart = null;
                WuStatus wuStatus = null;
                OfflineWindowsTarget published = null;
                // Restart and Windows Update status are probed only outside Windows PE; in Windows
                // PE the published target is read instead.
                if (!environment.IsWindowsPE)
                {
                    restart = _engine.GetLiveRestartState().Value;
                    wuStatus = _engine.GetWindowsUpdateStatus().Value;
                }
                else
                {
                    published = _engine.GetPublishedTarget();
                }
                var legacyImported = importLegacy ? ImportLegacyHistoryOnce() : 0;
                context.Result = new DetectResult(environment, targets, orphans, restart, wuStatus,
                    legacyImported, published);
            }, FinishDetectTargets);
        }

        private void FinishDetectTargets(WorkerContext context)
        {
            if (!(context.Result is DetectResult detect))
            {
                return;
            }
            _environment = detect.Environment;
            // A null probe keeps the previous reading.
            _liveRestart = detect.Restart ?? _liveRestart;
            _wuStatus = detect.WuStatus ?? _wuStatus;
            // A failed orphan lookup yields an empty list.
            _orphans = detect.Orphans.Value ?? Array.Empty<MountedImageTarget>();

            var list = BuildTargetList(
                detect.Targets.Value ?? Array.Empty<TargetInfo>(), _orphans, detect.Environment);
            // Session-made mounts never enter discovery but must stay pickable.
            foreach (var mount in _targets.Where(target => target.IsSessionMount))
            {
                // If discovery also found the session mount, the discovered row is marked as a
                // session mount so it keeps that status.
                var existing = list.FindIndex(item => item.Matches(mount.Target));
                if (existing >= 0)
                {
                    // Prefer the discovery row's metadata; without it keep
                    // the session mount.
                    list[existing] = list[existing].Info != null
                        ? new TargetItem(list[existing].Info, true)
                        : mount;
                }
                else
                {
                    list.Add(mount);
                }
            }
            // The flag is raised while the list is repopulated from code and cleared in finally.
            _syncingControls = true;
            try
            {
                _targets.Clear();
                foreach (var target in list)
                {
                    _targets.Add(target);
                }
            }
            finally
            {
                _syncingControls = false;
            }

            // The very first detect also imports a pre-existing local history
            // store (ImportLegacyHistoryOnce). That must surface even when the
            // engine call succeeded, otherwise the operator never learns their
            // recorded history is now visible.
            var legacyNoted = ApplyLegacyImport(detect.LegacyImported);
            // An informational message from a successful discovery is shown only when no legacy
            // import notice already took the slot.
            if (detect.Targets.Success && !string.IsNullOrEmpty(detect.Targets.ErrorMessage) && !legacyNoted)
            {
                SetTransientNotice(Models.NoticeGlyph.Info, detect.Targets.ErrorMessage, null, null);
            }
            Internals.Log?.Info("Targets detected: {0}, orphaned mounts: {1}, Windows PE: {2}.", _targets.Count,
                _orphans.Count, detect.Environment.IsWindowsPE);
            // Keeps the current choice if it is still detected; otherwise falls back to the
            // environment's default.
            var chosenTarget = _target != null
                    ? _targets.FirstOrDefault(item => item.Matches(_target.Target))
                    : null;
            var selected = chosenTarget ?? DefaultTarget(detect.Environment, detect.Published);
            SelectTarget(selected, false);
            // Task data loads after selection settles, queued rather than run inline.
            QueueFollowUp(() => LoadTaskData(false));
            // In Windows PE, watch the published target so a change to it
            // is followed.
            if (detect.Environment.IsWindowsPE && _targetRootWatcher == null)
            {
                _targetRootWatcher = new TargetRootWatcher(() => Dispatcher.BeginInvoke(
                    (Action)OnPublishedTargetChanged));
                // Re-probe whenever a modal dialog is dismissed, so a change
                // that happened while it was open still surfaces.
                System.Windows.Interop.ComponentDispatcher.LeaveThreadModal += OnLeaveThreadModal;
                // Catch a change that landed between discovery's own probe
                // and the watcher's start.
                if (_engine.GetPublishedTarget()?.Key != detect.Published?.Key)
                {
                    OnPublishedTargetChanged();
                }
            }
        }
    }
}
