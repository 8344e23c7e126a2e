/*
 * Carries one folder or file entry read from a database, holding its name, times, sizes and
 * attributes, and derives its full path and root from an optional parent folder name. The readers
 * in FileDatabase never set ParentFolderFullname, so for those entries FullPath is just Name.
 */
using MelsaRa.Shared.Lib.Base.FileEx;
using MelsaRa.Shared.Lib.Base.Logging;
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace MelsaRa.Shared.FileSystem
{
    public class VirtualFile
    {
        public string ParentFolderFullname { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public DateTime LastWriteTime { get; set; }
        public DateTime CreationTime { get; set; }

        public string FullPath { get => Path.Combine(ParentFolderFullname, Name); }
        public string RootPath { get => Path.GetPathRoot(FullPath); }
        public string LogicalDiskVolume { get => RootPath.RemoveLastDirectorySeparator(); }

        public long Size { get; set; }
        public long SizeOnDisk { get; set; }
        public FileAttributes FileAttributes { get; set; }
        /// <summary>
        /// A folder row counts as a directory only if its stored attributes include the Directory
        /// flag.
        /// </summary>
        public bool IsDirectory { get => FileAttributes.HasFlag(FileAttributes.Directory); }
    }
}
