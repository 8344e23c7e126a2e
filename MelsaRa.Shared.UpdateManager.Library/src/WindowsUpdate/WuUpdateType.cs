namespace MelsaRa.Shared.UpdateManager.Library.WindowsUpdate
{
  /// <summary>
  /// IUpdate.Type values relevant here.
  /// </summary>
  public enum WuUpdateType
  {
    /// <summary>
    /// Values match IUpdate.Type; other types are not listed here.
    /// </summary>
    Software = 1,
    Driver = 2
  }
}
