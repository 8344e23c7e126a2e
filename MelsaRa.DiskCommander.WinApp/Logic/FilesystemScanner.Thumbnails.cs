using Logging = MelsaRa.Shared.Lib.Base.Logging;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MelsaRa.DiskCommander.LibEngine.DataStructures;
using MelsaRa.DiskCommander.WinApp.Helpers;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.DiskCommander.WinApp.Logic;

/// <summary>
/// Remembers the thumbnails of the pictures a remembered drive backed up - instead of only
/// knowing that photos were there, the file info stage shows them again and a search for
/// pictures can show its results as thumbnails long after the drive itself is gone. Each
/// remembered drive keeps them in their own file next to the catalog, so "Forget" takes care
/// of them as well.
/// </summary>
/// <remarks>
/// One SQLite table keyed by the picture's path on the volume, with its size and modification
/// time kept alongside: a thumbnail whose picture changed is rebuilt next time around
/// and one whose picture is gone is removed, while a thumbnail whose picture merely sits in an
/// archive neither.
/// </remarks>
internal static class RememberedThumbnails
{
    /// <summary>The edge of the stored thumbnail - the biggest one DataGrid shows.</summary>
    private const int StoredEdge = 256;

    /// <summary>Roughly what one stored thumbnail takes - a JPEG with no alpha channel.</summary>
    public const long BytesPerPictureEstimate = 30720;

    /// <summary>
    /// Where the thumbnails of this drive are kept: next to its catalog, with the extension
    /// .thumbnails.
    /// </summary>
    public static string StorePathOf(RememberedDrive drive)
    {
        return drive.CatalogPath.Length == 0
            ? string.Empty
            : Path.ChangeExtension(drive.CatalogPath, ".thumbnails");
    }

    /// <summary>True once thumbnails were stored for this drive.</summary>
    public static bool HasStore(RememberedDrive drive)
    {
        var Path = StorePathOf(drive);
        return !string.IsNullOrEmpty(Path) && File.Exists(Path);
    }

    /// <summary>The pictures a volume knows - the ones that are not in an archive.</summary>
    public static List<FileObject> PicturesOf(FileObject volume)
    {
        return volume.AnalysedFiles().Where(F => ThumbnailHelper.IsImageFile(F.FullName)).ToList();
    }

    /// <summary>
    /// Generates the thumbnails the store is still missing - one per picture not already kept,
    /// and the ones of pictures that changed or are gone are rebuilt or removed. A thumbnail
    /// takes a COM call each, so the work runs on its own thread and the count of processed
    /// pictures is what the stage's progress pane shows.
    /// </summary>
    /// <returns>The number of kept thumbnails, or -1 when storing the thumbnails failed.</returns>
    public static Task<int> BuildAsync(FileObject volume, RememberedDrive drive, IProgress<(int Done, int Total, string File)> progress, CancellationToken cancel)
    {
        var Done = new TaskCompletionSource<int>();
        var Pictures = PicturesOf(volume);
        var Store = StorePathOf(drive);
        var Worker = new Thread(() =>
        {
            try
            {
                Done.SetResult(Build(Pictures, Store, progress, cancel));
            }
            catch (Exception Failed)
            {
                Logging.Internals.Log?.Error($"Storing the thumbnails of {volume.FullName} in '{Store}' failed", Failed);
                Done.SetResult(-1);
            }
        }) { IsBackground = true, Name = "RememberedThumbnails" };
        Worker.SetApartmentState(ApartmentState.STA);
        Worker.Start();
        return Done.Task;
    }

    /// <summary>
    /// Runs on the STA worker thread. Returns the number of rows in the store once done, counting
    /// thumbnails kept from earlier runs, or -1 when the drive has no catalog path.
    /// </summary>
    private static int Build(List<FileObject> Pictures, string Store, IProgress<(int Done, int Total, string File)> Progress, CancellationToken Token)
    {
        if (string.IsNullOrEmpty(Store))
        {
            return -1;
        }
        // Our own read-only connection to this file is dropped and the pools are cleared before
        // writing, so a connection kept alive by Get does not hold the store busy while it is
        // rebuilt.
        CloseReader(Store);
        Directory.CreateDirectory(Path.GetDirectoryName(Store));
        // Without Mode=ReadOnly this opens read-write and creates the file on first use.
        using var Connection = new SqliteConnection("Data Source=" + Store);
        Connection.Open();
        // Paths compare without case here as in Kept and Present, so "A.JPG" and "a.jpg" are one
        // picture in all three.
        Execute(Connection, "CREATE TABLE IF NOT EXISTS thumbnails (path TEXT PRIMARY KEY COLLATE NOCASE, size INTEGER, modified INTEGER, image BLOB)");
        // What the store holds right now - a picture whose size and modification time did not
        // change keeps its thumbnail.
        var Kept = new Dictionary<string, (long Size, long Modified)>(StringComparer.OrdinalIgnoreCase);
        using (var Query = Connection.CreateCommand())
        {
            Query.CommandText = "SELECT path, size, modified FROM thumbnails";
            using var KeptRows = Query.ExecuteReader();
            while (KeptRows.Read())
            {
                Kept[KeptRows.GetString(0)] = (KeptRows.GetInt64(1), KeptRows.GetInt64(2));
            }
        }
        var Present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Inserts run in batches inside a transaction rather than one implicit transaction per
        // row. The variable is reassigned at every commit, so it is not a using.
        var Transaction = Connection.BeginTransaction();
        var Count = 0;
        for (var Index = 0; Index < Pictures.Count; Index++)
        {
            if (Token.IsCancellationRequested)
            {
                break;
            }
            var Picture = Pictures[Index];
            var PathInVolume = Picture.PathInVolume;
            var Size = Picture.Size;
            // Stored as UTC ticks, so a change of time zone between scans does not make every
            // thumbnail look changed.
            var Modified = Picture.ModifiedDate.ToUniversalTime().Ticks;
            // Recorded before the unchanged check and before a failed encode, so a picture that
            // still exists is never counted as gone. A picture whose thumbnail could not be built
            // keeps any older row it had.
            Present.Add(PathInVolume);
            Progress?.Report((Index + 1, Pictures.Count, Picture.Name ?? string.Empty));
            // Both size and modification time must match. If either differs the thumbnail is
            // rebuilt, for example when a picture is edited in place with the same size but a new
            // time.
            if (Kept.TryGetValue(PathInVolume, out var Existing) && Existing.Size == Size && Existing.Modified == Modified)
            {
                Count++;
                continue;
            }
            // Null when the shell gave no bitmap. The picture is then skipped and not counted.
            var Bytes = Encode(ThumbnailHelper.GenerateUncached(Picture.FullName, ThumbnailHelper.ThumbnailSize.Large));
            if (Bytes is null)
            {
                continue;
            }
            using (var Insert = Connection.CreateCommand())
            {
                Insert.Transaction = Transaction;
                Insert.CommandText = "INSERT OR REPLACE INTO thumbnails (path, size, modified, image) VALUES ($path, $size, $modified, $image)";
                Insert.Parameters.AddWithValue("$path", PathInVolume);
                Insert.Parameters.AddWithValue("$size", Size);
                Insert.Parameters.AddWithValue("$modified", Modified);
                Insert.Parameters.AddWithValue("$image", Bytes);
                Insert.ExecuteNonQuery();
            }
            Count++;
            // Commits every 100 newly written thumbnails, so a cancel or crash loses at most that
            // many. Kept thumbnails also raise Count, so the batch edges shift, but progress is
            // only ever committed forward.
            if (Count % 100 == 0)
            {
                Transaction.Commit();
                Transaction.Dispose();
                Transaction = Connection.BeginTransaction();
            }
        }
        // Rows are only removed after a full pass. After a cancel, Present holds only the pictures
        // seen so far, and every later picture would wrongly look gone.
        if (!Token.IsCancellationRequested)
        {
            foreach (var Gone in Kept.Keys.Where(Key => !Present.Contains(Key)))
            {
                using var Remove = Connection.CreateCommand();
                Remove.Transaction = Transaction;
                Remove.CommandText = "DELETE FROM thumbnails WHERE path = $path";
                Remove.Parameters.AddWithValue("$path", Gone);
                Remove.ExecuteNonQuery();
            }
        }
        // Commits the last partial batch, and the deletes, even after a cancel, so the work done
        // so far is kept.
        Transaction.Commit();
        Transaction.Dispose();
        return CountIn(Connection);
    }

    /// <summary>A thumbnail as the store keeps it - a JPEG small enough for the catalog.</summary>
    private static byte[] Encode(ImageSource Thumbnail)
    {
        if (Thumbnail is not BitmapSource Source)
        {
            return null;
        }
        // The JPEG encoder does not understand alpha channels, and a thumbnailer does not need one.
        var Opaque = Source.Format == PixelFormats.Bgr32 ? Source : new FormatConvertedBitmap(Source, PixelFormats.Bgr32, null, 0);
        var Encoder = new JpegBitmapEncoder { QualityLevel = 80 };
        Encoder.Frames.Add(BitmapFrame.Create(Opaque));
        using var Memory = new MemoryStream();
        Encoder.Save(Memory);
        return Memory.ToArray();
    }

    /// <summary>
    /// A picture's thumbnail out of the store - null when there is none, because there are no
    /// thumbnails or this file is not a picture one. Reading is lazy, so a
    /// thumbnail only costs when it is shown.
    /// </summary>
    public static ImageSource Get(FileObject file, int edge)
    {
        // Folders and volumes never have a thumbnail.
        if (!file.IsFile)
        {
            return null;
        }
        var Ghost = RememberedDriveStore.GhostVolumeOf(file);
        var Drive = Ghost is null ? null : RememberedDriveStore.FindByCatalog(Ghost.AbstractRootVolume?.DatabasePath);
        // A store left on disk after KeepThumbnails was switched off is never read.
        if (Drive is null || !Drive.KeepThumbnails || !HasStore(Drive))
        {
            return null;
        }
        try
        {
            // The connection is shared and kept open, so only the command is disposed.
            using var Command = ReaderFor(StorePathOf(Drive)).CreateCommand();
            Command.CommandText = "SELECT image FROM thumbnails WHERE path = $path";
            Command.Parameters.AddWithValue("$path", file.PathInVolume);
            if (Command.ExecuteScalar() is not byte[] Bytes)
            {
                return null;
            }
            var Image = new BitmapImage();
            Image.BeginInit();
            // OnLoad decodes the bytes at once, so the MemoryStream is not needed after EndInit
            // and the frozen image can cross threads.
            Image.CacheOption = BitmapCacheOption.OnLoad;
            // Never decodes wider than the stored 256 edge. Asking for 512 still gives 256, since
            // upscaling would only cost memory.
            Image.DecodePixelWidth = Math.Min(edge, StoredEdge);
            Image.StreamSource = new MemoryStream(Bytes);
            Image.EndInit();
            Image.Freeze();
            return Image;
        }
        catch (Exception Failed)
        {
            Logging.Internals.Log?.Debug($"RememberedThumbnails: no thumbnail for {file.FullName}", Failed);
            return null;
        }
    }

    // One read-only connection per kept drive is enough, and keeping them alive saves opening
    // the store for every visible picture.
    private static readonly Dictionary<string, SqliteConnection> Readers = new(StringComparer.OrdinalIgnoreCase);

    private static SqliteConnection ReaderFor(string Store)
    {
        lock (Readers)
        {
            if (!Readers.TryGetValue(Store, out var Reader))
            {
                Reader = new SqliteConnection("Data Source=" + Store + ";Mode=ReadOnly");
                Reader.Open();
                Readers[Store] = Reader;
            }
            return Reader;
        }
    }

    private static void CloseReader(string Store)
    {
        lock (Readers)
        {
            // Remove and Dispose happen under the lock, so ReaderFor cannot hand out a connection
            // that is being closed.
            if (Readers.Remove(Store, out var Reader))
            {
                Reader.Dispose();
            }
        }
        // A connection another thread still holds returns to the pool - which keeps the file,
        // and with it the next read, busy.
        SqliteConnection.ClearAllPools();
    }

    /// <summary>
    /// Deletes the stored thumbnails - taken with the remembered drive, when the user switches
    /// storing them off, or when it is re-scanned with the option off.
    /// </summary>
    public static void Delete(RememberedDrive drive)
    {
        var Store = StorePathOf(drive);
        // Cleared even when there is no store path or the delete fails, so the drive no longer
        // claims thumbnails either way.
        drive.KeepThumbnails = false;
        drive.ThumbnailCount = 0;
        if (string.IsNullOrEmpty(Store))
        {
            return;
        }
        // The open reader would otherwise keep the file locked and File.Delete would fail.
        CloseReader(Store);
        try
        {
            if (File.Exists(Store))
            {
                File.Delete(Store);
            }
        }
        catch (Exception Failed)
        {
            Logging.Internals.Log?.Error($"Deleting the thumbnails '{Store}' failed", Failed);
        }
    }

    /// <summary>The drives with thumbnails and how much room they take together.</summary>
    public static (int Drives, long Thumbnails, long Bytes) Usage()
    {
        var Drives = 0;
        long Thumbnails = 0;
        long Bytes = 0;
        foreach (var Drive in RememberedDriveStore.All.Where(HasStore))
        {
            Drives++;
            Thumbnails += Drive.ThumbnailCount;
            // The real file size is used, not ThumbnailCount times BytesPerPictureEstimate.
            Bytes += new FileInfo(StorePathOf(Drive)).Length;
        }
        return (Drives, Thumbnails, Bytes);
    }

    /// <summary>Deletes the thumbnails of every remembered drive - the options page button.</summary>
    public static void RemoveAll()
    {
        // Copied first, since Delete changes every drive and the live collection might change
        // while it is being walked.
        foreach (var Drive in RememberedDriveStore.All.ToList())
        {
            Delete(Drive);
        }
        // Raised once after all drives are changed, not once per drive.
        RememberedDriveStore.RaiseChanged();
    }

    private static int CountIn(SqliteConnection Connection)
    {
        using var Command = Connection.CreateCommand();
        Command.CommandText = "SELECT COUNT(*) FROM thumbnails";
        return Convert.ToInt32(Command.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture);
    }

    private static void Execute(SqliteConnection Connection, string Sql)
    {
        using var Command = Connection.CreateCommand();
        Command.CommandText = Sql;
        Command.ExecuteNonQuery();
    }
}
