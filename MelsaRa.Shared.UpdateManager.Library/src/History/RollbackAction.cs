namespace MelsaRa.Shared.UpdateManager.Library.History
{
  /// <summary>
  /// How a recorded step is undone; the mapping must stay constant across versions.
  /// </summary>
  public enum RollbackAction
  {
    /// <summary>
    /// Default. Roll-back removes the recorded package identities.
    /// </summary>
    RemovePackage = 0,

    /// <summary>
    /// Reinstalling the removed package from the remembered update file.
    /// </summary>
    ReinstallFromFile = 1,

    /// <summary>
    /// Unhiding one Microsoft Update identity.
    /// </summary>
    UnhideWindowsUpdate = 2,

    /// <summary>
    /// Hiding one Microsoft Update identity.
    /// </summary>
    HideWindowsUpdate = 3
  }
}
