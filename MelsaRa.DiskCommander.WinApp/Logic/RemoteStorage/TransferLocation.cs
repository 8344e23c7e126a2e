using System.IO;
using MelsaRa.Shared.FileSystem;
using MelsaRa.Shared.Lib.Base.Storage;

namespace MelsaRa.DiskCommander.WinApp.Logic.RemoteStorage;

/// <summary>
/// One end of a file copy: a plain local or UNC path, or an object on a remote storage.
/// </summary>
/// <param name="Path">The local path (or UNC path) resp. the object key on the remote storage.</param>
/// <param name="Connection">The owning remote connection; <see langword="null"/> denotes a local path.</param>
internal sealed record TransferLocation(string Path, RemoteConnection? Connection = null)
{
    /// <summary>
    /// Whether the object lies on a remote storage.
    /// </summary>
    public bool IsRemote => Connection is not null;

    /// <summary>
    /// The location of a child — a path for local files and a backslash-separated key for remote objects.
    /// </summary>
    public TransferLocation Child(string name)
        => IsRemote ? this with { Path = Path.Length == 0 ? name : Path + "\\" + name }
            : this with { Path = System.IO.Path.Combine(Path, name) };

    /// <summary>
    /// The file-name part of <see cref="Path"/>.
    /// </summary>
    public string Name => System.IO.Path.GetFileName(Path.TrimEnd('\\'));

    /// <summary>
    /// The full path as shown to the user: UNC path resp. remote connections with their root.
    /// </summary>
    public override string ToString()
        => IsRemote ? RemoteConnection.CombinePath(Connection!.FullPath, Path.Replace('\\', '/')) : Path;
}

/// <summary>
/// A source of a copy: location, whether it is a folder.
/// </summary>
internal sealed record TransferSource(TransferLocation Location, bool IsFolder);

/// <summary>
/// A progress report of a running transfer.
/// </summary>
/// <param name="BytesDone">Bytes transferred so far.</param>
/// <param name="BytesTotal">Total bytes.</param>
/// <param name="FilesDone">Files transferred so far.</param>
/// <param name="FilesTotal">Number of files.</param>
/// <param name="CurrentFile">The file currently being transferred.</param>
internal sealed record TransferProgress(long BytesDone, long BytesTotal, int FilesDone, int FilesTotal,
    string CurrentFile);

/// <summary>
/// Thrown when a folder would be copied into itself.
/// </summary>
internal sealed class TransferIntoItselfException : IOException
{
    /// <summary>
    /// The folder name also serves as the exception message.
    /// </summary>
    public TransferIntoItselfException(string name) : base(name) => FolderName = name;

    /// <summary>
    /// The name of the folder that would be copied into itself.
    /// </summary>
    public string FolderName { get; }
}
