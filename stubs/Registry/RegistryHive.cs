// Stand-in for the offline registry hive parser package "Registry": of its full hive class only the
// transaction log replay is called, and this stand-in does not replay logs - it refuses, and its
// one caller reports the hive as last saved.
namespace Registry;

/// <summary>A hive file whose transaction logs would be replayed.</summary>
public class RegistryHive
{
    public RegistryHive(string hivePath)
    {
        ArgumentNullException.ThrowIfNull(hivePath);
    }

    /// <summary>Always refuses: replaying transaction logs is not part of this stand-in.</summary>
    public byte[] ProcessTransactionLogs(List<string> logFiles, bool updateExistingHive = false) =>
        throw new NotSupportedException("this registry parser does not replay transaction logs");
}
