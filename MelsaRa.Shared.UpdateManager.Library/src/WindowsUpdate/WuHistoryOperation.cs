using MelsaRa.Shared.UpdateManager.Library;
using MelsaRa.Shared.UpdateManager.Library.WindowsUpdate;


namespace MelsaRa.Shared.UpdateManager.Library.WindowsUpdate
{
  /// <summary>
  /// Operation kind of an update history entry.
  /// </summary>
  public enum WuHistoryOperation
  {
    /// <summary>
    /// Unknown covers history operations this enum does not map.
    /// </summary>
    Unknown,
    Installation,
    Uninstallation
  }
}
