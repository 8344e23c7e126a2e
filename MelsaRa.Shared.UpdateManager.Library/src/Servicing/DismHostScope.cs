using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.UpdateManager.Library.Results;
using MelsaRa.Shared.UpdateManager.Library.Support;
using MelsaRa.Shared.WinRE.Dism;

namespace MelsaRa.Shared.UpdateManager.Library.Servicing;

/// <summary>A DISM host for one scan or operation.</summary>
/// <remarks>
/// Holds the servicing lock for as long as the host lives. Dispose releases the host before the lock.
/// </remarks>
internal sealed class DismHostScope : IDisposable
{
    private IDisposable? _ownedLock;

    private IDismHost? _host;

    private DismHostScope(IDismHost host, IDisposable? ownedLock)
    {
        _host = host;
        _ownedLock = ownedLock;
    }

    /// <summary>Gets the open host.</summary>
    /// <exception cref="ObjectDisposedException">The scope is no longer open.</exception>
    internal IDismHost Host => _host ?? throw new ObjectDisposedException(nameof(DismHostScope));

    /// <summary>Acquires the servicing lock and opens a DISM host.</summary>
    /// <remarks>
    /// The host writes its log as <c>dism.log</c> into the logs folder under the data root and uses the scratch folder there; either is left out when its folder cannot be prepared.
    /// </remarks>
    /// <param name="services">The engine's injected seams, including the servicing lock and host factory.</param>
    /// <param name="options">The caller's options, for the data root and log detail.</param>
    /// <param name="cancellationToken">Cancels the lock wait.</param>
    /// <param name="lockTimeout">
    /// How long to wait for the servicing lock. <see langword="null" /> uses the options' servicing lock timeout.
    /// </param>
    /// <param name="heldLock">A lock the caller already owns. When given, no lock is taken and the scope does not own one.</param>
    /// <param name="text">Resolves localized text. Defaults to the English texts.</param>
    /// <returns>The open scope, or a refusal because another operation holds the lock, the caller is not elevated, or DISM would not open.</returns>
    internal static EngineResult<DismHostScope> Open(EngineServices services, UpdateManagerOptions options, CancellationToken cancellationToken, TimeSpan? lockTimeout = null, IDisposable? heldLock = null, Func<string, object[], string>? text = null)
    {
        // Both are checked before any work, so a null argument throws rather than coming back as a
        // refusal.
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(options);
        text ??= ServicingScope.EnglishText;

        // Elevation is checked before the lock is taken, so a caller who is not elevated is
        // refused without ever holding the servicing lock or making another process wait.
        if (!services.SystemEnvironment.IsElevated)
        {
            return EngineResult<DismHostScope>.Rejected(OperationOutcome.NotElevated, TimeSpan.Zero, text("Servicing_NotElevated", []));
        }

        // Stays null when the caller passes heldLock. The scope then owns no lock and its Dispose
        // never releases the caller's.
        IDisposable? ownedLock = null;
        if (heldLock is null)
        {
            // A null return means the wait ran out (options.ServicingLockTimeout unless
            // lockTimeout is given) and it is reported as Busy, not as a failure.
            ownedLock = services.ServicingLock.TryAcquire(lockTimeout ?? options.ServicingLockTimeout, cancellationToken);
            if (ownedLock is null)
            {
                Internals.Log?.Info("Servicing lock busy.");
                return EngineResult<DismHostScope>.Rejected(OperationOutcome.Busy, TimeSpan.Zero, text("Servicing_Busy", []));
            }
        }

        // The finally block releases a lock this call took on every path that does not hand it to
        // the scope: a DISM init failure, a throwing directory helper or a throwing factory.
        try
        {
            // Resolved once and used for both the logs folder and the host's scratch, so the host never runs off its server-default temporary directory when the caller's data root is what everything else lands in.
            string dataRoot = DataDirectories.ResolveRoot(options.DataDirectory);
            string trustedBase = services.TrustedBaseForTests;
            string logs = DataDirectories.Logs(dataRoot);
            string scratch = DataDirectories.Scratch(dataRoot);

            bool protect = DataDirectories.RequiresProtection(services.ProtectDataDirectoriesForTests);
            // A folder that cannot be prepared leaves its argument null instead of failing the
            // open, so the host still starts without a log file or without the scratch folder.
            string? logPath = DataDirectories.TryEnsure(logs, dataRoot, trustedBase, protect) ? Path.Combine(logs, "dism.log") : null;
            string? scratchDirectory = DataDirectories.TryEnsure(scratch, dataRoot, trustedBase, protect) ? scratch : null;

            // Full debug logging is chosen only when VerboseDismLog is set. Otherwise only errors
            // are written to dism.log.
            DismLogLevel logLevel = options.VerboseDismLog ? DismLogLevel.LogsAndDebug : DismLogLevel.ErrorsOnly;
            IDismHost host;
            try
            {
                host = services.DismHosts.Create(logLevel, logPath, scratchDirectory);
            }
            catch (DismInitializationException failure)
            {
                Internals.Log?.Error(failure, "DISM could not be initialized");
                return EngineResult<DismHostScope>.Failed(TimeSpan.Zero, text("Servicing_DismInitFailed", []), failure, DismErrors.TryGetErrorCode(failure));
            }

            DismHostScope scope = new DismHostScope(host, ownedLock);
            // Ownership of the lock passes to the scope here. Clearing the local stops the finally
            // block from releasing a lock the returned scope still holds.
            ownedLock = null;
            return EngineResult<DismHostScope>.Succeeded(scope, TimeSpan.Zero);
        }
        finally
        {
            ownedLock?.Dispose();
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // The host is released before the lock so no other process can take the lock while this
        // host is still open. Each field is nulled so a second Dispose does nothing and Host
        // throws ObjectDisposedException afterwards.
        DisposeQuietly(_host, "DISM host");
        _host = null;

        DisposeQuietly(_ownedLock, "servicing lock");
        _ownedLock = null;
    }

    /// <summary>Reads the host's last DISM error, tolerating a closed host.</summary>
    /// <param name="host">The host to ask.</param>
    /// <returns>The message, or the name of the exception's type when the host could not be asked.</returns>
    internal static string? SafeLastError(IDismHost host)
    {
        // Any exception, including from a host that is already closed, is turned into its type
        // name so an error path that calls this never throws a second time.
        try
        {
            return host.GetLastErrorMessage();
        }
        catch (Exception exception)
        {
            return exception.GetType().Name;
        }
    }

    /// <summary>Disposes one scope's part, logging rather than throwing.</summary>
    /// <param name="part">The part to dispose; ignored when absent.</param>
    /// <param name="what">What it is, for the log line.</param>
    internal static void DisposeQuietly(IDisposable? part, string what)
    {
        if (part is null)
        {
            return;
        }

        // Failures are logged and swallowed so a failing host release in Dispose never stops the
        // lock from being released after it.
        try
        {
            part.Dispose();
        }
        catch (Exception failure)
        {
            Internals.Log?.Warning(failure, "Releasing the {0} failed", what);
        }
    }
}
