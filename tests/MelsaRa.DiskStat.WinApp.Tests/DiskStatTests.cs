/*
 * Tests the plain logic behind the disk statistics app: the linear forecast, the filter summary
 * text, the disk cleaner's scan, the export of marked files, drop-target checks, error texts for
 * failed file operations and the category view models. Each test works in its own temporary
 * folder, which is created per test instance and deleted with its contents on Dispose. The cleaner
 * tests point TMPDIR, HOME or XDG_DATA_HOME into that folder only while the classifier is
 * constructed and then restore them. They therefore rely on the classifier taking these locations
 * when it is built.
 */
using MelsaRa.DiskCommander.LibEngine.DataStructures;
using MelsaRa.DiskStat.WinApp.Helpers;
using MelsaRa.DiskStat.WinApp.Logic;
using MelsaRa.DiskStat.WinApp.Logic.Cleanup;
using MelsaRa.DiskStat.WinApp.Logic.Extrapolation;
using MelsaRa.DiskStat.WinApp.ViewModels;
using R = MelsaRa.DiskStat.WinApp.Properties.Resources;

namespace MelsaRa.DiskStat.WinApp.Tests;

// FileObject, the pages and the dialogs hold WPF types, so they do not load here, where the WPF
// framework is not part of the tests; the tests go through the plain logic the pages rest on.
public sealed class DiskStatTests : IDisposable
{
    /// <summary>
    /// xUnit creates one instance per test, so each test gets a new folder under the system temp
    /// folder and no files are shared between tests.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("diskstat").FullName;

    /// <summary>
    /// The recursive delete also removes everything the tests wrote below the folder.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void TheUsedSpaceForecastFollowsTheLineThroughTheDailyValuesAndRefusesUnpairedData()
    {
        // Used space of 10, 12, 14 and 16 GB on days 0 to 3: 20 GB on day 5.
        double[] days = [0, 10, 1, 12, 2, 14, 3, 16];

        // The array alternates day and value, giving x = 0..3 and y = 10..16. The slope is 2 and
        // the intercept 10, so 10 + 2·5 = 20, compared to six decimal places.
        Assert.Equal(20, Extrapolation.calculateLinearRegression(days, 5), 6);
        // Three values cannot form day/value pairs. Any exception type satisfies the check.
        Assert.ThrowsAny<Exception>(() => Extrapolation.calculateLinearRegression([1, 2, 3], 1));
        Assert.ThrowsAny<Exception>(() => Extrapolation.calculateLinearRegression(null!, 1));
    }

    [Fact]
    public void TheFilterSummaryShowsThePatternAndOneMarkerPerActiveCriterion()
    {
        // A size criterion with current-folder scope puts only the size marker after the pattern.
        // The current-folder scope adds no marker of its own.
        var filter = new FilterVM(new Filter { Pattern = "*.iso", Size = FilterSizeEnum.Large, Scope = FilterScopeEnum.CurrentFolder });
        Assert.Equal(("*.iso " + R.FilterVM_Filter_HasSize).Trim(), filter.ToString());

        // A regex pattern is prefixed with [*]. Scope is left at its default, which adds the
        // all-subfolders marker, and the date criterion appends its own marker right after it.
        var regex = new FilterVM(new Filter { Pattern = "a.*", UseRegex = true, DateModified = FilterDateModifiedEnum.ThisWeek });
        Assert.Equal(("[*] a.* " + R.FilterVM_Filter_ScopeAllSubFolders + R.FilterVM_Filter_HasDateModified).Trim(), regex.ToString());

        // Without a pattern, the no-pattern text takes the pattern's place before the markers.
        var sizeOnly = new FilterVM(new Filter { Size = FilterSizeEnum.Tiny, Scope = FilterScopeEnum.CurrentFolder });
        Assert.Equal((R.FilterVM_Filter_NoPattern + " " + R.FilterVM_Filter_HasSize).Trim(), sizeOnly.ToString());

        // A default Filter is summed up by the has-data text alone, even though its scope is the
        // same default that added the subfolders marker in the regex case.
        Assert.Equal(R.FilterVM_Filter_HasData, new FilterVM(new Filter()).ToString());
    }

    [Fact]
    public void TheDiskCleanerFindsTemporaryFilesAndOldDownloadsBelowTheChosenRootOnly()
    {
        string temp = Directory.CreateDirectory(Path.Combine(_dir, "tmp")).FullName;
        string home = Directory.CreateDirectory(Path.Combine(_dir, "home")).FullName;
        string downloads = Directory.CreateDirectory(Path.Combine(home, "Downloads")).FullName;
        File.WriteAllBytes(Path.Combine(temp, "setup.tmp"), new byte[300]);
        string oldDownload = Path.Combine(downloads, "old.zip");
        File.WriteAllBytes(oldDownload, new byte[1000]);
        // Dated 120 days back so that it counts as an old download. new.zip keeps the current time
        // and must not be found.
        File.SetLastWriteTime(oldDownload, DateTime.Now.AddDays(-120));
        File.WriteAllBytes(Path.Combine(downloads, "new.zip"), new byte[50]);

        // The process environment is shared by all tests, so the previous values are kept for
        // restoring.
        string? savedTemp = Environment.GetEnvironmentVariable("TMPDIR");
        string? savedHome = Environment.GetEnvironmentVariable("HOME");
        CleanableItemClassifier classifier;
        try
        {
            Environment.SetEnvironmentVariable("TMPDIR", temp + Path.DirectorySeparatorChar);
            Environment.SetEnvironmentVariable("HOME", home);
            // Built while the variables point into the test folder. They are restored before the
            // scan, so the later asserts only pass if the temp and home locations are taken here.
            classifier = new CleanableItemClassifier();
        }
        finally
        {
            // Restored in finally, so the variables are reset even if the constructor throws.
            Environment.SetEnvironmentVariable("TMPDIR", savedTemp);
            Environment.SetEnvironmentVariable("HOME", savedHome);
        }

        var progress = new List<int>();
        // The scan root is the test folder, which holds both tmp and home. Every reported
        // percentage is recorded.
        var items = classifier.ScanForCleanableItems(_dir, (percent, _) => progress.Add(percent));

        // Assert.Single with a predicate also fails if the category turns up more than once.
        var tempFile = Assert.Single(items, item => item.Category == CleanableItemCategory.TemporaryFiles);
        Assert.Equal(Path.Combine(temp, "setup.tmp"), tempFile.FullPath);
        Assert.Equal(RiskLevel.Safe, tempFile.RiskLevel);
        Assert.Equal(300, tempFile.SizeOnDisk);
        var download = Assert.Single(items, item => item.Category == CleanableItemCategory.OldDownloads);
        Assert.Equal(oldDownload, download.FullPath);
        Assert.Equal(RiskLevel.Medium, download.RiskLevel);
        // 300 bytes from setup.tmp plus 1000 from old.zip make 1300. The 50 bytes of new.zip are
        // not counted.
        Assert.Equal(1300, classifier.GetTotalSize(items));
        // The last progress report is 100.
        Assert.Equal(100, progress[^1]);

        // A root that does not exist yields an empty result rather than an exception.
        Assert.Empty(classifier.ScanForCleanableItems(downloads + "-elsewhere"));
        // Scanning only the temp folder leaves out the downloads, because they lie outside that
        // root.
        Assert.DoesNotContain(classifier.ScanForCleanableItems(temp), item => item.Category == CleanableItemCategory.OldDownloads);
    }

    [Fact]
    public void TheDiskCleanerFindsTheRecycleBinOldLogsAndThumbnailsInTheChosenRoot()
    {
        // A recycle bin with a per-user subfolder, placed directly under the scan root.
        string bin = Directory.CreateDirectory(Path.Combine(_dir, "$Recycle.Bin", "S-1-5-21")).FullName;
        File.WriteAllBytes(Path.Combine(bin, "$R1.txt"), new byte[400]);
        string oldLog = Path.Combine(_dir, "setup.log");
        File.WriteAllBytes(oldLog, new byte[70]);
        // A log 45 days old counts as an old log. new.log has the current time and is not listed.
        File.SetLastWriteTime(oldLog, DateTime.Now.AddDays(-45));
        File.WriteAllBytes(Path.Combine(_dir, "new.log"), new byte[5]);
        File.WriteAllBytes(Path.Combine(_dir, "Thumbs.db"), new byte[20]);

        // No environment variables are changed here, because these items are found inside the
        // chosen root itself.
        var classifier = new CleanableItemClassifier();
        var items = classifier.ScanForCleanableItems(_dir);

        var recycleBin = Assert.Single(items, item => item.Category == CleanableItemCategory.RecycleBin);
        // The bin is reported as the $Recycle.Bin folder itself, sized by the 400 bytes of the
        // file nested inside it.
        Assert.Equal(Path.Combine(_dir, "$Recycle.Bin"), recycleBin.FullPath);
        Assert.Equal(400, recycleBin.SizeOnDisk);
        Assert.Equal(oldLog, Assert.Single(items, item => item.Category == CleanableItemCategory.LogFiles).FullPath);
        Assert.Equal(20, Assert.Single(items, item => item.Category == CleanableItemCategory.ThumbnailCache).SizeOnDisk);

        var found = new List<CleanableItem>();
        // With no progress callback but an item callback, each found item is also handed to the
        // callback. This happens in the same order as the returned list.
        classifier.ScanForCleanableItems(_dir, null, found.Add);
        Assert.Equal(items.Select(item => item.FullPath), found.Select(item => item.FullPath));
    }

    [Fact]
    public void TheDiskCleanerFindsTheCacheInsideEachBrowserProfile()
    {
        string local = Directory.CreateDirectory(Path.Combine(_dir, "local")).FullName;
        // A browser profile folder under the local data folder. The Cache folder inside the
        // Default profile is what should be found.
        string cache = Directory.CreateDirectory(Path.Combine(local, "Google", "Chrome", "User Data", "Default", "Cache")).FullName;
        File.WriteAllBytes(Path.Combine(cache, "data_1"), new byte[200]);

        string? savedData = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        CleanableItemClassifier classifier;
        try
        {
            // On Unix, .NET takes LocalApplicationData from XDG_DATA_HOME, so this points it at
            // local while the classifier is built.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", local);
            classifier = new CleanableItemClassifier();
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", savedData);
        }

        // The scan root is the test folder containing local. The profile's Cache folder is
        // reported as a single item of 200 bytes.
        var browserCache = Assert.Single(classifier.ScanForCleanableItems(_dir), item => item.Category == CleanableItemCategory.BrowserCache);
        Assert.Equal(cache, browserCache.FullPath);
        Assert.Equal(200, browserCache.SizeOnDisk);
    }

    [Fact]
    public void TheMarkedFilesExportWritesOnePathALineAndTheNoticeAndReportsAnUnwritableTarget()
    {
        string file = Path.Combine(_dir, "marked.scr");
        // Save reports success with true. A path with quotes and a space is written exactly as
        // given.
        Assert.True(Logic.ScrExport.ScrExport.Save([@"""C:\Data\a b.iso""", @"C:\Data\c.bin"], file));

        string[] lines = File.ReadAllLines(file);
        Assert.Equal(@"""C:\Data\a b.iso""", lines[0]);
        Assert.Equal(@"C:\Data\c.bin", lines[1]);
        // The notice starting with "Created with " is the last non-empty line, after the paths.
        Assert.StartsWith("Created with ", lines.Last(line => line.Length > 0));

        // With no paths, the file is written empty, without the notice, and Save still reports
        // success.
        Assert.True(Logic.ScrExport.ScrExport.Save([], file));
        Assert.Equal(string.Empty, File.ReadAllText(file));
        // A target inside a folder that does not exist makes Save return false instead of
        // throwing.
        Assert.False(Logic.ScrExport.ScrExport.Save(["x"], Path.Combine(_dir, "missing", "marked.scr")));
    }

    [Fact]
    public void ADropIsRefusedIntoTheDraggedFolderItselfBelowItOrWhereAllSourcesAlreadyLie()
    {
        // Neither folder is created, so the checks run on the path strings alone.
        string data = Path.Combine(_dir, "Data");
        string photos = Path.Combine(data, "Photos");

        // Dropping Photos into the folder two levels above it is allowed.
        Assert.True(DragDropHelper.ValidateSourceAndTarget([photos], _dir));
        Assert.False(DragDropHelper.ValidateSourceAndTarget([photos], photos));
        // A folder below the dragged folder is refused as a target.
        Assert.False(DragDropHelper.ValidateSourceAndTarget([data], Path.Combine(photos, "2024")));
        // a.txt and Photos both lie directly in Data already, so dropping into Data is refused.
        Assert.False(DragDropHelper.ValidateSourceAndTarget([Path.Combine(data, "a.txt"), photos], data));
        // b.txt lies elsewhere, and one source not yet in Data is enough to allow the drop.
        Assert.True(DragDropHelper.ValidateSourceAndTarget([Path.Combine(_dir, "b.txt"), photos], data));
        // An empty source list is refused.
        Assert.False(DragDropHelper.ValidateSourceAndTarget([], data));
    }

    [Fact]
    public void AFailedFileOperationIsReportedByItsCause()
    {
        Assert.Equal(R.FileOp_Error_AccessDenied, FileOperationErrorHandler.GetLocalizedErrorMessage(new UnauthorizedAccessException()));
        Assert.Equal(R.FileOp_Error_TargetDirNotExist, FileOperationErrorHandler.GetLocalizedErrorMessage(new DirectoryNotFoundException()));
        Assert.Equal(R.FileOp_Error_SourceDirVanished, FileOperationErrorHandler.GetLocalizedErrorMessage(new FileNotFoundException()));
        Assert.Equal(R.FileOp_Error_PathTooLong, FileOperationErrorHandler.GetLocalizedErrorMessage(new PathTooLongException()));
        // The HResult passed to IOException selects the text. unchecked is needed because the
        // value is above int's range.
        Assert.Equal(R.FileOp_Error_FileLocked, FileOperationErrorHandler.GetLocalizedErrorMessage(new IOException("in use", unchecked((int)0x80070020))));
        Assert.Equal(R.FileOp_Error_InsufficientSpace, FileOperationErrorHandler.GetLocalizedErrorMessage(new IOException("full", unchecked((int)0x80070070))));
        // An IOException with neither code falls back to the cannot-read text.
        Assert.Equal(R.FileOp_Error_CannotReadFile, FileOperationErrorHandler.GetLocalizedErrorMessage(new IOException("other")));
        // Any other exception type yields its own message unchanged.
        Assert.Equal("plain", FileOperationErrorHandler.GetLocalizedErrorMessage(new InvalidOperationException("plain")));
    }

    [Fact]
    public void TheCategoryListNamesEachCategoryOfTheEngineByItsOwnText()
    {
        Assert.Equal(R.Category_Music, new FileCategoryVM(new FileCategory(FileCategory.CategoryType.Music)).Name);
        Assert.Equal(R.Category_PhotoRaw, new FileCategoryVM(new FileCategory(FileCategory.CategoryType.PhotoRaw)).Name);
        Assert.Equal(R.Category_Picture, new FileCategoryVM(new FileCategory(FileCategory.CategoryType.Picture)).Name);
        Assert.Equal(R.Category_System, new FileCategoryVM(new FileCategory(FileCategory.CategoryType.System)).Name);
        // The None type maps to the all-files text rather than to a category name.
        Assert.Equal(R.Category_AllFiles, new FileCategoryVM(new FileCategory(FileCategory.CategoryType.None)).Name);
    }

    [Fact]
    public void FileNamesAndPathsEnteredForACategoryThatHasNoneYetAreKept()
    {
        var category = new FileCategory(FileCategory.CategoryType.Custom);
        var viewModel = new FileCategoryVM(category);

        // The Files text is split at line breaks into separate names.
        viewModel.Files = "a.txt" + Environment.NewLine + "b.txt";
        viewModel.Paths = Path.Combine(_dir, "Data");

        // The view model's setters write through to the engine category it wraps.
        Assert.Equal(["a.txt", "b.txt"], category.Files);
        Assert.Equal([Path.Combine(_dir, "Data")], category.Paths);
    }
}
