/*
 * Creates Windows shortcut files for a set of targets in one folder. CreateAll derives a name from
 * each target, formats it through a resource string and looks for a free file name with a numbered
 * suffix, then calls Create, which fills a shell link COM object through IShellLinkW and saves it
 * via IPersistFile. An exception in Create ends CreateAll, while shortcuts already written stay in
 * place.
 */
namespace MelsaRa.DiskCommander.WinApp.Logic
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Text;

    using MelsaRa.DiskCommander.WinApp.Properties;

    // WHY: Legt Windows-Verknuepfungen (.lnk) zu den gezogenen Zielen an.
    // CLSID_ShellLink und das IShellLinkW-Layout sind so festgelegt, seit Win95.
    internal static partial class ShortcutFile
    {
        public static List<string> CreateAll(IEnumerable<string> targets, string folder)
        {
            var created = new List<string>();
            foreach (var target in targets)
            {
                // "C:\Data\Report.txt" gives "Report.txt"; for a root such as "D:\" the name is
                // empty, so the fallback trims separators and the colon and yields "D".
                var name = System.IO.Path.GetFileName(System.IO.Path.TrimEndingDirectorySeparator(target));
                if (name.Length == 0)
                {
                    name = target.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.VolumeSeparatorChar);
                }

                var stem = string.Format(CultureInfo.CurrentCulture, Resources.DragDrop_ShortcutName, name);
                var shortcutPath = System.IO.Path.Combine(folder, stem + ".lnk");
                // If "X.lnk" exists, "X (2).lnk", "X (3).lnk" and so on are tried up to suffix
                // 999; after that the last candidate is used as is.
                for (var suffix = 2; System.IO.File.Exists(shortcutPath) && suffix < 1000; suffix++)
                {
                    shortcutPath = System.IO.Path.Combine(folder, $"{stem} ({suffix}).lnk");
                }

                ShortcutFile.Create(target, shortcutPath);
                created.Add(shortcutPath);
            }

            return created;
        }

        public static void Create(string target, string shortcutPath)
        {
            // The cast queries the link object for the IShellLinkW interface; the object is
            // released in finally even if Save throws.
            var link = (IShellLinkW)new ShellLink();
            try
            {
                link.SetPath(target);

                var directory = System.IO.Path.GetDirectoryName(target);
                // A root target yields no parent directory, so no working directory is set.
                if (directory is not null && directory.Length > 0)
                {
                    link.SetWorkingDirectory(directory);
                }

                ((System.Runtime.InteropServices.ComTypes.IPersistFile)link).Save(shortcutPath, true);
            }
            finally
            {
                Marshal.FinalReleaseComObject(link);
            }
        }

        // Die Methoden stehen in der Reihenfolge der Vtable-Slots
        // (shobjidl_core.h); genutzt werden nur SetPath und SetWorkingDirectory.
        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("000214F9-0000-0000-C000-000000000046")]
        private interface IShellLinkW
        {
            /// <summary>
            /// The unused members are declared only to hold their places: removing or reordering
            /// any of them would shift SetPath and SetWorkingDirectory to another slot and call the
            /// wrong method.
            /// </summary>
            void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int maxPath, IntPtr findData, uint flags);
            void GetIDList(out IntPtr idList);
            void SetIDList(IntPtr idList);
            void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int maxName);
            void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
            void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder dir, int maxPath);
            void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
            void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder args, int maxPath);
            void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
            void GetHotkey(out short hotkey);
            void SetHotkey(short hotkey);
            void GetShowCmd(out int showCmd);
            void SetShowCmd(int showCmd);
            void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder iconPath, int maxPath, out int icon);
            void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string iconPath, int icon);
            void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string relativePath, uint reserved);
            void Resolve(IntPtr hwnd, uint flags);
            void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
        }
    }
}
