namespace MelsaRa.DiskCommander.LibEngine.MftScan;

/// <summary>
/// Handle auf einen Eintrag des MFT-Index: Ablage plus Position, ohne Kopie der Daten.
/// </summary>
/// <remarks>
/// A default handle (for example from <see cref="MftScanResult.FromFrn"/> with an unknown FRN)
/// is not valid; only <see cref="IsValid"/> and <see cref="Index"/> may be read then.
/// </remarks>
public readonly struct MftEntry
{
    private readonly MftEntryStore _store;

    public MftEntry(MftEntryStore store, int index)
    {
        _store = store;
        Index = index;
    }

    /// <summary>Position im Index.</summary>
    public int Index { get; }

    public bool IsValid => _store is not null && Index >= 0 && Index < _store.Count;

    /// <summary>Record number of the entry.</summary>
    public ulong Frn => _store.FrnOf(Index);

    public string Name => _store.NameOf(Index);

    public long Size => _store.SizeOf(Index);

    public long AllocatedSize => _store.AllocatedSizeOf(Index);

    public bool IsDirectory => _store.IsDirectory(Index);

    public FileAttributes FileAttributes => (FileAttributes)_store.AttributesOf(Index);

    public bool IsReparsePoint => (_store.AttributesOf(Index) & MftInterop.FileAttributeReparsePoint) != 0;

    /// <summary>DateTime.MinValue when the record holds no usable time.</summary>
    public DateTime CreationTimeUtc => ToDateTime(_store.CreationFiletimeOf(Index));

    /// <summary>DateTime.MinValue when the record holds no usable time.</summary>
    public DateTime LastWriteTimeUtc => ToDateTime(_store.LastWriteFiletimeOf(Index));

    private static DateTime ToDateTime(long filetime)
    {
        return filetime <= 0 || filetime > DateTime.MaxValue.ToFileTimeUtc()
            ? DateTime.MinValue
            : DateTime.FromFileTimeUtc(filetime);
    }
}
