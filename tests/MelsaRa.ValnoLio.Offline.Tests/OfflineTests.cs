using System.Collections.Concurrent;
using MelsaRa.ValnoLio.Offline;
using MelsaRa.ValnoLio.Offline.Target;

// The demo mode and the user profile are process-wide environment variables.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelsaRa.ValnoLio.Tests;

public sealed class OfflineTests : IDisposable
{
    private const string Beep = @"ControlSet001\Services\Beep";
    private readonly string _dir = Directory.CreateTempSubdirectory("offline").FullName;
    /// <summary>
    /// HOME is saved because a test points it at the temporary folder and Dispose restores it.
    /// </summary>
    private readonly string? _home = Environment.GetEnvironmentVariable("HOME");

    private string Hive => Path.Combine(_dir, "SYSTEM");

    public void Dispose()
    {
        // The demo variable is cleared so demo mode does not carry over into the next test.
        Environment.SetEnvironmentVariable(TargetRoot.DemoVariable, null);
        Environment.SetEnvironmentVariable("HOME", _home);
        Directory.Delete(_dir, true);
    }

    private static TestKey System(uint start)
    {
        TestKey root = new("ROOT");
        root.Key(Beep).Set("Start", start);
        return root;
    }

    private static uint Start(string hive) => BitConverter.ToUInt32(
        new Registry.RegistryHiveOnDemand(hive).GetKey(Beep)!.Values.Single(v => v.ValueName == "Start").ValueDataRaw);

    private static DateTime At(int second) => new(2024, 5, 6, 7, 8, second);

    /// <summary>
    /// Each call stamps its backup with the given second of a fixed minute, so backup names are
    /// predictable.
    /// </summary>
    private HiveWriteResult SetStart(uint start, int second, Func<string, string, string>? verify = null, bool dirty = false) =>
        HiveWriter.Write(Hive, reg =>
        {
            reg.SetValue(Beep, "Start", TestKey.Dword, BitConverter.GetBytes(start));
            return ["Beep: Start " + start];
        }, verify, () => At(second), file => new TestHiveEditor(file, dirty));

    /// <summary>
    /// An ordinal sort gives a stable listing to compare before and after.
    /// </summary>
    private string[] Files() => Directory.GetFiles(_dir).Select(f => Path.GetFileName(f)!).Order(StringComparer.Ordinal).ToArray();

    [Fact]
    public void Write_EditsACopyAndSwapsItInKeepingTheOriginalAndItsLogsAsBackup()
    {
        System(3).Save(Hive);
        File.WriteAllText(Hive + ".LOG1", "old log");

        // The verifier receives the original path and the copy oobc_fpr_SYSTEM, which must already
        // hold the new value before the swap.
        HiveWriteResult result = SetStart(4, 9, (original, copy) =>
            original == Hive && copy == Path.Combine(_dir, "oobc_fpr_SYSTEM") && Start(copy) == 4 ? null : "not the copy");

        Assert.True(result.Written, result.Refusal);
        Assert.Equal(Path.Combine(_dir, "oobc_fb_20240506-070809_SYSTEM"), result.BackupFile);
        Assert.Equal(["Beep: Start 4"], result.Done);
        Assert.Equal(4u, Start(Hive));
        Assert.Equal(3u, Start(result.BackupFile));
        // The .LOG1 file beside the original moves with it to the backup name.
        Assert.Equal("old log", File.ReadAllText(result.BackupFile + ".LOG1"));
        // Neither the working copy nor a log stays beside the live hive.
        Assert.Equal(["SYSTEM", "oobc_fb_20240506-070809_SYSTEM", "oobc_fb_20240506-070809_SYSTEM.LOG1"], Files());
    }

    [Fact]
    public void Write_RefusesWhatPreflightRefusesWithoutTouchingTheDisc()
    {
        string Refusal(string hive)
        {
            string[] before = Files();
            // Both the edit and the opener throw, so any refusal must come from preflight before
            // either runs.
            HiveWriteResult result = HiveWriter.Write(hive, _ => throw new InvalidOperationException("edited"),
                openHive: _ => throw new InvalidOperationException("opened"));
            Assert.False(result.Written);
            Assert.Equal(before, Files());
            return result.Refusal;
        }

        Assert.Contains("does not exist", Refusal(Hive));
        // A zero-filled file is not a hive.
        File.WriteAllBytes(Hive, new byte[4096]);
        Assert.Contains("is not a registry hive", Refusal(Hive));
        // Saved with 7 and 6, which makes the hive read as not closed cleanly.
        System(3).Save(Hive, 7, 6);
        Assert.Contains("was not closed cleanly", Refusal(Hive));

        // The user's own NTUSER.DAT belongs to the running system.
        Environment.SetEnvironmentVariable("HOME", _dir);
        System(3).Save(Path.Combine(_dir, "NTUSER.DAT"));
        Assert.Contains("RUNNING system", Refusal(Path.Combine(_dir, "NTUSER.DAT")));

        // In the demo only hives inside the demo folder are written, not those of a sibling folder.
        string demo = Directory.CreateDirectory(Path.Combine(_dir, "Demo")).FullName;
        // Demo2 begins with the demo folder's path as text, yet lies outside that folder.
        string sibling = Path.Combine(_dir, "Demo2", "SYSTEM");
        string inside = Path.Combine(demo, "Disks", "C", "SYSTEM");
        System(3).Save(sibling);
        System(3).Save(inside);
        Environment.SetEnvironmentVariable(TargetRoot.DemoVariable, demo);
        Assert.Contains("is not part of the demo", Refusal(sibling));
        // Preflight returns null when nothing stands in the way.
        Assert.Null(HiveWriter.Preflight(inside));
    }

    [Fact]
    public void Write_KeepsTheOriginalWhenTheEditIsRefusedOrDoesNotReadBack()
    {
        System(3).Save(Hive);
        byte[] original = File.ReadAllBytes(Hive);

        HiveWriteResult refused = HiveWriter.Write(Hive, _ => throw new HiveWriteRefused("changed meanwhile"),
            openHive: file => new TestHiveEditor(file));
        HiveWriteResult unverified = SetStart(4, 1, (_, _) => "Start is still 3");
        // The editor reports the written copy as dirty, and that must also stop the swap.
        HiveWriteResult dirty = SetStart(4, 1, dirty: true);

        Assert.Equal("changed meanwhile", refused.Refusal);
        Assert.Contains("did not read back as intended (Start is still 3)", unverified.Refusal);
        Assert.Contains("not a cleanly closed hive", dirty.Refusal);
        Assert.All(new[] { refused, unverified, dirty }, r => Assert.False(r.Written));
        Assert.Equal(original, File.ReadAllBytes(Hive));
        // Refused writes leave neither a copy nor a backup.
        Assert.Equal(["SYSTEM"], Files());
    }

    [Fact]
    public void Restore_BacksUpTheCurrentHiveFirstAndPutsTheChosenBackupBack()
    {
        System(3).Save(Hive);
        Assert.True(SetStart(4, 5).Written);
        // A second backup in the same second gets a suffix.
        Assert.Equal(Path.Combine(_dir, "oobc_fb_20240506-070805-2_SYSTEM"), SetStart(2, 5).BackupFile);
        Assert.True(SetStart(1, 7).Written);
        // A name whose middle does not parse as a time is not listed as a backup.
        File.WriteAllText(Path.Combine(_dir, "oobc_fb_someday_SYSTEM"), "not one of ours");

        IReadOnlyList<HiveBackup> backups = HiveWriter.Backups(Hive);
        Assert.Equal(3, backups.Count);
        // Backups are listed newest first.
        Assert.Equal(At(7), backups[0].Taken);
        HiveBackup first = backups.Single(b => b.BackupFile.EndsWith("070805_SYSTEM"));
        Assert.Equal(3u, Start(first.BackupFile));

        // Restore first backs up the current hive, which holds Start 1, at second 30, then copies
        // the chosen backup back; the chosen backup itself stays.
        HiveWriteResult result = HiveWriter.Restore(first, () => At(30));

        Assert.True(result.Written, result.Refusal);
        Assert.Equal(3u, Start(Hive));
        Assert.Equal(Path.Combine(_dir, "oobc_fb_20240506-070830_SYSTEM"), result.BackupFile);
        Assert.Equal(1u, Start(result.BackupFile));
        Assert.Equal(3u, Start(first.BackupFile));
        // Three earlier backups plus the one taken by the restore.
        Assert.Equal(4, HiveWriter.Backups(Hive).Count);
    }

    [Fact]
    public void Backups_OfOneSecond_AreListedNewestFirstByTheirNumber()
    {
        System(3).Save(Hive);
        foreach (string suffix in new[] { "", "-2", "-9", "-10" })
        {
            File.Copy(Hive, Path.Combine(_dir, "oobc_fb_20240506-070805" + suffix + "_SYSTEM"));
        }

        // The slice [23..^7] takes the suffix between the time and _SYSTEM; -10 comes before -9,
        // so suffixes compare as numbers, not as text.
        Assert.Equal(["-10", "-9", "-2", ""], HiveWriter.Backups(Hive).Select(b => Path.GetFileName(b.BackupFile)[23..^7]));
    }

    [Fact]
    public void Load_ShowsAHiveThatWasNotClosedCleanlyAsLastSavedWithAWarning()
    {
        System(3).Save(Hive, 7, 6);
        List<string> warnings = new();

        // With no logs, a hive that was not closed cleanly loads as last saved, with a warning.
        Assert.NotNull(HiveFile.Load(Hive, warnings, "hive", "missing?", "locked?").GetKey(Beep));
        File.WriteAllText(Hive + ".LOG1", "log");
        // A .LOG1 that cannot be replayed still lets the hive load, with a second warning.
        Assert.NotNull(HiveFile.Load(Hive, warnings, "hive", "missing?", "locked?").GetKey(Beep));

        Assert.Equal(2, warnings.Count);
        Assert.Contains("has no transaction logs", warnings[0]);
        Assert.Contains("could not be replayed", warnings[1]);
    }

    [Fact]
    public void Load_ReportsAMissingHiveWithItsHintAndADamagedOneAsInvalidData()
    {
        FileNotFoundException missing = Assert.Throws<FileNotFoundException>(() => HiveFile.Load(Hive, new(), "hive", "is this Windows?", "locked?"));
        Assert.Contains("is this Windows?", missing.Message);

        byte[] bytes = System(3).ToHive();
        BitConverter.GetBytes(0x10_0000u).CopyTo(bytes, 36); // the root key lies past the end
        File.WriteAllBytes(Hive, bytes);
        Assert.Throws<InvalidDataException>(() => HiveFile.Load(Hive, new(), "hive", "is this Windows?", "locked?"));
    }

    [Fact]
    public void ReadPublished_InTheDemoReadsTheDemoFolderTargetFile()
    {
        string demo = Directory.CreateDirectory(Path.Combine(_dir, "Demo")).FullName;
        Environment.SetEnvironmentVariable(TargetRoot.DemoVariable, demo);
        string published = Path.Combine(demo, TargetRoot.ValueName);

        Assert.Null(TargetRoot.ReadPublished());
        // Spaces, the trailing backslash and the line end are trimmed.
        File.WriteAllText(published, " D:\\Windows\\ \r\n");
        Assert.Equal(@"D:\Windows", TargetRoot.ReadPublished());
        // A bare drive root is not accepted as a target.
        File.WriteAllText(published, @"C:\");
        Assert.Null(TargetRoot.ReadPublished());

        string windows = Path.Combine(demo, "Disks", "C", "Windows");
        System(3).Save(Path.Combine(windows, "System32", "config", "SYSTEM"));
        // An installation needs both the SYSTEM and the SOFTWARE hive.
        Assert.False(TargetRoot.IsInstallation(windows));
        System(3).Save(Path.Combine(windows, "System32", "config", "SOFTWARE"));
        Assert.True(TargetRoot.IsInstallation(windows));
    }

    [Fact]
    public void TargetWatcher_InTheDemoReportsANewlyPublishedTargetAndItsRemoval()
    {
        string demo = Directory.CreateDirectory(Path.Combine(_dir, "Demo")).FullName;
        Environment.SetEnvironmentVariable(TargetRoot.DemoVariable, demo);
        BlockingCollection<string> seen = new();
        using TargetWatcher watcher = new();
        watcher.Changed += seen.Add;

        // Published the way the desktop does it: a temporary file moved into place.
        string temp = Path.Combine(demo, "TARGET_ROOT.new");
        File.WriteAllText(temp, @"E:\Windows");
        File.Move(temp, Path.Combine(demo, TargetRoot.ValueName));

        // Events arrive on another thread; the blocking collection waits up to ten seconds for
        // one.
        Assert.True(seen.TryTake(out string? target, TimeSpan.FromSeconds(10)));
        Assert.Equal(@"E:\Windows", target);

        // The move may raise more than one event; deleting the file then reports no target.
        File.Delete(Path.Combine(demo, TargetRoot.ValueName));
        // Events are taken until a null target arrives.
        do Assert.True(seen.TryTake(out target, TimeSpan.FromSeconds(10)));
        while (target != null);
    }
}
