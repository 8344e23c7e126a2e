using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Resources.Properties;
using MelsaRa.SafeErase.WinApp.UI.Operation;

namespace MelsaRa.SafeErase.WinApp.Verification;

/// <summary>One row of the drive list as the selection rules see it.</summary>
/// <param name="Item">The disk or partition of the row.</param>
/// <param name="IsDrive">The row is a disk.</param>
/// <param name="Selected">A disk: chosen as a whole; a partition: ticked.</param>
/// <param name="ParentSelected">The partition's disk is chosen as a whole.</param>
public sealed record DiskSelectionRow(EraseTarget? Item, bool IsDrive, bool? Selected, bool ParentSelected);

/// <summary>Turns the ticked rows of the drive list into erase targets and names them for the confirmation.</summary>
public static class DiskEraseSelection
{
    /// <summary>
    /// The targets of the selection: each disk chosen as a whole, and each ticked partition whose
    /// disk is not chosen as a whole (the disk's erase covers its partitions).
    /// </summary>
    public static List<EraseTarget> GetTargets(IEnumerable<DiskSelectionRow> rows)
    {
        List<EraseTarget> targets = [];
        foreach (DiskSelectionRow row in rows)
        {
            if (row.Item is null || row.Selected != true)
            {
                continue;
            }

            if (row.IsDrive ? row.Item is DiskTarget : row.Item is PartitionTarget && !row.ParentSelected)
            {
                targets.Add(row.Item);
            }
        }

        return targets;
    }

    /// <summary>The name of a target in the last warning: "System SSD (disk 1, 500 GB)" or "D: Data (disk 1)".</summary>
    public static string GetConfirmationName(EraseTarget target)
    {
        string disk = target.DiskId >= 0 ? string.Format(Strings.Confirm_DiskNumber, target.DiskId) : string.Empty;
        return target switch
        {
            DiskTarget d => $"{(d.DiskName.Length > 0 ? d.DiskName : d.DisplayName)} ({string.Join(", ", new[] { disk, EraseJobInfo.FormatSize(d.Size) }.Where(part => part.Length > 0))})",
            _ => disk.Length > 0 ? $"{target.DisplayName} ({disk})" : target.DisplayName,
        };
    }

    /// <summary>
    /// A warning for each chosen disk that holds volumes without a drive letter (recovery, boot or
    /// hidden partitions): they are erased with the disk although no letter names them.
    /// </summary>
    public static IEnumerable<string> GetUnlistedPartitionWarnings(IEnumerable<EraseTarget> targets)
    {
        foreach (DiskTarget disk in targets.OfType<DiskTarget>())
        {
            int hidden = disk.VolumePaths.Count(path => !IsDriveLetterRoot(path));
            if (hidden > 0)
            {
                yield return string.Format(Strings.Confirm_UnlistedPartitions, GetConfirmationName(disk), hidden);
            }
        }
    }

    /// <summary>True for "D:" or "D:\\", and for a volume path that Windows has mounted at a drive letter or folder.</summary>
    private static bool IsDriveLetterRoot(string path) =>
        path.Length is 2 or 3 && char.IsAsciiLetter(path[0]) && path[1] == ':' || HasMountPoint(path);

    private static bool HasMountPoint(string volumePath)
    {
        if (!OperatingSystem.IsWindows() || !volumePath.StartsWith(@"\\?\Volume", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        char[] names = new char[1024];
        string volume = volumePath.EndsWith('\\') ? volumePath : volumePath + "\\";
        // The list is a sequence of zero-terminated names, closed by an empty one; a first zero
        // means the volume has no mount point.
        return GetVolumePathNamesForVolumeNameW(volume, names, names.Length, out _) && names[0] != '\0';
    }

    [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
    private static extern bool GetVolumePathNamesForVolumeNameW(string volumeName, char[] volumePathNames, int bufferLength, out int returnLength);
}
