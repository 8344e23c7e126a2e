namespace MelsaRa.DeskInfo.Lib.Engine;

/// <summary>
/// Describes the BitLocker state of a single fixed drive (read from Win32_EncryptableVolume
/// in the ROOT\CIMV2\Security\MicrosoftVolumeEncryption WMI namespace, elevation required).
/// </summary>
public sealed record BitLockerVolumeInfo
{
    /// <summary>Gets the drive letter (e.g., "C:").</summary>
    public string Drive { get; init; } = string.Empty;

    /// <summary>Gets the protection status, or null if unavailable.</summary>
    public BitLockerProtectionStatus? ProtectionStatus { get; init; }

    /// <summary>Gets the conversion status, or null if unavailable.</summary>
    public BitLockerConversionStatus? ConversionStatus { get; init; }

    /// <summary>Gets the encryption method, or null if unavailable.</summary>
    public BitLockerEncryptionMethod? EncryptionMethod { get; init; }

    /// <summary>Gets the percentage of the volume that is encrypted (0–100), or null if unavailable.</summary>
    public int? EncryptionPercentage { get; init; }

    /// <summary>Gets the Windows shell lock icon state, or null if unavailable.</summary>
    public BitLockerShellState? ShellState { get; init; }

    /// <summary>Gets a value indicating whether this volume is the system (Windows) drive.</summary>
    public bool IsSystemDrive { get; init; }
}
