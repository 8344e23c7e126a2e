namespace MelsaRa.Shared.UpdateManager.Library.WindowsUpdate
{
  /// <summary>
  /// Overall and per item result.
  /// </summary>
  public enum WuResultCode
  {
    /// <summary>
    /// Numbers match the agent's result codes, so raw values can be cast directly.
    /// </summary>
    NotStarted,      // 0
    InProgress,      // 1
    Succeeded,       // 2
    SucceededWithErrors, // 3
    Failed,          // 4
    Aborted          // 5
  }
}
