namespace MelsaRa.Shared.Lib.Base.Storage;

/// <summary>How fast an archived object is restored. The names are sent to the service as they are spelled.</summary>
public enum RestoreTier
{
    Expedited,
    Standard,
    Bulk,
}

/// <summary>The answer to a restore request.</summary>
public enum RestoreRequestResult
{
    /// <summary>The restore was started.</summary>
    Started,
    /// <summary>A restored copy already exists.</summary>
    AlreadyRestored,
    /// <summary>A restore of the object is already running.</summary>
    AlreadyInProgress,
    AlreadyRunning = AlreadyInProgress,
}

/// <summary>
/// Why a destination could not be used. One vocabulary for the stores, the connection test and the
/// applications; the second names stand for the same value as the first.
/// </summary>
public enum DestinationProbeFailure
{
    None,
    /// <summary>The destination has no room left.</summary>
    QuotaExceeded,
    /// <summary>The destination can be read but not written.</summary>
    WriteDenied,
    /// <summary>The destination refused access.</summary>
    AccessDenied,
    Timeout,
    /// <summary>The server answers, but the bucket or folder is not there.</summary>
    NotFound,
    /// <summary>The server refused the user name or password.</summary>
    AuthenticationFailed,
    /// <summary>The server's TLS certificate was not trusted.</summary>
    CertificateError,
    /// <summary>The server could not be reached.</summary>
    Unreachable,
    /// <summary>The connection broke off.</summary>
    ConnectionFailed,
    /// <summary>A permission was missing.</summary>
    Permission,
    Unknown,

    HostUnreachable = Unreachable,
    TargetNotFound = NotFound,
    ReadOnly = WriteDenied,
    Other = Unknown,
    Certificate = CertificateError,
    PathLost = NotFound,
}
