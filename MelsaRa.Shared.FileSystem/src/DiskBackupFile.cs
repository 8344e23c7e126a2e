using MelsaRa.Shared.FileSystem.DiskImage;
using MelsaRa.Shared.Lib.Base.FileEx;
using System;
using System.IO;

namespace MelsaRa.Shared.FileSystem
{
    /// <summary>
    /// One entry listed from a backup volume; a directory when its attributes carry the Directory
    /// flag.
    /// </summary>
    public class DiskBackupFile
    {
        // FILETIME epoch — the sentinel the NTFS reader hands back for an unstamped file.
        private static readonly DateTime FileTimeEpochUtc = new DateTime(1601, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public DateTime LastWriteTime { get; set; }

        public DateTime CreationTime { get; set; }

        public string FullPath
        {
            get
            {
                // ParentFolderFullname must already be a full path for RootPath to find a root; an
                // empty parent gives a bare Name.
                return Path.Combine(ParentFolderFullname, Name);
            }
        }

        public string RootPath
        {
            get
            {
                return Path.GetPathRoot(FullPath)!;
            }
        }

        public string LogicalDiskVolume
        {
            get
            {
                return FileOps.RemoveLastDirectorySeparator(RootPath)!;
            }
        }

        public long Size { get; set; }

        public long SizeOnDisk { get; set; }

        public FileAttributes FileAttributes { get; set; }

        public string ParentFolderFullname { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        public long ObjectID { get; set; } = -1;

        /// <summary>
        /// Whether this entry is a directory rather than a file.
        /// </summary>
        public bool IsDirectory
        {
            get
            {
                return (FileAttributes & FileAttributes.Directory) == FileAttributes.Directory;
            }
        }

        /// <summary>
        /// Whether this entry carries real timestamps rather than the
        /// epoch-default sentinel the NTFS reader hands back for an
        /// unstamped source file.
        /// </summary>
        public bool HasValidDates =>
            !IsPlaceholder(LastWriteTime) && !IsPlaceholder(CreationTime);

        /// <summary>
        /// Local or unspecified times are converted to UTC first, so a local value equal to the
        /// epoch is still caught.
        /// </summary>
        bool IsPlaceholder(DateTime creationTime)
        {
            DateTime checker = creationTime.Kind == DateTimeKind.Utc
                ? creationTime
                : creationTime.ToUniversalTime();

            return creationTime == FileTimeEpochUtc || checker == FileTimeEpochUtc;
        }
    }
}
