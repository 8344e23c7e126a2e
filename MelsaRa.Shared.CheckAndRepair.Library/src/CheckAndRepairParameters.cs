namespace MelsaRa.Shared.CheckAndRepair.Library;

/// <summary>
/// What the checks run against. Without <see cref="OfflineWindowsRoot"/> they run against the
/// running Windows.
/// </summary>
public sealed class CheckAndRepairParameters
{
    /// <summary>The name the engine's questions and messages carry as their title.</summary>
    public string ProductName { get; set; } = string.Empty;

    public int HelpID { get; set; }

    /// <summary>The root of the offline installation (the folder that holds its Windows folder), or null.</summary>
    public string? OfflineWindowsRoot { get; set; }

    /// <summary>The file system of the offline installation's volume (NTFS, FAT32, ReFS, ...).</summary>
    public string? FileSystemType { get; set; }

    /// <summary>The offline installation's drive ("D:"); null when its root is no drive.</summary>
    public string? TargetDrive { get; set; }
}

/// <summary>The engine's settings, set by the application before the engine runs.</summary>
public static class Globals
{
    public static CheckAndRepairParameters? CheckAndRepairParameters { get; set; }
}
