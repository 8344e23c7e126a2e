namespace MelsaRa.DeskInfo.Lib.Engine;

/// <summary>
/// The outcome of a SecurityProbe scan.
/// </summary>
public sealed record SecuritySnapshot
{
    /// <summary>
    /// Gets a value indicating whether the scan was performed with elevated (administrator) privileges.
    /// </summary>
    public bool IsElevated { get; init; }

    /// <summary>
    /// Gets whether Secure Boot is currently enabled, or null if the detection method is
    /// unavailable or its outcome inconclusive. Null is neither a disabled nor an error state.
    /// </summary>
    public bool? SecureBootEnabled { get; init; }

    /// <summary>
    /// Gets the scan's firmware environment detection.
    /// </summary>
    public FirmwareType FirmwareType { get; init; }

    /// <summary>
    /// Gets whether a TPM has been detected, or null if Win32_Tpm is unavailable (null is
    /// neither "absent" nor failure). The <c>root\cimv2\Security\MicrosoftTpm</c> namespace
    /// requires elevation, so null for a non-elevated scan does not mean "no TPM";
    /// the snapshot's <see cref="IsElevated"/> flag lets the caller disambiguate.
    /// </summary>
    public bool? TpmPresent { get; init; }

    /// <summary>
    /// Gets the advertised TPM version taken from <c>Win32_Tpm.SpecVersion</c> (verbatim, e.g.
    /// "2.0"), or null when the TPM management interface is unavailable or does not advertise a
    /// specification version.
    /// </summary>
    public string? TpmVersion { get; init; }

    /// <summary>
    /// Gets the TPM's manufacturer (<c>Win32_Tpm.ManufacturerIdTxt</c>), or null when the
    /// management interface is unavailable. Informational only.
    /// </summary>
    public string? TpmManufacturer { get; init; }

    /// <summary>
    /// Gets the manufacturer-defined version of the TPM's firmware
    /// (<c>Win32_Tpm.ManufacturerVersion</c>), or null when the
    /// management interface is unavailable or the chip does not advertise one. Informational only.
    /// </summary>
    public string? TpmManufacturerVersion { get; init; }

    /// <summary>
    /// Gets whether Kernel DMA Protection is active, or null when it cannot be determined.
    /// </summary>
    public bool? KernelDmaProtection { get; init; }

    /// <summary>
    /// Gets a value indicating whether the scan was able to report VBS/Device Guard status
    /// at all — that is, whether the WMI query that serves Win32_DeviceGuard succeeded. When
    /// false, the VBS properties below are null regardless of the machine's actual state.
    /// </summary>
    public bool DeviceGuardAvailable { get; init; }

    /// <summary>
    /// Gets the live state of Virtualization-Based Security (VBS), or null when it could not be
    /// determined.
    /// </summary>
    public VbsStatus? VbsStatus { get; init; }

    /// <summary>
    /// Gets the VBS security properties required by configuration (the RequiredSecurityProperties
    /// array of Win32_DeviceGuard).
    /// </summary>
    public IReadOnlyList<VbsSecurityProperty>? VbsRequiredProperties { get; init; }

    /// <summary>
    /// Gets the VBS security properties the platform reports as available (the
    /// AvailableSecurityProperties array of Win32_DeviceGuard).
    /// </summary>
    public IReadOnlyList<VbsSecurityProperty>? VbsAvailableProperties { get; init; }

    /// <summary>
    /// Gets the security services configured to be activated (the SecurityServicesConfigured
    /// array of Win32_DeviceGuard). Configuration means policy, not that the service runs.
    /// </summary>
    public IReadOnlyList<VbsSecurityService>? VbsServicesConfigured { get; init; }

    /// <summary>
    /// Gets the security services actually running (the SecurityServicesRunning array of
    /// Win32_DeviceGuard). The input for <see cref="MemoryIntegrityRunning"/>.
    /// </summary>
    public IReadOnlyList<VbsSecurityService>? VbsServicesRunning { get; init; }

    /// <summary>
    /// Gets kernel-mode App Control (WDAC) policy deployment state, or null when not determinable.
    /// </summary>
    public CodeIntegrityPolicyStatus? AppControlPolicy { get; init; }

    /// <summary>
    /// Gets user-mode App Control (WDAC) policy deployment state, or null when not determinable.
    /// </summary>
    public CodeIntegrityPolicyStatus? AppControlUserModePolicy { get; init; }

    /// <summary>
    /// Gets the level of SMM isolation protection, or null when not determinable.
    /// </summary>
    public SmmIsolationLevel? SmmIsolationLevel { get; init; }

    /// <summary>
    /// Gets the PCR[7]-input configuration: the secure-boot and Code-Integrity-policy-deployment
    /// inputs. The <see cref="SecureBootEnabled"/> and <see cref="AppControlPolicy"/> properties
    /// remain the slots for reporting and other checks; this configuration shares the same
    /// underlying facts.
    /// </summary>
    public Pcr7Configuration Pcr7Configuration { get; init; }

    /// <summary>
    /// Gets the system-level device encryption support state.
    /// </summary>
    public DeviceEncryptionSupport DeviceEncryptionSupport { get; init; }

    /// <summary>
    /// Gets structured blocker codes accompanying the DeviceEncryptionSupport value.
    /// </summary>
    public IReadOnlyList<DeviceEncryptionBlocker> DeviceEncryptionBlockers { get; init; } = [];

    /// <summary>
    /// Gets a raw hypervisor-present flag read (true = present), or null when indeterminate.
    /// For reporting/diagnostics only; verdicts rely on <see cref="VbsServicesRunning"/>.
    /// </summary>
    public bool? HypervisorPresent { get; init; }

    /// <summary>
    /// Gets whether the CPU supports VM Monitor Mode Extensions, or null when indeterminate.
    /// </summary>
    public bool? VmMonitorModeExtensions { get; init; }

    /// <summary>
    /// Gets whether the CPU supports Second-Level Address Translation, or null when indeterminate.
    /// </summary>
    public bool? SecondLevelAddressTranslation { get; init; }

    /// <summary>
    /// Gets whether CPU hardware virtualization is enabled in firmware, or null when
    /// indeterminate. Reporting only.
    /// </summary>
    public bool? VirtualizationFirmwareEnabled { get; init; }

    /// <summary>
    /// Gets whether the platform reports CPU hardware Data Execution Prevention as available,
    /// or null when indeterminate.
    /// </summary>
    public bool? DataExecutionPreventionAvailable { get; init; }

    /// <summary>
    /// Gets per-volume BitLocker state (Win32_EncryptableVolume). Empty when unavailable.
    /// </summary>
    public IReadOnlyList<BitLockerVolumeInfo> BitLockerVolumes { get; init; } = [];

    /// <summary>
    /// Gets whether the Hypervisor-enforced Code Integrity service (Memory integrity / HVCI) is
    /// actually running, or null when the VBS service state is undetermined.
    /// Derived directly from <see cref="VbsServicesRunning"/>.
    /// </summary>
    public bool? MemoryIntegrityRunning =>
        VbsServicesRunning is { } running
            ? running.Contains(VbsSecurityService.HypervisorEnforcedCodeIntegrity)
            : null;
}
