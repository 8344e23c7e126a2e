using System.Collections.Concurrent;
using MelsaRa.Shared.Lib.Base.Storage;

namespace MelsaRa.Shared.FileSystem;

/// <summary>
/// A concrete reader of cloud storage such as an S3 bucket or a WebDAV share. The connection is the root of
/// its own virtual tree of remote objects.
/// </summary>
public sealed class RemoteConnection : AbstractObject, IDisposable
{
    /// <summary>
    /// At most this many stores wait for reuse; a store returned while the bag already holds four
    /// is disposed instead of kept.
    /// </summary>
    private const int MaxIdleStores = 4;

    private readonly Func<IFileStore> StoreFactory;

    /// <summary>
    /// A bag, not a stack or queue, because stores are taken and returned from several threads at
    /// once without a lock.
    /// </summary>
    private readonly ConcurrentBag<IFileStore> IdleStores = new ConcurrentBag<IFileStore>();

    /// <summary>
    /// Volatile so a store returned on another thread after Dispose sees the flag and is disposed
    /// rather than pooled.
    /// </summary>
    private volatile bool Disposed;

    /// <summary>
    /// Constructs the connection.
    /// </summary>
    /// <param name="id">The identity of the endpoint configuration.</param>
    /// <param name="kind">The <see cref="StorageEndpoint.Kind">kind</see>, for the icon.</param>
    /// <param name="rootPath">The remote root path, such as <c>s3://bucket/prefix</c>.</param>
    /// <param name="displayName">The user chosen display name.</param>
    /// <param name="storeFactory">Creates a file store when no idle one is available.</param>
    /// <param name="parent">The parent object.</param>
    public RemoteConnection(Guid id, string kind, string rootPath, string displayName,
        Func<IFileStore> storeFactory, AbstractObject parent = null)
        : base(AbstractObjectType.RemoteConnection, parent)
    {
        this.AbstractType = AbstractType.Remote;
        this.Id = id;
        this.Kind = kind;
        this.Name = TrimRoot(rootPath);
        this.DisplayName = displayName;
        this.StoreFactory = storeFactory ?? throw new ArgumentNullException(nameof(storeFactory));
    }

    /// <summary>
    /// The identity of the endpoint configuration.
    /// </summary>
    public Guid Id { get; }

    /// <summary>
    /// The kind of the connection, such as <c>s3</c>.
    /// </summary>
    public string Kind { get; }

    /// <summary>
    /// The name that is shown to the user.
    /// </summary>
    public string DisplayName { get; set; }

    /// <summary>
    /// Builds the root path of an endpoint configuration. For an ordinary connection the location is kept,
    /// including the scheme; an S3 connection gets the scheme and is split into the bucket and the prefix.
    /// </summary>
    /// <param name="endpoint">The endpoint configuration.</param>
    /// <returns>The root path, without a trailing slash.</returns>
    public static string GetRootPath(StorageEndpoint endpoint)
    {
        if (string.Equals(endpoint.Kind, "s3", StringComparison.OrdinalIgnoreCase))
        {
            string bucket = (endpoint.BucketName ?? string.Empty).Trim();
            if ( bucket.Length == 0 )
                return "s3://";

            string prefix = (endpoint.Prefix ?? string.Empty).Trim('/');
            return prefix.Length > 0 ? "s3://" + bucket + "/" + prefix : "s3://" + bucket;
        }

        string location = (endpoint.Location ?? string.Empty).Trim();

        // The location of a connection is always written as a full URL, even when the user did not enter the
        // scheme. Without one, `https` is presumed unless the user asked for an unsecured connection.
        if (location.IndexOf("://", StringComparison.Ordinal) < 0)
            location = (endpoint.UseSsl ? "https://" : "http://") + location;

        // No trailing slash, so CombinePath and TryGetRelativePath can append "/" plus a name
        // without doubling it.
        return location.TrimEnd('/');
    }

    /// <summary>
    /// Appends a relative name to a full path that itself has no trailing slash.
    /// </summary>
    /// <param name="parentPath">A full path with no trailing slash.</param>
    /// <param name="name">The name of the child.</param>
    /// <returns>The full path of the child.</returns>
    public static string CombinePath(string parentPath, string name)
    {
        return parentPath.EndsWith('/')
            ? parentPath + name
            : parentPath + "/" + name;
    }

    /// <summary>
    /// Resolves the connection and the path within it that a given remote object lives at.
    /// </summary>
    /// <param name="remoteObject">An object of type <c>Remote</c>.</param>
    /// <param name="connection">The connection, or <c>null</c>.</param>
    /// <param name="relativePath">The path within the connection, with <c>\</c> as the separator and with no
    /// leading <c>\</c>.</param>
    /// <returns><c>true</c>, when the object is part of a connection.</returns>
    public static bool TryGetLocation(AbstractObject remoteObject, out RemoteConnection connection, out string relativePath)
    {
        connection = null;
        relativePath = string.Empty;

        if ( remoteObject == null || remoteObject.IsRemote == false )
            return false;

        List<string> path = new List<string>();
        AbstractObject current = remoteObject;
        // Walks up collecting names until the connection; stops early if a non remote object is
        // met, which then yields false.
        while ( current != null && current is RemoteConnection == false && current.IsRemote )
        {
            path.Add(current.Name);
            current = current.Parent;
        }

        if ( current is not RemoteConnection owner )
            return false;

        // Names were gathered child first, so reversing gives root to leaf order, e.g. "a\b\c" for
        // folder a, b and file c.
        path.Reverse();
        connection = owner;
        relativePath = string.Join("\\", path);
        return true;
    }

    /// <summary>
    /// Converts a full path that is part of this connection back to the path relative to it.
    /// </summary>
    /// <param name="fullPath">A full path with <c>/</c> separators.</param>
    /// <param name="relativePath">The path relative to the connection, with <c>\</c> separators.</param>
    /// <returns><c>true</c>, when the path is part of the connection.</returns>
    public bool TryGetRelativePath(string fullPath, out string relativePath)
    {
        relativePath = string.Empty;

        string trimmed = fullPath.TrimEnd('/');
        // The root itself maps to an empty relative path and still counts as part of the
        // connection.
        if (string.Equals(trimmed, Name.TrimEnd('/'), StringComparison.Ordinal))
            return true;

        string rootPrefix = Name.EndsWith('/') ? Name : Name + "/";
        if (trimmed.StartsWith(rootPrefix, StringComparison.Ordinal) == false)
            return false;

        relativePath = trimmed.Substring(rootPrefix.Length).Replace('/', '\\');
        return true;
    }

    /// <summary>
    /// Trims the location of a connection that ends in a <c>/</c>. A bare scheme, such as <c>s3://</c>, keeps
    /// the two slashes, because removing them would make it no sensible path at all.
    /// </summary>
    /// <param name="rootPath">The root path.</param>
    /// <returns>The trimmed path.</returns>
    private static string TrimRoot(string rootPath)
    {
        string trimmed = rootPath.TrimEnd('/');
        return trimmed.EndsWith(':') ? trimmed + "//" : trimmed;
    }

    /// <summary>
    /// Lends a file store for the duration of <paramref name="action"/>. Stores are not shared between
    /// threads, each loaned one is used by a single thread only.
    /// </summary>
    /// <typeparam name="T">The result of the action.</typeparam>
    /// <param name="action">The action.</param>
    /// <returns>The result of the action.</returns>
    public T Use<T>(Func<IFileStore, T> action)
    {
        ObjectDisposedException.ThrowIf(Disposed, this);

        // A new store is created only when no idle one is waiting, so the pool grows with
        // concurrent use and shrinks back to four.
        IFileStore store = IdleStores.TryTake(out IFileStore idle) ? idle : StoreFactory();
        try
        {
            return action(store);
        }
        finally
        {
            // Runs even when the action throws, so a store is either pooled again or disposed,
            // never leaked.
            if ( Disposed == false && IdleStores.Count < MaxIdleStores )
                IdleStores.Add(store);
            else
                store.Dispose();
        }
    }

    /// <summary>
    /// Drops the idle file stores and closes the idle connections, without waiting for the operations that
    /// are running. The next operation opens a new connection.
    /// </summary>
    public void Reset()
    {
        // Only idle stores are disposed; stores on loan return through Use and are pooled again
        // unless Disposed is set.
        while (IdleStores.TryTake(out IFileStore store))
            store.Dispose();
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // The flag is set before draining so a store returned during the drain is disposed rather
        // than pooled.
        Disposed = true;
        Reset();
    }
}
