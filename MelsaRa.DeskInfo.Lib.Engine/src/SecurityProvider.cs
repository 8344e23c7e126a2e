using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Win32;

namespace MelsaRa.DeskInfo.Lib.Engine;

/// <summary>
/// Reads the security posture the other providers cannot see as one coherent claim: what
/// the platform can do, what the operating system has turned on, and what the TPM is.
/// </summary>
/// <remarks>
/// <para>
/// Hardware first: virtualization-based security needs SLAT and virtualisation firmware;
/// Secure Boot needs firmware support; DMA protection needs an IOMMU.
/// </para>
/// <para>
/// TPM manufacturer details, BitLocker volumes and the PCR7 verdict are only read with
/// elevation; without it they are reported as undetermined.
/// </para>
/// </remarks>
public sealed class SecurityProvider
{
    private const string DeviceGuardNamespace = @"root\Microsoft\Windows\DeviceGuard";
    private const string TpmNamespace = @"root\CIMV2\Security\MicrosoftTpm";
    private const string VolumeEncryptionNamespace = @"root\CIMV2\Security\MicrosoftVolumeEncryption";

    private readonly IEngineLogger _log;
    private readonly DeskInfoEngine _engine;

    private const int SystemDmaGuardPolicyInformation = 202;
    private const uint TbsErrorTpmNotFound = 0x8028400F;

    /// <summary>
    /// This is called with a one-byte buffer; a nonzero NTSTATUS means the value is unknown and not
    /// that the protection is off.
    /// </summary>
    [DllImport("ntdll.dll", EntryPoint = "NtQuerySystemInformation")]
    private static extern int NtQuerySystemInformation(
        int systemInformationClass,
        ref byte systemInformation,
        int systemInformationLength,
        out int returnLength);

    [DllImport("tbs.dll", EntryPoint = "Tbsi_GetDeviceInfo")]
    private static extern uint Tbsi_GetDeviceInfo(uint size, ref TpmDeviceInfo info);

    internal SecurityProvider(DeskInfoEngine engine, EngineOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        _engine = engine ?? throw new ArgumentNullException(nameof(engine));
        _log = options.Logger;
    }

    /// <summary>
    /// Reads the security posture as one pass: hardware, details and OS inputs are gathered
    /// once, then the firmware, TPM, BitLocker and Device Encryption reads run against them.
    /// </summary>
    public Task<SecuritySnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default)
        => Task.Run(async() => {
               // The three snapshots are awaited one after another, and Read runs only after all
               // of them exist because it combines their fields.
               var hardware = await _engine.Hardware.GetSnapshotAsync (cancellationToken)
                                           .ConfigureAwait (false);
               var details = await _engine.Hardware.GetDetailsAsync (cancellationToken)
                                          .ConfigureAwait (false);
               var os = await _engine.OperatingSystem.GetDetailsAsync (cancellationToken)
                                     .ConfigureAwait (false);
               return Read (hardware, details, os, cancellationToken);
           },
                   cancellationToken);

    private SecuritySnapshot Read(
        HardwareSnapshot hardware,
        HardwareDetailsSnapshot details,
        OperatingSystemDetailsSnapshot os,
        CancellationToken cancellationToken)
    {
        // Elevation is checked once per pass. It then decides whether the TPM details, the WMI
        // BitLocker read, PCR7 and device encryption are evaluated.
        bool elevated = IsElevated ();

        var snapshot = new SecuritySnapshot {
            IsElevated = elevated,
            SecureBootEnabled = hardware.SecureBootEnabled,
            FirmwareType = details.FirmwareType,
            DataExecutionPreventionAvailable = os.DataExecutionPreventionAvailable,
            KernelDmaProtection = ReadKernelDmaProtection ()
        };

        // ReadTbs must run before DeterminePcr7 and the blockers, because both test TpmVersion,
        // which only TBS sets.
        snapshot = ReadTbs (snapshot);
        snapshot = ReadDeviceGuard (snapshot, cancellationToken);
        snapshot = ReadHyperVRequirements (snapshot, cancellationToken);

        if (elevated)
            snapshot = ReadTpmDetails (snapshot, cancellationToken);

        // This is the last cancellation point before the BitLocker read, which may start COM shell
        // objects for every drive.
        cancellationToken.ThrowIfCancellationRequested ();

        // The system volume's TPM validation profile comes only from the elevated WMI path. It is
        // null otherwise, and PCR7 then cannot report Bound.
        var bitLocker = ReadBitLocker (elevated, out var systemVolumeProfile, cancellationToken);
        var pcr7 = DeterminePcr7 (snapshot, elevated, systemVolumeProfile);
        // Without elevation no blockers are computed, so an empty list here means undetermined,
        // not supported. DeviceEncryptionSupport is what tells the two apart.
        var blockers = elevated
            ? DetermineDeviceEncryptionBlockers (snapshot, pcr7)
            : new List<DeviceEncryptionBlocker> ();

        return snapshot with {
                   BitLockerVolumes = bitLocker,
                   Pcr7Configuration = pcr7,
                   DeviceEncryptionSupport = !elevated
                       ? DeviceEncryptionSupport.ElevationRequired
                       : blockers.Count == 0
                           ? DeviceEncryptionSupport.MeetsPrerequisites
                           : DeviceEncryptionSupport.NotSupported,
                   DeviceEncryptionBlockers = blockers
               };
    }

    /// <summary>
    /// Zero entries and values the enum does not define are dropped and not reported. A null input
    /// gives an empty list, never null.
    /// </summary>
    internal static IReadOnlyList<TEnum> ToEnumList<TEnum>(
        IReadOnlyList<long>? values) where TEnum : struct, Enum {
        if (values is null)
            return Array.Empty<TEnum>();

        var result = new List<TEnum>();

        foreach (var value in values) {
            if (value is 0)
                continue;
            // The cast to int truncates, so a long outside the int range may map onto an unrelated
            // defined value.
            if (Enum.IsDefined(typeof(TEnum), (int)value))
                result.Add((TEnum)Enum.ToObject(typeof(TEnum), (int)value));
        }

        return result;
    }

    private static bool IsElevated() {
        try {
            using var identity = WindowsIdentity.GetCurrent ();
            return new WindowsPrincipal(identity)
                .IsInRole (WindowsBuiltInRole.Administrator);
        } catch {
            // Any failure to read the token is treated as not elevated, so only the reduced set of
            // reads is done.
            return false;
        }
    }

    private bool? ReadKernelDmaProtection() {
        try {
            byte enabled = 0;
            int status = NtQuerySystemInformation(
                SystemDmaGuardPolicyInformation,
                ref enabled,
                sizeof(byte),
                out _);

            // Status 0 is STATUS_SUCCESS. Any other status leaves the reading null rather than
            // false.
            if (status == 0)
                return enabled != 0;

            _log.Debug($"SecurityProvider: SystemDmaGuardPolicyInformation returned 0x{status:X8}");
        } catch (Exception ex) when (ex is EntryPointNotFoundException or DllNotFoundException) {
            _log.Debug($"SecurityProvider: NtQuerySystemInformation not available: {ex.Message}");
        }

        return null;
    }

    // TBS answers before WMI: presence and version of the TPM come from here.
    private SecuritySnapshot ReadTbs(SecuritySnapshot snapshot) {
        try {
            // StructVersion must be set before the call; the size passed is the managed layout of
            // the four uint fields, 16 bytes.
            TpmDeviceInfo info = new TpmDeviceInfo {
                                                       StructVersion = 1
                                                   };

            uint result = Tbsi_GetDeviceInfo(
                (uint)Marshal.SizeOf<TpmDeviceInfo>(),
                ref info);

            // A TBS result of 0 means success. Only TpmVersion 1 and 2 are mapped, and any other
            // version keeps TpmPresent true with a null version.
            if (result == 0) {
                string? version = info.TpmVersion switch {
                                      1 => "1.2",
                                      2 => "2.0",
                                      _ => null
                                  };

                return snapshot with {
                           TpmPresent = true,
                           TpmVersion = version
                       };
            }

            // TBS_E_TPM_NOT_FOUND is an answer, not an error: the call reaches the TBS
            // service, so the machine was asked and reported no TPM.
            if (result == TbsErrorTpmNotFound)
                return snapshot with {
                           TpmPresent = false
                       };

            _log.Debug(
                $"SecurityProvider: Tbsi_GetDeviceInfo returned 0x{result:X8}");
        } catch (Exception ex) when (ex is EntryPointNotFoundException or
                                         DllNotFoundException) {
            _log.Debug($"SecurityProvider: TBS not available: {ex.Message}");
        }

        // On any other error, or if tbs.dll is missing, TpmPresent stays as it was in the incoming
        // snapshot.
        return snapshot;
    }

    // Manufacturer enrichment only: presence and version of the TPM come from
    // TBS above, so only the manufacturer fields are taken from this class.
    private SecuritySnapshot ReadTpmDetails(
        SecuritySnapshot snapshot,
        CancellationToken cancellationToken) {
        string? manufacturer = null;
        string? manufacturerVersion = null;

        // If several Win32_Tpm rows come back, the last row's values win. No row leaves both
        // fields null.
        WmiQuery.ForEach(
            TpmNamespace,
            "SELECT ManufacturerIdTxt, ManufacturerVersion FROM Win32_Tpm",
            obj => {
                manufacturer = WmiQuery.GetString(obj, "ManufacturerIdTxt");
                manufacturerVersion = WmiQuery.GetString(obj, "ManufacturerVersion");
            },
            _log,
            cancellationToken);

        return snapshot with {
                   TpmManufacturer = manufacturer,
                   TpmManufacturerVersion = manufacturerVersion
               };
    }

    private SecuritySnapshot ReadDeviceGuard(
        SecuritySnapshot snapshot,
        CancellationToken cancellationToken) {
        // The accumulator starts from the incoming snapshot. If the query returns no row,
        // DeviceGuardAvailable and the VBS fields stay unchanged.
        var result = snapshot;

        var outcome = WmiQuery.ForEach(
            DeviceGuardNamespace,
            "SELECT * FROM Win32_DeviceGuard",
            obj => result = result with {
                                DeviceGuardAvailable = true,
                                VbsStatus = ToEnum<VbsStatus> (
                                    WmiQuery.GetInt64 (obj,
                                                       "VirtualizationBasedSecurityStatus")),
                                VbsRequiredProperties
                                    = ToEnumList<VbsSecurityProperty> (
                                    WmiQuery.GetInt64Array (obj,
                                                            "RequiredSecurityProperties")),
                                VbsAvailableProperties
                                    = ToEnumList<VbsSecurityProperty> (
                                    WmiQuery.GetInt64Array (obj,
                                                            "AvailableSecurityProperties")),
                                VbsServicesConfigured
                                    = ToEnumList<VbsSecurityService> (
                                    WmiQuery.GetInt64Array (obj,
                                                            "SecurityServicesConfigured")),
                                VbsServicesRunning = ToEnumList<VbsSecurityService> (
                                    WmiQuery.GetInt64Array (obj,
                                                            "SecurityServicesRunning")),
                                AppControlPolicy = ToEnum<CodeIntegrityPolicyStatus> (
                                    WmiQuery.GetInt64 (obj,
                                                       "CodeIntegrityPolicyEnforcementStatus")),
                                AppControlUserModePolicy
                                    = ToEnum<CodeIntegrityPolicyStatus> (
                                    WmiQuery.GetInt64 (obj,
                                                       "UsermodeCodeIntegrityPolicyEnforcementStatus"))
                            } with {
                                // This is a second with-expression on the same record, applied
                                // after the first, so SmmIsolationLevel is set on the same copy.
                                SmmIsolationLevel = ToEnum<SmmIsolationLevel> (
                                    WmiQuery.GetInt64 (obj,
                                                       "SmmIsolationLevel"))
                            },
            _log,
            cancellationToken);

        // A failed query is only logged, and the snapshot passes through unchanged.
        if (outcome != WmiQueryResult.Ok)
            _log.Debug($"SecurityProvider: Win32_DeviceGuard: {outcome}");

        return result;
    }

    // Hyper-V's hardware gates: SLAT and virtualisation firmware. HypervisorPresent
    // says a hypervisor runs now.
    private SecuritySnapshot ReadHyperVRequirements(
        SecuritySnapshot snapshot,
        CancellationToken cancellationToken) {
        bool? hypervisor = null;

        WmiQuery.ForEach(
            @"root\CIMV2",
            "SELECT HypervisorPresent FROM Win32_ComputerSystem",
            obj =>
                hypervisor = WmiQuery.GetBoolean(obj, "HypervisorPresent"),
            _log,
            cancellationToken);

        // Each processor reports its own flags; they are folded across all of them.
        bool? vmMonitor = null;
        bool? slat = null;
        bool? firmware = null;

        // Every accumulator starts null, so with no processor rows the three readings stay unknown
        // and not false.
        WmiQuery.ForEach(
            "root\\CIMV2",
            "SELECT VMMonitorModeExtensions, SecondLevelAddressTranslationExtensions, VirtualizationFirmwareEnabled FROM Win32_Processor",
            obj => {
                vmMonitor = And(vmMonitor, WmiQuery.GetBoolean(obj, "VMMonitorModeExtensions"));
                slat = And(slat, WmiQuery.GetBoolean(obj, "SecondLevelAddressTranslationExtensions"));
                firmware = And(firmware, WmiQuery.GetBoolean(obj, "VirtualizationFirmwareEnabled"));
            },
            _log,
            cancellationToken);

        return snapshot with {
                   HypervisorPresent = hypervisor,
                   VmMonitorModeExtensions = vmMonitor,
                   SecondLevelAddressTranslation = slat,
                   VirtualizationFirmwareEnabled = firmware
               };
    }

    private List<BitLockerVolumeInfo> ReadBitLocker(
        bool elevated,
        out byte[]? systemVolumeProfile,
        CancellationToken cancellationToken) {
        byte[]? profile = null;
        systemVolumeProfile = null;

        // This is the drive letter without its trailing backslash, e.g. "C:", in the same form as
        // DriveLetter from WMI and the trimmed DriveInfo names. It falls back to "C:" when no root
        // can be taken.
        string systemDrive = Path.GetPathRoot(Environment.SystemDirectory)
                                ?.TrimEnd('\\')
                          ?? "C:";

        var volumes = new List<BitLockerVolumeInfo>();

        // Administrator only: the volume encryption namespace is administrator-gated.
        if (elevated) {
            WmiQueryResult atRest = WmiQuery.ForEach(
                VolumeEncryptionNamespace,
                "SELECT * FROM Win32_EncryptableVolume",
                obj => {
                    string? drive = WmiQuery.GetString(obj, "DriveLetter");

                    // Volumes without a drive letter are skipped and never listed.
                    if (drive is not
                            {} ||
                        obj is not
                            ManagementObject volume)
                        return;

                    bool isSystem = string.Equals(
                        drive,
                        systemDrive,
                        StringComparison.OrdinalIgnoreCase);

                    var (conversionStatus,
                         encryptionPercentage) = ReadConversionStatus(volume);

                    volumes.Add(new BitLockerVolumeInfo {
                                                            Drive = drive,
                                                            IsSystemDrive = isSystem,
                                                            ProtectionStatus
                                                                = ToEnum<
                                                                      BitLockerProtectionStatus> (
                                                                      WmiQuery.
                                                                          GetInt64 (obj,
                                                                                    "ProtectionStatus")),
                                                            ConversionStatus
                                                                = conversionStatus,
                                                            EncryptionPercentage
                                                                = encryptionPercentage,
                                                            EncryptionMethod
                                                                = ToEnum<
                                                                      BitLockerEncryptionMethod> (
                                                                      WmiQuery.
                                                                          GetInt64 (obj,
                                                                                    "EncryptionMethod"))
                                                        });

                    if (isSystem) {
                        // Only the system drive's TPM protector profile is kept, and it later
                        // feeds the PCR7 verdict.
                        profile = ReadTpmValidationProfile(volume);
                    }
                },
                _log,
                cancellationToken);

            // The profile is handed out even when the query ends in failure, so a system volume
            // read before the failure still counts.
            systemVolumeProfile = profile;

            if (atRest == WmiQueryResult.Ok) {
                // The list is sorted by drive letter with ordinal, case-insensitive comparison, so
                // the output order does not depend on WMI's enumeration order.
                return volumes.OrderBy(v => v.Drive,
                                       StringComparer.OrdinalIgnoreCase)
                              .ToList();
            }

            // A partial listing is discarded; the shell sweep below answers instead.
            volumes.Clear();
        }

        // This path runs when not elevated or when WMI failed. Its entries carry only ShellState,
        // with no protection, conversion or method fields.
        foreach (var root in DriveInfo.GetDrives ()) {
            cancellationToken.ThrowIfCancellationRequested ();

            // Only fixed and removable drives are probed; network, optical and RAM drives never
            // reach the shell.
            if (root.DriveType is not(DriveType.Fixed or DriveType.Removable))
                continue;

            string drive = root.Name.TrimEnd('\\');

            var state = ReadShellBitLockerState (root.Name);
            // Drives that cannot be read or that report NotEncryptable are left out of the list and
            // do not appear as unencrypted.
            if (state is null or BitLockerShellState.NotEncryptable)
                continue;

            volumes.Add(new BitLockerVolumeInfo {
                                                    Drive = drive,
                                                    IsSystemDrive = string.Equals(
                                                        drive,
                                                        systemDrive,
                                                        StringComparison.OrdinalIgnoreCase),
                                                    ShellState = state
                                                });
        }

        return volumes;
    }

    // ConversionStatus: 0 decrypted, 1 fully encrypted, 2 encryption in
    // progress, 3 decryption in progress, 4 encryption paused, 5 decryption
    // paused.
    private (BitLockerConversionStatus?, int?) ReadConversionStatus(
        ManagementObject volume) {
        try {
            using var result = volume.InvokeMethod(
                "GetConversionStatus",
                (ManagementBaseObject?)null,
                null);
            // A nonzero ReturnValue is a failed method call and yields (null, null). It is never
            // read as a decrypted volume.
            if (WmiQuery.GetInt64 (result, "ReturnValue") == 0) {
                var status
                    = ToEnum<BitLockerConversionStatus> (
                        WmiQuery.GetInt64 (result,
                                           "ConversionStatus"));

                // An absent percentage stays null and is not reported as 0.
                var percentage = WmiQuery.GetInt64 (result, "EncryptionPercentage") is { } p
                    ? (int?)p
                    : null;

                return (status, percentage);
            }
        } catch (Exception ex) when (ex is ManagementException or COMException or
                                         UnauthorizedAccessException) {
            _log.Debug($"SecurityProvider: GetConversionStatus failed: {ex.Message}");
        }

        return (null, null);
    }

    private byte[]? ReadTpmValidationProfile(ManagementObject volume) {
        try {
            // KeyProtectorType 1 is the TPM protector.
            using var inParams = volume.GetMethodParameters ("GetKeyProtectors");
            // The value must be passed as uint; the protector-type argument is built as 1u.
            inParams["KeyProtectorType"] = 1u;

            using var result = volume.InvokeMethod (
                "GetKeyProtectors",
                inParams,
                null);

            // An empty or non-array ID list means the volume has no TPM protector, so there is no
            // profile.
            if (WmiQuery.Get (result, "VolumeKeyProtectorID") is not string[] ids ||
                ids.Length == 0)
                return null;

            using var profileParams
                = volume.GetMethodParameters ("GetKeyProtectorPlatformValidationProfile");
            // Only the first TPM protector is examined. When there are more, the others do not
            // affect the PCR7 verdict.
            profileParams["VolumeKeyProtectorID"] = ids[0];

            using var profileResult = volume.InvokeMethod(
                "GetKeyProtectorPlatformValidationProfile",
                profileParams,
                null);

            return WmiQuery.Get (profileResult, "PlatformValidationProfile") as byte[];
        } catch (Exception ex) when (ex is ManagementException or COMException or
                                         UnauthorizedAccessException) {
            _log.Debug($"SecurityProvider: TPM validation profile not readable: {ex.Message}");
            return null;
        }
    }

    // Unmapped shell values stay null rather than being reported as a known state.
    private BitLockerShellState? ReadShellBitLockerState(string root) {
        object? shell = null;

        try {
            var shellType = Type.GetTypeFromProgID("Shell.Application");

            if (shellType is null)
                return null;

            shell = Activator.CreateInstance(shellType);

            // Each step depends on the previous one, and a null folder or self makes the value
            // null, which ends in a null result.
            object? folder = Invoke(shell!, "NameSpace", BindingFlags.InvokeMethod, root);
            object? self = folder is not null ? Invoke(folder, "Self", BindingFlags.GetProperty) :
                               null;

            object? value = self is not null
                ? Invoke(self, "ExtendedProperty", BindingFlags.InvokeMethod,
                         "System.Volume.BitLockerProtection")
                : null;

            // The intermediate COM objects are released here. The shell object itself is released
            // in finally, even when an exception is thrown.
            Release(self);
            Release(folder);

            Int64? raw = WmiQuery.ToInt64 (value);

            // Raw values outside BitLockerShellState give null, so the caller skips the drive as
            // unreadable.
            return raw is { }
                   && Enum.IsDefined(typeof(BitLockerShellState), (int)raw)
                ? (BitLockerShellState)(int)raw
                : null;
        } catch (Exception ex) {
            _log.Debug($"SecurityProvider: shell BitLocker state of {root} not readable: {ex.Message}");
            return null;
        } finally {
            if (shell is not null && Marshal.IsComObject(shell))
                Marshal.ReleaseComObject(shell);
        }
    }

    // COM automation via reflection on the shell objects.
    private static object? Invoke(
        object target,
        string name,
        BindingFlags flags,
        params object?[] args) =>
        target.GetType ().InvokeMember (name, flags, null, target, args);

    private static void Release(object? comObject) {
        if (comObject is not null && Marshal.IsComObject(comObject))
            Marshal.ReleaseComObject(comObject);
    }

    internal static Pcr7Configuration DeterminePcr7(
        SecuritySnapshot snapshot,
        bool elevated,
        byte[]? systemVolumeProfile) {
        if (!elevated)
            return Pcr7Configuration.ElevationRequired;

        // Below this point PCR7 is judged only for TPM 2.0 on UEFI. Any other pairing, including
        // an unknown TPM version, is NotSupported.
        if (snapshot is not {
                TpmVersion: "2.0",
                FirmwareType: FirmwareType.Uefi
            })
            return Pcr7Configuration.NotSupported;

        // A null Secure Boot state counts as off.
        if (snapshot.SecureBootEnabled is not true)
            return Pcr7Configuration.BindingNotPossible;

        // A system volume without a profile, or one whose profile does not list PCR 7, counts as
        // possible but not bound.
        if (systemVolumeProfile is null ||
            !systemVolumeProfile.Contains((byte)7))
            return Pcr7Configuration.BindingPossible;

        return Pcr7Configuration.Bound;
    }

    // Device Encryption needs TPM 2.0, UEFI firmware, Secure Boot and PCR7 binding,
    // and must not be disabled by policy.
    internal static List<DeviceEncryptionBlocker> DetermineDeviceEncryptionBlockers(
        SecuritySnapshot snapshot,
        Pcr7Configuration pcr7) {
        var blockers = new List<DeviceEncryptionBlocker>();

        // A null TpmVersion (no TPM, or TBS not answering) also adds this blocker.
        if (snapshot.TpmVersion != "2.0")
            blockers.Add(DeviceEncryptionBlocker.NoTpm20);

        if (snapshot.FirmwareType is not FirmwareType.Uefi)
            blockers.Add(DeviceEncryptionBlocker.NotUefi);

        if (snapshot.SecureBootEnabled is not true)
            blockers.Add(DeviceEncryptionBlocker.SecureBootOff);

        // && binds tighter than ||, but here the whole `is … or …` pattern is tested first, then
        // combined with the second condition. When Secure Boot is already a blocker,
        // BindingNotPossible is not added again as its own blocker. BindingPossible never blocks.
        if (pcr7 is Pcr7Configuration.NotSupported or Pcr7Configuration.BindingNotPossible &&
            !blockers.Contains(DeviceEncryptionBlocker.SecureBootOff))
            blockers.Add(DeviceEncryptionBlocker.Pcr7BindingNotPossible);

        if (IsDeviceEncryptionDisabledByPolicy())
            blockers.Add(DeviceEncryptionBlocker.DisabledByPolicy);

        return blockers;
    }

    private static bool IsDeviceEncryptionDisabledByPolicy() {
        try {
            using var key
                = Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Control\BitLocker");

            // Only a REG_DWORD boxed as int counts. Other value types, a missing value and a read
            // failure all mean not disabled.
            var perfMonMaxTasks = key?.GetValue ("PreventDeviceEncryption");
            return perfMonMaxTasks is int e && e != 0;
        } catch {
            return false;
        }
    }

    // Folds per-processor answers into one reading: false dominates, then true;
    // a missing answer does not lower a known one.
    private static bool? And(bool? current, bool? next) {
        // For example, readings (true, null, false) fold to true, then true, then false, and
        // (null, null) stays null.
        if (current is null)
            return next;

        if (current is false)
            return false;

        // Once the fold is true, a null answer keeps it true.
        return next ?? true;
    }

    private static TEnum? ToEnum<TEnum>(long? value) where TEnum : struct, Enum =>
        value is { } number && Enum.IsDefined(typeof(TEnum), (int)number)
            ? (TEnum)Enum.ToObject(typeof(TEnum), (int)number)
            : null;

    /// <summary>
    /// The field order and uint widths must match the native TPM device info struct, because
    /// Marshal.SizeOf of this layout is the size passed to TBS.
    /// </summary>
    private struct TpmDeviceInfo {
        public uint StructVersion;
        public uint TpmVersion;
        public uint TpmInterfaceType;
        public uint TpmImpRevision;
    }
}
