using MelsaRa.DiskCommander.LibEngine.DataStructures;
using MelsaRa.DiskCommander.LibEngine.Search;

namespace MelsaRa.DiskCommander.LibEngine.Tests;

public class SearchQueryParserTests
{
    /// <summary>
    /// A fixed Wednesday noon UTC, so relative dates resolve the same on every run.
    /// </summary>
    private static readonly DateTime Now = new(2024, 5, 15, 12, 0, 0, DateTimeKind.Utc);

    private static SearchQuery Parse(string text, IReadOnlyList<FileCategory>? categories = null)
    {
        SearchQueryParseResult result = SearchQueryParser.Parse(text, new SearchQueryParserOptions { NowUtc = Now, FileCategories = categories });
        Assert.True(result.IsValid, result.Error);
        return result.Query;
    }

    /// <summary>
    /// A FILETIME in 100-nanosecond ticks since 1601 UTC, the form MatchesMetadata takes. Its
    /// fourth argument is the creation time and its fifth the modification time.
    /// </summary>
    private static long Filetime(int year, int month, int day, int hour = 0) =>
        new DateTime(year, month, day, hour, 0, 0, DateTimeKind.Utc).ToFileTimeUtc();

    [Fact]
    public void Words_AreAndedSubstrings_SemicolonsAndOrAreAlternatives_MinusNegates()
    {
        // Plain words are case-insensitive substrings, and all of them must occur.
        SearchQuery both = Parse("report draft");
        Assert.True(both.MatchesName("Q1 Report (draft).docx"));
        Assert.False(both.MatchesName("report.docx"));

        // Patterns with wildcards match the whole name, so "notes.txt.bak" fails "*.txt". Case is
        // ignored either way.
        SearchQuery either = Parse("*.txt;*.LOG OR readme");
        Assert.True(either.MatchesName("notes.txt"));
        Assert.True(either.MatchesName("server.log"));
        Assert.True(either.MatchesName("README.md"));
        Assert.False(either.MatchesName("notes.txt.bak"));

        // A leading minus drops names that contain the word.
        SearchQuery without = Parse("*.jpg -thumb");
        Assert.True(without.MatchesName("holiday.jpg"));
        Assert.False(without.MatchesName("holiday_thumb.jpg"));
    }

    [Fact]
    public void SemicolonsBesideSpaces_StillSeparateAlternatives_AndABareWildcardExtensionKeepsAll()
    {
        // Spaces around a semicolon still leave the alternatives split. "report" applies to each
        // alternative, and the size field has no effect on the name.
        SearchQuery spaced = Parse("report *.txt; *.log ; *.md size:>1KB");
        Assert.True(spaced.MatchesName("report.log"));
        Assert.True(spaced.MatchesName("report.md"));
        Assert.False(spaced.MatchesName("notes.log"));

        // A bare wildcard extension accepts every name.
        Assert.True(Parse("ext:*").MatchesName("notes.txt"));
        Assert.True(Parse("ext:*.*").MatchesName("notes.txt"));
    }

    [Fact]
    public void EmptyText_MatchesEverything_AndTheNameKindOfTheSearchBoxAdaptsToWildcards()
    {
        SearchQuery empty = Parse("   ");
        Assert.True(empty.IsEmpty);
        Assert.Same(MatchAllNames.Instance, empty.Name);

        // With names as the default kind, a term holding wildcards must match the whole name,
        // while a plain term stays a substring.
        var options = new SearchQueryParserOptions { DefaultTermKind = SearchTermKind.Name };
        SearchQuery query = SearchQueryParser.Parse("a?c", options).Query;
        Assert.True(query.MatchesName("abc"));
        Assert.False(query.MatchesName("xabcx"));
        Assert.True(SearchQueryParser.Parse("abc", options).Query.MatchesName("xabcx"));
    }

    [Fact]
    public void SizeField_ComparesBytesWithUnits_AndExcludesFolders()
    {
        // Units are binary: 1MB is 1048576 bytes, and the bound is strict. Folders never pass a
        // size field.
        SearchQuery larger = Parse("size:>1MB");
        Assert.False(larger.MatchesMetadata(false, 1024 * 1024, 0, 0, 0, 0));
        Assert.True(larger.MatchesMetadata(false, 1024 * 1024 + 1, 0, 0, 0, 0));
        Assert.False(larger.MatchesMetadata(true, 5 * 1024 * 1024, 0, 0, 0, 0));

        // 1.5KB is 1536 bytes and 2KB is 2048; both ends of the range are inclusive.
        SearchQuery range = Parse("size:1.5KB..2KB");
        Assert.False(range.MatchesMetadata(false, 1535, 0, 0, 0, 0));
        Assert.True(range.MatchesMetadata(false, 1536, 0, 0, 0, 0));
        Assert.True(range.MatchesMetadata(false, 2048, 0, 0, 0, 0));
        Assert.False(range.MatchesMetadata(false, 2049, 0, 0, 0, 0));

        Assert.True(Parse("size:empty").MatchesMetadata(false, 0, 0, 0, 0, 0));
        // A number without a unit counts bytes.
        Assert.False(Parse("size:<=10").MatchesMetadata(false, 11, 0, 0, 0, 0));
    }

    [Fact]
    public void DateFields_NameWholeDays_WordsAndAges_CountBackFromNow()
    {
        // A date covers the whole UTC day, from midnight up to the next midnight.
        SearchQuery day = Parse("modified:2024-05-01");
        Assert.True(day.MatchesMetadata(false, 0, 0, 0, Filetime(2024, 5, 1, 23), 0));
        Assert.False(day.MatchesMetadata(false, 0, 0, 0, Filetime(2024, 5, 2), 0));
        Assert.False(day.MatchesMetadata(false, 0, 0, 0, Filetime(2024, 4, 30, 23), 0));

        // ">2024-04" means after all of April, so the range starts on 1 May.
        SearchQuery after = Parse("created:>2024-04");
        Assert.True(after.MatchesMetadata(false, 0, 0, Filetime(2024, 5, 1), 0, 0));
        Assert.False(after.MatchesMetadata(false, 0, 0, Filetime(2024, 4, 30, 23), 0, 0));

        // Now is Wednesday 2024-05-15: last week runs from Monday 6th to Sunday 12th.
        SearchQuery lastWeek = Parse("modified:lastweek");
        Assert.True(lastWeek.MatchesMetadata(false, 0, 0, 0, Filetime(2024, 5, 6), 0));
        Assert.True(lastWeek.MatchesMetadata(false, 0, 0, 0, Filetime(2024, 5, 12, 23), 0));
        Assert.False(lastWeek.MatchesMetadata(false, 0, 0, 0, Filetime(2024, 5, 13), 0));

        // The search options write "last7days".
        SearchQuery recent = Parse("modified:last7days");
        // Seven calendar days including today begin on 9 May at 00:00, so 8 May is outside.
        Assert.True(recent.MatchesMetadata(false, 0, 0, 0, Filetime(2024, 5, 9), 0));
        Assert.False(recent.MatchesMetadata(false, 0, 0, 0, Filetime(2024, 5, 8), 0));

        // Thirty days before 15 May is 15 April; 1 April is older, 1 May is not.
        SearchQuery old = Parse("olderthan:30d");
        Assert.True(old.MatchesMetadata(false, 0, 0, 0, Filetime(2024, 4, 1), 0));
        Assert.False(old.MatchesMetadata(false, 0, 0, 0, Filetime(2024, 5, 1), 0));
    }

    [Fact]
    public void AttributeKindPathAndExtensionFields_FilterTheirPart()
    {
        // "!s" forbids the system attribute. Extensions match with or without the dot and in any
        // case.
        SearchQuery hidden = Parse("attr:hidden,!s kind:files ext:tmp,.bak");
        uint hiddenFile = (uint)FileAttributes.Hidden;
        Assert.True(hidden.MatchesMetadata(false, 1, 1, 0, 0, hiddenFile));
        Assert.False(hidden.MatchesMetadata(false, 1, 1, 0, 0, hiddenFile | (uint)FileAttributes.System));
        Assert.False(hidden.MatchesMetadata(true, 0, 0, 0, 0, hiddenFile));
        Assert.True(hidden.MatchesName("x.BAK"));
        Assert.False(hidden.MatchesName("x.txt"));

        // Depth counts the parts after the drive: three for C:\Users\Temp\a.txt and two for
        // C:\Temp\a.txt. The path field ignores case.
        SearchQuery deep = Parse("depth:>=3 path:temp");
        Assert.True(deep.MatchesFullPath("a.txt", @"C:\Users\Temp\a.txt", false));
        Assert.False(deep.MatchesFullPath("a.txt", @"C:\Temp\a.txt", false));
        Assert.False(deep.MatchesFullPath("a.txt", @"C:\Users\Docs\a.txt", false));
    }

    [Fact]
    public void CategoryField_MatchesTheCategoryOfTheName_CustomNamesFirst()
    {
        var categories = new List<FileCategory>
        {
            new(FileCategory.CategoryType.Picture) { Extensions = ["jpg", "png"] },
            new(FileCategory.CategoryType.Custom) { Name = "Scans", Extensions = ["tif"] },
        };
        // "photo" selects the Picture category; a tif belongs to the custom category instead.
        SearchQuery pictures = Parse("category:photo", categories);
        Assert.True(pictures.MatchesName("a.JPG"));
        Assert.False(pictures.MatchesName("a.tif"));
        // Folders never match a category.
        Assert.False(pictures.MatchesMetadata(true, 0, 0, 0, 0, 0));

        // "cat" is short for "category", and a custom category is found by its name in any case.
        Assert.True(Parse("cat:scans", categories).MatchesName("page.tif"));
        // "file" takes what no category claims.
        SearchQuery other = Parse("category:file", categories);
        Assert.True(other.MatchesName("a.txt"));
        Assert.False(other.MatchesName("a.png"));
    }

    /// <summary>
    /// Position and length are a zero-based character offset and count. Examples: the unclosed "("
    /// at 7, the whole rest after an unclosed quote, and the dangling AND at 2.
    /// </summary>
    [Theory]
    [InlineData("size:>abc", 0, 9)]
    [InlineData("report (draft", 7, 1)]
    [InlineData("\"open quote", 0, 11)]
    [InlineData("a OR size:>1MB", 5, 9)]
    [InlineData("x modified:someday", 2, 16)]
    [InlineData("bogus:1", 0, 7)]
    [InlineData("/[a-/", 0, 5)]
    [InlineData("a AND", 2, 3)]
    public void MalformedQuery_GivesAnErrorWithItsPlace_AndTheEmptyQuery(string text, int position, int length)
    {
        SearchQueryParseResult result = SearchQueryParser.Parse(text);

        Assert.False(result.IsValid);
        Assert.False(string.IsNullOrEmpty(result.Error));
        Assert.Equal(position, result.ErrorPosition);
        Assert.Equal(length, result.ErrorLength);
        // A failed parse still returns a query, the shared empty one.
        Assert.Same(SearchQuery.Empty, result.Query);
    }

    [Fact]
    public void LongerSubstring_NarrowsTheEarlierQuery_OtherChangesDoNot()
    {
        SearchQuery earlier = Parse("repo");
        Assert.True(Parse("report").Narrows(earlier));
        // A shorter substring widens the search.
        Assert.False(Parse("rep").Narrows(earlier));
        // Adding a field is not treated as narrowing.
        Assert.False(Parse("report size:>1KB").Narrows(earlier));
    }
}
