using System.IO;
using MelsaRa.DiskStat.WinApp.Properties;
using MelsaRa.Shared.Lib.Base.Logging;
using Logging = MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.DiskStat.WinApp.Logic;

/// <summary>
/// Provides localized error messages and error handling for file operations.
/// </summary>
public static class FileOperationErrorHandler
{
    /// <summary>
    /// Gets a localized error message for the specified exception.
    /// </summary>
    /// <param name="ex">The exception that occurred.</param>
    /// <returns>A localized error message.</returns>
    public static string GetLocalizedErrorMessage(Exception ex)
    {
        // Arm order matters: FileNotFoundException, DirectoryNotFoundException and
        // PathTooLongException all derive from IOException, so they must be tested before the
        // IOException arms or they would fall into the generic read-error message.
        string detail = ex switch
        {
            UnauthorizedAccessException uae => Resources.FileOp_Error_AccessDenied,
            DirectoryNotFoundException dnf => Resources.FileOp_Error_TargetDirNotExist,
            FileNotFoundException fnf => Resources.FileOp_Error_SourceDirVanished,
            PathTooLongException pte => Resources.FileOp_Error_PathTooLong,
            IOException ioe when IsFileLockedException(ioe) => Resources.FileOp_Error_FileLocked,
            IOException ioe when IsDiskFullException(ioe) => Resources.FileOp_Error_InsufficientSpace,
            IOException => Resources.FileOp_Error_CannotReadFile,
            _ => ex.Message
        };
        return detail;
    }

    /// <summary>
    /// Gets a detailed error message including the file path.
    /// </summary>
    /// <param name="ex">The exception that occurred.</param>
    /// <param name="filePath">The file path where the error occurred.</param>
    /// <returns>A detailed localized error message.</returns>
    public static string GetDetailedErrorMessage(Exception ex, string? filePath = null)
    {
        string baseMessage = GetLocalizedErrorMessage(ex);
        
        // A null or empty path yields just the base message, with no trailing blank lines.
        if (!string.IsNullOrEmpty(filePath))
        {
            return $"{baseMessage}\n\n{filePath}";
        }

        return baseMessage;
    }

    /// <summary>
    /// Determines if the IOException is due to a file being locked.
    /// </summary>
    private static bool IsFileLockedException(IOException ex)
    {
        // Check HResult for sharing violation (-2147024864)
        int hr = System.Runtime.InteropServices.Marshal.GetHRForException(ex);
        // These HRESULTs are Win32 errors wrapped as 0x8007xxxx; a lock violation is treated the
        // same as a sharing violation.
        return hr == -2147024864 || hr == -2147024863; // Sharing violation or lock violation
    }

    /// <summary>
    /// Determines if the IOException is due to insufficient disk space.
    /// </summary>
    private static bool IsDiskFullException(IOException ex)
    {
        // Check HResult for disk full (-2147024784 = ERROR_DISK_FULL)
        int hr = System.Runtime.InteropServices.Marshal.GetHRForException(ex);
        // Both the disk-full and the not-enough-space codes map to the same insufficient-space
        // message.
        return hr == -2147024784 || hr == -2147024857; // Disk full or not enough space
    }

    /// <summary>
    /// Handles a file operation exception by logging and preparing user-friendly message.
    /// </summary>
    /// <param name="ex">The exception that occurred.</param>
    /// <param name="operation">The operation being performed (e.g., "Copy", "Move", "Delete").</param>
    /// <param name="filePath">The file path where the error occurred.</param>
    public static void HandleException(Exception ex, string operation, string? filePath = null)
    {
        string detailedMessage = GetDetailedErrorMessage(ex, filePath);

        // The log call is skipped silently when no logger is configured; this method only logs and
        // never rethrows.
        Logging.Internals.Log?.Error($"{operation} failed: {detailedMessage}", ex);

    }

    /// <summary>
    /// Validates whether a file operation can proceed.
    /// </summary>
    /// <param name="sourcePath">Source file path.</param>
    /// <param name="targetPath">Target file path.</param>
    /// <exception cref="UnauthorizedAccessException">Thrown if permissions are insufficient.</exception>
    /// <exception cref="DirectoryNotFoundException">Thrown if target directory doesn't exist.</exception>
    /// <exception cref="PathTooLongException">Thrown if path exceeds system limits.</exception>
    /// <exception cref="IOException">Thrown if file is locked or not accessible.</exception>
    /// <exception cref="FileNotFoundException">Thrown if source file doesn't exist.</exception>
    public static void ValidateFileOperation(string sourcePath, string targetPath)
    {
        // The source may be either a file or a directory, but the space and lock checks below
        // apply only to files.
        if (!File.Exists(sourcePath) && !Directory.Exists(sourcePath))
        {
            throw new FileNotFoundException(Resources.FileOp_Error_SourceDirVanished, sourcePath);
        }

        // A target with no directory part (for example a bare root or a file name) skips the
        // existence and permission checks.
        string? targetDir = Path.GetDirectoryName(targetPath);
        if (!string.IsNullOrEmpty(targetDir) && !Directory.Exists(targetDir))
        {
            throw new DirectoryNotFoundException(Resources.FileOp_Error_TargetDirNotExist);
        }

        // Check if target directory is writable
        if (!string.IsNullOrEmpty(targetDir) && !HasWritePermission(targetDir))
        {
            throw new UnauthorizedAccessException(Resources.FileOp_Error_NoWritePermission);
        }

        // Check available disk space
        if (File.Exists(sourcePath) && targetDir != null && !HasSufficientDiskSpace(sourcePath, targetDir))
        {
            throw new IOException(Resources.FileOp_Error_InsufficientSpace);
        }

        // Check if source file is locked
        if (File.Exists(sourcePath) && !CanAccessFile(sourcePath))
        {
            throw new IOException(Resources.FileOp_Error_FileLocked);
        }
    }

    /// <summary>
    /// Checks if a file can be accessed (not locked).
    /// </summary>
    private static bool CanAccessFile(string filePath)
    {
        // The file is opened for reading with read sharing only, so a file another process holds
        // open for writing also counts as locked.
        try
        {
            using var fs = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Checks if the current user has write permission to a directory.
    /// </summary>
    private static bool HasWritePermission(string directoryPath)
    {
        try
        {
            // A random name makes a clash with an existing file unlikely; DeleteOnClose removes
            // the probe file even if nothing is written.
            string testFile = Path.Combine(directoryPath, Path.GetRandomFileName());
            using (FileStream fs = File.Create(testFile, 1, FileOptions.DeleteOnClose))
            {
                // File will be deleted when closed
            }
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Checks if the target disk has sufficient space for a file operation.
    /// </summary>
    private static bool HasSufficientDiskSpace(string sourceFilePath, string targetDirectoryPath)
    {
        try
        {
            var sourceFile = new FileInfo(sourceFilePath);
            if (!sourceFile.Exists)
            {
                return false;
            }

            string? targetDir = Path.GetPathRoot(targetDirectoryPath);
            if (string.IsNullOrEmpty(targetDir))
            {
                // Without a resolvable root (for example some relative paths) the check passes
                // rather than blocking the operation.
                return true; // Can't determine, assume OK
            }

            var driveInfo = new DriveInfo(targetDir);
            long availableSpace = driveInfo.AvailableFreeSpace;
            long fileSize = sourceFile.Length;
            const long safetyBuffer = 1024 * 1024; // 1 MB safety buffer

            // Example: with 10 MB free, a 9.5 MB file fails because 9.5 MB plus the 1 MB buffer
            // exceeds 10 MB.
            return availableSpace >= (fileSize + safetyBuffer);
        }
        catch
        {
            return true; // Can't determine, assume OK
        }
    }
}
