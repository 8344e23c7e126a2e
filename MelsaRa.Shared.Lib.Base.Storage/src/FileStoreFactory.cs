using System;
using System.Collections.Generic;

namespace MelsaRa.Shared.Lib.Base.Storage;

/// <summary>
/// Builds the <see cref="IFileStore"/> that matches a destination's configuration.
///
/// Each implementation is registered behind a stable <c>Kind</c> key (e.g. <c>"webdav"</c>, <c>"s3"</c>);
/// a kind with no registration is reported as unsupported.
/// </summary>
public static class FileStoreFactory
{
    /// <summary>
    /// Every read and write of _factories and _builtInsRegistered happens under this lock.
    /// </summary>
    private static readonly object _sync = new();
    /// <summary>
    /// Kinds are compared ignoring case, so "S3" and "s3" are the same key.
    /// </summary>
    private static readonly Dictionary<string, Func<StorageEndpoint, IFileStore>> _factories =
        new(StringComparer.OrdinalIgnoreCase);
    private static bool _builtInsRegistered;

    /// <summary>Registers a store implementation under <paramref name="kind"/>.</summary>
    public static void Register(string kind, Func<StorageEndpoint, IFileStore> factory)
    {
        if (string.IsNullOrWhiteSpace(kind)) throw new ArgumentException("A store kind is required.", nameof(kind));
        if (factory is null) throw new ArgumentNullException(nameof(factory));

        lock (_sync)
        {
            // Built-ins are registered first, so a later Register call with "webdav" or "s3"
            // replaces them rather than being overwritten.
            EnsureBuiltIns();
            _factories[kind] = factory;
        }
    }

    /// <summary>True when an implementation is registered for <paramref name="kind"/>.</summary>
    public static bool IsRegistered(string? kind)
    {
        if (string.IsNullOrWhiteSpace(kind)) return false;
        lock (_sync) { EnsureBuiltIns(); return _factories.ContainsKey(kind); }
    }

    /// <summary>The kinds that can currently be created.</summary>
    public static IReadOnlyCollection<string> RegisteredKinds
    {
        get { lock (_sync) { EnsureBuiltIns(); return new List<string>(_factories.Keys); } }
    }

    public static IFileStore Create(StorageEndpoint endpoint)
    {
        if (endpoint is null) throw new ArgumentNullException(nameof(endpoint));

        Func<StorageEndpoint, IFileStore>? factory;
        lock (_sync)
        {
            EnsureBuiltIns();
            // A null Kind is looked up as an empty string, which never matches, so it ends in
            // NotSupportedException.
            _factories.TryGetValue(endpoint.Kind ?? string.Empty, out factory);
        }

        if (factory is null)
            throw new NotSupportedException(
                $"No storage implementation is registered for '{endpoint.Kind}'.");

        // The factory is called outside the lock, so a slow constructor does not block other
        // lookups.
        return factory(endpoint);
    }

    /// <summary>Convenience: the on-disk (local) destination.</summary>
    public static IFileStore CreateForLocalPath(string path) => Create(StorageEndpoint.ForLocalPath(path));

    /// <summary>
    /// Registers the built-in WebDAV and S3 stores on first use.
    /// </summary>
    private static void EnsureBuiltIns()
    {
        if (_builtInsRegistered) return;
        // The flag is set before registering; that is safe only because callers already hold
        // _sync.
        _builtInsRegistered = true;

        _factories["webdav"] = e => new WebDavFileStore(e);

        // With a bucket that is a normal store; without one it is the bucket lister. A uniform
        // credential cannot say which, and guessing in the UI is how wrong settings get persisted.
        _factories["s3"] = e => !string.IsNullOrWhiteSpace(e.BucketName)
            ? new S3FileStore(e)
            : new S3ServiceFileStore(e);
    }
}
