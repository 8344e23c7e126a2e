/*
 * Reads disk hardware details for a drive and prints them to the console. A drive letter can go
 * straight to DiskHardwareInfo.GetHardwareInfo, or the details can come from a volume FileObject
 * through its HardwareInfo property. A null result stands for unavailable information, so each
 * method checks for null before reading any property. The two helpers at the end turn the same
 * data into a bool (is it a solid state drive) or a string (the connection type).
 */
using System;
using System.IO;
using MelsaRa.DiskStat.WinApp.Logic;

namespace MelsaRa.DiskStat.WinApp.Examples;

/// <summary>
/// Examples demonstrating how to use DiskHardwareInfo
/// </summary>
public static class DiskHardwareInfoExample
{
    /// <summary>
    /// Example 1: Get hardware information for a drive
    /// </summary>
    public static void Example1_GetHardwareInfoForDrive()
    {
        string driveLetter = "C:";
        
        var hwInfo = DiskHardwareInfo.GetHardwareInfo(driveLetter);
        
        if (hwInfo != null)
        {
            Console.WriteLine($"Hardware information for drive {driveLetter}:");
            Console.WriteLine($"  Model: {hwInfo.Model}");
            Console.WriteLine($"  Manufacturer: {hwInfo.Manufacturer}");
            Console.WriteLine($"  Serial Number: {hwInfo.SerialNumber}");
            Console.WriteLine($"  Media Type: {hwInfo.MediaType}");
            Console.WriteLine($"  Bus Type: {hwInfo.BusType}");
            Console.WriteLine($"  S.M.A.R.T. Status: {hwInfo.SmartStatus}");
        }
        else
        {
            Console.WriteLine($"Hardware information not available for drive {driveLetter}");
        }
    }

    /// <summary>
    /// Example 2: Use with FileObject (DiskStat integration)
    /// </summary>
    public static void Example2_UseWithFileObject(FileObject volumeObject)
    {
        // Only volume roots or sub-roots carry hardware data here; any other object, or null,
        // returns without printing anything.
        if (volumeObject == null || !volumeObject.IsVolumeOrSubRoot)
            return;

        var hwInfo = volumeObject.HardwareInfo;
        
        if (hwInfo != null)
        {
            // Check if SSD
            bool isSSD = hwInfo.MediaType.Contains("SSD", StringComparison.OrdinalIgnoreCase);
            // isSSD is a case-insensitive substring match on MediaType, so "ssd" or "NVMe SSD"
            // both count.
            Console.WriteLine($"Is SSD: {isSSD}");
            
            // Check S.M.A.R.T. support
            if (hwInfo.SmartSupported == true)
            {
                Console.WriteLine("S.M.A.R.T. monitoring is available");
            }
            
            // Get capacity information
            if (hwInfo.BytesPerSector.HasValue && hwInfo.TotalSectors.HasValue)
            {
                // Casting BytesPerSector to long makes the multiplication 64-bit; for example 512
                // × 1,953,525,168 sectors = 1,000,204,886,016 bytes, far above int.MaxValue.
                long totalBytes = (long)hwInfo.BytesPerSector.Value * hwInfo.TotalSectors.Value;
                Console.WriteLine($"Physical capacity: {totalBytes:N0} bytes");
            }
        }
    }

    /// <summary>
    /// Example 3: Refresh hardware information
    /// </summary>
    public static void Example3_RefreshHardwareInfo(FileObject volumeObject)
    {
        if (volumeObject == null)
            return;

        // Refresh hardware information
        volumeObject.RefreshHardwareInfo();
        
        // HardwareInfo is read again after the refresh; if it is still null, nothing is printed.
        if (volumeObject.HardwareInfo != null)
        {
            Console.WriteLine("Hardware information has been refreshed");
        }
    }

    /// <summary>
    /// Example 4: Check specific properties
    /// </summary>
    public static void Example4_CheckSpecificProperties()
    {
        var hwInfo = DiskHardwareInfo.GetHardwareInfo("C:");
        
        if (hwInfo == null)
        {
            Console.WriteLine("Hardware information not available");
            // Returning early keeps every later property read from running on a null result.
            return;
        }

        // File-based compression detection
        if (hwInfo.Compressed.HasValue)
        {
            // The nullable values are printed only when known; an unknown value skips its line
            // rather than printing a default.
            Console.WriteLine($"Drive is compressed: {hwInfo.Compressed.Value}");
        }
        
        if (hwInfo.SupportsFileBasedCompression.HasValue)
        {
            Console.WriteLine($"Supports file-based compression: {hwInfo.SupportsFileBasedCompression.Value}");
        }
        
        // Partition information
        if (hwInfo.PartitionCount.HasValue)
        {
            Console.WriteLine($"Number of partitions: {hwInfo.PartitionCount.Value}");
        }
        
        if (!string.IsNullOrEmpty(hwInfo.PartitionStyle))
        {
            Console.WriteLine($"Partition style: {hwInfo.PartitionStyle}");
        }
        
        // Physical block size
        if (hwInfo.PhysicalBlockSize.HasValue)
        {
            Console.WriteLine($"Physical block size: {hwInfo.PhysicalBlockSize.Value} bytes");
        }
        
        // Device identification
        Console.WriteLine($"Device ID: {hwInfo.DeviceID}");
        // DeviceID and VolumeSerialNumber are printed without a check, so they can show as blank.
        Console.WriteLine($"Volume Serial Number: {hwInfo.VolumeSerialNumber}");
    }

    /// <summary>
    /// Example 5: Determine if drive is SSD
    /// </summary>
    public static bool IsSolidStateDrive(string driveLetter)
    {
        var hwInfo = DiskHardwareInfo.GetHardwareInfo(driveLetter);
        
        if (hwInfo == null)
            return false;
        
        // The drive counts as solid state if MediaType contains "SSD" or "Solid State", ignoring
        // case; "Fixed hard disk media" gives false, as does missing information.
        return hwInfo.MediaType.Contains("SSD", StringComparison.OrdinalIgnoreCase) ||
               hwInfo.MediaType.Contains("Solid State", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Example 6: Get connection type
    /// </summary>
    public static string GetDriveConnectionType(string driveLetter)
    {
        var hwInfo = DiskHardwareInfo.GetHardwareInfo(driveLetter);
        
        // Missing information and an empty BusType both map to the localized Unknown text;
        // otherwise BusType is returned unchanged.
        if (hwInfo == null)
            return Properties.Resources.DiskInfo_Unknown;
        
        if (string.IsNullOrEmpty(hwInfo.BusType))
            return Properties.Resources.DiskInfo_Unknown;
        
        return hwInfo.BusType;
    }
}
