using MelsaRa.Shared.Lib.Base.FileEx;
using MelsaRa.Shared.Lib.Base.Support;

namespace MelsaRa.Shared.Lib.Base.Tests;

public class WildcardAndPathTests
{
    /// <summary>
    /// The whole text must match, so "*.doc" does not match "report.docx". A null text or pattern
    /// never matches.
    /// </summary>
    [Theory]
    [InlineData(@"C:\Temp\a\b.txt", @"C:\Temp\*", true)]     // a folder pattern covers everything below it
    [InlineData(@"c:\temp\A.TXT", @"C:\Temp\a.txt", true)]   // case is ignored
    [InlineData(@"C:\Temp", @"C:\Temp\*", false)]            // but not the folder itself
    [InlineData(@"C:\Temporary\x", @"C:\Temp\*", false)]
    [InlineData("report.docx", "*.doc", false)]
    [InlineData("abc", "a?c", true)]
    [InlineData("ac", "a?c", false)]
    [InlineData("aXbXc", "a*b*c", true)]
    [InlineData("abcbd", "a*bd", true)]                      // the star backtracks
    [InlineData("", "*", true)]
    [InlineData("", "", true)]
    [InlineData("a+b", "a+b", true)]                         // no regular expression characters
    [InlineData(null, "*", false)]
    [InlineData("a", null, false)]
    public void IsMatch(string? text, string? pattern, bool expected)
    {
        Assert.Equal(expected, text.IsMatch(pattern));
    }

    [Fact]
    public void IsMatchOrContains_UsesWildcardsOnlyWhenThePatternHasSome()
    {
        // Without wildcards, this is a case-insensitive "contains". With a wildcard, the whole
        // text must match, so "Photo*" fails on "Holiday Photos".
        Assert.True("Holiday Photos".IsMatchOrContains("PHOTO"));
        Assert.False("Holiday Photos".IsMatchOrContains("Photo*"));
        Assert.True("Photos 2024".IsMatchOrContains("Photo*"));
        Assert.False(((string?)null).IsMatchOrContains("x"));

        // The characters to look for are passed in. The overload without them counts '?' as a
        // wildcard.
        Assert.True(StringEx.HasWildcards("a*b", '?', '*'));
        Assert.False(StringEx.HasWildcards("a*b", '?'));
        Assert.False(StringEx.HasWildcards(null, '*'));
        Assert.True("a?".HasWildcards());
    }

    /// <summary>
    /// A bare drive "C:" becomes its root "C:\". A path with forward slashes gets '/'. Empty and
    /// null are returned as they are.
    /// </summary>
    [Theory]
    [InlineData(@"C:\Temp", @"C:\Temp\")]
    [InlineData(@"C:\Temp\", @"C:\Temp\")]
    [InlineData("C:", @"C:\")]
    [InlineData("/tmp/x", "/tmp/x/")]
    [InlineData("", "")]
    [InlineData(null, null)]
    public void AddMissingDirectorySeparator(string? path, string? expected)
    {
        Assert.Equal(expected, path.AddMissingDirectorySeparator());
    }

    /// <summary>
    /// All trailing separators go, so "C:\" becomes "C:". A lone "\" is kept.
    /// </summary>
    [Theory]
    [InlineData(@"C:\Temp\", @"C:\Temp")]
    [InlineData(@"C:\Temp\\", @"C:\Temp")]
    [InlineData(@"C:\", "C:")]
    [InlineData(@"\", @"\")]
    [InlineData(@"C:\Temp", @"C:\Temp")]
    [InlineData(null, null)]
    public void RemoveLastDirectorySeparator(string? path, string? expected)
    {
        Assert.Equal(expected, FileOps.RemoveLastDirectorySeparator(path));
    }

    /// <summary>
    /// A drive root and a UNC share root have no parent. Their name is the drive or share itself.
    /// </summary>
    [Theory]
    [InlineData(@"C:\Temp\a.txt", @"C:\Temp", "a.txt")]
    [InlineData(@"C:\Temp\", @"C:\", "Temp")]
    [InlineData(@"C:\Temp", @"C:\", "Temp")]
    [InlineData(@"C:\", null, "C:")]
    [InlineData(@"\\server\share\dir", @"\\server\share", "dir")]
    [InlineData(@"\\server\share", null, "share")]
    [InlineData("name", null, "name")]
    [InlineData("", null, "")]
    public void GetParentAndFileName(string path, string? parent, string name)
    {
        Assert.Equal(parent, FileOps.GetParent(path));
        Assert.Equal(name, FileOps.GetFileName(path));
    }

    /// <summary>
    /// Only rooted paths get the prefix, and a UNC path gets "\\?\UNC\". Relative, drive-relative
    /// and already prefixed paths are left unchanged.
    /// </summary>
    [Theory]
    [InlineData(@"C:\Temp\a.txt", @"\\?\C:\Temp\a.txt")]
    [InlineData(@"\\server\share\a", @"\\?\UNC\server\share\a")]
    [InlineData(@"\\?\C:\a", @"\\?\C:\a")]
    [InlineData(@"Temp\a", @"Temp\a")]
    [InlineData("C:a", "C:a")]
    public void PrependMaxPathPrefix(string path, string expected)
    {
        Assert.Equal(expected, FileOps.PrependMaxPathPrefix(path));
    }

    [Fact]
    public void Delete_RemovesAReadOnlyFile_AndCountsAMissingOneAsGone()
    {
        var file = Path.GetTempFileName();
        new FileInfo(file).IsReadOnly = true;

        // The read-only flag does not stop the delete. A file that is already gone counts as
        // deleted, but an empty path fails.
        Assert.True(file.Delete());
        Assert.False(File.Exists(file));
        Assert.True(FileOps.Delete(file));
        Assert.False(FileOps.Delete(""));
    }

    /// <summary>
    /// Matching is by prefix from the start, so "/UNREGISTERSHELL" misses "/REGISTERSHELL". The
    /// colon is part of the prefix, so "/RESUMETAB:" misses "/RESUME:".
    /// </summary>
    [Theory]
    [InlineData("/SCAN:C:\\Data", "/SCAN:", true, "C:\\Data")]
    [InlineData("/scan:x", "/SCAN:", true, "x")]
    [InlineData("/UNREGISTERSHELL", "/REGISTERSHELL", false, "")]
    [InlineData("/RESUMETAB:Archive", "/RESUME:", false, "")]
    public void AppStart_MatchesSwitchesByPrefixIgnoringCase(string argument, string parameter, bool matches, string value)
    {
        string found = "";
        Assert.Equal(matches, AppStart.GetArgument(argument, parameter, ref found));
        Assert.Equal(value, found);
        Assert.Equal("/BACKGROUND", AppStart.AddParameter("", "/BACKGROUND"));
        // A value containing a space is quoted, and parameters are joined with one space.
        Assert.Equal("/A /P:\"a b\"", AppStart.AddParameter("/A", "/P:", "a b"));
    }
}
