namespace MelsaRa.Shared.UpdateManager.Library.Packages
{
  /// <summary>
  /// Lifecycle class of a CBS package.
  /// </summary>
  public enum PackageState
  {
    /// <summary>
    /// Package not present.
    /// </summary>
    NotPresent,

    /// <summary>
    /// Removal pending until the next restart.
    /// </summary>
    UninstallPending,

    /// <summary>
    /// DISM: Staged - added, but not installed.
    /// </summary>
    Staged,

    /// <summary>
    /// DISM: Removed.
    /// </summary>
    Removed,

    /// <summary>
    /// DISM: Installed - active installation.
    /// </summary>
    Installed,

    /// <summary>
    /// DISM: InstallPending - installed, waits for next restart.
    /// </summary>
    InstallPending,

    /// <summary>
    /// Superseded.
    /// </summary>
    Superseded,

    /// <summary>
    /// Partially installed.
    /// </summary>
    PartiallyInstalled,

    /// <summary>
    /// Partially uninstalled; not a DISM state.
    /// </summary>
    PartiallyUninstalled = 8,

    /// <summary>
    /// The target of a supersedence; not a DISM state.
    /// </summary>
    SuperTarget = 9,

    /// <summary>
    /// The unset state, the name of <see cref="NotPresent"/> that the package comparisons use.
    /// </summary>
    None = NotPresent
  }
}
