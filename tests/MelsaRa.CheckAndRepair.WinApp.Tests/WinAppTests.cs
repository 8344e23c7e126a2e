using MelsaRa.CheckAndRepair.WinApp.Configuration;
using MelsaRa.CheckAndRepair.WinApp.UI.Controls;
using MelsaRa.Shared.CheckAndRepair.Library;
using MelsaRa.Shared.Lib.Base.Settings;

namespace MelsaRa.CheckAndRepair.WinApp.Tests;

// CheckItemRow (ResultState, the state notifications) holds a field of the WPF type Visibility, so
// it does not load here, where the WPF framework is not part of the tests.
public sealed class WinAppTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own folder, removed with its
    /// contents in Dispose.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("checkrepair-app").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void AnOfflineTargetIsDescribedByDriveOrRootLabelAndVersion()
    {
        // The drive is used when set, otherwise the root without its trailing backslash. The label
        // sits in brackets and the version in parentheses.
        Assert.Equal("D:  [Data]  –  Windows 10 Pro (19045.3803)", OfflineTargetItem.Describe(
            new WindowsInstallation { Root = @"D:\", Drive = "D:", VolumeLabel = "Data", ProductName = "Windows 10 Pro", Version = "19045.3803" }));
        Assert.Equal(@"C:\Demo\Disks\C  –  Windows (22631)", OfflineTargetItem.Describe(new WindowsInstallation { Root = @"C:\Demo\Disks\C\", Version = "22631" }));
        // Without a version the product name is left out too, even when it is set.
        Assert.Equal("E:  –  Windows (version unknown)", OfflineTargetItem.Describe(new WindowsInstallation { Root = @"E:\", Drive = "E:", ProductName = "Windows 11 Home" }));
    }

    [Theory]
    [InlineData(" de ", "de-DE")]
    [InlineData("en-gb", "en-GB")]
    [InlineData("  ", null)]
    [InlineData(null, null)]
    [InlineData("xx-nowhere", null)]
    public void TheMediumLanguageIsACultureTheUiCanUseInItsCanonicalName(string? value, string? culture)
    {
        // Input is trimmed and matched without regard to case. A bare language such as "de"
        // becomes a full culture, and blanks, null and unknown names give null.
        Assert.Equal(culture, MediumLanguage.Normalize(value!));
    }

    [Fact]
    public void SettingsSurviveASaveAndALoadAndAMissingFileKeepsTheDefaults()
    {
        string file = Path.Combine(_dir, "MelsaRa", "AlveRo", "usersettings.xml");
        AppUserSettings settings = new();
        // A missing file returns false and leaves the defaults in place.
        Assert.False(settings.InitSettings(file));
        Assert.True(settings.UpdateCheckEnabled);

        settings.AppViewMode = SettingsBase.AppViewModeEnum.Dark;
        settings.Language = "fr";
        settings.LogEnabled = true;
        settings.UpdateCheckEnabled = false;
        // DateTime equality compares ticks only, so the check below does not prove that the Kind
        // survives.
        settings.LastUpdateCheckUtc = new DateTime(2025, 3, 4, 5, 6, 7, DateTimeKind.Utc);
        settings.UpdateAvailableVersion = "2.1.0";
        settings.DoNotShowProductCards = true;
        settings.NewsletterSubscribed = true;
        // The MelsaRa and AlveRo folders do not exist yet, so Save has to create them.
        Assert.True(settings.Save(true));

        AppUserSettings loaded = new();
        Assert.True(loaded.InitSettings(file));
        Assert.Equal(file, loaded.GetConfigFilename());
        Assert.Equal((SettingsBase.AppViewModeEnum.Dark, "fr", true, false, settings.LastUpdateCheckUtc, "2.1.0", true, true),
            (loaded.AppViewMode, loaded.Language, loaded.LogEnabled, loaded.UpdateCheckEnabled, loaded.LastUpdateCheckUtc, loaded.UpdateAvailableVersion, loaded.DoNotShowProductCards, loaded.NewsletterSubscribed));
    }
}
