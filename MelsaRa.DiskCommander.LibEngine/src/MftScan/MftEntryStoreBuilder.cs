using System;

namespace MelsaRa.DiskCommander.LibEngine.MftScan;

/// <summary>
/// Collects the raw MFT records read from a volume and assembles an immutable <see cref="MftEntryStore"/>.
/// The FRN -> index lookup table is sized to the record capacity given at construction; records whose
/// FRN falls outside that range are dropped and counted in <see cref="DroppedCount"/>.
/// Parent indices are resolved only in <see cref="Build"/>.
/// </summary>
public sealed class MftEntryStoreBuilder
{
    private const int UnboundIndex = -1;

    private MftEntryStore.EntryData[] _entries;
    private ulong[] _frnByIndex;
    private ulong[] _parentFrn;
    private char[] _nameBuffer;
    private int _nameLength;
    private int _count;
    private readonly int[] _frnToIndex;      // FRN -> store index (-1 = absent).

    /// <summary>
    /// Record capacity is capped below int.MaxValue and raised to at least 1, so a zero or negative
    /// capacity still gives a one-slot table.
    /// </summary>
    public MftEntryStoreBuilder(long recordCapacity)
    {
        // Clamp to int range.
        int cap = (int)Math.Max(1L, Math.Min(recordCapacity, int.MaxValue - 1));
        _frnToIndex = new int[cap];
        Array.Fill(_frnToIndex, UnboundIndex);
        // Initial guess: two thirds of the record slots hold a base record. For example, 300000
        // slots give 200000 entries and a name buffer of 2800000 chars (about 14 per name).
        int initialEntryCount = Math.Max(1024, cap * 2 / 3);
        _entries = new MftEntryStore.EntryData[initialEntryCount];
        _frnByIndex = new ulong[initialEntryCount];
        _parentFrn = new ulong[initialEntryCount];
        _nameBuffer = new char[Math.Max(4096, initialEntryCount * 14)];
    }

    public int Count => _count;
    public long DroppedCount { get; private set; }

    /// <summary>Adds a base record. The parent index is resolved later in <see cref="Build"/>.</summary>
    public void Add(
        ulong frn,
        ulong parentFrn,
        ReadOnlySpan<char> name,
        byte nameNamespace,
        bool isDirectory,
        uint attributes,
        long creationFiletime,
        long lastWriteFiletime,
        long size,
        long allocatedSize)
    {
        // An FRN at or beyond the table size has no slot, so the record is counted as dropped and
        // not stored.
        if (frn >= (ulong)_frnToIndex.Length)
        {
            DroppedCount++;
            return;
        }
        EnsureEntryCapacity(_count + 1);
        int idx = _count++;
        // A repeated FRN overwrites the lookup slot, so IndexOf returns the latest entry while the
        // earlier one stays in the store.
        _frnToIndex[frn] = idx;
        _frnByIndex[idx] = frn;
        _parentFrn[idx] = parentFrn;

        ref var e = ref _entries[idx];
        // Stays -1 until Build, because the parent record may not have been added yet.
        e.ParentIndex = -1;
        e.NameOffset = AppendName(name);
        // Names longer than 65535 chars are cut to fit the ushort length; AppendName cuts them the
        // same way, so offset and length agree.
        e.NameLength = (ushort)Math.Min(name.Length, ushort.MaxValue);
        e.NameNamespace = nameNamespace;
        e.Flags = (byte)(isDirectory ? 1 : 0);
        e.Attributes = attributes;
        e.CreationTimeFiletime = creationFiletime;
        e.LastWriteTimeFiletime = lastWriteFiletime;
        e.Size = size;
        e.AllocatedSize = allocatedSize;
    }

    /// <summary>Applies $DATA sizes found in an extension record to its base entry, if the base entry has none yet.</summary>
    public void ApplyDataFromExtension(ulong baseFrn, long size, long allocatedSize)
    {
        int idx = IndexOf(baseFrn);
        if (idx < 0) return;
        ref var e = ref _entries[idx];
        // Sizes from an extension record are taken only while the base entry has none, so the
        // first $DATA seen wins.
        if (e.Size == 0 && e.AllocatedSize == 0)
        {
            e.Size = size;
            e.AllocatedSize = allocatedSize;
        }
    }

    /// <summary>Replaces a DOS-only name of the base entry with a non-DOS name found in an extension record.</summary>
    public void ApplyNameFromExtension(ulong baseFrn, ReadOnlySpan<char> name, ulong parentFrn, byte nameNamespace)
    {
        int idx = IndexOf(baseFrn);
        if (idx < 0) return;
        ref var e = ref _entries[idx];
        if (e.NameNamespace == MftRecordParser.NamespaceDos && nameNamespace != MftRecordParser.NamespaceDos)
        {
            // The DOS name's chars stay in the buffer unused; only the offset now points to the
            // new name.
            e.NameOffset = AppendName(name);
            e.NameLength = (ushort)Math.Min(name.Length, ushort.MaxValue);
            e.NameNamespace = nameNamespace;
            _parentFrn[idx] = parentFrn;
        }
    }

    /// <summary>O(1) lookup FRN -> store index, -1 if absent.</summary>
    public int IndexOf(ulong frn) => frn >= (ulong)_frnToIndex.Length ? UnboundIndex : _frnToIndex[frn];

    /// <summary>Resolves parent indices, trims the buffers and creates the store.</summary>
    public MftEntryStore Build()
    {
        // Parents are resolved only after all records are added, so the order of records does not
        // matter. A parent that was never added or lies outside the table gets -1.
        for (int i = 0; i < _count; i++)
        {
            ulong frn = _parentFrn[i];
            ref var e = ref _entries[i];
            e.ParentIndex = frn < (ulong)_frnToIndex.Length ? _frnToIndex[frn] : UnboundIndex;
        }
        // The buffers are trimmed to the used length. _parentFrn is not passed on, so it is not
        // trimmed.
        Array.Resize(ref _entries, _count);
        Array.Resize(ref _frnByIndex, _count);
        Array.Resize(ref _nameBuffer, _nameLength);
        return new MftEntryStore(_entries, _frnByIndex, _frnToIndex, _nameBuffer, _count);
    }

    private int AppendName(ReadOnlySpan<char> name)
    {
        int len = Math.Min(name.Length, ushort.MaxValue);
        if (_nameLength + len > _nameBuffer.Length)
        {
            // The buffer grows by at least half its size, so repeated appends cost amortized O(1).
            int newSize = Math.Max(_nameLength + len, _nameBuffer.Length + _nameBuffer.Length / 2);
            Array.Resize(ref _nameBuffer, newSize);
        }
        name.Slice(0, len).CopyTo(_nameBuffer.AsSpan(_nameLength));
        int offset = _nameLength;
        _nameLength += len;
        return offset;
    }

    private void EnsureEntryCapacity(int required)
    {
        if (required <= _entries.Length) return;
        int newCap = Math.Max(required, _entries.Length + _entries.Length / 2);
        Array.Resize(ref _entries, newCap);
        Array.Resize(ref _frnByIndex, newCap);
        Array.Resize(ref _parentFrn, newCap);
    }
}
