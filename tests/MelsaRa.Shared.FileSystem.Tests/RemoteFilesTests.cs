using MelsaRa.Shared.Lib.Base.Storage;
using MelsaRa.Shared.Lib.Base.Storage.Tests;

namespace MelsaRa.Shared.FileSystem.Tests;

/// <summary>An S3 bucket browsed as folders and files through a remote connection.</summary>
public sealed class RemoteFilesTests : IClassFixture<MotoServer>
{
    private readonly MotoServer _server;

    public RemoteFilesTests(MotoServer server) => _server = server;

    /// <summary>
    /// Each connection gets a new id and the display name "Backups". It creates its own store
    /// through the factory delegate.
    /// </summary>
    private static RemoteConnection Connect(StorageEndpoint endpoint) =>
        new(Guid.NewGuid(), endpoint.Kind, RemoteConnection.GetRootPath(endpoint), "Backups", () => FileStoreFactory.Create(endpoint));

    private static (List<AbstractFile> Files, Exception? Error) List(AbstractObject folder)
    {
        using var files = new AbstractFiles(folder, false, false);
        var list = new List<AbstractFile>();
        while (files.Find() is { } file)
            list.Add(file);
        // The error is read before disposal, because a failed listing reports it here instead of
        // throwing.
        return (list.OrderBy(f => f.Name, StringComparer.Ordinal).ToList(), files.Error);
    }

    [Fact]
    public void A_bucket_is_listed_as_folders_and_files()
    {
        var endpoint = _server.Endpoint("listing");
        using (var store = FileStoreFactory.Create(endpoint))
        {
            store.WriteBytes("top.txt", [1]);
            // A key with a backslash is listed as a folder "docs" holding "a.txt". Its full path
            // uses forward slashes.
            store.WriteBytes(@"docs\a.txt", [1, 2, 3]);
        }
        using var connection = Connect(endpoint);
        Assert.Equal("s3://backups/listing", connection.FullPath);

        var (root, error) = List(connection);
        Assert.Null(error);
        Assert.Equal(["docs", "top.txt"], root.Select(f => f.Name));
        Assert.All(root, f => Assert.True(f.IsRemote));
        Assert.True(root[0].IsFolder);
        Assert.True(root[1].IsFile);

        var file = Assert.Single(List(root[0]).Files);
        Assert.Equal(("a.txt", 3L, "s3://backups/listing/docs/a.txt"), (file.Name, file.Size, file.FullPath));

        var found = AbstractFiles.FindOneFile(file.FullPath, root[0], false);
        Assert.Equal(("a.txt", 3L, true), (found?.Name, found?.Size, found?.IsFile));
        // A key that does not exist gives null.
        Assert.Null(AbstractFiles.FindOneFile("s3://backups/listing/docs/none.txt", root[0], false));
    }

    [Fact]
    public void A_listing_that_fails_gives_no_entries_and_its_error()
    {
        using var connection = Connect(_server.Endpoint("x", bucket: "missing-bucket"));

        var (files, error) = List(connection);

        Assert.Empty(files);
        // A missing bucket gives no entries, and its error is kept as an IOException.
        Assert.IsAssignableFrom<IOException>(error);
    }
}
