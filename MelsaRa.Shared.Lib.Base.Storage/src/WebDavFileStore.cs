using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace MelsaRa.Shared.Lib.Base.Storage;

/// <summary>
/// A destination on a WebDAV server (RFC 4918). PROPFIND reads entries and listings, PUT and GET carry
/// the files, MKCOL makes folders, and MOVE and DELETE move and remove files and whole folders on the
/// server. The endpoint's <see cref="StorageEndpoint.Location" /> is the URL of the folder the store is
/// rooted at (a bare host takes the scheme <see cref="StorageEndpoint.UseSsl" /> names); UserName and
/// Secret go with every request as HTTP Basic credentials. Each request carries the endpoint's sliding
/// deadline; reads, deletes and uploads (which are replayed whole) are repeated after a passing fault,
/// a move is not.
/// </summary>
public sealed class WebDavFileStore : IFileStore, IFolderOperations
{
    private static readonly HttpMethod PropFindMethod = new("PROPFIND");
    private static readonly HttpMethod MkColMethod = new("MKCOL");
    private static readonly HttpMethod MoveMethod = new("MOVE");
    private static readonly XNamespace Dav = "DAV:";

    private const string EntryProperties =
        "<?xml version=\"1.0\" encoding=\"utf-8\"?><D:propfind xmlns:D=\"DAV:\"><D:prop>" +
        "<D:resourcetype/><D:getcontentlength/><D:getlastmodified/><D:getetag/></D:prop></D:propfind>";

    private readonly StorageEndpoint _endpoint;
    private readonly HttpClient _client;
    private readonly Uri _baseUri;

    public WebDavFileStore(StorageEndpoint endpoint)
    {
        _endpoint = endpoint ?? throw new ArgumentNullException(nameof(endpoint));
        var location = (endpoint.Location ?? string.Empty).Trim();
        if (location.Length == 0)
            throw new ArgumentException("A WebDAV destination needs a server URL.", nameof(endpoint));
        if (location.IndexOf("://", StringComparison.Ordinal) < 0)
            location = (endpoint.UseSsl ? "https://" : "http://") + location;
        // The root is a folder: its URL ends in "/" so that every path resolves below it.
        _baseUri = new Uri(location.TrimEnd('/') + "/", UriKind.Absolute);
        if (_baseUri.Scheme != Uri.UriSchemeHttp && _baseUri.Scheme != Uri.UriSchemeHttps)
            throw new ArgumentException("A WebDAV destination needs an http or https URL.", nameof(endpoint));

        var handler = new HttpClientHandler();
        ServerCertificates.Apply(handler, endpoint);
        _client = new HttpClient(handler) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        _client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "MelsaRa-Backup/1.0");
        // The credentials go with every request rather than after a 401, so no upload is sent twice.
        if (endpoint.UserName.Length > 0 || endpoint.Secret.Length > 0)
            _client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes(endpoint.UserName + ":" + endpoint.Secret)));
    }

    public string Root => _baseUri.ToString();

    /// <summary>Reads the root folder's own entry: a dead server, refused credentials or a missing folder fail here.</summary>
    public void EnsureAvailable(CancellationToken cancellationToken = default)
    {
        if (PropFind(string.Empty, "0", folder: true, cancellationToken) is null)
            throw new FileStoreException(
                $"The folder '{Uri.UnescapeDataString(_baseUri.AbsolutePath)}' does not exist at {_baseUri.Host}.",
                HttpStatusCode.NotFound);
    }

    public bool FileExists(string relativePath, CancellationToken cancellationToken = default) =>
        GetEntry(relativePath, cancellationToken) is { IsDirectory: false };

    public bool DirectoryExists(string relativePath, CancellationToken cancellationToken = default) =>
        GetEntry(relativePath, cancellationToken) is { IsDirectory: true };

    /// <summary>Makes the folder and every missing folder above it.</summary>
    public void CreateDirectory(string relativePath, CancellationToken cancellationToken = default)
    {
        var built = string.Empty;
        foreach (var segment in Normalize(relativePath).Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            built = built.Length == 0 ? segment : built + "/" + segment;
            var path = built;
            TransientRetry.Run(_endpoint, cancellationToken, () =>
            {
                var what = "MKCOL " + path;
                using var deadline = Deadline(cancellationToken);
                using var request = new HttpRequestMessage(MkColMethod, BuildUri(path, folder: true));
                using var response = Send(request, deadline, what);
                // 405 is the answer for a folder that is already there.
                if (response.StatusCode != HttpStatusCode.MethodNotAllowed)
                    EnsureSuccess(response, what);
            });
        }
    }

    public FileStoreEntry? GetEntry(string relativePath, CancellationToken cancellationToken = default)
    {
        var path = Normalize(relativePath);
        if (path.Length == 0)
            return new FileStoreEntry(string.Empty, true, 0, DateTime.MinValue);
        var found = PropFind(path, "0", folder: false, cancellationToken);
        // The entry is named as asked, whatever spelling of the path the server answers with.
        return found is null || found.Count == 0 ? null : found[0] with { RelativePath = path.Replace('/', '\\') };
    }

    /// <summary>Lists folder by folder (Depth 1), since many servers refuse a listing of unlimited depth.</summary>
    public IEnumerable<FileStoreEntry> Enumerate(string relativePath, bool recurse, CancellationToken cancellationToken = default)
    {
        var pending = new Queue<string>();
        pending.Enqueue(Normalize(relativePath));
        while (pending.Count > 0)
        {
            var folder = pending.Dequeue();
            var found = PropFind(folder, "1", folder: true, cancellationToken)
                ?? throw new DirectoryNotFoundException($"The folder '{folder}' does not exist at {_baseUri.Host}.");
            foreach (var entry in found)
            {
                var path = Normalize(entry.RelativePath);
                // The folder's own entry comes with its children.
                if (path == folder)
                    continue;
                yield return entry;
                if (recurse && entry.IsDirectory)
                    pending.Enqueue(path);
            }
        }
    }

    public void WriteFile(
        string localSourcePath,
        string relativeTargetPath,
        bool overwrite,
        FileStoreProgress? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (!overwrite && FileExists(relativeTargetPath, cancellationToken))
            throw new IOException($"The file '{Normalize(relativeTargetPath)}' already exists.");
        var file = new FileInfo(localSourcePath);
        if (!file.Exists)
            throw new FileNotFoundException("The file to upload does not exist.", localSourcePath);

        using var content = File.OpenRead(file.FullName);
        Put(relativeTargetPath, content, file.Length, progress, cancellationToken);
        progress?.Invoke(file.Length, file.Length);
    }

    public void WriteBytes(string relativePath, byte[] content, CancellationToken cancellationToken = default)
    {
        var bytes = content ?? Array.Empty<byte>();
        using var body = new MemoryStream(bytes, writable: false);
        Put(relativePath, body, bytes.LongLength, null, cancellationToken);
    }

    public Stream OpenRead(string relativePath, CancellationToken cancellationToken = default)
    {
        var path = Normalize(relativePath);
        var what = "GET " + path;
        // On success the deadline and the response pass to the returned stream, which disposes them.
        var deadline = Deadline(cancellationToken);
        HttpResponseMessage? response = null;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, BuildUri(path));
            response = Send(request, deadline, what);
            EnsureSuccess(response, what, missingIsNotFound: true);
            return new S3FileStore.ResponseStream(response, deadline, what);
        }
        catch
        {
            response?.Dispose();
            deadline.Dispose();
            throw;
        }
    }

    public void DeleteFile(string relativePath, CancellationToken cancellationToken = default) =>
        Delete(Normalize(relativePath), folder: false, cancellationToken);

    /// <summary>The server deletes a folder with everything in it; without <paramref name="recursive" /> a folder must be empty.</summary>
    public void DeleteDirectory(string relativePath, bool recursive, CancellationToken cancellationToken = default)
    {
        var folder = Normalize(relativePath);
        if (!recursive && Enumerate(folder, false, cancellationToken).Any())
            throw new IOException($"The folder '{folder}' is not empty.");
        if (folder.Length > 0)
        {
            Delete(folder, folder: true, cancellationToken);
            return;
        }
        // The root folder stays; what is in it goes.
        foreach (var entry in Enumerate(string.Empty, false, cancellationToken).ToList())
            Delete(Normalize(entry.RelativePath), entry.IsDirectory, cancellationToken);
    }

    /// <summary>A server-side MOVE; an existing target file is replaced.</summary>
    public void Move(string relativeSourcePath, string relativeTargetPath, CancellationToken cancellationToken = default)
    {
        var source = Normalize(relativeSourcePath);
        var target = Normalize(relativeTargetPath);
        WriteAt(target, "MOVE " + source, _ => MoveRequest(source, target, folder: false, overwrite: true), cancellationToken);
    }

    /// <summary>The server stamps a file with the time of its upload; the stamp cannot be set.</summary>
    public void SetLastWriteTimeUtc(string relativePath, DateTime lastWriteTimeUtc, CancellationToken cancellationToken = default)
    {
    }

    public void CreateFolder(string relativePath, CancellationToken cancellationToken = default) =>
        CreateDirectory(relativePath, cancellationToken);

    /// <summary>Moves a folder with everything in it in one server-side MOVE; an existing target is not replaced.</summary>
    public void MoveFolder(
        string relativeSourcePath,
        string relativeTargetPath,
        FileStoreProgress? progress = null,
        CancellationToken cancellationToken = default)
    {
        var source = Normalize(relativeSourcePath);
        var target = Normalize(relativeTargetPath);
        if (source.Length == 0)
            throw new IOException("The root of the store cannot be moved.");
        if (target == source || target.StartsWith(source + "/", StringComparison.Ordinal))
            throw new IOException($"'{relativeTargetPath}' lies inside '{relativeSourcePath}'.");
        WriteAt(target, "MOVE " + source, _ => MoveRequest(source, target, folder: true, overwrite: false), cancellationToken);
        progress?.Invoke(1, 1);
    }

    public void DeleteFolder(string relativePath, FileStoreProgress? progress = null, CancellationToken cancellationToken = default)
    {
        var folder = Normalize(relativePath);
        if (folder.Length == 0)
            throw new IOException("The root of the store cannot be deleted.");
        Delete(folder, folder: true, cancellationToken);
        progress?.Invoke(1, 1);
    }

    public void Dispose() => _client.Dispose();

    /// <summary>One PUT of the whole content, repeated whole after a passing fault.</summary>
    private void Put(string relativePath, Stream content, long length, FileStoreProgress? progress, CancellationToken cancellationToken)
    {
        var path = Normalize(relativePath);
        TransientRetry.Run(_endpoint, cancellationToken, () => WriteAt(path, "PUT " + path, deadline =>
        {
            // Every block sent extends the deadline; a callback answering false stops the upload.
            var reporting = new FileStoreProgress((sent, total) =>
            {
                deadline.Extend();
                return progress is null || progress(sent, total);
            });
            return new HttpRequestMessage(HttpMethod.Put, BuildUri(path))
            {
                Content = new ProgressStreamContent(content, length, reporting, deadline.Token)
            };
        }, cancellationToken));
    }

    /// <summary>
    /// Sends a request that writes at <paramref name="path" />. A server refuses a write into a missing folder
    /// (409 by RFC 4918; some answer 404 or 403): then the folders are made and the request is sent once more.
    /// </summary>
    private void WriteAt(string path, string what, Func<RequestDeadline, HttpRequestMessage> build, CancellationToken cancellationToken)
    {
        for (var attempt = 0; ; attempt++)
        {
            using var deadline = Deadline(cancellationToken);
            using var request = build(deadline);
            using var response = Send(request, deadline, what);
            if (response.IsSuccessStatusCode)
                return;
            var parent = ParentOf(path);
            if (attempt == 0 && parent.Length > 0
                && response.StatusCode is HttpStatusCode.Conflict or HttpStatusCode.NotFound or HttpStatusCode.Forbidden
                && !DirectoryExists(parent, cancellationToken))
            {
                CreateDirectory(parent, cancellationToken);
                continue;
            }
            EnsureSuccess(response, what);
        }
    }

    private void Delete(string path, bool folder, CancellationToken cancellationToken) =>
        TransientRetry.Run(_endpoint, cancellationToken, () =>
        {
            var what = "DELETE " + path;
            using var deadline = Deadline(cancellationToken);
            using var request = new HttpRequestMessage(HttpMethod.Delete, BuildUri(path, folder));
            using var response = Send(request, deadline, what);
            // Already gone counts as deleted.
            if (response.StatusCode != HttpStatusCode.NotFound)
                EnsureSuccess(response, what);
        });

    private HttpRequestMessage MoveRequest(string source, string target, bool folder, bool overwrite)
    {
        var request = new HttpRequestMessage(MoveMethod, BuildUri(source, folder));
        request.Headers.TryAddWithoutValidation("Destination", BuildUri(target, folder).AbsoluteUri);
        request.Headers.TryAddWithoutValidation("Overwrite", overwrite ? "T" : "F");
        return request;
    }

    /// <summary>The entries a PROPFIND describes, or <c>null</c> when nothing is at the path.</summary>
    private List<FileStoreEntry>? PropFind(string path, string depth, bool folder, CancellationToken cancellationToken) =>
        TransientRetry.Run(_endpoint, cancellationToken, () =>
        {
            var what = "PROPFIND " + (path.Length == 0 ? "/" : path);
            using var deadline = Deadline(cancellationToken);
            using var request = PropFindRequest(path, depth, EntryProperties, folder);
            using var response = Send(request, deadline, what);
            if (response.StatusCode == HttpStatusCode.NotFound)
                return null;
            EnsureSuccess(response, what);
            return ParseEntries(ParseDocument(ReadBody(response, deadline, what), what));
        });

    private HttpRequestMessage PropFindRequest(string path, string depth, string body, bool folder)
    {
        var request = new HttpRequestMessage(PropFindMethod, BuildUri(path, folder))
        {
            Content = new StringContent(body, Encoding.UTF8, "application/xml")
        };
        request.Headers.TryAddWithoutValidation("Depth", depth);
        return request;
    }

    private List<FileStoreEntry> ParseEntries(XDocument document)
    {
        var entries = new List<FileStoreEntry>();
        foreach (var response in document.Descendants(Dav + "response"))
        {
            var href = response.Element(Dav + "href")?.Value.Trim();
            // Only the properties the server found (status 200) describe the resource.
            var prop = response.Elements(Dav + "propstat")
                .Where(p => (p.Element(Dav + "status")?.Value ?? string.Empty).Contains(" 200", StringComparison.Ordinal))
                .Select(p => p.Element(Dav + "prop"))
                .FirstOrDefault(p => p is not null);
            if (string.IsNullOrEmpty(href) || prop is null)
                continue;

            var isDirectory = prop.Element(Dav + "resourcetype")?.Element(Dav + "collection") is not null;
            long.TryParse(prop.Element(Dav + "getcontentlength")?.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var length);
            var modified = DateTimeOffset.TryParse(prop.Element(Dav + "getlastmodified")?.Value, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out var stamp) ? stamp.UtcDateTime : DateTime.MinValue;
            var etag = prop.Element(Dav + "getetag")?.Value;
            entries.Add(new FileStoreEntry(RelativePathOf(href), isDirectory, isDirectory ? 0 : length, modified)
            {
                ETag = string.IsNullOrEmpty(etag) ? null : etag
            });
        }
        return entries;
    }

    /// <summary>The store-relative path (backslashes, as the S3 store answers) of an href: a path or a full URL.</summary>
    private string RelativePathOf(string href)
    {
        var path = Uri.UnescapeDataString(new Uri(_baseUri, href).AbsolutePath).TrimEnd('/');
        var root = Uri.UnescapeDataString(_baseUri.AbsolutePath).TrimEnd('/');
        if (path.StartsWith(root, StringComparison.Ordinal))
            path = path.Substring(root.Length);
        return path.Trim('/').Replace('/', '\\');
    }

    private static XDocument ParseDocument(string body, string what)
    {
        try
        {
            return XDocument.Parse(body);
        }
        catch (XmlException exception)
        {
            throw new FileStoreException($"{what}: the server's answer is not a WebDAV listing.", null, exception);
        }
    }

    /// <summary>Each path segment is percent-encoded once; a folder's URL ends in "/".</summary>
    private Uri BuildUri(string path, bool folder = false)
    {
        var encoded = string.Join("/", Normalize(path).Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.EscapeDataString));
        return new Uri(_baseUri, encoded.Length > 0 && folder ? encoded + "/" : encoded);
    }

    /// <summary>A store-relative path with forward slashes and none at either end.</summary>
    private static string Normalize(string? relativePath) => (relativePath ?? string.Empty).Replace('\\', '/').Trim('/');

    private static string ParentOf(string path)
    {
        var slash = path.LastIndexOf('/');
        return slash < 0 ? string.Empty : path.Substring(0, slash);
    }

    private RequestDeadline Deadline(CancellationToken cancellationToken) => new(_endpoint.Timeout, cancellationToken);

    private HttpResponseMessage Send(HttpRequestMessage request, RequestDeadline deadline, string what)
    {
        try
        {
            return _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token).GetAwaiter().GetResult();
        }
        catch (Exception exception) when (deadline.Expired)
        {
            throw deadline.TimedOut(what, exception);
        }
    }

    private static string ReadBody(HttpResponseMessage response, RequestDeadline deadline, string what)
    {
        try
        {
            return response.Content.ReadAsStringAsync(deadline.Token).GetAwaiter().GetResult();
        }
        catch (Exception exception) when (deadline.Expired)
        {
            throw deadline.TimedOut(what, exception);
        }
    }

    /// <summary>Maps a refusal to its exception; 401 and 403 keep their status, so a connection test can tell them apart.</summary>
    private static void EnsureSuccess(HttpResponseMessage response, string what, bool missingIsNotFound = false)
    {
        if (response.IsSuccessStatusCode)
            return;
        var status = response.StatusCode;
        var detail = $"{what} failed: {(int)status} {response.ReasonPhrase}";
        throw status switch
        {
            HttpStatusCode.InsufficientStorage => new FileStoreFullException(detail + " - the destination is out of space.", status),
            HttpStatusCode.NotFound when missingIsNotFound => new FileNotFoundException(detail),
            // Only a MOVE that must not replace its target is answered so.
            HttpStatusCode.PreconditionFailed => new IOException(detail + " - the target already exists."),
            HttpStatusCode.RequestEntityTooLarge => new FileStoreException(detail + " - the server does not accept a file this large.", status),
            _ => new FileStoreException(detail, status),
        };
    }
}
