using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace MelsaRa.DiskCommander.WinApp.UI.Controls
{
    /// <summary>
    /// Gives every window of the program the system's frame: rounded corners and the system backdrop
    /// where Windows offers them (not in Windows PE, which has no desktop window manager).
    /// </summary>
    internal static class SystemFrame
    {
        private const int DwmwaWindowCornerPreference = 33;
        private const int DwmwaSystemBackdropType = 38;
        private const int DwmwcpRound = 2;
        private const int DwmsbtMainWindow = 2;
        private static bool _enabled;

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        public static void Enable()
        {
            if (_enabled)
                return;
            _enabled = true;
            EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler((sender, _) =>
            {
                if (sender is Window window)
                    Apply(window);
            }));
        }

        private static void Apply(Window window)
        {
            IntPtr handle = new WindowInteropHelper(window).Handle;
            if (handle == IntPtr.Zero || !OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000))
                return;
            int corner = DwmwcpRound;
            DwmSetWindowAttribute(handle, DwmwaWindowCornerPreference, ref corner, sizeof(int));
            int backdrop = DwmsbtMainWindow;
            DwmSetWindowAttribute(handle, DwmwaSystemBackdropType, ref backdrop, sizeof(int));
        }
    }
}
