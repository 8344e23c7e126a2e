using System.Diagnostics.CodeAnalysis;

namespace MelsaRa.Shared.UpdateManager.Library.Targets;

/// <summary>
/// A target together with whether it can be serviced and which version it carries.
/// </summary>
public sealed record TargetInfo
{
    /// <summary>The target itself.</summary>
    public required UpdateTarget Target { get; init; }

    /// <summary>Whether the installation can be serviced at the moment; otherwise <see cref="UnavailableReason"/> holds a self-contained reason.</summary>
    public bool IsAvailable { get; init; }

    /// <summary>Reason why the installation cannot be serviced at the moment (only set together with <see cref="IsAvailable"/> <c>false</c>).</summary>
    public string? UnavailableReason { get; init; }

    /// <summary>The target's version (<c>null</c> when the reading could not determine it).</summary>
    public OsVersionInfo? Os { get; init; }
}
