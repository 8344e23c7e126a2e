using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace MelsaRa.Shared.UpdateManager.Library.WindowsUpdate.Interop;

/// <summary>
/// Latches asynchronous WUA callback notifications into a synchronous wait.
/// </summary>
/// <remarks>
/// The WUA COM server invokes callbacks on arbitrary RPC threads. Each implementation
/// stores only its notification latch so polling code can wait without marshaling a
/// COM object. WUA does not guarantee at-most-one callback per search -- error
/// conditions (for example an offline host) can deliver both an error callback and the
/// regular completion callback -- so calling <see cref="ManualResetEventSlim.Set"/>
/// after the waiter's own <see cref="ManualResetEventSlim.Dispose"/> would throw
/// <see cref="ObjectDisposedException"/> on that second thread and tear down the host
/// process. Every implementation here routes its latch through
/// <see cref="WuaCallbackSignal.Set"/>.
/// </remarks>
internal static class WuaCallbackSignal
{
    /// <summary>
    /// Sets the latch, ignoring the race where the waiter disposed it first.
    /// </summary>
    internal static void Set(ManualResetEventSlim signal)
    {
        // Only ObjectDisposedException is caught. Any other failure of Set still reaches the WUA
        // thread, so nothing else is hidden.
        try
        {
            // Set on an already set latch leaves it set. A duplicate completion callback before
            // the waiter disposes therefore has no further effect.
            signal.Set();
        }
        catch (ObjectDisposedException)
        {
            // The waiter timed out and disposed its latch already; WUA delivered a late
            // second callback (for example the error callback and the regular completion
            // callback fire together when the host is unreachable). The synchronous path
            // has nobody left to signal, so the late callback is intentionally dropped.
        }
    }
}

/// <summary>
/// WUA <c>ISearchCompletedCallback</c> implementation.
/// </summary>
[ComVisible(true)]
[ClassInterface(ClassInterfaceType.None)]
internal sealed class SearchCompletedCallback : ISearchCompletedCallback
{
    /// <summary>
    /// The waiter creates, waits on and disposes this latch. This callback only ever sets it,
    /// through WuaCallbackSignal so a late call after disposal is harmless.
    /// </summary>
    private readonly ManualResetEventSlim _completed;

    /// <summary>
    /// Creates a callback that signals on search completion.
    /// </summary>
    /// <param name="completed">Latch set when WUA finishes the search.</param>
    internal SearchCompletedCallback(ManualResetEventSlim completed)
        => _completed = completed ?? throw new ArgumentNullException(nameof(completed));

    /// <inheritdoc />
    public void Invoke(object job, object args) => WuaCallbackSignal.Set(_completed);
}

/// <summary>
/// WUA <c>IDownloadProgressChangedCallback</c> implementation.
/// </summary>
[ComVisible(true)]
[ClassInterface(ClassInterfaceType.None)]
internal sealed class DownloadProgressChangedCallback : IDownloadProgressChangedCallback
{
    /// <summary>
    /// A manual-reset latch stays set until the waiter resets it. Several progress notifications
    /// arriving before the waiter wakes collapse into one wake-up.
    /// </summary>
    private readonly ManualResetEventSlim _changed;

    /// <summary>
    /// Creates a callback that signals on download progress.
    /// </summary>
    /// <param name="changed">Latch set when download progress changes.</param>
    internal DownloadProgressChangedCallback(ManualResetEventSlim changed)
        => _changed = changed ?? throw new ArgumentNullException(nameof(changed));

    /// <inheritdoc />
    public void Invoke(object job, object args) => WuaCallbackSignal.Set(_changed);
}

/// <summary>
/// WUA <c>IDownloadCompletedCallback</c> implementation.
/// </summary>
[ComVisible(true)]
[ClassInterface(ClassInterfaceType.None)]
internal sealed class DownloadCompletedCallback : IDownloadCompletedCallback
{
    /// <summary>
    /// Owned and disposed by the waiter. It may be the same latch a progress callback sets, so the
    /// waiter must check the job state itself after waking.
    /// </summary>
    private readonly ManualResetEventSlim _completed;

    /// <summary>
    /// Creates a callback that signals on download completion.
    /// </summary>
    /// <param name="completed">Latch set when download completes.</param>
    internal DownloadCompletedCallback(ManualResetEventSlim completed)
        => _completed = completed ?? throw new ArgumentNullException(nameof(completed));

    /// <inheritdoc />
    public void Invoke(object job, object args) => WuaCallbackSignal.Set(_completed);
}

/// <summary>
/// WUA <c>IInstallationProgressChangedCallback</c> implementation.
/// </summary>
[ComVisible(true)]
[ClassInterface(ClassInterfaceType.None)]
internal sealed class InstallationProgressChangedCallback : IInstallationProgressChangedCallback
{
    /// <summary>
    /// Like the download progress latch, repeated progress notifications before the waiter resets
    /// it are merged into a single set state.
    /// </summary>
    private readonly ManualResetEventSlim _changed;

    /// <summary>
    /// Creates a callback that signals on installer progress.
    /// </summary>
    /// <param name="changed">Latch set when installation progress changes.</param>
    internal InstallationProgressChangedCallback(ManualResetEventSlim changed)
        => _changed = changed ?? throw new ArgumentNullException(nameof(changed));

    /// <inheritdoc />
    public void Invoke(object job, object args) => WuaCallbackSignal.Set(_changed);
}

/// <summary>
/// WUA <c>IInstallationCompletedCallback</c> implementation.
/// </summary>
[ComVisible(true)]
[ClassInterface(ClassInterfaceType.None)]
internal sealed class InstallationCompletedCallback : IInstallationCompletedCallback
{
    /// <summary>
    /// Owned and disposed by the waiter. The job and args COM objects are never stored, so no COM
    /// reference outlives the callback thread.
    /// </summary>
    private readonly ManualResetEventSlim _completed;

    /// <summary>
    /// Creates a callback that signals on installation completion.
    /// </summary>
    /// <param name="completed">Latch set when installation completes.</param>
    internal InstallationCompletedCallback(ManualResetEventSlim completed)
        => _completed = completed ?? throw new ArgumentNullException(nameof(completed));

    /// <inheritdoc />
    public void Invoke(object job, object args) => WuaCallbackSignal.Set(_completed);
}
