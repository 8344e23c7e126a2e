using System;
using System.Collections.Generic;
using System.Threading;

namespace MelsaRa.Shared.UpdateManager.Library.WindowsUpdate
{
  /// <summary>
  /// The Windows Update client.
  /// </summary>
  internal interface IWindowsUpdateAgent : IDisposable
  {
    /// <summary>Agent (client) version.</summary>
    string AgentVersion { get; }

    /// <summary>A reboot is pending.</summary>
    bool SystemRebootRequired { get; }

    /// <summary>The installer is currently busy.</summary>
    bool IsInstallerBusy { get; }

    /// <summary>Installing now would require a restart first.</summary>
    bool RebootRequiredBeforeInstallation { get; }

    /// <summary>Searches the given service.</summary>
    IReadOnlyList<WuUpdateHandle> Search(string criteria, WuServer server, bool online, CancellationToken cancellationToken);

    /// <summary>Accepts the license of the update.</summary>
    void AcceptLicense(WuUpdateHandle update);

    /// <summary>Sets the hidden flag of the update.</summary>
    void SetHidden(WuUpdateHandle update, bool hidden);

    /// <summary>Downloads the updates.</summary>
    IReadOnlyList<WuItemResult> Download(IReadOnlyList<WuUpdateHandle> updates, Action<WuProgress> progress, CancellationToken cancellationToken);

    /// <summary>Installs one update.</summary>
    (WuItemResult Result, bool RebootRequired) InstallOne(WuUpdateHandle update, bool forceQuiet, Action<WuProgress> progress);

    /// <summary>Total number of history entries.</summary>
    int GetTotalHistoryCount();

    /// <summary><paramref name="count"/> history entries starting at <paramref name="startIndex"/>.</summary>
    IReadOnlyList<WuHistoryEntry> QueryHistory(int startIndex, int count);
  }
}
