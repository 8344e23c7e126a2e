/*
 * Describes one volume found in a disk image. LoadOneImage fills it with the machine name, sizes,
 * labels, filesystem type, exclusions and the filesystem handle used to read the volume.
 */
using System;
using System.Collections.Generic;
using System.IO;

using MelsaRa.Shared.Lib.Base.FileEx;

namespace MelsaRa.Shared.FileSystem
{
    using MelsaRa.DiskImage.EAL.Lib;
    using MelsaRa.Shared.Lib.Base.Logging;
    using System.Xml.Serialization;

    public class DiskImageDrive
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
                // Derived with no clamping, so a free figure above the total gives a negative
                // value.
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
                // Root of Name without its trailing separator. Name may be a plain label, which
                // has no root.
                return FileOps.RemoveLastDirectorySeparator(Path.GetPathRoot(Name)!)!;
            }
        }
        public DateTime? DateCreated { get; set; }

        /// <summary>
        /// The engine's filesystem type for the volume; it is UNKNOWN for unrecognised volumes.
        /// </summary>
        public DiskImageEAL.FileSystemType? FileSystem { get; set; }

        /// <summary>
        /// All drives from one image share the same list instance, and it is null when reading the
        /// exclusions failed.
        /// </summary>
        public List<string>? ExclusionList { get; set; }

        public string ImageFilePath { get; set; } = string.Empty;

        /// <summary>
        /// Points into the ImageInformation handed out by LoadOneImage, which must stay open while
        /// this drive is read.
        /// </summary>
        public DiskImageFileSystem VolumeFilesystem { get; set; } = null!;
    }
}
