namespace MelsaRa.Shared.UpdateManager.Library.Results;

/// <summary>One kb's result within a batch operation.</summary>
/// <remarks>
/// A kb whose package could not be removed reports <see cref="ItemOutcome.NotRemovable" />, which counts as a failure.
/// </remarks>
public sealed record OperationItemResult
{
    /// <summary>Gets the name of the top level package or cab folder descriptor the operation was issued against.</summary>
    public required string Item { get; init; }

    /// <summary>Gets the human readable title.</summary>
    /// <remarks>Empty when the image carried none.</remarks>
    public string Title { get; init; } = string.Empty;

    /// <summary>Gets the kb number, without the <c>KB</c> prefix.</summary>
    /// <remarks>Null when the servicing data does not name the kb.</remarks>
    public string? KbArticleId { get; init; }

    /// <summary>Gets what happened to this kb.</summary>
    public ItemOutcome Outcome { get; init; }

    /// <summary>Gets the message describing this kb's result.</summary>
    /// <remarks>Null for a clean result.</remarks>
    public string? Message { get; init; }

    /// <summary>Gets the stable key for the localized form of <see cref="Message" />, or null for a message with no stable text.</summary>
    public string? MessageKey { get; init; }

    /// <summary>Gets the win32 or DISM error code, if DISM reported one.</summary>
    public int? ErrorCode { get; init; }

    /// <summary>Gets the top level packages this kb added.</summary>
    /// <remarks>Empty when none were added.</remarks>
    public IReadOnlyList<string> AddedPackages { get; init; } = [];

    /// <summary>Gets the top level packages this kb removed.</summary>
    /// <remarks>Empty when none were removed.</remarks>
    public IReadOnlyList<string> RemovedPackages { get; init; } = [];

    /// <summary>Gets a value indicating whether the image needs a reboot.</summary>
    public bool RebootRequired { get; init; }

    /// <summary>Gets the time this kb took.</summary>
    public TimeSpan Duration { get; init; }

    /// <summary>Gets a value indicating whether this kb succeeded.</summary>
    /// <remarks>
    /// True for <see cref="ItemOutcome.Succeeded" />, <see cref="ItemOutcome.SucceededPendingReboot" /> (changed, the change needs a restart) and <see cref="ItemOutcome.AlreadyInstalled" />, which is a success that changed nothing.
    /// </remarks>
    public bool IsSuccess => Outcome is ItemOutcome.Succeeded or ItemOutcome.SucceededPendingReboot or ItemOutcome.AlreadyInstalled;

    /// <summary>Gets a value indicating whether this kb failed.</summary>
    /// <remarks>True for <see cref="ItemOutcome.NotRemovable" /> and <see cref="ItemOutcome.Failed" />.</remarks>
    public bool IsFailure => Outcome is ItemOutcome.NotRemovable or ItemOutcome.Failed;
}
