namespace MelsaRa.Shared.UpdateManager.Library.WindowsUpdate;

/// <summary>Availability summary for Windows Update.</summary>
public sealed record WuStatus {
    /// <summary>
    /// Whether the Windows Update client infrastructure is operational.
    /// </summary>
    public bool IsAvailable { get; init; }

    /// <summary>Human-readable explanation when <see cref="IsAvailable"/> is <see langword="false"/>.</summary>
    public string? UnavailableReason { get; init; }

    /// <summary>The agent version string (e.g. <c>"10.0.22621.0"</c>).</summary>
    public string? AgentVersion { get; init; }

    /// <summary>Whether a reboot is already pending.</summary>
    public bool RestartRequired { get; init; }

    /// <summary>
    /// Whether the Windows Installer is currently mid-transaction.
    /// </summary>
    public bool InstallerBusy { get; init; }

    /// <summary>
    /// Whether Windows Update is pointed at a WSUS server rather than Microsoft Update.
    /// </summary>
    public bool UsesManagedServer { get; init; }

    /// <summary>
    /// The WSUS server URL when <see cref="UsesManagedServer"/> is <see langword="true"/>.
    /// </summary>
    public string? ManagedServerUrl { get; init; }
}
