using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Tasks;
using MelsaRa.SafeErase.WinApp.UI.Operation;
using MelsaRa.SafeErase.WinApp.UI.Privacy;
using MelsaRa.SafeErase.WinApp.UI.Start;

namespace MelsaRa.SafeErase.WinApp.Tests;

public class StartStatusTests
{
    /// <summary>
    /// A fixed clock keeps the due and day-count results the same whenever the test runs.
    /// </summary>
    private static readonly DateTime Now = new(2025, 8, 14, 9, 30, 0);

    [Fact]
    public async Task AFinishedCleanupIsRecordedPerAreaAndReadBack()
    {
        await TaskInstances.EnsureWindowsAndInternetTasksAsync();
        // Any child of the Windows group other than the recycle bin stands in for Windows data
        // here.
        BaseTask tempFiles = DeleteWindowsAndAppFilesTask.Instance!.Children.First(task => task is not DeleteRecyclerTask);
        FreeSpaceWipingTask freeSpace = FreeSpaceWipingTask.Instance;
        // SettingsFolder is process-wide. It is pointed at a fresh temporary folder, so no real
        // history is read or overwritten, and it is restored in finally.
        string folder = SharedGlobals.SettingsFolder;
        SharedGlobals.SettingsFolder = Path.Combine(Path.GetTempPath(), "se-winapp-" + Guid.NewGuid().ToString("N"));
        try
        {
            // The free-space area comes from the shared instance's selected targets, so the target
            // added here is cleared again in finally.
            freeSpace.UserSelectedEraseTargets.Add(new PartitionTarget { VolumeLetter = "C:", RootPath = @"C:\" });
            // The recycle bin belongs to the Windows group, yet erasing it alone is no Windows cleanup.
            CleanupAreas binOnly = CleanupAreas.Of([DeleteRecyclerTask.Instance]);
            CleanupAreas traces = CleanupAreas.Of([tempFiles, freeSpace]);
            Assert.True(binOnly is { RecycleBin: true, WindowsData: false, BrowserData: false, FreeSpace.Count: 0 });
            Assert.True(traces is { RecycleBin: false, WindowsData: true, BrowserData: false });
            Assert.Equal(["C:"], traces.FreeSpace);
            Assert.True(CleanupAreas.Of([]).IsEmpty);

            CleanupHistory history = CleanupHistory.Load();
            Assert.Null(history.Latest);
            history.Record(binOnly, Now.AddDays(-3));
            // The records are not in time order. Latest must still be the newer time (3 days ago),
            // not the one recorded last.
            history.Record(traces, Now.AddDays(-40));
            history.Save();

            CleanupHistory read = CleanupHistory.Load();
            Assert.Equal(Now.AddDays(-3), read.Latest);
            Assert.Equal(Now.AddDays(-40), read.WindowsData);
            // The entry was recorded as "C:" but is read back under "c:".
            Assert.Equal(Now.AddDays(-40), read.FreeSpace["c:"]);
            Assert.Null(read.BrowserData);
        }
        finally
        {
            freeSpace.UserSelectedEraseTargets.Clear();
            if (Directory.Exists(SharedGlobals.SettingsFolder))
            {
                Directory.Delete(SharedGlobals.SettingsFolder, true);
            }

            SharedGlobals.SettingsFolder = folder;
        }
    }

    /// <summary>
    /// The due rule: never erased (null) is due, 29 of 30 days is not, and exactly 30 of 30 is. An
    /// interval of 0 is not due even after 400 days.
    /// </summary>
    [Theory]
    [InlineData(null, 30, true)]
    [InlineData(29, 30, false)]
    [InlineData(30, 30, true)]
    [InlineData(400, 0, false)]
    public void AnAreaIsDueWhenNeverErasedOrAsOldAsTheInterval(int? daysAgo, int interval, bool due) =>
        Assert.Equal(due, CleanupHistory.IsDue(daysAgo is { } days ? Now.AddDays(-days) : null, interval, Now));

    [Fact]
    public void DaysCountCalendarDays()
    {
        // One hour before midnight already counts as one day, since calendar dates are compared. A
        // time in the future gives 0, not a negative count.
        Assert.Equal(1, CleanupHistory.DaysSince(Now.Date.AddHours(-1), Now));
        Assert.Equal(0, CleanupHistory.DaysSince(Now.AddDays(2), Now));
    }

    [Fact]
    public void TheTracesPlanOffersTheRecycleBinUnlessItIsKnownEmpty()
    {
        var history = new CleanupHistory();
        // A null bin state still offers the bin, and a non-zero pair preselects it. Only (0, 0)
        // removes it from the plan.
        Assert.True(TracesPlan.Create(history, null).Has(TracesArea.RecycleBin));
        Assert.True(TracesPlan.Create(history, (3, 1024)).IsPreselected(TracesArea.RecycleBin, 30, Now));
        Assert.False(TracesPlan.Create(history, (0, 0)).Has(TracesArea.RecycleBin));
        // With nothing recorded, free space is offered but not preselected.
        Assert.False(TracesPlan.Create(history, null).IsPreselected(TracesArea.FreeSpace, 30, Now));
    }

    [Fact]
    public async Task TheWholeBrowserGroupClosesEveryBrowser()
    {
        await TaskInstances.EnsureWindowsAndInternetTasksAsync();
        // The whole group yields the process names in this fixed order, and the recycle bin alone
        // yields none.
        Assert.Equal(["msedge", "chrome", "firefox"], PrivacySelection.BrowserProcessesOf([DeleteInternetFilesTask.Instance!]));
        Assert.Empty(PrivacySelection.BrowserProcessesOf([DeleteRecyclerTask.Instance]));
    }
}
