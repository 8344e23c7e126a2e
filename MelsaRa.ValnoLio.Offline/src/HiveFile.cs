using System.IO;

namespace MelsaRa.ValnoLio.Offline;

/// <summary>Loading one of the installation's own hives - the one place that decides what a hive that was not
/// closed cleanly, a file that is absent and a file that is locked mean, and that says so, in the same words, to
/// every tool.</summary>
public static class HiveFile
{
    /// <summary>Loads the hive at <paramref name="path"/> as an <see cref="Registry.RegistryHiveOnDemand"/>.</summary>
    /// <remarks>
    /// <paramref name="missingHint"/> and <paramref name="lockedHint"/> are the per-tool part of the two messages.
    /// </remarks>
    public static Registry.RegistryHiveOnDemand Load(string path, List<string> warnings, string what,
        string missingHint, string lockedHint)
    {
        // Checked first, so an absent file gets missingHint rather than the read error and
        // lockedHint.
        if (!File.Exists(path))
        {
            throw new FileNotFoundException($"The {what} '{path}' does not exist - {missingHint}", path);
        }

        Registry.RegistryHiveOnDemand hive;
        try
        {
            hive = new Registry.RegistryHiveOnDemand(path);
        }
        catch (IOException ex)
        {
            throw new IOException($"The {what} '{path}' cannot be read ({ex.Message}). {lockedHint}", ex);
        }
        // Equal sequence numbers mean the last write completed, so no log is replayed.
        if (hive.Header.PrimarySequenceNumber == hive.Header.SecondarySequenceNumber)
        {
            return hive;
        }

        // The hive was not closed cleanly: replay its own transaction logs, if there are any.
        List<string> logs = new[] { path + ".LOG1", path + ".LOG2", path + ".LOG" }.Where(File.Exists).ToList();
        // Candidate logs are taken in the order LOG1, LOG2, LOG, and only those that exist are
        // kept.
        if (logs.Count == 0)
        {
            warnings.Add(Path.GetFileName(path) + " was not closed cleanly and has no transaction logs; it is shown as last saved.");
            return hive;
        }

        try
        {
            // Replay runs on a separate full RegistryHive. If it fails for any reason, the
            // unreplayed hive is returned with a warning rather than failing the load.
            var replayed = new Registry.RegistryHive(path).ProcessTransactionLogs(logs, true);
            return new Registry.RegistryHiveOnDemand(replayed, path);
        }
        catch (Exception ex)
        {
            warnings.Add(Path.GetFileName(path) + " was not closed cleanly and its transaction logs could not be replayed (" + ex.Message + "); it is shown as last saved.");
            return hive;
        }
    }
}
