using System.Globalization;
using System.IO;
using System.Text;

namespace MelsaRa.DiskCommander.WinApp.Logic.Export;

/// <summary>
/// A small structured document serialised as a valid PDF: A4 pages, headings, key/value
/// facts and tables with repeating header rows and automatic page breaks. Text is embedded
/// (Unicode, subset of the system Segoe UI / Arial) so localised headings render; when no
/// font file is reachable the standard Helvetica keeps the report readable in WinAnsi text.
/// </summary>
public sealed class PdfReportDocument
{
    // A4 portrait in points (1 pt = 1/72 inch).
    public const double PageWidth = 595.28;
    public const double PageHeight = 841.89;

    private const double MarginX = 42;
    private const double MarginTop = 46;
    private const double MarginBottom = 54;
    private const double TextSize = 9.5;
    private const double TableSize = 8.5;
    private const double RowHeight = 14;
    private const double CellPadding = 4;     // horizontal text inset inside a cell
    private const double CellLineStep = 10.5; // baseline distance between wrapped cell lines
    private const int MaxCellLines = 3;       // tall cells wrap instead of being cut off

    private readonly PdfFont _font;
    private readonly string _title;
    private readonly string _footerRight;
    private readonly List<StringBuilder> _pages = new();
    private StringBuilder _page = new();
    /// <summary>
    /// Current position measured downward from the top edge in points; Rect, Line and DrawText flip
    /// it into PDF's bottom-up coordinates as PageHeight minus the value.
    /// </summary>
    private double _y;

    public PdfReportDocument(string title, string footerRight)
    {
        _title = title;
        _footerRight = footerRight;
        _font = PdfFont.Load();
        // Starts the first page so _page is never detached and Save always has at least one page,
        // even for an empty report.
        NewPage();
    }

    /// <summary>True when the report carries a real Unicode font (otherwise Helvetica).</summary>
    public bool HasEmbeddedFont => _font.IsEmbedded;

    /// <summary>
    /// 595.28 − 2 × 42 = 511.28 pt of usable width.
    /// </summary>
    private static double ContentWidth => PageWidth - 2 * MarginX;

    public void Title(string text)
    {
        foreach (string line in Wrap(text, 18, ContentWidth))
        {
            // Checks one point more than the 25 pt line advance below.
            EnsureRoom(26);
            DrawText(line, MarginX, _y + 18, 18, bold: true, Ink.Text);
            _y += 25;
        }
        // A thin blue accent rule under the title.
        _page.Append(Ink.Accent.Fill()).Append(Rect(MarginX, _y, 36, 2.5)).Append(" f\n");
        _y += 12;
    }

    public void Heading(string text)
    {
        _y += 10;
        // Reserves 44 pt although the heading advances only 20, so a heading near the bottom moves
        // to the next page instead of sitting with almost no room under it.
        EnsureRoom(44);
        DrawText(text, MarginX, _y + 12, 12, bold: true, Ink.Text);
        _y += 20;
    }

    public void Text(string text, bool muted = false, double size = TextSize)
    {
        // At the default 9.5 pt this gives 13.3 pt between baselines.
        double lineHeight = size * 1.4;
        foreach (string line in Wrap(text, size, ContentWidth))
        {
            EnsureRoom(lineHeight);
            DrawText(line, MarginX, _y + size, size, bold: false, muted ? Ink.Muted : Ink.Text);
            _y += lineHeight;
        }
    }

    public void Facts(IReadOnlyList<(string Key, string Value)> facts)
    {
        // Size the key column to its longest key, capped so a value never has too
        // little room; values wrap across as many lines as they need.
        double keyColumn = Math.Min(170, facts.Count == 0 ? 0 : facts.Max(f => _font.Width(f.Key, TextSize)) + 16);
        foreach ((string key, string value) in facts)
        {
            List<string> lines = Wrap(value, TextSize, ContentWidth - keyColumn);
            // Room is checked for the whole fact, so its wrapped value lines stay on one page with
            // the key; each line is 14.25 pt at 9.5 pt text.
            EnsureRoom(TextSize * 1.5 * Math.Max(1, lines.Count));
            DrawText(key, MarginX, _y + TextSize, TextSize, bold: false, Ink.Muted);
            foreach (string line in lines)
            {
                DrawText(line, MarginX + keyColumn, _y + TextSize, TextSize, bold: false, Ink.Text);
                _y += TextSize * 1.5;
            }
        }
    }

    public void Space(double points) => _y += points;

    /// <summary>
    /// Lays out a table with a bold header row that repeats after every page break.
    /// <paramref name="weights"/> gives column widths as relative proportions (e.g. measured
    /// longest-value lengths per column) so each column gets the space it actually needs.
    /// </summary>
    public void Table(IReadOnlyList<string> headers, IReadOnlyList<IReadOnlyList<string>> rows,
        IReadOnlyList<bool>? numeric = null, IReadOnlyList<double>? weights = null, bool showHeader = true)
    {
        int columns = headers.Count;
        // Without headers there is no column count to lay rows out by.
        if (columns == 0)
        {
            return;
        }

        double[] widths = ColumnWidths(columns, weights);

        // Only 42 pt of room is required before the header; the header's own wrapped height is not
        // checked here.
        EnsureRoom(MarginX);
        if (showHeader)
        {
            DrawHeaderRow(headers, widths, numeric);
        }

        foreach (IReadOnlyList<string> row in rows)
        {
            // Wrap the row's cells first so pagination accounts for the tallest cell.
            List<string>[] wrapped = new List<string>[columns];
            int lineCount = 1;
            for (int i = 0; i < columns; i++)
            {
                // Missing cells render empty and cells beyond the header count are ignored.
                wrapped[i] = WrapCell(i < row.Count ? row[i] : string.Empty, TableSize, widths[i] - 2 * CellPadding);
                lineCount = Math.Max(lineCount, wrapped[i].Count);
            }
            // Example: a cell wrapping to three lines gives 14 + 2 × 10.5 = 35 pt.
            double height = RowHeight + (lineCount - 1) * CellLineStep;

            // Same bound as EnsureRoom, checked here so the header can be redrawn on the new page
            // before the row.
            if (_y + height > PageHeight - MarginBottom)
            {
                NewPage();
                if (showHeader)
                {
                    DrawHeaderRow(headers, widths, numeric);
                }
            }

            double x = MarginX;
            for (int i = 0; i < columns; i++)
            {
                // Columns with no numeric entry default to left alignment.
                bool alignRight = numeric is not null && i < numeric.Count && numeric[i];
                DrawCellLines(wrapped[i], x, widths[i], TableSize, bold: false, alignRight);
                x += widths[i];
            }

            _y += height;
            // The separator runs along the bottom of this row, half a point above the next row's
            // top.
            _page.Append(Ink.Rule.Stroke()).Append(Line(MarginX, _y - 0.5, MarginX + ContentWidth, _y - 0.5)).Append('\n');
        }

        _y += 6;
    }

    private void DrawHeaderRow(IReadOnlyList<string> headers, double[] widths, IReadOnlyList<bool>? numeric)
    {
        // Wrap each header across up to two lines and size the row for the tallest one.
        List<string>[] wrapped = new List<string>[headers.Count];
        int lineCount = 1;
        for (int i = 0; i < headers.Count; i++)
        {
            wrapped[i] = WrapCell(headers[i], TableSize, widths[i] - 2 * CellPadding, maxLines: 2);
            lineCount = Math.Max(lineCount, wrapped[i].Count);
        }
        double height = RowHeight + (lineCount - 1) * CellLineStep;

        // The band spans from 1 pt above the row top to the row bottom; the 2 pt added afterwards
        // leaves a gap before the first row.
        _page.Append(Ink.HeaderFill.Fill()).Append(Rect(MarginX, _y - 1, ContentWidth, height + 1)).Append(" f\n");
        double x = MarginX;
        for (int i = 0; i < headers.Count; i++)
        {
            bool alignRight = numeric is not null && i < numeric.Count && numeric[i];
            DrawCellLines(wrapped[i], x, widths[i], TableSize, bold: true, alignRight);
            x += widths[i];
        }
        _y += height + 2;
    }

    /// <summary>
    /// Draws a cell's wrapped lines from the top of the (already sized) row, with a
    /// 4 pt horizontal inset.
    /// </summary>
    private void DrawCellLines(List<string> lines, double x, double width, double size, bool bold, bool alignRight)
    {
        for (int i = 0; i < lines.Count; i++)
        {
            double textWidth = _font.Width(lines[i], size);
            double left = alignRight ? x + width - CellPadding - textWidth : x + CellPadding;
            // The first baseline sits size + 1.5 pt below the row top (10 pt for table text), and
            // each further line 10.5 pt lower.
            DrawText(lines[i], left, _y + size + 1.5 + i * CellLineStep, size, bold, Ink.Text);
        }
    }

    /// <summary>Wraps a cell's text to its column width and at most <paramref name="maxLines"/>
    /// lines — breaking inside long words when a single word is wider than the column — so
    /// content such as "U2F-RFU-x96_U2F_v2" can never be cut off inside a row.</summary>
    private List<string> WrapCell(string text, double size, double width, int maxLines = MaxCellLines)
    {
        // Cells are single-paragraph, so newlines become spaces.
        string value = Clean(text).Replace('\n', ' ');
        var lines = new List<string>();
        if (_font.Width(value, size) <= width)
        {
            lines.Add(value);
            return lines;
        }

        // Tokens keep their trailing space so line breaks round-trip exactly.
        var tokens = new List<string>();
        int start = 0;
        for (int i = 0; i < value.Length; i++)
        {
            // Break points are after spaces and after backslashes, so Windows paths can wrap at
            // their separators.
            if (value[i] is ' ' or '\\')
            {
                tokens.Add(value.Substring(start, i - start + 1));
                start = i + 1;
            }
        }
        if (start < value.Length)
        {
            tokens.Add(value[start..]);
        }

        var line = new StringBuilder();
        foreach (string token in tokens)
        {
            // A token never opens a new line when the line is empty, so an overlong token falls
            // through to the split loop below.
            if (line.Length > 0 && _font.Width(line + token, size) > width)
            {
                lines.Add(line.ToString().TrimEnd());
                line.Clear();
            }
            line.Append(token);

            // Splits at the longest prefix that fits, keeping at least one character per line so
            // the remainder always shrinks.
            while (line.Length > 1 && _font.Width(line.ToString(), size) > width)
            {
                string current = line.ToString();
                int fit = current.Length - 1;
                while (fit > 1 && _font.Width(current[..fit], size) > width)
                {
                    fit--;
                }
                lines.Add(current[..fit]);
                line.Clear().Append(current[fit..]);
            }
        }
        if (line.Length > 0)
        {
            lines.Add(line.ToString().TrimEnd());
        }

        if (lines.Count > maxLines)
        {
            // A value this tall ends with an ellipsis rather than overflowing the row.
            string overflow = string.Concat(lines.Skip(maxLines - 1));
            lines.RemoveRange(maxLines - 1, lines.Count - maxLines + 1);
            lines.Add(Fit(overflow, size, width));
        }
        return lines;
    }

    /// <summary>
    /// Distributes the content width over the columns in proportion to the supplied
    /// weights (missing or empty weight lists fall back to equal columns).
    /// </summary>
    private static double[] ColumnWidths(int count, IReadOnlyList<double>? weights)
    {
        // Missing, zero or negative weights count as 1; weights [3, 1] give 383.46 and 127.82 pt,
        // always summing to ContentWidth.
        double[] w = Enumerable.Range(0, count)
            .Select(i => weights is not null && i < weights.Count && weights[i] > 0 ? weights[i] : 1)
            .ToArray();
        double total = w.Sum();
        return w.Select(wi => wi / total * ContentWidth).ToArray();
    }

    private void EnsureRoom(double height)
    {
        // Only breaks the page; a block taller than the whole content area is still drawn past the
        // bottom margin.
        if (_y + height > PageHeight - MarginBottom)
        {
            NewPage();
        }
    }

    private void NewPage()
    {
        // _page stays the same builder as the last entry of _pages, so drawing always lands on the
        // newest page.
        _page = new StringBuilder();
        _pages.Add(_page);
        _y = MarginTop;
    }

    public void Save(string path)
    {
        // Footers are added here, after all layout, because the page total is known only now.
        for (int i = 0; i < _pages.Count; i++)
        {
            StringBuilder content = _pages[i];
            double footerY = PageHeight - 30;
            string pageOf = string.Format(CultureInfo.CurrentCulture, Properties.Resources.Report_Pdf_Page, i + 1, _pages.Count);
            // Divider rule then the muted footer: document title + page number on the
            // left, the footer text on the right.
            content.Append(Ink.Rule.Stroke()).Append(Line(MarginX, footerY - 11, PageWidth - MarginX, footerY - 11)).Append('\n');
            // DrawText writes into _page, so it is pointed at each page in turn; afterwards it
            // holds the last page.
            _page = content;
            // The title gets 60 % of the width and the right-hand text 35 %, leaving a gap between
            // them.
            DrawText(Fit(_title, 7.5, ContentWidth * 0.6) + "  ·  " + pageOf, MarginX, footerY, 7.5, bold: false, Ink.Muted);
            string right = Fit(_footerRight, 7.5, ContentWidth * 0.35);
            DrawText(right, PageWidth - MarginX - _font.Width(right, 7.5), footerY, 7.5, bold: false, Ink.Muted);
        }

        var writer = new PdfObjectWriter();
        // Reserving first makes the catalog object 1 and lets every page name its parent before
        // the page tree's Kids list exists.
        int catalog = writer.Reserve(); // filled in below; object 1
        int pages = writer.Reserve();   // filled in below; the page tree

        // The font is written only after every DrawText, footers included, because Encode records
        // the glyphs the subset and width table must cover.
        int fontObject = _font.Write(writer);
        var pageIds = new List<int>();
        foreach (StringBuilder page in _pages)
        {
            // ASCII is enough: Encode emits hex or escaped literals and N uses invariant digits,
            // so page content holds no other bytes.
            int content = writer.AddStream(Encoding.ASCII.GetBytes(page.ToString()), string.Empty);
            int pageObject = writer.Add($"<< /Type /Page /Parent {pages} 0 R " +
                $"/MediaBox [0 0 {N(PageWidth)} {N(PageHeight)}] /Resources << /Font << /F1 {fontObject} 0 R >> >> " +
                $"/Contents {content} 0 R >>");
            pageIds.Add(pageObject);
        }
        writer.Set(pages, $"<< /Type /Pages /Kids [{string.Join(" ", pageIds.Select(id => $"{id} 0 R"))}] /Count {pageIds.Count} >>");
        writer.Set(catalog, $"<< /Type /Catalog /Pages {pages} 0 R >>");
        // CreationDate is local time with no zone offset.
        int info = writer.Add($"<< /Title {PdfObjectWriter.TextString(_title)} /Producer {PdfObjectWriter.TextString(_footerRight)} " +
            $"/CreationDate (D:{DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)}) >>");

        File.WriteAllBytes(path, writer.Finish(catalog, info));
    }

    private void DrawText(string text, double x, double baselineFromTop, double size, bool bold, Ink ink)
    {
        if (text.Length == 0)
        {
            return;
        }
        _page.Append("BT ").Append(ink.Fill()).Append(' ');
        // Bold is synthesised with a stroke so headings stand out regardless of which
        // single font file (regular weight) is embedded.
        if (bold)
        {
            // Render mode 2 fills and strokes the outlines; a line width of 3.5 % of the size
            // (0.42 pt at 12 pt) thickens them, and mode 0 is restored before ET.
            _page.Append(ink.Stroke()).Append(" 2 Tr ").Append(N(size * 0.035)).Append(" w ");
        }
        // Td is relative to the start of each BT block, so it places the text at absolute page
        // coordinates.
        _page.Append($"/F1 {N(size)} Tf {N(x)} {N(PageHeight - baselineFromTop)} Td {_font.Encode(text)} Tj");
        if (bold)
        {
            _page.Append(" 0 Tr");
        }
        _page.Append(" ET\n");
    }

    /// <summary>
    /// Converts a top-down box to PDF's bottom-left origin: the lower edge is PageHeight − top −
    /// height.
    /// </summary>
    private static string Rect(double x, double yFromTop, double width, double height)
        => $"{N(x)} {N(PageHeight - yFromTop - height)} {N(width)} {N(height)} re";

    private static string Line(double x1, double y1FromTop, double x2, double y2FromTop)
        => $"0.5 w {N(x1)} {N(PageHeight - y1FromTop)} m {N(x2)} {N(PageHeight - y2FromTop)} l S";

    /// <summary>
    /// At most two decimals with invariant digits, so cultures using a decimal comma cannot corrupt
    /// the operators.
    /// </summary>
    private static string N(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);

    // --- Text measurement and wrapping ---------------------------------------------

    private List<string> Wrap(string text, double size, double width)
    {
        var lines = new List<string>();
        // Each newline starts a paragraph, and an empty paragraph yields one empty line so blank
        // lines keep their spacing.
        foreach (string paragraph in Clean(text).Split('\n'))
        {
            var line = new StringBuilder();
            foreach (string word in paragraph.Split(' '))
            {
                string candidate = line.Length == 0 ? word : line + " " + word;
                // The first word is always placed, even when it alone is too wide; the loop below
                // splits it.
                if (line.Length > 0 && _font.Width(candidate, size) > width)
                {
                    lines.Add(line.ToString());
                    line.Clear().Append(word);
                }
                else
                {
                    line.Clear().Append(candidate);
                }

                // Break inside a single word that is itself wider than the column.
                while (_font.Width(line.ToString(), size) > width && line.Length > 1)
                {
                    string word_ = line.ToString();
                    int fit = word_.Length - 1;
                    while (fit > 1 && _font.Width(word_[..fit], size) > width)
                    {
                        fit--;
                    }
                    lines.Add(word_[..fit]);
                    line.Clear().Append(word_[fit..]);
                }
            }
            lines.Add(line.ToString());
        }
        return lines;
    }

    /// <summary>Shortens a string to fit a width, appending an ellipsis when it is cut.</summary>
    private string Fit(string text, double size, double width)
    {
        string value = Clean(text).Replace('\n', ' ');
        if (_font.Width(value, size) <= width)
        {
            return value;
        }
        string ellipsis = _font.Ellipsis;
        int end = value.Length;
        // Can shrink to nothing, returning only the ellipsis when not even one character fits.
        while (end > 0 && _font.Width(value[..end] + ellipsis, size) > width)
        {
            end--;
        }
        return value[..end] + ellipsis;
    }

    /// <summary>Replaces control characters that have no glyph (tabs, etc.) with spaces.</summary>
    private static string Clean(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }
        var sb = new StringBuilder(text.Length);
        // CRLF is folded first; a lone CR, tab or other control character becomes a space, and LF
        // survives for Wrap.
        foreach (char c in text.Replace("\r\n", "\n"))
        {
            sb.Append(c == '\n' || !char.IsControl(c) ? c : ' ');
        }
        return sb.ToString();
    }

    /// <summary>An RGB colour rendered as PDF colour operators.</summary>
    private readonly struct Ink
    {
        /// <summary>
        /// Components are 0–1; N rounds them to two decimals, so 97/255 is written as 0.38.
        /// </summary>
        private readonly double _r, _g, _b;
        private Ink(double r, double g, double b) => (_r, _g, _b) = (r, g, b);
        public static Ink Text { get; } = new(0.106, 0.106, 0.106);
        public static Ink Muted { get; } = new(97 / 255.0, 97 / 255.0, 97 / 255.0);
        public static Ink Accent { get; } = new(0, 120 / 255.0, 212 / 255.0);
        public static Ink Rule { get; } = new(225 / 255.0, 225 / 255.0, 225 / 255.0);
        public static Ink HeaderFill { get; } = new(242 / 255.0, 242 / 255.0, 242 / 255.0);
        public string Fill() => $"{N(_r)} {N(_g)} {N(_b)} rg ";
        public string Stroke() => $"{N(_r)} {N(_g)} {N(_b)} RG ";
    }
}
