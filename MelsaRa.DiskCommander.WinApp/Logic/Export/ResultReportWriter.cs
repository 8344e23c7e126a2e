using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.DiskCommander.WinApp.Logic.Duplicates;
using MelsaRa.DiskCommander.WinApp.Properties;
using MelsaRa.DiskCommander.WinApp.ViewModels;

namespace MelsaRa.DiskCommander.WinApp.Logic.Export;

/// <summary>
/// Writes the result of the open transient task as a <see cref="ResultReport"/> to an HTML or a PDF file,
/// so the findings can be archived, attached, or printed without re-running the task.
/// </summary>
/// <remarks>
/// It reports what is on screen: where the data came from, the scope and terms behind it, and the
/// result grid.
/// </remarks>
public static class ResultReportWriter
{
    /// <summary>
    /// Most rows a report keeps; HTML rows beyond it make the page slow to load.
    /// </summary>
    public const int HtmlRowLimit = 50_000;

    /// <summary>PDF rows are laid out cell by cell - keep it much smaller (5,000).</summary>
    public const int PdfRowLimit = 5_000;

    /// <summary>How many non-empty values per column decide whether the column holds numbers.</summary>
    private const int PdfTableSampleRows = 40;

    /// <summary>How many rows are measured to weigh the PDF columns.</summary>
    private const int PdfWeightSampleRows = 300;

    private const double MinimumColumnWeightChars = 6;

    private const double MaximumColumnWeightChars = 48;

    private const string ReportCss =
        "\r\n" +
        "body { font-family: 'Segoe UI', system-ui, -apple-system, Arial, sans-serif; font-size: 14px; color: #1b1b1b; background: #fff; margin: 0; padding: 32px 40px; line-height: 1.45; }\r\n" +
        "header h1 { font-size: 24px; font-weight: 600; margin: 0 0 4px; }\r\n" +
        ".meta { color: #666; margin: 0 0 24px; }\r\n" +
        "section { margin-bottom: 28px; }\r\n" +
        "h2 { font-size: 20px; font-weight: 600; margin: 0 0 14px; }\r\n" +
        "h3 { font-size: 15px; font-weight: 600; margin: 0 0 10px; }\r\n" +
        ".pair { display: flex; align-items: stretch; gap: 12px; }\r\n" +
        ".snap { border: 1px solid #e1e1e1; border-radius: 8px; padding: 10px 14px; min-width: 220px; }\r\n" +
        ".snap .role { font-size: 11px; font-weight: 700; letter-spacing: .05em; text-transform: uppercase; color: #0067c0; margin-bottom: 2px; }\r\n" +
        ".snap .name { font-weight: 600; }\r\n" +
        ".snap .date { color: #666; font-size: 13px; }\r\n" +
        ".arrow { display: flex; align-items: center; color: #999; font-size: 18px; }\r\n" +
        ".stats { display: flex; gap: 12px; flex-wrap: wrap; }\r\n" +
        ".stat { border: 1px solid #e1e1e1; border-radius: 8px; padding: 12px 16px; min-width: 180px; }\r\n" +
        ".stat .v { font-size: 22px; font-weight: 600; font-variant-numeric: tabular-nums; }\r\n" +
        ".stat .sign { font-size: 15px; font-weight: 700; margin-right: 2px; }\r\n" +
        ".stat.add .sign { color: #0f7b0f; } .stat.del .sign { color: #c42b1c; } .stat.mod .sign { color: #9d5d00; }\r\n" +
        ".stat .l { color: #666; font-size: 12.5px; }\r\n" +
        "table { border-collapse: collapse; width: 100%; font-size: 13px; }\r\n" +
        "table.growth td { padding: 6px 0; border-bottom: 1px solid #ececec; }\r\n" +
        "table.changes th { text-align: left; font-weight: 600; color: #666; font-size: 12px; padding: 8px 10px; border-bottom: 1px solid #e1e1e1; background: #fafafa; position: sticky; top: 0; }\r\n" +
        "table.changes td { padding: 6px 10px; border-bottom: 1px solid #ececec; vertical-align: top; }\r\n" +
        "td.num { text-align: right; font-variant-numeric: tabular-nums; white-space: nowrap; }\r\n" +
        "td.path { color: #666; font-size: 12px; word-break: break-all; }\r\n" +
        "td.st { font-weight: 600; white-space: nowrap; }\r\n" +
        "tr.add td.st { color: #0f7b0f; } tr.del td.st { color: #c42b1c; } tr.mod td.st { color: #9d5d00; } tr.same td.st { color: #888; }\r\n" +
        ".up { color: #0f7b0f; font-weight: 600; }\r\n" +
        ".note { background: #eef5fc; border: 1px solid #bcd8f0; border-radius: 8px; padding: 10px 14px; color: #1b1b1b; }\r\n" +
        "@media print { body { padding: 0; } table.changes th { position: static; } }\r\n";

    /// <summary>
    /// Builds a <see cref="ResultReport"/> from a displayed grid: its columns supply the headers and,
    /// through <see cref="DataGridCsvExporter.GetCellDisplayText"/>, the cells, so an exported file shows
    /// exactly what the grid shows - whatever its generator made of row objects. Used for results that
    /// display through a <see cref="DataGrid"/>.
    /// </summary>
    public static ResultReport BuildFrom(
        DataGrid grid,
        string title,
        string summary,
        string location,
        IReadOnlyList<string> parameters,
        DateTimeOffset? finished)
    {
        // The cell text, number formats and dates follow the user's current culture, the same
        // culture the grid shows, so the file matches the screen.
        CultureInfo culture = CultureInfo.CurrentCulture;

        // The visible grid columns are the report columns, in their display order.
        List<DataGridColumn> columns = grid.Columns
            .Where(c => c.Visibility == Visibility.Visible)
            .OrderBy(c => c.DisplayIndex)
            .ToList();

        // Drop null rows and the placeholder row the grid appends for adding new items.
        var rows = new List<object>();
        foreach (object item in grid.Items)
        {
            // Items can include CollectionView.NewItemPlaceholder when the grid allows adding
            // rows. It is not a data item and would export as a blank or garbled row.
            if (item != null && !ReferenceEquals(item, CollectionView.NewItemPlaceholder))
            {
                rows.Add(item);
            }
        }

        var cells = new List<IReadOnlyList<string>>();
        // All rows are counted for TotalRowCount, but only the first HtmlRowLimit rows are
        // formatted into cells, so the truncation note can report how many rows were left out
        // without paying to format them.
        foreach (object item in rows.Take(HtmlRowLimit))
        {
            cells.Add(columns.Select(c => DataGridCsvExporter.GetCellDisplayText(item, c, culture)).ToList());
        }

        return new ResultReport
        {
            Title = title,
            Summary = summary,
            Location = location,
            Parameters = parameters,
            Finished = finished,
            Columns = columns.Select(DataGridCsvExporter.GetColumnHeaderText).ToList(),
            Rows = cells,
            TotalRowCount = rows.Count,
            NumericColumns = ColumnsThatHoldNumbers(cells, columns.Count),
        };
    }

    /// <summary>
    /// Builds a <see cref="ResultReport"/> from the duplicate grouping - the one result with a fixed,
    /// wizard-built layout: one row per group member, led by its group's 1-based position, with the keep /
    /// remove marks. Pass <paramref name="only"/> (the currently shown, filtered grid items) to report
    /// only the groups that hold a shown file; <see langword="null"/> reports every group.
    /// </summary>
    public static ResultReport BuildFromDuplicates(
        IReadOnlyList<DuplicateGroupVM> groups,
        ISet<FileObject>? only,
        string title,
        string summary,
        string location,
        IReadOnlyList<string> parameters,
        DateTimeOffset? finished)
    {
        CultureInfo culture = CultureInfo.CurrentCulture;
        string yes = Resources.CsvExport_Yes;
        var cells = new List<IReadOnlyList<string>>();
        int totalRowCount = 0;
        // groupIndex counts every group, including ones that are filtered out, so the Group column
        // keeps the group's position in the full list; numbers can skip, for example 1, 4, 7.
        for (int groupIndex = 0; groupIndex < groups.Count; groupIndex++)
        {
            DuplicateGroupVM group = groups[groupIndex];
            // A group is filtered as a whole: if any one of its files is shown, every member of
            // that group is reported. This keeps a group from appearing with only some of its
            // copies.
            if (only != null && !group.Files.Any(file => only.Contains(file.FileObject)))
            {
                continue;
            }

            foreach (DuplicateFileVM file in group.Files)
            {
                // The total is counted for every member even after the row cap is reached, so the
                // truncation note states the real size.
                totalRowCount++;
                if (cells.Count < HtmlRowLimit)
                {
                    FileObject info = file.FileObject;
                    cells.Add(new[]
                    {
                        (groupIndex + 1).ToString("N0", culture),
                        info.Name ?? string.Empty,
                        info.OriginalPath ?? string.Empty,
                        DuplicatesWizardVM.FormatBytesText(info.Size),
                        info.ModifiedDate == default ? string.Empty : info.ModifiedDate.ToString("g", culture),
                        file.IsKept ? yes : string.Empty,
                        file.IsMarkedForRemoval ? yes : string.Empty,
                        // Why the row isn't considered for removal - eligibility, not whether it's
                        // scheduled (that's the mark column); blank for a removable copy.
                        OwnedLocations.Label(file.OwnedLocation),
                        // The reason behind keeping the row.
                        file.KeepReason,
                    });
                }
            }
        }

        return new ResultReport
        {
            Title = title,
            Summary = summary,
            Location = location,
            Parameters = parameters,
            Finished = finished,
            Columns = new[]
            {
                Resources.CsvExport_Duplicates_Group,
                Resources.NameHeader,
                Resources.OriginalPathHeader,
                Resources.SizeHeader,
                Resources.ModifiedHeader,
                Resources.CsvExport_Duplicates_Keep,
                Resources.CsvExport_Duplicates_MarkedForRemoval,
                Resources.CsvExport_Duplicates_NotSuggestedBecause,
                Resources.Dup_Report_KeepReason,
            },
            Rows = cells,
            TotalRowCount = totalRowCount,
            NumericColumns = new[] { true, false, false, true, false, false, false, false, false },
        };
    }

    /// <summary>
    /// Which columns hold numbers, so the PDF right-aligns them: a column of at least one sampled value
    /// where every sampled non-empty value starts with a digit - the only cheap way to recognise the
    /// formatted sizes, counts, and dates here.
    /// </summary>
    private static List<bool> ColumnsThatHoldNumbers(List<IReadOnlyList<string>> rows, int columnCount)
    {
        var numeric = new List<bool>();
        for (int column = 0; column < columnCount; column++)
        {
            int values = 0;
            int digits = 0;
            foreach (IReadOnlyList<string> row in rows)
            {
                if (column < row.Count && !string.IsNullOrWhiteSpace(row[column]))
                {
                    values++;
                    // The IsNullOrWhiteSpace check above guarantees at least one non-space
                    // character, so after trimming, index 0 always exists.
                    if (char.IsDigit(row[column].TrimStart()[0]))
                    {
                        digits++;
                    }

                    // Only non-empty values count toward the sample, so blank cells never end the
                    // scan early. A column with no values at all ends with values == 0 and is
                    // treated as text.
                    if (values == PdfTableSampleRows)
                    {
                        break;
                    }
                }
            }

            // A single non-digit value among the sampled ones is enough to make the whole column
            // text, so the column is right-aligned only when it is uniformly numeric-looking.
            numeric.Add(values > 0 && digits == values);
        }

        return numeric;
    }

    /// <summary>Renders the report as one self-contained HTML page (inline CSS, no external assets) and
    /// writes it as UTF-8 without a byte-order mark.</summary>
    public static void WriteHtml(string filePath, ResultReport report)
    {
        CultureInfo culture = CultureInfo.CurrentCulture;
        var html = new StringBuilder();

        // The language attribute takes the two-letter code of the culture used to format the dates
        // and numbers in the page.
        html.Append("<!doctype html>\n<html lang=\"").Append(culture.TwoLetterISOLanguageName).Append("\">\n<head>\n")
            .Append("<meta charset=\"utf-8\">\n<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n")
            .Append("<title>").Append(Encode(report.Title)).Append("</title>\n")
            .Append("<style>\n").Append(ReportCss).Append("\n</style>\n</head>\n<body>\n");

        html.Append("<header>\n<h1>").Append(Encode(report.Title)).Append("</h1>\n")
            .Append("<p class=\"meta\">").Append(Encode(string.Format(culture,
                Resources.SnapshotsReport_Generated,
                SharedGlobals.ApplicationNameFull,
                DateTime.Now.ToString("g", culture)))).Append("</p>\n</header>\n");

        html.Append("<section class=\"pair\">\n<div class=\"snap\">\n")
            .Append("<div class=\"role\">").Append(Encode(Resources.Report_Scope)).Append("</div>\n")
            .Append("<div class=\"name\">").Append(Encode(report.Location)).Append("</div>\n");
        if (report.Finished is { } finished)
        {
            html.Append("<div class=\"date\">").Append(Encode(finished.LocalDateTime.ToString("g", culture))).Append("</div>\n");
        }

        html.Append("</div>\n");
        if (report.Parameters.Count > 0)
        {
            html.Append("<div class=\"snap\">\n<div class=\"role\">").Append(Encode(Resources.Report_Terms)).Append("</div>\n");
            foreach (string term in report.Parameters)
            {
                html.Append("<div class=\"date\">").Append(Encode(term)).Append("</div>\n");
            }

            html.Append("</div>\n");
        }

        html.Append("</section>\n");
        // The summary heading is left out entirely when it is empty, rather than writing an empty
        // h2.
        if (report.Summary.Length > 0)
        {
            html.Append("<section>\n<h2>").Append(Encode(report.Summary)).Append("</h2>\n</section>\n");
        }

        if (report.Rows.Count > 0)
        {
            html.Append("<section>\n<table class=\"changes\">\n<thead>\n<tr>");
            for (int i = 0; i < report.Columns.Count; i++)
            {
                // IsNumeric checks the index against the list's bounds, so a NumericColumns list
                // shorter than Columns simply leaves the extra columns left-aligned.
                html.Append("<th").Append(IsNumeric(report, i) ? " class=\"num\"" : string.Empty)
                    .Append('>').Append(Encode(report.Columns[i])).Append("</th>");
            }

            html.Append("</tr>\n</thead>\n<tbody>\n");

            foreach (IReadOnlyList<string> row in report.Rows)
            {
                html.Append("<tr>");
                for (int i = 0; i < row.Count; i++)
                {
                    html.Append("<td").Append(IsNumeric(report, i) ? " class=\"num\"" : string.Empty)
                        .Append('>').Append(Encode(row[i])).Append("</td>");
                }

                html.Append("</tr>\n");
            }

            html.Append("</tbody>\n</table>\n</section>\n");
            // The note goes after the table; in the HTML the cap is HtmlRowLimit, set when the
            // report was built.
            if (report.TotalRowCount > report.Rows.Count)
            {
                html.Append("<p class=\"note\">").Append(Encode(string.Format(
                    culture,
                    Resources.Report_Truncated,
                    report.Rows.Count.ToString("N0", culture),
                    report.TotalRowCount.ToString("N0", culture)))).Append("</p>\n");
            }
        }

        html.Append("</body>\n</html>\n");
        // The page declares its charset as utf-8 in a meta tag, so no byte-order mark is needed.
        File.WriteAllText(filePath, html.ToString(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
    }

    /// <summary>Renders the report as a paginated PDF document.</summary>
    public static void WritePdf(string filePath, ResultReport report)
    {
        CultureInfo culture = CultureInfo.CurrentCulture;
        var pdf = new PdfReportDocument(report.Title, SharedGlobals.ApplicationNameFull);
        pdf.Title(report.Title);
        pdf.Text(string.Format(culture, Resources.SnapshotsReport_Generated, SharedGlobals.ApplicationNameFull,
            DateTime.Now.ToString("g", culture)), muted: true, size: 9.5);
        pdf.Space(8);

        var facts = new List<(string Label, string Value)> { (Resources.Report_Scope, report.Location) };
        // The finish time is listed only when it is known. Each search term gets its own labelled
        // row.
        if (report.Finished is { } finished)
        {
            facts.Add((Resources.Report_Facts_Finished, finished.LocalDateTime.ToString("g", culture)));
        }

        foreach (string term in report.Parameters)
        {
            facts.Add((Resources.Report_Terms, term));
        }

        pdf.Facts(facts);
        if (report.Summary.Length > 0)
        {
            pdf.Space(6);
            pdf.Text(report.Summary, muted: false, size: 11);
        }

        if (report.Rows.Count > 0)
        {
            // The PDF keeps fewer rows than the report holds. The truncation note is therefore
            // computed against this shorter list, not against report.Rows, so a 20,000-row report
            // reads as 5,000 of the full total rather than as complete.
            List<IReadOnlyList<string>> rows = report.Rows.Take(PdfRowLimit).ToList();
            string? truncatedLine = report.TotalRowCount > rows.Count
                ? string.Format(culture, Resources.Report_Truncated,
                    rows.Count.ToString("N0", culture), report.TotalRowCount.ToString("N0", culture))
                : null;
            pdf.Space(8);
            // The note is written both before and after the table, because a cut-off table can run
            // over many pages and a reader may only see one end of it.
            if (truncatedLine != null)
            {
                pdf.Text(truncatedLine, muted: true, size: 9.5);
                pdf.Space(4);
            }

            // The column weights are measured on the same rows that get printed, so rows the PDF
            // drops do not widen any column.
            pdf.Table(report.Columns, rows, report.NumericColumns, ColumnWeights(report.Columns, rows), showHeader: true);
            if (truncatedLine != null)
            {
                pdf.Text(truncatedLine, muted: true, size: 9.5);
            }
        }

        pdf.Save(filePath);
    }

    /// <summary>
    /// Relative column weights for the PDF table: each column's width follows the typical length of its
    /// sampled values (the 80th-percentile length, so one long outlier can't hog the page), but is at least
    /// its longest header word, and is clamped so a short column doesn't become a sliver and a long,
    /// path-like one doesn't swallow the page.
    /// </summary>
    internal static List<double> ColumnWeights(IReadOnlyList<string> columns, IReadOnlyList<IReadOnlyList<string>> rows)
    {
        var weights = new List<double>();
        for (int column = 0; column < columns.Count; column++)
        {
            List<int> lengths = rows.Take(PdfWeightSampleRows)
                .Select(row => column < row.Count ? row[column].Length : 0).OrderBy(length => length).ToList();
            // lengths is sorted ascending and the index is truncated, so it always stays inside
            // the list: with 300 rows it reads the value at 240, with 1 row at 0, with 4 rows at 3
            // (the longest). The 80th percentile lets a single long outlier widen the column only
            // when the sample is very small.
            double typical = lengths.Count > 0 ? lengths[(int)(lengths.Count * 0.8)] : 0;

            // Headers must not break in the middle of a word.
            double longestHeadWord = columns[column].Split(' ').Max(word => word.Length) + 2;
            // The weights are measured in characters and are relative to one another. Taking the
            // larger of the value length and the header length, and then clamping it to 6..48,
            // means a 120-character path weighs 48 and a 1-digit count still weighs 6.
            weights.Add(Math.Clamp(Math.Max(typical, longestHeadWord), MinimumColumnWeightChars, MaximumColumnWeightChars));
        }

        return weights;
    }

    private static bool IsNumeric(ResultReport report, int column)
        => column < report.NumericColumns.Count && report.NumericColumns[column];

    /// <summary>
    /// Every piece of text is HTML-encoded, including titles, terms and cells, so file names
    /// containing &lt; or &amp; render as text. A null value becomes an empty string.
    /// </summary>
    private static string Encode(string? value) => WebUtility.HtmlEncode(value ?? string.Empty);
}
