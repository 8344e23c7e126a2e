using Microsoft.Win32.SafeHandles;
using MelsaRa.DiskCommander.LibEngine.DataStructures;
using MelsaRa.DiskCommander.LibUI;
using MelsaRa.DiskCommander.WinApp.Dialogs;
using MelsaRa.DiskCommander.WinApp.Logic;
using MelsaRa.DiskCommander.WinApp.Logic.Results;
using MelsaRa.DiskCommander.WinApp.Logic.Scan;
using MelsaRa.DiskCommander.WinApp.Logic.Statistics;
using MelsaRa.License;
using MelsaRa.Shared.FileSystem;
using MelsaRa.Shared.Lib.Base;
using MelsaRa.Shared.Lib.Base.Logging;
using static MelsaRa.Shared.Lib.Base.Logging.Internals;
using MelsaRa.Shared.Lib.Products;
using MelsaRa.Shared.Lib.UI;
using MelsaRa.Shared.Lib.UI.MVVM;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace MelsaRa.DiskCommander.WinApp;

public partial class FileObject : ObservableObject
{
    /// <summary>Empties a smallest-first queue of the largest entries and returns them largest first.</summary>
    private static List<FileObject> DrainLargest(System.Collections.Generic.PriorityQueue<FileObject, long> smallestFirst)
    {
        // The queue yields its smallest priority first, so dequeuing fills the list ascending;
        // reversing puts the largest first. An empty queue gives an empty list.
        var found = new List<FileObject>(smallestFirst.Count);
        while (smallestFirst.TryDequeue(out FileObject entry, out _))
            found.Add(entry);
        // Without this reversal callers would receive the smallest of the kept entries at the
        // head.
        found.Reverse();
        return found;
    }

    // SubFolders, ChildrenWithoutSubRoots, AbstractVolume, IsVolume, HasSubFolders, TreeFolders,
    // RemoteStorageConnection and LocalScanTracker stand fuller in the other FileObject files.
#if false
    /// <summary>
    /// Reading this property loads the children through EnsureSubFoldersLoaded; bindings that only
    /// need to know whether children exist should use HasSubFolders instead.
    /// </summary>
    public MelsaRa.DiskCommander.WinApp.Logic.FileObjectCollection SubFolders
    {
        get { return EnsureSubFoldersLoaded(); }
    }

    /// <summary>The children of this folder minus the sub-roots in it block, without loading them - for
    /// the "Showing only N of M" section, which must not fault the very entries it is about hiding.</summary>
    public MelsaRa.DiskCommander.WinApp.Logic.FileObjectCollection ChildrenWithoutSubRoots
    {
        get { return ComputedChildrenWithoutSubRoots; }
    }

    /// <summary>
    /// The volume is looked up once and cached in the field; a null result is not cached, so nodes
    /// without a volume repeat the lookup on every read.
    /// </summary>
    AbstractVolume AbstractVolume
      => _AbstractFileVolume ??= ValidDrives.GetVolumeSkipConnectionCheck(DirectoryFullPath);

    /// <summary>True exactly when this object is a validated lettered volume. Root, Computer, Local
    /// Drives, Network Drives and Previously Scanned Data are DirectoryInfo instances whose full path
    /// contains FileTableInternalsHelper.NonDiskProviderMarker as a literal substring, so the maintained
    /// lookup misses, DirectoryFullPath falls back to All Drives and returns All Drives.FullPath, and
    /// GetPathRoot(All Drives.FullPath) then reports the volume or UNC share hosting DC's user profile.
    /// Gate the read-only startup paths that must not classify such nodes as volumes.</summary>
    public bool IsVolume
      => AbstractVolume != null;

    /// <summary>Folder structure already read and not yet disposed</summary>
    public bool HasSubFolders
      => MelsaRa.Shared.FileSystem.DbSubFoldersTables.DictionarySubFoldersList.ContainsKey(FileTableInternalsHelper.GenerateId(this));

    /// <summary>Expansion-only: folders it already has (before its scan reaches them), every sub-root,
    /// and read-aside folders already here. Never a background directory read.</summary>
    public MelsaRa.DiskCommander.WinApp.Logic.FileObjectCollection TreeFolders
    {
        get
        {
            // Read-aside folders are added into the computed collection itself, so the same
            // collection instance carries them for later reads.
            var folders = ComputedTreeFolders;

            // Fast path: with no read-aside work pending there is nothing to merge.
            if (ReadAsideTasks.IsEmpty)
                return folders;

            FileObject readAside = RemoteScanning.Registry.TryGetReadAsideFolder(FileTableInternalsHelper.GenerateId(this));
            if (readAside is null)
                return folders;

            // When a folder is awaiting selection after creation, the read-aside entry goes just
            // before it so the two appear together; the name match ignores case and falls back to
            // DirectoryName when the full path is null.
            var anchor = FolderForSelectionWhenCreated;
            if (anchor is null)
            {
                // Observable is locked so the append does not race other writers of the same
                // collection.
                lock (folders.Observable)
                    folders.Observable.Add(readAside);
            }
            else if (folders.TryInsertBefore(readAside,
                f => string.Equals(f.DirectoryFullPath ?? f.DirectoryName, anchor, StringComparison.OrdinalIgnoreCase)) < 0)
            {
                // A negative result means no entry matched the anchor, so the read-aside entry is
                // appended at the end instead.
                lock (folders.Observable)
                    folders.Observable.Add(readAside);
            }
            return folders;
        }
    }

    /// <summary>Snapshot state: remote read, or local DB + file watchers (keys pair with DisposeObject).</summary>
    internal RemoteStorageConnection RemoteStorageConnection
        => RemoteNodeSettings.TryGetValue(this, out RemoteStorageConnection connection) ? connection : null;

    /// <summary>
    /// Null when no scan has been registered for this node in ScanFileObjects.
    /// </summary>
    ScanTracker LocalScanTracker
      => ScanFileObjects.TryGetValue(this, out ScanTracker localScanTracker) ? localScanTracker : null;
#endif

    public static FileObject Root = null;
    public static FileObject Computer = null;
    public static FileObject LocalDrives = null;
    public static FileObject NetworkDrives = null;
    public static FileObject LoadedSnapshots = null;
    public static FileObject MountedDrives = null;

    /// <summary>
    /// The shared drive list is created eagerly, unlike the group nodes above, which stay null
    /// until assigned.
    /// </summary>
    public static MelsaRa.DiskCommander.WinApp.Logic.FileObjectCollection AllDrives = new();
    public static AbstractVolumesDb ValidDrives = null;
    public static System.Collections.Specialized.StringCollection IgnoredFilesAndFolders { get; set; } = null;

    // One display name per volume object, read once.
    static readonly ConditionalWeakTable<AbstractVolume, StrongBox<string>> _volumeLabels = new();

    /// <summary>
    /// Read by TreeFolders as a cheap emptiness check before it asks the registry for a read-aside
    /// folder.
    /// </summary>
    static readonly ConcurrentDictionary<FileObject, int> ReadAsideTasks = new();

    public static FileObject RememberedDrivesGroup = null;
    static ProgressDialog ProgressDialog = null;
    /// <summary>
    /// Caps concurrent security reads at four.
    /// </summary>
    static readonly SemaphoreSlim SecurityReads = new(4);
    // Times an anchor's read found only that duplicate and gave up, so the place retries it once the
    // anchor can have arrived. Weak on both sides: a place nobody watches anymore must not be kept alive
    // by the table, and an anchor that is gone has nothing left to wait for.
    static readonly ConditionalWeakTable<FileObject, FileObject> DuplicateAnchors = new();
    sealed class SortKeyCache { public string VolumeName; public string Name; public string Type; }
    /// <summary>
    /// State holds one of the constants Queued, Running, Claimed or Done; its type is an int, as
    /// Interlocked compare-exchange requires.
    /// </summary>
    sealed class TreeRead { public const int Queued = 0, Running = 1, Claimed = 2, Done = 3; public int State; public Task Task; }
    static readonly ConditionalWeakTable<FileObject, TreeRead> TreeReads = new();
    /// <summary>
    /// Caps concurrent tree reads at four, independent of the security read cap.
    /// </summary>
    static readonly SemaphoreSlim TreeReadGate = new(4);
    private static UIUpdateThrottler _progressUpdateThrottler = null;

    private static readonly ConditionalWeakTable<AbstractVolume, StrongBox<long>> _driveTotalSizes = new();
    /// <summary>
    /// Reading is an int flag, as Interlocked requires; TakenAt records when Value was read.
    /// </summary>
    sealed class RecentFreeSpace { public long Value; public long TakenAt; public int Reading; }
    static readonly ConditionalWeakTable<AbstractVolume, RecentFreeSpace> _recentFreeSpace = new();

    /// <summary>
    /// Paths differing only in case share one watcher registration.
    /// </summary>
    static readonly Dictionary<string, FileWatcherRegistration> FileWatcherList = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Guards FileWatcherList, since a plain Dictionary is not safe for concurrent writers.
    /// </summary>
    static readonly object FileWatcherListLock = new();

    /// <summary>The lookup is OrdinalIgnoreCase and the path reaching Start() is not rooted for the net or
    /// computer groups, so "folder only" resolved for that wording while a drive with the same full path
    /// ran full recursive. One normalized key with the stored node as Owner for events and disposal.</summary>
    sealed record FileWatcherRegistration(FileSystemWatcher Watcher, FileObject Owner);

    /// <summary>
    /// Pending file changes are gathered per path and handled in batches at this interval rather
    /// than one by one.
    /// </summary>
    static readonly TimeSpan FileChangeDrainInterval = TimeSpan.FromMilliseconds(750);
    static readonly object PendingFileChangesLock = new();
    readonly struct PendingFileChange
    {
        public PendingFileChange(FileObject owner, WatcherChangeTypes changeType, string oldFullPath)
        {
            Owner = owner;
            ChangeType = changeType;
            OldFullPath = oldFullPath;
        }

        public FileObject Owner { get; }
        public WatcherChangeTypes ChangeType { get; }
        public string OldFullPath { get; }
    }

    private static string FolderForSelectionWhenCreated = null;
    static System.Action<FileObject> SelectFolderCallback = null;

    /// <summary>
    /// Keyed by path without regard to case, so repeated events for one path collapse into a single
    /// entry; PendingFileChangesLock guards it.
    /// </summary>
    static readonly Dictionary<string, PendingFileChange> PendingFileChanges = new(StringComparer.OrdinalIgnoreCase);
    static readonly HashSet<string> PendingDriveRefreshes = new(StringComparer.OrdinalIgnoreCase);

    static FileObject FileObjectForFilter { get; set; } = null;

    bool TryPrepareMftIndex()
     => MftScanIntegration.TryPrepareIndex(this, LocalScanTracker);

    /// <summary>
    /// Every property derived from the child list is raised together so bindings never show a mix
    /// of old and new children.
    /// </summary>
    void RaiseSubFoldersChanged()
    {
        RaisePropertyChanged("SubFolders");
        RaisePropertyChanged("HasSubFolders");
        RaisePropertyChanged("TreeFolders");
        RaisePropertyChanged("ChildrenWithoutSubRoots");
        // Only volumes invalidate the cached drive lists above them, since only volumes appear in
        // those lists.
        if (IsVolume)
            ForgetDriveListsAbove();
    }

    static readonly ConditionalWeakTable<FileObject, RemoteLoad> RemoteLoads = new();
    static readonly ConditionalWeakTable<FileObject, Exception> RemoteErrors = new();
    static readonly ConditionalWeakTable<FileObject, StrongBox<DateTime>> RemoteAnalysisTimes = new();

    /// <summary>
    /// A plain Dictionary, unlike the concurrent maps beside it, so concurrent access needs outside
    /// synchronisation.
    /// </summary>
    private static readonly Dictionary<FileObject, RemoteStorageConnection> RemoteNodeSettings = new();
    static readonly ConcurrentDictionary<FileObject, byte> ChildrenBuildsInFlight = new();
    /// <summary>Folders whose FileObject got disposed mid build.</summary>
    static readonly ConcurrentDictionary<FileObject, byte> ChildrenAwaitingRescan = new();
    private static readonly ConcurrentDictionary<FileObject, ScanTracker> ScanFileObjects = new ConcurrentDictionary<FileObject, ScanTracker>();
    /// <summary>One incremental statistics tracker per folder.</summary>
    static readonly ConcurrentDictionary<FileObject, IncrementalStatsTracker> IncrementalTrackers = new();
    /// <summary>One statistics update throttler per folder.</summary>
    static readonly ConcurrentDictionary<FileObject, UIUpdateThrottler> StatisticsUpdateThrottlers = new();

    // Used Space sizes are set initially when the the options are build
    static Dictionary<string, long> UsedSpaceSizes = new Dictionary<string, long>();
    static readonly object UsedSpaceSizesLock = new object();
    static readonly object ProcessLargestFilesLock = new object();
    static readonly object ProcessLargestFoldersLock = new object();
    static readonly object ProcessFileTypeStatsLock = new object();
    static readonly object ProcessFileCategoryStatsLock = new object();
    static readonly object ProcessUsedSpaceStatsLock = new object();
    static readonly object ProcessFileAgeStatsLock = new object();
    static readonly object ProcessFilteredFilesLock = new object();

    sealed class RemoteLoad
    {
        /// <summary>
        /// Starts as a completed task so callers can await or inspect it before any load has been
        /// assigned.
        /// </summary>
        public Task Task { get; set; } = Task.CompletedTask;

        public RemoteLoad(CancellationTokenSource cancellation)
        {
            Cancellation = cancellation;
        }

        public CancellationTokenSource Cancellation { get; }
    }

    public class ScanTracker
    {
        public bool IsScheduled => ScanState == ScanStateType.Scheduled;
        public bool IsRunning => ScanState == ScanStateType.Running;
        public bool IsCancelled => ScanState == ScanStateType.Cancelled;
        public bool IsFinished => ScanState == ScanStateType.Finished;

        public void SetState(ScanStateType state)
        {
            // The lock is re-entrant, so Cancel, which already holds it, can call back into
            // SetState.
            lock (_scanStateLock)
            {
                ScanState = state;
                FileObject.UpdateScanStatus();
                UpdateApplicationState();
            }
        }

        private void UpdateApplicationState()
        {
            // The application state is updated only while some scan is running or scheduled; with
            // none active it is left unchanged.
            List<string> drives = GetActiveScannedDrives();
            if (drives.Count > 0)
            {
                int scheduledCount = FileObject.GetScheduledCount();
                ApplicationStateManager.Instance.SetScanning(drives, scheduledCount);
                ResultReporter.Scanning(drives);
            }
        }

        private List<string> GetActiveScannedDrives()
        {
            var drives = new List<string>();
            // Every tracker across all folders is inspected, not just this one, so the status
            // shows all active scans.
            foreach (var entry in ScanFileObjects.Where(s => s.Value.IsRunning || s.Value.IsScheduled))
            {
                string displayName = entry.Key.GetDisplayNameForStatusBar();
                // Two trackers with the same display name are listed once; empty names are
                // skipped.
                if (!string.IsNullOrEmpty(displayName) && !drives.Contains(displayName))
                    drives.Add(displayName);
            }
            return drives;
        }

        public ScanProgressState ProgressState { get; private set; }

        private ScanStateType ScanState { get; set; }

        private FileObject FileObject { get; set; }

        public void Cancel()
        {
            lock (_scanStateLock)
            {
                // The token is cancelled before the state changes, so a scan that sees the
                // Cancelled state has already been signalled.
                ProgressState.CancellationToken?.Cancel();
                SetState(ScanStateType.Cancelled);
                FileObject.UpdateScanStatus();
            }
        }

        private readonly object _scanStateLock = new object();

        public ScanTracker(FileObject fileObject, ScanProgressState progressState)
        {
            FileObject = fileObject;
            ProgressState = progressState;
            // Runs before the tracker is placed in ScanFileObjects, so this status update cannot
            // count the new tracker yet.
            FileObject.UpdateScanStatus();
        }

        public enum ScanStateType
        {
            Scheduled,
            Running,
            Cancelled,
            Finished,
        }
    }

    public readonly struct ScanTotals
    {
        public long FileCount { get; init; }
        public long FolderCount { get; init; }
        public long SizeOnDisk { get; init; }
        public double? ProgressPercentage { get; init; }

        /// <summary>
        /// True when any total is positive; the progress percentage plays no part.
        /// </summary>
        public bool HasCounts => FileCount > 0 || FolderCount > 0 || SizeOnDisk > 0;
    }

    public class ScanProgressState
    {
        public CancellationTokenSource CancellationToken { get; set; }
        public IProgress<StateType> Progress { get; set; }

        public static bool RunScanAsync { get; set; } = true;

        public enum StateType
        {
            Start,
            InProgress,
            Finished,
            Cancelled,
        }
    }
}
