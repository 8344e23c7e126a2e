using MelsaRa.Shared.UpdateManager.Library.Packages;

namespace MelsaRa.Shared.UpdateManager.Library.Servicing;

/// <summary>
/// A package work item with its identity and inspection data.
/// </summary>
internal sealed record PackageWorkItem
{
    internal required PackageWorkKind Kind { get; init; }

    /// <summary>A sanitized message part used in engine error messages.</summary>
    internal required string Item { get; init; }

    /// <summary>The result-journal identity for the item. When absent, <see cref="Item"/> is used.</summary>
    internal string? ItemKey { get; init; }

    /// <summary>
    /// The journal key falls back to the message part, so items without an explicit key are still
    /// journaled by it.
    /// </summary>
    internal string ResultKey => ItemKey ?? Item;

    internal string? Title { get; init; }

    internal string? KbArticleId { get; init; }

    internal string? ExpectedSha256 { get; init; }

    internal PackageFileInspection? Inspection { get; init; }
}

/// <summary>Per-run settings of a package work item.</summary>
internal sealed record PackageWorkSettings
{
    /// <summary>
    /// Defaults to true, so a failing item does not stop the run unless turned off.
    /// </summary>
    internal bool ContinueOnError { get; init; } = true;

    internal bool PreventPending { get; init; }

    /// <summary>
    /// Defaults to install when applicability cannot be decided.
    /// </summary>
    internal ApplicabilityUnknownPolicy WhenApplicabilityUnknown { get; init; } = ApplicabilityUnknownPolicy.Install;

    internal bool AbsentIsSkipped { get; init; }
}
