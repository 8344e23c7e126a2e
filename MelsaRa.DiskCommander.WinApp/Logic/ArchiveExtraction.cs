/*
 * Copies entries out of archives into per-call folders under the temp directory, either to open
 * one entry with its associated program or to stage marked entries as drag sources. Each call gets
 * a fresh GUID-named folder from CreateTempFolder, which first deletes sibling folders created
 * more than KeepFor ago, so old folders are only removed when the next extraction starts.
 * Encrypted entries raise ArchiveEntryEncryptedException: Open reports that one entry, while drag
 * extraction counts them and warns once afterwards. Both public paths set a busy cursor and
 * restore the previous one in finally.
 */
using Logging = MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.FileSystem;
using MelsaRa.Shared.Lib.Base;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.DiskCommander.WinApp.Properties;
using MelsaRa.Shared.Lib.UI.Dialogs;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace MelsaRa.DiskCommander.WinApp.Logic;

/// <summary>
/// Gibt Eintraege aus Archiven kurzzeitig unter Temp frei. Die App schreibt dabei NIE
/// ins Archiv zurueck und schreibt Aenderungen am Temp-Ergebnis nicht wieder ins Archiv.
/// </summary>
internal static class ArchiveExtraction
{
    /// <summary>
    /// Age, by creation time, after which a temp folder is deleted on the next CreateTempFolder
    /// call.
    /// </summary>
    private static readonly TimeSpan KeepFor = TimeSpan.FromDays(1);
    /// <summary>
    /// The limit is 256 MiB, or 268,435,456 bytes, and is compared against the summed sizes of all
    /// dragged entries.
    /// </summary>
    private const long MaxDragSize = 256L * 1024 * 1024;

    private static string TempRoot => Path.Combine(Path.GetTempPath(), "QuareTo", "Archive");

    /// <summary>
    /// Extraction runs on a worker thread, and the method resumes on the caller's context for the
    /// cursor and message boxes. Every failure other than encryption is logged and shown as a
    /// generic error, including the case where no program opens the file.
    /// </summary>
    public static async void Open(FileObject entry)
    {
        var previousCursor = Mouse.OverrideCursor;
        Mouse.OverrideCursor = Cursors.AppStarting;
        string? target = null;
        try
        {
            // A null entry name falls back to the fixed name, so the target path is still valid.
            target = Path.Combine(CreateTempFolder(), entry.Name ?? "entry");
            await Task.Run(() => ArchiveFiles.ExtractFile(entry.AnchorObject, target));
            if (!LongPathLauncher.OpenFile(target!))
            {
                throw new IOException("No program opened " + target);
            }
        }
        catch (ArchiveEntryEncryptedException)
        {
            ShowEncrypted(entry);
        }
        catch (Exception ex)
        {
            Logging.Internals.Log?.Error($"Could not open '{entry.FullPath}' out of its archive", ex);
            MessageBoxEx.Show(
                string.Format(Resources.Content_OpenFileOrFolderInList_Error_Message, entry.FullPath),
                Resources.Content_OpenFileOrFolderInList_Error_Title,
                System.Windows.MessageBoxButton.OK,
                MessageBoxImage.Hand);
        }
        finally
        {
            Mouse.OverrideCursor = previousCursor;
        }
    }

    /// <summary>
    /// Entpackt markierte Eintraege fuer eine Drag-Quelle nach Temp und liefert die entpackten
    /// Wurzelpfade. Der Aufrufer entfernt den Ordner erst NACH Abschluss von DoDragDrop.
    /// Null, wenn die Eintraege zu gross sind oder nichts entpackbar war.
    /// </summary>
    public static List<string>? ExtractForDrag(IReadOnlyList<FileObject> entries)
    {
        // Example: two files of 200 MiB sum to 400 MiB, which is above the limit, so the user is
        // told and nothing is extracted.
        if (entries.Sum(TotalSize) > MaxDragSize)
        {
            MessageBoxEx.Show(Resources.Archive_DragTooLarge_Message, "O&O DiskCommander",
                System.Windows.MessageBoxButton.OK, MessageBoxImage.Information);
            return null;
        }
        var previousCursor = Mouse.OverrideCursor;
        Mouse.OverrideCursor = Cursors.Wait;
        var roots = new List<string>();
        var encrypted = 0;
        try
        {
            // All entries go into one new folder. Each entry's top-level path is returned as a
            // root.
            var target = CreateTempFolder();
            foreach (var entry in entries)
            {
                var entryTarget = Path.Combine(target, entry.Name ?? "entry");
                // Encrypted files are counted and skipped instead of stopping the loop. A folder
                // is still returned as a root when some of its files were encrypted.
                if (Extract(entry, entryTarget, ref encrypted))
                {
                    roots.Add(entryTarget);
                }
            }
        }
        catch (Exception ex)
        {
            Logging.Internals.Log?.Error("Could not unpack the dragged entries of an archive", ex);
            // Any other failure discards all roots, so a partial extraction is not offered for the
            // drop. The encrypted count collected so far is still reported below.
            roots.Clear();
        }
        finally
        {
            Mouse.OverrideCursor = previousCursor;
        }
        if (encrypted > 0)
        {
            MessageBoxEx.Show(
                string.Format(CultureInfo.CurrentCulture, Resources.Archive_EncryptedNotCopied_Message, encrypted),
                "O&O DiskCommander", System.Windows.MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        // An empty result becomes null, the documented signal for nothing to drag.
        return roots.Count > 0 ? roots : null;
    }

    public static void ShowEncrypted(FileObject entry) =>
        MessageBoxEx.Show(
            string.Format(CultureInfo.CurrentCulture, Resources.Archive_Encrypted_Message, entry.Name),
            "O&O DiskCommander",
            System.Windows.MessageBoxButton.OK,
            MessageBoxImage.Warning);

    /// <summary>
    /// Recurses through the loaded children and recreates the folders on disk. It returns false
    /// only for an encrypted file; other exceptions propagate to ExtractForDrag.
    /// </summary>
    private static bool Extract(FileObject entry, string target, ref int encrypted)
    {
        if (entry.IsFile)
        {
            try
            {
                ArchiveFiles.ExtractFile(entry.AnchorObject, target);
                return true;
            }
            catch (ArchiveEntryEncryptedException)
            {
                encrypted++;
                return false;
            }
        }
        Directory.CreateDirectory(target);
        // Enumerates a list copy of the children. A folder with no children yields an empty
        // directory.
        foreach (var child in entry.Children?.ToList() ?? [])
        {
            Extract(child, Path.Combine(target, child.Name ?? "entry"), ref encrypted);
        }
        return true;
    }

    /// <summary>
    /// Negative sizes count as zero, and folders sum their children recursively, so a folder with
    /// no loaded children counts as 0.
    /// </summary>
    private static long TotalSize(FileObject entry) =>
        entry.IsFile
            ? Math.Max(0, entry.Size)
            : entry.Children?.ToList().Sum(TotalSize) ?? 0;

    private static string CreateTempFolder()
    {
        // Cleanup runs before the new folder exists, so the folder about to be returned cannot be
        // removed by it.
        RemoveOldFolders();
        var target = Path.Combine(TempRoot, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(target);
        return target;
    }

    private static void RemoveOldFolders()
    {
        // Errors reading the temp root itself, either IO or access errors, end the cleanup without
        // affecting the extraction.
        try
        {
            var root = new DirectoryInfo(TempRoot);
            if (!root.Exists)
            {
                return;
            }
            foreach (var directory in root.EnumerateDirectories())
            {
                // Example: a folder created 25 hours ago is deleted, while one created 23 hours
                // ago stays.
                if (DateTime.UtcNow - directory.CreationTimeUtc > KeepFor)
                {
                    try
                    {
                        // A failure to delete one folder is ignored, so the remaining folders are
                        // still tried.
                        directory.Delete(recursive: true);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
