namespace MelsaRa.DeskInfo.Lib.Engine;

/// <summary>
/// The version and edition of Windows, built once by <see cref="OperatingSystemProvider"/>.
/// </summary>
public sealed record OperatingSystemSnapshot
{
    /// <summary>The major version; 0 when unknown.</summary>
    public int Major { get; init; }

    public int Minor { get; init; }

    public int Build { get; init; }

    /// <summary>The update build revision; 0 when unknown.</summary>
    public int Ubr { get; init; }

    public WindowsVersion Version { get; init; }

    public string? ProductName { get; init; }

    /// <summary>The raw <c>EditionID</c> registry value ("Professional", "Core", ...).</summary>
    public string? EditionId { get; init; }

    public WindowsEdition Edition { get; init; }

    public string? Codename { get; init; }

    /// <summary>The display version ("22H2") or release id ("1909").</summary>
    public string? ReleaseId { get; init; }

    public DateTime? InstallDate { get; init; }

    public ProcessorBitness ProcessorBitness { get; init; }

    public ProcessorArchitecture ProcessorArchitecture { get; init; }

    /// <summary><c>null</c> when the product type could not be read.</summary>
    public bool? IsWindowsServer { get; init; }

    public bool IsRunningEmulatedOnArm { get; init; }

    public bool Is64BitOperatingSystem { get; init; }
}
