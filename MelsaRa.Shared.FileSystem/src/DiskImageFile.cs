/*
 * Describes one file or folder entry read from a disk image volume. Its full path, root and
 * logical volume are derived from ParentFolderFullname and Name.
 */
using MelsaRa.Shared.FileSystem.DiskImage;
using MelsaRa.Shared.Lib.Base.FileEx;
using System;
using System.IO;

namespace MelsaRa.Shared.FileSystem
{
    public class DiskImageFile
    {
        public DateTime LastWriteTime { get; set; }

        public DateTime CreationTime { get; set; }

        public string FullPath
        {
            get
            {
                // "C:\Users" and "a.txt" give "C:\Users\a.txt". If Name is itself rooted,
                // Path.Combine returns Name unchanged.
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

        /// <summary>
        /// -1 until the entry is given an object ID.
        /// </summary>
        public long ObjectID { get; set; } = -1;

        /// <summary>
        /// Whether this entry is a directory rather than a file.
        /// </summary>
        public bool IsDirectory
        {
            get
            {
                // True when the Directory flag is set, whatever other attribute flags are present.
                return (FileAttributes & FileAttributes.Directory) == FileAttributes.Directory;
            }
        }
    }
}
