using System.Globalization;
using MelsaRa.ValnoLio.Desktop.Demo;
using MelsaRa.ValnoLio.Desktop.Registry;

namespace MelsaRa.ValnoLio.Desktop.Tests;

public sealed class RegistryValuesTests : IDisposable
{
    private readonly TempTree _tree = new();

    public void Dispose() => _tree.Dispose();

    [Fact]
    public void FileRegistryValues_ReadsFourFieldLines_CaseInsensitive_DwordAndStringApart()
    {
        // Each line holds four tab-separated fields: key, value name, kind, data.
        string file = _tree.File("demo-registry.txt", string.Join("\n",
            "# comment\tx\tdword\t1",
            "",
            @"\SOFTWARE\Vendor\App\	Order	dword	7",
            @"SOFTWARE\Vendor\App	Name	string	Shell",
            @"SOFTWARE\Vendor\App	Broken	dword	seven",
            @"SOFTWARE\Vendor\App	Three	string",
            @"SOFTWARE\Vendor\App	Five	string	a	b",
            @"SOFTWARE\Vendor\App	Name	string	Later"));

        FileRegistryValues values = new(file);

        Assert.Equal(3, values.Count);
        // Key and value names match without regard to case.
        Assert.Equal(7, values.GetDword(@"software\vendor\APP", "order"));
        // Leading and trailing backslashes of the key are ignored.
        Assert.Equal(7, values.GetDword(@"\SOFTWARE\Vendor\App\", "Order"));
        // A later duplicate replaces the earlier one.
        Assert.Equal("Later", values.GetString(@"SOFTWARE\Vendor\App", "NAME"));
        // The other kind, an unparsable dword and short or long lines give nothing.
        Assert.Null(values.GetString(@"SOFTWARE\Vendor\App", "Order"));
        Assert.Null(values.GetDword(@"SOFTWARE\Vendor\App", "Name"));
        Assert.Null(values.GetDword(@"SOFTWARE\Vendor\App", "Broken"));
        Assert.Null(values.GetString(@"SOFTWARE\Vendor\App", "Three"));
        Assert.Null(values.GetString(@"SOFTWARE\Vendor\App", "Five"));

        // A file that does not exist gives an empty set rather than an exception.
        FileRegistryValues missing = new(Path.Combine(_tree.Root, "none.txt"));
        Assert.Equal(0, missing.Count);
        Assert.Null(missing.GetDword(@"SOFTWARE\Vendor\App", "Order"));
    }

    [Theory]
    [InlineData("  fr ", "fr")]
    [InlineData("no-such-culture", null)]
    [InlineData(null, null)]
    public void MediumCulture_OnlyPredefinedCultures(string? stored, string? expected)
    {
        // A null stored value writes an empty file, so no language is stored at all.
        string file = _tree.File("registry.txt",
            stored is null ? "" : $"{ProductSettings.SubProductKey}\t{ProductSettings.LanguageValue}\tstring\t{stored}");

        CultureInfo? culture = ProductSettings.MediumCulture(new FileRegistryValues(file));

        // Surrounding spaces are trimmed, and a name that is not a predefined culture gives null.
        Assert.Equal(expected, culture?.Name);
    }
}
