using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using MelsaRa.DiskCommander.WinApp.Dialogs;
using MelsaRa.Shared.FileSystem;
using MelsaRa.Shared.Lib.UI.Dialogs;

namespace MelsaRa.DiskCommander.WinApp.Logic.RemoteStorage;

/// <summary>Everything that acts on the cloud archives — what the file menu commands share.</summary>
internal static class RemoteArchiveCommands
{
    /// <summary>The storage classes with their friendly names — S3's wire names only in a diagnosis.</summary>
    public static string ClassName(string storageClass, string? archiveStatus = null)
    {
        // Unknown classes fall through under their own name, so a class added by the storage still
        // shows as sent; null or empty shows as nothing.
        string name = storageClass?.ToUpperInvariant() switch
        {
            "STANDARD" => "Standard",
            "STANDARD_IA" => "Standard-IA",
            "ONEZONE_IA" => "One Zone-IA",
            "INTELLIGENT_TIERING" => "Intelligent-Tiering",
            "GLACIER_IR" => "Glacier Instant Retrieval",
            "GLACIER" => "Glacier Flexible Retrieval",
            "DEEP_ARCHIVE" => "Glacier Deep Archive",
            null or "" => string.Empty,
            _ => storageClass,
        };

        // The archive status only decorates the class name; any other status, or none, leaves the
        // name as it is.
        return (archiveStatus?.ToUpperInvariant()) switch
        {
            "ARCHIVE_ACCESS" => name + " (Archive Access)",
            "DEEP_ARCHIVE_ACCESS" => name + " (Deep Archive Access)",
            _ => name,
        };
    }

    /// <summary>Whether the nodes can be restored — archived files, or folders on a cloud storage.</summary>
    public static bool CanRestore(IEnumerable<FileObject> nodes) => nodes.Any(n => n.IsRemoteArchived || (n.IsRemote && !n.IsFile && (n.RemoteStorageConnection?.IsS3 ?? false)));

    /// <summary>Files are restored as they are; a folder unfolds to what is beneath it first.</summary>
    public static async void RequestRestore(IReadOnlyList<FileObject> nodes)
    {
        // The free edition stops here, before any node is looked at or any dialog opens.
        if (RemoteStorageAccess.BlockedInFreeEdition())
            return;

        // As an async void handler, an exception escaping it would reach the dispatcher, so every
        // failure ends in the message box below.
        try
        {
            var items = new List<RestoreItem>();

            // A file is restored as it is; a folder unfolds to what actually lies beneath it.
            var folders = nodes.Where(n => n.IsRemote && !n.IsFile).ToList();
            foreach (var node in nodes.Where(n => n.IsRemote && n.IsFile))
            {
                // A file that yields no restore item is left out silently rather than failing the
                // whole request.
                var item = node.ToRestoreItem();
                if (item is not null)
                    items.Add(item);
            }

            if (folders.Count > 0)
            {
                // The cursor in place before is kept and put back, so a wait cursor set by a
                // caller survives.
                var cursor = Mouse.OverrideCursor;
                Mouse.OverrideCursor = Cursors.Wait;
                try
                {
                    // Enumerating the cloud bucket blocks while it runs — go off the UI thread.
                    items.AddRange(await Task.Run(() => ArchivedBelow(folders)));
                }
                finally
                {
                    // Restored in finally so a failed enumeration does not leave the wait cursor
                    // up.
                    Mouse.OverrideCursor = cursor;
                }
            }

            // The folders to reload afterwards — a file's parent, or the folder itself.
            var reload = nodes.Select(n => n.IsFile ? n.Parent : n).OfType<FileObject>().Distinct();

            // An empty list is still passed on, so the user hears that nothing was archived
            // instead of seeing nothing happen.
            await OfferAsync(items, reload);
        }
        catch (Exception exception)
        {
            // Only the message is logged; the user sees the storage-aware text built from the same
            // exception.
            MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Warning("Requesting a restore failed: {0}", exception.Message);
            MessageBoxEx.Show(RemoteStorageAccess.MessageOf(exception, true), MelsaRa.DiskCommander.WinApp.Properties.Resources.RemoteRestoreDialog_Title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>The restore of one file, after a refusal of walking the archive — re-listing what its own parent lies in.</summary>
    public static async void OfferAfterRefusal(FileObject file)
    {
        try
        {
            // A file whose anchor resolves to no remote location is dropped without a message.
            if (!MelsaRa.Shared.FileSystem.RemoteConnection.TryGetLocation(file.AnchorObject, out var connection, out var relativePath))
                return;

            // The entry is fetched afresh rather than taken from the node, so the restore state
            // offered is current.
            var entry = await Task.Run(() => connection.Use(store => store.GetEntry(relativePath)));
            if (entry is not null)
                await OfferAsync([RestoreItem.Of(connection, entry)], file.Parent is { } parent ? new[] { parent } : Array.Empty<FileObject>());
        }
        catch (Exception exception)
        {
            // Failures are only logged here, with no box, since this runs after a refusal the user
            // has already seen.
            MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Warning("Offering the restore of {0} failed: {1}", file.FullPath, exception.Message);
        }
    }

    /// <summary>Everything archived anywhere below these folders — in one flat list.</summary>
    private static List<RestoreItem> ArchivedBelow(IEnumerable<FileObject> folders)
    {
        var items = new List<RestoreItem>();

        foreach (var folder in folders)
        {
            // Folders not on a remote connection are skipped, so a mixed selection still restores
            // the rest.
            if (!MelsaRa.Shared.FileSystem.RemoteConnection.TryGetLocation(folder.AnchorObject, out var connection, out var relativePath))
                continue;

            // ToList inside Use finishes the enumeration while the connection is held, rather than
            // after Use returns.
            var entries = connection.Use(store => store.Enumerate(relativePath, recurse: true).ToList());
            // Only archived entries are kept; a folder with none contributes nothing.
            items.AddRange(entries.Where(e => e.IsArchived).Select(e => RestoreItem.Of(connection, e)));
        }

        return items;
    }

    /// <summary>The consent, the request and its result — for one item or many.</summary>
    public static async Task OfferAsync(IReadOnlyList<RestoreItem> items, IEnumerable<FileObject> foldersToReload)
    {
        // Reached with nothing to restore, the user is told so and no dialog or reload happens.
        if (items.Count == 0)
        {
            MessageBoxEx.Show(MelsaRa.DiskCommander.WinApp.Properties.Resources.RemoteRestore_NothingArchived, MelsaRa.DiskCommander.WinApp.Properties.Resources.RemoteRestoreDialog_Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // One whose restore is already running needs no consent again.
        var pending = items.Where(i => i.RestoreInProgress != true).ToList();
        // When every item is already restoring, the message names the single file or counts them,
        // e.g. 1234 as "1,234" in en-US.
        if (pending.Count == 0)
        {
            MessageBoxEx.Show(items.Count == 1 ? string.Format(System.Globalization.CultureInfo.CurrentCulture, MelsaRa.DiskCommander.WinApp.Properties.Resources.RemoteRestore_RunningOne, items[0].Name)
                                               : string.Format(System.Globalization.CultureInfo.CurrentCulture, MelsaRa.DiskCommander.WinApp.Properties.Resources.RemoteRestore_RunningMany, items.Count.ToString("N0", System.Globalization.CultureInfo.CurrentCulture)),
                              MelsaRa.DiskCommander.WinApp.Properties.Resources.RemoteRestoreDialog_Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Only the pending items reach the dialog; those already running are neither shown nor
        // requested again.
        var dialog = new RemoteRestoreDialog(pending);
        var window = Application.Current?.MainWindow;
        // An owner is set only when the main window is loaded and is not the dialog itself, since
        // WPF refuses an owner that was never shown.
        if (window is not null && window.IsLoaded && !ReferenceEquals(window, dialog))
            dialog.Owner = window;
        // Cancel or close returns before any request, so nothing is sent and no folder is
        // reloaded.
        if (dialog.ShowDialog() != true)
            return;

        var tier = dialog.Tier;
        int days = dialog.Days;

        var cursor = Mouse.OverrideCursor;
        Mouse.OverrideCursor = Cursors.Wait;

        (int Started, int Running, int Restored, List<string> Failed) result = default;

        try
        {
            // The requests go one by one to the bucket — off the UI thread.
            result = await Task.Run(() => Request(pending, tier, days));
        }
        finally
        {
            // Put back before the reload and the result box, so the box is not shown under a wait
            // cursor.
            Mouse.OverrideCursor = cursor;
        }

        // Once the restore is done, the class shown aside of the name is S3's own.
        foreach (var folder in foldersToReload)
            folder.ReloadRemoteAsync();

        // The result box runs after the reloads are started, since ReloadRemoteAsync is not
        // awaited.
        ShowResult(result.Started, result.Running, result.Restored, result.Failed);
    }

    /// <summary>Asks the restore of each of the items — reloading what is already out of the archive.</summary>
    internal static (int Started, int Running, int Restored, List<string> Failed) Request(IReadOnlyList<RestoreItem> items, MelsaRa.Shared.Lib.Base.Storage.RestoreTier tier, int days)
    {
        int started = 0, running = 0, restored = 0;
        var failed = new List<string>();

        foreach (var item in items)
        {
            try
            {
                // A storage without archive operations throws here and is counted as failed for
                // that item alone; the loop goes on.
                switch (item.Connection.Use(store => (store as MelsaRa.Shared.Lib.Base.Storage.IArchiveOperations ?? throw new NotSupportedException("The storage has no archive."))
                                                     .RequestRestore(item.RelativePath, tier, item.NeedsDays ? days : null)))
                {
                    case MelsaRa.Shared.Lib.Base.Storage.RestoreRequestResult.Started: started++; break;
                    case MelsaRa.Shared.Lib.Base.Storage.RestoreRequestResult.AlreadyRunning: running++; break;
                    // Any outcome other than started or already running is counted as already
                    // restored.
                    default: restored++; break;
                }
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Warning("Restore of {0} failed: {1}", item.RelativePath, exception.Message);
                failed.Add(item.Name + ": " + RemoteStorageAccess.MessageOf(exception, true));
            }
        }

        return (started, running, restored, failed);
    }

    /// <summary>What happened to the requests — said back in one box.</summary>
    private static void ShowResult(int started, int running, int restored, List<string> failed)
    {
        // Counts use the current culture's grouping, matching the messages around them.
        string Count(int n) => n.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);

        var lines = new List<string>();
        if (started > 0)
            lines.Add(string.Format(System.Globalization.CultureInfo.CurrentCulture, MelsaRa.DiskCommander.WinApp.Properties.Resources.RemoteRestore_Started, Count(started)));
        if (running > 0)
            lines.Add(string.Format(System.Globalization.CultureInfo.CurrentCulture, MelsaRa.DiskCommander.WinApp.Properties.Resources.RemoteRestore_AlreadyRunning, Count(running)));
        if (restored > 0)
            lines.Add(string.Format(System.Globalization.CultureInfo.CurrentCulture, MelsaRa.DiskCommander.WinApp.Properties.Resources.RemoteRestore_AlreadyRestored, Count(restored)));
        if (failed.Count > 0)
            lines.Add(string.Format(System.Globalization.CultureInfo.CurrentCulture, MelsaRa.DiskCommander.WinApp.Properties.Resources.RemoteRestore_Failed, Count(failed.Count), string.Join("\r\n", failed.Take(5))));

        // The hint on how to see the restore is always added, so the box is never empty even with
        // all counts at zero.
        lines.Add(MelsaRa.DiskCommander.WinApp.Properties.Resources.RemoteRestore_HowToSee);

        // Any failure turns the whole box into a warning, even when other requests started.
        MessageBoxEx.Show(string.Join("\r\n\r\n", lines), MelsaRa.DiskCommander.WinApp.Properties.Resources.RemoteRestoreDialog_Title, MessageBoxButton.OK,
                          failed.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
    }
}
