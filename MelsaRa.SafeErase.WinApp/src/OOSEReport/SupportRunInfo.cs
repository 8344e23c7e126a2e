namespace MelsaRa.SafeErase.WinApp.OOSEReport;

/// <summary>How a run of a support case ended.</summary>
public enum SupportRunStatus
{
    Success,
    Warning,
    Failed,
    Cancelled,
}

/// <summary>Where the logs of the run are.</summary>
public enum SupportLogLocation
{
    None,
    Target,
    RamDisk,
}

/// <summary>What happened to a disk of the run.</summary>
public enum SupportDiskResult
{
    Erased,
    Failed,
    NotReached,
}

/// <summary>A disk of the run.</summary>
public sealed record SupportDisk(int DiskId, string Name, long Size, string Bus, bool IsSsd, SupportDiskResult Result, uint ErrorCode);

/// <summary>An error of the run; <see cref="DiskId"/> is -1 for one that belongs to no disk.</summary>
public sealed record SupportError(int DiskId, uint Code, string Message);

/// <summary>The facts of a total-erase run that its support code carries.</summary>
public sealed class SupportRunInfo
{
    public string Product { get; init; } = string.Empty;

    public string Version { get; init; } = string.Empty;

    public string Edition { get; init; } = string.Empty;

    /// <summary>"FM" (Fortress mode), "PE" (ValnoLio) or null for Windows.</summary>
    public string? Environment { get; init; }

    public DateTime Start { get; init; }

    public TimeSpan Duration { get; init; }

    public string Method { get; init; } = string.Empty;

    public SupportRunStatus Status { get; init; }

    public int ErrorCount { get; init; }

    public SupportLogLocation Logs { get; init; }

    public IReadOnlyList<SupportDisk> Disks { get; init; } = [];

    /// <summary>The newest errors, oldest first.</summary>
    public IReadOnlyList<SupportError> Errors { get; init; } = [];
}
