namespace MelsaRa.DiskCommander.WinApp.Logic
{
    using System.Runtime.InteropServices;

    internal static partial class ShortcutFile
    {
        /// <summary>The shell's link object (CLSID_ShellLink).</summary>
        [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
        private class ShellLink
        {
        }
    }
}
