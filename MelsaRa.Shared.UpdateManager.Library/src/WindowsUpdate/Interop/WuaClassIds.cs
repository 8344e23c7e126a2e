using System;

namespace MelsaRa.Shared.UpdateManager.Library.WindowsUpdate.Interop;

/// <summary>
/// CLSID values for WUA COM activation.
/// </summary>
internal static class WuaClassIds
{
    /// <summary>
    /// Windows Update agent session object.
    /// </summary>
    internal static readonly Guid UpdateSession =
        new("4CB43D7F-7EEE-4906-8698-60DA1C38F2FE");

    /// <summary>
    /// Local system information object, including the reboot-pending flag.
    /// </summary>
    internal static readonly Guid SystemInformation =
        new("C01B9BA0-BEA7-41BA-B604-D0A36F469133");

    /// <summary>
    /// Windows Update collection object used by downloader/installer APIs.
    /// </summary>
    internal static readonly Guid UpdateCollection =
        new("13639463-00DB-4646-803D-528026140D88");

    /// <summary>
    /// WindowsUpdateAgentInfo object for WUA version queries.
    /// </summary>
    internal static readonly Guid WindowsUpdateAgentInfo =
        new("C2E88C2F-6F5B-4AAA-894B-55C847AD3A2D");
}
