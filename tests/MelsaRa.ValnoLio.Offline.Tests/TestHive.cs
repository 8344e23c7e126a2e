using System.Text;
using MelsaRa.ValnoLio.Offline;

namespace MelsaRa.ValnoLio.Tests;

/// <summary>A registry key for the tests' hive files: written out as a small regf file by <see cref="ToHive"/>,
/// read back from one with the hive parser by <see cref="Read"/>.</summary>
internal sealed class TestKey(string name)
{
    public const uint Sz = 1, ExpandSz = 2, Binary = 3, Dword = 4, MultiSz = 7;

    public string Name { get; } = name;
    public List<(string Name, uint Type, byte[] Data)> Values { get; } = new();
    public List<TestKey> Keys { get; } = new();

    /// <summary>The key at this '\'-separated path below this one, made where missing.</summary>
    public TestKey Key(string path)
    {
        TestKey key = this;
        foreach (string part in path.Split('\\', StringSplitOptions.RemoveEmptyEntries))
        {
            TestKey? next = key.Find(part);
            if (next == null)
            {
                key.Keys.Add(next = new TestKey(part));
            }

            key = next;
        }

        return key;
    }

    public TestKey? Find(string part) => Keys.FirstOrDefault(k => k.Name.Equals(part, StringComparison.OrdinalIgnoreCase));

    public TestKey Set(string name, uint type, byte[] data)
    {
        // A value set again under the same name, in any case, replaces the old one and moves to
        // the end.
        Values.RemoveAll(v => v.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        Values.Add((name, type, data));
        return this;
    }

    public TestKey Set(string name, uint value) => Set(name, Dword, BitConverter.GetBytes(value));

    public TestKey Set(string name, string text, uint type = Sz) => Set(name, type, Encoding.Unicode.GetBytes(text + "\0"));

    /// <summary>
    /// Each string ends in a UTF-16 null, and one more null ends the list.
    /// </summary>
    public TestKey Set(string name, string[] texts) => Set(name, MultiSz, Encoding.Unicode.GetBytes(string.Concat(texts.Select(t => t + "\0")) + "\0"));

    public void Save(string file, uint sequence1 = 1, uint sequence2 = 1)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllBytes(file, ToHive(sequence1, sequence2));
    }

    /// <summary>A regf file: base block, one hive bin, allocated cells, lh subkey lists, resident data up to four
    /// bytes.</summary>
    public byte[] ToHive(uint sequence1 = 1, uint sequence2 = 1)
    {
        MemoryStream bins = new();
        // The first 32 bytes are left for the hbin header, so every cell offset is counted from
        // the start of the bin, as regf offsets are.
        bins.Write(new byte[32]);
        uint root = Write(bins, true);
        int used = (int)bins.Length;
        // Rounds up to whole 4096-byte bins and keeps at least 8 bytes for the trailing free cell;
        // for example, 100 used bytes give one 4096-byte bin.
        int size = (used + 8 + 4095) / 4096 * 4096;
        byte[] hive = new byte[4096 + size];
        bins.ToArray().CopyTo(hive, 4096);
        "hbin"u8.CopyTo(hive.AsSpan(4096));
        Put(hive, 4096 + 8, (uint)size);
        Put(hive, 4096 + used, (uint)(size - used)); // the rest is one free cell

        "regf"u8.CopyTo(hive);
        // Equal sequence numbers mark a cleanly closed hive; Commit passes 2 and 1 to mark it
        // dirty.
        Put(hive, 4, sequence1);
        Put(hive, 8, sequence2);
        Put(hive, 20, 1u);
        Put(hive, 24, 5u);
        Put(hive, 32, 1u);
        Put(hive, 36, root);
        Put(hive, 40, (uint)size);
        Put(hive, 44, 1u);
        uint sum = 0;
        // The base block checksum is the XOR of the first 127 dwords, stored at offset 508.
        for (int i = 0; i < 508; i += 4)
        {
            sum ^= BitConverter.ToUInt32(hive, i);
        }

        Put(hive, 508, sum);
        return hive;
    }

    private uint Write(MemoryStream bins, bool isRoot)
    {
        // Subkeys are written first and sorted by upper-cased name, so the lh list can hold their
        // offsets in the order parsers expect.
        List<TestKey> keys = Keys.OrderBy(k => k.Name.ToUpperInvariant(), StringComparer.Ordinal).ToList();
        uint subKeys = 0xFFFF_FFFF, values = 0xFFFF_FFFF;
        List<uint> childOffsets = keys.Select(k => k.Write(bins, false)).ToList();
        if (keys.Count > 0)
        {
            byte[] list = new byte[4 + 8 * keys.Count];
            "lh"u8.CopyTo(list);
            Put(list, 2, (ushort)keys.Count);
            for (int i = 0; i < keys.Count; i++)
            {
                // Only the offset half of each lh entry is set; the name hash stays zero.
                Put(list, 4 + 8 * i, childOffsets[i]);
            }

            subKeys = Cell(bins, list);
        }

        if (Values.Count > 0)
        {
            byte[] list = new byte[4 * Values.Count];
            for (int i = 0; i < Values.Count; i++)
            {
                (string name, uint type, byte[] data) = Values[i];
                byte[] vk = new byte[20 + name.Length];
                "vk"u8.CopyTo(vk);
                Put(vk, 2, (ushort)name.Length);
                // The high bit means the data sits in the offset field itself.
                Put(vk, 4, data.Length <= 4 ? 0x8000_0000 | (uint)data.Length : (uint)data.Length);
                if (data.Length <= 4)
                {
                    data.CopyTo(vk, 8);
                }
                else
                {
                    Put(vk, 8, Cell(bins, data));
                }

                Put(vk, 12, type);
                // Flag 1 marks a one-byte-per-character name, so value names are expected to be
                // Latin-1 only.
                Put(vk, 16, (ushort)1);
                Encoding.Latin1.GetBytes(name).CopyTo(vk, 20);
                Put(list, 4 * i, Cell(bins, vk));
            }

            values = Cell(bins, list);
        }

        // Names outside Latin-1 are stored as UTF-16, the others one byte per character.
        bool ascii = Name.All(c => c < 256);
        byte[] nameBytes = ascii ? Encoding.Latin1.GetBytes(Name) : Encoding.Unicode.GetBytes(Name);
        byte[] nk = new byte[76 + nameBytes.Length];
        "nk"u8.CopyTo(nk);
        // 0x20 marks a one-byte name; 0x0C marks the root key.
        Put(nk, 2, (ushort)((ascii ? 0x20 : 0) | (isRoot ? 0x0C : 0)));
        // The parent stays 0xFFFF_FFFF only for the root; each subkey's parent is patched below
        // once this node's offset is known.
        Put(nk, 16, 0xFFFF_FFFF);
        Put(nk, 20, (uint)keys.Count);
        Put(nk, 28, subKeys);
        Put(nk, 32, 0xFFFF_FFFF);
        Put(nk, 36, (uint)Values.Count);
        Put(nk, 40, values);
        Put(nk, 44, 0xFFFF_FFFF);
        Put(nk, 48, 0xFFFF_FFFF);
        Put(nk, 72, (ushort)nameBytes.Length);
        nameBytes.CopyTo(nk, 76);
        uint self = Cell(bins, nk);
        foreach (uint child in childOffsets)
        {
            bins.Position = child + 4 + 16; // the parent field of the subkey's node
            bins.Write(BitConverter.GetBytes(self));
        }

        // Cell appends at Position and takes its offset from Length, so the position must be back
        // at the end after the parent patches.
        bins.Position = bins.Length;
        return self;
    }

    private static uint Cell(MemoryStream bins, byte[] content)
    {
        uint offset = (uint)bins.Length;
        // The 4-byte size header is counted and the total rounded to 8; for example, 80 bytes of
        // content take 88. A negative size marks the cell allocated.
        int size = (4 + content.Length + 7) / 8 * 8;
        bins.Write(BitConverter.GetBytes(-size));
        bins.Write(content);
        bins.Write(new byte[size - 4 - content.Length]);
        return offset;
    }

    private static void Put(byte[] target, int at, uint value) => BitConverter.GetBytes(value).CopyTo(target, at);

    private static void Put(byte[] target, int at, ushort value) => BitConverter.GetBytes(value).CopyTo(target, at);

    private static readonly string[] TypeNames = ["RegNone", "RegSz", "RegExpandSz", "RegBinary", "RegDword", "RegDwordBigEndian", "RegLink", "RegMultiSz"];

    /// <summary>The whole tree of a hive file, as the hive parser reads it.</summary>
    public static TestKey Read(string file) => From(new Registry.RegistryHiveOnDemand(file).GetKey("")!);

    private static TestKey From(Registry.Abstractions.RegistryKey key)
    {
        TestKey copy = new(key.KeyName);
        foreach (Registry.Abstractions.KeyValue value in key.Values)
        {
            // Type names outside the list become 0xFFFF_FFFF.
            copy.Values.Add((value.ValueName, (uint)Array.IndexOf(TypeNames, value.ValueType), value.ValueDataRaw));
        }

        copy.Keys.AddRange(key.SubKeys.Select(From));
        return copy;
    }
}

/// <summary>The editor the tests hand to the hive writer where the real ones mount the hive in Windows: it reads
/// the file with the hive parser and writes it back whole on Commit - as not closed cleanly when
/// <paramref name="dirty"/>.</summary>
internal sealed class TestHiveEditor(string file, bool dirty = false) : IHiveFileEditor
{
    /// <summary>
    /// The whole hive is read once; changes stay in memory until Commit.
    /// </summary>
    private readonly TestKey _root = TestKey.Read(file);

    private TestKey? Open(string keyPath)
    {
        TestKey? key = _root;
        foreach (string part in keyPath.Split('\\', StringSplitOptions.RemoveEmptyEntries))
        {
            // Any missing part yields null for the whole path.
            key = key?.Find(part);
        }

        return key;
    }

    public (uint Type, byte[] Data)? GetValue(string keyPath, string name) =>
        Open(keyPath)?.Values.Where(v => v.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            .Select(v => ((uint Type, byte[] Data)?)(v.Type, v.Data)).FirstOrDefault();

    public void SetValue(string keyPath, string name, uint type, byte[] data) =>
        (Open(keyPath) ?? throw new IOException("no key " + keyPath)).Set(name, type, data);

    public void DeleteValue(string keyPath, string name) =>
        (Open(keyPath) ?? throw new IOException("no key " + keyPath)).Values.RemoveAll(v => v.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    public void Commit() => File.WriteAllBytes(file, dirty ? _root.ToHive(2, 1) : _root.ToHive());

    public void Dispose()
    {
    }
}
