/*
 * Recomposes every visible and enabled state of the update manager's controls from the view's
 * current fields: the flow step, the busy kind, the chosen target and task, and the row
 * collections. ApplyChrome reads those fields on each call and overwrites all the properties it
 * sets, so a change in state shows on screen only after it runs again. It gathers the decision
 * facts once through BuildChromeInput into a ChromeInput and hands them to ChromeRules for the
 * empty state, the notice and the step action. RowsOnScreen picks the rows whose checkboxes it
 * adjusts. FitHistorySource sizes the history source picker both from ApplyChrome and on each
 * resize of the target line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.UI;
using MelsaRa.Shared.Lib.UI.Support.Help;
using MelsaRa.Shared.UpdateManager.Library;
using MelsaRa.Shared.UpdateManager.Library.History;
using MelsaRa.Shared.UpdateManager.Library.Packages;
using MelsaRa.Shared.UpdateManager.Library.Targets;
using MelsaRa.Shared.UpdateManager.Library.WindowsUpdate;
using MelsaRa.UpdateManager.WinApp.UI.Models;
using MelsaRa.UpdateManager.WinApp.UI.Support;

namespace MelsaRa.UpdateManager.WinApp.UI.Controls;

public partial class UpdateManagerView : IUpdateManagerCallbacks
{
    /// <summary>
    /// Sets each property outright, never toggling from its old value, so calling it twice with the
    /// same state gives the same screen.
    /// </summary>
    private void ApplyChrome()
    {
        FlowStep Step = CurrentStep;
        // Any busy kind other than None counts as busy, and busy locks most of the controls below.
        bool Busy = _busy != BusyKind.None;
        bool OnStart = Step == FlowStep.Start, OnReview = Step == FlowStep.Review;
        bool OnFinish = Step == FlowStep.Finish;

        // CanMutate needs an available target that is not read-only; the null-forgiving operator
        // holds because HasTarget has already checked _target for null through short-circuiting.
        bool HasTarget = _target != null && _target.IsAvailable, CanMutate = HasTarget && !_target!.IsReadOnly;
        // A null target gives false here, because null never equals Live.
        bool OnLive = _target?.Kind == UpdateTargetKind.Live;

        // The chrome's facts, gathered once.
        ChromeInput Input = BuildChromeInput(Step);

        TaskStripHost.Visibility = Show(OnStart);
        TaskStrip.IsEnabled = !Busy;                 // one click away is the wrong blast radius mid-run
        // The help text is cleared when idle so assistive technology no longer announces the lock
        // once the run ends.
        AutomationProperties.SetHelpText(TaskStrip, Busy ? Properties.Resources.Busy_TasksLocked : string.Empty);
        SyncTaskStrip();
        Stepper.Visibility = Show(!OnStart);
        // The stepper index is the enum's integer value, so the order of FlowStep must match the
        // order of the stepper's stages.
        Stepper.CurrentIndex = (int)Step;
        // F1 follows the task — and the task only changes on the Start surface,
        // which is the one that is on screen to be asked about.
        HelpProvider.SetHelpID(this, HelpIdOf(_task));
        // The task's own header. On Start only — in the flow the Stepper says
        // where the user is.
        StartHeader.Visibility = Show(OnStart);
        // The operation's own header, in the flow.
        if (OnReview || OnFinish) ApplyFlowHeader(Step, Input);
        // ApplyFlowHeader fills the header only on Review and Finish; on Start the header is
        // collapsed, so whatever it held before is never seen.
        FlowHeader.Visibility = Show(OnReview || OnFinish);
        FlowTitle.Visibility = FlowText.Visibility
            = Show(OnReview);
        // On Review, an empty caution list collapses instead of leaving a blank band.
        CautionList.Visibility = Show(OnReview
            && CautionList.Items.Count > 0);
        FlowTargetText.Visibility = Show(OnReview || OnFinish);
        SyncTargetCombo();
        // The chained assignment gives the target combo, the other-target button and the unmount
        // button the same enabled state.
        TargetCombo.IsEnabled = OtherTargetButton.IsEnabled = UnmountButton.IsEnabled = !Busy;

        // Unmount is offered only for an image this session mounted.
        UnmountButton.Visibility = Show(_target?.IsSessionMount == true);

        // Filter the installed list.
        InstalledFilter.Visibility = Show(_task == UmTask.Installed);
        InstalledFilter.IsEnabled = !Busy;

        // Another target's history is a source among the offered ones.
        HistorySource.Visibility = Show(_task == UmTask.History && _historySources.Count > 1);
        HistorySource.IsEnabled = !Busy;
        // Runs after the unmount button's visibility is set, because the width it computes counts
        // that button only when it is visible.
        FitHistorySource();

        // On History the description is blanked while Windows Update's history or another target's
        // history is shown; otherwise ChromeRules supplies the task's text, and empty text
        // collapses the block.
        PageDescription.Text = _task == UmTask.History
            && (ShowsWuHistory || SelectedOtherHistory != null) ? string.Empty : ChromeRules.PageDescription(_task);
        PageDescription.Visibility = Show(PageDescription.Text.Length > 0);

        EmptyState? Empty = ChromeRules.ResolveEmptyState(Input);
        ApplyEmptyState(Empty);
        // A resolved empty state replaces the Start panels: each panel below requires Empty to be
        // null.
        EmptyPanel.Visibility = Show(Empty != null);

        InstalledPanel.Visibility = Show(Empty == null && OnStart && _task == UmTask.Installed);
        // For Packages exactly one of these two shows: the list when the queue has files, and the
        // drop card when it has none.
        PackagesPanel.Visibility = Show(Empty == null && OnStart && _task == UmTask.Packages && _queueRows.Count > 0);
        DropCard.Visibility = Show(Empty == null && OnStart && _task == UmTask.Packages && _queueRows.Count == 0);
        WuStartPanel.Visibility = Show(Empty == null && OnStart && _task == UmTask.WindowsUpdate);
        HistoryPanel.Visibility = Show(Empty == null && OnStart
            && _task == UmTask.History && !ShowsWuHistory);
        WuHistoryPanel.Visibility = Show(Empty == null && OnStart
            && _task == UmTask.History && ShowsWuHistory);
        ReviewPanel.Visibility = Show(!OnStart);
        ReviewSelectionBar.Visibility = Show(OnReview && CanMutate && _reviewRows.Any(row => row.IsSelectable)); // nothing the cursor could reach means nothing to select with

        // The verdict.
        ResultBanner.Visibility = Show(OnFinish);
        // Off Finish the result title is cleared through the live region, so an old verdict is not
        // left to be announced.
        if (OnFinish) ApplyResultBanner(); else LiveRegion.SetText(ResultTitle, string.Empty);

        // Accepting it is the Apply's precondition, so it is asked here, where
        // the user is making the decision — not after the download.
        LicensePanel.Visibility = Show(OnReview
            && _task == UmTask.WindowsUpdate && SelectedNeedLicence());

        LicenseConsent.IsEnabled = LicenseViewLink.IsEnabled = ShowSuperseded.IsEnabled
            = WuIncludeDrivers.IsEnabled = WuShowHidden.IsEnabled = !Busy;

        // The Windows Update start card is filled only while it is the panel on screen.
        if (OnStart && _task == UmTask.WindowsUpdate) ApplyWuStartCard();

        // Worked cases: a queued file on Start can't be toggled and its checkbox collapses; on
        // Review with a read-only target a selectable row keeps its space with a hidden checkbox;
        // on Finish every checkbox collapses.
        foreach (IOperationRow Row in RowsOnScreen())
        {
            bool QueueFile = OnStart && Row is PackageFileRow;
            // Installed rows expand only on Start, where they are the task's list rather than
            // review items.
            if (Row is InstalledUpdateRow Installed) Installed.CanExpand = OnStart;
            Row.CanToggle = !Busy && Row.IsSelectable && (OnStart || OnReview) && CanMutate && !QueueFile;
            Row.CheckBoxVisibility = OnFinish || QueueFile ? Visibility.Collapsed
                : Row.IsSelectable && CanMutate ? Visibility.Visible : Visibility.Hidden;
        }

        // A run can be undone now only when it is undoable, the view is idle, the target is
        // mutable and the history is not Unavailable; with no history view the status is null,
        // which does not block it.
        foreach (HistoryRunRow Run in _historyRuns)
            Run.CanUndoNow = Run.CanUndo && !Busy && CanMutate
                             && _historyView?.Status != HistoryReadStatus.Unavailable;

        foreach (AvailableUpdateRow Row in _wuRows)
        {
            // Mandatory updates keep the hide action visible but disabled, because ShowHideAction
            // ignores IsMandatory while CanHide does not.
            Row.CanHide = OnReview && !Busy && !Row.IsMandatory;
            Row.ShowHideAction = OnReview && !Busy;
        }
        // Files leave the queue only on Start and while idle.
        foreach (PackageFileRow Row in _queueRows) { Row.CanRemoveFromQueue = OnStart && !Busy; Row.IsQueueView = OnStart; }

        UpdateSelectionBars(Step, Busy, CanMutate);

        // The notice the rules resolve.
        ApplyNotice(ChromeRules.ResolveNotice(Input));

        // Hidden rather than collapsed, so the status text and the progress bar keep their layout
        // space when idle.
        StatusText.Visibility = Progress.Visibility = Busy ? Visibility.Visible : Visibility.Hidden;
        BackButton.Visibility = Show(OnReview && !Busy);
        ExportButton.Visibility = Show(OnStart && (_task == UmTask.Installed || (_task == UmTask.History && !ShowsWuHistory)));
        RefreshButton.Visibility = Show(OnStart && (_task == UmTask.Installed || _task == UmTask.History));
        // Installed needs a loaded list; otherwise History needs at least one entry, and a null
        // history view makes the lifted comparison false.
        ExportButton.IsEnabled = !Busy && HasTarget
                                 && (_task == UmTask.Installed
                                     ? _installedList != null
                                     : _historyView?.Entries.Count > 0);
        RefreshButton.IsEnabled = !Busy && HasTarget;
        AddFilesButton.Visibility = AddFolderButton.Visibility = Show(OnStart && _task == UmTask.Packages);
        AddFilesButton.IsEnabled = AddFolderButton.IsEnabled = !Busy;
        ClearListButton.Visibility = Show(OnStart && _task == UmTask.Packages && _queueRows.Count > 0);
        ClearListButton.IsEnabled = !Busy;

        ShowLogButton.Visibility = Show(OnFinish && _lastOutcome?.ShowLog == true);
        ShowLogButton.IsEnabled = !Busy;

        // One verb, one place. On Start it states what the run will do; on the
        // Review step its consequence.
        StepAction Action = ChromeRules.ResolveStepAction(Input);
        // A null text hides both buttons; Danger decides which of the two carries the verb, and
        // both always get the same content.
        ActionButton.Visibility = Show(Action.Text != null && !Action.Danger);
        DangerButton.Visibility = Show(Action.Text != null && Action.Danger);
        DangerButton.Content = ActionButton.Content = Action.Text;
        ActionButton.IsEnabled = DangerButton.IsEnabled = !Busy && Action.Enabled;

        // Only a live target offers a restart; an offline target's finish shows the Finish button
        // even when the outcome requires a restart.
        bool Restart = OnFinish && _lastOutcome?.RestartRequired == true && OnLive;
        FinishButton.Visibility = Show(OnFinish && !Restart);
        RestartNowButton.Visibility = RestartLaterButton.Visibility = Show(Restart);
        RestartNowButton.IsEnabled = RestartLaterButton.IsEnabled = FinishButton.IsEnabled = !Busy;

        // Cancel shows only for busy kinds that BusyKinds reports as cancellable.
        CancelButton.Visibility = Show(Busy && BusyKinds.IsCancellable(_busy));
        CancelButton.IsEnabled = !_cancelRequested;   // one request is served
        CancelButton.Content = _cancelRequested ? Properties.Resources.Busy_Cancelling : MelsaRa.Shared.Lib.UI.Properties.Resources.Button_Cancel;

        // Stop ends the run after the current item.
        StopButton.Visibility = Show(Busy && BusyKinds.IsStoppable(_busy));
        // Stop is disabled once it has been requested or when no item follows the current one.
        StopButton.IsEnabled = !_stopRequested && _runHasMoreItems;
        StopButton.Content = _stopRequested ? Properties.Resources.Busy_Stopping : Properties.Resources.Busy_StopAfterCurrent;
        // The tooltip appears only in the second case, when Stop is disabled because the current
        // item is the run's last.
        StopButton.ToolTip = _stopRequested || _runHasMoreItems ? null : Properties.Resources.Busy_StopAfterCurrent_Tip;
    }

    /// <summary>
    /// False collapses the element, so it takes no layout space.
    /// </summary>
    private static Visibility Show(bool visible) => visible ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// F1 follows the task. Each task names its own topic.
    /// </summary>
    private static int HelpIdOf(UmTask task) => task switch
    {
        UmTask.Packages => 202,
        UmTask.WindowsUpdate => 203,
        UmTask.History => 204,
        _ => 201,
    };

    /// <summary>
    /// What is on screen of the list in front of the user: not the review list
    /// during Start, the task list during the Review step.
    /// </summary>
    private IEnumerable<IOperationRow> RowsOnScreen() => CurrentStep switch
    {
        FlowStep.Start => _task switch { UmTask.Installed => _installedRows, UmTask.Packages => _queueRows, _ => [] },
        _ => _reviewRows,
    };

    /// <summary>Widen or narrow the source control as the target line's width allows.</summary>
    private void TargetLine_SizeChanged(object sender, SizeChangedEventArgs e) => FitHistorySource();

    /// <summary>
    /// The source control takes what the row has that the label, the picker and
    /// the unmount do not need — remainder, not half — never narrower than 180
    /// nor wider than 360.
    /// </summary>
    private void FitHistorySource()
    {
        // Before the first layout ActualWidth is 0; computing then would clamp a negative
        // remainder up to 180 for nothing.
        if (TargetLine.ActualWidth <= 0) return;

        // The width already taken: the label, the other-target button, the unmount button only
        // when visible, column 1's minimum and the picker's own horizontal margins.
        double Used = TargetLabel.DesiredSize.Width + OtherTargetButton.DesiredSize.Width
            + (UnmountButton.Visibility == Visibility.Visible ? UnmountButton.DesiredSize.Width : 0)
            + TargetLine.ColumnDefinitions[1].MinWidth + HistorySource.Margin.Left + HistorySource.Margin.Right;
        // For example, a 900-wide line with 400 used gives 500, clamped to 360; a 600-wide line
        // with 450 used gives 150, raised to 180.
        double Share = Math.Clamp(Math.Floor(TargetLine.ActualWidth - Used), 180, 360);
        // Writing only on a change of a whole unit or more avoids a new layout pass for sub-pixel
        // differences between resizes.
        if (Math.Abs(HistorySource.MaxWidth - Share) >= 1) HistorySource.MaxWidth = Share;
    }

    // --- Chrome input — facts gathered once per recomposition -----

    /// <summary>Windows Update's history is offered on the live system only.</summary>
    private bool ShowsWuHistory => _target?.Kind == UpdateTargetKind.Live
                                   && (HistorySource.SelectedItem as HistorySourceItem)?.Kind == HistorySourceKind.WindowsUpdate;

    /// <summary>
    /// Null when nothing is selected, when the item is not a HistorySourceItem, or when it names no
    /// other target.
    /// </summary>
    private HistoryTargetSummary? SelectedOtherHistory
        => (HistorySource.SelectedItem as HistorySourceItem)?.Other;

    /// <summary>
    /// The facts the Chrome Rules decide from, gathered in one place so the
    /// rules never reach into this view.
    /// </summary>
    private ChromeInput BuildChromeInput(FlowStep step)
    {
        // Reads _target once so every fact below describes the same target.
        TargetItem? Target = _target;
        bool OnLive = Target?.Kind == UpdateTargetKind.Live;
        bool CanMutate = Target != null && Target.IsAvailable && !Target.IsReadOnly;
        // Pending installs count whether the list itself reports a pending restart or any
        // installed row is pending; the result feeds LiveRestartPending on live targets and
        // PendingPackages offline.
        bool LbpPending = _installedList?.RestartPending == true
                          || _installedRows.Any(row => row.Update.IsPending);

        // On Start nothing is chosen yet; in the flow the chosen rows are the checked review rows
        // that are also selectable.
        List<IOperationRow> ChosenRows = step == FlowStep.Start ? []
            : _reviewRows.Where(row => row.IsChecked && row.IsSelectable).ToList();
        // On Start only the Installed task counts checked selectable rows, and every other Start
        // task counts 0; in the flow the count is the chosen rows, so 5 checked review rows of
        // which 2 are not selectable give 3.
        int CheckedCount = step == FlowStep.Start
            ? _task == UmTask.Installed ? _installedRows.Count(row => row.IsChecked && row.IsSelectable) : 0
            : ChosenRows.Count;
        // Counted from the review rows on every step, including Start.
        int SelectableCount = _reviewRows.Count(row => row.IsSelectable);

        // The batch matching the plan's BatchId, or null when there is no plan, no history view or
        // no matching batch.
        BatchSummary? RollbackBatch = _plan == null ? null
            : _historyView?.Batches.FirstOrDefault(batch => batch.BatchId == _plan.BatchId);

        // Notes on a few values: WuResultCount uses the review rows past Start on Windows Update
        // and the Windows Update rows otherwise; ReviewSelectableCount drops to 0 on an immutable
        // target unless the task is Windows Update; DataDirectoryTrusted falls back to true when
        // no environment is known; UndoBatchStarted formats the batch start in local time with the
        // current culture's general short pattern.
        return new ChromeInput
        {
            Task = _task, Step = step, Busy = _busy,

            TargetKind = Target?.Kind,
            TargetAvailable = Target?.IsAvailable == true,
            TargetReadOnly = Target?.IsReadOnly == true,
            TargetInSentence = Target?.InSentenceName ?? string.Empty,
            TargetDisplayPath = Target?.Target.DisplayPath ?? string.Empty,
            TargetUnavailableReason = Target?.UnavailableReason,

            IsSessionMount = Target?.IsSessionMount == true,
            IsForeignMount = Target?.IsForeignMount == true,
            IsVhd = Target?.IsVhd == true,
            LiveTargetExists = _targets.Any(item => item.IsLive),
            IsWindowsPE = _environment?.IsWindowsPE == true,
            TargetCount = _targets.Count,

            InstalledLoaded = _installedLoaded,
            InstalledTotalCount = _installedRows.Count,
            InstalledVisibleCount = _installedRows.Count(MatchesInstalledFilter),
            ShowSuperseded = ShowSuperseded.IsChecked == true,
            QueueCount = _queueRows.Count,
            CheckedCount = CheckedCount,

            LoadError = _loadErrors.GetValueOrDefault(_task),
            WuStatus = _wuStatus,
            WuServiceDisabled = OnLive && _environment?.WindowsUpdateAvailable == false,
            WuResultCount = _task == UmTask.WindowsUpdate && step != FlowStep.Start
                ? _reviewRows.Count : _wuRows.Count,

            ShowsWuHistory = ShowsWuHistory,
            HistoryLoaded = _historyView != null,
            HistoryEntryCount = _historyView?.Entries.Count ?? 0,
            WuHistoryLoaded = _wuHistoryLoaded,
            WuHistoryCount = _wuHistory.Count,
            HistoryStatus = _historyView?.Status,
            HistoryCorruptCopyPath = _historyView?.CorruptCopyPath,
            HistoryVolatile = _environment?.HistoryIsVolatile == true,
            DataDirectoryTrusted = _environment?.IsDataDirectoryTrusted ?? true,
            FirstOrphanPath = FirstOrphan()?.MountPath,

            LiveRestartPending = OnLive && (_liveRestart?.IsRestartPending == true || LbpPending),
            PendingPackages = !OnLive && LbpPending,   // offline packages register when the image next boots
            ImageDirty = Target?.IsSessionMount == true && _modifiedMounts.Contains(Target.Target.Key),
            ForeignImageModified = Target?.IsForeignMount == true && _modifiedMounts.Contains(Target.Target.Key),

            DetailsIncomplete = _detailsIncomplete,
            TransientNotice = _transientNotice,
            ReviewHasRemovalSteps = _reviewRows.OfType<UndoItemRow>().Any(row => row.IsChecked && row.IsRemoval),
            ReviewSelectableCount = CanMutate || _task == UmTask.WindowsUpdate ? SelectableCount : 0,
            InstallOrderHint = _installOrderHint,
            UndoBatchStarted = RollbackBatch?.StartedUtc.ToLocalTime().DateTime.ToString("g", System.Globalization.CultureInfo.CurrentCulture),
            LicenceNeeded = SelectedNeedLicence(),
            LicenceAccepted = LicenseConsent.IsChecked == true,
            ServicingBusy = OnLive && _wuStatus?.InstallerBusy == true,
            SelectionHasSecurityUpdates = ChosenRows.OfType<InstalledUpdateRow>().Any(row => row.IsSecurityRelevant),
            SelectionHasCumulativeUpdates = ChosenRows.OfType<InstalledUpdateRow>().Any(row => row.IsCumulative),
        };
    }
}
