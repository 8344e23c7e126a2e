using System.Runtime.CompilerServices;

namespace MelsaRa.DiskCommander.LibEngine.MftScan;

/// <summary>
/// Die gepackte, unveränderliche Ablage eines MFT-Index: ein Eintrag je Basis-Record,
/// alle Namen in einem gemeinsamen Zeichenpuffer, eine FRN-Tabelle für das Nachschlagen.
/// </summary>
/// <remarks>
/// Built by <see cref="MftEntryStoreBuilder"/>. Every accessor takes the store index of an
/// entry (0..<see cref="Count"/>). The child lists are built on first use and shared by all
/// readers afterwards.
/// </remarks>
public sealed class MftEntryStore
{
    /// <summary>One entry of the store; a plain value type so a million entries are one array.</summary>
    internal struct EntryData
    {
        /// <summary>Store index of the parent directory, -1 when it is not in the store.</summary>
        public int ParentIndex;
        public int NameOffset;
        public ushort NameLength;
        public byte NameNamespace;
        /// <summary>Bit 0: directory.</summary>
        public byte Flags;
        public uint Attributes;
        public long CreationTimeFiletime;
        public long LastWriteTimeFiletime;
        public long Size;
        public long AllocatedSize;
    }

    private const byte FlagDirectory = 1;

    private readonly EntryData[] _entries;
    private readonly ulong[] _frnByIndex;
    private readonly int[] _frnToIndex;
    private readonly char[] _names;
    private readonly int _count;
    private readonly object _childGate = new();

    /// <summary>Start of each entry's children in <see cref="_children"/>; Count + 1 slots.</summary>
    private int[]? _childStart;
    private int[]? _children;

    internal MftEntryStore(EntryData[] entries, ulong[] frnByIndex, int[] frnToIndex, char[] names, int count)
    {
        _entries = entries;
        _frnByIndex = frnByIndex;
        _frnToIndex = frnToIndex;
        _names = names;
        _count = count;
    }

    /// <summary>Number of entries.</summary>
    public int Count => _count;

    /// <summary>The name of the entry, without a copy.</summary>
    public ReadOnlySpan<char> NameSpan(int index)
    {
        ref readonly EntryData entry = ref _entries[index];
        return new ReadOnlySpan<char>(_names, entry.NameOffset, entry.NameLength);
    }

    public string NameOf(int index) => new(NameSpan(index));

    public long SizeOf(int index) => _entries[index].Size;

    public long AllocatedSizeOf(int index) => _entries[index].AllocatedSize;

    public uint AttributesOf(int index) => _entries[index].Attributes;

    public bool IsDirectory(int index) => (_entries[index].Flags & FlagDirectory) != 0;

    public long CreationFiletimeOf(int index) => _entries[index].CreationTimeFiletime;

    public long LastWriteFiletimeOf(int index) => _entries[index].LastWriteTimeFiletime;

    /// <summary>Store index of the parent, -1 when the parent is not in the store.</summary>
    public int ParentIndexOf(int index) => _entries[index].ParentIndex;

    /// <summary>The record number (FRN) of the entry.</summary>
    public ulong FrnOf(int index) => _frnByIndex[index];

    /// <summary>Store index of the record number, -1 when it is not in the store.</summary>
    public int IndexOfFrn(ulong frn) => frn < (ulong)_frnToIndex.Length ? _frnToIndex[frn] : -1;

    /// <summary>
    /// Store indexes of the direct children of the entry, in store order. An entry that names
    /// itself as parent (the root directory) is not its own child.
    /// </summary>
    public ReadOnlySpan<int> ChildIndices(int parentIndex)
    {
        if (parentIndex < 0 || parentIndex >= _count)
        {
            return ReadOnlySpan<int>.Empty;
        }
        EnsureChildren();
        int start = _childStart![parentIndex];
        return new ReadOnlySpan<int>(_children, start, _childStart[parentIndex + 1] - start);
    }

    /// <summary>Approximate memory held by the store, in bytes (the child lists once built).</summary>
    public long ApproximateSizeInBytes
    {
        get
        {
            long size = (long)_entries.Length * Unsafe.SizeOf<EntryData>()
                        + (long)_frnByIndex.Length * sizeof(ulong)
                        + (long)_frnToIndex.Length * sizeof(int)
                        + (long)_names.Length * sizeof(char);
            int[]? starts = Volatile.Read(ref _childStart);
            if (starts is not null)
            {
                size += (long)(starts.Length + _children!.Length) * sizeof(int);
            }
            return size;
        }
    }

    /// <summary>Builds the child lists in two passes: count per parent, then place.</summary>
    private void EnsureChildren()
    {
        if (Volatile.Read(ref _childStart) is not null)
        {
            return;
        }
        lock (_childGate)
        {
            if (_childStart is not null)
            {
                return;
            }
            var starts = new int[_count + 1];
            for (int i = 0; i < _count; i++)
            {
                int parent = _entries[i].ParentIndex;
                if (parent >= 0 && parent != i)
                {
                    starts[parent + 1]++;
                }
            }
            for (int i = 0; i < _count; i++)
            {
                starts[i + 1] += starts[i];
            }
            var children = new int[starts[_count]];
            var next = new int[_count];
            Array.Copy(starts, next, _count);
            for (int i = 0; i < _count; i++)
            {
                int parent = _entries[i].ParentIndex;
                if (parent >= 0 && parent != i)
                {
                    children[next[parent]++] = i;
                }
            }
            _children = children;
            // Published last, so a reader that sees the starts also sees the children.
            Volatile.Write(ref _childStart, starts);
        }
    }
}
