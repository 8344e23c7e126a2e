using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.DiskCommander.WinApp.Logic;
using MelsaRa.DiskCommander.WinApp.Logic.Duplicates;
using MelsaRa.DiskCommander.WinApp.Logic.Marking;
using MelsaRa.DiskCommander.WinApp.Main;
using MelsaRa.DiskCommander.WinApp.Properties;
using MelsaRa.Shared.FileSystem;
using MelsaRa.Shared.Lib.Base;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Base.Support;
using MelsaRa.Shared.Lib.UI.MVVM;

namespace MelsaRa.DiskCommander.WinApp
{
    public partial class FileObject : ObservableObject
    {
        /// <summary>
        /// One group's copies, attributing each when the scan's rule-set is
        /// known and reading the owner marks out only when some are set;
        /// loaded files keep the old sum while no scan has run.
        /// </summary>
        internal (int Groups, long Copies, long Saved) DuplicateTotals(Action<FileObject, long> perGroup = null)
        {
            // The owned count is computed and then dropped, so both overloads run the same walk
            // and report the same groups, copies and saved totals.
            var (groups, copies, saved, _) = DuplicateTotalsWithOwned(perGroup);
            return (groups, copies, saved);
        }

        internal (int Groups, long Copies, long Saved, long Owned) DuplicateTotalsWithOwned(Action<FileObject, long> perGroup = null)
        {
            var anchors = Duplicates;
            // With no duplicate groups, all four totals are zero.
            if (anchors == null) return (0, 0, 0, 0);
            var groups = 0;
            long copies = 0, saved = 0, owned = 0;

            for (int i = 0; i < anchors.Count; i++)
            {
                var anchor = anchors[i];
                var copyFiles = anchor.DuplicatesOfThisFile;
                var count = copyFiles?.Count ?? 0;
                // Anchors with a null or empty copy list add nothing, not even to the group count.
                if (count <= 0) continue;
                var ownedHere = 0;
                // The loop starts at -1 so the anchor itself is checked along with its copies,
                // which makes the group size count + 1.
                for (var o = -1; o < copyFiles.Count; o++)
                    if (OwnedLocations.Of(o < 0 ? anchor : copyFiles[o], this) != OwnedLocation.None) ownedHere++;
                // OwnedLocations.Offered turns the group size and the number of owned members into
                // the number of copies counted for this group. Example: an anchor with 2 copies
                // gives a group size of 3.
                var copiesHere = OwnedLocations.Offered(count + 1, ownedHere);
                groups++;
                copies += copiesHere;
                // The saved bytes assume every copy has the anchor's size. Example: Size 1000 with
                // copiesHere 2 adds 2000.
                saved += anchor.Size * copiesHere;
                owned += ownedHere;
                // perGroup receives the same per-group byte figure that is added to saved, so a
                // caller's per-group values sum to the returned Saved.
                perGroup?.Invoke(anchor, anchor.Size * copiesHere);
            }

            return (groups, copies, saved, owned);
        }

        /// <summary>
        /// Gets the duplicates of this object
        /// </summary>
        /// <param name="startFolder">The first file object to check recursive</param>
        /// <returns>A file object collection with duplicates of this file object</returns>
        private FileObjectCollection ProcessDuplicates(FileObject startFolder, CancellationToken cancellationToken, IProgress<DuplicateScanProgress> progress)
        {

            try
            {
                // The previous groups are read before InitDuplicates runs, so they can still be
                // detached after the re-initialisation.
                var oldGroups = startFolder.ExtrasOrNull?.Duplicates;
                InitDuplicates();
                var roots = new FileObjectCollection();

                // Folder scans read the volume once and keep its groups root-scoped.
                if (!startFolder.IsSubRoot && !startFolder.IsVolume
                    && DuplicateSearchScope.Of(startFolder) is null)
                {
                    var volume = startFolder.GetVolume;
                    // The volume is scanned again only when it has no groups yet or they are
                    // marked outdated. The recursive call runs with the volume as start folder, so
                    // this branch is not taken again.
                    if (volume is not null && (!volume.HasDuplicates || volume.AreDuplicatesOutdated))
                        volume.Duplicates = ProcessDuplicates(volume, cancellationToken, progress);
                    var groups = startFolder?.GetVolume?.Duplicates;
                    if (groups != null && (startFolder.IsFolder || startFolder.IsVolume))
                    {
                        var scanRootPath = MelsaRa.Shared.Lib.Base.FileEx.FileOps.RemoveLastDirectorySeparator(startFolder.FullName) ?? string.Empty;
                        for (int i = 0; i < groups.Count; i++)
                        {
                            var anchor = groups[i];
                            // Only anchors are tested against the folder path. A group whose
                            // anchor lies outside the folder is left out even if some of its
                            // copies lie inside it.
                            if (IsBelow(scanRootPath, anchor.FullName)) roots.Add(anchor);
                        }
                    }
                    // The returned collection holds references to the volume's anchors, not new
                    // objects, so changes to the volume's groups show up here.
                    return roots;
                }

                // Old anchor and copy edges are cleared before the new scan writes new ones, so no
                // file keeps pointing at a group that has been discarded.
                ForgetDuplicateGroups(oldGroups);

                var service = new DuplicateScanService();
                var result = service.Scan(startFolder, cancellationToken, progress);
                var scope = DuplicateSearchScope.Of(startFolder);

                foreach (var group in result)
                {
                    // Links run both ways: the anchor holds its copies, and each copy points back
                    // to the anchor. ForgetDuplicateGroups depends on both directions.
                    group.Anchor.DuplicatesOfThisFile = group.Copies;
                    // Probable groups are flagged only when the start folder has a search scope.
                    // Without one the flag is dropped.
                    if (group.IsProbable) scope?.MarkProbable(group.Anchor);
                    OwnedLocations.Prepare(group.Anchor);
                    foreach (var copy in group.Copies)
                    {
                        copy.AnchorForDuplicatesOfThisFile = group.Anchor;
                        OwnedLocations.Prepare(copy);
                    }
                    roots.Add(group.Anchor);
                }

                return roots;
            }
            catch (OperationCanceledException)
            {
                // A cancelled scan returns null rather than an empty collection. Callers see this
                // as "no result" instead of "no duplicates".
                return null;
            }
        }

        /// <summary>
        /// detaches groups that get replaced or dropped, so edges to discarded
        /// objects are not read while a re-scan builds on the mutated objects
        /// </summary>
        internal static void ForgetDuplicateGroups(FileObjectCollection groups)
        {
            if (groups == null) return;
            for (int i = 0; i < groups.Count; i++)
            {
                var anchor = groups[i];
                var copies = anchor.DuplicatesOfThisFile;
                if (copies is not null)
                    for (int j = 0; j < copies.Count; j++)
                        if (copies[j].AnchorForDuplicatesOfThisFile == anchor)
                            copies[j].AnchorForDuplicatesOfThisFile = null;
                anchor.DuplicatesOfThisFile = null;
            }
        }

        /// <summary>
        /// Gets or sets the IsSelected of selected FileObject.
        /// </summary>
        public bool IsDuplicateSelected
        {
            get => DuplicateSelection.Shown?.Contains(this) ?? false;
            set => DuplicateSelection.Shown?.Set(this, value);
        }

        internal void NotifyDuplicateSelectedChanged() => RaisePropertyChanged(nameof(IsDuplicateSelected));

        /// <summary>
        /// Set the mark of all duplicate files
        /// </summary>
        /// <param name="selectOriginal">true means select This objects, false means remove mark, null means do nothing</param>
        /// <param name="selectDuplicates">true means select All objects, false means remove mark, null means do nothing</param>
        public void MarkAllDuplicates(bool? selectOriginal, bool? selectDuplicates)
        {
            // Without duplicate groups, neither originals nor copies change their marks.
            if (Duplicates is null) return;
            bool Offered(FileObject file) => OwnedLocations.Of(file, this) == OwnedLocation.None;
            var add = new List<FileObject>();
            var remove = new List<FileObject>();
            foreach (var file in Duplicates)
            {
                if (selectOriginal is not null)
                    if (selectOriginal is true ? Offered(file) : true) (selectOriginal is true ? add : remove).Add(file);

                if (selectDuplicates is not null)
                    if (file?.DuplicatesOfThisFile != null && file.DuplicatesOfThisFileCount > 0)
                    {
                        // the original is counted for the rest when it is kept, so one copy of the group is skipped as selected
                        var skipOne = selectDuplicates is true && !Offered(file);
                        foreach (var dupl in file.DuplicatesOfThisFile)
                        {
                            if (selectDuplicates is true)
                            {
                                // Copies in owned locations are never added for marking, and they
                                // also do not use up the skipped slot.
                                if (!Offered(dupl)) continue;
                                if (skipOne) { skipOne = false; continue; }
                            }
                            (selectDuplicates is true ? add : remove).Add(dupl);
                        }
                    }
            }
            // Removals are applied before additions, so a file in both lists ends up marked.
            if (remove.Count > 0)
                MarkedSet.Instance.Remove(remove);
            if (add.Count > 0)
                MarkedSet.Instance.Add(add);
        }

        /// <summary>
        /// Modified date and time
        /// </summary>
        public DateTime ModifiedDate
        {
            // The stored time is converted to local time on each read, so the value shown follows
            // the machine's current time zone.
            get { return _LastWriteTime.ToLocalTime(); }
        }

        /// <summary>
        /// Creation date and time
        /// </summary>
        public DateTime CreationDate
        {
            get { return _CreationTime.ToLocalTime(); }
        }

        /// <summary>
        /// Gibt an, das es sich um eine versteckte Datei/Ordner handelt
        /// </summary>
        public bool IsHidden
        {
            get
            {
                return _FileAttributes.HasFlag(FileAttributes.Hidden);
            }
        }

        public bool IsFile
        {
            get { return ObjectType == AbstractObjectType.File; }
        }

        /// <summary>
        /// Prüft nicht, ob es sich um eine Datei oder einen Ordner handelt, sondern nur, ob es ein
        /// Reparsepoint ist
        /// </summary>
        /// <returns>Bool ob reparse point</returns>
        public bool IsReparsePoint
        {
            get { return _FileAttributes.HasFlag(FileAttributes.ReparsePoint); }
        }

        /// <summary>
        /// Gibt an, ob die Datei/der Ordner komprimiert ist
        /// </summary>
        public bool IsCompressed
        {
            get { return _FileAttributes.HasFlag(FileAttributes.Compressed); }
        }

        /// <summary>
        /// Gibt an, ob die Datei/der Ordner verschlüsselt ist
        /// </summary>
        public bool IsEncrypted
        {
            get { return _FileAttributes.HasFlag(FileAttributes.Encrypted); }
        }

        /// <summary>
        /// Gibt an, ob die Datei/der Ordner nur online verfügbar ist
        /// </summary>
        public bool IsAvailableOnlineOnly
        {
            get { return ((int)_FileAttributes & 0x400000) > 0; }
        }

        /// <summary>
        /// True when the placeholder content is stored remotely rather than locally.
        /// </summary>
        public bool IsContentStoredRemotely =>
            MelsaRa.DiskCommander.WinApp.Helpers.CloudPlaceholderHelper.IsContentStoredRemotely(_FileAttributes);

        public string Extension
        {
            get
            {
                var ext = Path.GetExtension(Name);
                // Extensions are compared in lower case. Names without an extension get the
                // localized "none" text instead of an empty string.
                return string.IsNullOrEmpty(ext) ? Resources.Extension_None : ext.ToLowerInvariant();
            }
        }

        /// <summary>
        /// Gibt die Extension ohne Punkt zurück
        /// </summary>
        public string ExtensionWithoutPeriod
        {
            get
            {
                return Extension.Length > 1 ? Extension.Substring(1) : Extension;
            }
        }

        /// <summary>
        /// adopt the file system's current sizes; returns the change this caused
        /// in the recorded file size and size on disk
        /// </summary>
        public (long SizeOnDiskDiff, long SizeDiff) UpdateSizeAndGetDiff(bool forceUpdate = false)
        {
            try
            {
                // Reparse points always count as size 0 and report no difference, even when sizes
                // were recorded before.
                if (IsReparsePoint)
                {
                    _Size = 0;
                    _SizeOnDisk = 0;
                    return (0, 0);
                }

                // Negative sizes mean "not yet known". Known sizes are kept unless forceUpdate is
                // set.
                if (!forceUpdate && _Size >= 0 && _SizeOnDisk >= 0)
                {
                    return (0, 0);
                }

                // Folders and non-native nodes are never read from disk. Unknown sizes just become
                // 0, with no difference reported.
                if (!IsFile || !IsNativeNode)
                {
                    if (_SizeOnDisk < 0) _SizeOnDisk = 0;
                    if (_Size < 0) _Size = 0;
                    return (0, 0);
                }

                var file = AbstractFiles.FindOneFile(FullName, Parent?.AnchorObject, false);
                if (file == null)
                {
                    // If the file can no longer be found, the recorded sizes are left unchanged
                    // and no difference is reported.
                    return (0, 0);
                }

                // An unknown old size counts as 0, so the first read reports the full size.
                // Example: old -1, new 500 gives a difference of 500.
                var oldSize = _Size < 0 ? 0 : _Size;
                var oldSizeOnDisk = _SizeOnDisk < 0 ? 0 : _SizeOnDisk;
                _Size = file.Size;
                _SizeOnDisk = file.SizeOnDisk;

                // The order of the tuple is size on disk first, then file size, matching the names
                // in the return type.
                return (_SizeOnDisk - oldSizeOnDisk, _Size - oldSize);
            }
            catch
            {
            }

            // Any failure while reading leaves the sizes as they were and reports no change.
            return (0, 0);
        }

        /// <summary>
        /// Gibt an, ob es sich um ein Volume auf aktuellem Computer befindet
        /// </summary>
        public bool IsLiveData
        {
            get
            {
                // Live data means a drive read directly on this computer. Every loaded, mounted,
                // virtual or remembered source is excluded.
                return !IsVirtual && !IsDiskImage && !IsDiskBackup  && MountedImageVolume == null
                    && !IsReadFromFile && !IsLoadedSnapshots && !IsLoadedImages && !IsRememberedDrivesGroup;
            }
        }

        /// <summary>
        /// Enthält das Live-Drive desselben Laufwerks (gleiche Seriennummer und Kapazität),
        /// falls vorhanden, ansonsten <see langword="null"/>
        /// </summary>
        public FileObject LiveDrive
        {
            get
            {
                // Only non-live volumes look for a live counterpart. A live drive returns null.
                if (IsLiveData) return null;
                var drive = GetVolume?.AbstractRootVolume;
                if (drive is null || string.IsNullOrEmpty(drive.SerialNo)) return null;
                // Ein Drive teilt sich eine Seriennummer u.U. mit reinen Bereichsknoten (je Bereich entsteht ein Knoten),
                // daher kommt es auch auf die Kapazität an
                return AllDrives.FirstOrDefault(d => d.IsVolume && d.IsLiveData
                    && d.AbstractRootVolume is var rv && rv is not null
                    && string.Equals(rv.SerialNo, drive.SerialNo, StringComparison.OrdinalIgnoreCase)
                    && rv.TotalSize == drive.TotalSize);
            }
        }

        /// <summary>
        /// Gibt an, ob es sich um einen virtuellen Knoten (z.B. in Sicherungen) handelt
        /// </summary>
        public bool IsVirtual
        {
            get { return AbstractRootVolume?.IsVirtual ?? false; }
        }

        /// <summary>
        /// Gibt an, ob es sich um ein Disk image handelt (was immer non-virtual ist)
        /// </summary>
        public bool IsDiskImage
        {
            get { return AbstractRootVolume?.IsImageDriveOrContainer ?? false; }
        }

        public bool IsDiskBackup
        {
            get { return AbstractRootVolume?.IsBackupDriveOrContainer ?? false; }
        }

        public bool IsDiskImageContainerFile
        {
            get { return AbstractRootVolume?.IsDiskImageContainer ?? false; }
        }

        /// <summary>
        /// Gibt an, ob es sich um ein virtuelles Abbild handelt
        /// </summary>
        public bool IsVirtualAndRootVolume
        {
            get { return IsVolume && (AbstractRootVolume?.IsVirtual ?? false); }
        }

        public bool IsMountedImageVolume
        {
            get { return IsVolume && (IsDiskImage || IsDiskBackup) && !IsDiskImageContainerFile; }
        }

        public FileObject MountedImageVolume
        {
            get
            {
                var volume = GetVolume;
                if (volume == null || !volume.IsMountedImageVolume) return null;
                return volume;
            }
        }

        /// <summary>
        /// files in use should only be filterable on (writable) live file
        /// systems; archive entries, remote entries, loaded databases, images
        /// and the drives roots keep the filter among the visible options but
        /// stay inactive
        /// </summary>
        public bool CanHaveFilesInUse
        {
            get
            {
                return IsLiveData && !IsArchiveOrArchiveEntry && !IsRemote
                    && !IsRemoteStorages && !IsRemoteConnection;
            }
        }

        /// <summary>
        /// when a volume was analyzed, nullable: the creation time of its
        /// root volume, else the remote analysis creation time
        /// </summary>
        public DateTime? AnalysisCreated
        {
            get { return AbstractRootVolume?.DateCreated ?? RemoteAnalysisCreated; }
        }

        /// <summary>
        /// visible for every virtual volume; the value is missing when no
        /// analysis time is recorded
        /// </summary>
        public bool IsAnalysisCreatedVisible
        {
            get { return IsVolume && IsVirtual; }
        }

        /// <summary>
        /// True if any marked file object is a read only file object
        /// </summary>
        public static bool IsAnyItemReadOnly
        {
            get
            {
                return MarkedFileObjects.Any(p => p.IsReadOnly);
            }
        }

        /// <summary>
        /// true if file/drop/folder is virtual, mount image or disk backup
        /// </summary>
        public bool IsReadOnly
        {
            get { return IsVirtual || IsDiskImage || IsDiskBackup || IsArchiveEntry || IsRemote; }
        }

        private bool IsReadOnlyTarget
        {
            get { return IsReadOnly || IsBrowsableArchive; }
        }

        /// <summary>
        /// Gets a value indicating whether the tree node is expanded.
        /// </summary>
        public bool? IsExpanded
        {
            get => MainWindow.Instance?.DiskCommanderContent.DiskCommanderTree.IsSelectedItemExpanded ?? false;
        }

        /// <summary>
        /// true if this item is Volume and already analyzed
        /// </summary>
        public bool IsVolumeAndAnalyzed
        {
            get { return IsVolume && IsFolderAnalyzed; }
        }

        /// <summary>
        /// gibt an, ob die Datei/der Ordner kopiert werden darf
        /// </summary>
        public bool IsCopyAllowed
        {
            get {
                // Volumes, roots and remote connection groups cannot be copied. Virtual nodes can
                // be copied only when they come from a disk image or backup.
                return !IsSubRoot && !IsRoot && !IsVolume && !IsRemoteConnection && (!IsVirtual || IsDiskImage || IsDiskBackup);
            }
        }

        /// <summary>
        /// gibt an, ob die Datei/der Ordner geöffnet werden darf
        /// </summary>
        public bool IsOpenAllowed
        {
            // Archive entries and remote files can be opened even though they are read-only.
            get { return !IsReadOnly || IsArchiveEntry || (IsRemote && IsFile); }
        }

        /// <summary>
        /// gibt an, ob die Datei/der Ordner ausgeschnitten werden darf
        /// </summary>
        public bool IsCutAllowed
        {
            // Remote entries can be cut even though they are read-only. Remote connection groups
            // cannot, because IsRemoteEntry excludes them.
            get { return !IsSubRoot && !IsRoot && !IsVolume && (!IsReadOnly || IsRemoteEntry); }
        }

        /// <summary>
        /// gibt an, ob die Datei/der Ordner eingefügt werden darf
        /// </summary>
        public bool IsPasteAllowed
        {
            get
            {
                // into remote filesystems (ftp, ...) and their folders,
                // not into remote connection groups
                return !IsSubRoot && !IsRoot && (!IsReadOnlyTarget || (IsRemote && !IsFile));
            }
        }

        /// <summary>
        /// gibt an, ob die Datei/der Ordner gelöscht werden darf
        /// </summary>
        public bool IsDeleteAllowed
        {
            get { return !IsSubRoot && !IsRoot && !IsVolume && (!IsReadOnly || IsRemoteEntry); }
        }

        /// <summary>
        /// gibt an, ob die Datei/der Ordner umbenannt werden darf
        /// </summary>
        public bool IsRenameAllowed
        {
            get { return !IsSubRoot && !IsRoot && !IsVolume && (!IsReadOnly || IsRemoteEntry); }
        }

        /// <summary>
        /// gibt an, ob in diesem Ordner ein neuer Ordner erstellt werden darf
        /// </summary>
        public bool IsNewFolderAllowed
        {
            get { return !IsSubRoot && !IsRoot && (!IsReadOnlyTarget || (IsRemote && !IsFile)); }
        }

        /// <summary>
        /// gibt an, ob die Datei zu einer Fernverbindung gehört
        /// </summary>
        private bool IsRemoteEntry
        {
            get { return IsRemote && !IsRemoteConnection; }
        }

        /// <summary>
        /// gibt an, ob von der Datei/dem Ordner die Eigenschaften angezeigt werden dürfen
        /// </summary>
        public bool IsPropertiesAllowed
        {
            // Unlike delete and rename, properties are refused for every read-only node, including
            // remote entries.
            get { return !IsSubRoot && !IsRoot && !IsReadOnly; }
        }

        /// <summary>
        /// Sets the child files cached for indexed volumes.
        /// </summary>
        /// <param name="children">A list of files to set.</param>
        internal void SetDetachedChildren(FileObjectCollection children)
        {
            // The list is replaced rather than merged, and dependent properties are raised right
            // after.
            _Children = children;
            RaisePropertiesChangedChild();
        }
    }

    partial class FileObject
    {
        /// <summary>
        /// Initialize the root node
        /// Creates a filesystem-independed root node and adds all drives as childrens
        /// </summary>
        private void InitRoot()
        {
            // Root must be set before Computer is created, because the Computer node is built from
            // Root.AbstractObject.
            Root = this;
            _Children = new FileObjectCollection();

            Computer = new FileObject(new AbstractFile(AbstractObjectType.Computer, Root.AbstractObject), Root);
            AddChild(Computer, false);
            Computer._Children = new FileObjectCollection();

            // When BeginDriveEnumeration has already started, drives are attached later by
            // CompleteDriveEnumerationAsync. Enumerating here as well would add them twice.
            if (DriveEnumeration is not null)
                return;

            RememberedDriveStore.RemoveOrphans();

            InitValidDrives();
            AddValidDrives();

            UpdateRemoteStorages(null);
        }

        private static void AddValidDrives()
        {
            if (ValidDrives is not null)
                foreach (AbstractVolume drive in ValidDrives)
                    AddVolume(drive);
        }

        /// <summary>
        /// Starts the slow part of drive enumeration (remembered drives, virtual drives,
        /// disk image files) on a background thread. Call once as early as possible, e.g. right
        /// after the splash screen, so that it overlaps with UI initialization instead of
        /// blocking the main window.
        /// </summary>
        public static void BeginDriveEnumeration()
        {
            // Only one background enumeration is started, and only before the root exists. After
            // that, InitRoot enumerates synchronously.
            if (DriveEnumeration is not null || Root is not null)
                return;

            DriveEnumeration = Task.Run(() =>
            {
                RememberedDriveStore.RemoveOrphans();
                return EnumerateDrives();
            });
        }

        /// <summary>
        /// Attaches the drive tree to the computer node. Call once before the main window
        /// receives focus; blocks only if enumeration started by
        /// <see cref="BeginDriveEnumeration"/> has not completed yet.
        /// </summary>
        public static async Task CompleteDriveEnumerationAsync()
        {
            if (DriveEnumeration is not null)
            {
                ApplyValidDrives(await DriveEnumeration);
                AddValidDrives();
            }

            // Remote storages are updated after the drive groups exist, so they are placed
            // relative to those groups.
            UpdateRemoteStorages(null);
        }

        /// <summary>True while a drive enumeration has been started by BeginDriveEnumeration.</summary>
        public static bool IsEnumeratingDrives => DriveEnumeration is not null;

        private static void InitValidDrives()
        {
            ApplyValidDrives(EnumerateDrives());
        }

        private static AbstractVolumesDb EnumerateDrives()
        {
            var drives = new AbstractVolumesDb();
            drives.InitNativeDrives(
                SharedConfig.UserSettings.ShowRemovableDrives,
                SharedConfig.UserSettings.HideDrivesNotReady);

            if (!Edition.IsValnoLio
                && SharedConfig.UserSettings.LoadVirtualDrives
                && SharedConfig.UserSettings.AnalysisFiles.Count > 0)
            {
                drives.InitVirtualDrives(SharedConfig.UserSettings.AnalysisFiles);
            }

            // Remembered drives are looked up against the drives already found, so this runs after
            // the native and analysis-file drives are added.
            var rememberedDrives = Edition.IsValnoLio
                ? new List<string>()
                : RememberedDriveStore.Enumerated(drives.ToList());

            if (rememberedDrives.Count > 0)
                drives.InitVirtualDrives(rememberedDrives);

            if (SharedConfig.EnableDiskImageSupport
                && SharedConfig.UserSettings.LoadDiskImageFiles
                && SharedConfig.UserSettings.DiskImageFiles.Count > 0)
            {
                drives.InitDiskImageFiles(SharedConfig.UserSettings.DiskImageFiles);
            }

            return drives;
        }

        private static void ApplyValidDrives(AbstractVolumesDb drives)
        {
            ValidDrives = drives;

            // Each group node is created at most once, and only when its kind of drive exists and
            // Computer is in place.
            if (LocalDrives is null && ValidDrives.HasLocalDrives && Computer?.AbstractObject is not null)
            {
                LocalDrives = new FileObject(new AbstractFile(AbstractObjectType.LocalDrives, Computer.AbstractObject), Computer) { _Children = new FileObjectCollection() };
                AddComputerGroup(LocalDrives);
            }

            if (NetworkDrives is null && ValidDrives.HasNetworkDrives && Computer?.AbstractObject is not null)
            {
                NetworkDrives = new FileObject(new AbstractFile(AbstractObjectType.NetworkDrives, Computer.AbstractObject), Computer) { _Children = new FileObjectCollection() };
                AddComputerGroup(NetworkDrives);
            }

            if (LoadedSnapshots is null && ValidDrives.HasLoadedDrives && Computer?.AbstractObject is not null)
            {
                LoadedSnapshots = new FileObject(new AbstractFile(AbstractObjectType.LoadedAnalyses, Computer.AbstractObject), Computer) { _Children = new FileObjectCollection() };
                AddComputerGroup(LoadedSnapshots);
            }

            if (MountedDrives is null && (ValidDrives.HasDiskImageDrives || ValidDrives.HasDiskBackupDrives)
                && Root?.AbstractObject is not null)
            {
                MountedDrives = new FileObject(new AbstractFile(AbstractObjectType.LoadedImages, Root.AbstractObject), Root) { _Children = new FileObjectCollection() };
                // sorted top-level: mounted images belong between Computer and the
                // remembered catalogs groups, not after it
                var sortAfter = RememberedDrivesGroup is not null && Root.Children is not null
                    ? Root.Children.IndexOf(RememberedDrivesGroup) : -1;
                // Inserting at the index of the remembered group puts mounted images just before
                // it.
                if (sortAfter >= 0) Root.InsertChild(sortAfter, MountedDrives);
                else Root.AddChild(MountedDrives, false);
            }

            // This group uses the LoadedSnapshots type but is a separate node under Root.
            // AddVolume chooses between the two through IsCatalog.
            if (RememberedDrivesGroup is null && ValidDrives.Any(volume => volume.IsVirtual && RememberedDriveStore.IsCatalog(volume.DatabasePath))
                && Root?.AbstractObject is not null)
            {
                RememberedDrivesGroup = new FileObject(new AbstractFile(AbstractObjectType.LoadedAnalyses, Root.AbstractObject), Root) { _Children = new FileObjectCollection() };
                Root.AddChild(RememberedDrivesGroup, false);
            }

            StartupBenchmark.RecordMilestone("DrivesReady");
        }

        private static void AddComputerGroup(FileObject group)
        {
            var remote = RemoteStoragesGroup is null || Computer?.Children is null ? -1
                : Computer.Children.IndexOf(RemoteStoragesGroup);
            // Computer groups go before the remote storages group when it already exists, and are
            // appended otherwise.
            if (remote >= 0) Computer.InsertChild(remote, group);
            else Computer?.AddChild(group, false);
        }

        private static void AddVolume(AbstractVolume newVolume)
        {
            FileObject sortInThisGroup = null;

            if (newVolume.IsDiskImageContainer)
            {
                // Disk image container files get no tree node of their own.
                return;
            }
            else if (newVolume.IsImageDriveOrContainer || newVolume.IsBackupDriveOrContainer)
                sortInThisGroup = MountedDrives;
            else if (newVolume.IsVirtual)
                sortInThisGroup = RememberedDriveStore.IsCatalog(newVolume.DatabasePath)
                    && RememberedDrivesGroup is not null ? RememberedDrivesGroup : LoadedSnapshots;
            else if (newVolume.IsNetwork)
                sortInThisGroup = NetworkDrives;
            else
                sortInThisGroup = LocalDrives;

            // sortInThisGroup can be null when its group node was never created. The node is then
            // still added to AllDrives, but not to the tree.
            var newDrive = new FileObject(newVolume, sortInThisGroup);
            newDrive.RaisePropertiesChanged();

            // The index is computed while the group may have no child list yet. InsertIndex
            // returns 0 in that case.
            var insertIndex = InsertIndex(sortInThisGroup, newDrive);

            if (sortInThisGroup != null && !sortInThisGroup.HasChildren)
                sortInThisGroup._Children = new FileObjectCollection();

            if (sortInThisGroup is not null)
            {
                sortInThisGroup.InsertChild(insertIndex, newDrive);
                // Parents are refreshed up to the root so the totals of the enclosing groups
                // include the new drive.
                sortInThisGroup.UpdateAllParents();
                sortInThisGroup.RaisePropertiesChanged();
            }

            AllDrives.Add(newDrive);

            if (sortInThisGroup == LocalDrives || sortInThisGroup == NetworkDrives)
            {
                // Warm up the drive root child list off the UI thread so the tree view does not have
                // to wait for it once the splash screen disappears.
                Task.Run(() =>
                {
                    try
                    {
                        // The warm-up runs without waiting. Failures are only logged and leave the
                        // children to be loaded on demand.
                        if (!newDrive.HasChildren && newDrive.IsAccessible) newDrive.InitChildren();
                    }
                    catch (Exception ex) { Internals.Log?.Error("WarmUpDriveRoot", ex); }
                });
            }
        }

        private static int InsertIndex(FileObject parent, FileObject newDrive)
        {
            var insertIndex = 0;
            if (parent?.Children is null) return insertIndex;

            var sortMounted = newDrive.IsMountedImageVolume;
            foreach (var existing in parent.Children)
            {
                // image volumes sort by name only
                var diff = sortMounted ? string.Compare(existing.Name, newDrive.Name, StringComparison.CurrentCultureIgnoreCase)
                    : string.Compare(existing.FullName, newDrive.FullName, true);

                // The scan stops at the first greater name, so equal names go after the existing
                // entries and insertion order is kept.
                if (diff > 0) break;
                insertIndex++;
            }
            return insertIndex;
        }

        /// <summary>
        /// Removes the Volume from the tree.
        /// </summary>
        public void RemoveVolume()
        {
            if (Parent is not null)
            {
                // Parents are updated after removal so the group totals no longer include this
                // volume.
                Parent.RemoveChild(this);
                Parent.UpdateAllParents();
            }

            AllDrives.Remove(this);

            // Scan roots registered below the removed volume would otherwise keep it reachable.
            ForgetScanRoots(node => ReferenceEquals(node, this) || node.IsChildOf(this));
        }

        private void UpdateAllParents()
        {
            UpdateChildrenWithoutSubRoots();

            // Recursion goes up one parent at a time until a node without a parent, refreshing
            // each level.
            if (Parent is not null)
                Parent.UpdateAllParents();
        }
    }
}
