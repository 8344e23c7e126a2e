using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.DiskCommander.WinApp.Licensing;
using MelsaRa.DiskCommander.WinApp.Logic.Cli;
using MelsaRa.DiskCommander.WinApp.Logic.Export;
using MelsaRa.DiskCommander.WinApp.UI.Charts.Core;
using MelsaRa.DiskCommander.WinApp.UI.Controls.ColumnFilter;
using R = MelsaRa.DiskCommander.WinApp.Properties.Resources;

namespace MelsaRa.DiskCommander.WinApp.Tests;

public sealed class WinAppTests : IDisposable
{
    /// <summary>
    /// A fresh folder for each test instance.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "dc-tests-" + Guid.NewGuid().ToString("N"));

    public WinAppTests() => Directory.CreateDirectory(_folder);

    public void Dispose() => Directory.Delete(_folder, true);

    private sealed record Row(string Name, long Size);

    [Fact]
    public void Cli_ScansTheFolderAndExportsTheLargestFilesFirst()
    {
        // The largest file sits in a subfolder, so the scan must descend.
        Directory.CreateDirectory(Path.Combine(_folder, "sub"));
        File.WriteAllBytes(Path.Combine(_folder, "small.txt"), new byte[10]);
        File.WriteAllBytes(Path.Combine(_folder, "sub", "big.bin"), new byte[5000]);
        File.WriteAllBytes(Path.Combine(_folder, "middle.txt"), new byte[300]);
        string export = Path.Combine(_folder, "report.csv");
        var output = new StringWriter();
        var parameters = new AppStartUI.Parameters { ScanPath = _folder, ExportPath = export, ReportKind = CliReportKind.Files, TopCount = 2 };

        CliExitCode code = CliRunner.Run(parameters, true, output, new StringWriter());

        Assert.Equal(CliExitCode.Success, code);
        string[] lines = File.ReadAllLines(export);
        // A header and the top two rows; TopCount 2 cuts off small.txt.
        Assert.Equal(3, lines.Length);
        // Largest first: big.bin (5000 bytes) comes before middle.txt (300).
        Assert.Contains("big.bin", lines[1]);
        Assert.Contains("middle.txt", lines[2]);
    }

    [Fact]
    public void Cli_RefusesInvalidArgumentsAMissingPathAndAnUnknownFolder()
    {
        var error = new StringWriter();
        // A scan path with false as the second argument is refused, and so is a call with no path.
        Assert.Equal(CliExitCode.InvalidArguments, CliRunner.Run(new AppStartUI.Parameters { ScanPath = _folder }, false, TextWriter.Null, error));
        Assert.Equal(CliExitCode.InvalidArguments, CliRunner.Run(new AppStartUI.Parameters(), true, TextWriter.Null, error));
        // A missing folder has its own exit code.
        Assert.Equal(CliExitCode.PathNotFound,
            CliRunner.Run(new AppStartUI.Parameters { ScanPath = Path.Combine(_folder, "gone") }, true, TextWriter.Null, error));
        Assert.False(File.Exists(Path.Combine(_folder, "report.csv")));
    }

    [Fact]
    public void ColumnFilter_CombinesColumnsWithAndAndBucketsWithOr()
    {
        var rows = new List<object> { new Row("alpha", 10), new Row("Zulu", 10), new Row("1st", 10), new Row("beta", 5L * 1024 * 1024 * 1024) };
        var state = new ColumnFilterState();
        ColumnFilterDefinition names = state.GetOrCreate("Name", rows);
        // A column that the rows have no property for gives no filter.
        Assert.Null(state.GetOrCreate("Unknown", rows));

        // Buckets within a column are alternatives. "A - G" takes alpha and beta, the last bucket
        // takes 1st, and Zulu is left out.
        names.Buckets.First(b => b.Label == "A - G").IsSelected = true;
        names.Buckets.Last().IsSelected = true;   // names not starting with a letter
        state.Invalidate();
        Assert.Equal(["alpha", "1st", "beta"], rows.Where(state.Passes).Cast<Row>().Select(r => r.Name));

        ColumnFilterDefinition sizes = state.GetOrCreate("Size", rows);
        // beta is 5 GiB, and its bucket does not hold the 10-byte rows.
        ColumnFilterBucket large = sizes.Buckets.First(b => b.Matches(rows[3]));
        Assert.False(large.Matches(rows[0]));
        large.IsSelected = true;
        state.Invalidate();
        // Columns combine with AND, so only beta passes both the name and the size filter.
        Assert.Equal(["beta"], rows.Where(state.Passes).Cast<Row>().Select(r => r.Name));

        state.Clear();
        // Clear drops every selection.
        Assert.All(rows, row => Assert.True(state.Passes(row)));
    }

    [Fact]
    public void AxisTicks_AreRoundStepsCoveringTheMaximum()
    {
        // 950 rounds up to 1000 in steps of 200, so the last tick covers the maximum.
        Assert.Equal([0, 200, 400, 600, 800, 1000], AxisTicks.Nice(950));
        // Rounded to drop floating-point noise in the steps of 0.05.
        Assert.Equal([0, 0.05, 0.1, 0.15, 0.2], AxisTicks.Nice(0.2).Select(t => Math.Round(t, 10)));
        // Zero gives a single tick.
        Assert.Equal([0.0], AxisTicks.Nice(0));
        // The number of decimals follows the step. The separator is normalised so this holds in
        // any culture.
        Assert.Equal("0.15", AxisTicks.Format(0.15, 0.05).Replace(CultureInfo.CurrentUICulture.NumberFormat.NumberDecimalSeparator, "."));
    }

    [Fact]
    public void Csv_QuotesFieldsHoldingTheSeparatorQuotesOrLineBreaks()
    {
        // A field is quoted only when it holds the separator, a quote or a line break. Inner
        // quotes are doubled, and null becomes empty.
        Assert.Equal("plain", CsvWriter.Quote("plain", ";"));
        Assert.Equal("\"a;b\"", CsvWriter.Quote("a;b", ";"));
        Assert.Equal("\"say \"\"hi\"\"\"", CsvWriter.Quote("say \"hi\"", ","));
        Assert.Equal("\"two\nlines\"", CsvWriter.Quote("two\nlines", ","));
        Assert.Equal(string.Empty, CsvWriter.Quote(null, ","));
    }

    [Fact]
    public void UpgradeOffer_WaitsTwoWeeksUnlessNeverShownOrTheClockWentBack()
    {
        var now = new DateTime(2025, 3, 1, 12, 0, 0, DateTimeKind.Utc);
        // Never shown, the default date, counts as due.
        Assert.True(UpgradeOffer.IsOutsideMinimumInterval(default, now));
        // Exactly 14 days is enough; 13 is not.
        Assert.False(UpgradeOffer.IsOutsideMinimumInterval(now.AddDays(-13), now));
        Assert.True(UpgradeOffer.IsOutsideMinimumInterval(now.AddDays(-14), now));
        // A last showing in the future, from a clock set back, counts as due.
        Assert.True(UpgradeOffer.IsOutsideMinimumInterval(now.AddDays(1), now));
    }

    [Fact]
    public void FileDialogFilters_AreDescriptionAndPatternPairs()
    {
        string[] filters =
        [
            R.CsvExport_FileDialog_Filter, R.Report_FileDialog_Filter, R.Report_Pdf_FileDialog_Filter, R.Png_FileDialog_Filter,
            R.ScrExport_FileDialog_Filter, R.SnapshotsWizard_Report_CsvFilter, R.SnapshotsWizard_Report_HtmlFilter,
            string.Format(R.MainWindow_LoadDiskImageFile_Filter, "omg", "obk"),
            string.Format(R.MainWindow_LoadOneVirtualDrive_Filter, MelsaRa.Shared.FileSystem.Config.DatabaseFilterExtensions),
        ];

        // A filter must alternate description and pattern, so an odd count or an empty part breaks
        // it.
        Assert.All(filters, filter => Assert.True(filter.Split('|') is var parts && parts.Length % 2 == 0 && parts.All(part => part.Length > 0), filter));
    }

    [Fact]
    public void PdfReport_FooterShowsThePageAndThePageCount()
    {
        var pdf = new PdfReportDocument("Space report", "footer");
        // 120 lines fill more than one page.
        for (int i = 0; i < 120; i++)
        {
            pdf.Text("Line " + i);
        }
        string file = Path.Combine(_folder, "report.pdf");

        pdf.Save(file);

        // The page contents are zlib streams; without an embedded font the text is plain WinAnsi.
        byte[] bytes = File.ReadAllBytes(file);
        // Latin1 maps each byte to one character, so match indexes are byte offsets into the file.
        string raw = Encoding.Latin1.GetString(bytes);
        var content = new StringBuilder();
        foreach (Match stream in Regex.Matches(raw, "stream\n(.*?)\nendstream", RegexOptions.Singleline))
        {
            using var flate = new ZLibStream(new MemoryStream(bytes, stream.Groups[1].Index, stream.Groups[1].Length), CompressionMode.Decompress);
            content.Append(new StreamReader(flate, Encoding.Latin1).ReadToEnd());
        }
        // The page count comes from the /Pages object.
        int pages = int.Parse(Regex.Match(raw, @"/Type /Pages .*?/Count (\d+)").Groups[1].Value, CultureInfo.InvariantCulture);
        // Built from the same resource and culture as the report.
        string Footer(int page, int count) => string.Format(CultureInfo.CurrentCulture, R.Report_Pdf_Page, page, count);
        Assert.True(pages > 1);
        // Both the page and the count must appear in the format, or the check below could pass
        // without them.
        Assert.NotEqual(Footer(1, pages), Footer(2, pages));
        Assert.NotEqual(Footer(1, pages), Footer(1, pages + 1));
        Assert.All(Enumerable.Range(1, pages), page => Assert.Contains(Footer(page, pages), content.ToString()));
    }
}
