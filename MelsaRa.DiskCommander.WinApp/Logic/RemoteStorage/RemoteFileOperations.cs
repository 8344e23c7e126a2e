using MelsaRa.DiskCommander.WinApp.Dialogs;
using MelsaRa.DiskCommander.WinApp.Properties;
using MelsaRa.Shared.FileSystem;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Base.Storage;
using MelsaRa.Shared.Lib.UI.Dialogs;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using MelsaRa.Shared.Lib.UI.Support;
using System.Windows.Input;

namespace MelsaRa.DiskCommander.WinApp.Logic.RemoteStorage
{
    /// <summary>
    /// Performs the store operations the remote commands ask for: each one resolves the remote object, runs the
    /// matching <see cref="IFileStore"/> member off the UI thread under a progress dialog, and reloads the affected
    /// folder on success.
    /// </summary>
    /// <remarks>
    /// In the free edition every write request refuses through <see cref="RemoteStorageAccess.BlockedInFreeEdition"/>.
    /// </remarks>
    internal static class RemoteFileOperations
    {
        /// <summary>
        /// Opens the new-folder dialog seeded with <paramref name="parent"/>'s path, then creates the chosen folder in
        /// the remote store.
        /// </summary>
        /// <param name="parent">FileObject that receives the new folder</param>
        /// <param name="changeIntoCreatedFolder">If true, the browser reselects the created folder once its parent has reloaded</param>
        /// <param name="select">Selection callback for the browser of the originating view</param>
        public static async void NewFolder(FileObject parent, bool changeIntoCreatedFolder, Action<FileObject> select)
        {
            if (RemoteStorageAccess.BlockedInFreeEdition())
            {
                return;
            }

            if (!TryLocate(parent, out RemoteConnection? connection, out string relativePath))
            {
                return;
            }

            NewFolderDialog dialog = new(parent.FullPath, changeIntoCreatedFolder);
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            string name = Path.GetFileName(dialog.NewFolderPath);
            string target = Combine(relativePath, name);
            bool created = await RunAsync(name, Resources.NewFolderDialog_Error_Title, () =>
            {
                connection!.Use(store =>
                {
                    // The store is asked for both a file and a folder of that name, since either
                    // blocks the new folder; the thrown IOException text is shown to the user as
                    // it stands.
                    if (store.GetEntry(target) != null || store.DirectoryExists(target))
                    {
                        throw new IOException(string.Format(System.Globalization.CultureInfo.CurrentCulture, Resources.RemoteOps_Exists, name));
                    }

                    // Stores with their own folder operations create the folder through them; the
                    // rest fall back to the plain directory call.
                    if (store is IFolderOperations folders)
                    {
                        folders.CreateFolder(target);
                    }
                    else
                    {
                        store.CreateDirectory(target);
                    }

                    return true;
                });
            });

            // The parent is reloaded even after a failed create, so the view matches the store
            // either way.
            await parent.ReloadRemoteAsync();
            if (created && dialog.ChangeIntoCreatedFolder)
            {
                // The created folder is looked up by exact name in the reloaded children; if the
                // reload did not list it, nothing is selected.
                FileObject? createdFolder = parent.Children?.FirstOrDefault(c => c.Name == name);
                if (createdFolder != null)
                {
                    select?.Invoke(createdFolder);
                }
            }
        }

        /// <summary>
        /// Renames <paramref name="node"/> in its remote folder to <paramref name="newName"/>.
        /// </summary>
        /// <param name="node">Remote file or folder to rename</param>
        /// <param name="newName">Entered name</param>
        public static async void Rename(FileObject node, string newName)
        {
            if (RemoteStorageAccess.BlockedInFreeEdition())
            {
                return;
            }

            // A remote connection is the root of its store and cannot be renamed through the
            // store.
            if (node.IsRemoteConnection || !TryLocate(node, out RemoteConnection? connection, out string relativePath))
            {
                return;
            }

            // Only trailing spaces are removed, and a name that is then empty or unchanged is
            // dropped without a message.
            newName = newName.TrimEnd(' ');
            if (newName.Length == 0 || newName == node.Name)
            {
                return;
            }

            if (!ValidPaths.IsValidDirectoryName(newName))
            {
                MessageBoxEx.Show(string.Format(System.Globalization.CultureInfo.CurrentCulture,
                                                Resources.RenameDialog_Folder_Info, ValidPaths.ForbiddenCharacters),
                                  Resources.RenameDialog_Error_Title, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Changing a file's extension asks first; anything other than Yes cancels the rename.
            if (node.IsFile
                && !string.Equals(node.Extension, Path.GetExtension(newName), StringComparison.OrdinalIgnoreCase)
                && MessageBoxEx.Show(Resources.RenameDialog_ExtensionChanged_Text, Resources.RenameDialog_ExtensionChanged_Title,
                                     MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }

            // The new name stays in the same folder; a path at the store root has an empty folder
            // part, which Combine skips.
            string folder = Path.GetDirectoryName(relativePath) ?? string.Empty;
            string target = Combine(folder, newName);
            // Moving a folder relinks each object of it first, which takes minutes for a folder with many
            // objects, but the store can report it.
            bool showProgress = !node.IsFile && connection!.Kind == "s3";

            await RunWithProgressAsync(node.Name ?? string.Empty, Resources.RenameDialog_Error_Title, showProgress, (progress, token) =>
            {
                connection!.Use(store =>
                {
                    RenameIn(store, node.IsFile, relativePath, target, progress, token);
                    return true;
                });
                // The editor learns the new path only after the store rename succeeded.
                RemoteFileEditor.Instance.Renamed(connection!, relativePath, target);
            });

            // Only the parent is reloaded, since the renamed object keeps its folder.
            FileObject? parent = node.Parent;
            if (parent != null)
            {
                await parent.ReloadRemoteAsync();
            }
        }

        /// <summary>
        /// Runs the rename against an opened remote store: relinks the object itself, or a folder with all of its
        /// contents. Fails if the target already exists; a rename that only changes the case is checked against
        /// the exact names in the folder.
        /// </summary>
        /// <param name="store">Store the connection is bound to</param>
        /// <param name="isFile">True to relink a file, false to relink a folder with all of its contents</param>
        /// <param name="relativePath">Relative path of the renamed object</param>
        /// <param name="target">Relative path of the new name</param>
        /// <param name="progress">Callback reporting the bytes found and moved so far, or null</param>
        /// <param name="token">Cancellation token</param>
        internal static void RenameIn(IFileStore store, bool isFile, string relativePath, string target, FileStoreProgress? progress, CancellationToken token)
        {
            // A rename that only changes the case matches its own entry in a case-insensitive
            // lookup, so the folder listing is compared ordinally instead; otherwise renaming
            // "a.txt" to "A.txt" would always report the target as existing. Listed paths may use
            // '/' and a trailing separator, which are normalized before the comparison.
            if (string.Equals(target, relativePath, StringComparison.OrdinalIgnoreCase)
                ? store.Enumerate(Path.GetDirectoryName(target) ?? string.Empty, false, token).Any(e => string.Equals(e.RelativePath.Replace('/', '\\').TrimEnd('\\'), target, StringComparison.Ordinal))
                : store.GetEntry(target, token) != null || store.DirectoryExists(target, token))
            {
                throw new IOException(string.Format(System.Globalization.CultureInfo.CurrentCulture, Resources.RemoteOps_Exists, Path.GetFileName(target)));
            }

            // Files are moved as a single object; folders go through the store's folder operation
            // when it has one, which can report progress and be cancelled.
            if (isFile)
            {
                store.Move(relativePath, target, token);
            }
            else if (store is IFolderOperations folders)
            {
                folders.MoveFolder(relativePath, target, progress, token);
            }
            else
            {
                store.Move(relativePath, target, token);
            }
        }

        /// <summary>
        /// Deletes the selected remote elements, after a confirmation that states the permanence and the minimum
        /// storage durations of the remote stores involved, and reloads the folders they were taken from.
        /// </summary>
        /// <param name="nodes">Remote files and folders to delete (remote connections and non remote objects are ignored)</param>
        public static async void Delete(IReadOnlyList<FileObject> nodes)
        {
            if (RemoteStorageAccess.BlockedInFreeEdition())
            {
                return;
            }

            // Remote connections themselves are never deleted here, only objects inside them.
            List<FileObject> targets = nodes.Where(n => n.IsRemote && !n.IsRemoteConnection).ToList();
            if (targets.Count == 0)
            {
                return;
            }

            string message = targets.Count == 1
                ? string.Format(System.Globalization.CultureInfo.CurrentCulture, Resources.RemoteOps_Delete_One, targets[0].Name)
                : string.Format(System.Globalization.CultureInfo.CurrentCulture, Resources.RemoteOps_Delete_Many, targets.Count);

            // Only files carry a minimum storage period here; folders count as 0, and
            // DefaultIfEmpty keeps Max from throwing when only folders are selected. The warning
            // names the longest period, e.g. files with 30 and 90 days give 90.
            int longestRetention = targets.Where(n => n.IsFile).Select(n => n.RemoteMinimumStorageDays).DefaultIfEmpty(0).Max();
            if (longestRetention > 0)
            {
                message += "\r\n\r\n" + string.Format(System.Globalization.CultureInfo.CurrentCulture, Resources.RemoteOps_Delete_MinimumDuration, longestRetention);
            }

            if (MessageBoxEx.Show(message, Resources.DeletePermanently_Msg_Title, MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }

            // A single file is deleted without a progress dialog; several elements or a folder show one.
            bool showProgress = targets.Count > 1 || targets.Any(n => !n.IsFile);

            // Elements are deleted one after another, each under its own run; the first
            // cancellation or failure stops the rest, but the folders are still reloaded below.
            foreach (FileObject node in targets)
            {
                if (!TryLocate(node, out RemoteConnection? connection, out string relativePath))
                {
                    continue;
                }

                // The editor is told of the deletion only after the store call returned, so a
                // failed delete leaves open remote files tracked.
                bool ok = await RunWithProgressAsync(node.Name ?? string.Empty, Resources.DeleteElements_Msg_Title, showProgress, (progress, token) =>
                {
                    connection!.Use(store =>
                    {
                        if (node.IsFile)
                        {
                            store.DeleteFile(relativePath, token);
                        }
                        else if (store is IFolderOperations folders)
                        {
                            folders.DeleteFolder(relativePath, progress, token);
                        }
                        else
                        {
                            store.DeleteDirectory(relativePath, true, token);
                        }

                        return true;
                    });
                    RemoteFileEditor.Instance.Deleted(connection!, relativePath);
                });
                if (!ok)
                {
                    break; // cancelled, or the failure was already reported
                }
            }

            // Several selected elements usually share a parent, so each folder is reloaded once.
            foreach (FileObject folder in targets.Select(n => n.Parent).OfType<FileObject>().Distinct())
            {
                await folder.ReloadRemoteAsync();
            }
        }

        /// <summary>
        /// Resolves <paramref name="node"/> to its connection and path inside it.
        /// </summary>
        /// <param name="node">FileObject to locate</param>
        /// <param name="connection">Connection to its store on success</param>
        /// <param name="relativePath">Path inside the connection on success</param>
        /// <returns>True if the node is a remote file, folder or the remote root</returns>
        private static bool TryLocate(FileObject node, out RemoteConnection? connection, out string relativePath)
        {
            connection = null;
            relativePath = string.Empty;
            // The outputs are reset first so that a non-remote node still leaves them defined when
            // the location lookup is skipped.
            return node.IsRemote && RemoteConnection.TryGetLocation(node.AnchorObject, out connection, out relativePath);
        }

        /// <summary>
        /// Joins two parts of a relative path, skipping an empty part.
        /// </summary>
        /// <param name="folder">Folder part</param>
        /// <param name="name">Name part</param>
        /// <returns>Combined path</returns>
        private static string Combine(string folder, string name)
        {
            // Relative paths here use backslashes; an empty folder part yields the bare name, e.g.
            // ("", "a") gives "a" and ("x", "a") gives "x\a".
            return folder.Length == 0 ? name : folder + "\\" + name;
        }

        /// <summary>
        /// Runs a remote operation off the UI thread without a progress dialog under the busy cursor, reports a failure, and refreshes the UI afterwards.
        /// </summary>
        /// <param name="name">Name of the handled file or folder for the error message</param>
        /// <param name="title">Window title for the error box</param>
        /// <param name="work">Operation to run in the worker</param>
        /// <returns>True if <paramref name="work"/> completed; false if it failed (the message was already shown)</returns>
        private static Task<bool> RunAsync(string name, string title, Action work)
        {
            // Runs without a dialog, so the work ignores the progress callback and token.
            return RunWithProgressAsync(name, title, false, (_, _) => work());
        }

        /// <summary>
        /// Runs a remote operation off the UI thread under a cancellable progress dialog, reports a failure (a cancellation stays silent),
        /// and refreshes the UI afterwards.
        /// </summary>
        /// <param name="name">Name of the handled file or folder for the progress dialog</param>
        /// <param name="title">Window title for the progress dialog and the error box</param>
        /// <param name="showProgress">Shows the progress dialog only if true; otherwise runs silently under the busy cursor</param>
        /// <param name="work">Operation to run in the worker, given a progress callback and the cancellation token</param>
        /// <returns>True if <paramref name="work"/> completed; false if it was cancelled or failed (the message was already shown)</returns>
        private static async Task<bool> RunWithProgressAsync(string name, string title, bool showProgress, Action<FileStoreProgress?, CancellationToken> work)
        {
            using CancellationTokenSource cancellation = new();
            ProgressDialog? dialog = null;
            if (showProgress)
            {
                Window? owner = Application.Current?.MainWindow;
                dialog = new ProgressDialog(title, cancellation);
                // A main window that has not loaded yet cannot own the dialog, so it then opens
                // without an owner.
                if (owner != null && owner.IsLoaded)
                {
                    dialog.Owner = owner;
                }
                dialog.UseHeadlines(title, title, Resources.RemoteOps_Cancelled);
                dialog.SetCurrentFile(name, 0);
                dialog.Show();
            }

            IProgress<(long Done, long Total)> progress = new Progress<(long Done, long Total)>(p => dialog?.UpdateProgress(new ProgressDialog.ProgressState
                                                                                                                            {
                                                                                                                                State = ProgressDialog.ProgressState.StateType.Running,
                                                                                                                                CurrentValue = p.Done,
                                                                                                                                MaxValue = Math.Max(1, p.Total),
                                                                                                                                BytesDone = p.Done,
                                                                                                                                BytesTotal = p.Total
                                                                                                                            }));
            // The callback reports through Progress, which posts to the context it was created on
            // (the UI thread here), so the worker never touches the dialog directly. Returning
            // false tells the store to stop.
            FileStoreProgress report = (done, total) =>
            {
                progress.Report((done, total));
                return !cancellation.IsCancellationRequested;
            };

            // The previous override cursor is restored in finally, so nested or failing runs leave
            // the cursor as they found it.
            Cursor cursor = Mouse.OverrideCursor;
            Mouse.OverrideCursor = Cursors.AppStarting;
            try
            {
                // Cancellation reaches the work both through the token and through the progress
                // callback returning false once the dialog's source is cancelled.
                await Task.Run(() => work(report, cancellation.Token));
                Finish(dialog, ProgressDialog.ProgressState.StateType.Finished);
                return true;
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
                Finish(dialog, ProgressDialog.ProgressState.StateType.Cancelled);
                return false;
            }
            catch (Exception ex)
            {
                Finish(dialog, ProgressDialog.ProgressState.StateType.Failed);
                Internals.Log?.Warning("{0} of {1} failed: {2}", title, name, ex.Message);
                // A plain I/O exception carries a message meant for the user (such as an already existing
                // target), which is shown as it is.
                MessageBoxEx.Show(ex.GetType() == typeof(IOException)
                                      ? ex.Message
                                      : string.Format(System.Globalization.CultureInfo.CurrentCulture, Resources.RemoteOps_Failed, name, RemoteStorageAccess.MessageOf(ex)),
                                  title, MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            finally
            {
                Mouse.OverrideCursor = cursor;
            }
        }

        /// <summary>
        /// Marks <paramref name="dialog"/>'s progress as done and closes it.
        /// </summary>
        /// <param name="dialog">Progress dialog to close, or null</param>
        /// <param name="state">Final state</param>
        private static void Finish(ProgressDialog? dialog, ProgressDialog.ProgressState.StateType state)
        {
            if (dialog == null)
            {
                return;
            }

            // The final state is set before closing so the dialog shows how the run ended.
            dialog.UpdateProgress(new ProgressDialog.ProgressState { State = state });
            dialog.Close();
        }
    }
}
