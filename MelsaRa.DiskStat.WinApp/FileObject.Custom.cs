#region

using MelsaRa.DiskCommander.LibEngine.DataStructures;
using MelsaRa.DiskStat.WinApp.Logic;
using MelsaRa.DiskStat.WinApp.Logic.Statistics;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Threading;
using MelsaRa.Shared.FileSystem;
using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.DiskStat.WinApp.Configuration;
using MelsaRa.Shared.Lib.Base.FileEx;
using OLog = MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.UI.MVVM;

#endregion

namespace MelsaRa.DiskStat.WinApp;

public partial class FileObject : ObservableObject
{
    #region Folder lookup

    private FileObject FindParentFileObject(string folder)
    {
        if (folder == null)
        {
            return null;
        }

        // A trailing separator is stripped on both sides so "C:\Data" and "C:\Data\" compare
        // equal, ignoring case.
        if (string.Compare(FileOps.RemoveLastDirectorySeparator(FullName),
                FileOps.RemoveLastDirectorySeparator(folder), true) == 0)
        {
            return this;
        }

        if (!HasSubFolders)
        {
            return null;
        }

        if (SubFolders != null)
        {
            foreach (FileObject subFolder in SubFolders)
            {
                // This comparison keeps trailing separators, so a path that differs from a child
                // only by a trailing separator is not matched here and is resolved through
                // IsParentFolderOf instead.
                if (string.Compare(subFolder.FullName, folder, true) == 0)
                {
                    return subFolder;
                }

                // The recursion descends only into the first child whose path contains the target,
                // so a lookup costs one path per tree level rather than a full tree search.
                if (subFolder.IsParentFolderOf(folder))
                {
                    return subFolder.FindParentFileObject(folder);
                }
            }
        }

        return null;
    }

    private bool IsParentFolderOf(string fullName)
    {
        // A separator is appended so "C:\Data" is not treated as the parent of "C:\Database".
        string folderPath = FileOps.AddMissingDirectorySeparator(FullName);
        if (IsFolder || IsVolume)
        {
            // Contains is case-sensitive and matches anywhere in the string, unlike the
            // case-insensitive compares in FindParentFileObject.
            if (folderPath != null && fullName.Contains(folderPath))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// async void means the caller neither waits for nor sees errors from this walk; parent totals
    /// are updated on a pool thread after the caller returns.
    /// </summary>
    private async void UpdateLengthOfAllAnalyzedParents(long deltaSizeOnDisk, long deltaSize)
    {
        await Task.Run(() =>
        {
            for (FileObject parent = Parent; parent != null; parent = parent.Parent)
            {
                // The root node is skipped, and folders that are not analyzed are left alone so
                // their sizes are not adjusted before a real total exists.
                if ((parent.IsFolder && parent.IsFolderAnalyzed && !parent.IsRoot) || parent.IsVolume)
                {
                    parent.UpdateLength(deltaSizeOnDisk, deltaSize);
                }
            }
        });
    }

    private void UpdateLength(long deltaSizeOnDisk, long deltaSize)
    {
        if (IsFile)
        {
            UpdateSizeAndGetDiff(false);
            return;
        }

        if (IsFolder && IsFolderAnalyzed)
        {
            FolderSizeOnDisk += deltaSizeOnDisk;
            FolderSize += deltaSize;
        }
    }

    private void RefreshDrive(string drive)
    {
        if (drive != null)
        {
            AbstractVolume volume = ValidDrives?.FirstOrDefault(p => string.Compare(p.Name, drive, true) == 0);
            volume?.Refresh();
        }
    }

    public static void RegisterFolderForSelectionWhenCreated(string path, Action<FileObject> selectFolderCallback)
    {
        FolderForSelectionWhenCreated = path;
        SelectFolderCallback = selectFolderCallback;
    }

    #endregion

    public string DefaultFileNameForAnalysis
    {
        get
        {
            //            PcName_DriveLetter_DateTime
            const string InventoryFilenameFormat = "{0}_{1}_{2}";
            string pcName = Environment.MachineName;
            // Only the first character of the logical volume is used, so a mapped or mounted path
            // contributes just its leading letter.
            string driveLetter = AbstractVolume?.LogicalDiskVolume?.Substring(0, 1);
            DateTime? dateTimeUTC = AnalysisCreated;
            string defaultFilename = string.Format(InventoryFilenameFormat, pcName, driveLetter,
                dateTimeUTC?.ToString("yyyyMMdd_HHmmss"));
            return defaultFilename;
        }
    }

    public void StartScan(Action<ScanProgressState.StateType> scanUpdateCallback, bool forceAnalysis)
    {
        ScanProgressState scanProgress = new ScanProgressState
        {
            CancellationToken = new CancellationTokenSource(),
            Progress = new Progress<ScanProgressState.StateType>(stateType => scanUpdateCallback?.Invoke(stateType)),
        };

        PrepareStartScan(scanProgress, forceAnalysis);

        // The scan always runs on a pool thread; when RunScanAsync is false the caller blocks
        // until every scheduled root finishes.
        Task task = Task.Run(() => ScanFolder());

        if (!ScanProgressState.RunScanAsync)
        {
            task.Wait();
        }
    }

    private ScanProgressState CreateDriveScanProgress(ScanProgressState sharedProgress)
    {
        // Each drive gets its own cancellation source so it can be cancelled alone, while every
        // drive shares one progress sink for reporting.
        return new ScanProgressState
        {
            CancellationToken = new CancellationTokenSource(), Progress = sharedProgress.Progress
        };
    }

    private void AddDriveToScanQueue(ScanProgressState sharedProgress, bool forceAnalysis)
    {
        // Counters and statistics are reset only when the drive is actually queued, so a drive
        // that is already scheduled, running or finished keeps its results unless the scan is
        // forced.
        if (AddToScan(CreateDriveScanProgress(sharedProgress), forceAnalysis))
        {
            Stopwatch.Reset();
            Stopwatch.Start();
            ResetAllStatistics();
            ResetAll();

            UpdateProgressBar();
        }
    }

    private void PrepareStartScan(ScanProgressState scanProgress, bool forceAnalysis)
    {
        // A grouping node such as the whole computer or the local drives queues each drive under
        // it as its own scan root instead of scanning itself.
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

            if (IsComputer || IsNetworkDrives)
            {
                if (NetworkDrives?.SubFolders != null)
                {
                    foreach (FileObject drive in NetworkDrives.SubFolders)
                    {
                        drive.AddDriveToScanQueue(scanProgress, forceAnalysis);
                    }
                }
            }

            if (IsComputer || IsLoadedSnapshots)
            {
                if (LoadedSnapshots?.SubFolders != null)
                {
                    foreach (FileObject drive in LoadedSnapshots.SubFolders)
                    {
                        drive.AddDriveToScanQueue(scanProgress, forceAnalysis);
                    }
                }
            }

            if (IsComputer || IsLoadedImages)
            {
                if (LoadedImages?.SubFolders != null)
                {
                    foreach (FileObject drive in LoadedImages.SubFolders)
                    {
                        drive.AddDriveToScanQueue(scanProgress, forceAnalysis);
                    }
                }
            }
        }
        else
        {
            AddDriveToScanQueue(scanProgress, forceAnalysis);
        }
    }

    private void FinishScan()
    {
        try
        {
            if (IsScanCancelled)
            {
                OLog.Internals.Log?.Info("Scan of drive {0} cancelled", AbstractRootVolume?.Name);
                ScanCancelled();
                ResetProgressIndicators();
                ScanReport(ScanProgressState.StateType.Cancelled);
            }
            else
            {
                OLog.Internals.Log?.Info("Scan of drive {0} finished", AbstractRootVolume?.Name);
                // Statistics are copied out of the incremental tracker before _FinishScan, because
                // _FinishScan calls CleanupIncrementalStatistics, which clears and removes that
                // tracker.
                FinalizeIncrementalStatistics();

                // Marks this root Finished and then either releases the in-memory database of a
                // virtual volume or, if the user enabled it, saves the analysis under the startup
                // path.
                _FinishScan();

                ScanProgressValue = 100;
                _FillGradeValue = null;

                // When another scan root is still scheduled or running, the Finished report and
                // the progress bar update are skipped, so the user sees one Finished per batch
                // rather than one per drive.
                if (IsAnyScanRunningOrScheduled)
                {
                    return;
                }

                ScanReport(ScanProgressState.StateType.Finished);
            }

            UpdateProgressBar();
        }
        catch
        { }
    }

    public void _FinishScan()
    {
        try
        {
            SetFinished();
            CleanupIncrementalStatistics();

            AbstractVolume volume = AbstractRootVolume;
            if (volume?.IsVirtual == true)
            {
                VirtualFiles.ReleaseMemoryDatabase(volume);
            }
            else if (SharedConfig.UserSettings.LoadedDrivesEnabled
                     && SharedConfig.UserSettings.LoadedDrivesAutomaticSaveEnabled)
            {
                // The file name uses machine name, drive letter and the analysis creation time, so
                // repeated automatic saves of the same drive get distinct names.
                SaveAnalysisDataToDatabase(Path.Combine(SharedConfig.StartupPath, DefaultFileNameForAnalysis));
            }
        }
        catch
        { }
    }

    #region Multi Thread & Mutually exclusive



    #region Scan

    // The scan steps ScanFolder, ScanOneFolderPreparation, ScanOneFolder and ScanChildrenOfThisFolder
    // are built from FileObject.FolderScan.cs; these repeats stay out of the build (they also call folderFill,
    // which stands nowhere).
#if false
    private async Task ScanFolder()
    {
        await ScanAllFoldersConcurrently();
    }

    private async Task ScanOneFolderPreparation()
    {
        await ScanOneFolder();
    }

    private async Task ScanOneFolder()
    {
        try
        {
            await ScanChildrenOfThisFolder();
            folderFill();
        }
        catch (Exception e)
        {
            OLog.Internals.Log?.Error(e, "Folder scan failed for {FolderPath}", FullPath);
        }
    }
#endif

    private async Task ScanAllFoldersConcurrently()
    {
        var taskList = new List<Task>();

        // Every scheduled root starts at the same time and the method waits for all of them; roots
        // already running or finished are skipped.
        foreach (FileObject key in ScanFileObjects.Keys)
        {
            if (ScanFileObjects[key].IsScheduled)
            {
                key.ResetAll();
                taskList.Add(key.ScanOneFolderPreparation());
            }
        }

        await Task.WhenAll(taskList).ConfigureAwait(false);
    }

    // The repeat of ScanChildrenOfThisFolder in FileObject.FolderScan.cs (see above); its UpdateFileObjectSize,
    // ScanReportProgressMessage and Translations stand nowhere.
#if false
    private async Task ScanChildrenOfThisFolder()
    {
        string currentFile = null;
        string currentDir = null;

        int recentProgressUpdateTicks = Environment.TickCount;

        try
        {
            // Cancellation is checked before and during listing; a folder cancelled before it
            // starts still notifies its parent so the parent's pending counter reaches zero.
            if (!LocalScanTracker.ProgressState.IsCancellationRequested)
            {
                InitChildren();
                // files              
                foreach (FileObject fileObject in Files)
                {
                    if (LocalScanTracker.ProgressState.IsCancellationRequested)
                    {
                        break;
                    }

                    UpdateFileObjectSize(fileObject, ref currentFile, ref recentProgressUpdateTicks);
                }

                // directories
                foreach (FileObject fileObject in SubFolders)
                {
                    if (LocalScanTracker.ProgressState.IsCancellationRequested)
                    {
                        break;
                    }

                    // Reparse points such as junctions and symbolic links are skipped, which keeps
                    // a link back to an ancestor from looping the scan.
                    if (fileObject.IsReparsePoint)
                    {
                        // should be excluded from scanning
                        continue;
                    }

                    UpdateFileObjectSize(fileObject, ref currentDir, ref recentProgressUpdateTicks);
                }

                if (Files != null)
                {
                    long fileCount = FileCount;

                    // The message counts files and subfolders together; for example, 120 files and
                    // 8 folders are reported as 128.
                    if (SubFolders != null)
                    {
                        fileCount += FolderCount;
                    }

                    string progressMessage = string.Format(CultureInfo.CurrentCulture, Translations.SCANNING_PROGRESS,
                        FullPath, fileCount);

                    ScanReportProgressMessage(progressMessage);
                }
            }
            else
            {
                NotifyParentOfFinishedScan(true);
            }
        }
        catch (UnauthorizedAccessException)
        {
            IsAccessible = false;
            NotifyParentOfFinishedScan();
        }
        catch (Exception)
        {
            NotifyParentOfFinishedScan();
        }

        // These run after both success and failure, so the size and used-space display is
        // refreshed even for a folder that failed to scan.
        UpdateFolderSize();
        UpdateMaxUsedSpace();
    }
#endif

    #region Virtual Files

    private void InitChildren()
    {
        // Children are listed only once; folders that already have children or are marked
        // inaccessible are not listed again.
        if (IsFolder && !HasChildren && IsAccessible)
        {
            try
            {
                _Children = new FileObjectCollection();
                _Children.FindFiles(this, LocalScanTracker);
            }
            catch (Win32Exception w32Exception)
            {
                // Native error 5 means access denied; other Win32 errors leave the folder
                // accessible so it can be listed again later.
                if (w32Exception.NativeErrorCode == 5)
                {
                    IsAccessible = false;
                }
            }

            RaisePropertiesChangedChild();
        }
    }

    #endregion

    private void NotifyParentOfFinishedScan(bool isCancelled = false)
    {

        // On cancel the folder is marked not analyzed, and the cancel flag is passed up so every
        // ancestor is also left not analyzed rather than showing partial totals as complete.
        IsFolderAnalyzed = !isCancelled;
        IsScanInProgress = false;
        
        if (!isCancelled && IsFolderAnalyzed)
        {
            IncrementalStatsTracker tracker = GetIncrementalTracker();
            tracker?.AddFolder(this);

            bool filterHasData = Filter?.HasData ?? false;
            if (tracker != null && filterHasData && IsFilePatternMatch(this))
            {
                tracker.AddFilteredItem(this);
            }
        }

        // A finished folder pushes its own totals into the parent before the counter check, so
        // when the last child reaches zero the parent already holds the sum of all its children.
        if (Parent != null)
        {
            lock (Parent)
            {
                Parent.FolderSizeOnDisk += FolderSizeOnDisk;
                Parent.FolderSize += FolderSize;
                Parent.FolderCount += FolderCount;
                Parent.FileCount += FileCount;
            }

            // Each child decrements the parent's pending-folder counter atomically because sibling
            // folders finish on different threads; only the child that brings it to zero continues
            // the roll-up, so every ancestor is notified exactly once.
            if (Interlocked.Decrement(ref Parent.ScanCurrentFolderCount) <= 0)
            {
                Parent.GetVolume?.UpdateScanProgressValue();
                Parent.NotifyParentOfFinishedScan(isCancelled);
            }
        }

        // Only a key of ScanFileObjects ends the scan here; inner folders stop after notifying
        // their parent, and the roll-up chain ends at the scan root.
        if (IsRootScanFolder)
        {
            FinishScan();
        }
    }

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
        IsFilteredFilesProcessing = false;

        Dispatcher dispatcher = Application.Current?.Dispatcher;
        if (dispatcher != null && !dispatcher.HasShutdownStarted)
        {
            // Cleanup goes through the dispatcher at Background priority so the throttler is
            // disposed on the UI thread after pending updates; during shutdown it runs at once on
            // the calling thread.
            dispatcher.BeginInvoke(
                DispatcherPriority.Background, new Action(() =>
                {
                    CleanupIncrementalStatistics();
                }));
        }
        else
        {
            OLog.Internals.Log?.Warning("Dispatcher unavailable during scan cancellation, cleaning up synchronously");
            CleanupIncrementalStatistics();
        }
    }

    private void SetFinished()
    {
        ScanFileObjects[this].SetState(ScanTracker.ScanStateType.Finished);
    }

    #region Scan run state

    public static bool IsAnyScanRunningOrScheduled =>
        ScanFileObjects.Any(p => p.Value.IsRunning || p.Value.IsScheduled);

    public static bool IsAnyScanRunning => ScanFileObjects.Any(p => p.Value.IsRunning);

    public static bool IsAnyScanCancelled => ScanFileObjects.Any(p => p.Value.IsCancelled);

    public static int GetScheduledCount()
    {
        return ScanFileObjects.Count(p => p.Value.IsScheduled);
    }

    public static int GetQueuedAndRunningCount()
    {
        return ScanFileObjects.Count(p => p.Value.IsScheduled || p.Value.IsRunning);
    }

    private bool IsSameOrChildOf(FileObject fileObject)
    {
        return fileObject == this || IsChildOf(fileObject);
    }

    public bool IsScanRunningOrScheduled
    {
        get
        {
            ScanTracker tracker = LocalScanTracker;
            if (tracker != null)
            {
                return tracker.IsRunning || tracker.IsScheduled;
            }

            if (IsSubRoot)
            {
                return Children?.Any(p => p.IsScanRunningOrScheduled) ?? false;
            }

            return false;
        }
    }

    public bool IsScanCancelled
    {
        get
        {
            ScanTracker tracker = LocalScanTracker;
            return tracker?.IsCancelled ?? false;
        }
    }

    /// <summary>
    /// Returns the tracker of the first scan root that is this node or one of its ancestors;
    /// dictionary order decides which one is used when scan roots are nested.
    /// </summary>
    private ScanTracker LocalScanTracker =>
        ScanFileObjects.FirstOrDefault(p => IsSameOrChildOf(p.Key)).Value;

    public void ScanReport(ScanProgressState.StateType stateType)
    {
        LocalScanTracker?.ProgressState.Progress?.Report(stateType);
    }

    #endregion

    public bool IsRootScanFolder => ScanFileObjects.ContainsKey(this);

    #region Functions with ObservableObject

    public void UpdateScanStatus()
    {
        Dispatcher dispatcher = Application.Current?.Dispatcher;
        if (dispatcher != null && !dispatcher.HasShutdownStarted)
        {
            if (dispatcher.CheckAccess())
            {
                RaiseScanStatusPropertyChanges();
            }
            else
            {
                dispatcher.BeginInvoke(RaiseScanStatusPropertyChanges);
            }
        }
    }

    private void RaiseScanStatusPropertyChanges()
    {
        RaisePropertyChanged(nameof(IsScanProgressValueVisible));
        RaisePropertyChanged(nameof(IsScanStatusFinishedVisible));
        RaisePropertyChanged(nameof(IsScanStatusScheduledVisible));
        RaisePropertyChanged(nameof(IsScanStatusCancelledVisible));
        RaisePropertyChanged(nameof(IsScanRunningOrScheduled));
    }

    #endregion

    #region ScanFileObjects

    public static void CancelAllRuns()
    {
        // The keys are copied first so CancelRun can run while the dictionary changes.
        foreach (FileObject fileObject in ScanFileObjects.Keys.ToList())
        {
            fileObject.CancelRun();
        }
    }

    public void CancelRun()
    {
        if (ScanFileObjects.ContainsKey(this))
        {
            ScanFileObjects[this].Cancel();
        }
    }

    public bool AddToScan(ScanProgressState scanProgress, bool forceAnalysis)
    {
        // A root that is scheduled, running or finished is not queued again unless forced; a
        // cancelled root is always replaced with a fresh tracker.
        if (ScanFileObjects.ContainsKey(this))
        {
            if (!forceAnalysis
                && (ScanFileObjects[this].IsScheduled || ScanFileObjects[this].IsRunning ||
                    ScanFileObjects[this].IsFinished))
            {
                return false;
            }

            ScanFileObjects[this] = new ScanTracker(this, scanProgress);
        }
        else
        {
            // TryAdd returns false if another thread added this root first, so only one caller
            // goes on to reset it.
            return ScanFileObjects.TryAdd(this, new ScanTracker(this, scanProgress));
        }

        return true;
    }

    /// <summary>
    /// Despite the name, only running or scheduled roots are returned.
    /// </summary>
    public static List<FileObject> GetAllRunningOrScheduledOrPaused()
    {
        IEnumerable<KeyValuePair<FileObject, ScanTracker>> filteredObj = ScanFileObjects.Where(p => p.Value.IsRunning || p.Value.IsScheduled);
        var fileObjects = new List<FileObject>();
        foreach (KeyValuePair<FileObject, ScanTracker> fileObject in filteredObj)
        {
            fileObjects.Add(fileObject.Key);
        }

        return fileObjects;
    }

    public static List<FileObject> GetAllScanRoots()
    {
        return ScanFileObjects.Keys.ToList();
    }

    public static FileObject GetNextScheduled()
    {
        return ScanFileObjects.Where(p => p.Value.IsScheduled).Select(p => p.Key).FirstOrDefault();
    }

    public void SetRunning()
    {
        ScanFileObjects[this].SetState(ScanTracker.ScanStateType.Running);
    }

    #region Incremental Statistics

    private void InitializeIncrementalStatistics()
    {
        // Reset cancellation flag when starting a new scan
        WasAnalysisCancelled = false;
        AnalysisCompletedTime = null;
        IsTreeMapProcessing = true;

        // The cancel flag and completion time are reset even when incremental statistics are off,
        // so a new scan never shows the previous scan's result.
        if (!ResponsivenessConfig.EnableIncrementalStatistics)
        {
            return;
        }

        var tracker = new IncrementalStatsTracker(SharedConfig.UserSettings.MaxLargestItems);
        // The tracker and throttler are keyed by the scan root; descendants find them by walking
        // up to the first IsRootScanFolder ancestor.
        IncrementalTrackers.TryAdd(this, tracker);

        var throttler = new UIUpdateThrottler(
            () => UpdateIncrementalStatistics(),
            ResponsivenessConfig.GetStatisticsUpdateInterval(),
            null);
        StatisticsUpdateThrottlers.TryAdd(this, throttler);
    }

    private void CleanupIncrementalStatistics()
    {
        if (IncrementalTrackers.TryRemove(this, out IncrementalStatsTracker tracker))
        {
            tracker.Clear();
        }

        if (StatisticsUpdateThrottlers.TryRemove(this, out UIUpdateThrottler throttler))
        {
            throttler.Dispose();
        }
    }

    private void FinalizeIncrementalStatistics()
    {
        // Only use incremental tracker data if it has been enabled (tracker exists)
        if (ResponsivenessConfig.EnableIncrementalStatistics)
        {
            if (IncrementalTrackers.TryGetValue(this, out IncrementalStatsTracker tracker))
            {
                LargestFilesStats = tracker.GetLargestFiles();
                LargestFolderStats = tracker.GetLargestFolders();
                FileTypeStats = tracker.GetFileTypes();
                FileCategoryStats = tracker.GetFileCategories();

                // Get filtered files from tracker (streaming accumulator)
                if (Filter?.HasData ?? false)
                {
                    UpdateFilteredFilesFromTracker(tracker.GetFilteredFiles());
                }
            }
        }
        else if (Filter?.HasData ?? false)
        {
            // Filter was enabled but incremental statistics are disabled
            // Fall back to post-scan filter processing
            UpdateFilteredFilesFromAnalyzedData();
        }

        // Reset processing flags
        IsLargestFilesStatsProcessing = false;
        IsLargestFoldersStatsProcessing = false;
        IsFileTypeStatsProcessing = false;
        IsFileCategoryStatsProcessing = false;
        IsTreeMapProcessing = false;
        IsUsedSpaceStatsProcessing = false;
        IsFilteredFilesProcessing = false;

        AnalysisCompletedTime = DateTime.Now;
    }

    /// <summary>
    /// Gets the incremental tracker for this scan, checking ancestors if necessary.
    /// </summary>
    private IncrementalStatsTracker GetIncrementalTracker()
    {
        FileObject current = this;
        // Walks up to the nearest scan root; returns null for nodes outside any scan or when
        // incremental statistics are off.
        while (current != null && !current.IsRootScanFolder)
        {
            current = current.Parent;
        }

        return current != null && IncrementalTrackers.TryGetValue(current, out IncrementalStatsTracker tracker)
            ? tracker
            : null;
    }

    /// <summary>
    /// Finds the root scan folder this folder belongs to and requests a throttled UI update.
    /// The throttler enforces a cooldown between updates to prevent UI freezing.
    /// </summary>
    private void RequestIncrementalStatisticsUpdate()
    {
        if (!ResponsivenessConfig.EnableIncrementalStatistics)
        {
            return;
        }

        FileObject current = this;
        while (current != null && !current.IsRootScanFolder)
        {
            current = current.Parent;
        }

        if (current != null && StatisticsUpdateThrottlers.TryGetValue(current, out UIUpdateThrottler throttler))
        {
            ScanReport(ScanProgressState.StateType.InProgress);
            throttler.RequestUpdate();
        }
    }

    /// <summary>
    /// Pushes current incremental statistics to the UI. Called by UIUpdateThrottler on UI thread.
    /// Only pushes statistics that have data (avoids resetting status to Waiting).
    /// </summary>
    private void UpdateIncrementalStatistics()
    {
        if (!ResponsivenessConfig.EnableIncrementalStatistics)
        {
            return;
        }

        if (!IncrementalTrackers.TryGetValue(this, out IncrementalStatsTracker tracker))
        {
            return;
        }

        // Returning early on an empty tracker keeps the panels from being set to the processing
        // state with empty results.
        if (!tracker.HasAnyData())
        {
            return;
        }

        bool hasUpdate = false;

        if (tracker.HasLargestFiles())
        {
            IsLargestFilesStatsProcessing = true;
            LargestFilesStats = tracker.GetLargestFiles();
            hasUpdate = true;
        }

        if (tracker.HasLargestFolders())
        {
            IsLargestFoldersStatsProcessing = true;
            LargestFolderStats = tracker.GetLargestFolders();
            hasUpdate = true;
        }

        if (tracker.HasFileTypes())
        {
            IsFileTypeStatsProcessing = true;
            FileTypeStats = tracker.GetFileTypes();
            hasUpdate = true;
        }

        if (tracker.HasFileCategories())
        {
            IsFileCategoryStatsProcessing = true;
            FileCategoryStats = tracker.GetFileCategories();
            hasUpdate = true;
        }

        bool filterHasData = Filter?.HasData ?? false;
        if (filterHasData && tracker.HasFilteredFiles())
        {
            IsFilteredFilesProcessing = true;
            UpdateFilteredFilesFromTracker(tracker.GetFilteredFiles());
            hasUpdate = true;
        }

        // Update status bar if this folder is currently selected in TreeList
        // Only update if we actually pushed something to avoid spurious "Waiting" state resets
        if (hasUpdate)
        {
            Main.MainWindow mainWindow = Main.MainWindow.Instance;
            if (mainWindow != null && mainWindow.SelectedFolder == this)
            {
                mainWindow.UpdateStatusBar();
            }
        }
    }

    /// <summary>
    /// Updates FilteredFiles property from analyzed data (directory listing).
    /// </summary>
    private void UpdateFilteredFilesFromAnalyzedData()
    {
        // The CheckSubFolders setting decides whether the whole listing is searched recursively or
        // only the direct children.
        FilteredFiles = Filter?.CheckSubFolders ?? false
            ? ProcessDirectoryListing(this, IsFileFilterMatch)
            : ProcessDirectoryListingCurrentChildrenOnly(this, IsFileFilterMatch);
    }

    /// <summary>
    /// Updates FilteredFiles property from tracker data (streaming accumulator).
    /// Used during incremental statistics updates.
    /// </summary>
    private void UpdateFilteredFilesFromTracker(FileObjectCollection trackerFiles)
    {
        // The pattern, scope and mode in effect are stored with the matched files so a later
        // filter change can be detected and the criteria applied again.
        _PatternMatchedFiles = trackerFiles;
        _LastFilterPattern = Filter?.Pattern;
        _LastFilterScope = Filter?.Scope;
        _LastFilterPatternMode = Filter?.PatternMode;

        FilteredFiles = ReapplyCriteriaFilter();
    }

    #endregion

    #endregion

    #endregion

    #endregion

    #region Filter

    public static Filter Filter { get; set; }

    // Filter scope and pattern mode tracking (for detecting scope changes requiring re-application)
    private static FilterScopeEnum? _LastFilterScope { get; set; }
    private static FilterPatternModeEnum? _LastFilterPatternMode { get; set; }

    public FileObjectCollection FilteredFiles
    {
        get
        {
            // Reading this with no result starts a filtered-files analysis, so binding to it can
            // start work; the getter still returns null until a result is set.
            if (!HasFilteredFiles)
            {
                ScanFilesAndFoldersStats(AnalysisType.FilteredFiles);
            }

            return _FilteredFiles;
        }
        set
        {
            if (value != _FilteredFiles)
            {
                _FilteredFiles = value;
                RaisePropertyChanged(nameof(FilteredFiles));
                RaisePropertyChanged(nameof(HasFilteredFiles));
                RaisePropertyChanged(nameof(FilteredFilesCount));
            }
        }
    }

    public bool HasFilteredFiles => _FilteredFiles != null;

    public long FilteredFilesCount
    {
        get { return _FilteredFiles?.Count ?? 0; }
    }

    public bool IsFilteredFilesProcessing
    {
        get { return _IsFilteredFilesProcessing; }
        set
        {
            if (value != _IsFilteredFilesProcessing)
            {
                _IsFilteredFilesProcessing = value;
                RaisePropertyChanged(nameof(IsFilteredFilesProcessing));
                UpdateAnalysisApplicationState();
            }
        }
    }

    public static bool IsFileFilterMatch(FileObject fileObject)
    {
        return Filter?.IsMatching(fileObject.FullPath, fileObject.Name ?? string.Empty, fileObject.Extension,
            fileObject.IsFile, fileObject.Size, fileObject.ModifiedDate) ?? false;
    }

    public static bool IsFilePatternMatch(FileObject fileObject)
    {
        return Filter?.IsPatternMatching(fileObject.Name ?? string.Empty) ?? false;
    }

    /// <summary>
    /// True only when a filter is set and this folder has neither results nor a pending scan, which
    /// means the filter needs a scan before it can show matches.
    /// </summary>
    public bool FilterRequiresScan => !IsFolderAnalyzed && !IsScanRunningOrScheduled && (Filter?.HasData ?? false);

    #endregion
}
