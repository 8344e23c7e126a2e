using MelsaRa.Shared.UpdateManager.Library.Servicing;
using MelsaRa.Shared.UpdateManager.Library.Support;
using MelsaRa.Shared.UpdateManager.Library.WindowsUpdate;

namespace MelsaRa.Shared.UpdateManager.Library;

/// <summary>
/// The system services the engine works through. <see cref="CreateLive"/> joins the real ones; tests
/// hand in their own.
/// </summary>
internal sealed record EngineServices
{
    public required ISystemEnvironment SystemEnvironment { get; init; }

    public TimeProvider Time { get; init; } = TimeProvider.System;

    public required IDismHostFactory DismHosts { get; init; }

    public required IServicingLock ServicingLock { get; init; }

    public required IPackageExpander PackageExpander { get; init; }

    public required IWindowsUpdateAgentFactory WindowsUpdate { get; init; }

    /// <summary>The folder the data folders must lie in; production leaves it unset.</summary>
    public string? TrustedBaseForTests { get; init; }

    /// <summary>Whether the data folders must carry the protected ACL; production leaves it unset (required).</summary>
    public bool? ProtectDataDirectoriesForTests { get; init; }

    /// <summary>The services of the running Windows: registry and volumes, DISM, the machine-wide servicing lock, expand.exe and the Windows Update Agent.</summary>
    internal static EngineServices CreateLive() => new()
    {
        SystemEnvironment = new SystemEnvironment(),
        DismHosts = new DismHostFactory(),
        ServicingLock = ServicingGate.Machine,
        PackageExpander = new PackageExpander(),
        WindowsUpdate = new ComWindowsUpdateAgentFactory(),
    };
}
