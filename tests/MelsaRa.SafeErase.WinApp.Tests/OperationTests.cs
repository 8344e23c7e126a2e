using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.WinApp.OOSEReport;
using MelsaRa.SafeErase.WinApp.UI.Dialogs;
using MelsaRa.SafeErase.WinApp.UI.Fortress;
using MelsaRa.SafeErase.WinApp.UI.Operation;
using ProgressArgs = MelsaRa.SafeErase.Function.Orchestration.Controller.EngineProgressEventArgs;

namespace MelsaRa.SafeErase.WinApp.Tests;

public class OperationTests
{
    [Fact]
    public void TheProtocolShowsMessagesAndMarksProblems()
    {
        var log = new LogDataGridViewModel();
        // A status alone adds no row to the protocol.
        log.UpdateLogDatagridRow(new ProgressArgs.EngineProgress { CurrentStatus = "Start" });
        log.UpdateLogDatagridRow(new ProgressArgs.EngineProgress { DataGridLogMessage = "a.txt erased" });
        // For a failure, the error code is appended in hex as "(0x5)". Failures and warnings both
        // count as problems.
        log.UpdateLogDatagridRow(new ProgressArgs.EngineProgress { DataGridLogMessage = "b.txt failed", Result = false, ErrorCode = 5 });
        log.UpdateLogDatagridRow(new ProgressArgs.EngineProgress { DataGridLogMessage = "c.txt in use", IsWarning = true });
        log.UpdateLogDatagridRow("Report saved", true);
        // Rows are only visible in LogMessages after the flush.
        log.FlushPendingUpdates();

        Assert.Equal(["a.txt erased", "b.txt failed (0x5)", "c.txt in use", "Report saved"], log.LogMessages.Select(row => row.Message));
        Assert.Equal([false, true, true, false], log.LogMessages.Select(row => row.IsProblem));
    }

    [Fact]
    public void EstimatesFollowThePassesOfTheMethod()
    {
        // 65.7 s shows as 0:01:05, so fractions are cut off. More than a day adds a day part, so
        // 26 h shows as "1.02:00:00".
        Assert.Equal("0:01:05", EraseJobInfo.FormatDuration(TimeSpan.FromSeconds(65.7)));
        Assert.Equal("1.02:00:00", EraseJobInfo.FormatDuration(TimeSpan.FromHours(26)));
        Assert.Equal(string.Empty, EraseJobInfo.EstimateDuration(EraseMethod.NoErasure, 1L << 30));
        // One pass over 1 GiB at 100 MiB/s takes 10.24 s, which is under a minute.
        Assert.Equal("less than a minute", EraseJobInfo.EstimateDuration(EraseMethod.Zeros, 1L << 30));
        // 35 passes over 1 GiB at 100 MiB/s: 358.4 s.
        Assert.Equal("about 6 min", EraseJobInfo.EstimateDuration(EraseMethod.Gutmann, 1L << 30));
        // 124.5 min is 2 h 4.5 min. The half minute rounds up, and the minutes are padded to two
        // digits.
        Assert.Equal("about 2 h 05 min", EraseJobInfo.FormatEstimate(TimeSpan.FromMinutes(124.5)));
    }

    [Fact]
    public void TheSupportCodeKeepsRunAndDisksAndDropsTheOldestErrors()
    {
        var info = new SupportRunInfo
        {
            Product = "SafeErase", Version = "1.0.0.0", Edition = "Trial", Environment = "FM",
            Start = new DateTime(2025, 8, 14, 9, 30, 0), Duration = TimeSpan.FromMinutes(2), Method = "Random",
            Status = SupportRunStatus.Failed, ErrorCount = 30, Logs = SupportLogLocation.RamDisk,
            Disks = [new SupportDisk(0, "Disk A", 512_000_000_000, "NVMe", true, SupportDiskResult.Failed, 0x1F)],
            Errors = [.. Enumerable.Range(1, 30).Select(i => new SupportError(0, (uint)i, $"error number {i} " + new string('x', 40)))],
        };

        // Thirty errors of about 55 characters each cannot fit in 620 characters. The oldest
        // errors are dropped, and a final "X+" line with digits takes their place.
        string payload = SupportQrPayload.Build(info, 620);

        Assert.True(payload.Length <= 620);
        string[] lines = payload.Split('\n');
        Assert.Equal("SafeErase 1.0.0.0 Trial FM", lines[0]);
        // D is the duration in seconds, and S is the start time down to the minute.
        Assert.Equal("S:202508140930 D:120 M:Random R:Failed E:30 L:RamDisk", lines[1]);
        // The error code 0x1F appears as hex without a prefix. The size is in decimal units:
        // 512,000,000,000 bytes becomes "512GB".
        Assert.Equal("K0:Failed:1F:512GB:NVMe:SSD:Disk A", lines[2]);
        // The newest error, 30 (hex 1E), is kept just before the closing line, while error 1 is
        // gone.
        Assert.StartsWith("X0:1E:error number 30", lines[^2]);
        Assert.Matches(@"^X\+\d+$", lines[^1]);
        Assert.DoesNotContain(lines, line => line.StartsWith("X0:1:"));
    }

    [Fact]
    public async Task FortressLogsAreCopiedToTheShareUnderTheComputerName()
    {
        string root = Path.Combine(Path.GetTempPath(), "se-winapp-" + Guid.NewGuid().ToString("N"));
        try
        {
            // Prepare makes the run the current one. Its copy goes to a folder on the share named
            // after the machine and the start time, as yyyyMMdd_HHmmss.
            FortressLogRun run = FortressLogs.Prepare(Path.Combine(root, "ram"), false, Path.Combine(root, "share"), new DateTime(2025, 8, 14, 9, 30, 0));
            Assert.Same(run, FortressLogs.Current);
            Assert.Empty(run.Problems);
            File.WriteAllText(Path.Combine(run.Folder, "EraseLog.txt"), "log");
            Directory.CreateDirectory(Path.Combine(run.Folder, "sub"));
            File.WriteAllText(Path.Combine(run.Folder, "sub", "record.xml"), "<r/>");

            FortressCopyOutcome outcome = await FortressLogs.CopyRunToShareAsync(run);

            Assert.True(outcome.Success);
            // The count of two includes the file in the subfolder, and the subfolder layout is
            // kept on the share.
            Assert.Equal(2, outcome.Result!.Copied);
            Assert.True(File.Exists(Path.Combine(root, "share", Environment.MachineName, "20250814_093000", "sub", "record.xml")));
            // A run folder that does not exist gives a failed outcome with nulls, not an
            // exception.
            Assert.Equal(new FortressCopyOutcome(false, null, null),
                FortressLogs.CopyRun(new FortressLogRun { Folder = Path.Combine(root, "missing") }, root));
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public void TheCommandLineSetsFortressModeTheShareAndTheVolumes()
    {
        // Switches are matched without regard to case, and quotes around the share are removed.
        // Free-space volumes are split on ';', trimmed, upper-cased and reduced to the letter and
        // colon. Unknown switches are ignored.
        StartArguments arguments = StartArguments.Parse(["/fortress", @"/LOGSHARE:""\\server\logs""", "/FREESPACE:c; d:\\", "/unknown"]);

        Assert.True(arguments.FortressMode);
        Assert.Equal(@"\\server\logs", arguments.LogShare);
        Assert.Equal(["C:", "D:"], arguments.FreeSpaceVolumes);
        // No arguments give the defaults.
        Assert.Equal(new StartArguments(false, null, null), StartArguments.Parse([]));
    }

    [Fact]
    public void TheSecurityCodeMustBeTypedExactly()
    {
        string code = SecurityCode.Create();
        Assert.Matches("^[0-9]{4}$", code);
        // Spaces anywhere in the typed text are ignored, but every digit must be present.
        Assert.True(SecurityCode.Matches($" {code[..2]} {code[2..]} ", code));
        Assert.False(SecurityCode.Matches(code[..3], code));
        // An empty code never matches, not even an empty entry.
        Assert.False(SecurityCode.Matches(string.Empty, string.Empty));
    }
}
