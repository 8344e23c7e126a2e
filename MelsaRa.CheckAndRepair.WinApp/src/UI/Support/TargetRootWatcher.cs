using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using Microsoft.Win32;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.CheckAndRepair.WinApp.UI.Support;

/// <summary>
/// Watches the TARGET_ROOT value of the recovery environment via
/// RegNotifyChangeKeyValue and invokes a callback when it changes.
/// <para/>
/// <c>changed</c> is invoked on a background thread.
/// </summary>
/// <remarks>
/// The watcher detects changes that occur while the application is running;
/// the value read at startup is the initial state, hence no events for it.
/// If the key does not exist, the thread ends quietly.
/// </remarks>
internal sealed class TargetRootWatcher : IDisposable
{
    private const int RegNotifyChangeLastSet = 0x00000004;

    private readonly Action _changed;
    private readonly RegistryKey _baseKey;
    private readonly string _subKey;
    private readonly ManualResetEvent _stop = new(false);
    private readonly Thread _thread;
    private string? _last;

    /// <summary>
    /// Creates the watcher for production use (HKLM\SYSTEM) and
    /// starts the background thread.
    /// </summary>
    public TargetRootWatcher(Action changed)
        : this(changed, Registry.LocalMachine, @"SYSTEM")
    { }

    /// <summary>
    /// Creates the watcher for a specific registry key and starts the
    /// background thread.
    /// </summary>
    internal TargetRootWatcher(Action changed, RegistryKey baseKey, string subKey)
    {
        _changed = changed ?? throw new ArgumentNullException(nameof(changed));
        _baseKey = baseKey ?? throw new ArgumentNullException(nameof(baseKey));
        _subKey = subKey ?? throw new ArgumentNullException(nameof(subKey));
        // The value at construction becomes the baseline, so the callback never fires for it.
        _last = Read();

        _thread = new Thread(Run) { IsBackground = true, Name = "AlveRo.TargetRootWatcher" };
        _thread.Start();
    }

    /// <summary>
    /// Stops the background thread and waits up to 2 s for it to end.
    /// If the thread does not finish in time the stop event is left open,
    /// since a still-running wait may keep using it.
    /// </summary>
    public void Dispose()
    {
        _stop.Set();
        if (_thread.Join(TimeSpan.FromSeconds(2)))
        {
            _stop.Dispose();
        }
    }

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int RegNotifyChangeKeyValue(
        Microsoft.Win32.SafeHandles.SafeRegistryHandle hKey, bool bWatchSubtree,
        int dwNotifyFilter, Microsoft.Win32.SafeHandles.SafeWaitHandle hEvent, bool fAsynchronous);

    private void Run()
    {
        try
        {
            // Only QueryValues and Notify are requested, the rights needed to read the value and
            // register for notification.
            using var key = _baseKey.OpenSubKey(_subKey, RegistryKeyPermissionCheck.ReadSubTree,
                System.Security.AccessControl.RegistryRights.QueryValues | System.Security.AccessControl.RegistryRights.Notify);
            using var wait = new AutoResetEvent(false);
            if (key is null)
            {
                return;
            }

            while (true)
            {
                // The notification is registered before the value is read, so a change made
                // between the read and the wait still signals the event instead of being lost.
                var ok = RegNotifyChangeKeyValue(key.Handle, false, RegNotifyChangeLastSet, wait.SafeWaitHandle, true) == 0;
                if (!ok)
                {
                    // A nonzero return means the notification could not be registered; the thread
                    // then ends without further watching.
                    return;
                }

                var current = Read();
                // The callback fires only for a real difference, compared without regard to case;
                // notifications for other values under the key, or rewrites with the same text,
                // are ignored.
                if (!string.Equals(current, _last, StringComparison.OrdinalIgnoreCase))
                {
                    _last = current;
                    _changed();
                }

                // Index 0 is the registry event; any other result means _stop was set, which ends
                // the thread.
                if (WaitHandle.WaitAny(new WaitHandle[] { wait, _stop }) != 0)
                {
                    return;
                }
            }
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException or ObjectDisposedException)
        {
            Internals.Log?.Info("TARGET_ROOT is not watched: {0}", ex.Message);
        }
    }

    private string? Read()
    {
        try
        {
            using var key = _baseKey.OpenSubKey(_subKey);
            // A missing key, a missing value or a non-string value all yield null, which then
            // counts as a distinct state when compared.
            return key?.GetValue("TARGET_ROOT") as string;
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
        {
            // Read errors are treated as an absent value rather than stopping the watcher.
            return null;
        }
    }
}
