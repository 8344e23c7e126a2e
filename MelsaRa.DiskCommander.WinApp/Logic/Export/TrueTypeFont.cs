/*
 * Reads a TrueType font file into memory and extracts what text layout needs: the em size,
 * bounding box, ascender and descender, advance widths, the embedding permission, and a Windows
 * Unicode cmap subtable. TryLoad is the only way to create an instance, and GlyphOf, AdvanceOf and
 * Subset all rely on the data and offsets it sets. GlyphOf maps code points to glyph IDs through
 * the chosen cmap and caches each answer. Subset reads the table directory again from Data and
 * builds a smaller font that keeps only the requested glyphs and their composite components. That
 * font gets a fresh table directory and fresh checksums.
 */
using System.IO;
using System.Text;

namespace MelsaRa.DiskCommander.WinApp.Logic.Export;

internal sealed class TrueTypeFont
{
    /// <summary>
    /// glyf, loca and head are rebuilt by Subset, and the other tables are copied unchanged when
    /// present. cmap is not in this list, so a subset has no character mapping of its own.
    /// </summary>
    private static readonly string[] SubsetTables = ["cvt ", "fpgm", "glyf", "head", "hhea", "hmtx", "loca", "maxp", "prep"];
    /// <summary>
    /// _cmapOffset is the absolute position in Data of the chosen cmap subtable. _cmapFormat 0
    /// means none has been chosen yet; otherwise it is 4 or 12.
    /// </summary>
    private int _cmapOffset, _cmapFormat;
    /// <summary>
    /// Unmapped code points are cached as glyph 0 too, so each code point is looked up at most
    /// once.
    /// </summary>
    private readonly Dictionary<int, ushort> _glyphCache = [];
    private ushort[] _advances = [];

    public int UnitsPerEm { get; private set; } = 1000;
    public short[] BoundingBox { get; private set; } = new short[4];

    private TrueTypeFont(byte[] data, string name)
    {
        Data = data;
        Name = name;
    }

    public byte[] Data { get; }
    public string Name { get; }
    public short Ascender { get; private set; }
    public short Descender { get; private set; }
    public bool MayEmbed { get; private set; }

    /// <summary>
    /// Returns false for fonts that are not TrueType outlines, for fonts missing head, hhea, hmtx,
    /// cmap or maxp, and for fonts without a Windows Unicode cmap.
    /// </summary>
    public static bool TryLoad(string path, out TrueTypeFont? font)
    {
        font = null;
        byte[] data = File.ReadAllBytes(path);
        uint tag = U32(data, 0);
        if (tag != 0x00010000 && tag != 0x74727565) // sfnt version 1.0, or Apple 'true'
        {
            return false; // CFF / OpenType-PS and fonts collections are not supported
        }

        // Spaces are removed from the file name, so "My Font.ttf" gives "MyFont".
        var font0 = new TrueTypeFont(data, Path.GetFileNameWithoutExtension(path).Replace(" ", string.Empty));
        var tables = new Dictionary<string, int>();
        // numTables is at offset 4, and the 16-byte directory entries start at 12: tag, checksum,
        // offset, length. Only the offset is kept here.
        int count = U16(data, 4);
        for (int i = 0; i < count; i++)
        {
            int entry = 12 + (i * 16);
            tables[Encoding.ASCII.GetString(data, entry, 4)] = (int)U32(data, entry + 8);
        }

        if (!tables.TryGetValue("head", out int head) || !tables.TryGetValue("hhea", out int hhea) || !tables.TryGetValue("hmtx", out int hmtx) || !tables.TryGetValue("cmap", out int cmap) || !tables.TryGetValue("maxp", out int maxp))
        {
            return false;
        }

        // head stores unitsPerEm at 18 and xMin, yMin, xMax, yMax at 36 to 42.
        font0.UnitsPerEm = U16(data, head + 18);
        font0.BoundingBox = [S16(data, head + 36), S16(data, head + 38), S16(data, head + 40), S16(data, head + 42)];

        font0.Ascender = S16(data, hhea + 4);
        font0.Descender = S16(data, hhea + 6);
        // numberOfHMetrics is at hhea+34 and numGlyphs is at maxp+4.
        int metrics = U16(data, hhea + 34);
        int glyphs = U16(data, maxp + 4);
        // Each hmtx entry is 4 bytes (advance, left side bearing). Glyphs past the last entry
        // reuse its advance: with 3 metrics, glyph 5 reads entry 2.
        font0._advances = new ushort[Math.Max(glyphs, metrics)];
        for (int glyph = 0; glyph < font0._advances.Length; glyph++)
        {
            font0._advances[glyph] = (ushort)U16(data, hmtx + (Math.Min(glyph, metrics - 1) * 4));
        }

        // Without an OS/2 table, MayEmbed stays false.
        if (tables.TryGetValue("OS/2", out int os2))
        {
            int fsType = U16(data, os2 + 8);
            // fsType 0x0002 is refused. Editable (0x0008) or installable (0) fonts pass unless bit
            // 0x0200, bitmap embedding only, is set.
            bool restricted = (fsType & 0x0F) == 2; // restricted license embedding
            bool bitmapOnly = (fsType & 0x0200) != 0;
            font0.MayEmbed = !restricted && !bitmapOnly;
        }

        // The encoding records are 8 bytes each from cmap+4: platform, encoding, and a subtable
        // offset relative to cmap.
        int subtables = U16(data, cmap + 2);
        for (int i = 0; i < subtables; i++)
        {
            int record = cmap + 4 + (i * 8);
            int platform = U16(data, record);
            int encoding = U16(data, record + 2);
            int sub = cmap + (int)U32(data, record + 4);
            int format = U16(data, sub);
            // A (3,10) format 12 subtable ends the search at once. A (3,1) format 4 subtable is
            // taken only while nothing is chosen, so the first one is kept unless a format 12
            // subtable appears later.
            if (platform == 3 && encoding == 10 && format == 12)
            {
                font0._cmapOffset = sub;
                font0._cmapFormat = 12; // full Unicode (surrogate pairs included)
                break;
            }
            if (platform == 3 && encoding == 1 && format == 4 && font0._cmapFormat == 0)
            {
                font0._cmapOffset = sub;
                font0._cmapFormat = 4; // Basic Multilingual Plane only
            }
        }

        if (font0._cmapFormat == 0)
        {
            return false; // no Windows Unicode cmap
        }

        font = font0;
        return true;
    }

    /// <summary>
    /// A glyph with no entry gets half an em, for example 500 when UnitsPerEm is 1000.
    /// </summary>
    public ushort AdvanceOf(ushort glyph) => glyph < _advances.Length ? _advances[glyph] : (ushort)(UnitsPerEm / 2);

    /// <summary>
    /// Returns null when head, loca, glyf or maxp is missing. Requested IDs at or above numGlyphs
    /// are dropped.
    /// </summary>
    public byte[]? Subset(IEnumerable<ushort> glyphs)
    {
        var tables = new Dictionary<string, (int Offset, int Length)>();
        int count = U16(Data, 4);
        for (int i = 0; i < count; i++)
        {
            int entry = 12 + (i * 16);
            tables[Encoding.ASCII.GetString(Data, entry, 4)] = ((int)U32(Data, entry + 8), (int)U32(Data, entry + 12));
        }

        if (!tables.TryGetValue("head", out var head) || !tables.TryGetValue("loca", out var loca) || !tables.TryGetValue("glyf", out var glyf) || !tables.TryGetValue("maxp", out var maxp))
        {
            return null;
        }

        int glyphCount = U16(Data, maxp.Offset + 4);
        // indexToLocFormat is at head+50. With 1, loca holds 32-bit offsets; otherwise it holds
        // 16-bit offsets stored halved, which GlyphOffset doubles.
        bool longOffsets = S16(Data, head.Offset + 50) == 1;

        int GlyphOffset(int glyph) => longOffsets ? (int)U32(Data, loca.Offset + (glyph * 4)) : U16(Data, loca.Offset + (glyph * 2)) * 2;

        // Glyph 0 is seeded, so the glyph != 0 test below still lets a requested glyph 0 be
        // scanned for components.
        var needed = new HashSet<int> { 0 }; // .notdef
        var pending = new Stack<int>(glyphs.Select(glyph => (int)glyph).Where(glyph => glyph < glyphCount));
        while (pending.Count > 0)
        {
            int glyph = pending.Pop();
            if (!needed.Add(glyph) && glyph != 0)
            {
                continue;
            }

            int start = GlyphOffset(glyph), end = GlyphOffset(glyph + 1);
            // A glyph header is 10 bytes. A negative numberOfContours marks a composite glyph, and
            // shorter entries hold no outline.
            if (end - start < 10 || S16(Data, glyf.Offset + start) >= 0)
            {
                continue; // empty glyph or simple outline: no components
            }

            // Each component record begins with flags and a glyphIndex, followed by its arguments.
            int p = glyf.Offset + start + 10;
            ushort flags;
            do
            {
                flags = (ushort)U16(Data, p);
                int component = U16(Data, p + 2);
                if (component < glyphCount && !needed.Contains(component))
                {
                    pending.Push(component);
                }

                // Bit 0x0001 means two 2-byte arguments, otherwise two 1-byte arguments. The scale
                // then takes 2 bytes (0x0008), 4 bytes (0x0040) or 8 bytes (0x0080). For example,
                // flags 0x0021 advance p by 8, and bit 0x0020 continues with the next component.
                p += 4 + ((flags & 0x0001) != 0 ? 4 : 2);
                if ((flags & 0x0008) != 0)
                {
                    p += 2;
                }
                else if ((flags & 0x0040) != 0)
                {
                    p += 4;
                }
                else if ((flags & 0x0080) != 0)
                {
                    p += 8;
                }
            } while ((flags & 0x0020) != 0);
        }

        using var glyfData = new MemoryStream();
        // Every glyph keeps its ID, and a dropped glyph gets a zero-length entry. For example,
        // keeping glyph 0 (36 bytes) and glyph 2 (50 bytes, padded to 52) gives loca 0, 36, 36,
        // 88.
        var newLoca = new byte[((glyphCount + 1) * 4)];
        for (int glyph = 0; glyph < glyphCount; glyph++)
        {
            WriteU32(newLoca, glyph * 4, (uint)glyfData.Length);
            if (!needed.Contains(glyph))
            {
                continue;
            }

            int start = GlyphOffset(glyph), end = GlyphOffset(glyph + 1);
            if (end > start)
            {
                glyfData.Write(Data, glyf.Offset + start, end - start);
                // Each kept glyph is padded to a 4-byte boundary.
                while (glyfData.Length % 4 != 0)
                {
                    glyfData.WriteByte(0);
                }
            }
        }

        WriteU32(newLoca, glyphCount * 4, (uint)glyfData.Length); // loca is always written in the long format

        byte[] newHead = Data.AsSpan(head.Offset, head.Length).ToArray();
        // Subset zeroes checkSumAdjustment here, and WriteFont later fills it in once the whole
        // file exists.
        WriteU32(newHead, 8, 0); // checkSumAdjustment must be zero while computing the font checksum
        newHead[50] = 0;
        newHead[51] = 1; // long offsets format, matching the locations written above

        // Ordinal sorting puts the table directory in ascending tag order.
        var filtered = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (string name in SubsetTables)
        {
            if (name == "glyf")
            {
                filtered[name] = glyfData.ToArray();
            }
            else if (name == "loca")
            {
                filtered[name] = newLoca;
            }
            else if (name == "head")
            {
                filtered[name] = newHead;
            }
            else if (tables.TryGetValue(name, out var table))
            {
                filtered[name] = Data.AsSpan(table.Offset, table.Length).ToArray();
            }
        }

        return WriteFont(filtered);
    }

    /// <summary>
    /// Packs the tables behind a 12-byte header and a directory. For 9 tables, searchRange is 8 and
    /// entrySelector is 3, so the header stores 128, 3 and 16.
    /// </summary>
    private static byte[] WriteFont(SortedDictionary<string, byte[]> tables)
    {
        int count = tables.Count;
        int searchRange = 1, entrySelector = 0;
        while (searchRange * 2 <= count)
        {
            searchRange *= 2;
            entrySelector++;
        }

        int offset = 12 + (count * 16);
        // Every table is padded to 4 bytes, and the new array is zero-filled, so the padding is
        // zeros.
        var output = new byte[offset + tables.Values.Sum(table => (table.Length + 3) & ~3)];
        WriteU32(output, 0, 0x00010000);
        WriteU16(output, 4, count);
        WriteU16(output, 6, searchRange * 16);
        WriteU16(output, 8, entrySelector);
        WriteU16(output, 10, (count * 16) - (searchRange * 16));

        int entry = 12, data = offset, headOffset = -1;
        foreach ((string tag, byte[] table) in tables)
        {
            Encoding.ASCII.GetBytes(tag, 0, 4, output, entry);
            Array.Copy(table, 0, output, data, table.Length);
            WriteU32(output, entry + 4, Checksum(output, data, table.Length));
            WriteU32(output, entry + 8, (uint)data);
            WriteU32(output, entry + 12, (uint)table.Length);
            if (tag == "head")
            {
                headOffset = data;
            }

            entry += 16;
            data += (table.Length + 3) & ~3;
        }

        if (headOffset >= 0)
        {
            // This runs after every table is written. The adjustment is 0xB1B0AFBA minus the
            // checksum of the whole file, wrapping in uint.
            WriteU32(output, headOffset + 8, 0xB1B0AFBA - Checksum(output, 0, output.Length));
        }

        return output;
    }

    /// <summary>
    /// Sums big-endian 32-bit words with wraparound, treating bytes past length as zero. A length
    /// of 6 gives two words, the second ending in two zero bytes.
    /// </summary>
    private static uint Checksum(byte[] data, int offset, int length)
    {
        uint sum = 0;
        int end = offset + ((length + 3) & ~3);
        for (int position = offset; position < end; position += 4)
        {
            uint word = 0;
            for (int i = 0; i < 4; i++)
            {
                word = (word << 8) | (position + i < data.Length && position + i < offset + length ? data[position + i] : (ushort)0);
            }

            sum += word;
        }

        return sum;
    }

    private static void WriteU16(byte[] data, int offset, int value)
    {
        data[offset] = (byte)(value >> 8);
        data[offset + 1] = (byte)value;
    }

    private static void WriteU32(byte[] data, int offset, uint value)
    {
        data[offset] = (byte)(value >> 24);
        data[offset + 1] = (byte)(value >> 16);
        data[offset + 2] = (byte)(value >> 8);
        data[offset + 3] = (byte)value;
    }

    /// <summary>
    /// Returns 0 for code points the cmap does not map.
    /// </summary>
    public ushort GlyphOf(int codePoint)
    {
        if (_glyphCache.TryGetValue(codePoint, out ushort glyph))
        {
            return glyph;
        }

        glyph = _cmapFormat == 12 ? LookUp12(codePoint) : LookUp4(codePoint);
        _glyphCache[codePoint] = glyph;
        return glyph;
    }

    /// <summary>
    /// The group count is at +12, and 12-byte groups of start, end and startGlyph follow from +16.
    /// For example, group 0x41..0x5A starting at glyph 36 maps 0x43 to 38.
    /// </summary>
    private ushort LookUp12(int codePoint)
    {
        long groups = U32(Data, _cmapOffset + 12);
        for (long i = 0; i < groups; i++)
        {
            int group = _cmapOffset + 16 + ((int)i * 12);
            long first = U32(Data, group), last = U32(Data, group + 4);
            if (codePoint >= first && codePoint <= last)
            {
                return (ushort)(U32(Data, group + 8) + (codePoint - first));
            }
        }

        return 0;
    }

    /// <summary>
    /// segCountX2 is at +6. The endCode array starts at +14, then come a 2-byte pad and the
    /// startCode, idDelta and idRangeOffset arrays. Segments are sorted by end code, so the first
    /// end at or above the code point decides, and a code point below that segment's start is
    /// unmapped.
    /// </summary>
    private ushort LookUp4(int codePoint)
    {
        if (codePoint > 0xFFFF)
        {
            return 0;
        }

        int segments = U16(Data, _cmapOffset + 6) / 2;
        int pEnd = _cmapOffset + 14;
        int pStart = pEnd + (segments * 2) + 2;
        int pDelta = pStart + (segments * 2);
        int pOffset = pDelta + (segments * 2);
        for (int i = 0; i < segments; i++)
        {
            int end = U16(Data, pEnd + (i * 2));
            if (codePoint > end)
            {
                continue;
            }

            int start = U16(Data, pStart + (i * 2));
            if (codePoint < start)
            {
                return 0;
            }

            int delta = S16(Data, pDelta + (i * 2));
            int address = pOffset + (i * 2);
            int offset = U16(Data, address);
            if (offset == 0)
            {
                // For example, code 0x41 with delta -29 gives glyph 36, wrapping modulo 65536.
                return (ushort)((codePoint + delta) & 0xFFFF);
            }

            // A nonzero idRangeOffset is relative to its own position in the array, and a glyph of
            // 0 read there stays unmapped.
            int glyph = U16(Data, address + offset + ((codePoint - start) * 2));
            return glyph == 0 ? (ushort)0 : (ushort)((glyph + delta) & 0xFFFF);
        }

        return 0;
    }

    /// <summary>
    /// All font fields are big-endian.
    /// </summary>
    private static int U16(byte[] data, int offset) => (data[offset] << 8) | data[offset + 1];

    private static short S16(byte[] data, int offset) => (short)((data[offset] << 8) | data[offset + 1]);

    private static uint U32(byte[] data, int offset) => ((uint)data[offset] << 24) | ((uint)data[offset + 1] << 16) | ((uint)data[offset + 2] << 8) | data[offset + 3];
}
