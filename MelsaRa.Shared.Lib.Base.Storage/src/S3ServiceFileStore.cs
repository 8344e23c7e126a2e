namespace MelsaRa.Shared.Lib.Base.Storage;

/// <summary>
/// An S3 endpoint that names no bucket: the whole account. Its root lists the buckets the keys own, as
/// folders; below it the first path segment names the bucket and the rest is the key in it, served by
/// that bucket's own <see cref="S3FileStore" /> (signed for the region the listing reports for it). A file
/// or folder moved between two buckets goes by server-side copy. Buckets are neither made nor removed here.
/// </summary>
public sealed class S3ServiceFileStore : IFileStore, IFolderOperations, IChecksummedFileStore, IArchiveOperations
{
    private readonly StorageEndpoint _endpoint;
    private readonly S3FileStore _service;
    /// <summary>
    /// One store per bucket name, made on first use and kept until Dispose, which disposes them.
    /// Keys are ordinal, so bucket names that differ only in case are separate entries.
    /// </summary>
    private readonly Dictionary<string, S3FileStore> _buckets = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps each bucket name to the region the last listing reported, or null. ListBuckets replaces
    /// the whole map. Until a listing has run it is empty, and a bucket store made then falls back
    /// to the endpoint's region.
    /// </summary>
    private Dictionary<string, string?> _regions = new(StringComparer.Ordinal);

    public S3ServiceFileStore(StorageEndpoint endpoint)
    {
        _endpoint = endpoint ?? throw new ArgumentNullException(nameof(endpoint));
        // The account-level store, used here only for Root, the bucket listing and Dispose.
        _service = S3FileStore.ForService(endpoint, null);
    }

    public string Root => _service.Root;

    /// <summary>Lists the buckets: a dead endpoint or refused keys fail here.</summary>
    public void EnsureAvailable(CancellationToken cancellationToken = default) => ListBuckets(cancellationToken);

    public bool FileExists(string relativePath, CancellationToken cancellationToken = default) =>
        GetEntry(relativePath, cancellationToken) is { IsDirectory: false };

    public bool DirectoryExists(string relativePath, CancellationToken cancellationToken = default)
    {
        var (bucket, key) = Split(relativePath);
        // The root always exists. A null, blank or slash-only path lands here.
        if (bucket.Length == 0) return true;
        // A bare bucket name is checked against a fresh listing, which costs one request on every
        // call.
        return key.Length == 0 ? GetEntry(bucket, cancellationToken) is not null : Bucket(bucket).DirectoryExists(key, cancellationToken);
    }

    public void CreateDirectory(string relativePath, CancellationToken cancellationToken = default)
    {
    }

    public FileStoreEntry? GetEntry(string relativePath, CancellationToken cancellationToken = default)
    {
        var (bucket, key) = Split(relativePath);
        if (bucket.Length == 0)
            return new FileStoreEntry(string.Empty, true, 0, DateTime.MinValue);
        if (key.Length == 0)
        {
            // The match is ordinal, so the name's case must match the listing. This listing also
            // refreshes the region map.
            var listed = ListBuckets(cancellationToken).FirstOrDefault(b => b.Name == bucket);
            return listed is null ? null : new FileStoreEntry(bucket, true, 0, listed.CreatedUtc);
        }
        var entry = Bucket(bucket).GetEntry(key, cancellationToken);
        return entry is null ? null : InBucket(bucket, entry);
    }

    public IEnumerable<FileStoreEntry> Enumerate(string relativePath, bool recurse, CancellationToken cancellationToken = default)
    {
        var (bucket, key) = Split(relativePath);
        if (bucket.Length > 0)
        {
            // A bucket not yet listed gets a store with the endpoint's region. That cached store
            // is not rebuilt when a later listing reports another region.
            foreach (var entry in Bucket(bucket).Enumerate(key, recurse, cancellationToken))
                yield return InBucket(bucket, entry);
            yield break;
        }
        foreach (var listed in ListBuckets(cancellationToken))
        {
            // With recurse, each bucket's folder entry is followed by all of its contents before
            // the next bucket appears.
            yield return new FileStoreEntry(listed.Name, true, 0, listed.CreatedUtc);
            if (!recurse) continue;
            // ListBuckets has run by now, so a store made here is signed for the listed region,
            // unless an earlier call already cached one for this name.
            foreach (var entry in Bucket(listed.Name).Enumerate(string.Empty, true, cancellationToken))
                yield return InBucket(listed.Name, entry);
        }
    }

    public void WriteFile(
        string localSourcePath,
        string relativeTargetPath,
        bool overwrite,
        FileStoreProgress? progress = null,
        CancellationToken cancellationToken = default)
    {
        // A path naming only the root or a bucket throws IOException in Object, before any request
        // is sent.
        var (store, key) = Object(relativeTargetPath);
        store.WriteFile(localSourcePath, key, overwrite, progress, cancellationToken);
    }

    public void WriteFile(
        string localSourcePath,
        string relativeTargetPath,
        bool overwrite,
        string? storageClass,
        FileStoreProgress? progress = null,
        CancellationToken cancellationToken = default)
    {
        var (store, key) = Object(relativeTargetPath);
        store.WriteFile(localSourcePath, key, overwrite, storageClass, progress, cancellationToken);
    }

    public string WriteFileWithSha256(
        string localSourcePath,
        string relativeTargetPath,
        bool overwrite,
        FileStoreProgress? progress = null,
        CancellationToken cancellationToken = default)
    {
        var (store, key) = Object(relativeTargetPath);
        return store.WriteFileWithSha256(localSourcePath, key, overwrite, progress, cancellationToken);
    }

    public string? GetStoredSha256(string relativePath, CancellationToken cancellationToken = default)
    {
        var (store, key) = Object(relativePath);
        return store.GetStoredSha256(key, cancellationToken);
    }

    public RestoreRequestResult RequestRestore(string relativePath, RestoreTier tier, int? days, CancellationToken cancellationToken = default)
    {
        var (store, key) = Object(relativePath);
        return store.RequestRestore(key, tier, days, cancellationToken);
    }

    public void WriteBytes(string relativePath, byte[] content, CancellationToken cancellationToken = default)
    {
        var (store, key) = Object(relativePath);
        store.WriteBytes(key, content, cancellationToken);
    }

    public Stream OpenRead(string relativePath, CancellationToken cancellationToken = default)
    {
        var (store, key) = Object(relativePath);
        return store.OpenRead(key, cancellationToken);
    }

    public void DeleteFile(string relativePath, CancellationToken cancellationToken = default)
    {
        var (store, key) = Object(relativePath);
        store.DeleteFile(key, cancellationToken);
    }

    public void DeleteDirectory(string relativePath, bool recursive, CancellationToken cancellationToken = default)
    {
        var (store, key) = Object(relativePath);
        store.DeleteDirectory(key, recursive, cancellationToken);
    }

    /// <summary>Within a bucket a move is that bucket's; between two buckets it is a server-side copy and a delete.</summary>
    public void Move(string relativeSourcePath, string relativeTargetPath, CancellationToken cancellationToken = default)
    {
        // Both paths must lie inside a bucket. A bare bucket name on either side throws before
        // anything is moved.
        var (source, sourceKey) = Object(relativeSourcePath);
        var (target, targetKey) = Object(relativeTargetPath);
        source.MoveTo(target, sourceKey, targetKey, cancellationToken);
    }

    public void SetLastWriteTimeUtc(string relativePath, DateTime lastWriteTimeUtc, CancellationToken cancellationToken = default)
    {
    }

    public void CreateFolder(string relativePath, CancellationToken cancellationToken = default)
    {
        var (store, key) = Object(relativePath);
        store.CreateFolder(key, cancellationToken);
    }

    public void MoveFolder(
        string relativeSourcePath,
        string relativeTargetPath,
        FileStoreProgress? progress = null,
        CancellationToken cancellationToken = default)
    {
        var (source, sourceKey) = Object(relativeSourcePath);
        var (target, targetKey) = Object(relativeTargetPath);
        source.MoveFolderTo(target, sourceKey, targetKey, progress, cancellationToken);
    }

    public void DeleteFolder(string relativePath, FileStoreProgress? progress = null, CancellationToken cancellationToken = default)
    {
        var (store, key) = Object(relativePath);
        store.DeleteFolder(key, progress, cancellationToken);
    }

    public void Dispose()
    {
        // The bucket stores made by Bucket are owned here and go with the service store.
        foreach (var store in _buckets.Values)
            store.Dispose();
        _buckets.Clear();
        _service.Dispose();
    }

    /// <summary>The account's buckets; their regions are kept for the bucket stores made later.</summary>
    private List<S3FileStore.S3Bucket> ListBuckets(CancellationToken cancellationToken)
    {
        // Every call reaches the service and replaces the region map, so a bucket gone from the
        // listing drops out of it. Stores already cached are kept.
        var buckets = _service.ListBuckets(cancellationToken);
        var regions = new Dictionary<string, string?>(StringComparer.Ordinal);
        foreach (var bucket in buckets)
            regions[bucket.Name] = bucket.Region;
        // The map is assigned whole rather than edited in place, so it always holds exactly one
        // listing.
        _regions = regions;
        return buckets;
    }

    private S3FileStore Bucket(string name)
    {
        if (!_buckets.TryGetValue(name, out var store))
        {
            // An unlisted name leaves region null, and the endpoint's region is used below.
            _regions.TryGetValue(name, out var region);
            // Prefix is cleared so keys address the bucket from its root, whatever prefix the
            // endpoint carried. Every other setting is copied from the endpoint.
            store = new S3FileStore(_endpoint with
            {
                BucketName = name,
                Prefix = string.Empty,
                Region = string.IsNullOrWhiteSpace(region) ? _endpoint.Region : region,
            });
            _buckets[name] = store;
        }
        return store;
    }

    /// <summary>The bucket store and key of a path that names an object or folder inside a bucket.</summary>
    private (S3FileStore Store, string Key) Object(string relativePath)
    {
        var (bucket, key) = Split(relativePath);
        // For example, "photos" and "/photos/" throw, while "photos/a/b.jpg" yields the photos
        // store and the key "a/b.jpg".
        if (key.Length == 0)
            throw new IOException($"'{relativePath}' is no path inside a bucket; buckets are neither made, changed nor removed here.");
        return (Bucket(bucket), key);
    }

    private static (string Bucket, string Key) Split(string relativePath)
    {
        // Backslashes become slashes and outer slashes are dropped, so "\\photos\\a.jpg" splits
        // into ("photos", "a.jpg") and null into two empty strings. Only the first slash splits;
        // later ones stay in the key.
        var path = (relativePath ?? string.Empty).Replace('\\', '/').Trim('/');
        var slash = path.IndexOf('/');
        return slash < 0 ? (path, string.Empty) : (path.Substring(0, slash), path.Substring(slash + 1));
    }

    /// <summary>A bucket store's entry, its path led by the bucket's name.</summary>
    private static FileStoreEntry InBucket(string bucket, FileStoreEntry entry) =>
        entry with { RelativePath = entry.RelativePath.Length == 0 ? bucket : bucket + "\\" + entry.RelativePath };
}
