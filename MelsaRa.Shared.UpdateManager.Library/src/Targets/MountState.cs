namespace MelsaRa.Shared.UpdateManager.Library.Targets
{
  /// <summary>
  /// DISM reported mount state.
  /// </summary>
  public enum MountState
  {
    /// <summary>
    /// Mount is ok, no remount needed.
    /// </summary>
    Ok,

    /// <summary>
    /// Mount needs a remount.
    /// </summary>
    NeedsRemount,

    /// <summary>
    /// Mount inactive or corrupted.
    /// </summary>
    Invalid
  }
}
