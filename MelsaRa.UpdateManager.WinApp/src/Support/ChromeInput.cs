using MelsaRa.Shared.UpdateManager.Library.Targets;
using MelsaRa.Shared.UpdateManager.Library.WindowsUpdate;
using MelsaRa.Shared.UpdateManager.Library.History;
using MelsaRa.UpdateManager.WinApp.UI.Models;

namespace MelsaRa.UpdateManager.WinApp.UI.Support;

/// <summary>
/// Everything the window chrome needs, in one immutable record. It exists so the chrome
/// styling (<see cref="StepChrome.Styles"/>) is a pure function of this record and can be tested
/// against a synthetic sequence of them: the styling method otherwise reads a few dozen window
/// fields, and a test could reach those only by driving the real window.
/// 
/// Build one with <see cref="StepChrome.Capture"/>.
/// </summary>
internal sealed record ChromeInput
{
    /// <summary>
    /// Record equality compares every field, so two captures of an unchanged window are equal.
    /// Fields left unset keep the default for their type: zero for counts and enums, false for
    /// flags, null for strings without an initializer.
    /// </summary>
    public UmTask Task { get; init; }
    public FlowStep Step { get; init; }
    public BusyKind Busy { get; init; }

    public UpdateTargetKind? TargetKind { get; init; }
    public bool TargetAvailable { get; init; }
    public bool TargetReadOnly { get; init; }
    /// <summary>
    /// Starts empty rather than null, so sentence building can splice it in without a null check.
    /// TargetUnavailableReason below has no such default.
    /// </summary>
    public string TargetInSentence { get; init; } = string.Empty;
    public string TargetDisplayPath { get; init; } = string.Empty;
    /// <summary>
    /// Null unless Capture sets it. Read it only when TargetAvailable is false.
    /// </summary>
    public string TargetUnavailableReason { get; init; }
    public bool IsSessionMount { get; init; }
    public bool IsForeignMount { get; init; }
    public bool IsVhd { get; init; }
    public bool LiveTargetExists { get; init; }
    public bool IsWindowsPE { get; init; }
    /// <summary>
    /// Kept apart from TargetKind, because a count of zero and an unset kind are separate facts.
    /// </summary>
    public int TargetCount { get; init; }

    // worklist state
    public bool InstalledLoaded { get; init; }
    /// <summary>
    /// Zero both before loading and for an empty list, so InstalledLoaded alone tells the two
    /// apart.
    /// </summary>
    public int InstalledTotalCount { get; init; }
    public int InstalledVisibleCount { get; init; }
    public bool ShowSuperseded { get; init; }
    public int QueueCount { get; init; }
    public int CheckedCount { get; init; }
    public EmptyState LoadError { get; init; }
    public WuStatus WuStatus { get; init; }
    // The Windows Update service is disabled or unavailable, which the window surfaces rather
    // than invents an empty result list.
    public bool WuServiceDisabled { get; init; }
    // How many results that lookup produced: zero is a wait-style message, not "the next
    // wizard button is available".
    public int WuResultCount { get; init; }

    // History.
    // History tasks have their own health surface, so installed-list health cannot make a History
    // check or close action unavailable.
    public bool ShowsWuHistory { get; init; }
    // True once the log has loaded cleanly (empty counts). Backs the truthful WinPE-parity
    // line ("1 change(s) recorded on this <target>") rather than the generic "loading": a
    // loaded-empty log says so instead of reading as still-in-flight.
    public bool HistoryLoaded { get; init; }
    /// <summary>
    /// As with the installed counts, zero here is ambiguous without HistoryLoaded.
    /// </summary>
    public int HistoryEntryCount { get; init; }
    // The WU COM delivery audit, fetched once per target like WinPE's WU event log. Distinct from
    // the ops log: its wait copy is WU-specific and its undo line is "entry" wording.
    public bool WuHistoryLoaded { get; init; }
    /// <summary>
    /// Zero is ambiguous in the same way; WuHistoryLoaded settles it.
    /// </summary>
    public int WuHistoryCount { get; init; }
    // The log read status and the corrupt-copy path, resolved once by StepChrome since both
    // the record's wait text and the status band need them.
    public HistoryReadStatus? HistoryStatus { get; init; }
    /// <summary>
    /// Null when no corrupt copy was recorded. Its meaning comes together with HistoryStatus.
    /// </summary>
    public string HistoryCorruptCopyPath { get; init; }
    // Whether the History decision is volatile live/WinPE evidence (runtime op log). Drives the
    // history status band's volatile line and the WinPE banner on this step.
    public bool HistoryVolatile { get; init; }
    // The data folder passed the trust check. A single bool, because an untrusted
    // folder fails all of its files together.
    public bool DataDirectoryTrusted { get; init; } = true;
    // An orphaned staging batch present but not yet opened (so its verdict and image sources
    // are not yet known). StepChrome computes it from the orphan batch list per target.
    public string FirstOrphanPath { get; init; }
    // Decision-bearing state a finished batch should protect.
    public bool LiveRestartPending { get; init; }
    /// <summary>
    /// Set together with LiveRestartPending as the state a finished batch should protect.
    /// </summary>
    public bool PendingPackages { get; init; }
    // A prior change dirtied the selected target. Only then does the bit that disables both
    // Windows Update servicing actions mean something the window should adapt to.
    public bool ImageDirty { get; init; }
    public bool ForeignImageModified { get; init; }
    // A <see cref="ItemsStageScan"/> ended incomplete. StepChrome sets it for every path item
    // that reports one — the <c>StageMayBeIncomplete</c> flag is the type's documented reader
    // contract — and the chrome never infers it by repeating the scan's traversal.
    public bool DetailsIncomplete { get; init; }
    public Notice TransientNotice { get; init; }
    // Groups that matter on removal rather than install (SSU, version step-starts): on
    // History the raw InstallOrder look-alike is wrong — removal runs reversed, so the
    // order words must track the sink's answer (below), or History reads "ready for a safe
    // install" over a window whose removal will refuse those bits.
    public bool ReviewHasRemovalSteps { get; init; }
    // How many groups the intent holds now. "Review the changes below" is the one honest
    // promise when the step has already shown the change list; with nothing left to review
    // the hint promises a select we cannot surface and the fallback is honest. Mirrors the
    // denominator the button label uses
    public int ReviewSelectableCount { get; init; }
    // At least one queued group with installer-ordering starts (a byte-parsed SSU): drives the
    // intent hint. A real property of the current queue (persists across select-all/none resets
    // and toggles back); harmless for cumulative multi-select. Computed per target in StepChrome.
    public bool InstallOrderHint { get; init; }
    // The LIVE undo log's batch number (a "dism.log.<n>" seen by the live process-tree census,
    // named by that census rather than by enumerating the log directory), or
    // null when no live batch is open. Computed per target in StepChrome.
    public string UndoBatchStarted { get; init; }

    // licence-field continuity: a batch never proceeds without the licence — back navigation must not
    // remove the field.
    public bool LicenceNeeded { get; init; }
    /// <summary>
    /// Kept next to LicenceNeeded, because the pair decides whether the licence field must stay on
    /// screen.
    /// </summary>
    public bool LicenceAccepted { get; init; }
    // A live-target servicing action is running, so an image read here would be
    // transiently wrong rather than from the last completed batch
    public bool ServicingBusy { get; init; }
    // Pre-batch posture context for StepChrome's HintText: which pre-dispositions the current
    // Review/Start selection carries (a Security or cumulative item). Both false outside the
    // change phase. Live-only conditioning lives in StepChrome.
    public bool SelectionHasSecurityUpdates { get; init; }
    /// <summary>
    /// Like SelectionHasSecurityUpdates, false outside the change phase. A false value here does
    /// not mean the queue holds no cumulative items.
    /// </summary>
    public bool SelectionHasCumulativeUpdates { get; init; }

    // ---- captured predicates ----
    // These read only this record's own fields, so they cost nothing to capture and let
    // every chrome owner decide over the same snapshot.
    public bool IsLive => TargetKind is UpdateTargetKind.Live;
    /// <summary>
    /// A target whose kind is known but which is unavailable counts as no target here, so every
    /// predicate built on this one sees it as absent.
    /// </summary>
    public bool HasTarget => TargetKind is not null && TargetAvailable;
    /// <summary>
    /// Implies HasTarget. A read-only or unavailable target is never writable, so no separate
    /// availability check is needed alongside this one.
    /// </summary>
    public bool Writable => HasTarget && !TargetReadOnly;
}
