namespace MelsaRa.Shared.UpdateManager.Library.History
{
  /// <summary>
  /// Result class of reading an operation log. <see cref="Ok"/> and
  /// <see cref="RecoveredFromBackup"/> return entries, the rest return an empty
  /// list. The wording is defined by the caller.
  /// </summary>
  public enum HistoryReadStatus
  {
    /// <summary>
    /// Log exists and was read fully.
    /// </summary>
    Ok,

    /// <summary>
    /// Main log was damaged; entries from the backup were used. Info.
    /// </summary>
    RecoveredFromBackup,

    /// <summary>
    /// Both logs are damaged or empty; the history starts new. Info.
    /// </summary>
    StartedEmpty,

    /// <summary>
    /// Log comes from a newer app version (unknown schema). Info.
    /// </summary>
    NewerSchema,

    /// <summary>
    /// The serviced target is unavailable; the log was not read. Info.
    /// </summary>
    Unavailable
  }
}
