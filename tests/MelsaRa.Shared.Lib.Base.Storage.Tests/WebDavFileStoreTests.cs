using System.Text;

namespace MelsaRa.Shared.Lib.Base.Storage.Tests;

/// <summary>The WebDAV store against rclone's WebDAV server; each test works in its own folder.</summary>
public sealed class WebDavFileStoreTests : IClassFixture<WebDavServer>
{
    private readonly WebDavServer _server;

    public WebDavFileStoreTests(WebDavServer server) => _server = server;

    [Fact]
    public void Files_are_put_listed_read_moved_and_deleted()
    {
        var content = Encoding.UTF8.GetBytes("hello WebDAV");
        using var file = new TempFile(content);
        using var store = Assert.IsType<WebDavFileStore>(FileStoreFactory.Create(_server.Endpoint()));

        // The folders above the file are made with it.
        var reports = new List<long>();
        store.WriteFile(file.Path, @"files\docs\a.txt", overwrite: false, (done, _) => { reports.Add(done); return true; });
        Assert.Equal(content.Length, reports[^1]);
        var entry = store.GetEntry(@"files\docs\a.txt")!;
        Assert.False(entry.IsDirectory);
        Assert.Equal(content.Length, entry.Length);
        Assert.Equal([@"files\docs", @"files\docs\a.txt"],
            store.Enumerate("files", recurse: true).Select(e => e.RelativePath).Order());
        Assert.Throws<IOException>(() => store.WriteFile(file.Path, "files/docs/a.txt", overwrite: false));

        store.Move(@"files\docs\a.txt", @"files\moved\b.txt");
        Assert.False(store.FileExists(@"files\docs\a.txt"));
        Assert.Equal(content, TempFile.ReadAll(store.OpenRead(@"files\moved\b.txt")));

        store.DeleteFile(@"files\moved\b.txt");
        Assert.Null(store.GetEntry(@"files\moved\b.txt"));
        Assert.Throws<FileNotFoundException>(() => store.OpenRead(@"files\moved\b.txt"));
    }

    [Fact]
    public void Folders_are_created_moved_and_deleted_with_their_content()
    {
        using var store = new WebDavFileStore(_server.Endpoint());
        store.CreateFolder(@"tree\src\inner");
        store.WriteBytes(@"tree\src\x.bin", [1, 2, 3]);
        Assert.Throws<IOException>(() => store.DeleteDirectory(@"tree\src", recursive: false));

        store.MoveFolder(@"tree\src", @"tree\dst");
        Assert.False(store.DirectoryExists(@"tree\src"));
        Assert.True(store.DirectoryExists(@"tree\dst\inner"));
        Assert.Equal([1, 2, 3], TempFile.ReadAll(store.OpenRead(@"tree\dst\x.bin")));

        store.CreateFolder(@"tree\taken");
        Assert.Throws<IOException>(() => store.MoveFolder(@"tree\dst", @"tree\taken"));
        Assert.Throws<IOException>(() => store.MoveFolder(@"tree\dst", @"tree\dst\deeper"));

        store.DeleteFolder(@"tree\dst");
        Assert.False(store.DirectoryExists(@"tree\dst"));
        Assert.True(store.DirectoryExists(@"tree\taken"));
    }

    [Fact]
    public void The_probe_names_why_a_folder_cannot_be_used()
    {
        using (var store = new WebDavFileStore(_server.Endpoint()))
        {
            var result = DestinationProbe.Run(store);
            Assert.True(result.Success, result.Detail);
            Assert.DoesNotContain(store.Enumerate(string.Empty, recurse: false), e => e.RelativePath.EndsWith(".tmp", StringComparison.Ordinal));
        }

        Assert.Equal(DestinationProbeFailure.AuthenticationFailed, Probe(_server.Endpoint(password: "wrong")));
        Assert.Equal(DestinationProbeFailure.TargetNotFound, Probe(_server.Endpoint("no-such-folder")));
        Assert.Equal(DestinationProbeFailure.HostUnreachable,
            Probe(_server.Endpoint() with { Location = "http://127.0.0.1:" + LocalServer.FreePort() }));
    }

    private static DestinationProbeFailure Probe(StorageEndpoint endpoint)
    {
        using var store = new WebDavFileStore(endpoint);
        return DestinationProbe.Run(store).Failure;
    }
}
