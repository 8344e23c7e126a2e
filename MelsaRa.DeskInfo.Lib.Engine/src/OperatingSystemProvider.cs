/*
 * Collects Windows version and system facts for display. The version snapshot is built once per
 * instance through a Lazy: the OS version comes from WMI, or from GetVersionEx if WMI fails, is
 * mapped to a WindowsVersion, and is combined with values from the registry CurrentVersion key.
 * Each registry read that fails becomes null or 0 instead of failing the snapshot. The details
 * snapshot is cached in a static field, so every instance in the process shares it under a static
 * lock, and only the time zone is re-read on each call. Uptime and boot time come from the tick
 * count, and memory figures come from NativeSystemSampler.
 */
namespace MelsaRa.DeskInfo.Lib.Engine;

using System.Diagnostics;
using System.Globalization;
using System.Management;
using System.Runtime.InteropServices;
using Win32 = Microsoft.Win32;

/// <summary>
/// Operating system facts: the version pipeline, plus a snapshot, uptime and last-boot.
/// </summary>
public sealed class OperatingSystemProvider
{
    // Registry paths.
    private static readonly string REGKEY_CURRENTVERSION = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";

    /// <summary>
    /// Static lock, so a single ReadDetails runs per process even when several provider instances
    /// exist.
    /// </summary>
    private static readonly object _detailsLock = new();
    private readonly IEngineLogger _log;
    /// <summary>
    /// ExecutionAndPublication runs BuildSnapshot at most once per instance, even under concurrent
    /// GetSnapshotAsync calls. If it throws, Lazy caches the exception and rethrows it on every
    /// later access.
    /// </summary>
    private readonly Lazy<OperatingSystemSnapshot> _snapshot;
    /// <summary>
    /// Static, so the first successful ReadDetails result serves every instance for the rest of the
    /// process.
    /// </summary>
    private static OperatingSystemDetailsSnapshot? _cachedDetails;

    /// <summary>
    /// Building the version snapshot is deferred until the first GetSnapshotAsync call; the
    /// constructor only captures the logger.
    /// </summary>
    public OperatingSystemProvider(EngineOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        _log = options.Logger;
        _snapshot = new Lazy<OperatingSystemSnapshot>(BuildSnapshot, LazyThreadSafetyMode.ExecutionAndPublication);
    }

    /// <summary>The version and edition of Windows (cached after the first call).</summary>
    public Task<OperatingSystemSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default) =>
        Task.Run(() => _snapshot.Value, cancellationToken);

    /// <summary>
    /// Time elapsed since the operating system was booted.
    /// </summary>
    /// <remarks><see cref="Environment.TickCount64"/> measures time since boot.</remarks>
    public TimeSpan GetUptime() => TimeSpan.FromMilliseconds(Environment.TickCount64);

    /// <summary>The local date and time at which the operating system was booted.</summary>
    public DateTime GetLastBootTime() => (DateTime.UtcNow - TimeSpan.FromMilliseconds(Environment.TickCount64)).ToLocalTime();

    /// <summary>The extended version pipeline.</summary>
    private OperatingSystemSnapshot BuildSnapshot()
    {
        OperatingSystemNativeMethods.OSVERSIONINFOEX osInfo = GetOSInfo(out bool populated);
        WindowsVersion version = GetWindowsVersion(osInfo);
        // WindowsVersion members whose numeric value is 100 or more count as Windows 11 here. The
        // flag is used only to rewrite the product name.
        bool isWindows11 = (int)version >= 100;

        string? editionId = null;
        // A missing or unreadable EditionID leaves editionId null, and it is still passed to
        // WindowsEditionMapper.Map.
        try { editionId = ReadCurrentVersionValue("EditionID") as string; } catch { }

        string? codename = WindowsVersionMappings.GetCodename(version);
        // Empty codenames become null so consumers only need to test for null.
        if (string.IsNullOrEmpty(codename)) { codename = null; }

        CpuModelReader cpuReader = new CpuModelReader();

        // IsWindowsServer stays null when neither WMI nor GetVersionEx filled the struct;
        // otherwise the zero wProductType would compare unequal to 1 and read as a server.
        OperatingSystemSnapshot snapshot = new()
        {
            ProductName = GetProductName(isWindows11),
            EditionId = editionId,
            Edition = WindowsEditionMapper.Map(editionId),
            ReleaseId = GetReleaseId(version),
            Major = osInfo.dwMajorVersion,
            Minor = osInfo.dwMinorVersion,
            Build = osInfo.dwBuildNumber,
            Ubr = GetUBR(),
            Version = version,
            Codename = codename,
            InstallDate = GetInstallDate(),
            Is64BitOperatingSystem = Environment.Is64BitOperatingSystem,
            ProcessorArchitecture = cpuReader.Architecture,
            ProcessorBitness = cpuReader.Bitness,
            IsRunningEmulatedOnArm = cpuReader.IsRunningEmulatedOnARM,
            IsWindowsServer = populated ? osInfo.wProductType != 1 // VER_NT_WORKSTATION
                                         : null,
        };
        return snapshot;
    }

    /// <summary>
    /// Reads a CurrentVersion registry value.
    /// </summary>
    private static object? ReadCurrentVersionValue(string name)
    {
        using Win32.RegistryKey baseKey = Win32.RegistryKey.OpenBaseKey(
            Win32.RegistryHive.LocalMachine,
            Environment.Is64BitOperatingSystem ? Win32.RegistryView.Registry64 : Win32.RegistryView.Registry32);
        using Win32.RegistryKey? key = baseKey.OpenSubKey(REGKEY_CURRENTVERSION);
        // Returns null when the key or the value is absent. The view chosen above follows the OS
        // bitness, so a 32-bit process on 64-bit Windows still reads the 64-bit hive.
        return key?.GetValue(name);
    }

    /// <summary>
    /// Returns the UBR value as an int, or 0 when it is absent or unreadable, so Ubr always has a
    /// value.
    /// </summary>
    private static int GetUBR()
    {
        try
        {
            object? value = ReadCurrentVersionValue("UBR");
            return value is null ? 0 : Convert.ToInt32(value);
        }
        catch
        {
            return 0;
        }
    }

    private static string? GetProductName(bool isWindows11)
    {
        try
        {
            string? value = ReadCurrentVersionValue("ProductName")?.ToString();
            // From Windows 11 on, the registry value is not updated.
            if (isWindows11 && value is not null)
            {
                // For example, "Windows 10 Pro" becomes "Windows 11 Pro"; Replace is
                // case-sensitive and changes every occurrence.
                value = value.Replace("Windows 10", "Windows 11");
            }
            return value;
        }
        catch
        {
            return null;
        }
    }

    private static string? GetReleaseId(WindowsVersion version)
    {
        try
        {
            object? value = ReadCurrentVersionValue("DisplayVersion");
            // DisplayVersion is preferred, then ReleaseID. If both are absent, the mapping table
            // supplies a value for the detected version.
            value ??= ReadCurrentVersionValue("ReleaseID");
            return value is null ? WindowsVersionMappings.GetVersion(version) : value.ToString();
        }
        catch
        {
            return null;
        }
    }

    private static DateTime? GetInstallDate()
    {
        try
        {
            object? value = ReadCurrentVersionValue("InstallDate");
            if (value is not null)
            {
                // InstallDate holds seconds since the Unix epoch; for example, 86400 gives
                // 1970-01-02 00:00 UTC, which is then converted to local time.
                DateTime baseDate = DateTime.SpecifyKind(new DateTime(1970, 1, 1, 0, 0, 0), DateTimeKind.Utc);
                long seconds = Convert.ToInt64(value);
                DateTime utc = baseDate.AddSeconds(seconds);
                return utc.ToLocalTime();
            }
        }
        catch
        {
            // Optional: leave the property null.
        }
        return null;
    }

    private static WindowsVersion GetWindowsVersion(OperatingSystemNativeMethods.OSVERSIONINFOEX osInfo)
    {
        WindowsVersion result;
        // Major version 10 covers both Windows 10 and 11, so only the build number can tell them
        // apart, through the mapping table; unknown builds become Undefined.
        switch (osInfo.dwMajorVersion)
        {
            // Windows Vista to 8.1
            case 6:
                result = osInfo.dwMinorVersion switch
                {
                    3 => WindowsVersion.Win81,
                    2 => WindowsVersion.Win8,
                    1 => WindowsVersion.Win7,
                    0 => WindowsVersion.WinVista,
                    _ => WindowsVersion.Undefined,
                };
                break;

            // Windows 2000 and XP
            case 5:
                // Minor version 2 also maps to XP, alongside 1.
                result = osInfo.dwMinorVersion switch
                {
                    0 => WindowsVersion.Win2000,
                    1 or 2 => WindowsVersion.WinXP,
                    _ => WindowsVersion.Undefined,
                };
                break;

            // Windows 10 and 11
            case 10:
                var match = WindowsVersionMappings.GetWindowsVersionMapping(osInfo.dwBuildNumber);
                result = match?.WindowsVersion ?? WindowsVersion.Undefined;
                break;

            default:
                result = WindowsVersion.Undefined;
                break;
        }

        return result;
    }

    /// <summary>
    /// Reads the OS info from WMI, falling back to GetVersionEx.
    /// </summary>
    private OperatingSystemNativeMethods.OSVERSIONINFOEX GetOSInfo(out bool populated)
    {
        // Create a structure and set the size, so as to be able to check the result.
        var info = new OperatingSystemNativeMethods.OSVERSIONINFOEX
        {
            dwOSVersionInfoSize = Marshal.SizeOf(typeof(OperatingSystemNativeMethods.OSVERSIONINFOEX)),
        };
        // Stays false until WMI or GetVersionEx fills the struct; BuildSnapshot uses it to decide
        // whether IsWindowsServer can be trusted.
        populated = false;
        try
        {
            // Get the OS information from WMI
            using (var mobjSearcher = new ManagementObjectSearcher($"Select * from Win32_OperatingSystem"))
            {
                var info2 = mobjSearcher.Get();
                // Only the first returned instance is used, since the loop returns inside. If WMI
                // yields no rows, control reaches the final return with populated still false and
                // GetVersionEx is not tried.
                foreach (var item in info2)
                {
                    // The Version constructor throws on an empty or malformed string before any
                    // field is assigned, so the catch below starts GetVersionEx from an untouched
                    // struct.
                    Version version = new Version(item["Version"]?.ToString() ?? string.Empty);
                    info.dwMajorVersion = version.Major;
                    info.dwMinorVersion = version.Minor;
                    info.dwBuildNumber = version.Build;
                    info.dwPlatformId = 2; // VER_PLATFORM_WIN32_NT
                    info.szCSDVersion = item["CSDVersion"]?.ToString() ?? String.Empty;
                    // Each missing WMI property becomes 0 rather than failing the read.
                    info.wServicePackMajor = item["ServicePackMajorVersion"] != null ? Convert.ToInt16(item["ServicePackMajorVersion"], CultureInfo.InvariantCulture) : Convert.ToInt16(0);
                    info.wServicePackMinor = item["ServicePackMinorVersion"] != null ? Convert.ToInt16(item["ServicePackMinorVersion"], CultureInfo.InvariantCulture) : Convert.ToInt16(0);
                    info.wSuiteMask = item["SuiteMask"] != null ? Convert.ToInt16(item["SuiteMask"], CultureInfo.InvariantCulture) : Convert.ToInt16(0);
                    info.wProductType = item["ProductType"] != null ? Convert.ToByte(item["ProductType"], CultureInfo.InvariantCulture) : Convert.ToByte(0);
                    populated = true;
                    return info;
                }
            }
        }
        catch (Exception e) // If that attempt fails, fall back to GetVersionEx
        {
            _log.Warn($"Failed to read Win32_OperatingSystem, falling back to GetVersionEx", e);
            // On failure the struct returns with only its size set and populated false.
            if (!OperatingSystemNativeMethods.GetVersionEx(ref info))
            {
                return info;
            }
            populated = true;
        }
        return info;
    }

    /// <summary>Operating system details: WMI queries, page files, HAL version, and paths.</summary>
    public Task<OperatingSystemDetailsSnapshot> GetDetailsAsync(CancellationToken cancellationToken = default) =>
        Task.Run(() =>
        {
            // Checked before taking the lock, so a cancelled caller never waits on another
            // caller's read.
            cancellationToken.ThrowIfCancellationRequested();
            OperatingSystemDetailsSnapshot details;
            lock (_detailsLock)
            {
                // The first caller reads while the others wait on the lock. If ReadDetails throws,
                // nothing is cached and the next call tries again.
                details = _cachedDetails ?? (_cachedDetails = ReadDetails(cancellationToken));
            }
            // The time zone is read on every call so a later zone change is reflected.
            return details with { TimeZoneId = ReadTimeZoneId() };
        }, cancellationToken);

    /// <summary>Current memory usage.</summary>
    /// <returns>Point-in-time memory figures.</returns>
    public MemoryStatusSnapshot GetMemoryStatus() => NativeSystemSampler.ReadMemoryStatus();

    private OperatingSystemDetailsSnapshot ReadDetails(CancellationToken cancellationToken)
    {
        string? manufacturer = null;
        string? otherDescription = null;
        string? bootDevice = null;
        string? systemDevice = null;
        string? localeName = null;
        bool? dep = null;
        WmiQuery.ForEach("root\\CIMV2", "SELECT Manufacturer, OtherTypeDescription, BootDevice, SystemDevice, Locale, DataExecutionPrevention_Available FROM Win32_OperatingSystem", obj =>
        {
            manufacturer = WmiQuery.GetString(obj, "Manufacturer");
            otherDescription = WmiQuery.GetString(obj, "OtherTypeDescription");
            bootDevice = WmiQuery.GetString(obj, "BootDevice");
            systemDevice = WmiQuery.GetString(obj, "SystemDevice");
            // Win32_OperatingSystem reports Locale as a hexadecimal LCID string, converted here to
            // a culture name.
            localeName = LocaleNameFromLcid(WmiQuery.GetString(obj, "Locale"));
            dep = WmiQuery.GetBoolean(obj, "DataExecutionPrevention_Available");
        }, _log, cancellationToken);

        // Entries without a Name are skipped, so PageFiles may be shorter than the WMI result.
        var pageFiles = new List<PageFileInfo>();
        // AllocatedBaseSize and CurrentUsage are reported in MB, converted to bytes here.
        WmiQuery.ForEach("root\\CIMV2", "SELECT Name, AllocatedBaseSize, CurrentUsage FROM Win32_PageFileUsage", obj =>
        {
            var name = WmiQuery.GetString(obj, "Name");
            if (name is not null)
            {
                pageFiles.Add(new PageFileInfo(
                    name,
                    MegaBytes(WmiQuery.GetUInt64(obj, "AllocatedBaseSize")),
                    MegaBytes(WmiQuery.GetUInt64(obj, "CurrentUsage"))));
            }
        }, _log, cancellationToken);

        return new OperatingSystemDetailsSnapshot
        {
            Manufacturer = manufacturer,
            OtherTypeDescription = otherDescription,
            BootDevice = bootDevice,
            SystemDevice = systemDevice,
            LocaleName = localeName,
            HalVersion = ReadHalVersion(),
            WindowsDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            SystemDirectory = Environment.SystemDirectory,
            DataExecutionPreventionAvailable = dep,
            PageFiles = pageFiles,
        };
    }

    /// <summary>
    /// For example, 2048 MB gives 2048 × 1024 × 1024 = 2,147,483,648 bytes; a null input stays null
    /// through the lifted multiplication.
    /// </summary>
    private static ulong? MegaBytes(ulong? megaBytes) => megaBytes is null ? null : megaBytes * 1024UL * 1024UL;

    /// <summary>Converts a hexadecimal locale identifier (LCID) to an RFC 4646 locale name.</summary>
    internal static string? LocaleNameFromLcid(string? lcidHex)
    {
        // For example, "0409" parses as 0x409 = 1033, which GetCultureInfo maps to "en-US". A "0x"
        // prefix is not accepted by HexNumber, so such input returns null.
        if (string.IsNullOrEmpty(lcidHex) || !int.TryParse(lcidHex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int lcid))
        {
            return null;
        }
        try
        {
            // Only CultureNotFoundException is turned into null; any other exception reaches the
            // caller.
            return CultureInfo.GetCultureInfo(lcid).Name;
        }
        catch (CultureNotFoundException)
        {
            return null;
        }
    }

    /// <summary>The HAL version, from hal.dll's file version metadata.</summary>
    private Version? ReadHalVersion()
    {
        try
        {
            var path = Path.Combine(Environment.SystemDirectory, "hal.dll");
            // A missing file returns null without logging; other failures are logged at debug
            // level below.
            if (!File.Exists(path))
            {
                return null;
            }
            var info = FileVersionInfo.GetVersionInfo(path);
            // The version is built from the numeric file version parts rather than from the
            // FileVersion string.
            return new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
        }
        catch (Exception e)
        {
            _log.Debug("OperatingSystemProvider: hal.dll version not readable: " + e.Message);
            return null;
        }
    }

    /// <summary>The identifier of the local time zone.</summary>
    private static string? ReadTimeZoneId()
    {
        try
        {
            // TimeZoneInfo.Local memoizes; clear so a later change is seen.
            TimeZoneInfo.ClearCachedData();
            // On Windows this is the Windows time zone identifier, not an IANA name.
            return TimeZoneInfo.Local.Id;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
