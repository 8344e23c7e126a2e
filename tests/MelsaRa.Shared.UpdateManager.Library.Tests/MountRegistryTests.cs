using MelsaRa.Shared.UpdateManager.Library.Servicing;

namespace MelsaRa.Shared.UpdateManager.Library.Tests;

public sealed class MountRegistryTests
{
    /// <summary>
    /// Every registry built here over the same temp folder shares one data root, which the re-read
    /// and backup checks below depend on.
    /// </summary>
    private static ImageMountRegistry Registry(TempFolder temp)
        => new(temp.Combine("data"), TimeProvider.System, temp.Path, requireProtection: false);

    private static ImageMountRecord Record(string mountPath) => new()
    {
        MountPath = mountPath,
        ImageFilePath = "/images/install.wim",
        ImageIndex = 3,
        MountedUtc = new DateTimeOffset(2024, 4, 10, 7, 0, 0, TimeSpan.Zero),
        ProcessId = 4242,
    };

    [Fact]
    public void MountsAreRegisteredFoundAndFlagged()
    {
        using var temp = new TempFolder();
        var registry = Registry(temp);
        var folder = registry.TryCreateMountDirectory();
        Assert.NotNull(folder);
        Assert.StartsWith(registry.MountRoot, folder);
        Assert.Empty(Directory.EnumerateFileSystemEntries(folder!));

        // The trailing separator is deliberate: the record read back carries the folder without
        // it, so registered paths are matched and stored without it.
        Assert.True(registry.Register(Record(folder + Path.DirectorySeparatorChar)));
        Assert.True(registry.SetModified(folder!, true));

        // A second registry over the same data root reads what the first wrote.
        var reread = Registry(temp);
        Assert.True(reread.TryFind(folder!, out var record));
        Assert.Equal((folder, "/images/install.wim", 3, true), (record!.MountPath, record.ImageFilePath, record.ImageIndex, record.Modified));
        // Marking a path that was never registered returns false and does not add it.
        Assert.False(reread.SetModified(temp.Combine("elsewhere"), true));

        Assert.True(reread.Remove(folder!));
        Assert.False(reread.Contains(folder!));
        Assert.True(reread.TryDeleteMountDirectory(folder!));
        Assert.False(Directory.Exists(folder));
    }

    [Fact]
    public void MountsDismNoLongerListsAreDroppedUnlessTheirFolderHoldsFiles()
    {
        using var temp = new TempFolder();
        var registry = Registry(temp);
        var listed = temp.Combine("mounts", "listed");
        var emptyGone = temp.Combine("mounts", "empty");
        var filledGone = temp.Combine("mounts", "filled");
        // Only the filled folder holds a file. That leftover keeps its record even though DISM no
        // longer lists the mount.
        temp.File("mounts/filled/Windows/leftover.txt");
        foreach (var path in new[] { listed, emptyGone, filledGone })
        {
            registry.Register(Record(path));
        }

        var dropped = registry.RemoveMissing([listed]);

        Assert.Equal([emptyGone], dropped.Select(record => record.MountPath));
        // The records that stay keep the order they were registered in.
        Assert.Equal([listed, filledGone], registry.TryReadAll()!.Select(record => record.MountPath));
    }

    [Fact]
    public void DamagedRegistryIsSetAsideAndTheBackupRestored()
    {
        using var temp = new TempFolder();
        var registry = Registry(temp);
        registry.Register(Record(temp.Combine("m1")));
        registry.Register(Record(temp.Combine("m2")));
        // This write follows two registrations, so the backup holds the state after the first one.
        File.WriteAllText(registry.FilePath, "[");

        // The backup holds the registry as it was before the last write.
        Assert.Equal([temp.Combine("m1")], registry.TryReadAll()!.Select(record => record.MountPath));
        Assert.True(registry.Contains(temp.Combine("m1")));
        Assert.Single(Directory.GetFiles(registry.Directory, "mounts.json.corrupt-*"));
    }
}
