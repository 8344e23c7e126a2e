using System.Linq;
using System.Text.Json;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.UpdateManager.Library.Support;

namespace MelsaRa.Shared.UpdateManager.Library.Packages;

/// <summary>
/// A bounded, schema-versioned cache of per-package details under machine data. Keyed by the
/// *real* package name (<see cref="PackageFile.PackageName"/>), because the cache's whole point
/// is to fill details for rows that package creation left empty - the real name is the only
/// key those rows have. Stale entries are harmless - staleness is decided
/// by comparing the cached <see cref="PackageDetails.ProductVersion"/> against the installed
/// one at the consumption site ("configured and current"), never by this cache. Mutation is
/// single-writer, atomic, and guarded by this instance's lock - concurrent scans over the
/// shared instance are safe, and racing persists are last-writer-wins. Damaged files are
/// deleted and rebuilt; newer-schema files and untrusted folders degrade to a memory-only
/// cache with a diagnostic.
/// </summary>
sealed class PackageDetailCache
{
    /// <summary>
    /// Files whose SchemaVersion is above this are left untouched and the cache runs in memory
    /// only; a value below 1 counts as damaged.
    /// </summary>
    internal const int CurrentSchemaVersion = 1;

    /// <summary>
    /// Upper bound on entries kept in memory and on disk; the constructor rejects a capacity below
    /// 1.
    /// </summary>
    internal const int DefaultCapacity = 5000;

    // Eviction tie-break granularity: hits only refresh LastUsedUtc when at least a day
    // stale, so read-heavy use never forces a write until the next Save.
    static readonly TimeSpan UseGranularity = TimeSpan.FromDays(1);

    internal const string FileName = "package-details.json";

    /// <summary>
    /// Reading Count triggers the first load, so it can create the folder and delete a damaged
    /// file.
    /// </summary>
    internal int Count { get { lock (_sync) { EnsureLoaded(); return _entries.Count; } } }

    internal string Directory { get; }

    internal string FilePath { get; }

    readonly string _dataRoot;
    readonly string? _trustedBase;
    readonly bool? _protectionOverride;
    readonly TimeProvider _time;
    readonly int _capacity;

    // One instance is shared across overview refreshes, so every access takes this lock -
    // LRU mutation included (standard Get/LastUsed updates), and a gating flag lets refreshes
    // skip their save entirely when nothing was used and nothing added.
    readonly object _sync = new();
    /// <summary>
    /// Keys compare ignoring case, so names differing only in case share one entry; Set and the
    /// loaders trim keys, but TryGet looks up the name as given.
    /// </summary>
    readonly Dictionary<string, Slot> _entries = new(StringComparer.OrdinalIgnoreCase);
    bool _loaded;
    /// <summary>
    /// Also false until the first load, and set back to false when the file has a newer schema.
    /// </summary>
    bool _persistent;  // false when the folder is untrusted: serve from memory, never persist
    bool _dirty;       // new Sets or LRU touches waiting for the next Save

    internal PackageDetailCache(string dataRoot, TimeProvider? time = null, string? trustedBase = null,
        bool? requireProtection = null, int capacity = DefaultCapacity)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataRoot);
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);
        // Normalized to a full path so the trust check in EnsureLoaded compares against an
        // absolute root.
        _dataRoot = Path.GetFullPath(dataRoot);
        _time = time ?? TimeProvider.System;
        _trustedBase = trustedBase;
        _protectionOverride = requireProtection;
        _capacity = capacity;
        Directory = DataDirectories.Cache(_dataRoot);
        FilePath = Path.Combine(Directory, FileName);
    }

    /// <summary>Atomically serializes the entries (CreateNew temp, flush, replace). Damaged
    /// on-disk files are replaced with this process's state.</summary>
    internal void Save()
    {
        lock (_sync)
        {
            // Skips the write before any load, when nothing changed since the last save, or when
            // the cache is memory-only.
            if (!_loaded || !_dirty || !_persistent) return;

            // A unique temp name per save means two writers never share a temp file, and CreateNew
            // fails rather than reuse a leftover.
            var temp = FilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // Merge other processes' new entries before writing (they may have persisted
                // since this instance loaded), so concurrent writers lose at most overlapping
                // detail rather than whole files; in-process state wins over stale disk rows.
                MergeFromFile();
                // Trimming after the merge keeps the written file within capacity even when the
                // disk added many entries.
                TrimToCapacity();

                var document = new PackageDetailCacheDocument
                {
                    Entries = _entries.OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
                        .Select(pair => ToEntry(pair.Key, pair.Value)).ToList(),
                };
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    JsonSerializer.Serialize(stream, document, PackageDetailCacheJsonContext.Default.PackageDetailCacheDocument);
                    // Flushing to disk before the move keeps the replaced file from being left
                    // truncated after a crash.
                    stream.Flush(flushToDisk: true);
                }
                File.Move(temp, FilePath, overwrite: true);
                // Only cleared after the move succeeds; a failed write keeps the changes pending
                // for the next Save.
                _dirty = false;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
            {
                Internals.Log?.Warning(ex, "The package detail cache {0} could not be written", FilePath);
                // The temp file may or may not exist here; TryDelete only logs when removal fails.
                TryDelete(temp);
            }
        }
    }

    /// <summary>Looks up a package's cached details by its real package name, refreshing the
    /// LRU position whenever the entry is at least a day stale (hits that materially update
    /// LastUsedUtc mark the cache dirty, so the consumption-site save persists them).</summary>
    internal bool TryGet(string packageName, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out PackageDetails? details)
    {
        details = null;
        // Blank names are a miss rather than an error, unlike Set, which throws.
        if (string.IsNullOrWhiteSpace(packageName)) return false;
        lock (_sync)
        {
            EnsureLoaded();
            if (!_entries.TryGetValue(packageName, out var slot)) return false;
            var now = _time.GetUtcNow();
            // With one-day granularity, a hit 23 hours after the last use changes nothing, while
            // one at 25 hours moves the entry and marks the cache dirty.
            if (now - slot.LastUsedUtc >= UseGranularity)
            {
                slot.LastUsedUtc = now;
                _dirty = true;
            }
            details = slot.Details;
            return true;
        }
    }

    /// <summary>Creates or replaces a package's cached details, evicting the least recently
    /// used entries past the capacity. Callers must pass fully normalized <see cref="PackageDetails"/>
    /// and the package's real name.</summary>
    internal void Set(string packageName, PackageDetails details)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(packageName);
        ArgumentNullException.ThrowIfNull(details);
        lock (_sync)
        {
            EnsureLoaded();
            // The new slot starts as most recently used, so it survives the trim below unless
            // capacity is 1 and an older tie exists.
            _entries[packageName.Trim()] = new Slot(details, _time.GetUtcNow());
            _dirty = true;
            TrimToCapacity();
        }
    }

    void EnsureLoaded()
    {
        if (_loaded) return;
        // Set before the work so a failed or untrusted load is never retried; the instance stays
        // in whatever mode this first attempt chose.
        _loaded = true;
        if (!DataDirectories.TryEnsure(Directory, _dataRoot, _trustedBase, DataDirectories.RequiresProtection(_protectionOverride)))
        {
            Internals.Log?.Warning("The package detail cache folder {0} is not trusted; details are cached in memory only.", Directory);
            return;
        }
        _persistent = true;

        if (!File.Exists(FilePath)) return;
        try
        {
            var result = TryParse(File.ReadAllBytes(FilePath), out var entries);
            switch (result)
            {
                case ParseResult.Ok:
                    // Later duplicates in the file overwrite earlier ones, since keys collide
                    // case-insensitively after trimming.
                    foreach (var entry in entries!) _entries[entry.PackageName!.Trim()] = FromEntry(entry);
                    TrimToCapacity();
                    break;
                case ParseResult.NewerSchema:
                    // A newer instance may write here; serve in memory only and leave the file
                    // alone (no cross-process last-writer-wins thrash); treat as empty.
                    Internals.Log?.Info("The package detail cache {0} has a newer schema; details are cached in memory only.", FilePath);
                    _persistent = false;
                    break;
                default:
                    Internals.Log?.Warning("The package detail cache {0} is damaged; it is deleted and rebuilt.", FilePath);
                    // Deleting here means the next Save writes a fresh file; if the delete throws,
                    // the catch below logs and loading continues empty.
                    File.Delete(FilePath);
                    break;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Internals.Log?.Warning(ex, "The package detail cache {0} could not be read", FilePath);
        }
    }

    /// <summary>Folds other processes' new entries from the on-disk file into this instance's
    /// state before a write ("minimize last-writer-wins thrash": in-process state always
    /// wins, newer-schema and damaged files fold nothing in - the write replaces what was
    /// there). Called under the lock, inside Save.</summary>
    void MergeFromFile()
    {
        if (!File.Exists(FilePath)) return;
        try
        {
            // Non-Ok files fold nothing in, so the following write replaces a damaged or
            // newer-schema file.
            if (TryParse(File.ReadAllBytes(FilePath), out var entries) != ParseResult.Ok) return;
            foreach (var entry in entries!)
                _entries.TryAdd(entry.PackageName!.Trim(), FromEntry(entry));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Internals.Log?.Info("The package detail cache {0} could not be merged before writing: {1}", FilePath, ex.Message);
        }
    }

    void TrimToCapacity()
    {
        var excess = _entries.Count - _capacity;
        if (excess <= 0) return;
        // Oldest first; ties broken by key so eviction is deterministic.
        foreach (var key in _entries.OrderBy(pair => pair.Value.LastUsedUtc).ThenBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
            .Take(excess).Select(pair => pair.Key).ToArray())
            _entries.Remove(key);
        // Eviction changes what should be on disk, so it counts as a pending write even during
        // load.
        _dirty = true;
    }

    enum ParseResult { Ok, NewerSchema, Damaged }

    static ParseResult TryParse(byte[] content, out List<PackageDetailCacheEntry>? entries)
    {
        entries = null;
        try
        {
            var document = JsonSerializer.Deserialize(content, PackageDetailCacheJsonContext.Default.PackageDetailCacheDocument);
            // A literal null document or a missing or non-positive version is treated as damaged,
            // not empty.
            if (document is null || document.SchemaVersion < 1) return ParseResult.Damaged;
            if (document.SchemaVersion > CurrentSchemaVersion) return ParseResult.NewerSchema;
            // Entries with no usable name are dropped silently instead of failing the whole file.
            entries = (document.Entries ?? []).Where(entry => entry is not null && !string.IsNullOrWhiteSpace(entry.PackageName)).ToList();
            return ParseResult.Ok;
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or ArgumentException)
        {
            return ParseResult.Damaged;
        }
    }

    static Slot FromEntry(PackageDetailCacheEntry entry)
    {
        var articles = new List<string>();
        foreach (var id in entry.KbArticleIds ?? [])
            if (KbArticle.TryNormalize(id, out var kb) && !articles.Contains(kb)) articles.Add(kb);
        return new Slot(new PackageDetails
        {
            DisplayName = entry.DisplayName,
            Description = entry.Description,
            KbArticleIds = articles,
            Restart = Enum.IsDefined(entry.Restart) ? entry.Restart : RestartBehavior.Unknown,
            ProductName = entry.ProductName,
            ProductVersion = entry.ProductVersion,
            // Presentation facts; legacy and non-Microsoft entries simply omit them.
            Company = entry.Company,
            SupportInformation = entry.SupportInformation,
            CapabilityId = entry.CapabilityId,
            Properties = (entry.Properties ?? [])
                .Where(property => property is not null)
                .Select(property => new PackageProperty(property.Name ?? string.Empty, property.Value, property.Path))
                .ToArray(),
        }, entry.LastUsedUtc);
    }

    static PackageDetailCacheEntry ToEntry(string packageName, Slot slot) => new()
    {
        PackageName = packageName,
        DisplayName = slot.Details.DisplayName,
        Description = slot.Details.Description,
        KbArticleIds = slot.Details.KbArticleIds.Count > 0 ? slot.Details.KbArticleIds.ToList() : null,
        Restart = slot.Details.Restart,
        ProductName = slot.Details.ProductName,
        ProductVersion = slot.Details.ProductVersion,
        Company = slot.Details.Company,
        SupportInformation = slot.Details.SupportInformation,
        CapabilityId = slot.Details.CapabilityId,
        Properties = slot.Details.Properties.Count > 0
            ? slot.Details.Properties.Select(property => new PackageDetailCacheProperty
            { Name = property.Name, Value = property.Value, Path = property.Path }).ToList()
            : null,
        LastUsedUtc = slot.LastUsedUtc,
    };

    static void TryDelete(string file)
    {
        try { File.Delete(file); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { Internals.Log?.Info("The temporary cache file {0} could not be deleted: {1}", file, ex.Message); }
    }

    sealed class Slot(PackageDetails details, DateTimeOffset lastUsedUtc)
    {
        internal PackageDetails Details { get; } = details;
        internal DateTimeOffset LastUsedUtc { get; set; } = lastUsedUtc;
    }
}
