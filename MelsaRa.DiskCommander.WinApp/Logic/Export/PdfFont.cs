using System.Globalization;
using System.IO;
using System.Text;

namespace MelsaRa.DiskCommander.WinApp.Logic.Export;

/// <summary>
/// Font handling for the report PDF. With a reachable TrueType file the text is embedded
/// as a Type0 font using Identity-H — one command per text run regardless of language,
/// with a ToUnicode map so the text stays copy/search-able. Without one the standard
/// Helvetica is used and the text is WinAnsi-encoded.
/// </summary>
internal sealed class PdfFont
{
    // Helvetica glyph widths (units of 1/1000 em) for code points 32..126 — WinAnsiEncoding.
    private static readonly short[] Helvetica =
    {
        278, 278, 355, 556, 556, 889, 667, 191, 333, 333, 389, 584, 278, 333, 278, 278,
        556, 556, 556, 556, 556, 556, 556, 556, 556, 556, 278, 278, 584, 584, 584, 556,
        1015, 667, 667, 722, 722, 667, 611, 778, 722, 278, 500, 667, 556, 833, 722, 778,
        667, 778, 722, 667, 611, 722, 667, 944, 667, 667, 611, 278, 278, 278, 469, 556,
        333, 556, 556, 500, 556, 556, 278, 556, 556, 222, 222, 500, 222, 833, 556, 556,
        556, 556, 333, 500, 278, 556, 500, 722, 500, 500, 500, 334, 260, 334, 584,
    };

    private readonly TrueTypeFont? _ttf;
    /// <summary>
    /// Sorted so the width array, subset tag and ToUnicode map come out in glyph order and the tag
    /// is repeatable.
    /// </summary>
    private readonly SortedDictionary<ushort, int> _usedGlyphs = new();   // glyph -> code point

    private PdfFont(TrueTypeFont? ttf) => _ttf = ttf;

    public bool IsEmbedded => _ttf is not null;

    /// <summary>Horizontal ellipsis, falling back to "..." when the font lacks the glyph.</summary>
    public string Ellipsis => _ttf is null || _ttf.GlyphOf('…') == 0 ? "..." : "…";

    public static PdfFont Load()
    {
        string fonts = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
        // Regular weight of a family covering Latin, Greek, Cyrillic and most of the rest.
        foreach (string file in new[] { "segoeui.ttf", "arial.ttf" })
        {
            // A missing, unreadable or non-embeddable file moves on to the next candidate;
            // failures are only logged.
            try
            {
                string path = Path.Combine(fonts, file);
                if (File.Exists(path) && TrueTypeFont.TryLoad(path, out TrueTypeFont? ttf) && ttf.MayEmbed)
                {
                    return new PdfFont(ttf);
                }
            }
            catch (Exception ex)
            {
                MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Debug($"PDF report: cannot use {file}", ex);
            }
        }
        // Helvetica fallback: nothing is embedded.
        return new PdfFont(null);
    }

    /// <summary>Width of a whole string in PDF points at the given size.</summary>
    public double Width(string text, double size)
    {
        double units = 0;
        if (_ttf is not null)
        {
            foreach (int cp in CodePoints(text))
            {
                // Advances are normalised to 1/1000 em: 1024 units in a 2048-unit em is 500, which
                // is 5 pt at size 10.
                units += _ttf.AdvanceOf(_ttf.GlyphOf(cp)) * 1000.0 / _ttf.UnitsPerEm;
            }
        }
        else
        {
            // Helvetica widths are looked up per UTF-16 unit.
            foreach (char c in text)
            {
                units += HelveticaWidth(c);
            }
        }
        return units * size / 1000.0;
    }

    /// <summary>Encodes a string for a text-showing operator: a hex glyph run when embedded
    /// (recording the glyphs for the subset), a WinAnsi literal otherwise.</summary>
    public string Encode(string text)
    {
        if (_ttf is null)
        {
            var literal = new StringBuilder("(");
            foreach (char c in text)
            {
                // Only printable ASCII and U+00A0–U+00FF survive, a range where WinAnsi matches
                // Latin-1; everything else prints as '?'.
                char safe = c is >= ' ' and <= '~' or >= '\u00A0' and <= '\u00FF' ? c : '?';
                if (safe is '(' or ')' or '\\')
                {
                    literal.Append('\\');
                }
                // Example: é (U+00E9) is written as \351.
                if (safe > 0x7E)
                {
                    // Octal escapes keep the high-ASCII range exact.
                    literal.Append('\\').Append(Convert.ToString(safe, 8).PadLeft(3, '0'));
                }
                else
                {
                    literal.Append(safe);
                }
            }
            return literal.Append(')').ToString();
        }

        var hex = new StringBuilder("<");
        foreach (int cp in CodePoints(text))
        {
            ushort glyph = _ttf.GlyphOf(cp);
            // Only Encode records glyphs; measuring with Width adds nothing to the subset. The
            // first code point seen for a glyph is kept.
            _usedGlyphs.TryAdd(glyph, cp);
            // Identity-H takes two-byte codes equal to glyph ids.
            hex.Append(glyph.ToString("X4", CultureInfo.InvariantCulture));
        }
        return hex.Append('>').ToString();
    }

    /// <summary>Adds the font objects and returns the font dictionary's number.</summary>
    public int Write(PdfObjectWriter writer)
    {
        if (_ttf is null)
        {
            return writer.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");
        }

        // A null subset falls back to the whole font file with no subset tag.
        byte[]? subset = _ttf.Subset(_usedGlyphs.Keys);
        byte[] font = subset ?? _ttf.Data;
        // A six-letter prefix marks the embedded file as a subset.
        string tag = subset is null ? string.Empty : SubsetTag(_usedGlyphs.Keys) + "+";
        string baseFont = '/' + tag + _ttf.Name;
        double scale = 1000.0 / _ttf.UnitsPerEm;

        // Length1 is the uncompressed size of the font program.
        int file = writer.AddStream(font, " /Length1 " + font.Length.ToString());
        // Flags 32 marks the font nonsymbolic; CapHeight is approximated as 70 % of the ascender
        // and StemV is fixed.
        int descriptor = writer.Add(
            $"<< /Type /FontDescriptor /FontName {baseFont} /Flags 32 " +
            $"/FontBBox [{string.Join(" ", _ttf.BoundingBox.Select(v => ((int)(v * scale)).ToString(CultureInfo.InvariantCulture)))}] " +
            $"/ItalicAngle 0 /Ascent {(int)(_ttf.Ascender * scale)} /Descent {(int)(_ttf.Descender * scale)} " +
            $"/CapHeight {(int)(_ttf.Ascender * scale * 0.7)} /StemV 80 /FontFile2 {file} 0 R >>");

        var widths = new StringBuilder("[");
        foreach (ushort glyph in _usedGlyphs.Keys)
        {
            // One entry per used glyph; any glyph not listed falls back to the /DW of 500.
            widths.Append(glyph).Append(" [").Append((int)Math.Round(_ttf.AdvanceOf(glyph) * scale)).Append("] ");
        }
        widths.Append(']');

        // CIDToGIDMap Identity because the codes written by Encode are already glyph ids.
        int descendant = writer.Add(
            $"<< /Type /Font /Subtype /CIDFontType2 /BaseFont {baseFont} /CIDSystemInfo << /Registry (Adobe) /Ordering (Identity) /Supplement 0 >> " +
            $"/FontDescriptor {descriptor} 0 R /DW 500 /W {widths} /CIDToGIDMap /Identity >>");

        int toUnicode = writer.AddStream(Encoding.ASCII.GetBytes(ToUnicodeMap()), string.Empty);

        return writer.Add(
            $"<< /Type /Font /Subtype /Type0 /BaseFont {baseFont} /Encoding /Identity-H " +
            $"/DescendantFonts [{descendant} 0 R] /ToUnicode {toUnicode} 0 R >>");
    }

    /// <summary>
    /// Six ASCII letters derived from the used glyph set, for the subset tag: a
    /// deterministic FNV-1a hash turned into letters only.
    /// </summary>
    private static string SubsetTag(IEnumerable<ushort> glyphs)
    {
        uint hash = 2166136261;
        foreach (ushort glyph in glyphs)
        {
            // 32-bit FNV-1a; the multiplication wraps in the default unchecked context.
            hash = (hash ^ glyph) * 16777619;
        }
        var tag = new char[6];
        for (int i = 0; i < tag.Length; i++)
        {
            // Base-26 digits of the hash, least significant first; six letters cover 26^6 of the
            // 2^32 values.
            tag[i] = (char)('A' + hash % 26);
            hash /= 26;
        }
        return new string(tag);
    }

    /// <summary>ToUnicode CMap mapping each used glyph back to its code point, so text
    /// copies and searches correctly out of the PDF.</summary>
    private string ToUnicodeMap()
    {
        var sb = new StringBuilder();
        sb.Append("/CIDInit /ProcSet findresource begin\n12 dict begin\nbegincmap\n");
        sb.Append("/CIDSystemInfo << /Registry (Adobe) /Ordering (UCS) /Supplement 0 >> def\n");
        sb.Append("/CMapName /Adobe-Identity-UCS def\n/CMapType 2 def\n");
        sb.Append("1 begincodespacerange\n<0000> <FFFF>\nendcodespacerange\n");

        // Glyph 0 is .notdef, shared by every character the font lacks, so it gets no mapping.
        var used = _usedGlyphs.Where(p => p.Key != 0).ToList();
        // bfchar sections are written in chunks of at most 100 entries.
        for (int offset = 0; offset < used.Count; offset += 100)
        {
            var chunk = used.Skip(offset).Take(100).ToList();
            sb.Append(chunk.Count).Append(" beginbfchar\n");
            foreach ((ushort glyph, int cp) in chunk)
            {
                var unicode = new StringBuilder();
                // Code points above U+FFFF map to a surrogate pair, eight hex digits.
                foreach (char unit in char.ConvertFromUtf32(cp))
                {
                    unicode.Append(((int)unit).ToString("X4", CultureInfo.InvariantCulture));
                }
                sb.Append('<').Append(glyph.ToString("X4", CultureInfo.InvariantCulture))
                  .Append("> <").Append(unicode).Append(">\n");
            }
            sb.Append("endbfchar\n");
        }

        sb.Append("endcmap\nCMapName currentdict /CMap defineresource pop\nend\nend\n");
        return sb.ToString();
    }

    private static IEnumerable<int> CodePoints(string text)
    {
        for (int i = 0; i < text.Length; i++)
        {
            // Lone surrogates are passed through as their own value.
            if (char.IsHighSurrogate(text[i]) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
            {
                yield return char.ConvertToUtf32(text[i], text[i + 1]);
                i++;
            }
            else
            {
                yield return text[i];
            }
        }
    }

    /// <summary>
    /// Characters outside 32..126 are measured at a fixed 556.
    /// </summary>
    private static double HelveticaWidth(char c) => c is >= ' ' and <= '~' ? Helvetica[c - 32] : 556;
}
