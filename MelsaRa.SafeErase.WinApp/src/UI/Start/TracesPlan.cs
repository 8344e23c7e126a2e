using MelsaRa.SafeErase.Function.Browser.Configuration;
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Function.Tasks;
using MelsaRa.SafeErase.Function.Utilities.Common;
using MelsaRa.SafeErase.WinApp.UI.Controls;
using MelsaRa.SafeErase.WinApp.UI.Operation;

namespace MelsaRa.SafeErase.WinApp.UI.Start;

/// <summary>The areas of the "erase traces" action.</summary>
public enum TracesArea
{
    BrowserData,
    WindowsData,
    RecycleBin,
    FreeSpace,
}

/// <summary>
/// What the "erase traces" action would erase: the browser and Windows trace tasks (built by
/// <see cref="TaskInstances.EnsureWindowsAndInternetTasksAsync"/>), the recycle bin, and the
/// volumes that hold the user's traces for the free-space pass.
/// </summary>
public sealed class TracesPlan
{
    private readonly List<EraseTarget> _freeSpaceDrives = [];

    private TracesPlan(CleanupHistory history, (long Items, long Bytes)? recycleBin)
    {
        History = history;
        RecycleBin = recycleBin;
        BrowserTasks = DeleteInternetFilesTask.Instance?.Children.Where(task => task.Enabled).ToList() ?? [];
        // The recycle bin is a part of the Windows group, but the plan offers it as its own area.
        WindowsTasks = DeleteWindowsAndAppFilesTask.Instance?.Children
            .Where(task => task.Enabled && task is not DeleteRecyclerTask).ToList() ?? [];
    }

    public CleanupHistory History { get; }

    /// <summary>The recycle bin's content; null when unknown.</summary>
    public (long Items, long Bytes)? RecycleBin { get; }

    /// <summary>The browser traces of the installed browsers.</summary>
    public IReadOnlyList<BaseTask> BrowserTasks { get; }

    /// <summary>The Windows traces other than the recycle bin.</summary>
    public IReadOnlyList<BaseTask> WindowsTasks { get; }

    /// <summary>The volumes for the free-space pass, after <see cref="LoadFreeSpaceDrives"/>.</summary>
    public IReadOnlyList<EraseTarget> FreeSpaceDrives => _freeSpaceDrives;

    public static TracesPlan Create(CleanupHistory history, (long Items, long Bytes)? recycleBin) => new(history, recycleBin);

    /// <summary>Whether the plan has anything to erase in the area.</summary>
    public bool Has(TracesArea area) => area switch
    {
        TracesArea.BrowserData => BrowserTasks.Count > 0,
        TracesArea.WindowsData => WindowsTasks.Count > 0,
        TracesArea.RecycleBin => RecycleBin is not { Items: 0 },
        _ => FreeSpaceDrives.Count > 0,
    };

    /// <summary>
    /// Whether the dialog ticks the area at first: the trace areas whenever they have something,
    /// the free-space pass (which takes long) only when it is due.
    /// </summary>
    public bool IsPreselected(TracesArea area, int interval, DateTime now) => Has(area) && (area != TracesArea.FreeSpace
        || CleanupHistory.IsDue(History.FreeSpaceLatest, interval, now));

    /// <summary>
    /// Finds the volumes that hold the user's data and temporary folders (slow: asks Windows'
    /// storage service); none while the free-space erase is locked (trial, rights).
    /// </summary>
    public void LoadFreeSpaceDrives()
    {
        _freeSpaceDrives.Clear();
        // The free-space pass is offered only where the free-space erase itself is not locked.
        if (EraseLocks.GetEraseLock(true) != FeatureLock.None)
        {
            return;
        }

        try
        {
            HashSet<string> roots = new[]
            {
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                Path.GetTempPath(),
            }.Select(Path.GetPathRoot).OfType<string>().Where(root => root.Length >= 2 && root[1] == ':')
                .Select(root => root[..2]).ToHashSet(StringComparer.OrdinalIgnoreCase);
            _freeSpaceDrives.AddRange(PartitionHelper.GetPartitionCollection(true, true, true)
                .Select(row => row.Item).OfType<PartitionTarget>()
                .Where(volume => volume.VolumeLetter is { } letter && roots.Contains(letter)));
        }
        catch (Exception ex)
        {
            CommonUtilities.LogException(ex);
        }
    }
}
