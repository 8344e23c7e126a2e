/*
 * Models one node of the disk tree shown by the app: a root, a group node, a volume, a folder or a
 * file. Display names, full paths, sizes, counts and fill percentages are all derived on demand
 * from the node's own fields, its AbstractObject and its Parent chain. Folder-only totals and scan
 * progress live in a lazily created FolderData, so file nodes never pay for them. Setters raise
 * change notifications for every dependent property, and fill percentages are cached against a
 * static generation counter that InvalidateShareValues bumps. Reset and ResetAll clear analysis
 * results across the loaded subtree.
 */
using MelsaRa.DiskCommander.LibEngine;
using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.DiskCommander.LibEngine.DataStructures;
using MelsaRa.DiskCommander.LibUI;
using MelsaRa.DiskCommander.WinApp.Logic;
using MelsaRa.DiskCommander.WinApp.Properties;
using MelsaRa.Shared.FileSystem;
using MelsaRa.Shared.Lib.Base.FileEx;
using MelsaRa.Shared.Lib.UI.Converter;
using MelsaRa.Shared.Lib.UI.MVVM;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace MelsaRa.DiskCommander.WinApp
{
    public partial class FileObject : ObservableObject
    {
        private FileObjectExtras _extras;
        private FileObjectExtras ExtrasOrNull => _extras;

        /// <summary>
        /// Lazily creates the extras object without a lock: CompareExchange installs a new instance
        /// only if the field is still null. It returns null when this thread won, in which case the
        /// fallback re-reads the instance just stored; if another thread won, its instance is
        /// returned and ours is dropped.
        /// </summary>
        private FileObjectExtras Extras => _extras ?? (Interlocked.CompareExchange(ref _extras, new FileObjectExtras(), null) ?? _extras);

        /// <summary>
        /// Sentinel for a count or size that has not been computed yet. The public getters clamp it
        /// to 0, so callers never see -1.
        /// </summary>
        internal const long NotComputed = -1L;
        private volatile bool _IsDiscarded;
        private string? _NodeName;
        private DateTime _CreationTime;
        private DateTime _LastWriteTime;
        private FileAttributes _FileAttributes;
        private byte _ObjectTypeRaw;
        private byte _AbstractTypeRaw;
        private const string SecurityPending = "…";
        private static Task<AbstractVolumesDb>? DriveEnumeration;
        private const long RecentFreeSpaceMaxAge = 5000L;
        private bool _IsScanInProgress;
        private SortKeyCache? _sortKeys;
        private const int FileWatcherBufferSize = 65536;
        private static FileWatcherRegistration? SelectedFolderWatcher;
        private static FileWatcherRegistration? SecondaryFolderWatcher;
        private const int MaxPendingFileChanges = 2048;
        private const int MaxFileChangesPerDrain = 128;
        private static DispatcherTimer? FileChangeDrainTimer;
        internal const string RemoteSnapshotSerialPrefix = "remote:";
        private volatile bool _IsCurrentScanRoot;
        private static int _LastProgressVolume;
        private static long _LastProgressTick;
        [ThreadStatic]
        private static int _scanInlineDepth;
        private const int MaxScanInlineDepth = 64;
        private static long _LastInProgressReportTicks;
        private const int MinInProgressReportIntervalMs = 200;
        private const double PassThroughShare = 0.9;

        public FileObject Parent
        {
            get;
            set;
        }

        private FileObjectCollection? _Children;

        public FileObjectCollection? Children
        {
            get
            {
                // Reading Children builds the list on first access through InitChildren, so merely
                // binding to this property can populate the node.
                if (!HasChildren)
                    InitChildren();
                return _Children; ;
            }
        }

        /// <summary>
        /// HasChildren is checked first so counting does not trigger InitChildren on a node whose
        /// children were never loaded.
        /// </summary>
        public long ChildrenCount => HasChildren ? Children?.Count ?? 0 : 0;
        /// <summary>
        /// Reads SubFolders only when HasSubFolders is already true, so this check never triggers
        /// UpdateSubFolders.
        /// </summary>
        public bool HasAtLeastOneSubFolder => HasSubFolders ? (SubFolders?.Count ?? 0) > 0 : false;

        public FileObjectCollection? SubFolders
        {
            get
            {
                if (!HasSubFolders)
                    UpdateSubFolders(false);
                return _SubFolders;
            }
        }

        public FileObjectCollection? ChildrenWithoutSubRoots
        {
            get
            {
                // Only sub-roots other than remote storages get a separate, cached list that is
                // built once by UpdateChildrenWithoutSubRoots; every other node returns its plain
                // Children.
                if (IsSubRoot && !IsRemoteStorages)
                {
                    if (_ChildrenWithoutSubRoots == null)
                        UpdateChildrenWithoutSubRoots();
                    return _ChildrenWithoutSubRoots;
                }
                return Children;
            }
        }

        /// <summary>
        /// Labels are looked up per root volume through _volumeLabels with a factory that wraps the
        /// label in a StrongBox. If AbstractDriveInfo throws, the factory stores a box holding
        /// null, so the property returns null instead of propagating the exception.
        /// </summary>
        public string? VolumeLabel => AbstractRootVolume is { } vol
            ? _volumeLabels.GetValue(vol, key =>
            {
                try { return new StrongBox<string>(new AbstractDriveInfo(key).VolumeLabel); }
                catch { return new StrongBox<string>(null); }
            }).Value
            : null;

        private string? _Name => _NodeName;

        /// <summary>
        /// Prefixes the volume ID to the raw root, so two volumes with the same drive letter still
        /// produce different strings.
        /// </summary>
        public string LogicalDiskVolume => AbstractVolumeID + LogicalDiskVolumeRaw;

        public string? LogicalDiskVolumeRaw
        {
            get
            {
                // An empty or null FullPath yields null rather than calling GetPathRoot; otherwise
                // the root loses its trailing separator, e.g. "D:\" becomes "D:".
                string? pathRoot = FullPath is { Length: > 0 } full
                    ? Path.GetPathRoot(full)
                    : null;
                return pathRoot != null ? pathRoot.RemoveLastDirectorySeparator() : null;
            }
        }

        public string  Name
        {
            get
            {
                // The checks run in a fixed order: group nodes get localized resource names first,
                // then remote connections, remote snapshot volumes, network folder volumes,
                // network drives and ordinary volumes. Anything left falls back to the stored node
                // name.
                if (IsComputer)
                    return Resources.Computer;
                else if (IsLocalDrives)
                    return Resources.LocalDrives;
                else if (IsNetworkDrives)
                    return Resources.NetworkDrives;
                else if (IsLoadedSnapshots)
                    return Resources.LoadedDrives;
                else if (IsLoadedImages)
                    return Resources.Tree_Backups;
                else if (IsRememberedDrivesGroup)
                    return Resources.Tree_RememberedDrives;
                else if (IsRemoteStorages)
                    return Resources.Tree_RemoteStorages;
                else if (IsRemoteConnection && AbstractObject is RemoteConnection rc)
                    return rc.DisplayName;
                else if (IsVolume && IsRemoteSnapshot && !string.IsNullOrEmpty(VolumeLabel))
                    return VolumeLabel!;
                else if (AbstractVolume is Logic.Duplicates.NetworkFolderVolume nv)
                    return nv.DisplayName;
                else if (AbstractVolume?.IsNetwork ?? false)
                {
                    // When either network field is missing, only the label and root are shown; for
                    // example, label "Data" with root "Z:" gives "Data (Z:)", and no label gives
                    // "Z:".
                    if (string.IsNullOrEmpty(AbstractVolume.NetworkPath) || string.IsNullOrEmpty(AbstractVolume.NetworkShare))
                        return string.IsNullOrEmpty(VolumeLabel) ? LogicalDiskVolumeRaw : $"{VolumeLabel} ({LogicalDiskVolumeRaw})";
                    return $"{AbstractVolume.NetworkShare} ({AbstractVolume.NetworkPath}) ({LogicalDiskVolumeRaw})";
                }
                else if (IsVolume && !IsDiskImageContainerFile)
                {
                    // Label "Data" with raw root "D:" gives "Data (D:)"; no label gives "D:"; a
                    // label with an empty root gives "Data".
                    string s = string.IsNullOrEmpty(VolumeLabel) ? $"{LogicalDiskVolumeRaw}" : string.IsNullOrEmpty(LogicalDiskVolumeRaw) ? $"{VolumeLabel}" : $"{VolumeLabel} ({LogicalDiskVolumeRaw})";
                    if (AbstractVolume?.IsVirtual ?? false)
                    {
                        // For virtual volumes, a remembered-drive entry found by catalog path
                        // replaces the whole name; only when none is found is the volume ID
                        // prefixed.
                        var remembered = RememberedDriveStore.FindByCatalog(AbstractVolume.DatabasePath);
                        if (remembered != null)
                            return RememberedDriveStore.DisplayName(remembered);
                        s = AbstractVolumeID + " " + s;
                    }
                    else if ((IsDiskImage || IsDiskBackup) && !string.IsNullOrEmpty(AbstractVolume?.DatabasePath))
                    {
                        // Disk images and backups get the catalog file name without its extension
                        // appended, e.g. "Data (D:) · backup1".
                        s = $"{s} · {Path.GetFileNameWithoutExtension(AbstractVolume.DatabasePath)}";
                    }
                    return s;
                }
                else
                    return _Name!;
            }
        }

        private bool _IsFolderAnalyzed;
        private static volatile bool _atLeastOneFolderIsAnalyzed;
        public static bool AtLeastOneFolderIsAnalyzed
        {
            get => _atLeastOneFolderIsAnalyzed;
            set => _atLeastOneFolderIsAnalyzed = value;
        }

        /// <summary>
        /// Files count as analyzed without a scan; folders depend on IsFolderAnalyzed.
        /// </summary>
        public bool IsAnalyzed => IsFolderAnalyzed || IsFile;

        public bool IsFolderAnalyzed
        {
            // A sub-root does not use its own flag: it reports analyzed only when
            // AreAllSubfoldersAnalyzed is true, so writing the setter on a sub-root does not
            // change what the getter returns.
            get => IsSubRoot ? AreAllSubfoldersAnalyzed : _IsFolderAnalyzed;
            set
            {
                if (value != _IsFolderAnalyzed)
                {
                    _IsFolderAnalyzed = value;
                    // The static flag is only ever raised here, never cleared; ResetAll is where
                    // it goes back to false.
                    if (value) AtLeastOneFolderIsAnalyzed = true;
                    RaisePropertiesChanged();
                    RaisePropertyChanged(nameof(IsFolderAnalyzed));
                    RaisePropertyChanged(nameof(IsAnalyzed));
                    RaisePropertyChanged(nameof(FillGradeValue));
                    RaisePropertyChanged(nameof(IsProgressVisible));
                }
            }
        }

        public DateTime? AnalysisDate
        {
            get
            {
                // A volume reports its root volume's creation date. A sub-root reports the latest
                // date among its children; the generic LINQ Max skips null dates and returns null
                // if none remain.
                if (IsVolume)
                    return AbstractRootVolume?.DateCreated;
                else if (IsSubRoot && HasChildren && Children != null)
                {
                    var x = Children.Max(p => p.AbstractRootVolume?.DateCreated);
                    return x;
                }
                else
                    return default;
            }
        }

        private long _FileCount
        {
            get => _folder?.FileCount ?? NotComputed;
            set
            {
                // Storing NotComputed into a node that has no FolderData is skipped, so resetting
                // a file or unscanned node does not allocate one. The three properties below
                // follow the same rule.
                if (_folder != null || value != NotComputed)
                    Folder.FileCount = value;
            }
        }

        private long _FolderCount
        {
            get => _folder?.FolderCount ?? NotComputed;
            set
            {
                if (_folder != null || value != NotComputed)
                    Folder.FolderCount = value;
            }
        }

        private long _FolderSize
        {
            get => _folder?.FolderSize ?? NotComputed;
            set
            {
                if (_folder != null || value != NotComputed)
                    Folder.FolderSize = value;
            }
        }

        private long _FolderSizeOnDisk
        {
            get => _folder?.FolderSizeOnDisk ?? NotComputed;
            set
            {
                if (_folder != null || value != NotComputed)
                    Folder.FolderSizeOnDisk = value;
            }
        }

        public long FileCount
        {
            // The stored value may be NotComputed (-1); the getter clamps it to 0.
            get => _FileCount >= 0 ? _FileCount : 0;
            set
            {
                // The comparison is against the raw stored value, so setting 0 on an uncomputed
                // node (raw -1) still stores 0 and raises the change.
                if (value != _FileCount)
                {
                    _FileCount = value;
                    RaisePropertyChanged(nameof(FileCount));
                    RaisePropertyChanged(nameof(IsFileCountVisible));
                }
            }
        }
        public long FolderCount
        {
            get => _FolderCount >= 0 ? _FolderCount : 0;
            set
            {
                if (value != _FolderCount)
                {
                    _FolderCount = value;
                    RaisePropertyChanged(nameof(FolderCount));
                    RaisePropertyChanged(nameof(IsFolderCountVisible));
                }
            }
        }
        public long FolderSize
        {
            get => _FolderSize >= 0 ? _FolderSize : 0;
            set
            {
                if (_FolderSize != value)
                {
                    _FolderSize = value;
                    RaisePropertyChanged(nameof(Size));
                    RaisePropertyChanged(nameof(FolderSize));
                    RaisePropertyChanged(nameof(IsSizeVisible));
                }
            }
        }

        public long FolderSizeOnDisk
        {
            get => _FolderSizeOnDisk >= 0 ? _FolderSizeOnDisk : 0;
            set
            {
                if (_FolderSizeOnDisk != value)
                {
                    _FolderSizeOnDisk = value;
                    RaisePropertyChanged(nameof(SizeOnDisk));
                    RaisePropertyChanged(nameof(FolderSizeOnDisk));
                    RaisePropertyChanged(nameof(IsSizeOnDiskVisible));
                }
            }
        }

        /// <summary>
        /// For folders this reuses the per-node _SizeOnDisk field to hold only the folder's direct
        /// files, while FolderSizeOnDisk holds the recursive total. On files the setter is ignored
        /// and the getter returns 0.
        /// </summary>
        public long FolderSizeOnDiskWithoutSubfolders
        {
            get => !IsFile && _SizeOnDisk >= 0 ? _SizeOnDisk : 0;
            set
            {
                if (!IsFile)
                    _SizeOnDisk = value;
            }
        }

        public long FolderSizeWithoutSubfolders
        {
            get => !IsFile && _Size >= 0 ? _Size : 0;
            set
            {
                if (!IsFile)
                    _Size = value;
            }
        }

        /// <summary>
        /// The category is resolved from the full name and extension, and the file/folder
        /// distinction lets the category table tell folders apart from files.
        /// </summary>
        public FileCategory Category => FileCategoryCollection.GetFileCategory(this, fileObject => fileObject.FullName, Extension, IsFile);

        public AbstractObject? AbstractObject { get; set; }

        /// <summary>
        /// Volumes never count as files. When AbstractObject is null, a file node rebuilds one
        /// through MaterializeAbstractObject; a non-file node returns null.
        /// </summary>
        public AbstractFile? AbstractFile => AbstractObject is { } obj
            ? obj.IsVolume ? null : obj as AbstractFile
            : IsFile ? MaterializeAbstractObject() as AbstractFile : null;

        private AbstractVolume? AbstractVolume => (AbstractObject?.IsVolume ?? false)
            ? (AbstractVolume?)AbstractObject
            : null;

        /// <summary>
        /// Walks up the parent chain until a volume node is found. A sub-root stops the walk with
        /// null, so nodes hanging directly under a group node with no volume ancestor get no root
        /// volume.
        /// </summary>
        public AbstractVolume? AbstractRootVolume => IsSubRoot
            ? null
            : (AbstractObject?.IsVolume ?? false)
                ? (AbstractVolume?)AbstractObject
                : Parent?.AbstractRootVolume;

        public long SizeOnDisk
        {
            get
            {
                if (IsFile)
                {
                    // File sizes are computed lazily on first read through UpdateSizeAndGetDiff.
                    // Folders never compute here; they only report the recursive total filled in
                    // by scanning.
                    if (_SizeOnDisk < 0)
                        UpdateSizeAndGetDiff(false);
                    return _SizeOnDisk >= 0 ? _SizeOnDisk : 0;
                }
                else
                    return _FolderSizeOnDisk >= 0 ? _FolderSizeOnDisk : 0;
            }
        }

        public long Size
        {
            get
            {
                if (IsFile)
                {
                    if (_Size < 0)
                        UpdateSizeAndGetDiff(false);
                    return _Size >= 0 ? _Size : 0;
                }
                else
                    return _FolderSize >= 0 ? _FolderSize : 0;
            }
        }
        public string PrettySize => Converter.ConvertBytes(Size, 2, true);
        /// <summary>
        /// Both start at NotComputed, so the first Size or SizeOnDisk read on a file triggers the
        /// lazy update.
        /// </summary>
        private long _SizeOnDisk = NotComputed;
        private long _Size = NotComputed;

        private bool _IsAccessible = true;
        public bool IsAccessible
        {
            get => _IsAccessible;
            set
            {
                if (value != _IsAccessible)
                {
                    _IsAccessible = value;
                    RaisePropertyChanged(nameof(IsAccessible));
                }
            }
        }

        // Cache generation for FillGradeValue. Bumped by InvalidateShareValues so
        // cached percentages are recomputed on the next read.
        private static int _ShareGeneration;
        /// <summary>
        /// Starts at -1 while the shared generation starts at 0, so the very first read of
        /// FillGradeValue is always treated as stale and computes a value.
        /// </summary>
        private int _FillGradeGeneration = -1;
        private int? _FillGradeValue;

        public static event EventHandler? ShareValuesInvalidated;

        public static void InvalidateShareValues()
        {
            // The increment is atomic, so concurrent invalidations each advance the generation.
            // Listeners get a static event with a null sender.
            Interlocked.Increment(ref _ShareGeneration);
            ShareValuesInvalidated?.Invoke(null, EventArgs.Empty);
        }

        public int FillGradeValue
        {
            get
            {
                bool stale = _FillGradeGeneration != _ShareGeneration;
                // Recomputes when the generation changed or when no usable value is cached. A
                // stale value is cleared first, so if the computation below assigns nothing, 0 is
                // returned and the next read tries again.
                if (_FillGradeValue is < 0 or null || stale)
                {
                    if (stale)
                    {
                        _FillGradeValue = null;
                        _FillGradeGeneration = _ShareGeneration;
                    }
                    // Volumes and group nodes report drive usage, e.g. total 500 and free 125 give
                    // (375 / 500) * 100 = 75.
                    if (IsVolume || IsComputer || IsLocalDrives || IsNetworkDrives || IsLoadedSnapshots || IsLoadedImages || IsRememberedDrivesGroup)
                    {
                        if (DriveTotalSize != 0) // avoid overflow exception
                            _FillGradeValue = (int)((double)(DriveTotalSize - DriveAvailableFreeSpace) / (double)DriveTotalSize * 100.0);
                        else
                            _FillGradeValue = 0;
                    }
                    else if (IsFolderAnalyzed || IsFile)
                    {
                        // The reference size is either the parent's recursive on-disk size or the
                        // used space returned by GetUsedSpaceSize, depending on the user setting.
                        long fillGradeReferenceSize = (MelsaRa.DiskCommander.LibEngine.Configuration.SharedConfig.UserSettings.ShowPercentageOfUsedSpaceRelativeToParent)
                            ? (Parent?.FolderSizeOnDisk ?? 0)
                            : GetUsedSpaceSize(this);

                        if (fillGradeReferenceSize != 0)
                        {
                            // Example: a folder using 250 bytes on disk against a reference of
                            // 1000 gives (100 * 250) / 1000 = 25. The cast truncates, so 24.9
                            // becomes 24.
                            var t = (int)(fillGradeReferenceSize != 0 ? (((double)100 * ((IsFile) ? SizeOnDisk : FolderSizeOnDisk)) / (double)fillGradeReferenceSize) : 0.0);
                            _FillGradeValue = t;
                        }
                    }
                }
                // Negative or missing values are reported as 0.
                return _FillGradeValue is int value && value >= 0 ? value : 0;
            }
        }

        private void RaiseScanProgressPropertyChanges()
        {
            RaisePropertyChanged(nameof(ScanProgressValue));
            RaisePropertyChanged(nameof(ScanProgressValueText));
            UpdateScanStatus();
        }

        public double ScanProgressValue
        {
            get => _ScanProgressValue;
            set
            {
                // Progress only moves forward: with the current value at 0.4, setting 0.3 is
                // ignored. The one exception is 0, which resets progress for a new scan.
                if (value == 0.0 || value > _ScanProgressValue)
                {
                    if (value != _ScanProgressValue)
                    {
                        _ScanProgressValue = value;

                        // Change events go to the UI thread only when something is listening,
                        // which saves dispatcher work for nodes that are not bound.
                        if (HasPropertyChangedSubscribers)
                            RaiseOnUIThread(RaiseScanProgressPropertyChanges);

                        // A parent sub-root recomputes its own progress from its children whenever
                        // a child's progress moves.
                        if (Parent is { IsSubRoot: true })
                            Parent.UpdateScanProgressValue();
                    }
                }
            }
        }

        private bool _Ignored;
        public bool Ignored
        {
            get => _Ignored;
            set
            {
                _Ignored = value;
                // Raises a change for the property name "Color" (taken from the nameof of the WPF
                // Color type), so bindings on that name re-read after the ignore state changes.
                RaisePropertyChanged(nameof(System.Windows.Media.Color));
            }
        }

        public string FileTypeName => IsVolume
            ? DriveTypeName
            : IsFolder
                ? Resources.Folder
                : GetFileTypeName(this);

        private FolderData? _folder;
        /// <summary>
        /// Same lock-free lazy creation as Extras; the private accessors below use _folder directly
        /// when reading, so reads never allocate.
        /// </summary>
        private FolderData Folder => _folder ?? (Interlocked.CompareExchange(ref _folder, new FolderData(), null) ?? _folder);

        private FileObjectCollection? _SubFolders
        {
            get { return _folder?.SubFolders; }
            // Writing null into a node without FolderData is skipped, so clearing never allocates.
            // The wrappers below skip a 0 value in the same way.
            set { if (_folder != null || value != null) Folder.SubFolders = value; }
        }
        private FileObjectCollection? _ChildrenWithoutSubRoots
        {
            get { return _folder?.ChildrenWithoutSubRoots; }
            set { if (_folder != null || value != null) Folder.ChildrenWithoutSubRoots = value; }
        }

        private int ScanCurrentFolderCount
        {
            get { return _folder?.ScanCurrentFolderCount ?? 0; }
            set { if (_folder != null || value != 0) Folder.ScanCurrentFolderCount = value; }
        }
        private double _ScanProgressValue
        {
            get { return _folder?.ScanProgressValue ?? 0; }
            set { if (_folder != null || value != 0) Folder.ScanProgressValue = value; }
        }

        public string FullName
        {
            get
            {
                if (IsComputer)
                    return Resources.Computer;
                else if (IsLocalDrives)
                    return Resources.LocalDrives;
                else if (IsNetworkDrives)
                    return Resources.NetworkDrives;
                else if (IsLoadedSnapshots)
                    return Resources.LoadedDrives;
                else if (IsLoadedImages)
                    return Resources.Tree_Backups;
                else if (IsRememberedDrivesGroup)
                    return Resources.Tree_RememberedDrives;
                else if (IsRemoteStorages)
                    return Resources.Tree_RemoteStorages;
                return FullPath;
            }
        }

        public string FullPath
        {
            get
            {
                // A missing node name is treated as empty, which contributes no characters and no
                // separator.
                string myName = _NodeName ?? string.Empty;

                // Remote children resolve against their parent.
                if (IsRemote && !IsRemoteConnection && Parent != null)
                    return Shared.FileSystem.RemoteConnection.CombinePath(Parent.FullPath, myName);

                // Fast path for nodes whose name already is the full path.
                if (IsFullPathBase(this))
                    return myName;

                // Walk the parent chain: include this node plus each ancestor until
                // a base node or a rooted name is reached.
                int capacity = 0;
                // The first pass only measures: it sums name lengths plus one for each separator
                // needed between adjacent names. Its stop conditions must match the write pass
                // below exactly, otherwise the string would be sized wrongly.
                string? lastAppended = null;
                var walk = this;
                while (true)
                {
                    string nodeName = walk._NodeName ?? string.Empty;
                    if (nodeName.Length > 0)
                    {
                        capacity += nodeName.Length;
                        // Example: "a.txt" under "Users" under a rooted "C:\": 5 + 1 + 5 + 3 = 14
                        // characters. No separator is added after "C:\" because it already ends
                        // with one.
                        if (lastAppended != null && NeedsDirectorySeparator(nodeName, lastAppended))
                            capacity += 1;
                        lastAppended = nodeName;

                        // A rooted name such as "C:\" ends the walk even if the node has further
                        // ancestors, because its name already starts an absolute path.
                        if (Path.IsPathRooted(nodeName))
                            break;
                    }

                    // A node whose parent is null, the root or a sub-root is the top of the path;
                    // its name is the last one included.
                    if (IsFullPathBase(walk))
                        break;
                    walk = walk.Parent!;
                }

                // Single allocation, written in place from the deepest node up.
                return string.Create(capacity, this, static (span, start) =>
                {
                    // Writes from the end of the buffer backwards, starting at the deepest node,
                    // so ancestors land in front of their descendants without any reversing.
                    int pos = span.Length;
                    string? lastWritten = null;
                    var node = start;
                    while (true)
                    {
                        string nodeName = node._NodeName ?? string.Empty;
                        if (nodeName.Length > 0)
                        {
                            // The separator goes between this ancestor and the previously written
                            // child, mirroring the extra character counted in the first pass.
                            if (lastWritten != null && NeedsDirectorySeparator(nodeName, lastWritten))
                                span[--pos] = Path.DirectorySeparatorChar;

                            // After the last rooted or base node is written, pos reaches exactly 0
                            // when both passes agree.
                            pos -= nodeName.Length;
                            nodeName.AsSpan().CopyTo(span.Slice(pos));
                            lastWritten = nodeName;

                            if (Path.IsPathRooted(nodeName))
                                break;
                        }

                        if (IsFullPathBase(node))
                            break;
                        node = node.Parent!;
                    }
                });
            }
        }

        /// <summary>
        /// A node counts as a path base when its name alone is treated as a full path, because
        /// nothing above it contributes a path segment.
        /// </summary>
        private static bool IsFullPathBase(FileObject fileObject)
        {
            var parent = fileObject.Parent;
            return parent == null || parent.IsSubRoot || parent.IsRoot;
        }

        /// <summary>
        /// A separator is needed only when both names are non-empty and neither side already
        /// supplies one at the join, e.g. "C:\" + "Users" needs none.
        /// </summary>
        private static bool NeedsDirectorySeparator(string left, string right)
            => left.Length > 0 && right.Length > 0 && !IsDirectorySeparator(left[left.Length - 1]) && !IsDirectorySeparator(right[0]);

        public string ParentPath => Parent?.FullPath ?? string.Empty;

        public IReadOnlyList<FileObject> ScopeNodes
        {
            get
            {
                // An ordinary node's scope is just itself; a root or sub-root expands to the real
                // nodes gathered below its group nodes.
                if (!IsRootOrSubRoot)
                    return new[] { this };
                var nodes = new List<FileObject>();
                // Recursion starts at depth 0 and stops past depth 4, so at most five nested
                // levels of group nodes are searched.
                CollectScopeNodes(this, nodes, 0);
                return nodes;
            }
        }

        public IReadOnlyList<string> ScopeRoots
        {
            get
            {
                var roots = new List<string>();
                foreach (var n in ScopeNodes)
                {
                    var path = n.FullPath;
                    // Duplicate paths are removed case-insensitively through a linear search, so
                    // two nodes for "D:\" and "d:\" produce one root.
                    if (path.Length > 0 && !roots.Contains(path, StringComparer.OrdinalIgnoreCase))
                        roots.Add(path);
                }
                return roots;
            }
        }

        private static void CollectScopeNodes(FileObject node, List<FileObject> nodes, int depth)
        {
            // Descends only through nested root or sub-root children and collects the first
            // ordinary children it meets. Virtual volumes, disk images, backups and nodes with an
            // empty path are left out.
            if (depth > 4)
                return;
            var children = node.HasChildren ? node.Children : null;
            if (children == null)
                return;
            foreach (var child in children)
            {
                // Only already loaded children are looked at: HasChildren is checked before
                // Children, so this never loads a node's children.
                if (child.IsRootOrSubRoot)
                    CollectScopeNodes(child, nodes, depth + 1);
                else if (!child.IsVirtual && !child.IsDiskImage && !child.IsDiskBackup
                         && child.FullPath.Length > 0)
                    nodes.Add(child);
            }
        }

        /// <summary>
        /// Walks up until a sub-root or volume is found; returns null if neither is among the
        /// ancestors.
        /// </summary>
        public FileObject? GetVolumeOrSubRoot => (IsSubRoot || IsVolume) ? this : Parent?.GetVolumeOrSubRoot;

        /// <summary>
        /// Unlike GetVolumeOrSubRoot, reaching a sub-root ends the search with null, so group nodes
        /// are never returned as volumes.
        /// </summary>
        public FileObject? GetVolume => !IsSubRoot ? (IsVolume ? this : Parent?.GetVolume) : null;

        public string? GetDisplayNameForStatusBar()
        {
            if (IsVolumeOrSubRoot)
                return AbstractVolume?.LogicalDiskVolume;
            if (!IsVolumeOrSubRoot && IsFolder && !string.IsNullOrEmpty(FullPath))
                return FullPath;
            return null;
        }

        public string? FullPathEnclosed
        {
            get
            {
                string? path = IsFolder ? FullPath.AddMissingDirectorySeparator() : FullPath;
                // Folders get a trailing separator first. Paths with a space after the first
                // character are wrapped in double quotes, e.g. D:\My Files\ becomes "D:\My
                // Files\".
                return path?.IndexOf(' ') > 0 ? $"\"{path}\"" : path;
            }
        }

        public FileObject()
        {
            // The parameterless constructor builds the tree's root node from a Root-type
            // AbstractFile with no parent.
            Init(new AbstractFile(AbstractObjectType.Root, null), null);
        }

        public FileObject(AbstractObject abstractObject, FileObject? parent)
        {
            Init(abstractObject, parent);
        }

        private void Init(AbstractObject? abstractObject, FileObject? parent)
        {
            // Parent and AbstractObject are set before CopyNodeData, so the path, name and type
            // lookups used during initialization already see them.
            Parent = parent;
            AbstractObject = abstractObject;
            CopyNodeData(abstractObject);
            RaisePropertyChanged(nameof(IsHidden));
            if (AbstractObject != null)
            {
                if (AbstractObject.IsRoot)
                    InitRoot();
                // Volumes get a file watcher on their logical disk volume; network folder volumes
                // are excluded.
                if (IsVolume && AbstractVolume != null && AbstractVolume is not Logic.Duplicates.NetworkFolderVolume)
                    FileWatcher_Create(AbstractVolume?.LogicalDiskVolume);
                // Runs last, after root setup and watcher creation have used AbstractObject;
                // AbstractFile can rebuild the object later for files.
                ReleaseAbstractObjectIfPossible();
            }
        }

        public bool IsRoot => (ObjectType == AbstractObjectType.Root);
        public bool IsComputer => (ObjectType == AbstractObjectType.Computer);
        public bool IsVolume => (ObjectType == AbstractObjectType.Volume);
        public bool IsLocalDrives => (ObjectType == AbstractObjectType.LocalDrives);
        public bool IsNetworkDrives => (ObjectType == AbstractObjectType.NetworkDrives);
        public bool IsCloudRootFolder => (ObjectType == AbstractObjectType.CloudRootFolder);
        /// <summary>
        /// A LoadedAnalyses node that is the remembered-drives group is reported only as that
        /// group, not as a loaded snapshot.
        /// </summary>
        public bool IsLoadedSnapshots => (ObjectType == AbstractObjectType.LoadedAnalyses) && !IsRememberedDrivesGroup;
        public bool IsLoadedImages => (ObjectType == AbstractObjectType.LoadedImages);
        public bool IsRemoteStorages => (ObjectType == AbstractObjectType.RemoteStorages);
        public bool IsRemoteConnection => (ObjectType == AbstractObjectType.RemoteConnection);
        public bool IsRootOrSubRoot => IsRoot || IsSubRoot;
        /// <summary>
        /// These six group kinds are sub-roots; loaded images and cloud root folders are not.
        /// </summary>
        public bool IsSubRoot =>
            IsComputer ||
            IsLocalDrives ||
            IsNetworkDrives ||
            IsLoadedSnapshots ||
            IsRememberedDrivesGroup ||
            IsRemoteStorages;

        public bool IsVolumeOrSubRoot => IsVolume || IsSubRoot;

        public bool IsFolderVolumeSubRoot => IsFolder || IsVolumeOrSubRoot || IsRoot || IsComputer;

        /// <summary>
        /// HasCloudFolders is checked first so that FullPath is only built when cloud folders are
        /// configured.
        /// </summary>
        public bool IsCloudObject => SharedConfig.UserSettings.CloudFolders.HasCloudFolders && FullPath is { } p
            && SharedConfig.UserSettings.CloudFolders.IsCloudObject(p, IsFolder);

        private void Reset()
        {
            _IsFolderAnalyzed = false;

            _FileCount = NotComputed;
            _FolderCount = NotComputed;
            _FolderSizeOnDisk = NotComputed;
            _FolderSize = NotComputed;

            // Files keep their own size, which does not depend on a scan; for folders these fields
            // hold the size of their direct files and are cleared.
            if (!IsFile)
            {
                _SizeOnDisk = NotComputed;
                _Size = NotComputed;
            }

            ScanCurrentFolderCount = 0;
            // Goes through the ScanProgressValue setter, which accepts 0 as the one allowed
            // decrease, so progress is really reset and listeners are notified.
            ScanProgressValue = 0;
            _FillGradeValue = null;

            ResetStatistics();
        }

        public void ResetAll()
        {
            // The global analyzed flag is cleared first because the whole subtree below this node
            // becomes unanalyzed.
            AtLeastOneFolderIsAnalyzed = false;
            Reset();

            // Uses an explicit stack instead of recursion, so deep folder trees cannot overflow
            // the call stack.
            var todoList = new Stack<FileObject>();
            todoList.Push(this);
            while (todoList.Count > 0)
            {
                var nextItem = todoList.Pop();
                // LoadedChildren is used instead of Children so that children which were never
                // loaded are not created just to be reset.
                var children = nextItem?.LoadedChildren;
                if (children != null)
                {
                    foreach (var item in children)
                    {
                        item.Reset();
                        // Each child is reset, but only folders are pushed, since files have no
                        // children to visit.
                        if (item.IsFolder)
                            todoList.Push(item);
                    }
                }
            }
        }
    }
}
