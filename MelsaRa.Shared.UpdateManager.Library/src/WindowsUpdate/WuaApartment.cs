using System.Runtime.ExceptionServices;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.Shared.UpdateManager.Library.WindowsUpdate;

/// <summary>
/// Keeps Agent calls off a Single-Threaded-Apartment thread. A thread that is not in an
/// STA runs the call inline. Otherwise a short-lived MTA worker runs it and the caller
/// joins, re-raising whatever it raised with the original stack trace.
/// </summary>
internal static class WuaApartment
{
    /// <summary>Runs <paramref name="call"/> on an MTA thread and returns its result, re-raising its exception; inline when not in an STA.</summary>
    internal static T Run<T>(Func<T> call)
    {
        ArgumentNullException.ThrowIfNull(call);
        // Calls from an MTA or unset apartment run inline, so the worker thread is paid for only
        // when the caller is in an STA.
        if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
            return call();

        T result = default!;
        ExceptionDispatchInfo? failure = null;
        var worker = new Thread(() =>
        {
            try
            {
                result = call();
            }
            catch (Exception exception)
            {
                // Capturing keeps the worker's stack trace so the rethrow on the caller looks like
                // the original failure.
                failure = ExceptionDispatchInfo.Capture(exception);
            }
        })
        {
            // As a background thread the worker never keeps the process alive at shutdown.
            IsBackground = true,
            Name = "MelsaRa.UpdateManager.WindowsUpdate",
        };
        worker.SetApartmentState(ApartmentState.MTA);
        worker.Start();
        // Join blocks the STA caller until the worker finishes, so result and failure are read
        // only after the worker has written them.
        worker.Join();

        // Throw always raises, so result is returned only when the call succeeded.
        failure?.Throw();
        return result;
    }

    /// <summary>Runs a void <paramref name="call"/> on an MTA thread, re-raising its exception; inline when not in an STA.</summary>
    internal static void Run(Action call)
    {
        ArgumentNullException.ThrowIfNull(call);
        Run<object?>(() =>
        {
            call();
            return null;
        });
    }
}
