using FileEx = MelsaRa.Shared.Lib.Base.FileEx;
using System;
using System.IO;

namespace MelsaRa.Shared.FileSystem
{
    // DiskBackup container

    /// <summary>
    /// DiskBackupContainerFile is a file abstraction of a loaded backup container file.
    /// </summary>
    public class DiskBackupContainerFile
    {
        public DriveType DriveType { get; set; }

        public bool IsReady { get; set; }

        public long TotalSize { get; set; }
        public long AvailableFreeSpace { get; set; }

        /// <summary>
        /// Negative if the free space is larger than the total size; neither value is checked here.
        /// </summary>
        public long UsedSpace => TotalSize - AvailableFreeSpace;

        public bool IsFixed                                             // is a fixed drive
        {
            // The Removable test can never change the result, since the drive type is already
            // required to be Fixed.
            get { return DriveType == DriveType.Fixed && !IsRemovable; }
        }

        public bool IsNetwork                                           // is a NETWORK share drive
        {
            get { return DriveType == DriveType.Network; }
        }

        public bool IsRemovable
        {
            get { return DriveType == DriveType.Removable; }
        }

        public string LogicalDiskVolume                                 // e.g. C
        {
            get
            {
                // Derived from Name: a rooted name such as "C:\\x" gives the root without its
                // trailing separator, and a name with no root gives no volume.
                return FileEx.FileOps.RemoveLastDirectorySeparator(System.IO.Path.GetPathRoot(Name));
            }
        }

        /// <summary>
        /// Date of the backup
        /// </summary>
        public DateTime? DateCreated { get; set; } = null;

        /// <summary>
        /// Name of the backup.
        /// </summary>
        public string Name { get; set; } = string.Empty;

        public string VolumeLabel { get; set; } = string.Empty;

        public string SerialNo { get; set; } = string.Empty;

        public string MachineName { get; set; } = string.Empty;

        public string NetworkShare { get; set; } = string.Empty;

        public string NetworkPath { get; set; } = string.Empty;

        // Image file:
        public string ImageFilePath { get; set; } = string.Empty;   // path to containing backup file

        //State

        public MelsaRa.DiskImage.EAL.Lib.DiskImageFileSystem? VolumeFilesystem { get; set; } = null;
    }
}
