using MelsaRa.Shared.UpdateManager.Library.WindowsUpdate;

namespace MelsaRa.Shared.UpdateManager.Library.WindowsUpdate
{
  /// <summary>
  /// Each call yields a separate agent that the caller disposes.
  /// </summary>
  internal interface IWindowsUpdateAgentFactory
  {
    /// <summary>Creates one agent instance under the caller-chosen client ID.</summary>
    IWindowsUpdateAgent Create(string clientApplicationId);
  }
}
