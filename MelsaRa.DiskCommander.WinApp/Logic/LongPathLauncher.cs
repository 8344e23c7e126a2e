/*
 * Opens files and tests directories whose full path can reach 260 characters by handing the shell
 * the \\?\ form of the path once its length is 260 or more. OpenFile first confirms the file
 * exists, then asks the shell which program is registered for the extension and picks one of three
 * launches: the "open" verb on the file, the file itself for executable extensions, or that
 * program with the quoted prefixed path as its argument. Every launch goes through Execute, and
 * each public method turns exceptions into false.
 */
namespace MelsaRa.DiskCommander.WinApp.Logic
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.InteropServices;

    using MelsaRa.DiskCommander.WinApp.Helpers;
    using MelsaRa.Shared.FileSystem.Abstraction.System;
    using MelsaRa.Shared.Lib.Base.FileEx;

    // WHY: Shell-Start fuer Datei-Pfade, die das Win32-Pfadlimit von 260
    // Zeichen ueberschreiten. Der `\\?\`-Praefix ist das API-eigene lange
    // Format: die Shell uebernimmt es, ohne dass ein Datei-Objekt aufgebaut
    // werden muss.
    internal static class LongPathLauncher
    {
        private static readonly HashSet<string> ExecutableExtensions =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".exe", ".com", ".bat", ".cmd" };

        internal static bool DirectoryExists(FileObject fileObject)
        {
            if (AbstractOperations.DirectoryExists(fileObject.AnchorObject))
            {
                return true;
            }

            // Der *Datei-Pfad* kann drueber liegen, auch wenn der geliehene
            // Anchor-Pfad innerhalb des Limits bleibt.
            var fullPath = fileObject.FullPath;
            // Full paths under 260 characters get no second test and report false;
            // WithLongPathPrefix would leave them unchanged anyway.
            if (string.IsNullOrEmpty(fullPath) || fullPath.Length < 260)
            {
                return false;
            }

            try
            {
                return Directory.Exists(LongPathLauncher.WithLongPathPrefix(fullPath));
            }
            catch
            {
                return false;
            }
        }

        internal static bool OpenFile(FileObject fileObject)
        {
            return OpenFile(fileObject.FullPath);
        }

        internal static bool OpenFile(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }

            try
            {
                if (!LongPathLauncher.FileExists(path))
                {
                    return false;
                }

                var longPath = LongPathLauncher.WithLongPathPrefix(path);
                // The lookup uses the unprefixed path because only its extension matters; for
                // .exe, .com, .bat and .cmd it returns path itself.
                var executable = LongPathLauncher.GetAssociatedExecutable(path);
                if (string.IsNullOrEmpty(executable))
                {
                    // Kein bekanntes Programm: die Shell entscheidet (oeffnet
                    // Explorer-Eintraege, .lnk/.url als Verknuepfung).
                    return LongPathLauncher.Execute("open", longPath, string.Empty);
                }

                // Equal only when GetAssociatedExecutable handed back the file path, i.e. an
                // executable extension; the empty verb lets the shell pick its default action.
                if (string.Equals(executable, path, StringComparison.OrdinalIgnoreCase))
                {
                    // Die Datei ist selbst ausfuehrbar (z.B. Exe):
                    // den langen Pfad direkt starten.
                    return LongPathLauncher.Execute(string.Empty, longPath, string.Empty);
                }

                // The prefixed path is wrapped in quotes so that spaces in it reach the program as
                // a single argument.
                return LongPathLauncher.Execute(string.Empty, executable, "\"" + longPath + "\"");
            }
            catch
            {
                return false;
            }
        }

        // Verb null: der Shellexecute-Standard.
        internal static bool OpenWithShell(string path)
        {
            try
            {
                // Unlike OpenFile, no program is looked up here; the shell gets the prefixed path
                // and a null verb and decides on its own.
                return !string.IsNullOrEmpty(path) && LongPathLauncher.FileExists(path)
                    ? LongPathLauncher.Execute(null, LongPathLauncher.WithLongPathPrefix(path), string.Empty)
                    : false;
            }
            catch
            {
                return false;
            }
        }

        private static bool FileExists(string path)
        {
            if (File.Exists(path))
            {
                return true;
            }

            return path.Length >= 260 && File.Exists(LongPathLauncher.WithLongPathPrefix(path));
        }

        // Das \\?\-Praefix deaktiviert die Pfadaufloesung (inkl. ..-Segmente),
        // daher GetFullPath vorab.
        private static string WithLongPathPrefix(string path)
        {
            // Short paths and paths already carrying the prefix come back unchanged, so the prefix
            // is never doubled. Example: a 300-character "C:\a\..\b\…" becomes "\\?\C:\b\…" after
            // GetFullPath.
            if (path.Length < 260 || path.StartsWith("\\\\?\\", StringComparison.Ordinal))
            {
                return path;
            }

            try
            {
                return "\\\\?\\" + Path.GetFullPath(path);
            }
            catch
            {
                // If GetFullPath throws, the raw path is returned and the caller carries on with
                // it unprefixed.
                return path;
            }
        }

        // Loest ueber die Windows-Shell auf, welches Programm eine Datei oeffnet.
        // Gibt null wenn der Dateityp kein Programm kennt (z.B. .txt ohne ein ausfuehrbares open-Verb).
        private static string GetAssociatedExecutable(string filePath)
        {
            try
            {
                var extension = Path.GetExtension(filePath);
                // A file without an extension has no association; null makes OpenFile fall back to
                // the "open" verb.
                if (string.IsNullOrEmpty(extension))
                {
                    return null;
                }

                // Eine ausfuehrbare Datei ist gleichzeitig ihr eigenes Programm.
                if (LongPathLauncher.ExecutableExtensions.Contains(extension))
                {
                    return filePath;
                }

                uint length = 0;
                // The first call passes no buffer and only reports the needed size in length; zero
                // means nothing is registered for the extension.
                NativeMethods.AssocQueryString(NativeMethods.AssocF.None, NativeMethods.AssocStr.Executable, extension, null, null, ref length);
                if (length == 0)
                {
                    return null;
                }

                var buffer = new System.Text.StringBuilder((int)length);
                // The second call fills a buffer sized from that length; any non-zero result
                // counts as failure and gives null.
                if (NativeMethods.AssocQueryString(NativeMethods.AssocF.None, NativeMethods.AssocStr.Executable, extension, null, buffer, ref length) != 0u)
                {
                    return null;
                }

                var executable = buffer.ToString();
                // Blank results and results containing '%' are not used as a program, which again
                // sends OpenFile to the "open" verb.
                return string.IsNullOrWhiteSpace(executable) || executable.Contains('%') ? null : executable;
            }
            catch
            {
                return null;
            }
        }

        private static bool Execute(string verb, string file, string parameters)
        {
            var info = new NativeMethods.SHELLEXECUTEINFO();
            // ShellExecuteEx expects cbSize to equal the structure size. With fMask 0 no process
            // handle is requested, so only the success flag comes back, and no owner window is
            // given.
            info.cbSize = Marshal.SizeOf(info);
            info.fMask = 0;
            info.hwnd = IntPtr.Zero;
            info.lpVerb = verb;
            info.lpFile = file;
            info.lpParameters = parameters;
            info.lpDirectory = string.Empty;
            info.nShow = 5; // SW_SHOW
            info.hInstApp = IntPtr.Zero;
            return NativeMethods.ShellExecuteEx(ref info);
        }
    }
}
