/*
 * Gives each file-tree node lazily built images, a shell-supplied type name, cached sort keys and
 * throttled progress notifications, and keeps the loaded tree in step with the disk through file
 * system watchers. Icon and thumbnail getters store their result as weak references in the node's
 * extras, so the garbage collector may drop an image and the next read builds it again. Each
 * larger size falls back to the next smaller one. One recursive watcher per volume is kept in
 * FileWatcherList, and up to two static slots hold non-recursive watchers for the folders being
 * browsed; their events are queued, not applied at once. The _File... methods apply a deletion,
 * creation, size change or rename by locating the node from its full path and adjusting the sizes
 * and counts of analyzed ancestors.
 */
using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.DiskCommander.WinApp.Helpers;
using MelsaRa.DiskCommander.WinApp.Logic;
using MelsaRa.DiskCommander.WinApp.ViewModels;
using MelsaRa.Shared.FileSystem;
using MelsaRa.Shared.Lib.Base;
using MelsaRa.Shared.Lib.Base.FileEx;
using MelsaRa.Shared.Lib.Base.Storage;
using MelsaRa.Shared.Lib.UI;
using MelsaRa.Shared.Lib.UI.MVVM;
using MelsaRa.Shared.Lib.UI.Support;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using System.IO;
using MelsaRa.DiskCommander.WinApp.Dialogs;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.DiskCommander.WinApp;

public partial class FileObject : ObservableObject
{
    /// <summary>
    /// Forgets every cached image and the image-file classification so the next read of each
    /// property recomputes it; Rename relies on this because a new name can mean a new extension.
    /// When the node has no extras object there is nothing cached and nothing is done.
    /// </summary>
    private void ResetIconPath()
    {
        if (ExtrasOrNull != null)
        {
            ExtrasOrNull.IconPathRef = null;
        }


        if (ExtrasOrNull != null)
        {
            ExtrasOrNull.IconPathExtraLargeRef = null;
        }


        if (ExtrasOrNull != null)
        {
            ExtrasOrNull.IconPathJumboRef = null;
        }


        if (ExtrasOrNull != null)
        {
            ExtrasOrNull.ThumbnailSmallRef = null;
        }


        if (ExtrasOrNull != null)
        {
            ExtrasOrNull.ThumbnailMediumRef = null;
        }


        if (ExtrasOrNull != null)
        {
            ExtrasOrNull.ThumbnailLargeRef = null;
        }


        if (ExtrasOrNull != null)
        {
            // Null means "not yet classified", which makes the IsImageFile getter evaluate the
            // file again.
            ExtrasOrNull.IsImageFile = null;
        }
    }


    /// <summary>
    /// Small icon chosen by node kind; the result is cached only weakly, so it costs nothing to
    /// keep but may be rebuilt after a collection.
    /// </summary>
    public ImageSource? IconPath
    {
        get
        {
            WeakReference<ImageSource>? weakReference = ExtrasOrNull?.IconPathRef;


            // A reference whose target was collected counts as a miss and falls through to
            // recomputation.
            if (weakReference != null && weakReference.TryGetTarget(out var target1))
            {
                return target1;
            }


            ImageSource? target = null;


            // Only the first matching flag picks the icon, so branch order matters: a remote file,
            // for example, takes the IsRemote branch and never reaches the generic IsFile lookup
            // by full name.
            if (IsComputer)
            {
                target = IconHelper.GetComputerIcon();
            }
            else if (IsRemoteStorages || IsRemoteConnection)
            {
                target = IconHelper.GetNetworkIcon();
            }
            else if (IsRemote)
            {
                // Remote files get an icon chosen by file type from the name alone, with a null
                // name treated as empty.
                target = IsFolder
                    ? IconHelper.GetDefaultFolderIcon()
                    : IconHelper.FindIconForFileType(Name ?? string.Empty, IconReader.IconSize.Small);
            }
            else if (IsLocalDrives || IsLoadedSnapshots || IsLoadedImages || IsRememberedDrivesGroup || IsDiskImageContainerFile)
            {
                target = IconHelper.GetDefaultDriveIcon();
            }
            else if (IsNetworkDrives)
            {
                target = IconHelper.GetNetworkIcon();
            }
            else if (IsVirtual || IsDiskImage || IsDiskBackup)
            {
                if (IsVolume)
                {
                    target = IconHelper.GetDefaultDriveIcon();
                }
                else if (IsFolder)
                {
                    target = IconHelper.GetDefaultFolderIcon();
                }
                else if (IsFile)
                {
                    target = IconHelper.GetDefaultFileIcon();
                }
            }
            else if (IsFile)
            {
                // For a local file the icon is looked up by full path, with the generic file icon
                // as fallback when nothing is found.
                target = IconHelper.FindIconForFilename(FullName, IconReader.IconSize.Small);


                if (target == null)
                {
                    target = IconHelper.GetDefaultFileIcon();
                }
            }
            else if (IsFolder)
            {
                // The third argument is true only for a reparse point that the cloud-folder
                // settings do not report as a cloud object.
                target = IconHelper.FindIconForFolder(FullName, IconReader.IconSize.Small, IsReparsePoint && !SharedConfig.UserSettings.CloudFolders.IsCloudObject(FullName, IsFolder));


                if (target == null)
                {
                    target = IconHelper.GetDefaultFolderIcon();
                }
            }


            // A null result is not cached, so a node that matched no branch repeats the whole
            // decision on every read.
            if (target != null)
            {
                // Reads go through ExtrasOrNull, but the store goes through Extras.
                Extras.IconPathRef = new WeakReference<ImageSource>(target);
            }


            return target;
        }
    }


    public ImageSource? IconPathExtraLarge
    {
        get
        {
            WeakReference<ImageSource>? weakReference = ExtrasOrNull?.IconPathExtraLargeRef;


            if (weakReference != null && weakReference.TryGetTarget(out var target1))
            {
                return target1;
            }


            ImageSource? target = null;


            // Computers, drive groups, virtual, image, backup and remote nodes have no larger icon
            // of their own and reuse the small IconPath.
            if (IsComputer || IsLocalDrives || IsLoadedSnapshots || IsLoadedImages || IsRememberedDrivesGroup || IsDiskImageContainerFile || IsNetworkDrives || IsVirtual || IsDiskImage || IsDiskBackup || IsRemote || IsRemoteStorages)
            {
                target = IconPath;
            }
            else if (IsFile)
            {
                // For local files and folders a missing extra-large icon falls back to the small
                // one, so the getter only returns null when IconPath does.
                target = IconHelperEx.FindExtraLargeIconForFile(FullName);


                if (target == null)
                {
                    target = IconPath;
                }
            }
            else if (IsFolder)
            {
                target = IconHelperEx.FindExtraLargeIconForFolder(FullName);


                if (target == null)
                {
                    target = IconPath;
                }
            }


            if (target != null)
            {
                Extras.IconPathExtraLargeRef = new WeakReference<ImageSource>(target);
            }


            return target;
        }
    }


    public ImageSource? IconPathJumbo
    {
        get
        {
            WeakReference<ImageSource>? weakReference = ExtrasOrNull?.IconPathJumboRef;


            if (weakReference != null && weakReference.TryGetTarget(out var target1))
            {
                return target1;
            }


            ImageSource? target = null;


            // Same node kinds as in IconPathExtraLarge; the fallback chain is Jumbo, then
            // ExtraLarge, then the small icon.
            if (IsComputer || IsLocalDrives || IsLoadedSnapshots || IsLoadedImages || IsRememberedDrivesGroup || IsDiskImageContainerFile || IsNetworkDrives || IsVirtual || IsDiskImage || IsDiskBackup || IsRemote || IsRemoteStorages)
            {
                target = IconPathExtraLarge;
            }
            else if (IsFile)
            {
                target = IconHelperEx.FindJumboIconForFile(FullName);


                if (target == null)
                {
                    target = IconPathExtraLarge;
                }
            }
            else if (IsFolder)
            {
                target = IconHelperEx.FindJumboIconForFolder(FullName);


                if (target == null)
                {
                    target = IconPathExtraLarge;
                }
            }


            if (target != null)
            {
                Extras.IconPathJumboRef = new WeakReference<ImageSource>(target);
            }


            return target;
        }
    }


    public bool IsImageFile
    {
        get
        {
            // Tri-state cache: null until first asked, then the stored true or false is returned
            // without touching the file again.
            bool? isImageFile = ExtrasOrNull?.IsImageFile;
            if (isImageFile == null)
            {
                // Only real local files qualify; virtual, disk-image, backup, archive-entry and
                // remote nodes are never treated as images, whatever their extension.
                isImageFile = IsFile && !IsVirtual && !IsDiskImage && !IsDiskBackup && !IsArchiveEntry && !IsRemote && ThumbnailHelper.IsImageFile(FullName);
                Extras.IsImageFile = isImageFile;
            }


            // The cast cannot fail because the null case was replaced just above.
            return (bool)isImageFile;
        }
    }


    /// <summary>
    /// Delivers a thumbnail finished in the background: on the dispatcher it stores the image in
    /// the slot chosen by 'store' and raises the property change, so bindings read the getter again
    /// and now hit the cached thumbnail. With no current Application the thumbnail is dropped.
    /// </summary>
    private void ShowThumbnail(ImageSource thumbnail, Action<FileObjectExtras, WeakReference<ImageSource>> store, string propertyName)
    {
        Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            store(Extras, new WeakReference<ImageSource>(thumbnail));
            RaisePropertyChanged(propertyName);
        });
    }


    public ImageSource? ThumbnailSmall
    {
        get
        {
            WeakReference<ImageSource>? weakReference = ExtrasOrNull?.ThumbnailSmallRef;


            if (weakReference != null && weakReference.TryGetTarget(out var target1))
            {
                return target1;
            }


            ImageSource? target = null;


            if (IsImageFile && SharedConfig.UserSettings.ShowThumbnailPreviews)
            {
                // GetThumbnailOrQueue may return nothing yet; in that case the callback later
                // hands the finished image to ShowThumbnail, which replaces whatever this getter
                // cached meanwhile.
                target = ThumbnailHelper.GetThumbnailOrQueue(FullName, ThumbnailHelper.ThumbnailSize.Small, ready => ShowThumbnail(ready, (extras, reference) => extras.ThumbnailSmallRef = reference, nameof(ThumbnailSmall)));
            }
            else if (IsVirtual && IsFile && SharedConfig.UserSettings.ShowThumbnailPreviews)
            {
                // Virtual files have no file on disk, so remembered thumbnails are used instead of
                // the thumbnail queue.
                target = RememberedThumbnails.Get(this, 48);
            }


            // Until a real thumbnail exists the extra-large icon serves as placeholder; small and
            // medium share this fallback, large uses the jumbo icon.
            if (target == null)
            {
                target = IconPathExtraLarge;
            }


            // The placeholder is cached too, so repeated reads do not queue the same thumbnail
            // again before ShowThumbnail overwrites the slot.
            if (target != null)
            {
                Extras.ThumbnailSmallRef = new WeakReference<ImageSource>(target);
            }


            return target;
        }
    }


    public ImageSource? ThumbnailMedium
    {
        get
        {
            WeakReference<ImageSource>? weakReference = ExtrasOrNull?.ThumbnailMediumRef;


            if (weakReference != null && weakReference.TryGetTarget(out var target1))
            {
                return target1;
            }


            ImageSource? target = null;


            if (IsImageFile && SharedConfig.UserSettings.ShowThumbnailPreviews)
            {
                target = ThumbnailHelper.GetThumbnailOrQueue(FullName, ThumbnailHelper.ThumbnailSize.Medium, ready => ShowThumbnail(ready, (extras, reference) => extras.ThumbnailMediumRef = reference, nameof(ThumbnailMedium)));
            }
            else if (IsVirtual && IsFile && SharedConfig.UserSettings.ShowThumbnailPreviews)
            {
                target = RememberedThumbnails.Get(this, 96);
            }


            if (target == null)
            {
                target = IconPathExtraLarge;
            }


            if (target != null)
            {
                Extras.ThumbnailMediumRef = new WeakReference<ImageSource>(target);
            }


            return target;
        }
    }


    public ImageSource? ThumbnailLarge
    {
        get
        {
            WeakReference<ImageSource>? weakReference = ExtrasOrNull?.ThumbnailLargeRef;


            if (weakReference != null && weakReference.TryGetTarget(out var target1))
            {
                return target1;
            }


            ImageSource? target = null;


            if (IsImageFile && SharedConfig.UserSettings.ShowThumbnailPreviews)
            {
                target = ThumbnailHelper.GetThumbnailOrQueue(FullName, ThumbnailHelper.ThumbnailSize.Large, ready => ShowThumbnail(ready, (extras, reference) => extras.ThumbnailLargeRef = reference, nameof(ThumbnailLarge)));
            }
            else if (IsVirtual && IsFile && SharedConfig.UserSettings.ShowThumbnailPreviews)
            {
                target = RememberedThumbnails.Get(this, 256);
            }


            if (target == null)
            {
                target = IconPathJumbo;
            }


            if (target != null)
            {
                Extras.ThumbnailLargeRef = new WeakReference<ImageSource>(target);
            }


            return target;
        }
    }


    /// <summary>
    /// Shorthand that takes the node's Extension.
    /// </summary>
    public static string GetFileTypeName(FileObject name)
    {
        return GetFileTypeName(name.Extension);
    }


    public static string GetFileTypeName(string? extension)
    {
        // A null extension is looked up under the same key as an empty one.
        string fileExtension = extension ?? string.Empty;


        // The shell is asked at most once per cached key; later calls for the same extension
        // return the cached name.
        return IconCache.GetOrAddFileTypeName(
            IconCache.CreateFileTypeNameKey(fileExtension),
            () =>
            {
                NativeMethods.Shfileinfo flags =
                    default;
                uint dwAttr = 0x80; // FILE_ATTRIBUTE_NORMAL
                uint uFlags = 0x410; // SHGFI_USEFILEATTRIBUTES | SHGFI_TYPENAME


                // Ask the shell for the type name of the extension
                NativeMethods.SHGetFileInfo(
                    fileExtension,
                    dwAttr,
                    ref flags,
                    (uint) Marshal.SizeOf(flags),
                    uFlags);


                // The return value of SHGetFileInfo is not examined; the name is read straight
                // from the filled struct.
                return flags.szTypeName;
            });
    }


    // Sort keys are built lazily and cached until InvalidateSortKeys drops them.
    private SortKeyCache SortKeys => _sortKeys ??= new SortKeyCache();


    /// <summary>
    /// Must be called whenever a value feeding a sort key changes; Rename calls it after changing
    /// the name.
    /// </summary>
    internal void InvalidateSortKeys()
    {
        _sortKeys = null;
    }


    /// <summary>
    /// Keys begin with Level, so sorting groups by level first; with Level 1, LogicalDiskVolume
    /// "C:" and Name "Data" this key is "1C:Data" and NameForSorting is "1DataC:".
    /// </summary>
    public string VolumeNameForSorting => SortKeys.VolumeName ??= Level + LogicalDiskVolume + Name;


    public string NameForSorting => SortKeys.Name ??= Level + Name + LogicalDiskVolume;


    public string TypeForSorting => SortKeys.Type ??= Level + FileTypeName;


    /// <summary>
    /// Not cached because Marked changes often; marked nodes get prefix "1", unmarked or null ones
    /// "0", e.g. "11Data" versus "01Data".
    /// </summary>
    public string MarkedForSorting => $"{(Marked == true ? "1" : "0")}{NameForSorting}";


    /// <summary>
    /// Reads the global setting on every access, so a changed setting only reaches views through
    /// UpdateCategoryWithFileTypeVisibility.
    /// </summary>
    public bool IsCategoryWithFileTypeVisible => SharedConfig.UserSettings.ShowCategoriesWithFileTypes;


    /// <summary>
    /// Notifies this node and its direct children only; deeper descendants are not notified here.
    /// </summary>
    public void UpdateCategoryWithFileTypeVisibility()
    {
        RaisePropertyChanged(nameof(IsCategoryWithFileTypeVisible));


        if (Children != null)
        {
            foreach (FileObject? child in Children)
            {
                child?.RaisePropertyChanged(nameof(IsCategoryWithFileTypeVisible));
            }
        }
    }


    public void UpdateProgressBar()
    {
        // With throttling the node is only recorded, and one shared timer-driven throttler later
        // refreshes every recorded node in a batch.
        if (ResponsivenessConfig.IsThrottlingEnabled)
        {
            // Use throttler for frequent updates
            lock (PendingProgressUpdates)
            {
                // A set, so a node reported many times before the next batch is refreshed once.
                PendingProgressUpdates.Add(this);
            }
            // The throttler is created lazily on first use and shared by all nodes.
            UIUpdateThrottler? throttler = _progressUpdateThrottler;
            if (throttler == null)
            {
                var created = new UIUpdateThrottler(
                    PerformPendingProgressUpdates,
                    ResponsivenessConfig.GetUIUpdateInterval());
                // Two threads may both build a throttler; CompareExchange installs only the first,
                // and the loser disposes its own instance so no extra timer keeps running.
                throttler = Interlocked.CompareExchange(ref _progressUpdateThrottler, created, null);
                if (throttler == null)
                {
                    throttler = created;
                }
                else
                {
                    created.Dispose();
                }
            }
            throttler.RequestUpdate();
        }
        else
        {
            // Direct update
            PerformProgressUpdate();
        }
    }


    /// <summary>
    /// Shared by all nodes; every access locks the set itself.
    /// </summary>
    private static readonly HashSet<FileObject> PendingProgressUpdates = new();


    /// <summary>
    /// Runs when the throttler fires and refreshes all nodes collected since the last batch.
    /// </summary>
    private static void PerformPendingProgressUpdates()
    {
        List<FileObject> pending;
        lock (PendingProgressUpdates)
        {
            // Copying and clearing under the lock lets new requests arrive while the batch runs;
            // PerformProgressUpdate can add a parent to the set, which would otherwise change the
            // set during the loop, so that parent lands in the next batch.
            pending = new List<FileObject>(PendingProgressUpdates);
            PendingProgressUpdates.Clear();
        }


        foreach (FileObject node in pending)
        {
            node.PerformProgressUpdate();
        }
    }


    private void PerformProgressUpdate()
    {
        RaisePropertiesChangedProgress();
        // Progress climbs only while the parent is a sub-root; without throttling this recursion
        // runs straight up the chain through UpdateProgressBar.
        if (Parent?.IsSubRoot == true)
        {
            Parent.UpdateProgressBar();
        }
    }


    /// <summary>
    /// Does nothing until a tree is loaded.
    /// </summary>
    public static void RefreshView()
    {
        if (Root == null)
        {
            return;
        }


        // Share values are invalidated synchronously, before the queued refresh walks the tree.
        InvalidateShareValues();


        Application.Current.Dispatcher.BeginInvoke(
            DispatcherPriority.Normal,
            new Action(() =>
                       {
                           using var waitCursor = new WaitCursor();


                           // An explicit stack instead of recursion keeps deep folder trees from
                           // exhausting the call stack.
                           var stack = new Stack<FileObject>([Root]);


                           while (stack.Count > 0)
                           {
                               FileObject? current = stack.Pop();
                               // Every child of a node with loaded children is notified, but only
                               // folders are pushed, so files are never descended into.
                               if (current is {HasChildren: true, _Children: not null})
                               {
                                   foreach (FileObject child in current._Children)
                                   {
                                       child.RaisePropertyChanged(nameof(FillGradeValue));


                                       if (child.IsFolder)
                                       {
                                           stack.Push(child);
                                       }
                                   }
                               }
                           }
                       }));
    }


    /// <summary>
    /// Disposes the shared throttler; the next UpdateProgressBar call with throttling enabled
    /// creates a new one.
    /// </summary>
    public static void CleanupProgressUpdateThrottler()
    {
        _progressUpdateThrottler?.Dispose();
        _progressUpdateThrottler = null;
    }


    /// <summary>
    /// Virtual nodes yield their root volume's ID in brackets, for example "[7]" for ID 7; other
    /// nodes yield an empty string.
    /// </summary>
    private string AbstractVolumeID => IsVirtual ? string.Format(CultureInfo.InvariantCulture, "[{0}]", AbstractRootVolume?.ID) : "";


    /// <summary>
    /// Recursive volume watching requires the file change log setting and is off when
    /// Edition.IsValnoLio is true.
    /// </summary>
    private static bool WatchVolumesRecursively =>
        SharedConfig.UserSettings.EnableFileChangeLog && !Edition.IsValnoLio;


    public static event EventHandler<FileChangeEventArgs>? FileChanged;


    /// <summary>
    /// Installs a recursive watcher for 'path' owned by this node, replacing one a different node
    /// registered for the same path. Any failure is swallowed and leaves no new watcher running.
    /// </summary>
    private void FileWatcher_Create(string path)
    {
        try
        {
            if (string.IsNullOrEmpty(path) || !WatchVolumesRecursively)
            {
                return;
            }


            // Include MissingDirectorySeparator to avoid false matches for paths similar in the beginning but slightly different!
            // Example: "D:\Folder\Folder2" is contained in "D:\Folder\Folder22", but "D:\Folder\Folder2\" is not!
            path = FileOps.AddMissingDirectorySeparator(path);


            // Guards against AddMissingDirectorySeparator yielding null.
            if (path == null)
            {
                return;
            }


            lock (FileWatcherListLock)
            {
                if (FileWatcherList.TryGetValue(path, out FileWatcherRegistration? registration))
                {
                    // The same owner asking again keeps its existing watcher, so repeated calls do
                    // not stack watchers.
                    if (ReferenceEquals(registration.Owner, this))
                    {
                        return;
                    }


                    // Called with FileWatcherListLock held, which FileWatcher_Dispose needs
                    // because it removes the entry from FileWatcherList.
                    FileWatcher_Dispose(path, registration);
                }
            }


            Internals.Log?.Debug($"FileWatcher_Create for '{path}'");


            // The watcher is built outside the lock; only registration needs it.
            var watcher = CreateWatcher(path, includeSubdirectories: true);


            lock (FileWatcherListLock)
            {
                // The indexer overwrites rather than adds, so an entry registered meanwhile for
                // the same path is replaced instead of throwing.
                FileWatcherList[path] = new FileWatcherRegistration(watcher, this);
            }


            // Events are enabled only after registration, so a handler never runs for a watcher
            // not yet in the list.
            watcher.EnableRaisingEvents = true;
        }
        catch
        {
            // ignored
        }
    }


    // The selected folder owns one watcher slot, a secondary folder owns another. Each slot holds a single
    // non-recursive watcher on the node's folder (the folder itself, its files and its direct subfolders).
    // Recursive volume watchers live in FileWatcherList.
    public static void WatchSelectedFolder(FileObject? folder)
    {
        // The slot is passed by reference, so WatchIn assigns the static field directly; the
        // secondary slot is passed only to detect a duplicate.
        WatchIn(ref SelectedFolderWatcher, folder, SecondaryFolderWatcher);
    }


    public static void WatchSecondaryFolder(FileObject? folder)
    {
        // Mirror of WatchSelectedFolder with the slots swapped.
        WatchIn(ref SecondaryFolderWatcher, folder, SelectedFolderWatcher);
    }


    // No-op when both slots show the same folder (no duplicate watchers) or the folder is watched by the
    // recursive volume watcher - that volume watcher reports every change anyway, so a second,
    // non-recursive watcher on a subfolder would only deliver duplicate events for each of its direct children.
    private static void WatchIn(ref FileWatcherRegistration? slot, FileObject? folder, FileWatcherRegistration? other)
    {
        // Null for nodes that get no direct watcher, which then only clears the slot.
        string? path = folder?.SelectedFolderWatchPath;


        lock (FileWatcherListLock)
        {
            if (slot != null)
            {
                // The slot already watches this folder, so it is left running.
                if (path != null && ReferenceEquals(slot.Owner, folder))
                {
                    return;
                }


                try
                {
                    // Events are disabled before disposal so no late event reaches the old owner;
                    // errors during teardown are ignored.
                    slot.Watcher.EnableRaisingEvents = false;
                    slot.Watcher.Dispose();
                }
                catch
                {
                    // ignored
                }
                slot = null;
            }


            // Passing null, or a folder without a watch path, leaves the slot empty.
            if (folder == null || path == null)
            {
                return;
            }


            // Both slots share FileWatcherListLock, so 'other' is stable as well.
            if (other != null && ReferenceEquals(other.Owner, folder))
            {
                return; // both slots show this folder - one watcher is enough.
            }


            if (WatchVolumesRecursively)
            {
                // For example "D:\Photos\" gives the root "D:\", the same separator-terminated
                // form used as a key by FileWatcher_Create.
                string? rootPath = FileOps.AddMissingDirectorySeparator(Path.GetPathRoot(path));
                if (rootPath != null && FileWatcherList.ContainsKey(rootPath))
                {
                    return; // the recursive volume watcher already tracks this folder.
                }
            }


            try
            {
                // A folder that no longer exists leaves the slot empty instead of failing in the
                // watcher constructor.
                if (!Directory.Exists(path))
                {
                    return;
                }


                Internals.Log?.Debug($"WatchSelectedFolder for '{path}'");


                // CreateWatcher is called on the folder, so its events are handled by that
                // folder's instance methods.
                var watcher = folder.CreateWatcher(path, includeSubdirectories: false);
                slot = new FileWatcherRegistration(watcher, folder);
                watcher.EnableRaisingEvents = true;
            }
            catch (Exception exception)
            {
                // Failures are only logged at debug level; the slot stays empty and browsing
                // continues unwatched.
                Internals.Log?.Debug($"WatchSelectedFolder for '{path}' failed: {exception.Message}");
                slot = null;
            }
        }
    }


    // Path for such a direct, non-recursive watcher: the folder, so files and direct subfolders update while the user browses it.
    private string? SelectedFolderWatchPath
    {
        get
        {
            if (!IsNativeNode || !IsFolder || IsRoot || IsSubRoot)
            {
                return null; // volumes and non-native nodes get no direct watcher.
            }


            string path = FullName;
            return string.IsNullOrEmpty(path) ? null : FileOps.AddMissingDirectorySeparator(path);
        }
    }


    /// <summary>
    /// Handlers are bound to this instance, so the owning node resolves every event path relative
    /// to itself. Only name and last-write changes are reported, so attribute-only changes raise
    /// nothing.
    /// </summary>
    private FileSystemWatcher CreateWatcher(string path, bool includeSubdirectories)
    {
        var watcher = new FileSystemWatcher
        {
            Path = path,
            IncludeSubdirectories = includeSubdirectories,
            InternalBufferSize = FileWatcherBufferSize,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite
        };
        watcher.Changed += FileWatcher_OnChanged;
        watcher.Created += FileWatcher_OnChanged;
        watcher.Deleted += FileWatcher_OnChanged;
        watcher.Renamed += FileWatcher_OnRenamed;
        // A buffer overflow surfaces here, and FileWatcher_OnError then refreshes the whole drive.
        watcher.Error += FileWatcher_OnError;
        return watcher;
    }


    /// <summary>
    /// The caller must hold FileWatcherListLock; the entry is removed even if disposal throws.
    /// </summary>
    private static void FileWatcher_Dispose(string path, FileWatcherRegistration registration)
    {
        try
        {
            registration.Watcher.EnableRaisingEvents = false;
            registration.Watcher.Dispose();
        }
        catch
        {
            // ignored
        }
        FileWatcherList.Remove(path);
    }


    /// <summary>
    /// Individual events may have been lost, so the whole drive of the failing watcher is queued
    /// for refresh, e.g. "D:\" for a watcher on "D:\Photos\".
    /// </summary>
    private void FileWatcher_OnError(object sender, ErrorEventArgs e)
    {
        Internals.Log?.Warning($"FileWatcher_OnError: {e.GetException()?.Message}");


        // on a watcher error (e.g. buffer overflow) refresh the whole drive
        if (sender is FileSystemWatcher watcher)
        {
            lock (PendingFileChangesLock)
            {
                // The refresh is queued under the same lock that guards pending file changes; the
                // drain is scheduled after the lock is released.
                EnqueueDriveRefresh(Path.GetPathRoot(watcher.Path));
            }


            ScheduleFileChangeDrain();
        }
    }


    /// <summary>
    /// Detaches this node and subtracts its totals from the analyzed ancestors.
    /// </summary>
    public void Remove()
    {
        if (Parent == null)
        {
            return; // the drive root FileObject has no Parent and therefore cannot be removed!
        }


        // Ancestor totals are adjusted first, while the node is still linked under its parent.
        UpdateLengthOfAllAnalyzedParents(-SizeOnDisk, -Size);
        // A file removes one file; a folder sub-root removes its file count and its folders plus
        // itself, e.g. 10 files and 3 folders give (-10, -4); other folders adjust files only.
        UpdateCountsOfAllAnalyzedParents(IsFile ? -1 : -FileCount, IsFolderVolumeSubRoot ? -(FolderCount + 1) : 0);
        Parent.RemoveChild(this);
    }


    /// <summary>
    /// Applies a Deleted event; returns true only when a node was actually removed.
    /// </summary>
    private bool _FileDeleted(string? fullPath)
    {
        FileObject? fileObject = FindFileObject(fullPath);
        if (fileObject != null)
        {
            // A Deleted event that arrives for a just-renamed node is swallowed once, and the flag
            // is cleared so a later real deletion is honoured.
            if (fileObject.WasFileObjectRenamed)
            {
                // Ignore Deleted when renamed
                fileObject.WasFileObjectRenamed = false;
            }
            else
            {
                fileObject.Remove();
                return true;
            }
        }


        return false;
    }


    /// <summary>
    /// Applies a Created event by adding a node under the parent found in the tree; returns false
    /// when the parent is not loaded or the node could not be created or added.
    /// </summary>
    private bool _FileCreated(string? fullPath)
    {
        // may be a file on the top level or a folder
        string? path = fullPath;
        // The parent path is derived from what exists on disk now; if the path no longer exists at
        // all it stays unchanged.
        if (File.Exists(path))
        {
            path = Path.GetDirectoryName(path);
        }
        else if (FileOps.DirectoryExists(path))
        {
            path = FileOps.GetParent(path);
        }


        // Resolved relative to this node, so a creation outside this node's branch is ignored.
        FileObject? parent = FindParentFileObject(path);
        if (parent != null)
        {
            FileObject? fileObject = FileObjectCollection.CreateNewFileObjectFromPath(fullPath, parent);
            if (fileObject != null)
            {
                return AddFoundChild(parent, fileObject);
            }
        }


        return false;
    }


    // Adds the child and folds its size and counts and any pending selection into the analyzed parents.
    private static bool AddFoundChild(FileObject parent, FileObject fileObject, bool checkForDuplicates = true)
    {
        // When AddChild refuses the node (with duplicate checking, for example when it is already
        // present), no totals or selection are touched.
        if (!parent.AddChild(fileObject, checkForDuplicates))
        {
            return false;
        }
        // Files count towards ancestors only when the parent has been analyzed; otherwise the
        // parent has no totals to keep in step.
        if (fileObject.IsFile)
        {
            if (parent.IsFolderAnalyzed)
            {
                fileObject.UpdateCountsOfAllAnalyzedParents(1, 0);
                fileObject.UpdateLengthOfAllAnalyzedParents(fileObject.SizeOnDisk, fileObject.Size);
            }
        }
        else if (fileObject.IsFolderVolumeSubRoot && parent.IsFolderAnalyzed)
        {
            // A new folder sub-root brings its existing counts plus one for itself.
            fileObject.UpdateCountsOfAllAnalyzedParents(fileObject.FileCount, fileObject.FolderCount + 1);
        }


        // Compare the full path (not just the leaf name) so unrelated files sharing the leaf name do not consume the selection.
        if (FolderForSelectionWhenCreated != null && string.Compare(fileObject.FullName, FolderForSelectionWhenCreated, true) == 0)
        {
            // Fires only for the node whose full path equals the pending selection, ignoring case.
            SelectFolderCallback?.Invoke(fileObject);
        }


        return true;
    }


    /// <summary>
    /// Applies a Changed event: refreshes a file's size and pushes the difference to analyzed
    /// ancestors. Folders and unknown paths return false.
    /// </summary>
    private bool _FileChanged(string? fullPath)
    {
        FileObject? fileObject = FindFileObject(fullPath);
        if (fileObject == null)
        {
            return false;
        }


        if (fileObject.IsFile)
        {
            (long? sizeOnDiskDiff, long? sizeDiff) = fileObject.UpdateSizeAndGetDiff(true);
            // A null difference is treated as no change.
            long currentSizeOnDiskDiff = sizeOnDiskDiff ?? 0;
            long currentSizeDiff = sizeDiff ?? 0;


            // For example, a file growing from 1000 to 1500 bytes gives a size difference of 500,
            // which raises Size and PrettySize and adds 500 to each analyzed ancestor.
            if (currentSizeOnDiskDiff != 0)
            {
                fileObject.RaisePropertyChanged(nameof(SizeOnDisk));
            }


            if (currentSizeDiff != 0)
            {
                fileObject.RaisePropertyChanged(nameof(Size));
                fileObject.RaisePropertyChanged(nameof(PrettySize));
            }


            if (currentSizeOnDiskDiff != 0 || currentSizeDiff != 0)
            {
                fileObject.UpdateLengthOfAllAnalyzedParents(currentSizeOnDiskDiff, currentSizeDiff);
                return true;
            }
        }


        return false;
    }


    /// <summary>
    /// Runs on the watcher's thread and only queues the change; the tree is updated when the queue
    /// is drained.
    /// </summary>
    private void FileWatcher_OnChanged(object source, FileSystemEventArgs e)
    {
        if (IsAnyScanRunningOrScheduled)
        {
            return; // ignore changes during scan!
        }


        // Only deletions, creations and changes are queued here; renames arrive through
        // FileWatcher_OnRenamed.
        switch (e.ChangeType)
        {
            case WatcherChangeTypes.Deleted:
            case WatcherChangeTypes.Created:
            case WatcherChangeTypes.Changed:
                EnqueueFileChange(e.FullPath, e.ChangeType);
                break;
        }
    }


    /// <summary>
    /// Set by Rename and consumed by the next _FileDeleted for this node.
    /// </summary>
    private bool WasFileObjectRenamed { get; set; }


    /// <summary>
    /// Renames the node in place, keeping its identity and children, then notifies every
    /// name-derived property.
    /// </summary>
    private void Rename(string newPath)
    {
        string? newName = FileOps.GetFileName(newPath);
        string? newNameShared = SharedNames.Share(newName);


        // rename in various data structures
        _NodeName = newNameShared;
        // Sort keys contain the name and must be rebuilt.
        InvalidateSortKeys();
        if (AbstractObject != null)
        {
            AbstractObject.Name = newNameShared;
        }


        // The rename may be followed by a Deleted event for the old path, which must not remove
        // this node.
        WasFileObjectRenamed = true; // is being reset later in _FileDeleted to ignore new Deleted event!


        // notify views render new values
        RaisePropertyChanged(nameof(Name));
        RaisePropertyChanged(nameof(NameHighlighted));
        RaisePropertyChanged(nameof(FullPath));
        RaisePropertyChanged(nameof(OriginalPath));
        RaisePropertyChanged(nameof(FullName));
        RaisePropertyChanged(nameof(Category));
        RaisePropertyChanged(nameof(FileTypeName));


        // Cached images may depend on the old extension; only IconPath is raised here, the other
        // image properties rebuild on their next read.
        ResetIconPath();
        RaisePropertyChanged(nameof(IconPath));
    }


    /// <summary>
    /// Like FileWatcher_OnChanged, ignored while a scan runs; the old path is queued along with the
    /// new one.
    /// </summary>
    private void FileWatcher_OnRenamed(object source, RenamedEventArgs e)
    {
        if (IsAnyScanRunningOrScheduled)
        {
            return; // ignore changes during scan!
        }


        EnqueueFileChange(e.FullPath, WatcherChangeTypes.Renamed, e.OldFullPath);
    }


    /// <summary>
    /// Applies a Renamed event; returns false when the old path is null or not in the tree.
    /// </summary>
    private bool _FileRenamed(string? oldFullPath, string? fullPath)
    {
        if (oldFullPath == null)
        {
            return false;
        }


        FileObject? fileObject = FindFileObject(oldFullPath);
        if (fileObject == null)
        {
            return false;
        }


        FileObject? target = FindFileObject(fullPath);


        // A rename onto an existing, different node replaces it, so the replaced node and its
        // totals are removed first.
        if (target != null && target != fileObject)
        {
            target.Remove();
        }


        fileObject.Rename(fullPath);


        if (fileObject.IsFile)
        {
            // The Renamed event carries no size, so the file's size is rechecked under its new
            // path.
            _ = _FileChanged(fullPath); // recalculate new Size, because this is not yet handled by Filewatcher events!
        }


        return true;
    }


    // Resolves 'fullname' by descending by name from this node - only folder-like children when 'foldersOnly',
    // only file-like children otherwise - without comparing each child's full path.
    private FileObject? FindFileObject(string? fullname)
    {
        return DescendTo(fullname, foldersOnly: false);
    }


    /// <summary>
    /// Like FindFileObject, but also accepts this node's own path and only walks subfolder lists.
    /// </summary>
    private FileObject? FindParentFileObject(string? folder)
    {
        if (folder == null)
        {
            return null;
        }


        // Trailing separators and case are ignored, so "D:\Data\" and "d:\data" both return this
        // node.
        if (string.Compare(FileOps.RemoveLastDirectorySeparator(FullName), FileOps.RemoveLastDirectorySeparator(folder), true) == 0)
        {
            return this;
        }


        // With foldersOnly every component, including the last, must be a folder or volume.
        return DescendTo(folder, foldersOnly: true);
    }


    // Descends the name components of 'fullname' below this node (case-insensitive): the path must continue
    // with a directory separator after this node's path, and every intermediate component must match a folder
    // or volume. Slices each name straight out of 'fullname' without per-component substring allocation.
    // Returns null when the full path does not belong to this branch or a component is missing.
    private FileObject? DescendTo(string? fullname, bool foldersOnly)
    {
        if (string.IsNullOrEmpty(fullname))
        {
            return null;
        }


        string root = FileOps.RemoveLastDirectorySeparator(FullName) ?? string.Empty;
        // Requires at least one character after the separator: for root "D:\Data" (7 characters),
        // "D:\Data\" is rejected and "D:\Data\x" accepted, while "D:\Data2\x" fails the separator
        // check.
        if (root.Length == 0 || fullname.Length <= root.Length + 1 ||
            !fullname.StartsWith(root, StringComparison.OrdinalIgnoreCase) ||
            !IsDirectorySeparator(fullname[root.Length]))
        {
            return null;
        }


        FileObject current = this;


        // For example, from "D:\Data" the path "D:\Data\Sub\a.txt" first matches "Sub" as a
        // folder, then "a.txt" with no folder restriction.
        for (int position = root.Length + 1; position < fullname.Length;)
        {
            int separatorIndex = position;
            while (separatorIndex < fullname.Length && !IsDirectorySeparator(fullname[separatorIndex]))
            {
                separatorIndex++;
            }


            // Doubled separators produce empty components, which are skipped.
            if (separatorIndex == position)
            {
                position++; // skip directory separator
                continue;
            }


            // A trailing separator, as in "D:\Data\Sub\", makes "Sub" not the last component, so
            // it must be a folder.
            bool isLastComponent = separatorIndex >= fullname.Length;
            FileObject? child = current.FindChildByName(fullname, position, separatorIndex - position, foldersOnly, foldersOnly || !isLastComponent);


            if (child == null)
            {
                return null;
            }


            current = child;
            position = separatorIndex + 1;
        }


        // Reached with no match only when nothing but separators followed the root; this node
        // itself is never returned.
        return current == this ? null : current;
    }


    // Compares the child's name by length and ordinal case-insensitive comparison against the raw name slice of 'fullname'.
    private FileObject? FindChildByName(string? fullname, int start, int length, bool useSubFolders, bool mustBeFolder)
    {
        // _SubFolders is searched when only folders are wanted, otherwise _Children.
        FileObjectCollection? children = useSubFolders ? _SubFolders : _Children;
        if (children == null)
        {
            return null;
        }


        try
        {
            foreach (FileObject? child in children)
            {
                // A cancelled scan ends the search as if nothing were found.
                if (IsScanCancelled)
                {
                    return null;
                }


                // With mustBeFolder a file with the right name is skipped and the scan continues.
                if (!mustBeFolder || child.IsFolder || child.IsVolume) // for intermediate path elements only folders and volumes qualify.
                {
                    string? childName = child._NodeName;
                    // The length check avoids comparing names that cannot match; the compare then
                    // works on the slice of 'fullname' in place.
                    if (childName != null && childName.Length == length && string.Compare(childName, 0, fullname, start, length, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        return child;
                    }
                }
            }
        }
        catch
        {
            // ignored
        }


        // Any exception during the scan also ends here, with the same result as no match.
        return null;
    }


    private static bool IsDirectorySeparator(char character)
    {
        return character == Path.DirectorySeparatorChar || character == Path.AltDirectorySeparatorChar;
    }


    // Whether 'fullname' lies below this folder or volume.
    private bool IsParentFolderOf(string? fullname)
    {
        // Files and null paths are never parents.
        if (fullname == null || (!IsFolder && !IsVolume))
        {
            return false;
        }


        // This node's path is compared with its trailing separator removed.
        return IsBelow(FileOps.RemoveLastDirectorySeparator(FullName) ?? string.Empty, fullname);
    }
}
