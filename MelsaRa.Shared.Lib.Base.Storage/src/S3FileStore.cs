using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace MelsaRa.Shared.Lib.Base.Storage
{
    /// <summary>
    /// A destination in an S3 bucket - ANY S3-compatible service, not only Amazon. The endpoint's
    /// <see cref="StorageEndpoint.Location" /> is the service base URL (a bare host takes the scheme the
    /// profile's SSL switch names): Amazon S3, MinIO, Backblaze B2, Cloudflare R2, Wasabi,
    /// DigitalOcean Spaces and the rest of the field all take the same request shape, differing only in
    /// endpoint, region and path style. Requests are signed with AWS Signature Version 4 and carry the
    /// endpoint's request deadline; metadata is exchanged with an HTTP HEAD request - never a pull.
    /// Keys are plain strings; a trailing "/" key is a marker for an empty folder.
    ///
    /// Files arrive four ways: one PUT (below <see cref="MultipartThreshold" />); a resumable
    /// multipart upload whose part size grows until the file fits in <see cref="MaxParts" /> - so
    /// every file up to the object limit uploads; a server-side copy - within the bucket for <see cref="Move" />, between
    /// two buckets of the same service for <see cref="MoveTo" />; and a RESTORE of an object the
    /// service holds in an archive tier.
    /// </summary>
    public sealed class S3FileStore : IResumableFileStore, IChecksummedFileStore, IFileStore, IDisposable, IFolderOperations, IArchiveOperations
    {
        /// <summary>
        /// Files from this size on go as a multipart upload; smaller files go in a single PUT.
        /// </summary>
        public const long MultipartThreshold = 64L * 1024 * 1024;
        /// <summary>The smallest multipart part size.</summary>
        public const int PartSize = 16 * 1024 * 1024;
        /// <summary>S3 allows ten thousand parts in one upload.</summary>
        public const int MaxParts = 10_000;
        /// <summary>S3's ceiling for one object - 5 TiB; above this the service refuses the upload.</summary>
        public const long MaxObjectSize = 5L * 1024 * 1024 * 1024 * 1024;
        /// <summary>The ceiling for a SERVER-SIDE copy in one request (5 GiB).</summary>
        public const long MaxSingleCopySize = 5L * 1024 * 1024 * 1024;
        /// <summary>The source range one copying part covers: a file above <see cref="MaxSingleCopySize" /> moves by these.</summary>
        public const long CopyPartSize = 512L * 1024 * 1024;

        /// <summary>The part size that lets a file of <paramref name="length" /> bytes upload in at most <see cref="MaxParts" /> parts.</summary>
        public static long PartSizeFor(long length) => PartSizeFor(length, MaxParts);

        /// <summary>
        /// Sixteen MiB, growing in steps of <see cref="PartSizeGranularity" /> only when the file would
        /// otherwise need more than <paramref name="maxParts" /> parts.
        /// </summary>
        internal static long PartSizeFor(long length, int maxParts)
        {
            // Checked first, so a file S3 could never hold fails before any hashing or request.
            if (length > MaxObjectSize)
                throw new FileStoreException(
                    $"S3 does not accept files larger than 5 TiB; this one has {length:N0} bytes.");
            // Ceiling division: the smallest part size that still fits the file into maxParts
            // parts. For 200 GiB (214,748,364,800 bytes) over 10,000 parts this gives 21,474,837
            // bytes, above the 16 MiB floor.
            var part = (length + maxParts - 1) / maxParts;
            if (part <= PartSize)
                return PartSize;
            // Rounds up to a whole multiple of 8 MiB. 21,474,837 bytes become 3 × 8 MiB = 24 MiB.
            // For the 5 TiB maximum, 549,755,814 bytes round up to 66 × 8 MiB = 528 MiB.
            return (part + PartSizeGranularity - 1) / PartSizeGranularity * PartSizeGranularity;
        }

        /// <summary>How many bytes each part of a server-side copy covers - <see cref="CopyPartSize" />, more for very large files.</summary>
        public static long CopyPartSizeFor(long length) =>
            Math.Max(CopyPartSize, PartSizeFor(length));

        /// <summary>The multipart part size grows in steps of this many bytes once the sixteen MiB minimum is not enough.</summary>
        private const long PartSizeGranularity = 8L * 1024 * 1024;

        /// <summary>
        /// User metadata under which the source's modification time travels with the object. Automatic
        /// backup compares by timestamp; comparing content instead would read every file twice on every run.
        /// </summary>
        public const string LastWriteMetadataHeader = "x-amz-meta-oo-mtime";

        /// <summary>
        /// User metadata under which the stored object's SHA-256 travels - read back on the next
        /// transfer to skip an identical re-upload without reading the object's content.
        /// </summary>
        public const string Sha256MetadataHeader = "x-amz-meta-oo-sha256";

        /// <summary>The service's name for the plainest class - also what is assumed when none is reported.</summary>
        public const string StandardStorageClass = "STANDARD";

        private readonly StorageEndpoint _endpoint;
        private readonly HttpClient _client;
        private readonly Uri _baseUri;
        private readonly string _prefix;
        private string? _region;

        /// <summary>The service's error code for an object that sits in an archive tier and cannot be read or copied before it is restored.</summary>
        private const string InvalidObjectStateCode = "InvalidObjectState";

        /// <summary>
        /// Builds a store for one endpoint with a single HTTP client sharing its connections.
        /// </summary>
        public S3FileStore(StorageEndpoint endpoint)
            : this(endpoint, null)
        {
        }

        /// <summary>Test seam: routes the store's HTTP through <paramref name="handler" />.</summary>
        internal S3FileStore(StorageEndpoint endpoint, HttpMessageHandler? handler)
            : this(endpoint, handler, false)
        {
        }

        /// <summary>The most parts one upload may have - <see cref="MaxParts" />, lowered by tests.</summary>
        internal int PartLimit { get; set; } = MaxParts;

        private S3FileStore(StorageEndpoint endpoint, HttpMessageHandler? handler, bool service)
        {
            _endpoint = endpoint ?? throw new ArgumentNullException(nameof(endpoint));
            if (!service && string.IsNullOrWhiteSpace(endpoint.BucketName))
                throw new ArgumentException("An S3 destination needs a bucket name.", nameof(endpoint));
            // The service form points at the bare service URL with no bucket, for account-level
            // requests such as listing buckets.
            _baseUri = service
                ? new Uri(ServiceLocation(endpoint) + "/")
                : BuildBucketUri(endpoint);
            // Without a bucket there is no prefix; every key is relative to the service root.
            _prefix = service ? string.Empty : NormalizePrefix(endpoint.Prefix);
            _region = ResolveInitialRegion(endpoint, _baseUri);

            // Without an injected handler, a real handler is built and given the endpoint's
            // certificate rules.
            if (handler is null)
            {
                var httpHandler = new HttpClientHandler();
                ServerCertificates.Apply(httpHandler, endpoint);
                handler = httpHandler;
            }
            _client = new HttpClient(handler)
            {
                Timeout = System.Threading.Timeout.InfiniteTimeSpan
            };
            _client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "MelsaRa-Backup/1.0");
        }

        /// <summary>A client that serves SERVICE-level requests only (listing the buckets); no bucket is named.</summary>
        internal static S3FileStore ForService(StorageEndpoint endpoint, HttpMessageHandler? handler) =>
            new S3FileStore(endpoint, handler, true);

        /// <summary>The bucket this client works in - objects move between two buckets of one service by it.</summary>
        internal string BucketName => _endpoint.BucketName;

        /// <summary>
        /// The root shows the prefix when there is one, so two stores in one bucket report
        /// different roots.
        /// </summary>
        public string Root => _prefix.Length == 0 ? _baseUri.ToString() : $"{_baseUri.ToString().TrimEnd('/')}/{_prefix}";

        public bool IsLocalFileSystem => false;

        /// <summary>
        /// Whether the endpoint is an Amazon host - only Amazon is asked for the optional object attributes.
        /// </summary>
        private bool IsAws => _baseUri.Host.EndsWith(".amazonaws.com", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The region requests are signed for - corrected from the service's answer when it names another
        /// (a wrong one earns the service's AuthorizationHeaderMalformed, which names the right one).
        /// </summary>
        public string Region => _region!;

        public bool PreservesTimestamps => false;

        public bool HasRealDirectories => false;

        /// <summary>
        /// Asks for the bucket - the endpoint, keys and secret in one cheap request - so a bad bucket,
        /// wrong credentials or a dead endpoint fail at setup rather than being discovered by the first
        /// backup task. A wrong region is adopted from the service's answer and the request repeated.
        /// </summary>
        public void EnsureAvailable(CancellationToken cancellationToken = default)
        {
            var what = "HEAD " + _baseUri;
            var adopted = false;
            while (true)
            {
                using var deadline = Deadline(cancellationToken);
                // An empty key addresses the bucket itself, so this HEAD checks bucket,
                // credentials and reachability without touching any object.
                using var request = CreateRequest(HttpMethod.Head, BuildUri(string.Empty), AwsSignatureV4.EmptyPayloadHash);
                using var response = Send(request, deadline, what);
                if (response.IsSuccessStatusCode)
                    return;

                // A stale or absent pin, signed anyway: the service names its own region - adopt it once.
                if (!adopted && TryAdoptReportedRegion(response, deadline, what))
                {
                    adopted = true;
                    continue;
                }

                // Only 404, 403 and 401 get specific messages; any other failure is reported with
                // its status and reason.
                throw response.StatusCode switch
                {
                    HttpStatusCode.NotFound => new FileStoreException(
                        $"The bucket '{_endpoint.BucketName}' does not exist at {_baseUri.Host}.",
                        response.StatusCode),
                    HttpStatusCode.Forbidden => new UnauthorizedAccessException(
                        $"Access to the bucket '{_endpoint.BucketName}' was refused - check the access key and secret."),
                    HttpStatusCode.Unauthorized => new UnauthorizedAccessException(
                        $"The credentials for '{_baseUri.Host}' were rejected."),
                    _ => new FileStoreException(
                        $"The S3 destination answered {(int)response.StatusCode} {response.ReasonPhrase}.",
                        response.StatusCode)
                };
            }
        }

        public bool FileExists(string relativePath, CancellationToken cancellationToken = default)
        {
            var entry = GetEntry(relativePath, cancellationToken);
            return entry is not null && !entry.IsDirectory;
        }

        public bool DirectoryExists(string relativePath, CancellationToken cancellationToken = default)
        {
            var key = ToKey(relativePath);
            if (key.Length == 0)
                return true;
            // One key under the folder, a marker included, proves the folder exists, so maxKeys 1
            // ends the listing early.
            foreach (var entry in ListObjects(key.TrimEnd('/') + "/", recursive: true, maxKeys: 1,
                cancellationToken, includeFolderMarkers: true))
                return true;
            return false;
        }

        /// <summary>Directories are virtual - every object carries its full key - so there is nothing to create.</summary>
        public void CreateDirectory(string relativePath, CancellationToken cancellationToken = default)
        {
        }

        public FileStoreEntry? GetEntry(string relativePath, CancellationToken cancellationToken = default)
        {
            var key = ToKey(relativePath);
            // The store root always exists as a directory, even in an empty bucket.
            if (key.Length == 0)
                return new FileStoreEntry(string.Empty, true, 0, DateTime.MinValue);

            var what = "HEAD " + key;
            using var deadline = Deadline(cancellationToken);
            using var request = CreateRequest(HttpMethod.Head, BuildUri(key), AwsSignatureV4.EmptyPayloadHash);
            using var response = Send(request, deadline, what);
            // A missing object is null here, not an exception.
            if (response.StatusCode == HttpStatusCode.NotFound)
                return null;
            EnsureSuccess(response, what, deadline);

            // A HEAD answer without Content-Length gives a length of 0.
            var length = response.Content.Headers.ContentLength ?? 0L;
            var lastWrite = ReadLastWriteTime(response);
            // An object without a storage-class header is taken as STANDARD, the service's
            // default.
            var storageClass = HeaderValue(response, "x-amz-storage-class") ?? StandardStorageClass;
            var (restoreInProgress, restoredUntil) = StorageClasses.ParseRestoreHeader(HeaderValue(response, "x-amz-restore"));
            return new FileStoreEntry(ToRelativePath(key), false, length, lastWrite)
            {
                ETag = ReadETag(response),
                StorageClass = storageClass,
                ArchiveStatus = HeaderValue(response, "x-amz-archive-status"),
                RestoreInProgress = restoreInProgress,
                RestoredUntilUtc = restoredUntil
            };
        }

        public IEnumerable<FileStoreEntry> Enumerate(
            string relativePath,
            bool recursive,
            CancellationToken cancellationToken = default)
        {
            var key = ToKey(relativePath);
            // The empty path lists from the store's prefix; any other path lists under it with a
            // trailing slash, so "docs" cannot match "docs2".
            var prefix = key.Length == 0 ? _prefix : key.TrimEnd('/') + "/";
            return ListObjects(prefix, recursive, 0, cancellationToken);
        }

        /// <summary>Uploads in one PUT or - from <see cref="MultipartThreshold" /> on - as a multipart upload.</summary>
        public void WriteFile(
            string localSourcePath,
            string relativeTargetPath,
            bool overwrite,
            FileStoreProgress? progress = null,
            CancellationToken cancellationToken = default) =>
            WriteFileWithSha256(localSourcePath, relativeTargetPath, overwrite, progress, cancellationToken);

        /// <summary>
        /// The content checksum travels with the object, so the NEXT backup can compare without
        /// reading the object back - a GET on object storage is a paid egress on every file, every run.
        /// </summary>
        public string WriteFileWithSha256(
            string localSourcePath,
            string relativeTargetPath,
            bool overwrite,
            FileStoreProgress? progress = null,
            CancellationToken cancellationToken = default) =>
            WriteFileInClass(localSourcePath, relativeTargetPath, overwrite, storageClass: null, progress, cancellationToken);

        /// <summary>
        /// Uploads an ARCHIVE copy in the named storage class - the retention copy need not cost the
        /// same as the live copy: Amazon's tiers run from INTELLIGENT_TIERING down to DEEP_ARCHIVE.
        /// </summary>
        public void WriteFile(
            string localSourcePath,
            string relativeTargetPath,
            bool overwrite,
            string? storageClass,
            FileStoreProgress? progress = null,
            CancellationToken cancellationToken = default) =>
            WriteFileInClass(localSourcePath, relativeTargetPath, overwrite, storageClass, progress, cancellationToken);

        private string WriteFileInClass(
            string localSourcePath,
            string relativeTargetPath,
            bool overwrite,
            string? storageClass,
            FileStoreProgress? progress,
            CancellationToken cancellationToken)
        {
            // The existence check runs before the file is opened, so a refused overwrite costs one
            // HEAD and no read of the source.
            if (!overwrite && FileExists(relativeTargetPath, cancellationToken))
                throw new IOException($"The object '{ToKey(relativeTargetPath)}' already exists.");

            var file = new FileInfo(localSourcePath);
            if (!file.Exists)
                throw new FileNotFoundException("The file to upload does not exist.", localSourcePath);

            // A file of exactly 64 MiB already goes multipart; only smaller files use one PUT.
            return file.Length < MultipartThreshold
                ? UploadSingle(file, relativeTargetPath, progress, cancellationToken, storageClass)
                : UploadMultipart(file, relativeTargetPath, progress, cancellationToken, storageClass: storageClass);
        }

        /// <summary>
        /// The resumable upload: a file below the threshold goes as one PUT (a staged upload left for
        /// the same key is aborted); a larger file continues the <see cref="UploadResume.Previous">staged
        /// upload</see> when its recorded identity and content checksum match, keeping the parts the
        /// service lists with their expected sizes. A mismatching staged upload is aborted and a fresh
        /// upload starts, its identity recorded BEFORE the first part goes up.
        /// </summary>
        public string WriteFileResumable(
            string localSourcePath,
            string relativeTargetPath,
            bool overwrite,
            UploadResume resume,
            FileStoreProgress? progress = null,
            CancellationToken cancellationToken = default)
        {
            if (resume is null)
                throw new ArgumentNullException(nameof(resume));
            if (!overwrite && FileExists(relativeTargetPath, cancellationToken))
                throw new IOException($"The object '{ToKey(relativeTargetPath)}' already exists.");

            var file = new FileInfo(localSourcePath);
            if (!file.Exists)
                throw new FileNotFoundException("The file to upload does not exist.", localSourcePath);

            if (file.Length < MultipartThreshold)
            {
                // The single PUT runs first, so the staged upload is aborted only after the new
                // object is in place.
                var single = UploadSingle(file, relativeTargetPath, progress, cancellationToken);
                var staled = resume.Previous;
                // A staged upload is aborted only when it was for this same key; a record for
                // another key is left untouched but the record is still cleared.
                if (staled is not null && staled.Key == ToKey(relativeTargetPath))
                    TryAbortMultipart(staled.Key, staled.UploadId);
                resume.Save(null);
                return single;
            }

            return UploadMultipart(file, relativeTargetPath, progress, cancellationToken, resume);
        }

        /// <summary>
        /// One object's SHA-256 travels with it in user metadata - a HEAD request, no body and
        /// no egress. Returns null for an object that was not a backup of this program.
        /// </summary>
        public string? GetStoredSha256(string relativePath, CancellationToken cancellationToken = default)
        {
            var key = ToKey(relativePath);
            var what = "HEAD " + key;
            using var deadline = Deadline(cancellationToken);
            using var request = CreateRequest(HttpMethod.Head, BuildUri(key), AwsSignatureV4.EmptyPayloadHash);
            using var response = Send(request, deadline, what);
            EnsureSuccess(response, what, deadline, missingIsNotFound: true);
            // An object without the header, such as one uploaded elsewhere, yields null and no
            // checksum comparison.
            if (!response.Headers.TryGetValues(Sha256MetadataHeader, out var values))
                return null;
            foreach (var value in values)
            {
                // The checksum is trimmed and lower-cased to match what ToHex produces.
                var sha = value.Trim().ToLowerInvariant();
                if (sha.Length > 0)
                    return sha;
            }
            return null;
        }

        public void WriteBytes(
            string relativePath,
            byte[] content,
            CancellationToken cancellationToken = default)
        {
            // Null content is stored as an empty object rather than failing.
            var bytes = content ?? Array.Empty<byte>();
            using var body = new MemoryStream(bytes, writable: false);
            Put(BuildUri(ToKey(relativePath)), "PUT " + relativePath, AwsSignatureV4.HashPayload(bytes), body, bytes.LongLength,
                null, cancellationToken);
        }

        public Stream OpenRead(string relativePath, CancellationToken cancellationToken = default)
        {
            var what = "GET " + relativePath;
            // This deadline is not in a using: on success it passes to the returned stream, which
            // disposes it. The catch disposes both itself on failure.
            var deadline = Deadline(cancellationToken);
            HttpResponseMessage? response = null;
            try
            {
                using var request = CreateRequest(HttpMethod.Get, BuildUri(ToKey(relativePath)),
                    AwsSignatureV4.EmptyPayloadHash);
                response = Send(request, deadline, what);
                EnsureSuccess(response, what, deadline, missingIsNotFound: true);
                // The caller owns the returned stream and must dispose it to free the connection.
                return new ResponseStream(response, deadline, what);
            }
            catch
            {
                response?.Dispose();
                deadline.Dispose();
                throw;
            }
        }

        public void DeleteFile(string relativePath, CancellationToken cancellationToken = default) =>
            DeleteKey(ToKey(relativePath), cancellationToken);

        private void DeleteKey(string key, CancellationToken cancellationToken)
        {
            var what = "DELETE " + key;
            using var deadline = Deadline(cancellationToken);
            using var request = CreateRequest(HttpMethod.Delete, BuildUri(key), AwsSignatureV4.EmptyPayloadHash);
            using var response = Send(request, deadline, what);
            // A 404 counts as already deleted, so deleting twice is not an error.
            if (response.StatusCode == HttpStatusCode.NotFound)
                return;
            // S3 answers DELETE 204 even for a key that never existed.
            EnsureSuccess(response, what, deadline);
        }

        public void DeleteDirectory(string relativePath, bool recursive, CancellationToken cancellationToken = default)
        {
            var key = ToKey(relativePath);
            var prefix = key.Length == 0 ? _prefix : key.TrimEnd('/') + "/";
            foreach (var entry in ListObjects(prefix, true, 0, cancellationToken))
            {
                // Folder entries have nothing to delete here; only objects are removed.
                if (entry.IsDirectory)
                    continue;
                // The listing reports store-relative paths.
                DeleteFile(entry.RelativePath, cancellationToken);
            }
        }

        /// <summary>
        /// A move is a copy followed by the source's delete - there is no rename in this API. Copies up
        /// to <see cref="MaxSingleCopySize" /> go server side in one request; larger files move in parts
        /// that each travel inside one request's own deadline.
        /// </summary>
        public void Move(string relativeSourcePath, string relativeTargetPath, CancellationToken cancellationToken = default) =>
            MoveTo(this, relativeSourcePath, relativeTargetPath, cancellationToken);

        /// <summary>
        /// <see cref="Move" /> onto ANOTHER bucket of the same service: the server-side copy works across
        /// buckets only when source and destination share the host, region and signing keys.
        /// </summary>
        internal void MoveTo(
            S3FileStore target,
            string relativeSourcePath,
            string relativeTargetPath,
            CancellationToken cancellationToken = default)
        {
            var entry = GetEntry(relativeSourcePath, cancellationToken);
            // A missing source gives a null entry and a length of 0, so the single copy runs and
            // reports the failure itself.
            CopyObjectTo(target, ToKey(relativeSourcePath), target.ToKey(relativeTargetPath), entry?.StorageClass,
                entry?.Length ?? 0L, cancellationToken);
            // The source is deleted only after the copy returned without an exception; a failed
            // copy leaves the source in place.
            DeleteFile(relativeSourcePath, cancellationToken);
        }

        private void CopyObjectTo(
            S3FileStore target,
            string sourceKey,
            string targetKey,
            string? storageClass,
            long length,
            CancellationToken cancellationToken)
        {
            // The stored length decides first. Only a source above 5 GiB pays for the extra HEAD,
            // and a listing or missing entry that reports 0 goes the single-copy way.
            if (length > MaxSingleCopySize)
            {
                // UploadPartCopy carries no "x-amz-meta-*" over, so the size and the user metadata
                // (the content checksum among it) are read once and set on the new upload.
                var (measured, metadata) = ReadForCopy(sourceKey, cancellationToken);
                // The size measured by HEAD decides the path in the end, so a stale length from a
                // listing cannot force a part copy of a small object.
                if (measured > MaxSingleCopySize)
                {
                    // The part copy runs on the target store, so the upload is initiated, signed
                    // and completed in the target bucket while parts name this bucket as the
                    // source.
                    target.CopyKeyInParts(BucketName, sourceKey, targetKey, storageClass, measured, metadata,
                        cancellationToken);
                    return;
                }
            }
            target.CopyKey(BucketName, sourceKey, targetKey, storageClass, cancellationToken);
        }

        /// <summary>One HEAD request's size and "x-amz-meta-*" headers - what a part copy must replay by hand.</summary>
        private (long Length, (string Name, string Value)[] Metadata) ReadForCopy(string key, CancellationToken cancellationToken)
        {
            var what = "HEAD " + key;
            using var deadline = Deadline(cancellationToken);
            using var request = CreateRequest(HttpMethod.Head, BuildUri(key), AwsSignatureV4.EmptyPayloadHash);
            using var response = Send(request, deadline, what);
            EnsureSuccess(response, what, deadline);
            var metadata = new List<(string, string)>();
            foreach (var header in response.Headers)
            {
                if (header.Key.StartsWith("x-amz-meta-", StringComparison.OrdinalIgnoreCase))
                    metadata.Add((header.Key.ToLowerInvariant(), header.Value.FirstOrDefault() ?? string.Empty));
            }
            return (response.Content.Headers.ContentLength ?? 0L, metadata.ToArray());
        }

        /// <summary>
        /// The copy source header - "/" + bucket + "/" + key, the key percent-encoded once.
        /// </summary>
        private static (string Name, string Value) CopySourceHeader(string sourceBucket, string sourceKey) =>
            ("x-amz-copy-source", "/" + sourceBucket + "/" + AwsSignatureV4.UriEncode(sourceKey, true));

        /// <summary>
        /// A server-side copy - the object goes service-internal, never to this client. A copy can answer
        /// 200 and report its failure in the body, so the ANSWER is read for an "&lt;Error&gt;"
        /// (see <see cref="ThrowIfErrorBody" />).
        /// </summary>
        private void CopyKey(string sourceBucket, string sourceKey, string targetKey, string? storageClass, CancellationToken cancellationToken)
        {
            var what = "COPY " + sourceKey;
            using var deadline = Deadline(cancellationToken);
            using var request = CreateRequest(HttpMethod.Put, BuildUri(targetKey), AwsSignatureV4.EmptyPayloadHash,
                CopySourceHeader(sourceBucket, sourceKey), StorageClassHeader(storageClass));
            using var response = Send(request, deadline, what);
            EnsureSuccess(response, what, deadline);
            ThrowIfErrorBody(ReadBody(response, deadline, what), what);
        }

        /// <summary>
        /// The multipart copy - each copy part names its slice of the SOURCE, so the object goes past
        /// <see cref="MaxSingleCopySize" />. Each part is retried on its own after a transient error;
        /// any other failure aborts the upload. The deadline belongs to the PART, never the transfer.
        /// </summary>
        private void CopyKeyInParts(
            string sourceBucket,
            string sourceKey,
            string targetKey,
            string? storageClass,
            long length,
            (string Name, string Value)[] metadata,
            CancellationToken cancellationToken)
        {
            var partSize = CopyPartSizeFor(length);
            // Ceiling division. A 6 GiB source in 512 MiB parts gives 12 parts, and 6.1 GiB gives
            // 13.
            var partCount = (int)((length + partSize - 1) / partSize);
            // The source's user metadata, the modification stamp and SHA-256 among it, is set on
            // the new upload because part copies carry none. An empty storage-class tuple is
            // dropped by CreateRequest.
            var headers = metadata.Append(StorageClassHeader(storageClass)).ToArray();
            var uploadId = TransientRetry.Run(_endpoint, cancellationToken,
                () => InitiateMultipart(targetKey, cancellationToken, headers));
            try
            {
                var etags = new List<string>(partCount);
                for (var index = 0; index < partCount; index++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var partNumber = index + 1;
                    var first = index * partSize;
                    // The copy range is inclusive at both ends, hence the "- 1". Part 1 of 512 MiB
                    // covers bytes 0-536870911, and the last part stops at length - 1.
                    var last = Math.Min(first + partSize, length) - 1;
                    etags.Add(TransientRetry.Run(_endpoint, cancellationToken,
                        () => CopyPart(sourceBucket, sourceKey, targetKey, uploadId, partNumber, first, last, cancellationToken)));
                }

                // Completion is passed the full length and a relative path built from the key.
                CompleteMultipart(targetKey, ToRelativePath(targetKey), uploadId, etags, length, cancellationToken);
            }
            catch
            {
                // Any failure, cancellation included, abandons the copy upload. Already-copied
                // parts would otherwise stay billed.
                TryAbortMultipart(targetKey, uploadId);
                throw;
            }
        }

        /// <summary>One UploadPartCopy - the ETag lives INSIDE the answer body, and a failure can hide under a "200 OK".</summary>
        private string CopyPart(
            string sourceBucket,
            string sourceKey,
            string targetKey,
            string uploadId,
            int partNumber,
            long first,
            long last,
            CancellationToken cancellationToken)
        {
            var query = string.Format(CultureInfo.InvariantCulture,
                "partNumber={0}&uploadId={1}", partNumber, AwsSignatureV4.UriEncode(uploadId, false));
            var what = string.Format(CultureInfo.InvariantCulture, "COPY {0} (part {1})", sourceKey, partNumber);
            var range = string.Format(CultureInfo.InvariantCulture, "bytes={0}-{1}", first, last);
            using var deadline = Deadline(cancellationToken);
            using var request = CreateRequest(HttpMethod.Put, BuildUri(targetKey, query), AwsSignatureV4.EmptyPayloadHash,
                CopySourceHeader(sourceBucket, sourceKey), ("x-amz-copy-source-range", range));
            using var response = Send(request, deadline, what);
            EnsureSuccess(response, what, deadline);
            var body = ReadBody(response, deadline, what);
            ThrowIfErrorBody(body, what);
            // A part copy answer without an ETag fails the part, because completion cannot name
            // it.
            var etag = ParseElement(body, "ETag");
            if (string.IsNullOrEmpty(etag))
                throw new FileStoreException($"{what}: the service's answer names no ETag for the part.", response.StatusCode);
            return etag!;
        }

        /// <summary>S3 has no folders - a zero-byte object whose name ends with "/" is the console's folder marker.</summary>
        private string FolderKey(string relativePath) => ToKey(relativePath).TrimEnd('/') + "/";

        private void PutMarker(string key, CancellationToken cancellationToken)
        {
            using var empty = new MemoryStream(Array.Empty<byte>(), writable: false);
            Put(BuildUri(key), "PUT " + key, AwsSignatureV4.EmptyPayloadHash, empty, 0L, null, cancellationToken);
        }

        public void CreateFolder(string relativePath, CancellationToken cancellationToken = default) =>
            PutMarker(FolderKey(relativePath), cancellationToken);

        /// <summary>
        /// Moves a folder and - recursively - everything inside it, object by object: each is copied
        /// and then deleted, the folder's own marker last. Progress counts the objects moved plus the folder.
        /// </summary>
        public void MoveFolder(
            string relativeSourcePath,
            string relativeTargetPath,
            FileStoreProgress? progress = null,
            CancellationToken cancellationToken = default) =>
            MoveFolderTo(this, relativeSourcePath, relativeTargetPath, progress, cancellationToken);

        /// <summary>
        /// <see cref="MoveFolder" /> onto another bucket of the same service; a folder marker inside
        /// moves as a marker, the marker of the folder being moved is deleted last.
        /// </summary>
        internal void MoveFolderTo(
            S3FileStore targetStore,
            string relativeSourcePath,
            string relativeTargetPath,
            FileStoreProgress? progress = null,
            CancellationToken cancellationToken = default)
        {
            var sourceKey = FolderKey(relativeSourcePath);
            var targetKey = targetStore.FolderKey(relativeTargetPath);
            // The nested-target check only applies within one bucket; in another bucket the same
            // key names a different object. Example: moving "a/" to "a/b/" in one bucket is
            // refused.
            if (targetStore.BucketName == BucketName && targetKey.StartsWith(sourceKey, StringComparison.Ordinal))
                throw new IOException($"'{relativeTargetPath}' lies inside '{relativeSourcePath}'.");
            // Both a folder and a file at the target path count as taken; nothing is merged into
            // them.
            if (targetStore.DirectoryExists(relativeTargetPath, cancellationToken) ||
                targetStore.FileExists(relativeTargetPath, cancellationToken))
                throw new IOException($"'{relativeTargetPath}' already exists.");

            var entries = ListObjects(sourceKey, true, 0, cancellationToken, includeFolderMarkers: true).ToList();
            var total = (long)entries.Count + 1;
            var done = 0L;

            // The target folder's marker is written first, so the target folder exists even when
            // the source has nothing inside it.
            targetStore.PutMarker(targetKey, cancellationToken);
            foreach (var entry in entries)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var sourceObjectKey = entry.IsDirectory ? FolderKey(entry.RelativePath) : ToKey(entry.RelativePath);
                // The source folder's own marker is skipped here; it is deleted once, last.
                if (sourceObjectKey != sourceKey)
                {
                    // The key under the source folder is carried over. Source "a/", object
                    // "a/b/c.txt" and target "x/" give "x/b/c.txt".
                    var targetObjectKey = targetKey + sourceObjectKey.Substring(sourceKey.Length);
                    if (entry.IsDirectory)
                        targetStore.PutMarker(targetObjectKey, cancellationToken);
                    else
                        CopyObjectTo(targetStore, sourceObjectKey, targetObjectKey, entry.StorageClass,
                            entry.Length, cancellationToken);
                    // Each object is deleted right after its copy, so an interruption leaves every
                    // object either moved or still at the source, never lost.
                    DeleteKey(sourceObjectKey, cancellationToken);
                }
                // A progress callback that answers false stops the move as a cancellation.
                // Already-moved objects stay moved.
                if (progress is not null && !progress(++done, total))
                    throw new OperationCanceledException(cancellationToken);
            }

            DeleteKey(sourceKey, cancellationToken);
            progress?.Invoke(total, total);
        }

        /// <summary>
        /// Deletes a folder's contents - folder markers inside it included - and then its own marker.
        /// </summary>
        public void DeleteFolder(
            string relativePath,
            FileStoreProgress? progress = null,
            CancellationToken cancellationToken = default)
        {
            var sourceKey = FolderKey(relativePath);
            // The store's own root gives the same folder key as the empty path and is refused, so
            // this cannot empty the whole prefix.
            if (sourceKey == FolderKey(string.Empty))
                throw new IOException("The root of the store cannot be deleted.");

            var entries = ListObjects(sourceKey, true, 0, cancellationToken, includeFolderMarkers: true).ToList();
            var total = (long)entries.Count + 1;
            var done = 0L;
            foreach (var entry in entries)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var sourceObjectKey = entry.IsDirectory ? FolderKey(entry.RelativePath) : ToKey(entry.RelativePath);
                if (sourceObjectKey != sourceKey)
                    DeleteKey(sourceObjectKey, cancellationToken);
                if (progress is not null && !progress(++done, total))
                    throw new OperationCanceledException(cancellationToken);
            }
            // The folder's own marker goes last, after everything under it. A 404 for a folder
            // that never had a marker is ignored by DeleteKey.
            DeleteKey(sourceKey, cancellationToken);
            progress?.Invoke(total, total);
        }

        /// <summary>
        /// Object metadata cannot be changed in place - updating it would rewrite the object - so
        /// nothing is done.
        /// </summary>
        public void SetLastWriteTimeUtc(
            string relativePath,
            DateTime lastWriteTimeUtc,
            CancellationToken cancellationToken = default)
        {
        }

        /// <summary>Object storage reports no capacity, so no reading is offered.</summary>
        public (long TotalBytes, long FreeBytes)? GetCapacity(CancellationToken cancellationToken = default) => null;

        public void Dispose() => _client.Dispose();

        /// <summary>The whole file in one PUT, its SHA-256 computed before it is sent.</summary>
        private string UploadSingle(
            FileInfo file,
            string relativeTargetPath,
            FileStoreProgress? progress,
            CancellationToken cancellationToken,
            string? storageClass = null)
        {
            using var content = File.OpenRead(file.FullName);
            // The file is read once for its hash and then sent from the same stream. The payload
            // hash must be known before the request is signed.
            var sha256 = AwsSignatureV4.HashPayload(content);
            // The whole PUT is repeated on a transient error; the content stream is handed over
            // again for each attempt.
            TransientRetry.Run(_endpoint, cancellationToken, () => Put(BuildUri(ToKey(relativeTargetPath)),
                "PUT " + relativeTargetPath, sha256, content, file.Length, progress, cancellationToken,
                (LastWriteMetadataHeader, ToMetadataStamp(file.LastWriteTimeUtc)),
                (Sha256MetadataHeader, sha256),
                UploadClassHeader(storageClass)));
            // The final progress call reports completion even if the last block report fell short
            // of the length.
            progress?.Invoke(file.Length, file.Length);
            return sha256;
        }

        /// <summary>
        /// Runs one multipart transfer: hashes the file (and every part) first, then either continues a
        /// matching staged upload - keeping the parts the service lists with their expected sizes - or
        /// starts fresh. Each part is retried on its own after a transient error; a failure that is not
        /// worth resuming aborts the upload, whose parts would otherwise be billed indefinitely.
        /// </summary>
        private string UploadMultipart(
            FileInfo file,
            string relativeTargetPath,
            FileStoreProgress? progress,
            CancellationToken cancellationToken,
            UploadResume? resume = null,
            string? storageClass = null)
        {
            var key = ToKey(relativeTargetPath);
            var partSize = PartSizeFor(file.Length, PartLimit);
            var lastWriteUtc = file.LastWriteTimeUtc;

            using var source = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.Read,
                bufferSize: 1024 * 1024, FileOptions.SequentialScan);
            // Every part's hash is computed before any request. Each part's signature needs its
            // payload hash up front, and the whole-file hash is part of the identity a resume is
            // checked against.
            var (sha256, partHashes) = HashParts(source, partSize, cancellationToken);

            // The last part is the remainder. With a 70 MiB file and 16 MiB parts, parts 1 to 4
            // are 16 MiB and part 5 is 70 - 64 = 6 MiB.
            long ExpectedPartLength(int partNumber) =>
                Math.Min(partSize, file.Length - ((long)partNumber - 1) * partSize);

            var staged = new Dictionary<int, string>();
            string? uploadId = null;
            var previous = resume?.Previous;
            if (previous is not null && previous.Key == key)
            {
                // A staged upload is continued only when everything that fixes its part layout and
                // content matches: a non-empty upload id, the same part size, length and
                // modification ticks, and the same whole-file SHA-256. Any difference would make
                // the listed parts describe other bytes.
                var identical = previous.UploadId.Length > 0 &&
                    previous.PartSize == partSize && previous.SourceLength == file.Length &&
                    previous.SourceLastWriteUtc.Ticks == lastWriteUtc.Ticks &&
                    string.Equals(previous.Sha256, sha256, StringComparison.OrdinalIgnoreCase);
                var listed = identical
                    ? TransientRetry.Run(_endpoint, cancellationToken,
                        () => ListParts(key, previous.UploadId, cancellationToken))
                    : null;
                if (listed is not null)
                {
                    uploadId = previous.UploadId;
                    foreach (var (partNumber, etag, remoteLength) in listed)
                    {
                        // Part numbers outside 1..partHashes.Count cannot belong to this layout
                        // and are ignored rather than trusted.
                        if (partNumber < 1 || partNumber > partHashes.Count)
                            continue;
                        // A listed part is kept only at exactly the size this layout expects. A
                        // part cut short, or one whose Size failed to parse and stayed 0, is
                        // uploaded again.
                        if (remoteLength != ExpectedPartLength(partNumber))
                            continue;
                        if (etag.Length == 0)
                            continue;
                        staged[partNumber] = etag;
                    }
                }
                else
                {
                    TryAbortMultipart(previous.Key, previous.UploadId);
                    // The mismatching staged upload is aborted and its record cleared before a
                    // fresh upload starts. Otherwise a later run could try to continue an upload
                    // id that no longer exists.
                    resume!.Save(null);
                }
            }

            if (uploadId is null)
            {
                uploadId = TransientRetry.Run(_endpoint, cancellationToken,
                    () => InitiateMultipart(key, lastWriteUtc, sha256, cancellationToken, storageClass));
                // The identity is recorded BEFORE the first part goes up: a process death after this
                // point leaves a staged upload the next transfer can continue.
                resume?.Save(new ResumableUploadState
                {
                    Key = key,
                    UploadId = uploadId,
                    PartSize = partSize,
                    SourceLength = file.Length,
                    SourceLastWriteUtc = lastWriteUtc,
                    Sha256 = sha256,
                    StartedUtc = DateTime.UtcNow
                });
            }

            var alreadyTransferred = 0L;
            // Bytes credited to parts that are reused. They are reported as ResumedBytes and as
            // the starting progress.
            foreach (var number in staged.Keys)
                alreadyTransferred += ExpectedPartLength(number);
            if (resume is not null)
                resume.ResumedBytes = alreadyTransferred;
            if (alreadyTransferred > 0L)
                progress?.Invoke(alreadyTransferred, file.Length);

            try
            {
                var etags = new List<string>(partHashes.Count);
                var sent = alreadyTransferred;
                for (var index = 0; index < partHashes.Count; index++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var partNumber = index + 1;
                    // A part the service already holds contributes its listed ETag. Completion
                    // needs every part's ETag in part order, including parts uploaded by an
                    // earlier run.
                    if (staged.TryGetValue(partNumber, out var staged_etag))
                    {
                        etags.Add(staged_etag);
                        continue;
                    }

                    var offset = (long)index * partSize;
                    var length = ExpectedPartLength(partNumber);
                    var partHash = partHashes[index];
                    var before = sent;
                    // Per-part progress is shifted by the bytes counted before this part. A retry
                    // restarts from the same "before", so the reported total never adds a failed
                    // attempt on top.
                    var partProgress = progress is null
                        ? null
                        : new FileStoreProgress((s, _) => progress(before + s, file.Length));
                    // Every attempt of one part replays the whole part - a duplicate of an accepted
                    // try replaces the same part, no leftover is possible.
                    etags.Add(TransientRetry.Run(_endpoint, cancellationToken, () =>
                    {
                        // A fresh segment stream on each attempt makes every retry read the part
                        // from its start.
                        using var part = new FileSegmentStream(source, offset, length);
                        return UploadPart(key, relativeTargetPath, uploadId, partNumber, part, partHash,
                            partProgress, cancellationToken);
                    }));
                    // Advanced only after the part succeeds, so "before" for the next part
                    // excludes bytes of attempts that failed.
                    sent += length;
                }

                CompleteMultipart(key, relativeTargetPath, uploadId, etags, file.Length, cancellationToken);
            }
            catch (Exception exception) when (resume is null || !TransientRetry.IsWorthResuming(exception, cancellationToken))
            {
                // The staged upload's parts stay for the next transfer - only a failure no repeat can
                // end discards them.
                TryAbortMultipart(key, uploadId);
                resume?.Save(null);
                throw;
            }
            // After completion the staged upload no longer exists; the cleared record keeps the
            // next transfer from listing a finished upload id.
            resume?.Save(null);
            progress?.Invoke(file.Length, file.Length);
            return sha256;
        }

        /// <summary>
        /// The staged upload's parts as the service records them — every page of the listing; null for
        /// a multipart upload there is no such record of (completed or aborted).
        /// </summary>
        private List<(int PartNumber, string ETag, long Length)>? ListParts(
            string key,
            string uploadId,
            CancellationToken cancellationToken)
        {
            var parts = new List<(int, string, long)>();
            string? marker = null;
            do
            {
                cancellationToken.ThrowIfCancellationRequested();
                var query = "uploadId=" + AwsSignatureV4.UriEncode(uploadId, false) +
                    (marker is null ? string.Empty : "&part-number-marker=" + AwsSignatureV4.UriEncode(marker, false));
                var what = "GET parts " + key;
                string body;
                using (var deadline = Deadline(cancellationToken))
                {
                    using var request = CreateRequest(HttpMethod.Get, BuildUri(key, query),
                        AwsSignatureV4.EmptyPayloadHash);
                    using var response = Send(request, deadline, what);
                    // 404 means the service has no such upload, whether completed or aborted. Null
                    // sends the caller to abort and start fresh.
                    if (response.StatusCode == HttpStatusCode.NotFound)
                        return null;
                    EnsureSuccess(response, what, deadline);
                    body = ReadBody(response, deadline, what);
                }

                var document = ParseDocument(body, what, "ListPartsResult");
                foreach (var element in document.Descendants())
                {
                    if (!string.Equals(element.Name.LocalName, "Part", StringComparison.Ordinal))
                        continue;
                    if (!int.TryParse(ChildValue(element, "PartNumber"), NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out var number))
                        continue;
                    // A Size that does not parse leaves 0, which later fails the expected-length
                    // check rather than being taken as valid.
                    long.TryParse(ChildValue(element, "Size"), NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out var length);
                    parts.Add((number, ChildValue(element, "ETag") ?? string.Empty, length));
                }

                marker = null;
                if (string.Equals(FindValue(document, "IsTruncated"), "true", StringComparison.OrdinalIgnoreCase))
                {
                    marker = FindValue(document, "NextPartNumberMarker");
                    // A truncated page without a marker would loop forever or drop parts, so it
                    // fails instead.
                    if (string.IsNullOrEmpty(marker))
                        throw new FileStoreException($"{what}: the list of parts is incomplete and the service gave no marker to continue.");
                }
            }
            while (marker is not null);

            return parts;
        }

        /// <summary>
        /// One streaming pass over the file - the whole SHA-256 and every part's SHA-256, without
        /// holding a part in memory (the part size is sixteen MiB and more, see PartSizeFor).
        /// </summary>
        private static (string FileSha256, List<string> PartSha256s) HashParts(
            FileStream source,
            long partSize,
            CancellationToken cancellationToken)
        {
            using var whole = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            using var part = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var partHashes = new List<string>();
            var buffer = new byte[1024 * 1024];
            long inPart = 0;
            // Hashing starts from the beginning whatever the stream's position. The parts read
            // later use their own offsets into the same stream.
            source.Position = 0;
            int read;
            while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var offset = 0;
                while (offset < read)
                {
                    // A read is split where a part ends, so each byte goes into exactly one part
                    // hash. With 16 MiB parts and 1 MiB reads the split falls on a read boundary,
                    // but a part size that is not a multiple of the buffer splits inside a read.
                    var take = (int)Math.Min(read - offset, partSize - inPart);
                    whole.AppendData(buffer, offset, take);
                    part.AppendData(buffer, offset, take);
                    offset += take;
                    inPart += take;
                    if (inPart == partSize)
                    {
                        // GetHashAndReset ends one part's hash and leaves the same instance ready
                        // for the next part.
                        partHashes.Add(ToHex(part.GetHashAndReset()));
                        inPart = 0;
                    }
                }
            }
            // Only a trailing partial part adds a hash here. A file that is an exact multiple of
            // the part size gets no empty extra part, so partHashes.Count equals the part count.
            if (inPart > 0)
                partHashes.Add(ToHex(part.GetHashAndReset()));
            return (ToHex(whole.GetHashAndReset()), partHashes);
        }

        private static string ToHex(byte[] hash) => Convert.ToHexString(hash).ToLowerInvariant();

        private string InitiateMultipart(
            string key,
            DateTime lastWriteUtc,
            string sha256,
            CancellationToken cancellationToken,
            string? storageClass = null) =>
            InitiateMultipart(key, cancellationToken,
                (LastWriteMetadataHeader, ToMetadataStamp(lastWriteUtc)),
                (Sha256MetadataHeader, sha256),
                UploadClassHeader(storageClass));

        private string InitiateMultipart(
            string key,
            CancellationToken cancellationToken,
            params (string Name, string Value)[] headers)
        {
            var what = "POST uploads " + key;
            using var deadline = Deadline(cancellationToken);
            using var request = CreateRequest(HttpMethod.Post, BuildUri(key, "uploads="), AwsSignatureV4.EmptyPayloadHash, headers);
            // An empty body is set explicitly, so the POST carries a content length of zero.
            request.Content = new ByteArrayContent(Array.Empty<byte>());
            using var response = Send(request, deadline, what);
            EnsureSuccess(response, what, deadline);
            var body = ReadBody(response, deadline, what);
            // A 200 answer without an upload id is treated as a failure; no upload can continue
            // without it.
            var uploadId = ParseElement(body, "UploadId");
            if (string.IsNullOrEmpty(uploadId))
                throw new FileStoreException("The S3 destination did not return an upload id for the multipart upload.", response.StatusCode);
            return uploadId!;
        }

        private string UploadPart(
            string key,
            string relativeTargetPath,
            string uploadId,
            int partNumber,
            Stream part,
            string partHash,
            FileStoreProgress? progress,
            CancellationToken cancellationToken)
        {
            // Query parameters in sorted NAME order.
            var query = string.Format(CultureInfo.InvariantCulture,
                "partNumber={0}&uploadId={1}", partNumber, AwsSignatureV4.UriEncode(uploadId, false));
            var what = string.Format(CultureInfo.InvariantCulture,
                "PUT {0} (part {1})", relativeTargetPath, partNumber);
            return Put(BuildUri(key, query), what, partHash, part, part.Length, progress, cancellationToken);
        }

        private void CompleteMultipart(
            string key,
            string relativeTargetPath,
            string uploadId,
            List<string> etags,
            long expectedLength,
            CancellationToken cancellationToken)
        {
            TransientRetry.Run(_endpoint, cancellationToken,
                () => CompleteMultipartOnce(key, uploadId, etags, cancellationToken));
        }

        private void CompleteMultipartOnce(
            string key,
            string uploadId,
            List<string> etags,
            CancellationToken cancellationToken)
        {
            // Parts are numbered by list position, so etags must hold exactly one ETag per part,
            // in part order, starting at part 1.
            var xml = new StringBuilder("<CompleteMultipartUpload>");
            for (var index = 0; index < etags.Count; index++)
            {
                xml.Append("<Part><PartNumber>")
                   .Append((index + 1).ToString(CultureInfo.InvariantCulture))
                   .Append("</PartNumber><ETag>")
                   .Append(etags[index])
                   .Append("</ETag></Part>");
            }
            xml.Append("</CompleteMultipartUpload>");
            var completeBody = Encoding.UTF8.GetBytes(xml.ToString());

            var query = "uploadId=" + AwsSignatureV4.UriEncode(uploadId, false);
            var what = "POST complete " + key;
            using var deadline = Deadline(cancellationToken);
            using var request = CreateRequest(HttpMethod.Post, BuildUri(key, query), AwsSignatureV4.HashPayload(completeBody));
            request.Content = new ByteArrayContent(completeBody);
            using var response = Send(request, deadline, what);
            EnsureSuccess(response, what, deadline);

            // A failure can hide under an HTTP 200.
            var body = ReadBody(response, deadline, what);
            // Completion can answer 200 and still fail in the body, so the body is checked after
            // the status.
            ThrowIfErrorBody(body, what);
        }

        private void TryAbortMultipart(string key, string uploadId)
        {
            try
            {
                // CancellationToken.None lets the abort still run when the failure being handled
                // is the caller's cancellation.
                AbortMultipart(key, uploadId, CancellationToken.None);
            }
            catch
            {
                // Best effort - the original failure stays the one reported.
            }
        }

        private void AbortMultipart(string key, string uploadId, CancellationToken cancellationToken)
        {
            var what = "DELETE uploads " + key;
            var query = "uploadId=" + AwsSignatureV4.UriEncode(uploadId, false);
            using var deadline = Deadline(cancellationToken);
            using var request = CreateRequest(HttpMethod.Delete, BuildUri(key, query), AwsSignatureV4.EmptyPayloadHash);
            using var response = Send(request, deadline, what);
            // An upload the service no longer knows counts as already aborted.
            if (response.StatusCode == HttpStatusCode.NotFound)
                return;
            EnsureSuccess(response, what, deadline);
        }

        /// <summary>
        /// Aborts every in-progress multipart upload OLDER than the given span and returns how many
        /// were aborted - the orphans of interrupted large transfers keep their parts (and their bill)
        /// indefinitely. The whole listing is read first, restricted to the store's own prefix, and the
        /// uploads are aborted after.
        /// </summary>
        public int AbortIncompleteUploads(TimeSpan olderThan, CancellationToken cancellationToken = default)
        {
            // Only uploads initiated before the cutoff are aborted; younger ones may belong to
            // transfers still running.
            var cutoff = DateTime.UtcNow - olderThan;
            var orphans = new List<(string Key, string UploadId)>();
            string? keyMarker = null;
            string? uploadMarker = null;
            do
            {
                cancellationToken.ThrowIfCancellationRequested();
                var query = new StringBuilder("uploads=");
                // The listing is limited to the store's prefix, so uploads by others in the same
                // bucket are never touched.
                if (_prefix.Length > 0)
                    query.Append("&prefix=").Append(AwsSignatureV4.UriEncode(_prefix, false));
                if (keyMarker is not null)
                    query.Append("&key-marker=").Append(AwsSignatureV4.UriEncode(keyMarker, false));
                if (uploadMarker is not null)
                    query.Append("&upload-id-marker=").Append(AwsSignatureV4.UriEncode(uploadMarker, false));

                var what = "GET uploads " + _prefix;
                string body;
                using (var deadline = Deadline(cancellationToken))
                {
                    using var request = CreateRequest(HttpMethod.Get, BuildUri(string.Empty, query.ToString()),
                        AwsSignatureV4.EmptyPayloadHash);
                    using var response = Send(request, deadline, what);
                    EnsureSuccess(response, what, deadline);
                    body = ReadBody(response, deadline, what);
                }

                var document = ParseDocument(body, what, "ListMultipartUploadsResult");
                foreach (var element in document.Descendants())
                {
                    if (!string.Equals(element.Name.LocalName, "Upload", StringComparison.Ordinal))
                        continue;
                    var key = ChildValue(element, "Key");
                    var uploadId = ChildValue(element, "UploadId");
                    if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(uploadId))
                        continue;
                    // An upload with no parseable Initiated time is skipped rather than aborted.
                    if (!DateTime.TryParse(ChildValue(element, "Initiated"),
                        CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                        out var initiated))
                        continue;
                    // A young upload may finish any minute.
                    if (initiated < cutoff)
                        orphans.Add((key!, uploadId!));
                }

                uploadMarker = null;
                keyMarker = null;
                if (string.Equals(FindValue(document, "IsTruncated"), "true", StringComparison.OrdinalIgnoreCase))
                {
                    keyMarker = FindValue(document, "NextKeyMarker");
                    uploadMarker = FindValue(document, "NextUploadIdMarker");
                    // Paging needs the key marker; a truncated listing without one fails rather
                    // than returning a partial count.
                    if (string.IsNullOrEmpty(keyMarker))
                        throw new FileStoreException($"{what}: the listing is incomplete and the service gave no marker to continue.");
                }
            }
            while (keyMarker is not null);

            // Aborting starts only after the whole listing is read, so the pages are not changed
            // while they are being read.
            var aborted = 0;
            foreach (var (key, uploadId) in orphans)
            {
                // Aborts run with the caller's token; a failing abort stops the loop and the
                // exception replaces the count.
                AbortMultipart(key, uploadId, cancellationToken);
                aborted++;
            }
            return aborted;
        }

        /// <summary>
        /// Sends one PUT and returns the server's "ETag".
        /// </summary>
        private string Put(
            Uri uri,
            string what,
            string payloadHash,
            Stream content,
            long length,
            FileStoreProgress? progress,
            CancellationToken cancellationToken,
            params (string Name, string Value)[] extraHeaders)
        {
            using var deadline = Deadline(cancellationToken);
            // Every sent block extends the deadline, whatever the transfer's total size.
            var reporting = new FileStoreProgress((sent, total) =>
            {
                deadline.Extend();
                // A callback answering false is passed on, letting the caller stop the transfer.
                return progress is null || progress(sent, total);
            });
            using var request = CreateRequest(HttpMethod.Put, uri, payloadHash, extraHeaders);
            // The content stream reports sent blocks and observes the deadline's token, so a
            // stalled send is cancelled by the deadline.
            request.Content = new ProgressStreamContent(content, length, reporting, deadline.Token);
            using var response = Send(request, deadline, what);
            EnsureSuccess(response, what, deadline);
            // An answer without an ETag yields an empty string, not null.
            return ReadETag(response) ?? string.Empty;
        }

        private static string? ReadETag(HttpResponseMessage response)
        {
            // The typed ETag keeps its quotes; the raw header is the fallback when the typed parse
            // yields nothing.
            var etag = response.Headers.ETag?.Tag;
            if (string.IsNullOrEmpty(etag) && response.Headers.TryGetValues("ETag", out var values))
            {
                foreach (var value in values)
                {
                    etag = value;
                    break;
                }
            }
            return string.IsNullOrEmpty(etag) ? null : etag;
        }

        /// <summary>
        /// Asks the service to restore an archived object (RestoreObject) — a restored copy stays
        /// readable for <paramref name="days" /> days while the archive copy stays too.
        /// <paramref name="tier" /> trades speed against fee: EXPEDITED is the costliest and fastest,
        /// BULK the cheapest and slowest.
        /// </summary>
        /// <remarks><c>202 Accepted</c> starts the restore; <c>200</c> means a copy already exists under
        /// an earlier request; <c>409</c> (RestoreAlreadyInProgress) means one is running — each
        /// maps to its own outcome.</remarks>
        public RestoreRequestResult RequestRestore(
            string relativePath,
            RestoreTier tier,
            int? days,
            CancellationToken cancellationToken = default)
        {
            var key = ToKey(relativePath);
            var what = "POST restore " + key;

            // The restore request is a small XML document, signed by the hash of its bytes.
            var body = new StringBuilder(
                "<RestoreRequest xmlns=\"http://s3.amazonaws.com/doc/2006-03-01/\">");
            // Days is optional and is left out when null.
            if (days is { } lifetime)
                body.Append("<Days>").Append(lifetime.ToString(CultureInfo.InvariantCulture)).Append("</Days>");
            // The tier is written as its enum member name.
            body.Append("<GlacierJobParameters><Tier>").Append(tier.ToString())
                .Append("</Tier></GlacierJobParameters></RestoreRequest>");
            var payload = Encoding.UTF8.GetBytes(body.ToString());

            using var deadline = Deadline(cancellationToken);
            using var request = CreateRequest(HttpMethod.Post, BuildUri(key, "restore="),
                AwsSignatureV4.HashPayload(payload));
            request.Content = new ByteArrayContent(payload);
            using var response = Send(request, deadline, what);

            if (response.StatusCode == HttpStatusCode.Accepted)
                return RestoreRequestResult.Started;

            // 200 OK: the service already holds a restore copy from an earlier request.
            if (response.StatusCode == HttpStatusCode.OK)
                return RestoreRequestResult.AlreadyRestored;

            // 409 Conflict: a restore of this object is underway — never an error for the caller.
            if (response.StatusCode == HttpStatusCode.Conflict)
                return RestoreRequestResult.AlreadyInProgress;

            // Any other success status counts as started; any failure goes through the common
            // mapping, with a missing object as FileNotFoundException.
            EnsureSuccess(response, what, deadline, missingIsNotFound: true);
            return RestoreRequestResult.Started;
        }

        /// <summary>The storage-class header an upload should carry, or none for a bucket's default class.</summary>
        private (string Name, string Value) UploadClassHeader(string? storageClass)
        {
            // An explicit class wins; otherwise the endpoint's configured class is used, and with
            // neither no header is sent so the bucket default applies.
            var chosen = string.IsNullOrWhiteSpace(storageClass) ? _endpoint.S3StorageClass : storageClass;
            return string.IsNullOrWhiteSpace(chosen)
                ? (string.Empty, string.Empty)
                : ("x-amz-storage-class", chosen.Trim());
        }

        /// <summary>The header carrying a non-standard storage class — an absent header means STANDARD.</summary>
        private static (string Name, string Value) StorageClassHeader(string? storageClass) =>
            StorageClasses.IsNonStandard(storageClass)
                ? ("x-amz-storage-class", storageClass!)
                : (string.Empty, string.Empty);

        /// <summary>First value of a response header, or null.</summary>
        private static string? HeaderValue(HttpResponseMessage response, string name)
        {
            if (response.Headers.TryGetValues(name, out var values))
            {
                foreach (var value in values)
                    return value;
            }
            return null;
        }

        /// <summary>An object's "RestoreStatus": whether a restore is underway and until when its copy lives.</summary>
        private static (bool? InProgress, DateTime? ExpiresUtc) ReadRestoreStatus(XElement contents)
        {
            var status = contents.Elements().FirstOrDefault(e => e.Name.LocalName == "RestoreStatus");
            if (status is null)
                return (null, null);
            var inProgress = ChildValue(status, "IsRestoreInProgress");
            var expiry = ChildValue(status, "RestoreExpiryDate");
            DateTime? expiresUtc = null;
            if (!string.IsNullOrEmpty(expiry) && DateTime.TryParse(expiry, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed))
                expiresUtc = DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
            // Three states: null when the service said nothing, otherwise true or false from
            // IsRestoreInProgress.
            return (inProgress is null
                ? null
                : string.Equals(inProgress, "true", StringComparison.OrdinalIgnoreCase), expiresUtc);
        }

        private IEnumerable<FileStoreEntry> ListObjects(
            string prefix,
            bool recursive,
            int maxKeys,
            CancellationToken cancellationToken,
            bool includeFolderMarkers = false)
        {
            string? continuationToken = null;
            var returned = 0;
            do
            {
                cancellationToken.ThrowIfCancellationRequested();
                var query = new StringBuilder("list-type=2");
                if (prefix.Length > 0)
                    query.Append("&prefix=").Append(AwsSignatureV4.UriEncode(prefix, false));
                // The delimiter makes the service group deeper keys into CommonPrefixes, giving
                // one level per listing.
                if (!recursive)
                    query.Append("&delimiter=").Append(AwsSignatureV4.UriEncode("/", false));
                if (maxKeys > 0)
                    query.Append("&max-keys=").Append(maxKeys.ToString(CultureInfo.InvariantCulture));
                if (continuationToken is not null)
                    query.Append("&continuation-token=").Append(AwsSignatureV4.UriEncode(continuationToken, false));

                var what = "GET list " + prefix;
                string body;
                using (var deadline = Deadline(cancellationToken))
                {
                    // Amazon speaks the optional-attributes header, of which RestoreStatus is the one
                    // this program reads; the S3-compatible services are not asked.
                    using var request = CreateRequest(HttpMethod.Get, BuildUri(string.Empty, query.ToString()),
                        AwsSignatureV4.EmptyPayloadHash,
                        IsAws ? ("x-amz-optional-object-attributes", "RestoreStatus") : (string.Empty, string.Empty));
                    using var response = Send(request, deadline, what);
                    EnsureSuccess(response, what, deadline);
                    body = ReadBody(response, deadline, what);
                }

                var document = ParseListing(body, what);
                foreach (var element in document.Descendants())
                {
                    if (!string.Equals(element.Name.LocalName, "Contents", StringComparison.Ordinal))
                        continue;
                    var key = ChildValue(element, "Key");
                    if (string.IsNullOrEmpty(key))
                        continue;
                    // Keys ending in "/" are folder markers. They are dropped unless asked for, so
                    // a plain listing shows only real objects.
                    if (key!.EndsWith("/", StringComparison.Ordinal))
                    {
                        if (!includeFolderMarkers)
                            continue;
                        // A "/" object is a folder marker - reported as a folder.
                        yield return new FileStoreEntry(ToRelativePath(key.TrimEnd('/')), true, 0, DateTime.MinValue);
                        // Markers count toward maxKeys like objects; the listing stops as soon as
                        // the limit is reached.
                        if (maxKeys > 0 && ++returned >= maxKeys)
                            yield break;
                        continue;
                    }

                    // An unparseable Size or LastModified leaves 0 or MinValue rather than failing
                    // the whole listing.
                    long.TryParse(ChildValue(element, "Size"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var size);
                    DateTime.TryParse(ChildValue(element, "LastModified"), CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var modified);
                    var etag = ChildValue(element, "ETag");
                    var storageClass = ChildValue(element, "StorageClass");
                    var (restoreInProgress, restoredUntil) = ReadRestoreStatus(element);
                    yield return new FileStoreEntry(ToRelativePath(key), false, size, modified)
                    {
                        ETag = string.IsNullOrEmpty(etag) ? null : etag,
                        StorageClass = string.IsNullOrEmpty(storageClass) ? StandardStorageClass : storageClass,
                        RestoreInProgress = restoreInProgress,
                        RestoredUntilUtc = restoredUntil
                    };
                    if (maxKeys > 0 && ++returned >= maxKeys)
                        yield break;
                }

                // Common prefixes are reported as folders after the objects of each page and do
                // not count toward maxKeys.
                if (!recursive)
                {
                    foreach (var element in document.Descendants())
                    {
                        if (!string.Equals(element.Name.LocalName, "CommonPrefixes", StringComparison.Ordinal))
                            continue;
                        var commonPrefix = ChildValue(element, "Prefix");
                        if (string.IsNullOrEmpty(commonPrefix))
                            continue;
                        yield return new FileStoreEntry(ToRelativePath(commonPrefix!.TrimEnd('/')), true, 0, DateTime.MinValue);
                    }
                }

                continuationToken = null;
                // A truncated page without a continuation token fails rather than returning a
                // silently partial listing.
                if (string.Equals(FindValue(document, "IsTruncated"), "true", StringComparison.OrdinalIgnoreCase))
                {
                    continuationToken = FindValue(document, "NextContinuationToken");
                    if (string.IsNullOrEmpty(continuationToken))
                        throw new FileStoreException($"{what}: the listing is incomplete and the service gave no continuation token.");
                }
            }
            while (continuationToken is not null);
        }

        /// <summary>One bucket of the account's listing - its creation time and, when the service reports it, its own region.</summary>
        internal sealed record S3Bucket(string Name, DateTime CreatedUtc, string? Region);

        /// <summary>
        /// Lists every bucket the access keys own (ListBuckets) - the setup dialog's picker answers from
        /// this, so nobody retypes a name the account already spells. Paged by the continuation token;
        /// each entry carries its own region when the service reports one.
        /// </summary>
        internal List<S3Bucket> ListBuckets(CancellationToken cancellationToken = default)
        {
            var buckets = new List<S3Bucket>();
            string? continuationToken = null;
            var adoptedRegion = false;
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var query = continuationToken is null
                    ? string.Empty
                    : "continuation-token=" + AwsSignatureV4.UriEncode(continuationToken, false);
                const string what = "GET buckets";
                string body;
                using (var deadline = Deadline(cancellationToken))
                {
                    using var request = CreateRequest(HttpMethod.Get, BuildUri(string.Empty, query),
                        AwsSignatureV4.EmptyPayloadHash);
                    using var response = Send(request, deadline, what);
                    // A stale or absent pin, signed anyway: the service names its own region - adopt it once.
                    if (!response.IsSuccessStatusCode)
                    {
                        // Same single adoption as EnsureAvailable; continue repeats the same page
                        // with the corrected signing region.
                        if (!adoptedRegion && TryAdoptReportedRegion(response, deadline, what))
                        {
                            adoptedRegion = true;
                            continue;
                        }
                        throw response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
                            ? new UnauthorizedAccessException(
                                $"Listing the buckets at {_baseUri.Host} was refused - check the access key and secret, or name the bucket.")
                            : new FileStoreException($"{what} failed: {(int)response.StatusCode} {response.ReasonPhrase}", response.StatusCode);
                    }
                    body = ReadBody(response, deadline, what);
                }

                var document = ParseDocument(body, what, "ListAllMyBucketsResult");
                foreach (var element in document.Descendants())
                {
                    if (!string.Equals(element.Name.LocalName, "Bucket", StringComparison.Ordinal))
                        continue;
                    var name = ChildValue(element, "Name");
                    if (string.IsNullOrEmpty(name))
                        continue;
                    DateTime.TryParse(
                        ChildValue(element, "CreationDate"), CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var created);
                    var region = ChildValue(element, "BucketRegion");
                    buckets.Add(new S3Bucket(name!, created,
                        string.IsNullOrWhiteSpace(region) ? null : region!.Trim()));
                }

                // Paging ends when the answer carries no ContinuationToken; services that do not
                // page answer in one document.
                continuationToken = FindValue(document, "ContinuationToken");
                if (string.IsNullOrEmpty(continuationToken))
                    return buckets;
            }
        }

        private static XDocument ParseListing(string body, string what)
        {
            return ParseDocument(body, what, "ListBucketResult");
        }

        /// <summary>Parses a response whose ROOT element is the named one - anything else fails.</summary>
        private static XDocument ParseDocument(string body, string what, string rootName)
        {
            var message = $"{what}: the service's answer is not an S3 listing.";
            XDocument document;
            try
            {
                document = XDocument.Parse(body);
            }
            catch (XmlException exception)
            {
                throw new FileStoreException(message, null, exception);
            }
            // The root element is checked, so an HTML page or an error document answered with 200
            // fails instead of parsing as an empty listing.
            if (!string.Equals(document.Root?.Name.LocalName, rootName, StringComparison.Ordinal))
                throw new FileStoreException(message);
            return document;
        }

        /// <summary>First direct child with the given local name - the local-name match also takes any XML namespace the service uses.</summary>
        private static string? ChildValue(XElement parent, string localName)
        {
            foreach (var element in parent.Elements())
            {
                if (string.Equals(element.Name.LocalName, localName, StringComparison.Ordinal))
                    return element.Value;
            }
            return null;
        }

        /// <summary>First element anywhere under the document with the given local name.</summary>
        private static string? FindValue(XDocument document, string localName)
        {
            foreach (var element in document.Descendants())
            {
                if (string.Equals(element.Name.LocalName, localName, StringComparison.Ordinal))
                    return element.Value;
            }
            return null;
        }

        /// <summary>First matching element of an XML fragment, or null when it does not parse.</summary>
        private static string? ParseElement(string xml, string localName)
        {
            try
            {
                return FindValue(XDocument.Parse(xml), localName);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A copy or multipart completion can answer HTTP 200 and then report the failure inside
        /// an &lt;Error&gt; element - such a body must not pass as success.
        /// </summary>
        private static void ThrowIfErrorBody(string body, string what)
        {
            // A plain substring test skips the XML parse for the usual success body. Only a body
            // containing "<Error" is parsed.
            if (body.IndexOf("<Error", StringComparison.OrdinalIgnoreCase) < 0)
                return;
            var code = ParseElement(body, "Code");
            var message = ParseElement(body, "Message") ?? code ?? "unknown reason";
            // Out-of-space and archived-object errors get their own exception types, so callers
            // can tell them apart from a generic failure.
            if (IsOutOfSpace(status: null, code))
                throw new FileStoreFullException($"{what} failed: {message} - the destination is out of space.") { ErrorCode = code };
            if (code == InvalidObjectStateCode)
                throw new FileStoreArchivedException(
                    $"{what} failed: {message} - the object is archived and must be restored first.") { ErrorCode = code };
            throw new FileStoreException($"{what} failed: {message}") { ErrorCode = code };
        }

        private HttpRequestMessage CreateRequest(
            HttpMethod method,
            Uri uri,
            string payloadSha256,
            params (string Name, string Value)[] extraHeaders)
        {
            var request = new HttpRequestMessage(method, uri);
            foreach (var (name, value) in extraHeaders)
            {
                // Tuples with an empty name let callers pass "no header" in the same argument
                // list, such as the optional storage-class and attributes headers.
                if (!string.IsNullOrEmpty(name) && value is not null)
                    request.Headers.TryAddWithoutValidation(name, value);
            }
            // Signing comes last because the signature covers the headers already added. A header
            // added after this line would invalidate it.
            AwsSignatureV4.Sign(request, _endpoint.UserName, _endpoint.Secret!, _region!, payloadSha256, DateTime.UtcNow);
            return request;
        }

        private RequestDeadline Deadline(CancellationToken cancellationToken) => new(_endpoint.Timeout, cancellationToken);

        private HttpResponseMessage Send(HttpRequestMessage request, RequestDeadline deadline, string what)
        {
            try
            {
                // ResponseHeadersRead returns once headers arrive; the body is still on the wire
                // and its reads are covered by the deadline separately. The synchronous wait keeps
                // this interface blocking.
                return _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token).GetAwaiter().GetResult();
            }
            catch (Exception exception) when (deadline.Expired)
            {
                throw deadline.TimedOut(what, exception);
            }
        }

        /// <summary>
        /// Reads the whole body as text - an XML listing or error document. Every block that arrives
        /// extends the deadline.
        /// </summary>
        private static string ReadBody(HttpResponseMessage response, RequestDeadline deadline, string what)
        {
            try
            {
                using var stream = response.Content.ReadAsStreamAsync(deadline.Token).GetAwaiter().GetResult();
                using var buffered = new MemoryStream();
                var buffer = new byte[64 * 1024];
                int read;
                while ((read = stream.ReadAsync(buffer, 0, buffer.Length, deadline.Token).GetAwaiter().GetResult()) > 0)
                {
                    buffered.Write(buffer, 0, read);
                    // Bytes arrive: the silence limit runs again from here.
                    deadline.Extend();
                }
                buffered.Position = 0;
                using var reader = new StreamReader(buffered, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
                return reader.ReadToEnd();
            }
            catch (Exception exception) when (deadline.Expired)
            {
                throw deadline.TimedOut(what, exception);
            }
        }

        /// <summary>Maps an unsuccessful answer to the exception that describes it.</summary>
        private static void EnsureSuccess(
            HttpResponseMessage response,
            string what,
            RequestDeadline deadline,
            bool missingIsNotFound = false)
        {
            if (response.IsSuccessStatusCode)
                return;

            string? code = null;
            string? message = null;
            try
            {
                // The body is read only to add the service's Code and Message; failing to read it
                // still leaves the status to classify the error.
                var body = ReadBody(response, deadline, what);
                code = ParseElement(body, "Code");
                message = ParseElement(body, "Message");
            }
            catch (IOException)
            {
                // The diagnosis is optional - the status alone still classifies the failure.
            }
            catch (HttpRequestException)
            {
            }

            var status = response.StatusCode;
            var detail = $"{what} failed: {(int)status} {response.ReasonPhrase}"
                + (string.IsNullOrEmpty(code) ? string.Empty : " (" + code + ")")
                + (string.IsNullOrEmpty(message) ? string.Empty : " - " + message);

            // Arm order matters: out-of-space and archived-object codes are checked before the
            // plain status arms, so a 403 carrying InvalidObjectState reports the archive state,
            // not access.
            throw status switch
            {
                _ when IsOutOfSpace(status, code) => new FileStoreFullException(detail + " - the destination is out of space.", status) { ErrorCode = code },
                // An object in an archive tier cannot be read, copied or overwritten before it is
                // restored - its own error, so a backup can say so rather than report a bare failure.
                _ when code == InvalidObjectStateCode => new FileStoreArchivedException(
                    detail + " - the object is archived and must be restored first.", status) { ErrorCode = code },
                HttpStatusCode.Unauthorized => new UnauthorizedAccessException(detail),
                HttpStatusCode.Forbidden => new UnauthorizedAccessException(detail),
                HttpStatusCode.NotFound when missingIsNotFound => new FileNotFoundException(detail),
                // A body too large for the service is its own reason.
                HttpStatusCode.RequestEntityTooLarge => new FileStoreException(detail + " - the service does not accept a file this large.", status) { ErrorCode = code },
                // "EntityTooLarge" is the service's own word for the same.
                _ when code == "EntityTooLarge" => new FileStoreException(detail + " - the service does not accept a file this large.", status) { ErrorCode = code },
                _ => new FileStoreException(detail, status) { ErrorCode = code }
            };
        }

        /// <summary>
        /// A destination that is out of space answers HTTP 507 (Insufficient Storage) or names it in
        /// its error - so a report can say what happened rather than leave the reader to work the
        /// status code out. QuotaExceeded is the word for an account quota; the XMinio codes
        /// are what MinIO-backed services answer with (bucket quota / storage full).
        /// </summary>
        private static bool IsOutOfSpace(HttpStatusCode? status, string? code) =>
            status == HttpStatusCode.InsufficientStorage
            || code is "QuotaExceeded" or "XMinioStorageFull" or "XMinioAdminBucketQuotaExceeded";

        /// <summary>Where the endpoint's service answers, as an absolute base URI with no trailing slash.</summary>
        private static string ServiceLocation(StorageEndpoint endpoint)
        {
            var location = (endpoint.Location ?? string.Empty).Trim();
            if (location.Length == 0)
                throw new ArgumentException("An S3 destination needs a service URL.", nameof(endpoint));

            // A bare "s3.eu-central-1.amazonaws.com" is a valid location too - the scheme the profile's
            // own SSL switch names is added when the location carries none.
            if (location.IndexOf("://", StringComparison.Ordinal) < 0)
                location = (endpoint.UseSsl ? "https://" : "http://") + location;
            return location.TrimEnd('/');
        }

        /// <summary>
        /// The addressing style picks where the bucket name goes: virtual-hosted puts it in front of
        /// the HOST name (bucket.s3.amazonaws.com), path style keeps it in the request path
        /// (localhost:9000/bucket/...) - the style of MinIO, local emulators and most self-hosted services.
        /// </summary>
        private static Uri BuildBucketUri(StorageEndpoint endpoint)
        {
            var baseUrl = ServiceLocation(endpoint);

            if (endpoint.S3VirtualHostedStyle)
            {
                var builder = new UriBuilder(baseUrl);
                var bucketHost = endpoint.BucketName.Trim().ToLowerInvariant();
                // The bucket is put into the host name only if the result is a valid DNS name;
                // names with characters a host cannot hold are rejected at construction.
                if (Uri.CheckHostName(bucketHost + "." + builder.Host) != UriHostNameType.Dns)
                    throw new ArgumentException("The bucket name cannot be part of a host name.", nameof(endpoint));
                builder.Host = bucketHost + "." + builder.Host;
                // The base path ends in "/" so BuildUri can trim it and append keys uniformly.
                builder.Path = builder.Path.TrimEnd('/') + "/";
                return builder.Uri;
            }

            // Every character outside the unreserved set the bucket name carries becomes a percent
            // triplet: a raw "#", "?" or space would truncate or break the URL, and a raw "&" would split
            // it into MULTIPLE query parameters.
            var bucket = AwsSignatureV4.UriEncode(endpoint.BucketName.Trim(), false);
            return new Uri(baseUrl + "/" + bucket + "/");
        }

        /// <summary>
        /// The region signing starts from: the profile's own pin, else one read from an Amazon
        /// host name, else us-east-1 - what "https://s3.amazonaws.com" signs by, and what a
        /// self-hosted service that ignores the region still expects. A wrong one is corrected from
        /// the service's own answer (see <see cref="TryAdoptReportedRegion" />).
        /// </summary>
        private static string ResolveInitialRegion(StorageEndpoint endpoint, Uri baseUri)
        {
            if (!string.IsNullOrWhiteSpace(endpoint.Region))
                return endpoint.Region!.Trim();

            var fromHost = DeriveRegionFromHost(baseUri.Host);
            return fromHost ?? "us-east-1";
        }

        /// <summary>
        /// <c>s3.eu-central-1.amazonaws.com</c>, <c>s3-us-west-2.amazonaws.com</c> (legacy-dashed) and
        /// <c>bucket.s3.eu-west-1.amazonaws.com</c> carry the region.
        /// </summary>
        private static string? DeriveRegionFromHost(string host)
        {
            if (string.IsNullOrEmpty(host))
                return null;

            // Only Amazon hosts are searched for a region; other services keep the pin or the
            // us-east-1 default.
            if (host.IndexOf("amazonaws.com", StringComparison.OrdinalIgnoreCase) < 0)
                return null;

            // "s3-us-west-2" carries its region after the DASH.
            foreach (var label in host.Split('.'))
            {
                // The legacy dashed form is checked first: "s3-us-west-2.amazonaws.com" gives
                // "us-west-2". The first such label wins.
                if (label.StartsWith("s3-", StringComparison.OrdinalIgnoreCase) && label.Length > 3)
                    return label.Substring(3);
            }

            var labels = host.Split('.');
            for (var index = 0; index < labels.Length - 1; index++)
            {
                if (!string.Equals(labels[index], "s3", StringComparison.OrdinalIgnoreCase))
                    continue;
                // If the next label is "amazonaws", s3 alone is the global endpoint (no region).
                if (string.Equals(labels[index + 1], "amazonaws", StringComparison.OrdinalIgnoreCase))
                    continue;
                // The label after "s3" is the region: "bucket.s3.eu-west-1.amazonaws.com" gives
                // "eu-west-1".
                return labels[index + 1];
            }
            return null;
        }

        /// <summary>
        /// A service that names the bucket's region in its failure - the "x-amz-bucket-region" header
        /// or a "Region" element in the XML error - has its region adopted. Returns true when a
        /// different region was adopted (the caller repeats its request once).
        /// </summary>
        private bool TryAdoptReportedRegion(HttpResponseMessage response, RequestDeadline deadline, string what)
        {
            string? reported = null;
            if (response.Headers.TryGetValues("x-amz-bucket-region", out var values))
            {
                foreach (var value in values)
                {
                    reported = value;
                    break;
                }
            }

            if (string.IsNullOrWhiteSpace(reported))
            {
                try
                {
                    // Without the header, the XML error body may name the region. A body that
                    // cannot be read leaves the region unchanged.
                    reported = ParseElement(ReadBody(response, deadline, what), "Region");
                }
                catch (IOException)
                {
                    // The diagnosis is optional.
                }
                catch (HttpRequestException)
                {
                }
            }

            reported = reported?.Trim();
            // Nothing is adopted when no region is reported or it equals the current one.
            // Repeating with the same region would fail again.
            if (string.IsNullOrEmpty(reported) || string.Equals(reported, _region, StringComparison.OrdinalIgnoreCase))
                return false;

            // The corrected region is kept for every later request of this instance, not only the
            // repeated one.
            _region = reported;
            return true;
        }

        /// <summary>
        /// Trims separators and adds the trailing "/" so every visible key name is "prefix" + path and
        /// unrelated content under the same bucket is never listed. Empty means the bucket root itself.
        /// </summary>
        private static string NormalizePrefix(string? prefix)
        {
            // Backslashes become slashes and outer separators are dropped: "\backups\pc1\" becomes
            // "backups/pc1/". Every key then starts with the prefix.
            var normalized = (prefix ?? string.Empty).Replace('\\', '/').Trim('/', ' ');
            return normalized.Length == 0 ? string.Empty : normalized + "/";
        }

        /// <summary>
        /// The request URI: the bucket root, the key path, and a pre-built query string.
        /// The key is percent-encoded once here, so a key with spaces, "?" or "&amp;" neither
        /// diverges from what is signed nor splits into multiple query parameters.
        /// </summary>
        private Uri BuildUri(string key, string? query = null)
        {
            var root = _baseUri.GetLeftPart(UriPartial.Path).TrimEnd('/');
            // An empty key addresses the bucket root, which keeps its trailing slash; a key is
            // percent-encoded once for both the URL and the signature.
            var encodedKey = key.Length == 0 ? string.Empty : "/" + AwsSignatureV4.UriEncode(key, true);
            // The query is appended as given, so callers encode its values and order its
            // parameters themselves.
            var encodedQuery = string.IsNullOrEmpty(query) ? string.Empty : "?" + query;
            if (encodedKey.Length == 0)
                root += "/";
            return new Uri(root + encodedKey + encodedQuery);
        }

        /// <summary>The S3 object name of a store-relative windows path, prefix included - forward slashes, no leading slash.</summary>
        private string ToKey(string relativePath)
        {
            // A Windows-style relative path becomes a key under the prefix: "docs\a.txt" with
            // prefix "backups/" gives "backups/docs/a.txt". An empty path gives the prefix alone.
            var key = (relativePath ?? string.Empty).Replace('\\', '/').Trim('/');
            return _prefix + key;
        }

        /// <summary>The store-relative windows path of an object name - the inverse of <see cref="ToKey" />.</summary>
        private string ToRelativePath(string key)
        {
            var relative = key ?? string.Empty;
            // Keys outside the prefix keep their full name; only a matching prefix is removed
            // before slashes turn back into backslashes.
            if (_prefix.Length > 0 && relative.StartsWith(_prefix, StringComparison.Ordinal))
                relative = relative.Substring(_prefix.Length);
            return relative.Replace('/', '\\');
        }

        /// <summary>The modification-time stamp: round-trip form, so nothing is lost between the store and the next read.</summary>
        private static string ToMetadataStamp(DateTime utc) => utc.ToString("o", CultureInfo.InvariantCulture);

        /// <summary>
        /// The stored modification time - the user metadata written at upload, or the service's own
        /// last-modified timestamp for objects no backup wrote.
        /// </summary>
        private static DateTime ReadLastWriteTime(HttpResponseMessage response)
        {
            if (response.Headers.TryGetValues(LastWriteMetadataHeader, out var values))
            {
                foreach (var value in values)
                {
                    // The first stamp that parses wins; without one, the service's own
                    // Last-Modified time is used, or MinValue when neither exists.
                    if (DateTime.TryParse(value, CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var stamped))
                        return stamped;
                }
            }
            var lastModified = response.Content.Headers.LastModified;
            return lastModified.HasValue ? lastModified.Value.UtcDateTime : DateTime.MinValue;
        }

        /// <summary>
        /// The body of a GET, read as it arrives. The deadline runs only while a read waits for the
        /// network; disposing the stream disposes the response and the deadline.
        /// </summary>
        internal sealed class ResponseStream : Stream
        {
            private readonly HttpResponseMessage _response;
            private readonly RequestDeadline _deadline;
            private readonly string _what;
            private readonly Stream _inner;

            public ResponseStream(HttpResponseMessage response, RequestDeadline deadline, string what)
            {
                _response = response;
                _deadline = deadline;
                _what = what;
                try
                {
                    _inner = response.Content.ReadAsStreamAsync(deadline.Token).GetAwaiter().GetResult();
                }
                catch (Exception exception) when (deadline.Expired)
                {
                    throw deadline.TimedOut(what, exception);
                }
                // The deadline is paused between reads. Time the consumer spends on a block is not
                // counted as network silence.
                _deadline.Pause();
            }

            public override bool CanRead => true;

            public override bool CanSeek => false;

            public override bool CanWrite => false;

            /// <summary>
            /// Length is known only when the response carries Content-Length; otherwise it throws
            /// like any non-seekable stream.
            /// </summary>
            public override long Length => _response.Content.Headers.ContentLength ?? throw new NotSupportedException();

            public override long Position
            {
                get => throw new NotSupportedException();
                set => throw new NotSupportedException();
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                // Each read restarts the silence limit; it is paused again in finally whether the
                // read succeeded or threw.
                _deadline.Extend();
                try
                {
                    return _inner.ReadAsync(buffer, offset, count, _deadline.Token).GetAwaiter().GetResult();
                }
                catch (Exception exception) when (_deadline.Expired)
                {
                    throw _deadline.TimedOut(_what, exception);
                }
                finally
                {
                    _deadline.Pause();
                }
            }

            public override void Flush()
            {
            }

            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

            public override void SetLength(long value) => throw new NotSupportedException();

            public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

            /// <summary>
            /// The stream owns the response and the deadline, so disposing it releases the
            /// connection and the deadline's resources.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    _inner.Dispose();
                    _response.Dispose();
                    _deadline.Dispose();
                }
                base.Dispose(disposing);
            }
        }
    }
}
