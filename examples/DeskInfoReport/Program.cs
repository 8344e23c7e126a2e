// Example: builds the DeskInfo system report and exports it to a file.
//   DeskInfoReport [txt|html|csv|json|xml|nfo] [output file] [--mask]
// The format defaults to txt, the file name to MACHINE_yyyy-MM-dd_HHmm.<ext> in the current
// folder; --mask hides serial numbers, keys and the machine and user names. Runs on Windows.
using MelsaRa.DeskInfo.Lib.Engine;

bool mask = args.Contains("--mask", StringComparer.OrdinalIgnoreCase);
string[] rest = args.Where(a => !a.Equals("--mask", StringComparison.OrdinalIgnoreCase)).ToArray();

SystemReportExportFormat format = SystemReportExportFormat.Text;
if (rest.Length > 0)
{
    if (SystemReportExporter.FromExtension(rest[0]) is not { } chosen)
    {
        Console.Error.WriteLine($"Unknown format '{rest[0]}'. Use txt, html, csv, json, xml or nfo.");
        return 2;
    }
    format = chosen;
}

using var engine = new DeskInfoEngine();
Console.WriteLine("Reading system information...");
SystemReport report = await engine.CreateSystemReportAsync();

string path = rest.Length > 1 ? rest[1] : SystemReportExporter.SuggestFileName(report, format);
SystemReportExporter.WriteFile(report, new SystemReportFormatter(), format, path,
    new SystemReportExportOptions { MaskSensitive = mask, Generator = "DeskInfoReport" });
Console.WriteLine($"{report.Sections.Count()} sections written to {Path.GetFullPath(path)}");
return 0;
