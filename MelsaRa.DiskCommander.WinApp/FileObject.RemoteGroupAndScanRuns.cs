using Logging = MelsaRa.Shared.Lib.Base.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using MelsaRa.DiskCommander.LibEngine;
using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.DiskCommander.LibEngine.DataStructures;
using MelsaRa.DiskCommander.WinApp.Logic;
using MelsaRa.DiskCommander.WinApp.Logic.RemoteStorage;
using MelsaRa.DiskCommander.WinApp.Logic.Statistics;
using MelsaRa.Shared.FileSystem;
using MelsaRa.Shared.FileSystem.Database;
using MelsaRa.DiskCommander.WinApp.Dialogs;
using MelsaRa.Shared.Lib.Base;
using MelsaRa.Shared.Lib.UI.MVVM;

namespace MelsaRa.DiskCommander.WinApp
{
    public partial class FileObject : ObservableObject
    {
        private static readonly object _ParentTotalsLock = new object();

        #region Remote-storages snapshot operations

        private AbstractVolume CreateRemoteSnapshotVolume()
        {
            if (AbstractObject is not RemoteConnection remoteConnection)
                return null;

            VirtualDrive virtualDrive = new VirtualDrive
            {
                Name = remoteConnection.Name,
                VolumeLabel = remoteConnection.DisplayName,
                SerialNo = RemoteSnapshotSerialPrefix + remoteConnection.Id.ToString("D"),
                MachineName = Environment.MachineName,
                DriveType = DriveType.Network,
                IsReady = true,
                NetworkPath = remoteConnection.Name,
                DateCreated = RemoteAnalysisCreated ?? DateTime.Now
            };
            return new AbstractVolumeDb(null, virtualDrive);
        }

        /// <summary>
        /// Writes the materialized content of this folder, recursively, to the snapshot database.
        /// Analyzed folders carry their files along; otherwise a folder is only written when it
        /// contains analyzed content, so a partial remote analysis snapshots as the same partial shape.
        /// </summary>
        private void DumpRemoteChildrenToDatabase(FileDatabase fileDatabase, AbstractFile copy, IProgress<ProgressDialog.ProgressState> progress, CancellationTokenSource cancellationToken, ProgressDialog.ProgressState progressState)
        {
            // A folder goes into the database when it was analyzed itself or when there is
            // analyzed content below it. Unanalyzed branches are left out, but the ancestors of
            // analyzed content are kept so that content still has a path.
            if (IsFolderAnalyzed || HasMaterializedAnalyzedDescendant())
                fileDatabase.InsertFolder(copy);

            // The counter goes up whether or not the folder was written, so progress tracks the
            // folders visited.
            progressState.CurrentValue++;

            FileObjectCollection children = _Children;
            if (children == null)
                return;

            if (IsFolderAnalyzed)
            {
                // the file objects carry content, timestamps and attributes into the snapshot
                foreach (FileObject fileObject in children.Where(p => p.IsFile).ToList())
                {
                    fileDatabase.InsertFile(new AbstractFile(AbstractObjectType.File, copy)
                    {
                        Name = fileObject.Name ?? string.Empty,
                        CreationTime = fileObject.CreationTimeUtc,
                        LastWriteTime = fileObject.LastWriteTimeUtc,
                        Size = fileObject.Size,
                        SizeOnDisk = fileObject.SizeOnDisk,
                        FileAttributes = fileObject.RawFileAttributes
                    }, copy);

                    progressState.CurrentValue++;
                    // Cancellation is checked after each insert, so the row written last stays in
                    // the database and the snapshot holds a prefix of the tree.
                    if (cancellationToken.IsCancellationRequested)
                        return;
                    progress.Report(progressState);
                }
            }

            // The folder list is copied with ToList, so changes to the children during the dump do
            // not break the loop.
            foreach (FileObject folderObject in children.Where(p => p.IsFolder).ToList())
            {
                // The subfolder's copy names this folder's copy as its parent. That parent link is
                // what builds the folder path in the snapshot.
                folderObject.DumpRemoteChildrenToDatabase(fileDatabase, RemoteFolderCopy(folderObject, copy), progress, cancellationToken, progressState);

                if (cancellationToken.IsCancellationRequested)
                    return;
                progress.Report(progressState);
            }
        }

        #endregion

        #region Remote-storages snapshot helpers

        /// <summary>
        /// Folder objects of the per-scan snapshot database (AbstractFile is only a raw data carrier there).
        /// </summary>
        private AbstractFile RemoteRootCopy()
        {
            if (AbstractObject is not RemoteConnection remoteConnection)
                return null;

            return new AbstractFile(AbstractObjectType.Folder, null)
            {
                Name = remoteConnection.Name,
                FileAttributes = FileAttributes.Directory
            };
        }

        private static AbstractFile RemoteFolderCopy(FileObject folder, AbstractFile parent)
        {
            return new AbstractFile(AbstractObjectType.Folder, parent)
            {
                Name = folder.Name ?? string.Empty,
                CreationTime = folder.CreationTimeUtc,
                LastWriteTime = folder.LastWriteTimeUtc,
                FileAttributes = folder.RawFileAttributes
            };
        }

        #endregion

        #region Remote-storages group

        /// <summary>
        /// The child under the Computer node that holds the remote-storage connection nodes.
        /// </summary>
        public static FileObject RemoteStoragesGroup { get; private set; }

        /// <summary>
        /// Synchronizes the remote-storages subtree with the settings.
        /// Connections that are unchanged survive the settings change: only added ones are created,
        /// removed or changed ones are discarded (closing their connection).
        /// </summary>
        /// <param name="selectedFolder">
        /// The folder that is currently refreshed by the caller.
        /// The return value says whether that folder (or one of its ancestors) was discarded here,
        /// so the caller can hand the refresh to another folder instead.
        /// </param>
        /// <returns>True when <paramref name="selectedFolder"/> was discarded here.</returns>
        public static bool UpdateRemoteStorages(FileObject selectedFolder = null)
        {
            if (Computer?.AbstractObject == null)
                return false;

            bool selectedFolderDiscarded = false;

            RemoteStorageConnections remoteStorages = SharedConfig.UserSettings.RemoteStorages ?? new RemoteStorageConnections();
            if (Edition.IsValnoLio)
            {
                // the shown part of remote storages clears up
                if (RemoteStoragesGroup != null)
                {
                    // This is worked out before the group is removed, while the parent chain still
                    // leads to the group.
                    selectedFolderDiscarded = selectedFolder?.IsSameOrChildOf(RemoteStoragesGroup) ?? false;

                    // The children are only disposed, not removed one by one; removing the group
                    // from the Computer node takes them all off the tree.
                    foreach (FileObject child in RemoteStoragesGroup.Children?.ToList() ?? new List<FileObject>())
                        DisposeRemoteNode(child);

                    Computer.RemoveChild(RemoteStoragesGroup);
                    RemoteStoragesGroup = null;
                }

                return selectedFolderDiscarded;
            }

            if (RemoteStoragesGroup == null)
            {
                RemoteStoragesGroup = new FileObject(new AbstractFile(AbstractObjectType.RemoteStorages, Computer.AbstractObject), Computer)
                {
                    _Children = new FileObjectCollection()
                };
                Computer.AddChild(RemoteStoragesGroup, false);
            }

            // discard connection nodes that the settings no longer contain, or whose connection data differs
            foreach (FileObject child in RemoteStoragesGroup.Children?.ToList() ?? new List<FileObject>())
            {
                // A node with no stored settings counts as removed. A node whose Id is still in
                // the settings but whose data differs is also rebuilt rather than updated in
                // place.
                RemoteStorageConnection settings = RemoteNodeSettings.TryGetValue(child, out RemoteStorageConnection association) ? remoteStorages.Find(association.Id) : null;
                if (settings == null || !SameSettings(association, settings))
                {
                    // the refreshed folder goes with its discarded connection node
                    selectedFolderDiscarded |= selectedFolder?.IsSameOrChildOf(child) ?? false;

                    RemoteStoragesGroup.RemoveChild(child);
                    DisposeRemoteNode(child);
                }
            }

            // add nodes for connections that have none yet, in settings order
            for (int configuredRemoteIndex = 0; configuredRemoteIndex < remoteStorages.Count; configuredRemoteIndex++)
            {
                RemoteStorageConnection connection = remoteStorages[configuredRemoteIndex];

                FileObject fileObject = RemoteStoragesGroup.Children?.FirstOrDefault(n =>
                    RemoteNodeSettings.TryGetValue(n, out RemoteStorageConnection nodeSettings) && nodeSettings.Id == connection.Id);
                if (fileObject == null)
                {
                    fileObject = new FileObject(RemoteStorageAccess.CreateConnection(connection, RemoteStoragesGroup.AbstractObject), RemoteStoragesGroup);
                    // A clone is stored so that later edits to the settings object cannot change
                    // the snapshot that SameSettings compares against.
                    RemoteNodeSettings[fileObject] = connection.Clone();
                    // The index is capped at the current child count, because nodes that were kept
                    // can leave fewer children than the settings index and inserting past the end
                    // would fail.
                    RemoteStoragesGroup.InsertChild(Math.Min(configuredRemoteIndex, RemoteStoragesGroup.Children?.Count ?? 0), fileObject);
                }
                else
                {
                    // the connection is reset, and a failed load is retried on a refresh
                    if (fileObject.AbstractObject is RemoteConnection remoteConnection)
                    {
                        remoteConnection.Reset();
                        if (fileObject.HasRemoteLoadError)
                            _ = fileObject.ReloadRemoteAsync();
                    }
                }
            }

            return selectedFolderDiscarded;
        }

        /// <summary>
        /// The connection node that belongs to a remote-storage connection.
        /// </summary>
        public static FileObject FindRemoteConnectionNode(Guid id)
        {
            return RemoteStoragesGroup?.Children?.FirstOrDefault(n => n.AbstractObject is RemoteConnection remoteConnection && remoteConnection.Id == id);
        }

        /// <summary>
        /// The connection node that owns the longest matching connection root.
        /// </summary>
        public static FileObject FindRemoteConnectionNode(string path, out string relativePath)
        {
            // When no connection matches, the result is a null node with an empty relative path.
            relativePath = string.Empty;

            FileObject found = null;
            int length = -1;
            string relative = null;
            foreach (FileObject fileObject in RemoteStoragesGroup?.Children?.ToList() ?? new List<FileObject>())
            {
                if (fileObject.AbstractObject is not RemoteConnection remoteConnection)
                    continue;

                // When several connection roots match, the longest name wins, so a nested root is
                // preferred over its prefix. The Name length is used as the match length.
                if (remoteConnection.Name.Length > length && remoteConnection.TryGetRelativePath(path, out relative))
                {
                    found = fileObject;
                    length = remoteConnection.Name.Length;
                    relativePath = relative;
                }
            }
            return found;
        }

        /// <summary>
        /// Finds a node of a remote storage by path, loading the children along the way.
        /// Returns null when no connection or no child on the path matches; when the path
        /// leads to a file, the folder that contains it is returned.
        /// </summary>
        public static async Task<FileObject> FindRemoteAsync(string path)
        {
            FileObject node = FindRemoteConnectionNode(path, out string relativePath);
            // Only backslashes separate parts, and empty parts from doubled separators are
            // skipped. A path that is just the connection root returns the connection node.
            string[] pathParts = relativePath.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < pathParts.Length; i++)
            {
                string pathPart = pathParts[i];

                if (node == null || node.IsFile)
                    return null;

                await node.LoadRemoteChildrenAsync();

                // Names are compared ordinal and case-sensitive, so a path that differs only in
                // case does not match.
                FileObject child = node.Children?.FirstOrDefault(c => string.Equals(c._NodeName, pathPart, StringComparison.Ordinal));
                if (child == null)
                    return null;

                if (child.IsFile)
                    return node;

                node = child;
            }
            return node;
        }

        private static void DisposeRemoteNode(FileObject node)
        {
            // The load is cancelled before the connection is disposed, so a listing that is still
            // running does not use a disposed connection.
            node.CancelRemoteLoad();
            RemoteNodeSettings.Remove(node);

            if (node.AbstractObject is RemoteConnection remoteConnection)
                remoteConnection.Dispose();
        }

        private static bool SameSettings(RemoteStorageConnection a, RemoteStorageConnection b)
        {
            // The trusted certificate hash and SSL flag are part of the comparison, so changing
            // either one rebuilds the node and its connection.
            return a.Id == b.Id && a.Kind == b.Kind
                && a.Name == b.Name && a.Location == b.Location && a.UserName == b.UserName
                && a.UseSsl == b.UseSsl
                && a.BucketName == b.BucketName && a.Region == b.Region && a.Prefix == b.Prefix && a.S3VirtualHostedStyle == b.S3VirtualHostedStyle
                && a.TrustedCertificateSha256 == b.TrustedCertificateSha256
                && a.UploadStorageClass == b.UploadStorageClass;
        }

        #endregion

        /// <summary>
        /// Updates the volume's scan progress, at most every 250 ms for the same volume.
        /// </summary>
        private static void UpdateScanProgressThrottled(FileObject volume)
        {
            if (volume == null)
                return;

            long now = Environment.TickCount64;
            // RuntimeHelpers.GetHashCode gives an identity hash that overridden Equals or
            // GetHashCode cannot change. Two volumes with the same hash would share one throttle
            // window.
            int volumeHash = RuntimeHelpers.GetHashCode(volume);

            // a lost race just reports once more; the worst case is two reports right in a row
            if (Volatile.Read(ref _LastProgressVolume) == volumeHash && now - Interlocked.Read(ref _LastProgressTick) < 250)
                return;

            Volatile.Write(ref _LastProgressVolume, volumeHash);
            Interlocked.Exchange(ref _LastProgressTick, now);

            volume.UpdateScanProgressValue();
        }

        /// <summary>
        /// Called on the scan root at the start of a scan that refreshes it - its totals are remembered,
        /// so that at the end only the delta against them is added to the ancestors.
        /// </summary>
        internal void BeginScanAsRoot()
        {
            FileObjectExtras extras = Extras;
            extras.PreScanFolderSizeOnDisk = FolderSizeOnDisk;
            extras.PreScanFolderSize = FolderSize;
            extras.PreScanFileCount = FileCount;
            extras.PreScanFolderCount = FolderCount;

            _IsCurrentScanRoot = true;
        }

        /// <summary>
        /// Adds the delta of the scan root's totals against <see cref="FileObjectExtras.PreScanFolderSizeOnDisk"/> and
        /// the other totals before the scan to its ancestors, up to the remote storages node at most.
        /// </summary>
        private void ApplyScanTotalsToAncestors(bool cancel)
        {
            FileObjectExtras extras = ExtrasOrNull;
            // Each delta is the root's total now minus the total saved at the start of the scan.
            // If 10 GB was recorded before and the rescan finds 12 GB, the ancestors gain 2 GB.
            // Without saved values the baseline is 0, so the whole total is added.
            long sizeOnDiskDelta = FolderSizeOnDisk - (extras?.PreScanFolderSizeOnDisk ?? 0);
            long sizeDelta = FolderSize - (extras?.PreScanFolderSize ?? 0);
            long fileCountDelta = FileCount - (extras?.PreScanFileCount ?? 0);
            long folderCountDelta = FolderCount - (extras?.PreScanFolderCount ?? 0);

            for (FileObject ancestor = Parent; ancestor != null; ancestor = ancestor.Parent)
            {
                lock (_ParentTotalsLock)
                {
                    if (sizeOnDiskDelta != 0)
                        ancestor.FolderSizeOnDisk += sizeOnDiskDelta;
                    if (sizeDelta != 0)
                        ancestor.FolderSize += sizeDelta;
                    if (fileCountDelta != 0)
                        ancestor.FileCount += fileCountDelta;
                    if (folderCountDelta != 0)
                        ancestor.FolderCount += folderCountDelta;
                }

                // After a cancelled scan the ancestors keep their sums but are not marked as
                // analyzed.
                if (!cancel)
                    ancestor.IsFolderAnalyzed = true;

                ancestor.RaisePropertiesChangedAfterAnalysis();

                // The climb stops at the remote storages node, so remote scans never add to the
                // Computer node or to anything above it.
                if (ancestor.IsRemoteStorages)
                    break;
            }

            GetVolume?.UpdateScanProgressValue();
        }

        /// <summary>
        /// Starts the scan of all scheduled scan roots concurrently and waits until they are done.
        /// </summary>
        private async Task ScanAllFoldersConcurrently()
        {
            List<Task> allFolderScansTask = new List<Task>();
            foreach (FileObject startFileObject in ScanFileObjects.Keys)
            {
                if (ScanFileObjects[startFileObject].IsScheduled)
                {
                    // The counters are reset before the scan starts, because the finished
                    // subfolders add their totals on top of these values.
                    startFileObject.ResetAll();  // reset folder numbers
                    allFolderScansTask.Add(startFileObject.ScanOneFolderPreparation());
                }
            }

            // ConfigureAwait(false) resumes on the thread pool, so the code after this await must
            // not touch UI objects directly.
            await Task.WhenAll(allFolderScansTask).ConfigureAwait(false);
        }

        /// <summary>
        /// Reads the children of a node that was discarded for a rescan on a background thread.
        /// </summary>
        private void ReadDiscardedChildrenInBackground()
        {
            Task.Run(() =>
            {
                try
                {
                    _ = Children;
                }
                catch (Exception exception)
                {
                    Logging.Internals.Log?.Debug("Reading {0} after discarding it for a rescan failed: {1}", Name, exception.Message);
                }
            });
        }

        private void InitChildren()
        {
            if (IsFolder || IsBrowsableArchive)
            {
                // a discarded node is not read anymore
                if (_IsDiscarded)
                    return;

                if (IsRemote)
                {
                    _ = LoadRemoteChildrenAsync();
                    return;
                }

                if (!HasChildren && IsAccessible)
                {
                    // children discarded for a rescan are not read on the UI thread
                    if (ChildrenAwaitingRescan.ContainsKey(this) && (Application.Current?.Dispatcher?.CheckAccess() ?? false))
                    {
                        // Updating the value from 0 to 1 lets only one UI access start the
                        // background read; later accesses just return until that read has
                        // finished.
                        if (ChildrenAwaitingRescan.TryUpdate(this, 1, 0))
                            ReadDiscardedChildrenInBackground();
                        return;
                    }

                    // the UI thread doesn't wait for a build that runs elsewhere already
                    bool buildAdded = ChildrenBuildsInFlight.TryAdd(this, 0);
                    // If the build was not added, another thread is building already. A UI-thread
                    // caller returns without children instead of blocking, while a background
                    // caller builds a copy that the CompareExchange below may throw away.
                    if (!buildAdded && (Application.Current?.Dispatcher?.CheckAccess() ?? false))
                        return;

                    FileObjectCollection newChildren;
                    try
                    {
                        newChildren = new FileObjectCollection();
                        try
                        {
                            newChildren.FindFiles(this, LocalScanTracker);
                        }
                        catch (Win32Exception win32Exception)
                        {
                            // 5 = ERROR_ACCESS_DENIED
                            if (win32Exception.NativeErrorCode == 5)
                                IsAccessible = false;
                        }

                        // the first finished build wins
                        Interlocked.CompareExchange(ref _Children, newChildren, null);
                    }
                    finally
                    {
                        // Only the thread that added the in-flight entry removes it. A second
                        // builder must not end the first builder's claim.
                        if (buildAdded)
                            ChildrenBuildsInFlight.TryRemove(this, out _);
                    }

                    RaisePropertiesChangedChild();

                    // The entry is removed only when the children were discarded for a rescan; the
                    // tree bindings that were given no children while they waited are then told to
                    // refresh.
                    if (ChildrenAwaitingRescan.TryRemove(this, out _))
                    {
                        RaiseOnUIThread(() =>
                        {
                            RaisePropertyChanged("SubFolders");
                            RaisePropertyChanged("HasSubFolders");
                            RaisePropertyChanged("TreeFolders");
                            RaisePropertyChanged("ChildrenWithoutSubRoots");
                            if (IsVolume)
                                ForgetDriveListsAbove();
                        });
                    }

                    if (IsBrowsableArchive)
                        RaisePropertyChanged("TreeFolders");
                }
            }
        }

        private void NotifyParentOfFinishedScan(bool cancel = false)
        {
            // mark the folder as analyzed
            IsFolderAnalyzed = !cancel;

            // remove flag for the in progress flag
            IsScanInProgress = false;

            // remove its parents InProgress flag
            if (_IsCurrentScanRoot)
                ResetParentsScanInProgress();

            // Finished
            if (!cancel && IsFolderAnalyzed)
                GetIncrementalTracker()?.AddFolder(this);

            // add to parents -- a scan root adds the delta of its totals to all its ancestors,
            // any other folder adds its totals to its parent
            if (_IsCurrentScanRoot)
            {
                ApplyScanTotalsToAncestors(cancel);
            }
            else if (Parent != null)
            {
                // A non-root folder adds its full totals, because its parent's totals started from
                // zero for this scan; a scan root adds only a delta, because its ancestors already
                // hold its old totals.
                lock (_ParentTotalsLock)
                {
                    Parent.FolderSizeOnDisk += FolderSizeOnDisk;
                    Parent.FolderSize += FolderSize;
                    Parent.FolderCount += FolderCount;
                    Parent.FileCount += FileCount;
                }

                // the last finished child updates the progress (throttled) and goes up a level
                if (Interlocked.Decrement(ref Parent.Folder.ScanCurrentFolderCount) <= 0)
                {
                    FileObject.UpdateScanProgressThrottled(Parent.GetVolume);

                    // the count reaches zero on exactly one pass -> this is the only place that goes up a level
                    Parent.NotifyParentOfFinishedScan(cancel);
                }
            }

            // remove the scan item from the scan dictionary AFTER the accumulations are done
            if (_IsCurrentScanRoot)
                FinishScan();
        }

        /// <summary>
        /// Indicates whether this folder is the root of a scan.
        /// </summary>
        public bool IsRootScanFolder
        {
            get { return ScanFileObjects.ContainsKey(this); }
        }

        /// <summary>
        /// Removes entries of the scan dictionary that neither run nor are scheduled and whose folder is gone.
        /// </summary>
        internal static void ForgetScanRoots(Func<FileObject, bool> isGone)
        {
            foreach (KeyValuePair<FileObject, ScanTracker> pair in ScanFileObjects.ToList())
            {
                // Entries that are running or scheduled are always kept, whatever isGone says.
                if (!pair.Value.IsRunning && !pair.Value.IsScheduled && isGone(pair.Key))
                    ScanFileObjects.TryRemove(pair.Key, out _);
            }
        }

        /// <summary>
        /// The totals of the incremental trackers of the scans at or below this folder.
        /// Null when there are none.
        /// </summary>
        public ScanTotals? LiveScanTotals
        {
            get
            {
                if (IncrementalTrackers.IsEmpty)
                    return null;

                long fileCount = 0;
                long folderCount = 0;
                long sizeOnDisk = 0;
                bool any = false;
                foreach (KeyValuePair<FileObject, IncrementalStatsTracker> item in IncrementalTrackers)
                {
                    if (item.Key.IsSameOrChildOf(this) == false)
                        continue;

                    // on the computer node the trackers of the remote storages are not counted
                    if (IsComputer && RemoteStoragesGroup != null && item.Key.IsSameOrChildOf(RemoteStoragesGroup))
                        continue;

                    ScanTotals totals = item.Value.GetTotals();
                    fileCount += totals.FileCount;
                    folderCount += totals.FolderCount;
                    sizeOnDisk += totals.SizeOnDisk;
                    any = true;
                }
                if (!any)
                    return null;

                return new ScanTotals { FileCount = fileCount, FolderCount = folderCount, SizeOnDisk = sizeOnDisk };
            }
        }

        /// <summary>
        /// Cancels all runs
        /// </summary>
        public static void CancelAllRuns()
        {
            foreach (FileObject fileObject in ScanFileObjects.Keys.ToList())
                fileObject.CancelRun();
        }

        /// <summary>
        /// Cancels the scan of this folder's scan root
        /// </summary>
        public void CancelRun()
        {
            // cancel this folder's own scan, otherwise the one of its nearest scan root
            if (ScanFileObjects.TryGetValue(this, out FileObject.ScanTracker tracker))
                tracker.Cancel();
            else
                LocalScanTracker?.Cancel();
        }

        /// <summary>
        /// Indicates whether any scan is running or pending
        /// </summary>
        public static bool IsAnyScanRunningOrScheduled
        {
            get { return ScanFileObjects.Any(p => p.Value.IsRunning || p.Value.IsScheduled); }
        }

        /// <summary>
        /// Running or pending scan roots.
        /// </summary>
        public static IReadOnlyList<FileObject> RunningScanRoots
        {
            get { return ScanFileObjects.Where(p => p.Value.IsRunning || p.Value.IsScheduled).Select(p => p.Key).ToList(); }
        }

        /// <summary>
        /// Indicates whether any scan is running
        /// </summary>
        public static bool IsAnyScanRunning
        {
            get { return ScanFileObjects.Any(p => p.Value.IsRunning); }
        }

        /// <summary>
        /// Indicates the number of currently scheduled scans
        /// </summary>
        public static int GetScheduledCount()
        {
            return ScanFileObjects.Count(p => p.Value.IsScheduled == true);
        }

        /// <summary>
        /// Indicates the number of currently scheduled + running scans
        /// </summary>
        public static int GetQueuedAndRunningCount()
        {
            return ScanFileObjects.Count(p => p.Value.IsScheduled == true || p.Value.IsRunning == true);
        }

        /// <summary>
        /// Indicates whether any scan was cancelled
        /// </summary>
        public static bool IsAnyScanCancelled
        {
            get { return ScanFileObjects.Any(p => p.Value.IsCancelled); }
        }

        internal bool IsSameOrChildOf(FileObject fileObject)
        {
            return fileObject == this || IsChildOf(fileObject);
        }

        /// <summary>
        /// Indicates whether this folder's own scan root is running or pending
        /// </summary>
        public bool IsScanRunningOrScheduled
        {
            get
            {
                FileObject.ScanTracker tracker = this.LocalScanTracker;
                if (tracker != null)
                    return tracker.IsRunning || tracker.IsScheduled;

                // a sub root shows the scans of its children, apart from the remote storages
                return this.IsSubRoot && (this.Children?.Any(p => p.IsRemoteStorages == false && p.IsScanRunningOrScheduled) ?? false);
            }
        }

        /// <summary>
        /// Indicates whether a scan below this folder is running or pending
        /// </summary>
        public bool IsScanRunningOrScheduledBelow
        {
            get
            {
                if (ScanFileObjects.Count == 0)
                    return false;

                // check the additional roots: a scan that was started at a subfolder
                foreach (KeyValuePair<FileObject, FileObject.ScanTracker> pair in ScanFileObjects)
                    if (pair.Value.IsRunning || pair.Value.IsScheduled)
                        if (!object.ReferenceEquals(pair.Key, this) && pair.Key.IsChildOf(this))
                            return true;

                return false;
            }
        }

        /// <summary>
        /// Indicates whether the scan of this folder's root was cancelled
        /// </summary>
        public bool IsScanCancelled
        {
            get { return LocalScanTracker?.IsCancelled ?? false; }
        }

        /// <summary>
        /// The scan of this folder's root (the nearest ancestor scan if there is no own run)
        /// </summary>
        private FileObject.ScanTracker LocalScanTracker
        {
            get
            {
                // fast exit when no scan exists
                if (ScanFileObjects.IsEmpty)
                    return null;

                // The own entry wins over any ancestor's, so a sub-scan that was started inside a
                // running scan reports to its own tracker.
                for (FileObject fileObject = this; fileObject != null; fileObject = fileObject.Parent)
                    if (ScanFileObjects.TryGetValue(fileObject, out FileObject.ScanTracker tracker))
                        return tracker;
                return null;
            }
        }

        /// <summary>
        /// Thins the InProgress reports out at source: at most one report every 200 ms, across all threads.
        /// </summary>
        private static bool MayReportInProgress()
        {
            long now = Environment.TickCount64;
            long last = Interlocked.Read(ref _LastInProgressReportTicks);
            // TickCount64 keeps growing and does not wrap, so this subtraction stays valid for as
            // long as the process runs.
            if (now - last < 200)
                return false; // at most one report every 200 ms

            // The compare-exchange succeeds for only one of the threads that passed the time
            // check, so a burst of reports from several threads lets through just one per 200 ms.
            return Interlocked.CompareExchange(ref _LastInProgressReportTicks, now, last) == last;
        }

        /// <summary>
        /// Reports to the statistics of the running scan root (the nearest ancestor with a running scan)
        /// </summary>
        public void ScanReport(ScanProgressState.StateType stateType)
        {
            // InProgress reports are throttled
            if (stateType == ScanProgressState.StateType.InProgress && !MayReportInProgress())
                return;

            LocalScanTracker?.ProgressState.Progress?.Report(stateType);
        }

        private void RaiseScanStatusPropertyChanges()
        {
            RaisePropertyChanged("IsScanProgressValueVisible");
            RaisePropertyChanged("IsScanStatusFinishedVisible");
            RaisePropertyChanged("IsScanStatusScheduledVisible");
            RaisePropertyChanged("IsScanStatusCancelledVisible");
            RaisePropertyChanged("IsScanRunningOrScheduled");
        }

        /// <summary>
        /// Reports the scan status changes to all subfolders
        /// </summary>
        public void UpdateScanStatus()
        {
            // status changes only go out when anything listens
            if (HasPropertyChangedSubscribers)
                RaiseOnUIThread(RaiseScanStatusPropertyChanges);
        }
    }
}
