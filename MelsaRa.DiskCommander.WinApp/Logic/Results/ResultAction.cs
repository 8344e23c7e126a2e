namespace MelsaRa.DiskCommander.WinApp.Logic.Results;

/// <summary>Possible actions of a result document shown as its own tab.</summary>
public enum ResultAction
{
    Cancel,
    Close,
    Export
}

/// <summary>State of a result document shown as its own tab.</summary>
public enum ResultState
{
    /// <summary>
    /// Open is 0, so an unset state reads as Open.
    /// </summary>
    Open,
    Running,
    Finished,
    Cancelled,
    Failed,
    Stale,
    Cleaned
}
