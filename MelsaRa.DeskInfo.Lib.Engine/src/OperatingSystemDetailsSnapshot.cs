namespace MelsaRa.DeskInfo.Lib.Engine;

/// <summary>
/// Windows operating system details read from WMI and the file system.
/// </summary>
public sealed record OperatingSystemDetailsSnapshot
{
    /// <summary>The manufacturer of the operating system.</summary>
    public string? Manufacturer { get; init; }

    /// <summary>A description of the operating system type.</summary>
    public string? OtherTypeDescription { get; init; }

    /// <summary>The boot device.</summary>
    public string? BootDevice { get; init; }

    /// <summary>The system device.</summary>
    public string? SystemDevice { get; init; }

    /// <summary>The character locale name (RFC 4646).</summary>
    public string? LocaleName { get; init; }

    /// <summary>The HAL version, from hal.dll's file version metadata.</summary>
    public System.Version? HalVersion { get; init; }

    /// <summary>The identifier of the local time zone.</summary>
    public string? TimeZoneId { get; init; }

    /// <summary>The Windows directory.</summary>
    public string WindowsDirectory { get; init; } = string.Empty;

    /// <summary>The System32 directory.</summary>
    public string SystemDirectory { get; init; } = string.Empty;

    /// <summary>Whether hardware-enforced DEP is available.</summary>
    public bool? DataExecutionPreventionAvailable { get; init; }

    /// <summary>The page files configured on the system.</summary>
    public IReadOnlyList<PageFileInfo> PageFiles { get; init; } = Array.Empty<PageFileInfo>();
}
