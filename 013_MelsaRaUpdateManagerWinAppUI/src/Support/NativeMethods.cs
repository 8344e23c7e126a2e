using System.Runtime.InteropServices;

// The window message filter call that MainWindow names by its full name; the shared native
// library of that name is not part of this build, so the one call it needs stands here.
namespace MelsaRa.Shared.Lib.Native
{
    internal static class NativeMethods
    {
        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool ChangeWindowMessageFilterEx(IntPtr hWnd, uint message, uint action, IntPtr pChangeFilterStruct);
    }
}
