// Stand-in for the offline registry hive parser package "Registry" (namespaces Registry and
// Registry.Abstractions), which no package registry here serves. A small read-only regf reader
// with only the members this project calls: the base block, the hive bins, key nodes (nk), values
// (vk, resident or in a data cell or in big data, db), the subkey lists li/lf/lh/ri, and names
// stored as UTF-16 or as compressed ASCII. Keys are read when they are asked for. It writes
// nothing, and a hive that does not hold together throws InvalidDataException.
using System.Text;
using Registry.Abstractions;

namespace Registry;

/// <summary>A hive file, read into memory and parsed key by key as the keys are asked for.</summary>
public class RegistryHiveOnDemand
{
    private const int BaseBlockSize = 4096;
    private const int HiveBinHeaderSize = 32;
    /// <summary>The most data one big-data segment holds.</summary>
    private const int SegmentSize = 16344;

    private static readonly string[] TypeNames =
    [
        "RegNone", "RegSz", "RegExpandSz", "RegBinary", "RegDword", "RegDwordBigEndian", "RegLink",
        "RegMultiSz", "RegResourceList", "RegFullResourceDescription", "RegResourceRequirementsList", "RegQword",
    ];

    private readonly byte[] _data;
    private readonly long _end;
    private readonly RegistryKey _root;
    private readonly string _path;

    public RegistryHiveOnDemand(string hivePath)
        : this(File.ReadAllBytes(hivePath), hivePath)
    {
    }

    public RegistryHiveOnDemand(byte[] rawBytes, string hivePath)
    {
        ArgumentNullException.ThrowIfNull(rawBytes);
        _data = rawBytes;
        _path = hivePath;

        if (_data.Length < BaseBlockSize || !Signature(0, "regf"))
        {
            throw Corrupt("it has no regf base block");
        }

        Header = new RegistryHeader(U32(4), U32(8));
        uint rootOffset = U32(36);
        uint binsSize = U32(40);
        _end = BaseBlockSize + (long)binsSize;
        if (binsSize < HiveBinHeaderSize || _end > _data.Length)
        {
            throw Corrupt("its hive bins run past the end of the file");
        }

        // Each hive bin names its own offset and size; together they must fill the bins data.
        for (long bin = BaseBlockSize; bin < _end;)
        {
            uint size = bin + 12 <= _end ? U32(bin + 8) : 0;
            if (!Signature(bin, "hbin") || U32(bin + 4) != bin - BaseBlockSize || size < HiveBinHeaderSize || size % 4096 != 0 || bin + size > _end)
            {
                throw Corrupt($"the hive bin at 0x{bin:X} is damaged");
            }

            bin += size;
        }

        _root = ReadKey(rootOffset);
    }

    public RegistryHeader Header { get; }

    /// <summary>The key at <paramref name="keyPath"/> (below the root key, parts separated by '\', case ignored), or
    /// null when there is none.</summary>
    public RegistryKey? GetKey(string keyPath)
    {
        RegistryKey? key = _root;
        foreach (string name in (keyPath ?? "").Split('\\', StringSplitOptions.RemoveEmptyEntries))
        {
            key = key.SubKeys.FirstOrDefault(k => string.Equals(k.KeyName, name, StringComparison.OrdinalIgnoreCase));
            if (key == null)
            {
                return null;
            }
        }

        return key;
    }

    private RegistryKey ReadKey(uint offset)
    {
        (long p, int length) = Cell(offset);
        if (length < 76 || !Signature(p, "nk"))
        {
            throw Corrupt($"the cell at 0x{offset:X} is no key");
        }

        ushort flags = U16(p + 2);
        uint subKeyCount = U32(p + 20);
        uint subKeyList = U32(p + 28);
        uint valueCount = U32(p + 36);
        uint valueList = U32(p + 40);
        int nameLength = U16(p + 72);
        if (76 + nameLength > length)
        {
            throw Corrupt($"the name of the key at 0x{offset:X} runs past its cell");
        }

        // Flag 0x20: the name is stored one byte per character.
        string name = Name(p + 76, nameLength, (flags & 0x20) != 0);
        return new RegistryKey(name,
            () => valueCount == 0 ? new List<KeyValue>() : ReadValues(valueList, valueCount),
            () => subKeyCount == 0 ? new List<RegistryKey>() : SubKeyOffsets(subKeyList, true).Select(ReadKey).ToList());
    }

    private List<KeyValue> ReadValues(uint listOffset, uint count)
    {
        (long p, int length) = Cell(listOffset);
        if (count > length / 4)
        {
            throw Corrupt($"the value list at 0x{listOffset:X} is shorter than its key says");
        }

        List<KeyValue> values = new((int)count);
        for (int i = 0; i < count; i++)
        {
            values.Add(ReadValue(U32(p + 4 * i)));
        }

        return values;
    }

    private KeyValue ReadValue(uint offset)
    {
        (long p, int length) = Cell(offset);
        if (length < 20 || !Signature(p, "vk"))
        {
            throw Corrupt($"the cell at 0x{offset:X} is no value");
        }

        int nameLength = U16(p + 2);
        uint size = U32(p + 4);
        uint dataOffset = U32(p + 8);
        uint type = U32(p + 12);
        ushort flags = U16(p + 16);
        if (20 + nameLength > length)
        {
            throw Corrupt($"the name of the value at 0x{offset:X} runs past its cell");
        }

        // Flag 0x1: the name is stored one byte per character; no name is the key's default value.
        string name = Name(p + 20, nameLength, (flags & 1) != 0);
        byte[] data;
        if ((size & 0x8000_0000) != 0)
        {
            // Up to four bytes are kept in the data offset field itself.
            int resident = (int)(size & 0x7FFF_FFFF);
            if (resident > 4)
            {
                throw Corrupt($"the value at 0x{offset:X} claims {resident} resident bytes");
            }

            data = _data.AsSpan((int)p + 8, resident).ToArray();
        }
        else if (size == 0)
        {
            data = [];
        }
        else
        {
            (long d, int dataLength) = Cell(dataOffset);
            if (size > SegmentSize && dataLength >= 8 && Signature(d, "db"))
            {
                data = BigData(d, size);
            }
            else if (size > dataLength)
            {
                throw Corrupt($"the data of the value at 0x{offset:X} runs past its cell");
            }
            else
            {
                data = _data.AsSpan((int)d, (int)size).ToArray();
            }
        }

        string typeName = type < TypeNames.Length ? TypeNames[type] : "RegUnknown";
        return new KeyValue(name, typeName, data, ValueText(type, data));
    }

    /// <summary>The data of a big-data record: its segments, in order, each holding up to 16344 bytes.</summary>
    private byte[] BigData(long record, uint size)
    {
        int count = U16(record + 2);
        (long list, int listLength) = Cell(U32(record + 4));
        if (count > listLength / 4)
        {
            throw Corrupt("a big data segment list is shorter than its record says");
        }

        byte[] data = new byte[size];
        int done = 0;
        for (int i = 0; i < count && done < size; i++)
        {
            (long segment, int segmentLength) = Cell(U32(list + 4 * i));
            int take = Math.Min(Math.Min(segmentLength, SegmentSize), (int)size - done);
            Array.Copy(_data, segment, data, done, take);
            done += take;
        }

        if (done < size)
        {
            throw Corrupt("a big data value is shorter than its size");
        }

        return data;
    }

    /// <summary>The key node offsets of a subkey list; an index root (ri) points at further lists, but not at another
    /// index root.</summary>
    private List<uint> SubKeyOffsets(uint offset, bool mayBeIndexRoot)
    {
        (long p, int length) = Cell(offset);
        int count = length >= 4 ? U16(p + 2) : 0;
        int step = Signature(p, "li") || Signature(p, "ri") ? 4 : Signature(p, "lf") || Signature(p, "lh") ? 8 : 0;
        if (length < 4 || step == 0 || 4 + (long)count * step > length || (Signature(p, "ri") && !mayBeIndexRoot))
        {
            throw Corrupt($"the cell at 0x{offset:X} is no subkey list");
        }

        List<uint> offsets = new(count);
        for (int i = 0; i < count; i++)
        {
            uint item = U32(p + 4 + i * step);
            if (Signature(p, "ri"))
            {
                offsets.AddRange(SubKeyOffsets(item, false));
            }
            else
            {
                offsets.Add(item);
            }
        }

        return offsets;
    }

    /// <summary>The data of the cell at <paramref name="offset"/> (counted from the first hive bin): its file position
    /// and length.</summary>
    private (long Position, int Length) Cell(uint offset)
    {
        long position = BaseBlockSize + (long)offset;
        if (offset < HiveBinHeaderSize || position + 4 > _end)
        {
            throw Corrupt($"the cell offset 0x{offset:X} lies outside the hive bins");
        }

        // Allocated cells carry a negative size; the size includes its own four bytes.
        long size = Math.Abs((long)BitConverter.ToInt32(_data, (int)position));
        if (size < 8 || position + size > _end)
        {
            throw Corrupt($"the cell at 0x{offset:X} has an impossible size");
        }

        return (position + 4, (int)size - 4);
    }

    private string Name(long position, int length, bool ascii) => ascii
        ? Encoding.Latin1.GetString(_data, (int)position, length)
        : Encoding.Unicode.GetString(_data, (int)position, length - length % 2);

    private static string ValueText(uint type, byte[] data) => type switch
    {
        1 or 2 => Encoding.Unicode.GetString(data, 0, data.Length - data.Length % 2).Split('\0')[0],
        7 => string.Join(" ", Encoding.Unicode.GetString(data, 0, data.Length - data.Length % 2).Split('\0', StringSplitOptions.RemoveEmptyEntries)),
        4 when data.Length >= 4 => BitConverter.ToUInt32(data, 0).ToString(System.Globalization.CultureInfo.InvariantCulture),
        11 when data.Length >= 8 => BitConverter.ToUInt64(data, 0).ToString(System.Globalization.CultureInfo.InvariantCulture),
        _ => Convert.ToHexString(data),
    };

    private bool Signature(long position, string signature)
    {
        if (position + signature.Length > _data.Length)
        {
            return false;
        }

        for (int i = 0; i < signature.Length; i++)
        {
            if (_data[position + i] != signature[i])
            {
                return false;
            }
        }

        return true;
    }

    private ushort U16(long position) => BitConverter.ToUInt16(_data, (int)position);

    private uint U32(long position) => BitConverter.ToUInt32(_data, (int)position);

    private InvalidDataException Corrupt(string why) => new($"'{_path}' is not a readable registry hive: {why}.");
}

/// <summary>The base block's sequence numbers: equal when the hive was last closed cleanly.</summary>
public sealed class RegistryHeader(uint primarySequenceNumber, uint secondarySequenceNumber)
{
    public uint PrimarySequenceNumber { get; } = primarySequenceNumber;

    public uint SecondarySequenceNumber { get; } = secondarySequenceNumber;
}
