namespace MelsaRa.Shared.UpdateManager.Library.Packages;

/// <summary>
/// On-disk shape of the per-package detail cache: one entry per package, keyed by the package
/// identity name. <see cref="LastUsedUtc"/> lets eviction prune the least-recently-used entries first.
/// </summary>
internal sealed class PackageDetailCacheEntry
{
    /// <summary>The package identity name; the logical key.</summary>
    public string PackageName { get; set; } = string.Empty;

    public string? DisplayName { get; set; }

    public string? Description { get; set; }

    /// <summary>KB numbers referenced by the package (e.g. <c>KB5022291</c>).</summary>
    public List<string>? KbArticleIds { get; set; }

    /// <summary>
    /// Stored as the enum value, so reordering RestartBehavior members changes the meaning of
    /// existing entries.
    /// </summary>
    public RestartBehavior Restart { get; set; }

    public string? ProductName { get; set; }

    public string? ProductVersion { get; set; }

    public string? Company { get; set; }

    public string? SupportInformation { get; set; }

    public string? CapabilityId { get; set; }

    /// <summary>Extra fields beyond the typed ones; null when empty.</summary>
    public List<PackageDetailCacheProperty>? Properties { get; set; }

    /// <summary>Last time this entry was used; drives LRU eviction.</summary>
    public DateTimeOffset LastUsedUtc { get; set; }
}

/// <summary>One field beyond the typed ones, in document order.</summary>
internal sealed class PackageDetailCacheProperty
{
    public string Name { get; set; } = string.Empty;

    public string? Value { get; set; }

    /// <summary>
    /// May be null when the field came from no particular location in the source document.
    /// </summary>
    public string? Path { get; set; }
}

/// <summary>Root document of the cache.</summary>
internal sealed class PackageDetailCacheDocument
{
    /// <summary>
    /// Defaults to 1 for new documents; a loaded file keeps the value it was written with.
    /// </summary>
    public int SchemaVersion { get; set; } = 1;

    /// <summary>
    /// Starts as an empty list, so a new document never has a null Entries.
    /// </summary>
    public List<PackageDetailCacheEntry> Entries { get; set; } = new List<PackageDetailCacheEntry>();
}
