using MelsaRa.Shared.FileSystem.Support;
using MelsaRa.DiskStat.WinApp.Dialogs;
using MelsaRa.Shared.Lib.Base.Logging;
using Logging = MelsaRa.Shared.Lib.Base.Logging;
using System.IO;
using MelsaRa.DiskStat.WinApp.Properties;

namespace MelsaRa.DiskStat.WinApp.Logic;

/// <summary>
/// Collection of methods for copying, moving and deleting files and directories
/// </summary>
public class FileOperations
{
    /// <summary>
    /// This caps the numbered suffixes tried in GenerateUniqueFilePath.
    /// </summary>
    private const int MaxFileNameCollisionAttempts = 1000; // Prevent infinite loop in filename collision resolution

    /// <summary>
    /// Deletes all specified files or directories (puting them all in the recycle bin)
    /// </summary>
    /// <param name="fileObjects">
    /// The <see cref="FileObjectCollection"/> containing the <see cref="FileObject"/>
    /// that should be deleted.
    /// </param>
    /// <returns>True if operation succeeded, false if there are no items to delete</returns>
    /// <exception cref="UnauthorizedAccessException">Thrown if access is denied</exception>
    /// <exception cref="IOException">Thrown if an I/O error occurs</exception>
    public static bool Delete(FileObjectCollection fileObjects)
    {
        if (fileObjects == null)
        {
            return false;
        }

        try
        {
            var paths = FileObjectCollection.GetPaths(fileObjects, pathEnclosed: false);

            if (paths.Count > 0)
            {
                foreach (string path in paths)
                {
                    // Every path is checked before anything is sent to the recycle bin, so one
                    // missing path cancels the whole batch.
                    if (!File.Exists(path) && !Directory.Exists(path))
                    {
                        Logging.Internals.Log?.Warning($"Path not found during delete operation: {path}");
                        throw new FileNotFoundException(Resources.FileOp_Error_SourceDirVanished, path);
                    }
                }

                ShellFileOperation.MoveToRecycleBin(paths);
                return true;
            }

            // An empty selection returns false and touches nothing.
            return false;
        }
        catch (FileNotFoundException fnfEx)
        {
            FileOperationErrorHandler.HandleException(fnfEx, "Delete", fnfEx.FileName);
            throw;
        }
        catch (UnauthorizedAccessException uaEx)
        {
            FileOperationErrorHandler.HandleException(uaEx, "Delete");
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
    /// Copies all specified files or directories to a different location
    /// </summary>
    /// <exception cref="System.IO.FileNotFoundException">Thrown when the source file or directory is not found</exception>
    /// <exception cref="DirectoryNotFoundException">Thrown when the target directory does not exist</exception>
    /// <exception cref="UnauthorizedAccessException">Thrown when access is denied</exception>
    /// <exception cref="System.IO.IOException">Thrown when an I/O error occurs</exception>
    public static void Copy(FileObjectCollection fileObjects, string targetPath)
    {
        if (fileObjects == null || targetPath == null)
        {
            // Null input is a silent no-op rather than an error.
            return;
        }

        try
        {
            // Validate target directory exists
            if (!Directory.Exists(targetPath))
            {
                Logging.Internals.Log?.Error($"Target directory does not exist: {targetPath}");
                throw new DirectoryNotFoundException(Resources.FileOp_Error_TargetDirNotExist);
            }

            // Check if any files are from virtual volumes (DiskImage or DiskBackup)
            bool hasVirtualVolumeFiles = false;
            // One virtual item is enough to switch the whole batch to manual extraction; mixed
            // selections are not split.
            foreach (var file in fileObjects)
            {
                if (file.IsDiskImage || file.IsDiskBackup)
                {
                    hasVirtualVolumeFiles = true;
                    break;
                }
            }

            var paths = FileObjectCollection.GetPaths(fileObjects, pathEnclosed: false);

            // An empty target string passes Directory.Exists only if it resolves, so it is still
            // rejected here.
            if (paths.Count > 0 && targetPath.Length > 0)
            {
                if (hasVirtualVolumeFiles)
                {
                    CopyFromVirtualVolume(fileObjects, paths, targetPath);
                }
                else
                {
                    ShellFileOperation.Copy(paths, targetPath);
                }
            }
        }
        catch (DirectoryNotFoundException dnfEx)
        {
            FileOperationErrorHandler.HandleException(dnfEx, "Copy", targetPath);
            throw;
        }
        catch (UnauthorizedAccessException uaEx)
        {
            FileOperationErrorHandler.HandleException(uaEx, "Copy", targetPath);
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

    private class CopyState
    {
        public int ProcessedFiles { get; set; }
        public int SuccessCount { get; set; }
        public int FailCount { get; set; }
    }

    private static void CopyFromVirtualVolume(FileObjectCollection fileObjects, List<string> paths, string targetPath)
    {
        try
        {
            // For virtual volume files, implement manual copying
            CopyVirtualFilesManually(fileObjects, targetPath);
        }
        catch (Exception ex)
        {
            Logging.Internals.Log?.Error("Unexpected error while copying files from virtual volume.", ex);
            throw;
        }
    }

    /// <summary>
    /// Copies all files from DiskImage or DiskBackup using manual extraction
    /// through the abstraction layer that handles proper volume mounting
    /// </summary>
    private static void CopyVirtualFilesManually(FileObjectCollection fileObjects, string targetPath)
    {
        // The same source feeds the dialog's cancel button and the worker loop; it is disposed
        // only after the dialog frame returns.
        using var cancellationToken = new CancellationTokenSource();
        ProgressDialog? progressDialog = null;

        try
        {
            Logging.Internals.Log?.Info($"Starting manual copy of {fileObjects.Count} item(s) from virtual volume to {targetPath}");

            // Count total files first
            int totalFiles = CountTotalFiles(fileObjects);
            progressDialog = new ProgressDialog(Resources.FileCopy_Title, cancellationToken)
            {
                Owner = System.Windows.Application.Current.MainWindow
            };
            progressDialog.SetText(string.Format(
                Resources.FileCopy_ProgressTemplate, totalFiles, targetPath));
            progressDialog.Show();

            var copyState = new CopyState();

            // Set up progress handler to process progress state updates
            IProgress<ProgressDialog.ProgressState> progress = new Progress<ProgressDialog.ProgressState>(progressState =>
            {
                progressDialog?.UpdateProgress(progressState);
            });

            // Copy each item manually in a background task
            var copyTask = Task.Run(() =>
            {
                try
                {
                    foreach (var fileObject in fileObjects)
                    {
                        // Cancellation is checked between items only; a file already being
                        // extracted is not interrupted here.
                        if (cancellationToken.Token.IsCancellationRequested)
                            break;

                        try
                        {
                            if (fileObject.IsFolder)
                            {
                                CopyFolderManually(fileObject, targetPath, progress, cancellationToken.Token, copyState, totalFiles);
                            }
                            else if (fileObject.IsFile)
                            {
                                // Report individual file progress (online update)
                                // IMPORTANT: Use only primitives to avoid referencing AbstractObject which holds native SafeHandle objects
                                ulong safeSize = (ulong)(fileObject.AbstractFile?.Size is >= 0 ? fileObject.AbstractFile.Size : 0L);
                                string safePath = fileObject.FullPath ?? string.Empty;
                                
                                progress.Report(new ProgressDialog.ProgressState
                                {
                                    State = ProgressDialog.ProgressState.StateType.Running,
                                    CurrentValue = copyState.ProcessedFiles,
                                    MaxValue = totalFiles,
                                    CurrentFileName = safePath,
                                    CurrentFileSize = safeSize,
                                    TotalFiles = totalFiles,
                                    ProcessedFiles = copyState.ProcessedFiles,
                                    FailedFiles = copyState.FailCount
                                });

                                CopyFileManually(fileObject, targetPath, cancellationToken.Token);
                                copyState.ProcessedFiles++;
                                copyState.SuccessCount++;
                            }
                        }
                        catch (Exception ex)
                        {
                            // Log the error but continue with other items
                            copyState.FailCount++;
                            // Failed items still count as processed so the bar keeps advancing
                            // past them.
                            copyState.ProcessedFiles++;
                            Logging.Internals.Log?.Error($"Failed to copy '{fileObject.FullPath}': {ex.Message}", ex);
                        }
                    }

                    Logging.Internals.Log?.Info($"Manual copy completed. Success: {copyState.SuccessCount}, Failed: {copyState.FailCount}");

                    if (cancellationToken.Token.IsCancellationRequested)
                    {
                        progress.Report(new ProgressDialog.ProgressState
                        {
                            State = ProgressDialog.ProgressState.StateType.Cancelled
                        });
                    }
                    else if (copyState.FailCount > 0 && copyState.SuccessCount == 0)
                    {
                        progress.Report(new ProgressDialog.ProgressState
                        {
                            State = ProgressDialog.ProgressState.StateType.Failed
                        });
                    }
                    else
                    {
                        progress.Report(new ProgressDialog.ProgressState
                        {
                            State = ProgressDialog.ProgressState.StateType.Finished,
                            CurrentValue = totalFiles,
                            MaxValue = totalFiles,
                            TotalFiles = totalFiles,
                            ProcessedFiles = copyState.ProcessedFiles,
                            FailedFiles = copyState.FailCount
                        });
                    }
                }
                catch (Exception ex)
                {
                    Logging.Internals.Log?.Error("Unexpected error during manual virtual file copy.", ex);
                    progress.Report(new ProgressDialog.ProgressState
                    {
                        State = ProgressDialog.ProgressState.StateType.Failed
                    });
                }
            }, cancellationToken.Token);

            // Allow the UI to process progress updates while we wait for the copy to finish
            var frame = new System.Windows.Threading.DispatcherFrame();
            copyTask.ContinueWith(_ =>
            {
                frame.Continue = false;
            }, TaskScheduler.FromCurrentSynchronizationContext());
            System.Windows.Threading.Dispatcher.PushFrame(frame);

            // Re-throw if the task faulted
            if (copyTask.IsFaulted)
            {
                // The worker catches everything itself, so this normally only throws if the task
                // was cancelled before it started or failed outside that catch.
                copyTask.GetAwaiter().GetResult(); // Throws the exception
            }

            // Throw if all items failed and the operation was not cancelled
            if (copyState.FailCount > 0 && copyState.SuccessCount == 0 && !cancellationToken.Token.IsCancellationRequested)
            {
                throw new IOException(
                    $"Failed to copy all {copyState.FailCount} item(s) from the virtual volume. " +
                    "Please check the log for details.");
            }

        }
        catch (Exception ex) when (!(ex is IOException))
        {
            Logging.Internals.Log?.Error("Unexpected error during manual virtual file copy.", ex);
            // Wrap in InvalidOperationException to ensure proper error categorization
            throw new InvalidOperationException(
                "Unable to copy files from the virtual volume. " +
                "Please ensure the DiskImage is properly mounted with an accessible drive letter.",
                ex);
        }
        finally
        {
            // The dialog is closed on every path, including exceptions.
            progressDialog?.Close();
        }
    }

    /// <summary>
    /// Counts the total number of files in all selected items (recursively)
    /// </summary>
    private static int CountTotalFiles(FileObjectCollection fileObjects)
    {
        int count = 0;
        foreach (var file in fileObjects)
        {
            if (file.IsFile)
            {
                count++;
            }
            else if (file.IsFolder && file.Children != null && file.Children.Count > 0)
            {
                count += CountTotalFiles(file.Children);
            }
        }
        return count;
    }

    /// <summary>
    /// Manually copies a single file by extracting it from its abstraction layer
    /// </summary>
    private static void CopyFileManually(
        FileObject fileObject, 
        string targetBasePath,
        CancellationToken cancellationToken = default)
    {
        // ObjectID is needed for extraction, so a file without an abstract object is rejected.
        if (fileObject?.FullPath == null || fileObject.AbstractObject == null)
        {
            throw new ArgumentException("FileObject or FullPath is null");
        }

        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            string fileName = Path.GetFileName(fileObject.FullPath);
            string targetFilePath = Path.Combine(targetBasePath, fileName);

            // Validate path before proceeding
            string? targetDirectory = Path.GetDirectoryName(targetFilePath);
            // GetDirectoryName returns null or empty when the combined path is a root.
            if (string.IsNullOrEmpty(targetDirectory))
            {
                throw new IOException(Resources.FileOp_Error_TargetDirNotExist);
            }

            // Ensure target directory exists
            if (!Directory.Exists(targetDirectory))
            {
                try
                {
                    Directory.CreateDirectory(targetDirectory);
                }
                catch (UnauthorizedAccessException ex)
                {
                    throw new UnauthorizedAccessException(Resources.FileOp_Error_NoWritePermission);
                }
                catch (IOException ex)
                {
                    throw new IOException(Resources.FileOp_Error_CannotCreateDir);
                }
            }

            // Check for file name collisions before extracting
            string extractDirectory = targetDirectory;
            if (File.Exists(targetFilePath))
            {
                // ExtractFile receives only a directory, so the file is extracted to a temporary
                // folder and then moved to the unique name.
                targetFilePath = GenerateUniqueFilePath(targetDirectory, fileName);
                extractDirectory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                Directory.CreateDirectory(extractDirectory);
            }

            // Use the abstraction layer's extraction method
            // This ensures proper volume mounting/unmounting via the Volume.VolumeFilesystem
            Logging.Internals.Log?.Debug($"Copying file: {fileObject.FullPath} -> {targetFilePath}");
            // A missing volume or filesystem is treated as error code 1 so it fails like a
            // non-zero extraction result.
            try
            {
                uint err = fileObject.AbstractRootVolume?.VolumeFilesystem?.ExtractFile(fileObject.AbstractObject.ObjectID, extractDirectory) ?? 1u;
                if (err != 0)
                {
                    throw new IOException($"Failed to extract file: {fileObject.FullPath} with error code {err}.");
                }
                if (extractDirectory != targetDirectory)
                {
                    File.Move(Path.Combine(extractDirectory, fileName), targetFilePath);
                }
            }
            finally
            {
                if (extractDirectory != targetDirectory && Directory.Exists(extractDirectory))
                {
                    Directory.Delete(extractDirectory, true);
                }
            }
        }
        catch (PathTooLongException pte)
        {
            // The original exception is replaced by one with a localized message.
            throw new PathTooLongException(Resources.FileOp_Error_PathTooLong);
        }
        catch (UnauthorizedAccessException ua)
        {
            throw;
        }
        catch (IOException ioe)
        {
            throw;
        }
        catch (Exception ex)
        {
            Logging.Internals.Log?.Error($"Unexpected error copying file {fileObject.FullPath}", ex);
            throw;
        }
    }

    /// <summary>
    /// Manually copies a folder and all its contents from the virtual volume
    /// by walking the FileObject tree and extracting files via abstraction layer
    /// </summary>
    private static void CopyFolderManually(
        FileObject folderObject, 
        string targetBasePath,
        IProgress<ProgressDialog.ProgressState>? progress = null,
        CancellationToken cancellationToken = default,
        CopyState? copyState = null,
        int totalFiles = 0)
    {
        if (folderObject?.FullPath == null)
        {
            throw new ArgumentException("FolderObject or FullPath is null");
        }

        cancellationToken.ThrowIfCancellationRequested();

        // Extract the folder name from the full path
        string folderName = GetFolderNameFromPath(folderObject.FullPath);
        string targetFolderPath = Path.Combine(targetBasePath, folderName);

        // Ensure the target folder exists
        if (!Directory.Exists(targetFolderPath))
        {
            Directory.CreateDirectory(targetFolderPath);
            Logging.Internals.Log?.Debug($"Created folder: {targetFolderPath}");
        }

        // Recursively copy all children
        if (folderObject.Children != null && folderObject.Children.Count > 0)
        {
            foreach (var child in folderObject.Children)
            {
                // Cancellation returns without reporting; the caller's loop sees the token and
                // stops too.
                if (cancellationToken.IsCancellationRequested) return;
                
                try
                {
                    if (child.IsFile)
                    {
                        // Report individual file progress (online update)
                        // IMPORTANT: Use only primitives to avoid referencing AbstractObject which holds native SafeHandle objects
                        ulong safeSize = (ulong)(child.AbstractFile?.Size is >= 0 ? child.AbstractFile.Size : 0L);
                        string safePath = child.FullPath ?? string.Empty;

                        // Progress is reported only when both state and progress sink are
                        // supplied.
                        if (copyState != null && progress != null)
                        {
                            progress.Report(new ProgressDialog.ProgressState
                            {
                                State = ProgressDialog.ProgressState.StateType.Running,
                                CurrentValue = copyState.ProcessedFiles,
                                MaxValue = totalFiles,
                                CurrentFileName = safePath,
                                CurrentFileSize = safeSize,
                                TotalFiles = totalFiles,
                                ProcessedFiles = copyState.ProcessedFiles,
                                FailedFiles = copyState.FailCount
                            });
                        }

                        // A failing child is logged and counted, and the loop moves on to its
                        // siblings.
                        CopyFileManually(child, targetFolderPath, cancellationToken);

                        if (copyState != null)
                        {
                            copyState.ProcessedFiles++;
                            copyState.SuccessCount++;
                        }
                    }
                    else if (child.IsFolder)
                    {
                        // Recursively handle nested folders
                        CopyFolderManually(child, targetFolderPath, progress, cancellationToken, copyState, totalFiles);
                    }
                }
                catch (Exception ex)
                {
                    // A failed nested folder also counts as a single failed processed item here.
                    if (copyState != null)
                    {
                        copyState.FailCount++;
                        copyState.ProcessedFiles++;
                    }
                    // Log the error but continue with other items
                    Logging.Internals.Log?.Error($"Failed to copy '{child.FullPath}': {ex.Message}", ex);
                }
            }
        }
    }

    /// <summary>
    /// Moves all specified files or directories to a different location
    /// </summary>
    /// <exception cref="System.IO.FileNotFoundException">Thrown when the source file or directory is not found</exception>
    /// <exception cref="DirectoryNotFoundException">Thrown when the target directory does not exist</exception>
    /// <exception cref="UnauthorizedAccessException">Thrown when access is denied</exception>
    /// <exception cref="System.IO.IOException">Thrown when an I/O error occurs</exception>
    public static void Move(FileObjectCollection fileObjects, string targetPath)
    {
        if (fileObjects == null || targetPath == null)
        {
            return;
        }

        try
        {
            // Validate target directory exists
            if (!Directory.Exists(targetPath))
            {
                Logging.Internals.Log?.Error($"Target directory does not exist: {targetPath}");
                throw new DirectoryNotFoundException(Resources.FileOp_Error_TargetDirNotExist);
            }

            var paths = FileObjectCollection.GetPaths(fileObjects, pathEnclosed: false);

            if (paths.Count > 0 && targetPath.Length > 0)
            {
                // Move always uses the shell, with no virtual-volume path as in Copy.
                ShellFileOperation.Move(paths, targetPath);
            }
        }
        catch (DirectoryNotFoundException dnfEx)
        {
            FileOperationErrorHandler.HandleException(dnfEx, "Move", targetPath);
            throw;
        }
        catch (UnauthorizedAccessException uaEx)
        {
            FileOperationErrorHandler.HandleException(uaEx, "Move", targetPath);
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

    /// <summary>
    /// Copies all marked files or directories to a different location
    /// </summary>
    public static void CopyMarked(FileObject targetFileObject)
    {
        // A null target object gives a null path, which makes Copy return without doing anything.
        Copy(FileObjectCollection.GetMarkedFiles(true), targetFileObject?.FullPath);
    }

    /// <summary>
    /// Moves all marked files or directories to a different location
    /// </summary>
    public static void MoveMarked(FileObject targetFileObject)
    {
        Move(FileObjectCollection.GetMarkedFiles(true), targetFileObject?.FullPath);
    }

    /// <summary>
    /// Generates a unique file path by appending a number if the file already exists
    /// </summary>
    /// <param name="directory">The target directory</param>
    /// <param name="fileName">The desired file name</param>
    /// <returns>A unique file path that doesn't exist yet</returns>
    private static string GenerateUniqueFilePath(string directory, string fileName)
    {
        string nameWithoutExt = Path.GetFileNameWithoutExtension(fileName);
        string extension = Path.GetExtension(fileName);

        int counter = 1;
        string candidatePath;

        // Example: for "report.txt" the candidates are "report (1).txt", "report (2).txt", and so
        // on.
        do
        {
            candidatePath = Path.Combine(directory, $"{nameWithoutExt} ({counter}){extension}");
            counter++;
        } while (File.Exists(candidatePath) && counter < MaxFileNameCollisionAttempts);

        // Reaching the cap throws even if the last candidate was free, because counter is already
        // at the limit.
        if (counter >= MaxFileNameCollisionAttempts)
        {
            throw new IOException(
                $"Unable to create unique filename for '{fileName}' after {MaxFileNameCollisionAttempts} attempts");
        }

        return candidatePath;
    }

    /// <summary>
    /// Extracts the folder name from a full path
    /// </summary>
    private static string GetFolderNameFromPath(string path)
    {
        // Trailing separators are trimmed first, since GetFileName of "C:\\a\\b\\" would be empty.
        return Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
    }
}
