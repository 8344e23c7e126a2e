using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Resources.Properties;

namespace MelsaRa.SafeErase.WinApp.Verification;

/// <summary>Finds Windows installations on the drives chosen for erasing, for the last warning.</summary>
public static class OperatingSystemDetection
{
    /// <summary>A warning for each target that holds a Windows installation (a "Windows\System32" folder in a volume's root).</summary>
    public static List<string> GetOperatingSystemWarnings(IEnumerable<EraseTarget> targets)
    {
        List<string> warnings = [];
        foreach (EraseTarget target in targets)
        {
            IEnumerable<string> roots = target switch
            {
                PartitionTarget partition => [partition.RootPath],
                DiskTarget disk => disk.VolumePaths,
                _ => [],
            };
            if (roots.Any(HoldsWindows))
            {
                warnings.Add(string.Format(Strings.Confirm_HoldsWindows, DiskEraseSelection.GetConfirmationName(target)));
            }
        }

        return warnings;
    }

    /// <summary>True when the volume's root holds a Windows folder with its system folder.</summary>
    public static bool HoldsWindows(string root)
    {
        if (string.IsNullOrEmpty(root))
        {
            return false;
        }

        try
        {
            string folder = root.Length == 2 && root[1] == ':' ? root + Path.DirectorySeparatorChar : root;
            return Directory.Exists(Path.Combine(folder, "Windows", "System32"));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
    }
}
