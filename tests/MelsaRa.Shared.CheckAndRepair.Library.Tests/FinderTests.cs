using MelsaRa.Shared.CheckAndRepair.Library;
using MelsaRa.ValnoLio.Offline.Target;

namespace MelsaRa.Shared.CheckAndRepair.Library.Tests;

/// <summary>The finder over a demo medium the test lays out (its Disks folders stand in for the drives).</summary>
public sealed class FinderTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("checkrepair").FullName;

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(TargetRoot.DemoVariable, null);
        Directory.Delete(_dir, true);
    }

    private string Disk(string name, params string[] hives)
    {
        string config = Path.Combine(_dir, "Disks", name, "Windows", "System32", "config");
        Directory.CreateDirectory(config);
        foreach (string hive in hives)
        {
            File.WriteAllText(Path.Combine(config, hive), "no hive");
        }
        return Path.Combine(_dir, "Disks", name);
    }

    [Fact]
    public void FindsTheInstallationsOfTheMediumAndChoosesThePublishedOne()
    {
        string c = Disk("C", "SYSTEM", "SOFTWARE");
        Disk("D", "SYSTEM");
        string e = Disk("E", "SYSTEM", "SOFTWARE");
        Environment.SetEnvironmentVariable(TargetRoot.DemoVariable, _dir);

        IReadOnlyList<WindowsInstallation> found = new WindowsInstallationFinder().FindInstallations();

        Assert.Equal([c, e], found.Select(i => i.Root));
        // A folder is no drive, and a SOFTWARE hive that cannot be read gives no version.
        Assert.All(found, i => Assert.True(i.Drive is null && i.Version is null && i.ProductName is null));
        Assert.Same(found[0], WindowsInstallationFinder.ChooseDefault(found));
        File.WriteAllText(Path.Combine(_dir, TargetRoot.ValueName), Path.Combine(e, "Windows") + "\n");
        Assert.Same(found[1], WindowsInstallationFinder.ChooseDefault(found));
        Assert.Null(WindowsInstallationFinder.ChooseDefault([]));
    }
}
