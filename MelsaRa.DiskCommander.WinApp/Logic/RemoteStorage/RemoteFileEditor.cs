using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MelsaRa.DiskCommander.WinApp.Properties;
using MelsaRa.Shared.FileSystem;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Base.Storage;

namespace MelsaRa.DiskCommander.WinApp.Logic.RemoteStorage
{
    /// <summary>
    /// Downloads a remote file to a local working copy, watches the copy, and uploads it when the
    /// local program has finished with it.
    ///
    /// The registered program receives a plain local path, so it cannot tell that the bytes come from
    /// a StorageBox. When the copy changes, it is uploaded once it has stayed still for
    /// <see cref="CalmPeriod"/>.
    /// </summary>
    internal sealed class RemoteFileEditor
    {
        private readonly object Sync = new object();

        private readonly List<RemoteEditedFile> Files = new List<RemoteEditedFile>();

        public static RemoteFileEditor Instance { get; } = new RemoteFileEditor();

        public static string Root
        {
            get { return Path.Combine(Path.GetTempPath(), "QuareTo", "Remote"); }
        }

        /// <summary>
        /// How long a file has to stay still before its copy is uploaded. A single save is often
        /// delivered as two or three change events (attributes, then content).
        /// </summary>
        internal static TimeSpan CalmPeriod { get; set; } = TimeSpan.FromMilliseconds(1500);

        public event EventHandler<RemoteEditedFile> StateChanged;

        /// <summary>
        /// Raised when a file changed remotely while it was being edited. The user has to choose
        /// between overwriting, making a copy, or discarding.
        /// </summary>
        public event EventHandler<RemoteEditedFile> ConflictDetected;

        public IReadOnlyList<RemoteEditedFile> OpenFiles
        {
            get
            {
                lock (Sync)
                    return Files.ToList();
            }
        }

        /// <summary>
        /// Files whose working copy differs from what was last uploaded, or that could not be uploaded.
        /// This is the set that still has to be preserved.
        /// </summary>
        public IReadOnlyList<RemoteEditedFile> Unsaved
        {
            get { return OpenFiles.Where(f => f.State != RemoteEditState.Synced || HasLocalChange(f)).ToList(); }
        }

        /// <param name="progress">Bytes received and total bytes.</param>
        public async Task<RemoteEditedFile> OpenAsync(RemoteConnection connection, string relativePath,
                                                      IProgress<(long received, long total)> progress, CancellationToken cancellationToken)
        {
            /* Re-use an existing working copy rather than discarding any unsaved edits:
               opening the file twice must not lose work. */
            RemoteEditedFile existing;
            lock (Sync)
                existing = Files.FirstOrDefault(f => f.Connection == connection
                                                   && string.Equals(f.RelativePath, relativePath, StringComparison.Ordinal)
                                                   && File.Exists(f.LocalPath));

            if (existing != null)
                return existing;

            // Each opening gets its own random folder, so two files with the same name never share
            // a working copy. The folder is deleted as a whole when the file is closed.
            string folder = Path.Combine(Root, connection.Id.ToString("N"), Guid.NewGuid().ToString("N").Substring(0, 8));
            string localPath = Path.Combine(folder, Path.GetFileName(relativePath));

            // The download runs before the file is registered, so a failed or cancelled download
            // never leaves an entry in Files.
            FileStoreEntry baseline = await DownloadAsync(connection, relativePath, localPath, progress, cancellationToken).ConfigureAwait(false);

            var edited = new RemoteEditedFile(connection, relativePath, localPath, baseline);
            // Records the copy's write time and length straight after the download, so the
            // untouched copy does not count as a local change.
            RememberLocalState(edited);

            lock (Sync)
                Files.Add(edited);

            // The watcher starts only after the download has finished, so the download's own
            // writes never start an upload.
            Watch(edited);

            return edited;
        }

        /// <summary>
        /// Downloads a remote file to a given local path without opening anything. This is the download
        /// that <see cref="OpenAsync"/> does behind the scenes.
        /// </summary>
        public static Task<FileStoreEntry> DownloadAsync(RemoteConnection connection, string relativePath, string localPath,
                                                         IProgress<(long received, long total)> progress, CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                Directory.CreateDirectory(Path.GetDirectoryName(localPath));

                try
                {
                    return connection.Use(store =>
                    {
                        // The entry is read before the content. Its ETag, length and timestamp
                        // become the baseline that later conflict checks compare against.
                        FileStoreEntry entry = store.GetEntry(relativePath, cancellationToken) ?? throw new FileNotFoundException(null, relativePath);

                        using (Stream source = store.OpenRead(relativePath, cancellationToken))
                        using (var destination = new FileStream(localPath, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            var buffer = new byte[81920];
                            long received = 0;
                            int read;

                            while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                // Checked after each read, so cancellation stops the download
                                // within one 80 KB buffer.
                                cancellationToken.ThrowIfCancellationRequested();

                                destination.Write(buffer, 0, read);
                                received += read;

                                progress?.Report((received, entry.Length));
                            }
                        }

                        // Gives the copy the remote timestamp when the store reports one.
                        // DateTime.MinValue means no timestamp is known.
                        if (entry.LastWriteTimeUtc != DateTime.MinValue)
                            File.SetLastWriteTimeUtc(localPath, entry.LastWriteTimeUtc);

                        return entry;
                    });
                }
                catch
                {
                    // A partial or failed download never remains as a working copy.
                    TryDelete(localPath);
                    throw;
                }
            }, cancellationToken);
        }

        // ---------------------------------------------------------------- watching and writing back

        private void Watch(RemoteEditedFile file)
        {
            string directory = Path.GetDirectoryName(file.LocalPath);
            string name = file.Name;

            var watcher = new FileSystemWatcher(directory)
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                IncludeSubdirectories = false,
            };

            /* The directory also holds the upload snapshots, so events are filtered to this file's name. */
            watcher.Changed += (sender, e) => { if (string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase)) Touched(file); };
            // Created and Renamed are watched too, because programs that save by writing a
            // temporary file and renaming it over the original raise no Changed event for the
            // name.
            watcher.Created += (sender, e) => { if (string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase)) Touched(file); };
            watcher.Renamed += (sender, e) => { if (string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase)) Touched(file); };

            watcher.EnableRaisingEvents = true;

            file.Watcher = watcher;
        }

        private void Touched(RemoteEditedFile file)
        {
            lock (Sync)
            {
                if (file.Debounce == null)
                    file.Debounce = new Timer(_ => _ = WriteBackIfChangedAsync(file), null, Timeout.Infinite, Timeout.Infinite);

                // Each event pushes the firing back by a full CalmPeriod. For example, events at 0
                // ms and 400 ms lead to one upload at 1900 ms.
                file.Debounce.Change(CalmPeriod, Timeout.InfiniteTimeSpan);
            }
        }

        /// <summary>
        /// True when the file has been written since it was last uploaded or downloaded.
        /// </summary>
        public static bool HasLocalChange(RemoteEditedFile file)
        {
            var info = new FileInfo(file.LocalPath);
            return info.Exists && (info.LastWriteTimeUtc != file.UploadedWriteUtc || info.Length != file.UploadedLength);
        }

        /// <summary>
        /// Uploads the copy if it has changed, unless the remote file has since changed out from under
        /// the editing. In that case the user has to be asked.
        /// </summary>
        /// <param name="force">Skip the conflict check - the user has chosen to overwrite.</param>
        public async Task WriteBackIfChangedAsync(RemoteEditedFile file, bool force = false)
        {
            // Only one upload per file runs at a time. A timer firing during an upload waits here,
            // then finds no change and returns.
            await file.Gate.WaitAsync().ConfigureAwait(false);

            try
            {
                // A Failed file is retried even when the copy has not changed since.
                if (!force && !HasLocalChange(file) && file.State != RemoteEditState.Failed)
                    return;

                if (!File.Exists(file.LocalPath))
                    return;

                SetState(file, RemoteEditState.Uploading, null);

                // With force, the conflict check is skipped, so a user's choice to overwrite
                // really overwrites.
                await Task.Run(() => WriteBack(file, file.RelativePath, checkConflict: !force)).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                SetState(file, RemoteEditState.Failed, exception);
                Internals.Log?.Warning("Writing {0} back failed: {1}", file.Address, exception.Message);
            }
            finally
            {
                file.Gate.Release();
            }
        }

        private void WriteBack(RemoteEditedFile file, string relativePath, bool checkConflict)
        {
            if (checkConflict)
            {
                FileStoreEntry current = file.Connection.Use(store => store.GetEntry(relativePath));

                // A missing remote file is not a conflict. The upload creates it again.
                if (current != null && !SameVersion(current, file.Baseline))
                {
                    SetState(file, RemoteEditState.Conflict, null);
                    // Returns while the state is still Conflict. Nothing is uploaded until
                    // ResolveConflictAsync is called.
                    ConflictDetected?.Invoke(this, file);
                    return;
                }
            }

            /* The upload works on a snapshot, so the file stays the one seen here for the rest of the
               upload. Sharing is permissive so that reading the copy is never refused by an editor that
               still has it open. */

            string snapshot = Path.Combine(Path.GetDirectoryName(file.LocalPath), ".upload-" + Guid.NewGuid().ToString("N") + ".tmp");

            var localInfo = new FileInfo(file.LocalPath);
            // The write time and length are read before the snapshot is taken. If the program
            // writes during the copy, the stored values stay older and the check at the end
            // uploads again.
            DateTime localWriteUtc = localInfo.LastWriteTimeUtc;
            long localLength = localInfo.Length;

            try
            {
                using (var source = new FileStream(file.LocalPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var copy = new FileStream(snapshot, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    source.CopyTo(copy);

                file.Connection.Use(store =>
                {
                    /* Keep the storage class the file had when it was downloaded. */

                    if (store is IArchiveOperations archive && !string.IsNullOrEmpty(file.Baseline.StorageClass))
                        archive.WriteFile(snapshot, relativePath, true, file.Baseline.StorageClass);
                    else
                        store.WriteFile(snapshot, relativePath, true);

                    // The fresh remote entry becomes the new baseline, so this file's own upload
                    // is not reported as a remote change next time.
                    file.Baseline = store.GetEntry(relativePath) ?? file.Baseline;
                    return true;
                });
            }
            finally
            {
                TryDelete(snapshot);
            }

            // After a save as copy, the file's remote path changes to the copy, so later saves go
            // there.
            file.RelativePath = relativePath;
            file.UploadedWriteUtc = localWriteUtc;
            file.UploadedLength = localLength;

            SetState(file, RemoteEditState.Synced, null);

            /* The program may have written to the copy while the upload was running - upload again. */
            if (HasLocalChange(file))
                Touched(file);
        }

        /// <summary>
        /// Acts on the user's answer to a conflict reported by <see cref="ConflictDetected"/>.
        /// </summary>
        /// <param name="file">The edited file whose upload was held back by the conflict.</param>
        /// <param name="choice">The user's answer.</param>
        public async Task ResolveConflictAsync(RemoteEditedFile file, RemoteConflictChoice choice)
        {
            switch (choice)
            {
                case RemoteConflictChoice.Overwrite:
                    await WriteBackIfChangedAsync(file, force: true).ConfigureAwait(false);
                    break;

                case RemoteConflictChoice.SaveAsCopy:
                    /* The edited version is uploaded under a name that does not exist yet, so the remote
                       file that changed stays untouched. It is saved next to it. */
                    await file.Gate.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        SetState(file, RemoteEditState.Uploading, null);

                        // Searches for a free copy name away from the calling thread, since each
                        // attempt is a remote existence check.
                        string copy = await Task.Run(() => FreeCopyName(file)).ConfigureAwait(false);

                        await Task.Run(() => WriteBack(file, copy, checkConflict: false)).ConfigureAwait(false);
                    }
                    catch (Exception exception)
                    {
                        SetState(file, RemoteEditState.Failed, exception);
                    }
                    finally
                    {
                        file.Gate.Release();
                    }
                    break;

                case RemoteConflictChoice.Discard:
                    // Discard stops the watching but keeps the local copy on disk.
                    Close(file, deleteCopy: false);
                    break;
            }
        }

        private static string FreeCopyName(RemoteEditedFile file)
        {
            string directory = Path.GetDirectoryName(file.RelativePath) ?? string.Empty;
            string stem = Path.GetFileNameWithoutExtension(file.RelativePath);
            string extension = Path.GetExtension(file.RelativePath);
            // The stamp uses local time with minute precision. Two copies made in the same minute
            // are told apart by the attempt number.
            string stamp = System.DateTime.Now.ToString("yyyy-MM-dd HHmm", CultureInfo.InvariantCulture);

            for (int attempt = 1; ; attempt++)
            {
                // The first attempt has no number. Later ones add " 2", " 3" and so on. The loop
                // ends only when the store reports a free name.
                string name = string.Format(CultureInfo.CurrentCulture, Resources.RemoteEdit_ConflictCopyName, stem, stamp,
                                            attempt == 1 ? string.Empty : " " + attempt) + extension;

                // Remote paths use backslashes as separators, the same convention Renamed and
                // Deleted rely on.
                string candidate = directory.Length == 0 ? name : directory + "\\" + name;

                if (!file.Connection.Use(store => store.FileExists(candidate)))
                    return candidate;
            }
        }

        public static bool SameVersion(FileStoreEntry current, FileStoreEntry baseline)
        {
            // When both sides have an ETag, it alone decides, even if length and timestamp differ.
            if (!string.IsNullOrEmpty(current.ETag) && !string.IsNullOrEmpty(baseline.ETag))
                return string.Equals(current.ETag, baseline.ETag, StringComparison.Ordinal);

            /* Without ETags the size has to match. The timestamps are compared only when both are known. */
            return current.Length == baseline.Length
                && (current.LastWriteTimeUtc == DateTime.MinValue || baseline.LastWriteTimeUtc == DateTime.MinValue
                    || current.LastWriteTimeUtc == baseline.LastWriteTimeUtc);
        }

        // ---------------------------------------------------------------- tree integration and cleanup

        /// <summary>
        /// The tree renamed a remote file - keep the editor pointed at it so later saves go to the
        /// right place.
        /// </summary>
        public void Renamed(RemoteConnection connection, string oldPath, string newPath)
        {
            foreach (RemoteEditedFile file in OpenFiles)
            {
                if (file.Connection != connection)
                    continue;

                if (string.Equals(file.RelativePath, oldPath, StringComparison.Ordinal))
                    file.RelativePath = newPath;
                else if (file.RelativePath.StartsWith(oldPath + "\\", StringComparison.Ordinal))
                    file.RelativePath = newPath + file.RelativePath.Substring(oldPath.Length);
            }
        }

        public void Deleted(RemoteConnection connection, string path)
        {
            foreach (RemoteEditedFile file in OpenFiles)
            {
                if (file.Connection != connection)
                    continue;

                if (string.Equals(file.RelativePath, path, StringComparison.Ordinal) || file.RelativePath.StartsWith(path + "\\", StringComparison.Ordinal))
                    Close(file, deleteCopy: false);
            }
        }

        public void Close(RemoteEditedFile file, bool deleteCopy)
        {
            lock (Sync)
                Files.Remove(file);

            // The watcher and timer are disposed, so no further upload starts. An upload that is
            // already running still finishes.
            file.Watcher?.Dispose();
            file.Debounce?.Dispose();

            if (deleteCopy)
                TryDeleteFolder(Path.GetDirectoryName(file.LocalPath));
        }

        /// <summary>
        /// Closes every file. The working copies of files without unsaved changes are deleted. Copies
        /// with changes are kept on disk.
        /// </summary>
        public void CloseAll()
        {
            foreach (RemoteEditedFile file in OpenFiles)
            {
                // The same rule as Unsaved, so copies with unsaved work survive on disk.
                bool hasChange = file.State != RemoteEditState.Synced || HasLocalChange(file);

                Close(file, deleteCopy: !hasChange);
            }
        }

        /// <summary>
        /// Removes working copies left behind by previous runs that have not been written to for a
        /// week. Each connection has its own subfolder.
        /// </summary>
        public static void RemoveLeftovers()
        {
            try
            {
                if (!Directory.Exists(Root))
                    return;

                foreach (string dir in Directory.GetDirectories(Root))
                {
                    foreach (string sub in Directory.GetDirectories(dir))
                    {
                        DateTime lastUsedUtc = Directory.GetLastWriteTimeUtc(sub);
                        DateTime now = DateTime.UtcNow;
                        // Folders not written to for more than seven days are removed. A recent
                        // folder survives even while it is not open.
                        if (lastUsedUtc < now.AddDays(-7))
                            TryDeleteFolder(sub);
                    }
                }
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                /* A failed cleanup must not stop the mode from opening. */
            }
        }

        // ---------------------------------------------------------------- helpers

        private void SetState(RemoteEditedFile file, RemoteEditState state, System.Exception error)
        {
            file.State = state;
            file.Error = error;
            // The event is raised on whichever thread did the upload, often a thread-pool thread,
            // so subscribers have to marshal to the UI themselves.
            StateChanged?.Invoke(this, file);
        }

        private static void RememberLocalState(RemoteEditedFile file)
        {
            var info = new FileInfo(file.LocalPath);
            // Called after the download, so the copy's state counts as already uploaded.
            file.UploadedWriteUtc = info.LastWriteTimeUtc;
            file.UploadedLength = info.Length;
        }

        private static void TryDelete(string path)
        {
            try
            {
                File.Delete(path);
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                /* Leftover snapshots and partial downloads are cleaned up by a later start. */
            }
        }

        private static void TryDeleteFolder(string folder)
        {
            try
            {
                Directory.Delete(folder, recursive: true);
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                /* Still open (the program holds the copy) - cleaned up by a later start instead. */
            }
        }
    }
}
