using MelsaRa.Shared.FileSystem.Database;
using Microsoft.Data.Sqlite;

namespace MelsaRa.Shared.FileSystem.Tests;

/// <summary>A scanned tree saved to a scan file and loaded back as a virtual drive.</summary>
public sealed class ScanFileTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("scanfile-").FullName;

    /// <summary>
    /// Uses the configured extension, the one scan files are expected to have.
    /// </summary>
    private string ScanFile => Path.Combine(_folder, "scan." + Config.DatabaseFilenameExtension);

    public void Dispose()
    {
        // Pooled SQLite connections keep the files open. Clearing the pools lets the folder be
        // deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public void A_saved_scan_loads_back_as_a_virtual_drive_with_its_folders_and_files()
    {
        var written = new DateTime(2024, 5, 6, 7, 8, 9);
        // The volume is built on the real drive of the temp folder, but its fields are
        // overwritten. The loaded values must therefore come from the saved row.
        var volume = new AbstractVolume(null, new NativeDrive(new DriveInfo(Path.GetPathRoot(_folder)!)))
        {
            Name = "C:", VolumeLabel = "System", DriveType = DriveType.Fixed, TotalSize = 1000, AvailableFreeSpace = 400, SerialNo = "1234-ABCD",
            DateCreated = written, // set when its scan starts
        };
        var boot = new AbstractFile(AbstractObjectType.File, volume)
        {
            Name = "boot.ini", Size = 10, SizeOnDisk = 4096, LastWriteTime = written, CreationTime = written,
            FileAttributes = FileAttributes.Hidden | FileAttributes.Archive,
        };
        var docs = new AbstractFile(AbstractObjectType.Folder, volume) { Name = "docs", FileAttributes = FileAttributes.Directory, LastWriteTime = written };
        var letter = new AbstractFile(AbstractObjectType.File, docs) { Name = "letter.txt", Size = 3, SizeOnDisk = 4096, FileAttributes = FileAttributes.Normal };

        // As the app's dump does it: the volume row, then folders and their files in one transaction.
        using (var database = new FileDatabase(ScanFile))
        {
            // The volume row is written first, outside the transaction.
            database.InsertVolume(volume);
            database.BeginTransaction();
            // The root folder is written before its files, and "docs" before "letter.txt".
            database.InsertFolder(volume);
            database.InsertFile(boot, volume);
            database.InsertFolder(docs);
            database.InsertFile(letter, docs);
            Assert.True(database.Commit());
        }

        // A file that is no scan file is left out.
        var other = Path.Combine(_folder, "other." + Config.DatabaseFilenameExtension);
        // This file is not a database and must be skipped without failing the load.
        File.WriteAllText(other, "not a database");
        using var drives = new AbstractVolumesDb();
        drives.InitVirtualDrives([other, ScanFile]);

        var loaded = Assert.Single(drives);
        Assert.True(loaded.IsVirtual);
        Assert.True(drives.HasLoadedDrives);
        // DatabasePath names the scan file the drive was loaded from.
        Assert.Equal(("C:", "System", 1000L, 400L, "1234-ABCD", written, ScanFile),
            (loaded.Name, loaded.VolumeLabel, loaded.TotalSize, loaded.AvailableFreeSpace, loaded.SerialNo, loaded.DateCreated, loaded.DatabasePath));

        // Both listing modes must give the same entries and values.
        foreach (var readAhead in new[] { false, true })
        {
            var root = List(loaded, readAhead);
            Assert.Equal(["boot.ini", "docs"], root.Select(f => f.Name));
            Assert.True(root[1].IsFolder);
            Assert.Equal((10L, 4096L, FileAttributes.Hidden | FileAttributes.Archive, written),
                (root[0].Size, root[0].SizeOnDisk, root[0].FileAttributes, root[0].LastWriteTime));
        }
        // The in-memory copy is released, and the next listing must still read the scan file.
        VirtualFiles.ReleaseMemoryDatabase(loaded);

        var inDocs = Assert.Single(List(List(loaded, readAhead: false)[1], readAhead: false));
        Assert.Equal(("letter.txt", 3L, true), (inDocs.Name, inDocs.Size, inDocs.IsVirtual));
    }

    private static List<AbstractFile> List(AbstractObject folder, bool readAhead)
    {
        using var files = new AbstractFilesDb(folder, false, readAhead);
        var list = new List<AbstractFile>();
        while (files.Find() is { } file)
            list.Add(file);
        return list.OrderBy(f => f.Name, StringComparer.Ordinal).ToList();
    }
}
