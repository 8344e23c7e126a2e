/*
 * Tracks the live state of one logical drive: its type, readiness, label, format, size, free
 * space, UNC name and per-drive read/write activity, raising change notifications as values move.
 * DriveProvider creates each instance during enumeration and passes it a readiness value already
 * probed with a timeout, so construction never blocks on an unresponsive share. It then keeps the
 * instance current through Update and RefreshSize, and throttles network drives with the
 * refresh-due clock and the Mark methods. When measurement is enabled, a ready drive opens a
 * volume handle and asks its owner to start the shared sampler thread, which calls SampleActivity
 * to compare IOCTL_DISK_PERFORMANCE counts between passes. Dispose stops any worker and closes the
 * handle.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace MelsaRa.DeskInfo.Lib.Engine
{
    /// <summary>
    /// Live state of one logical drive. Properties raise <see cref="INotifyPropertyChanged"/> notifications
    /// as the drive is updated. Disposing the instance stops its activity monitor
    /// <see cref="BackgroundWorker"/> and releases the volume handle.
    /// </summary>
    public class DiskDriveInfo : ObservableObject, IDisposable
    {
        /// <summary>
        /// The provider that created this drive. It answers the removable-drive check, publishes
        /// ActivityChanged and starts the shared sampler thread.
        /// </summary>
        private readonly DriveProvider _owner;
        private readonly EngineOptions _options;

        /// <summary>
        /// Used only by RefreshSize with the drive root. The first two outputs become
        /// AvailableFreeSpace and TotalSize, and the total-free-bytes output is discarded.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetDiskFreeSpaceExW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetDiskFreeSpaceExW(
            string lpDirectoryName,
            out ulong lpFreeBytesAvailableToCaller,
            out ulong lpTotalNumberOfBytes,
            out ulong lpTotalNumberOfFreeBytes);

        /// <summary>
        /// Called by DriveProvider.Enumerate. For network drives, probedIsReady carries the timed
        /// readiness result so Init does not call DriveInfo.IsReady directly. A null value makes
        /// Init read it itself. A null owner throws before any state is set.
        /// </summary>
        internal DiskDriveInfo(DriveInfo driveInfo, DriveProvider owner, bool? probedIsReady = null)
        {
            _owner = owner ?? throw new ArgumentNullException(nameof(owner));
            _options = owner.Options;
            Init(driveInfo, probedIsReady);
        }

        private IEngineLogger Log => _options.Logger;

        public DriveType DriveType { get; private set; }

        /// <summary>
        /// The drive name with backslashes stripped, e.g. "C:\" becomes "C:". It is the identity
        /// key in IsSameDrive and is reused for the UNC lookup, the free-space call (with "\"
        /// appended) and the device path "\\.\C:".
        /// </summary>
        public string LogicalDiskVolume { get; private set; } = string.Empty;

        // -------------------------------------------------------------------------------------------
        // Volume label / format
        // -------------------------------------------------------------------------------------------

        private string? _VolumeLabel;
        /// <summary>
        /// Like the other notifying setters, it raises PropertyChanged only when the value actually
        /// differs, so repeated refreshes with the same label are silent.
        /// </summary>
        public string? VolumeLabel
        {
            get => _VolumeLabel;
            private set
            {
                if (value != _VolumeLabel) { _VolumeLabel = value; RaisePropertyChanged(nameof(VolumeLabel)); }
            }
        }

        private string? _DriveFormat;
        public string? DriveFormat
        {
            get => _DriveFormat;
            private set
            {
                if (value != _DriveFormat) { _DriveFormat = value; RaisePropertyChanged(nameof(DriveFormat)); }
            }
        }

        /// <summary>
        /// Set only in Init and never refreshed afterwards. When Enumerate sees readiness change,
        /// it discards this instance and builds a new one instead of updating it.
        /// </summary>
        public bool IsReady { get; private set; }

        // -------------------------------------------------------------------------------------------
        // Friendly UNC name
        // -------------------------------------------------------------------------------------------

        private string? NetworkShare;
        private string? NetworkPath;

        /// <summary>
        /// Resolved lazily on first read. For a non-network drive the lookup is skipped, so the
        /// value stays null.
        /// </summary>
        public string? NetworkShareName
        {
            get
            {
                EnsureUniversalNameInfo();
                return NetworkShare;
            }
        }

        public string? NetworkServerName
        {
            get
            {
                EnsureUniversalNameInfo();
                return NetworkPath;
            }
        }

        /// <summary>
        /// Once both fields hold values, whether from a successful lookup or from the empty strings
        /// written by the catch block, the query is not repeated. A lookup that returns a nonzero
        /// status leaves them null, so the next read tries again.
        /// </summary>
        private void EnsureUniversalNameInfo()
        {
            if (IsNetwork && (NetworkShare == null || NetworkPath == null))
            {
                GetUniversalNameInfo();
            }
        }

        /// <summary>
        /// Calls WNetGetUniversalName twice. The first call, with a struct-sized buffer, is used to
        /// obtain the required size through bufferSize. The second call fills an unmanaged buffer
        /// of that size, which is then marshalled into UNIVERSAL_NAME_INFO.
        /// </summary>
        private void GetUniversalNameInfo()
        {
            try
            {
                DriveNativeMethods.UNIVERSAL_NAME_INFO unvStruct = new DriveNativeMethods.UNIVERSAL_NAME_INFO();
                int bufferSize = Marshal.SizeOf(unvStruct);

                DriveNativeMethods.WNetGetUniversalName(
                    LogicalDiskVolume,
                    DriveNativeMethods.InfoLevel.UniversalName,
                    ref unvStruct,
                    ref bufferSize);

                IntPtr pBuff = Marshal.AllocHGlobal(bufferSize);

                try
                {
                    if (DriveNativeMethods.WNetGetUniversalName(
                            LogicalDiskVolume,
                            DriveNativeMethods.InfoLevel.UniversalName,
                            pBuff,
                            ref bufferSize) == 0)
                    {
                        DriveNativeMethods.UNIVERSAL_NAME_INFO unvInfo =
                            (DriveNativeMethods.UNIVERSAL_NAME_INFO)Marshal.PtrToStructure(
                                pBuff, typeof(DriveNativeMethods.UNIVERSAL_NAME_INFO))!;

                        string unvStr = unvInfo.lpUniversalName ?? string.Empty;

                        if (string.IsNullOrEmpty(unvStr))
                        {
                            NetworkShare = "";
                            NetworkPath = "";
                        }
                        else
                        {
                            // Splits at the last separator. For "\\server\share" (14 chars) the
                            // share is "share" (5 chars), and the path keeps the first 14 − (5 +
                            // 1) = 8 chars, giving "\\server".
                            NetworkShare = Path.GetFileName(unvStr);
                            NetworkPath = unvStr.Substring(0, unvStr.Length - (NetworkShare.Length + 1));
                        }
                    }
                }
                finally
                {
                    // The buffer is freed even if the second call fails or the marshalling throws.
                    Marshal.FreeHGlobal(pBuff);
                }
            }
            catch
            {
                NetworkShare = "";
                NetworkPath = "";
            }
        }

        // -------------------------------------------------------------------------------------------
        // Size / free space
        // -------------------------------------------------------------------------------------------

        private ulong _TotalSize;
        /// <summary>
        /// UsedSpace, PercentageOccupied and IsAvailable are computed from both size fields. Each
        /// size setter therefore raises the same full set of names whenever either value changes.
        /// </summary>
        public ulong TotalSize
        {
            get => _TotalSize;
            private set
            {
                if (value != _TotalSize)
                {
                    _TotalSize = value;
                    RaisePropertyChanged(nameof(AvailableFreeSpace));
                    RaisePropertyChanged(nameof(UsedSpace));
                    RaisePropertyChanged(nameof(TotalSize));
                    RaisePropertyChanged(nameof(PercentageOccupied));
                    RaisePropertyChanged(nameof(IsAvailable));
                }
            }
        }

        private ulong _AvailableFreeSpace;
        public ulong AvailableFreeSpace
        {
            get => _AvailableFreeSpace;
            private set
            {
                if (value != _AvailableFreeSpace)
                {
                    _AvailableFreeSpace = value;
                    RaisePropertyChanged(nameof(AvailableFreeSpace));
                    RaisePropertyChanged(nameof(UsedSpace));
                    RaisePropertyChanged(nameof(TotalSize));
                    RaisePropertyChanged(nameof(PercentageOccupied));
                    RaisePropertyChanged(nameof(IsAvailable));
                }
            }
        }

        /// <summary>
        /// Example: a total of 500 GB with 120 GB free gives 380 GB used.
        /// </summary>
        public ulong UsedSpace => TotalSize - AvailableFreeSpace;

        /// <summary>
        /// A drive Windows reports as Fixed but the owner classifies as USB counts as removable,
        /// not fixed. IsRemovable consults the owner's cache under its lock on every read.
        /// </summary>
        public bool IsFixed => DriveType == DriveType.Fixed && !IsRemovable;

        public bool IsNetwork => DriveType == DriveType.Network;

        public bool IsRemovable => _owner.IsRemovableDrive(this);

        /// <summary>
        /// Both values must be nonzero. A not-ready drive, whose sizes are reset to 0, reads as
        /// unavailable, and so does any drive reporting zero free bytes.
        /// </summary>
        public bool IsAvailable => AvailableFreeSpace != 0 && TotalSize != 0;

        /// <summary>
        /// Integer arithmetic truncates. A total of 1000 with 333 free gives (667 × 100) / 1000 =
        /// 66. The zero check avoids dividing by zero for not-ready drives.
        /// </summary>
        public ulong PercentageOccupied
        {
            get
            {
                if (TotalSize == 0)
                    return 0;

                return ((TotalSize - AvailableFreeSpace) * 100) / TotalSize;
            }
        }

        // -------------------------------------------------------------------------------------------
        // Activity
        // -------------------------------------------------------------------------------------------

        private bool? _ReadActivity;
        /// <summary>
        /// Returns null whenever measurement is disabled, regardless of the stored value. It also
        /// stays null until SampleActivity has a baseline. A change raises both PropertyChanged and
        /// the owner's ActivityChanged on the sampling thread.
        /// </summary>
        public bool? ReadActivity
        {
            get => _options.MeasureDriveActivity ? _ReadActivity : null;
            private set
            {
                if (value != _ReadActivity)
                {
                    _ReadActivity = value;
                    RaisePropertyChanged(nameof(ReadActivity));
                    _owner.RaiseActivityChanged();
                }
            }
        }

        private bool? _WriteActivity;
        public bool? WriteActivity
        {
            get => _options.MeasureDriveActivity ? _WriteActivity : null;
            private set
            {
                if (value != _WriteActivity)
                {
                    _WriteActivity = value;
                    RaisePropertyChanged(nameof(WriteActivity));
                    _owner.RaiseActivityChanged();
                }
            }
        }

        // -------------------------------------------------------------------------------------------
        // Network connections that do not respond
        //
        // A network share that has become unreachable blocks a direct DriveInfo.IsReady call for the
        // whole TCP timeout, which would stall the polling tasks. The enumeration probes network
        // drives with a timeout and skips them until NETWORK_REFRESH_MS has passed since the last
        // check (NETWORK_NOT_RESPONDING_REFRESH_MS for a drive that did not respond).
        // -------------------------------------------------------------------------------------------

        private const int NETWORK_REFRESH_MS = 60000;
        /// <summary>
        /// Applies in place of NETWORK_REFRESH_MS once MarkNetworkNotResponding has set
        /// IsNotResponding.
        /// </summary>
        private const int NETWORK_NOT_RESPONDING_REFRESH_MS = 300000;

        /// <summary>
        /// MinValue makes a refresh due immediately. Init overwrites it for network drives, so a
        /// newly created share waits a full interval before its next query.
        /// </summary>
        private DateTime _lastNetworkRefreshUtc = DateTime.MinValue;
        /// <summary>
        /// Holds a readiness probe that outlived its timeout. ProbeIsReady keeps it here instead of
        /// starting a second one.
        /// </summary>
        private Task<bool>? _readyProbe;

        private bool _isNotResponding;
        public bool IsNotResponding
        {
            get => _isNotResponding;
            private set
            {
                if (value != _isNotResponding)
                {
                    _isNotResponding = value;
                    RaisePropertyChanged(nameof(IsNotResponding));
                }
            }
        }

        /// <summary>
        /// <c>true</c> when a network drive is due for another <see cref="DriveInfo.IsReady"/> /
        /// size query: one minute for a responding share, five minutes for one that is not.
        /// </summary>
        internal bool IsNetworkRefreshDue =>
            (DateTime.UtcNow - _lastNetworkRefreshUtc).TotalMilliseconds
                >= (_isNotResponding ? NETWORK_NOT_RESPONDING_REFRESH_MS : NETWORK_REFRESH_MS);

        /// <summary>
        /// Restarts the interval clock and clears the not-responding flag, so the next refresh
        /// falls due 60 s later.
        /// </summary>
        internal void MarkNetworkRefreshed()
        {
            _lastNetworkRefreshUtc = DateTime.UtcNow;
            IsNotResponding = false;
        }

        /// <summary>
        /// Restarts the clock with the flag set, stretching the next due time to 300 s.
        /// </summary>
        internal void MarkNetworkNotResponding()
        {
            _lastNetworkRefreshUtc = DateTime.UtcNow;
            IsNotResponding = true;
        }

        /// <summary>
        /// Reads <see cref="DriveInfo.IsReady"/> with a bounded wait. A drive whose network
        /// connection does not respond leaves a slow read running in the background through
        /// <see cref="_readyProbe"/>; while that probe is still running, the method does not wait
        /// again and subsequent calls return immediately, so an enumeration is bounded by
        /// <c>timeoutMs</c> per unresponsive drive rather than growing with it.
        /// </summary>
        /// <returns>The readiness state, or <c>null</c> when the drive did not respond.</returns>
        internal bool? ProbeIsReady(DriveInfo driveInfo, int timeoutMs)
        {
            // If an earlier probe is still running, returns null without waiting. If it has
            // finished, its result is consumed once and the slot is cleared, so the following call
            // starts a fresh probe. The lambda catches all exceptions, so Result does not throw
            // here.
            Task<bool>? probe = _readyProbe;

            if (probe != null)
            {
                if (!probe.IsCompleted)
                    return null;

                _readyProbe = null;
                return probe.Result;
            }

            Task<bool> newProbe = Task.Run(() =>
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

            // On timeout the task keeps running. Storing it lets a later call pick up its result
            // instead of blocking again.
            if (newProbe.Wait(timeoutMs))
            {
                return newProbe.Result;
            }

            _readyProbe = newProbe;
            return null;
        }

        // -------------------------------------------------------------------------------------------
        // Performance counters via IOCTL_DISK_PERFORMANCE
        // -------------------------------------------------------------------------------------------

        private static class NativeDiskMethods
        {
            public const uint FILE_SHARE_READ = 0x00000001;
            public const uint FILE_SHARE_WRITE = 0x00000002;
            public const uint OPEN_EXISTING = 0x00000003;
            public const uint IOCTL_DISK_PERFORMANCE = 0x0007_0020;

            [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
            public static extern SafeFileHandle CreateFileW(
                string fileName,
                uint desiredAccess,
                uint shareMode,
                IntPtr securityAttributes,
                uint creationDisposition,
                uint flags,
                IntPtr templateFile);

            [DllImport("kernel32.dll", SetLastError = true)]
            public static extern bool DeviceIoControl(
                SafeFileHandle device,
                uint ioControlCode,
                IntPtr inBuffer,
                uint inBufferSize,
                out DISK_PERFORMANCE outBuffer,
                uint outBufferSize,
                out uint bytesReturned,
                IntPtr overlapped);

            /// <summary>
            /// Sequential layout matching the native DISK_PERFORMANCE record; the name is an inline
            /// 8-character field. SampleActivity reads only ReadCount and WriteCount.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            public struct DISK_PERFORMANCE
            {
                public long BytesRead;
                public long BytesWritten;
                public long ReadTime;
                public long WriteTime;
                public long IdleTime;
                public uint ReadCount;
                public uint WriteCount;
                public uint QueueDepth;
                public uint SplitCount;
                public long QueryTime;
                public uint StorageDeviceNumber;

                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8)]
                public string StorageManagerName;
            }
        }

        private BackgroundWorker? ActivityWorker;
        private const int WMI_QUERY_TIMEOUT_MS = 5000;

        /// <summary>
        /// Opened by InitDiskPerformanceCounters. The two counts below hold the previous sample,
        /// and the baseline flag stays false until the first successful sample has stored them.
        /// </summary>
        private SafeFileHandle? _volumeHandle;
        private uint _lastReadCount;
        private uint _lastWriteCount;
        private bool _activityBaselineValid;

        internal void Update(DriveInfo? driveInfo)
        {
            // For network drives, the cached IsReady is trusted, because Enumerate only calls
            // Update after its timed probe matched that value. Local drives are asked directly.
            // Failures inside the refresh are swallowed.
            bool driveReady = IsNetwork ? IsReady : (driveInfo != null && driveInfo.IsReady);

            if (driveInfo != null && driveReady)
            {
                try
                {
                    if (!IsNetwork)
                    {
                        RefreshStaticInfo(driveInfo);
                    }

                    RefreshSize();
                }
                catch
                {
                    // Best effort.
                }
            }
        }

        /// <summary>
        /// Refreshes the drive's static values — the volume label and format — from
        /// <paramref name="driveInfo"/>; a no-op for network drives. Without it a volume label
        /// changed while the drive is mounted would stay stale.
        /// </summary>
        internal void RefreshStaticInfo(DriveInfo? driveInfo)
        {
            // Network drives keep the label and format read at construction.
            if (driveInfo == null || IsNetwork)
            {
                return;
            }

            try
            {
                VolumeLabel = driveInfo.VolumeLabel;
                DriveFormat = driveInfo.DriveFormat;
            }
            catch
            {
                // Best effort.
            }
        }

        /// <summary>
        /// Refreshes <see cref="AvailableFreeSpace"/> and <see cref="TotalSize"/> for a ready drive
        /// via the native, size-only call. Those properties raise notifications only when the value
        /// really changed.
        /// </summary>
        /// <returns>
        /// <c>true</c> when the drive was ready and the native size-only call succeeded, <c>false</c>
        /// otherwise.
        /// </returns>
        internal bool RefreshSize()
        {
            // IsReady is the construction-time value, so an instance created not ready never
            // refreshes its sizes. It is replaced when readiness changes.
            if (!IsReady)
            {
                return false;
            }

            try
            {
                // "C:" plus "\" gives "C:\". A failed call returns false and keeps the previous
                // sizes.
                if (GetDiskFreeSpaceExW(LogicalDiskVolume + @"\",
                    out ulong available, out ulong total, out _))
                {
                    AvailableFreeSpace = available;
                    TotalSize = total;
                    return true;
                }
            }
            catch
            {
                // Best effort.
            }

            return false;
        }

        /// <summary>
        /// A null driveInfo yields an empty, not-ready instance with zero sizes.
        /// </summary>
        private void Init(DriveInfo? driveInfo, bool? probedIsReady)
        {
            if (driveInfo == null)
            {
                LogicalDiskVolume = string.Empty;
                DriveType = DriveType.Unknown;
                IsReady = false;
                VolumeLabel = string.Empty;
                AvailableFreeSpace = TotalSize = 0;
                return;
            }

            // Example: "D:\" becomes "D:".
            LogicalDiskVolume = driveInfo.Name.Replace("\\", string.Empty);
            DriveType = driveInfo.DriveType;

            // The drive enumeration has already checked readiness in a bounded way; a direct
            // IsReady call on an unresponsive network share would otherwise stall the polling task.
            IsReady = probedIsReady ?? driveInfo.IsReady;

            if (IsNetwork)
            {
                // Starts the network refresh clock at creation, so the first periodic refresh
                // comes one full interval later.
                _lastNetworkRefreshUtc = DateTime.UtcNow;
            }

            if (IsReady)
            {
                try
                {
                    VolumeLabel = driveInfo.VolumeLabel;
                    DriveFormat = driveInfo.DriveFormat;
                    // Initial values come from DriveInfo; later refreshes use GetDiskFreeSpaceExW.
                    AvailableFreeSpace = (ulong)driveInfo.AvailableFreeSpace;
                    TotalSize = (ulong)driveInfo.TotalSize;

                    // Activity monitoring is enabled by default and can be turned off in the options.
                    if (_options.MeasureDriveActivity && ActivityWorker == null)
                    {
                        // Only ready drives get counters, and only when measurement is enabled at
                        // construction time. A drive that becomes ready later gets them through
                        // its replacement instance.
                        InitDiskPerformanceCounters();
                    }
                }
                catch (Exception e)
                {
                    // Any failure reading the drive leaves it marked not ready with zero sizes,
                    // which also disables RefreshSize for this instance.
                    Log.Error("Error initializing drive data", e);
                    VolumeLabel = string.Empty;
                    AvailableFreeSpace = TotalSize = 0;
                    IsReady = false;
                }
            }
            else
            {
                VolumeLabel = string.Empty;
                AvailableFreeSpace = TotalSize = 0;
            }
        }

        /// <summary>
        /// Opens the volume device (e.g. "\\.\C:") with desired access 0, requesting no read or
        /// write rights, and shares read and write access. An invalid handle is released and the
        /// field nulled, so SampleActivity returns early for this drive.
        /// </summary>
        private void InitDiskPerformanceCounters()
        {
            try
            {
                _volumeHandle = NativeDiskMethods.CreateFileW(
                    @"\\.\" + LogicalDiskVolume,
                    0,
                    NativeDiskMethods.FILE_SHARE_READ | NativeDiskMethods.FILE_SHARE_WRITE,
                    IntPtr.Zero,
                    NativeDiskMethods.OPEN_EXISTING,
                    0,
                    IntPtr.Zero);

                if (_volumeHandle.IsInvalid)
                {
                    _volumeHandle.Dispose();
                    _volumeHandle = null;
                    return;
                }

                // Reached only with a valid handle. The owner starts its single sampler thread on
                // the first such call and ignores later ones.
                _owner.EnsureActivitySampler();
            }
            catch (Exception e)
            {
                Log.Error("Error creating performance counter for logical disk: " + LogicalDiskVolume, e);
            }
        }

        /// <summary>
        /// Called on each pass of the owner's sampler thread. Reading the field into a local keeps
        /// a concurrent Dispose, which nulls the field, from causing a null dereference mid-sample.
        /// </summary>
        internal void SampleActivity()
        {
            try
            {
                SafeFileHandle? handle = _volumeHandle;
                if (handle == null || handle.IsInvalid || handle.IsClosed)
                {
                    return;
                }

                if (!NativeDiskMethods.DeviceIoControl(
                    handle,
                    NativeDiskMethods.IOCTL_DISK_PERFORMANCE,
                    IntPtr.Zero,
                    0,
                    out NativeDiskMethods.DISK_PERFORMANCE perf,
                    (uint)Marshal.SizeOf<NativeDiskMethods.DISK_PERFORMANCE>(),
                    out _,
                    IntPtr.Zero))
                {
                    // A failed query leaves the baseline and the activity values unchanged.
                    return;
                }

                // Activity means the count moved since the previous sample. ReadCount going from
                // 1200 to 1203 gives true; an unchanged WriteCount gives false. Because the test
                // is inequality, a wrapped counter still registers as a change. The first sample
                // only records the baseline.
                if (_activityBaselineValid)
                {
                    ReadActivity = perf.ReadCount != _lastReadCount;
                    WriteActivity = perf.WriteCount != _lastWriteCount;
                }

                _lastReadCount = perf.ReadCount;
                _lastWriteCount = perf.WriteCount;
                _activityBaselineValid = true;
            }
            catch
            {
                // Counter read failed — treat as no activity change for this sample.
            }
        }

        /// <summary>
        /// Only requests cancellation. The DoWork loop notices it at its next check.
        /// </summary>
        private void StopActivityWorker()
        {
            try
            {
                BackgroundWorker? worker = ActivityWorker;
                if (worker != null && !worker.CancellationPending)
                {
                    worker.CancelAsync();
                }
            }
            catch (Exception e)
            {
                Log.Warn("Error stopping activity worker for drive: " + LogicalDiskVolume, e);
            }
        }

        /// <summary>
        /// Samples, then sleeps DiskActivitySampleIntervalMs. Cancellation is seen only after the
        /// sleep ends. The loop also ends if ActivityWorker is null, because the null-conditional
        /// yields null, which is not false.
        /// </summary>
        private void ActivityWorker_DoWork(object? sender, DoWorkEventArgs e)
        {
            try
            {
                while (ActivityWorker?.CancellationPending == false)
                {
                    try
                    {
                        SampleActivity();
                    }
                    catch
                    {
                        // SampleActivity catches its own failures.
                    }

                    Thread.Sleep(_options.DiskActivitySampleIntervalMs);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error in ActivityWorker_DoWork for drive: " + LogicalDiskVolume, ex);
            }
        }

        // -------------------------------------------------------------------------------------------
        // Equality helpers
        // -------------------------------------------------------------------------------------------

        internal bool IsSameDrive(DriveInfo otherDrive)
        {
            // Identity is the stripped name plus the drive type. A letter that reappears with a
            // different type counts as a new drive, so Enumerate disposes the old instance and
            // adds a new one.
            return otherDrive != null &&
                   LogicalDiskVolume == otherDrive.Name.Replace("\\", "") &&
                   DriveType == otherDrive.DriveType;
        }

        // -------------------------------------------------------------------------------------------
        // IDisposable
        // -------------------------------------------------------------------------------------------

        private bool _disposed;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The finalizer path (disposing false) touches no managed objects. SafeFileHandle has its
        /// own finalizer for the volume handle.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            if (disposing)
            {
                // Enumerate removes a drive from the list before disposing it, but the sampler
                // thread may still hold it in a snapshot. Once the handle is disposed and nulled,
                // SampleActivity's handle check makes that pass return early.
                StopActivityWorker();

                if (ActivityWorker != null)
                {
                    ActivityWorker.Dispose();
                    ActivityWorker = null;
                }

                if (_volumeHandle != null)
                {
                    _volumeHandle.Dispose();
                    _volumeHandle = null;
                }
            }

            // Set on both paths, so any later Dispose call returns immediately.
            _disposed = true;
        }

        ~DiskDriveInfo()
        {
            Dispose(false);
        }
    }
}
