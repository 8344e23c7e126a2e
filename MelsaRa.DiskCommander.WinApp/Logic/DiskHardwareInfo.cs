/*
 * Reads a Windows drive's hardware and volume details through WMI and turns them into a per-drive
 * limit on concurrent reads. GetHardwareInfo normalizes a drive letter and fills a new instance in
 * three steps: the logical disk, then the physical disk reached through partition associations,
 * then the volume. Each step catches its own errors, so a partial result is still returned. While
 * the physical disk is read, media type, bus type and SMART support are resolved, preferring
 * MSFT_PhysicalDisk data from the storage namespace and falling back to Win32_DiskDrive
 * properties. GetConcurrentReadLimit classifies the drive from bus and media type and caches the
 * result per drive letter for the life of the process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using MelsaRa.DiskCommander.WinApp.Properties;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.DiskCommander.WinApp.Logic;

/// <summary>
/// Instances only carry data. Every value is filled in by the static GetHardwareInfo path, and any
/// field its queries could not read keeps its empty-string or null default.
/// </summary>
public class DiskHardwareInfo
{
    /// <summary>
    /// Returned for paths without a drive letter, for failed lookups, for USB drives and for drives
    /// whose media type could not be classified.
    /// </summary>
    private const int UnknownDriveReadLimit = 2;
    /// <summary>
    /// AllowsScatteredReads compares against this exact value, so changing it also changes which
    /// drives allow scattered reads.
    /// </summary>
    private const int SolidStateReadLimit = 16;

    /// <summary>
    /// Holds the computed limit per upper-case drive letter for the life of the process, with no
    /// expiry. It is shared across threads, so every access goes through a lock on the dictionary
    /// itself.
    /// </summary>
    private static readonly Dictionary<string, int> _readLimitCache =
        new(StringComparer.OrdinalIgnoreCase);

    public string Model { get; set; } = string.Empty;

    public string Manufacturer { get; set; } = string.Empty;

    public string SerialNumber { get; set; } = string.Empty;

    public string FirmwareVersion { get; set; } = string.Empty;

    public string InterfaceType { get; set; } = string.Empty;

    /// <summary>
    /// Holds either a Resources.DiskInfo_* value set by DetermineMediaType or stays empty when the
    /// physical disk was not found. IsSolidState and IsRotating match on it.
    /// </summary>
    public string MediaType { get; set; } = string.Empty;

    /// <summary>
    /// Holds a MapBusType name, the Win32_DiskDrive InterfaceType, or Resources.DiskInfo_Unknown,
    /// as chosen by ChooseBusType. DetermineReadLimit checks it for "USB" and "NVMe".
    /// </summary>
    public string BusType { get; set; } = string.Empty;

    public string DeviceID { get; set; } = string.Empty;

    public string PNPDeviceID { get; set; } = string.Empty;

    public string Status { get; set; } = string.Empty;

    public string SmartStatus { get; set; } = string.Empty;

    public long? TotalSectors { get; set; }

    public uint? BytesPerSector { get; set; }

    /// <summary>
    /// Taken from Win32_Volume.BlockSize, the same property that also feeds ClusterSize.
    /// </summary>
    public long? PhysicalBlockSize { get; set; }

    /// <summary>
    /// Null only until CheckSmartSupport runs. After that it is always true or false.
    /// </summary>
    public bool? SmartSupported { get; set; }

    public string PartitionStyle { get; set; } = string.Empty;

    public int? PartitionCount { get; set; }

    public string FileSystemType { get; set; } = string.Empty;

    public string VolumeSerialNumber { get; set; } = string.Empty;

    public string VolumeName { get; set; } = string.Empty;

    public bool? Compressed { get; set; }

    public bool? SupportsFileBasedCompression { get; set; }

    /// <summary>
    /// Derived as ClusterSize / BytesPerSector. It stays null when the sector size is missing or
    /// zero.
    /// </summary>
    public uint? SectorsPerCluster { get; set; }

    public uint? ClusterSize { get; set; }

    /// <summary>
    /// Reduces the path to its root and accepts only a root whose second character is a colon. For
    /// example, "d:\\data\\x.bin" gives root "d:\\" and key "D", while a UNC path such as
    /// "\\\\server\\share\\f" or a relative "foo" gets UnknownDriveReadLimit without any WMI query.
    /// </summary>
    public static int GetConcurrentReadLimit(string path)
    {
        string? pathRoot = null;
        // If Path.GetPathRoot throws ArgumentException, pathRoot stays null and the check below
        // returns the default limit.
        try
        {
            pathRoot = Path.GetPathRoot(path);
        }
        catch (ArgumentException)
        {
        }

        if (string.IsNullOrEmpty(pathRoot) || pathRoot.Length < 2 || pathRoot[1] != ':')
        {
            return UnknownDriveReadLimit;
        }

        var driveLetter = pathRoot.Substring(0, 1).ToUpperInvariant();

        // The lock covers only the lookup, not the WMI queries below. Concurrent callers for an
        // uncached drive may therefore each run the classification, and each stores its own
        // result.
        lock (_readLimitCache)
        {
            if (_readLimitCache.TryGetValue(driveLetter, out var cachedLimit))
            {
                return cachedLimit;
            }
        }

        // Starts at the default, so a null result from GetHardwareInfo or any exception leaves the
        // limit at 2. That value is still cached, so the drive is not queried again.
        var limit = UnknownDriveReadLimit;
        try
        {
            var info = GetHardwareInfo(driveLetter + ":");
            if (info != null)
            {
                limit = DetermineReadLimit(info);
            }
        }
        catch (Exception exception)
        {
            Internals.Log?.Debug($"GetConcurrentReadLimit: {driveLetter}: not classified, using {limit}: {exception.Message}");
        }

        lock (_readLimitCache)
        {
            _readLimitCache[driveLetter] = limit;
        }

        Internals.Log?.Debug($"GetConcurrentReadLimit: {driveLetter}: limit={limit}");
        return limit;
    }

    /// <summary>
    /// True only when GetConcurrentReadLimit yields SolidStateReadLimit, that is, for a non-USB
    /// drive on an NVMe bus or with solid-state media.
    /// </summary>
    public static bool AllowsScatteredReads(string path)
    {
        return GetConcurrentReadLimit(path) == SolidStateReadLimit;
    }

    /// <summary>
    /// Classifies a drive by bus and media type. The bus type is checked first,
    /// so USB drives keep the default limit; rotating drives get a single reader.
    /// </summary>
    private static int DetermineReadLimit(DiskHardwareInfo info)
    {
        // For example, a drive in a USB enclosure whose Model contains "NVMe" still returns the
        // default, because this check runs before the NVMe and media checks.
        if (Mentions(info.BusType, "USB"))
        {
            return UnknownDriveReadLimit;
        }

        // BusType "NVMe" comes from MapBusType code 17. IsSolidState also catches NVMe drives
        // whose bus could only be read as the coarse interface type.
        if (Mentions(info.BusType, "NVMe") || IsSolidState(info))
        {
            return SolidStateReadLimit;
        }

        if (IsRotating(info))
        {
            return 1;
        }

        // Reached when MediaType is empty, for example when no partition or disk was found, or
        // when it is Resources.DiskInfo_Unknown.
        return UnknownDriveReadLimit;
    }

    /// <summary>
    /// The exact comparisons match the resource strings that DetermineMediaType stores. The
    /// case-insensitive keyword checks also match the English terms in any other text that ends up
    /// in MediaType or Model.
    /// </summary>
    private static bool IsSolidState(DiskHardwareInfo info)
    {
        return string.Equals(info.MediaType, Resources.DiskInfo_SSD, StringComparison.Ordinal)
            || string.Equals(info.MediaType, Resources.DiskInfo_SCM, StringComparison.Ordinal)
            || Mentions(info.MediaType, "SSD")
            || Mentions(info.MediaType, "Solid State")
            || Mentions(info.Model, "NVMe");
    }

    private static bool IsRotating(DiskHardwareInfo info)
    {
        return string.Equals(info.MediaType, Resources.DiskInfo_HDD, StringComparison.Ordinal)
            || Mentions(info.MediaType, "HDD")
            || Mentions(info.MediaType, "Hard Disk");
    }

    /// <summary>
    /// False for null or empty input, so properties left at their defaults never match.
    /// </summary>
    private static bool Mentions(string value, string term)
    {
        return !string.IsNullOrEmpty(value)
               && value.Contains(term, StringComparison.OrdinalIgnoreCase);
    }
    
    /// <summary>
    /// Accepts "C", "C:" or "C:\\" and normalizes each to "C:". Returns null for empty input or if
    /// an exception escapes the three steps. Otherwise it returns an instance even when every step
    /// found nothing.
    /// </summary>
    public static DiskHardwareInfo? GetHardwareInfo(string driveLetter)
    {
        if (string.IsNullOrEmpty(driveLetter))
        {
            Internals.Log?.Debug("GetHardwareInfo: Drive letter is null or empty");
            return null;
        }

        // The order of the three steps matters. GetVolumeInfo fills the file system and serial
        // only if GetLogicalDiskInfo left them empty, and it needs BytesPerSector from
        // GetPhysicalDiskInfo to compute SectorsPerCluster.
        try
        {
            var info = new DiskHardwareInfo();

            // Ensure drive letter format (e.g., "C:")
            var formattedDriveLetter = driveLetter.TrimEnd('\\', '/');
            if (!formattedDriveLetter.EndsWith(":"))
            {
                formattedDriveLetter += ":";
            }

            Internals.Log?.Debug($"GetHardwareInfo: Getting hardware info for drive {formattedDriveLetter}");

            // Get logical disk info
            GetLogicalDiskInfo(formattedDriveLetter, info);

            // Get physical disk info
            GetPhysicalDiskInfo(formattedDriveLetter, info);

            // Get volume info
            GetVolumeInfo(formattedDriveLetter, info);

            Internals.Log?.Debug($"GetHardwareInfo: Successfully retrieved hardware info for drive {formattedDriveLetter}");
            return info;
        }
        catch (Exception ex)
        {
            Internals.Log?.Error($"GetHardwareInfo: Failed to retrieve hardware info for drive {driveLetter}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Copies file system, volume serial, label and compression flags from the first matching
    /// Win32_LogicalDisk. A missing row or a failed query only logs and leaves the defaults.
    /// </summary>
    private static void GetLogicalDiskInfo(string driveLetter, DiskHardwareInfo info)
    {
        try
        {
            // Query Win32_LogicalDisk
            var query = $"SELECT * FROM Win32_LogicalDisk WHERE DeviceID = '{EscapeWql(driveLetter)}'";
            Internals.Log?.Debug($"GetLogicalDiskInfo: Querying Win32_LogicalDisk for {driveLetter}");

            // The drive letter is passed through EscapeWql before it goes into the query string,
            // because WQL string literals treat a backslash as an escape character.
            using var searcher = new ManagementObjectSearcher(query);
            var collection = searcher.Get();

            int count = 0;
            foreach (ManagementObject disk in collection)
            {
                count++;
                info.FileSystemType = GetPropertyValue(disk, "FileSystem");
                info.VolumeSerialNumber = GetPropertyValue(disk, "VolumeSerialNumber");
                info.VolumeName = GetPropertyValue(disk, "VolumeName");
                info.Compressed = GetPropertyBool(disk, "Compressed");
                info.SupportsFileBasedCompression = GetPropertyBool(disk, "SupportsFileBasedCompression");

                // Media type from Win32_LogicalDisk (may not always be populated)
                var mediaType = GetPropertyValue(disk, "MediaType");
                Internals.Log?.Debug($"GetLogicalDiskInfo: Found logical disk - FileSystem={info.FileSystemType}, MediaType={mediaType}");
                break; // Should only be one
            }

            if (count == 0)
            {
                Internals.Log?.Warning($"GetLogicalDiskInfo: No logical disk found for {driveLetter}");
            }
        }
        catch (Exception ex)
        {
            Internals.Log?.Error($"GetLogicalDiskInfo: Error querying Win32_LogicalDisk for {driveLetter}: {ex.Message}");
        }
    }

    /// <summary>
    /// Walks two WMI associations: logical disk to partition, then partition to physical drive.
    /// When a volume maps to several partitions, only the first partition is followed.
    /// </summary>
    private static void GetPhysicalDiskInfo(string driveLetter, DiskHardwareInfo info)
    {
        try
        {
            // First, get the partition(s) for this logical disk
            var partitionQuery = $"ASSOCIATORS OF {{Win32_LogicalDisk.DeviceID='{EscapeWql(driveLetter)}'}} WHERE AssocClass = Win32_LogicalDiskToPartition";
            Internals.Log?.Debug($"GetPhysicalDiskInfo: Querying for partition association for {driveLetter}");

            ManagementObject? partition = null;
            using (var searcher = new ManagementObjectSearcher(partitionQuery))
            {
                var collection = searcher.Get();
                int partitionCount = 0;
                foreach (ManagementObject part in collection)
                {
                    partitionCount++;
                    partition = part;
                    Internals.Log?.Debug($"GetPhysicalDiskInfo: Found partition {part["DeviceID"]}");
                    break; // Use first partition
                }

                if (partitionCount == 0)
                {
                    Internals.Log?.Warning($"GetPhysicalDiskInfo: No partition found for {driveLetter}");
                    // Returning here leaves all physical fields, including BusType and MediaType,
                    // at their defaults, so GetConcurrentReadLimit falls back to the default
                    // limit.
                    return;
                }
            }

            // Now get the physical disk from the partition
            var diskQuery = $"ASSOCIATORS OF {{Win32_DiskPartition.DeviceID='{partition["DeviceID"]}'}} WHERE AssocClass = Win32_DiskDriveToDiskPartition";

            Internals.Log?.Debug($"GetPhysicalDiskInfo: Querying for physical disk");
            using var diskSearcher = new ManagementObjectSearcher(diskQuery);
            var diskCollection = diskSearcher.Get();
            
            int diskCount = 0;
            foreach (ManagementObject disk in diskCollection)
            {
                diskCount++;
                // Model and InterfaceType are assigned before the helper calls below because
                // DetermineMediaType reads info.Model and DetermineBusType reads
                // info.InterfaceType.
                info.Model = GetPropertyValue(disk, "Model");
                info.Manufacturer = GetPropertyValue(disk, "Manufacturer");
                // GetPropertyValue never returns null. Trim strips the padding that some drives
                // report around the serial.
                info.SerialNumber = GetPropertyValue(disk, "SerialNumber")?.Trim() ?? string.Empty;
                info.FirmwareVersion = GetPropertyValue(disk, "FirmwareRevision");
                info.InterfaceType = GetPropertyValue(disk, "InterfaceType");
                info.DeviceID = GetPropertyValue(disk, "DeviceID");
                info.PNPDeviceID = GetPropertyValue(disk, "PNPDeviceID");
                info.Status = GetPropertyValue(disk, "Status");

                Internals.Log?.Debug($"GetPhysicalDiskInfo: Found physical disk - Model={info.Model}, Manufacturer={info.Manufacturer}");

                // Sector information
                info.TotalSectors = GetPropertyLong(disk, "TotalSectors");
                info.BytesPerSector = GetPropertyUInt(disk, "BytesPerSector");
                info.PartitionCount = GetPropertyInt(disk, "Partitions");

                // Determine media type
                DetermineMediaType(disk, info);

                // Determine bus type
                DetermineBusType(disk, info);

                // Check SMART status capability
                CheckSmartSupport(disk, info);

                break; // Should only be one physical disk per partition
            }

            if (diskCount == 0)
            {
                Internals.Log?.Warning($"GetPhysicalDiskInfo: No physical disk found for partition {partition["DeviceID"]}");
            }

            // The partition object was kept outside its searcher's using block so its DeviceID
            // could be used for the second query. It is released only after that query and the
            // warning above.
            partition?.Dispose();
        }
        catch (Exception ex)
        {
            Internals.Log?.Error($"GetPhysicalDiskInfo: Error querying physical disk info for {driveLetter}: {ex.Message}");
        }
    }

    /// <summary>
    /// Win32_Volume.DriveLetter includes the colon, so the normalized "C:" form is used as the key.
    /// </summary>
    private static void GetVolumeInfo(string driveLetter, DiskHardwareInfo info)
    {
        try
        {
            var query = $"SELECT * FROM Win32_Volume WHERE DriveLetter = '{EscapeWql(driveLetter)}'";
            Internals.Log?.Debug($"GetVolumeInfo: Querying Win32_Volume for {driveLetter}");

            using var searcher = new ManagementObjectSearcher(query);
            var collection = searcher.Get();
            
            int count = 0;
            foreach (ManagementObject volume in collection)
            {
                count++;
                // Only fills gaps left by Win32_LogicalDisk, which has priority for these two
                // fields.
                if (string.IsNullOrEmpty(info.FileSystemType))
                {
                    info.FileSystemType = GetPropertyValue(volume, "FileSystem");
                }
                if (string.IsNullOrEmpty(info.VolumeSerialNumber))
                {
                    info.VolumeSerialNumber = GetPropertyValue(volume, "SerialNumber");
                }

                // Get block size (physical block size)
                info.PhysicalBlockSize = GetPropertyLong(volume, "BlockSize");

                // Compute cluster size from BlockSize
                var blockSize = GetPropertyUInt(volume, "BlockSize");
                if (blockSize.HasValue)
                {
                    info.ClusterSize = blockSize.Value;
                    if (info.BytesPerSector.HasValue && info.BytesPerSector.Value > 0)
                    {
                        // Integer division. For example, BlockSize 4096 with BytesPerSector 512
                        // gives 8, and 4096 with 4096 gives 1.
                        info.SectorsPerCluster = blockSize.Value / info.BytesPerSector.Value;
                    }
                }

                Internals.Log?.Debug($"GetVolumeInfo: Found volume - BlockSize={info.PhysicalBlockSize}, ClusterSize={info.ClusterSize}, SectorsPerCluster={info.SectorsPerCluster}");
                break;
            }

            if (count == 0)
            {
                Internals.Log?.Warning($"GetVolumeInfo: No volume found for {driveLetter}");
            }
        }
        catch (Exception ex)
        {
            Internals.Log?.Error($"GetVolumeInfo: Error querying Win32_Volume for {driveLetter}: {ex.Message}");
        }
    }

    /// <summary>
    /// Tries up to four sources in order and stops at the first one that decides. Any
    /// MSFT_PhysicalDisk code other than 0 is accepted, including unmapped codes that become
    /// DiskInfo_Unknown. Only Unspecified moves on to the model-name and Win32_DiskDrive checks.
    /// </summary>
    private static void DetermineMediaType(ManagementObject disk, DiskHardwareInfo info)
    {
        try
        {
            // PRIMARY: Try MSFT_PhysicalDisk via ManagementObjectSearcher (Windows 8+)
            string deviceId = GetPropertyValue(disk, "DeviceID");
            if (!string.IsNullOrEmpty(deviceId))
            {
                // An empty result, for a DeviceID without a PHYSICALDRIVE number, skips the
                // storage-namespace query entirely.
                string diskNumber = ExtractDiskNumber(deviceId);
                if (!string.IsNullOrEmpty(diskNumber))
                {
                    Internals.Log?.Debug($"DetermineMediaType: Querying MSFT_PhysicalDisk for disk {diskNumber}");
                    try
                    {
                        var query = $"SELECT MediaType FROM MSFT_PhysicalDisk WHERE DeviceId = '{diskNumber}'";
                        using var searcher = new ManagementObjectSearcher(@"root\Microsoft\Windows\Storage", query);
                        foreach (ManagementObject physDisk in searcher.Get())
                        {
                            var mediaType = GetPropertyUShort(physDisk, "MediaType");
                            var mappedMediaType = MapPhysicalDiskMediaType(mediaType);
                            if (!string.Equals(mappedMediaType, Resources.DiskInfo_Unspecified, StringComparison.Ordinal))
                            {
                                info.MediaType = mappedMediaType;
                                Internals.Log?.Debug($"DetermineMediaType: Got media type {info.MediaType} (value={mediaType}) from MSFT_PhysicalDisk");
                                return;
                            }
                            Internals.Log?.Debug("DetermineMediaType: MSFT_PhysicalDisk returned Unspecified, will try other methods");
                        }
                    }
                    catch (ManagementException mex)
                    {
                        Internals.Log?.Debug($"DetermineMediaType: MSFT_PhysicalDisk query failed (may not be Windows 8+): {mex.Message}");
                    }
                    catch (UnauthorizedAccessException uaex)
                    {
                        Internals.Log?.Debug($"DetermineMediaType: Access denied to MSFT_PhysicalDisk: {uaex.Message}");
                    }
                    catch (Exception mpdEx)
                    {
                        Internals.Log?.Warning($"DetermineMediaType: Unexpected error querying MSFT_PhysicalDisk: {mpdEx.Message}");
                    }
                }
            }

            // SECONDARY: Check model name for SSD keywords
            var modelUpper = info.Model?.ToUpperInvariant() ?? "";
            if (modelUpper.Contains("NVME") || modelUpper.Contains("SSD") || modelUpper.Contains("SOLID STATE"))
            {
                info.MediaType = Resources.DiskInfo_SSD;
                Internals.Log?.Debug($"DetermineMediaType: Detected SSD from model name '{info.Model}'");
                return;
            }

            // TERTIARY: Check MediaType property from Win32_DiskDrive
            var mediaTypeStr = GetPropertyValue(disk, "MediaType");
            Internals.Log?.Debug($"DetermineMediaType: MediaType property = '{mediaTypeStr}'");
            if (!string.IsNullOrEmpty(mediaTypeStr))
            {
                if (mediaTypeStr.Contains("SSD", StringComparison.OrdinalIgnoreCase) ||
                    mediaTypeStr.Contains("Solid State", StringComparison.OrdinalIgnoreCase))
                {
                    info.MediaType = Resources.DiskInfo_SSD;
                    Internals.Log?.Debug($"DetermineMediaType: Detected SSD from MediaType property");
                    return;
                }
                if (mediaTypeStr.Contains("HDD", StringComparison.OrdinalIgnoreCase))
                {
                    info.MediaType = Resources.DiskInfo_HDD;
                    Internals.Log?.Debug($"DetermineMediaType: Detected HDD from MediaType property");
                    return;
                }
            }

            // FALLBACK: Do not assume HDD; mark the media type as unknown
            if (string.IsNullOrEmpty(info.MediaType))
            {
                info.MediaType = Resources.DiskInfo_Unknown;
                Internals.Log?.Debug($"DetermineMediaType: Unable to determine media type, set to {Resources.DiskInfo_Unknown}");
            }
        }
        catch (Exception ex)
        {
            Internals.Log?.Error($"DetermineMediaType: Error determining media type: {ex.Message}");
            if (string.IsNullOrEmpty(info.MediaType))
            {
                info.MediaType = Resources.DiskInfo_Unknown;
            }
        }
    }

    /// <summary>
    /// Looks up the numeric bus type for the same disk number in MSFT_PhysicalDisk. Any failure
    /// leaves it null, and GetPropertyUShort turns a missing value into 0. ChooseBusType treats
    /// both cases as absent.
    /// </summary>
    private static void DetermineBusType(ManagementObject disk, DiskHardwareInfo info)
    {
        // MSFT_PhysicalDisk.BusType is the detailed bus type; InterfaceType is
        // only the coarse legacy category and serves as the fallback.
        ushort? detailedBusType = null;
        try
        {
            var deviceId = GetPropertyValue(disk, "DeviceID");
            if (!string.IsNullOrEmpty(deviceId))
            {
                var diskNumber = ExtractDiskNumber(deviceId);
                if (!string.IsNullOrEmpty(diskNumber))
                {
                    var query = $"SELECT BusType FROM MSFT_PhysicalDisk WHERE DeviceId = '{diskNumber}'";
                    using var searcher = new ManagementObjectSearcher(@"root\Microsoft\Windows\Storage", query);
                    foreach (ManagementObject physDisk in searcher.Get())
                    {
                        detailedBusType = GetPropertyUShort(physDisk, "BusType");
                        break;
                    }
                }
            }
        }
        catch
        {
            // Older Windows without the Storage namespace; fall back below.
        }

        info.BusType = ChooseBusType(detailedBusType, info.InterfaceType);
    }

    /// <summary>
    /// Resolves the detailed bus type, falling back to the coarse Win32_DiskDrive
    /// interface type, then to "Unknown".
    /// </summary>
    internal static string ChooseBusType(ushort? detailed, string? interfaceType)
    {
        // Zero is treated like a missing value, because GetPropertyUShort returns 0 both for a
        // missing property and for the Unknown code. For example, 17 gives "NVMe", while 0 with
        // InterfaceType "SCSI" gives "SCSI", and 0 with an empty InterfaceType gives
        // DiskInfo_Unknown.
        if (detailed.HasValue && detailed.Value != 0)
        {
            return MapBusType(detailed.Value);
        }

        if (!string.IsNullOrEmpty(interfaceType))
        {
            return interfaceType!;
        }

        return Resources.DiskInfo_Unknown;
    }

    /// <summary>
    /// SmartSupported is null on entry for a new instance, so the HasValue check below means that
    /// no matching capability was found.
    /// </summary>
    private static void CheckSmartSupport(ManagementObject disk, DiskHardwareInfo info)
    {
        try
        {
            // Check if SMART is supported through capabilities
            var capabilities = disk["Capabilities"] as ushort[];
            if (capabilities != null)
            {
                foreach (var cap in capabilities)
                {
                    // Win32_DiskDrive capability 10 is "SMART Notification".
                    if (cap == 10)
                    {
                        info.SmartSupported = true;
                        info.SmartStatus = Resources.DiskInfo_Supported;
                        break;
                    }
                }
            }

            if (!info.SmartSupported.HasValue)
            {
                info.SmartSupported = false;
                info.SmartStatus = Resources.DiskInfo_NotSupported;
            }
        }
        catch
        {
            // Only an exception yields the Unknown status, which separates a failed read from a
            // confirmed absence of the capability.
            info.SmartSupported = false;
            info.SmartStatus = Resources.DiskInfo_Unknown;
        }
    }

   

    #region Property Helpers

    /// <summary>
    /// Doubles backslashes before escaping quotes, so the backslashes added for quotes are not
    /// doubled again. For example, "C:" passes unchanged and "a'b" becomes "a\\'b".
    /// </summary>
    private static string EscapeWql(string value)
    {
        return value.Replace("\\", "\\\\").Replace("'", "\\'");
    }

    /// <summary>
    /// Returns an empty string both for a null value and when the indexer throws, for instance
    /// because the class has no such property. Callers therefore never receive null.
    /// </summary>
    private static string GetPropertyValue(ManagementObject obj, string propertyName)
    {
        try
        {
            return obj[propertyName]?.ToString() ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Works from the text form, so a WMI boolean read as "True" or "False" parses. Null signals
    /// missing or unparsable, which keeps "unknown" apart from false.
    /// </summary>
    private static bool? GetPropertyBool(ManagementObject obj, string propertyName)
    {
        try
        {
            var value = obj[propertyName];
            if (value != null && bool.TryParse(value.ToString(), out var result))
            {
                return result;
            }
            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Parses the text form, so an unsigned WMI value above int.MaxValue yields null.
    /// </summary>
    private static int? GetPropertyInt(ManagementObject obj, string propertyName)
    {
        try
        {
            var value = obj[propertyName];
            if (value != null && int.TryParse(value.ToString(), out var result))
            {
                return result;
            }
            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Uses the boxed uint directly when possible and otherwise parses the text, so other numeric
    /// types within range still convert.
    /// </summary>
    private static uint? GetPropertyUInt(ManagementObject obj, string propertyName)
    {
        try
        {
            var value = obj[propertyName];
            if (value != null)
            {
                if (value is uint uintValue)
                    return uintValue;
                if (uint.TryParse(value.ToString(), out var result))
                    return result;
            }
            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns 0 instead of null, so callers cannot tell a missing property from a value of 0.
    /// MapPhysicalDiskMediaType and ChooseBusType both treat 0 as "no information".
    /// </summary>
    private static ushort GetPropertyUShort(ManagementObject obj, string propertyName)
    {
        try
        {
            var value = obj[propertyName];
            if (value != null)
            {
                if (value is ushort ushortValue)
                    return ushortValue;
                if (ushort.TryParse(value.ToString(), out var result))
                    return result;
            }
            return 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Handles boxed long and ulong directly and otherwise parses the text. Null means the property
    /// was missing, unreadable or not numeric.
    /// </summary>
    private static long? GetPropertyLong(ManagementObject obj, string propertyName)
    {
        try
        {
            var value = obj[propertyName];
            if (value != null)
            {
                if (value is long longValue)
                    return longValue;
                if (value is ulong ulongValue)
                    return (long)ulongValue;
                if (long.TryParse(value.ToString(), out var result))
                    return result;
            }
            return null;
        }
        catch
        {
            return null;
        }
    }

    #endregion

    #region Mapping Helpers

    /// <summary>
    /// Maps three Win32_DiskDrive media strings to display labels, passes any other text through
    /// unchanged and returns an empty string for empty input.
    /// </summary>
    private static string MapMediaType(string mediaType)
    {
        if (string.IsNullOrEmpty(mediaType))
            return string.Empty;

        return mediaType switch
        {
            "Fixed hard disk media" => "HDD (Hard Disk Drive)",
            "Removable Media" => "Removable Drive",
            "External hard disk media" => "External HDD",
            _ => mediaType
        };
    }

    /// <summary>
    /// Maps MSFT_PhysicalDisk.MediaType values to human-readable strings.
    /// MSFT_PhysicalDisk.MediaType: 0=Unspecified, 3=HDD, 4=SSD, 5=SCM (Storage Class Memory)
    /// </summary>
    private static string MapPhysicalDiskMediaType(ushort mediaType)
    {
        // Any code outside 0 and 3–5 maps to DiskInfo_Unknown. DetermineMediaType accepts that as
        // final, because it only retries on Unspecified.
        return mediaType switch
        {
            0 => MelsaRa.DiskCommander.WinApp.Properties.Resources.DiskInfo_Unspecified,
            3 => MelsaRa.DiskCommander.WinApp.Properties.Resources.DiskInfo_HDD,
            4 => MelsaRa.DiskCommander.WinApp.Properties.Resources.DiskInfo_SSD,
            5 => MelsaRa.DiskCommander.WinApp.Properties.Resources.DiskInfo_SCM,
            _ => MelsaRa.DiskCommander.WinApp.Properties.Resources.DiskInfo_Unknown
        };
    }

    private static string MapBusType(ushort busType)
    {
        // Numbers without a name keep their value in the text. For example, 42 becomes
        // DiskInfo_Unknown followed by " (42)", which helps when reading logs.
        return busType switch
        {
            0 => MelsaRa.DiskCommander.WinApp.Properties.Resources.DiskInfo_Unknown,
            1 => "SCSI",
            2 => "ATAPI",
            3 => "ATA",
            4 => "IEEE 1394",
            5 => "SSA",
            6 => "Fibre Channel",
            7 => "USB",
            8 => "RAID",
            9 => "iSCSI",
            10 => "SAS",
            11 => "SATA",
            12 => "SD",
            13 => "MMC",
            14 => "Virtual",
            15 => "File Backed Virtual",
            16 => "Storage Spaces",
            17 => "NVMe",
            _ => $"{MelsaRa.DiskCommander.WinApp.Properties.Resources.DiskInfo_Unknown} ({busType})"
        };
    }

    /// <summary>
    /// Extracts the disk number / object ID from a Windows device path.
    /// MSFT_PhysicalDisk.DeviceId is a string like "0", "1", "2" (the disk object ID),
    /// NOT a full device path. We need to extract the object ID from whatever
    /// format Win32_DiskDrive.DeviceID uses.
    /// </summary>
    private static string ExtractDiskNumber(string deviceId)
    {
        // Takes the digits after "PHYSICALDRIVE", whose 13 characters set the offset. For example,
        // "\\\\.\\PHYSICALDRIVE0" gives "0" and "\\\\.\\PHYSICALDRIVE12" gives "12".
        try
        {
            if (deviceId.Contains("PHYSICALDRIVE", StringComparison.OrdinalIgnoreCase))
            {
                int startIndex = deviceId.IndexOf("PHYSICALDRIVE", StringComparison.OrdinalIgnoreCase) + 13;
                // A DeviceID that ends right after "PHYSICALDRIVE" fails this check and yields an
                // empty string.
                if (startIndex < deviceId.Length)
                {
                    var diskNum = deviceId.Substring(startIndex);
                    // Accepts one to three digits only. A longer or non-numeric suffix yields an
                    // empty string, which makes both callers skip the MSFT_PhysicalDisk query.
                    if (!string.IsNullOrEmpty(diskNum) && diskNum.Length <= 3 && diskNum.All(char.IsDigit))
                    {
                        return diskNum;
                    }
                }
            }
            return string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    #endregion
}
