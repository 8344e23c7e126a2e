using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using FileAttributes = System.IO.FileAttributes;
using Logging = MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.DiskCommander.LibEngine.DataStructures;
using MelsaRa.DiskCommander.WinApp.Logic;
using MelsaRa.DiskCommander.WinApp.Logic.Duplicates;
using MelsaRa.DiskCommander.WinApp.Logic.Navigation;
using MelsaRa.DiskCommander.WinApp.Logic.Results;
using MelsaRa.DiskCommander.WinApp.Logic.Statistics;
using MelsaRa.License.ClientLib;
using MelsaRa.Shared.FileSystem;
using MelsaRa.Shared.Lib.Base;
using MelsaRa.Shared.Lib.UI;
using MelsaRa.Shared.Lib.UI.Controls;
using MelsaRa.Shared.Lib.UI.MVVM;

namespace MelsaRa.DiskCommander.WinApp
{
    public partial class FileObject : ObservableObject
    {
        /// <summary>
        /// Indicates used-space analysis progress for this item/tree.
        /// Volume/subroot slots hold their own flag; other items report their volume's,
        /// so the per-drive progress bar keeps binding to the drive item itself.
        /// </summary>
        public bool IsUsedSpaceStatsProcessing
        {
            // Only volume and sub-root slots store this flag. Any other item reads its volume's
            // flag, and it reads false when it has no volume.
            get { return IsVolumeOrSubRoot ? ExtrasOrNull?.IsUsedSpaceStatsProcessing ?? false : GetVolume?.IsUsedSpaceStatsProcessing ?? false; }
            set
            {
                // The setter compares against and writes to this item's own extras slot, not the
                // volume's, so the flag should be set on the volume or sub root that runs the
                // analysis.
                if (value != (ExtrasOrNull?.IsUsedSpaceStatsProcessing ?? false))
                {
                    Extras.IsUsedSpaceStatsProcessing = value;
                    RaisePropertyChanged(nameof(IsUsedSpaceStatsProcessing));
                    RaisePropertyChanged(nameof(IsDiskStatisticsProcessing));
                    UpdateAnalysisApplicationState();
                }
            }
        }

        /// <summary>
        /// Is nullable.
        /// </summary>
        public List<FileAgeStats>? FileAgeStats
        {
            get
            {
                // Reading this property while the folder is analyzed but has no age statistics
                // starts a background computation and returns the current value, possibly null. A
                // later change notification then delivers the result.
                if (!HasFileAgeStats && IsFolderAnalyzed)
                    ScanFilesAndFoldersStats(AnalysisType.FileAges);
                return ExtrasOrNull?.FileAgeStats;
            }
            set
            {
                // Change is detected by reference, so assigning the same list again raises
                // nothing, while a new list with equal contents still raises every dependent
                // notification.
                if (ReferenceEquals(value, ExtrasOrNull?.FileAgeStats))
                    return;
                Extras.FileAgeStats = value;
                RaisePropertyChanged(nameof(FileAgeStats));
                RaisePropertyChanged(nameof(HasFileAgeStats));
                RaisePropertyChanged(nameof(FileAgeStatsCount));
                RaisePropertyChanged(nameof(HasDiskStatistics));
                RaisePropertyChanged(nameof(DiskStatisticsCount));
            }
        }

        public bool IsFileAgeStatsProcessing
        {
            get { return ExtrasOrNull?.IsFileAgeStatsProcessing ?? false; }
            set
            {
                if (value != (ExtrasOrNull?.IsFileAgeStatsProcessing ?? false))
                {
                    Extras.IsFileAgeStatsProcessing = value;
                    RaisePropertyChanged(nameof(IsFileAgeStatsProcessing));
                    RaisePropertyChanged(nameof(IsDiskStatisticsProcessing));
                    UpdateAnalysisApplicationState();
                }
            }
        }

        /// <summary>
        /// Mirrors the analysis state into the status bar: which drives are still analyzing
        /// plus how many follow-up scans are queued. Once nothing runs or is scheduled
        /// the application goes idle and the analysis result is reported.
        /// </summary>
        private void UpdateAnalysisApplicationState()
        {
            // This runs on every change to a processing flag. While any drive is still busy, the
            // status bar is updated and the method returns early, so the finished report is sent
            // only once everything has stopped.
            var analyzingDrives = GetActiveAnalyzingDrives();
            if (analyzingDrives.Count > 0)
            {
                var scheduled = GetScheduledCount();
                ApplicationStateManager.Instance.SetAnalyzing(analyzingDrives, scheduled);
                return;
            }
            // No drive is analyzing, but a scan may still be queued. Staying quiet here keeps the
            // idle state and the finished report from firing between a scan and its follow-up
            // analysis.
            if (IsAnyScanRunningOrScheduled)
                return;
            ApplicationStateManager.Instance.SetIdle();
            // Here the list is always empty, because the branch above returned whenever it held
            // any names.
            ResultReporter.Finished(ResultKind.Analysis, analyzingDrives, string.Empty);
        }

        /// <summary>
        /// Display names of the scan roots with a scan or an analysis running or scheduled right now,
        /// in a stable (sorted) order so run summaries compare run over run.
        /// </summary>
        private static List<string> GetActiveAnalyzingDrives()
        {
            var drives = new List<string>();
            foreach (var root in GetAllScanRoots())
            {
                var isScanning = root.IsScanRunningOrScheduled;
                var isAnalyzing = root.IsLargestFilesStatsProcessing || root.IsLargestFoldersStatsProcessing
                    || root.IsFileTypeStatsProcessing || root.IsFileCategoryStatsProcessing || root.IsTreeMapProcessing
                    || root.IsUsedSpaceStatsProcessing;
                if (!isScanning && !isAnalyzing)
                    continue;
                var name = root.GetDisplayNameForStatusBar();
                // Several roots can share one display name; each name appears only once, and empty
                // names are skipped.
                if (!string.IsNullOrEmpty(name) && !drives.Contains(name))
                    drives.Add(name);
            }
            // The sort gives the list a stable order, independent of the order in which roots are
            // enumerated.
            drives.Sort();
            return drives;
        }

        public void ResetStatistics()
        {
            // The statistics are cleared before the flags below. Each setter raises its own
            // notifications, and the flag setters also refresh the application state.
            LargestFilesStats = null;
            LargestFolderStats = null;
            FileTypeStats = null;
            FileCategoryStats = null;
            UsedSpaceStats = null;
            FileAgeStats = null;
            Duplicates = null;

            IsLargestFilesStatsProcessing = false;
            IsLargestFoldersStatsProcessing = false;
            IsFileTypeStatsProcessing = false;
            IsFileCategoryStatsProcessing = false;
            IsTreeMapProcessing = false;
            IsUsedSpaceStatsProcessing = false;
            IsFileAgeStatsProcessing = false;
            WasAnalysisCancelled = false;
            // A null time marks the analysis as not completed.
            AnalysisCompletedTime = null;
        }
        internal void ComputeStatisticsNow(params AnalysisType[] statistics)
        {
            // Nothing is computed for a folder that has not been analyzed, even for types whose
            // own check in GetAnalysisStats would allow it.
            if (!IsFolderAnalyzed)
                return;
            foreach (var analysisType in statistics)
                GetAnalysisStats(analysisType);
        }


        /// <summary>
        /// This is async void, so the caller cannot await it, and exceptions from the analysis are
        /// not returned to the caller. The stats arrive through property-change notifications.
        /// </summary>
        public async void ScanFilesAndFoldersStats(AnalysisType analysisStats)
        {
            await Task.Run(() => GetAnalysisStats(analysisStats)).ConfigureAwait(false);
        }

        public bool HasFileCategoryStats
        {
            get { return ExtrasOrNull?.FileCategoryStats != null; }
        }

        public long FileCategoryStatsCount
        {
            get { return HasFileCategoryStats ? FileCategoryStats?.Count ?? 0 : 0; }
        }

        public bool HasLargestFilesStats
        {
            get { return ExtrasOrNull?.LargestFilesStats != null; }
        }

        public long LargestFilesStatsCount
        {
            get { return HasLargestFilesStats ? LargestFilesStats?.Count ?? 0 : 0; }
        }

        public bool HasLargestFolderStats
        {
            get { return ExtrasOrNull?.LargestFolderStats != null; }
        }

        public long LargestFolderStatsCount
        {
            get { return HasLargestFolderStats ? LargestFolderStats?.Count ?? 0 : 0; }
        }

        public bool HasFileTypeStats
        {
            get { return ExtrasOrNull?.FileTypeStats != null; }
        }

        public long FileTypeStatsCount
        {
            get { return HasFileTypeStats ? FileTypeStats?.Count ?? 0 : 0; }
        }

        public bool HasDiskStatistics
        {
            get
            {
                // This is true only when category, largest-file and largest-folder stats all
                // exist. Used-space and age stats count toward DiskStatisticsCount but do not
                // affect this flag.
                return HasFileCategoryStats && HasLargestFilesStats && HasLargestFolderStats;
            }
        }

        public long DiskStatisticsCount
        {
            get { return FileCategoryStatsCount + LargestFilesStatsCount + LargestFolderStatsCount + UsedSpaceStatsCount + FileAgeStatsCount; }
        }

        public bool IsDiskStatisticsProcessing
        {
            get { return IsFileCategoryStatsProcessing || IsLargestFilesStatsProcessing || IsLargestFoldersStatsProcessing || IsUsedSpaceStatsProcessing || IsFileAgeStatsProcessing; }
        }

        // HasUsedSpaceStats lives on the volume slot: it answers whether this location's own
        // volume has been analyzed, so a folder under a scanned volume knows it does not
        // have to analyze anything itself.
        public bool HasUsedSpaceStats
        {
            // For an item that is not a volume or sub root, this reads the volume's stats, so
            // every folder under an analyzed volume reports true. As a result,
            // GetAnalysisStats(UsedSpace) on such a folder does nothing.
            get { return (IsVolumeOrSubRoot ? ExtrasOrNull?.UsedSpaceStats : GetVolume?.ExtrasOrNull?.UsedSpaceStats) != null; }
        }

        public long UsedSpaceStatsCount
        {
            get { return HasUsedSpaceStats ? UsedSpaceStats?.Count ?? 0 : 0; }
        }

        public bool HasFileAgeStats
        {
            get { return ExtrasOrNull?.FileAgeStats != null; }
        }

        public long FileAgeStatsCount
        {
            get { return HasFileAgeStats ? FileAgeStats?.Count ?? 0 : 0; }
        }

        public bool HasTreeMap
        {
            // A tree map is shown while it is still processing, as long as the item has children,
            // so the view can appear before the analysis completes.
            get { return HasChildren && (IsFolderAnalyzed || IsTreeMapProcessing); }
        }

        public long TreeMapCount
        {
            get { return HasTreeMap ? Children?.Count ?? 0 : 0; }
        }

        public bool IsTreeMapProcessing
        {
            get { return ExtrasOrNull?.IsTreeMapProcessing ?? false; }
            set
            {
                if (value != (ExtrasOrNull?.IsTreeMapProcessing ?? false))
                {
                    Extras.IsTreeMapProcessing = value;
                    RaisePropertyChanged(nameof(IsTreeMapProcessing));
                    RaisePropertyChanged(nameof(HasTreeMap));
                    RaisePropertyChanged(nameof(TreeMapCount));
                    UpdateAnalysisApplicationState();
                }
            }
        }

        public bool WasAnalysisCancelled
        {
            get { return ExtrasOrNull?.WasAnalysisCancelled ?? false; }
            set
            {
                if (value != (ExtrasOrNull?.WasAnalysisCancelled ?? false))
                {
                    Extras.WasAnalysisCancelled = value;
                    RaisePropertyChanged(nameof(WasAnalysisCancelled));
                }
            }
        }

        public DateTime? AnalysisCompletedTime
        {
            get { return ExtrasOrNull?.AnalysisCompletedTime; }
            set
            {
                if (value != ExtrasOrNull?.AnalysisCompletedTime)
                {
                    Extras.AnalysisCompletedTime = value;
                    RaisePropertyChanged(nameof(AnalysisCompletedTime));
                }
            }
        }

        private static bool IsFileMatch(FileObject fileObject)
        {
            return fileObject.IsFile;
        }
        private static bool IsAnalyzedFolderMatch(FileObject fileObject)
        {
            // Pass-through wrapper folders are left out of the largest-folder list; otherwise the
            // wrapper would sit next to its own dominant subfolder with almost the same size.
            return fileObject.IsFolder && fileObject.IsFolderAnalyzed && !IsPassThroughFolder(fileObject);
        }

        internal static bool IsPassThroughFolder(FileObject folder)
        {
            // A folder holding almost its whole subtree size in a direct subfolder is a
            // wrapper around real folders, not a meaningful leaf (e.g. a Google Drive root
            // wrapping its content folders): only the real folders in there count.
            long subTreeSize = folder.FolderSizeOnDisk;
            if (subTreeSize <= 0)
                return false;
            var loadedChildren = folder.LoadedChildren;
            if (loadedChildren == null)
                return false;
            foreach (var child in loadedChildren)
            {
                // PassThroughShare is a fraction of the folder's size. For example, with a share
                // of 0.9 and a 100 GB folder, a direct subfolder larger than 90 GB makes the
                // parent a pass-through. A zero or negative size, or children that are not loaded,
                // never count as pass-through.
                if (child.IsFolder && child.FolderSizeOnDisk > subTreeSize * PassThroughShare)
                    return true;
            }
            return false;
        }

        private static bool IsAlwaysTrue(FileObject fileObject)
        {
            return true;
        }

        private void GetAnalysisStats(AnalysisType analysisStats)
        {
            switch (analysisStats)
            {
                case AnalysisType.LargestFiles:
                    {
                        // Each statistic has its own lock, so different statistics can compute in
                        // parallel. The "has" check inside the lock makes a second concurrent
                        // request for the same statistic wait, then skip the work.
                        lock (ProcessLargestFilesLock)
                        {
                            if (!HasLargestFilesStats)
                            {
                                IsLargestFilesStatsProcessing = true;
                                LargestFilesStats = ProcessDirectoryListing(this, IsFileMatch, SharedConfig.UserSettings.MaxLargestItems);
                                // If the listing throws, the processing flag stays set, because no
                                // finally block clears it.
                                IsLargestFilesStatsProcessing = false;
                            }
                        }
                    }
                    break;
                case AnalysisType.LargestFolders:
                    {
                        lock (ProcessLargestFoldersLock)
                        {
                            // Largest folders also requires this folder to be analyzed, because
                            // only analyzed folders qualify as matches.
                            if (!HasLargestFolderStats && IsFolderAnalyzed)
                            {
                                IsLargestFoldersStatsProcessing = true;
                                LargestFolderStats = ProcessDirectoryListing(this, IsAnalyzedFolderMatch, SharedConfig.UserSettings.MaxLargestItems);
                                IsLargestFoldersStatsProcessing = false;
                            }
                        }
                    }
                    break;
                case AnalysisType.FileTypes:
                    {
                        lock (ProcessFileTypeStatsLock)
                        {
                            if (!HasFileTypeStats)
                            {
                                IsFileTypeStatsProcessing = true;
                                FileTypeStats = ProcessFileTypeStats(this);
                                IsFileTypeStatsProcessing = false;
                            }
                        }
                    }
                    break;
                case AnalysisType.FileCategories:
                    {
                        lock (ProcessFileCategoryStatsLock)
                        {
                            if (!HasFileCategoryStats)
                            {
                                IsFileCategoryStatsProcessing = true;
                                FileCategoryStats = ProcessFileCategoryStats(this);
                                IsFileCategoryStatsProcessing = false;
                            }
                        }
                    }
                    break;
                case AnalysisType.UsedSpace:
                    {
                        lock (ProcessUsedSpaceStatsLock)
                        {
                            if (!HasUsedSpaceStats)
                            {
                                IsUsedSpaceStatsProcessing = true;
                                UsedSpaceStats = ProcessUsedSpaceStats(this);
                                IsUsedSpaceStatsProcessing = false;
                            }
                        }
                    }
                    break;
                case AnalysisType.FileAges:
                    {
                        lock (ProcessFileAgeStatsLock)
                        {
                            if (!HasFileAgeStats)
                            {
                                IsFileAgeStatsProcessing = true;
                                FileAgeStats = ProcessFileAgeStats(this);
                                IsFileAgeStatsProcessing = false;
                            }
                        }
                    }
                    break;
                // Duplicates are not computed here; this case only keeps the switch complete.
                case AnalysisType.Duplicates:
                    break;
            }
        }

        public static FileObjectTypeCollection? ProcessFileTypeStats(FileObject folder)
        {
            Logging.Internals.Log?.Debug("ProcessFileTypeStats(): {0}", folder.FullName);

            var slots = new Dictionary<string, int>();
            var fileTypeList = new List<(FileObject ReferenceFile, long SizeOnDisk, long Size, int FileCount)>();

            if (!VisitDescendants(folder, IsAlwaysTrue, file =>
            {
                if (!file.IsFile)
                    return;

                // Big trees have only a handful of distinct extensions, so a plain dictionary
                // lookup keeps the volume walk cheap.
                var ext = file.Extension;
                // The dictionary maps each extension to its index in fileTypeList. The first file
                // seen with an extension becomes that extension's reference file, and the result
                // keeps first-seen order.
                if (slots.TryGetValue(ext, out int slot))
                {
                    var totals = fileTypeList[slot];
                    // Tuples are value types, so the updated totals have to be written back into
                    // the list slot.
                    fileTypeList[slot] = (totals.ReferenceFile, totals.SizeOnDisk + file.SizeOnDisk, totals.Size + file.Size, totals.FileCount + 1);
                }
                else
                {
                    slots[ext] = fileTypeList.Count;
                    fileTypeList.Add((file, file.SizeOnDisk, file.Size, 1));
                }
            }))
                return null;

            var fileObjectTypeCollection = new FileObjectTypeCollection();
            foreach (var slot in fileTypeList)
            {
                var ft = new FileObjectType
                {
                    ReferenceFileObject = slot.ReferenceFile,
                    Extension = slot.ReferenceFile.Extension,
                    ExtensionsSizeOnDisk = slot.SizeOnDisk,
                    ExtensionsSize = slot.Size,
                    ExtensionsFileCount = slot.FileCount
                };
                fileObjectTypeCollection.Add(ft);
            }
            return fileObjectTypeCollection;
        }

        public static List<FileCategoryStats>? ProcessFileCategoryStats(FileObject folder)
        {
            Logging.Internals.Log?.Debug("ProcessFileCategoryStats(): {0}", folder.FullName);

            // Slots are keyed by category and cloud flag together, so the same category shows up
            // as separate tiles for cloud and local files.
            var slots = new Dictionary<(FileCategory.CategoryType? Category, bool IsCloud), int>();
            var categoryList = new List<(FileCategory ReferenceCategory, bool IsCloud, long SizeOnDisk, int FileCount)>();

            var hasCloudFolders = SharedConfig.UserSettings.CloudFolders.HasCloudFolders;
            // The last parent and its cloud flag act as a cache, so consecutive files under the
            // same cloud-checked folder skip the cloud-definition lookup.
            FileObject? lastParent = null;
            bool lastParentIsCloud = false;

            if (!VisitDescendants(folder, IsAlwaysTrue, addFileToCategory))
                return null;

            // The category of each file in the engine's model (by extension, path or name); files
            // in a cloud folder count in a tile of their own.
            void addFileToCategory(FileObject file)
            {
                if (!file.IsFile)
                    return;
                FileCategory category = file.Category;
                if (hasCloudFolders && !ReferenceEquals(lastParent, file.Parent))
                {
                    lastParent = file.Parent;
                    lastParentIsCloud = FileCategory.IsCloudMatch(file.Parent?.FullPath ?? string.Empty, true);
                }
                var slot = ((FileCategory.CategoryType?)category.Category, hasCloudFolders && lastParentIsCloud);
                if (slots.TryGetValue(slot, out int i))
                {
                    var totals = categoryList[i];
                    categoryList[i] = (totals.ReferenceCategory, totals.IsCloud, totals.SizeOnDisk + file.SizeOnDisk, totals.FileCount + 1);
                }
                else
                {
                    slots[slot] = categoryList.Count;
                    categoryList.Add((category, slot.Item2, file.SizeOnDisk, 1));
                }
            }
            // The detection below rests on a category model the engine does not have (cloud and
            // binary categories, Windows locations, file system flags); the block above stands in
            // for it.
#if false
            void addFileToCategory(FileObject file)
            {
                    if (!file.IsFile)
                        return;

                    var extensionCategory = FileCategory.GetFileCategoryOfExtension(file.Extension);
                    var resolveContext = WindowsFileCategory.GetCategoryContextForFileObject(file);
                    var systemLocation = WindowsFileCategory.GetSystemLocationForFileObject(file);
                    // Without configured cloud folders, no file is ever treated as being in a
                    // cloud folder.
                    bool isInCloudFolder = hasCloudFolders
                        ? (lastParent?.IsAncestorOf(file) ?? false
                            ? lastParentIsCloud
                            : CloudFolders.GetCloudFolderDefinitionForLocation(file.OsPath) != null)
                        : false;

                    FileCategory? category = extensionCategory;
                    bool isInCloudSlot = false;
                    var isDetectionCategory = (extensionCategory == null || extensionCategory.CategoryType == FileCategory.CategoryType.Binaries)
                            && (resolveContext != null || systemLocation != null);
                    if (resolveContext != null && resolveContext.IsApplication)
                    {
                        if (resolveContext.IsUserBin)
                        {
                            category = LibEngine.DataStructures.FileCategory.GetFileCategoryOfCategoryType(FileCategory.CategoryType.Applications);
                        }
                        else
                        {
                            category = FileCategory.GetFileCategoryOfCategoryType(file.IsHtmlHelpExe ? FileCategory.CategoryType.Applications : FileCategory.CategoryType.Data);
                        }
                    }
                    else if (resolveContext != null && (!resolveContext.IsUserBin || file.Category.CategoryType == FileCategory.CategoryType.Binaries))
                    {
                        category = FileCategory.GetFileCategoryOfCategoryType(file.Category.CategoryType);
                    }
                    else if (category == null)
                    {
                        category = LibEngine.DataStructures.FileCategory.GetFileCategoryOfExtension(file.Extension);
                        if (category == null || category.CategoryType == FileCategory.CategoryType.Binaries)
                        {
                            category = (systemLocation != null || isInCloudFolder) ? FileCategory.FileCategoryOfFolders : FileCategory.GetUnknownFileCategory();
                        }
                    }

                    // This restores the file's own category when the resolved category is Binaries
                    // but the file is known to be a program, owned by the user bin, or
                    // package-local inside a known user profile.
                    if (category?.CategoryType == FileCategory.CategoryType.Binaries
                        && file.Category.CategoryType != FileCategory.CategoryType.Binaries
                        && (file.Category.CategoryType == FileCategory.CategoryType.Programs
                            || resolveContext?.IsOwningUserBin(file.Category.CategoryType) == true
                            || (resolveContext?.IsPackageLocal(file.Category.CategoryType) == true && file.BelongsToKnownUserProfile())))
                    {
                        category = FileCategory.GetFileCategoryOfCategoryType(file.Category.CategoryType) ?? category;
                    }

                    var snapshotExe = resolveContext?.IsFileHistoryContext == true
                        && (FileCategory.GetFileCategoryOfExtension(file.Extension)?.CategoryType == FileCategory.CategoryType.Programs
                            || (resolveContext.IsPackageLocal(category.CategoryType)
                                && file.BelongsToKnownUserProfile()));
                    if ((resolveContext?.IsUserBin ?? false)
                        && resolveContext!.IsOwningUserBin(category.CategoryType)
                        && !snapshotExe)
                    {
                        category = FileCategory.GetFileCategoryOfCategoryType(category.CategoryType) ?? category;
                    }
                    else if (hasCloudFolders && lastParent?.IsAncestorOf(file) != true)
                    {
                        lastParentIsCloud = CloudFolders.GetCloudFolderDefinitionForLocation(file.OsPath) != null;
                    }
                    if (hasCloudFolders)
                    {
                        isInCloudSlot =
                            file.Category.IsCloudCategory
                            || isInCloudFolder
                            || (lastParentIsCloud && (FileCategory.GetFileCategoryOfExtension(file.Extension)?.IsLikelyCloudFileExtension ?? false));

                        if (isInCloudSlot
                            && (resolveContext != null || !WindowsFileCategory.IsUserDataLocation(file, systemLocation)))
                        {
                            isInCloudSlot =
                                (FileCategory.GetFileCategoryOfExtension(file.Extension)?.IsLikelyCloudFileExtension ?? false)
                                || ((resolveContext != null || systemLocation != null) && file.Category.IsCloudCategory);
                        }
                    }

                    var slot = !isInCloudSlot
                        ? (category?.CategoryType, false)
                        : (file.Category.CategoryType is FileCategory.CategoryType.CloudData or FileCategory.CategoryType.CloudUnknown
                            ? (file.Category.CategoryType is FileCategory.CategoryType.CloudData or FileCategory.CategoryType.CloudUnknown ? file.Category.CategoryType : category?.CategoryType, true)
                            : file.Category.CategoryType is FileCategory.CategoryType.DataUnknown or FileCategory.CategoryType.Unknown
                                ? (FileCategory.CategoryType.CloudUnknown, true)
                                : FileCategory.IsCloudCategory(category?.CategoryType)
                                    ? (category?.CategoryType, true)
                                    : (null, false));

                    // Protected items are still seen by the walk, but they add neither size nor
                    // count to any tile.
                    if (checkProtectedFilesystemObject(file))
                    {
                        // Protected items are not counted in a category tile.
                    }
                    else if (slots.TryGetValue(slot, out int i))
                    {
                        var totals = categoryList[i];
                        categoryList[i] = (totals.ReferenceCategory, totals.IsCloud, totals.SizeOnDisk + file.SizeOnDisk, totals.FileCount + 1);
                    }
                    else
                    {
                        slots[slot] = categoryList.Count;
                        // The first file in a slot sets the tile's reference category. The tile's
                        // cloud flag comes from the slot key.
                        categoryList.Add((category!, slot.Item2, file.SizeOnDisk, 1));
                    }

                    [MethodImpl(MethodImplOptions.AggressiveInlining)]
                    static bool checkProtectedFilesystemObject(FileObject file)
                    {
                        if (file.OsPath.Drive != null && file.OsPath.StartsWith(WindowsVolume.MftFilepathDataMirrorRoot))
                        {
                            return true;
                        }
                        if (FileObject.GetFilesystemEntryFlag(file.Attributes, SystemFlag.ACCESS_DENIED))
                        {
                            return true;
                        }
                        var hasInfo = FileObject.GetFilesystemEntryFlag(file.Attributes, SystemFlag.HAS_INFO);
                        if (!hasInfo)
                            return true;

                        var isDeleted = FileObject.GetFilesystemEntryFlag(file.Attributes, SystemFlag.DELETE_REASON);
                        if (isDeleted)
                            return false;
                        else return false;
                    }
                }
#endif
            return categoryList.Select(x => new FileCategoryStats
            {
                Category = x.ReferenceCategory,
                IsCloud = x.IsCloud,
                SizeOnDisk = x.SizeOnDisk,
                Count = x.FileCount
            }).ToList();
        }

        public static List<UsedSpaceStats>? ProcessUsedSpaceStats(FileObject folder)
        {
            Logging.Internals.Log?.Debug("ProcessUsedSpaceStats(): {0}", folder.FullName);

            var slots = new Dictionary<DateTime, int>();
            var dates = new List<(DateTime CreationDate, FileObject ReferenceFile, long SizeOnDisk, int FileCount)>();

            if (!VisitDescendants(folder, IsAlwaysTrue, file =>
            {
                if (!file.IsFile)
                    return;

                // Files are grouped by calendar day of creation, with the time of day dropped, so
                // all files created on one day share a slot.
                var date = file.CreationDate.Date;
                if (slots.TryGetValue(date, out int slot))
                {
                    var totals = dates[slot];
                    dates[slot] = (totals.CreationDate, totals.ReferenceFile, totals.SizeOnDisk + file.SizeOnDisk, totals.FileCount + 1);
                }
                else
                {
                    slots[date] = dates.Count;
                    dates.Add((file.CreationDate.Date, file, file.SizeOnDisk, 1));
                }
            }))
                return null;

            // Entries are sorted by date in ascending order, so the result reads oldest to newest,
            // no matter what order the walk produced.
            dates.Sort((left, right) => left.CreationDate.CompareTo(right.CreationDate));
            var usedSpaceStatsList = new List<UsedSpaceStats>(dates.Count);
            foreach (var slot in dates)
            {
                var dayStats = new UsedSpaceStats { CreationDate = slot.CreationDate };
                // Each day gets exactly one category entry, taken from the day's first file, and
                // that entry holds the whole day's size and count.
                dayStats.FileCategoryStatsList.Add(new FileCategoryStats
                {
                    Category = slot.ReferenceFile.Category,
                    IsCloud = false,
                    SizeOnDisk = slot.SizeOnDisk,
                    Count = slot.FileCount
                });
                usedSpaceStatsList.Add(dayStats);
            }
            return usedSpaceStatsList;
        }

        public static List<FileAgeStats>? ProcessFileAgeStats(FileObject folder)
        {
            Logging.Internals.Log?.Debug("ProcessFileAgeStats(): {0}", folder.FullName);

            // One reference date is taken for the whole walk and stored on every bucket, so all
            // files are measured against the same instant and the buckets stay consistent even if
            // the walk is long.
            var referenceDate = DateTime.Now;
            var fileAgeStatsList = new List<FileAgeStats>();
            var buckets = new Dictionary<FileAgeBucket, FileAgeStats>();
            // Every bucket is created up front, so the result always lists all buckets in enum
            // order, including the empty ones with a zero count and size.
            foreach (FileAgeBucket bucket in Enum.GetValues<FileAgeBucket>())
            {
                var fileAgeStats = new FileAgeStats { Bucket = bucket, ReferenceDate = referenceDate };
                buckets.Add(bucket, fileAgeStats);
                fileAgeStatsList.Add(fileAgeStats);
            }

            // A null result means the walk found no analyzed folder; callers treat null as "no
            // statistics yet" rather than as an empty result.
            if (!VisitDescendants(folder, IsAlwaysTrue, file =>
            {
                if (!file.IsFile)
                    return;
                // The dictionary index cannot miss, because GetFileAgeBucket only returns enum
                // values and every enum value was added above.
                var fileAgeStats = buckets[GetFileAgeBucket(file.ModifiedDate, referenceDate)];
                fileAgeStats.SizeOnDisk += file.SizeOnDisk;
                fileAgeStats.Count++;
            }))
                return null;
            return fileAgeStatsList;
        }

        internal static FileAgeBucket GetFileAgeBucket(DateTime modifiedDate, DateTime referenceDate)
        { 
            var diffDays = (referenceDate - modifiedDate).TotalDays;
            // Buckets are half-open day ranges measured back from the reference date. For example,
            // a file modified 6.9 days ago falls in Last7Days, one exactly 7 days old falls in
            // Last30Days, and one 400 days old falls in OneToTwoYears. A modified date later than
            // the reference date gives a negative difference and so lands in Last7Days.
            return diffDays < 7 ? FileAgeBucket.Last7Days : diffDays < 30 ? FileAgeBucket.Last30Days : diffDays < 91 ? FileAgeBucket.Last3Months
                : diffDays < 365 ? FileAgeBucket.Last12Months : diffDays < 730 ? FileAgeBucket.OneToTwoYears : diffDays < 1825 ? FileAgeBucket.TwoToFiveYears
                : FileAgeBucket.OverFiveYears;
        }

        /// <summary>
        /// Walks the analyzed subtree collecting the items matching isMatch. With maxItems &gt; 0
        /// only the largest maxItems are kept, using a bounded min-heap instead of materializing
        /// every matching descendant and sorting. The final list is in descending size order.
        /// </summary>
        private static FileObjectCollection? ProcessDirectoryListing(FileObject folder, IsMatch isMatch, int maxItems = 0)
        {
            // Zero or a negative maxItems means no limit, so every matching descendant is returned
            // in walk order, unsorted.
            if (maxItems <= 0)
            {
                // All matching items.
                var all = new List<FileObject>();

                if (!VisitDescendants(folder, isMatch, all.Add))
                    return null;

                return new FileObjectCollection(all);
            }

            // Largest-n: bounded min-heap on the size on disk: root = the smallest
            // collected value, evicted once over maxItems, so at most maxItems+1 items are
            // ever held.
            var smallestFirst = new PriorityQueue<FileObject, long>(maxItems + 1);

            if (!VisitDescendants(folder, isMatch, fileObject => KeepIfLargest(smallestFirst, fileObject, maxItems)))
                return null;

            return new FileObjectCollection(DrainLargest(smallestFirst));
        }

        /// <summary>
        /// Direct children only (volumes and sub roots excluded), largest first when maxItems is set.
        /// </summary>
        private static FileObjectCollection ProcessDirectoryListingCurrentChildrenOnly(FileObject folder, IsMatch isMatch, int maxItems = 0)
        {
            var list = new FileObjectCollection();
            if (folder?.Children != null && folder.HasChildren)
            {
                foreach (var child in folder.Children)
                {
                    if (!child.IsVolume && !child.IsSubRoot && isMatch(child))
                        list.Add(child);
                }
            }
            if (maxItems > 0)
                list = new FileObjectCollection(TakeLargest(list, maxItems));
            return list;
        }

        public static long GetUsedSpaceSize(FileObject folder)
        {
            // Network folder volumes report no used space of their own.
            if (folder.AbstractRootVolume is NetworkFolderVolume)
                return 0;

            // The used space is cached per volume and reported for all folders of that volume.
            // The query runs under the lock, so concurrent askers wait instead of querying twice.
            lock (UsedSpaceSizesLock)
            {
                var volumeId = folder.LogicalDiskVolume;
                // A cached value of zero or less is treated as missing, so a drive that failed to
                // report is queried again on the next call instead of staying at zero.
                if (!UsedSpaceSizes.TryGetValue(volumeId, out long usedSize) || usedSize <= 0)
                {
                    var abstractDriveInfo = new AbstractDriveInfo(folder.AbstractRootVolume);
                    usedSize = abstractDriveInfo.TotalSize - abstractDriveInfo.AvailableFreeSpace;
                    // Only positive results are cached, so a failed or empty query does not hide a
                    // later valid one.
                    if (usedSize > 0)
                        UsedSpaceSizes[volumeId] = usedSize;
                }
                return usedSize;
            }
        }

        #region #reset all statistics #
        public void ResetAllStatistics()
        {
            ResetStatistics();
            // The walk is explicit and stack-based, so a deep folder tree cannot overflow the call
            // stack. Only subfolders are reset; files keep whatever they hold.
            var folders = new Stack<FileObject>(); folders.Push(this);
            while (folders.Count > 0)
            { 
                var folder = folders.Pop();
                if (folder?.HasSubFolders ?? false)
                {
                    if (folder?.SubFolders != null)
                        foreach (var sub in folder.SubFolders)
                        { 
                            sub.ResetStatistics();
                            folders.Push(sub);
                        }
                }
            }
        }

        /// <summary>
        /// Manual subtree rescan: every ancestor snapshot aggregates counts and
        /// top-N lists from this subtree, so they are dropped as well.
        /// </summary>
        internal void ForgetStatisticsAbove()
        {
            // Every ancestor up to the root loses its aggregated stats, because each of them
            // includes numbers from this subtree.
            for (var ancestor = Parent; ancestor != null; ancestor = ancestor.Parent)
                ancestor.ForgetSubtreeStatistics();
        }

        private void ForgetSubtreeStatistics()
        {
            var extras = this.ExtrasOrNull;
            // An item with no extras has no stats to drop, so the check avoids creating extras
            // just to clear them.
            if (extras == null)
                return;
            if (extras.LargestFilesStats != null)
                LargestFilesStats = null;
            if (extras.LargestFolderStats != null)
                LargestFolderStats = null;
            if (extras.FileTypeStats != null)
                FileTypeStats = null;
            if (extras.FileCategoryStats != null)
                FileCategoryStats = null;
            // Used-space stats are kept, because they belong to the volume slot and are keyed by
            // creation date.
            if (extras.FileAgeStats != null)
                FileAgeStats = null;
        }
        #endregion

        // Iterative depth-first walk with no recursion: one shared buffer reused for every
        // LoadedChildren collection (CopyItemsTo takes the collection lock itself).
        // Returns whether any visited folder was analyzed.
        private static bool VisitDescendants(FileObject root, IsMatch isMatch, Action<FileObject> visit)
        {
            bool wasCancelled = false;
            var children = new List<FileObject>();
            var pending = new Stack<FileObject>();
            pending.Push(root);
            while (pending.Count > 0)
            {
                var folder = pending.Pop();
                var notFree = folder.IsFolderAnalyzed;
                // Once any folder on the walk is analyzed, the result is true and stays true, even
                // if later folders are not analyzed.
                wasCancelled |= notFree;
                var loadedChildren = folder.LoadedChildren;
                if (loadedChildren != null)
                {
                    // The one children buffer is refilled for every folder before its loop runs.
                    // The loop only pushes onto the stack and never re-enters this buffer, so
                    // reusing it is sound.
                    loadedChildren.CopyItemsTo(children);
                    foreach (var child in children)
                    {
                        // A folder's direct children are offered to the visitor only when that
                        // folder itself is analyzed, so items under folders that were never
                        // analyzed are never counted. Volumes and sub roots are never visited as
                        // items.
                        if (notFree && !child.IsVolume && !child.IsSubRoot && isMatch(child))
                            visit(child);
                        // The walk descends into analyzed folders and also into sub roots and
                        // volumes, even when they are not analyzed, so their analyzed descendants
                        // are still reached. Remote storages are never entered.
                        if (!child.IsFile && (child.IsFolderAnalyzed || child.IsSubRoot || child.IsVolume))
                        {
                            if (!child.IsRemoteStorages && child.IsTreeSubFolderCandidate)
                                pending.Push(child);
                        }
                    }
                }
            }
            return wasCancelled;
        }

        private static List<FileObject> TakeLargest(IEnumerable<FileObject> fileObjects, int count)
        {
            var smallestFirst = new PriorityQueue<FileObject, long>(count + 1);
            foreach (var fileObject in fileObjects)
                KeepIfLargest(smallestFirst, fileObject, count);
            return DrainLargest(smallestFirst);
        }

        // Bounded largest-first heap: SizeOnDisk is read once here (single source), the root is
        // the smallest collected value, evicting past count keeps at most count+1 entries in memory
        private static void KeepIfLargest(PriorityQueue<FileObject, long> smallestFirst, FileObject fileObject, int count)
        {
            // The size is read once, when the item is enqueued, so a size that changes later does
            // not reorder the heap.
            smallestFirst.Enqueue(fileObject, fileObject.SizeOnDisk);
            // The smallest entry is evicted as soon as the heap exceeds count. For example, with
            // count 3 and sizes 5, 9, 2 and 7, the 2 is dropped after the fourth insert, leaving
            // 5, 7 and 9.
            if (smallestFirst.Count > count)
                smallestFirst.Dequeue();
        }
    }
}
