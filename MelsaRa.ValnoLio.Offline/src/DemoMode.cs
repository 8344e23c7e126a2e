using MelsaRa.ValnoLio.Offline.Target;
using System.IO;

namespace MelsaRa.ValnoLio.Offline;

/// <summary>The demo mode - while it is active, hives are opened as app-loaded hives, and only hives under the demo
/// root may be written.</summary>
public static class DemoMode
{
    /// <summary>The name of the demo mode's environment variable.</summary>
    public const string Variable = "OOBC_DEMO";

    /// <summary>The demo's root directory, or <c>null</c> when the demo is not active.</summary>
    public static string Root => TargetRoot.DemoRoot;

    /// <summary>Whether the demo is active.</summary>
    public static bool IsActive => Root != null;

    /// <summary>Opens a hive - as an app-loaded hive while the demo is active, as a loaded hive otherwise.</summary>
    public static IHiveFileEditor OpenHive(string file)
    {
        if (!IsActive)
        {
            return LoadedHive.Open(file);
        }

        return AppLoadedHive.Open(file);
    }


    /// <summary>Why a hive may not be written, or <c>null</c> when it may be written - while the demo is active, only
    /// a hive under the demo root may be written.</summary>
    public static string Refusal(string hive)
    {
        string root = Root;
        if (root == null)
        {
            return null;
        }

        // GetFullPath resolves relative paths and ".." segments before the comparison, so a path
        // cannot step out of the root.
        string full = Path.GetFullPath(hive);
        // The separator is appended so that a sibling is refused. With root C:\Demo,
        // C:\Demo\x\SYSTEM passes but C:\Demo2\SYSTEM does not. Windows paths ignore case.
        if (full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) == false)
        {
            return $"'{hive}' is not part of the demo ({root}); the demo changes only its own installations.";
        }

        return null;
    }
}
