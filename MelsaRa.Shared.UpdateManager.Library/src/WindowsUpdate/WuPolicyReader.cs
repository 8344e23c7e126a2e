using MelsaRa.Shared.UpdateManager.Library.Support;

namespace MelsaRa.Shared.UpdateManager.Library.WindowsUpdate;

/// <summary>
/// Reads the Windows Update server policy keys.
/// </summary>
internal static class WuPolicyReader {
    internal const string PolicyKey = @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate";
    /// <summary>
    /// The UseWUServer switch lives in the AU subkey, apart from WUServer.
    /// </summary>
    internal const string AutomaticUpdatesPolicyKey = PolicyKey + @"\AU";

    /// <summary>
    /// Returns whether a WSUS server is configured and its trimmed URL; the URL is
    /// <see langword="null"/> when Windows Update is pointed at Microsoft Update. Both keys must
    /// agree: a WUServer value counts only when UseWUServer is 1.
    /// </summary>
    internal static (bool Managed, string? ServerUrl) Read(ISystemEnvironment environment) {
        ArgumentNullException.ThrowIfNull(environment);

        var serverUrl = environment.ReadRegistryString(PolicyKey, "WUServer");
        var useWuServer = environment.ReadRegistryDword(AutomaticUpdatesPolicyKey, "UseWUServer");

        // A blank or whitespace URL or any UseWUServer value but 1, including a missing one,
        // reports unmanaged with a null URL, so a stale WUServer value alone never marks the
        // machine managed.
        return string.IsNullOrWhiteSpace(serverUrl) || useWuServer != 1
            ? (false, null)
            : (true, serverUrl.Trim());
    }
}
