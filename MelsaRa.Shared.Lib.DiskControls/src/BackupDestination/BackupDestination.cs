using System;

namespace MelsaRa.Shared.Lib.DiskControls.BackupDestination;

/// <summary>
/// One place backups are written to: a local or network folder, a WebDAV server or an
/// S3-compatible bucket. The host's <see cref="IBackupDestinationService"/> stores it; the
/// separated remote fields are what the add/edit dialogs edit, <see cref="PathOrUri"/> is the
/// composed location.
/// </summary>
/// <remarks>
/// Declared inside the namespace of the same name, which would otherwise hide it from the code in
/// that namespace. Passwords are never kept here: they are handed to the host through
/// <see cref="IBackupDestinationEnvironment.SaveCredential"/> under <see cref="GetCredentialKey"/>.
/// </remarks>
public sealed class BackupDestination
{
    /// <summary>Unique id; a new destination gets a fresh one, the service may replace it.</summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public string Name { get; set; } = string.Empty;

    public BackupDestinationType Type { get; set; }

    /// <summary>Folder path, UNC path or remote URI.</summary>
    public string PathOrUri { get; set; } = string.Empty;

    public bool IsPrimary { get; set; }

    /// <summary>Zero-based position in the priority order.</summary>
    public int Priority { get; set; }

    public bool IsAvailable { get; set; }

    /// <summary>True for a stored destination, false for a candidate the host only found.</summary>
    public bool IsConfigured { get; set; }

    public BackupDestinationStatus Status { get; set; }

    /// <summary>Free space in bytes; zero or less is unknown.</summary>
    public long FreeSpace { get; set; }

    /// <summary>Capacity in bytes; zero or less is unknown.</summary>
    public long TotalSpace { get; set; }

    /// <summary>Bytes taken by backups on this destination.</summary>
    public long UsedByBackups { get; set; }

    public string S3Endpoint { get; set; } = string.Empty;

    public string S3BucketName { get; set; } = string.Empty;

    public bool S3UseSsl { get; set; } = true;

    public string WebDavServerUrl { get; set; } = string.Empty;

    /// <summary>Typed port, or empty for the protocol default.</summary>
    public string WebDavPort { get; set; } = string.Empty;

    public string WebDavBasePath { get; set; } = string.Empty;

    public bool WebDavUseSsl { get; set; } = true;

    public string WebDavUsername { get; set; } = string.Empty;

    /// <summary>
    /// The key the destination's credentials are stored under: the S3 or WebDAV key built by
    /// <see cref="BackupDestinationUri"/>, or the path itself for a folder or share.
    /// </summary>
    public string GetCredentialKey() => Type switch
    {
        BackupDestinationType.S3Compatible => BackupDestinationUri.S3CredentialKey(S3Endpoint, S3BucketName, S3UseSsl),
        BackupDestinationType.WebDav => BackupDestinationUri.WebDavCredentialKey(WebDavServerUrl, WebDavPort, WebDavUseSsl),
        _ => PathOrUri
    };

    /// <summary>A copy the edit dialogs change, so a cancelled edit leaves the original alone.</summary>
    internal BackupDestination Clone() => (BackupDestination)MemberwiseClone();
}
