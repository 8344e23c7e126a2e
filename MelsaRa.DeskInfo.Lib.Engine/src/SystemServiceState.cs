namespace MelsaRa.DeskInfo.Lib.Engine;

/// <summary>
/// The state of a service or driver; the humanized member names match the SCM state text that
/// Win32_Service.State reports ("Start Pending", "Running", ...).
/// </summary>
public enum SystemServiceState
{
    Stopped,
    StartPending,
    StopPending,
    Running,
    ContinuePending,
    PausePending,
    Paused,
    Unknown,
}
