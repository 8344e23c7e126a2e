using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using MelsaRa.DiskCommander.WinApp.Dialogs;
using MelsaRa.Shared.FileSystem;
using MelsaRa.Shared.Lib.Base.Storage;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.UI.Dialogs;
using R = MelsaRa.DiskCommander.WinApp.Properties.Resources;

namespace MelsaRa.DiskCommander.WinApp.Logic.RemoteStorage;

/// <summary>
/// Browser-side entry points of one-way transfers across remote connections: copying and moving an
/// entry of a remote connection onto any other location. Each builds the source and target locations,
/// moves the data with RemoteTransfer on a progress dialog and reloads the folders afterwards; a source
/// that turns out archived is collected and handed to the restore dialog.
/// </summary>
internal static class RemoteTransferCommands
{
    /// <summary>
    /// Whether the operation is a one-way transfer: either the target is remote, or at least one of the
    /// sources is.
    /// </summary>
    public static bool Concerns(IEnumerable<FileObject> sources, FileObject target)
    {
        // A local target still concerns one-way transfers when any source is remote.
        if (!target.IsRemote)
        {
            return sources.Any(s => s.IsRemote);
        }

        return true;
    }

    /// <summary>
    /// Copies (or, when <paramref name="move"/> is set, moves) the given sources onto the target.
    /// </summary>
    public static void Transfer(IReadOnlyList<FileObject> sources, FileObject target, bool move)
    {
        if (RemoteStorageAccess.BlockedInFreeEdition())
        {
            return;
        }

        // A single unsupported source refuses the whole batch before anything is copied.
        if (sources.Any(s => !s.IsRemote && !s.IsNativeNode))
        {
            // Only remote entries and native nodes can be transferred.
            MessageBoxEx.Show(R.RemoteTransfer_UnsupportedSource, R.RemoteTransfer_Title,
                MessageBoxButton.OK, MessageBoxImage.Information, false);
            return;
        }

        List<TransferSource> sourceItems = [];
        foreach (FileObject source in sources)
        {
            // Remote connections and the remote storages node never reach the worker.
            if (!source.IsRemoteConnection && !source.IsRemoteStorages)
            {
                TransferLocation? location = Locate(source);
                if (location != null)
                {
                    sourceItems.Add(new TransferSource(location, !source.IsFile));
                }
            }
        }

        // The parents of the remote sources are kept so they can be reloaded after a move and
        // passed on to the restore offer; duplicates are removed there.
        Run(sourceItems, target, move,
            [.. sources.Where(s => s.IsRemote).Select(s => s.Parent).OfType<FileObject>()]);
    }

    /// <summary>
    /// Copies rows dropped on a Remote Storages file panel from the local file system into the target
    /// connection - always a copy: a local entry cannot be moved into a remote connection.
    /// </summary>
    public static void Upload(IReadOnlyList<string> paths, FileObject target)
    {
        if (RemoteStorageAccess.BlockedInFreeEdition())
        {
            return;
        }

        // Paths that no longer exist are dropped silently; when none are left, Run returns without
        // showing a dialog.
        Run(paths
            .Where(p => File.Exists(p) || Directory.Exists(p))
            .Select(p => new TransferSource(new TransferLocation(p, null), Directory.Exists(p)))
            .ToList(), target, move: false, remoteSourceFolders: []);
    }

    /// <summary>
    /// The transferable location a browser node stands for: a remote entry by its connection and path,
    /// a local entry by its full path; everything else has none.
    /// </summary>
    private static TransferLocation? Locate(FileObject node)
    {
        if (node.IsRemote)
        {
            // A remote node whose connection or path cannot be resolved has no location, so it is
            // dropped from the sources, or ends the run when it is the target.
            return RemoteConnection.TryGetLocation(node.AnchorObject, out RemoteConnection? connection, out string path)
                ? new TransferLocation(path, connection!) : null;
        }

        // A local node without a full path, such as a virtual node, cannot be transferred.
        return string.IsNullOrEmpty(node.FullPath) ? null : new TransferLocation(node.FullPath, null);
    }

    /// <summary>
    /// Async void because it is started from UI commands; every failure of the transfer itself is
    /// caught below, but the reloads and the restore offer after the try block are not.
    /// </summary>
    private static async void Run(List<TransferSource> sources, FileObject targetNode, bool move,
        List<FileObject> remoteSourceFolders)
    {
        // Nothing to do when every source was filtered out or the target cannot be located.
        if (sources.Count == 0 || Locate(targetNode) is not { } target)
        {
            return;
        }

        // Moving entries into the folder that already holds them would change nothing, so no
        // dialog is shown.
        if (move && sources.All(s => RemoteTransfer.IsAlreadyIn(s, target)))
        {
            return;
        }

        using CancellationTokenSource cancellation = new();

        // The main window only becomes the owner once it is loaded; setting an owner that has not
        // been shown yet would throw.
        Window? owner = Application.Current?.MainWindow;
        ProgressDialog dialog = new(move ? R.RemoteTransfer_Moving : R.RemoteTransfer_Copying,
            cancellation);

        if (owner != null && owner.IsLoaded)
        {
            dialog.Owner = owner;
        }

        dialog.UseHeadlines(move ? R.RemoteTransfer_Moving : R.RemoteTransfer_Copying,
            move ? R.RemoteTransfer_Moved : R.RemoteTransfer_Copied, R.RemoteOps_Cancelled);
        dialog.SetText(target.ToString());
        dialog.Show();

        // Progress<T> captures the UI context here, so the reports from the worker are raised on
        // the UI thread. MaxValue is at least 1, so a transfer of only empty files or folders
        // gives no zero range.
        Progress<TransferProgress> progress = new(p => dialog.UpdateProgress(
            new ProgressDialog.ProgressState
            {
                State = ProgressDialog.ProgressState.StateType.Running,
                CurrentValue = p.BytesDone,
                MaxValue = Math.Max(1, p.BytesTotal),
                BytesDone = p.BytesDone,
                BytesTotal = p.BytesTotal,
                TotalFiles = p.FilesTotal,
                ProcessedFiles = p.FilesDone,
                CurrentFileName = p.CurrentFile
            }));

        // Once "apply to all" is ticked, forAll holds the choice and later conflicts return it
        // without asking.
        TransferConflictChoice? forAll = null;
        ArchivedState archived = new();
        // The same list the worker fills through OnArchived; it is only read after the awaited run
        // has finished.
        List<RestoreItem> toRestore = archived.Items;
        // Only an archived error on a remote source goes to OnArchived; a local source has no
        // connection to restore from, so it is asked about like any other failure.
        RemoteTransfer transfer = new(
            existing => forAll ?? OnUi(() => AskConflict(existing, out forAll)),
            (source, ex) => ex is FileStoreArchivedException && source.Connection is { } connection
                ? OnArchived(connection, source, archived)
                : OnUi(() => AskError(source, ex)),
            progress);

        TransferResult? result = null;
        // The cursor is saved and put back in finally, so it is restored even when the transfer
        // throws.
        Cursor cursor = Mouse.OverrideCursor;
        Mouse.OverrideCursor = Cursors.AppStarting;
        try
        {
            // The worker runs off the UI thread; its dialog callbacks come back through OnUi.
            result = await Task.Run(() => transfer.Run(sources, target, move, cancellation.Token));
            dialog.UpdateProgress(new ProgressDialog.ProgressState
            {
                State = result.Cancelled
                    ? ProgressDialog.ProgressState.StateType.Cancelled
                    : result.Failed > 0
                        ? ProgressDialog.ProgressState.StateType.Failed
                        : ProgressDialog.ProgressState.StateType.Finished
            });
        }
        catch (TransferIntoItselfException ex)
        {
            dialog.UpdateProgress(new ProgressDialog.ProgressState
            {
                State = ProgressDialog.ProgressState.StateType.Failed
            });
            MessageBoxEx.Show(string.Format(System.Globalization.CultureInfo.CurrentCulture,
                R.RemoteTransfer_IntoItself, ex.FolderName), R.RemoteTransfer_Title,
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            dialog.UpdateProgress(new ProgressDialog.ProgressState
            {
                State = ProgressDialog.ProgressState.StateType.Failed
            });
            Internals.Log?.Warning("Transfer to {0} failed: {1}", target, ex.Message);
            MessageBoxEx.Show(string.Format(System.Globalization.CultureInfo.CurrentCulture,
                R.RemoteOps_Failed, target.Name, RemoteStorageAccess.MessageOf(ex)),
                R.RemoteTransfer_Title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            Mouse.OverrideCursor = cursor;
        }

        // The dialog stays open after a cancel, a failure or an exception, so its final state can
        // still be read; it only closes on a clean finish.
        if (result is { Cancelled: false, Failed: 0 })
        {
            dialog.Close();
        }

        // The target is reloaded even after a failure or cancel, because part of the data may
        // already have been written.
        if (targetNode.IsRemote)
        {
            await targetNode.ReloadRemoteAsync();
        }
        else
        {
            await targetNode.ReadFolderAgainAsync();
        }

        // A move removes the sources - reload each remote source folder.
        if (move)
        {
            // Sources that share a parent would otherwise reload the same folder more than once.
            foreach (FileObject folder in remoteSourceFolders.Distinct())
            {
                await folder.ReloadRemoteAsync();
            }
        }

        // Archived sources were skipped by the transfer; they are offered for restore only after
        // the folders have been reloaded.
        if (toRestore.Count > 0)
        {
            await RemoteArchiveCommands.OfferAsync(toRestore, remoteSourceFolders.Distinct());
        }
    }

    /// <summary>
    /// Asks what to do about an entry the target folder already holds: replace, keep both or skip, with
    /// an "apply to all" flag read from the dialog's check box when one of those is chosen.
    /// </summary>
    private static TransferConflictChoice AskConflict(TransferLocation existing,
        out TransferConflictChoice? forAll)
    {
        MessageBoxEx.MessageBoxButtonOverride buttons = new()
        {
            Button1 = R.Restore_Conflict_Replace,
            Button2 = R.Restore_Conflict_KeepBoth,
            Button3 = R.Restore_Conflict_Skip,
            Button4 = R.Restore_Conflict_Cancel,
            DefaultButton = MessageBoxEx.MessageBoxButtonOverride.Button.Button2,
            CancelButton = MessageBoxEx.MessageBoxButtonOverride.Button.Button4,
            CheckBoxText = R.RemoteTransfer_ApplyToAll
        };

        (MessageBoxResult result, bool checkBoxChecked) = MessageBoxEx.Show(
            string.Format(System.Globalization.CultureInfo.CurrentCulture,
                R.RemoteTransfer_Exists, existing.Name, existing.ToString()),
            R.RemoteTransfer_Title, buttons, MessageBoxImage.Question, true);

        // Closing the box or any button beyond the third ends the whole transfer.
        TransferConflictChoice choice = MessageBoxEx.TranslateMessageBoxResult(result) switch
        {
            MessageBoxEx.MessageBoxButtonOverride.Button.Button1 => TransferConflictChoice.Replace,
            MessageBoxEx.MessageBoxButtonOverride.Button.Button2 => TransferConflictChoice.KeepBoth,
            MessageBoxEx.MessageBoxButtonOverride.Button.Button3 => TransferConflictChoice.Skip,
            _ => TransferConflictChoice.Cancel
        };

        // A cancel is never remembered, so a later conflict after a cancelled one would ask again;
        // only Replace, KeepBoth or Skip carry over.
        forAll = checkBoxChecked && choice != TransferConflictChoice.Cancel ? choice : null;
        return choice;
    }

    /// <summary>
    /// Asks how to go on with a source that failed: retry it, skip it or cancel the transfer; an
    /// archived source is collected separately instead of being asked about here. Asked again for each
    /// failed source.
    /// </summary>
    private static TransferErrorChoice AskError(TransferLocation source, Exception ex)
    {
        MessageBoxEx.MessageBoxButtonOverride buttons = new()
        {
            Button1 = R.RemoteTransfer_Retry,
            Button2 = R.Restore_Conflict_Skip,
            Button3 = R.Restore_Conflict_Cancel,
            DefaultButton = MessageBoxEx.MessageBoxButtonOverride.Button.Button1,
            CancelButton = MessageBoxEx.MessageBoxButtonOverride.Button.Button3
        };

        // A missing source is reported as gone; anything else by its storage message.
        string description = ex is FileNotFoundException
            ? R.RemoteEdit_FileGone
            : RemoteStorageAccess.MessageOf(ex);

        MessageBoxResult result = MessageBoxEx.Show(
            string.Format(System.Globalization.CultureInfo.CurrentCulture,
                R.RemoteTransfer_FileFailed, source.Name, description),
            R.RemoteTransfer_Title, buttons, MessageBoxImage.Warning).Item1;

        // Anything other than Retry or Skip, including closing the box, cancels the transfer.
        return MessageBoxEx.TranslateMessageBoxResult(result) switch
        {
            MessageBoxEx.MessageBoxButtonOverride.Button.Button1 => TransferErrorChoice.Retry,
            MessageBoxEx.MessageBoxButtonOverride.Button.Button2 => TransferErrorChoice.Skip,
            _ => TransferErrorChoice.Cancel
        };
    }

    /// <summary>
    /// Routes a dialog question asked on the worker thread to the user interface thread.
    /// </summary>
    private static T OnUi<T>(Func<T> ask)
        => Application.Current.Dispatcher.CheckAccess() ? ask() : Application.Current.Dispatcher.Invoke(ask);

    /// <summary>
    /// Handles a source that turned out archived: collects it - with its main properties read from the
    /// server - for the restore dialog unless asked or told otherwise.
    /// </summary>
    private static TransferErrorChoice OnArchived(RemoteConnection connection, TransferLocation source,
        ArchivedState state)
    {
        // An entry that can no longer be read still gets a restore request from its main properties.
        FileStoreEntry? entry = null;
        // Only I/O, access and HTTP failures fall back to the path and name below; any other
        // exception reaches the worker.
        try
        {
            entry = connection.Use(store => store.GetEntry(source.Path));
        }
        catch (Exception ex) when (ex is IOException ||
            ex is UnauthorizedAccessException || ex is HttpRequestException)
        {
        }

        // Without the server entry the item has size 0 and no storage class or status, for example
        // 0 bytes with null class and null status.
        RestoreItem item = entry != null
            ? RestoreItem.Of(connection, entry)
            : new RestoreItem(connection, source.Path, source.Name, 0, null, null, null);

        // ForAll is read and written without a lock; this relies on the worker asking about one
        // source at a time.
        ArchivedChoice choice = state.ForAll ?? OnUi(() =>
        {
            ArchivedChoice answer = AskArchived(item, out bool forAll);
            if (forAll)
            {
                state.ForAll = answer;
            }

            return answer;
        });

        switch (choice)
        {
            case ArchivedChoice.Restore:
                // Items is locked because the worker adds to it while the runner holds a reference
                // to it.
                lock (state.Items)
                {
                    state.Items.Add(item);
                }

                // A restore request does not retry the transfer; the source is skipped now and
                // restored later through the restore dialog.
                return TransferErrorChoice.Skip;

            case ArchivedChoice.Skip:
                return TransferErrorChoice.Skip;

            default:
                return TransferErrorChoice.Cancel;
        }
    }

    /// <summary>
    /// Asks what to do about a source an archive holds: request a restore, skip it or cancel the
    /// transfer, optionally for the remaining ones as well.
    /// </summary>
    private static ArchivedChoice AskArchived(RestoreItem item, out bool forAll)
    {
        MessageBoxEx.MessageBoxButtonOverride buttons = new()
        {
            Button1 = R.RemoteArchive_RequestRestore,
            Button2 = R.Restore_Conflict_Skip,
            Button3 = R.Restore_Conflict_Cancel,
            DefaultButton = MessageBoxEx.MessageBoxButtonOverride.Button.Button2,
            CancelButton = MessageBoxEx.MessageBoxButtonOverride.Button.Button3,
            CheckBoxText = R.RemoteTransfer_ApplyToAll
        };

        // When no class name can be derived, the message falls back to the literal "S3".
        string className = RemoteArchiveCommands.ClassName(item.StorageClass, item.ArchiveStatus);
        (MessageBoxResult result, bool checkBoxChecked) = MessageBoxEx.Show(
            string.Format(System.Globalization.CultureInfo.CurrentCulture, R.RemoteTransfer_Archived,
                item.Name, className.Length == 0 ? "S3" : className),
            R.RemoteTransfer_Title, buttons, MessageBoxImage.Warning, true);

        // Closing the box cancels, in line with the third button being the cancel button.
        ArchivedChoice choice = MessageBoxEx.TranslateMessageBoxResult(result) switch
        {
            MessageBoxEx.MessageBoxButtonOverride.Button.Button1 => ArchivedChoice.Restore,
            MessageBoxEx.MessageBoxButtonOverride.Button.Button2 => ArchivedChoice.Skip,
            _ => ArchivedChoice.Cancel
        };

        // A cancel is never carried over to the remaining archived sources.
        forAll = checkBoxChecked && choice != ArchivedChoice.Cancel;
        return choice;
    }

    private enum ArchivedChoice
    {
        Restore,
        Skip,
        Cancel
    }

    /// <summary>
    /// Interaction state one transfer shares across its worker thread: the choice to apply to every
    /// remaining archived source, and the restore requests it has collected until they can be offered.
    /// </summary>
    private sealed class ArchivedState
    {
        /// <summary>
        /// The choice carried over from "apply to all", and <c>null</c> while each source is still
        /// asked about.
        /// </summary>
        public ArchivedChoice? ForAll { get; set; }

        /// <summary>
        /// The sources collected as archived; added by the worker only - the runner reads them once the
        /// transfer has ended there.
        /// </summary>
        public List<RestoreItem> Items { get; } = [];
    }
}
