using MelsaRa.Shared.UpdateManager.Library.Support;

namespace MelsaRa.Shared.UpdateManager.Library;

/// <summary>Reads whether the running Windows waits for a restart, from the keys servicing and Windows Update set.</summary>
internal static class RestartStateReader
{
    /// <summary>Set by component based servicing while changes wait for a restart.</summary>
    internal const string ServicingRebootPendingKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending";

    /// <summary>Set by component based servicing while packages wait for a restart.</summary>
    internal const string ServicingPackagesPendingKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\PackagesPending";

    /// <summary>Set by Windows Update when installed updates need a restart.</summary>
    internal const string WindowsUpdateRebootRequiredKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired";

    internal static LiveRestartState Read(ISystemEnvironment environment)
    {
        ArgumentNullException.ThrowIfNull(environment);
        return new LiveRestartState
        {
            ServicingRebootPending = environment.RegistryKeyExists(ServicingRebootPendingKey)
                                     || environment.RegistryKeyExists(ServicingPackagesPendingKey),
            WindowsUpdateRebootRequired = environment.RegistryKeyExists(WindowsUpdateRebootRequiredKey),
        };
    }
}
