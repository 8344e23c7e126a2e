namespace MelsaRa.Shared.UpdateManager.Library.WindowsUpdate
{
  /// <summary>
  /// Which part of the catalog a search covers.
  /// </summary>
  public enum WuSearchScope
  {
    /// <summary>
    /// Neither hidden nor installed.
    /// </summary>
    Available,

    /// <summary>
    /// Hidden updates.
    /// </summary>
    Hidden,

    /// <summary>
    /// Installed updates.
    /// </summary>
    Installed,

    /// <summary>
    /// The name of <see cref="Available"/> that the search options default to: the updates the installed system can take.
    /// </summary>
    InstalledAndUpdatable = Available
  }
}
