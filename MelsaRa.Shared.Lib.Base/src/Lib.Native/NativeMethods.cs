using System.Runtime.InteropServices;

// Native calls of the shared library namespace MelsaRa.Shared.Lib.Native, with only the members
// the programs call (013's MainWindow names it by its full name).
namespace MelsaRa.Shared.Lib.Native
{
    public static class NativeMethods
    {
        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool ChangeWindowMessageFilterEx(IntPtr hWnd, uint message, uint action, IntPtr pChangeFilterStruct);
    }
}
