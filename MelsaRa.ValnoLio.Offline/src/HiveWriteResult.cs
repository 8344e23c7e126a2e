namespace MelsaRa.ValnoLio.Offline;

/// <summary>The outcome of a change to one hive's values.</summary>
/// <param name="HiveFile">The hive that was changed, as named on the command line.</param>
/// <param name="Written"><c>true</c> when it was committed to its file, <c>false</c> when it was not.</param>
/// <param name="BackupFile">The file that the hive was saved to before it was changed, or <c>null</c>.</param>
/// <param name="Done">What was changed, one line per change, in the order it was done.</param>
/// <param name="Refusal">The reason the change was refused, or <c>null</c>.</param>
public sealed record HiveWriteResult(string HiveFile, bool Written, string BackupFile,
    IReadOnlyList<string> Done, string Refusal, IReadOnlyList<string> Notes = null);

/// <summary>A copy of a hive, taken before a change was written to it.</summary>
public sealed record HiveBackup(string HiveFile, string BackupFile, DateTime Taken);

/// <summary>A change to a hive was refused.</summary>
public sealed class HiveWriteRefused(string message) : Exception(message);
