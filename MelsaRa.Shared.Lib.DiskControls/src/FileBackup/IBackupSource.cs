using System;
using System.ComponentModel;
using System.Windows.Media;

namespace MelsaRa.Shared.Lib.DiskControls.FileBackup
{
    /// <summary>
    /// Common abstraction for a backup source rendered by the grouped tile list.
    /// </summary>
    public interface IBackupSource : INotifyPropertyChanged
    {
        string DisplayPath { get; }
        string SourcePath { get; }
        ImageSource Icon { get; }
        bool? Selected { get; set; }
        long? FilesCount { get; }
        long? FilesLength { get; }
        bool IsCommon { get; }
        bool CanRemove { get; }

        /// <summary>
        /// These defaults mean an implementation that only supplies the core members is treated as
        /// a non-OneDrive, non-exclusive, enabled source with no cloud portion.
        /// </summary>
        bool IsOneDrive => false;
        bool IsScanRunning => false;
        bool IsEnabled => true;
        string SortKey => SourcePath;

        string LocationText => null;
        long? CloudFilesCount => null;
        long? CloudFilesLength => null;
        /// <summary>
        /// Local portion = total minus cloud, clamped at zero; e.g. 100 files with 130 in the cloud
        /// gives 0. A null total gives null, and a null cloud count is treated as 0.
        /// </summary>
        long? LocalFilesCount => FilesCount.HasValue ? Math.Max(0L, FilesCount.Value - (CloudFilesCount ?? 0L)) : null;
        long? LocalFilesLength => FilesLength.HasValue ? Math.Max(0L, FilesLength.Value - (CloudFilesLength ?? 0L)) : null;

        /// <summary>
        /// When true this source is the single mutually-exclusive choice within its OneDrive section
        /// (rendered as a radio entry).
        /// </summary>
        bool IsExclusiveChoice => false;
    }
}
