using System.Globalization;
using System.Runtime.InteropServices;

namespace MelsaRa.Shared.Lib.UI.Support;

/// <summary>
/// Saves and restores a window's position, size and state as a short text (the Win32
/// WINDOWPLACEMENT as a comma-separated list) for the user settings.
/// </summary>
public static class WindowPlacement
{
    private const int SW_SHOWNORMAL = 1;
    private const int SW_SHOWMINIMIZED = 2;

    [StructLayout(LayoutKind.Sequential)]
    internal struct POINT
    {
        public int X;
        public int Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct WINDOWPLACEMENT
    {
        public int length;
        public int flags;
        public int showCmd;
        public POINT minPosition;
        public POINT maxPosition;
        public RECT normalPosition;
    }

    /// <summary>The placement of the window as text; null when it cannot be read.</summary>
    public static string? GetPlacementList(IntPtr windowHandle)
    {
        var placement = new WINDOWPLACEMENT { length = Marshal.SizeOf<WINDOWPLACEMENT>() };
        return windowHandle != IntPtr.Zero && GetWindowPlacement(windowHandle, ref placement) ? Format(placement) : null;
    }

    /// <summary>
    /// Restores a placement saved by <see cref="GetPlacementList"/>. A window saved minimized comes
    /// back in its normal state unless <paramref name="minimizeWindow"/> is set. Text that is no
    /// placement is ignored.
    /// </summary>
    public static void SetPlacementList(IntPtr windowHandle, string placementList, bool minimizeWindow)
    {
        if (windowHandle == IntPtr.Zero || !TryParse(placementList, out WINDOWPLACEMENT placement))
        {
            return;
        }

        placement.length = Marshal.SizeOf<WINDOWPLACEMENT>();
        placement.flags = 0;
        if (placement.showCmd == SW_SHOWMINIMIZED && !minimizeWindow)
        {
            placement.showCmd = SW_SHOWNORMAL;
        }

        _ = SetWindowPlacement(windowHandle, ref placement);
    }

    internal static string Format(WINDOWPLACEMENT p)
    {
        int[] values =
        [
            p.flags, p.showCmd, p.minPosition.X, p.minPosition.Y, p.maxPosition.X, p.maxPosition.Y,
            p.normalPosition.Left, p.normalPosition.Top, p.normalPosition.Right, p.normalPosition.Bottom
        ];
        return string.Join(",", values.Select(v => v.ToString(CultureInfo.InvariantCulture)));
    }

    internal static bool TryParse(string? text, out WINDOWPLACEMENT placement)
    {
        placement = default;
        string[] parts = (text ?? string.Empty).Split(',');
        if (parts.Length != 10)
        {
            return false;
        }

        var values = new int[10];
        for (int i = 0; i < 10; i++)
        {
            if (!int.TryParse(parts[i].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out values[i]))
            {
                return false;
            }
        }

        // An empty or inverted rectangle would put the window out of reach.
        if (values[8] <= values[6] || values[9] <= values[7])
        {
            return false;
        }

        placement.flags = values[0];
        placement.showCmd = values[1];
        placement.minPosition = new POINT { X = values[2], Y = values[3] };
        placement.maxPosition = new POINT { X = values[4], Y = values[5] };
        placement.normalPosition = new RECT { Left = values[6], Top = values[7], Right = values[8], Bottom = values[9] };
        return true;
    }

    [DllImport("user32.dll")]
    private static extern bool GetWindowPlacement(IntPtr hWnd, ref WINDOWPLACEMENT lpwndpl);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPlacement(IntPtr hWnd, ref WINDOWPLACEMENT lpwndpl);
}
