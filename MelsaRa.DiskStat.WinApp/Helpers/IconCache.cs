using System.Collections.Concurrent;
using System.Drawing;
using System.Windows.Media;

namespace MelsaRa.DiskStat.WinApp.Helpers;

/// <summary>
/// Provides thread-safe caching for icons and image sources with size limits.
/// </summary>
public static class IconCache
{
    /// <summary>
    /// Four independent caches, each filled through the matching GetOrAdd method with keys from the
    /// Create*Key methods and each capped separately at MaxCacheSize.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Icon> _iconCache = new();
    private static readonly ConcurrentDictionary<string, ImageSource> _imageSourceCache = new();
    private static readonly ConcurrentDictionary<string, int> _iconIndexCache = new();
    private static readonly ConcurrentDictionary<string, string> _fileTypeNameCache = new();
    
    // Maximum cache entries per cache type to prevent unbounded memory growth
    private const int MaxCacheSize = 1000;

    /// <summary>
    /// Gets or adds an icon to the cache.
    /// </summary>
    public static Icon? GetOrAddIcon(string cacheKey, Func<Icon?> iconFactory)
    {
        // A null or empty key skips the cache entirely: the factory runs on every call and nothing
        // is stored.
        if (string.IsNullOrEmpty(cacheKey))
            return iconFactory();

        if (_iconCache.TryGetValue(cacheKey, out var cachedIcon))
            return cachedIcon;

        // The lookup and the add are separate steps, so two threads missing the same key can both
        // run the factory. TryAdd keeps the first value, and the other caller gets its own
        // uncached instance.
        var icon = iconFactory();
        // A null result is never stored, so a failed lookup is tried again on the next call.
        if (icon != null)
        {
            // Evict if at capacity (approximate - may evict multiple entries under concurrent access)
            if (_iconCache.Count >= MaxCacheSize)
            {
                // Eviction runs before the add, which keeps the count near the cap. The removed
                // entry is whichever one enumeration returns first.
                EvictOldestIcon();
            }
            _iconCache.TryAdd(cacheKey, icon);
        }

        return icon;
    }

    /// <summary>
    /// Gets or adds an image source to the cache.
    /// </summary>
    public static ImageSource? GetOrAddImageSource(string cacheKey, Func<ImageSource?> imageSourceFactory)
    {
        if (string.IsNullOrEmpty(cacheKey))
            return imageSourceFactory();

        if (_imageSourceCache.TryGetValue(cacheKey, out var cachedSource))
            return cachedSource;

        var imageSource = imageSourceFactory();
        if (imageSource != null)
        {
            // Evict if at capacity (approximate - may evict multiple entries under concurrent access)
            if (_imageSourceCache.Count >= MaxCacheSize)
            {
                EvictOldestImageSource();
            }
            
            // Freeze the ImageSource to make it cross-thread safe and enable better memory management
            if (imageSource.CanFreeze && !imageSource.IsFrozen)
            {
                imageSource.Freeze();
            }
            _imageSourceCache.TryAdd(cacheKey, imageSource);
        }

        return imageSource;
    }

    /// <summary>
    /// Gets or adds an icon index to the cache.
    /// </summary>
    public static int GetOrAddIconIndex(string cacheKey, Func<int> indexFactory)
    {
        if (string.IsNullOrEmpty(cacheKey))
            return indexFactory();

        if (_iconIndexCache.TryGetValue(cacheKey, out var cachedIndex))
            return cachedIndex;

        // Unlike the icon and image caches, every index the factory returns is stored, because an
        // int has no null to skip.
        var index = indexFactory();
        // Evict if at capacity (approximate - may evict multiple entries under concurrent access)
        if (_iconIndexCache.Count >= MaxCacheSize)
        {
            EvictOldestIconIndex();
        }
        _iconIndexCache.TryAdd(cacheKey, index);

        return index;
    }

    /// <summary>
    /// Gets or adds a file type name to the cache.
    /// </summary>
    public static string GetOrAddFileTypeName(string cacheKey, Func<string> typeNameFactory)
    {
        if (string.IsNullOrEmpty(cacheKey))
            return typeNameFactory();

        if (_fileTypeNameCache.TryGetValue(cacheKey, out var cachedName))
            return cachedName;

        // Any string the factory returns is stored, including an empty one.
        var typeName = typeNameFactory();
        // Evict if at capacity (approximate - may evict multiple entries under concurrent access)
        if (_fileTypeNameCache.Count >= MaxCacheSize)
        {
            EvictOldestFileTypeName();
        }
        _fileTypeNameCache.TryAdd(cacheKey, typeName);

        return typeName;
    }

    /// <summary>
    /// Creates a cache key for a file icon.
    /// </summary>
    public static string CreateFileIconKey(string name, IconReader.IconSize size, bool linkOverlay)
    {
        // The extension is lowercased so "a.TXT" and "b.txt" share an entry. For example,
        // "C:\x\Report.PDF" with Small and false gives "file:.pdf:Small:False".
        var extension = Path.GetExtension(name)?.ToLowerInvariant() ?? string.Empty;
        // Executable keys use the name exactly as passed, so the same file spelled in a different
        // case gets its own entry.
        if (IsExecutableExtension(extension))
        {
            // Executables need unique icons per file
            return $"file:{name}:{size}:{linkOverlay}";
        }
        // Non-executables share icons by extension
        return $"file:{extension}:{size}:{linkOverlay}";
    }

    /// <summary>
    /// Creates a cache key for a folder icon.
    /// </summary>
    public static string CreateFolderIconKey(string name, IconReader.IconSize size, bool linkOverlay)
    {
        // Drive root installs should reuse the shell's drive icon bucket
        // instead of the generic folder-filename icon cache.
        if (!string.IsNullOrEmpty(name))
        {
            // Any exception from path resolution falls through to the shared folder key.
            try
            {
                var fullPath = Path.GetFullPath(name);
                // Only a root equals its own root, so "D:\" gives "folder:drive:D::Large:False",
                // while "D:\Data" has root "D:\" and falls through.
                if (Path.GetPathRoot(fullPath) == fullPath)
                    return $"folder:drive:{fullPath.TrimEnd('\\')}:{size}:{linkOverlay}";
            }
            catch
            {
            }
        }

        // Every other folder shares one key per size and overlay, and therefore one cached icon.
        return $"folder:{size}:{linkOverlay}";
    }

    /// <summary>
    /// Creates a cache key for a special folder icon.
    /// </summary>
    public static string CreateSpecialFolderIconKey(Environment.SpecialFolder specialFolder, IconReader.IconSize size)
    {
        return $"special:{specialFolder}:{size}";
    }

    /// <summary>
    /// Creates a cache key for icon index.
    /// </summary>
    public static string CreateIconIndexKey(string path, bool isFolder)
    {
        // Same drive-root rule as CreateFolderIconKey, but with no size in the key. The index is
        // later looked up in the image list of whatever size is wanted.
        if (isFolder)
        {
            if (!string.IsNullOrEmpty(path))
            {
                try
                {
                    var fullPath = Path.GetFullPath(path);
                    if (Path.GetPathRoot(fullPath) == fullPath)
                        return $"folder:index:drive:{fullPath.TrimEnd('\\')}";
                }
                catch
                {
                }
            }

            return "folder:index";
        }

        var extension = Path.GetExtension(path)?.ToLowerInvariant() ?? string.Empty;
        if (IsExecutableExtension(extension))
            return $"file:index:{path}";
        return $"file:index:{extension}";
    }

    /// <summary>
    /// Creates a cache key for file type name.
    /// </summary>
    public static string CreateFileTypeNameKey(string extension)
    {
        // The leading dot is kept as given, so "txt" and ".txt" produce different keys. A null
        // extension gives "typename:".
        return $"typename:{extension?.ToLowerInvariant() ?? string.Empty}";
    }

    /// <summary>
    /// Determines if an extension is executable (needs unique icon per file).
    /// </summary>
    public static bool IsExecutableExtension(string extension)
    {
        // Accepts the extension with or without a dot and in any case: ".EXE" and "exe" are both
        // true.
        if (string.IsNullOrEmpty(extension)) 
            return false;
        extension = extension.TrimStart('.').ToLowerInvariant();
        return extension switch
        {
            "exe" => true,
            "scr" => true,
            "cpl" => true,
            _ => false
        };
    }

    #region Private Eviction Methods

    /// <summary>
    /// Evicts the oldest entry from icon cache when at capacity.
    /// Uses FIFO-like behavior for simplicity.
    /// </summary>
    private static void EvictOldestIcon()
    {
        // Approximate FIFO: remove first item found during enumeration
        // ConcurrentDictionary doesn't maintain insertion order, but this is acceptable
        // trade-off for performance in this cache scenario
        foreach (var kvp in _iconCache)
        {
            // If another thread has already removed this key, TryRemove fails and nothing is
            // evicted on this call.
            _iconCache.TryRemove(kvp.Key, out _);
            break;
        }
    }

    /// <summary>
    /// Same arbitrary single-entry eviction as EvictOldestIcon.
    /// </summary>
    private static void EvictOldestImageSource()
    {
        foreach (var kvp in _imageSourceCache)
        {
            _imageSourceCache.TryRemove(kvp.Key, out _);
            break;
        }
    }

    private static void EvictOldestIconIndex()
    {
        foreach (var kvp in _iconIndexCache)
        {
            _iconIndexCache.TryRemove(kvp.Key, out _);
            break;
        }
    }

    private static void EvictOldestFileTypeName()
    {
        foreach (var kvp in _fileTypeNameCache)
        {
            _fileTypeNameCache.TryRemove(kvp.Key, out _);
            break;
        }
    }

    #endregion
}
