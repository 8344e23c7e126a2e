using System;
using System.Globalization;
using System.Threading.Tasks;
using MelsaRa.Shared.Lib.DiskControls.Properties;
using Storage = MelsaRa.Shared.Lib.Base.Storage;

namespace MelsaRa.Shared.Lib.DiskControls.BackupDestination;

/// <summary>
/// A destination's connection-test outcome, paired with the user-facing message that describes it —
/// so the dialog reacts to the <see cref="DestinationConnectionFailure"/> kind rather than to
/// message text assembled around it.
/// </summary>
public sealed record DestinationConnectionResult
{
    public DestinationConnectionResult(bool Success, DestinationConnectionFailure Failure)
    {
        this.Success = Success;
        this.Failure = Failure;
    }

    /// <summary>
    /// Whether the destination is reachable and accepted the probe's credentials.
    /// </summary>
    public bool Success { get; init; }

    /// <summary>
    /// The failure kind, or <see cref="DestinationConnectionFailure.None"/> on success.
    /// </summary>
    public DestinationConnectionFailure Failure { get; init; }

    /// <summary>
    /// The region an S3 bucket reported, when the test learned one.
    /// </summary>
    public string? Region { get; init; }

    /// <summary>
    /// Vendor wording from the response, when it carried any.
    /// </summary>
    public string? Detail { get; init; }

    /// <summary>
    /// The user-facing line for this result — success (naming the region when known), or the
    /// message for the failure kind.
    /// </summary>
    public string Message
    {
        get
        {
            if (Success)
            {
                // A null or empty region falls back to the plain success text.
                return string.IsNullOrEmpty(Region)
                    ? Resources.BackupDestinations_ConnectionSuccessful
                    : string.Format(CultureInfo.CurrentCulture, Resources.BackupDestinations_ConnectionSuccessful_Region, Region);
            }

            // Unknown, InvalidConfiguration and any other kind without its own message share the
            // generic failure text.
            return Failure switch
            {
                DestinationConnectionFailure.Timeout => Resources.BackupDestinations_ConnectionFailed_Timeout,
                DestinationConnectionFailure.AuthenticationFailed => Resources.BackupDestinations_ConnectionFailed_AuthFailed,
                DestinationConnectionFailure.HostUnreachable => Resources.BackupDestinations_ConnectionFailed_HostUnreachable,
                DestinationConnectionFailure.CertificateError => Resources.BackupDestinations_ConnectionFailed_CertificateError,
                DestinationConnectionFailure.BucketNotFound => Resources.BackupDestinations_ConnectionFailed_BucketNotFound,
                DestinationConnectionFailure.NoWritePermission => Resources.BackupDestinations_ConnectionFailed_NoWritePermission,
                DestinationConnectionFailure.QuotaExceeded => Resources.BackupDestinations_ConnectionFailed_QuotaExceeded,
                DestinationConnectionFailure.PathNotFound => Resources.BackupDestinations_ConnectionFailed_PathNotFound,
                _ => Resources.BackupDestinations_ConnectionFailed
            };
        }
    }

    /// <summary>A successful test.</summary>
    public static DestinationConnectionResult Ok() => new(Success: true, DestinationConnectionFailure.None);

    /// <summary>
    /// A failed test. A success is not expressible through a kind.
    /// </summary>
    public static DestinationConnectionResult Failed(DestinationConnectionFailure failure)
        => new(Success: false, failure == DestinationConnectionFailure.None ? DestinationConnectionFailure.Unknown : failure);

    /// <summary>
    /// Translates a storage-layer probe result: its categories carry across one to one, and
    /// "reachable but nothing at the target" becomes the caller's own answer — a missing S3 bucket
    /// and a missing WebDAV folder are different problems with different recoveries.
    /// </summary>
    ///
    /// <param name="probe">The probe's result.</param>
    /// <param name="notFound">The kind "reachable, but nothing at the target" maps to.</param>
    public static DestinationConnectionResult FromProbe(Storage.DestinationProbeResult probe, DestinationConnectionFailure notFound)
    {
        // Any probe category not listed maps to Unknown rather than throwing, so new storage-layer
        // categories degrade to the generic message.
        var failure = probe.Failure switch
        {
            Storage.DestinationProbeFailure.None => DestinationConnectionFailure.None,
            Storage.DestinationProbeFailure.Timeout => DestinationConnectionFailure.Timeout,
            Storage.DestinationProbeFailure.HostUnreachable => DestinationConnectionFailure.HostUnreachable,
            Storage.DestinationProbeFailure.CertificateError => DestinationConnectionFailure.CertificateError,
            Storage.DestinationProbeFailure.AuthenticationFailed => DestinationConnectionFailure.AuthenticationFailed,
            Storage.DestinationProbeFailure.AccessDenied => DestinationConnectionFailure.AuthenticationFailed,
            Storage.DestinationProbeFailure.TargetNotFound => notFound,
            Storage.DestinationProbeFailure.ReadOnly => DestinationConnectionFailure.NoWritePermission,
            Storage.DestinationProbeFailure.QuotaExceeded => DestinationConnectionFailure.QuotaExceeded,
            _ => DestinationConnectionFailure.Unknown
        };

        // Routing through Failed keeps the rule that a failure never has the kind None.
        var result = failure == DestinationConnectionFailure.None ? Ok() : Failed(failure);
        // An empty region is stored as null, so Message uses its "no region" branch instead of
        // formatting an empty name.
        return result with { Region = string.IsNullOrEmpty(probe.Region) ? null : probe.Region, Detail = probe.Detail };
    }

    /// <summary>
    /// Classifies a connect-time exception the probe did not classify itself: cancellations are
    /// timeouts, TLS authentication failures are certificate errors, other HTTP request failures
    /// mean the host is unreachable, and malformed URIs are configuration errors.
    /// </summary>
    internal static DestinationConnectionResult FromException(Exception exception)
    {
        // Order matters. The TLS-specific HttpRequestException case must come before the general
        // one, or certificate errors would read as unreachable hosts.
        return exception switch
        {
            TaskCanceledException or OperationCanceledException => Failed(DestinationConnectionFailure.Timeout),
            System.Net.Http.HttpRequestException { InnerException: System.Security.Authentication.AuthenticationException } => Failed(DestinationConnectionFailure.CertificateError),
            System.Net.Http.HttpRequestException => Failed(DestinationConnectionFailure.HostUnreachable),
            UriFormatException => Failed(DestinationConnectionFailure.InvalidConfiguration),
            _ => Failed(DestinationConnectionFailure.Unknown)
        };
    }

    public void Deconstruct(out bool Success, out DestinationConnectionFailure Failure)
    {
        Success = this.Success;
        Failure = this.Failure;
    }
}
