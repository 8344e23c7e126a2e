/*
 * Downloads remote files either to open them for editing or to save a standalone copy. Both public
 * entry points pass the same gates (edition check, archived state, location) and then run the
 * transfer through RunWithProgressAsync, which shows a cancellable window only for large files,
 * sets a busy cursor, and turns every failure into a message plus a default result. The first Open
 * subscribes once to the editor's events. Those events reach StateChanged and Conflict on the UI
 * thread through OnUi, where they update the status note or ask questions. ConfirmExit reads the
 * editor's unsaved list before the application closes.
 */
using Logging = MelsaRa.Shared.Lib.Base.Logging;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using MelsaRa.DiskCommander.WinApp.Dialogs;
using MelsaRa.DiskCommander.WinApp.Main;
using MelsaRa.Shared.FileSystem;
using MelsaRa.Shared.Lib.Base;
using MelsaRa.Shared.Lib.Base.Storage;
using MelsaRa.Shared.Lib.UI.Dialogs;

namespace MelsaRa.DiskCommander.WinApp.Logic.RemoteStorage
{
    /// <summary>
    /// Opens a remote file for editing: its bytes are downloaded and the local copy opens
    /// in its default program; writing the change back stays with the editor.
    /// </summary>
    internal static class RemoteFileOpener
    {
        /// <summary>Below this size the file is fetched without a progress window.</summary>
        private const long ProgressFromBytes = 8 * 1024 * 1024;

        /// <summary>Whether the editor's reactions have been wired up yet.</summary>
        private static bool Hooked;

        /// <summary>Downloads <paramref name="file"/> and opens the local copy.</summary>
        public static async void Open(FileObject file, bool chooseProgram = false)
        {
            // When the check reports a block, nothing is downloaded and no further message is
            // shown from here.
            if (RemoteStorageAccess.BlockedInFreeEdition())
            {
                return;
            }

            // A file that only its storage remembers first has to be brought back.
            if (file.IsRemoteArchived)
            {
                // The call ends after requesting the restore, so opening can only happen on a
                // later call.
                RemoteArchiveCommands.RequestRestore(new[] { file });
                return;
            }

            // Folders, local files and paths at a connection's root fail this check and are
            // silently ignored.
            if (!TryLocate(file, out RemoteConnection connection, out string relativePath))
            {
                return;
            }

            // Hooking happens before the first download, so leftovers are removed before anything
            // opens and no state change from this file is missed.
            EnsureHooked();

            // A null result means the download was cancelled, refused as archived, or failed;
            // RunWithProgressAsync has already told the user, so the method just returns.
            RemoteEditedFile local = await RunWithProgressAsync<RemoteEditedFile>(file, (progress, token) => RemoteFileEditor.Instance.OpenAsync(connection, relativePath, progress, token));
            if (local is null)
            {
                return;
            }

            // With chooseProgram the system's Open With picker is shown; otherwise the copy opens
            // in its default program.
            bool launched = chooseProgram ? OpenWith(local.LocalPath) : LongPathLauncher.OpenFile(local.LocalPath);
            if (!launched)
            {
                // The message names the remote path the user clicked, not the local copy.
                MessageBoxEx.Show(string.Format(CultureInfo.CurrentCulture, Properties.Resources.Content_OpenFileOrFolderInList_Error_Message, file.FullPath), Properties.Resources.Content_OpenFileOrFolderInList_Error_Title, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            ShowNote(string.Format(CultureInfo.CurrentCulture, Properties.Resources.RemoteEdit_Opened, local.Name));
        }

        /// <summary>Saves an independent copy, which is never written back.</summary>
        public static async void DownloadTo(FileObject file)
        {
            if (RemoteStorageAccess.BlockedInFreeEdition())
            {
                return;
            }

            if (file.IsRemoteArchived)
            {
                RemoteArchiveCommands.RequestRestore(new[] { file });
                return;
            }

            if (!TryLocate(file, out RemoteConnection connection, out string relativePath))
            {
                return;
            }

            SaveFileDialog dialog = new SaveFileDialog { FileName = file.Name, Title = Properties.Resources.RemoteEdit_DownloadTo_Title, OverwritePrompt = true };
            // ShowDialog returns a nullable bool, and anything but true (cancel or close) aborts.
            if (dialog.ShowDialog(Application.Current?.MainWindow) != true)
            {
                return;
            }

            // Through a sibling first, so nothing ever sees the target half-written.
            string target = dialog.FileName;
            if (string.IsNullOrEmpty(target))
            {
                return;
            }

            string partialPath = RemoteTransfer.PartialPathFor(target);

            bool saved;
            try
            {
                // The move runs only after the download completes, so a cancelled or failed
                // transfer never touches the chosen target.
                saved = await RunWithProgressAsync<bool>(file, async (progress, token) =>
                {
                    await RemoteFileEditor.DownloadAsync(connection, relativePath, partialPath, progress, token).ConfigureAwait(false);
                    File.Move(partialPath, target, overwrite: true);
                    return true;
                });
            }
            finally
            {
                // After a successful move the partial file no longer exists and File.Delete does
                // nothing. After a failure this removes what was written. Cleanup errors are
                // ignored so they cannot hide the outcome.
                try { File.Delete(partialPath); } catch (Exception error) when (error is IOException or UnauthorizedAccessException) { /* nothing to clear */ }
            }

            // saved is default(bool), false, after cancellation or failure, because
            // RunWithProgressAsync absorbs those exceptions.
            if (saved)
            {
                ShowNote(string.Format(CultureInfo.CurrentCulture, Properties.Resources.RemoteEdit_Downloaded, file.Name, Path.GetDirectoryName(target)));
            }
        }

        /// <summary>Asks whether to close while edited files have not been uploaded.</summary>
        public static bool ConfirmExit()
        {
            IReadOnlyList<RemoteEditedFile> unsaved = RemoteFileEditor.Instance.Unsaved;
            // True lets the application close; with nothing unsaved, no question is asked.
            if (unsaved.Count == 0)
            {
                return true;
            }

            // Each unsaved name goes on its own line, indented by two spaces. A Yes answer below
            // means close anyway.
            string names = string.Join(Environment.NewLine, unsaved.Select(file => "  " + file.Name));
            return MessageBoxEx.Show(string.Format(CultureInfo.CurrentCulture, Properties.Resources.RemoteEdit_Exit_Message, names, RemoteFileEditor.Root), Properties.Resources.ApplicationName, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
        }

        /// <summary>Works out which connection a remote file belongs to and where inside it.</summary>
        private static bool TryLocate(FileObject file, out RemoteConnection connection, out string relativePath)
        {
            // Both out values are set first because the && chain can stop before TryGetLocation
            // assigns them. An empty relative path, meaning the connection root, is rejected.
            connection = null;
            relativePath = string.Empty;
            return file.IsRemote && file.IsFile && RemoteConnection.TryGetLocation(file.AnchorObject, out connection, out relativePath) && relativePath.Length > 0;
        }

        /// <summary>Runs one download, with a window showing and allowing it to be cancelled when the file is large.</summary>
        private static async System.Threading.Tasks.Task<T> RunWithProgressAsync<T>(FileObject file, Func<IProgress<(long Done, long Total)>, System.Threading.CancellationToken, System.Threading.Tasks.Task<T>> download)
        {
            using System.Threading.CancellationTokenSource cancellation = new System.Threading.CancellationTokenSource();

            ProgressDialog dialog = null;
            // The limit is 8 MiB = 8,388,608 bytes. A file of exactly that size gets the window,
            // while one byte less does not and then cannot be cancelled from the UI.
            if (file.Size >= ProgressFromBytes)
            {
                Window owner = Application.Current?.MainWindow;
                dialog = new ProgressDialog(Properties.Resources.RemoteEdit_Downloading_Title, cancellation);
                // The owner is set only for a loaded main window.
                if (owner is not null && owner.IsLoaded)
                {
                    dialog.Owner = owner;
                }
                dialog.UseHeadlines(Properties.Resources.RemoteEdit_Downloading_Title, Properties.Resources.RemoteEdit_Downloaded_Title, Properties.Resources.RemoteEdit_Cancelled_Title);
                dialog.SetText(file.FullPath);
                // Clamping keeps a negative size from wrapping to a huge unsigned value.
                dialog.SetCurrentFile(file.Name, (ulong)Math.Max(0L, file.Size));
                dialog.Show();
            }

            // Progress<T> captures the UI synchronization context here, so reports from download
            // code running after ConfigureAwait(false) still reach the dialog on its thread.
            IProgress<(long Done, long Total)> progress = new Progress<(long Done, long Total)>(p =>
            {
                // For small files dialog is null and reports are dropped. A Total of 0 gives
                // MaxValue 1, so the bar never has a zero range.
                dialog?.UpdateProgress(new ProgressDialog.ProgressState
                {
                    State = ProgressDialog.ProgressState.StateType.Running,
                    CurrentValue = p.Done,
                    MaxValue = Math.Max(1, p.Total),
                    BytesDone = p.Done,
                    BytesTotal = p.Total,
                });
            });

            // The previous cursor is kept so the finally block restores it whatever the outcome.
            Cursor previousCursor = Mouse.OverrideCursor;
            Mouse.OverrideCursor = Cursors.AppStarting;
            try
            {
                T result = await download(progress, cancellation.Token);
                Finish(dialog, ProgressDialog.ProgressState.StateType.Finished);
                return result;
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
                // Only cancellation from this token counts as a user cancel; any other
                // OperationCanceledException falls to the general handler and is reported as a
                // failure.
                Finish(dialog, ProgressDialog.ProgressState.StateType.Cancelled);
                return default;
            }
            catch (FileStoreArchivedException)
            {
                Finish(dialog, ProgressDialog.ProgressState.StateType.Failed);
                // An archived refusal offers a restore instead of showing an error.
                RemoteArchiveCommands.OfferAfterRefusal(file);
                return default;
            }
            catch (Exception error)
            {
                Finish(dialog, ProgressDialog.ProgressState.StateType.Failed);
                Logging.Internals.Log?.Warning("Downloading {0} failed: {1}", file.FullPath, error.Message);

                // A missing remote file gets its own message. Other errors are worded by
                // MessageOf, and a missing connection counts as not S3.
                string message = error is FileNotFoundException
                    ? Properties.Resources.RemoteEdit_FileGone
                    : RemoteStorageAccess.MessageOf(error, file.RemoteStorageConnection?.IsS3 ?? false);
                MessageBoxEx.Show(string.Format(CultureInfo.CurrentCulture, Properties.Resources.RemoteEdit_DownloadFailed, file.Name, message), Properties.Resources.RemoteEdit_Downloading_Title, MessageBoxButton.OK, MessageBoxImage.Error);
                return default;
            }
            finally
            {
                Mouse.OverrideCursor = previousCursor;
            }
        }

        /// <summary>Turns the progress window's message into its closing form and takes it down.</summary>
        private static void Finish(ProgressDialog dialog, ProgressDialog.ProgressState.StateType state)
        {
            // Small downloads have no dialog, so there is nothing to finish.
            if (dialog is null)
            {
                return;
            }

            // The closing state is posted before Close, so the dialog can switch to its finished,
            // cancelled or failed headline.
            dialog.UpdateProgress(new ProgressDialog.ProgressState { State = state });
            dialog.Close();
        }

        /// <summary>Lets the user pick a program to open the file, exactly as for a local one.</summary>
        private static bool OpenWith(string path)
        {
            try
            {
                using Process process = Process.Start(new ProcessStartInfo
                {
                    FileName = Path.Combine(Environment.SystemDirectory, "rundll32.exe"),
                    Arguments = "shell32.dll,OpenAs_RunDLL " + path,
                    UseShellExecute = false,
                });
                // Disposing the Process object only releases its handle, not rundll32. True means
                // the picker was started, not that a program was chosen.
                return process is not null;
            }
            catch (Exception error) when (error is Win32Exception or InvalidOperationException)
            {
                return false;
            }
        }

        /// <summary>Subscribes, once, to the moments the editor reports back from.</summary>
        private static void EnsureHooked()
        {
            if (Hooked)
            {
                return;
            }

            // The flag is set first so the handlers are added only once, and each event is handled
            // once however many files are opened.
            Hooked = true;
            RemoteFileEditor.RemoveLeftovers();
            // The editor may raise these events off the UI thread, and OnUi moves them onto it
            // because they show dialogs.
            RemoteFileEditor.Instance.StateChanged += (_, file) => OnUi(() => StateChanged(file));
            RemoteFileEditor.Instance.ConflictDetected += (_, file) => OnUi(() => Conflict(file));
        }

        /// <summary>Says what is happening to a saved file, and asks about a failed upload.</summary>
        private static void StateChanged(RemoteEditedFile file)
        {
            switch (file.State)
            {
                case RemoteEditState.Uploading:
                    ShowNote(string.Format(CultureInfo.CurrentCulture, Properties.Resources.RemoteEdit_Uploading, file.Name));
                    break;
                case RemoteEditState.Synced:
                    ShowNote(string.Format(CultureInfo.CurrentCulture, Properties.Resources.RemoteEdit_Uploaded, file.Name, file.Connection.DisplayName));
                    break;
                case RemoteEditState.Failed:
                    // The note is cleared before the question so it does not keep claiming an
                    // upload is in progress.
                    ShowNote(null);

                    // With no stored error, the reason is empty and the message still names the
                    // file and its local path.
                    string reason = file.Error is null ? string.Empty : RemoteStorageAccess.MessageOf(file.Error, file.Connection.Kind == "s3");
                    MessageBoxResult answer = MessageBoxEx.Show(string.Format(CultureInfo.CurrentCulture, Properties.Resources.RemoteEdit_UploadFailed, file.Name, reason, file.LocalPath), Properties.Resources.RemoteEdit_UploadFailed_Title, MessageBoxButton.YesNo, MessageBoxImage.Warning);
                    if (answer == MessageBoxResult.Yes)
                    {
                        // Yes starts a new write-back without awaiting it; its outcome arrives
                        // again through StateChanged. No leaves the local copy as it is.
                        RemoteFileEditor.Instance.WriteBackIfChangedAsync(file);
                    }
                    break;
            }
        }

        /// <summary>Asks what to do when the remote file moved on while it was being edited.</summary>
        private static async void Conflict(RemoteEditedFile file)
        {
            ShowNote(null);

            RemoteConflictDialog dialog = new RemoteConflictDialog(file.Name, file.Address);
            // A choice is acted on only when the dialog returns true and carries one; otherwise
            // the conflict stays unresolved.
            if (dialog.ShowDialog() == true && dialog.Choice is RemoteConflictChoice choice)
            {
                await RemoteFileEditor.Instance.ResolveConflictAsync(file, choice);
            }
        }

        /// <summary>Puts, or clears, the note in the window's corner.</summary>
        private static void ShowNote(string text) => MainWindow.Instance?.StatusBarControl?.ShowNote(text);

        /// <summary>
        /// Runs <paramref name="action"/> on the window's thread - the editor's dialogs ask
        /// questions and must do so where the window lives.
        /// </summary>
        private static void OnUi(Action action)
        {
            System.Windows.Threading.Dispatcher dispatcher = Application.Current?.Dispatcher;
            // Without a running application the action is dropped.
            if (dispatcher is null)
            {
                return;
            }

            // Already on the UI thread, the action runs at once and synchronously.
            if (dispatcher.CheckAccess())
            {
                action();
                return;
            }

            // From another thread it is queued and the caller does not wait for it.
            dispatcher.BeginInvoke(action);
        }
    }
}
