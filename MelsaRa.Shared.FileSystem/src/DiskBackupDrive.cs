/*
 * Describes one volume found inside a backup image: its sizes, labels, drive type, creation date,
 * the image path it came from and the filesystem handle used to read it. ReadVolumeList in
 * DiskBackupDrives fills these properties, and UsedSpace and the Is* flags are derived from them.
 */
using System;
using System.IO;

using MelsaRa.Shared.Lib.Base.FileEx;

namespace MelsaRa.Shared.FileSystem
{
    using MelsaRa.DiskImage.EAL.Lib;
    using MelsaRa.Shared.Lib.Base.Logging;
    using System.Xml.Serialization;

    public class DiskBackupDrive
    {
        public DriveType DriveType { get; set; }

        public bool IsReady { get; set; }

        public long TotalSize { get; set; }
        public long AvailableFreeSpace { get; set; }

        public long UsedSpace
        {
            get
            {
                // Derived with no clamping: TotalSize 500 and AvailableFreeSpace 120 give 380, and
                // a free figure above the total gives a negative result.
                return TotalSize - AvailableFreeSpace;
            }
        }

        public string Name { get; set; } = string.Empty;
        public string VolumeLabel { get; set; } = string.Empty;
        public string SerialNo { get; set; } = string.Empty;
        public string MachineName { get; set; } = string.Empty;
        public string NetworkShare { get; set; } = string.Empty;
        public string NetworkPath { get; set; } = string.Empty;

        public bool IsFixed
        {
            // DriveType can hold only one value, so the extra removable test cannot change the
            // result once the type is Fixed.
            get { return DriveType == DriveType.Fixed && !IsRemovable; }
        }

        public bool IsNetwork
        {
            get { return DriveType == DriveType.Network; }
        }

        public bool IsRemovable
        {
            get { return DriveType == DriveType.Removable; }
        }

        public string LogicalDiskVolume
        {
            get
            {
                // Takes the path root of Name and strips its trailing separator through FileOps. A
                // bare volume label, as ReadVolumeList assigns, has no root, so Path.GetPathRoot
                // returns an empty string here.
                return FileOps.RemoveLastDirectorySeparator(Path.GetPathRoot(Name)!)!;
            }
        }
        public DateTime? DateCreated { get; set; }

        public string ImageFilePath { get; set; } = string.Empty;

        /// <summary>
        /// Stays null until a loader assigns it. It points into the BackupInformation session
        /// returned by LoadOneBackup, so that session must stay open while this drive is read.
        /// </summary>
        public DiskImageFileSystem VolumeFilesystem { get; set; } = null!;
    }
}
