using System.Text;
using MelsaRa.Shared.CheckAndRepair.Library;

// Globals.CheckAndRepairParameters and the demo variable are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelsaRa.Shared.CheckAndRepair.Library.Tests;

/// <summary>
/// The engine runs each tool through a runner that plays back what the tool printed (its output
/// texts as test data) and records the command it was given.
/// </summary>
public sealed class EngineTests : ICheckAndRepairCallbacks
{
    /// <summary>
    /// Collected from the callbacks. Progress is stored as a fraction from 0 to 1.
    /// </summary>
    private readonly List<double> _progress = new();
    private readonly List<string> _status = new();
    /// <summary>
    /// Only the tool's file name is kept, so assertions do not depend on where the tools are
    /// installed.
    /// </summary>
    private readonly List<(string File, string Arguments, string? Input)> _runs = new();
    private string _output = string.Empty;
    private int _exitCode;

    /// <summary>
    /// Every test starts from fresh parameters. They are process-wide, which is why parallel tests
    /// are turned off for the assembly.
    /// </summary>
    public EngineTests()
    {
        Globals.CheckAndRepairParameters = new CheckAndRepairParameters { ProductName = "Test" };
    }

    /// <summary>
    /// Sets the output and exit code that Run plays back to the engine it returns.
    /// </summary>
    private CheckAndRepairEngine Engine(string output, int exitCode = 0)
    {
        _output = output;
        _exitCode = exitCode;
        return new CheckAndRepairEngine(this, Run);
    }

    /// <summary>
    /// Replaces starting a process: it records the call, hands each output line to onLine and
    /// returns the exit code.
    /// </summary>
    private int Run(string fileName, string arguments, Encoding? encoding, string? input, Action<string> onLine)
    {
        // Backslashes become slashes so GetFileName also strips a Windows path on other hosts.
        _runs.Add((Path.GetFileName(fileName.Replace('\\', '/')), arguments, input));
        // Splitting on both CR and LF and dropping empty entries means CRLF text and blank lines
        // reach the engine as the same lines.
        foreach (string line in _output.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            onLine(line);
        }
        return _exitCode;
    }

    /// <summary>
    /// This replaces the whole parameter object, so the ProductName set in the constructor is not
    /// kept.
    /// </summary>
    private static void Offline(string root, string? drive, string fileSystem = "NTFS")
    {
        Globals.CheckAndRepairParameters = new CheckAndRepairParameters { OfflineWindowsRoot = root, TargetDrive = drive, FileSystemType = fileSystem };
    }

    [Fact]
    public void ComponentCheckReportsARepairableStoreWithItsProgressAndMessage()
    {
        CheckResult result = Engine("""
            Deployment Image Servicing and Management tool
            Version: 10.0.19041.3636
            [==========                 42.5%                          ]
            [==========================100.0%==========================] The component store is repairable.
            The operation completed successfully.
            """).CheckComponents(repair: false);

        // The online check asks for English output and runs ScanHealth, with nothing written to
        // standard input.
        Assert.Equal(("dism.exe", "/English /Online /Cleanup-Image /ScanHealth", null), _runs.Single());
        // A repairable store is not a success but an inconsistency, and its message is the text
        // after the 100% bar.
        Assert.False(result.Success);
        Assert.True(result.HasInconsistencies);
        Assert.Equal("The component store is repairable.", result.ErrorMessage);
        // "42.5%" becomes 0.425. Progress starts at 0 and ends at 1, and no progress bar line
        // reaches the status text.
        Assert.Equal([0, 0.425, 1], _progress);
        Assert.Contains("The component store is repairable.", _status);
        Assert.DoesNotContain(_status, s => s.Contains('%'));
    }

    [Fact]
    public void ComponentRepairOfAnOfflineImageFailsWithDismsErrorText()
    {
        Offline("/mnt/d", "D:");
        CheckResult result = Engine("""
            [===========================84.9%=================         ]
            Error: 0x800f081f

            The source files could not be found.
            Use the "Source" option to specify the location of the files.

            The DISM log file can be found at C:\WINDOWS\Logs\DISM\dism.log
            """, unchecked((int)0x800F081F)).CheckComponents(repair: true);

        // An offline image is named with /Image, and its scratch folder is built with Path.Combine
        // under the image's Windows\Temp.
        Assert.Equal($"/English /Image:/mnt/d /ScratchDir:{Path.Combine("/mnt/d", "Windows", "Temp")} /Cleanup-Image /RestoreHealth", _runs.Single().Arguments);
        Assert.False(result.Success);
        // An error reported by the tool is a failure, not an inconsistency.
        Assert.False(result.HasInconsistencies);
        // The message joins the error code with the following non-empty lines, using spaces. The
        // log file line is left out.
        Assert.Equal("Error 0x800f081f: The source files could not be found. Use the \"Source\" option to specify the location of the files.", result.ErrorMessage);
    }

    [Fact]
    public void ComponentCheckWithoutAKnownMessageGoesByTheExitCode()
    {
        // For text the engine does not know, the exit code decides. 740 is shown as 0x000002E4
        // (eight hex digits) ahead of the output.
        Assert.True(Engine("Die Komponentenspeicherprüfung ist abgeschlossen.").CheckComponents(false).Success);
        CheckResult failed = Engine("Fehler: 740", 740).CheckComponents(false);
        Assert.False(failed.Success || failed.HasInconsistencies);
        Assert.Equal("DISM ended with exit code 0x000002E4. Fehler: 740", failed.ErrorMessage);
    }

    [Theory]
    [InlineData("Windows Resource Protection did not find any integrity violations.", 0, true, false)]
    [InlineData("Windows Resource Protection found corrupt files and successfully repaired them.", 0, true, false)]
    [InlineData("Windows Resource Protection found integrity violations. Details are included in the CBS.Log.", 0, false, true)]
    [InlineData("Windows Resource Protection found corrupt files but was unable to fix some of them.", 0, false, true)]
    [InlineData("Windows Resource Protection could not perform the requested operation.", 0, false, false)]
    [InlineData("There is a system repair pending which requires reboot to complete.", 0, false, false)]
    [InlineData("Der Windows-Ressourcenschutz hat keine Integritätsverletzungen gefunden.", 0, true, false)]
    [InlineData("Der Windows-Ressourcenschutz konnte den Vorgang nicht ausführen.", 1, false, false)]
    public void SystemFileCheckReadsSfcsVerdict(string verdict, int exitCode, bool success, bool inconsistencies)
    {
        // The progress line comes before the verdict. Only the verdict decides success and
        // inconsistencies.
        CheckResult result = Engine("Beginning verification phase of system scan.\nVerification 37% complete.\n" + verdict, exitCode).CheckSystemFiles(false);

        // A check without repair runs sfc with /verifyonly.
        Assert.Equal(("sfc.exe", "/verifyonly", null), _runs.Single());
        Assert.Equal(success, result.Success);
        Assert.Equal(inconsistencies, result.HasInconsistencies);
        // With exit code 1 the message carries the exit-code prefix. It is removed here so the
        // verdict itself can be compared.
        Assert.Equal(success ? null : verdict, result.ErrorMessage?.Replace("SFC ended with exit code 0x00000001. ", ""));
        Assert.Contains(0.37, _progress);
    }

    [Fact]
    public void SystemFileRepairOfAnOfflineInstallationNamesItsFoldersAndLog()
    {
        Offline("/mnt/d", "D:");
        Engine("Windows Resource Protection found corrupt files and successfully repaired them.").CheckSystemFiles(true);

        // An offline repair passes the boot folder, the Windows folder and a log file path. The
        // engine must create the log file's folder itself.
        Assert.Equal($"/scannow /offbootdir=/mnt/d /offwindir={Path.Combine("/mnt/d", "Windows")} /offlogfile={CheckAndRepairEngine.OfflineSystemFileLogPath}", _runs.Single().Arguments);
        Assert.True(Directory.Exists(Path.GetDirectoryName(CheckAndRepairEngine.OfflineSystemFileLogPath)));
    }

    [Fact]
    public void DiskCheckScansTheInstallationsDriveOrItsRootAndOnlyNtfsOnline()
    {
        Offline("/mnt/d", "D:");
        // With a drive letter on NTFS the check is run as "D: /scan".
        Assert.True(Engine("Windows has scanned the file system and found no problems.\nNo further action is required.").CheckDisk(false).Success);
        Offline("/mnt/demo/C", null, "FAT32");
        // With no drive letter on FAT32 only the root path is passed, without /scan.
        Engine("Windows has scanned the file system and found no problems.").CheckDisk(false);

        Assert.Equal([("chkdsk.exe", "D: /scan", null), ("chkdsk.exe", "/mnt/demo/C", null)], _runs);
    }

    [Fact]
    public void DiskCheckReadsProblemsFromTextOrExitCode()
    {
        Offline("/mnt/d", "D:");
        CheckResult found = Engine("""
            Stage 1: Examining basic file system structure ...
            Progress: 1 of 100 done; Stage:  1%; Total:  12%; ETA:   0:05:33
            Windows has found problems that must be fixed offline.
            Please run "chkdsk /spotfix" to fix the issues.
            """, 3).CheckDisk(false);
        Assert.True(found.HasInconsistencies);
        Assert.Equal("Windows has found problems that must be fixed offline.", found.ErrorMessage);
        // "Total: 12%" becomes 0.12. The "Stage: 1%" value on the same line is not used.
        Assert.Contains(0.12, _progress);

        // Exit code 3 means inconsistencies even without known text, and exit code 2 after a
        // repair counts as success.
        Assert.True(Engine("Probleme gefunden.", 3).CheckDisk(false).HasInconsistencies);
        Assert.True(Engine("Bereinigung.", 2).CheckDisk(true).Success);
        CheckResult denied = Engine("Access Denied as you do not have sufficient privileges.", 3).CheckDisk(false);
        // A privilege error with exit code 3 is neither a success nor an inconsistency.
        Assert.False(denied.Success || denied.HasInconsistencies);
    }

    [Fact]
    public void DiskRepairAgreesToARepairAtTheNextRestart()
    {
        Offline("/mnt/d", "D:");
        CheckResult result = Engine("""
            Chkdsk cannot run because the volume is in use by another process.  Would you like to schedule this volume to be checked the next time the system restarts? (Y/N) Y
            This volume will be checked the next time the system restarts.
            """, 3).CheckDisk(true);

        // A repair runs "/f /x" and answers "Y" on standard input. The check then scheduled for
        // the next restart counts as success.
        Assert.Equal(("chkdsk.exe", "D: /f /x", "Y"), _runs.Single());
        Assert.True(result.Success);
    }

    [Theory]
    [InlineData("    Windows RE status:         Enabled\n    Windows RE location:       \\\\?\\GLOBALROOT\\device\\harddisk0\\partition4\\Recovery\\WindowsRE", true)]
    [InlineData("    Windows RE status:         Disabled\n    Windows RE location:", false)]
    [InlineData("    Windows RE-Status:         Aktiviert\n    Windows RE-Speicherort:    \\\\?\\GLOBALROOT\\device\\harddisk0\\partition4\\Recovery\\WindowsRE", true)]
    [InlineData("    Windows RE-Status:         Deaktiviert\n    Windows RE-Speicherort:", false)]
    public void RecoveryCheckReadsReagentcsStatus(string info, bool enabled)
    {
        // An enabled status, in English or German, is a success. A disabled one is an
        // inconsistency.
        CheckResult result = Engine("Windows Recovery Environment (Windows RE) and system reset configuration\nInformation:\n\n" + info + "\n\nREAGENTC.EXE: Operation Successful.")
            .CheckAndRepairWinRE(false);

        Assert.Equal(("reagentc.exe", "/info", null), _runs.Single());
        Assert.Equal(enabled, result.Success);
        Assert.Equal(!enabled, result.HasInconsistencies);
    }

    [Fact]
    public void RecoveryCheckRefusesAnOfflineInstallationInTheApplicationsWords()
    {
        Offline("/mnt/d", "D:");
        // For an offline installation the tool is never run. The message is localized, so the
        // Localize callback makes its key visible.
        CheckResult result = Engine("").CheckAndRepairWinRE(false);

        Assert.Empty(_runs);
        Assert.False(result.Success || result.HasInconsistencies);
        Assert.Equal("[OfflineNotSupported]", result.ErrorMessage);
    }

    [Fact]
    public void AnAbortStopsTheEngineBeforeItsNextTool()
    {
        CheckAndRepairEngine engine = Engine("No component store corruption detected.");
        // The abort is set before any call, so no tool starts and every check reports failure.
        engine.AbortRequested = true;

        Assert.False(engine.CheckComponents(false).Success);
        Assert.False(engine.CheckDisk(true).Success);
        Assert.Empty(_runs);
    }

    [Fact]
    public void WimInfoGivesTheImagesVersionNotDisms()
    {
        // The first "Version:" line is the tool's own. The image's version is the one after
        // "Details for image".
        Assert.Equal(new Version(10, 0, 22621), ToolOutput.ReadWimVersion("""
            Deployment Image Servicing and Management tool
            Version: 10.0.22631.2861

            Details for image : E:\sources\install.wim

            Index : 1
            Name : Windows 11 Home
            Version : 10.0.22621
            ServicePack Build : 1702
            """));
        Assert.Null(ToolOutput.ReadWimVersion("Error: 2\r\n\r\nThe system cannot find the file specified."));
        // The first line is skipped and the two numbers of the second line are returned. Empty
        // output gives null.
        Assert.Equal((681574400L, 94371840L), ToolOutput.ReadPartitionSpace("C\r\n681574400 94371840\r\n"));
        Assert.Null(ToolOutput.ReadPartitionSpace(""));
    }

    void ICheckAndRepairCallbacks.OnProgressChanged(double progressPercent) => _progress.Add(progressPercent);

    void ICheckAndRepairCallbacks.OnStatusTextChanged(string text) => _status.Add(text);

    void ICheckAndRepairCallbacks.OnStepChanged(int currentStep, int totalSteps, string stepDescription)
    {
    }

    /// <summary>
    /// Returns the key in brackets so tests can assert which message was chosen.
    /// </summary>
    string? ICheckAndRepairCallbacks.Localize(string resourceKey, string fallback) => $"[{resourceKey}]";

    void ICheckAndRepairCallbacks.OnError(string message, string title) => _status.Add("error: " + message);

    /// <summary>
    /// Every question is declined and no file is chosen.
    /// </summary>
    bool ICheckAndRepairCallbacks.OnConfirmation(string message, string title) => false;

    string? ICheckAndRepairCallbacks.OnBrowseForFile(string filter, string title) => null;
}
