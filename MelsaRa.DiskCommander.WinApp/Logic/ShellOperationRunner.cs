namespace MelsaRa.DiskCommander.WinApp.Logic
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    using MelsaRa.Shared.Lib.Base.Logging;

    // WHY: Shell-Dateioperationen laufen auf eigenen STA-Threads, damit ein
    // blockierender COM-Aufruf den UI-Thread nicht anhaelt. Mehrere koennen
    // gleichzeitig laufen. Die Threads sind keine Hintergrund-Threads: eine
    // laufende Shell-Aktion wird beim Beenden nicht abgebrochen.
    internal static class ShellOperationRunner
    {
        /// <summary>
        /// The count of operation threads currently running; it is changed only through
        /// Interlocked.
        /// </summary>
        private static int _running;

        public static int RunningCount => Volatile.Read(ref _running);

        public static Task<bool> Run(string name, Func<bool> operation)
        {
            // RunContinuationsAsynchronously keeps awaiting code from running on the STA thread
            // that completes the task.
            var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var thread = new Thread(() =>
            {
                // The count is raised on the new thread, so RunningCount can briefly lag behind a
                // Run call that has just returned.
                Interlocked.Increment(ref _running);
                try
                {
                    done.SetResult(operation());
                }
                catch (Exception ex)
                {
                    Internals.Log?.Error("Shell operation " + name, ex);
                    // Exceptions never fault the task; callers only ever see true or false.
                    done.SetResult(false);
                }
                finally
                {
                    Interlocked.Decrement(ref _running);
                }
            })
            {
                Name = "Shell " + name,
                IsBackground = false
            };
            // The apartment state must be set before Start; setting it afterwards throws.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return done.Task;
        }
    }
}
