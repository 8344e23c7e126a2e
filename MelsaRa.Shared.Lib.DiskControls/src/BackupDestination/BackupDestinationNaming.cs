using System;
using System.IO;

namespace MelsaRa.Shared.Lib.DiskControls.BackupDestination
{
    /// <summary>
    /// Cross-host display-naming helper for backup destinations. Centralising
    /// the rules here keeps the hosts in step — otherwise each host writes its
    /// own ad-hoc formatting and the UI drifts.
    /// </summary>
    public static class BackupDestinationNaming
    {
        /// <summary>
        /// Suggested display name for a local/network folder destination. Pattern:
        /// <c>&lt;folder name&gt; (&lt;drive root&gt;)</c> — e.g. target
        /// <c>G:\Restore_0331_1425_TM</c> becomes
        /// <c>Restore_0331_1425_TM (G:\)</c>. For a drive root with a volume
        /// label the label takes the place of the folder name. Falls back to the
        /// full path when no name can be derived.
        /// Works for UNC targets too: <c>\\server\share\folder</c> becomes
        /// <c>folder (\\server\share)</c>.
        /// </summary>
        /// <param name="path">The folder path, possibly a local drive or UNC path.</param>
        /// <returns>The pattern-formatted name, or the full path when no name can be derived.</returns>
        public static string ForLocalFolder(string path)
        {
            // A null path becomes empty and is returned unchanged as the fallback name.
            var p = path ?? string.Empty;
            try
            {
                // Trailing separators are stripped first, otherwise GetFileName would return empty
                // for "G:\Data\" instead of "Data".
                var trimmed = p.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var root = Path.GetPathRoot(p);
                var trimmedRoot = string.IsNullOrEmpty(root)
                    ? string.Empty
                    : root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                // For a bare drive or share root the leaf is empty, so control falls through to
                // the volume-label branch.
                var leaf = Path.GetFileName(trimmed);
                if (!string.IsNullOrEmpty(leaf))
                {
                    return string.IsNullOrEmpty(trimmedRoot) ? leaf : $"{leaf} ({trimmedRoot})";
                }
                // Path is a drive root: use the volume label when there is one;
                // otherwise the path itself is the name.
                if (!string.IsNullOrEmpty(root))
                {
                    // DriveInfo can throw for roots it does not accept, such as UNC roots. The
                    // catch turns any such failure into the full-path fallback.
                    var drive = new DriveInfo(root);
                    if (drive.IsReady && !string.IsNullOrEmpty(drive.VolumeLabel))
                        return $"{drive.VolumeLabel} ({trimmedRoot})";
                }
            }
            catch
            {
            }
            // Reached when no leaf or label could be derived, or when anything above threw.
            return p;
        }
    }
}
