/*
 * Immutable record of machine, firmware, TPM, memory and CPU facts, set only through initializers;
 * as a record it compares by value across every property.
 */
namespace MelsaRa.DeskInfo.Lib.Engine;

public sealed record HardwareSnapshot
{
    public string? SystemManufacturer { get; init; }

    public string? SystemModel { get; init; }

    public string? SystemSerialNumber { get; init; }

    public string? MotherboardManufacturer { get; init; }

    public string? MotherboardModel { get; init; }

    public string? BiosVersion { get; init; }

    public DateTime? BiosReleaseDate { get; init; }

    /// <summary>
    /// Independent of BiosReleaseDate, so either can be set without the other.
    /// </summary>
    public string? BiosReleaseDateRaw { get; init; }

    public bool? SecureBootEnabled { get; init; }

    public string? TpmSpecVersion { get; init; }

    public string? TpmSpecVersionRaw { get; init; }

    public ulong? PageFileBytes { get; init; }

    /// <summary>
    /// Non-nullable, so an unset count reads as zero rather than null.
    /// </summary>
    public int CpuCoreCount { get; init; }

    public string? CpuName { get; init; }

    public ulong? TotalPhysicalMemoryBytes { get; init; }

    /// <summary>
    /// These enum members fall back to their zero value when not initialized.
    /// </summary>
    public ProcessorArchitecture ProcessorArchitecture { get; init; }

    public ProcessorBitness ProcessorBitness { get; init; }

    public CpuVendor CpuVendor { get; init; }

    /// <summary>
    /// Unset flags read as false, not unknown.
    /// </summary>
    public bool IsRunningEmulatedOnArm { get; init; }

    public bool Is64BitOperatingSystem { get; init; }
}
