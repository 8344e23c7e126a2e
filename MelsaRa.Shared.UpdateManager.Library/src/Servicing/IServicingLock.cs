using MelsaRa.Shared.UpdateManager.Library;
using System;
using System.Threading;

#nullable enable

namespace MelsaRa.Shared.UpdateManager.Library.Servicing
{
  /// <summary>
  /// Serializes servicing across operations; callers hold the returned handle for the whole write.
  /// </summary>
  internal interface IServicingLock
  {
    /// <summary>
    /// Tries to acquire the servicing lock within the timeout; null when it could not be
    /// acquired. Releases it when disposed.
    /// </summary>
    IDisposable? TryAcquire(TimeSpan timeout, CancellationToken cancellationToken);
  }
}
