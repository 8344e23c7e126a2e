using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Security.Authentication;
using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.DiskCommander.LibEngine.DataStructures;
using MelsaRa.DiskCommander.WinApp.Dialogs;
using MelsaRa.DiskCommander.WinApp.Licensing;
using MelsaRa.DiskCommander.WinApp.Properties;
using MelsaRa.Shared.FileSystem;
using MelsaRa.Shared.Lib.Base.Settings;
using MelsaRa.Shared.Lib.Base.Storage;

namespace MelsaRa.DiskCommander.WinApp.Logic.RemoteStorage;

/// <summary>
/// Wiring between the configured remote storages, their secrets in the Windows credential store and the provider instances.
/// </summary>
internal static class RemoteStorageAccess
{
    /// <summary>
    /// How long a connection test waits.
    /// </summary>
    public static readonly TimeSpan TestTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Secrets entered but not yet persistable (e.g. while the application runs unpackaged).
    /// Fed back into connections of the same session so the storage works right away.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, string> SessionSecrets = new();

    /// <summary>
    /// The credential store entry name of a storage; it depends only on the id, so renaming or
    /// editing a storage keeps its secret.
    /// </summary>
    public static string CredentialTarget(Guid id)
        => "QuareTo:Remote:" + id.ToString("D");

    /// <summary>
    /// Reads the stored secret of a storage — or <see langword="false"/> if there is none.
    /// </summary>
    public static bool TryGetSecret(RemoteStorageConnection connection, out string secret)
        => CredentialStore.TryRead(CredentialTarget(connection.Id), out _, out secret);

    /// <summary>
    /// Keeps an unsaved secret for the rest of the session (fallback for unpackaged runs).
    /// </summary>
    public static void RememberForSession(Guid id, string secret)
        => SessionSecrets[id] = secret;

    /// <summary>
    /// Dropping a missing id is no error, so this may run for storages that never had a session
    /// secret.
    /// </summary>
    public static void ForgetForSession(Guid id)
        => SessionSecrets.TryRemove(id, out _);

    /// <summary>
    /// Retrieves the secret: the session fallback first, then the credential store.
    /// </summary>
    public static bool TryGetCurrentSecret(RemoteStorageConnection connection, out string secret)
    {
        // The session secret wins over the stored one, because it is only kept when saving the
        // newer value failed and the store may still hold an older one.
        if (SessionSecrets.TryGetValue(connection.Id, out string? sessionSecret))
        {
            secret = sessionSecret;
            return true;
        }
        return TryGetSecret(connection, out secret);
    }

    /// <summary>
    /// True when the free edition blocks remote storages.
    /// </summary>
    public static bool BlockedInFreeEdition()
        => FeatureGate.BlockedInFreeEdition(PremiumFeature.RemoteStorage);

    /// <summary>
    /// Creates the file‑system connection presented in the tree. The provider is built lazily on the
    /// first access because opening a connection may be slow (handshake, authentication).
    /// </summary>
    public static RemoteConnection CreateConnection(RemoteStorageConnection connection, AbstractObject? parent)
    {
        // The factory captures a copy, so later edits of the settings object do not change a
        // connection already in the tree.
        RemoteStorageConnection settings = connection.Clone();
        return new RemoteConnection(settings.Id, settings.IsS3 ? "s3" : "webdav", RootPath(settings), settings.Name,
            () =>
            {
                // Checked on each provider creation, not at node creation, so a node can exist
                // while the feature is locked.
                if (!FeatureGate.IsUnlocked(PremiumFeature.RemoteStorage))
                {
                    throw new RemotePremiumRequiredException(settings.Name);
                }
                // Looked up at open time, so a secret saved or remembered after the node was made
                // is still picked up.
                if (!TryGetCurrentSecret(settings, out string secret))
                {
                    throw new RemoteSecretMissingException(settings.Name);
                }
                return FileStoreFactory.Create(ToEndpoint(settings, secret));
            },
            parent);
    }

    /// <summary>
    /// Saves the secret in the Windows credential store (per user, not packaged in the settings file).
    /// </summary>
    public static void SaveSecret(RemoteStorageConnection connection, string secret)
        => CredentialStore.Save(CredentialTarget(connection.Id), connection.UserName, secret);

    /// <summary>
    /// Removes only the credential store entry; a session secret for the same id has to be
    /// forgotten separately.
    /// </summary>
    public static void DeleteSecret(Guid id)
        => CredentialStore.Delete(CredentialTarget(id));

    /// <summary>
    /// Assembles the settings of a connection into the provider settings. The secret arrives separately because
    /// the general settings stay free of it.
    /// </summary>
    public static StorageEndpoint ToEndpoint(RemoteStorageConnection connection, string secret, TimeSpan? timeout = null)
    {
        // For WebDAV the S3-only fields stay empty, so leftovers from an earlier S3 setup never
        // reach the provider.
        bool s3 = connection.IsS3;
        return new StorageEndpoint
        {
            Kind = s3 ? "s3" : "webdav",
            Location = connection.Location.Trim(),
            UseSsl = connection.UseSsl,
            UserName = connection.UserName.Trim(),
            Secret = secret ?? string.Empty,

            BucketName = s3 ? connection.BucketName.Trim() : string.Empty,
            Region = s3 ? connection.Region.Trim() : string.Empty,
            Prefix = s3 && connection.BucketName.Trim().Length > 0 ? connection.Prefix.Trim() : string.Empty,
            S3VirtualHostedStyle = s3 && connection.S3VirtualHostedStyle,
            S3StorageClass = s3 && StorageClasses.IsNonStandard(connection.UploadStorageClass)
                ? connection.UploadStorageClass : string.Empty,
            TrustedCertificateSha256 = connection.TrustedCertificateSha256 ?? string.Empty,

            Timeout = timeout ?? new StorageEndpoint().Timeout,
        };
    }

    /// <summary>
    /// Text identifying the root path in the tree.
    /// </summary>
    public static string RootPath(RemoteStorageConnection connection)
        => RemoteConnection.GetRootPath(ToEndpoint(connection, string.Empty));

    /// <summary>
    /// What is wrong with a destination whose access failed.
    /// </summary>
    /// <remarks>
    /// The provider types classify most outcomes themselves (<see cref="FileStoreException"/>); this
    /// picks the remainder apart from raw .NET exceptions.
    /// </remarks>
    public static DestinationProbeFailure Classify(Exception exception)
    {
        // Checked first so a permission error is never reported as a generic failure.
        if (exception is UnauthorizedAccessException)
        {
            return DestinationProbeFailure.Permission;
        }
        if (exception is FileStoreException store)
        {
            // A timeout counts as unreachable even if a status code is also set.
            if (store.IsTimeout)
            {
                return DestinationProbeFailure.Unreachable;
            }
            switch (store.StatusCode)
            {
                // Both 401 and 403 are treated as a permission problem.
                case HttpStatusCode.Unauthorized:
                case HttpStatusCode.Forbidden:
                    return DestinationProbeFailure.Permission;
                case HttpStatusCode.NotFound:
                    return DestinationProbeFailure.PathLost;
            }
            // Other status codes fall back to the wrapped cause; without one the failure stays
            // Other.
            return store.InnerException is null ? DestinationProbeFailure.Other : Classify(store.InnerException);
        }
        // Cancellation is treated like a timeout, since a test is cancelled by its time limit.
        if (exception is OperationCanceledException or TimeoutException)
        {
            return DestinationProbeFailure.Unreachable;
        }
        if (exception is HttpRequestException http)
        {
            // A TLS handshake failure surfaces as an AuthenticationException somewhere inside the
            // HTTP exception.
            return HasInner<AuthenticationException>(http)
                ? DestinationProbeFailure.Certificate
                : DestinationProbeFailure.ConnectionFailed;
        }
        return DestinationProbeFailure.Other;
    }

    /// <summary>
    /// The error of a destination whose access failed, as shown to the user.
    /// </summary>
    public static string MessageOf(Exception exception, bool s3 = false)
    {
        // These app-specific failures get their own text before the generic classification is
        // used.
        if (exception is RemoteSecretMissingException)
        {
            return Resources.RemoteStorage_Error_NoSecret;
        }
        if (exception is RemotePremiumRequiredException)
        {
            return Resources.RemoteStorage_Error_Premium;
        }
        if (exception is FileStoreArchivedException)
        {
            return Resources.RemoteArchive_Error;
        }
        if (exception is FileStoreBucketException)
        {
            return Resources.RemoteStorage_Error_Bucket;
        }
        return RemoteConnectionDialog.MessageOf(new(Classify(exception), false, null, null), s3);
    }

    /// <summary>
    /// Looks only at the inner chain, never at the exception itself.
    /// </summary>
    private static bool HasInner<T>(Exception exception) where T : Exception
    {
        for (Exception? inner = exception.InnerException; inner is not null; inner = inner.InnerException)
        {
            if (inner is T)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The authority to fetch the server certificate from.
    /// </summary>
    /// <remarks>
    /// An S3 bucket in virtual-hosted style is addressed by a host name that starts with the bucket name,
    /// hence the altered host.
    /// </remarks>
    public static string CertificateLocation(RemoteStorageConnection connection)
    {
        string location = connection.Location.Trim();
        if (location.IndexOf("://", StringComparison.Ordinal) < 0)
        {
            location = (connection.UseSsl ? "https://" : "http://") + location;
        }
        // Only altered when a bucket name is set and the location parses as an absolute URI;
        // otherwise the plain location is returned.
        if (connection.IsS3 && connection.S3VirtualHostedStyle
            && connection.BucketName.Trim().Length > 0
            && Uri.TryCreate(location, UriKind.Absolute, out Uri? uri))
        {
            return new UriBuilder(uri) { Host = connection.BucketName.Trim().ToLowerInvariant() + "." + uri.Host,
                Path = string.Empty }.Uri.GetLeftPart(UriPartial.Authority);
        }
        return location;
    }

    /// <summary>
    /// Checks access to a storage and its bucket with the test timeout and without retries.
    /// </summary>
    public static Task<RemoteAccessResult> CheckAccessAsync(RemoteStorageConnection connection, string secret,
        CancellationToken cancellationToken)
    {
        // No retries, so a failing test reports within the test timeout instead of after several
        // attempts.
        StorageEndpoint endpoint = ToEndpoint(connection, secret, TestTimeout) with { TransientRetries = 0 };
        return Task.Run(() =>
        {
            IFileStore store;
            try
            {
                // Malformed settings are reported as a result rather than thrown; other exceptions
                // still fault the task.
                store = FileStoreFactory.Create(endpoint);
            }
            catch (Exception exception) when (exception is ArgumentException or UriFormatException or FormatException)
            {
                // The true flag marks the failure as coming from the settings, not from the
                // server.
                return new RemoteAccessResult(DestinationProbeFailure.Other, true, null, exception.Message);
            }
            using (store)
            {
                DestinationProbeResult result = DestinationProbe.CheckAccess(store, cancellationToken);
                // A cancelled test throws instead of returning a result that may stem from the
                // aborted request.
                cancellationToken.ThrowIfCancellationRequested();
                return new RemoteAccessResult(result.Failure, false, result.Region, result.Detail);
            }
        }, cancellationToken);
    }
}
