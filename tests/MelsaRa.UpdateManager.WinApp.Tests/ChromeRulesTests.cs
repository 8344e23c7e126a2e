using MelsaRa.Shared.UpdateManager.Library.History;
using MelsaRa.Shared.UpdateManager.Library.Results;
using MelsaRa.Shared.UpdateManager.Library.Targets;
using MelsaRa.Shared.UpdateManager.Library.WindowsUpdate;
using MelsaRa.UpdateManager.WinApp.UI.Models;
using MelsaRa.UpdateManager.WinApp.UI.Support;
using Res = MelsaRa.UpdateManager.WinApp.Properties.Resources;

namespace MelsaRa.UpdateManager.WinApp.Tests;

public class ChromeRulesTests
{
    /// <summary>
    /// Baseline input is an available live target among two, so each test changes only the fields
    /// it checks with `with`.
    /// </summary>
    private static readonly ChromeInput Live = new() { TargetKind = UpdateTargetKind.Live, TargetAvailable = true, TargetCount = 2, LiveTargetExists = true };

    [Fact]
    public void StepAction_OnTheStartPageAndInReview()
    {
        // The view keeps the start page as FlowStep.Start; the rules name it Choose.
        var remove = ChromeRules.ResolveStepAction(Live with { Task = UmTask.Installed, Step = FlowStep.Start, CheckedCount = 2 });
        // On the start page the remove action is not marked dangerous; only the review step sets
        // Danger.
        Assert.Equal(new StepAction(Res.Installed_Remove, Danger: false, Enabled: true), remove);
        // A read-only target disables removal even with items checked.
        Assert.False(ChromeRules.ResolveStepAction(Live with { Task = UmTask.Installed, CheckedCount = 2, TargetReadOnly = true }).Enabled);
        // With nothing checked the action is disabled.
        Assert.False(ChromeRules.ResolveStepAction(Live with { Task = UmTask.Installed, CheckedCount = 0 }).Enabled);

        var review = ChromeRules.ResolveStepAction(Live with { Task = UmTask.Installed, Step = FlowStep.Review, CheckedCount = 2 });
        Assert.Equal(CountText.RemoveStart(2), review.Text);
        Assert.True(review.Danger);

        // Windows Update installs only with the licence accepted where one is needed.
        var wu = Live with { Task = UmTask.WindowsUpdate, Step = FlowStep.Review, CheckedCount = 1, LicenceNeeded = true };
        Assert.False(ChromeRules.ResolveStepAction(wu).Enabled);
        Assert.True(ChromeRules.ResolveStepAction(wu with { LicenceAccepted = true }).Enabled);
        // A search needs the live target and an available service.
        Assert.False(ChromeRules.ResolveStepAction(Live with { Task = UmTask.WindowsUpdate, WuStatus = new WuStatus { IsAvailable = false } }).Enabled);
        // The finish step has no step action, whatever the task.
        Assert.Equal(StepAction.None, ChromeRules.ResolveStepAction(Live with { Step = FlowStep.Finish }));
    }

    [Fact]
    public void EmptyState_TargetProblemsComeFirst()
    {
        // No detected targets offers choosing another one; two or more asks the user to choose.
        var none = ChromeRules.ResolveEmptyState(new ChromeInput { Task = UmTask.Installed, TargetCount = 0 });
        Assert.Equal(EmptyKind.TargetNoneFound, none!.Kind);
        Assert.Equal(Res.Target_Other, none.ActionText);
        Assert.Equal(EmptyKind.TargetChoose, ChromeRules.ResolveEmptyState(new ChromeInput { Task = UmTask.Installed, TargetCount = 2 })!.Kind);
        // While targets are still being detected, no empty state is returned.
        Assert.Null(ChromeRules.ResolveEmptyState(new ChromeInput { Task = UmTask.Installed, Busy = BusyKind.DetectTargets }));

        // Loaded and empty against loaded with nothing matching the filter.
        Assert.Equal(EmptyKind.InstalledEmpty, ChromeRules.ResolveEmptyState(Live with { InstalledLoaded = true })!.Kind);
        // A total above zero with nothing shown means the filter hid every update, so showing
        // superseded ones is offered.
        var noMatch = ChromeRules.ResolveEmptyState(Live with { InstalledLoaded = true, InstalledTotalCount = 5 });
        Assert.Equal(Res.Installed_ShowSuperseded, noMatch!.ActionText);
        // With superseded updates already shown there is nothing left to offer, so the action text
        // is null.
        Assert.Null(ChromeRules.ResolveEmptyState(Live with { InstalledLoaded = true, InstalledTotalCount = 5, ShowSuperseded = true })!.ActionText);
        // Before the list has loaded, a non-zero total still gives no empty state.
        Assert.Null(ChromeRules.ResolveEmptyState(Live with { InstalledTotalCount = 5 }));

        // Windows Update needs the running Windows.
        var offline = Live with { Task = UmTask.WindowsUpdate, TargetKind = UpdateTargetKind.OfflineWindows };
        // An offline target offers switching to live, but only while a live target exists.
        Assert.Equal(Res.Target_SwitchToLive, ChromeRules.ResolveEmptyState(offline)!.ActionText);
        Assert.Null(ChromeRules.ResolveEmptyState(offline with { LiveTargetExists = false })!.ActionText);
        // The service's own reason becomes the empty-state text unchanged.
        var unavailable = ChromeRules.ResolveEmptyState(Live with { Task = UmTask.WindowsUpdate, WuStatus = new WuStatus { UnavailableReason = "Stopped by policy." } });
        Assert.Equal((EmptyKind.WuUnavailable, "Stopped by policy."), (unavailable!.Kind, unavailable.Text));
    }

    [Fact]
    public void Notice_StaleMountWinsAndPersistentNoticesWaitForTheStartPage()
    {
        // A stale mount outranks the read-only notice set in the same input.
        var stale = ChromeRules.ResolveNotice(Live with { FirstOrphanPath = "/mnt/old", TargetReadOnly = true });
        Assert.Equal(NoticeKind.StaleMount, stale!.Kind);
        Assert.Equal(Res.Target_StaleMount_Use, stale.Action1Text);
        // Outside the start page the stale-mount notice stays but loses its action.
        Assert.Null(ChromeRules.ResolveNotice(Live with { FirstOrphanPath = "/mnt/old", Step = FlowStep.Review })!.Action1Text);

        Assert.Equal(NoticeKind.ReadOnly, ChromeRules.ResolveNotice(Live with { TargetReadOnly = true })!.Kind);
        Assert.Equal(NoticeKind.RestartPending, ChromeRules.ResolveNotice(Live with { LiveRestartPending = true })!.Kind);
        // An offline target with pending packages shows PendingOffline, not the live restart
        // notice.
        Assert.Equal(NoticeKind.PendingOffline, ChromeRules.ResolveNotice(Live with { TargetKind = UpdateTargetKind.OfflineWindows, LiveRestartPending = true, PendingPackages = true })!.Kind);
        // The untrusted-data notice still shows in review, unlike the notices that wait for the
        // start page.
        Assert.Equal(NoticeKind.DataUntrusted, ChromeRules.ResolveNotice(Live with { DataDirectoryTrusted = false, Step = FlowStep.Review })!.Kind);
        Assert.Equal(NoticeKind.HistoryStatus, ChromeRules.ResolveNotice(Live with { Task = UmTask.History, HistoryStatus = HistoryReadStatus.NewerSchema, HistoryVolatile = true })!.Kind);

        var transient = new Notice(NoticeKind.Transient, NoticeGlyph.Done, "Exported.");
        // A transient notice comes back as the same instance and outranks a stale mount, even on
        // the finish step.
        Assert.Same(transient, ChromeRules.ResolveNotice(Live with { Step = FlowStep.Finish, TransientNotice = transient, FirstOrphanPath = "/mnt/old" }));
        // A pending restart is persistent, so in review no notice is shown.
        Assert.Null(ChromeRules.ResolveNotice(Live with { Step = FlowStep.Review, LiveRestartPending = true }));
    }

    /// <summary>
    /// Builds a completed Remove batch on the live target; items are named p0, p1, ... in outcome
    /// order, and cancelled feeds both stoppedEarly and cancelled.
    /// </summary>
    private static BatchResult Batch(bool reboot, bool cancelled, bool history, params ItemOutcome[] outcomes) =>
        BatchResult.Completed("b1", OperationType.Remove, UpdateTarget.Live,
            outcomes.Select((outcome, index) => new OperationItemResult { Item = "p" + index, Outcome = outcome }).ToList(),
            reboot, imageModified: false, historyRecorded: history, stoppedEarly: cancelled, cancelled, TimeSpan.Zero);

    [Fact]
    public void Outcome_RestartOnlyForTheRunningWindows()
    {
        var live = new TargetItem(UpdateTarget.Live);
        var restart = ChromeRules.ResolveOutcome(UmTask.Installed, Batch(true, false, true, ItemOutcome.Succeeded), live);
        Assert.True(restart.RestartRequired);
        Assert.Equal(Res.Result_Restart_Title, restart.BannerTitle);
        Assert.Equal(string.Format(Res.Result_Restart_Text_Format, CountText.ResultRemoved(1)), restart.BannerText);

        // The reboot flag is set, but an offline target never asks for a restart; it gets the
        // success banner with the offline text.
        var offline = ChromeRules.ResolveOutcome(UmTask.Installed, Batch(true, false, true, ItemOutcome.Succeeded), new TargetItem(new OfflineWindowsTarget("/win")));
        Assert.False(offline.RestartRequired);
        Assert.Equal((CountText.ResultRemoved(1), Res.Result_Offline_Text), (offline.BannerTitle, offline.BannerText));
        Assert.Equal("StatusSuccessBackgroundBrush", offline.BannerBrushKey);
    }

    [Fact]
    public void Outcome_StoppedRunCountsOnlyAttemptedItemsAndReportsAMissingHistory()
    {
        // One success and two skips: the stopped title gets 1 and 3, and the unrecorded history
        // adds its sentence after a space.
        var stopped = ChromeRules.ResolveOutcome(UmTask.Installed,
            Batch(false, true, false, ItemOutcome.Succeeded, ItemOutcome.Skipped, ItemOutcome.Skipped), null);
        Assert.Equal(string.Format(Res.Result_Stopped_Title_Format, 1, 3), stopped.BannerTitle);
        Assert.Equal(Res.Result_Stopped_Text + " " + Res.Result_HistoryNotRecorded, stopped.BannerText);

        // One success and one failure give the partial title with 1 and 2, and the log is offered.
        var partial = ChromeRules.ResolveOutcome(UmTask.Packages, Batch(false, false, true, ItemOutcome.Succeeded, ItemOutcome.Failed), null);
        Assert.Equal(string.Format(Res.Result_Partial_Title_Format, 1, 2), partial.BannerTitle);
        Assert.True(partial.ShowLog);

        // A run refused before starting shows the engine's message as the banner text.
        var refused = ChromeRules.ResolveOutcome(UmTask.Installed,
            BatchResult.NotStarted(OperationType.Remove, UpdateTarget.Live, OperationOutcome.NotElevated, "Run as administrator.", TimeSpan.Zero), null);
        Assert.Equal((Res.Result_NotStarted_Title, "Run as administrator."), (refused.BannerTitle, refused.BannerText));
    }

    [Fact]
    public void LoadError_ByPageAndOutcome()
    {
        // The engine message is appended after a space to the formatted path.
        var unavailable = ChromeRules.LoadError(UmTask.Installed,
            EngineResult.Rejected(OperationOutcome.TargetUnavailable, TimeSpan.Zero, "Drive removed."), "/win", "the Windows on /win");
        Assert.Equal(EmptyKind.TargetUnavailable, unavailable!.Kind);
        Assert.Equal(string.Format(Res.Target_Unavailable_Format, "/win") + " Drive removed.", unavailable.Text);

        // A busy engine maps to ScanBusy whatever the paths.
        Assert.Equal(EmptyKind.ScanBusy, ChromeRules.LoadError(UmTask.Installed, EngineResult.Rejected(OperationOutcome.Busy, TimeSpan.Zero, "Busy."), "", "")!.Kind);
        // Code 5 prints as eight hex digits, 0x00000005, after the scan-failed sentence.
        var failed = ChromeRules.LoadError(UmTask.Installed, EngineResult.Failed(TimeSpan.Zero, "DISM failed.", null, 5), "/win", "the Windows on /win");
        Assert.Equal(string.Format(Res.Installed_ScanFailed_Format, "the Windows on /win") + " " + string.Format(Res.Error_WithCode_Format, "DISM failed.", "0x00000005"), failed!.Text);
        // A failed load on the Packages page has no error state.
        Assert.Null(ChromeRules.LoadError(UmTask.Packages, EngineResult.Failed(TimeSpan.Zero), "", ""));
    }

    [Fact]
    public void ChromeInput_WritableNeedsAnAvailableTargetThatIsNotReadOnly()
    {
        // Writable needs HasTarget and no read-only flag; HasTarget needs TargetAvailable, which a
        // new ChromeInput lacks.
        Assert.True(Live.IsLive && Live.HasTarget && Live.Writable);
        Assert.False((Live with { TargetReadOnly = true }).Writable);
        Assert.False((Live with { TargetAvailable = false }).HasTarget);
        Assert.False(new ChromeInput().HasTarget);
    }
}
