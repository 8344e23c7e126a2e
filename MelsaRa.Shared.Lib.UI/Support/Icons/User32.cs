using System.Runtime.InteropServices;

namespace MelsaRa.Shared.Lib.UI.Support.Icons;

/// <summary>The icon functions of user32.dll.</summary>
public static class User32
{
    /// <summary>Frees an icon handle that the shell handed out.</summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool DestroyIcon(IntPtr hIcon);
}
