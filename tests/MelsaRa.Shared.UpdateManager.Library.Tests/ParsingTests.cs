using MelsaRa.Shared.UpdateManager.Library.Packages;
using MelsaRa.Shared.UpdateManager.Library.Targets;

namespace MelsaRa.Shared.UpdateManager.Library.Tests;

public sealed class ParsingTests
{
    /// <summary>
    /// Spaces, lowercase and a bare number are accepted. A file suffix is rejected, as are five and
    /// nine digits.
    /// </summary>
    [Theory]
    [InlineData("KB5036893", "KB5036893")]
    [InlineData(" kb 5036893 ", "KB5036893")]
    [InlineData("5036893", "KB5036893")]
    [InlineData("KB5036893.msu", null)]
    [InlineData("KB12345", null)]
    [InlineData("KB123456789", null)]
    public void ArticleIdsAreNormalized(string text, string? expected)
    {
        Assert.Equal(expected is not null, KbArticle.TryNormalize(text, out var normalized));
        Assert.Equal(expected, normalized);
    }

    [Fact]
    public void ArticleIdsAreFoundInNamesAndLinks()
    {
        // Matches come out deduplicated regardless of case, in order of first appearance. A KB
        // glued to a preceding letter and the nine-digit one are skipped.
        Assert.Equal(["KB5036893", "KB890830"], KbArticle.FindAll("windows11.0-kb5036893-x64_ab12.msu + KB890830, kb5036893, XKB1234567, KB123456789"));
        Assert.Equal("KB5036893", KbArticle.FromSupportUrl("https://support.microsoft.com/en-us/help/5036893"));
        // The kbid query form is read as well as the help path.
        Assert.Equal("KB4023057", KbArticle.FromSupportUrl("http://support.microsoft.com/?kbid=4023057"));
        // Only the support.microsoft.com host is accepted; the same path elsewhere gives null.
        Assert.Null(KbArticle.FromSupportUrl("https://example.com/help/5036893"));
        Assert.Equal(new Uri("https://support.microsoft.com/help/5036893"), KbArticle.GetSupportUri("kb5036893"));
    }

    [Fact]
    public void PackageNamesSplitIntoIdentityAndVersion()
    {
        Assert.True(PackageIdentity.TryParse("Package_for_RollupFix~31bf3856ad364e35~amd64~~22621.3447.1.7", out var cumulative));
        Assert.Equal(("Package_for_RollupFix", "amd64", ""), (cumulative.Name, cumulative.Architecture, cumulative.Language));
        Assert.Equal(new Version(22621, 3447, 1, 7), cumulative.Version);
        // Family drops only the version, keeping the separator of the empty language field. Builds
        // of one package therefore share a family.
        Assert.Equal("Package_for_RollupFix~31bf3856ad364e35~amd64~", cumulative.Family);

        // An unreadable version still parses, with a null Version. Four fields alone do not parse.
        Assert.True(PackageIdentity.TryParse("Name~token~x86~de-DE~not-a-version", out var unversioned));
        Assert.Null(unversioned.Version);
        Assert.False(PackageIdentity.TryParse("Name~token~x86~de-DE", out _));
        Assert.False(PackageIdentity.TryParse("  ", out _));
    }

    [Theory]
    [InlineData(19045, "22H2")]
    [InlineData(22631, "23H2")]
    [InlineData(26200, "25H2")]
    [InlineData(26300, null)]
    public void BuildsNameTheirFeatureRelease(int build, string? expected)
        => Assert.Equal(expected, OsVersionDetector.GetDisplayVersion(build));
}
