using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Tasks;
using MelsaRa.SafeErase.WinApp.UI.Fortress;

namespace MelsaRa.SafeErase.WinApp.UI.Operation;

/// <summary>How the queued tasks (<see cref="TasksToExecute"/>) are to be run.</summary>
/// <param name="Method">The method chosen; the SSD policy may replace it (see <see cref="EraseMethodSelector"/>).</param>
/// <param name="IsSsd">Every target is an SSD.</param>
public sealed record EraseOperationRequest(EraseMethod Method, bool IsSsd)
{
    /// <summary>The computer is shut down when the run has ended.</summary>
    public bool ShutdownAfter { get; init; }

    /// <summary>Only list what would be erased.</summary>
    public bool OnlyAnalyze { get; init; }

    /// <summary>The report is saved when the run ends (the start page reads the newest one).</summary>
    public bool AutoSaveReport { get; init; } = true;

    /// <summary>Where the logs of the run go in Fortress mode; null elsewhere.</summary>
    public FortressLogRun? Logs { get; init; }
}

/// <summary>What the erase page asks of the window that hosts it.</summary>
public interface IEraseOperationHost
{
    /// <summary>Hides the window while the run goes on.</summary>
    void RunInBackground();

    /// <summary>The text of the button that leaves the result; null for the standard one.</summary>
    string? LeaveResultText { get; }

    /// <summary>Ends the program.</summary>
    void CloseApplication();

    /// <summary>The program was started for this run and ends with it.</summary>
    bool CloseWhenFinished { get; }
}

/// <summary>The kind of a run, for its title.</summary>
public enum EraseKind
{
    Files,
    FreeSpace,
    Drives,
    Privacy,
    CleanAll,
    TotalErase,
}

/// <summary>The areas of the cleanup history (see <see cref="CleanupHistory"/>) that a run covers.</summary>
public sealed class CleanupAreas
{
    public bool BrowserData { get; private init; }

    public bool WindowsData { get; private init; }

    public bool RecycleBin { get; private init; }

    /// <summary>The volumes ("C:") whose free space the run overwrites.</summary>
    public IReadOnlyList<string> FreeSpace { get; private init; } = [];

    public bool IsEmpty => !BrowserData && !WindowsData && !RecycleBin && FreeSpace.Count == 0;

    /// <summary>
    /// The areas of the tasks: the browser group or its parts, the Windows group or its parts
    /// other than the recycle bin, the recycle bin, and the volumes of the free-space task.
    /// </summary>
    public static CleanupAreas Of(IEnumerable<BaseTask> tasks)
    {
        List<BaseTask> list = [.. tasks];
        return new CleanupAreas
        {
            BrowserData = list.Any(task => task is DeleteInternetFilesTask || task.Parent is DeleteInternetFilesTask),
            WindowsData = list.Any(task => task is DeleteWindowsAndAppFilesTask
                || task.Parent is DeleteWindowsAndAppFilesTask && task is not DeleteRecyclerTask),
            RecycleBin = list.Any(task => task is DeleteRecyclerTask or DeleteWindowsAndAppFilesTask),
            FreeSpace = [.. list.OfType<FreeSpaceWipingTask>()
                .SelectMany(task => task.UserSelectedEraseTargets)
                .OfType<PartitionTarget>()
                .Select(volume => volume.VolumeLetter ?? volume.RootPath)
                .Where(name => name.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)],
        };
    }
}
