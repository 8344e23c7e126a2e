namespace MelsaRa.Shared.UpdateManager.Library.Packages;

/// <summary>
/// Behavior of removing an installed update from the offline image.
/// Core trust bias: remove only what is safe to remove. Everything else stays untouched.
/// </summary>
public sealed record RemoveOptions
{
    /// <summary>
    /// Whether a single failed removal should be reported and aborted (<c>false</c>) or
    /// skipped so that the remaining packages are still removed (<c>true</c>, default).
    /// </summary>
    public bool ContinueOnError { get; init; } = true;
}
