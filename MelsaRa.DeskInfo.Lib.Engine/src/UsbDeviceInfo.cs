using System.Management;

namespace MelsaRa.DeskInfo.Lib.Engine;

/// <summary>
/// One USB disk with its partitions and the logical disks (volumes) on them, filled by
/// <see cref="SystemUsbDrives"/> from Win32_DiskDrive, Win32_DiskPartition and Win32_LogicalDisk.
/// </summary>
public sealed class UsbDeviceInfo
{
    private readonly List<UsbPartitionInfo> _partitions = [];

    public string? Model { get; private set; }

    public string? PnpDeviceId { get; private set; }

    public string? SerialNumber { get; private set; }

    public ulong? Size { get; private set; }

    public IReadOnlyList<UsbPartitionInfo> Partitions => _partitions;

    /// <summary>Takes the disk's own properties from its Win32_DiskDrive object.</summary>
    internal void GetDiskDriveInfo(ManagementBaseObject diskDrive)
    {
        Model = WmiQuery.GetString(diskDrive, "Model") ?? WmiQuery.GetString(diskDrive, "Caption");
        PnpDeviceId = WmiQuery.GetString(diskDrive, "PNPDeviceID");
        SerialNumber = WmiQuery.GetString(diskDrive, "SerialNumber");
        Size = WmiQuery.GetUInt64(diskDrive, "Size");
    }

    /// <summary>Adds a partition; the logical disks read after it belong to it.</summary>
    internal void GetDiskPartitionInfo(ManagementBaseObject partition)
    {
        _partitions.Add(new UsbPartitionInfo(
            WmiQuery.GetString(partition, "DeviceID") ?? string.Empty,
            WmiQuery.GetUInt64(partition, "Size")));
    }

    /// <summary>Adds a logical disk to the partition added last.</summary>
    internal void GetLogicalDiskInfo(ManagementBaseObject logicalDisk)
    {
        if (_partitions.Count == 0)
            return;
        _partitions[^1].Add(new UsbLogicalDiskInfo(
            WmiQuery.GetString(logicalDisk, "DeviceID") ?? string.Empty,
            WmiQuery.GetString(logicalDisk, "VolumeName"),
            WmiQuery.GetString(logicalDisk, "FileSystem")));
    }
}

/// <summary>A partition of a USB disk.</summary>
public sealed class UsbPartitionInfo
{
    private readonly List<UsbLogicalDiskInfo> _logicalDisks = [];

    internal UsbPartitionInfo(string deviceId, ulong? size)
    {
        DeviceId = deviceId;
        Size = size;
    }

    /// <summary>The partition id, e.g. "Disk #2, Partition #0".</summary>
    public string DeviceId { get; }

    public ulong? Size { get; }

    public IReadOnlyList<UsbLogicalDiskInfo> LogicalDisks => _logicalDisks;

    internal void Add(UsbLogicalDiskInfo logicalDisk) => _logicalDisks.Add(logicalDisk);
}

/// <summary>A volume on a USB partition.</summary>
/// <param name="LogicalDiskVolume">The drive, e.g. "E:" (the form DiskDriveInfo.LogicalDiskVolume uses).</param>
/// <param name="VolumeName">The volume label.</param>
/// <param name="FileSystem">The file system, e.g. "FAT32".</param>
public sealed record UsbLogicalDiskInfo(string LogicalDiskVolume, string? VolumeName, string? FileSystem);
