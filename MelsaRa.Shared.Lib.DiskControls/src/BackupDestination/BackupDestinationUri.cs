using System;
using System.Globalization;

namespace MelsaRa.Shared.Lib.DiskControls.BackupDestination;

/// <summary>
/// Parses, normalizes and composes the URIs that identify remote (non-local) backup destinations.
/// </summary>
///
/// <remarks>
/// Composed URIs and the credential keys derived from them go through the same normalization
/// rules in this class, so the two stay consistent.
/// </remarks>
public static class BackupDestinationUri
{
    /// <summary>The scheme that identifies an S3 destination — and its credential-key prefix.</summary>
    internal const string S3CredentialScheme = "s3://";

    /// <summary>The scheme that identifies a WebDAV destination — and its credential-key prefix.</summary>
    internal const string WebDavCredentialScheme = "webdav://";

    /// <summary>
    /// Determines which destination type a stored URI points at.
    /// </summary>
    ///
    /// <param name="pathOrUri">The configured location.</param>
    public static BackupDestinationType DetermineType(string pathOrUri)
    {
        // Null or empty input is treated as a local folder, the same fallback as any unrecognised
        // value.
        if (string.IsNullOrEmpty(pathOrUri))
        {
            return BackupDestinationType.LocalFolder;
        }

        // A leading double backslash marks a UNC path. This is checked before the S3 and WebDAV
        // tests, so a share path whose folder names contain ".s3." or "/webdav" still counts as a
        // network share.
        if (pathOrUri.StartsWith(@"\\", StringComparison.Ordinal))
        {
            return BackupDestinationType.NetworkShare;
        }

        // S3 is tested before WebDAV. An https URL whose host contains ".s3." is classified as S3
        // even when its path also contains "/webdav".
        if (pathOrUri.StartsWith(S3CredentialScheme, StringComparison.OrdinalIgnoreCase)
            || pathOrUri.Contains(".s3.", StringComparison.OrdinalIgnoreCase)
            || pathOrUri.Contains("s3.amazonaws.com", StringComparison.OrdinalIgnoreCase))
        {
            return BackupDestinationType.S3Compatible;
        }

        // These are substring matches. Any http URL with "/webdav" anywhere in it, such as
        // "/webdavfiles", is classified as WebDAV.
        if (pathOrUri.StartsWith(WebDavCredentialScheme, StringComparison.OrdinalIgnoreCase)
            || pathOrUri.Contains("/remote.php/dav/", StringComparison.OrdinalIgnoreCase)
            || pathOrUri.Contains("/webdav", StringComparison.OrdinalIgnoreCase))
        {
            return BackupDestinationType.WebDav;
        }

        return BackupDestinationType.LocalFolder;
    }

    /// <summary>
    /// Checks whether a value starts with one of the supported remote schemes
    /// (<c>http://</c>, <c>https://</c>, <c>s3://</c>, <c>webdav://</c>).
    /// </summary>
    ///
    /// <param name="pathOrUri">The configured location.</param>
    public static bool IsRemoteUri(string pathOrUri)
    {
        if (string.IsNullOrWhiteSpace(pathOrUri))
        {
            return false;
        }

        // Leading whitespace is ignored, but the scheme test is case-insensitive only. There is no
        // full trim, so trailing text is never examined here.
        var value = pathOrUri.TrimStart();
        return value.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || value.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            || value.StartsWith(S3CredentialScheme, StringComparison.OrdinalIgnoreCase)
            || value.StartsWith(WebDavCredentialScheme, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Checks whether a value is a structurally plausible remote destination URI.
    ///
    /// <para>
    /// Beyond the scheme rule of <see cref="IsRemoteUri"/>, accepts only values that parse as an
    /// absolute URI with a non-empty host containing no space. File URIs and UNC URIs are refused.
    /// </para>
    ///
    /// <para>
    /// This is an input check, not a transport guarantee — the host may still fail at connect time.
    /// </para>
    /// </summary>
    ///
    /// <param name="pathOrUri">The configured location.</param>
    public static bool IsWellFormedRemoteUri(string pathOrUri)
    {
        if (!IsRemoteUri(pathOrUri))
        {
            return false;
        }

        if (!TryParse(pathOrUri, out var uri) || uri is null)
        {
            return false;
        }

        return uri.Host.Length > 0 && uri.Host.IndexOf(' ') < 0 && !uri.IsFile && !uri.IsUnc;
    }

    /// <summary>
    /// Normalizes a URI the user typed by hand, returning the trimmed input unchanged when it is
    /// empty or not a remote URI.
    ///
    /// <para>
    /// For remote URIs, backslashes are turned into forward slashes and repeated slashes after the
    /// scheme separator are collapsed. Values that are not remote URIs are returned as typed, so a
    /// local path keeps its backslashes.
    /// </para>
    /// </summary>
    ///
    /// <param name="pathOrUri">The configured location.</param>
    public static string NormalizeRemoteUriInput(string pathOrUri)
    {
        var trimmed = (pathOrUri ?? string.Empty).Trim();
        if (trimmed.Length == 0)
        {
            return trimmed;
        }

        // Backslashes are converted before the remote test, so "https:\\host\path" is recognised
        // as remote. If the value is not remote, the untouched trimmed input is returned.
        var separatorsNormalized = trimmed.Replace('\\', '/');
        if (!IsRemoteUri(separatorsNormalized))
        {
            return trimmed;
        }

        // schemeEnd cannot be -1 here, because IsRemoteUri only passes values that contain "://".
        var schemeEnd = separatorsNormalized.IndexOf("://", StringComparison.Ordinal);
        var builder = new System.Text.StringBuilder(separatorsNormalized.Length);
        foreach (var c in separatorsNormalized[(schemeEnd + 3)..])
        {
            if (c == '/' && builder.Length > 0 && builder[^1] == '/')
            {
                continue;
            }

            builder.Append(c);
        }

        return separatorsNormalized[..(schemeEnd + 3)] + builder;
    }

    /// <summary>
    /// Normalizes a user-entered endpoint into a full URL: a host typed without a scheme gets the
    /// one the TLS toggle selects, a typed <c>http://</c> or <c>https://</c> is kept, and a trailing
    /// slash is dropped so paths can be appended uniformly. Empty input stays empty.
    /// </summary>
    ///
    /// <param name="endpointOrHost">The typed endpoint or host.</param>
    /// <param name="useSsl">Whether TLS is selected.</param>
    public static string NormalizeEndpointUrl(string endpointOrHost, bool useSsl)
    {
        var url = (endpointOrHost ?? string.Empty).Trim();
        if (url.Length == 0)
        {
            return string.Empty;
        }

        if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            url = (useSsl ? "https://" : "http://") + url;
        }

        return url.TrimEnd('/');
    }

    /// <summary>
    /// Builds the remote S3 URI — the normalized endpoint followed by <c>/bucket</c> — from a typed
    /// endpoint (with or without protocol) and a bucket name.
    /// </summary>
    ///
    /// <param name="endpoint">The typed endpoint or host.</param>
    /// <param name="bucketName">The typed bucket name.</param>
    /// <param name="useSsl">Whether TLS is selected.</param>
    public static string BuildS3Uri(string endpoint, string bucketName, bool useSsl)
    {
        var url = NormalizeEndpointUrl(endpoint, useSsl);
        // Slashes around the bucket are stripped so the join below never produces "//" or a
        // trailing slash.
        var bucket = (bucketName ?? string.Empty).Trim().Trim('/');

        if (url.Length == 0)
        {
            // With no endpoint, the result is the bare bucket name, or an empty string if both are
            // empty.
            return bucket;
        }

        return bucket.Length == 0 ? url : url + "/" + bucket;
    }

    /// <summary>
    /// Builds the remote WebDAV URI — the normalized server URL with optional port, followed by the
    /// base path — from a typed server URL and optional port and base path.
    /// </summary>
    ///
    /// <param name="serverUrl">The typed server URL or host.</param>
    /// <param name="port">The typed port, or empty for the protocol default.</param>
    /// <param name="useSsl">Whether TLS is selected.</param>
    /// <param name="basePath">The typed base path.</param>
    public static string BuildWebDavUri(string serverUrl, string port, bool useSsl, string basePath)
    {
        var url = NormalizeEndpointUrl(serverUrl, useSsl);
        if (url.Length == 0)
        {
            return string.Empty;
        }

        var trimmedPort = (port ?? string.Empty).Trim();
        // If the normalized URL fails to parse, the typed port is silently dropped.
        if (trimmedPort.Length > 0 && Uri.TryCreate(url, UriKind.Absolute, out var parsed))
        {
            // A typed port replaces whatever the typed URL carried.
            url = $"{parsed.Scheme}://{parsed.Host}:{trimmedPort}{parsed.PathAndQuery}".TrimEnd('/');
        }

        var path = (basePath ?? string.Empty).Trim().Trim('/');
        return path.Length == 0 ? url : url + "/" + path;
    }

    /// <summary>
    /// Splits a stored remote URI back into its separated fields. Fields are filled in only while
    /// they are still empty, so values already entered are never overwritten. A no-op for
    /// destinations that are neither S3 nor WebDAV and for values that do not parse as URIs.
    /// </summary>
    ///
    /// <param name="destination">The destination to reconstruct; never <see langword="null"/>.</param>
    public static void Rehydrate(BackupDestination destination)
    {
        if (destination is null)
        {
            throw new ArgumentNullException(nameof(destination));
        }

        switch (destination.Type)
        {
            case BackupDestinationType.S3Compatible:
                RehydrateS3(destination);
                break;
            case BackupDestinationType.WebDav:
                RehydrateWebDav(destination);
                break;
        }
    }

    private static void RehydrateS3(BackupDestination destination)
    {
        // Rehydration is skipped if either field already holds a value, so a partial entry is
        // never mixed with parsed values.
        if (destination.S3Endpoint.Length > 0 || destination.S3BucketName.Length > 0)
        {
            return;
        }

        if (!TryParse(destination.PathOrUri, out var uri) || uri is null)
        {
            return;
        }

        var segments = uri.AbsolutePath.Trim('/');
        var lastSlash = segments.LastIndexOf('/');
        var bucket = lastSlash < 0 ? segments : segments[(lastSlash + 1)..];
        var path = lastSlash < 0 ? string.Empty : segments[..lastSlash];

        destination.S3UseSsl = IsSsl(uri);
        // Authority keeps a non-default port, so the endpoint round-trips through BuildS3Uri.
        destination.S3Endpoint = uri.Scheme + "://" + uri.Authority + (path.Length > 0 ? "/" + path : string.Empty);
        destination.S3BucketName = bucket;
    }

    private static void RehydrateWebDav(BackupDestination destination)
    {
        if (destination.WebDavServerUrl.Length > 0)
        {
            return;
        }

        if (!TryParse(destination.PathOrUri, out var uri) || uri is null)
        {
            return;
        }

        destination.WebDavUseSsl = IsSsl(uri);
        destination.WebDavServerUrl = uri.Scheme + "://" + uri.Host;
        // A default port for the scheme (443 or 80) is left blank, so BuildWebDavUri does not add
        // it back explicitly.
        destination.WebDavPort = uri.IsDefaultPort
            ? string.Empty
            : uri.Port.ToString(System.Globalization.CultureInfo.InvariantCulture);
        destination.WebDavBasePath = uri.AbsolutePath.Trim('/');
    }

    /// <summary>
    /// The key an S3 destination's credentials are stored under: <c>s3://</c> followed by the
    /// normalized endpoint without its scheme and the bucket name.
    /// </summary>
    ///
    /// <param name="endpoint">The typed endpoint or host.</param>
    /// <param name="bucketName">The typed bucket name.</param>
    /// <param name="useSsl">Whether TLS is selected.</param>
    public static string S3CredentialKey(string endpoint, string bucketName, bool useSsl)
    {
        var host = StripScheme(NormalizeEndpointUrl(endpoint, useSsl));
        var bucket = (bucketName ?? string.Empty).Trim().Trim('/');
        return S3CredentialScheme + host + "/" + bucket;
    }

    /// <summary>
    /// The key a WebDAV destination's credentials are stored under: <c>webdav://</c> followed by the
    /// normalized server without its scheme and, when typed and not already present, the port.
    /// </summary>
    ///
    /// <param name="serverUrl">The typed server URL or host.</param>
    /// <param name="port">The typed port, or empty for the protocol default.</param>
    /// <param name="useSsl">Whether TLS is selected.</param>
    public static string WebDavCredentialKey(string serverUrl, string port, bool useSsl)
    {
        var server = StripScheme(NormalizeEndpointUrl(serverUrl, useSsl));
        var trimmedPort = (port ?? string.Empty).Trim();
        // Any colon in the server, including one from a port already typed in the URL, suppresses
        // the port field. This also keeps a port from being appended twice.
        if (trimmedPort.Length > 0 && !server.Contains(':', StringComparison.Ordinal))
        {
            // Unlike BuildWebDavUri, a typed port is appended rather than replacing one in the
            // URL, and the base path is not part of the key.
            server = server + ":" + trimmedPort;
        }

        return WebDavCredentialScheme + server;
    }

    private static string StripScheme(string url)
    {
        var schemeEnd = url.IndexOf("://", StringComparison.Ordinal);
        // Input without "://" is returned whole, minus trailing slashes.
        return (schemeEnd < 0 ? url : url[(schemeEnd + 3)..]).TrimEnd('/');
    }

    private static bool IsSsl(Uri uri)
        => string.Equals(uri.Scheme, "https", StringComparison.OrdinalIgnoreCase);

    private static bool TryParse(string value, out Uri? uri)
    {
        uri = null;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var candidate = value.Trim();
        if (candidate.StartsWith(S3CredentialScheme, StringComparison.OrdinalIgnoreCase))
        {
            // The custom schemes are mapped to https only so that Uri can parse them. The real
            // transport is not implied.
            candidate = "https://" + candidate[S3CredentialScheme.Length..];
        }
        else if (candidate.StartsWith(WebDavCredentialScheme, StringComparison.OrdinalIgnoreCase))
        {
            candidate = "https://" + candidate[WebDavCredentialScheme.Length..];
        }

        return Uri.TryCreate(candidate, UriKind.Absolute, out uri);
    }
}
