/*
 * Describes a container file treated as a drive. It carries the same volume fields as
 * DiskImageDrive, together with the filesystem type, an exclusion list, the source image path and
 * the filesystem handle used to read its contents.
 */
using MelsaRa.Shared.FileSystem.DiskImage;
using MelsaRa.Shared.Lib.Base.FileEx;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace MelsaRa.Shared.FileSystem
{
    using global::MelsaRa.DiskImage.EAL.Lib;
    using global::MelsaRa.Shared.Lib.Base.Logging;
    using System.Xml.Serialization;

    public class DiskImageContainerFile
    {
        public string Name { get; set; } = string.Empty;

        public DriveType DriveType { get; set; }

        public bool IsReady { get; set; }

        public long TotalSize { get; set; }

        public long AvailableFreeSpace { get; set; }

        public long UsedSpace
        {
            get
            {
                // Derived with no clamping: TotalSize 1000 and AvailableFreeSpace 250 give 750.
                return TotalSize - AvailableFreeSpace;
            }
        }

        public string VolumeLabel { get; set; } = string.Empty;

        public string SerialNo { get; set; } = string.Empty;

        public string MachineName { get; set; } = string.Empty;

        public string NetworkShare { get; set; } = string.Empty;

        public string NetworkPath { get; set; } = string.Empty;

        public bool IsFixed
        {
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
                // Path root of Name with its trailing separator removed by FileOps. A Name with no
                // root yields an empty root.
                return FileOps.RemoveLastDirectorySeparator(Path.GetPathRoot(Name)!)!;
            }
        }
        public DateTime? DateCreated { get; set; }

        /// <summary>
        /// Null means no filesystem type was recorded for this entry.
        /// </summary>
        public DiskImageEAL.FileSystemType? FileSystem { get; set; }

        /// <summary>
        /// Null means no exclusions are known. When a list is present, callers such as
        /// DiskImageFiles pass it to DiskImageProcessing for image drives or containers.
        /// </summary>
        public List<string>? ExclusionList { get; set; }

        public string ImageFilePath { get; set; } = string.Empty;

        /// <summary>
        /// Stays null until a loader assigns it; reading entries needs it set.
        /// </summary>
        public DiskImageFileSystem VolumeFilesystem { get; set; } = null!;
    }
}
