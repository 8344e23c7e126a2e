using MelsaRa.ValnoLio.DeviceManager;
using MelsaRa.ValnoLio.DeviceManager.WinApp;
using MelsaRa.ValnoLio.UserManager.WinApp;
using Decision = MelsaRa.ValnoLio.UserManager.WinApp.TargetFollowing.Decision;

namespace MelsaRa.ValnoLio.Tests;

public sealed class WinAppTests
{
    /// <summary>
    /// Every entry also depends on the group NetworkProvider, passed after the service
    /// dependencies.
    /// </summary>
    private static ServiceEntry Entry(string name, string display, uint start, string? file = null, string description = "",
        bool delayed = false, bool trigger = false, params string[] dependOn) =>
        new(name, display, description, EntryKind.Service, 0x10, start, delayed, trigger, "", null!, file!, false, "LocalSystem", "",
            dependOn, ["NetworkProvider"]);

    [Fact]
    public void EntryRow_MatchesTheSearchAndShowsTheStartTypeWithItsQualifiers()
    {
        ServiceEntry spooler = Entry("Spooler", "Print Spooler", 2, @"E:\Windows\System32\spoolsv.exe", "Queues print jobs", true, true, "RPCSS", "gone");
        ServiceEntry rpcss = Entry("RPCSS", "Remote Procedure Call", 7, trigger: true);
        ServiceSnapshot snap = new(@"E:\Windows", @"E:\Windows\System32\config\SYSTEM", "ControlSet001", [spooler, rpcss], []);

        EntryRow row = new(spooler, snap);
        EntryRow unknown = new(rpcss, snap);

        Assert.Equal("Automatic (delayed start, trigger start)", row.StartText);
        // A known dependency shows its display name; gone is not in the snapshot and stays as
        // written; the group comes last.
        Assert.Equal("Remote Procedure Call, gone, NetworkProvider", row.DependsOn);
        // Start value 7 has no start type name, reads as Undefined and does not count as disabled.
        Assert.Equal(("Undefined", false), (unknown.StartText, unknown.IsDisabled));
        Assert.All(["", "print", "spooler", "print JOBS", "spoolsv"], search => Assert.True(row.Matches(search)));
        Assert.False(row.Matches("Remote"));
        // RPCSS has no file, so its image name cannot match a search.
        Assert.False(unknown.Matches("spoolsv"));
    }

    [Fact]
    public void TargetFollowing_AsksOnceAndHoldsAChangeWhileAnOperationRuns()
    {
        TargetFollowing following = new(@"C:\Windows");

        // The same path differing only in case and a trailing backslash is no change, and null is
        // ignored.
        Assert.Equal(Decision.Nothing, following.OnChanged(@"c:\windows\"));
        Assert.Equal(Decision.Nothing, following.OnChanged(null!));
        Assert.Equal(Decision.Ask, following.OnChanged(@"D:\Windows"));
        // A target already asked about is not asked about again.
        Assert.Equal(Decision.Nothing, following.OnChanged(@"D:\Windows\"));
        // Back to the current target: the same target may be offered again later.
        Assert.Equal(Decision.Nothing, following.OnChanged(@"C:\Windows"));

        // Begin nests, and End returns true only when the outermost operation finishes.
        following.Begin();
        following.Begin();
        Assert.Equal(Decision.Wait, following.OnChanged(@"D:\Windows"));
        Assert.False(following.End());
        Assert.True(following.End());
        Assert.Equal(Decision.Ask, following.OnChanged(@"D:\Windows"));
    }
}
