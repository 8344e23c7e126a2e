/*
 * Reasons a destination connection check can report, from timeout and authentication to quota and
 * missing path.
 */
namespace MelsaRa.Shared.Lib.DiskControls.BackupDestination;

public enum DestinationConnectionFailure
{
    None,
    Unknown,
    Timeout,
    AuthenticationFailed,
    HostUnreachable,
    CertificateError,
    BucketNotFound,
    InvalidConfiguration,
    NoWritePermission,
    QuotaExceeded,
    PathNotFound
}
