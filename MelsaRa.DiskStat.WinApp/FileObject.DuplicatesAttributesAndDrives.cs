/*
 * Finds duplicate files in the analyzed tree, exposes file attributes and which commands are
 * allowed, and builds the drive tree under the root. ProcessDuplicates is the entry point.
 * FindCandidates groups files by size through AddDuplicateCandidate, and CleanUpCandidates(false)
 * trims those groups. Then each pass runs GenerateHashesForAllCandidates, FindDuplicates and
 * CleanUpCandidates(true), and widens the hashed window until no size group is left. These steps
 * share DuplicateCandidatesBySizeList, DuplicateCandidatesByChecksumList, HashIndex,
 * HashChunkLength, BytesRead and DuplicatesProgressState. For drives, InitRoot creates the
 * Computer node, InitValidDrives adds the category nodes, and AddVolume places each volume under
 * its category.
 */
#nullable enable

#region USING DIRECTIVES

using Microsoft.Win32.SafeHandles;

using MelsaRa.DiskImage.EAL.Lib;
using MelsaRa.Shared.FileSystem;
using MelsaRa.DiskCommander.LibEngine.Checksum;
using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.DiskStat.WinApp.Logic;
using MelsaRa.DiskStat.WinApp.Main;
using MelsaRa.DiskStat.WinApp.UI.MainControls;
using MelsaRa.Shared.Lib.Base;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.UI.MVVM;

using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Threading;

#endregion USING DIRECTIVES

namespace MelsaRa.DiskStat.WinApp
{
    public partial class FileObject : ObservableObject
    {

        #region METHODS

        #region Duplicate File Search

        /// <summary>
        /// Publishes the duplicate search state to the application state manager and refreshes the
        /// duplicates header buttons. Idle is set only when no scan and no other analysis is
        /// running, so that finishing this search does not hide another job's status.
        /// </summary>
        private void UpdateDuplicateSearchApplicationState()
        {
            if (IsDuplicatesProcessing)
            {
                var folderNames = new List<string>();
                var name = GetDisplayNameForStatusBar();
                if (!string.IsNullOrEmpty(name))
                    folderNames.Add(name);
                Logic.ApplicationStateManager.Instance.SetSearchingDuplicates(folderNames);
            }
            else if (!IsAnyScanRunningOrScheduled && !IsAnyAnalysisRunning())
            {
                Logic.ApplicationStateManager.Instance.SetIdle(false, null, false);
            }

            var mainWindow = MainWindow.Instance;
            var contentControl = mainWindow?.DiskStatContent?.DuplicatesListControl?.MainControlHeader;
            if (contentControl != null && mainWindow != null)
            {
                // The two flags are read on the calling thread before the queued lambda runs, so
                // the header shows the state at the time of this call. The update itself runs on
                // the UI thread at Background priority.
                bool isAnalyzed = IsFolderAnalyzed;
                bool isScanRunning = IsScanRunningOrScheduled;
                _ = mainWindow.Dispatcher.BeginInvoke(DispatcherPriority.Background, () => contentControl.SetButtonState(isScanRunning, isAnalyzed));
            }
        }

        /// <summary>
        /// True while any of the six other analyses is processing; it keeps
        /// UpdateDuplicateSearchApplicationState from switching to idle.
        /// </summary>
        private bool IsAnyAnalysisRunning()
        {
            return IsLargestFilesStatsProcessing || IsLargestFoldersStatsProcessing || IsFileTypeStatsProcessing || IsFileCategoryStatsProcessing || IsTreeMapProcessing || IsUsedSpaceStatsProcessing;
        }

        /// <summary>
        /// Reads the backing field, not Duplicates, because the Duplicates getter can start a scan.
        /// </summary>
        public bool HasDuplicates
        {
            get
            {
                return _Duplicates != null;
            }
        }

        /// <summary>
        /// HasDuplicates is tested first, so a count of 0 is returned without going through the
        /// Duplicates getter and starting a scan.
        /// </summary>
        public long DuplicatesCount
        {
            get
            {
                return !HasDuplicates ? 0 : Duplicates?.Count ?? 0;
            }
        }

        /// <summary>
        /// For a plain folder, meaning neither sub-root nor volume, the getter returns true as soon
        /// as its volume has results, whatever the stored flag holds. The setter only stores the
        /// value and raises no change notification.
        /// </summary>
        public bool AnalyzeDuplicates
        {
            get
            {
                if (!IsSubRoot && !IsVolume)
                {
                    if (GetVolume?.HasDuplicates ?? false)
                        return true;
                }

                return _AnalyzeDuplicates;
            }
            set
            {
                if (_AnalyzeDuplicates != value)
                {
                    _AnalyzeDuplicates = value;
                }
            }
        }

        /// <summary>
        /// Loaded lazily: the first read after the folder is analyzed, with AnalyzeDuplicates true
        /// and no result yet, starts ScanFilesAndFoldersStats for duplicates and still returns
        /// null. The flag is cleared before the scan starts. For a volume or sub-root, this keeps
        /// later reads from starting a second scan.
        /// </summary>
        public FileObjectCollection? Duplicates
        {
            get
            {
                if (_Duplicates == null && IsFolderAnalyzed && AnalyzeDuplicates)
                {
                    AnalyzeDuplicates = false;
                    ScanFilesAndFoldersStats(AnalysisType.Duplicates);
                }
                return _Duplicates;
            }
            set
            {
                // HasDuplicates and DuplicatesCount derive from the same field, so all three
                // notifications are raised on every change of reference.
                if (!ReferenceEquals(value, _Duplicates))
                {
                    _Duplicates = value;
                    RaisePropertyChanged("Duplicates");
                    RaisePropertyChanged("HasDuplicates");
                    RaisePropertyChanged("DuplicatesCount");
                }
            }
        }

        /// <summary>
        /// Set per pass by GenerateHashesForAllCandidates; its Hash decides which checksum group
        /// the file joins.
        /// </summary>
        public FileChecksum? FileChecksum { get; set; }

        /// <summary>
        /// Rebuilds the checksum map from scratch on each pass. Only files in size groups with at
        /// least two entries are hashed, using the current HashIndex and HashChunkLength. A file
        /// whose Hash comes back null joins no group and so cannot be matched in this pass. The
        /// last constructor argument is true only when iteration is 1. BytesRead accumulates across
        /// passes and drives the progress bar.
        /// </summary>
        private void GenerateHashesForAllCandidates(int iteration)
        {
            DuplicateCandidatesByChecksumList.Clear();

            foreach (var size in DuplicateCandidatesBySizeList.Keys)
            {
                if (DuplicateCandidatesBySizeList[size]?.Count > 1)
                {
                    foreach (var fileObject in DuplicateCandidatesBySizeList[size])
                    {
                        if (DuplicatesProgressState.IsCancelled)
                            throw new OperationCanceledException();

                        fileObject.FileChecksum = new FileChecksum(fileObject.FullName, fileObject.Size, HashIndex, HashChunkLength, 1 == iteration);
                        if (fileObject.FileChecksum.Hash != null)
                        {
                            BytesRead += fileObject.FileChecksum.BytesRead;
                            DuplicatesProgressState.SetCurrentValue(BytesRead);

                            if (!DuplicateCandidatesByChecksumList.ContainsKey(fileObject.FileChecksum.Hash))
                            {
                                DuplicateCandidatesByChecksumList.Add(fileObject.FileChecksum.Hash, new FileObjectCollection { fileObject });
                            }
                            else
                            {
                                DuplicateCandidatesByChecksumList[fileObject.FileChecksum.Hash].Add(fileObject);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Depth-first walk with an explicit stack instead of recursion. A folder is entered only
        /// when its children are loaded, it is analyzed, a sub-root or a volume, and it is not
        /// excluded. Reparse-point files and subfolders are skipped, so links are not followed.
        /// Empty files and online-only files never become candidates. Cancellation is checked for
        /// every file and subfolder and ends the walk with OperationCanceledException.
        /// </summary>
        private void FindCandidates(FileObject root)
        {
            var folders = new Stack<FileObject>(new[] { root });
            while (folders.Any())
            {
                var item = folders.Pop();
                if (item?.Children != null && (item.IsFolderAnalyzed || item.IsSubRoot || item.IsVolume) && !item.IsFileObjectExcluded)
                {
                    foreach (var child in item.Children.Where(p => p.IsFile && !p.IsReparsePoint))
                    {
                        if (DuplicatesProgressState.IsCancelled)
                            throw new OperationCanceledException();

                        if (!child.IsAvailableOnlineOnly && child.Size > 0 && !child.IsFileObjectExcluded)
                            child.AddDuplicateCandidate();
                    }

                    if (item?.SubFolders != null)
                    {
                        foreach (var folder in item.SubFolders.Where(p => !p.IsReparsePoint))
                        {
                            if (DuplicatesProgressState.IsCancelled)
                                throw new OperationCanceledException();

                            if ((folder.IsFolderAnalyzed || folder.IsSubRoot || folder.IsVolume) && !folder.IsFileObjectExcluded)
                                folders.Push(folder);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For each hash group of two or more files, the first file stands for the group. When
        /// IsDuplicate accepts it, that file goes into the results and the others are attached to
        /// it. The group's files are then removed from the size groups, so later passes do not hash
        /// them again. Groups that are not yet accepted stay in place for the next, wider pass.
        /// </summary>
        private void FindDuplicates(ref FileObjectCollection duplicates, FileObject root)
        {
            foreach (var hash in DuplicateCandidatesByChecksumList.Keys)
            {
                if (DuplicatesProgressState.IsCancelled)
                    throw new OperationCanceledException();

                if (DuplicateCandidatesByChecksumList[hash].Count > 1)
                {
                    var fileObject = DuplicateCandidatesByChecksumList[hash][0];
                    if (IsDuplicate(fileObject))
                    {
                        duplicates.Add(fileObject);
                        fileObject.AddDuplicatesToThisFile();
                        RemoveCandidatesByHash(hash);
                    }
                }
            }
        }

        /// <summary>
        /// Replaces DuplicatesOfThisFile with a new collection even when nothing qualifies. Every
        /// other member of this file's hash group is added to it and points back to this file
        /// through AnchorForDuplicatesOfThisFile.
        /// </summary>
        private void AddDuplicatesToThisFile()
        {
            DuplicatesOfThisFile = new FileObjectCollection();
            if (HasThisFileDuplicatesByChecksum)
            {
                if (FileChecksum?.Hash != null)
                {
                    foreach (var fileObject in DuplicateCandidatesByChecksumList[FileChecksum.Hash])
                    {
                        if (fileObject != this)
                        {
                            DuplicatesOfThisFile?.Add(fileObject);
                            fileObject.AnchorForDuplicatesOfThisFile = this;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Besides the two group checks, a match counts only once the hashed window reaches the end
        /// of the file. For example, with HashIndex 0 and HashChunkLength 4096, a 3000-byte file
        /// qualifies, while a 10000-byte file must wait for later, wider passes.
        /// </summary>
        private bool IsDuplicate(FileObject fileObject)
        {
            return fileObject.IsFile && fileObject.IsAnchorForDuplicatesByChecksum && fileObject.HasThisFileDuplicatesByChecksum && (HashIndex + HashChunkLength >= fileObject.Size);
        }

        /// <summary>
        /// Drops the whole size group for this key and does nothing when the key is absent.
        /// </summary>
        private void RemoveCandidate(long key)
        {
            if (DuplicateCandidatesBySizeList.ContainsKey(key))
            {
                _ = DuplicateCandidatesBySizeList.Remove(key);
            }
        }

        /// <summary>
        /// Removes the entire size group of this file's size, not just this file. Size 0 is skipped
        /// because FindCandidates never adds empty files.
        /// </summary>
        private void RemoveCandidate(FileObject fileObject)
        {
            if (fileObject.Size > 0)
            {
                RemoveCandidate(fileObject.Size);
            }
        }

        /// <summary>
        /// Takes the first file's size as the size-group key for the whole hash group and removes
        /// each of its files from that group. A size group left empty is deleted, so
        /// CandidatesExist can turn false.
        /// </summary>
        private void RemoveCandidatesByHash(string hash)
        {
            if (!DuplicateCandidatesByChecksumList.ContainsKey(hash))
            {
                return;
            }

            var fileObjects = DuplicateCandidatesByChecksumList[hash];
            if (fileObjects == null || fileObjects.Count == 0)
            {
                return;
            }

            // The whole group is looked up under this single size.
            long key = fileObjects[0].Size;

            if (DuplicateCandidatesBySizeList.ContainsKey(key))
            {
                foreach (FileObject fo in fileObjects)
                {
                    _ = DuplicateCandidatesBySizeList[key].Remove(fo);
                }

                if (DuplicateCandidatesBySizeList[key].Count == 0)
                {
                    _ = DuplicateCandidatesBySizeList.Remove(key);
                }
            }
        }

        /// <summary>
        /// Removes size groups with one file or none, since they cannot hold duplicates. A null
        /// group gives a lifted comparison of false and is kept. With removeNonMatchingChecksums,
        /// it also drops size groups whose size fits inside the current window, because
        /// FindDuplicates has already handled them. Files whose hash matched no other file are
        /// removed from their size group as well.
        /// </summary>
        private void CleanUpCandidates(bool removeNonMatchingChecksums)
        {
            // Keys are copied with ToList because RemoveCandidate deletes entries during the loop,
            // and changing a Dictionary while enumerating it throws.
            foreach (var size in DuplicateCandidatesBySizeList.Keys.ToList())
            {
                if (DuplicatesProgressState.IsCancelled)
                    throw new OperationCanceledException();

                // Remove all size candidates with only non duplicates
                if (DuplicateCandidatesBySizeList[size]?.Count <= 1)
                {
                    RemoveCandidate(size);
                }
                else
                {
                    if (removeNonMatchingChecksums)
                    {
                        if (DuplicateCandidatesBySizeList[size]?.Count > 0)
                        {
                            // Uses the same bound as IsDuplicate: size at or below HashIndex +
                            // HashChunkLength means the whole file was hashed.
                            if (DuplicateCandidatesBySizeList[size]?[0].Size <= HashIndex + HashChunkLength)
                                RemoveCandidate(size);
                        }
                    }
                }
            }

            if (removeNonMatchingChecksums)
            {
                foreach (var hash in DuplicateCandidatesByChecksumList.Keys.ToList())
                {
                    if (DuplicatesProgressState.IsCancelled)
                        throw new OperationCanceledException();

                    // Remove all checksum candidates with only non duplicates
                    if (DuplicateCandidatesByChecksumList[hash]?.Count <= 1)
                    {
                        RemoveCandidatesByHash(hash);
                    }
                }
            }
        }

        /// <summary>
        /// Ends the hashing loop in ProcessDuplicates once no size group is left.
        /// </summary>
        private bool CandidatesExist
        {
            get
            {
                return DuplicateCandidatesBySizeList.Count > 0;
            }
        }

        /// <summary>
        /// Returns the anchor files of all duplicate groups, or null when cancelled. InitDuplicates
        /// resets the shared search state first, which also happens in the nested call.
        /// </summary>
        private FileObjectCollection? ProcessDuplicates(FileObject startFolder)
        {
            try
            {
                InitDuplicates();

                DuplicatesProgressState.Init(MainWindow.Instance?.DiskStatContent.DuplicatesListControl.ScanProgressControl);
                DuplicatesProgressState.Logarithmic = false;

                var stopwatch = new Stopwatch();
                stopwatch.Start();

                var duplicates = new FileObjectCollection();

                // A plain folder is never searched by itself. Its volume is searched once, through
                // a nested call whose result is stored on the volume. The folder then gets the
                // anchors whose FullName lies under it. The filter checks the anchor's path only,
                // so a group whose anchor lies outside the folder is left out.
                if (!startFolder.IsSubRoot && !startFolder.IsVolume)
                {
                    if ((startFolder.GetVolume?.HasDuplicates != true) && startFolder.GetVolume != null)
                    {
                        startFolder.GetVolume.Duplicates = ProcessDuplicates(startFolder.GetVolume);
                    }

                    if (startFolder?.GetVolume?.Duplicates != null)
                    {
                        foreach (var item in startFolder.GetVolume.Duplicates.Where(p => startFolder.IsParentFolderOf(p.FullName)))
                        {
                            duplicates.Add(item);
                        }
                    }
                    return duplicates;
                }

                FindCandidates(startFolder);
                // The first cleanup drops single-file size groups before any file is read.
                CleanUpCandidates(false);

                // Sum of all candidate file sizes, used as the progress maximum. For example,
                // groups {100, 100} and {5, 5, 5} give 215 bytes.
                long totalBytesToRead = DuplicateCandidatesBySizeList?.Values?.Sum(p => p?.Sum(n => n.Size)) ?? 0;
                DuplicatesProgressState.SetMaxValue(totalBytesToRead);

                // Each pass hashes the remaining candidates, takes the confirmed groups and prunes
                // the rest. It repeats until every size group is either resolved or removed.
                int iteration = 0;
                do
                {
                    GenerateHashesForAllCandidates(iteration);
                    FindDuplicates(ref duplicates, startFolder);
                    CleanUpCandidates(true);

                    if (iteration > 0)
                    {
                        HashIndex += HashChunkLength;
                        if (HashChunkLength < MaxHashChunkLength)
                            HashChunkLength *= 2;
                    }
                    iteration++;
                    Internals.Log?.Debug($"ProcessDuplicates: Duplikate={duplicates.Count}, Iteration ={iteration}, HashChunkLength={HashChunkLength} Bytes, TotalBytesToRead ={totalBytesToRead} Bytes, BytesRead ={BytesRead} Bytes, TimeElapsed={stopwatch.Elapsed.TotalSeconds} sec");
                } while (CandidatesExist);

                DuplicateSearchCompletedTime = DateTime.Now;
                return duplicates;
            }
            catch (OperationCanceledException)
            {
                // Every cancellation check in the helpers throws OperationCanceledException, which
                // ends up here. The search is marked as cancelled and gets no completion time.
                WasDuplicateSearchCancelled = true;
                DuplicateSearchCompletedTime = null;
                return null;
            }

        }

        /// <summary>
        /// Tri-state summary of the Marked flags of this file's duplicates. The value is null when
        /// there is no list, when the list holds no non-null entries, or when the flags differ. For
        /// example, true, true, false gives null, and true, true gives true.
        /// </summary>
        public bool? MarkedDuplicates
        {
            get
            {
                if (DuplicatesOfThisFile == null)
                    return null;

                bool? value = null;
                bool b = true;
                foreach (var fileObject in DuplicatesOfThisFile)
                {
                    if (fileObject == null)
                        continue;

                    if (b)
                    {
                        value = fileObject.Marked;
                        b = false;
                    }
                    else
                    {
                        if (value != fileObject.Marked)
                            return null;
                    }
                }
                return value;
            }
            set
            {
                // Compares with the computed getter value, so a write that matches the current
                // summary does nothing. Writing null to a uniform list marks every duplicate
                // false, because GetValueOrDefault turns null into false.
                if (MarkedDuplicates != value)
                {
                    MarkAllDuplicatesOfThisFile(value);
                    RaisePropertyChanged("MarkedDuplicates");
                }
            }
        }

        /// <summary>
        /// A null value clears the marks. The status bar and mark-all headers are refreshed after
        /// the loop.
        /// </summary>
        private void MarkAllDuplicatesOfThisFile(bool? value)
        {
            if (DuplicatesOfThisFile == null)
                return;

            foreach (var fileObject in DuplicatesOfThisFile)
            {
                if (fileObject != null)
                    fileObject.Marked = value.GetValueOrDefault();
            }
            MainWindow.Instance?.UpdateContent(UpdateContentFlags.StatusBar | UpdateContentFlags.MarkAllHeaders);
        }

        /// <summary>
        /// A null argument leaves that side's marks unchanged: selectOriginal applies to the
        /// anchors, selectDuplicates to their attached duplicates. Reading Duplicates here can
        /// start a scan through its getter. The status bar is refreshed even when there are no
        /// duplicates.
        /// </summary>
        public void MarkAllDuplicates(bool? selectOriginal, bool? selectDuplicates)
        {
            if (Duplicates != null)
            {
                foreach (var fileObject in Duplicates)
                {
                    if (selectOriginal != null)
                    {
                        fileObject.Marked = selectOriginal.Value;
                    }

                    if (selectDuplicates != null)
                    {
                        if (fileObject?.DuplicatesOfThisFile != null && fileObject.DuplicatesOfThisFileCount > 0)
                        {
                            foreach (var duplicate in fileObject.DuplicatesOfThisFile)
                            {
                                duplicate.Marked = selectDuplicates.Value;
                            }
                        }
                    }
                }
            }
            MainWindow.Instance?.UpdateContent(UpdateContentFlags.StatusBar | UpdateContentFlags.MarkAllHeaders);
        }

        #endregion Duplicate File Search
        #region Common Properties

        /// <summary>
        /// Returns default(DateTime) when no AbstractFile is present, and otherwise the last write
        /// time in local time.
        /// </summary>
        public DateTime ModifiedDate
        {
            get
            {
                AbstractFile abstractFile = AbstractFile;
                if (abstractFile == null)
                    return default;
                return abstractFile.LastWriteTime.ToLocalTime();
            }
        }

        /// <summary>
        /// Same fallback as ModifiedDate, applied to the creation time.
        /// </summary>
        public DateTime CreationDate
        {
            get
            {
                AbstractFile abstractFile = AbstractFile;
                if (abstractFile == null)
                    return default;
                return abstractFile.CreationTime.ToLocalTime();
            }
        }

        /// <summary>
        /// These attribute properties pass through AbstractFile or AbstractObject and report false
        /// when it is missing.
        /// </summary>
        public bool IsHidden
        {
            get
            {
                return AbstractFile?.IsHidden ?? false;
            }
        }

        public bool IsFile
        {
            get
            {
                return AbstractObject?.IsFile ?? false;
            }
        }

        public bool IsReparsePoint
        {
            get
            {
                return AbstractFile?.IsReparsePoint ?? false;
            }
        }

        public bool IsAvailableOnlineOnly
        {
            get
            {
                return AbstractFile?.IsAvailableOnlineOnly ?? false;
            }
        }

        public bool IsCompressed
        {
            get
            {
                return AbstractFile?.IsCompressed ?? false;
            }
        }

        public bool IsEncrypted
        {
            get
            {
                return AbstractFile?.IsEncrypted ?? false;
            }
        }

        /// <summary>
        /// Lowercased with its leading period, for example ".txt". A name without an extension gets
        /// the resource text Extension_None instead.
        /// </summary>
        public string Extension
        {
            get
            {
                string extension = System.IO.Path.GetExtension(Name);
                return !string.IsNullOrEmpty(extension) ? extension.ToLowerInvariant() : WinApp.Properties.Resources.Extension_None;
            }
        }

        /// <summary>
        /// Drops the first character of Extension whenever it is longer than one character, for
        /// example ".txt" becomes "txt".
        /// </summary>
        public string ExtensionWithoutPeriod
        {
            get
            {
                return Extension.Length <= 1 ? Extension : Extension[1..];
            }
        }

        /// <summary>
        /// Updates length, length on disk. Returns the difference between the old and the new values
        /// </summary>
        /// <returns>(sizeOnDiskDiff, sizeDiff)</returns>
        public (long, long) UpdateSizeAndGetDiff(bool forceUpdate = false)
        {
            // The tuple puts the on-disk difference first and the logical size difference second.
            long sizeDiff = 0, sizeOnDiskDiff = 0;

            try
            {
                // Once both sizes are cached and no update is forced, they are kept and no
                // difference is reported.
                if (_Size != null && _SizeOnDisk != null && !forceUpdate)
                {
                    return (0, 0);
                }

                // A reparse point is pinned to size 0 on both counts and reports no difference,
                // even if nonzero sizes were cached before.
                if (IsReparsePoint)
                {
                    _Size = 0;
                    _SizeOnDisk = 0;
                    return (_SizeOnDisk.Value, _Size.Value);
                }

                // Missing caches start at 0, so the first call reports the full sizes as the
                // difference.
                _SizeOnDisk ??= 0;
                _Size ??= 0;

                sizeDiff = 0;
                sizeOnDiskDiff = 0;

                long newSize = AbstractFile?.Size ?? 0;

                // Example: a cached 1000 and a new 1500 give sizeDiff 500; a drop to 800 would
                // give -200.
                if (_Size != newSize)
                {
                    sizeDiff = newSize - _Size.Value;
                    _Size = newSize;
                }

                long newSizeOnDisk = AbstractFile?.SizeOnDisk ?? 0;

                if (_SizeOnDisk != newSizeOnDisk)
                {
                    sizeOnDiskDiff = newSizeOnDisk - _SizeOnDisk.Value;
                    _SizeOnDisk = newSizeOnDisk;
                }
            }
            catch { return (0, 0); }
            return (sizeOnDiskDiff, sizeDiff);
        }

        #endregion
        #region Properties for Volumes

        /// <summary>
        /// The volume properties come from AbstractRootVolume and report false when it is missing.
        /// </summary>
        public bool IsVirtual
        {
            get
            {
                return AbstractRootVolume?.IsVirtual ?? false;
            }
        }

        public bool IsDiskImage
        {
            get
            {
                return AbstractRootVolume?.IsImageDriveOrContainer ?? false;
            }
        }

        public bool IsDiskBackup
        {
            get
            {
                return AbstractRootVolume?.IsBackupDriveOrContainer ?? false;
            }
        }

        public bool IsDiskImageContainerFile
        {
            get
            {
                return AbstractRootVolume?.IsDiskImageContainer ?? false;
            }
        }

        public bool IsVirtualAndRootVolume
        {
            get
            {
                // True only for the root item of a virtual volume, not for the items inside it.
                return IsVolume && AbstractRootVolume?.IsVirtual == true;
            }
        }

        public DateTime? AnalysisCreated
        {
            get
            {
                return AbstractRootVolume?.DateCreated;
            }
        }

        /// <summary>
        /// The analysis creation date is shown only on virtual volumes.
        /// </summary>
        public bool IsAnalysisCreatedVisible
        {
            get
            {
                return IsVolume && IsVirtual;
            }
        }

        #endregion
        #region Marking

        /// <summary>
        /// Static: it counts marked items across all file objects, not just this one.
        /// </summary>
        public static bool IsAnyItemMarked
        {
            get
            {
                return MarkedCount > 0;
            }
        }

        /// <summary>
        /// True when at least one marked item is on a virtual, disk image or backup volume.
        /// </summary>
        public static bool IsAnyItemReadOnly
        {
            get
            {
                return MarkedFileObjects.Any(p => p.IsReadOnly);
            }
        }

        public bool IsReadOnly
        {
            get
            {
                return IsVirtual || IsDiskImage || IsDiskBackup;
            }
        }

        #endregion
        #region Command Status

        /// <summary>
        /// Reports the expansion state of the tree's selected item, whatever object this is, and
        /// false when there is no main window.
        /// </summary>
        public bool? IsExpanded
        {
            get
            {
                return MainWindow.Instance?.DiskStatContent.DiskStatTree.IsSelectedItemExpanded ?? false;
            }
        }

        public bool IsVolumeAndAnalyzed
        {
            get
            {
                return IsVolume && IsFolderAnalyzed;
            }
        }

        /// <summary>
        /// Unlike the other commands, copy stays allowed on disk image and backup items even though
        /// IsReadOnly is true for them. Other virtual items cannot be copied.
        /// </summary>
        public bool IsCopyAllowed
        {
            get
            {
                return !IsSubRoot && !IsRoot && (!IsVirtual || IsDiskImage || IsDiskBackup);
            }
        }

        /// <summary>
        /// Cut, Delete and Rename also exclude volumes, while Paste, New Folder and Properties
        /// allow them.
        /// </summary>
        public bool IsCutAllowed
        {
            get
            {
                return !IsSubRoot && !IsRoot && !IsVolume && !IsReadOnly;
            }
        }

        public bool IsPasteAllowed
        {
            get
            {
                return !IsSubRoot && !IsRoot && !IsReadOnly;
            }
        }

        public bool IsDeleteAllowed
        {
            get
            {
                return !IsSubRoot && !IsRoot && !IsVolume && !IsReadOnly;
            }
        }

        public bool IsRenameAllowed
        {
            get
            {
                return !IsSubRoot && !IsRoot && !IsVolume && !IsReadOnly;
            }
        }

        public bool IsNewFolderAllowed
        {
            get
            {
                return !IsSubRoot && !IsRoot && !IsReadOnly;
            }
        }

        public bool IsPropertiesAllowed
        {
            get
            {
                return !IsSubRoot && !IsRoot && !IsReadOnly;
            }
        }

        #endregion
        #region Drives

        /// <summary>
        /// This object becomes the root with a fresh child list. Computer must exist before
        /// InitValidDrives runs, because the category nodes are created only under a Computer with
        /// an AbstractObject.
        /// </summary>
        private void InitRoot()
        {
            Root = this;
            _Children = [];

            Computer = new FileObject(new AbstractFile(AbstractObjectType.Computer, Root.AbstractObject), Root);
            AddChild(Computer, false);
            Computer._Children = [];

            InitValidDrives();
            if (ValidDrives != null)
            {
                foreach (var newVolume in ValidDrives)
                {
                    AddVolume(newVolume);
                }
            }
        }

        /// <summary>
        /// Native drives are always enumerated, using the removable-drive and not-ready settings.
        /// Snapshot files and disk image files are added only when the settings allow them and
        /// their lists are not empty. Each category node is created once, and only when drives of
        /// that kind exist.
        /// </summary>
        private static void InitValidDrives()
        {
            ValidDrives = new AbstractVolumesDb();
            ValidDrives.InitNativeDrives(SharedConfig.UserSettings.ShowRemovableDrives, SharedConfig.UserSettings.HideDrivesNotReady);

            if (SharedConfig.UserSettings.LoadVirtualDrives && SharedConfig.UserSettings.AnalysisFiles.Count > 0)
            {
                ValidDrives.InitVirtualDrives(SharedConfig.UserSettings.AnalysisFiles);
            }

            if (SharedConfig.EnableDiskImageSupport && SharedConfig.UserSettings.LoadDiskImageFiles && SharedConfig.UserSettings.DiskImageFiles.Count > 0)
            {
                ValidDrives.InitDiskImageFiles(SharedConfig.UserSettings.DiskImageFiles);
            }

            if (LocalDrives == null && ValidDrives.HasLocalDrives)
            {
                if (Computer?.AbstractObject != null)
                {
                    LocalDrives = new FileObject(new AbstractFile(AbstractObjectType.LocalDrives, Computer.AbstractObject), Computer)
                    {
                        _Children = []
                    };
                    Computer.AddChild(LocalDrives, false);
                }
            }

            if (NetworkDrives == null && ValidDrives.HasNetworkDrives)
            {
                if (Computer?.AbstractObject != null)
                {
                    NetworkDrives = new FileObject(new AbstractFile(AbstractObjectType.NetworkDrives, Computer.AbstractObject), Computer)
                    {
                        _Children = []
                    };
                    Computer.AddChild(NetworkDrives, false);
                }
            }
            if (LoadedSnapshots == null && ValidDrives.HasLoadedDrives)
            {
                if (Computer?.AbstractObject != null)
                {
                    LoadedSnapshots = new FileObject(new AbstractFile(AbstractObjectType.LoadedAnalyses, Computer.AbstractObject), Computer)
                    {
                        _Children = []
                    };
                    Computer.AddChild(LoadedSnapshots, false);
                }
            }
            if (LoadedImages == null && ValidDrives.HasDiskImageDrives)
            {
                if (Computer?.AbstractObject != null)
                {
                    LoadedImages = new FileObject(new AbstractFile(AbstractObjectType.LoadedImages, Computer.AbstractObject), Computer)
                    {
                        _Children = []
                    };
                    Computer.AddChild(LoadedImages, false);

                    // Both sub-root maps are reset whenever a new images node is created.
                    LoadedImageFileSubRoots.Clear();
                    LoadedImageFileSubRootsReverse.Clear();
                }
            }
        }

        /// <summary>
        /// A disk image container is never added as a volume. Image and backup volumes go under the
        /// sub-root for their image file, virtual volumes under LoadedSnapshots, network volumes
        /// under NetworkDrives, and all others under LocalDrives.
        /// </summary>
        private static void AddVolume(AbstractVolume newVolume)
        {
            FileObject? driveType = null;

            if (newVolume.IsDiskImageContainer)
                return;

            if (newVolume.IsImageDriveOrContainer || newVolume.IsBackupDriveOrContainer)
            {
                FileObject diskImageFile = GetOrCreateDiskImageFileSubRoot(newVolume);
                driveType = diskImageFile;
            }
            else if (newVolume.IsVirtual)
            {
                driveType = LoadedSnapshots;
            }
            else if (newVolume.IsNetwork)
            {
                driveType = NetworkDrives;
            }
            else
            {
                driveType = LocalDrives;
            }

            var fileObject = new FileObject(newVolume, driveType);
            fileObject.RaisePropertiesChanged();

            // The volume is inserted before the first child whose FullName sorts after it,
            // ignoring case, which keeps the children in alphabetical order. For example, with
            // children C:\ and E:\, adding D:\ gives position 1.
            int pos = 0;
            if (driveType?.Children != null)
            {
                foreach (var item in driveType.Children)
                {
                    if (String.Compare(item.FullName, fileObject.FullName, ignoreCase: true) > 0)
                        break;
                    ++pos;
                }
            }

            // An empty child list is set before inserting whenever HasChildren is false.
            if (driveType != null && !driveType.HasChildren)
            {
                driveType._Children = [];
            }

            // With no category node the volume is not placed in the tree but is still recorded in
            // AllDrives.
            driveType?.InsertChild(pos, fileObject);
            driveType?.UpdateAllParents();
            driveType?.RaisePropertiesChanged();

            AllDrives.Add(fileObject);
        }


        #endregion

        #endregion

    }

}
