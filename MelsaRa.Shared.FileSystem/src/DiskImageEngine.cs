namespace MelsaRa.Shared.FileSystem
{
    using System;
    using System.Threading;

    using MelsaRa.DiskImage.EAL.Lib;
    using MelsaRa.Shared.Lib.Base.Logging;

    /// <summary>
    /// Instances the disk image engine on a dedicated thread, so that its
    /// thread-local initialisation runs there.
    /// </summary>
    internal static class DiskImageEngine
    {
        /// <summary>
        /// Engine state is process-wide; every image load shares one instance.
        /// </summary>
        public static bool DiskImageInitialized { get; set; } = false;

        public static DiskImageEAL DiskImageEAL { get; set; } = null!;

        static Thread DiskImageInitThread = null!;

        // Set when the engine cannot come up on this machine at all. Remembered so a caller
        // working through many image paths only pays for the failed attempt once.
        static bool DiskImageInitFailed = false;

        static readonly object StartLock = new object();

        /// <summary>
        /// Serialised by StartLock so concurrent loads never create two engines or two init
        /// threads.
        /// </summary>
        public static bool Start()
        {
            lock (StartLock)
            {
                // After one failed construction, every later call returns false at once without
                // retrying.
                if (DiskImageInitFailed)
                {
                    return false;
                }

                if (DiskImageInitialized && DiskImageEAL != null)
                {
                    return true;
                }

                // The constructor can throw on the init thread. Capture the exception,
                // wind the thread down, and report the engine as unavailable.
                Exception? initFailure = null;
                // The constructor runs on its own thread and Join blocks until it finishes, so the
                // caller sees a settled state on return.
                DiskImageInitThread = new Thread(() =>
                {
                    try
                    {
                        DiskImageEAL = new DiskImageEAL();
                        DiskImageInitialized = true;
                    }
                    catch (Exception ex)
                    {
                        initFailure = ex;
                    }
                });
                DiskImageInitThread.Start();
                DiskImageInitThread.Join();

                // initFailure is safe to read here because Join orders the thread's writes before
                // this point.
                if (initFailure != null)
                {
                    DiskImageEAL = null!;
                    DiskImageInitialized = false;
                    DiskImageInitFailed = true;

                    Internals.Log?.Error(
                        $"{nameof(DiskImageEngine)}.{nameof(Start)}: engine unavailable, " +
                        "disk-image support is switched off for this session", initFailure);

                    return false;
                }

                return DiskImageInitialized;
            }
        }
    }
}
