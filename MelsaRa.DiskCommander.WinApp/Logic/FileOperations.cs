/*
 * Carries out delete, permanent delete, copy, move and restore for file-panel selections. Items on
 * real disk go through ShellFileOperation, and items from disk images, disk backups or archives go
 * through a manual extract-and-move path. Copy and Move first split the selection with
 * SplitExtracted, then send plain paths to the shell inside ShellOperationRunner and extracted
 * ones to CopyVirtualFilesManually, which Restore also uses with a caller-chosen conflict rule.
 * The manual path runs its copy loop on a worker task while the calling thread pumps a nested
 * dispatcher frame, so a progress dialog stays live yet the call returns only when the copy is
 * over. Counters shared between that loop and the recursive folder copy live in one CopyState
 * instance, and failures are collected per item instead of stopping the run.
 */
using Logging = MelsaRa.Shared.Lib.Base.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using MelsaRa.DiskCommander.WinApp.Dialogs;
using MelsaRa.DiskCommander.WinApp.Properties;
using MelsaRa.DiskImage.EAL.Lib;
using MelsaRa.Shared.FileSystem;
using MelsaRa.Shared.FileSystem.Support;
using MelsaRa.Shared.Lib;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.UI.Dialogs;

namespace MelsaRa.DiskCommander.WinApp.Logic
{
    /// <summary>
    /// All members are static and the only field is a constant, so no state survives between calls;
    /// each manual copy creates its own CopyState and cancellation source.
    /// </summary>
    public class FileOperations
    {
        /// <summary>
        /// Upper bound for the counter in GenerateUniqueFilePath; reaching it turns a name
        /// collision into an IOException instead of an endless search.
        /// </summary>
        private const int MaxFileNameCollisionAttempts = 1000;

        /// <summary>
        /// Returns true, after logging the path of the first item marked read-only, when any item
        /// in the selection is read-only; the callers then stop without touching anything. Only
        /// that first match is named in the log, and an empty collection returns false.
        /// </summary>
        private static bool RefuseReadOnly(FileObjectCollection fileObjects, string operation)
        {
            var readOnly = fileObjects.FirstOrDefault(f => f.IsReadOnly);
            if (readOnly is null)
                return false;

            Logging.Internals.Log?.Warning(operation + " refused: " + readOnly.FullPath + " is not live data and cannot be changed in place");
            return true;
        }

		/// <summary>
		/// True only when no path exists as either a file or a directory; an empty sequence yields
		/// true.
		/// </summary>
		public static bool AllGone(IEnumerable<string> paths) => paths.All(path => !File.Exists(path) && !Directory.Exists(path));

        /// <summary>
        /// Sends the selection to the recycle bin and reports success by checking the file system
        /// afterwards. A null selection, one holding a read-only item, or an empty path list
        /// returns false without throwing.
        /// </summary>
        public static bool Delete(FileObjectCollection fileObjects)
        {
            if (fileObjects == null || RefuseReadOnly(fileObjects, "Delete"))
            {
                return false;
            }

            // Move to recycle bin and check if it failed - if any of the paths still exists, the moving to recycle bin failed
            try
            {
                List<string> paths = FileObjectCollection.GetPaths(fileObjects);
                if (paths.Count > 0)
                {
					// All paths are checked before the shell call, so one vanished entry aborts
					// the whole delete with FileNotFoundException and nothing is recycled.
					foreach (string path in paths)
					{
						if (!File.Exists(path) && !Directory.Exists(path))
						{
                            Logging.Internals.Log?.Warning("Path not found during delete operation: " + path);
                            throw new FileNotFoundException(Resources.FileOp_Error_SourceDirVanished, path);
						}
					}
					ShellFileOperation.MoveToRecycleBin(paths!);
                    // The result comes from AllGone, not from the shell call, so any path still
                    // present afterwards makes the method return false.
                    return AllGone(paths);
                }
                return false;
            }
            catch (FileNotFoundException fileEx)
            {
                // FileNotFoundException derives from IOException, so it must be caught first; the
                // handler gets the missing path as extra context. Every clause rethrows, so the
                // caller still sees the original exception.
                FileOperationErrorHandler.HandleException(fileEx, "Delete", fileEx.FileName);
                throw;
            }
            catch (UnauthorizedAccessException authEx)
            {
                FileOperationErrorHandler.HandleException(authEx, "Delete");
                throw;
            }
            catch (IOException ioEx)
            {
                FileOperationErrorHandler.HandleException(ioEx, "Delete");
                throw;
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Error("Unexpected error during delete operation", ex);
                throw;
            }
        }

        /// <summary>
        /// Same checks and result rule as Delete, but the items bypass the recycle bin.
        /// </summary>
        public static bool DeletePermanently(FileObjectCollection fileObjects)
        {
            if (fileObjects == null || RefuseReadOnly(fileObjects, "DeletePermanently"))
            {
                return false;
            }

            // Verify the target still exists before the destructive call, mirroring the recycle-bin version,
            // and check the result with the same 'is the path gone' criterion Delete uses
            try
            {
                List<string> paths = FileObjectCollection.GetPaths(fileObjects);
                if (paths.Count == 0)
                {
                    return false;
                }

                foreach (string path in paths)
                {
                    if (!File.Exists(path) && !Directory.Exists(path))
                    {
                        Logging.Internals.Log?.Warning("Path not found during permanent delete operation: " + path);
                        throw new FileNotFoundException(Resources.FileOp_Error_SourceDirVanished, path);
                    }
                }

                Logging.Internals.Log?.Info("Permanently deleting {0} item(s), bypassing the recycle bin", paths.Count);
                // The existence loop above is the last point where a vanished source stops the
                // operation before anything is removed.
                ShellFileOperation.DeletePermanently(paths!);
                return AllGone(paths);
            }
            catch (FileNotFoundException fileEx)
            {
                FileOperationErrorHandler.HandleException(fileEx, "DeletePermanently", fileEx.FileName);
                throw;
            }
            catch (UnauthorizedAccessException authEx)
            {
                FileOperationErrorHandler.HandleException(authEx, "DeletePermanently");
                throw;
            }
            catch (IOException ioEx)
            {
                FileOperationErrorHandler.HandleException(ioEx, "DeletePermanently");
                throw;
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Error("Unexpected error during permanent delete operation", ex);
                throw;
            }
        }

        /// <summary>
        /// Writes extracted items into targetPath, first creating that folder and any missing
        /// parents, and applies conflict to names already present there. Null or empty input or an
        /// empty target does nothing. The sources are only read, so no read-only check is made. An
        /// InvalidOperationException from the manual copy passes through here unhandled.
        /// </summary>
        public static void Restore(FileObjectCollection fileObjects, string targetPath, RestoreConflict conflict)
        {
            if (fileObjects == null || fileObjects.Count == 0 || string.IsNullOrEmpty(targetPath))
            {
                return;
            }

            try
            {
                Directory.CreateDirectory(targetPath);
                CopyVirtualFilesManually(fileObjects, targetPath, conflict);
            }
            catch (UnauthorizedAccessException authEx)
            {
                FileOperationErrorHandler.HandleException(authEx, "Restore", targetPath);
                throw;
            }
            catch (IOException ioEx)
            {
                FileOperationErrorHandler.HandleException(ioEx, "Restore", targetPath);
                throw;
            }
        }

        /// <summary>
        /// Copies a selection into an existing folder. The returned Task tracks only the shell copy
        /// of plain items; extracted items are written out synchronously, with their own progress
        /// dialog, before the method returns. A null selection or target yields a completed task,
        /// and a target that does not exist, including an empty string, raises
        /// DirectoryNotFoundException.
        /// </summary>
        public static Task Copy(FileObjectCollection fileObjects, string targetPath)
        {
            if (fileObjects == null || targetPath == null)
            {
                return Task.CompletedTask;
            }

            Task finished = Task.CompletedTask;
            try
            {
                if (!Directory.Exists(targetPath))
                {
                    Logging.Internals.Log?.Error("Target directory does not exist: " + targetPath);
                    throw new DirectoryNotFoundException(Resources.FileOp_Error_TargetDirNotExist);
                }

                // Files extracted from disk images cannot be used from their temp location, they have to be written out one by one
                (FileObjectCollection extracted, FileObjectCollection plain) = SplitExtracted(fileObjects);

                if (targetPath.Length > 0)
                {
                    List<string> plainPaths = FileObjectCollection.GetPaths(plain);
                    if (plainPaths.Count > 0)
                    {
                        // When the sources already live in the target folder, the Shell picks a free name instead of overwriting
                        finished = ShellOperationRunner.Run("Copy", () => ShellFileOperation.Copy(plainPaths, targetPath, RenameOnCollision(plainPaths, targetPath)));
                    }

                    if (extracted.Count > 0)
                    {
                        CopyFromVirtualVolume(extracted, FileObjectCollection.GetPaths(extracted), targetPath);
                    }
                }

                return finished;
            }
            catch (DirectoryNotFoundException dnfEx)
            {
                // DirectoryNotFoundException derives from IOException, so it is caught first to be
                // reported with the Copy context and the target path.
                FileOperationErrorHandler.HandleException(dnfEx, "Copy", targetPath);
                throw;
            }
            catch (UnauthorizedAccessException authEx)
            {
                FileOperationErrorHandler.HandleException(authEx, "Copy", targetPath);
                throw;
            }
            catch (IOException ioEx)
            {
                FileOperationErrorHandler.HandleException(ioEx, "Copy", targetPath);
                throw;
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Error("Unexpected error during copy operation", ex);
                throw;
            }
        }

        /// <summary>
        /// When selected files are extracted to a temporary location and copied to local drive the path of the file is modified to be on the local disk.
        /// Since the virtual files cannot be deleted the only way was to use the Shell API but it does not work for moving operation as any error made all fails (does not continue moving available files).
        /// Another way was to copy the files manually (it is a bit slower operation, but allow to continue copying when error occures).
        /// </summary>
        private static void CopyFromVirtualVolume(FileObjectCollection fileObjects, List<string> paths, string targetPath)
        {
            try
            {
                // Any exception is logged and rethrown unchanged. The conflict rule is the default
                // KeepBoth here, so a clashing name produces a numbered copy.
                CopyVirtualFilesManually(fileObjects, targetPath);
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Error("Unexpected error while copying files from virtual volume.", ex);
                throw;
            }
        }

        /// <summary>
        /// Copies all files and folders manually from virtual volume to target path
        /// </summary>
        private static void CopyVirtualFilesManually(FileObjectCollection fileObjects, string targetPath, RestoreConflict conflict = RestoreConflict.KeepBoth)
        {
            using CancellationTokenSource cancellationTokenSource = new();
            // Declared outside the try so finally can close it; it is set to null wherever it is
            // closed early, so finally does not close it twice.
            ProgressDialog progressDialog = null;

            try
            {
                // Blocks the caller until every item has been tried or the user cancels. It
                // creates a window owned by the main window and pumps a nested dispatcher frame,
                // so it expects the dispatcher thread. Totals are counted before the dialog opens
                // so the bar has a fixed maximum from the start.
                Logging.Internals.Log?.Info($"Starting manual copy of {fileObjects.Count} item(s) from virtual volume to {targetPath}");

                // Count totals first for progress dialog
                (int totalFiles, long totalBytes) = CountTotals(fileObjects);

                // Show progress
                progressDialog = new ProgressDialog(Resources.FileCopy_Title, cancellationTokenSource)
                {
                    Owner = Application.Current.MainWindow,
                };
                progressDialog.SetText(string.Format(Resources.FileCopy_ProgressTemplate, totalFiles, targetPath));
                progressDialog.SetTarget(targetPath, true);
                progressDialog.SetOverallProgress(0, totalFiles, 0);
                progressDialog.Show();

                // One CopyState is shared by the top-level loop and every recursive
                // CopyFolderManually call, so counts and bytes add up across nested folders; only
                // the worker task touches it until the frame ends.
                CopyState state = new() { BytesTotal = totalBytes };

                // Progress<T> captures the synchronization context of the thread that creates it,
                // here the UI thread, so UpdateProgress runs there although Report is called from
                // the worker task. Reports are posted, so the dialog may trail the copy slightly.
                IProgress<ProgressDialog.ProgressState> progress = new Progress<ProgressDialog.ProgressState>(
                    (ProgressDialog.ProgressState progressState) => { progressDialog?.UpdateProgress(progressState); });

                    // The token given to Task.Run only keeps the task from starting if
                    // cancellation already happened; once running, the loop checks the token
                    // itself between items.
                    Task copyTask = Task.Run(
                        () =>
                        {
                            try
                            {
                                foreach (FileObject fileObject in fileObjects)
                                {
                                    // Cancellation takes effect before the next top-level item;
                                    // the item in progress is left to finish or fail.
                                    if (cancellationTokenSource.Token.IsCancellationRequested)
                                    {
                                        break;
                                    }

                                    try
                                    {
                                        // Items that are neither files nor folders are passed over
                                        // without being counted.
                                        if (fileObject.IsFolder)
                                        {
                                            CopyFolderManually(fileObject, targetPath, progress, cancellationTokenSource.Token, state, totalFiles, conflict);
                                        }
                                        else if (fileObject.IsFile)
                                        {
                                            long size = fileObject.Size;
                                            // Negative sizes are clamped to zero before the cast,
                                            // because a negative long cast to ulong would wrap to
                                            // a huge value.
                                            ulong sizeInBytes = (ulong)(size < 0 ? 0 : size);
                                            string fullPath = fileObject.FullPath ?? string.Empty;
                                            // CurrentValue is the count before this file, so the
                                            // bar shows 0 of N while the first file copies.
                                            progress.Report(new ProgressDialog.ProgressState()
                                            {
                                                State = ProgressDialog.ProgressState.StateType.Running,
                                                CurrentValue = state.ProcessedFiles,
                                                MaxValue = totalFiles,
                                                CurrentFileName = fullPath,
                                                CurrentFileSize = sizeInBytes,
                                                TotalFiles = totalFiles,
                                                ProcessedFiles = state.ProcessedFiles,
                                                FailedFiles = state.FailCount,
                                                BytesDone = state.BytesDone,
                                                BytesTotal = state.BytesTotal
                                            });
                                            // A file skipped under RestoreConflict.Skip returns
                                            // normally and is therefore counted as a success
                                            // below.
                                            CopyFileManually(fileObject, targetPath, cancellationTokenSource.Token, conflict);
                                            state.ProcessedFiles++;
                                            state.SuccessCount++;
                                            state.BytesDone += size > 0 ? size : 0;
                                        }
                                    }
                                    catch (Exception fileEx)
                                    {
                                        // One failed item is recorded and the loop moves on;
                                        // CountFailure also advances ProcessedFiles so the bar
                                        // keeps moving.
                                        state.CountFailure(fileEx, fileObject!.Name);
                                        Logging.Internals.Log?.Error("Failed to copy '" + fileObject!.FullPath + "': " + fileEx.Message, fileEx);
                                    }
                                }

                                Logging.Internals.Log?.Info($"Manual copy completed. Success: {state.SuccessCount}, Failed: {state.FailCount}");
                                // Exactly one terminal state is reported. Cancelled wins over
                                // failures, Failed needs zero successes, and Finished covers
                                // everything else, including partial success and an empty run with
                                // both counts zero. Example: 3 failures and 0 successes report
                                // Failed; 3 failures and 1 success report Finished.
                                if (cancellationTokenSource.Token.IsCancellationRequested)
                                {
                                    progress.Report(new ProgressDialog.ProgressState()
                                    {
                                        State = ProgressDialog.ProgressState.StateType.Cancelled
                                    });
                                }
                                else if (state.FailCount > 0 && state.SuccessCount == 0)
                                {
                                    progress.Report(new ProgressDialog.ProgressState()
                                    {
                                        State = ProgressDialog.ProgressState.StateType.Failed
                                    });
                                }
                                else
                                {
                                    // Report Finished so the dialog closes
                                    progress.Report(new ProgressDialog.ProgressState()
                                    {
                                        State = ProgressDialog.ProgressState.StateType.Finished,
                                        CurrentValue = totalFiles,
                                        MaxValue = totalFiles,
                                        TotalFiles = totalFiles,
                                        ProcessedFiles = state.ProcessedFiles,
                                        FailedFiles = state.FailCount,
                                        BytesDone = state.BytesDone,
                                        BytesTotal = state.BytesTotal
                                    });
                                }
                            }
                            catch (Exception ex)
                            {
                                // Errors outside the per-item handling land here and are reported
                                // as Failed, so the dialog still receives an end state.
                                Logging.Internals.Log?.Error("Unexpected error during manual virtual file copy.", ex);
                                progress.Report(new ProgressDialog.ProgressState()
                                {
                                    State = ProgressDialog.ProgressState.StateType.Failed
                                });
                            }
                        },
                        cancellationTokenSource.Token);

                    // Run a nested message loop until the copy finishes, so the progress dialog keeps repainting its live
                    // counters while still blocking for its synchronous caller
                    DispatcherFrame frame = new();
                    // The continuation is scheduled on the UI context, so clearing Continue
                    // happens on the dispatcher thread and ends the nested frame. It runs on any
                    // outcome, including a task cancelled before it started.
                    copyTask.ContinueWith(_ => { frame.Continue = false; }, TaskScheduler.FromCurrentSynchronizationContext());
                    // PushFrame processes dispatcher messages until frame.Continue is false. The
                    // dialog repaints and its cancel reaches the token while this method stays on
                    // the stack.
                    Dispatcher.PushFrame(frame);

                    // Propagate failures instead of letting them vanish into the unobserved task
                    if (copyTask.IsFaulted)
                    {
                        // GetResult rethrows the task's original exception rather than an
                        // AggregateException, so the catch filter below sees its real type.
                        copyTask.GetAwaiter().GetResult();
                    }

                    // Archive entries encrypted without the right password can never be copied, point the user at this
                    // specific cause before the generic 'N file(s) could not be copied' below
                    if (state.EncryptedCount > 0)
                    {
                        // Closed and nulled before the message box so the warning is not hidden
                        // behind the dialog and finally does not close it again.
                        progressDialog?.Close();
                        progressDialog = null;
                        MessageBoxEx.Show(
                            string.Format(CultureInfo.CurrentCulture, Resources.Archive_EncryptedNotCopied_Message, state.EncryptedCount),
                            "O&O DiskCommander",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning,
                            false);
                    // Inside the encrypted branch, the method returns here when nothing succeeded
                    // and every failure was an encrypted entry, leaving that warning as the only
                    // message. Example: 2 encrypted entries, 0 successes and no named failures
                    // give one warning and no second message.
                    if (state.SuccessCount == 0 && state.FailedNames.Count == 0)
                    {
                        return;
                    }
                    }

                    // Report every failure as the count plus the file names. The progress dialog is closed
                    // first, otherwise the message is shown behind it
                    if (state.FailedNames.Count > 0)
                    {
                        // No failure list is shown after cancellation, so items that failed
                        // because the copy was cancelled are not reported as errors.
                        CancellationToken token = cancellationTokenSource.Token;
                        if (!token.IsCancellationRequested)
                        {
                            // attempted counts successes plus all failures, encrypted ones
                            // included, while the first number is only the named failures.
                            // Example: 5 successes, 2 ordinary failures and 1 encrypted entry pass
                            // 2 and 8.
                            string message = NotCopiedMessage(state.FailedNames, state.SuccessCount + state.FailCount);
                            if (state.SuccessCount == 0)
                            {
                                // With no success at all, the list becomes an IOException, which
                                // the catch filter below lets through; finally still closes the
                                // dialog. With at least one success, the list is only shown as a
                                // warning.
                                throw new IOException(message);
                            }

                            progressDialog?.Close();
                            progressDialog = null;
                            MessageBoxEx.Show(
                                message,
                                "O&O DiskCommander",
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning,
                                false);
                        }
                    }
            }
            catch (Exception ex) when (ex is not IOException)
            {
                // Any other exception, including one rethrown from a faulted task, is wrapped in
                // an InvalidOperationException with a localized message. IOExceptions, among them
                // the all-failed case above, pass through unchanged.
                Logging.Internals.Log?.Error("Unexpected error during manual virtual file copy.", ex);
                throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, Resources.Restore_CopyFailed, ex.Message), ex);
            }
            // Restore and copy throw InvalidOperationException with a user-readable message; let IOException propagate so the caller can report it cleanly.
            finally
            {
                // Closes the dialog on every exit path unless it was already closed and nulled
                // above.
                progressDialog?.Close();
            }
        }

        /// <summary>
        /// The error a copy reports when some files could not be copied
        /// </summary>
        internal static string NotCopiedMessage(IReadOnlyList<string> failedNames, int attempted)
        {
            // At most ten names are listed, one per line, and a count of the rest is appended
            // after them. Example: 12 failed names give the first 10 lines followed by "(+2)". The
            // template receives the failure count, the attempted count and this list, in that
            // order.
            string files = string.Join(Environment.NewLine, failedNames.Take(10));
            if (failedNames.Count > 10)
            {
                files += Environment.NewLine + $"(+{failedNames.Count - 10})";
            }

            return string.Format(CultureInfo.CurrentCulture, Resources.FileCopy_NotCopied, failedNames.Count, attempted, files);
        }

        /// <summary>
        /// Counts files and their bytes, recursing through folder children. Folders themselves are
        /// not counted, childless folders add nothing, and negative sizes count as zero. The result
        /// sets the progress maximum that the copy loops advance toward, one step per file.
        /// </summary>
        private static (int Files, long Bytes) CountTotals(FileObjectCollection fileObjects)
        {
            int files = 0;
            long bytes = 0;
            foreach (FileObject fo in fileObjects)
            {
                if (fo.IsFile)
                {
                    files++;
                    bytes += Math.Max(0, fo.Size);
                }
                else if (fo.IsFolder && fo.Children is { Count: > 0 })
                {
                    (int f, long b) = CountTotals(fo.Children);
                    files += f;
                    bytes += b;
                }
            }
            return (files, bytes);
        }

        /// <summary>
        /// Copies a single file from virtual volume to target path.
        /// </summary>
        private static void CopyFileManually(FileObject fileObject, string targetBasePath, CancellationToken cancellationToken = default, RestoreConflict conflict = RestoreConflict.KeepBoth)
        {
            // Both a path and the underlying AbstractObject are required; either one missing
            // raises ArgumentException, which the callers record as a failure for this item.
            if (fileObject?.FullPath is null || fileObject.AbstractObject is null)
            {
                throw new ArgumentException("FileObject or FullPath is null");
            }

            // A cancelled token throws OperationCanceledException before anything is written to
            // disk.
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                // Extract the filename properly
                string fileName = Path.GetFileName(fileObject.FullPath);
                // Only the leaf name of the source is kept, so the file lands directly in
                // targetBasePath whatever its depth inside the image.
                string destinationFilePath = Path.Combine(targetBasePath, fileName);

                // Ensure target directory exists with better error handling
                string? destinationDirectory = Path.GetDirectoryName(destinationFilePath);
                // An empty directory part means no folder could be derived from the destination,
                // which is reported as a missing target.
                if (string.IsNullOrEmpty(destinationDirectory))
                {
                    throw new IOException(Resources.FileOp_Error_TargetDirNotExist);
                }

                // Create a directory when it doesn't exist
                if (!Directory.Exists(destinationDirectory))
                {
                    try
                    {
                        Directory.CreateDirectory(destinationDirectory);
                    }
                    catch (UnauthorizedAccessException)
                    {
                        // Both rethrows replace the original exception with one carrying a
                        // localized message.
                        throw new UnauthorizedAccessException(Resources.FileOp_Error_NoWritePermission);
                    }
                    catch (IOException)
                    {
                        throw new IOException(Resources.FileOp_Error_CannotCreateDir);
                    }
                }

                // The conflict rule applies only when a file already exists at the name. KeepBoth
                // picks a numbered name, and Skip returns without error, leaving the existing
                // file. Replace has no case and continues to the move with overwrite enabled.
                if (File.Exists(destinationFilePath))
                {
                    switch (conflict)
                    {
                        case RestoreConflict.KeepBoth:
                            destinationFilePath = GenerateUniqueFilePath(destinationDirectory, fileName);
                            break;
                        case RestoreConflict.Skip:
                            Logging.Internals.Log?.Debug("Skipping file that already exists: " + destinationFilePath);
                            return;
                            // RestoreConflict.Replace deliberately writes to the same name, 'overwrite' is the distinguishing behaviour
                    }
                }

                Logging.Internals.Log?.Debug("Copying file: " + fileObject.FullPath + " -> " + destinationFilePath);

                // Extract into a hidden scratch folder beside the target, so the file can then be moved into place on the same volume
                string volumeDir = Path.Combine(destinationDirectory, ".oodc-restore-" + Guid.NewGuid().ToString("N"));
                // OR-ing Hidden keeps the folder's other attributes and hides it while it exists.
                Directory.CreateDirectory(volumeDir).Attributes |= FileAttributes.Hidden;
                try
                {
                    string extractedFilePath = Path.Combine(volumeDir, fileName);

                    // Archive entries are extracted by the archive reader
                    if (fileObject.IsArchiveEntry)
                    {
                        // Archive entries go through ArchiveFiles with the token. An
                        // ArchiveEntryEncryptedException from this step is later counted apart by
                        // CopyState.CountFailure.
                        ArchiveFiles.ExtractFile(fileObject.AbstractObject!, extractedFilePath, cancellationToken);
                    }
                    else
                    {
                        // Other entries are extracted by the filesystem of their root volume
                        uint loadResult = fileObject.AbstractRootVolume?.VolumeFilesystem?.ExtractFile(fileObject.AbstractObject!.ObjectID, volumeDir + Path.DirectorySeparatorChar) ?? 1;
                        if (loadResult != 0)
                        {
                            throw new IOException($"Failed to extract file: {fileObject.FullPath} with error code {loadResult}.");
                        }
                    }

                    // The extracted content is under its original name when fileName is already a valid file name,
                    // otherwise the filesystem had to transform it (replacing characters or truncating long file names)
                    if (!File.Exists(extractedFilePath))
                    {
                        // Falls back to the first file in the staging folder, relying on each
                        // staging folder being created fresh for a single extracted file.
                        extractedFilePath = Directory.GetFiles(volumeDir).FirstOrDefault()
                            ?? throw new IOException($"Extracting {fileObject.FullPath} produced no file.");
                    }

                    // overwrite is true only for Replace. Under KeepBoth the unique name avoids a
                    // clash, and if a file appears at the name in the meantime, File.Move throws
                    // IOException.
                    File.Move(extractedFilePath, destinationFilePath, overwrite: conflict == RestoreConflict.Replace);
                }
                finally
                {
                    try
                    {
                        // Cleanup runs whether extraction succeeded or not; a failure to remove
                        // the folder is only logged at debug level, so it does not replace the
                        // real outcome.
                        Directory.Delete(volumeDir, recursive: true);
                    }
                    catch (Exception ex)
                    {
                        Logging.Internals.Log?.Debug("Could not remove staging folder " + volumeDir + ": " + ex.Message);
                    }
                }
            }
            catch (PathTooLongException)
            {
                // PathTooLongException derives from IOException, so it is caught ahead of the
                // IOException clause and replaced with a localized message.
                throw new PathTooLongException(Resources.FileOp_Error_PathTooLong);
            }
            catch (UnauthorizedAccessException)
            {
                // UnauthorizedAccessException already has clear message
                throw;
            }
            catch (IOException)
            {
                // Re-Throw IO exceptions as-is for caller to handle
                throw;
            }
            catch (Exception ex)
            {
                // Other exception types are logged with the source path and rethrown unchanged.
                Logging.Internals.Log?.Error("Unexpected error copying file " + fileObject.FullPath, ex);
                throw;
            }
        }

        /// <summary>
        /// Copies a folder and its contents manually from virtual volume to target path.
        /// </summary>
        private static void CopyFolderManually(FileObject folderObject, string targetBasePath, IProgress<ProgressDialog.ProgressState> progress = null, CancellationToken cancellationToken = default, CopyState copyState = null, int totalFiles = 0, RestoreConflict conflict = RestoreConflict.KeepBoth)
        {
            // Recreates one folder under targetBasePath by its leaf name and copies its children
            // into it, recursing for subfolders. An existing destination folder is reused, so
            // contents merge, and the folder is created even when it has no children. When
            // progress or copyState is null, nothing is reported or counted.
            if (folderObject?.FullPath is null)
            {
                throw new ArgumentException("FolderObject or FullPath is null");
            }

            // Stop before creating the folder when the copy was cancelled
            cancellationToken.ThrowIfCancellationRequested();

            // Extract folder name and create target directory
            string folderName = GetFolderNameFromPath(folderObject.FullPath);
            // GetFolderNameFromPath strips trailing separators first, so a path ending in "\data\"
            // still yields data.
            string destinationFolderPath = Path.Combine(targetBasePath, folderName);

            // Ensure target folder exists
            if (!Directory.Exists(destinationFolderPath))
            {
                Directory.CreateDirectory(destinationFolderPath);
                Logging.Internals.Log?.Debug("Created folder: " + destinationFolderPath);
            }

            // Copy children recursively
            if (folderObject.Children is { Count: > 0 })
            {
                foreach (FileObject child in folderObject.Children)
                {
                    // Stop cooperatively; a cancelled folder must not keep copying deeper entries
                    if (cancellationToken.IsCancellationRequested)
                    {
                        // Unlike the check on entry, this returns quietly between children, so a
                        // cancelled subtree keeps the files already copied and is not counted as a
                        // failure.
                        return;
                    }

                    try
                    {
                        if (child.IsFile)
                        {
                            // Report progress for this file (uses the aggregated copyState)
                            long size = child.Size;
                            ulong sizeInBytes = (ulong)(size < 0 ? 0 : size);
                            string fullPath = child.FullPath ?? string.Empty;
                            // Reports use the shared copyState counters, which the top-level loop
                            // also advances, so the numbers run on across folders.
                            if (copyState is not null && progress is not null)
                            {
                                progress.Report(new ProgressDialog.ProgressState()
                                {
                                    State = ProgressDialog.ProgressState.StateType.Running,
                                    CurrentValue = copyState.ProcessedFiles,
                                    MaxValue = totalFiles,
                                    CurrentFileName = fullPath,
                                    CurrentFileSize = sizeInBytes,
                                    TotalFiles = totalFiles,
                                    ProcessedFiles = copyState.ProcessedFiles,
                                    FailedFiles = copyState.FailCount,
                                    BytesDone = copyState.BytesDone,
                                    BytesTotal = copyState.BytesTotal
                                });
                            }

                            CopyFileManually(child, destinationFolderPath, cancellationToken, conflict);

                            if (copyState is not null)
                            {
                                copyState.ProcessedFiles++;
                                copyState.SuccessCount++;
                                copyState.BytesDone += size > 0 ? size : 0;
                            }
                        }
                        else if (child.IsFolder)
                        {
                            // Failures inside the subfolder are caught per child there. An
                            // exception raised at its entry, such as cancellation or folder
                            // creation failing, lands in the catch below and is recorded under the
                            // subfolder's name.
                            CopyFolderManually(child, destinationFolderPath, progress, cancellationToken, copyState, totalFiles, conflict);
                        }
                    }
                    catch (Exception childEx)
                    {
                        if (copyState is not null)
                        {
                            // When copyState is null the failure is only logged.
                            copyState.CountFailure(childEx, child.Name);
                        }
                        Logging.Internals.Log?.Error("Failed to copy '" + child.FullPath + "': " + childEx.Message, childEx);
                    }
                }
            }
        }

        /// <summary>
        /// True when every source lives directly in the target folder
        /// </summary>
        public static bool RenameOnCollision(IEnumerable<string> paths, string targetPath)
        {
            // Trailing separators are trimmed on both sides, then each source's parent is compared
            // ordinally ignoring case, so C:\Data\a.txt against c:\data\ matches. An empty
            // sequence returns true, and a parent of null compares as an empty string.
            string target = Path.TrimEndingDirectorySeparator(targetPath);
            return paths.All(path => string.Equals(Path.TrimEndingDirectorySeparator(Path.GetDirectoryName(path) ?? string.Empty), target, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Moves plain items with the shell and copies extracted ones, whose sources stay where
        /// they are. The returned Task tracks only the shell move. A selection holding a read-only
        /// plain item returns after the extracted copy without moving anything.
        /// </summary>
        public static Task Move(FileObjectCollection fileObjects, string targetPath)
        {
            if (fileObjects == null || targetPath == null)
            {
                return Task.CompletedTask;
            }

            Task finished = Task.CompletedTask;
            try
            {
                if (!Directory.Exists(targetPath))
                {
                    Logging.Internals.Log?.Error("Target directory does not exist: " + targetPath);
                    throw new DirectoryNotFoundException(Resources.FileOp_Error_TargetDirNotExist);
                }

                // Files extracted from disk images are immutable blobs that cannot be moved in place, copy those instead
                (FileObjectCollection extracted, FileObjectCollection plain) = SplitExtracted(fileObjects);
                if (extracted.Count > 0)
                {
                    // Runs before the read-only check, so extracted items are written out even
                    // when the plain part is refused. For an all-extracted collection Copy does
                    // its work synchronously, so it is complete when this call returns.
                    Copy(extracted, targetPath);
                }

                // From here on only plain items are considered; an empty remainder returns the
                // completed task.
                fileObjects = plain;

				if (fileObjects.Count == 0 || RefuseReadOnly(fileObjects, "Move"))
				{
					return finished;
				}

				List<string> paths = FileObjectCollection.GetPaths(fileObjects);
                if (paths.Count > 0 && targetPath.Length > 0)
                {
                    finished = ShellOperationRunner.Run("Move", () => ShellFileOperation.Move(paths, targetPath, false));
                }

				return finished;
			}
            catch (DirectoryNotFoundException dnfEx)
            {
                FileOperationErrorHandler.HandleException(dnfEx, "Move", targetPath);
                throw;
            }
            catch (UnauthorizedAccessException authEx)
            {
                FileOperationErrorHandler.HandleException(authEx, "Move", targetPath);
                throw;
            }
            catch (IOException ioEx)
            {
                FileOperationErrorHandler.HandleException(ioEx, "Move", targetPath);
                throw;
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Error("Unexpected error during move operation", ex);
                throw;
            }
        }

        public static void CopyMarked(string targetPath)
        {
            // Copies the items GetMarkedFiles(true) returns into targetPath through Copy.
            Copy(FileObjectCollection.GetMarkedFiles(true), targetPath);
        }

        public static void MoveMarked(string targetPath)
        {
            Move(FileObjectCollection.GetMarkedFiles(true), targetPath);
        }

        /// <summary>
        /// Separates files from disk images, disk backups and archives from regular files on disk
        /// </summary>
        private static (FileObjectCollection Extracted, FileObjectCollection Plain) SplitExtracted(FileObjectCollection fileObjects)
        {
            // Disk images, disk backups and archive entries go to the extracted group, and
            // everything else goes to plain, each in the input order. Both collections are new, so
            // the input is not changed.
            FileObjectCollection extracted = new();
            FileObjectCollection plain = new();

            foreach (FileObject fo in fileObjects)
            {
                (fo.IsDiskImage || fo.IsDiskBackup || fo.IsArchiveEntry ? extracted : plain).Add(fo);
            }

            return (extracted, plain);
        }

        /// <summary>
        /// Generates a unique file path by appending a counter if the file already exists
        /// </summary>
        /// <param name="directory">The target directory path</param>
        /// <param name="fileName">The original file name</param>
        /// <returns>A unique file path that doesn't exist</returns>
        private static string GenerateUniqueFilePath(string directory, string fileName)
        {
            // Example: for report.txt with "report (1).txt" present, the loop builds "report
            // (1).txt", finds it taken, then builds "report (2).txt" and returns it. Only the part
            // after the last dot is kept as the extension, so archive.tar.gz becomes "archive.tar
            // (1).gz". Suffixes 1 through 999 are built, and when the counter reaches 1000 the
            // method throws instead of returning.
            string baseFileName = Path.GetFileNameWithoutExtension(fileName);
            string fileExtension = Path.GetExtension(fileName);
            int counter = 1;
            string destPath;

            do
            {
                destPath = Path.Combine(directory, $"{baseFileName} ({counter}){fileExtension}");
                counter++;
            } while (File.Exists(destPath) && counter < MaxFileNameCollisionAttempts);

            if (counter >= MaxFileNameCollisionAttempts)
            {
                throw new IOException($"Unable to create unique filename for '{fileName}' after {MaxFileNameCollisionAttempts} attempts");
            }

            return destPath;
        }

        /// <summary>
        /// Extracts the folder name from a full path (e.g., "C:\Users\Documents" -> "Documents")
        /// </summary>
        private static string GetFolderNameFromPath(string path)
        {
            // Both separator kinds are trimmed so that a trailing slash or backslash does not make
            // GetFileName return an empty string.
            return Path.GetFileName(path.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar));
        }

        /// <summary>
        /// Tracks the progress and outcome of a manual copy across nested folders
        /// </summary>
        private sealed class CopyState
        {
            /// <summary>
            /// Advances once per file attempt, success or failure, and drives the bar's current
            /// value.
            /// </summary>
            public int ProcessedFiles { get; set; }
            public int SuccessCount { get; set; }
            /// <summary>
            /// Includes encrypted entries, which FailedNames leaves out, so the two can differ.
            /// </summary>
            public int FailCount { get; set; }
            /// <summary>
            /// Added only for successful files, so it can end below BytesTotal.
            /// </summary>
            public long BytesDone { get; set; }
            public long BytesTotal { get; set; }
            public int EncryptedCount { get; set; }
            public List<string> FailedNames { get; } = new();

            /// <summary>
            /// Every failure advances FailCount and ProcessedFiles. Encrypted archive entries are
            /// tallied in EncryptedCount and kept out of FailedNames so they get their own message.
            /// Any other failure adds its name, or "?" when the name is empty.
            /// </summary>
            public void CountFailure(Exception ex, string name)
            {
                FailCount++;
                ProcessedFiles++;
                if (ex is ArchiveEntryEncryptedException)
                {
                    EncryptedCount++;
                    return;
                }

                FailedNames.Add(string.IsNullOrEmpty(name) ? "?" : name);
            }
        }
    }
}
