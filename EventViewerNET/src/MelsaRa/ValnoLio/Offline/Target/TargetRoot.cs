using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace MelsaRa.ValnoLio.Offline.Target {
    /// <summary>
    ///   Der HKLM\SYSTEM\TARGET_ROOT-Vertrag: wo ein laufender PE das
    ///   Ziel-Windows hängen hat, und wo es ein angesteckter Datenträger ist.
    /// </summary>
    public static class TargetRoot {
        public const string ValueName = "TARGET_ROOT";

        public const int ChangedCommand = 0x0802;

        /// <summary>
        ///   Demo-Umgebungsvariable: der Vertrag liegt dann als Datei im
        ///   Demo-Ordner statt in der Registry.
        /// </summary>
        public const string DemoVariable = "OOBC_DEMO";

        /// <summary>Der Demo-Datenträger selbst, wenn das Demo aktiv ist.</summary>
        public static string DemoRoot {
            get {
                var root = Environment.GetEnvironmentVariable(DemoVariable);
                // Whitespace or a missing folder means no demo. The result is a full path without
                // a trailing backslash, so it can be combined and compared as is.
                return string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)
                    ? null
                    : Path.GetFullPath(root.Trim()).TrimEnd('\\');
            }
        }

        /// <summary>Dort liegt TARGET_ROOT im Demo; null ohne Demo.</summary>
        public static string DemoTargetFile {
            get {
                var root = DemoRoot;
                return root == null ? null : Path.Combine(root, ValueName);
            }
        }

        /// <summary>
        ///   Das eingetragene Ziel, ohne abschließendes Trennzeichen; null, wo nichts
        ///   oder nur ein Laufwerksbuchstabe eingetragen ist.
        /// </summary>
        public static string ReadPublished() {
            var demo = DemoTargetFile;
            if (demo != null) {
                try {
                    // A missing or unreadable demo file counts as "no target", the same as an
                    // absent registry value, instead of throwing.
                    return File.Exists(demo) ? Normalize(File.ReadAllText(demo)) : null;
                } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) {
                    return null;
                }
            }

            // Ohne Schreibrecht (die normale Anmeldung): nur schauen, nichts anlegen.
            using var key = Registry.LocalMachine.OpenSubKey("SYSTEM");
            // The as-cast turns a value of any non-string registry type into null, so it reads as
            // unset.
            return Normalize(key?.GetValue(ValueName) as string);
        }

        internal static string Normalize(string root) {
            if (string.IsNullOrWhiteSpace(root)) return null;
            var trimmed = root.Trim().TrimEnd('\\', '/');
            // Two characters or fewer is at most a drive letter with colon: "D:\" trims to "D:"
            // and gives null, while "D:\Windows\" gives "D:\Windows".
            return trimmed.Length <= 2 ? null : trimmed;
        }

        /// <summary>
        ///   Alle Windows-Installationen auf den Datenträgern, außer der laufenden.
        /// </summary>
        /// <param name="driveRoots">
        ///   Zum Ausprobieren; ohne Angabe die bereiten Laufwerke, im Demo die
        ///   Ordner unter Disks.
        /// </param>
        public static IReadOnlyList<string> FindInstallations(IEnumerable<string> driveRoots = null) {
            // The running system's Windows folder is normalised the same way as each candidate, so
            // the comparison below matches.
            var livePath = Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.Windows)).TrimEnd('\\');
            var found = new List<string>();
            if (driveRoots == null) {
                // Im Demo stehen die Ordner unter Disks für die Datenträger.
                var demo = DemoRoot;
                if (demo != null) {
                    var disks = Path.Combine(demo, "Disks");
                    driveRoots = !Directory.Exists(disks)
                        ? (IEnumerable<string>)Array.Empty<string>()
                        : Directory.GetDirectories(disks).OrderBy(d => d, StringComparer.OrdinalIgnoreCase);
                }
            }
            // A caller list, even an empty one, replaces drive enumeration. Ready drives are
            // scanned only without a list and without a demo. A demo lacking Disks yields nothing
            // rather than the real drives.
            foreach (var drive in driveRoots ?? System.IO.DriveInfo.GetDrives()
                .Where(d => d.IsReady)
                .Select(d => d.RootDirectory.FullName)) {
                var candidate = Path.Combine(drive, "Windows");
                if (!IsInstallation(candidate)) continue;
                // Skips the running installation. The comparison ignores case, as Windows paths
                // do.
                if (string.Equals(Path.GetFullPath(candidate).TrimEnd('\\'), livePath,
                    StringComparison.OrdinalIgnoreCase)) continue;
                found.Add(candidate);
            }
            return found;
        }

        public static bool IsInstallation(string windowsDirectory) {
            if (string.IsNullOrEmpty(windowsDirectory)) return false;
            var config = Path.Combine(windowsDirectory, "System32", "config");
            // Both the SYSTEM and SOFTWARE hives must exist. A bare folder named Windows does not
            // count.
            return File.Exists(Path.Combine(config, "SYSTEM")) && File.Exists(Path.Combine(config, "SOFTWARE"));
        }
    }
}
