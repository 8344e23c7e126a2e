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
    ImageDiscard = 7,

    /// <summary>
    /// The name of <see cref="ImageDiscard"/> that releasing an image uses.
    /// </summary>
    DiscardChanges = ImageDiscard,

    /// <summary>
    /// A component store cleanup, recorded by other tools sharing the history.
    /// </summary>
    Cleanup = 8,

    /// <summary>
    /// A provisioned app removal, recorded by other tools sharing the history.
    /// </summary>
    AppxDeprovision = 9,

    /// <summary>
    /// A graphics driver update, recorded by other tools sharing the history.
    /// </summary>
    UpdateGpu = 10,

    /// <summary>
    /// A driver update, recorded by other tools sharing the history.
    /// </summary>
    UpdateDriver = 11,

    /// <summary>
    /// An automatic graphics driver update, recorded by other tools sharing the history.
    /// </summary>
    GpuAutoUpdate = 12,

    /// <summary>
    /// A provisioned app installation, recorded by other tools sharing the history.
    /// </summary>
    InstallProvisioned = 13,

    /// <summary>
    /// A sideloaded app installation, recorded by other tools sharing the history.
    /// </summary>
    Sideload = 14
  }
}
