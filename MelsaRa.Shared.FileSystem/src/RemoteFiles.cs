using System.IO;
using System.Net.Http;
using MelsaRa.Shared.Lib.Base.Storage;

namespace MelsaRa.Shared.FileSystem;

/// <summary>
/// Mounts the children of a folder that is part of a <see cref="RemoteConnection"/>, one by one. The folder
/// is read on the first request and its children are handed out one per call of <see cref="Find"/>.
/// </summary>
public sealed class RemoteFiles : IDisposable
{
    private readonly AbstractObject Parent;
    private readonly CancellationToken CancellationToken;

    /// <summary>
    /// Null until the first Find, so the folder is read lazily and only once per instance.
    /// </summary>
    private Stack<RemoteFile> RemoteFileList = null;

    /// <summary>
    /// Gets the reason why the last mount could not be done, or <c>null</c> when the last mount worked. A read
    /// error is recorded here instead of making the mount throw.
    /// </summary>
    public Exception Error { get; private set; } = null;

    /// <summary>
    /// Constructs the mount, <see cref="Find"/> consumes its result list iterative.
    /// </summary>
    /// <param name="parent">The folder whose children are mounted.</param>
    /// <param name="cancellationToken">Stops the reading.</param>
    public RemoteFiles(AbstractObject parent, CancellationToken cancellationToken = default)
    {
        Parent = parent;
        CancellationToken = cancellationToken;
    }

    /// <summary>
    /// Gets the next mounted object, <c>null</c> when all objects are mounted.
    /// </summary>
    /// <returns>The next object or nothing.</returns>
    public RemoteFile Find()
    {
        if ( RemoteFileList == null )
            RemoteFileList = new Stack<RemoteFile>(ReadFolder());

        return RemoteFileList.Count > 0 ? RemoteFileList.Pop() : null;
    }

    /// <summary>
    /// Reads the children of the parent, an empty list when the parent cannot hold any.
    /// </summary>
    /// <returns>The children, reversed for the stack.</returns>
    private List<RemoteFile> ReadFolder()
    {
        if ( IsRemoteAnchor(Parent) == false || RemoteConnection.TryGetLocation(Parent, out RemoteConnection connection, out string relativePath) == false )
            return new List<RemoteFile>();

        try
        {
            // The enumeration is materialised inside Use so the store is not touched after it goes
            // back to the pool.
            List<FileStoreEntry> entries = connection.Use(store => store.Enumerate(relativePath, false, CancellationToken).ToList());

            List<RemoteFile> files = new List<RemoteFile>(entries.Count);
            foreach (FileStoreEntry entry in entries)
            {
                // Entries with an empty name, such as a folder marker ending in a separator, are
                // skipped.
                if ( RemoteFile.NameOf(entry.RelativePath).Length == 0 )
                    continue;

                files.Add(new RemoteFile(this.Parent, entry));
            }

            // Reversed because the stack pops the last pushed item first, so Find hands out
            // entries in listing order.
            files.Reverse();
            return files;
        }
        catch ( Exception ex ) when ( IsReadError(ex) )
        {
            Error = ex;
            return new List<RemoteFile>();
        }
    }

    /// <summary>
    /// Finds a single object by path.
    /// </summary>
    /// <param name="fullPath">The full path with <c>/</c> separators.</param>
    /// <param name="parent">The parent of the result.</param>
    /// <param name="cancellationToken">Stops the work.</param>
    /// <returns>The object or <c>null</c> when it does not exist or on error.</returns>
    public static RemoteFile FindOneFile(string fullPath, AbstractObject parent, CancellationToken cancellationToken = default)
    {
        RemoteConnection connection = parent.RemoteRoot;
        // The connection root itself, with an empty relative path, is not returned as a file.
        if ( connection == null || connection.TryGetRelativePath(fullPath, out string relativePath) == false || relativePath.Length == 0 )
            return null;

        try
        {
            FileStoreEntry entry = connection.Use(store =>
            {
                FileStoreEntry found = store.GetEntry(relativePath, cancellationToken);
                // A prefix with no object of its own can still be a folder, so a folder entry with
                // size zero and no time is made for it.
                if ( found == null && store.DirectoryExists(relativePath, cancellationToken) )
                    found = new FileStoreEntry(relativePath, true, 0, DateTime.MinValue);

                return found;
            });

            return entry == null ? null : new RemoteFile(parent, entry);
        }
        catch ( Exception ex ) when ( IsReadError(ex) )
        {
            return null;
        }
    }

    /// <summary>
    /// Gets whether the object is a remote connection or a remote folder, whose children can be read.
    /// </summary>
    /// <param name="anchor">The object.</param>
    /// <returns><c>true</c> when the object is a remote connection or a remote folder.</returns>
    public static bool IsRemoteAnchor(AbstractObject anchor)
    {
        return anchor != null && anchor.IsRemote && (anchor.IsRemoteConnection || anchor.IsFolder);
    }

    /// <summary>
    /// Gets whether an exception came from reading the storage, mounting does not fail but records the reason
    /// instead. Anything else stays a program error and keeps throwing.
    /// </summary>
    /// <param name="ex">The exception.</param>
    /// <returns><c>true</c> when the exception came from reading.</returns>
    private static bool IsReadError(Exception ex)
    {
        // Cancellation counts as a read error, so a cancelled mount yields an empty result with
        // Error set instead of throwing.
        return ex is FileStoreException or IOException or HttpRequestException or UnauthorizedAccessException or OperationCanceledException or TimeoutException;
    }

    /// <inheritdoc />
    public void Dispose()
    {
        this.RemoteFileList = null;
        GC.SuppressFinalize(this);
    }
}
