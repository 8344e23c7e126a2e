/*
 * Turns Windows device arrival and removal messages into one delayed callback while the owning WPF
 * element is loaded. The constructor ties Start to Loaded and Stop to Unloaded. Start hooks the
 * message procedure of the element's top-level window, and Stop unhooks it and drops any pending
 * timer. The hook restarts one shared DispatcherTimer on every qualifying message, so a burst of
 * messages produces a single callback once they stop.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace MelsaRa.Shared.Lib.DiskControls.BackupDestination;

/// <summary>
/// Watches top-level window messages for device arrival/removal while a control is loaded.
/// </summary>
internal sealed class VolumeChangeWatcher
{
    private const int WM_DEVICECHANGE = 0x0219;
    private const int DBT_DEVICEARRIVAL = 0x8000;
    private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;

    /// <summary>
    /// Quiet period after the last device message; with messages at 0 ms and 500 ms, the callback
    /// runs at about 1700 ms.
    /// </summary>
    private static readonly TimeSpan SettleDelay = TimeSpan.FromMilliseconds(1200);

    private readonly FrameworkElement _owner;
    private readonly Action _onVolumesChanged;

    private HwndSource? _hookedSource;
    private DispatcherTimer? _settleTimer;

    public VolumeChangeWatcher(FrameworkElement owner, Action onVolumesChanged)
    {
        _owner = owner ?? throw new ArgumentNullException(nameof(owner));
        _onVolumesChanged = onVolumesChanged ?? throw new ArgumentNullException(nameof(onVolumesChanged));

        _owner.Loaded += (_, _) => Start();
        _owner.Unloaded += (_, _) => Stop();
    }

    private void Start()
    {
        // Prevents adding the hook twice if Loaded fires again without an Unloaded in between.
        if (_hookedSource is not null)
            return;

        var window = Window.GetWindow(_owner);
        // Without a window there is nothing to hook, and nothing retries until the next Loaded.
        if (window is null)
            return;

        _hookedSource = PresentationSource.FromVisual(window) as HwndSource;
        if (_hookedSource is null)
        {
            var handle = new WindowInteropHelper(window).Handle;
            if (handle == IntPtr.Zero)
                return;

            _hookedSource = HwndSource.FromHwnd(handle);
        }

        _hookedSource?.AddHook(WindowHook);
    }

    private void Stop()
    {
        _settleTimer?.Stop();
        _settleTimer = null;

        _hookedSource?.RemoveHook(WindowHook);
        _hookedSource = null;
    }

    private IntPtr WindowHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg != WM_DEVICECHANGE)
            return IntPtr.Zero;

        var type = wParam.ToInt32();
        if (type != DBT_DEVICEARRIVAL && type != DBT_DEVICEREMOVECOMPLETE)
            return IntPtr.Zero;

        // The timer is created lazily on the UI thread that runs the hook, so its Tick and the
        // callback run there too; each Tick stops the timer so it fires once per burst.
        if (_settleTimer is null)
        {
            _settleTimer = new DispatcherTimer { Interval = SettleDelay };
            _settleTimer.Tick += (_, _) =>
            {
                _settleTimer?.Stop();
                _onVolumesChanged();
            };
        }
        _settleTimer.Stop();
        _settleTimer.Start();

        return IntPtr.Zero;
    }
}
