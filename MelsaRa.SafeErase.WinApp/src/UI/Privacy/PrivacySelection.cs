using MelsaRa.SafeErase.Function.Tasks;

namespace MelsaRa.SafeErase.WinApp.UI.Privacy;

/// <summary>The trace groups of the privacy functions.</summary>
public enum PrivacySection
{
    BrowserData,
    WindowsData,
}

/// <summary>
/// One section of the Privacy page: the cleanup tasks of its group, which of them are ticked, and
/// the queue the page starts.
/// </summary>
public sealed class PrivacySelection
{
    /// <summary>The browsers whose traces the browser tasks erase: their name in the task names, and their process.</summary>
    private static readonly (string Name, string Process)[] Browsers =
    [
        ("Microsoft Edge", "msedge"),
        ("Google Chrome", "chrome"),
        ("Mozilla Firefox", "firefox"),
    ];

    private readonly HashSet<BaseTask> _checked = [];

    /// <summary>The section's tasks that can run, all ticked; the groups must be built (<see cref="TaskInstances.EnsureWindowsAndInternetTasksAsync"/>).</summary>
    public PrivacySelection(PrivacySection section)
    {
        BaseTask? group = section == PrivacySection.BrowserData ? DeleteInternetFilesTask.Instance : DeleteWindowsAndAppFilesTask.Instance;
        Tasks = [.. (group?.Children ?? []).Where(task => task.Enabled)];
        _checked.UnionWith(Tasks);
    }

    public IReadOnlyList<BaseTask> Tasks { get; }

    public bool IsChecked(BaseTask task) => _checked.Contains(task);

    public void SetChecked(BaseTask task, bool isChecked)
    {
        if (isChecked)
        {
            _checked.Add(task);
        }
        else
        {
            _checked.Remove(task);
        }
    }

    /// <summary>Ticks exactly the tasks of the section that the preselection names.</summary>
    public void Apply(PrivacyPreselection preselection)
    {
        _checked.Clear();
        _checked.UnionWith(Tasks.Where(task => preselection.TaskIds.Contains(task.Id)));
    }

    /// <summary>Replaces the queue with the ticked tasks, in list order, and returns them.</summary>
    public List<BaseTask> Queue()
    {
        List<BaseTask> tasks = [.. Tasks.Where(IsChecked)];
        TasksToExecute.Clear();
        foreach (BaseTask task in tasks)
        {
            TasksToExecute.Add(task);
        }

        return tasks;
    }

    /// <summary>The processes of the browsers whose traces the tasks erase (the whole browser group counts for all).</summary>
    public static IReadOnlyList<string> BrowserProcessesOf(IEnumerable<BaseTask> tasks)
    {
        List<BaseTask> list = [.. tasks];
        return [.. Browsers.Where(browser => list.Any(task => task is DeleteInternetFilesTask
                || task.Parent is DeleteInternetFilesTask && task.Name.StartsWith(browser.Name, StringComparison.OrdinalIgnoreCase)))
            .Select(browser => browser.Process)];
    }
}
