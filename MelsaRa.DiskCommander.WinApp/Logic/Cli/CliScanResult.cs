using System;
using System.Collections.Generic;

namespace MelsaRa.DiskCommander.WinApp.Logic.Cli
{
    /// <summary>Totals and top lists of one command line scan.</summary>
    public sealed class CliScanResult
    {
        public string Root { get; set; } = string.Empty;
        public bool UsedMftFastScan { get; set; }
        public long FileCount { get; set; }
        public long DirectoryCount { get; set; }
        public long TotalSize { get; set; }
        public long TotalSizeOnDisk { get; set; }
        /// <summary>Folders that could not be read (enumeration scan only).</summary>
        public long InaccessibleDirectories { get; set; }
        public TimeSpan Elapsed { get; set; }
        public List<CliEntry> LargestFiles { get; set; } = new List<CliEntry>();
        public List<CliEntry> LargestFolders { get; set; } = new List<CliEntry>();
        public List<CliTypeEntry> FileTypes { get; set; } = new List<CliTypeEntry>();
    }

    /// <summary>A file or folder of a top list; folders carry no write time.</summary>
    public sealed record CliEntry(string Path, long Size, long SizeOnDisk, DateTime LastWriteTime);

    /// <summary>Totals of one file extension.</summary>
    public sealed record CliTypeEntry(string Extension, long Size, long SizeOnDisk, long Count);
}
