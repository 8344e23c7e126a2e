namespace MelsaRa.Shared.Lib.Base.Storage;

/// <summary>
/// Reports a transfer's progress: <paramref name="done" /> of <paramref name="total" /> units (bytes for a
/// file, objects for a folder). Returning <c>false</c> stops the transfer as a cancellation.
/// </summary>
public delegate bool FileStoreProgress(long done, long total);

/// <summary>
/// One destination's files, addressed by store-relative paths (either separator; no leading one). The
/// empty path is the store's root, which always exists.
/// </summary>
public interface IFileStore : IDisposable
{
    /// <summary>Where the store's files live, for display.</summary>
    string Root { get; }

    /// <summary>Throws when the destination cannot be reached, refuses the credentials or does not exist.</summary>
    void EnsureAvailable(CancellationToken cancellationToken = default);

    bool FileExists(string relativePath, CancellationToken cancellationToken = default);

    bool DirectoryExists(string relativePath, CancellationToken cancellationToken = default);

    void CreateDirectory(string relativePath, CancellationToken cancellationToken = default);

    /// <summary>The file or folder at the path, or <c>null</c> when there is none.</summary>
    FileStoreEntry? GetEntry(string relativePath, CancellationToken cancellationToken = default);

    /// <summary>The entries below a folder: one level, or every level with <paramref name="recurse" />.</summary>
    IEnumerable<FileStoreEntry> Enumerate(string relativePath, bool recurse, CancellationToken cancellationToken = default);

    void WriteFile(
        string localSourcePath,
        string relativeTargetPath,
        bool overwrite,
        FileStoreProgress? progress = null,
        CancellationToken cancellationToken = default);

    void WriteBytes(string relativePath, byte[] content, CancellationToken cancellationToken = default);

    /// <summary>The file's content; the caller disposes the stream.</summary>
    Stream OpenRead(string relativePath, CancellationToken cancellationToken = default);

    void DeleteFile(string relativePath, CancellationToken cancellationToken = default);

    void DeleteDirectory(string relativePath, bool recursive, CancellationToken cancellationToken = default);

    /// <summary>Moves one file; an existing target is replaced.</summary>
    void Move(string relativeSourcePath, string relativeTargetPath, CancellationToken cancellationToken = default);

    void SetLastWriteTimeUtc(string relativePath, DateTime lastWriteTimeUtc, CancellationToken cancellationToken = default);
}

/// <summary>A store that keeps each uploaded file's SHA-256 with it, so a later transfer can compare without reading the file back.</summary>
public interface IChecksummedFileStore
{
    /// <summary>Uploads like <see cref="IFileStore.WriteFile" /> and returns the content's SHA-256 (lower-case hex).</summary>
    string WriteFileWithSha256(
        string localSourcePath,
        string relativeTargetPath,
        bool overwrite,
        FileStoreProgress? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>The SHA-256 stored with the file, or <c>null</c> when it has none.</summary>
    string? GetStoredSha256(string relativePath, CancellationToken cancellationToken = default);
}

/// <summary>A store whose large uploads survive an interruption and continue where they stopped.</summary>
public interface IResumableFileStore
{
    /// <summary>Uploads, continuing the upload <paramref name="resume" /> recorded; returns the content's SHA-256.</summary>
    string WriteFileResumable(
        string localSourcePath,
        string relativeTargetPath,
        bool overwrite,
        UploadResume resume,
        FileStoreProgress? progress = null,
        CancellationToken cancellationToken = default);
}

/// <summary>Folder operations of a store that cannot do them as plain file operations (a whole tree moves or goes at once).</summary>
public interface IFolderOperations
{
    void CreateFolder(string relativePath, CancellationToken cancellationToken = default);

    void MoveFolder(
        string relativeSourcePath,
        string relativeTargetPath,
        FileStoreProgress? progress = null,
        CancellationToken cancellationToken = default);

    void DeleteFolder(string relativePath, FileStoreProgress? progress = null, CancellationToken cancellationToken = default);
}

/// <summary>A store with storage classes, some of which archive a file so that it must be restored before it is read.</summary>
public interface IArchiveOperations
{
    /// <summary>Asks for a readable copy of an archived file, kept for <paramref name="days" /> days.</summary>
    RestoreRequestResult RequestRestore(
        string relativePath,
        RestoreTier tier,
        int? days,
        CancellationToken cancellationToken = default);

    /// <summary>Uploads in the named storage class (<see cref="StorageClasses" />); <c>null</c> takes the store's default.</summary>
    void WriteFile(
        string localSourcePath,
        string relativeTargetPath,
        bool overwrite,
        string? storageClass,
        FileStoreProgress? progress = null,
        CancellationToken cancellationToken = default);
}
