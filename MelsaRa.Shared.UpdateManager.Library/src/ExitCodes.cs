using MelsaRa.Shared.UpdateManager.Library.Results;

namespace MelsaRa.Shared.UpdateManager.Library;

/// <summary>
/// Exit code values and the mapping from operation results to them.
/// </summary>
public static class ExitCodes
{
    /// <summary>
    /// These numbers are the process exit codes hosts return, so changing a value changes what
    /// scripts and callers see.
    /// </summary>
    public const int Success = 0;
    public const int GeneralError = 1;
    public const int InvalidArgument = 2;
    public const int TargetUnavailable = 3;
    public const int OperationFailed = 4;
    public const int PartialFailure = 5;
    public const int NotElevated = 6;
    public const int Busy = 7;
    public const int Cancelled = 8;
    public const int NotSupported = 9;
    /// <summary>
    /// ConfirmationRequired never appears in the mappings below; callers set it themselves.
    /// </summary>
    public const int ConfirmationRequired = 10;
    /// <summary>Success, but a restart is required.</summary>
    public const int SuccessRebootRequired = 3010;

    /// <summary>
    /// Maps a single-item outcome to its exit-code value.
    /// <see cref="OperationOutcome.SucceededRebootRequired"/> maps to
    /// <see cref="SuccessRebootRequired"/>; a batch with both successes and failures
    /// uses <see cref="FromResult(BatchResult)"/> (PartialFailure).
    /// </summary>
    public static int FromOutcome(OperationOutcome outcome) => outcome switch
    {
        OperationOutcome.Succeeded => Success,
        OperationOutcome.NothingToDo => Success,
        OperationOutcome.SucceededRebootRequired => SuccessRebootRequired,
        OperationOutcome.PartiallySucceeded => PartialFailure,
        OperationOutcome.Failed => OperationFailed,
        OperationOutcome.Cancelled => Cancelled,
        OperationOutcome.Busy => Busy,
        OperationOutcome.NotElevated => NotElevated,
        OperationOutcome.NotSupported => NotSupported,
        OperationOutcome.TargetUnavailable => TargetUnavailable,
        _ => GeneralError,
    };

    /// <summary>
    /// Maps a batch result: a cancelled batch is <see cref="Cancelled"/>; other
    /// explicit failure outcomes map to their codes; otherwise failed items give
    /// <see cref="PartialFailure"/> (or <see cref="OperationFailed"/> when nothing
    /// succeeded). A successful batch that requires a restart gets
    /// <see cref="SuccessRebootRequired"/>.
    /// </summary>
    public static int FromResult(BatchResult result)
    {
        // A null result throws rather than being mapped to GeneralError.
        ArgumentNullException.ThrowIfNull(result);
        // Explicit outcomes win over the counts. Only the remaining outcomes, such as Succeeded or
        // NothingToDo, are judged by FailedCount and SucceededCount. For example, 3 succeeded with
        // 1 failed gives 5, and 0 succeeded with 2 failed gives 4. RebootRequired gives 3010 only
        // when at least one item succeeded, so an empty batch flagged for reboot still returns 0.
        return result.Outcome switch
        {
            OperationOutcome.Cancelled => Cancelled,
            OperationOutcome.Busy => Busy,
            OperationOutcome.NotElevated => NotElevated,
            OperationOutcome.NotSupported => NotSupported,
            OperationOutcome.TargetUnavailable => TargetUnavailable,
            OperationOutcome.Failed => OperationFailed,
            OperationOutcome.PartiallySucceeded => PartialFailure,
            _ => result.FailedCount > 0
                ? result.SucceededCount > 0 ? PartialFailure : OperationFailed
                : result.Outcome == OperationOutcome.SucceededRebootRequired || (result.RebootRequired && result.SucceededCount > 0)
                    ? SuccessRebootRequired : Success,
        };
    }

    /// <summary>Maps a non-batch operation's result via <see cref="FromOutcome(OperationOutcome)"/>.</summary>
    public static int FromResult(EngineResult result)
    {
        // A null result throws. Unlike the batch overload, no item counts are considered here.
        ArgumentNullException.ThrowIfNull(result);
        return FromOutcome(result.Outcome);
    }
}
