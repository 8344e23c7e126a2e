using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace MelsaRa.DeskInfo.Lib.Engine;

/// <summary>
/// The machine's hardware identity from WMI (Win32_ComputerSystem, Win32_BaseBoard, Win32_BIOS,
/// Win32_Processor, Win32_PhysicalMemory), with OEM placeholder texts filtered out. Both
/// snapshots are read once per provider.
/// </summary>
public sealed class HardwareProvider
{
    /// <summary>
    /// Secure Boot state is read from the registry rather than WMI. The UEFISecureBootEnabled value
    /// is read from this key, which BIOS machines lack.
    /// </summary>
    private const string SecureBootKey = @"SYSTEM\CurrentControlSet\Control\SecureBoot\State";
    private const string TpmNamespace = @"root\CIMV2\Security\MicrosoftTpm";

    private readonly IEngineLogger _log;
    /// <summary>
    /// Each Lazy runs its WMI queries at most once per provider, and ExecutionAndPublication makes
    /// concurrent first callers wait for the same result. An exception thrown while building the
    /// value is cached and rethrown to later callers.
    /// </summary>
    private readonly Lazy<HardwareSnapshot> _snapshot;
    private readonly Lazy<HardwareDetailsSnapshot> _details;

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetFirmwareType(out uint firmwareType);

    public HardwareProvider(EngineOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        _log = options.Logger;
        // CancellationToken.None is used because the result is shared. A caller's token only stops
        // Task.Run before it starts, never a read already in progress.
        _snapshot = new Lazy<HardwareSnapshot>(() => ReadSnapshot(CancellationToken.None), LazyThreadSafetyMode.ExecutionAndPublication);
        _details = new Lazy<HardwareDetailsSnapshot>(() => ReadDetails(CancellationToken.None), LazyThreadSafetyMode.ExecutionAndPublication);
    }

    /// <summary>Manufacturer, model, BIOS, CPU, memory and Secure Boot facts (cached after the first call).</summary>
    public Task<HardwareSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default)
        => Task.Run(() => _snapshot.Value, cancellationToken);

    /// <summary>System type, SMBIOS, firmware type, platform role and the processors (cached after the first call).</summary>
    public Task<HardwareDetailsSnapshot> GetDetailsAsync(CancellationToken cancellationToken = default)
        => Task.Run(() => _details.Value, cancellationToken);

    private HardwareSnapshot ReadSnapshot(CancellationToken cancellationToken)
    {
        string? manufacturer = null, model = null, serial = null, boardManufacturer = null, boardModel = null;
        string? biosVersion = null, biosDateRaw = null, tpmRaw = null, cpuName = null;
        DateTime? biosDate = null;
        ulong? installed = null, pageFile = null;
        int cores = 0;

        // If a query returns several rows, the last row wins for each field. A query with no rows
        // leaves its fields null.
        WmiQuery.ForEach(WmiQuery.CimV2, "SELECT Manufacturer, Model FROM Win32_ComputerSystem", obj =>
        {
            manufacturer = Filter(WmiQuery.GetString(obj, "Manufacturer"));
            model = Filter(WmiQuery.GetString(obj, "Model"));
        }, _log, cancellationToken);
        WmiQuery.ForEach(WmiQuery.CimV2, "SELECT Manufacturer, Product FROM Win32_BaseBoard", obj =>
        {
            boardManufacturer = Filter(WmiQuery.GetString(obj, "Manufacturer"));
            boardModel = Filter(WmiQuery.GetString(obj, "Product"));
        }, _log, cancellationToken);
        WmiQuery.ForEach(WmiQuery.CimV2, "SELECT SerialNumber, SMBIOSBIOSVersion, ReleaseDate FROM Win32_BIOS", obj =>
        {
            serial = Filter(WmiQuery.GetString(obj, "SerialNumber"));
            biosVersion = Filter(WmiQuery.GetString(obj, "SMBIOSBIOSVersion"));
            biosDateRaw = WmiQuery.GetString(obj, "ReleaseDate");
            biosDate = WmiQuery.GetDateTime(obj, "ReleaseDate");
        }, _log, cancellationToken);
        WmiQuery.ForEach(WmiQuery.CimV2, "SELECT Name, NumberOfCores FROM Win32_Processor", obj =>
        {
            // The name comes from the first processor row, while the core count sums all rows, so
            // two 8-core CPUs give 16.
            cpuName ??= WmiQuery.GetString(obj, "Name");
            cores += (int)(WmiQuery.GetInt64(obj, "NumberOfCores") ?? 0);
        }, _log, cancellationToken);
        WmiQuery.ForEach(WmiQuery.CimV2, "SELECT Capacity FROM Win32_PhysicalMemory", obj =>
        {
            // installed stays null when no module reports a capacity, so an unknown size is kept
            // distinct from zero bytes.
            if (WmiQuery.GetUInt64(obj, "Capacity") is { } capacity)
                installed = (installed ?? 0) + capacity;
        }, _log, cancellationToken);
        // This sums every page file, so 2048 MB becomes 2,147,483,648 bytes.
        WmiQuery.ForEach(WmiQuery.CimV2, "SELECT AllocatedBaseSize FROM Win32_PageFileUsage", obj =>
        {
            // AllocatedBaseSize is in megabytes.
            if (WmiQuery.GetUInt64(obj, "AllocatedBaseSize") is { } megaBytes)
                pageFile = (pageFile ?? 0) + megaBytes * 1024UL * 1024UL;
        }, _log, cancellationToken);
        // Win32_Tpm needs elevation; without it the TPM version stays unknown.
        WmiQuery.ForEach(TpmNamespace, "SELECT SpecVersion FROM Win32_Tpm", obj =>
            tpmRaw = WmiQuery.GetString(obj, "SpecVersion"), _log, cancellationToken);

        var cpu = new CpuModelReader();
        return new HardwareSnapshot
        {
            SystemManufacturer = manufacturer,
            SystemModel = model,
            SystemSerialNumber = serial,
            MotherboardManufacturer = boardManufacturer,
            MotherboardModel = boardModel,
            BiosVersion = biosVersion,
            BiosReleaseDate = biosDate,
            BiosReleaseDateRaw = biosDateRaw,
            SecureBootEnabled = ReadSecureBoot(),
            // SpecVersion lists the spec level first: "2.0, 0, 1.38" is a TPM 2.0.
            TpmSpecVersion = tpmRaw?.Split(',')[0].Trim(),
            TpmSpecVersionRaw = tpmRaw,
            PageFileBytes = pageFile,
            CpuCoreCount = cores,
            CpuName = cpuName,
            TotalPhysicalMemoryBytes = installed,
            ProcessorArchitecture = cpu.Architecture,
            ProcessorBitness = cpu.Bitness,
            CpuVendor = cpu.ProcessorOrigin,
            IsRunningEmulatedOnArm = cpu.IsRunningEmulatedOnARM,
            Is64BitOperatingSystem = Environment.Is64BitOperatingSystem,
        };
    }

    private HardwareDetailsSnapshot ReadDetails(CancellationToken cancellationToken)
    {
        string? systemType = null, sku = null, family = null, biosManufacturer = null;
        string? smbios = null, embeddedController = null, boardVersion = null;
        PlatformRole? role = null;
        var processors = new List<ProcessorInfo>();

        WmiQuery.ForEach(WmiQuery.CimV2, "SELECT SystemType, SystemSKUNumber, SystemFamily, PCSystemTypeEx FROM Win32_ComputerSystem", obj =>
        {
            systemType = WmiQuery.GetString(obj, "SystemType");
            sku = Filter(WmiQuery.GetString(obj, "SystemSKUNumber"));
            family = Filter(WmiQuery.GetString(obj, "SystemFamily"));
            // A PCSystemTypeEx value that PlatformRole does not define yields null rather than an
            // unnamed enum value.
            role = WmiQuery.GetInt64(obj, "PCSystemTypeEx") is { } value && Enum.IsDefined(typeof(PlatformRole), (int)value)
                ? (PlatformRole)(int)value : null;
        }, _log, cancellationToken);
        WmiQuery.ForEach(WmiQuery.CimV2, "SELECT Manufacturer, SMBIOSMajorVersion, SMBIOSMinorVersion, "
            + "EmbeddedControllerMajorVersion, EmbeddedControllerMinorVersion FROM Win32_BIOS", obj =>
        {
            biosManufacturer = Filter(WmiQuery.GetString(obj, "Manufacturer"));
            smbios = Version(WmiQuery.GetInt64(obj, "SMBIOSMajorVersion"), WmiQuery.GetInt64(obj, "SMBIOSMinorVersion"));
            embeddedController = Version(WmiQuery.GetInt64(obj, "EmbeddedControllerMajorVersion"),
                WmiQuery.GetInt64(obj, "EmbeddedControllerMinorVersion"));
        }, _log, cancellationToken);
        WmiQuery.ForEach(WmiQuery.CimV2, "SELECT Version FROM Win32_BaseBoard", obj =>
            boardVersion = Filter(WmiQuery.GetString(obj, "Version")), _log, cancellationToken);
        WmiQuery.ForEach(WmiQuery.CimV2, "SELECT Name, Manufacturer, MaxClockSpeed, CurrentClockSpeed, NumberOfCores, "
            + "NumberOfLogicalProcessors, L2CacheSize, L3CacheSize, Description, SocketDesignation FROM Win32_Processor", obj =>
        {
            // There is one entry per Win32_Processor row, in the order WMI returns them.
            processors.Add(new ProcessorInfo
            {
                Name = WmiQuery.GetString(obj, "Name"),
                Manufacturer = WmiQuery.GetString(obj, "Manufacturer"),
                MaxClockSpeedMHz = WmiQuery.GetInt64(obj, "MaxClockSpeed"),
                CurrentClockSpeedMHz = WmiQuery.GetInt64(obj, "CurrentClockSpeed"),
                NumberOfCores = WmiQuery.GetInt64(obj, "NumberOfCores"),
                NumberOfLogicalProcessors = WmiQuery.GetInt64(obj, "NumberOfLogicalProcessors"),
                // The cache sizes are in kilobytes; 0 means none reported.
                L2CacheBytes = KiloBytes(WmiQuery.GetUInt64(obj, "L2CacheSize")),
                L3CacheBytes = KiloBytes(WmiQuery.GetUInt64(obj, "L3CacheSize")),
                Description = WmiQuery.GetString(obj, "Description"),
                SocketDesignation = WmiQuery.GetString(obj, "SocketDesignation"),
            });
        }, _log, cancellationToken);

        return new HardwareDetailsSnapshot
        {
            SystemType = systemType,
            SystemSku = sku,
            SystemFamily = family,
            BiosManufacturer = biosManufacturer,
            SmbiosVersion = smbios,
            EmbeddedControllerVersion = embeddedController,
            BaseBoardVersion = boardVersion,
            FirmwareType = ReadFirmwareType(),
            PlatformRole = role,
            Processors = processors,
        };
    }

    /// <summary>
    /// Null passes through as null, and every other value goes through the shared placeholder
    /// filter.
    /// </summary>
    private static string? Filter(string? value) => value is null ? null : SystemInfoValueFilter.FilterValueOrNull(value);

    /// <summary>"3.4" from 3 and 4; a missing part or 255 (not present) gives <c>null</c>.</summary>
    private static string? Version(long? major, long? minor)
        => major is null or 255 || minor is null or 255 ? null : $"{major}.{minor}";

    /// <summary>
    /// For example, 512 KB becomes 524,288 bytes, and zero maps to null just like a missing value.
    /// </summary>
    private static ulong? KiloBytes(ulong? kiloBytes) => kiloBytes is null or 0 ? null : kiloBytes * 1024UL;

    /// <summary>UEFISecureBootEnabled under the Secure Boot state key; <c>null</c> on BIOS machines or when unreadable.</summary>
    private bool? ReadSecureBoot()
    {
        // Only security, access and I/O failures are caught and logged, and other exception types
        // propagate.
        try
        {
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(SecureBootKey);
            // A REG_DWORD arrives as int. A missing key, a missing value or any other value type
            // gives null.
            return key?.GetValue("UEFISecureBootEnabled") is int value ? value != 0 : null;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            _log.Debug("HardwareProvider: Secure Boot state not readable: " + ex.Message);
            return null;
        }
    }

    /// <summary>The firmware type the kernel booted from; its values match <see cref="Engine.FirmwareType"/>.</summary>
    private FirmwareType ReadFirmwareType()
    {
        // The export is absent on Windows versions before Windows 8, which surfaces as
        // EntryPointNotFoundException.
        try
        {
            // A false return and a value that FirmwareType does not define both map to Unknown.
            return GetFirmwareType(out uint type) && Enum.IsDefined(typeof(FirmwareType), (int)type)
                ? (FirmwareType)(int)type : FirmwareType.Unknown;
        }
        catch (Exception ex) when (ex is EntryPointNotFoundException or DllNotFoundException)
        {
            _log.Debug("HardwareProvider: GetFirmwareType not available: " + ex.Message);
            return FirmwareType.Unknown;
        }
    }
}
