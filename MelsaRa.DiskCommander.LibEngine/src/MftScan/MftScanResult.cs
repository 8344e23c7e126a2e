using System.Collections.Concurrent;

namespace MelsaRa.DiskCommander.LibEngine.MftScan;

/// <summary>
/// Ergebnis eines MFT-Scans: der vollständige In-Memory-Index eines Volumes.
/// </summary>
/// <remarks>
/// Der Index hält nur das Nötigste: Namen, FRN, Parent-FRN, Attribute, Zeiten, Größen.
/// Der volle Pfad wird beim Abruf per Eltern-Kette rekonstruiert; Verzeichnispfade
/// werden gecacht.
/// </remarks>
public sealed class MftScanResult
{
    /// <summary>FRN des Root-Directory-Records ("." in NTFS = MFT-Record 5).</summary>
    public const ulong RootFrn = 5;

    /// <summary>
    /// This is an estimated per-entry cost of a cache slot, added to the string's UTF-16 bytes for
    /// the size estimate.
    /// </summary>
    private const int PathCacheEntryOverhead = 64;

    private readonly ConcurrentDictionary<int, string> _pathCache = new();
    private long _pathCacheBytes;
    private readonly object _metafileGate = new();
    private byte[]? _metafileBits;
    private readonly Lazy<DirectoryPathIndex> _directoryIndexByPath;

    /// <summary>Volume-Wurzel mit Backslash, z. B. "E:\".</summary>
    public string VolumeRoot { get; }

    /// <summary>Die gepackte Index-Ablage (für Konsumenten mit Bulk-Bedarf).</summary>
    public MftEntryStore Store { get; }

    /// <summary>Maximale Tiefe beim Verfolgen der Eltern-Kette.</summary>
    private const int MaxPathDepth = 512; // Sicherung gegen Zyklen in kaputten Indizes

    internal MftScanResult(string volumeRoot, MftEntryStore store)
    {
        VolumeRoot = volumeRoot;
        Store = store;
        _directoryIndexByPath = new Lazy<DirectoryPathIndex>(BuildDirectoryPathIndex);
    }

    /// <summary>Anzahl der Index-Einträge.</summary>
    public int Count => Store.Count;

    /// <summary>Dateien im Volume (ohne Verzeichnisse und Systemdateien).</summary>
    public long FileCount { get; private set; }

    /// <summary>Verzeichnisse im Volume (ohne Systemdateien).</summary>
    public long DirectoryCount { get; private set; }

    /// <summary>Summe der echten Dateigrößen.</summary>
    public long TotalFileSize { get; private set; }

    /// <summary>Summe der reservierten Größen.</summary>
    public long TotalAllocatedSize { get; private set; }

    /// <summary>Gemessene Zeit von <c>Scan()</c>.</summary>
    public TimeSpan Elapsed { get; internal set; }

    /// <summary>Tatsächlich von der Festplatte gelesene MFT-Bytes.</summary>
    public long MftBytesRead { get; internal set; }

    /// <summary>Geprüfte MFT-Records.</summary>
    public long RecordsProcessed { get; internal set; }

    /// <summary>
    /// Näherungsweise Größe des gesamten Index einschließlich des Pfad-Caches.
    /// </summary>
    public long ApproximateIndexSizeInBytes => Store.ApproximateSizeInBytes + Interlocked.Read(ref _pathCacheBytes);

    /// <summary>Indizierter Zugriff über die Index-Position (0..<see cref="Count"/>).</summary>
    public MftEntry this[int index] => new(Store, index);

    /// <summary>Alle Einträge in MFT-Reihenfolge.</summary>
    public IEnumerable<MftEntry> Entries
    {
        get
        {
            for (int index = 0; index < Store.Count; index++)
            {
                yield return new MftEntry(Store, index);
            }
        }
    }

    /// <summary>
    /// Schlägt einen Eintrag über seine FRN auf; liefert <c>default</c>, wenn die FRN
    /// unbekannt ist.
    /// </summary>
    public MftEntry FromFrn(ulong frn)
    {
        int index = Store.IndexOfFrn(frn);
        return index < 0 ? default : new MftEntry(Store, index);
    }

    /// <summary>Index-Position des Root-Directorys oder -1, falls nicht im Ergebnis.</summary>
    public int RootIndex => Store.IndexOfFrn(RootFrn);

    // -----------------------------------------------------------------------
    // Metafiles ($MFT, $Bitmap, $UsnJrnl:$J, …) — FRNs unter 16

    /// <summary>
    /// <c>true</c> für NTFS-Systemdateien ($MFT, $Bitmap, $UsnJrnl:$J …) und alles
    /// darunter.
    /// </summary>
    public bool IsMetafile(MftEntry entry) => IsMetafile(entry.Index);

    /// <inheritdoc cref="IsMetafile(MftEntry)" />
    public bool IsMetafile(int index)
    {
        if (index < 0)
        {
            return false;
        }

        // There is one bit per index: byte index/8, bit index%8. For example, index 13 is byte 1,
        // bit 5.
        return (EnsureMetafileBits()[index >> 3] & (1 << (index & 7))) != 0;
    }

    /// <summary>
    /// Markiert Metafiles und ihren Unterbaum als ein Bit pro Eintrag — einmalig
    /// berechnet, danach nur noch nachgeschlagen.
    /// </summary>
    private byte[] EnsureMetafileBits()
    {
        // Double-checked initialization: this unlocked read is only a fast path, and the bits are
        // built once under the lock.
        if (_metafileBits is not null)
        {
            return _metafileBits;
        }

        lock (_metafileGate)
        {
            if (_metafileBits is not null)
            {
                return _metafileBits;
            }

            int count = Store.Count;
            var bits = new byte[(count + 7) / 8];
            int rootIndex = RootIndex;
            for (int i = 0; i < count; i++)
            {
                // The root is FRN 5 and is itself below 16, but it must not be marked, or every
                // entry would count as a metafile.
                if (i == rootIndex)
                {
                    continue;
                }

                int current = i;
                bool metafile = false;
                for (int depth = 0; depth < MaxPathDepth; depth++)
                {
                    ulong currentFrn = Store.FrnOf(current);
                    // FRNs 0 to 15 are the reserved NTFS system records, excluding the root. Any
                    // ancestor in that range marks the entry.
                    if (currentFrn < 16UL && currentFrn != RootFrn)
                    {
                        metafile = true;
                        break;
                    }

                    int parentIndex = Store.ParentIndexOf(current);
                    // The walk stops at the root, at an orphan, at a self-parent, or after
                    // MaxPathDepth steps. In all these cases the entry stays unmarked.
                    if (parentIndex < 0 || parentIndex == current || parentIndex == rootIndex)
                    {
                        break;
                    }

                    current = parentIndex;
                }

                if (metafile)
                {
                    bits[i >> 3] |= (byte)(1 << (i & 7));
                }
            }

            // The array is published only after it is fully filled, so unlocked readers never see
            // a partial bit set.
            _metafileBits = bits;
            return bits;
        }
    }

    // -----------------------------------------------------------------------
    // Pfade

    /// <summary>
    /// Rekonstruiert den vollen Pfad eines Eintrags, backslash-getrennt.
    /// </summary>
    public string GetFullPath(MftEntry entry) => GetFullPath(entry.Index);

    /// <inheritdoc cref="GetFullPath(MftEntry)" />
    public string GetFullPath(int index)
    {
        if (index < 0)
        {
            return VolumeRoot;
        }

        if (index == RootIndex)
        {
            return VolumeRoot;
        }

        // The parent path already ends with a separator, so the name is appended directly.
        return GetDirectoryPath(Store.ParentIndexOf(index), 0) + Store.NameOf(index);
    }

    /// <summary>
    /// Pfad eines Verzeichnisses mit abschließendem Separator (gecacht nach Index).
    /// </summary>
    public string GetDirectoryPathWithSeparator(int directoryIndex) => GetDirectoryPath(directoryIndex, 0);

    private string GetDirectoryPath(int index, int depth)
    {
        if (index < 0)
        {
            // An unknown parent yields a placeholder path under the root instead of failing.
            return VolumeRoot + "<orphaned>\\";
        }

        if (index == RootIndex)
        {
            return VolumeRoot;
        }

        if (_pathCache.TryGetValue(index, out var cachedPath))
        {
            return cachedPath;
        }

        // Past MaxPathDepth, a cyclic or overly deep chain ends in the orphan placeholder instead
        // of recursing without bound.
        string path = depth >= MaxPathDepth
            ? VolumeRoot + "<orphaned>\\"
            : GetDirectoryPath(Store.ParentIndexOf(index), depth + 1) + Store.NameOf(index) + "\\";
        // Concurrent callers may compute the same path; only the winner of TryAdd is counted
        // toward the cache size.
        if (_pathCache.TryAdd(index, path))
        {
            Interlocked.Add(ref _pathCacheBytes, PathCacheEntryOverhead + (2L * path.Length));
        }

        return path;
    }

    // -----------------------------------------------------------------------
    // Verzeichnissuche über den vollen Pfad

    /// <summary>
    /// Sucht das Verzeichnis zum vollen Pfad und liefert dessen NTFS-FRN.
    /// </summary>
    public bool TryGetDirectoryFrn(string fullPath, out ulong frn)
    {
        frn = 0;
        if (!TryGetDirectoryIndex(fullPath, out var index))
        {
            return false;
        }

        frn = Store.FrnOf(index);
        return true;
    }

    /// <summary>Sucht das Verzeichnis zum vollen Pfad; case-insensitive, Backslash-Toleranz.</summary>
    public bool TryGetDirectoryIndex(string fullPath, out int index)
    {
        index = -1;
        if (string.IsNullOrEmpty(fullPath))
        {
            return false;
        }

        string normalized = fullPath.TrimEnd('\\', '/');
        // Bare drive forms like "E:" (or "E:\" after trimming) resolve to the root, which is not
        // stored in the path index.
        if (normalized.Length <= 2 && VolumeRoot.TrimEnd('\\').Equals(normalized, StringComparison.OrdinalIgnoreCase))
        {
            index = RootIndex;
            return index >= 0;
        }

        return _directoryIndexByPath.Value.TryGet(normalized, out index);
    }

    private DirectoryPathIndex BuildDirectoryPathIndex()
    {
        var paths = new DirectoryPathIndex();
        int rootIndex = RootIndex;
        for (int index = 0; index < Store.Count; index++)
        {
            // Metafile directories are excluded so that lookups by path only find user-visible
            // folders.
            if (Store.IsDirectory(index) && index != rootIndex && !IsMetafile(index))
            {
                paths.Add(GetFullPath(index), index);
            }
        }

        return paths;
    }

    internal sealed class DirectoryPathIndex
    {
        private const int Ambiguous = -2;

        /// <summary>
        /// Lookup is case-insensitive. Paths that differ only in case share a key, which is then
        /// marked Ambiguous.
        /// </summary>
        private readonly Dictionary<string, (int Entry, string Path)> _folded =
            new(StringComparer.OrdinalIgnoreCase);

        private Dictionary<string, int>? _exact;

        internal void Add(string path, int entry)
        {
            if (!_folded.TryGetValue(path, out var previous))
            {
                _folded.Add(path, (entry, path));
                return;
            }

            // On the first collision, the earlier entry moves into the exact, case-sensitive table
            // together with the new one.
            _exact ??= new Dictionary<string, int>(StringComparer.Ordinal);
            if (previous.Entry != Ambiguous)
            {
                _exact.TryAdd(previous.Path, previous.Entry);
                _folded[path] = (Ambiguous, previous.Path);
            }

            _exact.TryAdd(path, entry);
        }

        internal bool TryGet(string path, out int entry)
        {
            if (!_folded.TryGetValue(path, out var value))
            {
                entry = -1;
                return false;
            }

            entry = value.Entry;
            if (entry != Ambiguous)
            {
                return true;
            }

            // An ambiguous key resolves only on an exact-case match; otherwise the lookup fails
            // instead of guessing.
            if (_exact?.TryGetValue(path, out entry) == true)
            {
                return true;
            }

            entry = -1;
            return false;
        }
    }

    // -----------------------------------------------------------------------
    // Kinder

    /// <summary>
    /// Die direkten Kinder eines Verzeichnisses.
    /// Liefert eine leere Sicht, wenn die FRN unbekannt ist.
    /// </summary>
    public MftChildren GetChildren(ulong parentFrn)
    {
        int parentIndex = Store.IndexOfFrn(parentFrn);
        return GetChildrenByIndex(parentIndex);
    }

    /// <summary>
    /// Die direkten Kinder des Verzeichnisses an der angegebenen Position im Ergebnis.
    /// Liefert eine leere Sicht, wenn die Position ungültig ist.
    /// </summary>
    public MftChildren GetChildrenByIndex(int parentIndex)
    {
        // An unknown parent gets an empty span, so callers can iterate without checking.
        return parentIndex < 0 ? new MftChildren(Store, []) : new MftChildren(Store, Store.ChildIndices(parentIndex));
    }
    // -----------------------------------------------------------------------
    // Foldergrößen

    /// <summary>
    /// Aggregiert für jedes Verzeichnis die Anzahl seiner (rekursiven) Dateinachfahren,
    /// die Summe ihrer Größe und die Summe ihrer reservierten Größe in einem einzigen
    /// Durchlauf: jede Datei steuert ihr Gewicht per Marsch entlang der Eltern-Kette
    /// zur Wurzel bei.
    /// </summary>
    /// <param name="includeMetafiles">
    /// <c>false</c> (Standard) lässt Systemdateien ($MFT, $Bitmap, $UsnJrnl:$J …) aus.
    /// </param>
    /// <returns>
    /// Totals je Verzeichnis (FRN → Anzahl/Größe/reservierte Größe). Ein Verzeichnis
    /// ohne Dateinachfahren fehlt; der Konsument wertet fehlende Schlüssel als 0/0/0.
    /// </returns>
    public Dictionary<ulong, MftFolderTotals> ComputeFolderTotals(bool includeMetafiles = false)
    {
        int count = Store.Count;
        int rootIndex = RootIndex;
        var dirCount = new long[count];
        var dirSize = new long[count];
        var dirAllocated = new long[count];

        for (int i = 0; i < count; i++)
        {
            if (Store.IsDirectory(i) || (!includeMetafiles && IsMetafile(i)))
            {
                continue;
            }

            // Reparse-Points (z. B. Cloud-Platzhalter) zählen mit, aber ohne Größe.
            bool reparse = (Store.AttributesOf(i) & MftInterop.FileAttributeReparsePoint) != 0;
            // Reparse points count as files but contribute no bytes, because their size does not
            // reflect local storage.
            long size = reparse ? 0 : Store.SizeOf(i);
            long allocated = reparse ? 0 : Store.AllocatedSizeOf(i);

            int current = Store.ParentIndexOf(i);
            // The walk starts at the parent, so a file counts toward every ancestor but never
            // toward itself. It is capped by MaxPathDepth.
            for (int depth = 0; depth < MaxPathDepth && current >= 0; depth++)
            {
                dirCount[current]++;
                dirSize[current] += size;
                dirAllocated[current] += allocated;
                if (current == rootIndex)
                {
                    break;
                }

                int next = Store.ParentIndexOf(current);
                // Only direct self-loops are caught here; longer cycles are bounded by the depth
                // cap.
                if (next == current)
                {
                    break; // Wurzelverweis/Zyklus — keine Endlosschleife.
                }

                current = next;
            }
        }

        var totals = new Dictionary<ulong, MftFolderTotals>();
        for (int i = 0; i < count; i++)
        {
            // Folders with all-zero totals are omitted to keep the dictionary small.
            if (dirCount[i] != 0 || dirSize[i] != 0 || dirAllocated[i] != 0)
            {
                totals[Store.FrnOf(i)] = new MftFolderTotals
                {
                    FileCount = dirCount[i],
                    Size = dirSize[i],
                    AllocatedSize = dirAllocated[i],
                };
            }
        }

        return totals;
    }

    internal void ComputeTotals()
    {
        int rootIndex = RootIndex;
        for (int index = 0; index < Store.Count; index++)
        {
            // The root and all metafiles are excluded from every total.
            if (index == rootIndex || IsMetafile(index))
            {
                continue;
            }

            if (Store.IsDirectory(index))
            {
                DirectoryCount++;
            }
            else
            {
                FileCount++;
                TotalFileSize += Store.SizeOf(index);
                TotalAllocatedSize += Store.AllocatedSizeOf(index);
            }
        }
    }
}
