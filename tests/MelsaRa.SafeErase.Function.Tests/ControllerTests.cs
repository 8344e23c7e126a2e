using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Orchestration;
using MelsaRa.SafeErase.Function.Progress;
using MelsaRa.SafeErase.Function.Reporting.Xml;
using MelsaRa.SafeErase.Function.Tasks;
using ProgressArgs = MelsaRa.SafeErase.Function.Orchestration.Controller.EngineProgressEventArgs;

namespace MelsaRa.SafeErase.Function.Tests;

/// <summary>Runs through the controller as the program starts them: queue, start, messages, end.</summary>
public sealed class ControllerTests : IDisposable
{
    private static readonly byte[] Secret = TempTree.Text("SECRET-DATA-", 12500);
    private readonly TempTree _tree = new();

    public ControllerTests()
    {
        // These are static globals, pointed into the temp tree so reports and settings are removed
        // with it.
        SharedGlobals.ReportFolder = Path.Combine(_tree.Root, "reports");
        SharedGlobals.SettingsFolder = Path.Combine(_tree.Root, "settings");
    }

    public void Dispose() => _tree.Dispose();

    /// <summary>Starts the queued tasks and waits for the end; returns every message and the final one.</summary>
    private static (List<ProgressArgs> Messages, ProgressArgs.EngineProgress Final) Run(EraseMethod method, Action<ProgressArgs>? onMessage = null, string logFolder = "")
    {
        var messages = new List<ProgressArgs>();
        ProgressArgs.EngineProgress? final = null;
        using var finished = new ManualResetEventSlim();
        // Messages come in while the test thread waits, so the list is filled under a lock.
        EventHandler<ProgressArgs> progress = (_, e) => { lock (messages) messages.Add(e); onMessage?.Invoke(e); };
        // The final value is read only after finished is set, and Set/Wait orders this write
        // before that read.
        EventHandler<ProgressArgs> end = (_, e) => { final = e.Progress; finished.Set(); };
        Controller.EngineProgressMessage += progress;
        Controller.EngineFinished += end;
        try
        {
            // One erase runs at a time machine-wide, so a run of the other SafeErase test project is waited for.
            Assert.True(SpinWait.SpinUntil(() => Controller.Start(TasksToExecute.MarkedForExecution, method, false, true, logFolder, false),
                TimeSpan.FromSeconds(60)));
            Assert.True(finished.Wait(TimeSpan.FromSeconds(60)));
        }
        finally
        {
            // The events are static, and a handler left attached would collect messages of later
            // tests.
            Controller.EngineProgressMessage -= progress;
            Controller.EngineFinished -= end;
        }

        // The controller is no longer busy once EngineFinished has been raised.
        Assert.False(Controller.IsBusy);
        return (messages, final!);
    }

    private static void Queue(params string[] paths)
    {
        // TasksToExecute is static, so earlier queues are cleared first.
        TasksToExecute.Clear();
        Assert.True(TasksToExecute.Add(new TraceFilesTask("Files", "Files", () => paths)));
    }

    [Fact]
    public void FilesRunErasesReportsProgressAndSavesTheReport()
    {
        var file = _tree.File("data/letter.txt", Secret);
        var folder = _tree.Folder("data/project");
        _tree.File("data/project/a/notes.txt", Secret);
        Queue(file, folder);
        var logs = Path.Combine(_tree.Root, "logs");

        var (messages, final) = Run(EraseMethod.Nsa3, logFolder: logs);

        Assert.False(File.Exists(file));
        Assert.False(Directory.Exists(folder));
        // Comparing the texts of failed messages with an empty list shows their text when one
        // fails.
        Assert.Empty(messages.Where(m => !m.Progress.Result).Select(m => m.Progress.DataGridLogMessage));
        Assert.True(final.Result);
        // Nsa3 runs three passes, and the last is reported as "3 of 3".
        Assert.Contains(messages, m => m.Progress.Pass == "3 of 3");
        // There is one done message per queued item: the file and the folder.
        Assert.Equal(2, messages.Count(m => m.Progress.IsItemDone));
        Assert.True(File.Exists(final.SavedEraseLogPath));

        var report = XmlReportLite.Load(final.SavedReportPath!);
        Assert.NotNull(report);
        Assert.Equal(XmlReportStatus.Success, report.ReportStatus);
        Assert.False(report.IsAnalyse);
        Assert.Equal(["Files"], report.XmlReportTasks);

        // The figures the program shows: two items, progress only forward, 100 at the end.
        var tracker = new EraseProgressTracker(TasksToExecute.MarkedForExecution, false);
        int shown = 0;
        foreach (var message in messages)
        {
            int before = tracker.DisplayProgress;
            if (tracker.Update(message) is int item)
            {
                shown++;
                Assert.InRange(item, 0, 1);
            }

            // The shown progress never goes back and stays below 100 until SetFinished.
            Assert.True(tracker.DisplayProgress >= before);
            Assert.True(tracker.DisplayProgress < 100);
        }

        Assert.InRange(shown, 3, messages.Count - 1);
        Assert.Equal(2, tracker.TotalItems);
        tracker.SetFinished();
        Assert.Equal(100, tracker.DisplayProgress);
        // After SetFinished, further messages return null.
        Assert.Null(tracker.Update(messages[^1]));
    }

    [Fact]
    public void NoErasureRunOnlyListsAndNeverReachesThePassFactory()
    {
        var file = _tree.File("keep.txt", Secret);
        Queue(file);

        var (messages, final) = Run(EraseMethod.NoErasure);

        Assert.Equal(Secret, File.ReadAllBytes(file));
        Assert.True(final.Result);
        // Nothing is written; each item is only reported as one that would be erased, and the
        // report is marked as an analysis.
        Assert.Contains(messages, m => m.Progress.IsItemDone && m.Progress.DataGridLogMessage!.Contains("would be erased"));
        Assert.True(XmlReportLite.Load(final.SavedReportPath!)!.IsAnalyse);
    }

    [Fact]
    public void ImmediateStopBreaksOffTheItemAndStartsNoOther()
    {
        var first = _tree.File("first.bin", Secret);
        var second = _tree.File("second.bin", Secret);
        Queue(first, second);

        var (messages, final) = Run(EraseMethod.Zeros, e =>
        {
            if (e.Progress.Pass is not null)
            {
                // Stops immediately on the first message with a pass, while the first file is
                // being overwritten.
                Controller.CancelOperation(true);
            }
        });

        // The partly overwritten first file remains, and the second is never started.
        Assert.True(File.Exists(first));
        Assert.Equal(Secret, File.ReadAllBytes(second));
        Assert.False(final.Result);
        Assert.Contains(messages, m => !m.Progress.Result && m.Progress.ErrorCode == SafeEraseCore.ErrorCancelledPartlyOverwritten);
        Assert.Equal(XmlReportStatus.Aborted, XmlReportLite.Load(final.SavedReportPath!)!.ReportStatus);
    }

    [Fact]
    public void ClusterTipsAreOverwrittenWithoutChangingTheFiles()
    {
        var volume = _tree.Folder("volume");
        var file = _tree.File("volume/sub/doc.txt", Secret);
        var written = new DateTime(2020, 5, 1, 12, 0, 0, DateTimeKind.Utc);
        File.SetLastWriteTimeUtc(file, written);
        // With only cluster tips on, the free space and file record phases do not run.
        var settings = SharedConfig.UserSettings;
        (settings.EraseClusterTips, settings.EraseFreeSpace, settings.EraseMFT) = (true, false, false);
        var task = FreeSpaceWipingTask.Instance;
        task.UserSelectedEraseTargets.Clear();
        task.UserSelectedEraseTargets.Add(new PartitionTarget { RootPath = volume, DisplayName = "volume" });
        TasksToExecute.Clear();
        Assert.True(TasksToExecute.Add(task));

        var (_, final) = Run(EraseMethod.Zeros);

        Assert.True(final.Result);
        // Content and write time are unchanged, and no work files remain next to "sub".
        Assert.Equal(Secret, File.ReadAllBytes(file));
        Assert.Equal(written, File.GetLastWriteTimeUtc(file));
        Assert.Equal(["sub"], Directory.EnumerateFileSystemEntries(volume).Select(Path.GetFileName));
    }

    [Fact]
    public void FileRecordsAreWrittenIntoTheWorkFolder()
    {
        var volume = _tree.Folder("volume");
        _tree.File("volume/doc.txt", Secret);
        // The file record phase creates its files in this folder.
        var work = Path.Combine(volume, "~SafeErase.tmp");
        var settings = SharedConfig.UserSettings;
        (settings.EraseClusterTips, settings.EraseFreeSpace, settings.EraseMFT) = (false, false, true);
        var task = FreeSpaceWipingTask.Instance;
        task.UserSelectedEraseTargets.Clear();
        task.UserSelectedEraseTargets.Add(new PartitionTarget { RootPath = volume, DisplayName = "volume" });
        TasksToExecute.Clear();
        Assert.True(TasksToExecute.Add(task));

        // The phase reports after its first thousand records: what the work folder holds then is
        // looked at, and the run is stopped there (a volume here would take a million records).
        string[]? records = null;
        var (_, final) = Run(EraseMethod.Zeros, e =>
        {
            // The null check captures only the first message of the running phase.
            if (records is null && e.Progress is { CurrentObject: "volume", IsItemDone: false })
            {
                records = [.. Directory.EnumerateFileSystemEntries(work).Select(path => Path.GetFileName(path)).Order()];
                Controller.CancelOperation(true);
            }
        });

        Assert.NotNull(records);
        // The names are numbered from 0 with seven digits: 0000000 to 0000999.
        Assert.Equal(1000, records.Length);
        Assert.Equal("0000000.tmp", records[0]);
        Assert.Equal("0000999.tmp", records[^1]);
        Assert.False(final.Result);
        // After the stop, the work folder is gone and only doc.txt remains.
        Assert.Equal(["doc.txt"], Directory.EnumerateFileSystemEntries(volume).Select(Path.GetFileName));
    }
}
