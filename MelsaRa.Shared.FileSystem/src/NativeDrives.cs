using System.IO;
using System.Text;
using MelsaRa.Shared.Lib.Base.FileEx;

namespace MelsaRa.Shared.FileSystem;

/// <summary>
/// A drive of this machine as DriveInfo reports it, with its serial number and, for a mapped
/// network drive, the server (NetworkPath, "\\server") and the share (NetworkShare) it maps.
/// </summary>
public class NativeDrive
{
    public string Name { get; set; } = string.Empty;
    public string VolumeLabel { get; set; } = string.Empty;
    public DriveType DriveType { get; set; } = DriveType.Unknown;
    public bool IsReady { get; set; }
    public long TotalSize { get; set; }
    public long AvailableFreeSpace { get; set; }
    public string SerialNo { get; set; } = string.Empty;
    public string MachineName { get; set; } = string.Empty;
    public string NetworkPath { get; set; } = string.Empty;
    public string NetworkShare { get; set; } = string.Empty;

    public NativeDrive(DriveInfo driveInfo)
    {
        Name = driveInfo.Name;
        DriveType = driveInfo.DriveType;
        MachineName = Environment.MachineName;
        try
        {
            IsReady = driveInfo.IsReady;
            if (IsReady)
            {
                VolumeLabel = driveInfo.VolumeLabel;
                TotalSize = driveInfo.TotalSize;
                AvailableFreeSpace = driveInfo.AvailableFreeSpace;
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            IsReady = false;
        }

        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        if (IsReady && NativeMethods.GetVolumeInformation(Name.AddMissingDirectorySeparator(), new StringBuilder(261), 261, out uint serialNo, out _, out _, new StringBuilder(261), 261))
        {
            SerialNo = $"{serialNo >> 16:X4}-{serialNo & 0xFFFF:X4}";
        }

        if (DriveType == DriveType.Network)
        {
            var remoteName = new StringBuilder(1024);
            int length = remoteName.Capacity;
            int result = NativeMethods.WNetGetConnection(Name.RemoveLastDirectorySeparator(), remoteName, ref length);
            // A remembered connection that is not connected still reports where it points.
            if (result == 0 || result == NativeMethods.ERROR_CONNECTION_UNAVAIL)
            {
                string unc = remoteName.ToString().RemoveLastDirectorySeparator();
                int separator = unc.LastIndexOf('\\');
                NetworkPath = separator > 1 ? unc[..separator] : unc;
                NetworkShare = separator > 1 ? unc[(separator + 1)..] : string.Empty;
            }
        }
    }
}

/// <summary>
/// The drives of this machine.
/// </summary>
public static class NativeDrives
{
    /// <summary>
    /// All drives with a root folder; removable drives only when allowed, and drives that are not
    /// ready left out when hideDrivesNotReady is set.
    /// </summary>
    public static List<NativeDrive> GetAllDrives(bool allowRemovableDrives, bool hideDrivesNotReady)
    {
        var drives = new List<NativeDrive>();
        foreach (var driveInfo in DriveInfo.GetDrives())
        {
            if (driveInfo.DriveType == DriveType.NoRootDirectory || (!allowRemovableDrives && driveInfo.DriveType == DriveType.Removable))
            {
                continue;
            }

            var drive = new NativeDrive(driveInfo);
            if (hideDrivesNotReady && !drive.IsReady)
            {
                continue;
            }
            drives.Add(drive);
        }
        return drives;
    }
}
