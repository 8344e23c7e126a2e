namespace MelsaRa.Shared.CheckAndRepair.Library;

/// <summary>
/// The outcome of one check or repair. A check that found damage has
/// <see cref="HasInconsistencies"/> set; one that could not run to its end has neither that nor
/// <see cref="Success"/>.
/// </summary>
public sealed class CheckResult
{
    public bool Success { get; init; }

    public bool HasInconsistencies { get; init; }

    public TimeSpan Duration { get; init; }

    /// <summary>What went wrong or what was found, as the tool put it; null on success.</summary>
    public string? ErrorMessage { get; init; }

    public Exception? Exception { get; init; }

    public static CheckResult Failed(TimeSpan duration, string? errorMessage, Exception? exception)
    {
        return new CheckResult { Duration = duration, ErrorMessage = errorMessage, Exception = exception };
    }
}
