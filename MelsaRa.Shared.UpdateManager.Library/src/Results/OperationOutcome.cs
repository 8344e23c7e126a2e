using MelsaRa.Shared.UpdateManager.Library.Results;

namespace MelsaRa.Shared.UpdateManager.Library.Results
{
  /// <summary>
  /// Overall outcome of a complete operation.
  /// </summary>
  public enum OperationOutcome
  {
    /// <summary>
    /// All items successful.
    /// </summary>
    Succeeded,

    /// <summary>
    /// Successful, a restart is required.
    /// </summary>
    SucceededRebootRequired,

    /// <summary>
    /// No item had an effect and none failed.
    /// </summary>
    NothingToDo,

    /// <summary>
    /// At least one successful item and one failed item.
    /// </summary>
    PartiallySucceeded,

    /// <summary>
    /// No item successful and at least one failed.
    /// </summary>
    Failed,

    /// <summary>
    /// Cancelled.
    /// </summary>
    Cancelled,

    /// <summary>
    /// Another operation already running.
    /// </summary>
    Busy,

    /// <summary>
    /// Not elevated.
    /// </summary>
    NotElevated,

    /// <summary>
    /// Operation not supported at the target.
    /// </summary>
    NotSupported,

    /// <summary>
    /// Target missing or not available.
    /// </summary>
    TargetUnavailable
  }
}
