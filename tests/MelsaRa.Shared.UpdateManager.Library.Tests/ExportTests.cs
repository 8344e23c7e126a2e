using System.Text.Json;
using MelsaRa.Shared.UpdateManager.Library.Export;
using MelsaRa.Shared.UpdateManager.Library.Packages;
using MelsaRa.Shared.UpdateManager.Library.Targets;

namespace MelsaRa.Shared.UpdateManager.Library.Tests;

public sealed class ExportTests
{
    /// <summary>
    /// TotalPackageCount is 7 while only two updates are listed. The export reports the given count
    /// and does not recount it.
    /// </summary>
    private static InstalledUpdateList Updates() => new()
    {
        Target = UpdateTarget.Live,
        TotalPackageCount = 7,
        RetrievedUtc = new DateTimeOffset(2024, 5, 1, 8, 0, 0, TimeSpan.Zero),
        Updates =
        [
            new InstalledUpdate
            {
                // This package name has no comma or quote, so CSV writes it bare. The display name
                // holds both, so it is quoted with its quotes doubled.
                PackageName = "Package_for_RollupFix~31bf3856ad364e35~amd64~~22621.3447.1.7",
                DisplayName = "Cumulative update, \"April\"",
                KbArticleId = "KB5036893",
                State = PackageState.Installed,
                Kind = UpdateKind.CumulativeUpdate,
                InstalledUtc = new DateTimeOffset(2024, 4, 10, 12, 30, 0, TimeSpan.Zero),
            },
            new InstalledUpdate
            {
                PackageName = "Package_for_KB5000001~31bf3856ad364e35~amd64~~10.0.1.0",
                DisplayName = "=HYPERLINK(\"x\")",
                State = PackageState.Superseded,
                SupersededBy = "Package_for_KB5000002~31bf3856ad364e35~amd64~~10.0.2.0",
            },
        ],
    };

    [Fact]
    public void CsvHasOneEscapedRowPerUpdate()
    {
        // Rows end with CRLF, and RemoveEmptyEntries drops the empty piece after the last one.
        var lines = UpdateExporter.Format(Updates(), ExportFormat.Csv).Split("\r\n", StringSplitOptions.RemoveEmptyEntries);

        Assert.Equal(3, lines.Length);
        Assert.StartsWith("PackageName,DisplayName,KbArticleId,State,InstallTime", lines[0]);
        // Fields not set in Updates() still appear. Enum columns print a name and the rest stay
        // empty, so every row has the same column count. Times are written in round-trip UTC form.
        Assert.Equal("Package_for_RollupFix~31bf3856ad364e35~amd64~~22621.3447.1.7,\"Cumulative update, \"\"April\"\"\",KB5036893,Installed,2024-04-10T12:30:00.0000000Z,CriticalUpdate,CumulativeUpdate,,Unknown,,,", lines[1]);
        // A value that a spreadsheet would run as a formula is kept as text.
        Assert.Contains(",\"'=HYPERLINK(\"\"x\"\")\",", lines[2]);
        Assert.Contains(",Superseded,", lines[2]);
    }

    [Fact]
    public void JsonEnvelopeCarriesTheTargetAndTheUpdates()
    {
        using var document = JsonDocument.Parse(UpdateExporter.Format(Updates(), ExportFormat.Json));
        var root = document.RootElement;

        // The schema name carries a version, /1.
        Assert.Equal("ooum.installed-updates/1", root.GetProperty("schema").GetString());
        Assert.Equal("live", root.GetProperty("target").GetProperty("key").GetString());
        // The key is lowercase, while kind is the enum name.
        Assert.Equal("Live", root.GetProperty("target").GetProperty("kind").GetString());
        Assert.Equal(7, root.GetProperty("totalPackageCount").GetInt32());
        var updates = root.GetProperty("updates");
        Assert.Equal(2, updates.GetArrayLength());
        Assert.Equal("Installed", updates[0].GetProperty("state").GetString());
        Assert.Equal("Superseded", updates[1].GetProperty("state").GetString());
        Assert.Equal("Package_for_KB5000002~31bf3856ad364e35~amd64~~10.0.2.0", updates[1].GetProperty("supersededBy").GetString());
    }

    [Fact]
    public void WriteToFileReplacesTheFileAndReportsAnUnwritablePath()
    {
        using var temp = new TempFolder();
        var file = temp.Combine("export.csv");
        File.WriteAllText(file, "old");

        var written = UpdateExporter.WriteToFile("a,b\r\n", file, ExportFormat.Csv);
        // A file where the folder should be cannot hold the export.
        var failed = UpdateExporter.WriteToFile("a,b\r\n", temp.Combine("export.csv", "nested.csv"), ExportFormat.Csv);

        Assert.True(written.Success);
        Assert.EndsWith("a,b\r\n", File.ReadAllText(file));
        Assert.False(failed.Success);
    }
}
