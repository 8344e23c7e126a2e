namespace MelsaRa.Shared.UpdateManager.Library.Targets
{
  /// <summary>
  /// Image type from the extension. A wrong content only fails
  /// at mounting (<see cref="Results.OperationOutcome.Failed"/>).
  /// </summary>
  public enum ImageFileType
  {
    /// <summary>
    /// .wim.
    /// </summary>
    Wim,

    /// <summary>
    /// .vhd.
    /// </summary>
    Vhd,

    /// <summary>
    /// .vhdx.
    /// </summary>
    Vhdx,

    /// <summary>
    /// .esd, no service target.
    /// </summary>
    Esd,

    /// <summary>
    /// Other extension.
    /// </summary>
    Unknown
  }
}
