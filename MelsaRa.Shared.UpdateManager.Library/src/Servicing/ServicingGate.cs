using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.Shared.UpdateManager.Library.Servicing
{
    /// <summary>The production <see cref="IServicingLock"/>: a global named mutex.</summary>
    internal sealed class ServicingGate : IServicingLock
    {
        /// <summary>The name of the machine-wide servicing mutex.</summary>
        internal const string MutexName = "Global\\MelsaRa.UpdateManager.Servicing";

        /// <summary>
        /// Waits longer than this are logged so slow lock contention shows up in the log; shorter
        /// waits stay silent.
        /// </summary>
        private static readonly System.TimeSpan LongWait = System.TimeSpan.FromSeconds(1);

        /// <summary>
        /// One gate per process for the machine-wide name, so every caller in this process shares
        /// the same SemaphoreSlim in front of the mutex.
        /// </summary>
        private static readonly System.Lazy<ServicingGate> MachineGate = new(
            () => new ServicingGate(MutexName),
            System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);

        /// <summary>The machine-wide gate, created on first use.</summary>
        internal static ServicingGate Machine => MachineGate.Value;

        private readonly string _mutexName;
        /// <summary>
        /// Mutex ownership belongs to a thread, and a thread that already owns it would acquire it
        /// again at once. This semaphore lets only one caller in this process hold the mutex at a
        /// time.
        /// </summary>
        private readonly System.Threading.SemaphoreSlim _processLock = new(1, 1);
        /// <summary>
        /// Created lazily on first acquisition; callers are serialized by _processLock, so the ??=
        /// assignment does not race.
        /// </summary>
        private System.Threading.Mutex? _mutex;

        internal ServicingGate(string mutexName)
        {
            System.ArgumentException.ThrowIfNullOrWhiteSpace(mutexName);
            _mutexName = mutexName;
        }

        /// <inheritdoc/>
        public System.IDisposable? TryAcquire(
            System.TimeSpan timeout,
            System.Threading.CancellationToken cancellationToken)
        {
            // InfiniteTimeSpan is the one negative value accepted; it means wait forever.
            if (timeout < System.TimeSpan.Zero && timeout != System.Threading.Timeout.InfiniteTimeSpan)
            {
                throw new System.ArgumentOutOfRangeException(nameof(timeout), timeout, "The timeout must not be negative.");
            }

            System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
            // A timeout or cancellation here leaves the semaphore untouched, so nothing needs
            // releasing.
            if (!_processLock.Wait(timeout, cancellationToken))
            {
                return null;
            }

            // Any exception between the in-process wait and the returned token must
            // release the SemaphoreSlim, or this process can never take the lock again;
            // the finally runs on acquisition failure and on every exception alike.
            bool mutexHeld = false;
            try
            {
                System.Threading.Mutex mutex = _mutex ??= CreateMutex(_mutexName);
                // The mutex only gets what is left of the caller's timeout after the in-process
                // wait. With a 5 s timeout and 2 s spent on the semaphore, it waits up to 3 s.
                mutexHeld = WaitForMutex(mutex, Remaining(timeout, clock.Elapsed), cancellationToken);
                if (!mutexHeld)
                {
                    return null;
                }

                if (clock.Elapsed > LongWait)
                {
                    Internals.Log?.Info("Servicing lock acquired after {0}.", clock.Elapsed);
                }
                // From here the semaphore stays taken until Token.Dispose releases it along with
                // the mutex.
                return new Token(this, mutex);
            }
            finally
            {
                if (!mutexHeld)
                {
                    _processLock.Release();
                }
            }
        }

        private static bool WaitForMutex(
            System.Threading.Mutex mutex,
            System.TimeSpan timeout,
            System.Threading.CancellationToken cancellationToken)
        {
            try
            {
                // A token that can never be cancelled has no wait handle worth waiting on, so a
                // plain WaitOne is enough.
                if (!cancellationToken.CanBeCanceled)
                {
                    return mutex.WaitOne(timeout);
                }

                // WaitOne on a Mutex cannot be cancelled by a CancellationToken. Waiting on
                // both lets a cancelled caller stop blocking, while the in-process
                // SemaphoreSlim still keeps the mutex single-owned.
                int signaled = System.Threading.WaitHandle.WaitAny(
                    new System.Threading.WaitHandle[] { mutex, cancellationToken.WaitHandle },
                    timeout);
                // Index 1 is the token's handle. Throwing reports cancellation as an exception
                // rather than as a timeout, and the caller's finally then releases the semaphore.
                if (signaled == 1)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }
                return signaled == 0;
            }
            catch (System.Threading.AbandonedMutexException)
            {
                // The previous holder died without releasing; ownership was taken.
                Internals.Log?.Warning("The previous servicing process ended unexpectedly; the servicing lock was taken over.");
                // An abandoned mutex is still owned by this thread once the exception is thrown,
                // so this counts as acquired.
                return true;
            }
        }

        private static System.TimeSpan Remaining(System.TimeSpan timeout, System.TimeSpan elapsed)
        {
            if (timeout == System.Threading.Timeout.InfiniteTimeSpan)
            {
                return System.Threading.Timeout.InfiniteTimeSpan;
            }
            System.TimeSpan left = timeout - elapsed;
            // Clamped at zero, so a caller whose time has run out still gets one immediate try
            // instead of a negative timeout.
            return left > System.TimeSpan.Zero ? left : System.TimeSpan.Zero;
        }

        /// <summary>
        /// Creates a Global\ mutex with an explicit DACL that grants NT AUTHORITY\SYSTEM
        /// and BUILTIN\Administrators full control; when that fails for any reason other
        /// than denied access, the mutex is created with the default DACL.
        /// </summary>
        private static System.Threading.Mutex CreateMutex(string name)
        {
            try
            {
                var access = new System.Security.AccessControl.MutexSecurity();
                access.AddAccessRule(new System.Security.AccessControl.MutexAccessRule(
                    new System.Security.Principal.SecurityIdentifier(
                        System.Security.Principal.WellKnownSidType.LocalSystemSid, null),
                    System.Security.AccessControl.MutexRights.FullControl,
                    System.Security.AccessControl.AccessControlType.Allow));
                access.AddAccessRule(new System.Security.AccessControl.MutexAccessRule(
                    new System.Security.Principal.SecurityIdentifier(
                        System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null),
                    System.Security.AccessControl.MutexRights.FullControl,
                    System.Security.AccessControl.AccessControlType.Allow));

                // An existing mutex of this name is opened as it is, and the DACL only applies
                // when this call creates it.
                return System.Threading.MutexAcl.Create(false, name, out _, access);
            }
            catch (System.Exception ex) when (ex is not System.UnauthorizedAccessException)
            {
                Internals.Log?.Warning(ex, "Creating the servicing mutex with an explicit DACL failed; using the default DACL");
                return new System.Threading.Mutex(false, name);
            }
        }

        private sealed class Token : System.IDisposable
        {
            private readonly ServicingGate _gate;
            private readonly System.Threading.Mutex _mutex;
            /// <summary>
            /// Recorded so a release from another thread can be logged with both thread ids.
            /// </summary>
            private readonly int _threadId = System.Environment.CurrentManagedThreadId;
            private int _released;

            internal Token(ServicingGate gate, System.Threading.Mutex mutex)
            {
                _gate = gate;
                _mutex = mutex;
            }

            public void Dispose()
            {
                // Dispose may run more than once, but only the first call releases, so the
                // semaphore is never released twice.
                if (System.Threading.Interlocked.Exchange(ref _released, 1) != 0)
                {
                    return;
                }
                try
                {
                    _mutex.ReleaseMutex();
                }
                catch (System.ApplicationException ex)
                {
                    // ReleaseMutex throws an ApplicationException when the calling thread
                    // did not acquire the mutex. Worth a log line, not a process-killing throw.
                    Internals.Log?.Error(ex,
                        "Servicing lock released on thread {0}, acquired on thread {1}",
                        System.Environment.CurrentManagedThreadId,
                        _threadId);
                }
                finally
                {
                    // The semaphore is released even when ReleaseMutex throws, so this process can
                    // take the lock again.
                    _gate._processLock.Release();
                }
            }
        }
    }
}
