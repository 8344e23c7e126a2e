/*
 * Data record for one drive inside a backup, as AbstractVolumes receives it from
 * DiskBackupDrives.GetAllDrives. AbstractVolume copies it into a BackupDrive volume, with
 * ImageFilePath becoming DatabasePath.
 */
using MelsaRa.DiskImage.EAL.Lib;
using MelsaRa.Shared.Lib.Base.FileEx;

namespace MelsaRa.DiskStat.FileSystem
{
    public class DiskBackupDrive
    {
        public string Name { get; set; } = string.Empty;
        public string VolumeLabel { get; set; } = string.Empty;
        public string SerialNo { get; set; } = string.Empty;
        public string MachineName { get; set; } = string.Empty;
        public string NetworkShare { get; set; } = string.Empty;
        public string NetworkPath { get; set; } = string.Empty;
        public DriveType DriveType { get; set; }
        public bool IsReady { get; set; }
        public long TotalSize { get; set; }
        public long AvailableFreeSpace { get; set; }
        public long UsedSpace => TotalSize - AvailableFreeSpace;
        /// <summary>
        /// Only DriveType.Fixed counts; removable and network drives report through their own
        /// flags.
        /// </summary>
        public bool IsFixed => DriveType == DriveType.Fixed && !IsRemovable;
        public bool IsNetwork => DriveType == DriveType.Network;
        public bool IsRemovable => DriveType == DriveType.Removable;
        /// <summary>
        /// Recomputed from Name on every read; a Name of "E:\Data" gives the root "E:\" before
        /// FileOps processes it.
        /// </summary>
        public string LogicalDiskVolume => FileOps.RemoveLastDirectorySeparator(Path.GetPathRoot(this.Name));
        public string ImageFilePath { get; set; } = string.Empty;
        public DateTime? DateCreated { get; set; }
        public DiskImageFileSystem VolumeFilesystem { get; set; }
    }
}
