/*
 * Carries one file change: its kind, full path, byte-size change and an optional old file name.
 */
using System;
using System.IO;

namespace MelsaRa.DiskStat.WinApp.ViewModels
{
    public class FileChangeEventArgs : EventArgs
    {
        public WatcherChangeTypes ChangeType { get; set; }
        public String FullPath { get; set; } = String.Empty;
        public Int64 SizeDelta { get; set; }
        public String? OldFileName { get; set; }
    }
}
