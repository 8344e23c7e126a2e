using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Tasks;

namespace MelsaRa.SafeErase.WinApp.UI.Controls;

/// <summary>Why an erase function cannot be used now.</summary>
public enum FeatureLock
{
    /// <summary>The function can be used.</summary>
    None,

    /// <summary>The edition is the trial version, which does not erase drives or free space.</summary>
    Trial,

    /// <summary>The function needs administrator rights that the program does not have.</summary>
    NotAdministrator,
}

/// <summary>
/// The decision behind <see cref="FeatureLockedPanel.GetEraseLock"/>, kept apart from the panel.
/// </summary>
public static class EraseLocks
{
    /// <summary>The edition the licence check leaves when it found no licence.</summary>
    public const string TrialEdition = "Trial";

    /// <summary>
    /// The lock of the free-space erase (<paramref name="freeSpace"/>) or the drive erase. The
    /// trial lock comes first: only an edition that the licence check set, other than the trial,
    /// lifts it. After it the rights the erase task itself needs are checked.
    /// </summary>
    public static FeatureLock GetEraseLock(bool freeSpace)
    {
        if (IsTrial(SharedGlobals.BaseApplicationEdition))
        {
            return FeatureLock.Trial;
        }

        BaseTask task = freeSpace ? FreeSpaceWipingTask.Instance : DiskEraseTask.Instance;
        task.UpdateEnabledState();
        return task.Enabled ? FeatureLock.None : FeatureLock.NotAdministrator;
    }

    /// <summary>
    /// The lock that holds for the tasks about to run: the free-space erase and the drive erase
    /// are locked as on their page, whichever page queued them; other tasks have no lock.
    /// </summary>
    public static FeatureLock GetLockOf(IEnumerable<BaseTask> tasks)
    {
        List<BaseTask> list = [.. tasks];
        FeatureLock freeSpace = list.Any(task => task is FreeSpaceWipingTask) ? GetEraseLock(true) : FeatureLock.None;
        return freeSpace != FeatureLock.None ? freeSpace
            : list.Any(task => task is DiskEraseTask) ? GetEraseLock(false) : FeatureLock.None;
    }

    /// <summary>What the lock means, for the user.</summary>
    public static string Describe(FeatureLock featureLock) => featureLock switch
    {
        FeatureLock.Trial => Resources.Properties.Strings.FeatureLocked_Trial,
        FeatureLock.NotAdministrator => Resources.Properties.Strings.FeatureLocked_Admin,
        _ => string.Empty,
    };

    /// <summary>True for the trial edition, and for an edition no licence check has named.</summary>
    public static bool IsTrial(string? edition) =>
        string.IsNullOrWhiteSpace(edition) || string.Equals(edition.Trim(), TrialEdition, StringComparison.OrdinalIgnoreCase);
}
