using MelsaRa.Shared.UpdateManager.Library.History;
using MelsaRa.Shared.UpdateManager.Library.Packages;
using MelsaRa.Shared.UpdateManager.Library.Results;
using MelsaRa.Shared.UpdateManager.Library.Targets;
using MelsaRa.Shared.UpdateManager.Library.WindowsUpdate;

namespace MelsaRa.Shared.UpdateManager.Library.Tests;

/// <summary>Install, history, rollback plan and rollback of an offline Windows through the engine, with DISM replaced by a package store.</summary>
public sealed class EngineBatchTests
{
    /// <summary>
    /// This one name is both what the fake image adds for the cab and what the results are expected
    /// to list.
    /// </summary>
    private const string PackageName = "Package_for_KB5036893~31bf3856ad364e35~amd64~~22621.3447.1.7";

    [Fact]
    public void InstalledBatchIsRecordedAndRolledBack()
    {
        using var temp = new TempFolder();
        var root = temp.Combine("offline");
        Directory.CreateDirectory(root);
        var cab = temp.File("updates/windows11.0-kb5036893-x64.cab", "payload");
        var image = new FakeImage();
        // The fake image adds a package only for a file name it has a mapping for. Unmapped cabs
        // count as not applicable.
        image.PackageOfFile["windows11.0-kb5036893-x64.cab"] = PackageName;
        var callbacks = new RecordingCallbacks();
        using var engine = TestEngine.Create(temp, image, callbacks);
        var target = new OfflineWindowsTarget(root);

        var install = engine.InstallPackages(target, [cab]);

        Assert.Equal(OperationOutcome.Succeeded, install.Outcome);
        Assert.True(install.HistoryRecorded);
        var item = Assert.Single(install.Items);
        Assert.Equal(ItemOutcome.Succeeded, item.Outcome);
        Assert.Equal("KB5036893", item.KbArticleId);
        Assert.Equal([PackageName], item.AddedPackages);
        Assert.Empty(callbacks.Errors);

        var history = engine.GetHistory(target).Value;
        var entry = Assert.Single(history.Entries);
        Assert.Equal(install.BatchId, entry.BatchId);
        Assert.Equal(OperationType.Install, entry.Operation);
        Assert.Equal(cab, entry.SourcePath);
        // The history entry keeps the source path and a SHA-256 of the source file, so the record
        // identifies what was installed.
        Assert.False(string.IsNullOrEmpty(entry.SourceSha256));

        // Rolling back an install plans one RemovePackage step for each package the install added.
        var plan = engine.PlanRollback(target, install.BatchId);
        Assert.True(plan.Success, plan.ErrorMessage);
        var step = Assert.Single(plan.Value.Steps);
        Assert.Equal(RollbackAction.RemovePackage, step.Action);
        Assert.Equal(PackageName, step.Item);

        var rollback = engine.ExecuteRollback(plan.Value);

        Assert.Equal(OperationOutcome.Succeeded, rollback.Outcome);
        Assert.Empty(image.Packages);
        var entries = engine.GetHistory(target).Value.Entries;
        // The rollback is recorded as its own entry and is linked to the install through
        // RollbackOfBatchId.
        Assert.Contains(entries, recorded => recorded.Operation == OperationType.Rollback && recorded.RollbackOfBatchId == install.BatchId);

        // After a rollback, planning again finds no steps. The batch is listed as not reversible,
        // with the reason key Rollback_AlreadyRolledBack.
        var again = engine.PlanRollback(target, install.BatchId).Value;
        Assert.Empty(again.Steps);
        Assert.Equal("Rollback_AlreadyRolledBack", Assert.Single(again.NotReversible).ReasonKey);
    }

    [Fact]
    public void NotApplicablePackageIsNotInstalled()
    {
        using var temp = new TempFolder();
        var root = temp.Combine("offline");
        Directory.CreateDirectory(root);
        var cab = temp.File("updates/foreign-kb5000001.cab");
        var image = new FakeImage();
        using var engine = TestEngine.Create(temp, image);

        var install = engine.InstallPackages(new OfflineWindowsTarget(root), [cab]);

        Assert.Equal(OperationOutcome.NothingToDo, install.Outcome);
        // When no item applies, the batch outcome is NothingToDo rather than a failure, and the
        // image is left unchanged.
        Assert.Equal(ItemOutcome.NotApplicable, Assert.Single(install.Items).Outcome);
        Assert.Empty(image.Packages);
    }

    [Fact]
    public void UnelevatedCallerIsRefusedBeforeDism()
    {
        using var temp = new TempFolder();
        var root = temp.Combine("offline");
        Directory.CreateDirectory(root);
        // Elevation is checked before any file is looked at, so no item results are produced.
        using var engine = TestEngine.Create(temp, new FakeImage(), environment: new FakeSystemEnvironment { IsElevated = false });

        var install = engine.InstallPackages(new OfflineWindowsTarget(root), [temp.File("a-kb5000001.cab")]);

        Assert.Equal(OperationOutcome.NotElevated, install.Outcome);
        Assert.Empty(install.Items);
    }

    [Fact]
    public void ItemsThatNeedARestartCountAsDone()
    {
        // Completed only aggregates the item outcomes; the target's path is never opened.
        var target = new OfflineWindowsTarget("offline");
        OperationItemResult Item(string name, ItemOutcome outcome) => new() { Item = name, Outcome = outcome };

        // Only reboot-pending items give SucceededRebootRequired. Adding one failure makes the
        // batch PartiallySucceeded.
        var pending = BatchResult.Completed("1", OperationType.Install, target, [Item("a", ItemOutcome.SucceededPendingReboot), Item("b", ItemOutcome.SucceededPendingReboot)], true, true, true, false, false, TimeSpan.Zero);
        var mixed = BatchResult.Completed("2", OperationType.Install, target, [Item("a", ItemOutcome.SucceededPendingReboot), Item("b", ItemOutcome.Failed)], true, true, true, false, false, TimeSpan.Zero);

        Assert.Equal(OperationOutcome.SucceededRebootRequired, pending.Outcome);
        Assert.Equal(OperationOutcome.PartiallySucceeded, mixed.Outcome);
    }

    [Fact]
    public void DownloadJobThatThrowsFailsEachUpdate()
    {
        using var temp = new TempFolder();
        const string id = "5b3f3a3e-9c0a-4d7e-8f6b-1a2b3c4d5e6f";
        // The factory returns the agent itself, so Search finds the one update and Download
        // throws.
        using var engine = TestEngine.Create(temp, new FakeImage(), windowsUpdate: new ThrowingDownloadAgent(id));

        var download = engine.DownloadWindowsUpdates([id]);

        // A throwing download job does not fail the call. The call still succeeds, and each
        // searched update is reported as Failed.
        Assert.True(download.Success, download.ErrorMessage);
        var item = Assert.Single(download.Value.Items);
        Assert.Equal(id, item.Item);
        Assert.Equal(ItemOutcome.Failed, item.Outcome);
        Assert.False(download.Value.AllDownloaded);
    }

    /// <summary>An agent that finds the one update and whose download job throws.</summary>
    private sealed class ThrowingDownloadAgent(string id) : IWindowsUpdateAgentFactory, IWindowsUpdateAgent
    {
        public IWindowsUpdateAgent Create(string clientApplicationId) => this;
        public string AgentVersion => "10.0";
        public bool SystemRebootRequired => false;
        public bool IsInstallerBusy => false;
        public bool RebootRequiredBeforeInstallation => false;
        public IReadOnlyList<WuUpdateHandle> Search(string criteria, WuServer server, bool online, CancellationToken cancellationToken)
            => [new WuUpdateHandle(new WuUpdate { UpdateId = id, Title = "Update", LicenseAccepted = true }, new object())];
        public void AcceptLicense(WuUpdateHandle update) { }
        public void SetHidden(WuUpdateHandle update, bool hidden) { }
        public IReadOnlyList<WuItemResult> Download(IReadOnlyList<WuUpdateHandle> updates, Action<WuProgress> progress, CancellationToken cancellationToken)
            => throw new InvalidOperationException("The download job failed.");
        /// <summary>
        /// This test never installs, so any call to this method would surface as an exception.
        /// </summary>
        public (WuItemResult Result, bool RebootRequired) InstallOne(WuUpdateHandle update, bool forceQuiet, Action<WuProgress> progress) => throw new NotSupportedException();
        public int GetTotalHistoryCount() => 0;
        public IReadOnlyList<WuHistoryEntry> QueryHistory(int startIndex, int count) => [];
        public void Dispose() { }
    }
}
