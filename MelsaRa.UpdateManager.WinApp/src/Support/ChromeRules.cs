/*
 * Builds the window chrome from one ChromeInput snapshot or from a finished BatchResult: the
 * forward button, the Review header and caution strip, the center resting state, the single notice
 * line and the result strip. Every method is static and keeps no fields, so a call depends only on
 * its arguments and the resource texts. Precedence is set by the order of checks: the first rule
 * that matches returns, so reordering branches changes what the user sees. LoadError returns the
 * same EmptyState type as ChromeInput.LoadError, which ResolveEmptyState hands back unchanged.
 * TargetState, TargetNote and Combine are shared helpers that assemble the target-related states
 * and sentence fragments.
 */
using System.Globalization;
using MelsaRa.Shared.UpdateManager.Library.History;
using MelsaRa.Shared.UpdateManager.Library.Results;
using MelsaRa.Shared.UpdateManager.Library.WindowsUpdate;
using MelsaRa.UpdateManager.WinApp.UI.Models;
using Res = MelsaRa.UpdateManager.WinApp.Properties.Resources;

namespace MelsaRa.UpdateManager.WinApp.UI.Support;

/// <summary>
///     The pure rules that decide the window chrome from <see cref="ChromeInput" />: wizard
///     actions, caution strip, resting states, notices, and outcome headline. No WPF, no
///     mutable state; text resources are read here, not injected.
/// </summary>
internal static class ChromeRules
{
    /// <summary>
    /// The static tagline for a task.
    /// </summary>
    public static string PageDescription(UmTask task)
    {
        // WindowsUpdate has no tagline here, so it and any unlisted task get an empty string, not
        // null.
        return task switch
        {
            UmTask.Installed => Res.Installed_Description,
            UmTask.Packages => Res.Packages_Description,
            UmTask.History => Res.History_Description,
            _ => string.Empty
        };
    }

    /// <summary>
    /// Resolve the forward action of the current step alone.
    /// </summary>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="input" /> is <see langword="null" />.</exception>
    public static StepAction ResolveStepAction(ChromeInput input)
    {
        ArgumentNullException.ThrowIfNull(input);

        // On Review, every branch needs at least one checked item. Installed removal is flagged
        // Danger and does not also test Writable, unlike Packages and History. WindowsUpdate also
        // needs the licence accepted when one is needed. History is Danger only when the reviewed
        // undo includes removal steps.
        var hasSelection = input.CheckedCount > 0;

        // Only Choose and Review produce a button, and any other step yields StepAction.None. On
        // Choose, Installed needs checked items on a writable target and Packages needs a
        // non-empty queue and a target. WindowsUpdate needs a live target whose status is either
        // null (not yet known) or available. History has no Choose action.
        return input.Step switch
        {
            FlowStep.Choose => input.Task switch
            {
                UmTask.Installed => new StepAction(Res.Installed_Remove, Danger: false,
                    Enabled: input.CheckedCount > 0 && input.Writable),
                UmTask.Packages => new StepAction(Res.Packages_Check, Danger: false,
                    Enabled: input.QueueCount > 0 && input.HasTarget),
                UmTask.WindowsUpdate => new StepAction(Res.Wu_Search, Danger: false,
                    Enabled: input.IsLive && input.HasTarget &&
                               (input.WuStatus is null || input.WuStatus.IsAvailable)),
                _ => StepAction.None
            },
            FlowStep.Review => input.Task switch
            {
                UmTask.Installed => new StepAction(CountText.RemoveStart(input.CheckedCount), Danger: true,
                    Enabled: hasSelection),
                UmTask.Packages => new StepAction(CountText.InstallStart(input.CheckedCount), Danger: false,
                    Enabled: hasSelection && input.Writable),
                UmTask.WindowsUpdate => new StepAction(CountText.WuInstall(input.CheckedCount), Danger: false,
                    Enabled: hasSelection && (!input.LicenceNeeded || input.LicenceAccepted)),
                UmTask.History => new StepAction(CountText.UndoStart(input.CheckedCount),
                    Danger: input.ReviewHasRemovalSteps, Enabled: hasSelection && input.Writable),
                _ => StepAction.None
            },
            _ => StepAction.None
        };
    }

    /// <summary>
    /// Resolve the Review header <c>(Title, Subtitle)</c>.
    /// </summary>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="input" /> is <see langword="null" />.</exception>
    public static (string Title, string Subtitle) ResolveReviewHeader(ChromeInput input)
    {
        ArgumentNullException.ThrowIfNull(input);

        // emptySelection tests ReviewSelectableCount rather than CheckedCount. When it is zero,
        // the Packages and History subtitles become their nothing-to-do texts.
        var emptySelection = input.ReviewSelectableCount == 0;

        // The Packages subtitle has its own precedence: the read-only note beats the
        // empty-selection text, which beats the combined review text. Combine drops null
        // fragments, so a live target gives just the review text plus the order hint when that is
        // set. The default arm serves History and any other task, and puts UndoBatchStarted (empty
        // when null) and the target phrase into the title.
        return input.Task switch
        {
            UmTask.Installed => (
                CountText.RemoveReviewTitle(input.CheckedCount, input.TargetInSentence),
                Combine(Res.Remove_Review_Text, Res.Review_Note_NoUndo, TargetNote(input))),
            UmTask.Packages => (
                CountText.InstallReviewTitle(input.CheckedCount, input.TargetInSentence),
                input.TargetReadOnly
                    ? Res.Target_ReadOnly_Note
                    : emptySelection
                        ? Res.Install_Nothing
                        : Combine(Res.Install_Review_Text,
                            input.InstallOrderHint ? Res.Install_Order_Hint : null,
                            TargetNote(input))),
            UmTask.WindowsUpdate => (CountText.WuFoundTitle(input.WuResultCount), Res.Wu_Found_Text),
            _ => (
                string.Format(CultureInfo.CurrentCulture, Res.Undo_Review_Title_Format,
                    input.UndoBatchStarted ?? string.Empty, input.TargetInSentence),
                emptySelection
                    ? Res.Undo_Nothing
                    : Combine(Res.Undo_Review_Text, TargetNote(input)))
        };
    }

    /// <summary>
    /// Resolve the Review caution strip items, in order (empty outside Review).
    /// </summary>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="input" /> is <see langword="null" />.</exception>
    public static IReadOnlyList<CautionItem> ResolveCautions(ChromeInput input)
    {
        ArgumentNullException.ThrowIfNull(input);

        // A fresh list is built on each call; outside Review it comes back empty, never null.
        var items = new List<CautionItem>();
        if (input.Step != FlowStep.Review)
        {
            return items;
        }

        // WindowsUpdate takes its restart warning from WuStatus instead of LiveRestartPending. It
        // returns early, so the Installed and VHD cautions never apply to it.
        if (input.Task == UmTask.WindowsUpdate)
        {
            // The == true comparison treats a null WuStatus as no restart required.
            if (input.WuStatus?.RestartRequired == true)
            {
                items.Add(new CautionItem(Res.Review_PendingRestartWarning));
            }

            if (input.ServicingBusy)
            {
                items.Add(new CautionItem(Res.Review_ServicingBusyWarning));
            }

            return items;
        }

        // For the other tasks the order is fixed: pending restart, servicing busy, Installed's
        // security then cumulative warnings, then the VHD note. For example, removing one security
        // and one cumulative update on a live machine with a pending restart yields three items in
        // that order.
        if (input.IsLive && input.LiveRestartPending)
        {
            items.Add(new CautionItem(Res.Review_PendingRestartWarning));
        }

        if (input.ServicingBusy)
        {
            items.Add(new CautionItem(Res.Review_ServicingBusyWarning));
        }

        if (input.Task == UmTask.Installed)
        {
            if (input.SelectionHasSecurityUpdates)
            {
                items.Add(new CautionItem(Res.Remove_Review_SecurityWarning));
            }

            if (input.SelectionHasCumulativeUpdates)
            {
                items.Add(new CautionItem(Res.Remove_Review_Caution));
            }
        }

        // Only a session mount that is also a VHD gets this note; a foreign mount, or a session
        // mount that is not a VHD, does not.
        if (input.IsSessionMount && input.IsVhd)
        {
            items.Add(new CautionItem(Res.Image_VhdDiscardMayNotRevert));
        }

        return items;
    }

    /// <summary>
    /// Resolve the resting state of the center region (null when a list should show).
    /// </summary>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="input" /> is <see langword="null" />.</exception>
    public static EmptyState? ResolveEmptyState(ChromeInput input)
    {
        ArgumentNullException.ThrowIfNull(input);

        // A scan in flight owns the center even when a fatal load error is cached
        if (input.Step != FlowStep.Choose || input.Busy == BusyKind.DetectTargets)
        {
            return null;
        }

        // Packages has no case here, so it never gets a resting state and the default returns
        // null.
        switch (input.Task)
        {
            case UmTask.Installed:
                // Precedence is target problems, then a cached load error, then the list counts.
                // Until InstalledLoaded is true the result is null. Once loaded, a total of zero
                // gives InstalledEmpty, and a non-zero total with zero visible rows gives
                // InstalledNoMatch, whose action offers superseded updates only while they are
                // hidden. For example, loaded, 40 total, 0 visible and ShowSuperseded false gives
                // InstalledNoMatch with that action.
                return TargetState(input) ?? input.LoadError ??
                    (!input.InstalledLoaded || input.InstalledTotalCount != 0
                        ? (!input.InstalledLoaded || input.InstalledVisibleCount != 0
                            ? null
                            : new EmptyState(EmptyKind.InstalledNoMatch, Res.Installed_NoMatch_Title,
                                Res.Installed_NoMatch_Text,
                                input.ShowSuperseded ? null : Res.Installed_ShowSuperseded))
                        : new EmptyState(EmptyKind.InstalledEmpty, Res.Installed_Empty_Title,
                            Res.Installed_Empty_Text));

            case UmTask.WindowsUpdate:
                // WindowsUpdate does not use TargetState. Any non-live target gets WuLiveOnly,
                // with a switch action only when LiveTargetExists.
                if (!input.IsLive)
                {
                    return new EmptyState(EmptyKind.WuLiveOnly, Res.Wu_LiveOnly_Title, Res.Wu_LiveOnly_Text,
                        input.LiveTargetExists ? Res.Target_SwitchToLive : null);
                }

                // A cached load error outranks the service checks but not the live-only state.
                if (input.LoadError is not null)
                {
                    return input.LoadError;
                }

                if (input.WuServiceDisabled)
                {
                    return new EmptyState(EmptyKind.WuServiceDisabled, Res.Wu_ServiceDisabled_Title,
                        Res.Wu_ServiceDisabled_Text, Res.Action_TryAgain);
                }

                // A null WuStatus counts as available, so the list shows. An unavailable status
                // uses its own reason, falling back to the generic service text.
                return input.WuStatus is { IsAvailable: false } status
                    ? new EmptyState(EmptyKind.WuUnavailable, Res.Wu_Unavailable_Title,
                        status.UnavailableReason ?? Res.Wu_ServiceUnavailable, Res.Action_TryAgain)
                    : null;

            case UmTask.History:
                // The Windows Update history view skips TargetState entirely. Only a load error,
                // or a loaded history with zero entries, produces a state; before loading it
                // returns null.
                if (input.ShowsWuHistory)
                {
                    return input.LoadError
                           ?? (!input.WuHistoryLoaded || input.WuHistoryCount != 0
                               ? null
                               : new EmptyState(EmptyKind.WuHistoryEmpty, Res.History_Empty_Title,
                                   Res.History_WuEmpty_Text));
                }

                // For the app's own history, HistoryReadStatus.Unavailable wins over the counts.
                // Otherwise it follows the Installed pattern: null until loaded, and HistoryEmpty
                // when loaded with zero entries.
                return TargetState(input) ?? input.LoadError ?? (
                    input.HistoryStatus == HistoryReadStatus.Unavailable
                        ? new EmptyState(EmptyKind.HistoryUnavailable, Res.History_Unavailable_Title,
                            Res.History_Unavailable)
                        : !input.HistoryLoaded || input.HistoryEntryCount != 0
                            ? null
                            : new EmptyState(EmptyKind.HistoryEmpty, Res.History_Empty_Title,
                                string.Format(CultureInfo.CurrentCulture, Res.History_Empty_Format,
                                    input.TargetInSentence)));

            default:
                return null;
        }
    }

    /// <summary>
    /// Map a fatal <see cref="EngineResult" /> to the resting state, by page.
    /// </summary>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="result" /> is <see langword="null" />.</exception>
    public static EmptyState? LoadError(UmTask task, EngineResult result, string targetDisplayPath,
        string targetInSentence)
    {
        ArgumentNullException.ThrowIfNull(result);

        // detail may be null, and the Combine call and the ?? fallbacks below rely on that to drop
        // or replace it.
        var detail = ItemTexts.DetailText(result.ErrorMessage, result.ErrorCode);

        // A missing target maps to TargetUnavailable on every page except WindowsUpdate. There the
        // outcome falls through to WuSearchFailed instead.
        if (result.Outcome == OperationOutcome.TargetUnavailable && task != UmTask.WindowsUpdate)
        {
            return new EmptyState(EmptyKind.TargetUnavailable, Res.Target_Unavailable_Title,
                Combine(string.Format(CultureInfo.CurrentCulture, Res.Target_Unavailable_Format, targetDisplayPath),
                    detail), Res.Action_TryAgain);
        }

        // Installed splits Busy, which shows the raw error message or a generic servicing text,
        // from every other failure, which shows formatted detail. The History state is built
        // without an action argument, unlike the others. Packages and unlisted tasks return null.
        return task switch
        {
            UmTask.Installed when result.Outcome == OperationOutcome.Busy => new EmptyState(EmptyKind.ScanBusy,
                Res.Installed_Busy_Title, result.ErrorMessage ?? Res.Servicing_Busy, Res.Action_TryAgain),
            UmTask.Installed => new EmptyState(EmptyKind.ScanFailed, Res.Installed_ScanFailed_Title,
                Combine(
                    string.Format(CultureInfo.CurrentCulture, Res.Installed_ScanFailed_Format, targetInSentence),
                    detail), Res.Action_TryAgain),
            UmTask.WindowsUpdate => new EmptyState(EmptyKind.WuSearchFailed, Res.Wu_SearchFailed_Title,
                detail ?? Res.OperationFailed, Res.Action_TryAgain),
            UmTask.History => new EmptyState(EmptyKind.HistoryUnavailable, Res.History_Unavailable_Title,
                detail ?? Res.History_Unavailable),
            _ => null
        };
    }

    /// <summary>
    /// Resolve the at-most-one secondary line for the state; null when none applies.
    /// </summary>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="input" /> is <see langword="null" />.</exception>
    public static Notice? ResolveNotice(ChromeInput input)
    {
        ArgumentNullException.ThrowIfNull(input);

        // On Finish only the transient notice can show, so the stale-mount and untrusted-data
        // warnings are suppressed there.
        if (input.Step == FlowStep.Finish)
        {
            return input.TransientNotice;
        }

        // The checks run in precedence order and the first match returns, which is why at most one
        // notice is produced. Outside Finish a stale mount outranks everything. Its use action is
        // offered only on Choose, while the release action is included on every step.
        if (!string.IsNullOrEmpty(input.FirstOrphanPath))
        {
            return new Notice(NoticeKind.StaleMount, NoticeGlyph.Warning,
                string.Format(CultureInfo.CurrentCulture, Res.Notice_StaleMount_Format, input.FirstOrphanPath),
                input.Step == FlowStep.Choose ? Res.Target_StaleMount_Use : null, Res.Target_StaleMount_Release);
        }

        // An untrusted data directory reuses the History_Unavailable text on any step but Finish,
        // unless a stale-mount notice came first.
        if (!input.DataDirectoryTrusted)
        {
            return new Notice(NoticeKind.DataUntrusted, NoticeGlyph.Warning, Res.History_Unavailable, null);
        }

        // Past this point only Choose without a transient notice remains. On other steps the
        // transient notice, possibly null, is returned. On Choose a transient notice pre-empts all
        // the target notices below.
        if (input.Step != FlowStep.Choose || input.TransientNotice is not null)
        {
            return input.TransientNotice;
        }

        // The target-derived notices below need a chosen target (non-null TargetKind), except the
        // restart check, which relies on IsLive.
        if (input.TargetKind is not null && input.TargetReadOnly)
        {
            return new Notice(NoticeKind.ReadOnly, NoticeGlyph.Info, Res.Target_ReadOnly_Note);
        }

        // RestartPending is live-only
        if (input.IsLive && input.LiveRestartPending)
        {
            return new Notice(NoticeKind.RestartPending, NoticeGlyph.Warning, Res.Notice_RestartPending,
                Res.Result_RestartNow);
        }

        // Pending packages on an offline target are reported as info with no action; the live case
        // is covered by the restart notice above.
        if (input.TargetKind is not null && !input.IsLive && input.PendingPackages)
        {
            return new Notice(NoticeKind.PendingOffline, NoticeGlyph.Info, Res.Notice_PendingOffline);
        }

        // Session mounts report image changes with an unmount action; modified foreign mounts
        // offer commit instead.
        if (input.IsSessionMount && input.ImageDirty)
        {
            return new Notice(NoticeKind.ImageChanged, NoticeGlyph.Info, Res.Notice_ImageChanged,
                Res.Target_Unmount);
        }

        if (input.IsForeignMount && input.ForeignImageModified)
        {
            return new Notice(NoticeKind.ForeignImageChanged, NoticeGlyph.Info, Res.Notice_ForeignImageChanged,
                Res.Target_CommitImage);
        }

        // This applies to the app's own history only. A read-status warning wins over the
        // volatile-history info. StartedEmpty formats in the corrupt-copy path, or an empty string
        // when it is null. Unavailable is not mapped here; ResolveEmptyState shows it as a resting
        // state.
        if (input.Task == UmTask.History && !input.ShowsWuHistory)
        {
            var text = input.HistoryStatus switch
            {
                HistoryReadStatus.RecoveredFromBackup => Res.History_Recovered,
                HistoryReadStatus.StartedEmpty => string.Format(CultureInfo.CurrentCulture,
                    Res.History_StartedEmpty, input.HistoryCorruptCopyPath ?? string.Empty),
                HistoryReadStatus.NewerSchema => Res.History_NewerSchema,
                _ => null
            };

            if (text is not null)
            {
                return new Notice(NoticeKind.HistoryStatus, NoticeGlyph.Warning, text);
            }

            if (input.HistoryVolatile)
            {
                return new Notice(NoticeKind.HistoryVolatile, NoticeGlyph.Info, Res.Notice_HistoryVolatile);
            }
        }

        // This is the lowest-priority notice: incomplete details on Installed, with a read-again
        // action.
        if (input.Task == UmTask.Installed && input.DetailsIncomplete)
        {
            return new Notice(NoticeKind.DetailsIncomplete, NoticeGlyph.Info, Res.Notice_DetailsIncomplete,
                Res.Notice_ReadAgain);
        }

        return null;
    }

    /// <summary>
    /// Resolve the result-strip status for a completed run on the task's page.
    /// </summary>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="batch" /> is <see langword="null" />.</exception>
    public static RunOutcome ResolveOutcome(UmTask task, BatchResult batch, TargetItem? target)
    {
        ArgumentNullException.ThrowIfNull(batch);

        // windowChanging marks runs that affect the running Windows: a live target or any Windows
        // Update run, even with a null target. It gates the restart line and picks the success
        // body.
        var windowChanging = target?.Kind == Shared.UpdateManager.Library.Targets.UpdateTargetKind.Live ||
                             task == UmTask.WindowsUpdate;
        // Items that are Skipped, or Cancelled because the stop came before them, are left out of
        // the attempted count. For example, 5 items with 2 skipped and 1 cancelled give
        // attempted = 2, so a Cancelled run reads "2 of 5".
        var total = batch.Items.Count;
        var succeeded = batch.SucceededCount;
        var failed = batch.FailedCount;
        var attempted = batch.Items.Count(item =>
            item.Outcome is not (ItemOutcome.Cancelled or ItemOutcome.Skipped));
        var anyAttempted = attempted > 0;
        // anyFailureShown also checks each item's IsFailure, so a failure can show even when
        // FailedCount is zero. It seeds addFailureTitle, which the blocked-run and default
        // branches below force to true.
        var anyFailureShown = failed > 0 || batch.Items.Any(item => item.IsFailure);
        // restartLine needs both a window-changing run and a reboot request from the batch; an
        // offline image whose batch requires a reboot does not get it.
        var restartLine = windowChanging && batch.RebootRequired;

        string title;
        string body;
        string style;
        var addFailureTitle = anyFailureShown;

        switch (batch.Outcome)
        {
            case OperationOutcome.Succeeded:
            case OperationOutcome.SucceededRebootRequired:
                // The success title counts succeeded items with the task's verb; History and
                // unlisted tasks use the undo wording.
                var successTitle = task switch
                {
                    UmTask.Installed => CountText.ResultRemoved(succeeded),
                    UmTask.Packages => CountText.ResultInstalled(succeeded),
                    UmTask.WindowsUpdate => CountText.ResultWuInstalled(succeeded),
                    _ => CountText.ResultUndone(succeeded)
                };

                // When a restart is due, the success title is folded into the restart body and the
                // warning brush is used. For example, three removals on a live machine that
                // require a reboot give the restart title, with the three-item removal text inside
                // the body.
                if (restartLine)
                {
                    style = "StatusWarningBackgroundBrush";
                    title = Res.Result_Restart_Title;
                    body = string.Format(CultureInfo.CurrentCulture, Res.Result_Restart_Text_Format, successTitle);
                }
                else
                {
                    style = "StatusSuccessBackgroundBrush";
                    title = successTitle;
                    // Without a restart, the body says where the change landed. It checks
                    // window-changing runs first, then session mount, then foreign mount.
                    // Everything else gets the offline text, including a null target on a
                    // non-WindowsUpdate task.
                    body = windowChanging ? Res.Result_Success_Text :
                        target?.IsSessionMount == true ? Res.Result_Image_Text :
                        target?.IsForeignMount == true ? Res.Result_ForeignImage_Text : Res.Result_Offline_Text;
                }

                break;

            // The partial title compares succeeded with the full total, skipped and cancelled
            // included; for example, 3 succeeded of 5 items reads "3 of 5".
            case OperationOutcome.PartiallySucceeded:
                style = "StatusErrorBackgroundBrush";
                title = PartialTitle(succeeded, total);
                body = Res.Result_Partial_Text;
                break;

            // NothingToDo with any failure shown matches no case here and drops to default, so it
            // reads as a failure with the error brush.
            case OperationOutcome.NothingToDo when !anyFailureShown:
                style = "StatusSuccessBackgroundBrush";
                title = Res.Result_NothingToDo_Title;
                body = Res.Result_NothingToDo_Text;
                break;

            case OperationOutcome.Cancelled:
                style = "StatusWarningBackgroundBrush";
                // The Cancelled title counts attempted rather than succeeded, so items that ran
                // and failed still count toward the stopped figure.
                title = string.Format(CultureInfo.CurrentCulture, Res.Result_Stopped_Title_Format, attempted, total);
                body = Res.Result_Stopped_Text;
                break;

            case OperationOutcome.Busy:
            case OperationOutcome.NotElevated:
            case OperationOutcome.NotSupported:
            case OperationOutcome.TargetUnavailable:
                // For run-blocking outcomes the title depends on how far the batch got. With
                // nothing attempted, the batch-level error detail is shown, or a generic failure
                // text. Some successes give the partial title, and attempts with no success give
                // the none title. All three force the failure title.
                if (!anyAttempted)
                {
                    style = "StatusErrorBackgroundBrush";
                    title = Res.Result_NotStarted_Title;
                    body = ItemTexts.DetailText(batch.ErrorMessage, batch.ErrorCode) ?? Res.OperationFailed;
                    addFailureTitle = true;
                }
                else if (succeeded > 0)
                {
                    style = "StatusErrorBackgroundBrush";
                    title = PartialTitle(succeeded, total);
                    body = Res.Result_Partial_Text;
                    addFailureTitle = true;
                }
                else
                {
                    style = "StatusErrorBackgroundBrush";
                    title = Res.Result_None_Title;
                    body = Res.Result_None_Text;
                    addFailureTitle = true;
                }

                break;

            default:
                style = "StatusErrorBackgroundBrush";
                title = Res.Result_None_Title;
                body = Res.Result_None_Text;
                addFailureTitle = true;
                break;
        }

        // The history warning is appended only when at least one item was attempted; Combine joins
        // it to the body with a space.
        if (!batch.HistoryRecorded && anyAttempted)
        {
            body = Combine(body, Res.Result_HistoryNotRecorded);
        }

        // style carries one of three brush names as a plain string, and restartLine and
        // addFailureTitle travel with the texts to the result strip.
        return new RunOutcome(task, batch, title, body, style, restartLine, addFailureTitle);
    }

    /// <summary>
    /// The "{0} of {1}" partial-result title, formatted from the resources.
    /// </summary>
    private static string PartialTitle(int succeeded, int total)
    {
        // Both the PartiallySucceeded branch and the blocked-with-successes branch use this, so
        // they show the same wording.
        return string.Format(CultureInfo.CurrentCulture, Res.Result_Partial_Title_Format, succeeded, total);
    }

    /// <summary>
    /// The target resting states shared by Installed and History — check order is the
    /// precedence (no target, then unavailable target).
    /// </summary>
    private static EmptyState? TargetState(ChromeInput input)
    {
        // With no chosen target, an empty target list gives TargetNoneFound with the other-target
        // action; otherwise the user is asked to choose.
        if (input.TargetKind is null)
        {
            return input.TargetCount == 0
                ? new EmptyState(EmptyKind.TargetNoneFound, Res.Target_NoneFound_Title, Res.Target_NoneFound_Text,
                    Res.Target_Other)
                : new EmptyState(EmptyKind.TargetChoose, Res.Target_Choose_Title, Res.Target_Choose_Text);
        }

        // An unavailable target yields to a cached load error, which both callers check next, so
        // the LoadError text wins. Otherwise the unavailable reason is appended when present.
        if (!input.TargetAvailable && input.LoadError is null)
        {
            return new EmptyState(EmptyKind.TargetUnavailable, Res.Target_Unavailable_Title,
                Combine(string.Format(CultureInfo.CurrentCulture, Res.Target_Unavailable_Format,
                    input.TargetDisplayPath), input.TargetUnavailableReason), Res.Action_TryAgain);
        }

        return null;
    }

    /// <summary>Review's target-specific note.</summary>
    private static string? TargetNote(ChromeInput input)
    {
        // A live target or no target adds no note. Otherwise session mount, foreign mount and
        // plain offline are checked in that order.
        if (input.TargetKind is null || input.IsLive)
        {
            return null;
        }

        if (input.IsSessionMount)
        {
            return Res.Review_Note_Image;
        }

        return input.IsForeignMount ? Res.Review_Note_ForeignImage : Res.Review_Note_Offline;
    }

    /// <summary>Join the non-blank fragments of a headline with one space each.</summary>
    private static string Combine(params string?[] parts)
    {
        // Null and whitespace-only fragments are dropped, so no doubled or trailing spaces appear.
        // If every part is blank, the result is an empty string.
        return string.Join(" ", parts.Where(part => !string.IsNullOrWhiteSpace(part)));
    }
}
