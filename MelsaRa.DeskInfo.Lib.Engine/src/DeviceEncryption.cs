namespace MelsaRa.DeskInfo.Lib.Engine;

/// <summary>
/// Aggregate Device Encryption support state. <see cref="MeetsPrerequisites"/>
/// means no active blockers but BitLocker has not yet been enabled — ready to
/// turn on.
/// </summary>
public enum DeviceEncryptionSupport
{
    /// <summary>Elevation required — current data captured as standard user.</summary>
    ElevationRequired,

    /// <summary>No blockers + BitLocker not yet enabled — ready to enable.</summary>
    MeetsPrerequisites,

    /// <summary>At least one blocker present, or Device Encryption not supported.</summary>
    NotSupported,
}

/// <summary>
/// A reason why Device Encryption cannot be enabled.
/// </summary>
[Flags]
public enum DeviceEncryptionBlocker
{
    /// <summary>No TPM 2.0 detected.</summary>
    NoTpm20 = 1,

    /// <summary>Firmware is not UEFI (legacy BIOS).</summary>
    NotUefi = 2,

    /// <summary>Secure Boot is off.</summary>
    SecureBootOff = 4,

    /// <summary>PCR7 binding is unavailable.</summary>
    Pcr7BindingNotPossible = 8,

    /// <summary>Disabled by local or group policy.</summary>
    DisabledByPolicy = 16,
}
