/*
 * Tests the engine's name filters, date bands, recent-filter list, file categories, excluded
 * folders and folder set by their observable results. Several tests assign the static
 * SharedConfig.UserSettings and then read through code that uses it. Each such test sets the
 * settings it needs before its own calls, so test order does not matter.
 */
using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.DiskCommander.LibEngine.DataStructures;

namespace MelsaRa.DiskCommander.LibEngine.Tests;

/// <summary>
/// xUnit does not run classes in the same collection in parallel, which keeps the
/// SharedConfig.UserSettings assignments below from racing other test classes.
/// </summary>
[Collection(SharedConfigCollection.Name)]
public class FilterAndCategoryTests
{
    /// <summary>
    /// This static instance is shared by the criteria test and the category test, so changing its
    /// extensions in one would change the other.
    /// </summary>
    private static readonly FileCategory Pictures = new(FileCategory.CategoryType.Picture) { Extensions = ["jpg", "png"] };

    [Fact]
    public void Pattern_IsContainsWildcardListOrRegex()
    {
        // "Report" matching "annual-report.pdf" shows the contains mode ignores case.
        var contains = new Filter { Pattern = "Report" };
        Assert.Equal(FilterPatternModeEnum.Contains, contains.PatternMode);
        Assert.True(contains.IsPatternMatching("annual-report.pdf"));

        // Semicolons separate patterns and "?" stands for exactly one character: "abc" fits
        // "a?c.*" but "abbc" does not.
        var wildcards = new Filter { Pattern = "*.txt; a?c.*" };
        Assert.Equal(FilterPatternModeEnum.Wildcard, wildcards.PatternMode);
        Assert.True(wildcards.IsPatternMatching("NOTES.TXT"));
        Assert.True(wildcards.IsPatternMatching("abc.doc"));
        Assert.False(wildcards.IsPatternMatching("abbc.doc"));

        // The "^" anchor makes "x2024-05.log" fail, and highlighting wraps only the matched
        // "2024-" in hl tags.
        var regex = new Filter { Pattern = @"^\d{4}-", UseRegex = true };
        Assert.True(regex.IsPatternMatching("2024-05.log"));
        Assert.False(regex.IsPatternMatching("x2024-05.log"));
        Assert.Equal("<hl>2024-</hl>05", regex.HighlightTextWithPattern("2024-05"));

        // "([" is not a valid regex; the filter is expected to report that and match nothing, not
        // even the literal text, instead of throwing.
        var broken = new Filter { Pattern = "([", UseRegex = true };
        Assert.False(broken.IsRegexPatternValid);
        Assert.False(broken.IsPatternMatching("(["));
    }

    [Fact]
    public void Criteria_SizeDatePathLengthAndCategory_MustAllPass()
    {
        // Every criterion must pass. Each failing call below breaks exactly one: 2,000,000 bytes
        // is too big for Small, and a 120-character folder name is too long for Short.
        var filter = new Filter
        {
            Pattern = "*.jpg",
            Size = FilterSizeEnum.Small,
            DateModified = FilterDateModifiedEnum.ThisYear,
            PathLength = FilterPathLengthEnum.Short,
            FileCategory = Pictures
        };
        DateTime now = DateTime.Now;

        Assert.True(filter.IsMatching(@"C:\p\a.jpg", "a.jpg", ".jpg", true, 40_000, now));
        Assert.False(filter.IsMatching(@"C:\p\a.jpg", "a.jpg", ".jpg", true, 2_000_000, now));
        // December 31 of the previous year falls outside ThisYear.
        Assert.False(filter.IsMatching(@"C:\p\a.jpg", "a.jpg", ".jpg", true, 40_000, new DateTime(now.Year - 1, 12, 31)));
        Assert.False(filter.IsMatching(@"C:\" + new string('p', 120) + @"\a.jpg", "a.jpg", ".jpg", true, 40_000, now));
        // IsCriteriaMatching skips the name pattern but still checks the category, and "txt" is
        // not among the Pictures extensions.
        Assert.False(filter.IsCriteriaMatching(@"C:\p\a.txt", ".txt", true, 40_000, now));

        Assert.True(filter.HasData);
        // An empty filter has no data and matches no name, yet passes all criteria.
        Assert.False(new Filter().HasData);
        Assert.False(new Filter().IsMatching(@"C:\a", "a", "", true, 1, now));
        Assert.True(new Filter().IsCriteriaMatching(@"C:\a", "", true, 1, now));
    }

    [Fact]
    public void DateBands_TodayYesterdayAndLastMonth_HaveTheirEdges()
    {
        DateTime today = DateTime.Today;
        var todayFilter = new Filter { DateModified = FilterDateModifiedEnum.Today };
        // One minute before midnight is already yesterday, so the Today band starts exactly at
        // today's midnight.
        Assert.True(todayFilter.IsDateModifiedInRange(today.AddHours(1)));
        Assert.False(todayFilter.IsDateModifiedInRange(today.AddMinutes(-1)));

        var yesterday = new Filter { DateModified = FilterDateModifiedEnum.Yesterday };
        Assert.True(yesterday.IsDateModifiedInRange(today.AddHours(-5)));
        Assert.False(yesterday.IsDateModifiedInRange(today.AddDays(-1).AddMinutes(-1)));

        var lastMonth = new Filter { DateModified = FilterDateModifiedEnum.LastMonth };
        DateTime firstOfMonth = new(today.Year, today.Month, 1);
        // Three days before the 1st lies in the previous month; one minute before that month's 1st
        // does not.
        Assert.True(lastMonth.IsDateModifiedInRange(firstOfMonth.AddDays(-3)));
        Assert.False(lastMonth.IsDateModifiedInRange(firstOfMonth.AddMonths(-1).AddMinutes(-1)));
    }

    [Fact]
    public void FilterList_KeepsTheMostRecentFirst_UpToTheConfiguredCount()
    {
        // With a limit of 2: a gives [a], b gives [b, a], the repeated a moves to the front as [a,
        // b], and c gives [c, a], dropping b.
        SharedConfig.UserSettings = new UserSettings { MaxFiltersCount = 2 };
        var list = new FilterList();

        list.AddFilter(new Filter { Pattern = "a" });
        list.AddFilter(new Filter { Pattern = "b" });
        list.AddFilter(new Filter { Pattern = "a" });
        list.AddFilter(new Filter { Pattern = "c" });

        Assert.Equal(new[] { "c", "a" }, list.Select(filter => filter.Pattern));
    }

    [Fact]
    public void Categories_FirstMatchWins_ByExtensionThenPathThenFileName()
    {
        // Categories are tried in list order. notepad.exe is System because System comes first and
        // its path matches, even though "exe" belongs to Application.
        var settings = new UserSettings
        {
            FileCategories =
            [
                new FileCategory(FileCategory.CategoryType.System) { Paths = [@"C:\Windows"], Files = [@"C:\bootmgr"], Extensions = ["sys"] },
                Pictures,
                new FileCategory(FileCategory.CategoryType.Application) { Paths = [@"C:\Program Files"], Extensions = ["exe"] },
            ]
        };
        SharedConfig.UserSettings = settings;

        // The uppercase ".PNG" still matches "png".
        Assert.Equal(FileCategory.CategoryType.Picture, FileCategoryCollection.GetFileCategory(@"D:\x\a.PNG", ".PNG", true).Category);
        Assert.Equal(FileCategory.CategoryType.System, FileCategoryCollection.GetFileCategory(@"C:\Windows\notepad.exe", ".exe", true).Category);
        Assert.Equal(FileCategory.CategoryType.Application, FileCategoryCollection.GetFileCategory(@"D:\tool.exe", ".exe", true).Category);
        Assert.Equal(FileCategory.CategoryType.System, FileCategoryCollection.GetFileCategory(@"C:\bootmgr", "", true).Category);
        // The same path that matched by file name gets DefaultCategory when the last argument is
        // false.
        Assert.Same(FileCategoryCollection.DefaultCategory, FileCategoryCollection.GetFileCategory(@"C:\bootmgr", "", false));
        Assert.Same(FileCategoryCollection.DefaultCategory, FileCategoryCollection.GetFileCategory(@"D:\readme", "", true));
    }

    [Fact]
    public void LegacyPhotoCategory_IsMergedIntoPicture_AndTiffMovesOverFromRaw()
    {
        // Photo merges into Picture: "PNG" is dropped as a duplicate of "png" and "tif" moves over
        // from PhotoRaw, leaving "nef".
        var categories = new FileCategoryCollection
        {
            new(FileCategory.CategoryType.Picture) { Extensions = ["png"] },
            new(FileCategory.CategoryType.Photo) { Extensions = ["jpg", "PNG"] },
            new(FileCategory.CategoryType.PhotoRaw) { Extensions = ["nef", "tif"] },
        };

        Assert.True(categories.MigrateLegacyCategories());

        Assert.Equal(2, categories.Count);
        Assert.Equal(new[] { "png", "jpg", "tif" }, categories[0].Extensions!);
        Assert.Equal(new[] { "nef" }, categories[1].Extensions!);
        // A second migration finds nothing left to change and returns false.
        Assert.False(categories.MigrateLegacyCategories());
    }

    [Fact]
    public void DefaultCategories_AreFoundAtTheirOwnIndex()
    {
        var categories = new FileCategoryCollection();
        categories.SetInitialCategories();

        // The lookup uses a new instance, so the index is found by category type, not by
        // reference.
        Assert.Equal(2, categories.GetIndex(new FileCategory(FileCategory.CategoryType.Video)));
    }

    [Fact]
    public void ExcludedFolders_MatchEverythingBelowThem()
    {
        var excluded = new ExcludedFileObjectCollection();
        excluded.AddFolder(Path.Combine("C:", "Temp"));

        Assert.True(excluded.Exists(Path.Combine("C:", "Temp", "a", "b.txt")));
        // "Temporary" shares the "Temp" prefix but is not below it.
        Assert.False(excluded.Exists(Path.Combine("C:", "Temporary", "b.txt")));
        Assert.False(excluded.Exists(""));
    }

    [Fact]
    public void FolderSet_AddedFromManyThreadsAtOnce_HoldsEachFolderOnce()
    {
        var set = new Engine.FolderSet();
        var folders = Enumerable.Range(0, 2000).Select(i => "C:\\F" + i).ToArray();

        // Eight threads add the same 2000 folders at once; the count must stay 2000, with no lost
        // or duplicate entries.
        Parallel.For(0, 8, _ => { foreach (var folder in folders) set.AddFolder(folder); });

        Assert.Equal(folders.Length, set.Count);
    }
}
