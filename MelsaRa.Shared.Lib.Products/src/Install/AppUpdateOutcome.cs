namespace MelsaRa.Shared.Lib.Install;

/// <summary>What the last update check of <see cref="AppUpdater"/> found.</summary>
public enum AppUpdateOutcome
{
    /// <summary>No check has run yet.</summary>
    NotVerified,
    /// <summary>The running version is the newest the feed offers.</summary>
    AlreadyCurrent,
    /// <summary>A newer version is offered, but its download did not complete; the next check tries again.</summary>
    AvailableNotReady,
    /// <summary>A newer version is downloaded, verified and staged: it can be installed.</summary>
    ReadyToInstall,
    /// <summary>A newer version is offered, but this copy cannot replace itself: it must be installed by hand.</summary>
    ManualUpdateRequired,
    /// <summary>The feed could not be reached.</summary>
    CheckFailed,
    /// <summary>The feed's answer is unreadable or not for this product.</summary>
    FeedInvalid,
    /// <summary>The download did not match the feed, or the staged version could not be started.</summary>
    UpdateFailed,
    /// <summary>The feed says another product replaces this one: no further updates.</summary>
    Superseded,
    UpToDate = AlreadyCurrent
}

/// <summary>What <see cref="AppUpdater"/> is doing.</summary>
public enum AppUpdateState
{
    Idle,
    Checking,
    Downloading,
    /// <summary>A verified newer version waits in the staging directory.</summary>
    Staged
}
