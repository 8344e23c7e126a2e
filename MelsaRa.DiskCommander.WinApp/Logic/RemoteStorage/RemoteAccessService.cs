using MelsaRa.Shared.Lib.Base.Storage;

namespace MelsaRa.DiskCommander.WinApp.Logic.RemoteStorage;

/// <summary>Records why an access check failed, so the caller can explain it without re-probing.</summary>
internal sealed record RemoteAccessResult(DestinationProbeFailure Failure, bool InvalidSettings = false,
    string? Region = null, string? Detail = null) {
    /// <summary>True when the check found no failure and the settings are valid.</summary>
    public bool Success => Failure == DestinationProbeFailure.None && !InvalidSettings;
}

/// <summary>Thrown when no password or secret key is stored for a connection.</summary>
internal sealed class RemoteSecretMissingException : UnauthorizedAccessException {
    /// <summary>
    /// As an UnauthorizedAccessException, this is caught by handlers for access errors, such as the
    /// listing in RemoteSearch, which treats it as a failed listing.
    /// </summary>
    public RemoteSecretMissingException(string connectionName) : base($"No password or secret key is stored for '{connectionName}'.") {}
}

/// <summary>Thrown when cloud storage is used in the Free Edition.</summary>
internal sealed class RemotePremiumRequiredException : IOException {
    /// <summary>
    /// As an IOException, this is caught by the same I/O handlers, so a search in the Free Edition
    /// returns no hits and logs a warning.
    /// </summary>
    public RemotePremiumRequiredException(string connectionName)
        : base($"Cloud storage is a Premium feature; '{connectionName}' is not contacted in the Free Edition.") {}
}
