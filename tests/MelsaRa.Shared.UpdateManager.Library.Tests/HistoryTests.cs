using MelsaRa.Shared.UpdateManager.Library.History;
using MelsaRa.Shared.UpdateManager.Library.Results;
using MelsaRa.Shared.UpdateManager.Library.Targets;

namespace MelsaRa.Shared.UpdateManager.Library.Tests;

public sealed class HistoryTests
{
    private static readonly DateTimeOffset Start = new(2024, 3, 1, 10, 0, 0, TimeSpan.Zero);

    private static HistoryStore Store(TempFolder temp, int maxEntries = 100)
        => new(temp.Combine("data"), maxEntries, TimeProvider.System, temp.Path, requireProtection: false);

    private static OperationHistoryEntry Entry(string batchId, int minute, string item, ItemOutcome outcome = ItemOutcome.Succeeded) => new()
    {
        EntryId = Guid.NewGuid(),
        BatchId = batchId,
        TimestampUtc = Start.AddMinutes(minute),
        Operation = OperationType.Install,
        Outcome = outcome,
        TargetKey = UpdateTarget.Live.Key,
        TargetKind = UpdateTargetKind.Live,
        Item = item,
        AddedPackages = [item + "~pkg"],
    };

    [Fact]
    public void EntriesRoundTripNewestFirstAndAreCapped()
    {
        using var temp = new TempFolder();
        // With a cap of 3, appending four entries drops the oldest, "one".
        var store = Store(temp, maxEntries: 3);
        var target = HistoryTargetRecord.From(UpdateTarget.Live);

        Assert.True(store.Append(target, [Entry("a1", 0, "one"), Entry("a1", 1, "two", ItemOutcome.SucceededPendingReboot)]));
        Assert.True(store.Append(target, [Entry("b2", 2, "three", ItemOutcome.Failed), Entry("b2", 3, "four")]));

        var read = store.Read("live");
        Assert.Equal(HistoryReadStatus.Ok, read.Status);
        // Read returns entries in append order, oldest first.
        Assert.Equal(["two", "three", "four"], read.Entries.Select(entry => entry.Item));
        Assert.Equal(["four~pkg"], read.Entries[2].AddedPackages);
        // The file names the outcome as the history schema knows it.
        Assert.Contains("\"SucceededPendingReboot\"", File.ReadAllText(store.GetFilePath("live")));

        // Query returns newest first and stops at 2. Batch summaries cover only the returned
        // entries, so a1 drops out. b2 counts 1 success, because "three" failed.
        var view = store.Query("live", new HistoryQuery { MaxEntries = 2 });
        Assert.Equal(["four", "three"], view.Entries.Select(entry => entry.Item));
        var summary = Assert.Single(view.Batches);
        Assert.Equal("b2", summary.BatchId);
        Assert.Equal(2, summary.ItemCount);
        Assert.Equal(1, summary.SucceededCount);
        Assert.Equal(["live"], store.GetTargetKeys());
    }

    [Fact]
    public void NewerSchemaIsReadOnlyAndKeptAsItIs()
    {
        using var temp = new TempFolder();
        var store = Store(temp);
        // This creates the data folder so the test can write the file directly.
        Assert.True(store.EnsureAvailable());
        var file = store.GetFilePath("live");
        // schemaVersion 2 is newer than the store writes. Reading still exposes the target, but
        // Append refuses and leaves the file byte for byte.
        const string newer = "{\"schemaVersion\":2,\"target\":{\"key\":\"live\",\"kind\":\"Live\",\"displayPath\":\"C:\\\\\"},\"entries\":[{\"future\":true}]}";
        File.WriteAllText(file, newer);

        var read = store.Read("live");
        var appended = store.Append(HistoryTargetRecord.From(UpdateTarget.Live), [Entry("c3", 0, "x")]);

        Assert.Equal(HistoryReadStatus.NewerSchema, read.Status);
        Assert.Equal("live", read.Target?.Key);
        Assert.False(appended);
        Assert.Equal(newer, File.ReadAllText(file));
    }

    [Fact]
    public void DamagedFileIsSetAsideAndTheBackupRestored()
    {
        using var temp = new TempFolder();
        var store = Store(temp);
        var target = HistoryTargetRecord.From(UpdateTarget.Live);
        // Two appends leave a backup of the state after the first one. The restored read therefore
        // holds only "one".
        store.Append(target, [Entry("a1", 0, "one")]);
        store.Append(target, [Entry("a1", 1, "two")]);
        var file = store.GetFilePath("live");
        File.WriteAllText(file, "{ not json");

        var read = store.Read("live");

        Assert.Equal(HistoryReadStatus.RecoveredFromBackup, read.Status);
        Assert.Equal(["one"], read.Entries.Select(entry => entry.Item));
        Assert.NotNull(read.CorruptCopyPath);
        // The damaged text is kept in a separate copy instead of being lost.
        Assert.Equal("{ not json", File.ReadAllText(read.CorruptCopyPath!));
    }

    [Fact]
    public void LegacyJournalIsImportedOnce()
    {
        using var temp = new TempFolder();
        var legacy = temp.Combine("legacy");
        // Of the four records, one has no timestamp and one is not an object, so only two are
        // imported. An empty TargetPath goes to the live target; the .wim path goes to an
        // image-file target.
        temp.File("legacy/host_history.json", """
            [
              { "Timestamp": "2023-11-02T09:15:00Z", "OperationType": "Remove", "Result": "Succeeded",
                "PackageName": "Package_for_KB5031356~31bf3856ad364e35~amd64~~19041.3570.1.8", "TargetPath": "", "Operator": "ADMIN" },
              { "OperationType": "Install", "PackageName": "no timestamp" },
              "not a record",
              { "Timestamp": "2023-11-03T09:15:00Z", "OperationType": "Install", "Result": "Failed", "PackageName": "x.cab", "TargetPath": "D:\\images\\install.wim" }
            ]
            """);
        var store = Store(temp);
        var environment = new FakeSystemEnvironment { LegacyHistoryDirectory = legacy };

        var first = new LegacyHistoryImporter(store, environment, "S-1-5-21-1").Import();
        // A second importer, created anew, imports nothing, so the fact that the import is done is
        // stored, not held in memory.
        var second = new LegacyHistoryImporter(store, environment, "S-1-5-21-1").Import();

        Assert.Equal(2, first);
        Assert.Equal(0, second);
        var live = Assert.Single(store.Read("live").Entries);
        Assert.True(live.Imported);
        Assert.Equal(OperationType.Remove, live.Operation);
        // The KB id is taken from the package name.
        Assert.Equal("KB5031356", live.KbArticleId);
        Assert.Equal("ADMIN", live.Operator);
        var image = store.GetTargetKeys().Single(key => key != "live");
        Assert.Equal(UpdateTargetKind.ImageFile, Assert.Single(store.Read(image).Entries).TargetKind);
    }
}
