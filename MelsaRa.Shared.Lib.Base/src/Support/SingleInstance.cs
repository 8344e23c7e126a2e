using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.Shared.Lib.Base.Support;

/// <summary>
/// Keeps an application to one instance per user session: the first instance holds a named
/// mutex made from the application's GUID. A later instance can ask the running one to come to
/// the front; the running one raises <see cref="ActivationRequested"/> (the main window
/// subscribes and restores itself).
/// </summary>
public sealed class SingleInstance
{
    private readonly string _mutexName;
    private readonly string _activationEventName;
    private Mutex? _mutex;
    private EventWaitHandle? _activationEvent;
    private RegisteredWaitHandle? _activationWait;

    /// <summary>Raised in the first instance (on a pool thread) when a later instance asks it to come to the front.</summary>
    public static event EventHandler? ActivationRequested;

    public SingleInstance(Guid applicationId)
    {
        _mutexName = @"Local\" + applicationId.ToString("B");
        _activationEventName = _mutexName + "-Activate";
    }

    /// <summary>
    /// True when this is the first running instance (it then owns the claim until
    /// <see cref="DeInitialize"/>). Otherwise false; with <paramref name="activateRunningInstance"/>
    /// the running instance is asked to come to the front. Repeated calls of the first instance
    /// return true.
    /// </summary>
    public bool IsFirstInstanceOfApplication(bool activateRunningInstance = true)
    {
        if (_mutex != null)
        {
            return true;
        }

        var mutex = new Mutex(true, _mutexName, out bool createdNew);
        if (createdNew)
        {
            _mutex = mutex;
            ListenForActivation();
            return true;
        }

        mutex.Dispose();
        if (activateRunningInstance)
        {
            RequestActivation();
        }
        return false;
    }

    /// <summary>Gives up the claim, so a new instance can become the first one.</summary>
    public void DeInitialize()
    {
        _activationWait?.Unregister(null);
        _activationWait = null;
        _activationEvent?.Dispose();
        _activationEvent = null;

        if (_mutex != null)
        {
            try
            {
                _mutex.ReleaseMutex();
            }
            catch (ApplicationException)
            {
                // Released from another thread than the owner's: disposing frees it all the same.
            }
            _mutex.Dispose();
            _mutex = null;
        }
    }

    private void ListenForActivation()
    {
        try
        {
            _activationEvent = new EventWaitHandle(false, EventResetMode.AutoReset, _activationEventName);
            _activationWait = ThreadPool.RegisterWaitForSingleObject(_activationEvent,
                (_, _) => ActivationRequested?.Invoke(this, EventArgs.Empty), null, Timeout.Infinite, false);
        }
        catch (Exception ex) when (ex is PlatformNotSupportedException or IOException or UnauthorizedAccessException or WaitHandleCannotBeOpenedException)
        {
            Internals.Log?.Warning(ex, "The single instance cannot be activated by later instances");
        }
    }

    private void RequestActivation()
    {
        try
        {
            if (EventWaitHandle.TryOpenExisting(_activationEventName, out var activation))
            {
                using (activation)
                {
                    activation.Set();
                }
            }
        }
        catch (Exception ex) when (ex is PlatformNotSupportedException or IOException or UnauthorizedAccessException)
        {
            Internals.Log?.Warning(ex, "The running instance could not be activated");
        }
    }
}
