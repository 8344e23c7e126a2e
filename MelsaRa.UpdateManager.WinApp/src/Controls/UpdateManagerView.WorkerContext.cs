using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Base.Localization;
using MelsaRa.Shared.UpdateManager.Library;
using MelsaRa.Shared.UpdateManager.Library.History;
using MelsaRa.Shared.UpdateManager.Library.Packages;
using MelsaRa.Shared.UpdateManager.Library.Results;
using MelsaRa.Shared.UpdateManager.Library.Targets;
using MelsaRa.Shared.UpdateManager.Library.WindowsUpdate;
using MelsaRa.UpdateManager.WinApp.Properties;
using MelsaRa.UpdateManager.WinApp.UI.Models;
using MelsaRa.UpdateManager.WinApp.UI.Support;

namespace MelsaRa.UpdateManager.WinApp.UI.Controls;

/// <summary>The body of the Update Manager: a three-column working surface.</summary>
/// <remarks>
/// <para>
/// Column one lists every identity the app can work on: the host's live images, images it mounted in
/// a previous session, discovered VHDs, and ISOs / setup media opened by path. Selecting one fills
/// that body's detail pane with its packages and its service state.
/// </para>
/// <para>
/// Column two holds the operation surfaces — the inspection view, search results, history, files and
/// diagnostics — while column three collects every action that changes the selected target's servicing state.
/// </para>
/// <para>
/// Packages, Available, History, Files and Diagnostics live in column two as sidebar-navigated
/// <see cref="UserControl" /> pages (one host, one page visible at a time). Column three is persistent.
/// </para>
/// </remarks>
public partial class UpdateManagerView : UserControl, IUpdateManagerCallbacks {
    #region Search results

    /// <summary>One Windows Update search outcome: what was asked and what the service answered.</summary>
    private sealed record WuSearchRun(EngineEnvironment Environment, WuStatus Status,
        EngineResult<WuSearchResult> Available, EngineResult<WuSearchResult>? Hidden);

    #endregion
    #region Workers

    /// <summary>Everything a worker needs that the operation must not read afterwards.</summary>
    private sealed class WorkerContext {
        /// <summary>
        /// Captures the operation's kind, target, generation and tokens at start, so the completion
        /// works from these values instead of whatever the view has selected by then.
        /// </summary>
        public WorkerContext(BusyKind kind, TargetItem target, int generation, CancellationToken cancel, CancellationToken stop) {
            Kind = kind;
            Target = target;
            Generation = generation;
            Cancel = cancel;
            Stop = stop;
        }

        public BusyKind Kind { get; }

        public TargetItem Target { get; }

        public int Generation { get; }

        public CancellationToken Cancel { get; }

        public CancellationToken Stop { get; }

        /// <summary>True when the worker died on its thread (as opposed to reporting an error or a failed result).</summary>
        public bool Crashed { get; set; }
        /// <summary>
        /// Set once a failure has already been shown to the user, so the completion path can avoid
        /// reporting it a second time.
        /// </summary>
        public bool UiFailureReported { get; set; }

        /// <summary>The operation's own result object (a bulk result, an inventory, ...).</summary>
        public object? Result { get; set; }
    }

    /// <summary>
    /// Runs the release on a worker and then updates the target list on completion; commit chooses
    /// whether the image's changes are kept or discarded.
    /// </summary>
    private void UnmountTarget(MountedImageTarget target, bool commit, TargetItem mount, Action? then) {
        StartWorker(BusyKind.Imaging, mount, string.Format(CultureInfo.CurrentCulture, commit ? Properties.Resources.Unmount_Status_Commit_Format : Properties.Resources.Unmount_Status_Discard_Format, mount.InSentenceName), context => { context.Result = _engine.ReleaseImage(target, commit); }, context => {
            // A missing or differently typed result means there is nothing to act on, so the list
            // is left as it was.
            if (context.Result is not EngineResult result) {
                return;
            }

            if (!result.Success) {
                ShowError(ItemTexts.DetailText(result.ErrorMessage, result.ErrorCode)
                    ?? string.Format(CultureInfo.CurrentCulture, Properties.Resources.Image_UnmountFailed, target.MountPath));
                // The caller's follow-up still runs after a failed unmount, so a chained sequence
                // is not left waiting.
                if (then != null) {
                    QueueFollowUp(then);
                }
                return;
            }

            Internals.Log?.Info("{0} unmounted ({1}).", target.MountPath, commit ? "committed" : "discarded");
            // The mount is forgotten as modified before it leaves the list, so no stale entry
            // survives for its key.
            _modifiedMounts.Remove(mount.Target.Key);
            // Checked before RemoveTarget, because removing the mount can change what _target
            // refers to.
            bool wasCurrent = SameTarget(_target, mount);
            RemoveTarget(mount);
            if (!string.IsNullOrEmpty(result.ErrorMessage)) {
                // The unload finished but reported a warning; surface it as a notice.
                SetTransientNotice(Models.NoticeGlyph.Info, result.ErrorMessage);
            }
            // When the removed mount was selected, or nothing is selected, selection falls back to
            // the first live image and otherwise to the first target.
            if (wasCurrent || _target == null) {
                SelectTarget(_targets.FirstOrDefault(item => item.IsLive) ?? _targets.FirstOrDefault(), false);
            }

            // Without a caller-supplied follow-up, the task data is reloaded so the panes match
            // the shortened list.
            QueueFollowUp(then ?? (() => LoadTaskData(false)));
        });
    }
    #endregion
}
