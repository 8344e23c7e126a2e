using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.Shared.Lib.Base.FileEx;
using MelsaRa.Shared.FileSystem;

namespace MelsaRa.DiskCommander.WinApp
{
    /// <summary>
    /// The fundamental object in the object tree.
    /// Every element in the tree represents someone walking through the file system, not unlike Norton Commander does (hence the name!)
    /// Each fileobject represent a drive, folder or a file.
    /// </summary>
    public partial class FileObject : Shared.Lib.UI.MVVM.ObservableObject
    {
        #region Public Methods

        /// <summary>
        /// Resets the progress indicators.
        /// used when a new scan starts
        /// </summary>
        public void ResetProgressIndicators()
        {
            {
                // The fill grade of this node is reset through its field, so no separate change
                // event is raised for it here.
                _FillGradeValue = null;
                ScanProgressValue = 0;
                Stack<FileObject> pending = new Stack<FileObject>();
                pending.Push(this);
                while (pending.Count > 0)
                {
                    // Only children already in memory are reset; walking down never loads
                    // children.
                    Logic.FileObjectCollection? children = pending.Pop()?.LoadedChildren;
                    if (children != null)
                    {
                        foreach (FileObject? child in children)
                        {
                            child._FillGradeValue = null;
                            child._ScanProgressValue = 0;
                            if (child.IsFolder)
                            {
                                pending.Push(child);
                            }
                        }
                    }
                }
                FileObject? parent;
                // Ancestors show the progress of this subtree too, so they reset along with it.
                for (parent = Parent; parent != null; parent = parent.Parent)
                {
                    parent._FillGradeValue = null;
                    parent.ScanProgressValue = 0;
                }
                RaisePropertiesChangedProgress();
            }
        }

        public bool HasChildren
        {
            get { return _Children != null; }
        }

        /// <summary>
        /// Drops this folder's materialized children so the next access reads
        /// the (re-analyzed) tree from the database; this keeps the object in
        /// place and all bindings alive.
        /// </summary>
        public void DiscardChildrenForRescan()
        {
            // Marks refer to the old objects; they never survive a rescan.
            MelsaRa.DiskCommander.WinApp.Logic.Marking.MarkedSet.Instance.RemoveSubtree(this, false);
            // Scan roots and search trees are forgotten while IsChildOf still works on the old
            // objects; after DetachDiscarded their links are gone.
            ForgetScanRoots(node => node.IsChildOf(this));
            Logic.TreeSearch.ForgetTreeAt(this);
            if (!IsRemote)
            {
                // Remote contents are not queued here, so only local folders wait for a rescan.
                ChildrenAwaitingRescan.TryAdd(this, 0);
            }
            // The old collection is kept so it can be taken apart after the fields are cleared;
            // readers of this object see null from this point on.
            MelsaRa.DiskCommander.WinApp.Logic.FileObjectCollection? discarded = _Children;
            _Children = null;
            _SubFolders = null;
            _ChildrenWithoutSubRoots = null;
            FileObjectExtras? extrasToClearTree = ExtrasOrNull;
            if (extrasToClearTree != null)
            {
                extrasToClearTree.TreeFolders = null;
            }
            // Taking the old subtree apart happens on the thread pool, so a large tree does not
            // block the caller.
            DetachDiscarded(discarded);
            RaisePropertiesChangedChild();
            RaisePropertyChanged("SubFolders");
            RaisePropertyChanged("HasSubFolders");
            RaisePropertyChanged("TreeFolders");
            RaisePropertyChanged("ChildrenWithoutSubRoots");
            if (IsVolume)
            {
                // Parent groups that are sub-roots keep a flattened drive list that may hold this
                // volume's old children, so it is rebuilt on next access.
                ForgetDriveListsAbove();
            }
        }

        /// <summary>
        /// True for a root volume of a loaded snapshot whose analysis is
        /// not current and for which no scan is running or scheduled.
        /// </summary>
        internal bool IsUnreadKeptAnalysis
        {
            get
            {
                FileObject? owner = Parent;
                return owner is { IsLoadedSnapshots: true }
                    && IsVirtualAndRootVolume
                    && !IsFolderAnalyzed
                    && !IsScanRunningOrScheduled;
            }
        }

        /// <summary>
        /// Registers a read of this unread analysis so nothing may take
        /// it apart until the read is done. False when this is not an
        /// unread kept analysis.
        /// </summary>
        internal bool BeginReadAside()
        {
            if (!IsUnreadKeptAnalysis) return false;
            // Counts nested or concurrent reads: two BeginReadAside calls need two EndReadAside
            // calls before the analysis may be taken apart.
            ReadAsideTasks.AddOrUpdate(this, 1, (_, count) => count + 1);
            return true;
        }

        /// <summary>
        /// Ends a registration made by <see cref="BeginReadAside" />; the last
        /// one releases the read-aside.
        /// </summary>
        internal void EndReadAside()
        {
            int count;
            do
            {
                // A missing entry means another caller already removed the last registration, so
                // fall through to the release check.
                if (!ReadAsideTasks.TryGetValue(this, out count)) break;
                // Compare-and-swap on the count: the update or removal only succeeds if no other
                // thread changed the count since it was read, otherwise the loop reads it again.
                bool replaced = count > 1
                    ? ReadAsideTasks.TryUpdate(this, count - 1, count)
                    : ReadAsideTasks.TryRemove(new KeyValuePair<FileObject, int>(this, count));
                if (!replaced) continue;
                // Other reads are still registered, so the analysis must stay intact.
                if (count > 1) return;
                break;
            }
            while (true);
            // Runs only after the count for this object reached zero and its entry was removed;
            // ReleaseReadAside itself checks again whether the object is still unread and unused.
            ReleaseReadAside();
        }

        /// <summary>
        /// Takes an unread, idle analysis apart if its base folder is not
        /// in use: not selected, not the secondary pane's folder, nothing
        /// in it marked and no read of it pending. The volume's memory
        /// database is released with it.
        /// </summary>
        internal void ReleaseReadAside()
        {
            // A pending read or an analysis that became current or scheduled in the meantime keeps
            // the subtree; every following check is another reason to keep it.
            if (!IsUnreadKeptAnalysis || ReadAsideTasks.ContainsKey(this)) return;
            Main.Content? content = Main.MainWindow.Instance?.DiskCommanderContent;
            FileObject? selected = content?.SelectedFolder;
            // The selected folder lying inside this subtree would otherwise point at detached
            // objects.
            if (ReferenceEquals(selected, this) || selected?.IsChildOf(this) == true) return;
            FileObject? secondary = content?.SecondaryPane?.Folder;
            if (secondary != null && (ReferenceEquals(secondary, this) || secondary.IsChildOf(this))) return;
            // Marks on items below would be dropped by the discard, so any mark keeps the whole
            // analysis.
            if (Logic.Marking.MarkedSet.Instance.Items.Any(item => item.IsChildOf(this))) return;

            // History entries must be dropped before the discard, while IsChildOf can still reach
            // this object through the existing parent links.
            content?.ForgetInHistories(node => node.IsChildOf(this));
            // Discards before the memory database is released, so a later access reads children
            // again instead of using objects built from the released database.
            DiscardChildrenForRescan();
            AbstractVolume? volume = AbstractRootVolume;
            if (volume != null)
            {
                VirtualFiles.ReleaseMemoryDatabase(volume);
            }
        }

        /// <summary>
        /// Detaches a discarded children collection and everything beneath
        /// it from the tree: their subtree markers are set and their child
        /// links dropped, so background work still holding any of these
        /// objects knows they are out of the tree. The links are taken
        /// apart on the thread pool.
        /// </summary>
        private static void DetachDiscarded(MelsaRa.DiskCommander.WinApp.Logic.FileObjectCollection? children)
        {
            if (children == null || children.Count == 0) return;
            // A snapshot of the direct children: replacing this folder's
            // children afterwards must not change what gets taken apart.
            var top = children.ToList();
            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    var stack = new Stack<FileObject>(top);
                    while (stack.Count > 0)
                    {
                        FileObject node = stack.Pop();
                        // The marker is set on every node, including those without loaded
                        // children, before its links are cleared.
                        node._IsDiscarded = true;
                        Logic.FileObjectCollection? nodeChildren = node._Children;
                        // Nodes whose children were never loaded have nothing to take apart below
                        // them.
                        if (nodeChildren == null) continue;
                        node._Children = null;
                        node._SubFolders = null;
                        node._ChildrenWithoutSubRoots = null;
                        FileObjectExtras? extras = node.ExtrasOrNull;
                        if (extras != null)
                        {
                            extras.TreeFolders = null;
                        }
                        foreach (FileObject child in nodeChildren)
                        {
                            stack.Push(child);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Runs off the UI thread with no one awaiting it, so an exception would
                    // otherwise be lost.
                    Shared.Lib.Base.Logging.Internals.Log?.Error("Taking a discarded tree apart failed", ex);
                }
            });
        }

        /// <summary>
        /// Raises the properties that depend on _Children changing.
        /// </summary>
        private void RaisePropertiesChangedChild()
        {
            RaisePropertyChanged("Children");
            RaisePropertyChanged("HasChildren");
            RaisePropertyChanged("ChildrenCount");
        }

        /// <summary>
        /// Adds a child to this object.
        /// If the child is a folder then it is also added to the subfolders collection.
        /// </summary>
        /// <param name="fileObject">The filobject to add</param>
        /// <param name="checkForDuplicates">
        /// Skips the object when one with the same name already exists.
        /// </param>
        /// <returns>True when the child was added.</returns>
        public bool AddChild(FileObject fileObject, bool checkForDuplicates = false)
        {
            // Returns false when the children cannot be read, so nothing is added.
            if (Children == null)
            {
                return false;
            }
            if (checkForDuplicates)
            {
                string? name = fileObject._NodeName;
                // Names are compared ignoring case; a child without a name is never treated as a
                // duplicate.
                if (name != null && Children.Any(p => string.Equals(name, p._NodeName, System.StringComparison.OrdinalIgnoreCase)))
                {
                    return false;
                }
            }
            Children.Add(fileObject);
            // Whenever a child is added this raises PropertyChanged events
            RaisePropertiesChangedChild();

            // If the child is a folder we also add it to the subfolders collection if it doesn't already exists
            if (fileObject.IsFolder || fileObject.IsBrowsableArchive)
            {
                UpdateSubFolders(true);
            }
            return true;
        }

        public void InsertChild(int index, FileObject fileObject)
        {
            if (Children != null)
            {
                Children.Insert(index, fileObject);
                // Whenever a child is added this raises PropertyChanged events
                RaisePropertiesChangedChild();

                // If the child is a folder we also add it to the subfolders collection if it doesn't already exists
                if (fileObject.IsFolder || fileObject.IsBrowsableArchive)
                {
                    UpdateSubFolders(true);
                }
            }
        }

        /// <summary>
        /// Removes a child from this instance
        /// If the child is a folder then it is also removed from the subfolders collection.
        /// </summary>
        /// <param name="fileObject">The filobject to remove</param>
        public void RemoveChild(FileObject fileObject)
        {
            if (Children != null)
            {
                Children.Remove(fileObject);
                // Marks below the removed child are dropped along with it.
                Logic.Marking.MarkedSet.Instance.RemoveSubtree(fileObject, true);
                RaisePropertiesChangedChild();
                // If the child is a folder we also remove it from the subfolders collection
                if (fileObject.IsFolder || fileObject.IsBrowsableArchive)
                {
                    UpdateSubFolders(true);
                }
                // Remove item from all statistics
                fileObject.RemoveFromAllStats();
            }
        }

        private void RemoveFromAllStats()
        {
            for (FileObject? parent = Parent; parent != null; parent = parent.Parent)
            {
                // Each ancestor's list is updated only if it already exists; a missing list is
                // never created here.
                if (parent.ExtrasOrNull?.Duplicates != null && parent.HasDuplicates)
                {
                    if (parent.ExtrasOrNull?.Duplicates?.Remove(this) == true)
                    {
                        parent.RaisePropertyChanged("Duplicates");
                        parent.RaisePropertyChanged("HasDuplicates");
                        parent.RaisePropertyChanged("DuplicatesCount");
                    }
                }
                if (parent.ExtrasOrNull?.LargestFilesStats != null && parent.HasLargestFilesStats)
                {
                    if (parent.ExtrasOrNull?.LargestFilesStats?.Remove(this) == true)
                    {
                        parent.RaisePropertyChanged("LargestFilesStats");
                        parent.RaisePropertyChanged("HasLargestFilesStats");
                        parent.RaisePropertyChanged("LargestFilesStatsCount");
                        parent.RaisePropertyChanged("HasDiskStatistics");
                        parent.RaisePropertyChanged("DiskStatisticsCount");
                    }
                }
                if (parent.ExtrasOrNull?.LargestFolderStats != null && parent.HasLargestFolderStats)
                {
                    if (parent.ExtrasOrNull?.LargestFolderStats?.Remove(this) == true)
                    {
                        parent.RaisePropertyChanged("LargestFolderStats");
                        parent.RaisePropertyChanged("HasLargestFolderStats");
                        parent.RaisePropertyChanged("LargestFolderStatsCount");
                        parent.RaisePropertyChanged("HasDiskStatistics");
                        parent.RaisePropertyChanged("DiskStatisticsCount");
                    }
                }
            }
        }
        public bool IsFolder
        {
            // Anything that is not a file counts as a folder, including group nodes.
            get { return IsVolume || !IsFile; }
        }

        private void ForgetDriveListsAbove()
        {
            for (FileObject? above = Parent; above != null; above = above.Parent)
            {
                if (above.IsSubRoot && above._ChildrenWithoutSubRoots != null)
                {
                    above._ChildrenWithoutSubRoots = null;
                    above.RaisePropertyChanged("ChildrenWithoutSubRoots");
                }
            }
        }

        public void UpdateChildrenWithoutSubRoots()
        {
            // Replaced by a new collection every time; when children are null it stays empty and
            // no change is raised.
            _ChildrenWithoutSubRoots = new MelsaRa.DiskCommander.WinApp.Logic.FileObjectCollection();
            if (Children != null)
            {
                if (IsComputer)
                {
                    foreach (FileObject fileObject in Children)
                    {
                        // Under the computer node the drives of each group are listed, skipping
                        // loaded snapshots and remote storages.
                        if (!fileObject.IsLoadedSnapshots && !fileObject.IsRemoteStorages && fileObject.Children != null)
                        {
                            foreach (FileObject subFolder in fileObject.Children)
                            {
                                _ChildrenWithoutSubRoots.Add(subFolder);
                            }
                        }
                    }
                }
                else if (IsLocalDrives || IsNetworkDrives)
                {
                    // Its children are the returned list
                    foreach (FileObject fileObject in Children)
                    {
                        _ChildrenWithoutSubRoots.Add(fileObject);
                    }
                }
                else
                {
                    // Its children's children are the returned list
                    foreach (FileObject fileObject in Children)
                    {
                        if (fileObject.Children != null)
                        {
                            foreach (FileObject subFolder in fileObject.Children)
                            {
                                _ChildrenWithoutSubRoots.Add(subFolder);
                            }
                        }
                    }
                }

                RaisePropertyChanged("ChildrenWithoutSubRoots");
            }
        }


        public bool HasSubFolders
        {
            get { return _SubFolders != null; }
        }

        /// <summary>
        /// Updates the sub folders.
        /// </summary>
        /// <param name="replaceExisting">True when an existing SubFolders
        /// collection is being replaced, e.g. after children changed.</param>
        private void UpdateSubFolders(bool replaceExisting = false)
        {
            if (Children != null)
            {
                var folders = new MelsaRa.DiskCommander.WinApp.Logic.FileObjectCollection();
                IEnumerable<FileObject> children = Children
                    .Where(p => p.IsTreeSubFolderCandidate);
                foreach (var folder in ApplyTreeSortOrder(this, children))
                {
                    folders.Add(folder);
                }
                // Archives are items of their own in the tree and anchors for
                // the tree-map, so they are also listed as folders
                System.Collections.Generic.List<FileObject> archives = Children
                    .Where(p => p.IsBrowsableArchive).ToList();
                MelsaRa.DiskCommander.WinApp.Logic.FileObjectCollection? treeFolders = null;
                if (archives.Count > 0)
                {
                    // TreeFolders exists only when archives are present; otherwise it is set to
                    // null and the tree falls back to SubFolders.
                    treeFolders = new MelsaRa.DiskCommander.WinApp.Logic.FileObjectCollection(
                        ApplyTreeFolderOrder(this, folders.Concat(archives)));
                }
                // After children changed, the old collection is stale and is overwritten without a
                // check.
                if (replaceExisting)
                {
                    _SubFolders = folders;
                }
                else if (Interlocked.CompareExchange(ref Folder.SubFolders, folders, null) != null)
                {
                    // Lost the race against a writer that built the collection
                    // itself; nothing of ours was published.
                    return;
                }
                if (treeFolders != null)
                {
                    Extras.TreeFolders = treeFolders;
                }
                else if (ExtrasOrNull != null)
                {
                    ExtrasOrNull.TreeFolders = null;
                }
                RaisePropertyChanged("SubFolders");
                RaisePropertyChanged("TreeFolders");
                RaisePropertyChanged("HasAtLeastOneSubFolder");
                RaisePropertyChanged("HasTreeMap");
                RaisePropertyChanged("TreeMapCount");
                RaisePropertyChanged("IsTreeMapProcessing");
            }
        }

        internal bool IsTreeSubFolderCandidate
        {
            get
            {
                // Files never qualify; a reparse point is listed unless the user settings exclude
                // it as a cloud folder.
                return !IsFile
                    && (!IsReparsePoint
                        || !SharedConfig.UserSettings.CloudFolders.IsCloudObjectExcluded(FullName, isFolder: true));
            }
        }

        /// <summary>
        /// Finds the deepest materialized object in this subtree's
        /// children collections by path, never filling children.
        /// </summary>
        internal FileObject? FindLoaded(string path)
        {
            FileObject? node = this;
            while (node != null)
            {
                // Paths are compared without regard to case, as in Windows paths.
                if (string.Equals(node.FullPath, path, StringComparison.OrdinalIgnoreCase)) return node;
                Logic.FileObjectCollection? children = node.LoadedChildren;
                // Descends one level per step and stops, returning null, when no loaded child
                // matches; children are never loaded here.
                node = children?.FirstOrDefault(child =>
                    string.Equals(child.FullPath, path, StringComparison.OrdinalIgnoreCase)
                    || (!child.IsFile && path.StartsWith(child.FullPath.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)));
            }
            return null;
        }

        /// <summary>
        /// Finds the object in the tree matching the supplied path, null if path is invalid or there is no matching item
        /// </summary>
        /// <param name="path">Path to find, example:  \\LoadedSnapshots\\DDR\\F:\\Mapper\\</param>
        /// <returns>The object if found, null otherwise</returns>
        public FileObject? Find(string path)
        {
            if (path == null)
            {
                return null;
            }
            // Expand environment {and user} variables
            path = System.Environment.ExpandEnvironmentVariables(path);
            // Remove last directory separator if last character is \
            path = MelsaRa.Shared.Lib.Base.FileEx.FileOps.RemoveLastDirectorySeparator(path);
            // Returns null when removing the trailing separator gives no path back.
            if (path == null)
            {
                return null;
            }
            // Each part is matched one level deeper; for "C:\\Data\\x" the parts are "C:", "Data"
            // and "x".
            string[] pathParts = path.Split(System.IO.Path.DirectorySeparatorChar);
            FileObject currentScanned = this;
            string p = string.Empty;
            foreach (string pathPart in pathParts)
            {
                // Builds the growing prefix with a trailing separator, e.g. "C:\\" and then
                // "C:\\Data\\", to compare with each child's FullName.
                p = MelsaRa.Shared.Lib.Base.FileEx.FileOps.AddMissingDirectorySeparator(System.IO.Path.Combine(p, pathPart)) ?? string.Empty;
                bool pFound = false;
                // Sub-root groups are searched over all drives, not only their own children, so a
                // drive is found under any group.
                Logic.FileObjectCollection? subItems = currentScanned.IsSubRoot ? AllDrives : currentScanned.Children;
                if (subItems != null)
                {
                    // Live drives are searched ahead of the others.
                    IEnumerable<FileObject> searchOrder = currentScanned.IsSubRoot
                        ? LiveDrivesFirst(subItems)
                        : subItems;
                    foreach (FileObject fo in searchOrder)
                    {
                        // Both sides lose their trailing separator and are compared ignoring case,
                        // so "C:\\" and "c:" match.
                        if (string.Compare(MelsaRa.Shared.Lib.Base.FileEx.FileOps.RemoveLastDirectorySeparator(fo.FullName), MelsaRa.Shared.Lib.Base.FileEx.FileOps.RemoveLastDirectorySeparator(p), true) == 0)
                        {
                            currentScanned = fo;
                            pFound = true;
                            break;
                        }
                    }
                }
                // One part without a match ends the search; no partial result is returned.
                if (!pFound)
                {
                    return null;
                }
            }
            return currentScanned;
        }

        /// <summary>
        /// Live drives ahead of the others; both kept in their own order.
        /// </summary>
        internal static IEnumerable<FileObject> LiveDrivesFirst(IEnumerable<FileObject> drives)
        {
            // Materialized once so the input is read only once for both passes.
            var list = drives.ToList();
            return list.Where(drive => drive.IsLiveData).Concat(list.Where(drive => !drive.IsLiveData));
        }

        public bool AreAllSubfoldersAnalyzed
        {
            get
            {
                Logic.FileObjectCollection? fc = SubFolders;
                if (fc != null)
                {
                    // A list of nothing but remote storages counts as not analyzed, as does a
                    // missing list.
                    if (fc.Any(p => !p.IsRemoteStorages))
                    {
                        return fc.All(p => p.IsRemoteStorages || p.IsFolderAnalyzed);
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is any child folder analyzed.
        /// </summary>
        public bool IsAnyChildFolderAnalyzed
        {
            get
            {
                Logic.FileObjectCollection? fc = SubFolders;
                if (fc == null)
                {
                    return false;
                }
                // Recurses through SubFolders of every level and may materialize children on the
                // way, unlike HasMaterializedAnalyzedDescendant.
                return fc.Any(p => p.IsFolderAnalyzed || p.IsAnyChildFolderAnalyzed);
            }
        }

        /// <summary>
        /// True when a folder in the already materialized subtree is analyzed;
        /// never materializes children to find out.
        /// </summary>
        public bool HasMaterializedAnalyzedDescendant()
        {
            if (_Children == null)
            {
                return false;
            }
            System.Collections.Generic.Stack<FileObject> folders = new System.Collections.Generic.Stack<FileObject>();
            folders.Push(this);
            while (folders.Count > 0)
            {
                FileObject current = folders.Pop();
                if (current._Children == null)
                {
                    continue;
                }
                foreach (FileObject child in current._Children)
                {
                    if (!child.IsFolder)
                    {
                        continue;
                    }
                    // Reads the field directly so no property can load more data.
                    if (child._IsFolderAnalyzed)
                    {
                        return true;
                    }
                    folders.Push(child);
                }
            }
            return false;
        }

        /// <summary>
        /// Determines whether the specified file object is a child or in the children collection.
        /// </summary>
        /// <param name="fileObject">The file object.</param>
        public bool IsChildOf(FileObject fileObject)
        {
            // Compares references, not paths; an object is never a child of itself.
            if (ReferenceEquals(Parent, fileObject))
            {
                return true;
            }
            return Parent?.IsChildOf(fileObject) ?? false;
        }

        /// <summary>
        /// Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        public override string ToString()
        {
            return Name ?? string.Empty;
        }

        public bool IsValidPath
        {
            get
            {
                // Root and sub-root groups are not folders on disk, so Directory.Exists would not
                // apply to them.
                if (IsRoot || IsSubRoot)
                    return true; // "DrivesScannable" doesn't exists as a folder, will throw exception
                if (IsVolume || IsFolder)
                    return System.IO.Directory.Exists(FullPath);
                if (IsFile)
                    return System.IO.File.Exists(FullPath);
                // Reached only for an object that is neither volume, folder nor file.
                throw new ArgumentOutOfRangeException("Wrong FileObject type");
            }
        }

        public bool IsItemMarked
        {
            get { return Logic.Marking.MarkedSet.Instance.Contains(this); }
        }

        #region Marking support

        /// <summary>
        /// Three-state view of this item: true when it is marked itself or every
        /// item it contains is; null when only some items are marked.
        /// </summary>
        public bool? Marked
        {
            get
            {
                return Logic.Marking.MarkedSet.Instance.StateOf(this) switch
                {
                    Logic.Marking.MarkState.Partial => null,
                    Logic.Marking.MarkState.Full => true,
                    _ => false
                };
            }
            set
            {
                // Setting null, the partial state, unmarks the item.
                Logic.Marking.MarkedSet.Instance.Set(this, value ?? false);
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance has marked files (in its sub containers)
        /// </summary>
        public bool HasMarkedFiles
        {
            // Counts marks anywhere in the tree, not only below this object.
            get { return Logic.Marking.MarkedSet.Instance.Count > 0; }
        }


        /// <summary>
        /// Gets a value indicating whether any item is marked
        /// </summary>
        public static bool IsAnyItemMarked
        {
            get { return Logic.Marking.MarkedSet.Instance.Count > 0; }
        }

        /// <summary>
        /// Gets a total number of marked items
        /// </summary>
        public static long MarkedCount
        {
            get { return Logic.Marking.MarkedSet.Instance.Count; }
        }

        /// <summary>
        /// Gets a total number of marked files
        /// </summary>
        public static long MarkedFilesCount
        {
            get { return Logic.Marking.MarkedSet.Instance.GetStatistics().Files; }
        }

        /// <summary>
        /// Gets a total number of marked folders
        /// </summary>
        public static long MarkedFoldersCount
        {
            get { return Logic.Marking.MarkedSet.Instance.GetStatistics().Folders; }
        }

        /// <summary>
        /// Gets a total number of marked volumes
        /// </summary>
        public static long MarkedVolumesCount
        {
            get { return Logic.Marking.MarkedSet.Instance.GetStatistics().Volumes; }
        }

        public static long MarkedFilesSize
        {
            get { return Logic.Marking.MarkedSet.Instance.GetStatistics().Size; }
        }

        /// <summary>
        /// True when part of the marked items is still being counted.
        /// </summary>
        public static bool MarkedStatsOnlyMinimum => Logic.Marking.MarkedSet.Instance.GetStatistics().SizeIsMinimum;

        /// <summary>
        /// Gets all marked file objects
        /// </summary>
        public static Logic.FileObjectCollection? MarkedFileObjects
        {
            get { return Logic.Marking.MarkedSet.Instance.Items; }
        }
        #endregion

        #endregion

        /// <summary>
        /// The node's children when they already exist in memory,
        /// never loading them.
        /// </summary>
        internal Logic.FileObjectCollection? LoadedChildren => HasChildren ? _Children : null;

        internal void NotifyMarkedChanged()
        {
            RaisePropertyChanged("Marked");
            RaisePropertyChanged("IsItemMarked");
            RaisePropertyChanged("HasMarkedFiles");
        }

        #region Construction from the VirtualFiles node tree

        /// <summary>
        /// The type of the underlying abstract object.
        /// </summary>
        private AbstractObjectType ObjectType
        {
            get { return (AbstractObjectType)_ObjectTypeRaw; }
            set { _ObjectTypeRaw = (byte)value; }
        }

        /// <summary>
        /// How opening this node behaves (see <see cref="AbstractType"/>).
        /// </summary>
        private AbstractType NodeAbstractType
        {
            get { return (AbstractType)_AbstractTypeRaw; }
            set { _AbstractTypeRaw = (byte)value; }
        }

        /// <summary>
        /// Constructor for nodes materialized from the database tree.
        /// </summary>
        internal FileObject(FileObject parent, string name, bool isDirectory,
            System.IO.FileAttributes attributes, System.DateTime creationTime,
            System.DateTime lastWriteTime, long size, long sizeOnDisk)
        {
            Parent = parent;
            _NodeName = name;
            ObjectType = isDirectory ? AbstractObjectType.Folder : AbstractObjectType.File;
            NodeAbstractType = AbstractType.Native;
            _CreationTime = creationTime;
            _LastWriteTime = lastWriteTime;
            _FileAttributes = attributes;
            if (!isDirectory)
            {
                // The sizes of reparse points are zeroed
                // (OneDrive placeholders carry a bogus logical size that would
                // otherwise count as megabytes of cloud data on every volume).
                bool isReparse = attributes.HasFlag(System.IO.FileAttributes.ReparsePoint);
                // A reparse file counts with size 0 in every total.
                _Size = isReparse ? 0 : size;
                _SizeOnDisk = isReparse ? 0 : sizeOnDisk;
            }
        }

        /// <summary>
        /// Copies the node data from an abstract object: name and types, for
        /// abstract files also dates and attributes, and for files the sizes.
        /// </summary>
        private void CopyNodeData(AbstractObject abstractObject)
        {
            _NodeName = abstractObject.Name;
            ObjectType = abstractObject.AbstractObjectType;
            NodeAbstractType = abstractObject.AbstractType;
            if (abstractObject is AbstractFile abstractFile)
            {
                _CreationTime = abstractFile.CreationTime;
                _LastWriteTime = abstractFile.LastWriteTime;
                _FileAttributes = abstractFile.FileAttributes;
                if (ObjectType == AbstractObjectType.File)
                {
                    bool isReparse = _FileAttributes.HasFlag(System.IO.FileAttributes.ReparsePoint);
                    _Size = isReparse ? 0 : abstractFile.Size;
                    _SizeOnDisk = isReparse ? 0 : abstractFile.SizeOnDisk;
                }
            }
        }

        /// <summary>
        /// Once the inline data exists, releases the AbstractObject of real
        /// and snapshot files and folders; the node itself stays the same
        /// instance (bindings, marks and references held elsewhere stay valid).
        /// </summary>
        private void ReleaseAbstractObjectIfPossible()
        {
            // Only real and snapshot nodes keep enough inline data to rebuild the object later
            // through MaterializeAbstractObject.
            if (NodeAbstractType != AbstractType.Native && NodeAbstractType != AbstractType.Virtual)
            {
                return;
            }
            if (ObjectType == AbstractObjectType.File || ObjectType == AbstractObjectType.Folder)
            {
                AbstractObject = null;
            }
        }

        /// <summary>
        /// True for nodes backed by real scan data.
        /// </summary>
        internal bool IsNativeNode
        {
            get { return NodeAbstractType == AbstractType.Native; }
        }

        /// <summary>
        /// True for a real file with an archive name whose content is not
        /// stored remotely; not for the files inside it.
        /// </summary>
        public bool IsBrowsableArchive
        {
            get
            {
                return ObjectType == AbstractObjectType.File
                    && NodeAbstractType == AbstractType.Native
                    && MelsaRa.Shared.FileSystem.ArchiveFiles.IsArchiveFileName(_NodeName)
                    && !IsContentStoredRemotely;
            }
        }

        /// <summary>
        /// True for an entry inside an archive being browsed.
        /// </summary>
        public bool IsArchiveEntry
        {
            get { return NodeAbstractType == AbstractType.Archive; }
        }

        /// <summary>
        /// True for a browsable archive or an entry inside one.
        /// </summary>
        public bool IsArchiveOrArchiveEntry
        {
            get { return IsBrowsableArchive || IsArchiveEntry; }
        }

        /// <summary>
        /// True for contents that live in remote storage.
        /// </summary>
        public bool IsRemote
        {
            get { return NodeAbstractType == AbstractType.Remote; }
        }

        /// <summary>
        /// A non-null AbstractObject for this node, materializing one from the
        /// node data when it was dropped.
        /// </summary>
        public AbstractObject AnchorObject
        {
            get { return AbstractObject ?? MaterializeAbstractObject(); }
        }

        /// <summary>
        /// Builds an AbstractObject from the node data alone, used when the
        /// object was dropped.
        /// </summary>
        private AbstractFile MaterializeAbstractObject()
        {
            AbstractObject? parentObject = Parent?.AbstractObject;
            var childType = NodeAbstractType == AbstractType.Virtual ? AbstractType.Virtual : AbstractType.Native;
            // When the parent's object was dropped too, a folder standing for the parent is made
            // from its path instead of rebuilding the whole chain.
            if (parentObject == null && Parent != null)
            {
                parentObject = new AbstractFile(AbstractObjectType.Folder, Parent.AbstractRootVolume)
                {
                    Name = Parent.FullPath,
                    AbstractType = childType
                };
            }
            bool isFile = ObjectType == AbstractObjectType.File;
            return new AbstractFile(ObjectType, parentObject)
            {
                AbstractType = childType,
                Name = _NodeName ?? string.Empty,
                CreationTime = _CreationTime,
                LastWriteTime = _LastWriteTime,
                FileAttributes = _FileAttributes,
                Size = isFile && _Size > 0 ? _Size : 0,
                SizeOnDisk = isFile && _SizeOnDisk > 0 ? _SizeOnDisk : 0
            };
        }

        #endregion

        #region Remembered drives

        /// <summary>
        /// True for the tree's fixed "Remembered drives" group.
        /// </summary>
        public bool IsRememberedDrivesGroup =>
            ReferenceEquals(this, RememberedDrivesGroup) && RememberedDrivesGroup != null;

        /// <summary>
        /// True when a center-panel volume is still the remembered catalog of a
        /// drive, i.e. the drive has not been scanned this session.
        /// </summary>
        public bool IsInRememberedCatalog => Logic.RememberedDriveStore.GhostVolumeOf(this) != null;

        /// <summary>
        /// True for a remembered drive's placeholder in the tree.
        /// </summary>
        public bool IsRememberedCatalogRoot => IsVolume && IsInRememberedCatalog;

        /// <summary>
        /// True when the contents behind this subtree come from a scan read from
        /// file instead of direct file access.
        /// </summary>
        public bool IsReadFromFile
        {
            get
            {
                FileObject? owner = GetVolume?.Parent;
                return owner is { IsLoadedSnapshots: true } || IsInRememberedCatalog;
            }
        }

        /// <summary>
        /// The volume this node belongs to, when its data is a read-out scan.
        /// Resolved through <see cref="GetVolume"/> so it works whether or not
        /// the children have been materialized.
        /// </summary>
        public FileObject? LoadedSnapshotVolume
        {
            get
            {
                FileObject? volume = GetVolume;
                return volume?.Parent is { IsLoadedSnapshots: true } ? volume : null;
            }
        }

        internal DateTime CreationTimeUtc => _CreationTime;
        internal DateTime LastWriteTimeUtc => _LastWriteTime;
        internal System.IO.FileAttributes RawFileAttributes => _FileAttributes;

        /// <summary>
        /// Tooltip of a tree node: the drive name, plus its last known
        /// appearance for a remembered catalog.
        /// </summary>
        public string TreeToolTip =>
            IsVolume && IsVirtual
            && Logic.RememberedDriveStore.FindByCatalog(AbstractRootVolume?.DatabasePath) is { } known
            ? Name + " · " + string.Format(System.Globalization.CultureInfo.CurrentCulture,
                MelsaRa.DiskCommander.WinApp.Properties.Resources.Remembered_LastSeen,
                Logic.RememberedDriveStore.LastSeenLong(known), known.LastLetter)
            : Name ?? string.Empty;

        /// <summary>
        /// Walks the analysed files of this subtree over its loaded children.
        /// </summary>
        internal System.Collections.Generic.IEnumerable<FileObject> AnalysedFiles()
        {
            var folders = new System.Collections.Generic.Stack<FileObject>();
            folders.Push(this);
            while (folders.Count > 0)
            {
                FileObject current = folders.Pop();
                if (current._Children == null) continue;
                // Each children list is copied before use, so a change to the collection while
                // iterating does not throw.
                foreach (FileObject child in current._Children.ToList())
                {
                    if (child.IsFile) yield return child;
                    else if (child.IsFolder) folders.Push(child);
                }
            }
        }

        /// <summary>
        /// The scanned path of this node relative to its volume, for the
        /// comparison with the current content. The volume root stays an
        /// empty path.
        /// </summary>
        internal string PathInVolume
        {
            get
            {
                string volumePath = GetVolume?.FullName ?? string.Empty;
                string fullName = FullName;
                // For volume "C:\\" and "C:\\Data\\x.txt" this gives "Data\\x.txt"; a path outside
                // the volume is returned unchanged.
                return fullName.StartsWith(volumePath, System.StringComparison.OrdinalIgnoreCase)
                    ? fullName[volumePath.Length..].TrimStart('\\')
                    : fullName;
            }
        }

        /// <summary>
        /// Reloads the remembered display values shown in the tree.
        /// </summary>
        internal void RaiseRememberedChanged()
        {
            RaisePropertyChanged("TreeToolTip");
            RaisePropertyChanged("Name");
        }

        #endregion
    }
}
