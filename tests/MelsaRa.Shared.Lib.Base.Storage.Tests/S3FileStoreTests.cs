using System.Text;

namespace MelsaRa.Shared.Lib.Base.Storage.Tests;

/// <summary>The S3 stores against moto's S3 server; each test works under its own key prefix.</summary>
public sealed class S3FileStoreTests : IClassFixture<MotoServer>
{
    private readonly MotoServer _server;

    public S3FileStoreTests(MotoServer server) => _server = server;

    [Fact]
    public void Files_are_put_listed_read_moved_and_deleted()
    {
        var content = Encoding.UTF8.GetBytes("hello S3");
        using var file = new TempFile(content);
        using var store = Assert.IsType<S3FileStore>(FileStoreFactory.Create(_server.Endpoint("files")));

        var sha256 = store.WriteFileWithSha256(file.Path, @"docs\a.txt", overwrite: false);
        Assert.Equal(file.Sha256, sha256);
        Assert.Equal(sha256, store.GetStoredSha256("docs/a.txt"));
        Assert.Equal([@"docs\a.txt"], store.Enumerate(string.Empty, recursive: true).Select(e => e.RelativePath));
        var folder = Assert.Single(store.Enumerate(string.Empty, recursive: false));
        Assert.True(folder.IsDirectory);
        Assert.Equal("docs", folder.RelativePath);
        Assert.Throws<IOException>(() => store.WriteFile(file.Path, @"docs\a.txt", overwrite: false));

        store.Move(@"docs\a.txt", @"docs\b.txt");
        Assert.False(store.FileExists(@"docs\a.txt"));
        Assert.Equal(content, TempFile.ReadAll(store.OpenRead(@"docs\b.txt")));
        Assert.Equal(sha256, store.GetStoredSha256(@"docs\b.txt"));

        store.DeleteFile(@"docs\b.txt");
        Assert.Null(store.GetEntry(@"docs\b.txt"));
        Assert.Throws<FileNotFoundException>(() => store.OpenRead(@"docs\b.txt"));
    }

    [Fact]
    public void Folders_are_created_moved_and_deleted_with_their_content()
    {
        using var store = new S3FileStore(_server.Endpoint("folders"));
        store.WriteBytes(@"src\x.bin", [1, 2, 3]);
        store.CreateFolder(@"src\inner");

        var reports = new List<(long Done, long Total)>();
        store.MoveFolder("src", "dst", (done, total) => { reports.Add((done, total)); return true; });
        Assert.False(store.DirectoryExists("src"));
        Assert.True(store.DirectoryExists(@"dst\inner"));
        Assert.Equal([1, 2, 3], TempFile.ReadAll(store.OpenRead(@"dst\x.bin")));
        Assert.Equal((3L, 3L), reports[^1]);
        Assert.Throws<IOException>(() => store.MoveFolder("dst", @"dst\deeper"));

        store.DeleteFolder("dst");
        Assert.False(store.DirectoryExists("dst"));
        Assert.Throws<IOException>(() => store.DeleteFolder(string.Empty));
    }

    [Fact]
    public void A_large_upload_goes_in_parts_resumes_after_an_interruption_and_stale_uploads_are_aborted()
    {
        // Four parts of 16 MiB and one of 1000 bytes.
        using var file = new TempFile(S3FileStore.MultipartThreshold + 1000);
        using var store = new S3FileStore(_server.Endpoint("large"), new MotoListParts());
        ResumableUploadState? saved = null;

        // The first attempt is stopped in its second part; the first part stays with the service.
        var first = new UploadResume(null, state => saved = state);
        Assert.ThrowsAny<OperationCanceledException>(() => store.WriteFileResumable(file.Path, "big.bin", true, first,
            (done, _) => done <= S3FileStore.PartSize));
        Assert.NotNull(saved);

        var second = new UploadResume(saved, state => saved = state);
        var sha256 = store.WriteFileResumable(file.Path, "big.bin", true, second);
        Assert.Equal(S3FileStore.PartSize, second.ResumedBytes);
        Assert.Null(saved);
        Assert.Equal(file.Sha256, sha256);
        Assert.Equal(S3FileStore.MultipartThreshold + 1000, store.GetEntry("big.bin")!.Length);
        Assert.Equal(sha256, TempFile.HashOf(store.OpenRead("big.bin")));

        // An upload stopped before its first part is left behind, and aborted once it is older than asked
        // (moto dates every upload to 2010).
        Assert.ThrowsAny<OperationCanceledException>(() => store.WriteFileResumable(file.Path, "left.bin", true,
            new UploadResume(null, _ => { }), (_, _) => false));
        Assert.Equal(1, store.AbortIncompleteUploads(TimeSpan.Zero));
        Assert.Equal(0, store.AbortIncompleteUploads(TimeSpan.Zero));
    }

    [Fact]
    public void An_object_in_an_archive_class_is_restored_before_it_is_read()
    {
        using var file = new TempFile(Encoding.UTF8.GetBytes("cold"));
        using var store = new S3FileStore(_server.Endpoint("cold"));
        ((IArchiveOperations)store).WriteFile(file.Path, "cold.txt", false, StorageClasses.Glacier);

        var entry = store.GetEntry("cold.txt")!;
        Assert.Equal(StorageClasses.Glacier, entry.StorageClass);
        Assert.True(entry.IsArchived);
        Assert.Throws<FileStoreArchivedException>(() => TempFile.ReadAll(store.OpenRead("cold.txt")));

        Assert.Equal(RestoreRequestResult.Started, store.RequestRestore("cold.txt", RestoreTier.Bulk, 1));
        Assert.Equal(RestoreRequestResult.AlreadyRestored, store.RequestRestore("cold.txt", RestoreTier.Bulk, 1));
        Assert.False(store.GetEntry("cold.txt")!.IsArchived);
        Assert.Equal("cold"u8.ToArray(), TempFile.ReadAll(store.OpenRead("cold.txt")));
    }

    [Fact]
    public void Without_a_bucket_the_store_lists_the_buckets_and_moves_between_them()
    {
        using var store = Assert.IsType<S3ServiceFileStore>(FileStoreFactory.Create(_server.Endpoint(bucket: string.Empty)));
        var buckets = store.Enumerate(string.Empty, false).ToList();
        Assert.All(buckets, b => Assert.True(b.IsDirectory));
        Assert.Contains(MotoServer.Bucket, buckets.Select(b => b.RelativePath));
        Assert.Contains(MotoServer.OtherBucket, buckets.Select(b => b.RelativePath));

        store.WriteBytes(@"backups\service\note.txt", "note"u8.ToArray());
        store.Move(@"backups\service\note.txt", @"archive\service\note.txt");
        Assert.False(store.FileExists(@"backups\service\note.txt"));
        Assert.Equal([@"archive\service\note.txt"], store.Enumerate(@"archive\service", true).Select(e => e.RelativePath));
        Assert.Equal("note"u8.ToArray(), TempFile.ReadAll(store.OpenRead(@"archive\service\note.txt")));
    }
}

/// <summary>moto answers a ListParts with the root element ListPartsResponse; S3 names it ListPartsResult.</summary>
internal sealed class MotoListParts : DelegatingHandler
{
    public MotoListParts()
        : base(new HttpClientHandler())
    {
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var response = await base.SendAsync(request, cancellationToken);
        if (request.Method == HttpMethod.Get && request.RequestUri!.Query.Contains("uploadId=", StringComparison.Ordinal))
        {
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            response.Content = new StringContent(body.Replace("ListPartsResponse", "ListPartsResult", StringComparison.Ordinal));
        }
        return response;
    }
}

/// <summary>The connection test of S3 destinations against moto checking signatures.</summary>
public sealed class S3ProbeTests : IClassFixture<SigningMotoServer>
{
    private readonly SigningMotoServer _server;

    public S3ProbeTests(SigningMotoServer server) => _server = server;

    [Fact]
    public void The_probe_names_why_a_bucket_cannot_be_used()
    {
        using (var store = new S3FileStore(_server.Endpoint("probe")))
        {
            var result = DestinationProbe.Run(store);
            Assert.True(result.Success, result.Detail);
            Assert.Equal("us-east-1", result.Region);
        }

        Assert.Equal(DestinationProbeFailure.AccessDenied, Probe(_server.Endpoint("probe", secret: "wrong-secret")));
        Assert.Equal(DestinationProbeFailure.TargetNotFound, Probe(_server.Endpoint("probe", bucket: "missing")));
    }

    [Fact]
    public void Without_a_bucket_the_probe_checks_the_keys_by_listing_the_buckets()
    {
        using (var store = FileStoreFactory.Create(_server.Endpoint(bucket: string.Empty)))
            Assert.True(DestinationProbe.CheckAccess(store).Success);
        using var refused = FileStoreFactory.Create(_server.Endpoint(bucket: string.Empty, secret: "wrong-secret"));
        Assert.Equal(DestinationProbeFailure.AccessDenied, DestinationProbe.CheckAccess(refused).Failure);
    }

    private static DestinationProbeFailure Probe(StorageEndpoint endpoint)
    {
        using var store = FileStoreFactory.Create(endpoint);
        return DestinationProbe.Run(store).Failure;
    }
}
