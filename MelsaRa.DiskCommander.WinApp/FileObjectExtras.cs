/*
 * Holds optional per-object data as public fields with no methods, so every read and write happens
 * in calling code. It groups statistics results with their in-progress flags, analysis and
 * duplicate-search outcomes, scan timing and pre-scan totals, weakly held images, and detail
 * strings.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using Microsoft.Data.Sqlite;
using MelsaRa.Shared.Lib.UI;
using MelsaRa.DiskCommander.WinApp.Logic;
using MelsaRa.DiskCommander.WinApp.Logic.Statistics;

namespace MelsaRa.DiskCommander.WinApp;

/// <summary>
/// Cold/lazy data that lives on a sidecar object instead of every FileObject.
/// </summary>
internal sealed class FileObjectExtras
{
    /// <summary>
    /// Each result here has a matching Is…Processing flag below, but nothing in this class ties
    /// them together, so callers must update both.
    /// </summary>
    public FileObjectTypeCollection FileTypeStats;
    public FileObjectCollection LargestFilesStats;
    public FileObjectCollection LargestFolderStats;
    public List<FileCategoryStats> FileCategoryStats;
    public List<UsedSpaceStats> UsedSpaceStats;
    public List<FileAgeStats> FileAgeStats;

    public bool IsFileTypeStatsProcessing;
    public bool IsLargestFilesStatsProcessing;
    public bool IsLargestFoldersStatsProcessing;
    public bool IsFileCategoryStatsProcessing;
    public bool IsUsedSpaceStatsProcessing;
    public bool IsFileAgeStatsProcessing;
    public bool IsTreeMapProcessing;

    /// <summary>
    /// A null value means no completion time has been recorded yet.
    /// </summary>
    public System.DateTime? AnalysisCompletedTime;
    public bool WasAnalysisCancelled;

    public System.Diagnostics.Stopwatch ScanStopwatch;
    /// <summary>
    /// These totals are plain longs, so an unset total reads as 0.
    /// </summary>
    public long PreScanFolderSizeOnDisk;
    public long PreScanFolderSize;
    public long PreScanFileCount;
    public long PreScanFolderCount;

    public FileObjectCollection TreeFolders;
    public FileObjectCollection ArchivePlaceholder;

    public FileObjectCollection Duplicates;
    public FileObjectCollection DuplicatesOfThisFile;
    public bool IsDuplicatesProcessing;
    public System.DateTime? DuplicateSearchCompletedTime;
    public bool WasDuplicateSearchCancelled;
    public bool DuplicatesOutdated;

    // Shell thumbnails/icons as weak refs.
    public WeakReference<ImageSource> IconPathRef;
    /// <summary>
    /// The image can be garbage-collected at any time, so readers must handle TryGetTarget
    /// returning false.
    /// </summary>
    public WeakReference<ImageSource> IconPathExtraLargeRef;
    public WeakReference<ImageSource> IconPathJumboRef;
    public WeakReference<ImageSource> ThumbnailSmallRef;
    public WeakReference<ImageSource> ThumbnailMediumRef;
    public WeakReference<ImageSource> ThumbnailLargeRef;

    /// <summary>
    /// Null means "not yet determined", which is distinct from false.
    /// </summary>
    public bool? IsImageFile;

    public string Owner;
    public string Sha256;
    public string DigitalSignature;
    public string AccessRightsSummary;

    public MelsaRa.DiskCommander.WinApp.Logic.DiskHardwareInfo HardwareInfo;
}
