/*
 * Exports a snapshot comparison as a CSV file or as one self-contained HTML page. The CSV gets a
 * header row from resource texts and then one row for every item, with no cap. The HTML is built
 * in a single StringBuilder in a fixed order: the head with the embedded style sheet, the
 * generated line, the two snapshot cards, the headline figures, the growth table, and the changes
 * table. The page is written to disk in one call at the end. Every text taken from the report or
 * from resources passes through Encode before it enters markup, while CSS class names and sign
 * characters are fixed literals appended as they are.
 */
using System.IO;
using System.Globalization;
using System.Net;
using System.Text;
using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.DiskCommander.WinApp.Properties;
using MelsaRa.DiskCommander.WinApp.ViewModels;

namespace MelsaRa.DiskCommander.WinApp.Logic.Export;

/// <summary>
/// Writes the snapshot comparison out: a CSV of every row and a print-ready HTML page — the
/// snapshot pair, the headline numbers, the folders that grew, and the changes table.
/// </summary>
public static class SnapshotComparisonReportWriter
{
    /// <summary>The most changed rows the HTML report carries; the CSV has them all.</summary>
    public const int HtmlRowLimit = 50000;

    /// <summary>The style sheet of the HTML report.</summary>
    internal const string ReportStylesheet =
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
    /// WriteHtml embeds the sheet through this private alias, so editing ReportStylesheet changes
    /// every generated page.
    /// </summary>
    private const string Stylesheet = ReportStylesheet;

    /// <param name="filePath">Where to write the CSV.</param>
    /// <param name="report">What to write.</param>
    public static void WriteCsv(string filePath, SnapshotComparisonReport report)
    {
        // The using declaration disposes the writer when the method returns, which happens after
        // the last row.
        var culture = CultureInfo.CurrentCulture;
        using CsvWriter csv = new(filePath, culture);

        // The column order here must match the value row below and the headings array in
        // WriteHtml, or the columns drift apart.
        csv.WriteRow(new[]
        {
            Resources.Comparison_StatusHeader,
            Resources.NameHeader,
            Resources.DirectoryHeader,
            Resources.Comparison_SizeAnalysis1,
            Resources.Comparison_SizeAnalysis2,
            Resources.Comparison_SizeDifference
        });

        // Unlike the HTML page, the CSV writes every item, with no HtmlRowLimit.
        foreach (ComparisonItemVM item in report.Items)
        {
            // The sizes go in as raw numbers rather than formatted texts. The directory column
            // comes from item.Path, so "C:\Data\a.txt" yields "C:\Data". A root such as "C:\"
            // makes GetDirectoryName return null, which becomes an empty cell.
            csv.WriteValueRow(new object?[]
            {
                item.ChangeStatusText,
                item.Name,
                Path.GetDirectoryName(item.Path) ?? string.Empty,
                item.SizeAnalysis1,
                item.SizeAnalysis2,
                item.SizeDifference,
            });
        }
    }

    /// <summary>
    /// Writes the comparison as a single print-ready HTML page: the snapshot pair, the headline
    /// numbers, the folders that grew, and the changes.
    /// </summary>
    public static void WriteHtml(string filePath, SnapshotComparisonReport report)
    {
        var culture = CultureInfo.CurrentCulture;
        var stats = report.Statistics;

        var html = new StringBuilder();
        // The lang attribute is the two-letter ISO name of the current culture, for example "de"
        // under de-DE.
        html.Append("<!doctype html>\n<html lang=\"").Append(culture.TwoLetterISOLanguageName).Append("\">\n<head>\n");
        html.Append("<meta charset=\"utf-8\">\n<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n");
        // The title joins the heading and the newer snapshot's name, so saved pages can be told
        // apart by their tab text.
        html.Append("<title>").Append(Encode(Resources.SnapshotsReport_Heading)).Append(" — ").Append(Encode(report.NewerName)).Append("</title>\n");
        html.Append("<style>\n").Append(Stylesheet).Append("\n</style>\n</head>\n<body>\n");

        html.Append("<header>\n<h1>").Append(Encode(Resources.SnapshotsReport_Heading)).Append("</h1>\n");
        // The generated line formats the resource with the application name and the current local
        // time in the culture's "g" pattern (short date and short time). The whole result is
        // encoded once.
        html.Append("<p class=\"meta\">").Append(Encode(string.Format(
            culture,
            Resources.SnapshotsReport_Generated,
            SharedGlobals.ApplicationNameFull,
            DateTime.Now.ToString("g", culture)))).Append("</p>\n</header>\n");

        // The pair compared.
        html.Append("<section class=\"pair\">\n");
        // The older card comes first, then the arrow, then the newer card. The .pair flex row lays
        // them out left to right.
        AppendSnapshotCard(html, Resources.SnapshotsReport_Older, report.OlderName, report.OlderDate, culture);
        html.Append("<div class=\"arrow\">→</div>\n");
        AppendSnapshotCard(html, Resources.SnapshotsReport_Newer, report.NewerName, report.NewerDate, culture);
        html.Append("</section>\n");

        // The headline numbers.
        html.Append("<section>\n");
        // The section heading reuses the headline text built by SnapshotsVM from the newer name
        // and the statistics.
        html.Append("<h2>").Append(Encode(SnapshotsVM.BuildHeadline(report.NewerName, stats))).Append("</h2>\n");
        html.Append("<div class=\"stats\">\n");
        // The cls values "add", "del" and "mod" select the sign colours defined under .stat in the
        // style sheet. The count goes in the big number, and the byte amount goes into the label
        // text.
        AppendStat(html, "add", "+", stats.AddedFiles, string.Format(culture, Resources.SnapshotsWizard_Stat_Added, SnapshotsVM.FormatSignedBytes(stats.AddedBytes)), culture);
        // DeletedBytes is negated before formatting, so the deleted figure is passed as a negative
        // amount. ModifiedDelta below is passed as it stands.
        AppendStat(html, "del", "−", stats.DeletedFiles, string.Format(culture, Resources.SnapshotsWizard_Stat_Deleted, SnapshotsVM.FormatSignedBytes(-stats.DeletedBytes)), culture);
        AppendStat(html, "mod", "±", stats.ModifiedFiles, string.Format(culture, Resources.SnapshotsWizard_Stat_Modified, SnapshotsVM.FormatSignedBytes(stats.ModifiedDelta)), culture);
        html.Append("</div>\n</section>\n");

        // The folders that grew.
        if (stats.TopGrowingFolders.Count > 0)
        {
            html.Append("<section>\n");
            html.Append("<h3>").Append(Encode(Resources.SnapshotsWizard_Growth_Title)).Append("</h3>\n");
            html.Append("<table class=\"growth\">\n");
            // Each growing folder becomes one row, with its path on the left and its delta in a
            // right-aligned cell styled by .up.
            foreach (ComparisonFolderGrowth folder in stats.TopGrowingFolders)
            {
                html.Append("<tr><td>").Append(Encode(folder.Path)).Append("</td><td class=\"num up\">")
                    .Append(Encode(SnapshotsVM.FormatSignedBytes(folder.Delta))).Append("</td></tr>\n");
            }
            html.Append("</table>\n</section>\n");
        }

        // The changes.
        html.Append("<section>\n");
        html.Append("<h3>").Append(Encode(report.ScopeText)).Append("</h3>\n");
        // The note appears only when there are more items than the limit. With 60000 items under
        // en-US, it receives "50,000" and "60,000".
        if (report.Items.Count > HtmlRowLimit)
        {
            html.Append("<p class=\"note\">").Append(Encode(string.Format(
                culture,
                Resources.SnapshotsReport_Truncated,
                HtmlRowLimit.ToString("N0", culture),
                report.Items.Count.ToString("N0", culture)))).Append("</p>\n");
        }

        html.Append("<table class=\"changes\">\n<thead><tr>");
        foreach (string heading in new[]
        {
            Resources.Comparison_StatusHeader, Resources.NameHeader, Resources.DirectoryHeader,
            Resources.Comparison_SizeAnalysis1, Resources.Comparison_SizeAnalysis2, Resources.Comparison_SizeDifference
        })
        {
            html.Append("<th>").Append(Encode(heading)).Append("</th>");
        }
        html.Append("</tr></thead>\n<tbody>\n");

        // The comparison uses the value before the increment. Items with counts 0 through 49999
        // are written, and the 50001st item sees 50000 and stops the loop.
        int written = 0;
        foreach (ComparisonItemVM item in report.Items)
        {
            if (written++ >= HtmlRowLimit)
            {
                break;
            }

            // Any status other than Added, Deleted or Modified falls to "same", which the style
            // sheet greys out.
            string rowClass = item.ChangeStatus switch
            {
                ComparisonItemVM.ChangeType.Added => "add",
                ComparisonItemVM.ChangeType.Deleted => "del",
                ComparisonItemVM.ChangeType.Modified => "mod",
                _ => "same"
            };

            // An Added item shows a dash in the first snapshot's size cell, and a Deleted item
            // shows a dash in the second. A difference of exactly zero leaves the last cell empty
            // instead of printing a signed zero.
            html.Append("<tr class=\"").Append(rowClass).Append("\"><td class=\"st\">")
                .Append(Encode(item.ChangeStatusText)).Append("</td><td>")
                .Append(Encode(item.Name)).Append("</td><td class=\"path\">")
                .Append(Encode(Path.GetDirectoryName(item.Path) ?? string.Empty)).Append("</td><td class=\"num\">")
                .Append(SizeCell(item.SizeAnalysis1, absent: item.ChangeStatus == ComparisonItemVM.ChangeType.Added)).Append("</td><td class=\"num\">")
                .Append(SizeCell(item.SizeAnalysis2, absent: item.ChangeStatus == ComparisonItemVM.ChangeType.Deleted)).Append("</td><td class=\"num\">")
                .Append(item.SizeDifference == 0 ? string.Empty : Encode(SnapshotsVM.FormatSignedBytes(item.SizeDifference))).Append("</td></tr>\n");
        }

        html.Append("</tbody>\n</table>\n</section>\n");
        html.Append("</body>\n</html>\n");

        // UTF8Encoding(false) writes no byte order mark, and the meta charset tag declares the
        // encoding instead. File.WriteAllText replaces any existing file at the path.
        File.WriteAllText(filePath, html.ToString(), new UTF8Encoding(false));
    }

    /// <summary>Writes one snapshot of the pair: its role, its name and its date.</summary>
    private static void AppendSnapshotCard(StringBuilder html, string role, string name, DateTime? date, CultureInfo culture)
    {
        // A snapshot without a date shows an em dash in place of the formatted "g" date.
        html.Append("<div class=\"snap\"><div class=\"role\">").Append(Encode(role))
            .Append("</div><div class=\"name\">").Append(Encode(name))
            .Append("</div><div class=\"date\">").Append(Encode(date.HasValue ? date.Value.ToString("g", culture) : "—"))
            .Append("</div></div>\n");
    }

    /// <summary>Writes one headline number with its sign and label.</summary>
    private static void AppendStat(StringBuilder html, string cls, string sign, int count, string label, CultureInfo culture)
    {
        // The cls and sign values are appended without encoding, and only the fixed literals
        // passed in from WriteHtml reach them. The count is formatted with group separators, so
        // 12345 becomes "12,345" under en-US.
        html.Append("<div class=\"stat ").Append(cls).Append("\"><div class=\"v\"><span class=\"sign\">").Append(sign).Append("</span>")
            .Append(count.ToString("N0", culture))
            .Append("</div><div class=\"l\">").Append(Encode(label)).Append("</div></div>\n");
    }

    /// <summary>A size cell, or a dash when the file is missing from that snapshot.</summary>
    private static string SizeCell(long size, bool absent)
    {
        // An absent size is reported as a dash, whatever the size value holds.
        if (absent)
        {
            return "—";
        }

        return Encode(DuplicatesWizardVM.FormatBytesText(size));
    }

    /// <summary>
    /// Null is replaced by an empty string before encoding, so missing names or paths give empty
    /// cells. Characters such as &lt;, &gt; and &amp; are escaped so they cannot break the markup.
    /// </summary>
    private static string Encode(string text) => WebUtility.HtmlEncode(text ?? string.Empty);
}
