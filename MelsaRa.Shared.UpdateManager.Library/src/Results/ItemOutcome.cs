using MelsaRa.Shared.UpdateManager.Library.Packages;
using MelsaRa.Shared.UpdateManager.Library.Results;

namespace MelsaRa.Shared.UpdateManager.Library.Results
{
  /// <summary>
  /// Outcome of a single item in batch or single operations.
  /// </summary>
  public enum ItemOutcome
  {
    /// <summary>
    /// Changed and finished, no restart needed.
    /// </summary>
    Succeeded,

    /// <summary>
    /// Changed, the changes need a restart. Not an error.
    /// </summary>
    SucceededPendingReboot,

    /// <summary>
    /// Already installed.
    /// </summary>
    AlreadyInstalled,

    /// <summary>
    /// Package not in the image when the item was processed.
    /// </summary>
    NotPresent,

    /// <summary>
    /// Installation prerequisites not met.
    /// </summary>
    NotApplicable,

    /// <summary>
    /// Removal rejected.
    /// </summary>
    NotRemovable,

    /// <summary>
    /// Declined.
    /// </summary>
    Declined,

    /// <summary>
    /// Skipped, never an error.
    /// </summary>
    Skipped,

    /// <summary>
    /// Cancellation arrived while the item was being processed.
    /// </summary>
    Cancelled,

    /// <summary>
    /// Failed.
    /// </summary>
    Failed,

    /// <summary>
    /// The name of <see cref="SucceededPendingReboot"/> that history and Windows Update results use.
    /// </summary>
    RebootRequired = SucceededPendingReboot
  }
}
