using System.Globalization;
using MelsaRa.Shared.Lib.UI.Converter;

namespace MelsaRa.Shared.Lib.UI.Tests;

public class ConverterTests
{
    public ConverterTests()
    {
        // The expected strings use '.' for decimals and ',' for grouping. Pinning en-US keeps them
        // independent of the machine's culture.
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("en-US");
    }

    [Fact]
    public void ConvertBytes_PicksTheLargestUnitAndKeepsTheDecimals()
    {
        Assert.Equal("512 Bytes", Converter.Converter.ConvertBytes(512L, 2, false));
        Assert.Equal("1.50 KB", Converter.Converter.ConvertBytes(1536L, 2, false));
        // The ulong overload gives the same result as the long one.
        Assert.Equal("3.00 GB", Converter.Converter.ConvertBytes(3221225472UL, 2, false));
        // 1,047,552 bytes stay in KB as 1,023.00, with a group separator. The unit changes only at
        // 1024 of the smaller unit.
        Assert.Equal("1,023.00 KB", Converter.Converter.ConvertBytes(1023L * 1024, 2, false));
    }

    [Fact]
    public void ConvertBytes_AbbreviatedDropsTrailingZeros()
    {
        Assert.Equal("1.5 KB", Converter.Converter.ConvertBytes(1536L, 2, true));
        Assert.Equal("3 GB", Converter.Converter.ConvertBytes(3221225472L, 2, true));
        Assert.Equal("0 Bytes", Converter.Converter.ConvertBytes(0L, 2, true));
    }

    [Fact]
    public void ConvertBytes_RoundingUpCarriesIntoTheNextUnit()
    {
        // 1,048,575 bytes are 1023.999 KB, which two decimals round to 1024.00.
        Assert.Equal("1.00 MB", Converter.Converter.ConvertBytes(1048575L, 2, false));
    }

    [Fact]
    public void ConvertBytes_NegativeSizeGivesNull()
    {
        Assert.Null(Converter.Converter.ConvertBytes(-1L, 2, true));
    }

    [Fact]
    public void GetScaleAndText_ChoosesTheCommonUnitOfTheLargestValue()
    {
        // The scale is the power of 1024. 5 × 1024³ bytes gives 3, GB.
        Assert.Equal(new KeyValuePair<long, string>(3, "GB"), Converter.Converter.GetScaleAndText(5L * 1024 * 1024 * 1024));
        Assert.Equal(new KeyValuePair<long, string>(0, "Bytes"), Converter.Converter.GetScaleAndText(0));
        // A second argument of 2 yields scale 2, MB, although 100 bytes on their own would give
        // Bytes.
        Assert.Equal(new KeyValuePair<long, string>(2, "MB"), Converter.Converter.GetScaleAndText(100, 2));
    }

    [Fact]
    public void PlainAndNumberFormats_UseGroupSeparators()
    {
        Assert.Equal("1,234,567", Converter.Converter.PrettyNumberConverter(1234567));
        Assert.Equal("1,048,576 Bytes", Converter.Converter.ConvertBytesPlain(1048576, true));
        Assert.Equal("1,048,576", Converter.Converter.ConvertBytesPlain(1048576, false));
    }
}
