namespace MelsaRa.Shared.UpdateManager.Library;

/// <summary>
/// Immutable configuration for an <c>UpdateManager</c> instance.
///
/// Every shell wires its host differently: the registration display
/// name, the product version surfaced in logs and history entries,
/// the host label shown in the audit trail (WinApp, WinRE, KEDisk…),
/// and the per-host data directory for operation_history.json.
///
/// <para>
/// The library is shell-agnostic; the caller assembles the options,
/// the library consumes them.
/// </para>
/// </summary>
public sealed record UpdateManagerOptions
{
    /// <summary>
    /// Display name that appears under Settings &gt; Apps.
    /// </summary>
    public string ProductName { get; init; } = "Fabrikam UpdateManager";

    /// <summary>
    /// Product version, surfaced in log lines and history entries.
    /// </summary>
    public string ProductVersion { get; init; } = string.Empty;

    /// <summary>
    /// Host environment label written into operation_history.json so
    /// downstream auditors can tell which shell ran an operation.
    /// </summary>
    public string HostName { get; init; } = "WinApp";

    /// <summary>
    /// Root directory for the per-host data folder where
    /// operation_history.json lands. Conventional values:
    ///   WinApp:  "operationResults"
    ///   WinRE:   "X:\mdk"
    ///   KEDisk:  "mdk"
    /// Resolved relative to the process working directory when not
    /// absolute. <see langword="null"/> disables history persistence.
    /// </summary>
    public string? DataDirectory { get; init; }

    /// <summary>
    /// When <see langword="true"/> the DISM via-EXE fallback runs
    /// <c>dism.exe</c> with <c>/LogLevel:4</c> (debug).
    /// </summary>
    public bool VerboseDismLog { get; init; } = false;

    /// <summary>
    /// Timeout for the DISM image-servicing mutex acquire.
    /// </summary>
    public TimeSpan ServicingLockTimeout { get; init; } = TimeSpan.FromMilliseconds(2000);

    /// <summary>
    /// Maximum number of operation history entries per target (Online /
    /// Offline / Security).
    /// </summary>
    public int MaxHistoryEntriesPerTarget { get; init; } = 5000;

    /// <summary>
    /// OperatorName tag written into every history entry.
    /// </summary>
    public string? OperatorName { get; init; }

    /// <summary>
    /// Whether the library shall maintain the on-disk cache of
    /// per-package <c>DismGetPackageInfo</c> results. Defaults to
    /// <see langword="true"/>.
    /// </summary>
    public bool UsePackageDetailCache { get; init; } = true;
}
