/*
 * Checks whether a WebDAV destination can be reached and reports its free space. TestAccessAsync
 * runs a storage-layer probe through a WebDavFileStore on a worker thread. TestConnectionAsync
 * sends a single depth-0 PROPFIND and maps the HTTP status to a DestinationConnectionResult.
 * TryGetCapacityAsync sends a PROPFIND for the quota properties and hands the XML to ParseQuota,
 * which uses FindLongValue to pull out the two numbers. Every entry point first builds its URI
 * through BuildDestinationUri and stops early when that yields an empty string; the record
 * overloads just unpack the WebDav fields of a BackupDestination.
 */
using System;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

namespace MelsaRa.Shared.Lib.DiskControls.BackupDestination;

/// <summary>
/// WebDAV access check for the backup destination dialog.
/// </summary>
public static class WebDavDestinationConnector
{
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Requests only resourcetype for the target itself, which is enough to see whether the server
    /// answers this URI with the given credentials.
    /// </summary>
    private const string PropFindBody =
        "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
        "<D:propfind xmlns:D=\"DAV:\"><D:prop><D:resourcetype/></D:prop></D:propfind>";

    /// <summary>
    /// Asks for both quota properties; ParseQuota needs both to derive a total.
    /// </summary>
    private const string QuotaPropFindBody =
        "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
        "<D:propfind xmlns:D=\"DAV:\"><D:prop>" +
        "<D:quota-available-bytes/><D:quota-used-bytes/>" +
        "</D:prop></D:propfind>";

    public static string BuildDestinationUri(string serverUrl, string port, bool useSsl, string basePath)
        => BackupDestinationUri.BuildWebDavUri(serverUrl, port, useSsl, basePath);

    public static Task<DestinationConnectionResult> TestAccessAsync(
        string serverUrl,
        string port,
        bool useSsl,
        string basePath,
        string username,
        string password,
        CancellationToken cancellationToken = default)
    {
        // An empty URI is reported as InvalidConfiguration without touching the network.
        var uri = BuildDestinationUri(serverUrl, port, useSsl, basePath);
        if (uri.Length == 0)
            return Task.FromResult(DestinationConnectionResult.Failed(DestinationConnectionFailure.InvalidConfiguration));

        // Retries are set to zero for this check; the user name is trimmed while the password is
        // kept exactly as given, and null values become empty strings.
        var endpoint = new MelsaRa.Shared.Lib.Base.Storage.StorageEndpoint
        {
            Kind = "webdav",
            Location = uri,
            UseSsl = useSsl,
            UserName = username?.Trim() ?? string.Empty,
            Secret = password ?? string.Empty,
            Timeout = DefaultTimeout,
            TransientRetries = 0,
        };

        // The store is created and probed on a thread-pool thread. Task.Run gets
        // CancellationToken.None so the delegate always runs and the caller's token reaches only
        // the probe, where cancellation becomes a Timeout result. Exceptions other than those
        // caught below fault the returned task.
        return Task.Run(() =>
        {
            try
            {
                using var store = new MelsaRa.Shared.Lib.Base.Storage.WebDavFileStore(endpoint);
                return DestinationConnectionResult.FromProbe(
                    MelsaRa.Shared.Lib.Base.Storage.DestinationProbe.Run(store, cancellationToken),
                    DestinationConnectionFailure.PathNotFound);
            }
            catch (Exception ex) when (ex is ArgumentException or UriFormatException)
            {
                // ArgumentException or UriFormatException, raised while building the store or
                // running the probe, mean the settings cannot form a usable endpoint.
                return DestinationConnectionResult.Failed(DestinationConnectionFailure.InvalidConfiguration);
            }
            catch (OperationCanceledException)
            {
                return DestinationConnectionResult.Failed(DestinationConnectionFailure.Timeout);
            }
        }, CancellationToken.None);
    }

    /// <summary>Connection check using a destination record.</summary>
    public static Task<DestinationConnectionResult> TestConnectionAsync(
        BackupDestination destination,
        string password,
        CancellationToken cancellationToken = default)
    {
        if (destination is null)
            throw new ArgumentNullException(nameof(destination));

        // Forwards to the string overload; the password is passed in separately rather than read
        // from the record.
        return TestConnectionAsync(
            destination.WebDavServerUrl,
            destination.WebDavPort,
            destination.WebDavUseSsl,
            destination.WebDavBasePath,
            destination.WebDavUsername,
            password,
            cancellationToken);
    }

    public static async Task<DestinationConnectionResult> TestConnectionAsync(
        string serverUrl,
        string port,
        bool useSsl,
        string basePath,
        string username,
        string password,
        CancellationToken cancellationToken = default)
    {
        var url = BuildDestinationUri(serverUrl, port, useSsl, basePath);
        if (url.Length == 0)
            return DestinationConnectionResult.Failed(DestinationConnectionFailure.InvalidConfiguration);

        try
        {
            // A fresh handler carries the credentials for this one request and is disposed along
            // with the client.
            using var handler = new HttpClientHandler
            {
                Credentials = new NetworkCredential(
                    username?.Trim() ?? string.Empty,
                    password ?? string.Empty),
                ServerCertificateCustomValidationCallback = null
            };

            using var client = new HttpClient(handler);
            // Timeout bounds the whole request; when it expires HttpClient throws, and the catch
            // below passes that exception to FromException.
            client.Timeout = DefaultTimeout;

            using var request = new HttpRequestMessage(new HttpMethod("PROPFIND"), url);
            // Depth 0 limits the PROPFIND to the resource itself rather than its children.
            request.Headers.Add("Depth", "0");
            request.Content = new StringContent(PropFindBody, Encoding.UTF8, "application/xml");

            using var response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);

            // 207 Multi-Status is the normal PROPFIND reply; any 2xx status is accepted as success
            // as well.
            if (response.StatusCode == HttpStatusCode.MultiStatus || response.IsSuccessStatusCode)
                return DestinationConnectionResult.Ok();

            // 401 and 403 both map to AuthenticationFailed; every other status, 404 included, maps
            // to Unknown.
            return response.StatusCode switch
            {
                HttpStatusCode.Unauthorized => DestinationConnectionResult.Failed(
                    DestinationConnectionFailure.AuthenticationFailed),
                HttpStatusCode.Forbidden => DestinationConnectionResult.Failed(
                    DestinationConnectionFailure.AuthenticationFailed),
                HttpStatusCode.NotFound => DestinationConnectionResult.Failed(DestinationConnectionFailure.Unknown),
                _ => DestinationConnectionResult.Failed(DestinationConnectionFailure.Unknown)
            };
        }
        catch (Exception ex)
        {
            // Network, timeout and cancellation errors all land here and are passed to
            // FromException for classification.
            return DestinationConnectionResult.FromException(ex);
        }
    }

    /// <summary>Best-effort WebDAV quota from a depth-0 PROPFIND (server may omit quota properties).</summary>
    public static Task<DestinationCapacity?> TryGetCapacityAsync(
        BackupDestination destination,
        string password,
        CancellationToken cancellationToken = default)
    {
        if (destination is null)
            throw new ArgumentNullException(nameof(destination));

        return TryGetCapacityAsync(
            destination.WebDavServerUrl,
            destination.WebDavPort,
            destination.WebDavUseSsl,
            destination.WebDavBasePath,
            destination.WebDavUsername,
            password,
            cancellationToken);
    }

    public static async Task<DestinationCapacity?> TryGetCapacityAsync(
        string serverUrl,
        string port,
        bool useSsl,
        string basePath,
        string username,
        string password,
        CancellationToken cancellationToken = default)
    {
        // Unlike the connection check, an empty URI simply yields no capacity.
        var url = BuildDestinationUri(serverUrl, port, useSsl, basePath);
        if (url.Length == 0)
            return null;

        try
        {
            using var handler = new HttpClientHandler
            {
                Credentials = new NetworkCredential(
                    username?.Trim() ?? string.Empty,
                    password ?? string.Empty),
            };

            using var client = new HttpClient(handler) { Timeout = DefaultTimeout };
            using var request = new HttpRequestMessage(new HttpMethod("PROPFIND"), url);
            request.Headers.Add("Depth", "0");
            request.Content = new StringContent(QuotaPropFindBody, Encoding.UTF8, "application/xml");

            using var response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // Any status other than 207 or 2xx means there is no quota information, not an error.
            if (response.StatusCode != HttpStatusCode.MultiStatus && !response.IsSuccessStatusCode)
                return null;

            var xml = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            return ParseQuota(xml);
        }
        catch
        {
            // Capacity is best effort: any failure, including cancellation or a timeout, returns
            // null instead of throwing.
            return null;
        }
    }

    private static DestinationCapacity? ParseQuota(string xml)
    {
        // An empty body or malformed XML gives null.
        if (string.IsNullOrWhiteSpace(xml))
            return null;

        XDocument doc;
        try
        {
            doc = XDocument.Parse(xml);
        }
        catch (XmlException)
        {
            return null;
        }

        // Both properties are looked up by local name anywhere in the document, so the namespace
        // prefix the server uses does not matter.
        var available = FindLongValue(doc, "quota-available-bytes");
        var used = FindLongValue(doc, "quota-used-bytes");
        // A missing or negative value on either side gives null, so a server that reports only one
        // quota property yields no capacity.
        if (available is null or < 0 || used is null or < 0)
            return null;

        // The total is derived as used plus available: used 40 and available 60 give a capacity
        // built from total 100 and available 60.
        var total = used.Value + available.Value;
        // A zero total, such as both values reported as 0, is treated as no data.
        if (total <= 0)
            return null;

        return new DestinationCapacity(total, available.Value);
    }

    private static long? FindLongValue(XDocument document, string localName)
    {
        // Scans every element in document order and returns the first one with the requested local
        // name whose trimmed text parses; matches that are not numbers are skipped and the search
        // continues.
        foreach (var element in document.Descendants())
        {
            if (!string.Equals(element.Name.LocalName, localName, StringComparison.OrdinalIgnoreCase))
                continue;

            // Parsing uses invariant culture and integer style, so a value such as "1,024" or
            // "1.5e3" does not parse.
            if (long.TryParse(element.Value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
                return value;
        }

        return null;
    }
}
