using System.IO;
using MelsaRa.Shared.Lib.Base.Storage;

namespace MelsaRa.Shared.FileSystem;

/// <summary>
/// A file or a folder that lives on cloud storage. An object keeps a reference to its parent only, so its
/// full location is found by walking up to its <see cref="RemoteConnection"/>.
/// </summary>
public sealed class RemoteFile : AbstractFile
{
    /// <summary>
    /// The tag that identifies the version of an object.
    /// </summary>
    public string ETag { get; }

    /// <summary>
    /// The storage class, such as <c>STANDARD</c> or <c>DEEP_ARCHIVE</c>.
    /// </summary>
    public string StorageClass { get; }

    /// <summary>
    /// The archive status of the object.
    /// </summary>
    public string ArchiveStatus { get; }

    /// <summary>
    /// Whether restoring an archived object is still in progress.
    /// </summary>
    public bool? RestoreInProgress { get; }

    /// <summary>
    /// Until when a restored copy is readable, or <c>null</c> when it is not available.
    /// </summary>
    public DateTime? RestoredUntilUtc { get; }

    /// <summary>
    /// Whether a restored copy of the object is readable right now.
    /// </summary>
    public bool IsRestored => RestoreInProgress == false && RestoredUntilUtc is { } until && until > DateTime.UtcNow;

    /// <summary>
    /// Whether the content of the object has to be restored before it can be read.
    /// </summary>
    public bool IsArchived => IsFolder == false && StorageClasses.IsArchival(StorageClass, ArchiveStatus) && IsRestored == false;

    /// <summary>
    /// Whether the object has a last write time.
    /// </summary>
    public bool HasLastWriteTime => LastWriteTime != DateTime.MinValue;

    /// <summary>
    /// Constructs the object.
    /// </summary>
    /// <param name="parent">The parent, the <see cref="RemoteConnection"/> or a folder of the same.</param>
    /// <param name="entry">The entry of the storage.</param>
    public RemoteFile(AbstractObject parent, FileStoreEntry entry)
        : base(entry.IsDirectory ? AbstractObjectType.Folder : AbstractObjectType.File, parent)
    {
        this.AbstractType = AbstractType.Remote;

        // Names are shared through SharedNames because many objects across folders repeat the same
        // names.
        this.Name = SharedNames.Share(NameOf(entry.RelativePath));
        // MinValue stays as the marker for an unknown time that HasLastWriteTime tests; other
        // values are tagged as UTC.
        this.LastWriteTime = entry.LastWriteTimeUtc == DateTime.MinValue
            ? DateTime.MinValue
            : DateTime.SpecifyKind(entry.LastWriteTimeUtc, DateTimeKind.Utc);
        // Remote entries carry no creation time, so MinValue marks it unknown.
        this.CreationTime = DateTime.MinValue;
        this.FileAttributes = entry.IsDirectory ? FileAttributes.Directory : FileAttributes.Normal;
        this.Size = entry.Length;
        // No allocation size is known for a remote object, so the size on disk equals the length.
        this.SizeOnDisk = entry.Length;

        this.ETag = entry.ETag;
        this.StorageClass = entry.StorageClass;
        this.ArchiveStatus = entry.ArchiveStatus;
        this.RestoreInProgress = entry.RestoreInProgress;
        this.RestoredUntilUtc = entry.RestoredUntilUtc;
    }

    /// <summary>
    /// Extracts the name from a relative path with backslash separators.
    /// </summary>
    /// <param name="relativePath">The path.</param>
    /// <returns>The name.</returns>
    internal static string NameOf(string relativePath)
    {
        // A path without a backslash is itself the name; a trailing backslash yields an empty
        // name.
        int index = relativePath.LastIndexOf('\\');
        return index < 0 ? relativePath : relativePath.Substring(index + 1);
    }
}
