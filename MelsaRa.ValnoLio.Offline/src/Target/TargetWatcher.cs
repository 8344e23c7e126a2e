/*
 * Watches the TARGET_ROOT value and raises Changed with the new normalized value whenever it
 * differs from the last one reported. In demo mode, a FileSystemWatcher on the demo file triggers
 * Report. Otherwise a background thread waits for registry notifications on value changes under
 * HKLM\SYSTEM. Report rereads the value through TargetRoot.ReadPublished and compares it under a
 * lock, so overlapping notifications report one change once. Dispose stops whichever mechanism is
 * running.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using Microsoft.Win32;

namespace MelsaRa.ValnoLio.Offline.Target {
    /// <summary>
    ///   Meldet Änderungen des TARGET_ROOT-Vertrags: in der Registry unter
    ///   HKLM\SYSTEM, im Demo an der Datei im Demo-Ordner.
    /// </summary>
    public sealed class TargetWatcher : IDisposable {
        /// <summary>
        /// REG_NOTIFY_CHANGE_LAST_SET: signals changes to values of the key, not changes to its
        /// subkeys.
        /// </summary>
        const int RegNotifyChangeLastSet = 0x00000004;

        [DllImport("advapi32.dll", SetLastError = false)]
        static extern int RegNotifyChangeKeyValue(
            Microsoft.Win32.SafeHandles.SafeRegistryHandle key, bool watchSubtree,
            int notifyFilter, Microsoft.Win32.SafeHandles.SafeWaitHandle eventHandle,
            bool asynchronous);

        /// <summary>
        /// Dispose sets this to end the wait loop in Run.
        /// </summary>
        readonly ManualResetEvent _stop = new ManualResetEvent(false);
        readonly Thread _thread;
        readonly FileSystemWatcher _demoWatcher;
        /// <summary>
        /// Guards _last, because file watcher callbacks and the registry thread can call Report
        /// concurrently.
        /// </summary>
        readonly object _gate = new object();
        /// <summary>Der zuletzt gemeldete Wert, damit nur echte Änderungen gemeldet werden.</summary>
        string _last = TargetRoot.ReadPublished();

        /// <summary>Feuert bei jeder Änderung, mit dem neuen Wert (null = aufgehoben).</summary>
        public event Action<string> Changed;

        public TargetWatcher() {
            var demo = TargetRoot.DemoTargetFile;
            if (demo != null) {
                // Im Demo ist der Vertrag eine Datei: beobachtet werden Schreiben,
                // Anlegen, Löschen und Umbenennen.
                _demoWatcher = new FileSystemWatcher(Path.GetDirectoryName(demo), Path.GetFileName(demo)) {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime
                };
                // Each event only triggers a reread. Report drops events that leave the value
                // unchanged.
                _demoWatcher.Changed += (_, _) => Report();
                _demoWatcher.Created += (_, _) => Report();
                _demoWatcher.Renamed += (_, _) => Report();
                _demoWatcher.Deleted += (_, _) => Report();
                _demoWatcher.EnableRaisingEvents = true;
                // Demo mode starts no thread, so _thread stays null, which is why Dispose uses ?.
                // on it.
                return;
            }

            // A background thread does not keep the process alive on exit.
            _thread = new Thread(Run) { IsBackground = true, Name = "TARGET_ROOT watcher" };
            _thread.Start();
        }

        void Report() {
            var now = TargetRoot.ReadPublished();
            lock (_gate) {
                // The comparison ignores case, so "C:\Mount\Win" followed by "c:\mount\win"
                // reports nothing.
                if (string.Equals(now, _last, StringComparison.OrdinalIgnoreCase)) return;
                _last = now;
            }
            // Changed is raised outside the lock on the notifying thread, which is the registry
            // thread or a FileSystemWatcher callback and not the UI thread.
            Changed?.Invoke(now);
        }

        void Run() {
            try {
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    "SYSTEM", RegistryKeyPermissionCheck.ReadSubTree,
                    System.Security.AccessControl.RegistryRights.QueryValues
                    | System.Security.AccessControl.RegistryRights.Notify);
                if (key == null) return; // ohne Schlüssel nichts zu beobachten
                using var signal = new AutoResetEvent(false);
                while (true) {
                    // A notification fires once only, so it is registered again on each pass.
                    // Being asynchronous, the call returns at once and sets signal on the next
                    // change; a nonzero result ends watching.
                    if (RegNotifyChangeKeyValue(key.Handle, false,
                        RegNotifyChangeLastSet, signal.SafeWaitHandle, true) != 0) return;
                    // Index 1 is _stop, so Dispose ends the loop.
                    if (WaitHandle.WaitAny(new WaitHandle[] { signal, _stop }) == 1) return;
                    Report();
                }
            } catch (Exception ex) when (ex is SecurityException || ex is UnauthorizedAccessException || ex is IOException) {
                // ohne Leserecht gibt es den Vertrag nicht zu beobachten
            }
        }

        public void Dispose() {
            _demoWatcher?.Dispose();
            _stop.Set();
            // Waits up to two seconds for the thread to exit before _stop is disposed.
            _thread?.Join(TimeSpan.FromSeconds(2));
            _stop.Dispose();
        }
    }
}
