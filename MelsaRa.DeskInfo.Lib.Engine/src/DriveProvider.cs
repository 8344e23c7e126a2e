using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace MelsaRa.DeskInfo.Lib.Engine
{
    /// <summary>
    /// Polls logical drives and exposes their live properties.
    /// </summary>
    public sealed class DriveProvider : IDisposable
    {
        private readonly EngineOptions _options;
        private SystemUsbDrives? _systemUsbDrives;

        private readonly object _drivesLock = new object();
        private readonly List<DiskDriveInfo> _diskDrives = new List<DiskDriveInfo>();
        private readonly object _usbDrivesLock = new object();

        private DateTime _lastEnumerationUtc = DateTime.MinValue;
        private DateTime _lastSizeRefreshUtc = DateTime.MinValue;
        private bool _enumerationRequested = true;

        public DriveProvider(EngineOptions options)
        {
            _options = options ?? throw new ArgumentNullException(nameof(options));
        }

        private IEngineLogger Log => _options.Logger;

        // -------------------------------------------------------------------------------------------
        // Public events / API
        // -------------------------------------------------------------------------------------------

        /// <summary>
        /// Fires from the activity-sampling thread when any drive's read or write activity changes.
        /// Subscribers must marshal to their UI thread.
        /// </summary>
        public event Action? ActivityChanged;

        internal void RaiseActivityChanged()
            => ActivityChanged?.Invoke();

        internal EngineOptions Options => _options;

        /// <summary>
        /// Returns the current drive list. After a change notification the drives are enumerated
        /// again to refresh readiness, volume information, and drive identity. While none has been
        /// posted they are re-enumerated once per <see cref="ENUMERATION_SAFETY_NET_MS"/> as a
        /// safety net, and the sizes are refreshed at most once per
        /// <see cref="SIZE_REFRESH_CACHE_MS"/>.
        /// </summary>
        public Task<IReadOnlyList<DiskDriveInfo>> GetDrivesAsync(CancellationToken cancellationToken = default)
        {
            // Enumeration blocks on native calls and bounded waits, so it runs off the caller's
            // thread.
            return Task.Run(() =>
            {
                try
                {
                    return UpdateDiskDrives();
                }
                catch (Exception e)
                {
                    Log.Error("Error enumerating logical drives", e);

                    // On failure the last known list is returned instead of an error, so callers
                    // always get a list.
                    lock (_drivesLock)
                    {
                        return (IReadOnlyList<DiskDriveInfo>)_diskDrives.ToArray();
                    }
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Starts the drive enumeration in the background so it is ready shortly after the application
        /// starts, without waiting for the first poll. Safe to call in fire-and-forget style when the
        /// caller does not need the result.
        /// </summary>
        public Task RefreshAsync(CancellationToken cancellationToken = default)
        {
            return Task.Run(() =>
            {
                try
                {
                    UpdateDiskDrives();
                }
                catch (Exception e)
                {
                    Log.Error("Error enumerating logical drives", e);
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Returns whether the given drive is a removable (USB) drive.
        /// </summary>
        internal bool IsRemovableDrive(DiskDriveInfo diskDrive)
        {
            lock (_usbDrivesLock)
            {
                // Created lazily under its own lock, so drive lookups and device-change
                // invalidation never run against each other.
                if (_systemUsbDrives == null)
                {
                    _systemUsbDrives = new SystemUsbDrives(string.Empty);
                }
                return _systemUsbDrives.IsUSBDrive(diskDrive.LogicalDiskVolume);
            }
        }

        /// <summary>
        /// Called when the operating system reports that the set of volumes or their attributes
        /// changed (mounting, dismounting, or removal). Invalidates the removable-drive cache so it
        /// is read again — a dismounted volume would otherwise stay classified as removable from a
        /// stale cache — and requests a drive re-enumeration so volumes that were mounted or
        /// dismounted since the last one are picked up too.
        /// </summary>
        public void NotifyDeviceChanged()
        {
            lock (_usbDrivesLock)
            {
                _systemUsbDrives?.Invalidate();
            }

            // The flag is only set here; the enumeration itself runs on the next poll.
            lock (_drivesLock)
            {
                _enumerationRequested = true;
            }
        }

        /// <summary>
        /// Reads <see cref="DriveInfo.IsReady"/> with a bounded wait. A network share that has become
        /// unreachable blocks the call for the whole service timeout on a thread that cannot be
        /// cancelled afterwards, which would stall the enumeration and the polling tasks.
        /// </summary>
        /// <returns>The readiness state, or <c>null</c> when the drive did not respond.</returns>
        private static bool? IsReadyWithinTimeout(DriveInfo driveInfo, int timeoutMs)
        {
            Task<bool> probe = Task.Run(() =>
            {
                try
                {
                    return driveInfo.IsReady;
                }
                catch
                {
                    return false;
                }
            });

            // A probe that times out is abandoned and keeps its thread busy until the share
            // answers.
            return probe.Wait(timeoutMs) ? probe.Result : null;
        }

        // -------------------------------------------------------------------------------------------
        // Polling internals
        // -------------------------------------------------------------------------------------------

        // Minimum interval between size / free space refreshes of the known drives.
        private const int SIZE_REFRESH_CACHE_MS = 500;

        // Safety net for operating-system change notifications: a volume replugged without a
        // notification is still picked up within this interval.
        private const int ENUMERATION_SAFETY_NET_MS = 60000;

        // Time a DriveInfo.IsReady call may take on a network drive before the attempt is
        // abandoned. A local volume answers in microseconds; a network share that stopped
        // responding may take much longer, so requests are bounded and such a drive keeps its
        // previously known state until it responds again.
        private const int NETWORK_READY_PROBE_TIMEOUT_MS = 2000;

        private IReadOnlyList<DiskDriveInfo> UpdateDiskDrives()
        {
            bool enumerate;
            lock (_drivesLock)
            {
                // An explicit request or a minute without enumeration takes the full path;
                // otherwise only sizes are refreshed.
                enumerate = _enumerationRequested ||
                            (DateTime.UtcNow - _lastEnumerationUtc).TotalMilliseconds >= ENUMERATION_SAFETY_NET_MS;
            }

            return enumerate ? Enumerate() : RefreshSizes();
        }

        private IReadOnlyList<DiskDriveInfo> RefreshSizes()
        {
            DiskDriveInfo[] drives;
            lock (_drivesLock)
            {
                // Polls that arrive within 500 ms of the last refresh get the cached list and
                // touch no drives.
                if ((DateTime.UtcNow - _lastSizeRefreshUtc).TotalMilliseconds < SIZE_REFRESH_CACHE_MS)
                {
                    return _diskDrives.ToArray();
                }

                // The timestamp and snapshot are taken under the lock, while the native size calls
                // run outside it so that the sampler and other callers are not blocked.
                _lastSizeRefreshUtc = DateTime.UtcNow;
                drives = _diskDrives.ToArray();
            }

            foreach (DiskDriveInfo drive in drives)
            {
                try
                {
                    if (drive.IsNetwork)
                    {
                        if (!drive.IsNetworkRefreshDue)
                        {
                            continue;
                        }

                        // The drive is marked before the call, so a slow or failing share is
                        // retried only after the next interval.
                        drive.MarkNetworkRefreshed();
                    }

                    drive.RefreshSize();
                }
                catch (Exception e)
                {
                    Log.Debug("RefreshSizes: failed for " + drive.LogicalDiskVolume + ": " + e.Message);
                }
            }

            lock (_drivesLock)
            {
                return _diskDrives.ToArray();
            }
        }

        private IReadOnlyList<DiskDriveInfo> Enumerate()
        {
            bool changed = false;
            IReadOnlyList<DiskDriveInfo> result;

            lock (_drivesLock)
            {
                // The whole enumeration runs under the drive lock, so a slow non-network IsReady
                // holds up the sampler's snapshot as well.
                _lastEnumerationUtc = DateTime.UtcNow;
                _lastSizeRefreshUtc = DateTime.UtcNow;
                _enumerationRequested = false;

                // Every known drive starts as a removal candidate; each match removes it from this
                // list, and whatever remains has vanished.
                List<DiskDriveInfo> drivesToRemove = new List<DiskDriveInfo>(_diskDrives);

                foreach (DriveInfo driveInfo in DriveInfo.GetDrives())
                {
                    bool known = false;

                    foreach (DiskDriveInfo diskDrive in _diskDrives)
                    {
                        if (!diskDrive.IsSameDrive(driveInfo))
                        {
                            continue;
                        }

                        // A network drive that is not yet due is kept as it is, without any query.
                        if (diskDrive.IsNetwork && !diskDrive.IsNetworkRefreshDue)
                        {
                            known = true;
                            drivesToRemove.Remove(diskDrive);
                            break;
                        }

                        bool? isReady = diskDrive.IsNetwork
                            ? diskDrive.ProbeIsReady(driveInfo, NETWORK_READY_PROBE_TIMEOUT_MS)
                            : driveInfo.IsReady;

                        // An unresponsive share keeps its instance and last known values rather
                        // than being removed.
                        if (isReady == null)
                        {
                            known = true;
                            drivesToRemove.Remove(diskDrive);
                            diskDrive.MarkNetworkNotResponding();
                            break;
                        }

                        // A drive whose readiness changed is replaced by a new instance.
                        if (isReady.Value == diskDrive.IsReady)
                        {
                            known = true;
                            drivesToRemove.Remove(diskDrive);
                            diskDrive.Update(driveInfo);

                            if (diskDrive.IsNetwork)
                            {
                                diskDrive.MarkNetworkRefreshed();
                            }
                        }

                        break;
                    }

                    // Optical drives are never added.
                    if (!known && driveInfo.DriveType != DriveType.CDRom)
                    {
                        bool notResponding = false;
                        bool? probedIsReady = null;

                        if (driveInfo.DriveType == DriveType.Network)
                        {
                            bool? isReady = IsReadyWithinTimeout(driveInfo, NETWORK_READY_PROBE_TIMEOUT_MS);
                            notResponding = isReady == null;
                            // An unresponsive new share is created as not ready and marked so that
                            // the next probe waits five minutes.
                            probedIsReady = isReady.GetValueOrDefault();
                        }

                        DiskDriveInfo newDrive = new DiskDriveInfo(driveInfo, this, probedIsReady);

                        if (notResponding)
                        {
                            newDrive.MarkNetworkNotResponding();
                        }

                        _diskDrives.Add(newDrive);
                        changed = true;
                    }
                }

                // Removed drives are disposed so that their volume handles close; the sampler may
                // still hold a snapshot that includes them, and SampleActivity skips closed
                // handles.
                foreach (DiskDriveInfo drive in drivesToRemove)
                {
                    _diskDrives.Remove(drive);
                    drive.Dispose();
                    changed = true;
                }

                result = _diskDrives.ToArray();
            }

            if (changed)
            {
                Log.Debug("Enumerate: the set of drives changed");
            }

            return result;
        }

        private Thread? _activitySamplerThread;
        private volatile bool _activitySamplerStop;
        private volatile bool _activitySamplingPaused;

        private readonly object _activitySamplerLock = new object();
        private readonly ManualResetEventSlim _activitySamplerWake = new ManualResetEventSlim(false);

        /// <summary>
        /// Starts the shared, dedicated activity-sampling thread the first time a drive requests it.
        /// One thread serves every drive; it waits on a <see cref="ManualResetEventSlim"/> that is
        /// signalled on resume and on shutdown, and waits without a timeout while sampling is off.
        /// </summary>
        internal void EnsureActivitySampler()
        {
            lock (_activitySamplerLock)
            {
                if (_activitySamplerThread != null)
                {
                    return;
                }

                // A single thread serves all drives; the lock stops two drives that become ready
                // together from starting two threads.
                _activitySamplerStop = false;
                _activitySamplerThread = new Thread(ActivitySamplerLoop)
                {
                    IsBackground = true,
                    Name = "DiskActivitySampler"
                };
                _activitySamplerThread.Start();
            }
        }

        private void StopActivitySampler()
        {
            lock (_activitySamplerLock)
            {
                _activitySamplerStop = true;
                // Clearing the field lets a later EnsureActivitySampler start a new thread; the
                // old one exits once it sees the stop flag.
                _activitySamplerThread = null;
            }

            _activitySamplerWake.Set();
        }

        /// <summary>
        /// Pauses or resumes per-drive activity sampling without changing which drives are being
        /// sampled. While paused the thread performs no native work and raises no events; the
        /// drives' <see cref="DiskDriveInfo.ReadActivity"/> / <see cref="DiskDriveInfo.WriteActivity"/>
        /// baselines are left intact and the thread's lifetime is unaffected.
        /// </summary>
        public void PauseActivitySampling(bool paused)
        {
            // Pausing does not signal the handle; the current interval wait runs out and then the
            // untimed wait begins.
            if (_activitySamplingPaused == paused)
            {
                return;
            }

            _activitySamplingPaused = paused;

            // Wake the sampler so sampling resumes without waiting for the current wait to end.
            if (!paused)
            {
                _activitySamplerWake.Set();
            }
        }

        private void ActivitySamplerLoop()
        {
            while (!_activitySamplerStop)
            {
                // While sampling is paused no native work is done and no events are raised; the
                // thread waits on the wake handle, whose wait is untimed while paused.
                bool sampling = _options.MeasureDriveActivity && !_activitySamplingPaused;

                try
                {
                    if (sampling)
                    {
                        DiskDriveInfo[] drives;
                        lock (_drivesLock)
                        {
                            drives = _diskDrives.ToArray();
                        }

                        foreach (DiskDriveInfo drive in drives)
                        {
                            drive.SampleActivity();
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Debug("ActivitySamplerLoop: sampling failed: " + e.Message);
                }

                // Reset comes after Wait, so a Set that arrives during sampling ends the next wait
                // at once, and the flags are read again after every Reset.
                try
                {
                    // When measurement is switched off in the options, the thread sleeps until a
                    // resume or stop signals it.
                    _activitySamplerWake.Wait(sampling ? _options.DiskActivitySampleIntervalMs : Timeout.Infinite);
                    _activitySamplerWake.Reset();
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
            }
        }

        // -------------------------------------------------------------------------------------------
        // IDisposable
        // -------------------------------------------------------------------------------------------

        private bool _disposed;

        public void Dispose()
        {
            if (_disposed)
                return;

            _disposed = true;

            try
            {
                // The sampler stops before the drives are disposed, but a pass already in progress
                // may still sample a drive being disposed.
                StopActivitySampler();

                List<DiskDriveInfo> drivesToDispose;
                lock (_drivesLock)
                {
                    drivesToDispose = new List<DiskDriveInfo>(_diskDrives);
                    _diskDrives.Clear();
                }

                foreach (DiskDriveInfo drive in drivesToDispose)
                {
                    drive.Dispose();
                }
            }
            catch (Exception e)
            {
                Log.Warn("Error stopping all activity workers", e);
            }

            try
            {
                lock (_usbDrivesLock)
                {
                    _systemUsbDrives?.Dispose();
                    _systemUsbDrives = null;
                }
            }
            catch (Exception e)
            {
                Log.Warn("Error disposing SystemUsbDrives", e);
            }

            try
            {
                // The wake handle is disposed last, after StopActivitySampler has signalled it; a
                // sampler thread that touches it afterwards exits.
                _activitySamplerWake.Dispose();
            }
            catch (Exception e)
            {
                Log.Warn("Error disposing the activity sampler wake handle", e);
            }
        }
    }
}
