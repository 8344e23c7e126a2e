namespace MelsaRa.DiskCommander.WinApp.Logic;

/// <summary>
/// How a file restore resolves a conflict with a file that already exists at the
/// destination (a new version, or an unrelated file).
/// </summary>
public enum RestoreConflict
{
    /// <summary>
    /// KeepBoth is 0, so an unset choice keeps both files.
    /// </summary>
    KeepBoth,
    Replace,
    Skip
}
