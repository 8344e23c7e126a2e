/*
 * Checks whether a file store can be reached and, optionally, written to. CheckAccess only calls
 * EnsureAvailable. Run also writes a uniquely named probe file and then deletes it. Each failure
 * becomes a DestinationProbeResult: Classify picks the failure kind, the exception message is the
 * detail, and the region is included when the store is S3.
 */
using System;
using System.Net.Http;
using System.Security.Authentication;
using System.Threading;

namespace MelsaRa.Shared.Lib.Base.Storage;

/// <summary>
/// Detail holds either the exception message or a note about a probe file left behind. Region is
/// filled only for an S3FileStore.
/// </summary>
public sealed record DestinationProbeResult(
    DestinationProbeFailure Failure,
    string? Detail = null,
    string? Region = null)
{
    public bool Success => Failure == DestinationProbeFailure.None;
}

/// <summary>
/// Verifies that a destination is reachable and write-capable.
/// </summary>
public static class DestinationProbe
{
    /// <summary>
    /// Fixed ASCII payload that Run writes into each probe file.
    /// </summary>
    private static readonly byte[] ProbeContent =
        System.Text.Encoding.ASCII.GetBytes("Contoso connection test - safe to delete.");

    /// <summary>Name of the probe file: hidden so a directory listing never shows it as user content.</summary>
    internal static string ProbeName() => ".contoso-connection-test-" + Guid.NewGuid().ToString("N") + ".tmp";

    /// <summary>Verification for recovery: <b>read-only</b> access to the destination.</summary>
    public static DestinationProbeResult CheckAccess(IFileStore store, CancellationToken cancellationToken = default)
    {
        if (store is null) throw new ArgumentNullException(nameof(store));

        // The exception filter lets an exception escape to the caller once the token is cancelled,
        // instead of reporting it as a failed result.
        try
        {
            store.EnsureAvailable(cancellationToken);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            // writing is false here, so an access refusal is classified as AccessDenied rather
            // than WriteDenied.
            return Failed(ex, writing: false, store);
        }

        return new DestinationProbeResult(DestinationProbeFailure.None, Region: RegionOf(store));
    }

    /// <summary>
    /// Verifies that the destination exists and accepts writes.
    /// </summary>
    public static DestinationProbeResult Run(IFileStore store,
        CancellationToken cancellationToken = default)
    {
        if (store is null) throw new ArgumentNullException(nameof(store));

        try
        {
            store.EnsureAvailable(cancellationToken);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            return Failed(ex, writing: false, store);
        }

        // A new GUID-based name for every run, so two probes never target the same file.
        var probeName = ProbeName();
        try
        {
            store.WriteBytes(probeName, ProbeContent, cancellationToken);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            // writing is true, so an UnauthorizedAccessException or a 403 becomes WriteDenied.
            return Failed(ex, writing: true, store);
        }

        string? detail = null;
        try
        {
            // A failed delete only sets detail, and the result still reports success.
            store.DeleteFile(probeName, cancellationToken);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            // The write succeeded, which is what matters; a leftover probe is noted, not fatal.
            detail = "The test file '" + probeName + "' was written but could not be removed: " + ex.Message;
        }

        return new DestinationProbeResult(DestinationProbeFailure.None, detail, RegionOf(store));
    }

    private static DestinationProbeResult Failed(Exception ex, bool writing, IFileStore store) =>
        new(Classify(ex, writing), ex.Message, RegionOf(store));

    /// <summary>Separated from <see cref="Run"/> so the mapping is testable without a network.</summary>
    internal static DestinationProbeFailure Classify(Exception ex, bool writing)
    {
        // The order of the cases decides the result. FileStoreFullException is checked before the
        // general FileStoreException patterns. A status code beats a wrapped transport error, so a
        // 404 wrapping an HttpRequestException gives NotFound.
        switch (ex)
        {
            case FileStoreFullException:
                return DestinationProbeFailure.QuotaExceeded;

            case UnauthorizedAccessException:
                return writing ? DestinationProbeFailure.WriteDenied : DestinationProbeFailure.AccessDenied;

            case FileStoreException fse when fse.IsTimeout:
            // An OperationCanceledException reaches this case only when the caller's token was not
            // cancelled, for example from a timeout inside the HTTP client.
            case OperationCanceledException:
                return DestinationProbeFailure.Timeout;

            case FileStoreException { StatusCode: System.Net.HttpStatusCode.NotFound }:
                return DestinationProbeFailure.NotFound;

            case FileStoreException { StatusCode: System.Net.HttpStatusCode.Unauthorized }:
                return DestinationProbeFailure.AuthenticationFailed;

            case FileStoreException { StatusCode: System.Net.HttpStatusCode.Forbidden }:
                return writing ? DestinationProbeFailure.WriteDenied : DestinationProbeFailure.AccessDenied;

            // Looks through the whole inner chain for an AuthenticationException, which signals a
            // TLS handshake failure.
            case HttpRequestException http when HasInner<AuthenticationException>(http):
                return DestinationProbeFailure.CertificateError;

            case HttpRequestException:
                return DestinationProbeFailure.Unreachable;

            // FileStore wraps transport failures in FileStoreException, keeping the original as InnerException.
            case FileStoreException { InnerException: HttpRequestException inner }:
                // This case applies only when none of the status cases matched. For example, a
                // wrapped HttpRequestException with no status ends up as Unreachable or
                // CertificateError.
                return Classify(inner, writing);

            default:
                return DestinationProbeFailure.Unknown;
        }
    }

    private static bool HasInner<T>(Exception ex) where T : Exception
    {
        // The search starts at the inner exception, so the exception passed in is never tested
        // itself.
        for (var current = ex.InnerException; current is not null; current = current.InnerException)
            if (current is T) return true;
        return false;
    }

    private static string? RegionOf(IFileStore store) => store is S3FileStore s3 ? s3.Region : null;
}
