using Microsoft.Data.Sqlite;
using MelsaRa.DiskCommander.LibEngine;
using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.DiskCommander.WinApp.Logic;
using MelsaRa.DiskCommander.WinApp.Logic.Marking;
using MelsaRa.DiskCommander.WinApp.Logic.Statistics;
using MelsaRa.DiskCommander.WinApp.Main;
using MelsaRa.Shared.FileSystem;
using MelsaRa.Shared.Lib.Base;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.UI.MVVM;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Logging = MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.DiskCommander.WinApp;

public partial class FileObject : ObservableObject {
    public static async Task InitReadDrives() {
        // The background task is read once into a local, because the shared field is cleared in
        // the finally.
        Task<AbstractVolumesDb>? driveEnumeration = DriveEnumeration;
        if (driveEnumeration == null) {
            return;
        }

        AbstractVolumesDb? db = null;
        try {
            db = await driveEnumeration.ConfigureAwait(true);
        } catch (Exception ex) {
            Logging.Internals.Log?.Error("Enumerating the drives in the background failed", ex);
        } finally {
            DriveEnumeration = null;
        }

        // A failed or faulted background enumeration falls back to enumerating the drives here, so
        // the drive list is filled either way.
        ApplyValidDrives(db ?? EnumerateDrives());
        AddValidDrives();
        UpdateRemoteStorages(null);
    }

    private async Task ApplyRemoteListing(Task<(List<FileObject>, Exception?)> read, RemoteLoad load) {
        List<FileObject> list = [];
        Exception? readException = null;

        try {
            (list, readException) = await read.ConfigureAwait(true);
        } catch (Exception ex) {
            readException = ex;
            Logging.Internals.Log?.Error("Reading a remote folder failed", ex);
        }

        try {
            // Toggling off while the listing was running: keep the folder collapsed.
            if (load.Cancellation.IsCancellationRequested) {
                // Only the load that is still registered for this folder may clear it; a newer
                // load started after the toggle keeps its entry and its children.
                if (RemoteLoads.TryGetValue(this, out RemoteLoad? current) && ReferenceEquals(current, load)) {
                    RemoteLoads.Remove(this);
                    // Whatever the canceled listing produced is discarded – the user did not ask for it.
                    DiscardChildrenForRescan();
                }
                return;
            }

            if (readException != null) {
                RemoteErrors.AddOrUpdate(this, readException);
                Logging.Internals.Log?.Warning("Reading {0} failed: {1}", FullPath, readException.Message);
            }

            _Children ??= new FileObjectCollection();
            // Marks held on the old children are dropped before they are replaced, so no mark
            // keeps pointing at an object that left the tree.
            if (_Children.Count > 0) {
                MarkedSet.Instance.RemoveSubtree(this, false);
            }

            _Children.ReplaceAll(list);
            RemoteLoads.Remove(this);
            UpdateSubFolders(true);
            RaisePropertiesChangedChild();
            RaisePropertyChanged(nameof(SubFolders));
            RaisePropertyChanged(nameof(HasSubFolders));
            RaisePropertyChanged(nameof(TreeFolders));
        } finally {
            // The cancellation source is disposed on every path, including the early return after
            // a cancel, and the remote state is raised again so the UI leaves its loading state.
            load.Cancellation.Dispose();
            RaiseRemoteStateChanged();
        }
    }

    private async Task RereadWatchedFolder() {
        string? path = SelectedFolderWatchPath;
        FileObjectCollection? children = _Children;
        if (path == null || children == null || IsAnyScanRunningOrScheduled) {
            return;
        }

        List<FileObject>? found;
        try {
            found = await Task.Run(() => Logic.LocalFiles.List(path)).ConfigureAwait(true);
        } catch (Exception ex) {
            Logging.Internals.Log?.Warning("Reading " + path + " again failed: " + ex.Message);
            return;
        }

        // The state is checked again after the await: a scan may have started meanwhile, or the
        // children collection may have been swapped, and then the stale listing is dropped.
        if (found == null || IsAnyScanRunningOrScheduled || !ReferenceEquals(children, _Children)) {
            return;
        }

        // Names are compared ignoring case, and with duplicate names the first listed entry wins;
        // a null name counts as an empty name.
        Dictionary<string, FileObject> foundByName = new(StringComparer.OrdinalIgnoreCase);
        foreach (FileObject item in found) {
            foundByName.TryAdd(item.Name ?? string.Empty, item);
        }

        HashSet<string> kept = new(StringComparer.OrdinalIgnoreCase);
        bool changed = false;
        // The loop walks a copy, because Remove takes entries out of the collection being walked.
        foreach (FileObject existing in children.ToList()) {
            // An entry with the same name is kept only if it is still the same kind, so a file
            // that became a folder, or the other way round, is removed and then added again fresh.
            if (foundByName.TryGetValue(existing.Name ?? string.Empty, out FileObject? match) && match.IsFile == existing.IsFile) {
                kept.Add(existing.Name ?? string.Empty);
                // For a kept file only a size change counts as a change; folders that are kept are
                // not compared.
                if (existing.IsFile && match.Size != existing.Size) {
                    changed |= _FileChanged(existing.FullName);
                }
            } else {
                existing.Remove();
                changed = true;
            }
        }

        foreach (FileObject item in found) {
            if (!kept.Contains(item.Name ?? string.Empty)) {
                changed |= AddFoundChild(this, item, false);
            }
        }

        // The drive totals are refreshed only once per re-read, and only when something was added,
        // removed or changed.
        if (changed) {
            RefreshDrive(Path.GetPathRoot(path));
        }
    }

    #region Scan All Folders
    public async Task ScanFolder() {
        try {
            // The cached grade is cleared before scanning, so it is worked out again from the new
            // totals.
            _FillGradeValue = null;
            await ScanAllFoldersConcurrently();
        } catch (Exception ex) {
            Logging.Internals.Log?.Error("ScanFolder", ex);
        }
    }

    public async Task ScanChildrenOfThisFolder() {
        try {
            ScanTracker? tracker = LocalScanTracker;
            if (IsRemote) {
                // Remote children are read in before their file sizes are added up; a cancel
                // during that read ends the scan as unfinished.
                ReadRemoteChildrenForScan(tracker?.ProgressState.CancellationToken?.Token ?? CancellationToken.None);
                if (tracker?.IsCancelled ?? false) {
                    ScanReport(ScanProgressState.StateType.InProgress);
                    NotifyParentOfFinishedScan(true);
                    return;
                }
            }

            if (Children != null) {
                int fileCount = 0;
                bool throttle = ResponsivenessConfig.IsThrottlingEnabled;
                // With throttling off the interval is int.MaxValue, so the modulo test never hits
                // and the loop never yields.
                int fileYieldInterval = throttle
                    ? ResponsivenessConfig.GetFileYieldInterval()
                    : int.MaxValue;
                bool cloudFoldersExcluded = SharedConfig.UserSettings.CloudFolders.IsExcluded;

                // Accumulate deltas locally and add them to the shared fields once –
                // the concurrent child scans then write to distinct objects only.
                long addedSizeOnDisk = 0;
                long addedSize = 0;
                long addedFiles = 0;

                // Incrementally update name-filter statistics per file instead of
                // rescanning the queries against the full database later.
                IncrementalStatsTracker? incrementalTracker = GetIncrementalTracker();

                foreach (FileObject item in Children) {
                    // Folders, reparse points and online-only files (when cloud folders are
                    // excluded) add nothing to the sizes or counts.
                    if (!item.IsFile || item.IsReparsePoint ||
                        (cloudFoldersExcluded && item.IsAvailableOnlineOnly)) {
                        continue;
                    }

                    if (tracker?.IsCancelled ?? false) {
                        ScanReport(ScanProgressState.StateType.InProgress);
                        NotifyParentOfFinishedScan(true);
                        return;
                    }

                    addedSizeOnDisk += item.SizeOnDisk;
                    addedSize += item.Size;
                    addedFiles++;

                    incrementalTracker?.AddFile(item);

                    if (++fileCount % fileYieldInterval == 0) {
                        await Task.Yield();
                    }
                }

                // Files directly in this folder count both in the totals and in the
                // without-subfolders totals; subfolder scans add only to the totals.
                FolderSizeOnDisk += addedSizeOnDisk;
                FolderSize += addedSize;
                FolderSizeOnDiskWithoutSubfolders += addedSizeOnDisk;
                FolderSizeWithoutSubfolders += addedSize;
                FileCount += addedFiles;

                if (incrementalTracker != null) {
                    RequestIncrementalStatisticsUpdate();
                }
            }

            List<FileObject>? localFolders = null;
            if (Children != null) {
                foreach (var item in Children) {
                    // A reparse-point folder is scanned only when it is not an excluded cloud
                    // object; plain folders are always scanned.
                    if (item.IsFile == false &&
                        (item.IsReparsePoint == false ||
                         SharedConfig.UserSettings.CloudFolders.IsCloudObjectExcluded(item.FullName, true) == false)) {
                        (localFolders ??= []).Add(item);
                    }
                }
            }

            ScanCurrentFolderCount = localFolders?.Count ?? 0;

            // With no subfolders the parent is told right away that this folder has finished, so
            // the count of folders the parent waits on still goes down.
            if (localFolders == null || ScanCurrentFolderCount == 0) {
                NotifyParentOfFinishedScan(false);
                return;
            }

            int folderCount = 0;
            bool throttleFolders = ResponsivenessConfig.IsThrottlingEnabled;
            int folderYieldInterval = throttleFolders
                ? ResponsivenessConfig.GetFolderYieldInterval()
                : int.MaxValue;

            foreach (var folderPa in localFolders) {
                if (tracker?.IsCancelled ?? false) {
                    NotifyParentOfFinishedScan(true);
                    return;
                }

                // FolderCount goes up before the child scan starts, so it also counts folders
                // whose scan then fails or is skipped.
                FolderCount++;
                Task folderScan;
                // Below the depth limit a child folder scan starts on this thread, so it runs
                // synchronously up to its first real await; deeper levels go to the thread pool,
                // so recursion down a deep tree never grows one stack without bound. In
                // synchronous mode a child starts on this thread only when no synchronization
                // context is present, because the blocking wait below would keep its continuations
                // from running.
                if (_scanInlineDepth < MaxScanInlineDepth &&
                    (ScanProgressState.RunScanAsync || SynchronizationContext.Current == null)) {
                    // The depth counter is raised only around starting the child scan, and the
                    // finally lowers it even when starting throws, so later siblings are not
                    // forced onto the thread pool.
                    _scanInlineDepth++;
                    try {
                        folderScan = folderPa.ScanOneFolder();
                    } finally {
                        _scanInlineDepth--;
                    }
                } else {
                    var capturedFolder = folderPa;
                    folderScan = Task.Run(() => capturedFolder.ScanOneFolder());
                }

                // In synchronous mode each child folder is waited on before the next one starts,
                // so folders are always scanned one after another in this loop.
                if (ScanProgressState.RunScanAsync) {
                    await folderScan.ConfigureAwait(false);
                } else {
                    folderScan.Wait();
                }

                // Thin out continuations for dense analyzes: large scans enqueue thousands of
                // child folder continuations that otherwise keep the dispatcher saturated for
                // minutes after the scan returned.
                if (++folderCount % folderYieldInterval == 0) {
                    await Task.Yield();
                }
            }
        } catch (Exception ex) {
            Logging.Internals.Log?.Error("ScanChildrenOfThisFolder", ex);
        }
    }

    public async Task ScanOneFolder() {
        try {
            IsScanInProgress = true;

            // Folders that cannot be read, plain reparse points, excluded cloud folders below the
            // sub-root and folders already analysed are reported as done without going into them.
            if (IsScanCancelled) {
                ScanReport(ScanProgressState.StateType.Cancelled);
                NotifyParentOfFinishedScan(true);
            } else if (!IsAccessible ||
                       (IsReparsePoint &&
                        !SharedConfig.UserSettings.CloudFolders.IsCloudObject(FullName, IsFolder)) ||
                       (!IsSubRoot &&
                        SharedConfig.UserSettings.CloudFolders.IsExcluded &&
                        SharedConfig.UserSettings.CloudFolders.IsCloudObjectExcluded(FullName, IsFolder)) ||
                       IsFolderAnalyzed) {
                ScanReport(ScanProgressState.StateType.InProgress);
                NotifyParentOfFinishedScan(false);
            } else {
                await ScanChildrenOfThisFolder().ConfigureAwait(false);
            }
        } catch (Exception ex) {
            Logging.Internals.Log?.Error("ScanOneFolder", ex);
        }
    }

    // Nothing starts TriggerAnalysis: it queries a statistics database (name filters, largest
    // files, grades) whose parts are not in this program.
#if false
    /// <summary>
    /// Being async void, this method must catch every exception itself; an unhandled one here would
    /// crash the process.
    /// </summary>
    public async void TriggerAnalysis(AnalysisType analysisStats) {
        try {
            await Task.Run(() => {
                using (var _tt2 = StatisticsRange.Trace("QueryNameFilterToStatisticsProvider")) {
                    StatisticsRange _QueryToFrom(StatisticsRange statisticsDesired, string name,
                        string nameColumnName, string? extraWhere, string? logging) {
                        using (var _tt = Tracker.Trace(logging)) {
                            // When incremental tracking already produced the statistics, skip the full DB re-query
                            if (statisticsDesired.RequestedStatistics == AnalysisType.None ||
                                _AreIncrementalStatisticsAvailable(name, extraWhere)) {
                                return statisticsDesired;
                            }

                            using DeferredWrites suspendWrites = new DeferredWrites(LocalFiles.DatabaseFilename);
                            using SqliteConnection conn = LocalFiles.DatabaseConnection;

                            return StatisticsRange.QueryToFrom(statisticsDesired, conn, SharedConfig.ProcessorManager, name, nameColumnName, extraWhere);
                        }
                    }

                    _ = LocalFiles.DoTransaction(() => {
                        NameFilterExecutables = _QueryToFrom(NameFilterExecutables, "NameFilterExecutables", "*.exe", DbFiles.SqlExecutablesWhere, "QueryToFrom(\"NameFilterExecutables\")");

                        // Each archive pattern gets the previous result passed in and returns the
                        // updated one, so the .zip, .rar, .7z and .tgz queries all build on the
                        // same archive statistics.
                        NameFilterArchives = _QueryToFrom(NameFilterArchives, "NameFilterArchives", "*.zip", DbFiles.SqlArchivesWhere, "QueryToFrom(\"NameFilterArchives\")");

                        NameFilterArchives = _QueryToFrom(NameFilterArchives, "NameFilterArchives", "*.rar", DbFiles.SqlArchivesWhere, "QueryToFrom(\"NameFilterArchives\")");
                        NameFilterArchives = _QueryToFrom(NameFilterArchives, "NameFilterArchives", "*.7z", DbFiles.SqlArchivesWhere, "QueryToFrom(\"NameFilterArchives\")");

                        NameFilterArchives = _QueryToFrom(NameFilterArchives, "NameFilterArchives", "*.tgz", DbFiles.SqlArchivesWhere, "QueryToFrom(\"NameFilterArchives\")");

                        NameFilterFolders = _QueryToFrom(NameFilterFolders, "NameFilterFolders", "", DbFiles.SqlFolderWhere, "QueryToFrom(\"NameFilterFolders\")");

                        NameFilterSymbolicPaths = _QueryToFrom(NameFilterSymbolicPaths, "NameFilterSymbolicPaths", "", DbFiles.SqlSymbolicPathsWhere, "QueryToFrom(\"NameFilterSymbolicPaths\")");
                    });

                    ValuesFilterFilesMatching = [
                        new("Executables", NameFilterExecutables),
                        new("Archives", NameFilterArchives),
                        new("Folders", NameFilterFolders),
                        new("Symbolic paths", NameFilterSymbolicPaths)
                    ];

                    // The model is cleared under its lock, so a reader on another thread rebuilds
                    // it from the new values.
                    lock (_modelFilterFilesMatchingLock) {
                        _modelFilterFilesMatching = null;
                    }
                }

                using (var _tt = Tracker.Trace("DbHelper.LoadLargestFilesFolders")) {
                    int topSize = SharedConfig.UserSettings.GeneralConfig.PreCalculatedLargest;

                    DbHelper.LoadLargestFilesFolders(topSize, LargestFiles, LargestFolders);
                }

                using (var _tt = Tracker.Trace("AnalysisOnDatabase.UpdateGradeForLargestFolders")) {
                    AnalysisOnDatabase.UpdateGradeForLargestFolders(LargestFolders);
                }

                using (var _tt = Tracker.Trace("AnalysisOnDatabase.TriggerFileManager")) {
                    AnalysisOnDatabase.TriggerFileManager(LargestFiles);
                }

                using (var _tt = Tracker.Trace("GradeValue")) {
                    _FillGradeValue = null;
                }
            });

            // The window is refreshed on the caller's context only once all the database work has
            // finished.
            MainWindow.Instance?.UpdateContent(UpdateContentFlags.All);
        } catch {
            // The window may have closed; the results remain available
        }
    }
#endif
    #endregion
}
