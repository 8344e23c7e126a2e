using System.Globalization;

namespace MelsaRa.DeskInfo.Lib.Engine.Tests;

/// <summary>
/// A small report built the way the engine builds its own: a node tree with section readers,
/// loaded by <see cref="SystemReportLoader"/> through a <see cref="SystemReportContext"/>.
/// </summary>
internal static class ReportFixture
{
    /// <summary>
    /// That is 1.5 × 1024³ bytes.
    /// </summary>
    public const ulong DiskSize = 1610612736; // 1.5 GB

    /// <summary>
    /// Two top nodes. The Empty section's reader adds nothing, so the loaded report has no section
    /// for it.
    /// </summary>
    public static SystemReportNode[] Nodes() =>
    [
        new SystemReportNode("Summary").WithContent(SystemReportCost.Cheap, (_, b, _) =>
        {
            b.GroupByKey("OperatingSystem");
            b.Add("OsName", "Windows 11 Pro");
            b.Add("Version", SystemReportValue.Version(new Version(10, 0, 22631, 3007)));
            b.Group("Disk");
            b.Add("Size", SystemReportValue.Bytes(DiskSize));
            b.Add("SerialNumber", SystemReportValue.Text("SN-12345").AsSensitive());
            b.Add("SecureBootState", SystemReportValue.Enum(SecureBootState.Off).AsWarning());
            b.Add("VbsServicesRunning", SystemReportValue.EnumList<VbsSecurityService>(
                [VbsSecurityService.CredentialGuard, VbsSecurityService.HypervisorEnforcedCodeIntegrity]));
            // These three values exercise HTML escaping, CSV formula defusing and masking of the
            // user name in the exports.
            b.Add("Comment", "<b>bold</b>");
            b.Add("Formula", "=1+2");
            b.Add("ProfilePath", @"C:\Users\" + Environment.UserName);
        }),
        new SystemReportNode("Components").AddChild(new SystemReportNode("Components.Storage")
            .AddSection("Components.Storage.Drives", SystemReportCost.Cheap, (_, b, _) =>
            {
                b.Columns("Drive", "Size", "Label");
                // D: is added first, and SortRows puts C: ahead of it. The exports show 1 << 40 as
                // 1 TB and 500 << 30 as 500 GB.
                b.Row(SystemReportValue.Text("D:"), SystemReportValue.Bytes(1UL << 40), SystemReportValue.Empty);
                b.Row(SystemReportValue.Text("C:"), SystemReportValue.Bytes(500UL << 30), SystemReportValue.Text("System, boot"));
                b.SortRows();
            })
            .AddSection("Components.Storage.Broken", SystemReportCost.Expensive, (_, b, _) =>
            {
                b.Columns("Device");
                // This row stays in the report with a ReadFailed note, although the reader then
                // throws.
                b.Row(SystemReportValue.Text("Read before the failure"));
                throw new InvalidOperationException("reader failed");
            })
            .AddSection("Components.Storage.Empty", SystemReportCost.Cheap, (_, _, _) => { })),
    ];

    public static SystemReport Load(CancellationToken cancellationToken = default)
    {
        // The report is used after the engine is disposed, so Load must read everything before it
        // returns.
        using var engine = new DeskInfoEngine();
        return SystemReportLoader.Load(new SystemReportContext(engine), Nodes(), cancellationToken);
    }

    /// <summary>
    /// The invariant culture keeps formatted numbers such as "1.5 GB" the same on every machine.
    /// </summary>
    public static SystemReportFormatter Formatter { get; } = new(CultureInfo.InvariantCulture);

    public static byte[] Export(SystemReport report, SystemReportExportFormat format, bool mask = false)
    {
        using var stream = new MemoryStream();
        SystemReportExporter.Write(report, Formatter, format, stream,
            new SystemReportExportOptions { MaskSensitive = mask, Generator = "Tests" });
        return stream.ToArray();
    }
}
