/*
 * Holds one volume's descriptive data as read from an analysis database, plus values derived from
 * it: used space, drive-kind flags and the root of Name without its trailing separator.
 * DatabasePath records which database file the drive came from.
 */
using MelsaRa.Shared.Lib.Base.FileEx;
using System;
using System.IO;

namespace MelsaRa.Shared.FileSystem
{
    public class VirtualDrive
    {
        public string Name { get; set; } = string.Empty;
        public DriveType DriveType { get; set; }
        public bool IsReady { get; set; }
        public string VolumeLabel { get; set; } = string.Empty;
        public long TotalSize { get; set; }
        public long AvailableFreeSpace { get; set; }
        
        /// <summary>
        /// Goes negative if the stored free space is larger than the stored total.
        /// </summary>
        public long UsedSpace { get => TotalSize - AvailableFreeSpace; }

        public bool IsFixed { get => DriveType == DriveType.Fixed && !IsRemovable; }
        public bool IsNetwork { get => DriveType == DriveType.Network; }
        public bool IsRemovable { get => DriveType == DriveType.Removable; }

        public string LogicalDiskVolume { get => Path.GetPathRoot(Name).RemoveLastDirectorySeparator(); }

        public string SerialNo { get; set; } = string.Empty;
        public string MachineName { get; set; } = string.Empty;
        public string NetworkShare { get; set; } = string.Empty;
        public string NetworkPath { get; set; } = string.Empty;
        public string DatabasePath { get; set; } = string.Empty;
        /// <summary>
        /// Nullable, but drives loaded through FileDatabase.FindVolumes always have a value, which
        /// is DateTime.MinValue when the column is missing.
        /// </summary>
        public DateTime? DateCreated { get; set; }
    }
}
