using MelsaRa.ValnoLio.DeviceManager;
using MelsaRa.ValnoLio.Offline;

namespace MelsaRa.ValnoLio.Tests;

public sealed class DeviceManagerTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("devicemanager").FullName;

    private string Windows => Path.Combine(_dir, "Windows");

    private string Config => Path.Combine(Windows, "System32", "config");

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>A SYSTEM hive whose Select\Current names ControlSet002, and the SOFTWARE hive beside it.</summary>
    private static TestKey SystemHive()
    {
        TestKey root = new("ROOT");
        root.Key("Select").Set("Current", 2u);
        // This service sits in ControlSet001 and must not be listed, because Select\Current points
        // at ControlSet002.
        root.Key(@"ControlSet001\Services\Stale").Set("Start", 3u).Set("Type", 0x10u);
        TestKey services = root.Key(@"ControlSet002\Services");
        services.Key("disk").Set("Start", 0u).Set("Type", 1u).Set("Group", "SCSI miniport");
        // No file is written for gone, so it reports FileMissing.
        services.Key("gone").Set("Start", 1u).Set("Type", 2u);
        services.Key("Spooler").Set("Start", 2u).Set("Type", 0x110u).Set("DisplayName", "Print Spooler")
            .Set("Description", "Queues print jobs").Set("ObjectName", "LocalSystem").Set("DependOnService", ["RPCSS", "http"])
            .Set("DelayedAutostart", 1u).Set("ImagePath", @"%SystemRoot%\System32\spoolsv.exe", TestKey.ExpandSz);
        // An empty TriggerInfo subkey is all that marks Spooler as trigger-started.
        services.Key(@"Spooler\TriggerInfo\0");
        services.Key("RPCSS").Set("Start", 2u).Set("Type", 0x20u).Set("DisplayName", "Remote Procedure Call");
        // There is no Type value here; the .exe image decides the kind.
        services.Key("legacy").Set("Start", 3u).Set("ImagePath", @"C:\Tools\legacy.exe -run");
        // %ProgramFiles% expands through ProgramFilesDir in the SOFTWARE hive, and the quotes and
        // the argument are dropped.
        services.Key("agent").Set("Start", 3u).Set("Type", 0x10u).Set("ImagePath", "\"%ProgramFiles%\\Vendor\\agent.exe\" /service", TestKey.ExpandSz);
        // Enum has no Start value and so must not become an entry.
        services.Key("Enum").Set("Count", 0u);
        return root;
    }

    private void Save(TestKey? system = null)
    {
        (system ?? SystemHive()).Save(Path.Combine(Config, "SYSTEM"));
        TestKey software = new("ROOT");
        // The target's D:\Programs maps to the Programs folder beside Windows in the test folder;
        // the drive is dropped.
        software.Key(@"Microsoft\Windows\CurrentVersion").Set("ProgramFilesDir", @"D:\Programs");
        software.Save(Path.Combine(Config, "SOFTWARE"));
        Directory.CreateDirectory(Path.Combine(Windows, "System32", "drivers"));
        // Only disk.sys exists, so every other driver's file counts as missing.
        File.WriteAllText(Path.Combine(Windows, "System32", "drivers", "disk.sys"), "");
    }

    [Fact]
    public void Read_ListsTheServicesAndDriversOfTheCurrentControlSet()
    {
        Save();

        ServiceSnapshot snap = ServiceDatabase.Read(Windows, ["en-US"]);

        Assert.Equal("ControlSet002", snap.ControlSet);
        Assert.Equal(Path.Combine(Config, "SYSTEM"), snap.SystemHive);
        Assert.Empty(snap.Warnings);
        // Ordered by the name shown; "Enum" has no Start and is no entry.
        Assert.Equal(["agent", "disk", "gone", "legacy", "Print Spooler", "Remote Procedure Call"], snap.Entries.Select(e => e.DisplayName));

        // Find ignores case.
        ServiceEntry disk = snap.Find("DISK")!;
        Assert.Equal((EntryKind.Driver, StartType.Boot, "SCSI miniport", false), (disk.Kind, disk.Start, disk.Group, disk.FileMissing));
        Assert.Equal(Path.Combine(Windows, "System32", "drivers", "disk.sys"), disk.File);
        Assert.True(disk.IsBootCritical);
        Assert.True(snap.Find("gone")!.FileMissing);

        ServiceEntry spooler = snap.Find("Spooler")!;
        Assert.Equal((EntryKind.Service, StartType.Automatic, "Queues print jobs", "LocalSystem"), (spooler.Kind, spooler.Start, spooler.Description, spooler.LogOnAs));
        Assert.True(spooler.DelayedAutoStart && spooler.TriggerStart);
        Assert.Equal(["RPCSS", "http"], spooler.DependOnService);
        // RequiredBy matches the dependency name without regard to case.
        Assert.Equal([spooler], snap.RequiredBy("rpcss"));
        // A service may not be given the System start type.
        Assert.False(spooler.Allows(StartType.System));

        // Without a Type, an .exe image makes a service; recorded paths are rebased onto the target.
        ServiceEntry legacy = snap.Find("legacy")!;
        Assert.Equal(EntryKind.Service, legacy.Kind);
        // The drive and the -run argument are dropped, and the path lands under the folder that
        // holds Windows.
        Assert.Equal(Path.Combine(_dir, @"Tools\legacy.exe"), legacy.File);
        Assert.Equal(Path.Combine(_dir, "Programs") + @"\Vendor\agent.exe", snap.Find("agent")!.File);
    }

    [Fact]
    public void Read_RefusesATargetWithoutSystemHiveOrControlSet()
    {
        // Nothing has been saved yet, so the SYSTEM hive is missing.
        Assert.Throws<FileNotFoundException>(() => ServiceDatabase.Read(Windows));

        TestKey system = new("ROOT");
        // Select\Current names ControlSet001, which this hive does not contain.
        system.Key("Select").Set("Current", 1u);
        Save(system);
        InvalidDataException error = Assert.Throws<InvalidDataException>(() => ServiceDatabase.Read(Windows));
        Assert.Contains("has no control set", error.Message);
    }

    [Fact]
    public void SetStart_WritesTheStartTypeAndKeepsTheOldHiveAsBackup()
    {
        Save();
        ServiceSnapshot snap = ServiceDatabase.Read(Windows);

        HiveWriteResult result = StartTypeWriter.SetStart(snap, [snap.Find("Spooler")!, snap.Find("RPCSS")!], StartType.Disabled,
            () => new DateTime(2024, 1, 2, 3, 4, 5), file => new TestHiveEditor(file));

        Assert.True(result.Written, result.Refusal);
        Assert.Equal(["Spooler: Start 2 -> 4", "RPCSS: Start 2 -> 4"], result.Done);
        ServiceSnapshot after = ServiceDatabase.Read(Windows);
        // disk was not part of the request and keeps Boot.
        Assert.Equal([StartType.Disabled, StartType.Disabled, StartType.Boot], new[] { "Spooler", "RPCSS", "disk" }.Select(n => after.Find(n)!.Start));
        HiveBackup backup = Assert.Single(HiveWriter.Backups(snap.SystemHive));
        Assert.Equal(Path.Combine(Config, "oobc_fb_20240102-030405_SYSTEM"), backup.BackupFile);
        // The backup still holds the old Start value 2.
        Assert.Equal(2u, BitConverter.ToUInt32(new Registry.RegistryHiveOnDemand(backup.BackupFile)
            .GetKey(@"ControlSet002\Services\Spooler")!.Values.Single(v => v.ValueName == "Start").ValueDataRaw));
    }

    [Fact]
    public void SetStart_RefusesWhatWouldBreakTheTargetAndLeavesTheHiveAlone()
    {
        Save();
        ServiceSnapshot snap = ServiceDatabase.Read(Windows);
        ServiceEntry spooler = snap.Find("Spooler")!, rpcss = snap.Find("RPCSS")!, disk = snap.Find("disk")!;
        string hive = snap.SystemHive;

        // disk is a driver, but Spooler is a service, so the whole batch is refused.
        HiveWriteResult system = StartTypeWriter.SetStart(snap, [disk, spooler], StartType.System, openHive: file => new TestHiveEditor(file));
        // disk is already Boot, so there is nothing to write.
        HiveWriteResult unchanged = StartTypeWriter.SetStart(snap, [disk], StartType.Boot, openHive: file => new TestHiveEditor(file));

        // A write that does not reach the hive's copy is caught when the copy is read back.
        string elsewhere = Path.Combine(_dir, "elsewhere");
        File.Copy(hive, elsewhere);
        // The editor writes to an unrelated copy, so reading the real hive back does not find
        // Manual.
        HiveWriteResult lost = StartTypeWriter.SetStart(snap, [rpcss], StartType.Manual, openHive: _ => new TestHiveEditor(elsewhere));

        // Someone else changed RPCSS since the snapshot was read.
        TestKey changed = SystemHive();
        changed.Key(@"ControlSet002\Services\RPCSS").Set("Start", 3u);
        Save(changed);
        // The bytes are taken after the changed hive is saved, so the comparison below shows the
        // refused write left it as it was.
        byte[] before = File.ReadAllBytes(hive);
        HiveWriteResult stale = StartTypeWriter.SetStart(snap, [spooler, rpcss], StartType.Disabled, openHive: file => new TestHiveEditor(file));

        Assert.Contains("'Spooler' is a service", system.Refusal);
        Assert.Contains("Nothing to change", unchanged.Refusal);
        Assert.Contains("'RPCSS' does not have the new start type", lost.Refusal);
        Assert.Contains("The start type of 'RPCSS' changed since it was read (2 -> 3)", stale.Refusal);
        Assert.All(new[] { system, unchanged, lost, stale }, r => Assert.False(r.Written));
        Assert.Equal(before, File.ReadAllBytes(hive));
        // No refused write leaves a backup behind.
        Assert.Empty(HiveWriter.Backups(hive));
    }

    [Theory]
    [InlineData(@"\??\C:\Windows\System32\drivers\a.sys", @"Windows\System32\drivers\a.sys", false)]
    [InlineData(@"\SystemRoot\System32\drivers\b.sys", @"System32\drivers\b.sys", true)]
    [InlineData(@"System32\drivers\c.sys", @"System32\drivers\c.sys", true)]
    [InlineData(@"\Tools\d.exe", @"Tools\d.exe", false)]
    [InlineData(@"""C:\Program Files\App\e.exe"" -run", @"Program Files\App\e.exe", false)]
    [InlineData(@"C:\Windows\system32\svchost.exe -k netsvcs", @"Windows\system32\svchost.exe", false)]
    [InlineData(@"\\server\share\f.exe", null, false)]
    public void ImageFile_RebasesRecordedPathsOntoTheTarget(string recorded, string? expected, bool inWindows)
    {
        TargetPaths paths = new(Windows);

        string? file = paths.ImageFile(recorded, "x", EntryKind.Service);

        // A \??\ or drive prefix is dropped and the rest is placed under the folder holding
        // Windows; \SystemRoot and bare System32 paths go under Windows itself; quotes and
        // arguments are stripped; UNC paths give null.
        Assert.Equal(expected == null ? null : Path.Combine(inWindows ? Windows : _dir, expected), file);
    }
}
