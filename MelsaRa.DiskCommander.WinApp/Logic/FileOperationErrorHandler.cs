using System;
using System.IO;
using System.Windows;
using MelsaRa.DiskCommander.WinApp.Properties;
using MelsaRa.Shared.Lib.UI.Dialogs;
using static MelsaRa.Shared.Lib.Base.Logging.Internals;

namespace MelsaRa.DiskCommander.WinApp.Logic
{
    /// <summary>
    /// Tells the user why a file operation failed, in words that fit the failure, and logs it. The
    /// operations report and rethrow; <see cref="Run"/> runs one and stops there once it is reported.
    /// </summary>
    internal static class FileOperationErrorHandler
    {
        private const int ErrorSharingViolation = 0x20;
        private const int ErrorLockViolation = 0x21;
        private const int ErrorHandleDiskFull = 0x27;
        private const int ErrorDiskFull = 0x70;
        private const int ErrorFileExists = 0x50;
        private const int ErrorAlreadyExists = 0xB7;

        public static void HandleException(Exception exception, string operation, string? path = null)
        {
            Log?.Error($"{operation} failed{(path == null ? string.Empty : " (" + path + ")")}", exception);
            string text = MessageOf(exception, path);
            Application.Current?.Dispatcher.Invoke(() =>
                MessageBoxEx.Show(text, Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Error));
        }

        /// <summary>The text for a failure: a known cause with the path, else the system's own message.</summary>
        internal static string MessageOf(Exception exception, string? path)
        {
            string? known = exception switch
            {
                FileNotFoundException => Resources.FileOp_Error_SourceDirVanished,
                DirectoryNotFoundException => Resources.FileOp_Error_TargetDirNotExist,
                PathTooLongException => Resources.FileOp_Error_PathTooLong,
                UnauthorizedAccessException => Resources.FileOp_Error_AccessDenied,
                IOException io => (io.HResult & 0xFFFF) switch
                {
                    ErrorSharingViolation or ErrorLockViolation => Resources.FileOp_Error_FileLocked,
                    ErrorHandleDiskFull or ErrorDiskFull => Resources.FileOp_Error_InsufficientSpace,
                    ErrorFileExists or ErrorAlreadyExists => Resources.FileOp_Error_FileNameCollision,
                    _ => null,
                },
                _ => null,
            };
            return known == null
                ? exception.Message
                : string.Format(known, path ?? (exception as FileNotFoundException)?.FileName ?? string.Empty) + Environment.NewLine + Environment.NewLine + exception.Message;
        }

        /// <summary>Runs an operation whose failures are reported by the operation itself.</summary>
        public static void Run(Action operation, string path)
        {
            try
            {
                operation();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Log?.Info("File operation into {0} ended after a reported failure", path);
            }
        }
    }
}
