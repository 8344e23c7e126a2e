namespace MelsaRa.Shared.UpdateManager.Library.WindowsUpdate;

/// <summary>The outcome of a Windows Update catalog search.</summary>
public sealed record WuSearchResult {
    /// <summary>
    /// Updates returned by the search. Empty by default.
    /// </summary>
    public IReadOnlyList<WuUpdate> Updates { get; init; } = [];

    /// <summary>The options that produced this result, so a stored result is self-describing.</summary>
    public required WuSearchOptions Options { get; init; }

    /// <summary>The search criteria string submitted to the engine.</summary>
    public required string Criteria { get; init; }

    /// <summary>When the search ran.</summary>
    public DateTimeOffset SearchedUtc { get; init; }

    /// <summary>
    /// Whether installed updates still need a reboot to finish applying.
    /// </summary>
    public bool SystemRestartRequired { get; init; }
}
