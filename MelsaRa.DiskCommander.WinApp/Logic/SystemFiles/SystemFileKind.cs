namespace MelsaRa.DiskCommander.WinApp.Logic.SystemFiles;

/// <summary>
/// Category of the deletable system files of the system files report.
/// The values are persisted in settings — do not reorder.
/// </summary>
public enum SystemFileKind
{
    /// <summary>
    /// Implicit values 0 to 3. New kinds must be appended at the end.
    /// </summary>
    Temp,
    Cache,
    DriveLeftover,
    OldDownloads
}
