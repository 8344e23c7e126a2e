using MelsaRa.Shared.UpdateManager.Library.Support;
using MelsaRa.Shared.UpdateManager.Library.Packages;

namespace MelsaRa.Shared.UpdateManager.Library.Packages
{
  /// <summary>
  /// Removability advice for a package.
  /// </summary>
  public enum RemovalHint
  {
    /// <summary>
    /// Removable.
    /// </summary>
    Removable,

    /// <summary>
    /// Probably irrevocable.
    /// </summary>
    ProbablyPermanent,

    /// <summary>
    /// Marked as not removable; the advice is not a hard block.
    /// </summary>
    NotRemovable,

    /// <summary>
    /// A restart is pending.
    /// </summary>
    PendingRestart
  }
}
