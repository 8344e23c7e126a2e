namespace MelsaRa.Shared.UpdateManager.Library.Packages
{
  /// <summary>
  /// Per-package restart demand during installation.
  /// </summary>
  public enum RestartBehavior
  {
    /// <summary>
    /// Value not given or not mapped.
    /// </summary>
    Unknown,

    /// <summary>
    /// No restart required (DISM value Never).
    /// </summary>
    Never,

    /// <summary>
    /// Restart possible.
    /// </summary>
    Possible,

    /// <summary>
    /// Restart required.
    /// </summary>
    Required
  }
}
