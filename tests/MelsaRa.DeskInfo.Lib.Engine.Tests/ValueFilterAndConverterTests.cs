using System.Globalization;

namespace MelsaRa.DeskInfo.Lib.Engine.Tests;

public class ValueFilterAndConverterTests
{
    /// <summary>
    /// These count as placeholders: OEM filler text in any case with outer spaces, a run of one
    /// repeated character, a single character, and blank text.
    /// </summary>
    [Theory]
    [InlineData("To be filled by O.E.M.")]
    [InlineData("  default STRING ")]
    [InlineData("System Serial Number")]
    [InlineData("??????")]
    [InlineData("000000")]
    [InlineData("1111")]
    [InlineData("X")]
    [InlineData("   ")]
    public void Filter_DropsOemPlaceholders(string value)
    {
        // All three entry points must agree: true from ShouldFilterValue, empty string from
        // FilterValue and null from FilterValueOrNull.
        Assert.True(SystemInfoValueFilter.ShouldFilterValue(value));
        Assert.Equal(string.Empty, SystemInfoValueFilter.FilterValue(value));
        Assert.Null(SystemInfoValueFilter.FilterValueOrNull(value));
    }

    [Fact]
    public void Filter_KeepsRealValuesTrimmed()
    {
        Assert.Equal("Example Computer Inc.", SystemInfoValueFilter.FilterValueOrNull("  Example Computer Inc. "));
        // "1010" is kept while "1111" is dropped, so only a run of one single repeated digit
        // counts as filler.
        Assert.Equal("1010", SystemInfoValueFilter.FilterValue("1010"));
    }

    [Fact]
    public void ToInt64_AndToUInt64_GiveNullInsteadOfWrapping()
    {
        // ulong.MaxValue is above long.MaxValue, so the result is null rather than a wrapped
        // negative number.
        Assert.Null(WmiQuery.ToInt64(ulong.MaxValue));
        Assert.Equal(42L, WmiQuery.ToInt64(" 42 "));
        // Text must hold a whole number, but a double is rounded: 2.6 gives 3.
        Assert.Null(WmiQuery.ToInt64("1.5"));
        Assert.Equal(3L, WmiQuery.ToInt64(2.6));
        Assert.Equal(7L, WmiQuery.ToInt64((ushort)7));
        Assert.Null(WmiQuery.ToInt64(new object()));
        // A negative number has no unsigned value, whether it comes in as a long or an int.
        Assert.Null(WmiQuery.ToUInt64(-1L));
        Assert.Null(WmiQuery.ToUInt64(-1));
        Assert.Equal(5UL, WmiQuery.ToUInt64("5"));
    }

    [Fact]
    public void ToDateTime_TreatsZeroAndShortDatesAsMissing()
    {
        var date = new DateTime(2024, 5, 17, 8, 30, 0);
        Assert.Equal(date, WmiQuery.ToDateTime(date));
        // The all-zero WMI timestamp, a four-digit string and a plain integer all give null.
        Assert.Null(WmiQuery.ToDateTime("00000000000000.000000+000"));
        Assert.Null(WmiQuery.ToDateTime("2024"));
        Assert.Null(WmiQuery.ToDateTime(20240517));
    }

    [Fact]
    public void ToValue_ConvertsByKind()
    {
        Assert.True(WmiQuery.ToValue(null!, SystemReportValueKind.Text).IsEmpty);
        Assert.Equal(SystemReportValue.Bytes(1024), WmiQuery.ToValue("1024", SystemReportValueKind.Bytes));
        Assert.Equal(SystemReportValue.MegaHertz(3600), WmiQuery.ToValue(3600u, SystemReportValueKind.MegaHertz));
        // Zero MegaHertz counts as a missing reading.
        Assert.True(WmiQuery.ToValue(0, SystemReportValueKind.MegaHertz).IsEmpty);
        // Only a real bool is a boolean.
        Assert.True(WmiQuery.ToValue("True", SystemReportValueKind.Boolean).IsEmpty);
        Assert.Equal(SystemReportValue.Boolean(false), WmiQuery.ToValue(false, SystemReportValueKind.Boolean));

        // An array becomes a TextList even when Text was asked for. Items are trimmed and null or
        // empty items are dropped, so this gives ["a", "b"].
        SystemReportValue list = WmiQuery.ToValue(new object?[] { " a ", null, "", "b" }, SystemReportValueKind.Text);
        Assert.Equal(SystemReportValueKind.TextList, list.Kind);
        Assert.Equal(["a", "b"], (IEnumerable<string>)list.Raw!);
        // A single string asked for as TextList becomes a list with one item.
        Assert.Equal(["x"], (IEnumerable<string>)WmiQuery.ToValue("x", SystemReportValueKind.TextList).Raw!);
        Assert.Equal(SystemReportValue.Text("5"), WmiQuery.ToValue(5, SystemReportValueKind.Text));
    }

    [Fact]
    public void ServiceStates_ParseFromScmText_ElseStayText()
    {
        // Case and spacing are ignored when matching service text to enum members. Text that
        // matches no member stays Text.
        Assert.Equal(SystemReportValue.Enum(SystemServiceState.StartPending), ServiceReportValues.Parse<SystemServiceState>("start pending"));
        Assert.Equal(SystemReportValue.Enum(SystemServiceType.FileSystemDriver), ServiceReportValues.Parse<SystemServiceType>(" File System Driver "));
        Assert.Equal(SystemReportValue.Text("Degraded"), ServiceReportValues.Parse<SystemServiceState>("Degraded"));
        Assert.True(ServiceReportValues.Parse<SystemServiceStartMode>(null).IsEmpty);
    }

    /// <summary>
    /// A run of capitals stays together until a capital that starts a word. Digits stay with the
    /// letters before them, and underscores become spaces.
    /// </summary>
    [Theory]
    [InlineData("StartPending", "Start Pending")]
    [InlineData("TPMVersion", "TPM Version")]
    [InlineData("Win10_22H2", "Win10 22H2")]
    [InlineData("Pcr7BindingNotPossible", "Pcr7 Binding Not Possible")]
    [InlineData("OnAC", "On AC")]
    public void Humanize_SplitsIdentifiersIntoWords(string name, string expected)
        => Assert.Equal(expected, SystemReportFormatter.Humanize(name));

    [Fact]
    public void Formatter_RendersEachKind()
    {
        var formatter = new SystemReportFormatter(CultureInfo.InvariantCulture);
        string Format(SystemReportValue value, bool mask = false) => formatter.FormatValue(value, mask);

        // Bytes use binary units: 1610612736 = 1.5 × 1024³. Bits per second use decimal units: 10⁹
        // is 1 Gbit/s.
        Assert.Equal("1.5 GB", Format(SystemReportValue.Bytes(1610612736)));
        Assert.Equal("512 bytes", Format(SystemReportValue.Bytes(512)));
        Assert.Equal("1 Gbit/s", Format(SystemReportValue.BitsPerSecond(1_000_000_000)));
        Assert.Equal("2 d 03:04:05", Format(SystemReportValue.Duration(new TimeSpan(2, 3, 4, 5))));
        Assert.Equal("87.5 %", Format(SystemReportValue.Percent(87.5)));
        Assert.Equal("0x10DE", Format(SystemReportValue.Hex(0x10DE)));
        Assert.Equal("Yes", Format(SystemReportValue.Boolean(true)));
        Assert.Equal("Fully Charged", Format(SystemReportValue.Enum(BatteryStatus.FullyCharged)));
        Assert.Equal("a\nb", Format(SystemReportValue.TextList(["a", "b"])));
        // A sensitive value is hidden only when mask is true. Empty stays empty even when masked.
        Assert.Equal("SN-1", Format(SystemReportValue.Text("SN-1").AsSensitive()));
        Assert.Equal(formatter.MaskedText, Format(SystemReportValue.Text("SN-1").AsSensitive(), mask: true));
        Assert.Equal(string.Empty, Format(SystemReportValue.Empty, mask: true));
    }
}
