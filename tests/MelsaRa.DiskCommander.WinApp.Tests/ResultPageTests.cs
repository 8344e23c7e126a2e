/*
 * Checks that the title of a security result page for the place C: ends with the place after the
 * separator and does not begin with the separator.
 */
using MelsaRa.DiskCommander.WinApp.Logic.Navigation;
using MelsaRa.DiskCommander.WinApp.Logic.Results;

namespace MelsaRa.DiskCommander.WinApp.Tests;

public sealed class ResultPageTests
{
    [Fact]
    public void Title_OfASecurityResultNamesItsKindBeforeThePlace()
    {
        var page = new ResultPage(ResultKind.Security, null!, string.Empty, new ResultParameters("C:"));

        Assert.EndsWith(" · C:", page.Title);
        Assert.False(page.Title.StartsWith(" · ", StringComparison.Ordinal), page.Title);
    }
}
