using MelsaRa.ValnoLio.Desktop.Demo;
using MelsaRa.ValnoLio.Desktop.Windows;

namespace MelsaRa.ValnoLio.Desktop.Tests;

/// <summary>
/// A medium with the desktop in medium/Program Files/OOBC and generated data in its sibling
/// "data": disks C (labelled), D (unlabelled) and E (no SOFTWARE hive, so no installation).
/// </summary>
public sealed class DemoTests : IDisposable
{
    /// <summary>
    /// The whole layout lives in the temp tree, which is disposed after each test.
    /// </summary>
    private readonly TempTree _tree = new();
    private readonly string _medium;
    private readonly string _desktop;
    private readonly string _data;
    private readonly string _temp;

    public DemoTests()
    {
        _medium = _tree.Folder("medium");
        _desktop = _tree.Folder(Path.Combine("medium", "Program Files", "OOBC"));
        _data = _tree.Folder("data");
        // The runs folder is not created here.
        _temp = Path.Combine(_tree.Root, "runs");
        _tree.File(Path.Combine("data", DemoSetup.Marker));
        // E gets SYSTEM but no SOFTWARE, so it must not be listed as an installation.
        foreach (string disk in (string[])["C", "D", "E"])
        {
            _tree.File(Path.Combine("data", "Disks", disk, "Windows", "System32", "config", "SYSTEM"), "system " + disk);
            if (disk != "E")
            {
                _tree.File(Path.Combine("data", "Disks", disk, "Windows", "System32", "config", "SOFTWARE"), "software " + disk);
            }
        }

        // Padding and the newline check that the label is trimmed.
        _tree.File(Path.Combine("data", "Disks", "C", DemoSetup.LabelFileName), " Windows 11 (C:) \n");
        // The pristine TARGET_ROOT points into the data itself; a run rewrites its own copy to
        // point into the run.
        _tree.File(Path.Combine("data", "TARGET_ROOT"), Path.Combine(_data, "Disks", "C", "Windows") + "\n");
    }

    public void Dispose() => _tree.Dispose();

    /// <summary>
    /// Unknown switches are ignored and "/demo" matches in any case.
    /// </summary>
    private DemoSetup Start() => DemoSetup.FromArguments(["/other", "/demo"], _desktop, _temp)!;

    [Fact]
    public void FromArguments_CopiesTheDataIntoAFreshRun_AndPointsTheTargetAtTheRun()
    {
        // An earlier run with the marker must be deleted; a folder without it must survive.
        string oldRun = _tree.File(Path.Combine("runs", "old", DemoSetup.Marker));
        string foreign = _tree.File(Path.Combine("runs", "foreign", "keep.txt"));

        DemoSetup setup = Start();

        Assert.Equal(_medium, setup.Medium);
        Assert.Equal(_data, setup.PristineData);
        // Each run gets its own subfolder under the temp folder.
        Assert.Equal(_temp, Path.GetDirectoryName(setup.RunFolder));
        Assert.True(File.Exists(Path.Combine(setup.Disks, "C", "Windows", "System32", "config", "SOFTWARE")));
        Assert.Equal(Path.Combine(setup.RunFolder, "Disks", "C", "Windows"), setup.Target);
        // The generated data is never edited.
        Assert.Equal(Path.Combine(_data, "Disks", "C", "Windows"), File.ReadAllText(Path.Combine(_data, "TARGET_ROOT")).Trim());
        // Earlier runs go, folders without the marker stay.
        Assert.False(File.Exists(oldRun));
        Assert.True(File.Exists(foreign));
        Assert.Equal(Path.Combine(_medium, "Users", "Default", "Start Menu"), setup.StartMenu);

        // D has no label file, so its name falls back to "D:\Windows"; E is missing.
        Assert.Equal(
            [
                new DemoInstallation(Path.Combine(setup.Disks, "C", "Windows"), "Windows 11 (C:)"),
                new DemoInstallation(Path.Combine(setup.Disks, "D", "Windows"), "D:\\Windows"),
            ],
            setup.Installations());
    }

    [Fact]
    public void FromArguments_WithoutSwitchNone_ExplicitFolderNeedsMarker_FreshRunNeedsData()
    {
        // A suffix after the switch or a missing slash means no demo at all.
        Assert.Null(DemoSetup.FromArguments(["/DEMOX", "DEMO"], _desktop, _temp));

        string unmarked = _tree.Folder("unmarked");
        // An explicit folder without the marker is refused rather than used.
        Assert.Throws<InvalidOperationException>(() => DemoSetup.FromArguments(["/DEMO:" + unmarked], _desktop, _temp));

        string kept = _tree.Folder("kept");
        _tree.File(Path.Combine("kept", DemoSetup.Marker));
        // Quotes around the explicit path are stripped, and the folder is reused as the run.
        DemoSetup explicitRun = DemoSetup.FromArguments(["/demo:\"" + kept + "\""], _desktop, _temp)!;
        Assert.Equal(kept, explicitRun.RunFolder);
        Assert.Equal(_data, explicitRun.PristineData);

        // Without the marker in the generated data a fresh run is refused.
        File.Delete(Path.Combine(_data, DemoSetup.Marker));
        Assert.Throws<InvalidOperationException>(Start);
        // Without generated data there is nothing to reset to.
        Assert.Throws<InvalidOperationException>(
            () => DemoSetup.FromArguments(["/DEMO:" + kept], _desktop, _temp)!.Reset());
    }

    [Fact]
    public void Target_IsWrittenWhole_AndEmptyReadsAsNone()
    {
        DemoSetup setup = Start();
        string d = Path.Combine(setup.Disks, "D", "Windows");

        // The target is written through a ".new" file that must be gone afterwards.
        setup.Target = d;
        Assert.Equal(d, setup.Target);
        Assert.False(File.Exists(setup.TargetFile + ".new"));

        // Setting null keeps the file, which then reads back as null.
        setup.Target = null;
        Assert.Null(setup.Target);
        Assert.True(File.Exists(setup.TargetFile));
    }

    [Fact]
    public void Reset_RestoresPristineDisksAndTarget_OnlyInAMarkedRunFolder()
    {
        DemoSetup setup = Start();
        string software = Path.Combine(setup.Disks, "C", "Windows", "System32", "config", "SOFTWARE");
        string added = Path.Combine(setup.Disks, "C", "added.txt");
        // The edit, the added file and the changed target must all be undone by Reset.
        File.WriteAllText(software, "edited");
        File.WriteAllText(added, "new");
        setup.Target = Path.Combine(setup.Disks, "D", "Windows");

        setup.Reset();

        Assert.Equal("software C", File.ReadAllText(software));
        Assert.False(File.Exists(added));
        Assert.Equal(Path.Combine(setup.RunFolder, "Disks", "C", "Windows"), setup.Target);

        File.WriteAllText(added, "new");
        // Without the marker Reset throws and deletes nothing.
        File.Delete(Path.Combine(setup.RunFolder, DemoSetup.Marker));
        Assert.Throws<InvalidOperationException>(setup.Reset);
        Assert.True(File.Exists(added));
    }

    [Fact]
    public void IsDemoProgram_OnlyExistingFilesUnderTheMedium()
    {
        DemoSetup setup = Start();
        string tool = _tree.File(Path.Combine("medium", "Program Files", "OOBC", "OOAbout.exe"));
        string sibling = _tree.File(Path.Combine("mediumX", "Tool.exe"));

        Assert.True(setup.IsDemoProgram(tool));
        Assert.False(setup.IsDemoProgram(Path.Combine(_medium, "missing.exe")));
        // "mediumX" shares the medium's prefix but is not under it.
        Assert.False(setup.IsDemoProgram(sibling));
        // A relative path is never a demo program, even when it matches a real file's tail.
        Assert.False(setup.IsDemoProgram(Path.Combine("Program Files", "OOBC", "OOAbout.exe")));
        Assert.False(setup.IsDemoProgram(""));
    }

    [Fact]
    public void DemoPrograms_ShowOnlyTheWindowsOfStartedPrograms_AndForgetThemOnCloseAll()
    {
        DemoPrograms programs = new();
        programs.Add(int.MaxValue - 1);
        programs.Add(int.MaxValue - 2);
        Dictionary<nint, int> owner = new() { [1] = int.MaxValue - 1, [2] = 42, [3] = int.MaxValue - 2 };
        TaskWindow[] windows = [new(1, "one"), new(2, "other"), new(3, "three"), new(4, "unknown")];

        // Only windows whose owner is an added id are kept; handle 4 has no owner and maps to 0.
        IReadOnlyList<TaskWindow> shown = programs.Filter(windows, h => owner.GetValueOrDefault(h));

        Assert.Equal([windows[0], windows[2]], shown);
        programs.CloseAll();
        Assert.Empty(programs.Ids);
        Assert.Empty(programs.Filter(windows, h => owner.GetValueOrDefault(h)));
    }
}
