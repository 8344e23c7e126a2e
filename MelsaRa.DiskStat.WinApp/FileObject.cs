/*
 * Represents one node in a browsable tree of files, folders, volumes, sub-roots and grouping nodes
 * such as the computer or local drives, and exposes its state to WPF bindings through
 * property-change notifications. Sizes, counts and fill grades are held in nullable fields, so
 * null means not yet computed. Files work out their own size lazily, while folder totals are
 * pushed in through setters. Marking for deletion flows down to children through the Marked setter
 * and invalidates cached tri-state values up the Parent chain. Tree-wide resets and stats removal
 * walk folders with an explicit stack instead of recursion.
 */
using MelsaRa.Shared.FileSystem;
using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.DiskCommander.LibEngine.DataStructures;
using MelsaRa.DiskStat.WinApp.Logic;
using MelsaRa.DiskStat.WinApp.Logic.Statistics;
using MelsaRa.Shared.Lib.Base.FileEx;
using MelsaRa.Shared.Lib.UI.Converter;
using MelsaRa.Shared.Lib.UI.MVVM;
using MelsaRa.Shared.Lib.UI.Support;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace MelsaRa.DiskStat.WinApp
{


    public partial class FileObject : ObservableObject
    {
        /// <summary>
        /// Starts as true, and only the IsAccessible setter changes it.
        /// </summary>
        private bool _IsAccessible = true;
        /// <summary>
        /// Null means the child list has not been created yet. HasChildren tests this field
        /// directly so callers can check for children without creating the list.
        /// </summary>
        private FileObjectCollection _Children;
        private FileObjectCollection _SubFolders;
        /// <summary>
        /// Only sub-root objects use this list; every other object answers ChildrenWithoutSubRoots
        /// with Children.
        /// </summary>
        private FileObjectCollection _ChildrenWithoutSubRoots;

        /// <summary>
        /// Raw analysed flag. For sub-roots, IsFolderAnalyzed ignores it and uses
        /// AreAllSubfoldersAnalyzed instead.
        /// </summary>
        private bool _IsFolderAnalyzed;
        /// <summary>
        /// Static, so every FileObject shares it. Read and write it only through
        /// AtLeastOneFolderIsAnalyzed, which takes a lock.
        /// </summary>
        private static bool _atLeastOneFolderIsAnalyzed;
        /// <summary>
        /// Null means not yet computed. The public getters turn null into 0, and Reset puts each of
        /// these back to null.
        /// </summary>
        private long? _FileCount;
        private long? _FolderCount;
        private long? _FolderSize;
        private long? _FolderSizeOnDisk;
        private long? _SizeOnDisk;
        private long? _Size;
        private int ScanCurrentFolderCount = 0;
        /// <summary>
        /// Indicates if the FileObject (file or folder) and all its children
        /// are marked for deletion or not.
        /// If a FileObject is not marked then at least one in the children
        /// is not marked for deletion. But not all necessarily.
        /// </summary>
        private bool? _Marked;
        /// <summary>
        /// When false, the next read of MarkedChildren rebuilds _MarkedChildren from the children.
        /// </summary>
        private bool _MarkedChildrenValid;
        private bool? _MarkedChildren;
        /// <summary>
        /// Null or negative makes FillGradeValue compute the value again on its next read.
        /// </summary>
        private int? _FillGradeValue;
        /// <summary>
        /// Only rises through the setter, except for resets to 0.
        /// </summary>
        private double _ScanProgressValue;
        private bool _Ignored;
        #region General Information
        //Owner,Access Rights,Digital Signature,Digital Signature Property,SHA256 Hash,Hardware Information 
        private string _owner;
        private string _accessRightsSummary;
        private string _digitalSignature;
        private string _sha256;
        private DiskHardwareInfo _hardwareInfo;
        #endregion



        #region Duplicates

        /// <summary>
        /// The chunk length starts at 64 KiB (65536 bytes) and moves in steps of the same size. The
        /// 16 MiB cap (16777216 bytes) equals 256 such steps.
        /// </summary>
        private long HashIndex = 0;
        private long HashChunkLength = 64 * 1024;
        private const long HashStep = 64 * 1024;
        private const long MaxHashChunkLength = 16 * 1024 * 1024;


        private bool _IsDuplicatesProcessing;
        private bool _WasDuplicateSearchCancelled;
        private DateTime? _DuplicateSearchCompletedTime;
        private bool _AnalyzeDuplicates;
        private FileObjectCollection _Duplicates;
        /// <summary>
        /// Each FileObject has its own progress state for duplicate searches.
        /// </summary>
        ProgressState DuplicatesProgressState = new ProgressState();


        #endregion //duplicates

        private bool _IsScanInProgress;

        /// <summary>
        /// The folder ICOn for a folder/volume object. 
        /// This is for the FileIconProvider
        /// This is a folder icon is preloaded to the FileIconCache.
        /// </summary>
        WeakReference<ImageSource> _IconPathRef;
        /// <summary>
        /// Weak references let the cached images be garbage-collected when nothing else holds them,
        /// so a getter may find the target gone.
        /// </summary>
        WeakReference<ImageSource> _IconPathExtraLargeRef;
        WeakReference<ImageSource> _IconPathJumboRef;

        WeakReference<ImageSource> _ThumbnailSmallRef;
        WeakReference<ImageSource> _ThumbnailMediumRef;
        WeakReference<ImageSource> _ThumbnailLargeRef;
        private bool? _IsImageFile;

        /// <summary>
        /// Null at the top of the tree. AbstractRootVolume, GetVolume, InvalidateMarkedChildren and
        /// ResetProgressIndicators all walk upward through this link.
        /// </summary>
        public FileObject Parent { get; set; }

        /// <summary>
        /// DO NOT USE!
        /// USE INSTEAD HasChildren. 
        /// It does not initialize Children Property and could be faster!
        /// </summary>
        public FileObjectCollection Children
        {
            // Reading Children has a side effect: the first read calls InitChildren. If that
            // leaves the field null, this returns null, which is why callers here null-check
            // Children.
            get
            {
                if (!HasChildren)
                {
                    InitChildren();
                }
                return _Children;
            }
        }

        public long ChildrenCount
        {
            // Tests HasChildren first, so asking for the count of a never-expanded node returns 0
            // without creating its list.
            get { return HasChildren ? Children?.Count ?? 0 : 0; }
        }


        public bool HasAtLeastOneSubFolder
        {
            // A null SubFolders makes the lifted comparison `null > 0` false, so the result is
            // false rather than an exception.
            get { return HasSubFolders ? SubFolders?.Count > 0 : false; }
        }

        public FileObjectCollection SubFolders
        {
            get
            {
                // Builds the list through UpdateSubFolders when HasSubFolders reports none.
                if (!HasSubFolders)
                {
                    UpdateSubFolders();
                }
                return _SubFolders;
            }
        }

        public FileObjectCollection ChildrenWithoutSubRoots
        {
            get
            {
                // A sub-root builds its filtered list once, on first access, and keeps returning
                // that cached list. Other objects fall through to Children, which may create the
                // list.
                if (IsSubRoot)
                {
                    if (_ChildrenWithoutSubRoots == null)
                    {
                        UpdateChildrenWithoutSubRoots();
                    }
                    return _ChildrenWithoutSubRoots;
                }
                else
                {
                    return Children;
                }
            }
        }

        public string VolumeLabel
        {
            get
            {
                // Any exception, for example when there is no root volume, gives null. Name then
                // falls back to the raw volume string.
                try
                {
                    return new AbstractDriveInfo(AbstractRootVolume).VolumeLabel;
                }
                catch
                {
                    return null;
                }
            }
        }
        private string _Name { get { return AbstractObject?.Name; } }

        public string LogicalDiskVolume
        {
            get
            {
                // C# string concatenation treats a null operand as empty, so a missing ID or raw
                // value just drops out of the result.
                return AbstractVolumeID + LogicalDiskVolumeRaw;
            }
        }

        public string LogicalDiskVolumeRaw
        {
            get
            {
                return AbstractObject?.LogicalDiskVolume;
            }
        }


        /// <summary>
        /// Grouping nodes get localized resource names, network volumes show share, path and drive,
        /// local volumes show label and drive, and everything else uses the object's own name.
        /// </summary>
        public string Name
        {
            get
            {
                if (IsComputer)
                {
                    return Properties.Resources.Computer;
                }
                else if (IsLocalDrives)
                {
                    return Properties.Resources.LocalDrives;
                }
                else if (IsNetworkDrives)
                {
                    return Properties.Resources.NetworkDrives;
                }
                else if (IsLoadedSnapshots)
                {
                    return Properties.Resources.LoadedDrives;
                }
                else if (IsLoadedImages)
                {
                    return Properties.Resources.LoadedImages;
                }
                else if (AbstractVolume?.IsNetwork ?? false)
                {
                    // Without both a network path and a share, the name falls back to the label
                    // and raw volume, the same way as for a local drive.
                    if (string.IsNullOrEmpty(AbstractVolume.NetworkPath) || string.IsNullOrEmpty(AbstractVolume.NetworkShare))
                    {
                        if (string.IsNullOrEmpty(VolumeLabel))
                        {
                            return LogicalDiskVolumeRaw;
                        }
                        else
                        {
                            return $"{VolumeLabel} ({LogicalDiskVolumeRaw})";
                        }
                    }
                    else
                    {
                        return $"{AbstractVolume.NetworkShare} ({AbstractVolume.NetworkPath}) ({LogicalDiskVolumeRaw})";
                    }
                }
                else if (IsVolume && !IsDiskImageContainerFile)
                {
                    // For example, label "Data" and raw "D:" give "Data (D:)". An empty label
                    // gives "D:", and an empty raw value gives "Data".
                    string n = string.IsNullOrEmpty(VolumeLabel) ? $"{LogicalDiskVolumeRaw}" : (string.IsNullOrEmpty(LogicalDiskVolumeRaw) ? $"{VolumeLabel}" : $"{VolumeLabel} ({LogicalDiskVolumeRaw})");
                    if (AbstractVolume?.IsVirtual ?? false)
                    {
                        // Virtual volumes get the volume ID and a space put in front, so they
                        // stand apart from physical drives with the same label.
                        n = AbstractVolumeID + " " + n;
                    }
                    return n;
                }
                else
                {
                    return _Name;
                }
            }
        }

        /// <summary>
        /// Thread safe implementation of _atLeastOneFolderIsAnalyzedLock.
        /// </summary>
        public static bool AtLeastOneFolderIsAnalyzed
        {
            get
            {
                // The getter and setter lock the same object, so threads running a scan and the UI
                // thread see one consistent value.
                lock (_atLeastOneFolderIsAnalyzedLock)
                {
                    return _atLeastOneFolderIsAnalyzed;
                }
            }
            set
            {
                lock (_atLeastOneFolderIsAnalyzedLock)
                {
                    _atLeastOneFolderIsAnalyzed = value;
                }
            }
        }


        public bool IsAnalyzed
        {
            get
            {
                // A file counts as analysed at all times. A folder depends on IsFolderAnalyzed.
                return IsFolderAnalyzed || IsFile;
            }
        }

        public bool IsFolderAnalyzed
        {
            get
            {
                // Sub-roots work this out from their subfolders. The setter still writes the field
                // for a sub-root, but this getter never reads it there.
                return IsSubRoot ? AreAllSubfoldersAnalyzed : _IsFolderAnalyzed;
            }
            set
            {
                // Compares against the raw field, not the getter, so for a sub-root the check can
                // differ from what IsFolderAnalyzed returns.
                if (value != _IsFolderAnalyzed)
                {
                    _IsFolderAnalyzed = value;
                    // Only a change to true sets the shared flag. Setting false never clears it;
                    // ResetAll does that.
                    if (value)
                    {
                        AtLeastOneFolderIsAnalyzed = true;
                    }
                    RaisePropertiesChanged();
                    RaisePropertyChanged(nameof(IsFolderAnalyzed));
                    RaisePropertyChanged(nameof(IsAnalyzed));
                    // The fill grade of a folder is only computed once it is analysed, so bindings
                    // must refresh it here.
                    RaisePropertyChanged(nameof(FillGradeValue));
                    RaisePropertyChanged(nameof(IsProgressVisible));
                }
            }
        }

        public DateTime? AnalysisDate
        {
            get
            {
                // A volume uses its creation date. A sub-root takes the latest date among its
                // children's root volumes; Max over nullable values skips nulls and gives null for
                // an empty or all-null sequence. Anything else returns null.
                return IsVolume ? AbstractRootVolume?.DateCreated
                    : IsSubRoot && HasChildren && Children != null
                    ? Children.Max(p => p.AbstractRootVolume?.DateCreated)
                    : (DateTime?)null;
            }
        }

        public long FileCount
        {
            get
            {
                return _FileCount ?? 0;
            }
            set
            {
                // The lifted comparison treats a null field as different from 0, so the first
                // write of 0 still raises notifications.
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
            get
            {
                return _FolderCount ?? 0;
            }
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
            get
            {
                return _FolderSize ?? 0;
            }
            set
            {
                if (_FolderSize != value)
                {
                    _FolderSize = value;
                    // Size of a folder reads _FolderSize, so Size must be announced along with
                    // FolderSize.
                    RaisePropertyChanged(nameof(Size));
                    RaisePropertyChanged(nameof(FolderSize));
                    RaisePropertyChanged(nameof(IsSizeVisible));
                }
            }
        }

        public long FolderSizeOnDisk
        {
            get
            {
                return _FolderSizeOnDisk ?? 0;
            }
            set
            {
                if (_FolderSizeOnDisk != value)
                {
                    _FolderSizeOnDisk = value;
                    // SizeOnDisk of a folder reads _FolderSizeOnDisk, so both are announced
                    // together.
                    RaisePropertyChanged(nameof(SizeOnDisk));
                    RaisePropertyChanged(nameof(FolderSizeOnDisk));
                    RaisePropertyChanged(nameof(IsSizeOnDiskVisible));
                }
            }
        }

        /// <summary>
        /// Plain auto-properties with no change notification. Reset sets both back to 0.
        /// </summary>
        public long FolderSizeOnDiskWithoutSubfolders { get; set; }
        public long FolderSizeWithoutSubfolders { get; set; }

        /// <summary>
        /// The Category for Files or Analytics that is currently selected
        /// </summary>
        public FileCategory Category
        {
            get
            {
                // Returns null when FullName is null; otherwise the category is looked up from the
                // full name, extension and file/folder kind.
                if (FullName != null)
                {
                    return FileCategoryCollection.GetFileCategory(FullName, Extension, IsFile);
                }
                return null;
            }
        }








        public AbstractObject AbstractObject { get; set; }
        /// <summary>
        /// Null for volumes and for any object that is not an AbstractFile, because `as` gives null
        /// there.
        /// </summary>
        public AbstractFile AbstractFile => AbstractObject?.IsVolume == true ? null : AbstractObject as AbstractFile;

        /// <summary>
        /// Gives a volume only when the object reports IsVolume; otherwise null.
        /// </summary>
        private AbstractVolume AbstractVolume => AbstractObject?.IsVolume ?? false ? (AbstractVolume)AbstractObject : null;


        /// <summary>
        /// Walks up Parent until it reaches a volume. For example, a file under D:\a\b resolves
        /// through b and a to the D: volume. A sub-root stops the walk with null, so nodes under a
        /// sub-root but above any volume get null.
        /// </summary>
        public AbstractVolume AbstractRootVolume => IsSubRoot ? null :
            AbstractObject?.IsVolume ?? false ? (AbstractVolume)AbstractObject
            : Parent?.AbstractRootVolume;


        public long SizeOnDisk
        {
            get
            {
                // For files, the size is filled lazily by UpdateSizeAndGetDiff on first read; if
                // it is still null afterwards, 0 is returned. Folders only return the stored total
                // and never compute it here.
                if (IsFile)
                {
                    if (_SizeOnDisk == null)
                    {
                        UpdateSizeAndGetDiff();
                    }
                    return _SizeOnDisk ?? 0;
                }
                else
                {
                    return _FolderSizeOnDisk ?? 0;
                }
            }
        }

        public long Size
        {
            get
            {
                if (IsFile)
                {
                    if (_Size == null)
                    {
                        UpdateSizeAndGetDiff();
                    }
                    return _Size ?? 0;
                }
                else
                {
                    return _FolderSize ?? 0;
                }
            }
        }
        public string PrettySize
        {
            get
            {
                // Formats the same value Size returns, so for an unanalysed folder it shows zero
                // bytes.
                return Converter.ConvertBytes(Size);
            }
        }

        public bool IsAccessible
        {
            get
            {
                return _IsAccessible;
            }
            set
            {
                if (value != _IsAccessible)
                {
                    _IsAccessible = value;
                    RaisePropertyChanged(nameof(IsAccessible));
                }
            }
        }







        #region IsItemMarked for deleting binding and logic

        /// <summary>
        /// This is for marking items that are added as data context
        /// This is for Marking files for deletion
        /// </summary>
        public bool IsItemMarked
        {
            get
            {
                // True only when this object's own flag is true. For folders this can differ from
                // Marked, which reflects the children.
                return _Marked == true;
            }
        }
        public bool? Marked
        {
            get
            {
                // Folders, volumes, sub-roots, roots and the computer node report the children's
                // tri-state. Files report their own flag as true or false, never null.
                return IsFolderVolumeSubRoot ? MarkedChildren : _Marked == true;
            }
            set
            {
                // Compares against the getter, so a folder in the mixed (null) state counts as
                // changed when set to true or false.
                if (value != Marked)
                {
                    _Marked = value;
                    _MarkedChildrenValid = false;
                    // Marks the cached marked statistics and marked-object lists as stale so they
                    // are rebuilt on next use.
                    MarkedStatsDirty = true;
                    MarkedFileObjectsDirty = true;
                    if (HasChildren)
                    {
                        // Pushes the new value down through each child's setter, which recurses
                        // through the whole loaded subtree. Each child then invalidates its own
                        // ancestors too.
                        MarkAllChildren(_Marked == true);
                    }
                    RaisePropertyChanged(nameof(Marked));
                    RaisePropertyChanged(nameof(HasMarkedFiles));
                    RaisePropertyChanged(nameof(MarkedDuplicates));
                    // The anchor of this file's duplicate group, if there is one, also refreshes
                    // its count of marked duplicates.
                    AnchorForDuplicatesOfThisFile?.RaisePropertyChanged(nameof(MarkedDuplicates));

                    // Starts at the parent because this object's own cache was cleared above;
                    // every ancestor's tri-state may now differ.
                    Parent?.InvalidateMarkedChildren();
                }
            }
        }

        /// <summary>
        /// Queues a walk on the UI dispatcher that raises Marked for every already-loaded
        /// descendant, with the wait cursor shown while it runs. It reads _Children rather than
        /// Children, so it never creates child lists. It pushes only folders onto the stack, and
        /// raises nothing for this object itself.
        /// </summary>
        private void RaisePropertyChangedMarked()
        {
            Action a = () =>
            {
                using (new WaitCursor())
                {
                    Stack<FileObject> stack = new Stack<FileObject>(new FileObject[] { this });
                    while (stack.Any())
                    {
                        FileObject p = stack.Pop();
                        if (p != null && p.HasChildren && p._Children != null)
                        {
                            foreach (FileObject child in p._Children)
                            {
                                child.RaisePropertyChanged(nameof(Marked));
                                if (child.IsFolder)
                                {
                                    stack.Push(child);
                                }
                            }
                        }
                    }
                }
            };
            App.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, a);
        }

        /// <summary>
        /// Cached tri-state of the children. True or false means all children agree, and null means
        /// they are mixed. With no children or an empty list, the object's own flag is used. The
        /// cache stays valid until a Marked setter on this object or one of its descendants, or a
        /// child added or removed below it, clears it.
        /// </summary>
        private bool? MarkedChildren
        {
            get
            {
                // Returns the cached value until a marking change or a child add or remove clears
                // _MarkedChildrenValid.
                if (_MarkedChildrenValid)
                {
                    return _MarkedChildren;
                }
                _MarkedChildren = null;
                // With no child list, the answer is this object's own flag as true or false.
                if (!HasChildren)
                {
                    _MarkedChildren = _Marked == true;
                }
                else
                {
                    if (Children?.Count == 0)
                    {
                        _MarkedChildren = _Marked == true;
                    }
                    else
                    {
                        // The first non-null child sets the candidate value, and any later child
                        // that differs turns it to null. For example, true, true, false gives
                        // null, and the loop stops at the third child. A mixed child folder (null)
                        // followed by a true child also gives null.
                        var first = true;
                        if (Children != null)
                        {
                            foreach (FileObject child in Children)
                            {
                                // Null entries are skipped. If every entry is null, the result
                                // stays null.
                                if (child != null)
                                {
                                    if (first)
                                    {
                                        _MarkedChildren = child.Marked;
                                        first = false;
                                    }
                                    else
                                    {
                                        if (_MarkedChildren != child.Marked)
                                        {
                                            _MarkedChildren = (bool?)null;
                                            break; //for loop can end
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // The result is cached even when it is null, so a mixed state is not recomputed on
                // every read.
                _MarkedChildrenValid = true;
                return _MarkedChildren;
            }
        }

        /// <summary>
        /// Does nothing while this object's own flag is null. Otherwise it sets each child to the
        /// flag and recurses. The recursive call still reaches grandchildren of a child that
        /// already held the value, because the Marked setter returns early when nothing changes.
        /// </summary>
        public void UpdateSelectionForChildren()
        {
            if (HasChildren)
            {
                if (_Marked != null)
                {
                    if (Children != null)
                    {
                        foreach (FileObject child in Children)
                        {
                            child.Marked = _Marked == true;
                            child.UpdateSelectionForChildren();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sets only the children whose Marked differs from the value, and returns true if at least
        /// one was changed.
        /// </summary>
        private bool MarkAllChildren(bool value)
        {
            bool change = false;
            if (HasChildren)
            {
                if (Children != null)
                {
                    foreach (FileObject child in Children)
                    {
                        if (child.Marked != value)
                        {
                            child.Marked = value;
                            change = true;
                        }
                    }
                }
            }
            return change;
        }

        #endregion IsItemChecked for deleting

        #region FillGrade Functions
        /// <summary>
        /// Drive-like nodes show the percentage of the drive in use. Analysed folders and files
        /// show their share of a reference size. The result is cached until it is cleared to null.
        /// </summary>
        public int FillGradeValue
        {
            get
            {
                if (_FillGradeValue == null || _FillGradeValue < 0)
                {
                    if (IsVolume || IsComputer || IsLocalDrives || IsNetworkDrives || IsLoadedSnapshots || IsLoadedImages)
                    {
                        if (DriveTotalSize != 0)
                        {
                            // For example, a total of 500 GB with 125 GB free gives (500 - 125) /
                            // 500 * 100 = 75. The double division avoids integer truncation before
                            // scaling.
                            _FillGradeValue = (int)((double)(DriveTotalSize - DriveAvailableFreeSpace) / DriveTotalSize * 100.0);
                        }
                        else
                        {
                            _FillGradeValue = 0;
                        }
                    }
                    else if (IsFolderAnalyzed || IsFile)
                    {
                        // The reference is the parent's size on disk when the user setting asks
                        // for sizes relative to the parent; otherwise it is
                        // GetUsedSpaceSize(this). A missing parent gives 0.
                        long unit = SharedConfig.UserSettings.ShowPercentageOfUsedSpaceRelativeToParent ? Parent?.FolderSizeOnDisk ?? 0 : GetUsedSpaceSize(this);
                        if (unit != 0)
                        {
                            // For example, 250 MB on disk against a reference of 1000 MB gives 100
                            // * 250 / 1000 = 25.
                            int grade = (unit != 0) ? (int)(100 * (IsFile ? SizeOnDisk : FolderSizeOnDisk) / (double)unit) : 0;
                            _FillGradeValue = grade;
                        }

                    }
                }
                // When the reference was 0, or the folder is not analysed, the cache stays null:
                // this returns 0 and the next read tries again.
                return _FillGradeValue >= 0 ? _FillGradeValue.Value : 0;
            }
        }
        #endregion FillGrade Functions

        #region Scan Progress Functions
        /// <summary>
        /// Must run on the UI thread; the ScanProgressValue setter arranges that.
        /// </summary>
        private void RaiseScanProgressPropertyChanges()
        {
            RaisePropertyChanged(nameof(ScanProgressValue));
            RaisePropertyChanged(nameof(ScanProgressValueText));
            UpdateScanStatus();
        }
        public double ScanProgressValue
        {
            get
            {
                return _ScanProgressValue;
            }
            set
            {
                // Progress only moves forward, and 0 is the only value allowed to lower it. For
                // example, at 40 a write of 30 is ignored, 50 is accepted, and 0 resets it.
                if (value == 0 || value > _ScanProgressValue)
                {
                    if (value != _ScanProgressValue)
                    {
                        _ScanProgressValue = value;
                        // The field is already updated, so notifications are skipped when there is
                        // no application or the dispatcher is shutting down. They run directly on
                        // the dispatcher thread and are queued from any other thread.
                        var dispatcher = App.Current?.Dispatcher;
                        if (dispatcher != null && !dispatcher.HasShutdownStarted)
                        {
                            if (dispatcher.CheckAccess())
                            {
                                RaiseScanProgressPropertyChanges();
                            }
                            else
                            {
                                dispatcher.BeginInvoke(() => RaiseScanProgressPropertyChanges());
                            }
                        }
                        // A sub-root parent recomputes its own progress from its children after
                        // each change here.
                        if (Parent != null && Parent.IsSubRoot)
                        {
                            Parent.UpdateScanProgressValue();
                        }
                    }
                }
            }
        }


        #endregion scan progress functions


        public bool Ignored
        {
            get
            {
                return _Ignored;
            }
            set
            {
                // Raises a change for "Color" by name on every write, even when the value is
                // unchanged. No notification is raised for Ignored itself.
                _Ignored = value;
                RaisePropertyChanged("Color");
            }
        }

        /// <summary>
        /// Gets the register file type name for this file object.
        /// </summary>
        public string FileTypeName
        {
            get
            {
                // Folders, including grouping nodes, get the localized folder label. Files get
                // their registered type name.
                return IsFolder ? Properties.Resources.Folder : GetFileTypeName(this);
            }
        }

        /// <summary>
        /// Gets the FullPath property of this FileObject's FileSystemInfo object. 
        /// </summary>
        public string FullName
        {
            get
            {
                // Grouping nodes get localized names. All other objects return FullPath, which is
                // an empty string rather than null when there is no AbstractObject.
                return IsComputer
                         ? Properties.Resources.Computer
                         : IsLocalDrives
                             ? Properties.Resources.LocalDrives
                             : IsNetworkDrives
                                 ? Properties.Resources.NetworkDrives
                                 : IsLoadedSnapshots
                                     ? Properties.Resources.LoadedDrives
                                     : IsLoadedImages
                                         ? Properties.Resources.LoadedImages
                                         : FullPath;
            }
        }

        public string FullPath => AbstractObject?.FullPath ?? string.Empty;
        public string ParentPath => AbstractObject?.ParentPath ?? string.Empty;

        public FileObject GetVolumeOrSubRoot
        {
            // Walks up Parent until it finds a sub-root or a volume, and returns null if there is
            // none.
            get { return IsSubRoot || IsVolume ? this : Parent?.GetVolumeOrSubRoot; }
        }
        public FileObject GetVolume
        {
            // A sub-root returns null at once, so objects under a sub-root resolve to the nearest
            // volume below it, or to null.
            get { return IsSubRoot ? null : IsVolume ? this : Parent?.GetVolume; }
        }




        public string GetDisplayNameForStatusBar()
        {
            // For a sub-root, AbstractVolume is null, so this returns null. Files, and folders
            // with an empty path, also return null.
            if (IsVolumeOrSubRoot)
            {
                return AbstractVolume?.LogicalDiskVolume;
            }
            else if (!IsVolumeOrSubRoot && IsFolder && !string.IsNullOrEmpty(FullPath))
            {
                return FullPath;
            }
            return null;
        }
        public string FullPathEnclosed
        {
            get
            {
                // Folders get a trailing directory separator first. For example, C:\My Files
                // becomes C:\My Files\ and is then wrapped in double quotes because it contains a
                // space.
                var raw = IsFolder ? FileOps.AddMissingDirectorySeparator(FullPath) : FullPath;
                return raw?.IndexOf(' ') > 0 ? "\"" + raw + "\"" : raw;
            }
        }

        public bool IsControlActive
        {
            get { return true; }
        }

        // Don't change name - important
        public Stopwatch Stopwatch = new Stopwatch();


        /// <summary>
        /// Builds a placeholder with an AbstractFile of type None, so AbstractObject is never null
        /// after construction.
        /// </summary>
        public FileObject()
        {
            Init(new AbstractFile(AbstractObjectType.None, null), null);
        }

        public FileObject(AbstractObject abstractObject, FileObject parent)
        {
            Init(abstractObject, parent);
        }

        private void Init(AbstractObject abstractObject, FileObject parent)
        {
            // Parent and AbstractObject are assigned before InitRoot and the watcher setup,
            // because both of those read them.
            Parent = parent;
            AbstractObject = abstractObject;
            RaisePropertyChanged(nameof(IsHidden));

            if (AbstractObject != null)
            {
                if (AbstractObject.IsRoot)
                {
                    InitRoot();
                }
                // Volumes get a file system watcher on their logical disk volume.
                if (IsVolume)
                {
                    if (AbstractVolume != null)
                    {
                        FileWatcher_Create(AbstractVolume?.LogicalDiskVolume);
                    }
                }
            }
        }

        /// <summary>
        /// Every kind flag is false when AbstractObject is null.
        /// </summary>
        public bool IsRoot => AbstractObject?.IsRoot ?? false;
        public bool IsComputer => AbstractObject?.IsComputer ?? false;
        public bool IsVolume => AbstractObject?.IsVolume ?? false;
        public bool IsLocalDrives => AbstractObject?.IsLocalDrives ?? false;
        public bool IsNetworkDrives => AbstractObject?.IsNetworkDrives ?? false;
        public bool IsCloudRootFolder => AbstractObject?.IsCloudRootFolder ?? false;
        public bool IsLoadedSnapshots => AbstractObject?.IsLoadedDrives ?? false;
        public bool IsLoadedImages => AbstractObject?.IsLoadedImages ?? false;


        public bool IsRootOrSubRoot => IsRoot || IsSubRoot;
        public bool IsSubRoot => AbstractObject?.IsSubRoot ?? false;


        public bool IsVolumeOrSubRoot => IsVolume || IsSubRoot;


        /// <summary>
        /// Decides whether Marked reports the children's tri-state or the object's own flag.
        /// </summary>
        public bool IsFolderVolumeSubRoot => IsFolder || IsVolumeOrSubRoot || IsRoot || IsComputer;


        /// <summary>
        /// Cloud membership is decided from the path and the folder flag by the user's configured
        /// cloud folders.
        /// </summary>
        public bool IsCloudObject => (FullPath == null) ? false : SharedConfig.UserSettings.CloudFolders.IsCloudObject(FullPath, IsFolder);


        /// <summary>
        /// Resets all properties for rescan of the entire directory
        /// </summary>
        private void Reset()
        {
            // Fields go back to null rather than 0, so getters report 0 and file sizes are
            // recomputed lazily on next read.
            _IsFolderAnalyzed = false;
            _FileCount = null;
            _FolderCount = null;
            _FolderSizeOnDisk = null;
            _FolderSize = null;
            _SizeOnDisk = null;
            _Size = null;
            FolderSizeOnDiskWithoutSubfolders = 0;
            FolderSizeWithoutSubfolders = 0;
            ScanCurrentFolderCount = 0;
            // Goes through the setter on purpose, since 0 always passes its check; bindings are
            // notified and a sub-root parent updates its progress.
            ScanProgressValue = 0;
            _FillGradeValue = null;
            ResetStatistics();
        }

        /// <summary>
        /// Resets this object and all of its children
        /// </summary>
        public void ResetAll()
        {
            // Clears the shared flag for every FileObject, not just this subtree.
            AtLeastOneFolderIsAnalyzed = false;
            Reset();
            Stack<FileObject> stack = new Stack<FileObject>(new FileObject[] { this });
            while (stack.Any())
            {
                FileObject p = stack.Pop();
                // Uses Children, so this may create child lists on folders that were never
                // expanded. Files are reset but not pushed, since they have no children to visit.
                if (p?.HasChildren == true && p.Children != null)
                {
                    foreach (FileObject child in p.Children)
                    {
                        child.Reset();
                        if (child.IsFolder)
                        {
                            stack.Push(child);
                        }
                    }
                }
            }
        }

        public void ResetProgressIndicators()
        {
            // Writes the fields directly for this object and its descendants, so no per-child
            // notifications are raised.
            _FillGradeValue = null;
            _ScanProgressValue = 0;
            Stack<FileObject> stack = new Stack<FileObject>(new FileObject[] { this });
            while (stack.Any())
            {
                FileObject p = stack.Pop();
                if (p?.HasChildren == true && p.Children != null)
                {
                    foreach (FileObject child in p.Children)
                    {
                        child._FillGradeValue = null;
                        child._ScanProgressValue = 0;
                        if (child.IsFolder)
                        {
                            stack.Push(child);
                        }
                    }
                }
            }
            FileObject pp = Parent;
            while (pp != null)
            {
                pp._FillGradeValue = null;
                // Ancestors go through the ScanProgressValue setter, so their progress bars update
                // and a sub-root recomputes.
                pp.ScanProgressValue = 0;
                pp = pp.Parent;
            }
            RaisePropertiesChangedProgress();
        }

        /// <summary>
        /// Avoids initialization of empty Children, e.g. for files or empty folders
        /// and for e.g SubRoots with SubFolders only
        /// </summary>
        public bool HasChildren
        {
            get
            {
                // Only tests the backing field, so reading it never creates a list.
                return _Children != null;
            }
        }

        private void RaisePropertiesChangedChild()
        {
            RaisePropertyChanged(nameof(Children));
            RaisePropertyChanged(nameof(HasChildren));
            RaisePropertyChanged(nameof(ChildrenCount));
        }

        private void InvalidateMarkedChildren()
        {
            // A change below can alter the tri-state of every ancestor, so each cache up to the
            // top is cleared and Marked is announced again.
            FileObject p = this;
            while (p != null)
            {
                p._MarkedChildrenValid = false;
                p.RaisePropertyChanged(nameof(Marked));
                p = p.Parent;
            }
        }

        public void AddChild(FileObject fileObject, bool checkForDuplicates = false)
        {
            // Reading Children creates the list if needed, so adding to a node with no list still
            // works when InitChildren provides one.
            if (Children != null)
            {
                // Duplicates are matched on FullName, ignoring case: adding "c:\temp" next to an
                // existing "C:\Temp" does nothing.
                if (checkForDuplicates && Children.Any(p => string.Compare(fileObject.FullName, p.FullName, true) == 0))
                {
                    return;
                }
                Children.Add(fileObject);
                RaisePropertiesChangedChild();
                InvalidateMarkedChildren();
                // Only folder additions change the subfolder list, so only they rebuild it.
                if (fileObject.IsFolder)
                {
                    UpdateSubFolders();
                }
            }
        }

        /// <summary>
        /// Makes no duplicate check, and hands the index to the collection unchanged.
        /// </summary>
        public void InsertChild(int index, FileObject fileObject)
        {
            if (Children != null)
            {
                Children.Insert(index, fileObject);
                RaisePropertiesChangedChild();
                InvalidateMarkedChildren();
                if (fileObject.IsFolder)
                {
                    UpdateSubFolders();
                }
            }
        }

        public void RemoveChild(FileObject fileObject)
        {
            if (Children != null)
            {
                Children.Remove(fileObject);
                RaisePropertiesChangedChild();
                InvalidateMarkedChildren();

                if (fileObject.IsFolder)
                {
                    UpdateSubFolders();
                }
                // Removing a node from the tree also takes it out of every statistics list that
                // may still hold it.
                fileObject.RemoveFromAllStats();
            }
        }

        /// <summary>
        /// Removes FileObjects (to be deleted) from all statistics and lists
        /// </summary>
        private void RemoveFromAllStats()
        {
            // Clears the object from this object's own filtered-files list.
            if (_FilteredFiles != null && _FilteredFiles.Remove(this))
            {
                RaisePropertyChanged(nameof(FilteredFiles));
                RaisePropertyChanged(nameof(HasFilteredFiles));
                RaisePropertyChanged(nameof(FilteredFilesCount));
            }

            if (Root != null)
            {
                // Walks every loaded folder from Root through _Children, without creating lists,
                // and removes this object from each folder's duplicates, largest-files and
                // largest-folders lists, raising the matching notifications.
                Stack<FileObject> stack = new Stack<FileObject>(new FileObject[] { Root });
                while (stack.Any())
                {
                    FileObject p = stack.Pop();
                    if (p != null)
                    {
                        if (p.HasChildren && p._Children != null)
                        {
                            foreach (FileObject child in p._Children)
                            {
                                if (child.IsFolder)
                                {
                                    stack.Push(child);
                                }
                            }
                        }

                        if (p._Duplicates != null && p.HasDuplicates && p._Duplicates.Remove(this))
                        {
                            p.RaisePropertyChanged(nameof(Duplicates));
                            p.RaisePropertyChanged(nameof(HasDuplicates));
                            p.RaisePropertyChanged(nameof(DuplicatesCount));
                        }

                        if (p._LargestFilesStats != null && p.HasLargestFilesStats && p._LargestFilesStats.Remove(this))
                        {
                            p.RaisePropertyChanged(nameof(LargestFilesStats));
                            p.RaisePropertyChanged(nameof(HasLargestFilesStats));
                            p.RaisePropertyChanged(nameof(LargestFilesStatsCount));
                            p.RaisePropertyChanged(nameof(HasDiskStatistics));
                            p.RaisePropertyChanged(nameof(DiskStatisticsCount));
                        }

                        if (p._LargestFolderStats != null && p.HasLargestFolderStats && p._LargestFolderStats.Remove(this))
                        {
                            p.RaisePropertyChanged(nameof(LargestFolderStats));
                            p.RaisePropertyChanged(nameof(HasLargestFolderStats));
                            p.RaisePropertyChanged(nameof(LargestFolderStatsCount));
                            p.RaisePropertyChanged(nameof(HasDiskStatistics));
                            p.RaisePropertyChanged(nameof(DiskStatisticsCount));
                        }
                    }
                }
            }
        }

        public bool IsFolder
        {
            // Anything that is not a file counts as a folder, including grouping nodes. Volumes
            // count as folders in every case.
            get { return IsVolume || !IsFile; }
        }


        #region Duplicate Helper


        private bool _IsFilteredFilesProcessing;
        #endregion Duplicate Helper





        #region Statistics/Analysis
        /// <summary>
        /// Each statistics list is paired with a flag for while it is being built.
        /// </summary>
        private FileObjectTypeCollection _FileTypeStats;
        private bool _IsFileTypeStatsProcessing;

        private FileObjectCollection _LargestFilesStats;
        private bool _IsLargestFilesStatsProcessing;

        private FileObjectCollection _LargestFolderStats;
        private bool _IsLargestFoldersStatsProcessing;

        private List<FileCategoryStats> _FileCategoryStats;
        private bool _IsFileCategoryStatsProcessing;

        private List<UsedSpaceStats> _UsedSpaceStats;
        private bool _IsUsedSpaceStatsProcessing;
        #endregion Analysis

        private bool _IsTreeMapProcessing;
        /// <summary>
        /// User canceled folder browsing and scan with ESC
        /// </summary>
        private bool _WasAnalysisCancelled;

        /// <summary>
        /// Null until an analysis completion time is recorded.
        /// </summary>
        private DateTime? _AnalysisCompletedTime;
    }
}
