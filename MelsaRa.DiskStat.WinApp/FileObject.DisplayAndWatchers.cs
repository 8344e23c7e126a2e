/*
 * Keeps the in-memory tree of FileObject nodes in step with drives, disk images and changes on
 * disk, and supplies the values the UI binds to. Drive refresh compares the current valid volumes
 * with AllDrives, adds new or changed volumes and removes missing ones. Disk-image volumes are
 * grouped under per-image sub-roots inside LoadedImages, tracked in two dictionaries that map
 * image path to node and node back to path. Display properties compute sizes, scan progress,
 * visibility flags, sort keys, and icons and thumbnails held through weak references.
 * FileSystemWatcher events are marshalled to the WPF dispatcher, where they edit the tree, adjust
 * the totals of analyzed ancestors and raise the static FileChanged event.
 */
using System.IO;
using MelsaRa.Shared.FileSystem;
using MelsaRa.DiskCommander.LibEngine;
using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.Shared.Lib.Base;
using MelsaRa.Shared.Lib.Base.FileEx;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.UI.Converter;
using MelsaRa.Shared.Lib.UI.MVVM;
using MelsaRa.DiskStat.WinApp.Logic;
using MelsaRa.Shared.Lib.UI.Support;
using System;
using NativeMethods = MelsaRa.DiskStat.WinApp.Main.NativeMethods;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Application = System.Windows.Application;
using MelsaRa.DiskStat.WinApp.Helpers;
using OxyPlot.Series;
using FileChangeEventArgs = MelsaRa.DiskStat.WinApp.ViewModels.FileChangeEventArgs;

namespace MelsaRa.DiskStat.WinApp
{
    public partial class FileObject : ObservableObject
    {
        #region members and properties

        /// <summary>
        /// Gets or creates the file-subroot for a disk image, within the LoadedImages container.
        /// Each disk image gets its own file-subroot so that file size analysis can run independently.
        /// </summary>
        private static FileObject GetOrCreateDiskImageFileSubRoot(AbstractVolume diskImageVolume)
        {
            // If LoadedImages is null, null is returned. If the image has no database path, the
            // volume is attached directly to LoadedImages instead of to a per-image sub-root.
            if (LoadedImages == null)
                return LoadedImages;

            // The database path is the key in both lookup dictionaries, so two volumes from the
            // same image file share one sub-root.
            var diskImagePath = diskImageVolume.DatabasePath;
            if (string.IsNullOrEmpty(diskImagePath))
                return LoadedImages;

            // Check if we already have a file-subroot for this disk image
            if (LoadedImageFileSubRoots.TryGetValue(diskImagePath, out var existingSubRoot))
                return existingSubRoot;

            // Create a new file-subroot for this disk image
            var diskImageFileName = System.IO.Path.GetFileName(diskImagePath);
            FileObject newSubRoot;
            // If the volume has a parent object, that parent is wrapped as the sub-root. Otherwise
            // a synthetic entry of type LoadedImagesFileObject is created, named after the image
            // file.
            if (diskImageVolume.Parent != null)
            {
                newSubRoot = new FileObject(diskImageVolume.Parent, LoadedImages);
            }
            else
            {
                newSubRoot = new FileObject(new AbstractFile(AbstractObjectType.LoadedImagesFileObject, LoadedImages.AbstractObject)
                {
                    Name = diskImageFileName,
                }, LoadedImages);
            }
            // The sub-root always starts with an empty collection, so the volume added later has a
            // place to go and HasChildren-based cleanup in RemoveVolume can detect when it empties
            // again.
            newSubRoot._Children = new FileObjectCollection();

            // Ensure LoadedImages has a children collection
            if (!LoadedImages.HasChildren)
                LoadedImages._Children = new FileObjectCollection();

            // Find insertion position to maintain alphabetical order
            var insertionIndex = 0;
            if (LoadedImages.Children != null)
            {
                foreach (var child in LoadedImages.Children)
                {
                    // This finds the first child whose name sorts after the new one, ignoring
                    // case. For example, with children "alpha.vhd" and "delta.vhd", adding
                    // "beta.vhd" counts past "alpha" and stops at "delta", so it is inserted at
                    // index 1.
                    if (string.Compare(child.Name, diskImageFileName, StringComparison.OrdinalIgnoreCase) > 0)
                        break;
                    insertionIndex++;
                }
            }

            LoadedImages.InsertChild(insertionIndex, newSubRoot);
            // Parents are refreshed before change notification, so bound views see consistent
            // child lists when they re-read Children.
            LoadedImages.UpdateAllParents();
            LoadedImages.RaisePropertiesChanged();

            // The forward and reverse maps must stay paired. RemoveVolume uses the reverse map to
            // find the key to delete when a sub-root empties.
            LoadedImageFileSubRoots[diskImagePath] = newSubRoot;
            LoadedImageFileSubRootsReverse[newSubRoot] = diskImagePath;
            return newSubRoot;
        }

        /// <summary>
        /// Detaches this volume from its parent and from AllDrives. For a disk image whose
        /// per-image sub-root is left with no children, the sub-root and its dictionary entries are
        /// dropped as well.
        /// </summary>
        public void RemoveVolume() 
        {
            if (Parent != null)
            {
                // The parent is captured first, so the emptiness check below still refers to the
                // node this volume was removed from.
                var parent = Parent;
                Parent.RemoveChild(this);
                Parent.UpdateAllParents();

                // For disk images: if the file-subroot is now empty, clean up it and its tracking
                if (IsDiskImage && parent != LoadedImages && parent.Parent == LoadedImages && !parent.HasChildren)
                {
                    // A sub-root missing from the reverse map is still removed from LoadedImages.
                    // Only the dictionary cleanup is skipped.
                    if (LoadedImageFileSubRootsReverse.TryGetValue(parent, out var imagePath))
                    {
                        LoadedImageFileSubRoots.Remove(imagePath);
                        LoadedImageFileSubRootsReverse.Remove(parent);
                    }
                    LoadedImages?.RemoveChild(parent);
                    LoadedImages?.UpdateAllParents();
                    LoadedImages?.RaisePropertiesChanged();
                }
            }
            AllDrives.Remove(this);
        }

        /// <summary>
        /// Recomputes the filtered child list on this node and then on every ancestor up to the
        /// root.
        /// </summary>
        private void UpdateAllParents()
        {
            UpdateChildrenWithoutSubRoots();
            Parent?.UpdateAllParents();
        }

        /// <summary>
        /// Reconciles AllDrives with the freshly read ValidDrives. It returns true when a removed
        /// drive contained the selected folder, so the caller knows the selection is gone.
        /// </summary>
        public static bool RefreshDrives(FileObject selectedFolder)
        {
            var ret = false;

            InitValidDrives();

            // This starts as a copy of every known drive. Drives still present and unchanged are
            // taken out of the list, so whatever remains afterwards no longer exists and is
            // removed at the end.
            var allRealDrives = new List<FileObject>();
            allRealDrives.AddRange(AllDrives);

            if (ValidDrives != null)
            {
                foreach (var abstractVolume in ValidDrives)
                {

                    var insertDrive = true;
                    foreach (var drive in AllDrives)
                    {
                        // A matching device with the same ready state is kept as is. One whose
                        // ready state changed, for example media inserted into a drive that was
                        // not ready, is removed and then added again through AddVolume because
                        // insertDrive stays true.
                        if (abstractVolume.IsSameDevice(drive?.AbstractVolume))
                        {
                            if (abstractVolume.IsReady == drive?.AbstractVolume?.IsReady)
                            {
                                insertDrive = false;
                                allRealDrives.Remove(drive);
                            }
                            else
                            {
                                if (selectedFolder.IsSameOrChildOf(drive))
                                    ret = true;
                                drive?.RemoveVolume();
                            }
                            // Breaking right after a match matters, because RemoveVolume removes
                            // the drive from AllDrives, which is the collection being enumerated.
                            break;
                        }
                    }

                    if (insertDrive)
                        AddVolume(abstractVolume);
                }
            }

            // Every drive left here matched no valid volume, or matched one whose ready state
            // changed.
            foreach (var drive in allRealDrives)
            {
                if (selectedFolder.IsSameOrChildOf(drive))
                    ret = true;
                drive.RemoveVolume();
            }

            return ret;
        }

        #endregion

        #region Details

        /// <summary>
        /// For virtual objects the parent path gets a volume ID prefix, so items from different
        /// snapshots or images with the same path can be told apart. Real objects return the plain
        /// parent path, or "" when there is no object.
        /// </summary>
        public string OriginalPath
        {
            get
            {
                var path = AbstractObject?.ParentPath ?? "";
                if (AbstractObject?.IsVirtual == true)
                    path = AbstractVolumeID + path;
                return path;
            }
        }

        /// <summary>
        /// The progress column shows for volumes, files and sub-roots, and also for folders once
        /// they have a fill grade of 0 or more, are scanning, or have been analyzed.
        /// </summary>
        public bool IsProgressVisible => IsVolume || IsFile || IsSubRoot || FillGradeValue >= 0 || IsScanInProgress || IsFolderAnalyzed;
        /// <summary>
        /// For folders, these flags depend on whether the lazily computed backing fields have been
        /// filled. They stay hidden until an analysis stores a value.
        /// </summary>
        public bool IsSizeOnDiskVisible => IsFile || _FolderSizeOnDisk != null;
        public bool IsSizeVisible => IsFile || _FolderSize != null;
        public bool IsFolderCountVisible => _FolderCount != null && !IsFile;
        public bool IsFileCountVisible => _FileCount != null && !IsFile;

        /// <summary>
        /// Computes the percentage of used drive space already covered by scanned data. A group
        /// sub-root (other than the computer) sums over its children that are scanning or
        /// scheduled. A volume sums the SizeOnDisk of its direct children.
        /// </summary>
        private void UpdateScanProgressValue()
        {
            var isScanning = false;
            long scannedSize = 0;
            long driveUsedSpace = 0;

            if (IsSubRoot && !IsComputer && Children != null)
            {
                // Accumulate from all scanning drives
                foreach (var drive in Children)
                {
                    if (drive.IsScanRunningOrScheduled)
                    {
                        scannedSize += drive.SizeOnDisk;
                        driveUsedSpace += drive.DriveUsedSpace;
                        isScanning = true;
                    }
                }
            }
            else if (IsVolume)
            {
                isScanning = IsScanRunningOrScheduled;
                if (isScanning)
                {
                    driveUsedSpace = DriveUsedSpace;
                    // Sum SizeOnDisk of scanned children
                    if (Children != null)
                    {
                        foreach (var child in Children)
                        {
                            scannedSize += child.SizeOnDisk;
                        }
                    }
                }
            }

            if (isScanning && driveUsedSpace != 0)
            {
                // For example, 30 GB scanned on a drive with 120 GB used gives 25. The value is
                // not capped, so it can pass 100 if scanned data exceeds the reported used space.
                ScanProgressValue = (double)(scannedSize * 100) / driveUsedSpace;
            }
            else if (!isScanning)
            {
                ScanProgressValue = 0;
            }
        }

        /// <summary>
        /// Rounds to a whole percent, so 99.6 shows as "100%". Any value of 0 or below shows as
        /// "0%".
        /// </summary>
        public string ScanProgressValueText => $"{(ScanProgressValue > 0 ? (int)Math.Round(ScanProgressValue) : 0)}%";
        /// <summary>
        /// These four flags choose the status shown for a volume. Running, scheduled and cancelled
        /// states come from the tracker and need a value below 100, while finished needs exactly
        /// 100.
        /// </summary>
        public bool IsScanProgressValueVisible => IsVolume && (ScanProgressValue >= 0 && ScanProgressValue < 100) && (LocalScanTracker?.IsRunning ?? false);
        public bool IsScanStatusFinishedVisible => IsVolume && ScanProgressValue == 100;
        public bool IsScanStatusScheduledVisible => IsVolume && (ScanProgressValue < 100) && (LocalScanTracker?.IsScheduled ?? false);
        public bool IsScanStatusCancelledVisible => IsVolume && (ScanProgressValue < 100) && (LocalScanTracker?.IsCancelled ?? false);

        /// <summary>
        /// A sub-root reports the sum over its children, recursively. Any other node asks the drive
        /// info of its root volume. Any exception, such as a drive that is not ready, yields 0.
        /// </summary>
        public long DriveTotalSize
        {
            get
            {
                if (IsSubRoot)
                {
                    var allSize = 0L;
                    if (Children != null)
                    {
                        foreach (var child in Children)
                        {
                            allSize += child.DriveTotalSize;
                        }
                    }
                    return allSize;
                }
                else
                {
                    try
                    {
                        return new AbstractDriveInfo(AbstractRootVolume).TotalSize;
                    }
                    catch
                    {
                        return 0;
                    }
                }
            }
        }
        /// <summary>
        /// Uses the same summing and 0-on-exception rule as DriveTotalSize, but for free space
        /// available to the user.
        /// </summary>
        public long DriveAvailableFreeSpace
        {
            get
            {
                if (IsSubRoot)
                {
                    var allSize = 0L;
                    if (Children != null)
                    {
                        foreach (var child in Children)
                        {
                            allSize += child.DriveAvailableFreeSpace;
                        }
                    }
                    return allSize;
                }

                try
                {
                    return new AbstractDriveInfo(AbstractRootVolume).AvailableFreeSpace;
                }
                catch
                {
                    return 0;
                }
            }
        }
        /// <summary>
        /// Each read queries total size and free space separately, so every access goes back to the
        /// drive info.
        /// </summary>
        public long DriveUsedSpace => DriveTotalSize - DriveAvailableFreeSpace;

        private void RaiseIsScanInProgressPropertyChanges()
        {
            RaisePropertyChanged(nameof(IsScanInProgress));
            RaisePropertyChanged(nameof(IsProgressVisible));
        }

        /// <summary>
        /// Changes are notified on the UI thread. The call is immediate when already on the
        /// dispatcher thread and queued otherwise. Nothing is raised once the dispatcher has begun
        /// shutting down.
        /// </summary>
        public bool IsScanInProgress
        {
            get => _IsScanInProgress;
            set
            {
                if (value != _IsScanInProgress)
                {
                    _IsScanInProgress = value;
                    var disp = Application.Current?.Dispatcher;
                    if (disp != null && !disp.HasShutdownStarted)
                    {
                        // CheckAccess() returns true if we're already on the dispatcher thread
                        if (disp.CheckAccess())
                        {
                            RaiseIsScanInProgressPropertyChanges();
                        }
                        else
                        {
                            disp.BeginInvoke(new Action(RaiseIsScanInProgressPropertyChanges));
                        }
                    }
                    // Only true is pushed upward. Each ancestor's setter continues only when its
                    // own value changes, so the walk stops at the first ancestor already marked.
                    // Clearing the flag never clears parents.
                    if (_IsScanInProgress && Parent != null)
                    {
                        Parent.IsScanInProgress = true;
                    }
                }
            }
        }

        /// <summary>
        /// Full refresh for structural changes, such as children, analysis state and tree map,
        /// followed by the size and count refresh below.
        /// </summary>
        public void RaisePropertiesChanged()
        {
            RaisePropertyChanged(nameof(Children));
            RaisePropertyChanged(nameof(ChildrenWithoutSubRoots));
            RaisePropertyChanged(nameof (SubFolders));
            RaisePropertyChanged(nameof(IsFolderAnalyzed));
            RaisePropertyChanged(nameof(IsAnalyzed));
            RaisePropertyChanged(nameof(HasTreeMap));
            RaisePropertyChanged(nameof(TreeMapCount));
            RaisePropertyChanged(nameof(IsTreeMapProcessing));
            RaisePropertiesChangedAfterAnalysis();
        }

        /// <summary>
        /// Raises the size, count and visibility properties that change once an analysis result is
        /// stored, then requests a progress bar update, which may be throttled.
        /// </summary>
        public void RaisePropertiesChangedAfterAnalysis()
        {
            RaisePropertyChanged(nameof(Size));
            RaisePropertyChanged(nameof(SizeOnDisk));
            RaisePropertyChanged(nameof(FileCount));
            RaisePropertyChanged(nameof(FolderCount));
            RaisePropertyChanged(nameof(FolderSize));
            RaisePropertyChanged(nameof(FolderSizeOnDisk));
            RaisePropertyChanged(nameof(IsAccessible));
            RaisePropertyChanged(nameof(IsHidden));
            RaisePropertyChanged(nameof(IsSizeVisible));
            RaisePropertyChanged(nameof(IsSizeOnDiskVisible));
            RaisePropertyChanged(nameof(IsFolderCountVisible));
            RaisePropertyChanged(nameof(IsFileCountVisible));
            UpdateProgressBar();
        }

        public void RaisePropertiesChangedProgress()
        {
            RaisePropertyChanged(nameof(IsProgressVisible));
            RaisePropertyChanged(nameof(IsScanInProgress));
            RaisePropertyChanged(nameof(FillGradeValue));
            RaisePropertyChanged(nameof(ScanProgressValue));
            RaisePropertyChanged(nameof(ScanProgressValueText));
        }

        /// <summary>
        /// Level is the leading digit of the sort keys below. Local drives (0) come before network
        /// drives (1), then snapshots and images (2), then other groups (3). Among ordinary items,
        /// folders (0) sort before files (1), with anything else after them (2).
        /// </summary>
        public int Level
        {
            get
            {
                if(IsSubRoot)
                {
                    if (IsLocalDrives)
                        return 0;
                    if (IsNetworkDrives)
                        return 1;
                    if (IsLoadedSnapshots || IsLoadedImages)
                        return 2;
                    return 3;
                }
                if(IsFile)
                    return 1;
                return IsFolder ? 0 : 2;
            }
        }

        /// <summary>
        /// Clears every cached image and the image-file flag, so the next get recomputes them, for
        /// example after a rename changes the extension.
        /// </summary>
        private void ResetIconPath()
        {
            _IconPathRef = null;
            _IconPathExtraLargeRef = null;
            _IconPathJumboRef = null;
            _ThumbnailSmallRef = null;
            _ThumbnailMediumRef = null;
            _ThumbnailLargeRef = null;
            _IsImageFile = null;
        }

        /// <summary>
        /// The cached icon is held only through a weak reference, so the image can be garbage
        /// collected and is rebuilt on the next read. A null result is never cached and is looked
        /// up again each time.
        /// </summary>
        public System.Windows.Media.ImageSource IconPath
        {
            get
            {
                if (_IconPathRef != null && _IconPathRef.TryGetTarget(out var cached))
                    return cached;

                System.Windows.Media.ImageSource icon = null;
                if (IsComputer)
                    icon = IconHelper.GetComputerIcon();
                else if (IsLocalDrives || IsLoadedSnapshots || IsLoadedImages || IsDiskImageContainerFile)
                    icon = IconHelper.GetDefaultDriveIcon();
                else if (IsNetworkDrives)
                    icon = IconHelper.GetNetworkIcon();
                else if (IsVirtual || IsDiskImage || IsDiskBackup)
                {
                    if (IsVolume)
                        icon = IconHelper.GetDefaultDriveIcon();
                    else if (IsFolder)
                        icon = IconHelper.GetDefaultFolderIcon();
                    else if (IsFile)
                        icon = IconHelper.GetDefaultFileIcon();
                }
                else if (IsFile)
                {
                    icon = IconHelper.FindIconForFilename(FullName, DiskStat.WinApp.Helpers.IconReader.IconSize.Small) ?? IconHelper.GetDefaultFileIcon();
                }
                else if (IsFolder)
                {
                    // The reparse flag passed is true only for reparse points that the
                    // cloud-folder setting does not classify as cloud objects.
                    icon = IconHelper.FindIconForFolder(FullName, DiskStat.WinApp.Helpers.IconReader.IconSize.Small,
                        IsReparsePoint && !SharedConfig.UserSettings.CloudFolders.IsCloudObject(FullName, IsFolder)) ?? IconHelper.GetDefaultFolderIcon();
                }

                if (icon != null)
                    _IconPathRef = new WeakReference<System.Windows.Media.ImageSource>(icon);
                return icon;
            }
        }

        public System.Windows.Media.ImageSource IconPathExtraLarge
        {
            get
            {
                if (_IconPathExtraLargeRef != null && _IconPathExtraLargeRef.TryGetTarget(out var cached))
                    return cached;

                System.Windows.Media.ImageSource icon = null;
                // Group nodes and virtual items have no larger shell icon, so they reuse the small
                // icon. Files and folders fall back to it when no extra-large icon is found.
                if (IsComputer || IsLocalDrives || IsLoadedSnapshots || IsLoadedImages || IsDiskImageContainerFile || IsNetworkDrives || IsVirtual || IsDiskImage || IsDiskBackup)
                {
                    icon = IconPath;
                }
                else if (IsFile)
                {
                    icon = IconHelperEx.FindExtraLargeIconForFile(FullName) ?? IconPath;
                }
                else if (IsFolder)
                {
                    icon = IconHelperEx.FindExtraLargeIconForFolder(FullName) ?? IconPath;
                }

                if (icon != null)
                    _IconPathExtraLargeRef = new WeakReference<System.Windows.Media.ImageSource>(icon);
                return icon;
            }
        }

        public System.Windows.Media.ImageSource IconPathJumbo
        {
            get
            {
                if (_IconPathJumboRef != null && _IconPathJumboRef.TryGetTarget(out var cached))
                    return cached;

                System.Windows.Media.ImageSource icon = null;
                // Uses the same scheme one size up: falls back to the extra-large icon, which
                // itself may fall back to the small one.
                if (IsComputer || IsLocalDrives || IsLoadedSnapshots || IsLoadedImages || IsDiskImageContainerFile || IsNetworkDrives || IsVirtual || IsDiskImage || IsDiskBackup)
                {
                    icon = IconPathExtraLarge;
                }
                else if (IsFile)
                {
                    icon = IconHelperEx.FindJumboIconForFile(FullName) ?? IconPathExtraLarge;
                }
                else if (IsFolder)
                {
                    icon = IconHelperEx.FindJumboIconForFolder(FullName) ?? IconPathExtraLarge;
                }

                if (icon != null)
                    _IconPathJumboRef = new WeakReference<System.Windows.Media.ImageSource>(icon);
                return icon;
            }
        }

        /// <summary>
        /// The result is cached in a nullable field on first read, so the file system check runs
        /// once per reset. Virtual, image and backup entries never count as image files.
        /// </summary>
        public bool IsImageFile => _IsImageFile ?? (bool)(_IsImageFile = IsFile && !IsVirtual && !IsDiskImage && !IsDiskBackup && ThumbnailHelper.IsImageFile(FullName));

        /// <summary>
        /// A real thumbnail is produced only for image files when previews are enabled. Otherwise,
        /// or if it fails, the extra-large icon is used.
        /// </summary>
        public System.Windows.Media.ImageSource ThumbnailSmall
        {
            get
            {
                if (_ThumbnailSmallRef != null && _ThumbnailSmallRef.TryGetTarget(out var cached))
                    return cached;

                System.Windows.Media.ImageSource thumbnail = null;
                if (IsImageFile && SharedConfig.UserSettings.ShowThumbnailPreviews)
                    thumbnail = ThumbnailHelper.GetThumbnail(FullName, ThumbnailHelper.ThumbnailSize.Small);

                thumbnail ??= IconPathExtraLarge;
                if (thumbnail != null)
                    _ThumbnailSmallRef = new WeakReference<System.Windows.Media.ImageSource>(thumbnail);
                return thumbnail;
            }
        }

        public System.Windows.Media.ImageSource ThumbnailMedium
        {
            get
            {
                if (_ThumbnailMediumRef != null && _ThumbnailMediumRef.TryGetTarget(out var cached))
                    return cached;

                System.Windows.Media.ImageSource thumbnail = null;
                if (IsImageFile && SharedConfig.UserSettings.ShowThumbnailPreviews)
                    thumbnail = ThumbnailHelper.GetThumbnail(FullName, ThumbnailHelper.ThumbnailSize.Medium);

                thumbnail ??= IconPathExtraLarge;
                if (thumbnail != null)
                    _ThumbnailMediumRef = new WeakReference<System.Windows.Media.ImageSource>(thumbnail);
                return thumbnail;
            }
        }

        public System.Windows.Media.ImageSource ThumbnailLarge
        {
            get
            {
                if (_ThumbnailLargeRef != null && _ThumbnailLargeRef.TryGetTarget(out var cached))
                    return cached;

                System.Windows.Media.ImageSource thumbnail = null;
                if (IsImageFile && SharedConfig.UserSettings.ShowThumbnailPreviews)
                    thumbnail = ThumbnailHelper.GetThumbnail(FullName, ThumbnailHelper.ThumbnailSize.Large);

                // The large thumbnail falls back to the jumbo icon rather than the extra-large one
                // used by the smaller sizes.
                thumbnail ??= IconPathJumbo;
                if (thumbnail != null)
                    _ThumbnailLargeRef = new WeakReference<System.Windows.Media.ImageSource>(thumbnail);
                return thumbnail;
            }
        }

        /// <summary>
        /// The type description is cached per extension key. The shell is queried only on a cache
        /// miss, using the extension with normal attributes, so no file needs to exist.
        /// </summary>
        public static string GetFileTypeName(FileObject name)
        {
            return DiskStat.WinApp.Helpers.IconCache.GetOrAddFileTypeName(
                DiskStat.WinApp.Helpers.IconCache.CreateFileTypeNameKey(name.Extension),
                () =>
                {
                    var info = new NativeMethods.Shfileinfo();
                    const uint flags = (uint)NativeMethods.SHGetFileInfoConstants.SHGFI_TYPENAME |
                                       (uint)NativeMethods.SHGetFileInfoConstants.SHGFI_USEFILEATTRIBUTES;
                    NativeMethods.SHGetFileInfo(name.Extension, NativeMethods.FILE_ATTRIBUTE_NORMAL, ref info,
                        (uint)System.Runtime.InteropServices.Marshal.SizeOf(info), flags);
                    return info.szTypeName;
                });
        }

        /// <summary>
        /// Each key puts Level first, so plain string sorting groups by kind before name. The name
        /// key and the volume key differ only in whether name or volume comes first.
        /// </summary>
        public string VolumeNameForSorting => $"{Level}{LogicalDiskVolume}{Name}";
        public string NameForSorting => $"{Level}{Name}{LogicalDiskVolume}";
        public string TypeForSorting => $"{Level}{FileTypeName}";
        /// <summary>
        /// Marked items get "1" and others "0", so sorting ascending puts unmarked items first and
        /// then orders each group by name.
        /// </summary>
        public string MarkedForSorting => $"{(Marked ?? false ? "1" : "0")}{NameForSorting}";

        public bool IsCategoryWithFileTypeVisible => SharedConfig.UserSettings.ShowCategoriesWithFileTypes;

        /// <summary>
        /// Notifies only this node and its direct children. Deeper descendants are not reached by
        /// this call.
        /// </summary>
        public void UpdateCategoryWithFileTypeVisibility()
        {
            RaisePropertyChanged("IsCategoryWithFileTypeVisible");
            if (Children != null)
            {
                foreach (var child in Children)
                {
                    child?.RaisePropertyChanged("IsCategoryWithFileTypeVisible");
                }
            }
        }

        #endregion


        #region event handler

        /// <summary>
        /// Without throttling, the update runs at once on the calling node.
        /// </summary>
        public void UpdateProgressBar()
        {
            // With throttling on, one shared static throttler coalesces requests from every node.
            // Each requesting node is queued, and the throttled run updates every queued node.
            if (Configuration.ResponsivenessConfig.IsThrottlingEnabled)
            {
                // The set removes duplicates, so a node that asks many times within one interval
                // is updated once. The lock guards against requests from several threads.
                lock (_pendingProgressUpdates)
                    _pendingProgressUpdates.Add(this);
                // The throttler is created on first use and shared by all nodes. After
                // CleanupProgressUpdateThrottler, the next request creates it again.
                if (_progressUpdateThrottler == null)
                {
                    _progressUpdateThrottler = new Logic.UIUpdateThrottler(
                        () => RunPendingProgressUpdates(),
                        Configuration.ResponsivenessConfig.GetUIUpdateInterval());
                }
                _progressUpdateThrottler.RequestUpdate();
            }
            else
            {
                PerformProgressUpdate();
            }
        }

        private static readonly HashSet<FileObject> _pendingProgressUpdates = new HashSet<FileObject>();

        /// <summary>
        /// Takes a snapshot and clears the set under the lock, so nodes queued while the snapshot
        /// is processed wait for the next throttled run instead of being lost.
        /// </summary>
        private static void RunPendingProgressUpdates()
        {
            FileObject[] pending;
            lock (_pendingProgressUpdates)
            {
                pending = _pendingProgressUpdates.ToArray();
                _pendingProgressUpdates.Clear();
            }
            foreach (var node in pending)
                node.PerformProgressUpdate();
        }

        /// <summary>
        /// A change on a volume is passed up to its group sub-root. When throttled, the parent is
        /// queued anew and updated in a later run.
        /// </summary>
        private void PerformProgressUpdate()
        {
            RaisePropertiesChangedProgress();
            if (Parent?.IsSubRoot == true)
                Parent.UpdateProgressBar();
        }

        /// <summary>
        /// Walks the whole tree depth first with an explicit stack, starting from Root, and
        /// re-raises FillGradeValue on every child. Only folders are pushed, so files are notified
        /// but not descended into. Root itself is not notified.
        /// </summary>
        public static void RefreshView()
        {
            if (Root == null)
                return;
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
            {
                using (new WaitCursor())
                {
                    var stack = new Stack<FileObject>(new[] { Root });

                    while (stack.Any())
                    {
                        var node = stack.Pop();
                        if (node?.HasChildren == true && node._Children != null)
                        {
                            foreach (var fileObject in node._Children)
                            {
                                fileObject.RaisePropertyChanged("FillGradeValue");
                                if (fileObject.IsFolder)
                                    stack.Push(fileObject);
                            }
                        }
                    }
                }
            }));
        }

        /// <summary>
        /// Cleans up the progress update throttler resources.
        /// </summary>
        public static void CleanupProgressUpdateThrottler()
        {
            _progressUpdateThrottler?.Dispose();
            _progressUpdateThrottler = null;
        }

        /// <summary>
        /// Returns "" for non-virtual objects. The ID is zero-padded to as many digits as the
        /// largest ID. For example, if MaxID is 120 the format is "D3" and ID 7 gives "[007]". With
        /// no root volume the result is "[]".
        /// </summary>
        private string AbstractVolumeID
        {
            get
            {
                if (!IsVirtual)
                    return "";
                var nullFormat = string.Format("D{0}", AbstractVolumes.MaxID.ToString().Length);
                return string.Format("[{0}]", AbstractRootVolume?.ID.ToString(nullFormat));
            }
        }

        #endregion

        #region File worker

        /// <summary>
        /// A static event, so it is raised with a null sender. Listeners receive every add, delete,
        /// change and rename seen by any watcher.
        /// </summary>
        public static event EventHandler<FileChangeEventArgs> FileChanged;

        /// <summary>
        /// Starts one watcher per normalized directory. The trailing separator is added first, so
        /// "C:\data" and "C:\data\" map to the same key and a second call for the same folder is a
        /// no-op.
        /// </summary>
        private void FileWatcher_Create(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path))
                    return;
                path = path.AddMissingDirectorySeparator();
                if (path == null)
                    return;
                if (FileWatcherList.ContainsKey(path))
                    return;

                Internals.Log?.Debug($"FileWatcher_Create for '{path}'");

                // With IncludeSubdirectories, one watcher on a drive root covers the whole
                // subtree. Name, directory, last-write and last-access changes are reported.
                FileWatcherList[path] = new FileSystemWatcher
                {
                    Path = path,
                    IncludeSubdirectories = true,
                    NotifyFilter = NotifyFilters.FileName
                                   | NotifyFilters.DirectoryName
                                   | NotifyFilters.LastWrite
                                   | NotifyFilters.LastAccess
                };

                // Changed, Created and Deleted share one handler that branches on ChangeType.
                // Renamed needs its own handler because it carries the old path. Events are
                // enabled only after all handlers are attached.
                FileWatcherList[path].Changed += FileWatcher_OnChanged;
                FileWatcherList[path].Created += FileWatcher_OnChanged;
                FileWatcherList[path].Deleted += FileWatcher_OnChanged;
                FileWatcherList[path].Renamed += FileWatcher_OnRenamed;
                FileWatcherList[path].EnableRaisingEvents = true;
            }
            catch
            {
                // ignored
            }
        }

        #region modification

        /// <summary>
        /// Takes this node out of the tree and adjusts the parent's counters. Sizes are subtracted
        /// from analyzed ancestors before detaching, while the parent chain can still be reached
        /// through Parent.
        /// </summary>
        public void Remove()
        {
            if (Parent == null)
                return;
            UpdateLengthOfAllAnalyzedParents(-SizeOnDisk, -Size);
            Parent.RemoveChild(this);
            // Counts are decremented only when the parent was analyzed and the count is positive,
            // so an unanalyzed folder never gets a count it did not compute.
            if (IsFile && Parent.FileCount > 0 && Parent.IsFolderAnalyzed)
                Parent.FileCount--;
            else if (IsFolderVolumeSubRoot && Parent.FolderCount > 0 && Parent.IsFolderAnalyzed)
                Parent.FolderCount--;
            if (Marked == true)
                Marked = false;
        }

        /// <summary>
        /// A delete event for an object just marked as renamed only clears the mark and leaves the
        /// node in place. Returns true only when a node was actually removed.
        /// </summary>
        private bool _FileDeleted(string fullPath)
        {
            var fileObj = FindFileObject(fullPath);
            if (fileObj != null)
            {
                if (fileObj.WasFileObjectRenamed)
                {
                    fileObj.WasFileObjectRenamed = false;
                }
                else
                {
                    fileObj.Remove();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Finds the parent node of a created path. An existing file maps to its directory and an
        /// existing directory maps to its parent. If the path no longer exists, it is passed to
        /// FindParentFileObject unchanged.
        /// </summary>
        private bool _FileCreated(string fullPath)
        {
            var path = fullPath;
            if (File.Exists(path))
                path = Path.GetDirectoryName(path);
            else if(FileOps.DirectoryExists(path))
                path = FileOps.GetParent(path);
            var parent = FindParentFileObject(path);
            if (parent != null)
            {
                var fileObj = FileObjectCollection.CreateNewFileObjectFromPath(fullPath, parent);
                if (fileObj != null)
                {
                    parent.AddChild(fileObj, true);
                    if (fileObj.IsFile)
                    {
                        // Counts and ancestor sizes are updated only under an analyzed parent,
                        // matching the rule Remove uses when subtracting.
                        if (parent.IsFolderAnalyzed)
                        {
                            parent.FileCount++;
                            fileObj.UpdateLengthOfAllAnalyzedParents(fileObj.SizeOnDisk, fileObj.Size);
                        }
                    }
                    else if(fileObj.IsFolderVolumeSubRoot && parent.IsFolderAnalyzed)
                        parent.FolderCount++;

                    // If this path matches the pending selection (compared case-insensitively),
                    // the new node is handed to the selection callback, so a folder just created
                    // by the app can be selected once it appears.
                    if (FolderForSelectionWhenCreated != null && string.Compare(fileObj.FullName, FolderForSelectionWhenCreated, true) == 0)
                        SelectFolderCallback?.Invoke(fileObj);

                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Only files are updated. UpdateSizeAndGetDiff returns the change in size on disk and in
        /// size. For example, a file growing from 4096 to 8192 bytes on disk gives a diff of 4096,
        /// which is added to every analyzed ancestor.
        /// </summary>
        private bool _FileChanged(string fullPath)
        {
            var fileObj = FindFileObject(fullPath);
            if (fileObj == null)
                return false;

            if (fileObj.IsFile)
            {
                var (sizeOnDiskDiff, sizeDiff) = fileObj.UpdateSizeAndGetDiff(true);

                if (sizeOnDiskDiff != 0)
                {
                    // Clearing the backing field makes the getter compute the value again when the
                    // notification causes the UI to re-read it.
                    fileObj._SizeOnDisk = null;
                    fileObj.RaisePropertyChanged(nameof(fileObj.SizeOnDisk));
                }
                if (sizeDiff != 0)
                {
                    fileObj._Size = null;
                    fileObj.RaisePropertyChanged(nameof(fileObj.Size));
                }
                if (sizeOnDiskDiff != 0 || sizeDiff != 0)
                {
                    fileObj.UpdateLengthOfAllAnalyzedParents(sizeOnDiskDiff, sizeDiff);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Watcher events are ignored while any scan runs or is scheduled. Other events are queued
        /// on the dispatcher at Background priority, because they arrive on a worker thread and the
        /// tree is bound to the UI.
        /// </summary>
        private void FileWatcher_OnChanged(object source, FileSystemEventArgs e)
        {
            if (IsAnyScanRunningOrScheduled)
                return;
            Application.Current?.Dispatcher?.BeginInvoke(DispatcherPriority.Background, (Action)(() =>
            {
                if (e.ChangeType == WatcherChangeTypes.Deleted)
                {
                    if (_FileDeleted(e.FullPath))
                    {
                        // The drive is refreshed only when the tree really changed, but listeners
                        // of FileChanged are told about every event, including paths with no
                        // matching node.
                        RefreshDrive(Path.GetPathRoot(e.FullPath));
                    }
                    FileChanged?.Invoke(null, new FileChangeEventArgs
                    {
                        FullPath = e.FullPath,
                        ChangeType = WatcherChangeTypes.Deleted
                    });

                }
                else if (e.ChangeType == WatcherChangeTypes.Created)
                {
                    if (_FileCreated(e.FullPath))
                    {
                        RefreshDrive(Path.GetPathRoot(e.FullPath));
                    }
                    FileChanged?.Invoke(null, new FileChangeEventArgs
                    {
                        FullPath = e.FullPath,
                        ChangeType = WatcherChangeTypes.Created
                    });
                }
                else if (e.ChangeType == WatcherChangeTypes.Changed)
                {
                    if (_FileChanged(e.FullPath))
                    {
                        RefreshDrive(Path.GetPathRoot(e.FullPath));
                    }
                    FileChanged?.Invoke(null, new FileChangeEventArgs
                    {
                        FullPath = e.FullPath,
                        ChangeType = WatcherChangeTypes.Changed
                    });
                }
            }));
        }

        /// <summary>
        /// Set by Rename and cleared by the next delete event seen for the same object in
        /// _FileDeleted.
        /// </summary>
        private bool WasFileObjectRenamed { get; set; }

        /// <summary>
        /// Only the file name part of the new path is stored, so the object stays under the same
        /// parent. Dependent properties are raised, and cached icons are reset because a new
        /// extension can change the icon.
        /// </summary>
        private void Rename(string newPath)
        {
            if (AbstractObject == null)
                return;

            AbstractObject.Name = Shared.Lib.Base.FileEx.FileOps.GetFileName(newPath);

            WasFileObjectRenamed = true;

            RaisePropertyChanged(nameof(Name));
            RaisePropertyChanged(nameof(NameHighlighted));
            RaisePropertyChanged(nameof(FullPath));
            RaisePropertyChanged(nameof(OriginalPath));
            RaisePropertyChanged(nameof(FullName));
            RaisePropertyChanged(nameof(Category));
            RaisePropertyChanged(nameof(FileTypeName));
            ResetIconPath();
            RaisePropertyChanged(nameof(IconPath));
        }

        private void FileWatcher_OnRenamed(object source, RenamedEventArgs e)
        {
            if (IsAnyScanRunningOrScheduled)
                return;
            // Like the other handlers, rename is handed to the dispatcher at Background priority.
            Application.Current?.Dispatcher?.BeginInvoke(DispatcherPriority.Background, (Action)(() =>
            {
                // The node is looked up by its old path. If nothing in the tree matches, no rename
                // is applied and no event is raised.
                var fileObj = FindFileObject(e.OldFullPath);
                if (fileObj != null)
                {
                    fileObj.Rename(e.FullPath);
                    FileChanged?.Invoke(null, new FileChangeEventArgs
                    {
                        FullPath = e.FullPath,
                        ChangeType = WatcherChangeTypes.Renamed,
                        SizeDelta = 0,
                        OldFileName = Path.GetFileName(e.OldFullPath)
                    });
                }
            }));
        }

        /// <summary>
        /// Recursive search by full path, compared case-insensitively. At each level, a direct
        /// match is returned, otherwise the search moves into the first child that contains the
        /// path. Cancelling a scan, or any exception while enumerating, gives null.
        /// </summary>
        private FileObject FindFileObject(string fullname)
        {
            if (!HasChildren)
                return null;

            if (Children != null)
            {
                try
                {
                    foreach (var child in Children)
                    {
                        if (IsScanCancelled)
                            return null;

                        if (string.Compare(child.FullName, fullname, true) == 0)
                            return child;

                        if (child.IsParentFolderOf(fullname))
                            return child.FindFileObject(fullname);
                    }
                }
                catch
                {
                    // ignored
                }
            }
            return null;
        }

        #endregion

        #endregion
    }
}
