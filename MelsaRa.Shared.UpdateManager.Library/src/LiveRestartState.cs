using System.Runtime.Versioning;
using Microsoft.Win32;

namespace MelsaRa.Shared.UpdateManager.Library
{
    /// <summary>
    /// Represents a snapshot of the restart-related state detected during a live update workflow.
    /// An instance can be used to determine whether any indicator that a computer restart is required
    /// is present, such as pending servicing operations or Windows Update reboot requests.
    /// </summary>
    [SupportedOSPlatform("windows6.0.6000")]
    public sealed record LiveRestartState
    {
        /// <summary>
        /// Set independently of the Windows Update flag; both may be true at once.
        /// </summary>
        public bool ServicingRebootPending { get; init; }
        public bool WindowsUpdateRebootRequired { get; init; }

        /// <summary>
        /// True when either flag is set; a default instance, with both flags false, reports no
        /// restart pending, so adding a new indicator means adding it here too.
        /// </summary>
        public bool IsRestartPending =>
            ServicingRebootPending ||
            WindowsUpdateRebootRequired;
    }
}
