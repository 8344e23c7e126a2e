/*
 * Holds the static state that all FileObject instances share: tree anchor nodes, marking counters,
 * duplicate-search buffers, file watchers, filter caches and a used-space cache. It also tracks
 * scans and computes several statistics. A ScanTracker records the state of one scan. Each state
 * change refreshes the scan status and then re-evaluates every entry in ScanFileObjects to put the
 * application into a scanning or idle state. The statistics routines collect files from the
 * analyzed part of the tree through Descendants, then group or rank them. GetUsedSpaceSize caches
 * the used space of each logical volume under a lock.
 */
using MelsaRa.Shared.FileSystem;
using MelsaRa.DiskCommander.LibEngine;
using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.DiskCommander.LibEngine.DataStructures;
using MelsaRa.DiskStat.WinApp.Dialogs;
using MelsaRa.DiskStat.WinApp.Logic;
using MelsaRa.DiskStat.WinApp.Logic.Statistics;
using MelsaRa.Shared.Lib.Base.Logging;
using Logging = MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.UI;
using MelsaRa.Shared.Lib.UI.Converter;
using MelsaRa.Shared.Lib.UI.MVVM;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace MelsaRa.DiskStat.WinApp
{
    public partial class FileObject : ObservableObject
    {
        #region Properties and Members
        /// <summary>
        /// Static anchor nodes of the displayed tree; all start as null and are shared by every
        /// FileObject.
        /// </summary>
        public static FileObject Root = null;
        public static FileObject Computer = null;
        public static FileObject LocalDrives = null;
        public static FileObject NetworkDrives = null;
        public static FileObject LoadedSnapshots = null;
        public static FileObject LoadedImages = null;
        /// <summary>
        /// Lookup from a mounted image file path to its FileObject; the dictionary on the next line
        /// holds the same pairs the other way round.
        /// </summary>
        public static Dictionary<string, FileObject> LoadedImageFileSubRoots = new Dictionary<string, FileObject>(); // Image file path, FileObject if mounted to
        public static Dictionary<FileObject, string> LoadedImageFileSubRootsReverse = new Dictionary<FileObject, string>(); // FileObject of mounted image, Image file path which was mounted to
        public static StringCollection IgnoredFilesAndFolders { get; set; } = null;
        public static FileObjectCollection AllDrives = new FileObjectCollection();
        public static AbstractVolumesDb ValidDrives = null;

        private static readonly object _atLeastOneFolderIsAnalyzedLock = new object();

        #region MarkingOfFiles

        /// <summary>
        /// Starts as true, so the marked-item counters below are treated as not yet computed.
        /// </summary>
        private static bool MarkedStatsDirty = true;
        private static long _MarkedFilesCount = 0;
        private static long _MarkedFoldersCount = 0;
        private static long _MarkedVolumesCount = 0;
        internal static bool MarkedFileObjectsDirty = true;
        private static FileObjectCollection _CachedMarkedFileObjects = null;
        public static long _MarkedFilesSize = 0;

        #endregion

        #region Duplicates

        private static ProgressDialog ProgressDialog = null;
        /// <summary>
        /// Candidate groups for the duplicate search, keyed by a long value; the next field keys
        /// groups by a string instead.
        /// </summary>
        private static readonly Dictionary<long, FileObjectCollection> DuplicateCandidatesBySizeList = new();
        private static readonly Dictionary<string, FileObjectCollection> DuplicateCandidatesByChecksumList = new();
        private static long BytesRead = 0;
        private static readonly PrettyDateConverter _duplicateSearchPrettyDateConverter = new ();
       
        private static UIUpdateThrottler _progressUpdateThrottler = null;

        #endregion

        #region FileSystemWatching

        /// <summary>
        /// File system watchers keyed by a string, one watcher per key.
        /// </summary>
        private static Dictionary<string, FileSystemWatcher> FileWatcherList = new Dictionary<string, FileSystemWatcher>();
        private static string FolderForSelectionWhenCreated = null;
        private static Action<FileObject> SelectFolderCallback = null;

        #endregion

        // Scanning of drives and folders
        private static readonly ConcurrentDictionary<FileObject, ScanTracker> ScanFileObjects = new ();

        /// <summary>
        /// Per-object trackers, held in concurrent dictionaries so scan and statistics threads can
        /// add and remove entries without an outer lock.
        /// </summary>
        private static readonly ConcurrentDictionary<FileObject, IncrementalStatsTracker> IncrementalTrackers = new();
        private static readonly ConcurrentDictionary<FileObject, UIUpdateThrottler> StatisticsUpdateThrottlers = new();
        
        /// <summary>
        /// Lifecycle of a single scan. It moves through Scheduled, Running, Cancelled and Finished,
        /// and every change is pushed to the scan status and the global application state.
        /// </summary>
        public class ScanTracker
        {
            public enum ScanStateType
            {
                Scheduled,
                Running, 
                Cancelled, 
                Finished
            }

            public bool IsScheduled
            {
                get { return ScanState == ScanStateType.Scheduled; }
            }

            public bool IsRunning
            {
                get { return ScanState == ScanStateType.Running; }
            }

            public bool IsCancelled
            {
                get { return ScanState == ScanStateType.Cancelled; }
            }

            public bool IsFinished
            {
                get { return ScanState == ScanStateType.Finished; }
            }

            /// <summary>
            /// Under this tracker's own lock, stores the new state, refreshes the scan status and
            /// then recomputes the application state from all trackers.
            /// </summary>
            public void SetState(ScanStateType state)
            {
                // Cancel holds this same lock and then calls SetState, which locks it again. C#
                // monitors are reentrant on the same thread, so this nesting does not deadlock.
                // The lock only orders changes to this tracker; other trackers are read without
                // it.
                lock (_scanStateLock)
                {
                    ScanState = state;
                    FileObject.UpdateScanStatus();
                    UpdateApplicationState();
                }
            }

            /// <summary>
            /// Update application state based on all active scans
            /// </summary>
            private void UpdateApplicationState()
            {
                // Check if we have active scans
                var activeScans = GetActiveScannedDrives();
                // Scanning wins over everything else. If at least one named scan is running or
                // scheduled, the state manager gets the names plus GetScheduledCount as the upper
                // bound, and the idle check is skipped.
                if (activeScans.Count > 0)
                {
                    var maxScans = GetScheduledCount();
                    ApplicationStateManager.Instance.SetScanning(activeScans, maxScans);
                    return;
                }

                // Check if we have any analysis running (stats processing)
                if (IsAnyScanOrAnalysisRunning() == false)
                {
                    ApplicationStateManager.Instance.SetIdle();
                }
                // If analysis is running, don't change state - leave it as is
            }

            /// <summary>
            /// Get list of drives that are currently being scanned
            /// </summary>
            private List<string> GetActiveScannedDrives()
            {
                // Both running and scheduled scans count as active, and names are de-duplicated.
                // Two trackers that report the same status-bar name contribute one entry, and null
                // or empty names are dropped.
                var scannedDrives = new List<string>();

                // Check scan operations
                var scanItems = ScanFileObjects
                    .Where(s => s.Value.IsRunning || s.Value.IsScheduled);
                foreach (var scanItem in scanItems)
                {
                    var driveName = scanItem.Key.GetDisplayNameForStatusBar();
                    if (string.IsNullOrEmpty(driveName) == false && scannedDrives.Contains(driveName) == false)
                    {
                        scannedDrives.Add(driveName);
                    }
                }
                
                return scannedDrives;
            }

            /// <summary>
            /// Check if any scans or analysis operations are currently running
            /// </summary>
            private bool IsAnyScanOrAnalysisRunning()
            {
                // Check scan operations
                var anyScanRunning = ScanFileObjects
                    .Any(s => s.Value.IsRunning || s.Value.IsScheduled);
                if (anyScanRunning)
                {
                    return true;
                }

                // Check analysis operations (stats processing)
                var allRunningFileObjects = GetAllRunningOrScheduledOrPaused();
                // Any object with one of the six statistics flags set counts as busy, so the first
                // match ends the search with true.
                foreach (var fileObject in allRunningFileObjects)
                {
                    if (fileObject.IsLargestFilesStatsProcessing || 
                        fileObject.IsLargestFoldersStatsProcessing ||
                        fileObject.IsFileTypeStatsProcessing ||
                        fileObject.IsFileCategoryStatsProcessing ||
                        fileObject.IsTreeMapProcessing ||
                        fileObject.IsUsedSpaceStatsProcessing)
                    {
                        return true;
                    }
                }

                return false;
            }

            private readonly object _scanStateLock = new object();
            /// <summary>
            /// Defaults to Scheduled, the enum's first value. A new tracker therefore counts as
            /// scheduled before SetState is ever called.
            /// </summary>
            private ScanStateType ScanState { get; set; }
            private FileObject FileObject { get; set; }
            public ScanProgressState ProgressState { get; private set; }

            /// <summary>
            /// Signals the token first, so running work can observe the cancellation, and then
            /// records Cancelled. A missing token source is skipped by the null-conditional call.
            /// </summary>
            public void Cancel()
            {
                lock (_scanStateLock)
                {
                    ProgressState.CancellationToken?.Cancel();
                    SetState(ScanStateType.Cancelled);
                    FileObject.UpdateScanStatus();
                }
            }

            /// <summary>
            /// Does not call SetState, so the tracker begins in the default Scheduled state. Only
            /// the scan status is refreshed here, not the application state.
            /// </summary>
            public ScanTracker(FileObject fileObject, ScanProgressState progressState)
            {
                this.FileObject = fileObject;
                ProgressState = progressState;
                this.FileObject.UpdateScanStatus();
            }
        }
        /// <summary>
        /// Carries the cancellation source and progress reporter for one scan. RunScanAsync is
        /// static and therefore applies to every scan at once.
        /// </summary>
        public class ScanProgressState
        {
            public static bool RunScanAsync { get; set; } = true; 
            public CancellationTokenSource CancellationToken { get; set; }
            public IProgress<StateType> Progress { get; set; }
            public enum StateType
            {
                Start,
                InProgress, 
                Finished,
                Cancelled
            }
        }

        #region FilteredFiles

        /// <summary>
        /// Cached results of filtering. The fields that follow remember the object, pattern, scope
        /// and mode of the last filter run.
        /// </summary>
        private static FileObjectCollection _FilteredFiles = null;

        private static FileObjectCollection _PatternMatchedFiles = null;
    
        private static FileObject FileObjectForFilter { get; set; } = null;
        private static string _LastFilterPattern { get; set; } = null;
        private static FilterScopeEnum? LastFilterScope = null;
        private static FilterPatternModeEnum? LastFilterMode = null;

        #endregion

        #region PerformanceOptimization

        /// <summary>
        /// Used space per logical volume key; every read and write goes through UsedSpaceSizesLock.
        /// </summary>
        private static Dictionary<string, long> UsedSpaceSizes = new ();
        private static readonly object UsedSpaceSizesLock = new object();

        #endregion
    
        #endregion

        #region Statistics functions

        #region File type stats

        private static readonly PrettyDateConverter _prettyDateConverter = new PrettyDateConverter();

        #endregion

        #region Category stats

/// <summary>
/// Returns one entry per pair of category value and cloud flag, or null when Descendants finds no
/// analyzed folder. For example, local files of one category sized 10, 20 and 30 plus one cloud
/// file of 5 give two entries: 60 bytes from 3 files, and 5 bytes from 1 file. Files without a
/// category form their own group.
/// </summary>
public static List<FileCategoryStats> ProcessFileCategoryStats(FileObject folder)
{
    Logging.Internals.Log?.Debug("ProcessFileCategoryStats(): {0}", folder.FullName);
    // IsAlwaysTrue is passed as the match, so every collected child is considered and only the
    // IsFile filter below narrows the set.
    var items = Descendants(folder, IsAlwaysTrue);
    if (items != null)
    {
        // Group by category AND cloud status to separate local from cloud files
        var stats = items
            .Where(file => file.IsFile)
            .GroupBy(
                file => new { file.Category?.Category, file.IsCloudObject },
                (key, g) => new
                {
                    Category = g.First().Category,
                    IsCloud = g.First().IsCloudObject,
                    SizeOnDisk = g.Sum(x => x.SizeOnDisk),
                    Count = g.Count()
                })
            .ToList();
        
        var result = new List<FileCategoryStats>();
        foreach (var stat in stats)
        {
            var item = new FileCategoryStats()
            {
                Category = stat.Category,
                IsCloud = stat.IsCloud,
                SizeOnDisk = stat.SizeOnDisk,
                Count = stat.Count
            };
            result.Add(item);
        }
        return result;
    }
    return null;
}

/// <summary>
/// Buckets files by the calendar day of their creation date, splits each day by category, and sorts
/// the days in ascending order. Two files created at different times on the same day land in one
/// bucket. Returns null when no analyzed folder is found.
/// </summary>
public static List<UsedSpaceStats> ProcessUsedSpaceStats(FileObject folder)
{
    Logging.Internals.Log?.Debug("ProcessUsedSpaceStats(): {0}", folder.FullName);
    var items = Descendants(folder, IsAlwaysTrue);
    if (items != null)
    {
        var stats = items
            .Where(file => file.IsFile)
            .GroupBy(
                file => file.CreationDate.Date,
                (key, g) => new
                {
                    CreationDate = g.First().CreationDate.Date,
                    Stats = g
                        .GroupBy(
                            file => file.Category?.Category,
                            (key2, g2) => new
                            {
                                Category = g2.First().Category,
                                SizeOnDisk = g2.Sum(x => x.SizeOnDisk),
                                Count = g2.Count()
                            })
                })
            .OrderBy(p => p.CreationDate)
            .ToList();
        var result = new List<UsedSpaceStats>();
        foreach (var stat in stats)
        {
            var item = new UsedSpaceStats()
            {
                CreationDate = stat.CreationDate
            };
            foreach (var stat1 in stat.Stats)
            {
                var item1 = new FileCategoryStats()
                {
                    Category = stat1.Category,
                    IsCloud = false,  // Used space stats don't differentiate cloud
                    SizeOnDisk = stat1.SizeOnDisk,
                    Count = stat1.Count
                };
                item.FileCategoryStatsList.Add(item1);
            }
            result.Add(item);
        }
        return result;
    }
    return null;
}

        #endregion

        #endregion

        #region File processing
        /// <summary>
        /// Keeps the result of Descendants unchanged, including null and the original order, unless
        /// maxItems is positive. With maxItems 2 and sizes 5, 50 and 20, the result is 50, 20.
        /// </summary>
        private static FileObjectCollection ProcessDirectoryListing(FileObject folder, IsMatch isMatch, int maxItems = 0)
        {
            // Steps to create the list
            // 1) Get all files recursively
            // 2) Apply the criteria (isMatch parameter)
            // 3) Order by size descending and take as many files as specified in maxItems parameter
            var items = Descendants(folder, isMatch);
            if (maxItems > 0 && items != null)
            {
                items = new FileObjectCollection
                (
                    // Descending order (OrderByDescending) by the SizeOnDisk property then only take maxItems number of items
                    items.OrderByDescending(p => p.SizeOnDisk).Take(maxItems)
                );
            }
            return items;
        }

        /// <summary>
        /// Looks only at direct children and ignores whether the folder is analyzed. It never
        /// returns null: a null folder or one without children yields an empty collection.
        /// </summary>
        private static FileObjectCollection ProcessDirectoryListingCurrentChildrenOnly(FileObject folder, IsMatch isMatch, int maxItems = 0)
        {
            // If we are only taking the first level, avoid calling Descendants exactly as it would parse a whole visible tree
            var items = new FileObjectCollection();
            if (folder?.Children != null && folder.HasChildren)
            {
                foreach (var child in folder.Children)
                {
                    if (!child.IsVolume && !child.IsSubRoot && isMatch(child))
                    {
                        items.Add(child);
                    }
                }
            }
            if (maxItems > 0)
            {
                items = new FileObjectCollection
                (
                    // Descending order (OrderByDescending) by the SizeOnDisk property then only take maxItems number of items
                    items.OrderByDescending(p => p.SizeOnDisk).Take(maxItems)
                );
            }
            return items;
        }
        #endregion

        #region File size and file count and volume calculation

        #region File count and volume calculation

        /// <summary>
        /// The first call for a volume key computes TotalSize minus AvailableFreeSpace; for
        /// example, 500 GB total with 120 GB free stores 380 GB. Later calls for the same key
        /// return the stored figure without querying the drive again.
        /// </summary>
        public static long GetUsedSpaceSize(FileObject folder)
        {
            // Keeping the check and the insert inside one lock stops two threads from both missing
            // the key and querying the drive twice.
            lock (UsedSpaceSizesLock)
            {
                // Get the used space from cache          
                var volumeKey = folder.LogicalDiskVolume; // volume ID plus drive, the cache key
                if (!UsedSpaceSizes.ContainsKey(volumeKey))
                {
                    var driveInfo = new AbstractDriveInfo(folder.AbstractRootVolume);
                    UsedSpaceSizes[volumeKey] = driveInfo.TotalSize - driveInfo.AvailableFreeSpace;
                }
                return UsedSpaceSizes[volumeKey];
            }
        }

        #endregion

        #endregion

        #region Statistics reset

        /// <summary>
        /// Resets this object, then walks depth-first with a stack through every reachable
        /// SubFolders entry and resets each one. Only subfolders are visited, not file children.
        /// </summary>
        public void ResetAllStatistics()
        {
            ResetStatistics();
            // Reset "children" recursively, too
            var queue = new Stack<FileObject>(new[] { this });
            while (queue.Any())
            {
                var node = queue.Pop();
                // Null entries and leaves are popped and dropped, which ends the loop once no
                // subfolders remain.
                if (node != null && node.HasSubFolders)
                {
                    if (node?.SubFolders != null)
                    {
                        foreach (var node1 in node.SubFolders)
                        {
                            node1.ResetStatistics();
                            queue.Push(node1);
                        }
                    }
                }
            } // End while (queue.Any())
        }
        #endregion

        #region Tree traversal

        /// <summary>
        /// Walks depth-first with a stack. From each analyzed node it collects the children that
        /// match, skipping volumes and sub-roots. It returns null if no analyzed node was reached,
        /// which differs from an empty collection, meaning analyzed but nothing matched.
        /// </summary>
        private static FileObjectCollection Descendants(FileObject root, IsMatch isMatch)
        {
            // Walk the analyzed part of the tree and collect the matching children
            FileObjectCollection items = null;
            var queue = new Stack<FileObject>(new[] { root });
            while (queue.Any())
            {
                var node = queue.Pop();
                if (node != null)
                {
                    // Creating the collection on the first analyzed node is what lets callers tell
                    // "nothing analyzed" (null) apart from "no match" (empty).
                    if (node.IsFolderAnalyzed)
                    {
                        if (items == null)
                        {
                            items = new FileObjectCollection();
                        }
                        if (node.Children != null && node.HasChildren)
                        {
                            foreach (var child in node.Children)
                            {
                                if (!child.IsVolume && !child.IsSubRoot && isMatch(child))
                                {
                                    items.Add(child);
                                }
                            }
                        }
                    }
                    if (node?.SubFolders != null && node.HasSubFolders)
                    {
                        foreach (var subFolder in node.SubFolders)
                        {
                            // Volumes and sub-roots are entered even when they are not analyzed,
                            // so analyzed folders beneath them are still reached. Ordinary
                            // unanalyzed folders are skipped together with their whole subtree.
                            if (subFolder.IsFolderAnalyzed || subFolder.IsSubRoot || subFolder.IsVolume)
                            {
                                queue.Push(subFolder);
                            }
                        }
                    }
                }
            } // End while (queue.Any())
            return items;
        }

        #endregion

        #region Stats processing

        #region Lockers

        /// <summary>
        /// Each kind of processing has its own lock object, so holding one of them does not block
        /// work that uses another.
        /// </summary>
        private static readonly object ProcessDuplicatesLock = new object();
        private static readonly object ProcessLargestFilesLock = new object();
        private static readonly object ProcessLargestFoldersLock = new object(); 
        private static readonly object ProcessFileTypeStatsLock = new object();
        private static readonly object ProcessFileCategoryStatsLock = new object();
        private static readonly object ProcessUsedSpaceStatsLock = new object();
        private static readonly object ProcessFilteredFilesLock = new object();

        #endregion

        #endregion
    }
}
