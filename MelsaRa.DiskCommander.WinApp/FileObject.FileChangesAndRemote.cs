using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.DiskCommander.WinApp.Logic;
using MelsaRa.DiskCommander.WinApp.Properties;
using MelsaRa.DiskCommander.WinApp.ViewModels;
using MelsaRa.DiskCommander.WinApp.Logic.RemoteStorage;
using MelsaRa.Shared.FileSystem;
using MelsaRa.Shared.Lib.Base.Storage;
using MelsaRa.Shared.Lib.UI;
using MelsaRa.Shared.Lib.UI.MVVM;

namespace MelsaRa.DiskCommander.WinApp;

/// <summary>
///   Fasst die Ergebnisse einer Analyse (Ordnergrößen etc.) sowie das zugrundeliegende Dateisystemobjekt zusammen.
/// </summary>
public partial class FileObject : ObservableObject
{
  #region Properties

  /// <summary>
  /// The character after the prefix must be a separator, so "C:\Data" is not taken as lying below
  /// "C:\Dat"; an equal path is not below itself either.
  /// </summary>
  private static bool IsBelow(string ownPath, string fullname) =>
    fullname != null && ownPath.Length > 0 &&
    fullname.Length > ownPath.Length && fullname.StartsWith(ownPath, StringComparison.OrdinalIgnoreCase) &&
    IsDirectorySeparator(fullname[ownPath.Length]);

  private void UpdateLengthOfAllAnalyzedParents(long deltaSizeOnDisk, long deltaSize)
  {
    var current = Parent;

    while (current != null)
    {
      // The tree root is skipped, while volumes are always updated; folders that were never
      // analyzed hold no totals that a delta could be added to.
      if ((current.IsFolder && current.IsFolderAnalyzed && !current.IsRoot) || current.IsVolume)
        current.UpdateLength(deltaSizeOnDisk, deltaSize);

      current = current.Parent;
    }
  }

  internal void UpdateCountsOfAllAnalyzedParents(long deltaFiles, long deltaFolders)
  {
    var current = Parent;

    while (current != null)
    {
      if ((current.IsFolder && current.IsFolderAnalyzed && !current.IsRoot) || current.IsVolume)
      {
        // Clamped at zero, so a delete reported after a rescan already counted it cannot push the
        // counts negative.
        current.FileCount = Math.Max(0L, current.FileCount + deltaFiles);
        current.FolderCount = Math.Max(0L, current.FolderCount + deltaFolders);
      }

      current = current.Parent;
    }
  }

  private void UpdateLength(long deltaSizeOnDisk, long deltaSize)
  {
    if (IsFile)
    {
      // A file recalculates its own size instead of adding the delta, so the values passed in are
      // not used for files.
      UpdateSizeAndGetDiff(false);
    }
    else if (IsFolder && IsFolderAnalyzed)
    {
      FolderSizeOnDisk += deltaSizeOnDisk;
      FolderSize += deltaSize;

      RaiseSizeSharePropertyChanges();
    }
  }

  private static void RefreshDrive(string drive)
  {
    if (drive == null) return;

    var volume = ValidDrives?.FirstOrDefault(p => string.Compare(p.Name, drive, true) == 0);

    volume?.Refresh();
  }

  #endregion

  #region Methods

  /// <summary>
  ///   Registers a path that should be selected after it was created during the next analysis.
  /// </summary>
  public static void RegisterFolderForSelectionWhenCreated(string path,
    Action<FileObject> selectFolderCallback)
  {
    FolderForSelectionWhenCreated = path;
    SelectFolderCallback = selectFolderCallback;
  }

  private void EnqueueFileChange(string fullPath, WatcherChangeTypes changeType,
    string oldFullPath = null)
  {
    if (string.IsNullOrEmpty(fullPath)) return;

    var overflow = 0;

    lock (PendingFileChangesLock)
    {
      // The limit is only hit by new paths; a path already queued is always updated in place, so
      // repeated events for one file never cause an overflow.
      if (PendingFileChanges.Count >= MaxPendingFileChanges && !PendingFileChanges.ContainsKey(fullPath))
      {
        // Sustained event storm (typically watcher buffer overflow caused by heavy filesystem churn)
        // - refresh the affected drive once instead of applying every single change.
        overflow = PendingFileChanges.Count;

        // All queued changes are dropped together because the drive refresh queued next replaces
        // them; applying only some would leave the tree half updated.
        PendingFileChanges.Clear();
        EnqueueDriveRefresh(Path.GetPathRoot(fullPath));
      }
      else
      {
        PendingFileChanges[fullPath] =
          new PendingFileChange(this, MergeChangeType(fullPath, changeType), oldFullPath);
      }
    }

    if (overflow > 0 && IsFileChangeLoggingEnabled)
      Shared.Lib.Base.Logging.Internals.Log?.Debug(
        $"FileWatcher: queue overflow, {overflow} changes dropped, refreshing {Path.GetPathRoot(fullPath)}");

    ScheduleFileChangeDrain();
  }

  private static void EnqueueDriveRefresh(string drive)
  {
    if (!string.IsNullOrEmpty(drive)) PendingDriveRefreshes.Add(drive);
  }

  private static WatcherChangeTypes MergeChangeType(string fullPath, WatcherChangeTypes changeType)
  {
    if (!PendingFileChanges.TryGetValue(fullPath, out var existing)) return changeType;

    // Deleted and Renamed replace any earlier queued state, since they decide the final state of
    // the path.
    if (changeType is WatcherChangeTypes.Deleted or WatcherChangeTypes.Renamed) return changeType;

    // A file created and then written before the drain stays Created, so it is added to the tree
    // instead of being looked up as an existing entry that is not there yet.
    if (existing.ChangeType == WatcherChangeTypes.Created && changeType == WatcherChangeTypes.Changed)
      return WatcherChangeTypes.Created;

    return changeType;
  }

  private static void ScheduleFileChangeDrain()
  {
    var dispatcher = System.Windows.Application.Current?.Dispatcher;

    if (dispatcher == null) return;

    // DispatcherTimer belongs to the thread that creates it, so it is always created and started
    // on the UI dispatcher.
    if (dispatcher.CheckAccess()) StartFileChangeDrainTimer();
    else
      dispatcher.BeginInvoke(DispatcherPriority.Background,
        new Action(StartFileChangeDrainTimer));
  }

  private static void StartFileChangeDrainTimer()
  {
    if (FileChangeDrainTimer == null)
    {
      FileChangeDrainTimer =
        new DispatcherTimer(DispatcherPriority.Background)
        {
          Interval = FileChangeDrainInterval
        };

      // The handler is attached only when the timer is created, so restarting it never adds a
      // second Tick handler.
      FileChangeDrainTimer.Tick += (_, _) => DrainFileChanges();
    }

    if (!FileChangeDrainTimer.IsEnabled) FileChangeDrainTimer.Start();
  }

  private static void DrainFileChanges()
  {
    // While a scan runs or is scheduled, queued changes and drive refreshes are thrown away and
    // the timer stops; the next enqueue starts it again.
    if (IsAnyScanRunningOrScheduled)
    {
      int dropped;
      lock (PendingFileChangesLock)
      {
        // The scan makes the current snapshot up to date.
        dropped = PendingFileChanges.Count;
        PendingFileChanges.Clear();
        PendingDriveRefreshes.Clear();
      }

      if (dropped > 0 && IsFileChangeLoggingEnabled)
        Shared.Lib.Base.Logging.Internals.Log?.Debug(
          $"FileWatcher: scan running, {dropped} changes dropped");

      FileChangeDrainTimer?.Stop();
      return;
    }

    var batch = new List<KeyValuePair<string, PendingFileChange>>(MaxFileChangesPerDrain);
    List<string> driveRefreshes;
    bool emptied;

    lock (PendingFileChangesLock)
    {
      foreach (var item in PendingFileChanges)
      {
        batch.Add(item);

        // At most MaxFileChangesPerDrain changes are applied per tick, so a large backlog is
        // spread over several timer ticks instead of blocking the UI thread.
        if (batch.Count >= MaxFileChangesPerDrain) break;
      }

      // Removal happens in a second loop because a Dictionary cannot be changed while it is being
      // enumerated.
      foreach (var item in batch) PendingFileChanges.Remove(item.Key);

      driveRefreshes = new List<string>(PendingDriveRefreshes);
      PendingDriveRefreshes.Clear();

      // Read under the lock so the timer only stops when nothing was added by another thread after
      // this batch was taken.
      emptied = PendingFileChanges.Count == 0;
    }

    // Drives are compared case-insensitively, so "c:\" and "C:\" are refreshed once; both overflow
    // drives and drives touched by applied changes end up here.
    var drives = new HashSet<string>(driveRefreshes, StringComparer.OrdinalIgnoreCase);

    foreach (var item in batch)
      if (ApplyFileChange(item.Key, item.Value))
      {
        // Refresh root drive info after file system modifications (e.g. free space) - each drive only once per batch
        var drive = Path.GetPathRoot(item.Key);
        if (!string.IsNullOrEmpty(drive)) drives.Add(drive);
      }

    foreach (var drive in drives) RefreshDrive(drive);

    // When changes are left, the timer keeps running and the next tick takes the next batch.
    if (emptied) FileChangeDrainTimer?.Stop();
  }

  private static bool IsFileChangeLoggingEnabled => false;

  private static bool ApplyFileChange(string fullPath, PendingFileChange change)
  {
    if (!IsFileChangeLoggingEnabled) return ApplyFileChangeCore(fullPath, change);

    // Size of this path as the file system tree sees it now; a size change tells whether
    // the watcher event had any real effect (e.g. a "changed" event for the same size,
    // or the double event a rename can produce with each of the two paths).
    var trackedPath = change.ChangeType == WatcherChangeTypes.Renamed
      ? change.OldFullPath
      : fullPath;
    // Before a rename the object is still found under its old path, which is why that path is
    // looked up for the size before.
    var sizeBefore = trackedPath == null ? null : change.Owner.FindFileObject(trackedPath)?.Size;

    var applied = ApplyFileChangeCore(fullPath, change);

    var sizeAfter = change.Owner.FindFileObject(fullPath)?.Size;
    // A missing object counts as 0, so a created file shows its full size as the delta and a
    // deleted file a negative one.
    var delta = (sizeAfter ?? 0) - (sizeBefore ?? 0);
    var target = change.ChangeType == WatcherChangeTypes.Renamed
      ? $"{change.OldFullPath} -> {fullPath}"
      : fullPath;

    Shared.Lib.Base.Logging.Internals.Log?.Debug(
      $"FileWatcher: {change.ChangeType} {target} - size {sizeBefore?.ToString() ?? "-"} -> {sizeAfter?.ToString() ?? "-"} ({delta:+#;-#;0})" +
      (applied ? string.Empty : ", tree unchanged"));

    return applied;
  }

  private static bool ApplyFileChangeCore(string fullPath, PendingFileChange change)
  {
    try
    {
      if (change.ChangeType == WatcherChangeTypes.Renamed)
      {
        if (change.Owner._FileRenamed(change.OldFullPath, fullPath))
        {
          FileChanged?.Invoke(null, new FileChangeEventArgs
          {
            FullPath = fullPath,
            ChangeType = WatcherChangeTypes.Renamed,
            SizeDelta = 0,
            OldFileName = change.OldFullPath != null ? Path.GetFileName(change.OldFullPath) : null
          });

          // A rename handled in the tree returns false, so the drive is not refreshed; a rename
          // does not change free space.
          return false;
        }

        // When the old path was not in the tree, the rename target is handled as a change of an
        // existing object or as a new one, whichever fits what the tree contains.
        var exists = change.Owner.FindFileObject(fullPath) != null;
        var applied = exists ? change.Owner._FileChanged(fullPath) : change.Owner._FileCreated(fullPath);
        if (applied)
          FileChanged?.Invoke(null, new FileChangeEventArgs
          {
            FullPath = fullPath,
            ChangeType = exists ? WatcherChangeTypes.Changed : WatcherChangeTypes.Created
          });

        return applied;
      }

      var changed = change.ChangeType switch
      {
        WatcherChangeTypes.Deleted => change.Owner._FileDeleted(fullPath),
        WatcherChangeTypes.Created => change.Owner._FileCreated(fullPath),
        WatcherChangeTypes.Changed => change.Owner._FileChanged(fullPath),
        _ => false
      };

      FileChanged?.Invoke(null, new FileChangeEventArgs
      {
        FullPath = fullPath,
        ChangeType = change.ChangeType
      });

      return changed;
    }
    catch (Exception e)
    {
      Shared.Lib.Base.Logging.Internals.Log?.Error(nameof(ApplyFileChange), e);
      return false;
    }
  }

  /// <summary>
  ///   Run a file system analysis again, but only for this folder object.
  /// </summary>
  /// <remarks>Will be executed on UI thread, but asynchronously.</remarks>
  public async Task ReadFolderAgainAsync()
  {
    var path = AbstractObject.FullPath;
    if (!Directory.Exists(path)) return;

    List<FileObject> entries;

    try
    {
      // Disk access runs on the thread pool; the await brings the tree update back to the UI
      // thread.
      entries = await Task.Run(() => ReadEntriesFromDisk(path));
    }
    catch (Exception e)
    {
      // No access, ...  - leave the old entries untouched
      Shared.Lib.Base.Logging.Internals.Log?.Warning(
        "Reading {0} again failed: {1}", path, e.Message);

      return;
    }

    if (entries == null) return;

    // If the newly read filled in empty placeholder nodes (MFT or S3 background scan), the
    // saved tree knows nothing about these files until the background scan runs - so keep the
    // current sizes and just add new entries which are not there yet.
    var keepSizes = entries.Exists(p => p.IsFile) && entries.TrueForAll(p => !p.IsFile || p.Size == 0);

    (_Children ??= []).SetDirectory(entries, keepSizes);

    // Sizes, counts and the SubFolders collection (and with it the tree view nodes) changed.
    UpdateSubFolders(true);

    RaisePropertyChanged(nameof(SubFolders));
    RaisePropertyChanged(nameof(HasSubFolders));
    RaisePropertyChanged(nameof(TreeFolders));
  }

  private List<FileObject> ReadEntriesFromDisk(string path)
  {
    if (!Directory.Exists(path)) return null;

    var collection = new FileObjectCollection();

    collection.FindFiles(this, null);

    // Entire drives cannot be read again (and it makes no sense) - e.g. when the folder
    // is protected, but the drive has content. Only use the result when it is not a
    // partial/empty result because of missing permissions.
    if (collection.Count == 0 && Directory.EnumerateFileSystemEntries(path).Any()) return null;

    return collection.ToList();
  }

  #endregion

  #region Remote containers

  /// <summary>Displayed instead of the children while a remote folder is being read.</summary>
  public bool IsRemoteLoading => RemoteLoads.TryGetValue(this, out var load) && !load.Task.IsCompleted;

  /// <summary>Why reading a remote folder failed; gone again when it is reloaded.</summary>
  public Exception RemoteLoadError => RemoteErrors.TryGetValue(this, out var error) ? error : null;

  /// <summary>Convenience for bindings.</summary>
  public bool HasRemoteLoadError => RemoteLoadError != null;

  /// <summary>
  ///   A prepared message for the error (missing access - the S3 connection password - has its own text);
  ///   null while there is no error.
  /// </summary>
  public string RemoteLoadErrorText =>
    RemoteLoadError is { } error
      ? RemoteStorageAccess.MessageOf(error, RemoteStorageConnection?.IsS3 ?? false)
      : null;

  /// <summary>
  ///   An S3 connection was created without its password (imported from an older version);
  ///   the node's corner gets a key symbol instead of the error triangle.
  /// </summary>
  public bool RemoteLoadNeedsPassword => RemoteLoadError is UnauthorizedAccessException;

  /// <summary>
  ///   The level 1 node this node belongs to - itself, or the first level parent; the one providing the
  ///   analysis time and the home of the load and error state (no IsRemote, the container (S3) nodes inherit
  ///   it from their level 1 parent).
  /// </summary>
  public FileObject RemoteConnectionNode =>
    IsRemoteConnection ? this : IsRemote ? Parent?.RemoteConnectionNode : null;

  /// <summary>The stored connection an S3/cloud node belongs to (null on the Windows side) - for the editing dialog.</summary>
  internal LibEngine.DataStructures.RemoteStorageConnection RemoteStorageConnection =>
    RemoteConnectionNode?.AbstractObject is RemoteConnection connection
      ? SharedConfig.UserSettings?.RemoteStorages?.Find(connection.Id)
      : null;

  /// <summary>A level 2 or 3 node of a remote connection - the level 1 node (IsRemoteConnection) excluded.</summary>
  private bool IsRemoteContainer => IsRemote && !IsFile;

  /// <summary>
  ///   Reads the children of this remote folder (in the background and thread safe - the list of child
  ///   nodes is filled by the UI dispatcher, everything else is captured before).
  /// </summary>
  public Task LoadRemoteChildrenAsync() => LoadRemoteChildrenAsync(false);

  private Task LoadRemoteChildrenAsync(bool reload)
  {
    if (!IsRemoteContainer) return Task.CompletedTask;

    var dispatcher = System.Windows.Application.Current?.Dispatcher;

    // No application (e.g. tests) - nothing to display on any UI.
    if (dispatcher == null) return Task.CompletedTask;

    // The children are added to the tree node - only handled on the UI thread.
    if (!dispatcher.CheckAccess()) return dispatcher.InvokeAsync(() => LoadRemoteChildrenAsync(reload)).Task.Unwrap();

    // A load already running for this node is shared instead of starting a second read that would
    // publish the same entries twice.
    if (RemoteLoads.TryGetValue(this, out var existing) && !existing.Task.IsCompleted) return existing.Task;

    // Without reload, a node that already has children and no stored error is left as it is; a
    // failed earlier read is always retried.
    if (!reload && HasChildren && RemoteLoadError == null) return Task.CompletedTask;

    // The previous error is removed before the new read starts, so the progress row and the error
    // mark are never shown together.
    RemoteErrors.Remove(this);

    // The tree binds its children to the collection object - it must never be exchanged afterwards;
    // everything is read in the background and displayed at once.
    _Children ??= [];
    var load = new RemoteLoad(new CancellationTokenSource());

    // Captured on this (UI) thread - the background read works with this anchor and does not resolve it again.
    var anchor = AnchorObject;
    // The token is taken before Task.Run so a cancel that comes before the read starts also stops
    // the task from being scheduled.
    var token = load.Cancellation.Token;
    var read = Task.Run(() => ReadRemoteEntries(anchor, token), token);

    // The load is registered before PublishRemoteEntriesAsync is assigned, so the check inside the
    // publish step compares against this load and not an older one.
    RemoteLoads.AddOrUpdate(this, load);
    load.Task = PublishRemoteEntriesAsync(read, load);

    RaiseRemoteStateChanged();
    RaisePropertiesChangedChild();

    return load.Task;
  }

  private (List<FileObject> Entries, Exception Error) ReadRemoteEntries(AbstractObject anchor, CancellationToken token)
  {
    var entries = new List<FileObject>();

    using var files = new AbstractFiles(anchor) { CancellationToken = token };
    AbstractFile abstractFile;

    while ((abstractFile = files.Find()) != null) entries.Add(new FileObject(abstractFile, this));

    return (entries, files.Error);
  }

  /// <summary>
  ///   Reads the children of this remote folder synchronously for the analysis - when another thread is
  ///   already loading them (a connection node's initial load) this waits for it to finish reading instead
  ///   of publishing the same entries a second time. Works on the analysis worker thread without UI
  ///   dispatcher - the result is written and the initial load finds the already loaded children which it
  ///   skips.
  /// </summary>
  internal void ReadRemoteChildrenForScan(CancellationToken token)
  {
    if (!IsRemoteContainer) return;

    if (RemoteLoads.TryGetValue(this, out var load) && !load.Task.IsCompleted)
    {
      try
      {
        // The analysis waits for the UI load to finish and then finds its children, instead of
        // reading and publishing them again.
        load.Task.Wait(token);
      }
      catch (OperationCanceledException)
      {
        return;
      }
    }

    if (HasChildren && RemoteLoadError == null) return;

    var (entries, error) = ReadRemoteEntries(AnchorObject, token);

    // A cancelled read keeps whatever partial list it produced out of the tree and leaves the
    // error state untouched.
    if (token.IsCancellationRequested) return;

    if (error != null)
    {
      RemoteErrors.AddOrUpdate(this, error);
      Shared.Lib.Base.Logging.Internals.Log?.Warning(
        "Reading {0} for the analysis failed: {1}", FullPath, error.Message);
    }
    else RemoteErrors.Remove(this);

    // The tree binds its children to the collection object - only the first (and usually only) time
    // it is exchanged by the UI thread binding.
    if (Interlocked.CompareExchange(ref _Children, new FileObjectCollection(entries), null) is {} container)
    {
      container.ReplaceAll(entries);

      System.Windows.Application.Current?.Dispatcher?.InvokeAsync(() =>
      {
        UpdateSubFolders(true);
        RaisePropertyChanged(nameof(SubFolders));
        RaisePropertyChanged(nameof(HasSubFolders));
        RaisePropertyChanged(nameof(TreeFolders));
      });
    }

    RaisePropertiesChangedChild();
    RaiseRemoteStateChanged();
  }

  private async Task PublishRemoteEntriesAsync(Task<(List<FileObject> Entries, Exception Error)> read, RemoteLoad load)
  {
    var (entries, error) = await read;

    // Replaced by a newer read (reload) or cancelled - the newer one wins.
    if (load.Task != null && !ReferenceEquals(RemoteLoads.GetValue(this, _ => null), load)) return;

    // The tree binds its children to the collection object - only the first (and usually only) time.
    if (Interlocked.CompareExchange(ref _Children, new FileObjectCollection(entries), null) is { } container)
    {
      container.ReplaceAll(entries);

      UpdateSubFolders(true);
      RaisePropertyChanged(nameof(SubFolders));
      RaisePropertyChanged(nameof(HasSubFolders));
      RaisePropertyChanged(nameof(TreeFolders));
    }

    // Removed only after the children are published, so IsRemoteLoading stays true until the new
    // entries can be seen.
    RemoteLoads.Remove(this);

    if (error != null)
    {
      RemoteErrors.AddOrUpdate(this, error);

      Shared.Lib.Base.Logging.Internals.Log?.Warning(
        "Reading {0} failed: {1}", FullPath, error.Message);
    }
    else RemoteErrors.Remove(this);

    RaisePropertiesChangedChild();
    RaiseRemoteStateChanged();
  }

  /// <summary>Cancels a running read of this folder; what it read so far is kept in the tree, the progress row gone.</summary>
  public void CancelRemoteLoad()
  {
    if (RemoteLoads.TryGetValue(this, out var load) && !load.Task.IsCompleted)
      try
      {
        load.Cancellation.Cancel();
      }
      catch (ObjectDisposedException)
      {
        // The handler finished while we looked - nothing left to cancel.
      }
  }

  /// <summary>
  ///   Discards what was read before, drops the cached versions of the folder and reads it again
  ///   (re-read / delete cache; <see cref="RemoteSearch.Forget" />).
  /// </summary>
  public Task ReloadRemoteAsync()
  {
    if (!IsRemoteContainer) return Task.CompletedTask;

    CancelRemoteLoad();

    // Removed right after cancelling, so LoadRemoteChildrenAsync does not return the cancelled
    // task and starts a fresh read.
    RemoteLoads.Remove(this);
    RemoteErrors.Remove(this);

    // The cached listings of the connection are forgotten so the new read does not see the old
    // results again.
    if (MelsaRa.Shared.FileSystem.RemoteConnection.TryGetLocation(AnchorObject, out var connection, out _))
      RemoteSearch.Forget(connection.Id);

    RaiseRemoteStateChanged();

    return LoadRemoteChildrenAsync(true);
  }

  private void RaiseRemoteStateChanged()
  {
    RaisePropertyChanged(nameof(IsRemoteLoading));
    RaisePropertyChanged(nameof(RemoteLoadError));
    RaisePropertyChanged(nameof(HasRemoteLoadError));
    RaisePropertyChanged(nameof(RemoteLoadErrorText));
    RaisePropertyChanged(nameof(RemoteLoadNeedsPassword));
  }

  /// <summary>The underlying remote folder or file, or null for local objects and the tree's volume/drive nodes.</summary>
  internal RemoteFile RemoteEntry => IsRemote ? AbstractObject as RemoteFile : null;

  /// <summary>The S3 storage class of this file ("STANDARD", ...); null for local objects and remote folders.</summary>
  public string RemoteStorageClass
  {
    get
    {
      var entry = RemoteEntry;

      return entry == null || entry.IsFolder ? null : entry.StorageClass;
    }
  }

  /// <summary>true for remote files parked in Glacier / Deep Archive - they have to be restored before they can be read/copied.</summary>
  public bool IsRemoteArchived => RemoteEntry?.IsArchived ?? false;

  /// <summary>true while a restore of this remote file runs (S3 generic restore).</summary>
  public bool IsRemoteRestoring => RemoteEntry is { IsArchived: true, RestoreInProgress: true };

  /// <summary>Glyph for the archive symbol in the explorer type column (empty when nothing applies).</summary>
  public string RemoteArchiveGlyph => IsRemoteArchived ? "\uE7B8" : string.Empty;

  /// <summary>Storage class and archive state for the "Storage class" column ("Deep Archive" · «Archiviert»), empty when nothing applies.</summary>
  public string RemoteStorageClassText
  {
    get
    {
      var entry = RemoteEntry;

      if (entry == null || entry.IsFolder || string.IsNullOrEmpty(entry.StorageClass)) return string.Empty;

      var class_ = RemoteArchiveCommands.ClassName(entry.StorageClass, entry.ArchiveStatus);
      var state = RemoteArchiveState(entry);

      return state == null ? class_ : $"{class_} · {state}";
    }
  }

  /// <summary>Archive state in full for the tooltip; null for local objects and remote folders.</summary>
  public string RemoteArchiveToolTip
  {
    get
    {
      var entry = RemoteEntry;

      return entry == null || entry.IsFolder ? null : RemoteArchiveState(entry);
    }
  }

  private static string RemoteArchiveState(RemoteFile entry)
  {
    if (entry.IsRestored)
      return string.Format(CultureInfo.CurrentCulture, Resources.RemoteArchive_RestoredUntil,
        entry.RestoredUntilUtc!.Value.ToLocalTime().ToString("g", CultureInfo.CurrentCulture));

    if (!entry.IsArchived) return null;

    return entry.RestoreInProgress == true ? Resources.RemoteArchive_Restoring : Resources.RemoteArchive_Archived;
  }

  /// <summary>The node as a remote restore item - null when it is not archived (any more).</summary>
  internal RestoreItem ToRestoreItem()
  {
    var entry = RemoteEntry;

    return entry != null && entry.IsArchived && MelsaRa.Shared.FileSystem.RemoteConnection.TryGetLocation(AnchorObject,
      out var connection, out var prefix)
      ? new RestoreItem(connection, prefix, Name ?? string.Empty, Size, entry.StorageClass,
        entry.ArchiveStatus, entry.RestoreInProgress)
      : null;
  }

  /// <summary>Wird sie in der Zeit danach gelöscht, fallen zusätzliche Kosten für diese Zeit an.</summary>
  public int RemoteMinimumStorageDays => StorageClasses.MinimumStorageDays(RemoteStorageClass);

  /// <summary>
  ///   The files and bytes of the loaded subtree broken down by S3 storage class (largest class first) for the tree's
  ///   label; null when this is not an analyzed remote S3 folder.
  /// </summary>
  internal IReadOnlyList<StorageClassShare> RemoteStorageClassBreakdown()
  {
    if (!IsRemote || IsFile || !IsFolderAnalyzed || RemoteStorageConnection?.IsS3 != true) return null;

    var shares = new Dictionary<string, StorageClassShare>(StringComparer.OrdinalIgnoreCase);
    var folders = new Stack<FileObject>();
    folders.Push(this);

    while (folders.Count > 0)
      if (folders.Pop()._Children is { } children)
        foreach (var child in children.ToList())
          if (child.IsFile)
          {
            var entry = child.RemoteEntry;
            // Files without a storage class are counted as STANDARD, so every file ends up in
            // exactly one share.
            var storageClass = string.IsNullOrEmpty(entry?.StorageClass) ? "STANDARD" : entry.StorageClass;
            var share = shares.TryGetValue(storageClass, out var existing)
              ? existing
              : new StorageClassShare(storageClass, 0L, 0L, 0L);

            shares[storageClass] = share with
            {
              Files = share.Files + 1,
              Bytes = share.Bytes + child.Size,
              Archived = share.Archived + (entry?.IsArchived == true ? 1 : 0)
            };
          }
          else
            folders.Push(child);

    // Ordered by bytes, largest first; equal sizes are sorted by class name, so the label keeps
    // the same order each time.
    return shares.Values
      .OrderByDescending(s => s.Bytes).ThenBy(s => s.StorageClass, StringComparer.Ordinal)
      .ToList();
  }

  /// <summary>
  ///   When the remote structure of this connection was analyzed last - on the connection's level 1 node
  ///   (the critical badge of the explorer), null when it was never.
  /// </summary>
  internal DateTime? RemoteAnalysisCreated =>
    RemoteConnectionNode is { } node && RemoteAnalysisTimes.TryGetValue(node, out var time) ? time.Value : null;

  /// <summary>The analysis of the remote structure of this connection finished just now - stamped on the level 1 node.</summary>
  internal void MarkRemoteAnalysisFinished()
  {
    if (RemoteConnectionNode is { } node) RemoteAnalysisTimes.AddOrUpdate(node, new StrongBox<DateTime>(DateTime.Now));
  }

  /// <summary>
  ///   The saved remote connection under which this is stored on disk; null when the analyzed volume is
  ///   not a remote connection.
  /// </summary>
  public Guid? RemoteSnapshotConnectionId
  {
    get
    {
      var root = AbstractRootVolume;

      // Only virtual root volumes whose serial number starts with the prefix and ends in a valid
      // Guid count as remote snapshots; any other serial returns null.
      return root is { IsVirtual: true } && root.SerialNo.StartsWith(RemoteSnapshotSerialPrefix, StringComparison.Ordinal) &&
             System.Guid.TryParse(root.SerialNo.AsSpan(RemoteSnapshotSerialPrefix.Length), out var id)
        ? id
        : null;
    }
  }

  /// <summary>
  ///   True for nodes of a remote storage snapshot - parked remote results carry no scan options,
  ///   therefore commands and columns of the result must not depend on however many previously
  ///   analyzed local results of the same drive letter exist.
  /// </summary>
  public bool IsRemoteSnapshot => RemoteSnapshotConnectionId != null;

  /// <summary>
  ///   The node carrying what was analyzed of this node's tree - the volume for local trees, the remote
  ///   connection node ("Remote") for remote storage snapshots.
  /// </summary>
  public FileObject SnapshotRoot => GetVolume ?? (IsRemote ? RemoteConnectionNode : null);

  #endregion
}
