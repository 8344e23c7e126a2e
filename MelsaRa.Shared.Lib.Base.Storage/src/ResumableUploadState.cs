namespace MelsaRa.Shared.Lib.Base.Storage;

/// <summary>
/// What a resumable multipart upload needs to survive a restart: the upload identity the server issued and
/// enough about the source to recognise, later, that the file is still the same one.
/// </summary>
public sealed class ResumableUploadState
{
    /// <summary>The destination path on the server.</summary>
    public string Key { get; set; } = string.Empty;

    /// <summary>The server's identity for this in-progress upload.</summary>
    public string UploadId { get; set; } = string.Empty;

    /// <summary>The number of bytes sent per part.</summary>
    public long PartSize { get; set; }

    /// <summary>The length of the locally stored file when it was first planned.</summary>
    public long SourceLength { get; set; }

    /// <summary>The local file's last-write time when it was first planned.</summary>
    public DateTime SourceLastWriteUtc { get; set; }

    /// <summary>The SHA-256 of the local source, when it had been hashed by then.</summary>
    public string Sha256 { get; set; } = string.Empty;

    /// <summary>When the upload was started.</summary>
    public DateTime StartedUtc { get; set; }
}
