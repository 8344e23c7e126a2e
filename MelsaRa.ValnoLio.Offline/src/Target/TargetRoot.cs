using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace MelsaRa.ValnoLio.Offline.Target
{
    /// <summary>
    /// Finds the published target root and the other Windows installations on the attached drives.
    /// In demo mode a folder named by an environment variable stands in for the medium.
    /// </summary>
    public static class TargetRoot
    {
        /// <summary>
        /// Registry value name of the published target root; in demo mode also the name of the
        /// file that holds it.
        /// </summary>
        public const string ValueName = "TARGET_ROOT";

        /// <summary>
        /// Command identifier published alongside TARGET_ROOT; nothing in this class sends or
        /// handles it.
        /// </summary>
        public const int ChangedCommand = 2050;

        /// <summary>
        /// Environment variable that puts TargetRoot into demo mode: when it names an existing
        /// folder, that folder is a fake medium.
        /// </summary>
        public const string DemoVariable = "OOBC_DEMO";

        /// <summary>
        /// The fake medium, when demo mode is on; otherwise null.
        /// </summary>
        public static string DemoRoot
        {
            get
            {
                string? root = System.Environment.GetEnvironmentVariable(DemoVariable);
                // Blank, unset or a folder that does not exist all leave demo mode off, so the
                // registry is read instead.
                if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
                {
                    return null;
                }

                // The trailing backslash is trimmed so that paths combined from this root and
                // compared against it have one form.
                return Path.GetFullPath(root.Trim()).TrimEnd('\\');
            }
        }

        /// <summary>
        /// TARGET_ROOT's file inside the fake medium, when demo mode is on. Absent file = unpublished.
        /// </summary>
        public static string DemoTargetFile
        {
            get
            {
                string root = DemoRoot;
                return root == null ? null : Path.Combine(root, ValueName);
            }
        }

        /// <summary>
        /// The published TARGET_ROOT, or null when unpublished. Demo mode answers from the fake
        /// medium's file instead of the registry.
        /// </summary>
        public static string ReadPublished()
        {
            string demo = DemoTargetFile;
            if (demo != null)
            {
                // In demo mode an absent file means unpublished; the registry is never consulted
                // as a fallback.
                if (!File.Exists(demo))
                {
                    return null;
                }

                try
                {
                    return Normalize(File.ReadAllText(demo));
                }
                catch (System.Exception ex) when (ex is IOException || ex is System.UnauthorizedAccessException)
                {
                    // An unreadable demo file counts as unpublished rather than failing the
                    // caller.
                    return null;
                }
            }

            using RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SYSTEM");
            // A missing SYSTEM key or a non-string value both come out as null through Normalize.
            return Normalize(key?.GetValue(ValueName) as string);
        }

        /// <summary>
        /// Null for everything that must not be published as a target: unset, blank, or no longer
        /// than a drive letter with its colon.
        /// </summary>
        internal static string Normalize(string root)
        {
            if (string.IsNullOrWhiteSpace(root))
            {
                return null;
            }

            // Separators are trimmed before the length test, so "C:\" becomes "C:" and is
            // rejected, while "D:\Windows" is kept as "D:\Windows".
            string trimmed = root.Trim().TrimEnd('\\', '/');
            // Two characters or fewer is at most a bare drive letter with its colon, which is
            // never published as a target.
            return trimmed.Length > 2 ? trimmed : null;
        }

        /// <summary>
        /// The Windows folders of the installations on the given drive roots, except the running
        /// Windows. Without drive roots, demo mode uses the fake medium's Disks subfolders in name
        /// order, otherwise every ready drive is searched.
        /// </summary>
        public static System.Collections.Generic.IReadOnlyList<string> FindInstallations(System.Collections.Generic.IEnumerable<string> driveRoots = null)
        {
            // The running Windows folder is never listed; where there is none (off Windows), nothing is left out.
            string ownWindows = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows);
            ownWindows = ownWindows.Length == 0 ? ownWindows : System.IO.Path.GetFullPath(ownWindows).TrimEnd('\\');
            System.Collections.Generic.List<string> found = new System.Collections.Generic.List<string>();
            // Drive roots passed by the caller always win; demo mode is only consulted when none
            // are given.
            if (driveRoots == null)
            {
                string demo = DemoRoot;
                if (demo != null)
                {
                    string disks = Path.Combine(demo, "Disks");
                    // The name order keeps the demo results stable from run to run; a missing
                    // Disks folder gives an empty list rather than a real drive search.
                    driveRoots = Directory.Exists(disks)
                        ? Directory.GetDirectories(disks).OrderBy(d => d, System.StringComparer.OrdinalIgnoreCase)
                        : System.Array.Empty<string>();
                }
            }

            // Drives that are not ready (an empty card reader, for example) are skipped, because
            // reading their root would throw.
            driveRoots ??= System.IO.DriveInfo.GetDrives().Where(d => d.IsReady).Select(d => d.RootDirectory.FullName);
            foreach (string root in driveRoots)
            {
                string windows = System.IO.Path.Combine(root, "Windows");
                // Both sides are normalised to full paths without a trailing backslash before the
                // case-insensitive comparison.
                if (IsInstallation(windows)
                    && !System.IO.Path.GetFullPath(windows).TrimEnd('\\').Equals(ownWindows, System.StringComparison.OrdinalIgnoreCase))
                {
                    found.Add(windows);
                }
            }

            return found;
        }

        /// <summary>
        /// True when the Windows folder holds both the SYSTEM and the SOFTWARE hive in
        /// System32\config.
        /// </summary>
        public static bool IsInstallation(string windowsDirectory)
        {
            if (string.IsNullOrEmpty(windowsDirectory))
            {
                return false;
            }

            string config = System.IO.Path.Combine(windowsDirectory, "System32", "config");
            // Both hives are required; a folder that holds only one of them is not treated as an
            // installation.
            return System.IO.File.Exists(System.IO.Path.Combine(config, "SYSTEM"))
                && System.IO.File.Exists(System.IO.Path.Combine(config, "SOFTWARE"));
        }
    }
}
