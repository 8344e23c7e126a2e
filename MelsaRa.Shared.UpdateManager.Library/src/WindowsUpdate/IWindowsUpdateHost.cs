using MelsaRa.Shared.UpdateManager.Library.Servicing;
using MelsaRa.Shared.UpdateManager.Library.WindowsUpdate;

using System;

namespace MelsaRa.Shared.UpdateManager.Library.WindowsUpdate
{
  /// <summary>
  /// Bridge from the update operations into the shared operation layer.
  /// </summary>
  internal interface IWindowsUpdateHost
  {
    /// <summary>
    /// The run's shared batch adapter.
    /// </summary>
    IPackageBatchHost Batch { get; }

    /// <summary>
    /// End user license gate. Returns false to decline.
    /// </summary>
    bool AcceptLicense(string updateTitle, string licenseText);

    /// <summary>
    /// The live package state snapshot, taken while the caller holds the servicing lock
    /// (<paramref name="heldLock"/>); null on failure.
    /// </summary>
    PackageSnapshot? TryTakeLiveSnapshot(IDisposable heldLock);
  }
}
