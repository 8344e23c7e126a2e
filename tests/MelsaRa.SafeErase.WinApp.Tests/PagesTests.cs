using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Orchestration;
using MelsaRa.SafeErase.Function.Tasks;
using MelsaRa.SafeErase.WinApp.UI.Files;
using MelsaRa.SafeErase.WinApp.UI.Privacy;
using ProgressArgs = MelsaRa.SafeErase.Function.Orchestration.Controller.EngineProgressEventArgs;

namespace MelsaRa.SafeErase.WinApp.Tests;

/// <summary>What the Files and folders and the Privacy pages queue when the user starts.</summary>
public class PagesTests
{
    [Fact]
    public void TheFilesQueueErasesTheChosenFilesAndAFolderWithItsContent()
    {
        string root = Path.Combine(Path.GetTempPath(), "se-winapp-" + Guid.NewGuid().ToString("N"));
        try
        {
            string file = Path.Combine(root, "letter.txt");
            string folder = Path.Combine(root, "project");
            string kept = Path.Combine(root, "kept.txt");
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            File.WriteAllText(file, "secret letter");
            File.WriteAllText(Path.Combine(folder, "sub", "notes.txt"), "secret notes");
            File.WriteAllText(kept, "kept");

            // The file and the folder both go into one TraceFilesTask.
            FilesQueue.Queue([file, folder]);
            Assert.IsType<TraceFilesTask>(Assert.Single(TasksToExecute.MarkedForExecution));

            // The erase page starts the queue so (EraseOperationView.StartOnce).
            ProgressArgs.EngineProgress? final = null;
            using var finished = new ManualResetEventSlim();
            EventHandler<ProgressArgs> end = (_, e) => { final = e.Progress; finished.Set(); };
            // The handler is attached before Start so the finish event cannot be missed. It is
            // detached in finally because the event is static.
            Controller.EngineFinished += end;
            try
            {
                // One erase runs at a time machine-wide, so a run of the other SafeErase test project is waited for.
                Assert.True(SpinWait.SpinUntil(() => Controller.Start(TasksToExecute.MarkedForExecution, EraseMethod.Random, false, false,
                    string.Empty, TasksToExecute.IsAutomaticCreatedCollection), TimeSpan.FromSeconds(60)));
                Assert.True(finished.Wait(TimeSpan.FromSeconds(60)));
            }
            finally
            {
                Controller.EngineFinished -= end;
            }

            Assert.True(final!.Result);
            // Only kept.txt remains, which shows the folder was erased together with its
            // subfolder.
            Assert.Equal([kept], Directory.EnumerateFileSystemEntries(root));
        }
        finally
        {
            // TasksToExecute is shared, so it is cleared for the tests that follow.
            TasksToExecute.Clear();
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public async Task ThePrivacySelectionQueuesExactlyTheCheckedTasksOfItsSection()
    {
        // The Windows and internet tasks must be loaded before a selection of the section can list
        // them.
        await TaskInstances.EnsureWindowsAndInternetTasksAsync();
        var windows = new PrivacySelection(PrivacySection.WindowsData);
        BaseTask first = windows.Tasks[0];
        Assert.Contains(DeleteRecyclerTask.Instance, windows.Tasks);
        // With more than two tasks, some stay unticked, so "exactly the ticked ones" is actually
        // tested.
        Assert.True(windows.Tasks.Count > 2);
        try
        {
            // The preselection ticks only what it names; an id of no task of the section is passed over.
            windows.Apply(new PrivacyPreselection([DeleteRecyclerTask.Instance.Id, Guid.NewGuid()]));
            windows.SetChecked(first, true);

            List<BaseTask> queued = windows.Queue();

            // Only the two ticked tasks are queued, with the first task of the section first.
            Assert.Equal([first, DeleteRecyclerTask.Instance], queued);
            Assert.Equal(queued, TasksToExecute.MarkedForExecution);
        }
        finally
        {
            TasksToExecute.Clear();
        }
    }
}
