using System.Buffers.Binary;
using System.Text;

namespace MelsaRa.DiskCommander.LibEngine.Tests;

/// <summary>Writes made-up NTFS FILE records (1024 bytes, two protected sectors) for the parser tests.</summary>
internal sealed class MftRecords
{
    public const int RecordSize = 1024;
    /// <summary>
    /// This is the update sequence number written over the last word of every sector.
    /// </summary>
    private const ushort Check = 0x4D2A;

    private readonly byte[] _record = new byte[RecordSize];
    /// <summary>
    /// Attributes start after the 48-byte header and the three-word update sequence array at 0x30.
    /// </summary>
    private int _position = 0x38;

    public MftRecords(bool inUse = true, bool directory = false, ulong baseFrn = 0)
    {
        "FILE"u8.CopyTo(_record);
        Write16(4, 0x30);      // update sequence array
        Write16(6, 3);         // check word + one word per sector
        Write16(20, 0x38);     // first attribute
        // Bit 0 marks the record in use and bit 1 a directory.
        Write16(22, (ushort)((inUse ? 1 : 0) | (directory ? 2 : 0)));
        Write32(28, RecordSize);
        BinaryPrimitives.WriteUInt64LittleEndian(_record.AsSpan(32), baseFrn);
    }

    public MftRecords StandardInformation(long created, long written, uint attributes)
    {
        // Times are at 0 and 8, and attributes at 32.
        var value = new byte[48];
        BinaryPrimitives.WriteInt64LittleEndian(value, created);
        BinaryPrimitives.WriteInt64LittleEndian(value.AsSpan(8), written);
        BinaryPrimitives.WriteUInt32LittleEndian(value.AsSpan(32), attributes);
        return Resident(0x10, value);
    }

    public MftRecords FileName(ulong parentFrn, string name, byte nameSpace = 1)
    {
        byte[] chars = Encoding.Unicode.GetBytes(name);
        // The name starts after a 66-byte header, and byte 64 holds its length in characters.
        var value = new byte[66 + chars.Length];
        // The upper 16 bits of a reference are its sequence number; the parser masks them off.
        BinaryPrimitives.WriteUInt64LittleEndian(value, parentFrn | (7UL << 48));
        value[64] = (byte)name.Length;
        value[65] = nameSpace;
        chars.CopyTo(value, 66);
        return Resident(0x30, value);
    }

    public MftRecords ResidentData(int length) => Resident(0x80, new byte[length]);

    public MftRecords NonResidentData(long size, long allocated, string? streamName = null)
    {
        int nameBytes = streamName == null ? 0 : streamName.Length * 2;
        // 72 header bytes, the UTF-16 stream name, then 8 bytes for the run list, rounded up to 8.
        int length = Align(72 + nameBytes + 8);
        int at = _position;
        Write32(at, 0x80);
        Write32(at + 4, (uint)length);
        _record[at + 8] = 1;
        _record[at + 9] = (byte)(streamName?.Length ?? 0);
        Write16(at + 10, 72);
        Write16(at + 32, (ushort)(72 + nameBytes));                  // run list
        BinaryPrimitives.WriteInt64LittleEndian(_record.AsSpan(at + 40), allocated);
        BinaryPrimitives.WriteInt64LittleEndian(_record.AsSpan(at + 48), size);
        // Initialized size is set equal to the data size.
        BinaryPrimitives.WriteInt64LittleEndian(_record.AsSpan(at + 56), size);
        if (streamName != null)
        {
            Encoding.Unicode.GetBytes(streamName).CopyTo(_record, at + 72);
        }
        // One run: 0x10 clusters at LCN 0x20, then the end of the list.
        _record[at + 72 + nameBytes] = 0x11;
        _record[at + 73 + nameBytes] = 0x10;
        _record[at + 74 + nameBytes] = 0x20;
        _position += length;
        return this;
    }

    /// <summary>Ends the attribute list and protects both sectors, as NTFS writes them.</summary>
    public byte[] Build(bool tornWrite = false)
    {
        // 0xFFFFFFFF ends the attribute list. The used size at 24 counts those 8 bytes.
        Write32(_position, 0xFFFFFFFF);
        Write32(24, (uint)(_position + 8));
        for (int sector = 0; sector < 2; sector++)
        {
            // The last word of each 512-byte sector is saved into the array and replaced by Check.
            // The parser must put the saved words back.
            int end = (sector + 1) * 512 - 2;
            Write16(0x32 + sector * 2, BinaryPrimitives.ReadUInt16LittleEndian(_record.AsSpan(end)));
            Write16(end, tornWrite && sector == 1 ? (ushort)(Check + 1) : Check);
        }
        Write16(0x30, Check);
        return _record;
    }

    private MftRecords Resident(uint type, byte[] value)
    {
        int at = _position;
        int length = Align(24 + value.Length);
        Write32(at, type);
        Write32(at + 4, (uint)length);
        Write32(at + 16, (uint)value.Length);
        Write16(at + 20, 24);
        value.CopyTo(_record, at + 24);
        _position += length;
        return this;
    }

    /// <summary>
    /// Rounds up to a multiple of 8, for example 75 to 80.
    /// </summary>
    private static int Align(int length) => (length + 7) & ~7;

    private void Write16(int at, ushort value) => BinaryPrimitives.WriteUInt16LittleEndian(_record.AsSpan(at), value);

    private void Write32(int at, uint value) => BinaryPrimitives.WriteUInt32LittleEndian(_record.AsSpan(at), value);
}
