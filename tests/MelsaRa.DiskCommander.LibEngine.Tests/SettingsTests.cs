using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.DiskCommander.LibEngine.DataStructures;
using MelsaRa.Shared.Lib.Base.Settings;

namespace MelsaRa.DiskCommander.LibEngine.Tests;

/// <summary>
/// The user settings written by the program and read back by <see cref="SharedConfig.Load"/>.
/// The local application data is pointed at a folder of the test (XDG_DATA_HOME).
/// </summary>
[Collection(SharedConfigCollection.Name)]
public sealed class SettingsTests : IDisposable
{
    private readonly string _data = Path.Combine(Path.GetTempPath(), "DcSettings-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Restored in Dispose so the process gets its own data folder back after the test.
    /// </summary>
    private readonly string? _previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public SettingsTests()
    {
        // The config path checked below lies under this folder, so nothing is written to the real
        // profile.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _data);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previous);
        // SharedConfig is static; a fresh instance keeps loaded values out of later tests.
        SharedConfig.UserSettings = new UserSettings();
        // Tests that never save leave no folder behind.
        if (Directory.Exists(_data))
        {
            Directory.Delete(_data, true);
        }
    }

    [Fact]
    public void UserSettings_SavedAndLoaded_KeepTheirValues()
    {
        var settings = new UserSettings
        {
            Language = "de",
            AppViewMode = SettingsBase.AppViewModeEnum.Dark,
            AutoStartAnalysis = true,
            TreeSortCriterion = TreeSortCriterionEnum.Size,
            ShowToolbar = false,
            MaxLargestItems = 250,
            FileCategories = [new FileCategory(FileCategory.CategoryType.Custom) { Name = "Scans", Extensions = ["tif"] }],
            ExcludedFileObjects = [@"C:\Temp\*"],
            RememberedDrives = [new RememberedDrive { SerialNo = "1234-ABCD", CatalogPath = @"C:\c.db", TotalSize = 1L << 40 }],
            RemoteStorages = [new RemoteStorageConnection { Name = "Backup", Kind = RemoteStorageConnection.KindWebDav, Location = "https://dav.example/x" }],
            FilterList = [new Filter { Pattern = "*.iso", Size = FilterSizeEnum.Large, DateModified = FilterDateModifiedEnum.LastWeek }],
            PinnedFolders = [@"D:\Projects"],
        };
        settings.CloudFolders.IsExcluded = true;
        settings.AnalysisFiles.Add(@"D:\a.oodc");

        Assert.True(settings.Save());
        // The file sits in MelsaRa/DiskCommander under the local application data.
        Assert.Equal(Path.Combine(_data, "MelsaRa", "DiskCommander", "OODiskCommander.cfg"), settings.GetConfigFilename());
        // Enum values are written as lowercase names.
        Assert.Contains("<TreeSortCriterion>size</TreeSortCriterion>", File.ReadAllText(settings.GetConfigFilename()));

        Assert.True(SharedConfig.Load());

        UserSettings loaded = SharedConfig.UserSettings;
        // Load reads the file into a new instance rather than keeping the saved one.
        Assert.NotSame(settings, loaded);
        Assert.Equal("de", loaded.Language);
        // The culture is derived from the language code.
        Assert.Equal("de-DE", loaded.LanguageCulture);
        Assert.Equal(SettingsBase.AppViewModeEnum.Dark, loaded.AppViewMode);
        Assert.True(loaded.AutoStartAnalysis);
        Assert.Equal(TreeSortCriterionEnum.Size, loaded.TreeSortCriterion);
        Assert.False(loaded.ShowToolbar);
        Assert.Equal(250, loaded.MaxLargestItems);
        Assert.Equal("Scans", Assert.Single(loaded.FileCategories).Name);
        Assert.Equal(new[] { "tif" }, loaded.FileCategories[0].Extensions!);
        Assert.Equal(@"C:\Temp\*", Assert.Single(loaded.ExcludedFileObjects));
        // 1 TiB checks that a 64-bit size survives the round trip.
        Assert.Equal(1L << 40, Assert.Single(loaded.RememberedDrives).TotalSize);
        RemoteStorageConnection remote = Assert.Single(loaded.RemoteStorages);
        // The connection's Id is saved and restored, not generated anew.
        Assert.Equal(settings.RemoteStorages[0].Id, remote.Id);
        Assert.False(remote.IsS3);
        Filter filter = Assert.Single(loaded.FilterList);
        Assert.Equal((FilterSizeEnum.Large, FilterDateModifiedEnum.LastWeek), (filter.Size, filter.DateModified));
        Assert.True(loaded.CloudFolders.IsExcluded);
        Assert.Equal(new[] { @"D:\a.oodc" }, loaded.AnalysisFiles);
        Assert.Equal(new[] { @"D:\Projects" }, loaded.PinnedFolders);
    }

    [Fact]
    public void Load_WithoutFiles_GivesTheDefaults_AndAnUnreadableFileFails()
    {
        // With no file, Load succeeds and fills in the defaults, including the default categories.
        Assert.True(SharedConfig.Load());
        Assert.Equal(new UserSettings().MaxLargestItems, SharedConfig.UserSettings.MaxLargestItems);
        Assert.Equal(SharedConfig.GetDefaultFileCategories().Count, SharedConfig.UserSettings.FileCategories.Count);
        Assert.Empty(SharedConfig.UserSettings.ExcludedFileObjects);

        Directory.CreateDirectory(Path.GetDirectoryName(SharedConfig.ConfigFullPathFilename)!);
        // Truncated XML.
        File.WriteAllText(SharedConfig.ConfigFullPathFilename, "<Settings><Language>");

        Assert.False(SharedConfig.Load());
        // Over the broken file, only a load that resets the user settings succeeds.
        Assert.True(SharedConfig.Load(resetUserSettings: true));
    }

    [Fact]
    public void LoadedDrives_AreAddedOnceAndUnloadedIgnoringCase()
    {
        SharedConfig.UserSettings = new UserSettings();

        // Paths differing only in case are added once. The disk image goes to its own list.
        SharedConfig.AddNewAnalysisFile(@"D:\Snap.oodc");
        SharedConfig.AddNewAnalysisFile(@"d:\snap.OODC");
        SharedConfig.AddNewDiskImageFile(@"E:\image.omg");
        Assert.Single(SharedConfig.UserSettings.AnalysisFiles);

        // Unloading matches paths ignoring case.
        SharedConfig.UnloadSnapshotFile(@"D:\SNAP.oodc");
        SharedConfig.UnloadDiskImageFile(@"e:\IMAGE.omg");
        Assert.Empty(SharedConfig.UserSettings.AnalysisFiles);
        Assert.Empty(SharedConfig.UserSettings.DiskImageFiles);
    }

    [Fact]
    public void UpdateSetting_ReportsAChange_AndLeavesAnUndecidedBoxAlone()
    {
        var settings = new UserSettings { ShowToolbar = true, AutoStartAnalysis = null };

        // UpdateSetting returns true only when the stored value changes.
        Assert.False(SharedConfig.UpdateSetting(true, settings, nameof(UserSettings.ShowToolbar)));
        Assert.True(SharedConfig.UpdateSetting(false, settings, nameof(UserSettings.ShowToolbar)));
        Assert.False(settings.ShowToolbar);
        // Null, an undecided box, leaves the value alone.
        Assert.False(SharedConfig.UpdateSetting(null, settings, nameof(UserSettings.ShowToolbar)));
        // A property that was null can still be set.
        Assert.True(SharedConfig.UpdateSetting(true, settings, nameof(UserSettings.AutoStartAnalysis)));
        Assert.True(settings.AutoStartAnalysis);
        // Only boolean properties can be updated this way.
        Assert.Throws<ArgumentException>(() => SharedConfig.UpdateSetting(true, settings, nameof(UserSettings.Language)));
    }

    [Fact]
    public void CommandLine_AppliesEveryValidSwitch_AndFailsOnAnUnknownOne()
    {
        var start = new AppStartUI();

        // Switch names ignore case, quotes around a value are dropped, and the language code comes
        // back in upper case.
        Assert.True(start.ParseParameters(["/SCAN:\"C:\\Data\"", "/export:C:\\out.csv", "/REPORT:Folders", "/TOP:25", "/lang:fr", "/unregistershell"]));
        Assert.Equal(@"C:\Data", start.Param.ScanPath);
        Assert.Equal(@"C:\out.csv", start.Param.ExportPath);
        Assert.Equal(CliReportKind.Folders, start.Param.ReportKind);
        Assert.Equal(25, start.Param.TopCount);
        Assert.Equal("FR", start.Param.LangCode);
        Assert.True(start.Param.UnregisterShellIntegration);
        Assert.False(start.Param.RegisterShellIntegration);

        var bad = new AppStartUI();
        // "/TOP:0" is out of range and "/what" is unknown, so parsing fails. The valid
        // "/BACKGROUND" is still applied.
        Assert.False(bad.ParseParameters(["/TOP:0", "/BACKGROUND", "/what"]));
        Assert.True(bad.Param.RunApplicationInBackground);
        Assert.Equal(0, bad.Param.TopCount);
    }
}
