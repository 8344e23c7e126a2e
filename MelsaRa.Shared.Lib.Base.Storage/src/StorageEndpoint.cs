namespace MelsaRa.Shared.Lib.Base.Storage;

/// <summary>
/// Where one store's files live, and how to reach them.
/// Plain-configuration mirror of the Core.Speichern <c>StorageTarget</c> union, flattened
/// to one shape with a kind discriminator — the bridge maps it 1:1 onto a <c>file_store</c>
/// row, Probe and Provisioner build the client from it, and nothing static ever holds
/// one. Location means a path for <see cref="KindLocal"/>, a URL for
/// <see cref="KindWebDav"/>, and an endpoint (host[:port][/path]) for
/// <see cref="KindS3"/>. Secret is never persisted on its own: <c>Probe</c> strips it to
/// a sealed blob before a row is written, so a foreign-keyed blob does
/// not open elsewhere — even though this lib could open it, it carries the seal's own
/// master key.
/// </summary>
public sealed record StorageEndpoint {
    /// <summary>
    /// Kind defaults to this value, so an endpoint built without one is local. Retry defaults still
    /// apply: with TransientRetries 2 and RetryDelay 2 s, a request runs at most three times,
    /// pausing 2 s and then 8 s between attempts.
    /// </summary>
    public const string KindLocal = "local";
    /// <summary>
    /// Location is a URL here, and UseSsl picks HTTPS or plain HTTP. UserName and Secret carry
    /// Basic credentials and are both empty for an open share.
    /// </summary>
    public const string KindWebDav = "webdav";
    /// <summary>
    /// Location is host[:port][/path] here, UserName is the access key and Secret the secret key.
    /// BucketName, Region, Prefix, S3VirtualHostedStyle and S3StorageClass only take effect for
    /// this kind.
    /// </summary>
    public const string KindS3 = "s3";

    /// <summary>Backend kind — <see cref="KindLocal"/>, <see cref="KindWebDav"/> or
    /// <see cref="KindS3"/>; matches the Core.Speichern request DTO's union tags.</summary>
    public string Kind { get; init; } = KindLocal;

    /// <summary>Roots the backend's area of the tree: a local directory, or (WebDAV or S3)
    /// the base URL.</summary>
    public string Location { get; init; } = string.Empty;

    /// <summary>WebDAV Basic and S3 (the access key) auth; empty for an open dev share or
    /// local. For S3 the credential is <i>outside</i> the sealed blob —
    /// <c>writer</c>/<c>reader</c> are plaintext metadata the bridge carries as static
    /// columns (no secret server), persisted and waiting per area.</summary>
    public string UserName { get; init; } = string.Empty;

    /// <summary>WebDAV Basic and S3 (the secret key) password; empty for an open dev share
    /// or local. The one field <c>Probe</c> seals — replaced by its blob before a row
    /// is written.</summary>
    public string Secret { get; init; } = string.Empty;

    /// <summary>S3 bucket, created if missing. Empty for the other kinds.</summary>
    public string BucketName { get; init; } = string.Empty;

    /// <summary>S3 region; empty lets the client default it (on-prem S3 rarely cares).</summary>
    public string Region { get; init; } = string.Empty;

    /// <summary>S3 key prefix, enclosing every photo and facility so several areas can
    /// share one bucket. Rooted with exactly one leading <c>/</c> (none if
    /// empty), built by the parser from a root code, a store area and an entity.</summary>
    public string Prefix { get; init; } = string.Empty;

    /// <summary>WebDAV HTTPS vs plain HTTP. Ignored for local.</summary>
    public bool UseSsl { get; init; } = true;

    /// <summary>S3 bucket-as-subdomain vs path style. Path style — the form MinIO
    /// (nearly every on-prem store's S3) serves best; virtual-hosted adds a DNS wildcard
    /// plus a server certificate for every bucket name.</summary>
    public bool S3VirtualHostedStyle { get; init; }

    /// <summary>S3 storage class written on every upload. Empty for the family default;
    /// the input is the class's name, trimmed and uppercased.</summary>
    public string S3StorageClass { get; init; } = string.Empty;

    /// <summary>
    /// A TLS identity the OS store alone cannot vouch for: the
    /// SHA-256 thumbprint of one trusted certificate. Empty for the OS store. The async
    /// stores replace the whole bridge <c>file_store</c> row, and the bridge runs every
    /// client under the isolation network provider — with it, the only CA source a
    /// store with one of these has. A thumbprint rather than the full certificate, so
    /// nothing has to persist a PEM.
    /// </summary>
    public string TrustedCertificateSha256 { get; init; } = string.Empty;

    /// <summary>Per-request timeout.</summary>
    public TimeSpan Timeout { get; init; } = TimeSpan.FromSeconds(100);

    /// <summary>
    /// Retries of a failure that could have been a passing fault — see <c>TransientRetry</c>:
    /// room for two, three requests within the budget a sync polls under. Zero for the
    /// retry-free client the connection test probes with.
    /// </summary>
    public int TransientRetries { get; init; } = 2;

    /// <summary>
    /// The first backoff, multiplied by four per consecutive failure, capped at an hour.
    /// </summary>
    public TimeSpan RetryDelay { get; init; } = TimeSpan.FromSeconds(2);

    /// <summary>
    /// A target rooted at a local directory on this machine — nothing crosses the network,
    /// so there is nothing to reach, persist or provision. Shared by the sync local mirror
    /// and the active-photo resolver.
    /// </summary>
    public static StorageEndpoint ForLocalPath(string path) => new() {
        Kind = KindLocal,
        Location = path ?? string.Empty,
    };
}
