namespace MelsaRa.Shared.UpdateManager.Library.WindowsUpdate
{
  /// <summary>
  /// The update service to search and install from.
  /// </summary>
  public enum WuServer
  {
    /// <summary>
    /// Whatever the client is configured for.
    /// </summary>
    Default,

    /// <summary>
    /// The managed (WSUS) server.
    /// </summary>
    ManagedServer,

    /// <summary>
    /// Windows Update.
    /// </summary>
    WindowsUpdate,

    /// <summary>
    /// Microsoft Update.
    /// </summary>
    MicrosoftUpdate
  }
}
