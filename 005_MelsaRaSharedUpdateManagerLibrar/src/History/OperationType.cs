namespace MelsaRa.Shared.UpdateManager.Library.History
{
  /// <summary>
  /// Which kind of step an audit entry records. The mapping must stay constant across versions.
  /// </summary>
  public enum OperationType
  {
    /// <summary>A package installation step.</summary>
    Install = 0,

    /// <summary>A package removal step.</summary>
    Remove = 1,

    /// <summary>A history based roll-back step.</summary>
    Rollback = 2,

    /// <summary>A Windows Update installation step.</summary>
    WindowsUpdateInstall = 3,

    /// <summary>A Windows Update hide step.</summary>
    WindowsUpdateHide = 4,

    /// <summary>A Windows Update unhide step.</summary>
    WindowsUpdateUnhide = 5,

    /// <summary>Committing a mounted image to its backing file.</summary>
    ImageCommit = 6,

    /// <summary>Discarding a mounted image without committing.</summary>
    ImageDiscard = 7
  }
}
