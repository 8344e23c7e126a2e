using System.Diagnostics;
using MelsaRa.Shared.UpdateManager.Library.Results;
using MelsaRa.Shared.UpdateManager.Library.Targets;
using Logging = MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.Shared.UpdateManager.Library;

public sealed partial class UpdateManagerEngine
{
    /// <summary>How long discovery, planning and mounting are expected to take at most.</summary>
    private static readonly TimeSpan QuickTimeout = TimeSpan.FromMinutes(2);

    /// <summary>How long the inspection of package files is expected to take at most.</summary>
    private static readonly TimeSpan QueryTimeout = TimeSpan.FromMinutes(10);

    /// <summary>How long a Windows Update search or history read is expected to take at most.</summary>
    private static readonly TimeSpan WindowsUpdateTimeout = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Runs an operation body like <see cref="Run{T}(string, Func{Stopwatch, EngineResult{T}}, bool, bool)"/>
    /// after the disposal check. With <paramref name="requireWritable"/> a read-only mounted target
    /// is refused first. A body that takes longer than <paramref name="timeout"/> is logged, so slow
    /// servicing shows up in the log.
    /// </summary>
    /// <param name="started">The stopwatch of the calling operation, or null to start one.</param>
    /// <param name="target">The target of the operation, if it has one.</param>
    /// <param name="requireWritable">Whether the operation changes the target.</param>
    /// <param name="operationName">The public operation name.</param>
    /// <param name="timeout">How long the operation is expected to take at most.</param>
    /// <param name="cancellationToken">Cancels the operation; a cancellation comes back as a cancelled result.</param>
    /// <param name="body">The operation.</param>
    private EngineResult<T> RequireWritable<T>(
        Stopwatch? started,
        UpdateTarget? target,
        bool requireWritable,
        string operationName,
        TimeSpan timeout,
        CancellationToken cancellationToken,
        Func<Stopwatch, EngineResult<T>> body)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(body);

        return Run(operationName, stopwatch =>
        {
            var clock = started ?? stopwatch;
            if (requireWritable && target is MountedImageTarget { IsReadOnly: true })
            {
                return Reject<T>(operationName, clock, OperationOutcome.NotSupported, Text("Image_ReadOnlyMount"));
            }

            cancellationToken.ThrowIfCancellationRequested();
            var result = body(clock);
            if (clock.Elapsed > timeout)
            {
                Logging.Internals.Log?.Warning("{0} took {1}, longer than the expected {2}.", operationName, clock.Elapsed, timeout);
            }

            return result;
        });
    }
}
