/*
 * Decodes raw MFT FILE records in two stages: ApplyFixups checks the signature and restores the
 * sector-end words in a writable buffer, and TryParse then reads the fixed-up bytes. TryParse
 * reads the record header, walks the attribute chain and sends each $STANDARD_INFORMATION,
 * $FILE_NAME and unnamed $DATA attribute to its own parser, all filling one MftRecordData.
 * DecodeDataRuns turns the run list of a non-resident attribute into cluster extents. Every
 * multi-byte field is read little-endian through the ReadUInt16/32/64 helpers at the end of the
 * class.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Text;

namespace MelsaRa.DiskCommander.LibEngine.MftScan;

/// <summary>
/// Decodes MFT FILE records: update sequence fixups, $STANDARD_INFORMATION, $FILE_NAME,
/// unnamed $DATA and data run lists.
/// </summary>
internal static class MftRecordParser
{
    internal const uint AttrStandardInformation = 0x10;
    internal const uint AttrFileName = 0x30;
    internal const uint AttrData = 0x80;
    internal const uint AttrEnd = 0xFFFFFFFF;
    internal const ulong FrnMask = 0x0000FFFFFFFFFFFF;   // Low 48 bits: record number; upper 16 bits: sequence number.
    internal const ushort RecordFlagInUse = 0x0001;
    internal const ushort RecordFlagIsDirectory = 0x0002;
    internal const byte NamespaceDos = 0x02;
    internal const int UpdateSequenceStride = 512;

    internal const int ResidentHeaderLength = 24;      // Resident attribute header.
    internal const int NonResidentHeaderLength = 64;   // Non-resident attribute header.

    /// <summary>Checks the FILE signature and applies the update sequence fixups in place.</summary>
    internal static bool ApplyFixups(Span<byte> record)
    {
        // Buffers shorter than 42 bytes, or whose first four bytes are not the ASCII letters FILE,
        // are rejected before any header field is read.
        if (record.Length < 42 ||
            record[0] != (byte)'F' ||
            record[1] != (byte)'I' ||
            record[2] != (byte)'L' ||
            record[3] != (byte)'E')
        {
            return false;
        }

        int fixupOffset = ReadUInt16(record, 4);
        int fixupWordCount = ReadUInt16(record, 6);
        // The word count includes the check word, so fewer than two words means there are no
        // sector words to restore; the record is accepted unchanged.
        if (fixupWordCount < 2)
        {
            return true;                                  // No fixups.
        }
        if (fixupOffset < 0 || fixupOffset + fixupWordCount * 2 > record.Length)
        {
            return false;
        }

        ushort check = ReadUInt16(record, fixupOffset);
        // For a 1024-byte record the count is 3: one check word and two replacement words, so
        // strides is 2 and 2 * 512 must equal the buffer length exactly.
        int strides = fixupWordCount - 1;                 // One fixup word per sector.
        if (strides * UpdateSequenceStride != record.Length)
        {
            return false;
        }
        for (int stride = 0; stride < strides; stride++)
        {
            int protectedOffset = (stride + 1) * UpdateSequenceStride;
            // The last two bytes of each 512-byte sector must hold the check value. A mismatch in
            // a later sector returns false after earlier sectors were already restored, so the
            // buffer can be left partly modified.
            if (ReadUInt16(record, protectedOffset - 2) != check)
            {
                return false;
            }
            // Replacement words follow the check word in order, so sector i reads its word at
            // fixupOffset + 2 + 2 * i.
            ushort original = ReadUInt16(record, fixupOffset + 2 + stride * 2);
            BinaryPrimitives.WriteUInt16LittleEndian(record.Slice(protectedOffset - 2, 2), original);
        }
        return true;
    }

    /// <summary>
    /// Expects a buffer that already passed ApplyFixups. The header reads at offsets 20 to 39 are
    /// not length-checked, so a shorter span throws. Each path that does not throw returns true, so
    /// callers judge the result by InUse and the Has* flags.
    /// </summary>
    internal static bool TryParse(ReadOnlySpan<byte> record, out MftRecordData data)
    {
        data = default;
        int attributeOffset = ReadUInt16(record, 20);
        ushort flags = ReadUInt16(record, 22);
        int usedSize = (int)ReadUInt32(record, 24);
        data.InUse = (flags & RecordFlagInUse) != 0;
        data.IsDirectory = (flags & RecordFlagIsDirectory) != 0;
        data.BaseFrn = ReadUInt64(record, 32) & FrnMask;
        if (!data.InUse)
        {
            return true;                                  // Free record: no attributes are read.
        }
        // An out-of-range used size falls back to the whole buffer, which keeps the walk inside
        // the span.
        if (usedSize <= 0 || usedSize > record.Length)
        {
            usedSize = record.Length;
        }

        int position = attributeOffset;
        // The walk needs 16 bytes of header room at each position. An attribute offset below 42
        // ends it at once, and the record then yields no attributes.
        while (position >= 42 && position + 16 <= usedSize)
        {
            uint type = ReadUInt32(record, position);
            if (type == AttrEnd)
            {
                break;
            }
            // A nonzero result is at least 24, so position always moves forward and the loop
            // cannot spin.
            int length = AttributeLength(record, position, usedSize);
            if (length == 0)
            {
                break;                                    // Damaged attribute header.
            }
            byte nonResident = record[position + 8];
            byte nameLength = record[position + 9];
            switch (type)
            {
                case AttrStandardInformation:
                    // Non-resident $STANDARD_INFORMATION or $FILE_NAME values are skipped, not
                    // read from disk.
                    if (nonResident == 0)
                    {
                        ParseStandardInformation(record, position, length, ref data);
                    }
                    break;
                case AttrFileName:
                    if (nonResident == 0)
                    {
                        ParseFileName(record, position, length, ref data);
                    }
                    break;
                case AttrData:
                    if (nameLength == 0)                   // Named $DATA is an alternate stream and does not count.
                    {
                        ParseData(record, position, length, nonResident, ref data);
                    }
                    break;
            }
            position += length;
        }
        return true;
    }

    /// <summary>Validates the attribute length: at least the header size and within the used part of the record. Returns 0 on error.</summary>
    internal static int AttributeLength(ReadOnlySpan<byte> record, int pos, int usedSize)
    {
        uint length = ReadUInt32(record, pos + 4);
        // The byte at +8 is the non-resident flag and picks the minimum header size. For example,
        // pos 56, usedSize 400 and length 360 give 360 > 344, so the result is 0.
        int minimum = record[pos + 8] == 0 ? ResidentHeaderLength : NonResidentHeaderLength;
        if (length < (uint)minimum || length > (uint)(usedSize - pos))
        {
            return 0;
        }
        return (int)length;
    }

    /// <summary>
    /// Reads creation time, last write time and file attributes from a resident $STANDARD_INFORMATION value.
    /// </summary>
    private static void ParseStandardInformation(ReadOnlySpan<byte> record, int position, int attributeLength, ref MftRecordData data)
    {
        int valueOffset = ReadUInt16(record, position + 20);
        int valueLength = (int)ReadUInt32(record, position + 16);
        // 36 bytes cover the two 8-byte times at 0 and 8 and the 4-byte attributes at 32. The
        // value must fit both in the buffer and inside its attribute.
        if (valueLength < 36 ||
            position + valueOffset + valueLength > record.Length ||
            valueOffset + valueLength > attributeLength)
        {
            return;
        }
        int value = position + valueOffset;
        data.CreationTimeFiletime = ReadInt64(record, value);
        data.LastWriteTimeFiletime = ReadInt64(record, value + 8);
        data.Attributes = ReadUInt32(record, value + 32);
        data.HasStandardInformation = true;
    }

    /// <summary>Reads name and parent FRN from a resident $FILE_NAME value. A DOS-only name is replaced by a later non-DOS name.</summary>
    private static void ParseFileName(ReadOnlySpan<byte> record, int position, int attributeLength, ref MftRecordData data)
    {
        int valueOffset = ReadUInt16(record, position + 20);
        int valueLength = (int)ReadUInt32(record, position + 16);
        if (valueLength < 66 ||
            valueOffset + valueLength > attributeLength ||
            position + valueOffset + valueLength > record.Length)
        {
            return;
        }
        int value = position + valueOffset;
        byte ns = record[value + 65];
        // The first accepted name stays unless it is DOS and the new one is not. A DOS name
        // followed by a Win32 name is replaced; a Win32 name followed by a DOS name is kept.
        if (data.HasFileName)
        {
            if (data.NameNamespace != NamespaceDos || ns == NamespaceDos)
            {
                return;
            }
        }
        // The byte at +64 counts UTF-16 units, so the value needs 66 fixed bytes plus 2 per unit.
        // A 5-character name needs at least 76 bytes.
        int nameChars = record[value + 64];
        if (valueLength < 66 + nameChars * 2)
        {
            return;
        }
        ReadOnlySpan<byte> nameBytes = record.Slice(value + 66, nameChars * 2);
        data.ParentFrn = ReadUInt64(record, value) & FrnMask;
        data.Name = Encoding.Unicode.GetString(nameBytes);
        data.NameNamespace = ns;
        data.HasFileName = true;
    }

    /// <summary>Reads data size and allocated size of the unnamed $DATA attribute.</summary>
    private static void ParseData(ReadOnlySpan<byte> record, int position, int attributeLength, byte nonResident, ref MftRecordData data)
    {
        if (nonResident == 0)
        {
            // Only the first resident unnamed $DATA is taken. A later non-resident piece at VCN 0
            // still overwrites it, because that branch does not check HasData.
            if (data.HasData)
            {
                return;
            }
            // For a resident value the value length at +16 is the data size, and nothing is
            // allocated outside the record.
            data.DataSize = ReadUInt32(record, position + 16);   // Resident value length.
            data.DataAllocatedSize = 0;
            data.HasData = true;
            return;
        }
        // Non-resident offsets: starting VCN (+16), compression unit (+34), allocated (+40), data (+48), compressed size (+64).
        if (attributeLength < NonResidentHeaderLength)
        {
            return;
        }
        if (ReadUInt64(record, position + 16) != 0)
        {
            return;                           // Only the attribute piece starting at VCN 0 holds the sizes.
        }
        long allocated = ReadInt64(record, position + 40);
        long dataSize = ReadInt64(record, position + 48);
        // A nonzero compression unit switches to the 8-byte field at +64, read only when the
        // header reaches 72 bytes.
        if (ReadUInt16(record, position + 34) != 0 && attributeLength >= 72)
        {
            allocated = ReadInt64(record, position + 64);   // Compressed: use the compressed size.
        }
        data.DataSize = dataSize;
        data.DataAllocatedSize = allocated;
        data.HasData = true;
    }

    /// <summary>
    /// Decodes the run list of a non-resident attribute into extents (LCN deltas are signed). Sparse runs are skipped.
    /// </summary>
    internal static List<MftExtent> DecodeDataRuns(ReadOnlySpan<byte> record, int attributePos, int attributeLength)
    {
        var extents = new List<MftExtent>();
        // The run list offset is relative to the attribute start, and decoding stops at the
        // attribute end or the buffer end, whichever comes first.
        int runOffset = ReadUInt16(record, attributePos + 32);
        int pos = attributePos + runOffset;
        int end = attributePos + attributeLength;
        long lcn = 0;
        while (pos < end && pos < record.Length)
        {
            byte header = record[pos++];
            if (header == 0)
            {
                break;
            }

            // The low nibble gives the byte count of the length field and the high nibble that of
            // the offset field. Header 0x21 means 1 length byte followed by 2 offset bytes.
            int lengthBytes = header & 0x0F;
            int offsetBytes = header >> 4;
            if (lengthBytes == 0 || pos + lengthBytes + offsetBytes > end)
            {
                break;
            }
            long clusters = ReadVarUInt(record, pos, lengthBytes);
            pos += lengthBytes;
            if (offsetBytes != 0)                              // offsetBytes == 0: sparse run.
            {
                // Each offset is a signed delta from the previous run's LCN. Deltas +0x1000 then
                // -0x10 give LCNs 4096 and 4080. Sparse runs leave lcn unchanged.
                lcn += ReadVarInt(record, pos, offsetBytes);
                pos += offsetBytes;
                // Runs with a zero cluster count add no extent, though their delta still moves
                // lcn.
                if (clusters > 0)
                {
                    extents.Add(new MftExtent(lcn, clusters));
                }
            }
        }
        return extents;
    }

    private static long ReadVarUInt(ReadOnlySpan<byte> buffer, int pos, int byteCount)
    {
        long value = 0;
        for (int i = byteCount - 1; i >= 0; i--)
        {
            // Bytes are combined from the highest address down, so 0x34 0x12 becomes 0x1234.
            value = (value << 8) | buffer[pos + i];
        }
        return value;
    }

    private static long ReadVarInt(ReadOnlySpan<byte> buffer, int pos, int byteCount)
    {
        long value = ReadVarUInt(buffer, pos, byteCount);
        // Shifting left and then arithmetically right copies the top byte's sign bit upward. With
        // one byte, 0xF0 becomes -16.
        int shift = 64 - byteCount * 8;
        return (value << shift) >> shift;                      // Sign extension.
    }

    /// <summary>
    /// Slice throws ArgumentOutOfRangeException when the field would run past the buffer, so
    /// callers check bounds first where input may be short.
    /// </summary>
    internal static ushort ReadUInt16(ReadOnlySpan<byte> buffer, int pos) => BinaryPrimitives.ReadUInt16LittleEndian(buffer.Slice(pos, 2));
    internal static uint ReadUInt32(ReadOnlySpan<byte> buffer, int pos) => BinaryPrimitives.ReadUInt32LittleEndian(buffer.Slice(pos, 4));
    internal static ulong ReadUInt64(ReadOnlySpan<byte> buffer, int pos) => BinaryPrimitives.ReadUInt64LittleEndian(buffer.Slice(pos, 8));
    internal static long ReadInt64(ReadOnlySpan<byte> buffer, int pos) => BinaryPrimitives.ReadInt64LittleEndian(buffer.Slice(pos, 8));
}

/// <summary>One data run: starting cluster and cluster count.</summary>
internal readonly record struct MftExtent(long Lcn, long ClusterCount);
