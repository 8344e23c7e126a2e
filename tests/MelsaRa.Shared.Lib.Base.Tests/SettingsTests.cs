using System.Xml.Serialization;
using MelsaRa.Shared.Lib.Base.Settings;

namespace MelsaRa.Shared.Lib.Base.Tests;

public sealed class SettingsTests : IDisposable
{
    /// <summary>
    /// The root name matches the one BasicUserSettings reads, so the same file can be loaded by
    /// either type.
    /// </summary>
    [XmlRoot("Settings")]
    public class TestSettings : BasicUserSettings
    {
        public string? FileName;

        public List<string> Folders { get; set; } = [];

        public override string GetConfigFilename() => FileName ?? string.Empty;
    }

    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own folder and Dispose
    /// removes it.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "SettingsTests-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_folder))
        {
            Directory.Delete(_folder, true);
        }
    }

    [Fact]
    public void Save_ThenLoad_GivesTheSameValues()
    {
        // The "sub" folder does not exist yet, so Save has to create the missing folders.
        var file = Path.Combine(_folder, "sub", "settings.xml");
        var settings = new TestSettings
        {
            FileName = file,
            AppViewMode = SettingsBase.AppViewModeEnum.Dark,
            Language = "fr",
            WindowPosition = "10,20,300,400",
            LogEnabled = true,
            LogLevel = 30,
            Folders = [@"C:\Temp\*", "D:\\"]
        };

        Assert.True(settings.Save(true));
        var loaded = Assert.IsType<TestSettings>(SettingsBase.Load(typeof(TestSettings), file));

        Assert.Equal(SettingsBase.AppViewModeEnum.Dark, loaded.AppViewMode);
        Assert.Equal("fr", loaded.Language);
        // LanguageCulture is derived from the stored code: "fr" becomes "fr-FR".
        Assert.Equal("fr-FR", loaded.LanguageCulture);
        Assert.Equal("10,20,300,400", loaded.WindowPosition);
        Assert.True(loaded.LogEnabled);
        Assert.Equal(30, loaded.LogLevel);
        Assert.Equal(settings.Folders, loaded.Folders);

        // The basic values alone can be read from the same file.
        var basic = new BasicUserSettings();
        Assert.True(basic.Init(file));
        Assert.Equal("fr", basic.Language);
        Assert.Equal(file, basic.GetConfigFilename());
    }

    [Fact]
    public void Save_WithoutLogSettings_KeepsTheStoredLogSettings()
    {
        var file = Path.Combine(_folder, "settings.xml");
        var settings = new TestSettings { FileName = file, LogEnabled = false, LogLevel = 20, Language = "de" };
        Assert.True(settings.Save(true));

        settings.LogEnabled = true;
        settings.LogLevel = 10;
        settings.Language = "it";
        // With saveLogSettings false, the file keeps LogEnabled false and LogLevel 20, while
        // Language still changes to "it".
        Assert.True(settings.Save(saveLogSettings: false));

        var loaded = Assert.IsType<TestSettings>(SettingsBase.Load(typeof(TestSettings), file));
        Assert.False(loaded.LogEnabled);
        Assert.Equal(20, loaded.LogLevel);
        Assert.Equal("it", loaded.Language);
    }

    [Fact]
    public void Load_OfAMissingOrBrokenFile_GivesNull_AndSaveReplacesIt()
    {
        Directory.CreateDirectory(_folder);
        var broken = Path.Combine(_folder, "broken.xml");
        // The XML is cut off in the middle of a closing tag.
        File.WriteAllText(broken, "<Settings><Language>de</Lang");

        Assert.Null(SettingsBase.Load(typeof(TestSettings), Path.Combine(_folder, "missing.xml")));
        Assert.Null(SettingsBase.Load(typeof(TestSettings), broken));

        var settings = new BasicUserSettings();
        // A fresh instance has no file name, so Save fails.
        Assert.False(new BasicUserSettings().Save(true));
        Assert.False(settings.Init(broken));
        // The file name is kept even when reading failed, so saving replaces the broken file.
        Assert.True(settings.Save(true));
        Assert.IsType<BasicUserSettings>(SettingsBase.Load(typeof(BasicUserSettings), broken));
    }

    /// <summary>
    /// The code is trimmed before lookup; a bare "en" maps to "en-US". Empty or unknown codes give
    /// an empty string instead of throwing.
    /// </summary>
    [Theory]
    [InlineData("de", "de-DE")]
    [InlineData(" en ", "en-US")]
    [InlineData("en-GB", "en-GB")]
    [InlineData("", "")]
    [InlineData("xx-nonsense", "")]
    public void ConvertLangCodeToCulture_GivesASpecificCulture(string? code, string expected)
    {
        Assert.Equal(expected, SettingsBase.ConvertLangCodeToCulture(code));
    }

    [Fact]
    public void LanguageNames_AreNativeAndCapitalized()
    {
        Assert.Equal("Deutsch", SettingsBase.CapitalizeFirstLetter(SettingsBase.GetCultureName("de")));
        Assert.Equal("Français", SettingsBase.CapitalizeFirstLetter(SettingsBase.GetCultureName("fr-FR")));
        // An unknown code is returned unchanged as its own name.
        Assert.Equal("qq", SettingsBase.GetCultureName("qq"));
    }
}
