using MelsaRa.Shared.Lib.UI.Support;

namespace MelsaRa.Shared.Lib.UI.Tests;

public class SupportTests
{
    [Fact]
    public void WindowPlacement_RoundTripsAndRejectsDamagedText()
    {
        // Ten comma-separated integers, negatives allowed. Format reproduces the parsed text
        // exactly.
        Assert.True(WindowPlacement.TryParse("0,3,-1,-1,-8,-8,100,50,900,650", out var placement));
        Assert.Equal("0,3,-1,-1,-8,-8,100,50,900,650", WindowPlacement.Format(placement));

        Assert.False(WindowPlacement.TryParse(null, out _));
        // Fewer than ten fields, or a non-numeric field, makes the whole text invalid.
        Assert.False(WindowPlacement.TryParse("1,2,3", out _));
        Assert.False(WindowPlacement.TryParse("0,1,0,0,0,0,100,50,abc,650", out _));
        // An empty rectangle would leave the window where nobody can reach it.
        Assert.False(WindowPlacement.TryParse("0,1,0,0,0,0,100,50,100,650", out _));
    }

    [Fact]
    public void ValidPaths_RefusesNamesWindowsCannotCreate()
    {
        Assert.True(ValidPaths.IsValidDirectoryName("Photos 2024"));
        // Reserved device names match only as a whole name or before an extension, as "lpt1.txt"
        // shows. "Console" is allowed, while "CON" is not.
        Assert.True(ValidPaths.IsValidDirectoryName("Console"));
        Assert.False(ValidPaths.IsValidDirectoryName(""));
        Assert.False(ValidPaths.IsValidDirectoryName("a/b"));
        Assert.False(ValidPaths.IsValidDirectoryName("what?"));
        // Windows drops a trailing dot, so such a name could not be created as written.
        Assert.False(ValidPaths.IsValidDirectoryName("trailing."));
        Assert.False(ValidPaths.IsValidDirectoryName(".."));
        Assert.False(ValidPaths.IsValidDirectoryName("CON"));
        Assert.False(ValidPaths.IsValidDirectoryName("lpt1.txt"));
        Assert.Contains("?", ValidPaths.ForbiddenCharacters);
    }

    [Fact]
    public void ResDictSwitch_PutsTheSharedThemeFirstSoProductsOverrideIt()
    {
        // Blank entries are dropped, and the shared folder is moved first without being repeated.
        // A folder without a trailing slash gets one.
        IReadOnlyList<string> folders = ResDictSwitch.ThemeFolders(
            ["pack://application:,,,/Product;component/Dictionaries", ResDictSwitch.SharedThemeFolder, " "]);
        Assert.Equal([ResDictSwitch.SharedThemeFolder, "pack://application:,,,/Product;component/Dictionaries/"], folders);

        // For each folder, Styles.xaml comes before Dark.xaml, so the dark colors override the
        // base styles.
        Assert.Equal(
            [ResDictSwitch.SharedThemeFolder + "Styles.xaml", ResDictSwitch.SharedThemeFolder + "Dark.xaml"],
            ResDictSwitch.DictionaryUris([ResDictSwitch.SharedThemeFolder], dark: true));
    }

    [Fact]
    public void SupportText_CollectsLinesAndFileContents()
    {
        string file = Path.Combine(Path.GetTempPath(), "supporttext-" + Guid.NewGuid().ToString("N") + ".xml");
        File.WriteAllText(file, "<Settings><Language>de</Language></Settings>");
        try
        {
            var text = new SupportText("Product", "1.2.3");
            // A null value is written as "-".
            text.AddText("Status", null);
            text.AddSeparator();
            text.AddFile("UserSettings", file);
            // A missing file does not throw. Its line reads "(file not found)" instead of the
            // content.
            text.AddFile("Missing", file + ".gone");

            string result = text.Text;
            Assert.StartsWith("Product 1.2.3", result);
            Assert.Contains("Status: -", result);
            Assert.Contains("UserSettings: " + file + Environment.NewLine + "<Settings><Language>de</Language></Settings>", result);
            Assert.Contains("Missing: " + file + ".gone" + Environment.NewLine + "(file not found)", result);
        }
        finally
        {
            File.Delete(file);
        }
    }
}
