namespace MelsaRa.DeskInfo.Lib.Engine.Tests;

public class ReportRulesTests
{
    /// <summary>
    /// A section whose reader does nothing; the tests fill the builder by hand.
    /// </summary>
    private static SystemReportSectionBuilder Builder() => new(new SystemReportSectionInfo("Test", SystemReportCost.Cheap, (_, _, _) => { }));

    [Fact]
    public void SectionBuilder_KeepsOneShape_AndTruncatesPastMaxRows()
    {
        // The first call fixes the shape as either key/value properties or a table, never both.
        SystemReportSectionBuilder properties = Builder().Add("Key", "Value");
        Assert.Throws<InvalidOperationException>(() => properties.Columns("A"));

        SystemReportSectionBuilder table = Builder().Columns("A", "B");
        Assert.Throws<InvalidOperationException>(() => table.Add("Key", "Value"));
        // A row needs exactly one cell per column.
        Assert.Throws<ArgumentException>(() => table.Row(SystemReportValue.Text("only one")));

        for (int i = 0; i < SystemReportSection.MaxRows; i++)
            Assert.True(table.Row(SystemReportValue.Integer(i), SystemReportValue.Empty));
        // Past MaxRows, Row returns false and drops the row. Build then adds a single Truncated
        // note, however many rows were dropped.
        Assert.False(table.Row(SystemReportValue.Integer(-1), SystemReportValue.Empty));
        Assert.False(table.Row(SystemReportValue.Integer(-2), SystemReportValue.Empty));

        SystemReportSection section = table.Build(DateTime.UtcNow, TimeSpan.Zero);
        Assert.Equal(SystemReportSection.MaxRows, section.Table!.Rows.Count);
        Assert.Equal([SystemReportNote.Truncated], section.Notes);
    }

    [Fact]
    public void SectionBuilder_SortsTypedCellsByValue_AndKeepsTiesInReadOrder()
    {
        SystemReportSectionBuilder table = Builder().Columns("Irq", "Device");
        table.Row(SystemReportValue.Integer(16), SystemReportValue.Text("first 16"));
        table.Row(SystemReportValue.Integer(9), SystemReportValue.Text("nine"));
        table.Row(SystemReportValue.Integer(16), SystemReportValue.Text("second 16"));
        table.Row(SystemReportValue.Integer(1), SystemReportValue.Text("one"));
        // Integers sort by value, and equal values keep the order they were added in.
        table.SortRows();

        IEnumerable<object?> devices = table.Build(DateTime.UtcNow, TimeSpan.Zero).Table!.Rows.Select(r => r[1].Raw);
        Assert.Equal(["one", "nine", "first 16", "second 16"], devices);
    }

    [Fact]
    public void SectionBuilder_SortsAMixedColumnAsText_AndEmptyCellsFirstInATypedOne()
    {
        SystemReportSectionBuilder mixed = Builder().Columns("Value");
        mixed.Row(SystemReportValue.Integer(2));
        mixed.Row(SystemReportValue.Integer(10));
        mixed.Row(SystemReportValue.Text("1a"));
        mixed.SortRows();
        // Once a column mixes text and numbers, every cell compares as text, giving "10" < "1a" <
        // "2".
        Assert.Equal([10L, "1a", 2L], mixed.Build(DateTime.UtcNow, TimeSpan.Zero).Table!.Rows.Select(r => r[0].Raw));

        SystemReportSectionBuilder typed = Builder().Columns("Value");
        typed.Row(SystemReportValue.Integer(10));
        typed.Row(SystemReportValue.Empty);
        typed.Row(SystemReportValue.Integer(9));
        typed.SortRows();
        // In a typed column an empty cell sorts before any value.
        Assert.Equal([null, 9L, 10L], typed.Build(DateTime.UtcNow, TimeSpan.Zero).Table!.Rows.Select(r => r[0].Raw));
    }

    [Fact]
    public void SharedResources_NeedTwoDistinctDevices()
    {
        HardwareResourceAssignment Irq(ulong irq, string device)
            => new(HardwareResourceType.Irq, irq, null, SystemReportCatalog.FormatIrq(irq), null, device);
        HardwareResourceAssignment[] assignments =
        [
            Irq(16, @"PCI\A"), Irq(16, @"pci\a"), Irq(17, @"PCI\A"), Irq(17, @"PCI\B"),
            new(HardwareResourceType.Dma, 17, null, SystemReportCatalog.FormatDma(17), null, @"PCI\C"),
        ];

        // IRQ 16 is used by one device written in two cases, so it is not shared, while IRQ 17 has
        // two devices. The DMA 17 entry is of a different type and is not counted with IRQ 17.
        var shared = SystemReportCatalog.FindSharedResources(assignments).ToList();

        Assert.Equal((HardwareResourceType.Irq, 17UL), Assert.Single(shared).Key);
        // The third argument is the number of hex digits. Without an end, only the start is shown.
        Assert.Equal("0x000003F8-0x000003FF", SystemReportCatalog.FormatRange(0x3F8, 0x3FF, 8));
        Assert.Equal("0x00000000000A0000", SystemReportCatalog.FormatRange(0xA0000, null, 16));
    }

    [Fact]
    public void MonitorAndDeviceValues()
    {
        Assert.Equal("MONITOR 27Q", SystemReportCatalog.EdidString([77, 79, 78, 73, 84, 79, 82, 32, 50, 55, 81, 10, 32, 0, 65]));
        Assert.Null(SystemReportCatalog.EdidString([0, 65]));
        // √(53² + 30²) ≈ 60.9, and 60.9 / 2.54 ≈ 23.98, which rounds to 24. A zero side gives
        // null.
        Assert.Equal("24\"", SystemReportCatalog.DiagonalInches(53, 30));
        Assert.Null(SystemReportCatalog.DiagonalInches(0, 30));
        // A code the catalog knows becomes its enum value, and any other code stays a plain
        // integer.
        Assert.Equal(SystemReportValue.Enum(DeviceProblem.Disabled), SystemReportCatalog.ProblemValue(22));
        Assert.Equal(SystemReportValue.Integer(55), SystemReportCatalog.ProblemValue(55));
        // A missing value reads as Unsupported.
        Assert.Equal(SecureBootState.Unsupported, SystemReportCatalog.ToSecureBootState(null));
    }

    [Fact]
    public void Pcr7AndDeviceEncryptionBlockers()
    {
        var ready = new SecuritySnapshot { TpmVersion = "2.0", FirmwareType = FirmwareType.Uefi, SecureBootEnabled = true };

        // Without elevation the PCR list does not decide the result, so the answer is
        // ElevationRequired even with 7 in it.
        Assert.Equal(Pcr7Configuration.ElevationRequired, SecurityProvider.DeterminePcr7(ready, false, [7]));
        Assert.Equal(Pcr7Configuration.Bound, SecurityProvider.DeterminePcr7(ready, true, [0, 2, 4, 7, 11]));
        // PCR 7 is missing while TPM 2.0, UEFI and Secure Boot are all in place, so binding is
        // possible.
        Assert.Equal(Pcr7Configuration.BindingPossible, SecurityProvider.DeterminePcr7(ready, true, [0, 2, 4, 11]));
        // A TPM below 2.0 rules PCR7 out, and an unknown Secure Boot state counts as binding not
        // possible.
        Assert.Equal(Pcr7Configuration.NotSupported, SecurityProvider.DeterminePcr7(ready with { TpmVersion = "1.2" }, true, [7]));
        Assert.Equal(Pcr7Configuration.BindingNotPossible, SecurityProvider.DeterminePcr7(ready with { SecureBootEnabled = null }, true, [7]));

        Assert.Empty(SecurityProvider.DetermineDeviceEncryptionBlockers(ready, Pcr7Configuration.BindingPossible));
        // Secure Boot off already explains why PCR7 binding is not possible.
        Assert.Equal([DeviceEncryptionBlocker.SecureBootOff],
            SecurityProvider.DetermineDeviceEncryptionBlockers(ready with { SecureBootEnabled = false }, Pcr7Configuration.BindingNotPossible));
        // Blockers come in this order, and with NotSupported the PCR7 blocker follows the TPM and
        // firmware ones.
        Assert.Equal([DeviceEncryptionBlocker.NoTpm20, DeviceEncryptionBlocker.NotUefi, DeviceEncryptionBlocker.Pcr7BindingNotPossible],
            SecurityProvider.DetermineDeviceEncryptionBlockers(ready with { TpmVersion = null, FirmwareType = FirmwareType.Bios }, Pcr7Configuration.NotSupported));
    }

    [Theory]
    [InlineData(19045, WindowsVersion.Win10_22H2, "22H2")]
    [InlineData(18363, WindowsVersion.Win10_1909_19H2, "1909")]
    [InlineData(22631, WindowsVersion.Win11_23H2, "23H2")]
    [InlineData(26200, WindowsVersion.Win11_24H2, "24H2")]
    [InlineData(17200, WindowsVersion.Win10_1809_Redstone5_InsiderPreview, null)]
    public void WindowsBuilds_MapToReleases(int build, WindowsVersion version, string? release)
    {
        // Insider preview builds map to a version that has no release name, so GetVersion gives
        // null.
        WindowsVersionMapping? mapping = WindowsVersionMappings.GetWindowsVersionMapping(build);
        Assert.Equal(version, mapping!.WindowsVersion);
        Assert.Equal(release, WindowsVersionMappings.GetVersion(version));
    }

    [Theory]
    [InlineData("Professional", WindowsEdition.Pro)]
    [InlineData("ProfessionalEducation", WindowsEdition.Education)]
    [InlineData("CoreSingleLanguage", WindowsEdition.Home)]
    [InlineData("IoTEnterpriseS", WindowsEdition.IoT)]
    [InlineData("EnterpriseS", WindowsEdition.Enterprise)]
    [InlineData("ServerDatacenter", WindowsEdition.Server)]
    [InlineData(null, WindowsEdition.Unknown)]
    public void EditionIds_MapToEditions(string? editionId, WindowsEdition edition)
        => Assert.Equal(edition, WindowsEditionMapper.Map(editionId));
}
