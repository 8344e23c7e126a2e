using System.ComponentModel;

namespace MelsaRa.Shared.FileSystem.Tests;

/// <summary>Local drives and folders as the browser lists them.</summary>
public sealed class NativeFilesTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("native-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void The_drive_of_the_temp_folder_and_the_entries_of_a_folder_are_listed()
    {
        using var drives = new AbstractVolumes();
        // Removable and not-ready drives are left out. The temp folder's drive must still appear,
        // named by its path root.
        drives.InitNativeDrives(allowRemovableDrives: false, hideDrivesNotReady: true);
        var drive = Assert.Single(drives, d => d.Name == Path.GetPathRoot(_folder));
        Assert.True(drive.IsReady && drive.TotalSize > 0 && drive.AbstractType == AbstractType.Native);

        File.WriteAllBytes(Path.Combine(_folder, "a.bin"), new byte[5]);
        Directory.CreateDirectory(Path.Combine(_folder, "sub"));
        // The folder object carries the absolute path as its Name and has no parent.
        var folder = new AbstractFile(AbstractObjectType.Folder, null) { Name = _folder, FileAttributes = FileAttributes.Directory };

        var entries = new List<AbstractFile>();
        using (var files = new AbstractFiles(folder, false, false))
        {
            while (files.Find() is { } entry)
                entries.Add(entry);
        }
        entries = entries.OrderBy(f => f.Name, StringComparer.Ordinal).ToList();
        Assert.Equal(["a.bin", "sub"], entries.Select(f => f.Name));
        Assert.Equal((true, 5L, Path.Combine(_folder, "a.bin")), (entries[0].IsFile, entries[0].Size, entries[0].FullPath));
        Assert.True(entries[1].IsFolder);

        // FindOneFile returns null for a path that does not exist, without throwing.
        var one = AbstractFiles.FindOneFile(Path.Combine(_folder, "a.bin"), folder, false);
        Assert.Equal(("a.bin", 5L), (one?.Name, one?.Size));
        Assert.Null(AbstractFiles.FindOneFile(Path.Combine(_folder, "none"), folder, false));

        // A folder that cannot be read reports its system error, which the scan catches.
        using var missing = new NativeFiles(Path.Combine(_folder, "none"), false);
        // The error appears on Find, not when the listing is created.
        Assert.Throws<Win32Exception>(() => missing.Find());
    }
}
