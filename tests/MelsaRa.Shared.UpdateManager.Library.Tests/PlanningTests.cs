using MelsaRa.Shared.UpdateManager.Library.History;
using MelsaRa.Shared.UpdateManager.Library.Packages;
using MelsaRa.Shared.UpdateManager.Library.Results;
using MelsaRa.Shared.UpdateManager.Library.Servicing;
using MelsaRa.Shared.UpdateManager.Library.Targets;
using MelsaRa.Shared.WinRE.Dism;

namespace MelsaRa.Shared.UpdateManager.Library.Tests;

public sealed class PlanningTests
{
    /// <summary>
    /// Only cumulative files given a rollupFix get a RollupFix content. Its version is what orders
    /// them by build.
    /// </summary>
    private static PackageFileInfo File(string name, UpdateKind kind, string? rollupFix = null) => new()
    {
        FilePath = "/updates/" + name,
        Kind = kind,
        Contents = rollupFix is null
            ? []
            : [new PackageFileContent { FileName = name, PackageName = "Package_for_RollupFix~31bf3856ad364e35~amd64~~" + rollupFix }],
    };

    [Fact]
    public void InstallOrderIsStackThenCumulativeByBuildThenDotNetThenRest()
    {
        // The input is deliberately out of order. The cumulative update without content has no
        // build and must sort after those that have one.
        var files = new[]
        {
            File("other.cab", UpdateKind.Other),
            File("ndp-kb5036620.msu", UpdateKind.DotNetFramework),
            File("windows11.0-kb5036893.msu", UpdateKind.CumulativeUpdate, "22621.3447.1.7"),
            File("windows11.0-kb5035853.msu", UpdateKind.CumulativeUpdate, "22621.3296.1.5"),
            File("windows11.0-kb5037000.msu", UpdateKind.CumulativeUpdate),
            File("ssu-22621.3300.msu", UpdateKind.ServicingStack),
        };

        var ordered = InstallOrderPlanner.Order(files).Select(file => Path.GetFileName(file.FilePath));

        Assert.Equal(
            ["ssu-22621.3300.msu", "windows11.0-kb5035853.msu", "windows11.0-kb5036893.msu", "windows11.0-kb5037000.msu", "ndp-kb5036620.msu", "other.cab"],
            ordered);
    }

    [Fact]
    public void RollbackUndoesWhatIsStillThereAndNamesWhatCannotBeUndone()
    {
        const string cumulative = "Package_for_RollupFix~31bf3856ad364e35~amd64~~22621.3447.1.7";
        const string stack = "Package_for_ServicingStack_3447~31bf3856ad364e35~amd64~~22621.3447.1.2";
        const string gone = "Package_for_KB5000001~31bf3856ad364e35~amd64~~10.0.1.0";
        const string removed = "Package_for_KB5000002~31bf3856ad364e35~amd64~~10.0.2.0";
        var at = new DateTimeOffset(2024, 4, 10, 8, 0, 0, TimeSpan.Zero);
        // All entries share one batch and target, so the plan covers every one of them.
        OperationHistoryEntry Entry(OperationType operation, string item, ItemOutcome outcome, params string[] added) => new()
        {
            EntryId = Guid.NewGuid(), BatchId = "batch1", TimestampUtc = at, Operation = operation, Outcome = outcome,
            TargetKey = "live", Item = item, AddedPackages = added,
        };
        // The four cases are an install still present, an install whose package has vanished, a
        // failed install that added nothing, and a removal.
        var history = new[]
        {
            Entry(OperationType.Install, "cu.msu", ItemOutcome.SucceededPendingReboot, cumulative, stack),
            Entry(OperationType.Install, "old.cab", ItemOutcome.Succeeded, gone),
            Entry(OperationType.Install, "failed.cab", ItemOutcome.Failed),
            Entry(OperationType.Remove, removed, ItemOutcome.Succeeded) with { SourcePath = "/updates/kb5000002.cab", SourceSha256 = "00ff" },
        };
        // The snapshot does not list the removed package at all, which counts as changed rather
        // than as not present.
        var snapshot = PackageSnapshot.From(
        [
            new DismPackage { PackageName = cumulative, PackageState = DismPackageFeatureState.Installed },
            new DismPackage { PackageName = stack, PackageState = DismPackageFeatureState.Installed },
        ]);
        // The third delegate approves every source file, so here only package state decides.
        var planner = new RollbackPlanner((key, _) => key, _ => true, (_, _) => true);

        // The batch id is matched after trimming and without regard to case.
        var plan = planner.Plan(UpdateTarget.Live, " BATCH1 ", history, snapshot, windowsUpdateAvailable: true);

        // Only the cumulative update is undone; the stack package from the same install is refused
        // as permanent.
        var step = Assert.Single(plan.Steps);
        Assert.Equal((RollbackAction.RemovePackage, cumulative), (step.Action, step.Item));
        (string, string)[] refused = [(stack, "Rollback_Permanent"), (gone, "Rollback_Changed"), ("failed.cab", "Rollback_NothingToUndo"), (removed, "Rollback_Changed")];
        // Both sides are sorted ordinally, because the order of refusals is not part of the
        // contract.
        Assert.Equal(
            refused.OrderBy(pair => pair.Item1, StringComparer.Ordinal),
            plan.NotReversible.Select(step => (step.Item, step.ReasonKey!)).OrderBy(pair => pair.Item, StringComparer.Ordinal));
    }

    [Fact]
    public void RemovedPackageIsReinstalledOnlyFromAnUnchangedSource()
    {
        const string removed = "Package_for_KB5000002~31bf3856ad364e35~amd64~~10.0.2.0";
        var entry = new OperationHistoryEntry
        {
            EntryId = Guid.NewGuid(), BatchId = "b", Operation = OperationType.Remove, Outcome = ItemOutcome.Succeeded,
            TargetKey = "live", Item = removed, SourcePath = "/updates/kb5000002.cab", SourceSha256 = "aa11",
        };
        // DISM still lists a removed package, as not present.
        var absent = PackageSnapshot.From([new DismPackage { PackageName = removed, PackageState = DismPackageFeatureState.NotPresent }]);

        // The third delegate compares the recorded hash. A match yields a reinstall from the
        // recorded path; a mismatch yields no step and a SourceChanged refusal.
        var matching = new RollbackPlanner((key, _) => key, _ => true, (_, sha) => sha == "aa11").Plan(UpdateTarget.Live, "b", [entry], absent, true);
        var replaced = new RollbackPlanner((key, _) => key, _ => true, (_, _) => false).Plan(UpdateTarget.Live, "b", [entry], absent, true);

        Assert.Equal(RollbackAction.ReinstallFromFile, Assert.Single(matching.Steps).Action);
        Assert.Equal("/updates/kb5000002.cab", matching.Steps[0].SourcePath);
        Assert.Empty(replaced.Steps);
        Assert.Equal("Rollback_SourceChanged", Assert.Single(replaced.NotReversible).ReasonKey);
    }
}
