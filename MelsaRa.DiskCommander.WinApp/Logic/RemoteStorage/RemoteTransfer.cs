using Logging = MelsaRa.Shared.Lib.Base.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using MelsaRa.Shared.Lib.Base;
using MelsaRa.Shared.Lib.Base.Storage;

namespace MelsaRa.DiskCommander.WinApp.Logic.RemoteStorage
{
    /// <summary>
    ///  The transfer of files and folders between the local disk and a remote store, or between stores.
    /// </summary>
    internal sealed class RemoteTransfer
    {
        // Chars that are no file name on Windows, whatever the names on a store look like.
        private static readonly char[] InvalidLocalNameChars = Path.GetInvalidFileNameChars();

        private readonly Func<TransferLocation, TransferConflictChoice> AskConflict;
        private readonly Func<TransferLocation, Exception, TransferErrorChoice> AskError;
        private readonly IProgress<TransferProgress> Progress;

        public RemoteTransfer(
            Func<TransferLocation, TransferConflictChoice> askConflict,
            Func<TransferLocation, Exception, TransferErrorChoice> askError,
            IProgress<TransferProgress> progress)
        {
            AskConflict = askConflict;
            AskError = askError;
            Progress = progress;
        }

        /// <summary>
        ///  The whole copy or move is planned first.<br/>
        ///  So the progress counts bytes instead of guesses, a folder knows what it holds before it is built, and a move takes a folder only when nothing of it is kept.
        /// </summary>
        public TransferResult Run(IReadOnlyList<TransferSource> sources, TransferLocation target, bool move, CancellationToken cancellationToken)
        {
            long bytesDone = 0;
            int filesDone = 0;
            int copied = 0;
            int skipped = 0;
            int errors = 0;
            HashSet<string> keptSources = new HashSet<string>(StringComparer.Ordinal);
            List<TransferLocation> folderTargets = new List<TransferLocation>();
            List<FileJob> jobs = new List<FileJob>();
            List<TransferSource> movedWhole = new List<TransferSource>();
            List<TransferLocation> refused = new List<TransferLocation>();

            // A move into the folder the files are already in is no move.
            if (move)
            {
                // Only top items are tested: a file deeper in a source folder moves with its
                // folder and is never compared with the target.
                sources = sources.Where(s => !IsAlreadyIn(s, target)).ToList();
            }
            // A folder into itself or deeper of itself would never end growing.
            string targetKey = Key(target);
            foreach (TransferSource source in sources.Where(s => s.IsFolder))
            {
                string sourceKey = Key(source.Location);
                // The "\\" after the source key keeps a sibling such as "Docs2" from counting as
                // inside "Docs". Case is ignored here, so on a store a target that differs from
                // the source only in case is also refused.
                if (targetKey == sourceKey || targetKey.StartsWith(sourceKey + "\\", StringComparison.OrdinalIgnoreCase))
                {
                    // Thrown before anything is planned or written, so a refused run leaves both
                    // sides untouched.
                    throw new TransferIntoItselfException(source.Location.Name);
                }
            }

            // Only a cancellation that the token asked for ends as a cancelled result; any other
            // OperationCanceledException leaves the method as an exception.
            try
            {
                // Planning too takes its time on a share or a store.
                foreach (TransferSource source in sources)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // Within one store the folder goes along whole: else a big move spent its time opening folders and nothing else.
                    if (move && source.IsFolder && SameStorage(source.Location, target) && TryMoveFolderWithin(source.Location, target.Child(source.Location.Name), cancellationToken))
                    {
                        // Open copies of the folder and of what it holds follow it, or they write to the place it used to be.
                        RemoteFileEditor.Instance.Renamed(source.Location.Connection, source.Location.Path, target.Child(source.Location.Name).Path);
                        // Counted as one item in the result's copied count, and left out of
                        // RemoveMovedFolders since its source is gone already.
                        movedWhole.Add(source);
                        continue;
                    }

                    // Checked for every top item, so a store name with a char that Windows forbids
                    // is refused on its way to the local disk.
                    if (!TryBelow(target, source.Location.Name, out TransferLocation placed))
                    {
                        // A name that would leave the target folder is dropped.
                        refused.Add(source.Location);
                        continue;
                    }
                    Plan(source, placed, folderTargets, jobs, refused, cancellationToken);
                }

                foreach (TransferLocation lost in refused)
                {
                    // A refused name counts as skipped and keeps its source, so a move never
                    // removes the folder it came from.
                    Logging.Internals.Log?.Warning("Transfer: {0} was not copied, its name would leave the target folder {1}", lost, target);
                    skipped++;
                    keptSources.Add(Key(lost));
                }

                // Refused entries are not in jobs, so the total holds only bytes that are to be
                // written. With files of 300 and 700 bytes the bar reads 30 % after the first.
                long bytesTotal = jobs.Sum(j => j.Length);
                // The first report goes out before any folder is made, so the progress shows the
                // totals from the start.
                Report(bytesDone, bytesTotal, filesDone, jobs.Count, null);

                // Before the files, in planning order: a folder a file needs must exist, a folder that holds nothing still is made.
                foreach (TransferLocation folder in folderTargets)
                {
                    // The top folder comes before its contents in the list, and store folders come
                    // in ordinal path order, so a parent is made before its children.
                    CreateFolder(folder, cancellationToken);
                }

                foreach (FileJob job in jobs)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // Asked for each file just before it is written, not during planning: earlier
                    // files of the same run may have taken the name by then.
                    TransferLocation resolved = ResolveConflict(job, cancellationToken, out bool cancel);
                    if (cancel)
                    {
                        // Cancel from the clash dialog ends the run without removing any moved
                        // folder; the files done so far stay where they landed.
                        return new TransferResult(copied, skipped, errors, true);
                    }
                    if (resolved is null)
                    {
                        skipped++;
                        keptSources.Add(Key(job.Source));
                    }
                    else
                    {
                        // Each try reports from 'before' again, so a retry starts its bytes at
                        // this file's offset and never counts them twice.
                        long before = bytesDone;
                        // The job's name is captured before filesDone rises, so the progress names
                        // the file that is being written.
                        if (!CopyWithRetry(job with { Target = resolved }, move, b => Report(before + b, bytesTotal, filesDone, jobs.Count, job.Source.Name), cancellationToken, out bool stop))
                        {
                            if (stop)
                            {
                                return new TransferResult(copied, skipped, errors, true);
                            }
                            errors++;
                            keptSources.Add(Key(job.Source));
                        }
                        else
                        {
                            copied++;
                        }
                    }
                    // A skipped or failed file still counts its planned bytes, so the bar ends at
                    // bytesTotal whatever happened to the files.
                    bytesDone += job.Length;
                    filesDone++;
                    Report(bytesDone, bytesTotal, filesDone, jobs.Count, null);
                }

                if (move)
                {
                    // A top folder whose own key was kept is left out; RemoveMovedFolders then
                    // also keeps any folder that holds a kept source deeper.
                    RemoveMovedFolders(sources.Where(s => s.IsFolder && !movedWhole.Contains(s) && !keptSources.Contains(Key(s.Location))), keptSources, cancellationToken);
                }

                // A folder moved whole counts as one item, however many files it holds.
                return new TransferResult(copied + movedWhole.Count, skipped, errors, false);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return new TransferResult(copied, skipped, errors, true);
            }
        }

        private void Report(long bytesDone, long bytesTotal, int filesDone, int filesTotal, string current)
        {
            Progress?.Report(new TransferProgress(bytesDone, bytesTotal, filesDone, filesTotal, current));
        }

        // The connection is part of it: the same path on two connections is two files.
        private static string Key(TransferLocation location)
        {
            // An "N" id is 32 hex digits with no dashes, so a key is "<id>|path" for a store and
            // "local|path" for the disk.
            return (location.Connection?.Id.ToString("N") ?? "local") + "|" + location.Path;
        }

        private static bool SameStorage(TransferLocation a, TransferLocation b)
        {
            // Two remote locations count as one store only when they share the very same
            // connection object; two connections to one place are not the same store.
            return a.IsRemote && b.IsRemote && ReferenceEquals(a.Connection, b.Connection);
        }

        /// <summary>
        ///  Already in the folder means no move: the top items only, what sits deeper moved with them.
        /// </summary>
        public static bool IsAlreadyIn(TransferSource source, TransferLocation target)
        {
            if (!SameStorage(source.Location, target))
            {
                return false;
            }
            // A top item on a store root yields "", which equals a root target path once its
            // trailing "\\" is trimmed.
            string parent = Path.GetDirectoryName(source.Location.Path) ?? string.Empty;
            // Ordinal: on a store a folder name that differs only in case is another folder, so
            // such a move still goes ahead.
            return string.Equals(parent, target.Path.TrimEnd('\\'), StringComparison.Ordinal);
        }

        /// <summary>
        ///  The job for a file, its folders and jobs for a folder.
        /// </summary>
        private static void Plan(
            TransferSource source,
            TransferLocation target,
            List<TransferLocation> folders,
            List<FileJob> jobs,
            List<TransferLocation> refused,
            CancellationToken cancellationToken)
        {
            if (!source.IsFolder)
            {
                (long length, DateTime lastWriteUtc) = Describe(source.Location, cancellationToken);
                jobs.Add(new FileJob(source.Location, target, length, lastWriteUtc));
                return;
            }

            // The target folder is listed even when the source is empty, so an empty folder is
            // still made.
            folders.Add(target);
            if (source.Location.IsRemote)
            {
                // Directories before their files: the places exist when the first file lands.
                string root = source.Location.Path;
                // The listing is collected inside Use, so the connection is held only while it is
                // read; sorting and planning run after it.
                foreach (FileStoreEntry entry in source.Location.Connection.Use(store => store.Enumerate(root, true, cancellationToken).ToList())
                                                                           .OrderBy(e => e.RelativePath, StringComparer.Ordinal))
                {
                    // The store's relative path includes the root: with root "a\\b" the entry
                    // "a\\b\\c.txt" yields "c.txt". The + 1 skips the separator.
                    string relative = root.Length == 0 ? entry.RelativePath : entry.RelativePath.Substring(root.Length + 1);
                    if (!TryBelow(target, relative, out TransferLocation below))
                    {
                        // A folder is only a way to a file: dropping it drops nothing, only a file loses anything.
                        if (!entry.IsDirectory)
                        {
                            // The entry's full store path is what is kept, and it matches what
                            // RemoveMovedFolders tests against the folder's prefix.
                            refused.Add(source.Location with { Path = entry.RelativePath });
                        }
                        continue;
                    }
                    if (entry.IsDirectory)
                    {
                        folders.Add(below);
                    }
                    else
                    {
                        jobs.Add(new FileJob(source.Location with { Path = entry.RelativePath }, below, entry.Length, entry.LastWriteTimeUtc));
                    }
                }
            }
            else
            {
                foreach (string directory in Directory.EnumerateDirectories(source.Location.Path, "*", SearchOption.AllDirectories))
                {
                    // Local names come from the disk and are already Windows names, so Below is
                    // used without the checks of TryBelow.
                    folders.Add(Below(target, Path.GetRelativePath(source.Location.Path, directory)));
                }
                foreach (string file in Directory.EnumerateFiles(source.Location.Path, "*", SearchOption.AllDirectories))
                {
                    FileInfo info = new FileInfo(file);
                    // FileInfo reads the size while the plan is made, so a file that changes later
                    // still counts its planned bytes.
                    jobs.Add(new FileJob(new TransferLocation(file, null), Below(target, Path.GetRelativePath(source.Location.Path, file)), info.Length, info.LastWriteTimeUtc));
                }
            }
        }

        // The local and the store way of going down join here once.
        private static TransferLocation Below(TransferLocation folder, string relative)
        {
            TransferLocation result = folder;
            // Both separators are split, and empty parts from doubled or trailing separators are
            // dropped.
            foreach (string name in relative.Split('\\', '/').Where(part => part.Length > 0))
            {
                result = result.Child(name);
            }
            return result;
        }

        /// <summary>
        ///  One planned name below a folder: false when a part of it is '.' or '..', or it would not land under the folder.<br/>
        ///  Into a local folder a store name also has to be a Windows file name: on a store any name is legal, on a drive the job could not be written.<br/>
        ///  A sibling folder with a longer name is still 'inside' every prefix test, that is why the end is cut off with a directory separator.
        /// </summary>
        private static bool TryBelow(TransferLocation folder, string relative, out TransferLocation result)
        {
            result = folder;
            foreach (string name in relative.Split('\\', '/').Where(part => part.Length > 0))
            {
                if (!IsSafeName(name, !folder.IsRemote))
                {
                    return false;
                }
                result = result.Child(name);
            }
            // A remote target is not tested with GetFullPath: a store path is no disk path, and
            // the name test above already refuses "." and "..".
            return folder.IsRemote || IsInside(result.Path, folder.Path);
        }

        private static bool IsSafeName(string name, bool local)
        {
            return name.Length > 0 && name != "." && name != ".." && (!local || name.IndexOfAny(InvalidLocalNameChars) < 0);
        }

        private static bool IsInside(string path, string folder)
        {
            // With "C:\\A" the prefix is "C:\\A\\", so "C:\\AB\\x" is not inside, and "C:\\A"
            // itself is not inside either.
            string prefix = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
            if (!Path.EndsInDirectorySeparator(prefix))
            {
                prefix += Path.DirectorySeparatorChar;
            }
            return Path.GetFullPath(path).StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        ///  Size and date of a file, from the entry of the store instead of an open of it.
        /// </summary>
        private static (long Length, DateTime LastWriteUtc) Describe(TransferLocation location, CancellationToken cancellationToken)
        {
            if (!location.IsRemote)
            {
                FileInfo info = new FileInfo(location.Path);
                return (info.Length, info.LastWriteTimeUtc);
            }
            // A store entry that is gone between listing and planning fails planning with
            // FileNotFoundException, before any byte is written.
            FileStoreEntry entry = location.Connection.Use(store => store.GetEntry(location.Path, cancellationToken)) ?? throw new FileNotFoundException(null, location.ToString());
            return (entry.Length, entry.LastWriteTimeUtc);
        }

        /// <summary>
        ///  What to do when the target name is taken.
        /// </summary>
        private TransferLocation ResolveConflict(FileJob job, CancellationToken cancellationToken, out bool cancel)
        {
            cancel = false;
            if (!Exists(job.Target, cancellationToken))
            {
                return job.Target;
            }
            // Any choice other than Replace, KeepBoth or Skip counts as cancel.
            switch (AskConflict(job.Target))
            {
                case TransferConflictChoice.Replace:
                    // A file cannot take a folder's place, the copy would fail the whole file.
                    if (IsFolder(job.Target, cancellationToken))
                    {
                        // A folder under the taken name turns Replace into KeepBoth for this file.
                        return FreeName(job.Target, cancellationToken);
                    }
                    return job.Target;
                case TransferConflictChoice.KeepBoth:
                    return FreeName(job.Target, cancellationToken);
                case TransferConflictChoice.Skip:
                    return null;
                default:
                    cancel = true;
                    return null;
            }
        }

        /// <summary>
        ///  'Retry' repeats the file, 'Skip' moves on, everything else stops the run.<br/>
        ///  Every try counts its bytes anew.
        /// </summary>
        private bool CopyWithRetry(FileJob job, bool move, Action<long> bytes, CancellationToken cancellationToken, out bool stop)
        {
            stop = false;
            while (true)
            {
                try
                {
                    Copy(job, move, bytes, cancellationToken);
                    return true;
                }
                catch (Exception ex) when (!(ex is OperationCanceledException) || !cancellationToken.IsCancellationRequested)
                {
                    switch (AskError(job.Source, ex))
                    {
                        case TransferErrorChoice.Retry:
                            // No limit: a retry repeats as often as the dialog says Retry.
                            continue;
                        case TransferErrorChoice.Skip:
                            return false;
                        default:
                            stop = true;
                            return false;
                    }
                }
            }
        }

        /// <summary>
        ///  One file, with the open copy in the editor following it.<br/>
        ///  A move within one store is a call of the store, not a transferred file.<br/>
        ///  And a move is never a copy over the file it moves.
        /// </summary>
        private static void Copy(FileJob job, bool move, Action<long> bytes, CancellationToken cancellationToken)
        {
            TransferLocation source = job.Source;
            TransferLocation target = job.Target;

            if (SameStorage(source, target) && move)
            {
                // Source and target are the same file, so nothing moves; the file still counts its
                // bytes.
                if (Key(source) == Key(target))
                {
                    bytes(job.Length);
                    return;
                }
                // A file the move overwrites goes first: Move over a file fails.
                source.Connection.Use(store =>
                {
                    FileStoreEntry entry = store.GetEntry(target.Path, cancellationToken);
                    if (entry is not null && !entry.IsDirectory)
                    {
                        // Only a file is deleted; a folder under the name stays, and the Move then
                        // fails into the error dialog.
                        store.DeleteFile(target.Path, cancellationToken);
                    }
                    store.Move(source.Path, target.Path, cancellationToken);
                    return true;
                });
                RemoteFileEditor.Instance.Renamed(source.Connection, source.Path, target.Path);
                bytes(job.Length);
                return;
            }

            if (!source.IsRemote && target.IsRemote)
            {
                Upload(source.Path, target, job.LastWriteUtc, bytes, cancellationToken);
            }
            else if (source.IsRemote && !target.IsRemote)
            {
                Download(source, target.Path, job.LastWriteUtc, bytes, cancellationToken);
            }
            else if (source.IsRemote)
            {
                // Store to store works through the local disk.
                string temporary = Path.Combine(RemoteFileEditor.Root, "transfer", Guid.NewGuid().ToString("N"), source.Name);
                try
                {
                    // Each half is half of the bar: for a 1000 byte file the download reports 0 to
                    // 500 and the upload 500 to 1000.
                    Download(source, temporary, job.LastWriteUtc, b => bytes(b / 2), cancellationToken);
                    Upload(temporary, target, job.LastWriteUtc, b => bytes(job.Length / 2 + (b / 2)), cancellationToken);
                }
                finally
                {
                    // Runs on failure too, so the temporary copy never stays on the disk.
                    TryDeleteFolder(Path.GetDirectoryName(temporary));
                }
            }
            else
            {
                // Reached only when both sides are local.
                throw new NotSupportedException("A local copy is the shell's.");
            }

            // The source is deleted only after the copy came through: a copy that throws leaves
            // the source where it was.
            if (move)
            {
                if (source.IsRemote)
                {
                    // A file's move is copy and delete, with the editor told of it.
                    source.Connection.Use(store =>
                    {
                        store.DeleteFile(source.Path, cancellationToken);
                        return true;
                    });
                    RemoteFileEditor.Instance.Deleted(source.Connection, source.Path);
                }
                else
                {
                    File.Delete(source.Path);
                }
            }
        }

        /// <summary>
        ///  Uploads a local file, through the archive interface where the target already has a storage class.<br/>
        ///  The date of the file is written afterwards.
        /// </summary>
        private static void Upload(string localPath, TransferLocation target, DateTime lastWriteUtc, Action<long> bytes, CancellationToken cancellationToken)
        {
            target.Connection.Use(store =>
            {
                // The progress callback also stops the write when cancelled.
                FileStoreProgress report = (sent, total) =>
                {
                    bytes(sent);
                    // Returning false asks the store to stop writing; the exception that follows
                    // goes to CopyWithRetry.
                    return !cancellationToken.IsCancellationRequested;
                };
                // Only a target that already exists and has a storage class takes this way; a new
                // member is written the plain way.
                if (store is IArchiveOperations archive && store.GetEntry(target.Path, cancellationToken)?.StorageClass is { } storageClass)
                {
                    // A member being replaced keeps its storage class.
                    archive.WriteFile(localPath, target.Path, true, storageClass, report, cancellationToken);
                }
                else
                {
                    store.WriteFile(localPath, target.Path, true, report, cancellationToken);
                }
                // MinValue means no date is known, and then the store's own date stays.
                if (lastWriteUtc != DateTime.MinValue)
                {
                    store.SetLastWriteTimeUtc(target.Path, lastWriteUtc, cancellationToken);
                }
                return true;
            });
        }

        internal static string PartialPathFor(string target)
        {
            // A file beside its target, gone when the copy is through or fails.
            return target + "." + Guid.NewGuid().ToString("N")[..8] + ".oodc-download";
        }

        // Written to a partial file with one 80 KB buffer, then moved over the target.
        private static void Download(TransferLocation source, string localPath, DateTime lastWriteUtc, Action<long> bytes, CancellationToken cancellationToken)
        {
            // Makes the folder for a temporary store-to-store copy; for a planned local target it
            // exists already.
            Directory.CreateDirectory(Path.GetDirectoryName(localPath)!);
            string partial = PartialPathFor(localPath);
            try
            {
                source.Connection.Use(store =>
                {
                    using (Stream input = store.OpenRead(source.Path, cancellationToken))
                    using (FileStream output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        byte[] buffer = new byte[1024 * 80];
                        long done = 0;
                        int read;
                        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            // Checked after every read, so a cancel lands within one 80 KB buffer.
                            cancellationToken.ThrowIfCancellationRequested();
                            output.Write(buffer, 0, read);
                            done += read;
                            bytes(done);
                        }
                    }
                    return true;
                });

                // Replaced in one go: on a failure the plain name is untouched.
                File.Move(partial, localPath, true);
                if (lastWriteUtc != DateTime.MinValue)
                {
                    File.SetLastWriteTimeUtc(localPath, lastWriteUtc);
                }
            }
            finally
            {
                // After a successful move the partial file is gone and this delete does nothing;
                // after a failure it removes what was written.
                TryDelete(partial);
            }
        }

        private static bool Exists(TransferLocation location, CancellationToken cancellationToken)
        {
            if (!location.IsRemote)
            {
                // A folder under the name counts as taken too, so a file never lands on a folder's
                // name.
                return File.Exists(location.Path) || Directory.Exists(location.Path);
            }
            return location.Connection.Use(store => store.GetEntry(location.Path, cancellationToken) is not null || store.DirectoryExists(location.Path, cancellationToken));
        }

        private static bool IsFolder(TransferLocation location, CancellationToken cancellationToken)
        {
            if (!location.IsRemote)
            {
                return Directory.Exists(location.Path);
            }
            // The store's entry decides; DirectoryExists is asked only when there is no entry, as
            // for a folder that may have none.
            return location.Connection.Use(store => store.GetEntry(location.Path, cancellationToken) is { } entry ? entry.IsDirectory : store.DirectoryExists(location.Path, cancellationToken));
        }

        /// <summary>
        ///  A name not taken: 'head (2).ext', then 'head (3).ext', and so on.
        /// </summary>
        private static TransferLocation FreeName(TransferLocation location, CancellationToken cancellationToken)
        {
            string head = Path.GetFileNameWithoutExtension(location.Name);
            string extension = Path.GetExtension(location.Name);
            string parent = location.IsRemote ? Path.GetDirectoryName(location.Path) ?? string.Empty : Path.GetDirectoryName(location.Path)!;
            TransferLocation folder = location with { Path = parent };
            // No upper limit: the numbers go on until a name is free.
            for (int number = 2; ; number++)
            {
                TransferLocation candidate = folder.Child($"{head} ({number}){extension}");
                if (!Exists(candidate, cancellationToken))
                {
                    return candidate;
                }
            }
        }

        private static void CreateFolder(TransferLocation folder, CancellationToken cancellationToken)
        {
            if (!folder.IsRemote)
            {
                Directory.CreateDirectory(folder.Path);
                return;
            }
            folder.Connection.Use(store =>
            {
                // A folder that already exists is kept as it is, so a copy into an existing folder
                // merges.
                if (!store.DirectoryExists(folder.Path, cancellationToken))
                {
                    // Through the store's own folder interface where it has one.
                    if (store is IFolderOperations folders)
                    {
                        folders.CreateFolder(folder.Path, cancellationToken);
                    }
                    else
                    {
                        store.CreateDirectory(folder.Path, cancellationToken);
                    }
                }
                return true;
            });
        }

        /// <summary>
        ///  A store folder moves with one call instead of file by file; nothing is done when the target name is taken.
        /// </summary>
        private static bool TryMoveFolderWithin(TransferLocation source, TransferLocation target, CancellationToken cancellationToken)
        {
            return source.Connection.Use(store =>
            {
                // A taken target name returns false, and then Run copies the folder file by file
                // so clashes go through the dialog.
                if (store is not IFolderOperations folders || Exists(target, cancellationToken))
                {
                    return false;
                }
                folders.MoveFolder(source.Path, target.Path, null, cancellationToken);
                return true;
            });
        }

        /// <summary>
        ///  Only after the whole run and only the tops: what the move left nothing behind in.<br/>
        ///  A folder some of whose files were skipped or failed is kept with them.
        /// </summary>
        private static void RemoveMovedFolders(IEnumerable<TransferSource> folders, HashSet<string> keptSources, CancellationToken cancellationToken)
        {
            foreach (TransferSource folder in folders)
            {
                // The separator after the key keeps a sibling such as "Docs2" from keeping "Docs".
                // Store keys always use "\\", as Plan's relative paths do.
                string prefix = Key(folder.Location) + (folder.Location.IsRemote ? "\\" : Path.DirectorySeparatorChar.ToString());
                // A source below a folder that was kept keeps the folder too, wherever in the listing it sits.
                if (keptSources.Any(k => k.StartsWith(prefix, StringComparison.Ordinal)))
                {
                    continue;
                }
                if (folder.Location.IsRemote)
                {
                    folder.Location.Connection.Use(store =>
                    {
                        if (store is IFolderOperations operations)
                        {
                            operations.DeleteFolder(folder.Location.Path, null, cancellationToken);
                        }
                        else
                        {
                            // Recursive: only what the move left behind is in it.
                            store.DeleteDirectory(folder.Location.Path, true, cancellationToken);
                        }
                        return true;
                    });
                    RemoteFileEditor.Instance.Deleted(folder.Location.Connection, folder.Location.Path);
                }
                else
                {
                    // Recursive for the same reason: empty subfolders of the source are still in
                    // it.
                    Directory.Delete(folder.Location.Path, true);
                }
            }
        }

        private static void TryDelete(string path)
        {
            try
            {
                File.Delete(path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }

        private static void TryDeleteFolder(string path)
        {
            try
            {
                Directory.Delete(path, true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }

        /// <summary>
        ///  One planned copy: take the bytes at <see cref="Source"/>, write them at <see cref="Target"/>, with the date after.<br/>
        ///  <see cref="Length"/> is in the listing already, so the progress is certain before the first byte.
        /// </summary>
        private sealed record FileJob(TransferLocation Source, TransferLocation Target, long Length, DateTime LastWriteUtc);
    }
}
