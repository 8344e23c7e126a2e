/*
 * Keeps the queue of scan roots and the statistics a scan produces for each root. StartScan builds
 * one progress state and queues either this object or every child of the group it stands for, then
 * runs ScanFolder on a background task. Each queued root has a ScanTracker in the shared
 * ScanFileObjects map that moves from scheduled to running to finished, and the static queries
 * read that map for totals and the next root to scan. While a root scans, its entries in
 * IncrementalTrackers and StatisticsUpdateThrottlers republish partial statistics at throttled
 * intervals. FinishScan then takes either the cancel path or the success path, which finalizes
 * those statistics into Extras, saves, and reports. The statistics properties compute their data
 * on first read once a folder is analyzed and raise notifications for the values that depend on
 * them.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.DiskCommander.LibEngine.DataStructures;
using MelsaRa.DiskCommander.WinApp.Licensing;
using MelsaRa.DiskCommander.WinApp.Logic;
using MelsaRa.DiskCommander.WinApp.Logic.Duplicates;
using MelsaRa.DiskCommander.WinApp.Logic.Statistics;
using MelsaRa.DiskCommander.WinApp.Main;
using MelsaRa.DiskCommander.WinApp.Helpers;
using MelsaRa.DiskCommander.WinApp.Logic.Scan;
using MelsaRa.DiskCommander.WinApp.Logic.Results;
using MelsaRa.DiskCommander.WinApp.Logic.Navigation;
using MelsaRa.Shared.FileSystem;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.UI.MVVM;
using System.Diagnostics;

namespace MelsaRa.DiskCommander.WinApp;

public partial class FileObject : ObservableObject
{
    /// <summary>
    /// Stores a fresh tracker for this object in ScanFileObjects. An existing entry is replaced
    /// only when forceAnalysis is set or the old tracker is neither scheduled nor running, so a
    /// second request does not reset a scan that is still pending. Returns true when a new tracker
    /// was stored, and false when the entry was left alone or TryAdd found the key already present.
    /// </summary>
    public bool AddToScan(ScanProgressState scanProgress, bool forceAnalysis)
    {
        if (ScanFileObjects.ContainsKey(this))
        {
            if (forceAnalysis ||
                (!ScanFileObjects[this].IsScheduled && !ScanFileObjects[this].IsRunning))
            {
                // Replacing the tracker drops its previous state; with forceAnalysis this happens
                // even to a running entry.
                ScanFileObjects[this] = new(this, scanProgress);
                return true;
            }
        }
        else
        {
            return ScanFileObjects.TryAdd(this, new(this, scanProgress));
        }
        return false;
    }

    /// <summary>
    /// Indexes the map directly, so it needs the entry that AddToScan created for this object.
    /// </summary>
    private void SetFinished()
    {
        ScanFileObjects[this].SetState(ScanTracker.ScanStateType.Finished);
    }

    /// <summary>
    /// Takes a snapshot of the keys whose tracker reports running or scheduled; the collection
    /// expression copies them into a new list.
    /// </summary>
    public static List<FileObject> GetAllRunningOrScheduledOrPaused()
    {
        return [.. ScanFileObjects.Where(p => p.Value.IsRunning || p.Value.IsScheduled).Select(p => p.Key)];
    }

    /// <summary>
    /// Returns a new list of every key in the map, finished roots included.
    /// </summary>
    public static List<FileObject> GetAllScanRoots()
    {
        return [.. ScanFileObjects.Keys];
    }

    /// <summary>
    /// Sums file count, folder count and size on disk over the scan roots, optionally only those
    /// named in displayNames. It also derives an overall progress in which each active volume is
    /// weighted by its recent used space. Example: volume A with ScanProgressValue 40 and used
    /// space 100, and volume B with value 10 and used space 300, give done 4000 + 3000 = 7000 over
    /// total 400, which is 17.5.
    /// </summary>
    public static ScanTotals GetScanTotals(ICollection<string>? displayNames = null)
    {
        long fileCount = 0;
        long folderCount = 0;
        long sizeOnDisk = 0;
        long estimatedDone = 0;
        long estimatedTotal = 0;
        foreach (KeyValuePair<FileObject, ScanTracker> entry in ScanFileObjects)
        {
            FileObject fileObject = entry.Key;
            // A null or empty filter includes every root. Otherwise a root counts only if its
            // status-bar display name is in the collection, and a null name is compared as the
            // empty string.
            if (displayNames != null && displayNames.Count > 0)
            {
                string rootName = fileObject.GetDisplayNameForStatusBar() ?? string.Empty;
                if (!displayNames.Contains(rootName))
                {
                    continue;
                }
            }
            fileCount += fileObject.FileCount;
            folderCount += fileObject.FolderCount;
            sizeOnDisk += fileObject.FolderSizeOnDisk;
            // Only volumes still running or scheduled with a known recent used-space figure feed
            // the progress estimate; finished roots still add to the counts and sizes.
            if (fileObject.IsVolume
                && (entry.Value.IsRunning || entry.Value.IsScheduled)
                && fileObject.TryGetRecentUsedSpace(out long total))
            {
                // The cast truncates each weighted part toward zero before it is summed.
                estimatedDone += (long)(fileObject.ScanProgressValue * total);
                estimatedTotal += total;
            }
        }
        return new ScanTotals
        {
            FileCount = fileCount,
            FolderCount = folderCount,
            SizeOnDisk = sizeOnDisk,
            ProgressPercentage = estimatedTotal > 0
                ? Math.Min(100, (double)estimatedDone / estimatedTotal)
                : null
        };
    }

    /// <summary>
    /// Returns the first scheduled key in the map's enumeration order, or null when none is
    /// scheduled; no enqueue order is applied here.
    /// </summary>
    public static FileObject? GetNextScheduled()
    {
        return ScanFileObjects
            .Where(p => p.Value.IsScheduled)
            .Select(p => p.Key)
            .FirstOrDefault();
    }

    /// <summary>
    /// Needs the map entry that AddToScan created, because it indexes the map directly.
    /// </summary>
    public void SetRunning()
    {
        ScanFileObjects[this].SetState(ScanTracker.ScanStateType.Running);
    }

    /// <summary>
    /// Marks this root as cancelled and clears every processing flag so the views stop showing work
    /// in progress. The tracker and throttler cleanup is queued on the UI dispatcher at Background
    /// priority, behind work already posted there. When there is no application dispatcher, or it
    /// is shutting down, the cleanup runs at once on the calling thread.
    /// </summary>
    private void ScanCancelled()
    {
        CancelRun();
        WasAnalysisCancelled = true;
        AnalysisCompletedTime = null;
        IsLargestFilesStatsProcessing = false;
        IsLargestFoldersStatsProcessing = false;
        IsFileTypeStatsProcessing = false;
        IsFileCategoryStatsProcessing = false;
        IsTreeMapProcessing = false;
        IsUsedSpaceStatsProcessing = false;
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher != null && !dispatcher.HasShutdownStarted)
        {
            dispatcher.BeginInvoke(new Action(CleanupIncrementalStatistics), DispatcherPriority.Background);
        }
        else
        {
            Internals.Log?.Warning("Dispatcher unavailable during scan cancellation, cleaning up synchronously");
            CleanupIncrementalStatistics();
        }
    }

    /// <summary>
    /// Completion steps for a scan that was not cancelled: marks the tracker finished, removes the
    /// incremental tracker and throttler, forgets ancestor statistics and rebinds the results view
    /// below this node on the UI thread. A virtual volume releases its in-memory database and skips
    /// the bookkeeping below. Other roots stamp the volume's DateCreated, are recorded in
    /// RememberedDriveStore and may be saved automatically. Any exception is logged and not
    /// rethrown.
    /// </summary>
    public void _FinishScan()
    {
        try
        {
            SetFinished();
            CleanupIncrementalStatistics();
            ForgetStatisticsAbove();
            RaiseOnUIThread(() => MainWindow.Instance?.Results.RebindBelow(this));

            var volume = AbstractRootVolume;
            // Remote marking happens whether or not the volume is virtual.
            if (IsRemote)
            {
                MarkRemoteAnalysisFinished();
            }
            if (volume?.IsVirtual == true)
            {
                VirtualFiles.ReleaseMemoryDatabase(volume!);
            }
            else
            {
            if (volume != null)
            {
                volume.DateCreated = DateTime.Now;
            }
            RememberedDriveStore.AnalysisFinished(this);
            // Automatic saving needs both user settings to be on and is skipped for network folder
            // volumes. A failed save only logs a warning and does not stop the finish.
            if (SharedConfig.UserSettings.LoadedDrivesEnabled
                && SharedConfig.UserSettings.LoadedDrivesAutomaticSaveEnabled
                && volume is not NetworkFolderVolume)
            {
                string path = GetAutomaticAnalysisFilePath();
                if (TrySaveAnalysisDataToDatabase(path))
                {
                    Internals.Log?.Info("Analysis of drive {0} saved automatically to {1}", AbstractRootVolume?.Name!, path);
                }
                else
                {
                    Internals.Log?.Warning("Automatic save of the analysis of drive {0} to {1} failed", AbstractRootVolume?.Name!, path);
                }
            }
            }
        } catch (Exception exception)
        {
            Internals.Log?.Error("FileObject._FinishScan", exception);
        }
    }

    /// <summary>
    /// Resets the cancel flag and completion time and marks the tree map as processing, even when
    /// incremental statistics are off. When they are on, it registers a tracker sized by
    /// MaxLargestItems and a throttler that calls UpdateIncrementalStatistics on the application
    /// dispatcher at the configured interval. TryAdd leaves any existing entry for this root in
    /// place.
    /// </summary>
    private void InitializeIncrementalStatistics()
    {
        WasAnalysisCancelled = false;
        AnalysisCompletedTime = null;
        IsTreeMapProcessing = true;
        if (!ResponsivenessConfig.EnableIncrementalStatistics)
        {
            return;
        }
        IncrementalStatsTracker tracker = new(SharedConfig.UserSettings.MaxLargestItems);
        IncrementalTrackers.TryAdd(this, tracker);

        UIUpdateThrottler throttler = new(
            () => UpdateIncrementalStatistics(),
            ResponsivenessConfig.GetStatisticsUpdateInterval(),
            Application.Current?.Dispatcher);
        StatisticsUpdateThrottlers.TryAdd(this, throttler);
    }

    /// <summary>
    /// Removes this root's tracker and throttler, clearing and disposing them. A second call finds
    /// nothing to remove and does nothing.
    /// </summary>
    private void CleanupIncrementalStatistics()
    {
        if (IncrementalTrackers.TryRemove(this, out var tracker))
        {
            tracker.Clear();
        }

        if (StatisticsUpdateThrottlers.TryRemove(this, out var throttler))
        {
            throttler.Dispose();
        }
    }

    /// <summary>
    /// Walks up the Parent chain so that any node inside a scanning root finds that root's tracker.
    /// The nearest registered ancestor wins, and the result is null when no ancestor has one.
    /// </summary>
    private IncrementalStatsTracker? GetIncrementalTracker()
    {
        for (FileObject? node = this; node != null; node = node.Parent)
        {
            if (IncrementalTrackers.TryGetValue(node, out IncrementalStatsTracker? tracker))
            {
                return tracker;
            }
        }
        return null;
    }

    /// <summary>
    /// Uses the same upward walk to find the nearest throttler and passes the request only to it.
    /// The throttler then batches frequent requests into timed calls of
    /// UpdateIncrementalStatistics.
    /// </summary>
    private void RequestIncrementalStatisticsUpdate()
    {
        if (!ResponsivenessConfig.EnableIncrementalStatistics)
        {
            return;
        }
        for (FileObject? node = this; node != null; node = node.Parent)
        {
            if (StatisticsUpdateThrottlers.TryGetValue(node, out UIUpdateThrottler? throttler))
            {
                throttler.RequestUpdate();
                return;
            }
        }
    }

    /// <summary>
    /// Runs on each throttled tick for a root. It reports in-progress state and raises
    /// LiveScanTotals on this node and every ancestor, so parent totals refresh too. It then
    /// republishes whichever partial statistics the tracker holds.
    /// </summary>
    private void UpdateIncrementalStatistics()
    {
        if (!ResponsivenessConfig.EnableIncrementalStatistics)
        {
            return;
        }
        ScanReport(ScanProgressState.StateType.InProgress);
        for (FileObject? node = this; node != null; node = node.Parent)
        {
            node.RaisePropertyChanged(nameof(LiveScanTotals));
        }
        // Looks only at this node, not its ancestors, because the throttler whose callback this is
        // was registered on the root itself.
        if (!IncrementalTrackers.TryGetValue(this, out IncrementalStatsTracker? tracker))
        {
            return;
        }
        // After FinalizeIncrementalStatistics sets IsFinal, a late tick returns here, so it cannot
        // overwrite the final lists.
        if (tracker.IsFinal)
        {
            return;
        }
        if (!tracker.HasAnyData())
        {
            return;
        }
        bool anyStatistics = false;
        if (tracker.HasLargestFiles())
        {
            IsLargestFilesStatsProcessing = true;
            // While Extras still holds the collection this tracker published, the new items are
            // synced into that same instance, so bound views keep their collection and only see
            // item changes. If Extras holds another collection or none, a new one is created and
            // assigned through the setter, and the tracker remembers it for later ticks.
            FileObjectCollection? bound = tracker.PublishedLargestFiles;
            if (bound != null && ReferenceEquals(ExtrasOrNull?.LargestFilesStats, bound))
            {
                IncrementalStatsTracker.SyncInto(bound, tracker.CopyLargestFiles());
                RaisePropertyChanged(nameof(LargestFilesStats));
                RaisePropertyChanged(nameof(LargestFilesStatsCount));
            }
            else
            {
                LargestFilesStats = tracker.PublishedLargestFiles = new FileObjectCollection(tracker.CopyLargestFiles());
            }
            anyStatistics = true;
        }
        if (tracker.HasLargestFolders())
        {
            IsLargestFoldersStatsProcessing = true;
            FileObjectCollection? bound = tracker.PublishedLargestFolders;
            if (bound != null && ReferenceEquals(ExtrasOrNull?.LargestFolderStats, bound))
            {
                IncrementalStatsTracker.SyncInto(bound, tracker.CopyLargestFolders());
                RaisePropertyChanged(nameof(LargestFolderStats));
                RaisePropertyChanged(nameof(LargestFolderStatsCount));
            }
            else
            {
                LargestFolderStats = tracker.PublishedLargestFolders = new FileObjectCollection(tracker.CopyLargestFolders());
            }
            anyStatistics = true;
        }
        if (tracker.HasFileTypes())
        {
            IsFileTypeStatsProcessing = true;
            FileObjectTypeCollection? bound = tracker.PublishedFileTypes;
            if (bound != null && ReferenceEquals(ExtrasOrNull?.FileTypeStats, bound))
            {
                tracker.SyncFileTypesInto(bound, this);
                RaisePropertyChanged(nameof(FileTypeStats));
                RaisePropertyChanged(nameof(FileTypeStatsCount));
            }
            else
            {
                // The fresh collection is filled through SyncFileTypesInto with this node before
                // it is assigned, matching the in-place path above.
                FileObjectTypeCollection freshTypes = [];
                tracker.SyncFileTypesInto(freshTypes, this);
                FileTypeStats = tracker.PublishedFileTypes = freshTypes;
            }
            anyStatistics = true;
        }
        if (tracker.HasFileCategories())
        {
            IsFileCategoryStatsProcessing = true;
            // Categories have no in-place path and are replaced whole on every tick.
            FileCategoryStats = tracker.GetFileCategories();
            anyStatistics = true;
        }
        // The status bar is refreshed only when this root is the selected folder or the folder of
        // the secondary pane.
        if (anyStatistics)
        {
            MainWindow? mainWindow = MainWindow.Instance;
            if (mainWindow != null
                && (ReferenceEquals(mainWindow.SelectedFolder, this)
                    || ReferenceEquals(mainWindow.DiskCommanderContent?.SecondaryPane?.Folder, this)))
            {
                mainWindow.UpdateStatusBar();
            }
        }
    }

    /// <summary>
    /// IsFinal is set first so that a throttled tick still in flight returns early. The throttler
    /// is then disposed, though it stays in the map until cleanup, and the tracker's final results
    /// are stored through the setters. The processing flags and completion time are set even when
    /// incremental statistics are off.
    /// </summary>
    private void FinalizeIncrementalStatistics()
    {
        if (ResponsivenessConfig.EnableIncrementalStatistics && IncrementalTrackers.TryGetValue(this, out IncrementalStatsTracker? tracker))
        {
            tracker.IsFinal = true;
            if (StatisticsUpdateThrottlers.TryGetValue(this, out UIUpdateThrottler? throttler))
            {
                throttler.Dispose();
            }
            LargestFilesStats = tracker.GetLargestFiles();
            LargestFolderStats = tracker.GetLargestFolders();
            FileTypeStats = tracker.GetFileTypes();
            FileCategoryStats = tracker.GetFileCategories();
        }
        IsLargestFilesStatsProcessing = false;
        IsLargestFoldersStatsProcessing = false;
        IsFileTypeStatsProcessing = false;
        IsFileCategoryStatsProcessing = false;
        IsTreeMapProcessing = false;
        IsUsedSpaceStatsProcessing = false;
        AnalysisCompletedTime = DateTime.Now;
    }

    /// <summary>
    /// Machine name plus a segment for the data source. For a remote connection it is the first 8
    /// of the 32 hex digits of its Id in "N" format. Otherwise it is the first character of
    /// LogicalDiskVolume, so machine PC1 with volume "C:\" gives "PC1_C_", and a null volume gives
    /// "PC1__".
    /// </summary>
    public string AnalysisFileNamePrefix =>
        IsRemote && RemoteConnectionNode?.AbstractObject is RemoteConnection connection
            ? $"{Environment.MachineName}_Remote-{connection.Id.ToString("N")[..8]}_"
            : $"{Environment.MachineName}_{AbstractVolume?.LogicalDiskVolume?[..1]}_";

    /// <summary>
    /// The timestamp part is empty when AnalysisCreated is null, leaving only the prefix.
    /// </summary>
    public string DefaultFileNameForAnalysis => AnalysisFileNamePrefix + AnalysisCreated?.ToString("yyyyMMdd_HHmmss");

    /// <summary>
    /// Created on first read, so reading it also creates this node's Extras.
    /// </summary>
    private Stopwatch ScanStopwatch
    {
        get
        {
            FileObjectExtras extras = Extras;
            return extras.ScanStopwatch ?? (extras.ScanStopwatch = new Stopwatch());
        }
    }

    /// <summary>
    /// Returns without scheduling when a scan is already running or scheduled on this node or below
    /// it, and for archives, archive entries and remote storages. Progress&lt;T&gt; captures the
    /// synchronization context of the calling thread, so the callback runs on that thread, which is
    /// the UI thread when called from the UI.
    /// </summary>
    public void StartScan(Action<ScanProgressState.StateType>? scanUpdateCallback, bool forceAnalysis)
    {
        if (IsScanRunningOrScheduled || IsScanRunningOrScheduledBelow)
        {
            return;
        }
        if (IsArchiveOrArchiveEntry)
        {
            return;
        }
        if (IsRemoteStorages)
        {
            return;
        }
        // Create the shared progress state with optional UI callback
        ScanProgressState scanProgress = new()
        {
            CancellationToken = new CancellationTokenSource(),
            Progress = new Progress<ScanProgressState.StateType>(stateType =>
            {
                scanUpdateCallback?.Invoke(stateType);
            })
        };

        PrepareStartScan(scanProgress, forceAnalysis);

        // Always offload scanning to background thread
        Task scanTask = Task.Run(() => ScanFolder());

        // Optional synchronous path
        if (!ScanProgressState.RunScanAsync)
        {
            // When asynchronous scanning is off, the caller blocks here until ScanFolder returns.
            scanTask.Wait();
        }
    }

    /// <summary>
    /// Each drive gets its own CancellationTokenSource, so cancelling one drive leaves the others
    /// running. All drives share one Progress reporter, so one callback receives updates from every
    /// drive.
    /// </summary>
    private ScanProgressState CreateDriveScanProgress(ScanProgressState sharedProgress)
    {
        return new()
        {
            CancellationToken = new CancellationTokenSource(),
            Progress = sharedProgress.Progress
        };
    }

    /// <summary>
    /// Does nothing more when AddToScan refuses the entry. Otherwise it restarts this root's
    /// stopwatch, begins the root scan and marks volume duplicates outdated. If data from an
    /// earlier analysis exists, the selection, the secondary pane and the history entries are moved
    /// off descendants before those children are discarded, so the UI does not keep showing nodes
    /// that are being dropped. Finally the statistics on this node and its ancestors are reset.
    /// </summary>
    private void AddDriveToScanQueue(ScanProgressState sharedProgress, bool forceAnalysis)
    {
        if (AddToScan(CreateDriveScanProgress(sharedProgress), forceAnalysis))
        {
            ScanStopwatch.Reset();
            ScanStopwatch.Start();

            BeginScanAsRoot();
            MarkVolumeDuplicatesOutdated();

            if (IsFolderAnalyzed || HasMaterializedAnalyzedDescendant())
            {
                Content? content = MainWindow.Instance?.DiskCommanderContent;
                if (content != null && content.SelectedFolder?.IsChildOf(this) == true)
                {
                    content.SelectFolder(this, Content.SelectedFolderSourceType.TreeView);
                }
                content?.MoveSecondaryOutOf(this);
                content?.ForgetInHistories(node => node.IsChildOf(this));
                DiscardChildrenForRescan();
            }

            ResetAllStatistics();
            ForgetStatisticsAbove();
            ResetAll();
            UpdateProgressBar();
        }
    }

    /// <summary>
    /// A sub-root stands for a group and queues its children instead of itself. Computer and
    /// LocalDrives queue the local drives, and Computer also queues network drives only when that
    /// feature is unlocked. Loaded snapshots and images queue their own members. Every other node
    /// queues only itself, and a sub-root that matches none of these flags queues nothing.
    /// </summary>
    private void PrepareStartScan(ScanProgressState scanProgress, bool forceAnalysis)
    {
        if (IsSubRoot)
        {
            if (IsComputer || IsLocalDrives)
            {
                if (LocalDrives?.SubFolders != null)
                {
                    foreach (FileObject drive in LocalDrives.SubFolders)
                    {
                        drive.AddDriveToScanQueue(scanProgress, forceAnalysis);
                    }
                }
            }

            // && binds tighter than ||, so this reads IsNetworkDrives || (IsComputer && unlocked).
            if (IsNetworkDrives || IsComputer && FeatureGate.IsUnlocked(PremiumFeature.NetworkDriveAnalysis))
            {
                if (NetworkDrives?.SubFolders != null)
                {
                    foreach (FileObject drive in NetworkDrives.SubFolders)
                    {
                        drive.AddDriveToScanQueue(scanProgress, forceAnalysis);
                    }
                }
            }

            if (IsLoadedSnapshots)
            {
                if (LoadedSnapshots?.SubFolders != null)
                {
                    foreach (FileObject snapshot in LoadedSnapshots.SubFolders)
                    {
                        snapshot.AddDriveToScanQueue(scanProgress, forceAnalysis);
                    }
                }
            }

            if (IsLoadedImages)
            {
                if (MountedDrives?.SubFolders != null)
                {
                    foreach (FileObject image in MountedDrives.SubFolders)
                    {
                        image.AddDriveToScanQueue(scanProgress, forceAnalysis);
                    }
                }
            }
        }
        else
        {
            AddDriveToScanQueue(scanProgress, forceAnalysis);
        }
    }

    /// <summary>
    /// Releases the MFT index and clears the current-root flag, then takes the cancel path or the
    /// success path. On both paths, a finished root while other scans remain reports only its own
    /// result through FinishedOn. The last root sets the application idle and reports the overall
    /// result. The success path with other scans remaining returns before UpdateProgressBar.
    /// </summary>
    private void FinishScan()
    {
        try
        {
            MftScanIntegration.ReleaseIndex(this);
            _IsCurrentScanRoot = false;
            if (IsScanCancelled)
            {
                Internals.Log?.Info("Scan of drive {0} cancelled", AbstractRootVolume?.Name!);
                ScanCancelled();
                // Release the in-memory database of a virtual catalog.
                var canceledVolume = AbstractRootVolume;
                // A virtual catalog's in-memory database is released here as well, because
                // _FinishScan does not run on the cancel path.
                if (canceledVolume?.IsVirtual == true)
                {
                    VirtualFiles.ReleaseMemoryDatabase(canceledVolume);
                }
                ResetProgressIndicators();
                RefreshSubtreeSizeShares();
                ScanReport(ScanProgressState.StateType.Cancelled);
                if (IsAnyScanRunningOrScheduled)
                {
                    ResultReporter.FinishedOn(this, string.Empty);
                }
                else
                {
                    // Last scan was cancelled: back to idle.
                    ApplicationStateManager.Instance.SetIdle(
                        afterAnalysis: true,
                        ApplicationStateManager.Instance.CurrentState.Drives,
                        wasCancelled: true,
                        duration: null);
                    ResultReporter.Finished(ResultKind.Analysis,
                        ApplicationStateManager.Instance.CurrentState.Drives,
                        string.Empty);
                }
            }
            else
            {
                Internals.Log?.Info("Scan of drive {0} finished", AbstractRootVolume?.Name!);
                // The final statistics are stored before _FinishScan removes the tracker through
                // CleanupIncrementalStatistics; after that the tracker could no longer be found.
                FinalizeIncrementalStatistics();
                _FinishScan();
                ScanProgressValue = 100;
                _FillGradeValue = null;
                RefreshSubtreeSizeShares();
                if (IsAnyScanRunningOrScheduled)
                {
                    ResultReporter.FinishedOn(this, Helpers.ScanReport.BuildFacts(this));
                    return;
                }
                else
                {
                    ScanReport(ScanProgressState.StateType.Finished);
                    // The duration is this root's own stopwatch, which was restarted in
                    // AddDriveToScanQueue.
                    ScanStopwatch.Stop();
                    var drives = ApplicationStateManager.Instance.CurrentState.Drives;
                    ApplicationStateManager.Instance.SetIdle(
                        afterAnalysis: !IsReadFromFile,
                        drives,
                        wasCancelled: false,
                        duration: ScanStopwatch.Elapsed);
                    // Totals are limited to the current state's drives, matched by display name in
                    // GetScanTotals.
                    ResultReporter.Finished(ResultKind.Analysis, drives, Helpers.ScanReport.BuildDetails(
                        ApplicationStateManager.Instance.CurrentState,
                        GetScanTotals(drives),
                        false));
                }
            }
            UpdateProgressBar();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Static, so one filter applies to every FileObject at once.
    /// </summary>
    public static Filter Filter { get; set; }

    /// <summary>
    /// True when this node matches or no filter is active. Otherwise, with CheckSubFolders on, an
    /// analyzed folder passes if any child passes, checked recursively, which can visit the whole
    /// subtree. A folder without loaded children fails.
    /// </summary>
    public bool CheckFilter
    {
        get
        {
            if (CheckFilterCurrentFolderOnly)
            {
                return true;
            }
            if (Filter?.CheckSubFolders == true && IsFolder && IsFolderAnalyzed)
            {
                FileObjectCollection? children = Children;
                if (children == null)
                {
                    return false;
                }

                return children.Any(p => p.CheckFilter);
            }
            return false;
        }
    }

    /// <summary>
    /// With no filter data everything passes. With a filter active, only files and folders are
    /// tested against it, and any other node kind fails.
    /// </summary>
    public bool CheckFilterCurrentFolderOnly
    {
        get
        {
            if (Filter?.HasData != true)
            {
                return true;
            }
            if (IsFile || IsFolder)
            {
                if (Filter.IsMatching(FullPath, Name ?? string.Empty, Extension, IsFile, Size, ModifiedDate))
                {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Returns the plain name when no filter is set.
    /// </summary>
    public string NameHighlighted
    {
        get
        {
            return Filter is not null
                ? Filter.HighlightTextWithPattern(Name)
                : Name;
        }
    }

    #region File Type statistics

    /// <summary>
    /// Computes the statistics on first read, but only for an analyzed folder; otherwise it returns
    /// whatever Extras holds, which may be null. The setter points each type's StatsRoot at this
    /// node before storing the collection, and writing through Extras creates it if needed.
    /// </summary>
    public FileObjectTypeCollection FileTypeStats
    {
        get
        {
            if (HasFileTypeStats == false)
            {
                if (IsFolderAnalyzed)
                {
                    ScanFilesAndFoldersStats(AnalysisType.FileTypes);
                }
            }
            return ExtrasOrNull?.FileTypeStats!;
        }

        set
        {
            if (!ReferenceEquals(value, ExtrasOrNull?.FileTypeStats))
            {
                if (value is not null)
                {
                    foreach (FileObjectType fileObjectType in value)
                    {
                        fileObjectType.StatsRoot = this;
                    }
                }
                Extras.FileTypeStats = value;
                RaisePropertyChanged(nameof(FileTypeStats));
                RaisePropertyChanged(nameof(HasFileTypeStats));
                RaisePropertyChanged(nameof(FileTypeStatsCount));
            }
        }
    }

    /// <summary>
    /// The getter treats missing Extras as false, so setting false on a node without Extras creates
    /// nothing. A real change also refreshes the combined processing flag and the application
    /// state.
    /// </summary>
    public bool IsFileTypeStatsProcessing
    {
        get { return ExtrasOrNull?.IsFileTypeStatsProcessing ?? false; }
        set
        {
            if (value != (ExtrasOrNull?.IsFileTypeStatsProcessing ?? false))
            {
                Extras.IsFileTypeStatsProcessing = value;
                RaisePropertyChanged(nameof(IsFileTypeStatsProcessing));
                RaisePropertyChanged(nameof(IsDiskStatisticsProcessing));
                UpdateAnalysisApplicationState();
            }
        }
    }

    #endregion

    #region Largest Files statistics

    /// <summary>
    /// The getter follows the same lazy rule as FileTypeStats. The setter raises its dependent
    /// notifications on every assignment, even of the same instance, while the collection
    /// notification fires only on a real change.
    /// </summary>
    public FileObjectCollection LargestFilesStats
    {
        get
        {
            if (HasLargestFilesStats == false)
            {
                if (IsFolderAnalyzed)
                {
                    ScanFilesAndFoldersStats(AnalysisType.LargestFiles);
                }
            }
            return ExtrasOrNull?.LargestFilesStats!;
        }

        set
        {
            if (!ReferenceEquals(value, ExtrasOrNull?.LargestFilesStats))
            {
                Extras.LargestFilesStats = value;
                RaisePropertyChanged(nameof(LargestFilesStats));
            }
            RaisePropertyChanged(nameof(HasLargestFilesStats));
            RaisePropertyChanged(nameof(LargestFilesStatsCount));
            RaisePropertyChanged(nameof(HasDiskStatistics));
            RaisePropertyChanged(nameof(DiskStatisticsCount));
        }
    }

    public bool IsLargestFilesStatsProcessing
    {
        get { return ExtrasOrNull?.IsLargestFilesStatsProcessing ?? false; }
        set
        {
            if (value != (ExtrasOrNull?.IsLargestFilesStatsProcessing ?? false))
            {
                Extras.IsLargestFilesStatsProcessing = value;
                RaisePropertyChanged(nameof(IsLargestFilesStatsProcessing));
                RaisePropertyChanged(nameof(IsDiskStatisticsProcessing));
                UpdateAnalysisApplicationState();
            }
        }
    }

    #endregion

    #region Largest Folders statistics

    /// <summary>
    /// The getter follows the same lazy rule. Unlike LargestFilesStats, the setter raises dependent
    /// notifications only when the reference changes.
    /// </summary>
    public FileObjectCollection LargestFolderStats
    {
        get
        {
            if (HasLargestFolderStats == false)
            {
                if (IsFolderAnalyzed)
                {
                    ScanFilesAndFoldersStats(AnalysisType.LargestFolders);
                }
            }
            return ExtrasOrNull?.LargestFolderStats!;
        }

        set
        {
            if (!ReferenceEquals(value, ExtrasOrNull?.LargestFolderStats))
            {
                Extras.LargestFolderStats = value;
                RaisePropertyChanged(nameof(LargestFolderStats));
                RaisePropertyChanged(nameof(HasLargestFolderStats));
                RaisePropertyChanged(nameof(LargestFolderStatsCount));
                RaisePropertyChanged(nameof(HasDiskStatistics));
                RaisePropertyChanged(nameof(DiskStatisticsCount));
            }
        }
    }

    /// <summary>
    /// A real change updates the combined processing flag and the application state; missing Extras
    /// counts as false.
    /// </summary>
    public bool IsLargestFoldersStatsProcessing
    {
        get { return ExtrasOrNull?.IsLargestFoldersStatsProcessing ?? false; }
        set
        {
            if (value != (ExtrasOrNull?.IsLargestFoldersStatsProcessing ?? false))
            {
                Extras.IsLargestFoldersStatsProcessing = value;
                RaisePropertyChanged(nameof(IsLargestFoldersStatsProcessing));
                RaisePropertyChanged(nameof(IsDiskStatisticsProcessing));
                UpdateAnalysisApplicationState();
            }
        }
    }

    #endregion

    #region File Category statistics

    /// <summary>
    /// The getter follows the same lazy rule. The setter notifies only when the reference changes.
    /// </summary>
    public List<FileCategoryStats> FileCategoryStats
    {
        get
        {
            if (HasFileCategoryStats == false)
            {
                if (IsFolderAnalyzed)
                {
                    ScanFilesAndFoldersStats(AnalysisType.FileCategories);
                }
            }
            return ExtrasOrNull?.FileCategoryStats!;
        }

        set
        {
            if (!ReferenceEquals(value, ExtrasOrNull?.FileCategoryStats))
            {
                Extras.FileCategoryStats = value;
                RaisePropertyChanged(nameof(FileCategoryStats));
                RaisePropertyChanged(nameof(HasFileCategoryStats));
                RaisePropertyChanged(nameof(FileCategoryStatsCount));
                RaisePropertyChanged(nameof(HasDiskStatistics));
                RaisePropertyChanged(nameof(DiskStatisticsCount));
            }
        }
    }

    /// <summary>
    /// A real change updates the combined processing flag and the application state; missing Extras
    /// counts as false.
    /// </summary>
    public bool IsFileCategoryStatsProcessing
    {
        get { return ExtrasOrNull?.IsFileCategoryStatsProcessing ?? false; }
        set
        {
            if (value != (ExtrasOrNull?.IsFileCategoryStatsProcessing ?? false))
            {
                Extras.IsFileCategoryStatsProcessing = value;
                RaisePropertyChanged(nameof(IsFileCategoryStatsProcessing));
                RaisePropertyChanged(nameof(IsDiskStatisticsProcessing));
                UpdateAnalysisApplicationState();
            }
        }
    }

    #endregion

    #region Used Space statistics

    /// <summary>
    /// Both computation and reading happen on GetVolumeOrSubRoot, so every node under a volume
    /// returns that volume's list. The setter stores on this node's own Extras.
    /// </summary>
    public List<UsedSpaceStats> UsedSpaceStats
    {
        get
        {
            if (HasUsedSpaceStats == false)
            {
                if (IsFolderAnalyzed)
                {
                    GetVolumeOrSubRoot?.ScanFilesAndFoldersStats(AnalysisType.UsedSpace);
                }
            }
            return GetVolumeOrSubRoot?.ExtrasOrNull?.UsedSpaceStats!;
        }

        set
        {
            if (!ReferenceEquals(value, ExtrasOrNull?.UsedSpaceStats))
            {
                Extras.UsedSpaceStats = value;
                RaisePropertyChanged(nameof(UsedSpaceStats));
                RaisePropertyChanged(nameof(HasUsedSpaceStats));
                RaisePropertyChanged(nameof(UsedSpaceStatsCount));
                RaisePropertyChanged(nameof(HasDiskStatistics));
                RaisePropertyChanged(nameof(DiskStatisticsCount));
            }
        }
    }

    #endregion

}
