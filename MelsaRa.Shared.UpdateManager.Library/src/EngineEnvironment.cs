using System.Collections.Concurrent;
using MelsaRa.Shared.UpdateManager.Library.Targets;

namespace MelsaRa.Shared.UpdateManager.Library;

/// <summary>
/// What a host observed about its own process and the machine, passed to the
/// engine as immutable facts.
/// </summary>
public sealed record EngineEnvironment
{
    /// <summary>Whether the host runs with administrator rights.</summary>
    public bool IsElevated { get; init; }

    /// <summary>Whether the host itself runs inside Windows PE.</summary>
    public bool IsWindowsPE { get; init; }

    /// <summary>The operating system of the running Windows, if the host
    /// discovered one (<c>null</c> otherwise).</summary>
    public OsVersionInfo? LiveOs { get; init; }

    /// <summary>
    /// The directory for operation history and staged files. Empty when the host
    /// provides none; history operations then report <c>History_Unavailable</c>.
    /// </summary>
    public string DataDirectory { get; init; } = string.Empty;

    /// <summary>
    /// The host's own protection verdict for <see cref="DataDirectory"/>.
    /// </summary>
    public bool IsDataDirectoryTrusted { get; init; }

    /// <summary>
    /// Whether the history is kept in memory only and does not survive host
    /// restarts.
    /// </summary>
    public bool HistoryIsVolatile { get; init; }

    /// <summary>
    /// The host's verdict on whether the Windows Update check is sensible.
    /// </summary>
    public bool WindowsUpdateAvailable { get; init; }
}
