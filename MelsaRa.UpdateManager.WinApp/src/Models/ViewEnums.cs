using System.ComponentModel;
using System.Windows;

namespace MelsaRa.UpdateManager.WinApp.UI.Models;

/// <summary>The four tasks of the view, numbered in the order of the task strip (0 to 3).</summary>
public enum UmTask
{
    Installed,
    Packages,
    WindowsUpdate,
    History
}

/// <summary>
/// The step of a task's flow, which is also the index into the step indicator: the start page,
/// the review of the selection, the finish page. The code names the start page by its task's own
/// word (Choose, Discover, Select, Source, Targets); those are the same step.
/// </summary>
public enum FlowStep
{
    Start,
    Review,
    Finish,

    Choose = Start,
    Discover = Start,
    Select = Start,
    Source = Start,
    Targets = Start
}

/// <summary>The work the view is busy with; None when idle.</summary>
public enum BusyKind
{
    None,
    DetectTargets,
    ReadImageInfo,
    Mount,
    ReMount,
    Unmount,
    Commit,
    Imaging,
    Scan,
    Collect,
    Check,
    Install,
    Remove,
    Undo,
    PrepareUndo,
    LoadHistory,
    WuSearch,
    WuDownload,
    WuInstall,
    WuHide,
    WuHistory,
    Cleanup,
    Repair,

    // The removal of updates, under the name the step texts use.
    Uninstall = Remove
}

/// <summary>The colour a row's state is drawn in.</summary>
public enum StateTone
{
    Neutral,
    Running,
    Success,
    Pending,
    Error
}

/// <summary>
/// Where a row stands in the running operation. Several names stand for one state, as the callers
/// write them: a waiting row is queued and not started, a running row is installing, a success
/// that waits for a restart (live) or for the image's next start (offline) is written both ways,
/// and an item found in place is already installed.
/// </summary>
public enum OperationItemState
{
    None,
    Waiting,
    Running,
    Downloading,
    Downloaded,
    Succeeded,
    SucceededPendingRestart,
    SucceededPendingStart,
    AlreadyInstalled,
    NotPresent,
    NotApplicable,
    NotRemovable,
    Declined,
    Skipped,
    Cancelled,
    Failed,

    Queued = Waiting,
    NotStarted = Waiting,
    Installing = Running,
    SucceededRebootRequired = SucceededPendingRestart,
    SucceededServicingChanged = SucceededPendingStart,
    AlreadyPresent = AlreadyInstalled
}

/// <summary>What a notice line is about; it decides what its actions do.</summary>
public enum NoticeKind
{
    Transient,
    StaleMount,
    DataUntrusted,
    ReadOnly,
    RestartPending,
    PendingOffline,
    ImageChanged,
    ForeignImageChanged,
    HistoryStatus,
    HistoryVolatile,
    DetailsIncomplete
}

/// <summary>The glyph in front of a notice.</summary>
public enum NoticeGlyph
{
    Info,
    Warning,
    Done
}

/// <summary>Which resting state the center of the page shows; it decides what its action does.</summary>
public enum EmptyKind
{
    TargetChoose,
    TargetNoneFound,
    TargetUnavailable,
    InstalledEmpty,
    InstalledNoMatch,
    ScanBusy,
    ScanFailed,
    WuLiveOnly,
    WuServiceDisabled,
    WuUnavailable,
    WuSearchFailed,
    WuHistoryEmpty,
    HistoryEmpty,
    HistoryUnavailable
}

/// <summary>How far the applicability check of a queued package file is.</summary>
public enum PackageCheckState
{
    NotChecked,
    Checking,
    Checked
}

/// <summary>The kind of target chosen in the target dialog (the index of its path box).</summary>
public enum TargetRequestKind
{
    OfflineRoot,
    MountedFolder,
    ImageFile
}

/// <summary>
/// A source of the History page: the target's own log, Windows Update's history or another
/// target's log. The preview names the own log WinSxS and Windows Update's WUpdate.
/// </summary>
public enum HistorySourceKind
{
    Own,
    WindowsUpdate,
    Other,

    WinSxS = Own,
    WUpdate = WindowsUpdate
}

/// <summary>The view's answer when the window is about to close.</summary>
public enum CloseDecision
{
    /// <summary>Close now.</summary>
    Proceed,
    /// <summary>Keep the window open.</summary>
    Stay,
    /// <summary>Close once the running work (and the session mount's unmount) has ended.</summary>
    CloseWhenIdle,

    CloseNow = Proceed
}

/// <summary>A row that takes part in an operation: it can be ticked and shows its state.</summary>
internal interface IOperationRow : INotifyPropertyChanged
{
    string ItemKey { get; }

    string Title { get; }

    string KbNumber { get; }

    bool IsSelectable { get; }

    bool IsChecked { get; set; }

    bool CanToggle { get; set; }

    Visibility CheckBoxVisibility { get; set; }

    OperationItemState OpState { get; set; }

    string OpDetailText { get; set; }
}
