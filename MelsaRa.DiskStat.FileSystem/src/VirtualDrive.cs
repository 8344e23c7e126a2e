/*
 * Holds one drive's recorded properties as read from an analysis database, together with derived
 * space and drive-kind checks.
 */
using MelsaRa.Shared.Lib.Base.FileEx;
using System;

namespace MelsaRa.DiskStat.FileSystem
{
    public class VirtualDrive
    {
        public string Name { get; set; } = string.Empty;
        public DriveType DriveType { get; set; }
        public string VolumeLabel { get; set; } = string.Empty;
        public string SerialNo { get; set; } = string.Empty;
        public string MachineName { get; set; } = string.Empty;
        public bool IsReady { get; set; }
        public long TotalSize { get; set; } = 0;
        public long AvailableFreeSpace { get; set; } = 0;
        /// <summary>
        /// Derived on each read; for example, a total of 500 with 120 free gives 380 used.
        /// </summary>
        public long UsedSpace { get => TotalSize - AvailableFreeSpace; }

        public bool IsFixed => DriveType == DriveType.Fixed && !IsRemovable;
        public bool IsNetwork => DriveType == DriveType.Network;
        public bool IsRemovable => DriveType == DriveType.Removable;

        public string NetworkShare { get; set; } = string.Empty;
        public string NetworkPath { get; set; } = string.Empty;
        public string DatabasePath { get; set; } = string.Empty;
        /// <summary>
        /// The root of Name passed through RemoveLastDirectorySeparator; Path.GetPathRoot gives an
        /// empty string for a relative name.
        /// </summary>
        public string LogicalDiskVolume => FileOps.RemoveLastDirectorySeparator(Path.GetPathRoot(Name));
        /// <summary>
        /// Nullable, but values filled by FindVolumes are always set, with DateTime.MinValue when
        /// the column is missing.
        /// </summary>
        public DateTime? DateCreated { get; set; }
    }
}
