using MelsaRa.Shared.UpdateManager.Library.Targets;
using MelsaRa.Shared.UpdateManager.Library.Servicing;


namespace MelsaRa.Shared.UpdateManager.Library.Servicing
{
  /// <summary>
  /// Why a target is accessed.
  /// </summary>
  internal enum ServicingAccess
  {
    /// <summary>
    /// Reading.
    /// </summary>
    Read,

    /// <summary>
    /// A service operation.
    /// </summary>
    Write
  }
}
