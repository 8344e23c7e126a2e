namespace MelsaRa.Shared.Lib.Base.Storage;

/// <summary>
/// One file or directory record. Relative paths always use forward slashes and carry no leading slash, so
/// the same record shape holds on every backend and a listing can be joined against a manifest as is.
/// </summary>
public sealed record FileStoreEntry(
    string RelativePath,
    bool IsDirectory,
    long Length,
    DateTime LastWriteTimeUtc)
{
    /// <summary>
    /// The backend-specific identity of the object (an HTTP ETag); absent where the backend has none.
    /// </summary>
    public string? ETag { get; init; }

    /// <summary>The storage class the backend reports for the object, if any.</summary>
    public string? StorageClass { get; init; }

    /// <summary>The archive status the backend reports for the object, if any.</summary>
    public string? ArchiveStatus { get; init; }

    /// <summary>A restore is in progress; <c>null</c> when the backend said nothing.</summary>
    public bool? RestoreInProgress { get; init; }

    /// <summary>When a temporary restored copy expires; <c>null</c> when the backend said nothing.</summary>
    public DateTime? RestoredUntilUtc { get; init; }

    /// <summary><c>true</c> when no restore is in progress and the restored copy has not yet expired.</summary>
    public bool IsRestored => RestoreInProgress == false && RestoredUntilUtc > DateTime.UtcNow;

    /// <summary><c>true</c> while the bytes are archived and must be restored before download.</summary>
    public bool IsArchived => !IsDirectory && StorageClasses.IsArchival(StorageClass, ArchiveStatus) && !IsRestored;
}
