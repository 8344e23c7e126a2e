using System.Reflection;
using MelsaRa.ValnoLio.Offline.Target;
using MelsaRa.ValnoLio.Tests;

// Main writes to the process-wide console, and the demo medium is a process-wide environment variable.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelsaRa.ShellConfig.CmdLine.Tests;

public sealed class ProgramTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance per test, so each test gets its own folder.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("shellconfig").FullName;

    public void Dispose()
    {
        // The variable is process-wide; clearing it keeps a later test from seeing this test's
        // medium.
        Environment.SetEnvironmentVariable(TargetRoot.DemoVariable, null);
        Directory.Delete(_dir, true);
    }

    /// <summary>Runs the program's Main with <paramref name="args"/>: its exit code, stdout and stderr.</summary>
    private static (int Code, string Out, string Error) Run(params string[] args)
    {
        // Main is found as the assembly's entry point by reflection, so the tests need no access
        // to the program's types.
        MethodInfo main = Assembly.Load("MelsaRa.ShellConfig.CmdLine").EntryPoint!;
        StringWriter output = new(), error = new();
        // The redirection is process-wide, which is why parallel runs are disabled. The finally
        // block restores both writers even if Main throws.
        TextWriter oldOut = Console.Out, oldError = Console.Error;
        Console.SetOut(output);
        Console.SetError(error);
        try
        {
            // This cast needs Main to return an int; a void Main would make it fail.
            return ((int)main.Invoke(null, [args])!, output.ToString(), error.ToString());
        }
        finally
        {
            Console.SetOut(oldOut);
            Console.SetError(oldError);
        }
    }

    /// <summary>
    /// "xAyAz".Split("A") gives three parts, so the count is 2. Overlapping matches count once.
    /// </summary>
    private static int Count(string text, string part) => text.Split(part).Length - 1;

    [Fact]
    public void Help_AnywhereOnTheLineWinsOverAreasAndUnknownNames()
    {
        // The help switch comes last yet wins, even over an unknown area name.
        var (code, output, error) = Run("drivers", "nosuch", "/?");

        Assert.Equal(0, code);
        Assert.Contains("loaddrivers [folder] [--force-match]", output);
        Assert.DoesNotContain("===", output);
        Assert.Empty(error);
    }

    [Fact]
    public void UnknownArea_GivesUsageAndExitTwoBeforeAnyAreaRuns()
    {
        // Area names match without regard to case, so only "nosuch" is reported. Nothing runs
        // before the check.
        var (code, output, error) = Run("Drivers", "nosuch", "target");

        Assert.Equal(2, code);
        Assert.Equal("Unknown area(s): nosuch", error.Trim());
        Assert.Contains("Exit codes:", output);
        Assert.DoesNotContain("===", output);
    }

    [Fact]
    public void FailingArea_EndsTheRunWithExitOneAndLaterAreasAreNotReported()
    {
        // Off Windows there is no WMI, so the drivers area fails here.
        var (code, output, error) = Run("drivers", "target");

        Assert.Equal(1, code);
        Assert.Contains("=== Devices and drivers ===", output);
        Assert.DoesNotContain("Windows installations", output);
        Assert.Contains("FAILED: ", error);
    }

    [Fact]
    public void LoadDrivers_TakesTheFolderAndReportsTheLibraryWarningOnStderr()
    {
        // The folder does not exist: the loader only warns, finds nothing and the exit code stays
        // 0.
        string missing = Path.Combine(_dir, "Drivers");

        var (code, output, error) = Run("loaddrivers", missing, "--force-match");

        Assert.Equal(0, code);
        Assert.Contains("=== Loading drivers from " + missing + " ===", output);
        Assert.Contains("  found     : 0", output);
        Assert.Contains("  failed    : 0", output);
        Assert.StartsWith("[WARNING] [DriverLoader] The driver folder " + missing, error);
    }

    [Fact]
    public void Target_ReportsEveryReadableInstallationOfTheDemoMediumOncePerName()
    {
        string disks = Path.Combine(_dir, "Disks");
        string windows = Path.Combine(disks, "C", "Windows");
        string config = Path.Combine(windows, "System32", "config");

        // InstallDate 1700000000 seconds after the Unix epoch is shown as 2023-11-14.
        TestKey software = new("ROOT");
        software.Key(@"Microsoft\Windows NT\CurrentVersion")
                .Set("CurrentBuild", "19045").Set("UBR", 3803u).Set("EditionID", "Professional").Set("InstallationType", "Client")
                .Set("InstallDate", 1700000000u);
        software.Save(Path.Combine(config, "SOFTWARE"));

        Guid partition = Guid.Parse("6f3c1a52-0d4e-4b8a-9c2f-1e5d7a9b3c40");
        // Four bytes of disk signature, then eight bytes of offset. This prints as "Mbr disk
        // 1A2B3C4D, offset 1048576".
        byte[] mbr = [.. BitConverter.GetBytes(0x1A2B3C4Du), .. BitConverter.GetBytes(1048576UL)];
        TestKey system = new("ROOT");
        // The volume GUID entry is not a drive letter and does not appear in the report.
        system.Key("MountedDevices")
              .Set(@"\DosDevices\D:", TestKey.Binary, mbr)
              .Set(@"\DosDevices\C:", TestKey.Binary, [.. "DMIO:ID:"u8.ToArray(), .. partition.ToByteArray()])
              .Set(@"\DosDevices\E:", TestKey.Binary, System.Text.Encoding.Unicode.GetBytes(@"\??\USBSTOR#Disk"))
              .Set(@"\??\Volume{6f3c1a52-0d4e-4b8a-9c2f-1e5d7a9b3c41}", TestKey.Binary, mbr);
        system.Save(Path.Combine(config, "SYSTEM"));

        // A second installation whose SYSTEM hive is no hive: reported on stderr and left out.
        string broken = Path.Combine(disks, "D", "Windows", "System32", "config");
        software.Save(Path.Combine(broken, "SOFTWARE"));
        File.WriteAllText(Path.Combine(broken, "SYSTEM"), "no hive");

        Environment.SetEnvironmentVariable(TargetRoot.DemoVariable, _dir);
        // The area is named twice, differing in case. Each mention runs it, so the report and the
        // error both appear twice.
        var (code, output, error) = Run("target", "TARGET");

        Assert.Equal(0, code);
        string report = "\n=== Windows installations ===\n"
                        + "  " + windows + ": build 19045.3803, Professional, Client, installed 2023-11-14\n"
                        + "    C: = Gpt " + partition.ToString("B") + "\n"
                        + "    D: = Mbr disk 1A2B3C4D, offset 1048576\n"
                        + "    E: = Device \\??\\USBSTOR#Disk\n";
        // Line endings are normalized so the comparison holds on every platform.
        Assert.Equal(report + report, output.ReplaceLineEndings("\n"));
        Assert.Equal(2, Count(error, "[ERROR] [TargetSystem] " + Path.Combine(disks, "D", "Windows") + " cannot be read"));
    }
}
