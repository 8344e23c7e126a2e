namespace MelsaRa.Shared.UpdateManager.Library.WindowsUpdate;

/// <summary>Controls a <see cref="IWindowsUpdateApi.InstallAsync"/> request.</summary>
public sealed record WuInstallOptions {
    /// <summary>Accepts end-user licenses for EULA-gated updates.</summary>
    public bool AcceptLicenses { get; init; }

    /// <summary>
    /// Suppresses UI prompts. Defaults to <see langword="true"/>.
    /// </summary>
    public bool SkipInteractiveUpdates { get; init; } = true;
}
