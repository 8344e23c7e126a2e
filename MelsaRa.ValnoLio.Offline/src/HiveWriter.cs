using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace MelsaRa.ValnoLio.Offline
{
    /// <summary>
    /// Writing changed keys into an OFFLINE installation's hive files: not the running
    /// registry, but the hive the next boot loads.
    /// </summary>
    /// <remarks>
    /// Steps, failures first-detected and reported without changing anything:
    ///   1. check the hive (Preflight), then copy it to a SIBLING temporary file (oobc_fpr_ ahead
    ///      of the name);
    ///   2. hand the copy to the apply callback through IHiveFileEditor and commit it;
    ///   3. delete the copy's transaction logs, check that it reads as a cleanly closed hive and
    ///      run the optional verify callback: a write that does not read back aborts before the
    ///      swap;
    ///   4. replace the original hive with the checked copy, keeping the original as a
    ///      timestamped backup in the same folder, and move the original's logs onto the backup.
    /// Any failure deletes the temp file AND its logs.
    /// </remarks>
    public static class HiveWriter
    {
        /// <summary>Backup files are oobc_fb_<yyyyMMdd-HHmmss>[-n]_<hivename>.</summary>
        public const string FileBackupPrefix = "oobc_fb_";

        /// <summary>Working copies are oobc_fpr_<hivename>.</summary>
        public const string InProgressPrefix = "oobc_fpr_";

        /// <summary>
        /// The stamp in backup names; backups taken in the same second get a numeric suffix.
        /// </summary>
        private const string TimeFormat = "yyyyMMdd-HHmmss";

        /// <summary>
        /// Copy, apply changes, verify, swap. See the class remarks for the guarantees.
        /// </summary>
        public static HiveWriteResult Write(string hiveFile, Func<IHiveFileEditor, IEnumerable<string>> apply, Func<string, string, string> verify = null, Func<DateTime> clock = null, Func<string, IHiveFileEditor> openHive = null)
        {
            ArgumentNullException.ThrowIfNull(hiveFile);
            ArgumentNullException.ThrowIfNull(apply);
            clock ??= () => DateTime.Now;
            // The default opener goes through DemoMode, so tests and demo mode can substitute
            // their own editor.
            openHive ??= DemoMode.OpenHive;

            string preflight = Preflight(hiveFile);
            if (preflight != null)
            {
                // A refused preflight touches nothing on disc, not even a temporary file.
                return new HiveWriteResult(hiveFile, false, null, Array.Empty<string>(), preflight, null);
            }

            string temp = TempPath(hiveFile);
            List<string> applied = new();
            try
            {
                // overwrite false: TempPath has already deleted any leftover, so a file that is
                // still there is an error.
                File.Copy(hiveFile, temp, false);

                using (IHiveFileEditor editor = openHive(temp))
                {
                    try
                    {
                        applied.AddRange(apply(editor));
                    }
                    catch (HiveWriteRefused refusal)
                    {
                        // A refusal returns from inside the using block; Dispose then unloads the
                        // hive without committing, and the finally deletes the copy.
                        return new HiveWriteResult(hiveFile, false, null, Array.Empty<string>(), refusal.Message, null);
                    }

                    // Commit even when nothing was applied: the temp file must be complete on
                    // disc before it is read back.
                    editor.Commit();
                }

                // The logs written while the copy was loaded are deleted so that only the main
                // file is checked and swapped in.
                DeleteLogs(temp);

                // The clean-hive check runs before verify, which receives the original path and
                // then the copy.
                string unfit = ReadsAsCleanHive(temp) ?? verify?.Invoke(hiveFile, temp);
                if (unfit != null)
                {
                    return new HiveWriteResult(hiveFile, false, null, Array.Empty<string>(), "The rewritten hive did not read back as intended (" + unfit + "); the original is unchanged.", null);
                }

                // The clock is read only at swap time, so the backup's stamp records when the
                // original was replaced.
                string backup = SwapIn(hiveFile, temp, clock(), out List<string> notes);
                return new HiveWriteResult(hiveFile, true, backup, applied, null, notes);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return new HiveWriteResult(hiveFile, false, null, Array.Empty<string>(), "Not written: " + ex.Message + " The original is unchanged.", null);
            }
            finally
            {
                // Whatever happened, the temp file and its logs are of no further use -- left in
                // place, a stale sibling could be replayed later.
                TryDelete(temp);
                // DeleteLogs runs after a successful swap too; by then the copy has become the
                // hive and no file of the temp name remains.
                DeleteLogs(temp);
            }
        }

        /// <summary>
        /// The hive backups oobc_fb_* found in the hive's folder, newest first. Files whose
        /// stamp does not parse are not backups of this tool and never listed.
        /// </summary>
        public static IReadOnlyList<HiveBackup> Backups(string hiveFile)
        {
            ArgumentNullException.ThrowIfNull(hiveFile);

            string folder = Path.GetDirectoryName(hiveFile)!;
            string hiveName = Path.GetFileName(hiveFile);
            if (!Directory.Exists(folder))
            {
                return Array.Empty<HiveBackup>();
            }

            List<HiveBackup> found = new();
            // The pattern also matches names that only end in the hive name; the stamp parse below
            // filters those out.
            foreach (string file in Directory.EnumerateFiles(folder, FileBackupPrefix + "*_" + hiveName))
            {
                string name = Path.GetFileName(file);

                // oobc_fb_ <stamp[-n]> _ <hivename>: the stamp lies between the prefix and the
                // underscore before the hive name.
                string stamp = name.Substring(FileBackupPrefix.Length, name.Length - hiveName.Length - 1 - FileBackupPrefix.Length);
                // Only the first fifteen characters are parsed, so a -n suffix does not keep the
                // file from being listed.
                if (DateTime.TryParseExact(stamp.Length > TimeFormat.Length ? stamp[..TimeFormat.Length] : stamp, TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime taken))
                {
                    found.Add(new HiveBackup(hiveFile, file, taken));
                }
            }

            return found
                .OrderByDescending(b => b.Taken)
                // Backups of one second differ only in their suffix (none, -2, ... -9, -10): the
                // longer name has the higher number.
                .ThenByDescending(b => b.BackupFile.Length)
                .ThenByDescending(b => b.BackupFile, StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// Puts a backup back: the restore is itself a hive swap, so the CURRENT hive goes into
        /// a new backup first and is never lost by a restore. The same preflight and
        /// sibling-copy discipline as Write applies; the backup is only read, never changed.
        /// </summary>
        public static HiveWriteResult Restore(HiveBackup backup, Func<DateTime> clock = null)
        {
            ArgumentNullException.ThrowIfNull(backup);
            clock ??= () => DateTime.Now;

            string hiveFile = backup.HiveFile;
            // Preflight is checked first, so a refused hive is reported even when the backup is
            // also gone.
            string problem = Preflight(hiveFile) is { } preflight
                ? preflight
                : File.Exists(backup.BackupFile) ? null : "The backup '" + backup.BackupFile + "' no longer exists.";
            if (problem != null)
            {
                return new HiveWriteResult(hiveFile, false, null, Array.Empty<string>(), problem, null);
            }

            string temp = TempPath(hiveFile);
            try
            {
                // The backup is copied and never moved, so it stays available after a failed
                // restore.
                File.Copy(backup.BackupFile, temp, false);

                // The copy is only read and checked, never changed.
                string unfit = ReadsAsCleanHive(temp);
                if (unfit != null)
                {
                    return new HiveWriteResult(hiveFile, false, null, Array.Empty<string>(), "The backup cannot be restored: " + unfit, null);
                }

                string previousBackup = SwapIn(hiveFile, temp, clock(), out List<string> notes);
                return new HiveWriteResult(hiveFile, true, previousBackup, new[] { "restored from " + Path.GetFileName(backup.BackupFile) }, null, notes);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return new HiveWriteResult(hiveFile, false, null, Array.Empty<string>(), "Not restored: " + ex.Message, null);
            }
            finally
            {
                // Unlike Write, no log cleanup runs here, because the copy is never loaded.
                TryDelete(temp);
            }
        }

        /// <summary>
        /// The reason writing is refused, or null when it may proceed.
        /// </summary>
        /// <remarks>
        /// Refused are: a missing file, whatever demo mode refuses, a hive of the running system,
        /// a file that cannot be opened exclusively for writing, a file that is not a registry
        /// hive, and a hive that was not closed cleanly (its primary and secondary sequence
        /// numbers differ).
        /// </remarks>
        public static string Preflight(string hive)
        {
            if (!File.Exists(hive))
            {
                return "The hive '" + hive + "' does not exist.";
            }

            if (DemoMode.Refusal(hive) is { } demo)
            {
                return demo;
            }

            if (IsRunningSystemHive(hive))
            {
                return "'" + hive + "' belongs to the RUNNING system; only an offline installation is changed here.";
            }

            // An exclusive open with write access: a hive in use elsewhere is refused here.
            try
            {
                // FileShare.None fails with an IOException if any other handle is open on the
                // file, including a loaded hive.
                using (FileStream stream = new(hive, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    // The base block's first twelve bytes: "regf" plus both sequence numbers
                    // (equal = clean, differing = dirty).
                    byte[] head = new byte[12];
                    // The bytes are compared against characters, so the magic check is
                    // case-sensitive ASCII.
                    if (stream.Read(head, 0, 12) < 12 || head[0] != 'r' || head[1] != 'e' || head[2] != 'g' || head[3] != 'f')
                    {
                        return "'" + hive + "' is not a registry hive.";
                    }

                    // Machine byte order is used for both sequence numbers; the equality test does
                    // not depend on it.
                    if (BitConverter.ToUInt32(head, 4) != BitConverter.ToUInt32(head, 8))
                    {
                        return "'" + hive + "' was not closed cleanly. Its transaction logs must be applied first (start that Windows once, or let a registry tool load and unload it); writing now could let Windows later replay older data over the change.";
                    }
                }
            }
            catch (IOException error)
            {
                return $"'{hive}' is in use ({error.Message}).";
            }
            catch (UnauthorizedAccessException error)
            {
                return $"'{hive}' cannot be written ({error.Message}).";
            }

            return null;
        }

        private static bool IsRunningSystemHive(string hive)
        {
            string full = Path.GetFullPath(hive);
            string systemConfig = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "config");
            string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

            // Any file directly in the running config folder counts, including the working copies
            // and backups placed there.
            return string.Equals(Path.GetDirectoryName(full), Path.GetFullPath(systemConfig), StringComparison.OrdinalIgnoreCase)
                || (profile.Length > 0 && string.Equals(full, Path.Combine(profile, "NTUSER.DAT"), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Null when the candidate hive reads as cleanly closed (both sequence numbers equal);
        /// otherwise why not.
        /// </summary>
        private static string ReadsAsCleanHive(string file)
        {
            try
            {
                // An opened hive with mismatched sequence numbers is refused here even when the
                // parser would accept it.
                Registry.RegistryHiveOnDemand hive = new(file);
                return hive.Header.PrimarySequenceNumber == hive.Header.SecondarySequenceNumber
                    ? null
                    : "it is not a cleanly closed hive";
            }
            catch (Exception error)
            {
                return "it cannot be read as a hive (" + error.Message + ")";
            }
        }

        /// <summary>
        /// Backup (with its transaction logs) out, candidate in: File.Replace puts the candidate
        /// under the hive's name and keeps the original under the backup's name.
        /// </summary>
        private static string SwapIn(string hive, string replacement, DateTime now, out List<string> notes)
        {
            notes = new List<string>();

            string folder = Path.GetDirectoryName(hive)!;
            string name = Path.GetFileName(hive);
            string stamp = now.ToString(TimeFormat, CultureInfo.InvariantCulture);

            string backup = Path.Combine(folder, FileBackupPrefix + stamp + "_" + name);
            int suffix = 2;
            // A backup taken in the same second gets suffix -2, then -3, and so on until the name
            // is free.
            while (File.Exists(backup))
            {
                backup = Path.Combine(folder, FileBackupPrefix + stamp + "-" + suffix + "_" + name);
                suffix++;
            }

            // ignoreMetadataErrors true: the swap goes ahead even when attributes or ACLs cannot
            // be carried over to the new file.
            File.Replace(replacement, hive, backup, true);

            foreach (string extension in LogExtensions)
            {
                string log = hive + extension;
                try
                {
                    if (File.Exists(log))
                    {
                        // The original's logs travel with the backup, so they cannot be replayed
                        // onto the new hive.
                        File.Move(log, backup + extension);
                    }
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                {
                    // The main hive already IS the (checked) candidate: report the log left next
                    // to it, so the engineer can move or delete it before that Windows starts.
                    notes.Add($"The transaction log {Path.GetFileName(log)} could not be moved to the backup ({error.Message}); move or delete it before starting that Windows.");
                }
            }

            return backup;
        }

        /// <summary>
        /// The working copy's path beside the hive; a leftover copy there is deleted first.
        /// </summary>
        private static string TempPath(string hive)
        {
            // The copy sits in the same folder, so File.Replace stays on one volume.
            string file = Path.Combine(Path.GetDirectoryName(hive)!, InProgressPrefix + Path.GetFileName(hive));
            TryDelete(file);
            return file;
        }

        private static void DeleteLogs(string hiveFile)
        {
            foreach (string extension in LogExtensions)
            {
                TryDelete(hiveFile + extension);
            }

            string folder = Path.GetDirectoryName(hiveFile)!;
            // KTM files named after the hive (.blf and .regtrans-ms) are removed along with the
            // classic logs.
            foreach (string log in Directory.EnumerateFiles(folder, Path.GetFileName(hiveFile) + "*.blf")
                .Concat(Directory.EnumerateFiles(folder, Path.GetFileName(hiveFile) + "*.regtrans-ms")))
            {
                TryDelete(log);
            }
        }

        private static void TryDelete(string file)
        {
            try
            {
                if (File.Exists(file))
                {
                    File.Delete(file);
                }
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // Best effort: a leftover file is not fatal.
            }
        }

        /// <summary>
        /// The three classic transaction log names that sit beside a hive file.
        /// </summary>
        private static readonly string[] LogExtensions = { ".LOG", ".LOG1", ".LOG2" };
    }
}
