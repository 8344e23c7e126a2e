using System.Text;
using System.Text.Json;
using System.Xml.Linq;

namespace MelsaRa.DeskInfo.Lib.Engine.Tests;

public class SystemReportExporterTests
{
    /// <summary>
    /// Loaded once for the class and shared by every test; the tests only read it.
    /// </summary>
    private static readonly SystemReport Report = ReportFixture.Load();

    private static string Utf8(byte[] bytes)
    {
        // The text formats begin with a UTF-8 byte-order mark, which is checked and cut off before
        // decoding.
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes[..3]);
        return Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3);
    }

    [Fact]
    public void Loader_KeepsRowsOfAFailedReaderWithANote_AndLeavesOutEmptySections()
    {
        // Collects the sections of every node at any depth.
        SystemReportSectionInfo[] infos = Report.Nodes.SelectMany(n => n.DescendantsAndSelf()).SelectMany(n => n.Sections).ToArray();

        SystemReportSection broken = Report.GetSection(infos.Single(i => i.Id == "Components.Storage.Broken"))!;
        Assert.Equal([SystemReportNote.ReadFailed], broken.Notes);
        Assert.Single(broken.Table!.Rows);
        Assert.Null(Report.GetSection(infos.Single(i => i.Id == "Components.Storage.Empty")));
        // Counts Summary, Drives and Broken, since the empty section is not in the report.
        Assert.Equal(3, Report.Sections.Count());
    }

    [Fact]
    public void Loader_Cancelled_Throws()
    {
        using var cancel = new CancellationTokenSource();
        // The token is cancelled before the load starts. ThrowsAny also accepts derived types such
        // as TaskCanceledException.
        cancel.Cancel();
        Assert.ThrowsAny<OperationCanceledException>(() => ReportFixture.Load(cancel.Token));
    }

    [Fact]
    public void Text_WritesPathHeadingsTabbedRowsAndNotes()
    {
        // Lines end in CRLF.
        string[] lines = Utf8(ReportFixture.Export(Report, SystemReportExportFormat.Text)).Split("\r\n");

        Assert.Equal("System information", lines[0]);
        Assert.Contains("[Summary]", lines);
        Assert.Contains("Operating System", lines);
        // Keys are split into words and separated from the value by a tab.
        Assert.Contains("Os Name\tWindows 11 Pro", lines);
        Assert.Contains("Size\t1.5 GB", lines);
        Assert.Contains("Vbs Services Running\tCredential Guard, Hypervisor Enforced Code Integrity", lines);
        Assert.Contains("[Components / Storage / Drives]", lines);
        int header = Array.IndexOf(lines, "Drive\tSize\tLabel");
        // Rows are sorted by the first column.
        Assert.Equal("C:\t500 GB\tSystem, boot", lines[header + 1]);
        // The empty label still leaves its tab, so every row has the same number of columns.
        Assert.Equal("D:\t1 TB\t", lines[header + 2]);
        // Notes are prefixed with "! ".
        Assert.Contains("! This information could not be read completely.", lines);
        Assert.DoesNotContain("[Components / Storage / Empty]", lines);
    }

    [Fact]
    public void Html_EscapesTextAndMarksWarnings()
    {
        string html = Utf8(ReportFixture.Export(Report, SystemReportExportFormat.Html));

        Assert.StartsWith("<!DOCTYPE html>", html);
        Assert.Contains("&lt;b&gt;bold&lt;/b&gt;", html);
        Assert.DoesNotContain("<b>bold</b>", html);
        Assert.Contains("<td class=\"warn\">Off</td>", html);
        Assert.Contains("<th>Drive</th><th>Size</th><th>Label</th>", html);
        Assert.Contains("<p class=\"note\">This information could not be read completely.</p>", html);
        // The document ends with a single line feed.
        Assert.EndsWith("</main></body></html>\n", html);
    }

    [Fact]
    public void Csv_QuotesSeparatorsAndDefusesFormulas()
    {
        string[] lines = Utf8(ReportFixture.Export(Report, SystemReportExportFormat.Csv)).Split("\r\n");

        Assert.Equal("Page,Section,Group,Item,Value", lines[0]);
        Assert.Contains("Summary,,Operating System,Os Name,Windows 11 Pro", lines);
        // A leading "=" gets an apostrophe so a spreadsheet shows it as text instead of computing
        // it.
        Assert.Contains("Summary,,Disk,Formula,'=1+2", lines);
        // Each table cell becomes its own line, and the group names the row by its 1-based number
        // and first cell. A value holding a comma is quoted.
        Assert.Contains("Components / Storage,Drives,1: C:,Label,\"System, boot\"", lines);
        // A note becomes a line with "!" as its item.
        Assert.Contains("Components / Storage,Broken,,!,This information could not be read completely.", lines);
    }

    [Fact]
    public void Json_Masked_HidesSensitiveValuesAndKeepsTypedRaws()
    {
        // Utf8JsonWriter writes plain UTF-8 without a byte-order mark.
        using JsonDocument json = JsonDocument.Parse(ReportFixture.Export(Report, SystemReportExportFormat.Json, mask: true));
        JsonElement root = json.RootElement;

        Assert.Equal(SystemReportExporter.DataFormatVersion, root.GetProperty("formatVersion").GetInt32());
        // With masking on, the computer name is written as null.
        Assert.Equal(JsonValueKind.Null, root.GetProperty("computer").ValueKind);
        Assert.True(root.GetProperty("sensitiveValuesMasked").GetBoolean());

        JsonElement[] properties = root.GetProperty("nodes")[0].GetProperty("sections")[0].GetProperty("groups")
            .EnumerateArray().SelectMany(g => g.GetProperty("properties").EnumerateArray()).ToArray();
        JsonElement Value(string key) => properties.Single(p => p.GetProperty("key").GetString() == key).GetProperty("value");

        JsonElement serial = Value("SerialNumber");
        Assert.Equal("(hidden)", serial.GetProperty("text").GetString());
        // A masked value loses its raw value as well as its text.
        Assert.Equal(JsonValueKind.Null, serial.GetProperty("raw").ValueKind);
        Assert.True(serial.GetProperty("sensitive").GetBoolean());
        // Values that are not sensitive keep typed raws: the size as an unsigned byte count, enums
        // as their names.
        Assert.Equal(ReportFixture.DiskSize, Value("Size").GetProperty("raw").GetUInt64());
        Assert.Equal("Off", Value("SecureBootState").GetProperty("raw").GetString());
        Assert.True(Value("SecureBootState").GetProperty("warning").GetBoolean());
        Assert.Equal(["CredentialGuard", "HypervisorEnforcedCodeIntegrity"],
            Value("VbsServicesRunning").GetProperty("raw").EnumerateArray().Select(e => e.GetString()));
        // The user name is masked in the raw payload as in the text.
        Assert.Equal(Value("ProfilePath").GetProperty("text").GetString(), Value("ProfilePath").GetProperty("raw").GetString());

        // nodes[1] is Components, and its first child is Storage.
        JsonElement storage = root.GetProperty("nodes")[1].GetProperty("children")[0];
        Assert.Equal("Components.Storage", storage.GetProperty("id").GetString());
        JsonElement broken = storage.GetProperty("sections").EnumerateArray().Single(s => s.GetProperty("id").GetString() == "Components.Storage.Broken");
        Assert.Equal("ReadFailed", broken.GetProperty("notes")[0].GetProperty("key").GetString());
    }

    [Fact]
    public void Xml_WritesTablesAndProperties()
    {
        XDocument xml = XDocument.Load(new MemoryStream(ReportFixture.Export(Report, SystemReportExportFormat.Xml)));

        Assert.Equal("SystemReport", xml.Root!.Name.LocalName);
        // Without masking, the machine name and sensitive values are written in clear, and the
        // sensitive flag is still set.
        Assert.Equal(Report.MachineName, (string?)xml.Root.Attribute("computer"));
        XElement drives = xml.Descendants("Section").Single(s => (string?)s.Attribute("id") == "Components.Storage.Drives");
        XElement[] rows = drives.Element("Table")!.Elements("Row").ToArray();
        Assert.Equal(2, rows.Length);
        XElement label = rows[0].Elements("Cell").Single(c => (string?)c.Attribute("key") == "Label");
        Assert.Equal("System, boot", label.Value);
        XElement serial = xml.Descendants("Property").Single(p => (string?)p.Attribute("key") == "SerialNumber");
        Assert.Equal("SN-12345", serial.Value);
        Assert.Equal("true", (string?)serial.Attribute("sensitive"));
        Assert.DoesNotContain(xml.Descendants("Section"), s => (string?)s.Attribute("id") == "Components.Storage.Empty");
    }

    [Fact]
    public void Nfo_IsUtf16MsInfoWithNestedCategories()
    {
        byte[] bytes = ReportFixture.Export(Report, SystemReportExportFormat.Nfo);
        // A UTF-16 little-endian byte-order mark.
        Assert.Equal(new byte[] { 0xFF, 0xFE }, bytes[..2]);
        string text = Encoding.Unicode.GetString(bytes, 2, bytes.Length - 2);
        Assert.Contains("\r\n", text);
        XDocument nfo = XDocument.Parse(text);

        Assert.Equal("MsInfo", nfo.Root!.Name.LocalName);
        // Categories nest like the node tree, with the section as the innermost level.
        XElement storage = nfo.Root.Elements("Category").Single(c => (string?)c.Attribute("name") == "Components")
            .Elements("Category").Single();
        Assert.Equal("Storage", (string?)storage.Attribute("name"));
        XElement drives = storage.Elements("Category").Single(c => (string?)c.Attribute("name") == "Drives");
        // Rows keep their sorted order.
        Assert.Equal(["C:", "D:"], drives.Elements("Data").Select(d => d.Element("Drive")!.Value));
        XElement summary = nfo.Root.Elements("Category").Single(c => (string?)c.Attribute("name") == "Summary");
        Assert.Contains(summary.Elements("Data"), d => d.Element("Item")!.Value == "Os Name" && d.Element("Value")!.Value == "Windows 11 Pro");
    }

    [Fact]
    public void Extensions_MapBothWays_AndFileNameIsSafe()
    {
        foreach (SystemReportExportFormat format in Enum.GetValues<SystemReportExportFormat>())
            Assert.Equal(format, SystemReportExporter.FromExtension("." + SystemReportExporter.GetExtension(format).ToUpperInvariant()));
        // "htm" is also read as HTML, and the dot is optional.
        Assert.Equal(SystemReportExportFormat.Html, SystemReportExporter.FromExtension("htm"));
        Assert.Null(SystemReportExporter.FromExtension("docx"));
        // Unknown or null extensions give null rather than an exception.
        Assert.Null(SystemReportExporter.FromExtension(null!));

        string name = SystemReportExporter.SuggestFileName(Report, SystemReportExportFormat.Nfo);
        Assert.EndsWith(".nfo", name);
        Assert.Equal(-1, name.IndexOfAny(Path.GetInvalidFileNameChars()));
    }

    [Fact]
    public void WriteFile_ReplacesAnOldExportAndLeavesNoTemporaryFile()
    {
        string folder = Path.Combine(Path.GetTempPath(), "deskinfo-tests-" + Guid.NewGuid().ToString("N"));
        string path = Path.Combine(folder, "report.json");
        try
        {
            Directory.CreateDirectory(folder);
            // An older export at the same path is to be replaced.
            File.WriteAllText(path, "old");

            SystemReportExporter.WriteFile(Report, ReportFixture.Formatter, SystemReportExportFormat.Json, path);

            using JsonDocument json = JsonDocument.Parse(File.ReadAllBytes(path));
            // The two top nodes of the fixture.
            Assert.Equal(2, json.RootElement.GetProperty("nodes").GetArrayLength());
            // Only the export remains, so no temporary file from the write is left behind.
            Assert.Equal(["report.json"], Directory.GetFiles(folder).Select(Path.GetFileName));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
