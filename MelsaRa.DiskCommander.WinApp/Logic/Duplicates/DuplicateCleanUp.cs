using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using MelsaRa.DiskCommander.WinApp.Properties;

namespace MelsaRa.DiskCommander.WinApp.Logic.Duplicates;

/// <summary>What a clean-up would remove: per group the copy to keep and the copies to remove.</summary>
public sealed class DuplicateCleanUpPlan
{
    public DuplicateCleanUpPlan(IReadOnlyList<DuplicateCleanUpGroup> groups)
    {
        Groups = groups;
    }

    public IReadOnlyList<DuplicateCleanUpGroup> Groups { get; }

    public int FileCount => Groups.Sum(group => group.Remove.Count);

    public long TotalBytes => Groups.Sum(group => group.Remove.Sum(file => file.Size));

    public FileObjectCollection GetAllFiles() => new(Groups.SelectMany(group => group.Remove));

    /// <summary>
    /// The plan as the disk is now: a copy that is gone, or whose size no longer matches the kept file, is
    /// left out (and named), and so is a group whose kept file is gone.
    /// </summary>
    public (DuplicateCleanUpPlan Plan, List<string> Changed) Revalidate()
    {
        var changed = new List<string>();
        var groups = new List<DuplicateCleanUpGroup>();
        foreach (DuplicateCleanUpGroup group in Groups)
        {
            long? keeperSize = LengthOf(group.Keeper);
            if (keeperSize == null)
            {
                changed.AddRange(group.Remove.Select(file => file.FullPath));
                continue;
            }
            var remove = new List<FileObject>();
            foreach (FileObject file in group.Remove)
            {
                if (LengthOf(file) == keeperSize)
                    remove.Add(file);
                else
                    changed.Add(file.FullPath);
            }
            if (remove.Count > 0)
                groups.Add(new DuplicateCleanUpGroup(group.Keeper, remove));
        }
        return (new DuplicateCleanUpPlan(groups), changed);
    }

    /// <summary>Only the copies on the volume of their kept file (a hard link cannot reach another volume).</summary>
    public DuplicateCleanUpPlan SameVolumeOnly() => new(Groups
        .Select(group => new DuplicateCleanUpGroup(group.Keeper,
            group.Remove.Where(file => SameVolume(file.FullPath, group.Keeper.FullPath)).ToList()))
        .Where(group => group.Remove.Count > 0)
        .ToList());

    internal static bool SameVolume(string one, string other) =>
        string.Equals(Path.GetPathRoot(one), Path.GetPathRoot(other), StringComparison.OrdinalIgnoreCase);

    private static long? LengthOf(FileObject file)
    {
        if (file.IsRemote)
            return file.Size;
        var info = new FileInfo(file.FullPath);
        return info.Exists ? info.Length : null;
    }
}

/// <summary>What a clean-up did: how many copies it handled, the bytes that freed, and what failed.</summary>
public sealed class DuplicateCleanUpResult
{
    public int ProcessedCount { get; set; }
    public long FreedBytes { get; set; }
    public List<string> Failures { get; } = new();

    /// <summary>
    /// Counts the copies of <paramref name="plan"/> that are gone (or, with <paramref name="moveTarget"/>,
    /// that arrived there); every other copy is a failure.
    /// </summary>
    public static DuplicateCleanUpResult Measure(DuplicateCleanUpPlan plan, string? moveTarget = null)
    {
        var result = new DuplicateCleanUpResult();
        foreach (FileObject file in plan.GetAllFiles())
        {
            string path = file.FullPath;
            bool done = !File.Exists(path)
                && (moveTarget == null || File.Exists(Path.Combine(moveTarget, Path.GetFileName(path))));
            if (done)
            {
                result.ProcessedCount++;
                result.FreedBytes += file.Size;
            }
            else
            {
                result.Failures.Add(string.Format(CultureInfo.CurrentCulture, Resources.DuplicatesWizard_CleanUp_NotRemoved, path));
            }
        }
        return result;
    }
}

/// <summary>Replaces copies by hard links to their kept file, so the content is stored once.</summary>
public static class DuplicateHardlinkService
{
    [DllImport("kernel32.dll", EntryPoint = "CreateHardLinkW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateHardLink(string fileName, string existingFileName, nint securityAttributes);

    public static DuplicateCleanUpResult ReplaceWithHardlinks(DuplicateCleanUpPlan plan)
    {
        var result = new DuplicateCleanUpResult();
        foreach (DuplicateCleanUpGroup group in plan.Groups)
        {
            string keeper = group.Keeper.FullPath;
            foreach (FileObject copy in group.Remove)
            {
                string path = copy.FullPath;
                if (!DuplicateCleanUpPlan.SameVolume(path, keeper))
                {
                    result.Failures.Add(string.Format(CultureInfo.CurrentCulture, Resources.DuplicatesWizard_Hardlink_DifferentVolume, path));
                    continue;
                }
                // The copy steps aside first, so it can come back when the link cannot be made.
                string aside = path + ".dclink";
                try
                {
                    File.Move(path, aside);
                    if (!CreateHardLink(path, keeper, 0))
                    {
                        int error = Marshal.GetLastWin32Error();
                        File.Move(aside, path);
                        throw new IOException(new System.ComponentModel.Win32Exception(error).Message);
                    }
                    File.Delete(aside);
                    result.ProcessedCount++;
                    result.FreedBytes += copy.Size;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    result.Failures.Add(string.Format(CultureInfo.CurrentCulture, Resources.DuplicatesWizard_Hardlink_Failed, path, ex.Message));
                }
            }
        }
        return result;
    }
}
