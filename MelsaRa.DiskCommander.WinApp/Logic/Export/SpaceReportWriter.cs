/*
 * Gathers a scope's size statistics into a SpaceReport and writes it as HTML, PDF or CSV. Build
 * requests four analyses on the scope, then turns their results into a list of facts, a
 * three-figure summary map and up to four ranked tables, keeping only tables that have rows. Write
 * picks a writer by format, and each writer walks the report in the same order: title, facts, map,
 * then tables; HTML and PDF also add a generated-at line. Percentages are shares of a clamped
 * total, and every byte count goes through one formatter that prints "0" for sizes that are zero
 * or negative.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Net;
using MelsaRa.DiskCommander.LibEngine;
using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.DiskCommander.WinApp.Logic.Statistics;
using MelsaRa.Shared.Lib.UI.Converter;

namespace MelsaRa.DiskCommander.WinApp.Logic.Export;

/// <summary>Builds a head + largest-items analysis report for a scope.</summary>
public static class SpaceReportWriter
{
    /// <summary>
    /// Caps each ranked table at 25 rows; the largest-files map figure separately sums only the
    /// first 10 of those.
    /// </summary>
    public const int ListLength = 25;

    public static SpaceReport Build(FileObject place, SpaceReportPasses passes)
    {
        // The four analyses are requested before any of the stats properties below are read, and
        // each property is still null-checked, falling back to an empty list.
        place.ComputeStatisticsNow(FileObject.AnalysisType.LargestFiles,
                                   FileObject.AnalysisType.LargestFolders,
                                   FileObject.AnalysisType.FileTypes,
                                   FileObject.AnalysisType.FileAges);

        // The label used in the title prefers the status-bar display name, then Name, then an
        // empty string.
        var timeScope = string.IsNullOrEmpty(place.GetDisplayNameForStatusBar() )
                      ? place.Name ?? string.Empty
                      : place.GetDisplayNameForStatusBar();
        var culture   = CultureInfo.CurrentCulture;
        // Clamped to at least 1 so that an empty scope of size 0 yields shares of 0 instead of NaN
        // from dividing zero by zero.
        var total     = Math.Max(1L, place.Size);

        // Share of the whole scope: a 250-byte folder in a 1000-byte scope gives 0.25, formatted
        // with one decimal as about 25.0 percent, with symbol placement set by the culture.
        string Share(long size) => ((double) size / total).ToString("P1", culture);

        // The scope row shows the full path when there is one, otherwise the same label used in
        // the title.
        var facts = new List<(string Key, string Value)>
        {
            (Properties.Resources.Report_Scope, place.FullPath.Length > 0 ? place.FullPath : timeScope),
            (Properties.Resources.SizeHeader, Bytes(place.Size)),
            (Properties.Resources.FilesHeader, place.FileCount.ToString("N0", culture)),
            (Properties.Resources.FoldersHeader, place.FolderCount.ToString("N0", culture)),
        };

        // The pass's finish time, converted to local time, wins over the stored AnalysisDate; when
        // both are null the analyzed fact is left out.
        if ((passes.AnalysisFinished?.LocalDateTime ?? place.AnalysisDate) is { } finished)
        {
            facts.Add((Properties.Resources.Report_Facts_Analyzed, finished.ToString("g", culture)));
        }

        // The drive line is added only when the volume or sub-root reports a positive total size,
        // so scopes without drive figures skip it.
        if (place.GetVolumeOrSubRoot is { DriveTotalSize: > 0 } root)
        {
            facts.Add((Properties.Resources.Report_Facts_Drive, string.Format(culture, Properties.Resources.Report_Facts_DriveValue, Bytes(root.DriveUsedSpace), Bytes(root.DriveTotalSize), Bytes(root.DriveAvailableFreeSpace))));
        }

        var topFiles       = (place.LargestFilesStats?.ToList()  ?? [ ]).OrderByDescending(file   => file  .Size)                          .Take(ListLength).ToList();
        // The scope is removed from its own folder ranking by reference and by a case-insensitive
        // path match, so it never appears as a row of itself.
        var topFolders     = (place.LargestFolderStats?.ToList() ?? [ ]).Where(folder => !ReferenceEquals(folder, place) && !string.Equals(folder.FullPath, place.FullPath, StringComparison.OrdinalIgnoreCase))
                                                                          .OrderByDescending(folder => folder.Size)                                         .Take(ListLength).ToList();
        var topTypes       = (place.FileTypeStats?.ToList()      ?? [ ]).OrderByDescending(type   => type  .ExtensionsSize)                .Take(ListLength).ToList();
        // Left unsorted here; AgeRows orders the buckets when building the age table.
        var ageStats       = place.FileAgeStats            ?? [ ];

        // Sums the ten largest files of the already sorted list; with fewer files the note reports
        // the real count through Math.Min, for example 4 files gives a note built from 4.
        var largestTotal   = topFiles.Take(10).Sum(file => file.Size);
        // Old data counts only the two-to-five-years and over-five-years buckets, measured as size
        // on disk.
        var agedTotal      = ageStats.Where(bucket => bucket.Bucket is FileAgeBucket.TwoToFiveYears or FileAgeBucket.OverFiveYears).Sum(bucket => bucket.SizeOnDisk);
        // Three fixed figures: largest files, duplicates (the pass's text, or the not-searched
        // placeholder when no search ran) and old files.
        var map            = new List<ReportFigure> { new(Properties.Resources.TabItem_FileListStats, Bytes(largestTotal), string.Format(culture, Properties.Resources.Map_LargestFiles_Text, Math.Min(10, topFiles.Count)) )
                                                    , new(Properties.Resources.Crumb_Duplicates, passes.Duplicates ?? Properties.Resources.Map_NotSearched, string.Empty)
                                                    , new(Properties.Resources.Map_OldFiles_Title, Bytes(agedTotal), Properties.Resources.Map_OldFiles_Text)
                                                    };

        // Tables are added in the order folders, files, types, ages; Numeric marks right-aligned
        // columns in HTML and is passed to the PDF table, and Weights are relative column widths
        // used only by the PDF writer.
        var tables = new List<ReportTable>();

        tables.Add(new ReportTable
        {
            Heading    = Properties.Resources.TabItem_FolderListStats,
            Columns    = [Properties.Resources.PathHeader, Properties.Resources.SizeHeader, Properties.Resources.Report_Share, Properties.Resources.FilesHeader],
            Numeric    = [false, true, true, true],
            Weights    = [ 5.0, 1.3, 1.0, 1.1],
            Rows       = topFolders.Select(folder => (IReadOnlyList<string>)[folder.FullPath, Bytes(folder.Size), Share(folder.Size), folder.FileCount.ToString("N0", culture) ]).ToList(),
        });

        // Null file names become empty strings so every row has four cells.
        tables.Add(new ReportTable
        {
            Heading    = Properties.Resources.TabItem_FileListStats,
            Columns    = [Properties.Resources.NameHeader, Properties.Resources.PathHeader, Properties.Resources.SizeHeader, Properties.Resources.ModifiedHeader],
            Numeric    = [false, false, true, true],
            Weights    = [ 2.4, 3.2, 1.2, 1.5 ],
            Rows       = topFiles.Select(file => (IReadOnlyList<string>)[file.Name ?? string.Empty, file.ParentPath, Bytes(file.Size), file.ModifiedDate.ToString("g", culture) ]).ToList(),
        });

        // File types are ranked by the total size of each extension rather than by file count.
        tables.Add(new ReportTable
        {
            Heading    = Properties.Resources.TabItem_FileTypeStats,
            Columns    = [Properties.Resources.ExtensionHeader, Properties.Resources.FiletypeHeader, Properties.Resources.FilesHeader, Properties.Resources.SizeHeader, Properties.Resources.Report_Share],
            Numeric    = [false, false, true, true, true],
            Weights    = [ 1.3, 2.6, 1.0, 1.2, 1.0 ],
            Rows       = topTypes.Select(type => (IReadOnlyList<string>)[type.Extension, type.FileTypeName, type.ExtensionsFileCount.ToString("N0", culture), Bytes(type.ExtensionsSize), Share(type.ExtensionsSize) ]).ToList(),
        });

        // Age shares are computed against the sum of the age buckets, not against the scope size
        // used by Share.
        tables.Add(new ReportTable
        {
            Heading    = Properties.Resources.DiskStatistics_FileAge_Header,
            Columns    = [Properties.Resources.ModifiedHeader, Properties.Resources.FilesHeader, Properties.Resources.SizeOnDiskHeader, Properties.Resources.Report_Share],
            Numeric    = [false, true, true, true],
            Weights    = [ 2.4, 1.0, 1.3, 1.0 ],
            Rows       = AgeRows(ageStats, culture),
        });

        // Tables with no rows are dropped, so an empty scope exports only facts and the map;
        // MapHeading is not set here, so the writers use their resource fallback.
        return new SpaceReport
        {
            Title      = string.Format(culture, Properties.Resources.Report_Space_Title, timeScope),
            Facts      = facts,
            Map        = map,
            Tables     = [.. tables.Where(table => table.Rows.Count > 0)],
        };
    }

    /// <summary>
    /// Any format other than Pdf or Csv, including values not named in the switch, is written as
    /// HTML.
    /// </summary>
    public static void Write(string path, SpaceReport report, ReportFormat format)
    {
        switch (format)
        {
            case ReportFormat.Pdf:  WritePdf (path, report); break;
            case ReportFormat.Csv:  WriteCsv (path, report); break;
            default:                WriteHtml(path, report); break;
        }
    }

    /// <summary>The provenance line for an export; produced at write time because it names the moment of writing.</summary>
    private static string Generated()
    {
        var culture = CultureInfo.CurrentCulture;

        // The time uses the culture's general short date and short time pattern.
        return string.Format(culture, Properties.Resources.SnapshotsReport_Generated, SharedGlobals.ApplicationNameFull, DateTime.Now.ToString("g", culture) );
    }

    /// <summary>
    /// The whole page is built in memory and written in one call; every piece of report text passes
    /// through Encode before it is appended.
    /// </summary>
    private static void WriteHtml(string path, SpaceReport report)
    {
        var culture = CultureInfo.CurrentCulture;
        var builder = new StringBuilder();

        // The page language comes from the current culture's two-letter code, matching the culture
        // used to format numbers and dates.
        builder.Append("<!doctype html>\n<html lang=\"").Append(culture.TwoLetterISOLanguageName).Append("\">\n<head>\n");
        builder.Append("<meta charset=\"utf-8\">\n<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n");
        builder.Append("<title>").Append(Encode(report.Title)).Append("</title>\n");
        builder.Append("<style>\n").Append(
              "\r\nbody { font-family: 'Segoe UI', system-ui, -apple-system, Arial, sans-serif; font-size: 14px; color: #1b1b1b; background: #fff; margin: 0; padding: 32px 40px; line-height: 1.45; }"
            + "\r\nheader h1 { font-size: 24px; font-weight: 600; margin: 0 0 4px; }"
            + "\r\n.meta { color: #666; margin: 0 0 24px; }"
            + "\r\nsection { margin-bottom: 28px; }"
            + "\r\nh2 { font-size: 20px; font-weight: 600; margin: 0 0 14px; }"
            + "\r\nh3 { font-size: 15px; font-weight: 600; margin: 0 0 10px; }"
            + "\r\n.pair { display: flex; align-items: stretch; gap: 12px; }"
            + "\r\n.snap { border: 1px solid #e1e1e1; border-radius: 8px; padding: 10px 14px; min-width: 220px; }"
            + "\r\n.snap .role { font-size: 11px; font-weight: 700; letter-spacing: .05em; text-transform: uppercase; color: #0067c0; margin-bottom: 2px; }"
            + "\r\n.snap .name { font-weight: 600; }"
            + "\r\n.snap .date { color: #666; font-size: 13px; }"
            + "\r\n.arrow { display: flex; align-items: center; color: #999; font-size: 18px; }"
            + "\r\n.stats { display: flex; gap: 12px; flex-wrap: wrap; }"
            + "\r\n.stat { border: 1px solid #e1e1e1; border-radius: 8px; padding: 12px 16px; min-width: 180px; }"
            + "\r\n.stat .v { font-size: 22px; font-weight: 600; font-variant-numeric: tabular-nums; }"
            + "\r\n.stat .sign { font-size: 15px; font-weight: 700; margin-right: 2px; }"
            + "\r\n.stat.add .sign { color: #0f7b0f; } .stat.del .sign { color: #c42b1c; } .stat.mod .sign { color: #9d5d00; }"
            + "\r\n.stat .l { color: #666; font-size: 12.5px; }"
            + "\r\ntable { border-collapse: collapse; width: 100%; font-size: 13px; }"
            + "\r\ntable.growth td { padding: 6px 0; border-bottom: 1px solid #ececec; }"
            + "\r\ntable.changes th { text-align: left; font-weight: 600; color: #666; font-size: 12px; padding: 8px 10px; border-bottom: 1px solid #e1e1e1; background: #fafafa; position: sticky; top: 0; }"
            + "\r\ntable.changes td { padding: 6px 10px; border-bottom: 1px solid #ececec; vertical-align: top; }"
            + "\r\ntd.num { text-align: right; font-variant-numeric: tabular-nums; white-space: nowrap; }"
            + "\r\ntd.path { color: #666; font-size: 12px; word-break: break-all; }"
            + "\r\ntd.st { font-weight: 600; white-space: nowrap; }"
            + "\r\ntr.add td.st { color: #0f7b0f; } tr.del td.st { color: #c42b1c; } tr.mod td.st { color: #9d5d00; } tr.same td.st { color: #888; }"
            + "\r\n.up { color: #0f7b0f; font-weight: 600; }"
            + "\r\n.note { background: #eef5fc; border: 1px solid #bcd8f0; border-radius: 8px; padding: 10px 14px; color: #1b1b1b; }"
            + "\r\n@media print { body { padding: 0; } table.changes th { position: static; } }"
            + "\r\n").Append("\n</style>\n</head>\n<body>\n");

        builder.Append("<header>\n<h1>").Append(Encode(report.Title)).Append("</h1>\n");
        builder.Append("<p class=\"meta\">").Append(Encode(Generated()) ).Append("</p>\n</header>\n");

        // Facts render as a two-column table, with the key column greyed and fixed at 180 pixels.
        builder.Append("<section>\n<table class=\"growth\">\n");
        foreach ((var key, var value) in report.Facts)
        {
            builder.Append("<tr><td style=\"color:#666;width:180px\">").Append(Encode(key) ).Append("</td><td>").Append(Encode(value) ).Append("</td></tr>\n");
        }
        builder.Append("</table>\n</section>\n");

        // Reports that set no MapHeading fall back to the resource heading, the same fallback used
        // by the PDF and CSV writers.
        builder.Append("<section>\n<h2>").Append(Encode(report.MapHeading ?? Properties.Resources.Map_Header) ).Append("</h2>\n<div class=\"stats\">\n");
        foreach (var figure in report.Map)
        {
            builder.Append("<div class=\"stat\"><div class=\"l\">").Append(Encode(figure.Title) ).Append("</div>")
                   .Append("<div class=\"v\">").Append(Encode(figure.Value) ).Append("</div>")
                   .Append("<div class=\"l\">").Append(Encode(figure.Note) ).Append("</div></div>\n");
        }
        builder.Append("</div>\n</section>\n");

        foreach (var table in report.Tables)
        {
            // Each table gets its own section; header and body cells use the same IsNumeric test,
            // so a column's flag applies to both.
            builder.Append("<section>\n<h3>").Append(Encode(table.Heading) ).Append("</h3>\n<table class=\"changes\">\n<thead><tr>");
            for (var index = 0; index < table.Columns.Count; index++)
            {
                builder.Append("<th").Append(IsNumeric(table, index) ? " class=\"num\"" : string.Empty).Append('>').Append(Encode(table.Columns[index])).Append("</th>");
            }
            builder.Append("</tr></thead>\n<tbody>\n");
            foreach (var row in table.Rows)
            {
                builder.Append("<tr>");
                // Loops over the row's own cell count, so a row longer than the Numeric flags
                // still renders, with the extra cells treated as text.
                for (var index = 0; index < row.Count; index++)
                {
                    builder.Append("<td").Append(IsNumeric(table, index) ? " class=\"num\"" : string.Empty).Append('>').Append(Encode(row[index])).Append("</td>");
                }
                builder.Append("</tr>\n");
            }
            builder.Append("</tbody>\n</table>\n</section>\n");
        }

        builder.Append("</body>\n</html>\n");
        // UTF-8 without a byte-order mark, matching the charset meta tag written at the top.
        File.WriteAllText(path, builder.ToString(), new UTF8Encoding(false) );
    }

    /// <summary>
    /// Writes the same sections as HTML in the same order; the map is drawn as a three-column table
    /// with blank headers and fixed weights, and data tables reuse each report table's own columns,
    /// flags and weights.
    /// </summary>
    private static void WritePdf(string path, SpaceReport report)
    {
        var document = new PdfReportDocument(report.Title, SharedGlobals.ApplicationNameFull);

        document.Title(report.Title);
        document.Text(Generated(), true, 9.5);
        document.Space(8);
        document.Facts(report.Facts);
        document.Heading(report.MapHeading ?? Properties.Resources.Map_Header);
        // new bool[3] is all false, so no map column is flagged numeric; the final argument is
        // false here but true for the data tables.
        document.Table([string.Empty, string.Empty, string.Empty], [.. report.Map.Select(figure => (IReadOnlyList<string>)[figure.Title, figure.Value, figure.Note] )], new bool[3], [1.1, 2.9, 2.6], false);
        foreach (var table in report.Tables)
        {
            document.Heading(table.Heading);
            document.Table(table.Columns, table.Rows, table.Numeric, table.Weights, true);
        }
        document.Save(path);
    }

    /// <summary>
    /// CSV has no generated line; an empty row separates the facts from the map and precedes each
    /// table, and the writer is disposed when the method returns.
    /// </summary>
    private static void WriteCsv(string path, SpaceReport report)
    {
        using var writer = new CsvWriter(path);

        writer.WriteRow([report.Title]);
        foreach ((var key, var value) in report.Facts)
        {
            writer.WriteRow([key, value]);
        }
        writer.WriteRow([]);
        writer.WriteRow([report.MapHeading ?? Properties.Resources.Map_Header]);
        foreach (var figure in report.Map)
        {
            writer.WriteRow([figure.Title, figure.Value, figure.Note]);
        }
        foreach (var table in report.Tables)
        {
            writer.WriteRow([]);
            writer.WriteRow([table.Heading]);
            writer.WriteRow(table.Columns);
            foreach (var row in table.Rows)
            {
                writer.WriteRow(row);
            }
        }
    }

    private static string Bytes(long bytes)
    {
        // Non-positive sizes short-circuit to "0", and a null result from the converter also
        // becomes "0", so callers always get a string.
        return bytes <= 0 ? "0" : (Converter.ConvertBytes(bytes, 2, true) ?? "0");
    }

    /// <summary>
    /// Age rows are ordered by the bucket enum's value; shares use the buckets' own total, clamped
    /// to at least 1, so buckets of 300 and 700 bytes give 30.0 and 70.0 percent.
    /// </summary>
    internal static List<IReadOnlyList<string>> AgeRows(IReadOnlyCollection<Logic.Statistics.FileAgeStats> ages, CultureInfo culture)
    {
        var total = Math.Max(1L, ages.Sum(bucket => bucket.SizeOnDisk) );

        return [.. ages.OrderBy(bucket => bucket.Bucket)
                       .Select(bucket => (IReadOnlyList<string>)[ AgeLabel(bucket.Bucket)
                                                                 , bucket.Count.ToString("N0", culture)
                                                                 , Bytes(bucket.SizeOnDisk)
                                                                 , ((double) bucket.SizeOnDisk / total).ToString("P1", culture) ]) ];
    }

    /// <summary>
    /// Any bucket not listed, including OverFiveYears, falls through to the over-five-years label.
    /// </summary>
    private static string AgeLabel(FileAgeBucket bucket) => bucket switch
    {
        FileAgeBucket.Last7Days    => Properties.Resources.FileAge_Bucket_Last7Days,
        FileAgeBucket.Last30Days   => Properties.Resources.FileAge_Bucket_Last30Days,
        FileAgeBucket.Last3Months  => Properties.Resources.FileAge_Bucket_Last3Months,
        FileAgeBucket.Last12Months => Properties.Resources.FileAge_Bucket_Last12Months,
        FileAgeBucket.OneToTwoYears=> Properties.Resources.FileAge_Bucket_1To2Years,
        FileAgeBucket.TwoToFiveYears => Properties.Resources.FileAge_Bucket_2To5Years,
        _                          => Properties.Resources.FileAge_Bucket_Over5Years,
    };

    /// <summary>
    /// A column index past the end of Numeric counts as text, so short flag lists never throw.
    /// </summary>
    private static bool IsNumeric(ReportTable table, int column)
        => column < table.Numeric.Count && table.Numeric[column];

    /// <summary>
    /// Null becomes an empty string before encoding, so null titles or notes render as empty cells.
    /// </summary>
    private static string Encode(string value) => WebUtility.HtmlEncode(value ?? string.Empty);
}
