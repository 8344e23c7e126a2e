/*
 * Extends the file-tree node with path lookup, marking statistics, export of a volume's analysis
 * to a database file, and per-item details that are computed on demand. Marking totals and the
 * list of marked objects are static caches. They are rebuilt by walking the whole tree from Root,
 * but only when their dirty flags are set. Saving starts on the UI thread and runs the dump on a
 * worker task from the volume node. The dump recurses through folders inside one database
 * transaction and reports progress back to a dialog. Owner, access rights, signature, SHA-256 and
 * hardware info are computed on first read and kept in backing fields. Signature and hash results
 * arrive later through pipelines and are posted to the UI dispatcher before change notifications
 * are raised.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using MelsaRa.Shared.FileSystem;
using MelsaRa.Shared.FileSystem.Database;
using MelsaRa.DiskStat.WinApp.Dialogs;
using MelsaRa.DiskStat.WinApp.Logic;
using MelsaRa.Shared.Lib.Base.FileEx;
using MelsaRa.Shared.Lib.UI.Converter;
using MelsaRa.Shared.Lib.UI.MVVM;

namespace MelsaRa.DiskStat.WinApp;

public partial class FileObject : ObservableObject
{
    /// <summary>
    /// Flattens the tree by skipping levels. A computer node collects the children of every volume
    /// under each of its children, which is three levels down. Any other node collects the children
    /// of each of its children, which is two levels down. The list is replaced by an empty
    /// collection first, so when Children is null the old contents are gone but no change
    /// notification is raised.
    /// </summary>
    public void UpdateChildrenWithoutSubRoots()
    {
        _ChildrenWithoutSubRoots = new FileObjectCollection();

        if (Children == null)
        {
            return;
        }

        if (IsComputer)
        {
            foreach (FileObject fileObject in Children)
            {
                if (fileObject.Children != null)
                {
                    foreach (FileObject volume in fileObject.Children)
                    {
                        if (volume.Children != null)
                        {
                            foreach (FileObject subFolder in volume.Children)
                            {
                                _ChildrenWithoutSubRoots.Add(subFolder);
                            }
                        }
                    }
                }
            }
        }
        else
        {
            foreach (FileObject folder in Children)
            {
                if (folder.Children != null)
                {
                    foreach (FileObject subFolder in folder.Children)
                    {
                        _ChildrenWithoutSubRoots.Add(subFolder);
                    }
                }
            }
        }

        RaisePropertyChanged(() => ChildrenWithoutSubRoots);
    }

    public bool HasSubFolders => _SubFolders != null;

    /// <summary>
    /// Returns before touching _SubFolders when Children is null, so any earlier subfolder list is
    /// kept.
    /// </summary>
    private void UpdateSubFolders()
    {
        if (Children == null)
        {
            return;
        }

        _SubFolders = new FileObjectCollection();
        // Keeps every child that is not a file. Plain folders always pass. A reparse point passes
        // only when the cloud-folder settings do not exclude its full name.
        foreach (FileObject item in Children
                     .Where(p => !p.IsFile && (!p.IsReparsePoint ||
                                               !MelsaRa.DiskCommander.LibEngine.Configuration.SharedConfig.UserSettings.CloudFolders.IsCloudObjectExcluded(
                                                   p.FullName, true))))
        {
            _SubFolders.Add(item);
        }

        RaisePropertyChanged(() => SubFolders);
        RaisePropertyChanged(() => HasTreeMap);
        RaisePropertyChanged(() => TreeMapCount);
        RaisePropertyChanged(() => IsTreeMapProcessing);
    }

    /// <summary>
    /// Resolves a path by walking down from this node one path part at a time. It returns null as
    /// soon as a part has no matching child, so a partial match never yields an ancestor.
    /// Environment variables are expanded first, and a trailing separator is stripped before
    /// splitting.
    /// </summary>
    public FileObject? Find(string path)
    {
        if (path == null)
        {
            return null;
        }

        path = Environment.ExpandEnvironmentVariables(path);

        path = FileOps.RemoveLastDirectorySeparator(path);

        if (path == null)
        {
            return null;
        }

        string[] pathParts = path.Split(Path.DirectorySeparatorChar);

        FileObject fileObject = this;
        string currentPath = string.Empty;
        foreach (string pathPart in pathParts)
        {
            // The accumulated path grows by one part per step and is the value compared against
            // each child's full name.
            currentPath = FileOps.AddMissingDirectorySeparator(Path.Combine(currentPath, pathPart)) ?? string.Empty;

            bool found = false;

            // At a sub-root the search continues in AllDrives instead of the node's own Children.
            FileObjectCollection children = fileObject.IsSubRoot ? AllDrives : fileObject.Children;
            if (children != null)
            {
                foreach (FileObject child in children)
                {
                    // Both sides have their trailing separator removed and are compared ignoring
                    // case, so a name with or without a trailing separator matches either way.
                    if (string.Compare(FileOps.RemoveLastDirectorySeparator(child.FullName),
                            FileOps.RemoveLastDirectorySeparator(currentPath),
                            true) == 0)
                    {
                        fileObject = child;
                        found = true;
                        break;
                    }
                }
            }

            if (!found)
            {
                return null;
            }
        }

        return fileObject;
    }

    /// <summary>
    /// Checks only the direct subfolders. The result is true when there is no subfolder list or
    /// when the list is empty.
    /// </summary>
    public bool AreAllSubfoldersAnalyzed
    {
        get
        {
            FileObjectCollection? subFolders = SubFolders;
            if (subFolders == null)
            {
                return true;
            }

            return !subFolders.Any(p => !p.IsFolderAnalyzed);
        }
    }

    /// <summary>
    /// Recurses through SubFolders and returns true when any folder at any depth below this node is
    /// analyzed. Files are never consulted, and a node without a subfolder list yields false.
    /// </summary>
    public bool IsAnyChildFolderAnalyzed
    {
        get
        {
            FileObjectCollection? subFolders = SubFolders;
            if (subFolders == null)
            {
                return false;
            }

            return subFolders.Any(p => p.IsFolderAnalyzed || p.IsAnyChildFolderAnalyzed);
        }
    }

    /// <summary>
    /// Climbs the Parent chain recursively, so any ancestor qualifies, not only the direct parent.
    /// The result is false once a node without a parent is reached.
    /// </summary>
    public bool IsChildOf(FileObject fileObject)
    {
        if (Parent == fileObject)
        {
            return true;
        }

        return Parent?.IsChildOf(fileObject) ?? false;
    }

    public override string ToString()
    {
        return Name ?? string.Empty;
    }

    /// <summary>
    /// Checks the disk on every read. Roots and sub-roots always count as valid, volumes and
    /// folders are tested as directories and files as files. A node of any other kind makes the
    /// getter throw.
    /// </summary>
    public bool IsValidPath
    {
        get
        {
            if (IsRoot || IsSubRoot)
            {
                return true;
            }

            if (IsVolume || IsFolder)
            {
                return Directory.Exists(FullPath);
            }

            if (IsFile)
            {
                return File.Exists(FullPath);
            }

            throw new ArgumentOutOfRangeException("Wrong FileObject type");
        }
    }

    #region Marked

    /// <summary>
    /// Set while the marked totals are rebuilt, whenever at least one marked folder has not been
    /// analyzed yet.
    /// </summary>
    public static bool MarkedStatsOnlyMinimum { get; private set; }

    public bool HasMarkedFiles => MarkedCount > 0;

    /// <summary>
    /// Reading any one of the counters below rebuilds the totals at most once, because the first
    /// rebuild clears MarkedStatsDirty.
    /// </summary>
    public static long MarkedCount => MarkedFilesCount + MarkedFoldersCount + MarkedVolumesCount;

    /// <summary>
    /// This counter and the three that follow return cached totals and first rebuild all four
    /// together when MarkedStatsDirty is set.
    /// </summary>
    public static long MarkedFilesCount
    {
        get
        {
            if (MarkedStatsDirty)
            {
                UpdateMarkedStats();
            }

            return _MarkedFilesCount;
        }
    }

    public static long MarkedFoldersCount
    {
        get
        {
            if (MarkedStatsDirty)
            {
                UpdateMarkedStats();
            }

            return _MarkedFoldersCount;
        }
    }

    public static long MarkedVolumesCount
    {
        get
        {
            if (MarkedStatsDirty)
            {
                UpdateMarkedStats();
            }

            return _MarkedVolumesCount;
        }
    }

    public static long MarkedFilesSize
    {
        get
        {
            if (MarkedStatsDirty)
            {
                UpdateMarkedStats();
            }

            return _MarkedFilesSize;
        }
    }

    /// <summary>
    /// Walks the tree from Root depth first with an explicit stack instead of recursion. Volumes
    /// and folders are pushed whether or not they are marked, so marked items inside a marked
    /// folder are counted as well. For example, a marked folder holding two marked files of 10 and
    /// 20 bytes gives one folder, two files and a size of 30. Only a Marked value equal to true is
    /// counted. Children that are neither volume, folder nor file are neither counted nor descended
    /// into.
    /// </summary>
    private static void UpdateMarkedStats()
    {
        _MarkedFilesCount = 0;
        _MarkedFoldersCount = 0;
        _MarkedVolumesCount = 0;
        _MarkedFilesSize = 0;
        MarkedStatsOnlyMinimum = false;

        if (Root != null)
        {
            Stack<FileObject> stack = new Stack<FileObject>(new List<FileObject> { Root });
            while (stack.Any())
            {
                FileObject? currentObject = stack.Pop();
                if (currentObject is { HasChildren: true, Children: not null })
                {
                    foreach (FileObject currentObjectChild in currentObject.Children)
                    {
                        if (currentObjectChild.IsVolume)
                        {
                            if (currentObjectChild.Marked == true)
                            {
                                _MarkedVolumesCount++;
                            }

                            stack.Push(currentObjectChild);
                        }
                        else if (currentObjectChild.IsFolder)
                        {
                            if (currentObjectChild.Marked == true)
                            {
                                _MarkedFoldersCount++;

                                if (!currentObjectChild.IsFolderAnalyzed)
                                {
                                    // A single unanalyzed marked folder is enough to raise the
                                    // flag for the whole rebuild.
                                    MarkedStatsOnlyMinimum = true;
                                }
                            }

                            stack.Push(currentObjectChild);
                        }
                        else if (currentObjectChild.IsFile)
                        {
                            if (currentObjectChild.Marked == true)
                            {
                                _MarkedFilesSize += currentObjectChild.Size;
                                _MarkedFilesCount++;
                            }
                        }
                    }
                }
            }
        }

        // Cleared only after the full walk, so the counters serve cached values until other code
        // marks the stats dirty again.
        MarkedStatsDirty = false;
    }


    /// <summary>
    /// Rebuilt when the dirty flag is set or when no list has been built yet, so the first read
    /// always walks the tree.
    /// </summary>
    public static FileObjectCollection? MarkedFileObjects
    {
        get
        {
            if (MarkedFileObjectsDirty || _CachedMarkedFileObjects == null)
            {
                UpdateMarkedFileObjects();
            }

            return _CachedMarkedFileObjects;
        }
    }

    /// <summary>
    /// Counts the marked objects that are not read-only and are not a volume, sub-root or root.
    /// This read may trigger a rebuild of the cached list.
    /// </summary>
    public static long MarkedMoveableCount => MarkedFileObjects.Count(f => !f.IsReadOnly && !f.IsVolume && !f.IsSubRoot && !f.IsRoot);

    public static long MarkedDeletableCount => MarkedFileObjects.Count(f => !f.IsReadOnly && !f.IsVolume && !f.IsSubRoot && !f.IsRoot);

    public static FileObjectCollection? GetMarkedMoveableFiles()
    {
        return GetMarkedFileObjectsFiltered(f => !f.IsReadOnly && !f.IsVolume && !f.IsSubRoot && !f.IsRoot);
    }

    public static FileObjectCollection? GetMarkedDeletableFiles()
    {
        return GetMarkedFileObjectsFiltered(f => !f.IsReadOnly && !f.IsVolume && !f.IsSubRoot && !f.IsRoot);
    }

    /// <summary>
    /// Builds a new collection on each call from the cached marked list, so callers get a separate
    /// list and the cache itself is not modified.
    /// </summary>
    private static FileObjectCollection? GetMarkedFileObjectsFiltered(Func<FileObject, bool> predicate)
    {
        FileObjectCollection fileObjectCollection = new FileObjectCollection();
        foreach (FileObject markedFileObject in MarkedFileObjects)
        {
            if (predicate(markedFileObject))
            {
                fileObjectCollection.Add(markedFileObject);
            }
        }

        return fileObjectCollection;
    }

    /// <summary>
    /// Collects marked objects of any kind by walking from Root through the backing fields
    /// _Children and _Marked. Only folders are pushed onto the stack, so the children of volumes
    /// and of other node kinds are not visited. Because of the stack, objects come out in
    /// last-pushed-first order rather than tree order.
    /// </summary>
    private static void UpdateMarkedFileObjects()
    {
        FileObjectCollection fileObjectCollection = new FileObjectCollection();
        if (Root != null)
        {
            Stack<FileObject> stack = new Stack<FileObject>(new List<FileObject> { Root });
            while (stack.Any())
            {
                FileObject? currentObject = stack.Pop();
                if (currentObject is { HasChildren: true, _Children: not null })
                {
                    foreach (FileObject currentObjectChild in currentObject._Children)
                    {
                        if (currentObjectChild._Marked == true)
                        {
                            fileObjectCollection.Add(currentObjectChild);
                        }

                        if (currentObjectChild.IsFolder)
                        {
                            stack.Push(currentObjectChild);
                        }
                    }
                }
            }
        }

        _CachedMarkedFileObjects = fileObjectCollection;
        MarkedFileObjectsDirty = false;
    }
    #endregion
    #region Save

    /// <summary>
    /// The cancellation source is shared between the dialog and the worker, so cancelling in the
    /// dialog is seen by the dump loops. Progress&lt;T&gt; runs its callback on the synchronization
    /// context that was current when it was created, so dialog updates come back to the calling UI
    /// thread. The dump itself runs from the volume node returned by GetVolume. When GetVolume is
    /// null, no work is started.
    /// </summary>
    public async void SaveAnalysisDataToDatabase(string filename)
    {
        CancellationTokenSource cancellationToken = new CancellationTokenSource();
        Progress<ProgressDialog.ProgressState> progress = new Progress<ProgressDialog.ProgressState>(
            (ProgressDialog.ProgressState progressState) => { ProgressDialog?.UpdateProgress(progressState); });

        ProgressDialog = new ProgressDialog(Properties.Resources.Database_DumpToFile_Title, cancellationToken)
        {
            Owner = Application.Current.MainWindow
        };

        ProgressDialog.SetText(string.Format(Properties.Resources.Database_DumpToFile_Template, FullPath));
        ProgressDialog.Show();

        await Task.Run(() => GetVolume?.DoProcessing(progress, cancellationToken, filename));
    }

    /// <summary>
    /// Catches and discards every exception from the dump, so the awaited task completes normally.
    /// </summary>
    private void DoProcessing(IProgress<ProgressDialog.ProgressState> progress,
        CancellationTokenSource cancellationToken, string filename)
    {
        try
        {
            DumpToDatabase(progress, cancellationToken, filename);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Writes this node's volume record, then every folder and file inside one transaction. The
    /// transaction is committed and the file is registered as an analysis file only when the run
    /// was not cancelled. For example, 100 files and 20 folders give a progress maximum of 120. A
    /// single final report carries the outcome.
    /// </summary>
    private void DumpToDatabase(IProgress<ProgressDialog.ProgressState> progress,
        CancellationTokenSource cancellationToken, string filename)
    {
        ProgressDialog.ProgressState progressState = new ProgressDialog.ProgressState
        {
            MaxValue = FileCount + FolderCount
        };

        try
        {
            using FileDatabase fileDatabase = new FileDatabase(filename);

            // The volume is inserted before BeginTransaction, so it is written outside the
            // transaction that covers the children.
            fileDatabase.InsertVolume(AbstractVolume);
            fileDatabase.BeginTransaction();
            DumpChildrenToDatabase(fileDatabase, progress, cancellationToken, progressState);
            if (!cancellationToken.IsCancellationRequested)
            {
                fileDatabase.Commit();
                progressState.State = ProgressDialog.ProgressState.StateType.Finished;
                MelsaRa.DiskCommander.LibEngine.Configuration.SharedConfig.AddNewAnalysisFile(filename);
            }
        }
        catch
        {
            // An exception marks the run as failed, but a cancellation that was also requested
            // overrides this with Cancelled below.
            progressState.State = ProgressDialog.ProgressState.StateType.Failed;
        }

        if (cancellationToken.IsCancellationRequested)
        {
            progressState.State = ProgressDialog.ProgressState.StateType.Cancelled;
            // A cancelled export removes the partly written file instead of leaving an incomplete
            // database behind.
            FileOps.Delete(filename);
        }

        progress.Report(progressState);
    }

    /// <summary>
    /// Recursive step of the dump, with the same progress state object passed down and mutated at
    /// every level. A folder row is written when this folder or any folder below it is analyzed.
    /// The progress counter still advances for every folder visited, so skipped folders also count
    /// toward the maximum.
    /// </summary>
    private void DumpChildrenToDatabase(FileDatabase fileDatabase,
        IProgress<ProgressDialog.ProgressState> progress, CancellationTokenSource cancellationToken,
        ProgressDialog.ProgressState progressState)
    {
        if (IsFolderAnalyzed || IsAnyChildFolderAnalyzed)
        {
            fileDatabase.InsertFolder(AbstractObject);
        }

        progressState.CurrentValue++;

        if (!HasChildren)
        {
            return;
        }

        // File rows are written only for an analyzed folder, each linked to this folder's abstract
        // object.
        if (IsFolderAnalyzed && _Children != null)
        {
            foreach (FileObject fileObject in _Children.Where(p => p.IsFile))
            {
                fileDatabase.InsertFile(fileObject.AbstractFile, AbstractObject);
                progressState.CurrentValue++;
                // Cancellation is checked after every file and after every subfolder. Returning
                // here lets each caller see the same flag and unwind without writing more.
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                progress.Report(progressState);
            }
        }

        if (_Children != null)
        {
            foreach (FileObject fileObject in _Children.Where(p => p.IsFolder))
            {
                fileObject.DumpChildrenToDatabase(fileDatabase, progress, cancellationToken, progressState);
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                progress.Report(progressState);
            }
        }
    }
    #endregion
    #region Owner and AccessRights

    /// <summary>
    /// Computed once and cached, including every failure text, so an error is not retried on later
    /// reads. Computer and sub-root nodes skip the lookup and get an empty string. Only the owner
    /// section of the security descriptor is read, and it is translated to an account name. A
    /// translation that throws ends in the general catch and yields the error text.
    /// </summary>
    public string Owner
    {
        get
        {
            if (_owner == null && !IsComputer && !IsSubRoot)
            {
                try
                {
                    string? fullName = FullPath;

                    if (!string.IsNullOrEmpty(fullName))
                    {
                        if (File.Exists(fullName) || Directory.Exists(fullName))
                        {
                            // DirectoryInfo or FileInfo do not have good Owner properties, so we use FileSystemSecurity here

                            System.Security.AccessControl.FileSystemSecurity? fileSecurity;
                            // Folders and volumes, meaning every non-file node, are read through
                            // DirectorySecurity.
                            if (!IsFile)
                            {
                                fileSecurity = new System.Security.AccessControl.DirectorySecurity(fullName,
                                    System.Security.AccessControl.AccessControlSections.Owner);
                            }
                            else
                            {
                                fileSecurity = new System.Security.AccessControl.FileSecurity(fullName,
                                    System.Security.AccessControl.AccessControlSections.Owner);
                            }

                            if (fileSecurity != null)
                            {
                                // Retrieve the owner of the file or directory
                                System.Security.Principal.IdentityReference owner =
                                    fileSecurity.GetOwner(typeof(System.Security.Principal.NTAccount));
                                _owner = owner?.Value ?? Properties.Resources.Owner_Unknown;
                            }
                            else
                            {
                                _owner = Properties.Resources.Owner_Unknown;
                            }
                        }
                        else
                        {
                            _owner = Properties.Resources.Owner_NotAvailable;
                        }
                    }
                    else
                    {
                        _owner = Properties.Resources.Owner_NotAvailable;
                    }
                }
                catch (System.Security.AccessControl.PrivilegeNotHeldException)
                {
                    _owner = Properties.Resources.Owner_PrivilegeNotHeld;
                }
                catch (UnauthorizedAccessException)
                {
                    _owner = Properties.Resources.Owner_AccessDenied;
                }
                catch (IOException)
                {
                    _owner = Properties.Resources.Owner_Locked;
                }
                catch
                {
                    _owner = Properties.Resources.Owner_Error;
                }
            }

            return _owner ?? string.Empty;
        }
    }

    /// <summary>
    /// Summarizes the access control list as letters, using both explicit and inherited rules and
    /// merging the rights of every rule regardless of identity or allow and deny type. Read and
    /// Write are composite flags and any overlapping bit counts. For example, one rule granting
    /// ReadAndExecute plus another granting Modify yields "RWX". The result is cached, including
    /// failure texts.
    /// </summary>
    public string AccessRightsSummary
    {
        get
        {
            if (_accessRightsSummary == null && !IsComputer && !IsSubRoot)
            {
                try
                {
                    string? fullName = FullPath;

                    if (!string.IsNullOrEmpty(fullName) && (File.Exists(fullName) || Directory.Exists(fullName)))
                    {
                        System.Security.AccessControl.FileSystemSecurity? fileSecurity;
                        if (!IsFile)
                        {
                            fileSecurity = new System.Security.AccessControl.DirectorySecurity(fullName,
                                System.Security.AccessControl.AccessControlSections.Access);
                        }
                        else
                        {
                            fileSecurity = new System.Security.AccessControl.FileSecurity(fullName,
                                System.Security.AccessControl.AccessControlSections.Access);
                        }

                        if (fileSecurity != null)
                        {
                            bool hasRead = false;
                            bool hasWrite = false;
                            bool hasExecute = false;

                            // If enumerating the rules throws partway, the letters found so far
                            // are kept. With none found, the summary falls back to the no-rights
                            // text.
                            try
                            {
                                System.Security.AccessControl.AuthorizationRuleCollection? accessRules =
                                    fileSecurity.GetAccessRules(true, true,
                                        typeof(System.Security.Principal.NTAccount));

                                foreach (System.Security.AccessControl.FileSystemAccessRule accessRule in accessRules)
                                {
                                    // Check for read access
                                    if ((accessRule.FileSystemRights &
                                         System.Security.AccessControl.FileSystemRights.Read) != 0)
                                    {
                                        hasRead = true;
                                    }

                                    // Check for write access
                                    if ((accessRule.FileSystemRights &
                                         System.Security.AccessControl.FileSystemRights.Write) != 0)
                                    {
                                        hasWrite = true;
                                    }

                                    // Check for execute access
                                    if ((accessRule.FileSystemRights &
                                         System.Security.AccessControl.FileSystemRights.ExecuteFile) != 0)
                                    {
                                        hasExecute = true;
                                    }
                                }
                            }
                            catch
                            {
                            }

                            // Build compact string: R=Read, W=Write, X=Execute
                            string accessString = string.Empty;
                            if (hasRead)
                            {
                                accessString += "R";
                            }

                            if (hasWrite)
                            {
                                accessString += "W";
                            }

                            if (hasExecute)
                            {
                                accessString += "X";
                            }

                            _accessRightsSummary = !string.IsNullOrEmpty(accessString) ? accessString : Properties.Resources.AccessRights_None;
                        }
                        else
                        {
                            _accessRightsSummary = Properties.Resources.AccessRights_Unknown;
                        }
                    }
                    else
                    {
                        _accessRightsSummary = Properties.Resources.AccessRights_NotAvailable;
                    }
                }
                catch
                {
                    _accessRightsSummary = Properties.Resources.AccessRights_Error;
                }
            }

            return _accessRightsSummary ?? string.Empty;
        }
    }
    #endregion
    #region Digital Signature

    /// <summary>
    /// Files only. While a check for this path is running, the placeholder is returned without
    /// being cached. Otherwise the placeholder is stored first, so later reads return it and do not
    /// start a second check. The result callback is posted to the dispatcher, which replaces the
    /// cached value there and raises the change so bindings read the result. Without an application
    /// instance, the callback does nothing and the placeholder stays.
    /// </summary>
    public string DigitalSignature
    {
        get
        {
            if (_digitalSignature == null && !IsComputer && !IsSubRoot && IsFile)
            {
                string? fullPath = FullPath;

                if (!string.IsNullOrEmpty(fullPath))
                {
                    if (CertificateCheckPipeline.Instance.IsCheckInProgress(fullPath))
                    {
                        return Properties.Resources.DigitalSignature_Checking;
                    }

                    if (!File.Exists(fullPath))
                    {
                        _digitalSignature = Properties.Resources.DigitalSignature_NotAvailable;
                        return _digitalSignature;
                    }

                    _digitalSignature = Properties.Resources.DigitalSignature_Checking;
                    CertificateCheckPipeline.Instance.CheckSignatureAsync(fullPath, (string result) =>
                    {
                        Application.Current?.Dispatcher.BeginInvoke(() =>
                        {
                            _digitalSignature = result;
                            RaisePropertyChanged(() => DigitalSignature);
                        });
                    });
                }
                else
                {
                    _digitalSignature = Properties.Resources.DigitalSignature_NotAvailable;
                }
            }
            else if (!IsFile)
            {
                // Non-file nodes get the not-applicable text on every read, replacing whatever was
                // cached.
                _digitalSignature = Properties.Resources.DigitalSignature_NotApplicable;
            }

            return _digitalSignature ?? string.Empty;
        }
    }
    #endregion
    #region SHA256

    /// <summary>
    /// Follows the same pattern as DigitalSignature. The computing placeholder is cached while the
    /// hash runs, the result replaces it on the dispatcher, and a property change tells bindings to
    /// re-read the value.
    /// </summary>
    public string SHA256
    {
        get
        {
            if (_sha256 == null && !IsComputer && !IsSubRoot && IsFile)
            {
                string? fullPath = FullPath;

                if (!string.IsNullOrEmpty(fullPath))
                {
                    if (SHA256ComputationPipeline.Instance.IsComputationInProgress(fullPath))
                    {
                        return Properties.Resources.SHA256_Computing;
                    }

                    if (!File.Exists(fullPath))
                    {
                        _sha256 = Properties.Resources.SHA256_NotAvailable;
                        return _sha256;
                    }

                    _sha256 = Properties.Resources.SHA256_Computing;
                    SHA256ComputationPipeline.Instance.ComputeHashAsync(fullPath, (string result) =>
                    {
                        Application.Current?.Dispatcher.BeginInvoke(() =>
                        {
                            _sha256 = result;
                            RaisePropertyChanged(() => SHA256);
                        });
                    });
                }
                else
                {
                    _sha256 = Properties.Resources.SHA256_NotAvailable;
                }
            }
            else if (!IsFile)
            {
                _sha256 = Properties.Resources.SHA256_NotApplicable;
            }

            return _sha256 ?? string.Empty;
        }
    }
    #endregion
    #region DiskInformation

    /// <summary>
    /// True for a volume or sub-root that has either a positive total size or an analysis date.
    /// DiskInformationCount turns this into 1 or 0.
    /// </summary>
    public bool HasDiskInformation => IsVolumeOrSubRoot && (DriveTotalSize > 0 || AnalysisDate != null);

    public long DiskInformationCount => HasDiskInformation ? 1 : 0;

    public bool IsDiskInformationProcessing => false;

    /// <summary>
    /// Queried lazily from the raw volume string. When the query returns null, nothing is cached
    /// and the next read queries again.
    /// </summary>
    public DiskHardwareInfo? HardwareInfo
    {
        get
        {
            if (_hardwareInfo == null && IsVolumeOrSubRoot)
            {
                string? volumeGuidPath = LogicalDiskVolumeRaw;

                if (!string.IsNullOrEmpty(volumeGuidPath))
                {
                    _hardwareInfo = DiskHardwareInfo.GetHardwareInfo(volumeGuidPath);
                }
            }

            return _hardwareInfo;
        }
    }

    /// <summary>
    /// Clears the cache so the next read of HardwareInfo queries again. No change notification is
    /// raised here.
    /// </summary>
    public void RefreshHardwareInfo()
    {
        _hardwareInfo = null;
    }
    #endregion
    #region Duplicates

    /// <summary>
    /// A checksum bucket includes this file itself, so the count subtracts one. For example, a
    /// bucket of three files gives two candidates, and one or more means another file shares the
    /// hash.
    /// </summary>
    public bool HasThisFileDuplicatesByChecksum => IsFile && FileChecksum != null && DuplicateCandidatesByChecksumCount >= 1;

    /// <summary>
    /// The anchor of a checksum bucket is its first entry.
    /// </summary>
    private bool IsAnchorForDuplicatesByChecksum =>
        IsFile && FileChecksum != null && FileChecksum.Hash != null && DuplicateCandidatesByChecksumList.ContainsKey(FileChecksum.Hash) &&
        DuplicateCandidatesByChecksumList[FileChecksum.Hash][0] == this;

    /// <summary>
    /// Yields 0 when this is not a file, the list is null, the file has no hash, or the hash has no
    /// bucket.
    /// </summary>
    private long DuplicateCandidatesByChecksumCount =>
        IsFile && DuplicateCandidatesByChecksumList != null && FileChecksum?.Hash != null &&
        DuplicateCandidatesByChecksumList.ContainsKey(FileChecksum.Hash)
            ? DuplicateCandidatesByChecksumList[FileChecksum.Hash].Count - 1
            : 0;

    /// <summary>
    /// Resets the chunked hashing progress, restoring the chunk length to HashStep. Also clears
    /// both candidate dictionaries and the checksum and result fields. The cancelled flag and
    /// completion time are reset through their setters, so their notifications fire when the values
    /// change.
    /// </summary>
    private void InitDuplicates()
    {
        HashIndex = 0;
        HashChunkLength = HashStep;
        BytesRead = 0;
        DuplicateCandidatesBySizeList.Clear();
        DuplicateCandidatesByChecksumList.Clear();
        Duplicates = null;
        DuplicatesOfThisFile = null;
        FileChecksum = null;
        WasDuplicateSearchCancelled = false;
        DuplicateSearchCompletedTime = null;
    }

    public FileObjectCollection? DuplicatesOfThisFile { get; set; }

    public FileObject? AnchorForDuplicatesOfThisFile { get; set; }

    public long DuplicatesOfThisFileCount => DuplicatesOfThisFile?.Count ?? 0;

    /// <summary>
    /// Sums the sizes of all listed duplicates and returns 0 when there is no list.
    /// </summary>
    public long DuplicatesOfThisFileSize => DuplicatesOfThisFile?.Sum((FileObject p) => p.Size) ?? 0;

    /// <summary>
    /// Returns false when no exclusion list is configured.
    /// </summary>
    private bool IsFileObjectExcluded => MelsaRa.DiskCommander.LibEngine.Configuration.SharedConfig.UserSettings.ExcludedFileObjects?.Exists(FullPath) ?? false;

    /// <summary>
    /// Groups files by exact size, ignoring empty files and files below the configured minimum
    /// size. Within a bucket, entries stay sorted by ascending FullName length. A new entry goes
    /// before the first longer name, and equal lengths keep their insertion order. For example,
    /// adding a name of length 7 to lengths [5, 9] gives [5, 7, 9].
    /// </summary>
    private void AddDuplicateCandidate()
    {
        if (!IsFile || Size == 0 || Size < MelsaRa.DiskCommander.LibEngine.Configuration.SharedConfig.UserSettings.MinimumFileSizeForDuplicateCheckInBytes)
        {
            return;
        }

        if (!DuplicateCandidatesBySizeList.ContainsKey(Size))
        {
            DuplicateCandidatesBySizeList.Add(Size, new FileObjectCollection { this });
        }
        else
        {
            int pos = 0;
            foreach (FileObject stored in DuplicateCandidatesBySizeList[Size])
            {
                if (stored.FullName.Length > FullName.Length)
                {
                    DuplicateCandidatesBySizeList[Size].Insert(pos, this);
                    return;
                }

                pos++;
            }

            DuplicateCandidatesBySizeList[Size].Add(this);
        }
    }
    #endregion
    #region Duplicate View State

    /// <summary>
    /// This setter and the two below act only on a real change. Each refreshes the status message
    /// and the application-wide duplicate search state.
    /// </summary>
    public bool IsDuplicatesProcessing
    {
        get { return _IsDuplicatesProcessing; }
        set
        {
            if (value != _IsDuplicatesProcessing)
            {
                _IsDuplicatesProcessing = value;
                RaisePropertyChanged(() => IsDuplicatesProcessing);
                RaisePropertyChanged(() => DuplicateSearchStatusMessage);
                UpdateDuplicateSearchApplicationState();
            }
        }
    }

    public bool WasDuplicateSearchCancelled
    {
        get { return _WasDuplicateSearchCancelled; }
        set
        {
            if (value != _WasDuplicateSearchCancelled)
            {
                _WasDuplicateSearchCancelled = value;
                RaisePropertyChanged(() => WasDuplicateSearchCancelled);
                RaisePropertyChanged(() => DuplicateSearchStatusMessage);
                UpdateDuplicateSearchApplicationState();
            }
        }
    }

    public DateTime? DuplicateSearchCompletedTime
    {
        get { return _DuplicateSearchCompletedTime; }
        set
        {
            if (value != _DuplicateSearchCompletedTime)
            {
                _DuplicateSearchCompletedTime = value;
                RaisePropertyChanged(() => DuplicateSearchCompletedTime);
                RaisePropertyChanged(() => DuplicateSearchStatusMessage);
                UpdateDuplicateSearchApplicationState();
            }
        }
    }

    /// <summary>
    /// Picks the first case that applies, in this order: in progress, then cancelled, then
    /// completed with a time, and an empty string otherwise.
    /// </summary>
    public string DuplicateSearchStatusMessage
    {
        get
        {
            if (IsDuplicatesProcessing)
            {
                return Properties.Resources.StatusBar_DuplicateSearchInProgress;
            }

            if (WasDuplicateSearchCancelled)
            {
                return Properties.Resources.StatusBar_DuplicateSearchCancelled;
            }

            if (DuplicateSearchCompletedTime.HasValue)
            {
                try
                {
                    object? formattedDate = _duplicateSearchPrettyDateConverter.Convert(
                        DuplicateSearchCompletedTime.Value,
                        typeof(string),
                        null,
                        System.Globalization.CultureInfo.CurrentCulture);
                    return string.Format(Properties.Resources.StatusBar_DuplicateSearchCompleted, formattedDate);
                }
                catch
                {
                    // If the date converter throws, the time is formatted with the current
                    // culture's general short date and time pattern instead.
                    return string.Format(Properties.Resources.StatusBar_DuplicateSearchCompleted,
                        DuplicateSearchCompletedTime.Value.ToString("g", System.Globalization.CultureInfo.CurrentCulture));
                }
            }

            return string.Empty;
        }
    }
    #endregion
}
