/*
 * Mounts an offline hive file under a private HKLM key and carries out IHiveFileEditor's value and
 * key operations on that mount, turning each caller's relative key path into "mount\path". Open
 * raises the backup and restore privileges, unloads mounts left by processes that are no longer
 * alive, then loads the file under a name built from the pid and a counter. Each operation opens a
 * native handle, acts, and closes it in a finally block. The _loaded flag is shared by Commit and
 * Dispose: Commit unloads and throws on failure, while Dispose unloads quietly and ignores the
 * result. Check turns every nonzero Win32 code into one of two managed exceptions.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace MelsaRa.ValnoLio.Offline
{
    /// <summary>
    /// Editing a registry hive that is NOT running: load it under a private HKLM key, change it
    /// with the Win32 registry calls, and write it back by unloading it.
    /// </summary>
    /// <remarks>
    /// A hive is written back to disc at UNLOAD, so every writer commits, and a commit that
    /// cannot happen is a thrown exception, never a silent one.
    ///
    /// Defenses: unloads mounts that belonged to a crashed run of this tool; privileges are
    /// enabled before anything mounts (backup AND restore); the mount name carries the pid so
    /// two runs cannot collide; a failing registry call is an IOException or an
    /// UnauthorizedAccessException instead of a raw Win32 error.
    /// </remarks>
    public sealed class LoadedHive : IHiveFileEditor
    {
        /// <summary>
        /// UnloadStaleMounts finds mounts by this prefix and expects exactly "pid_counter" after
        /// it, so the name built in Open and the parsing there must change together.
        /// </summary>
        public const string MountPrefix = "OOBC_Offline_";

        /// <summary>
        /// The predefined HKEY_LOCAL_MACHINE handle; the unchecked int cast sign-extends on 64-bit,
        /// giving the same value the Windows headers define.
        /// </summary>
        private static readonly IntPtr HkeyLocalMachine = new IntPtr(unchecked((int)0x80000002));

        /// <summary>
        /// Win32 error codes; the Reg* functions return these directly, while ErrorNotAllAssigned
        /// is read from the last error after AdjustTokenPrivileges.
        /// </summary>
        private const int ErrorSuccess = 0;
        private const int ErrorFileNotFound = 2;
        private const int ErrorAccessDenied = 5;
        private const int ErrorMoreData = 234;
        private const int ErrorNoMoreItems = 259;
        private const int ErrorNotAllAssigned = 1300;

        /// <summary>
        /// Access rights passed as desired access to RegOpenKeyEx and RegCreateKeyEx.
        /// </summary>
        private const uint KeyQueryValue = 0x0001;
        private const uint KeySetValue = 0x0002;
        private const uint KeyCreateSubKey = 0x0004;
        private const uint KeyEnumerateSubKeys = 0x0008;

        /// <summary>REG_OPTION_BACKUP_RESTORE: the call opens with the backup and restore privileges
        /// instead of the key's ACL.</summary>
        private const uint RegOptionBackupRestore = 0x00000004;

        /// <summary>
        /// The disposition RegCreateKeyEx reports when it had to create the key; OpenKey uses it to
        /// undo a creation it did not intend.
        /// </summary>
        private const uint RegCreatedNewKey = 0x00000001;

        /// <summary>
        /// Shared by all instances and raised with Interlocked, so two Opens in one process never
        /// get the same mount name.
        /// </summary>
        private static int _counter;

        /// <summary>
        /// Mirrors TOKEN_PRIVILEGES with a single LUID_AND_ATTRIBUTES entry; Pack = 4 keeps the
        /// 8-byte Luid at offset 4, where the native layout has it, instead of padding it to offset
        /// 8.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct TokenPrivileges
        {
            public uint Count;
            public long Luid;
            public uint Attributes;
        }

        /// <summary>
        /// These registry functions return their error code rather than setting the last error, so
        /// their results go straight to Check.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegLoadKey(IntPtr key, string subKey, string file);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegUnLoadKey(IntPtr key, string subKey);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegOpenKeyEx(IntPtr key, string subKey, uint options, uint desired, out IntPtr result);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegCreateKeyEx(IntPtr key, string subKey, uint reserved, string className, uint options, uint desired, IntPtr securityAttributes, out IntPtr result, out uint disposition);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegDeleteKey(IntPtr key, string subKey);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegDeleteTree(IntPtr key, string subKey);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegEnumKeyEx(IntPtr key, uint index, [Out] char[] name, ref uint nameSize, IntPtr reserved, [Out] char[] className, IntPtr classSize, IntPtr lastWriteTime);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegQueryValueEx(IntPtr key, string valueName, IntPtr reserved, out uint type, byte[] data, ref uint dataSize);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegSetValueEx(IntPtr key, string valueName, uint reserved, uint type, byte[] data, uint dataSize);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegDeleteValue(IntPtr key, string valueName);

        [DllImport("advapi32.dll")]
        private static extern int RegCloseKey(IntPtr key);

        /// <summary>
        /// SetLastError lets Win32Exception() and Marshal.GetLastWin32Error read the failure reason
        /// of these token calls.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr process, uint desired, out IntPtr token);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LookupPrivilegeValue(string system, string name, out long luid);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool AdjustTokenPrivileges(IntPtr token, bool disableAll, ref TokenPrivileges newState, uint bufferLength, IntPtr previousState, IntPtr returnLength);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// True from construction until a successful unload; it makes Commit and Dispose unload
        /// this mount only once between them.
        /// </summary>
        private readonly string _mount;
        private bool _loaded;

        private LoadedHive(string mount)
        {
            _mount = mount;
            _loaded = true;
        }

        /// <summary>The HKLM-relative key the hive is mounted under.</summary>
        public string MountKey => _mount;

        /// <summary>
        /// Privileges are raised before the stale-mount sweep and the load, since both unloading
        /// and loading are done under them. Example name: pid 4120, first Open in the process gives
        /// OOBC_Offline_4120_1.
        /// </summary>
        public static IHiveFileEditor Open(string file)
        {
            EnablePrivileges();
            UnloadStaleMounts();
            string mount = $"{MountPrefix}{Environment.ProcessId}_{Interlocked.Increment(ref _counter)}";
            // A failed load throws here, so no instance exists and there is nothing to unload.
            Check(RegLoadKey(HkeyLocalMachine, mount, file), nameof(RegLoadKey), file);
            return new LoadedHive(mount);
        }

        /// <summary>
        /// Unloads mounted copies left behind by a crashed or killed run of this tool, and
        /// reports how many it removed. Mounts are named by pid, and only a LIVE run may keep
        /// one loaded.
        /// </summary>
        public static int UnloadStaleMounts()
        {
            int unloaded = 0;
            string[] names;
            try
            {
                // Loaded hives show up as ordinary subkeys of HKLM, which is how leftover mounts
                // are found.
                names = Microsoft.Win32.Registry.LocalMachine.GetSubKeyNames();
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Security.SecurityException)
            {
                // Never fatal: stale mounts are simply left in place.
                return 0;
            }

            foreach (string name in names.Where(n => n.StartsWith(MountPrefix, StringComparison.OrdinalIgnoreCase)))
            {
                // Example: "OOBC_Offline_4120_3" splits into "4120" and "3". Names with more
                // underscores, a non-numeric pid, this process's own pid, or a live owner are
                // skipped, and an unload that fails is simply not counted.
                string[] parts = name.Substring(MountPrefix.Length).Split('_');
                if (parts.Length == 2 && int.TryParse(parts[0], out int pid) && pid != Environment.ProcessId && !IsRunning(pid)
                    && RegUnLoadKey(HkeyLocalMachine, name) == ErrorSuccess)
                {
                    unloaded++;
                }
            }

            return unloaded;
        }

        public (uint Type, byte[] Data)? GetValue(string keyPath, string name)
        {
            IntPtr key = OpenKey(keyPath, KeyQueryValue);
            if (key == IntPtr.Zero)
            {
                return null;
            }

            try
            {
                // First call passes no buffer to learn the size; success or ErrorMoreData both
                // leave the size set, and a missing value returns null just as a missing key does.
                uint size = 0;
                int rc = RegQueryValueEx(key, name, IntPtr.Zero, out uint type, null, ref size);
                if (rc == ErrorFileNotFound)
                {
                    return null;
                }

                if (rc != ErrorSuccess && rc != ErrorMoreData)
                {
                    Check(rc, nameof(RegQueryValueEx), keyPath + "\\" + name);
                }

                byte[] data = new byte[(int)size];
                Check(RegQueryValueEx(key, name, IntPtr.Zero, out type, data, ref size), nameof(RegQueryValueEx), keyPath + "\\" + name);

                // The second call writes back the byte count it really returned, so the array is
                // trimmed to it; a zero-length value yields an empty array.
                return (type, data[..(int)size]);
            }
            finally
            {
                RegCloseKey(key);
            }
        }

        public void SetValue(string keyPath, string name, uint type, byte[] data)
        {
            // The key must already exist (CreateKey makes it); data must not be null, since its
            // Length is read.
            IntPtr key = OpenKey(keyPath, KeySetValue);
            if (key == IntPtr.Zero)
            {
                throw new IOException($"The key {keyPath} does not exist in the loaded hive.");
            }

            try
            {
                Check(RegSetValueEx(key, name, 0, type, data, (uint)data.Length), nameof(RegSetValueEx), keyPath + "\\" + name);
            }
            finally
            {
                RegCloseKey(key);
            }
        }

        public void DeleteValue(string keyPath, string name)
        {
            IntPtr key = OpenKey(keyPath, KeySetValue);
            if (key == IntPtr.Zero)
            {
                throw new IOException($"The key {keyPath} does not exist in the loaded hive.");
            }

            try
            {
                // Unlike GetValue, a missing value is not tolerated: ErrorFileNotFound reaches
                // Check and becomes an IOException.
                Check(RegDeleteValue(key, name), nameof(RegDeleteValue), keyPath + "\\" + name);
            }
            finally
            {
                RegCloseKey(key);
            }
        }

        /// <summary>
        /// Any open failure, access denied included, yields false here; there is no backup/restore
        /// retry as in OpenKey.
        /// </summary>
        public bool KeyExists(string keyPath)
        {
            string full = _mount + "\\" + keyPath;
            if (RegOpenKeyEx(HkeyLocalMachine, full, 0, KeyQueryValue, out IntPtr key) == ErrorSuccess)
            {
                RegCloseKey(key);
                return true;
            }

            return false;
        }

        public void CreateKey(string keyPath)
        {
            string full = _mount + "\\" + keyPath;
            // RegCreateKeyEx also creates missing parent keys and succeeds on an existing key; the
            // handle is only needed for the call and is closed at once.
            Check(RegCreateKeyEx(HkeyLocalMachine, full, 0, null, 0, KeyQueryValue | KeySetValue | KeyCreateSubKey, IntPtr.Zero, out IntPtr key, out uint _), nameof(RegCreateKeyEx), full);
            RegCloseKey(key);
        }

        public void DeleteKey(string keyPath)
        {
            string full = _mount + "\\" + keyPath;
            // RegDeleteKey removes only a key without subkeys; a missing key returns quietly, any
            // other failure throws.
            int rc = RegDeleteKey(HkeyLocalMachine, full);
            if (rc == ErrorFileNotFound)
            {
                return;
            }

            Check(rc, nameof(RegDeleteKey), full);
        }

        public void DeleteKeyTree(string keyPath)
        {
            string full = _mount + "\\" + keyPath;
            // Given a subkey path, RegDeleteTree removes that key together with all its values and
            // descendants; a missing key is not an error.
            int rc = RegDeleteTree(HkeyLocalMachine, full);
            if (rc == ErrorFileNotFound)
            {
                return;
            }

            Check(rc, nameof(RegDeleteTree), full);
        }

        public IReadOnlyList<string> SubKeyNames(string keyPath)
        {
            string full = _mount + "\\" + keyPath;
            // Only a missing key gives an empty list; access denied or any other failure throws.
            int rc = RegOpenKeyEx(HkeyLocalMachine, full, 0, KeyEnumerateSubKeys, out IntPtr key);
            if (rc == ErrorFileNotFound)
            {
                return Array.Empty<string>();
            }

            Check(rc, nameof(RegOpenKeyEx), full);

            List<string> names = new();
            try
            {
                // 256 chars fits the registry's 255-character key-name limit plus terminator. On
                // ErrorMoreData the buffer grows once, e.g. 256 to 1024, and the same index is
                // retried.
                char[] buffer = new char[256];
                uint index = 0;
                while (true)
                {
                    // The length is in and out in characters and must be reset before each call;
                    // on success it excludes the terminator.
                    uint length = (uint)buffer.Length;
                    int result = RegEnumKeyEx(key, index, buffer, ref length, IntPtr.Zero, null, IntPtr.Zero, IntPtr.Zero);
                    if (result == ErrorNoMoreItems)
                    {
                        break;
                    }

                    if (result == ErrorMoreData)
                    {
                        buffer = new char[Math.Max(buffer.Length * 2, 1024)];
                        length = (uint)buffer.Length;
                        result = RegEnumKeyEx(key, index, buffer, ref length, IntPtr.Zero, null, IntPtr.Zero, IntPtr.Zero);
                    }

                    Check(result, nameof(RegEnumKeyEx), full);
                    names.Add(new string(buffer, 0, (int)length));
                    index++;
                }
            }
            finally
            {
                RegCloseKey(key);
            }

            return names;
        }

        public void Commit()
        {
            if (!_loaded)
            {
                return;
            }

            // If the unload fails, Check throws and _loaded stays true, so the later Dispose tries
            // once more and ignores the outcome.
            Check(RegUnLoadKey(HkeyLocalMachine, _mount), nameof(RegUnLoadKey), _mount);
            _loaded = false;
        }

        public void Dispose()
        {
            if (_loaded)
            {
                // The result is ignored: Dispose runs in a using block and must not throw over an
                // earlier exception.
                RegUnLoadKey(HkeyLocalMachine, _mount);
                _loaded = false;
            }
        }

        /// <summary>
        /// Returns an open handle the caller must close, or IntPtr.Zero for a missing key; other
        /// errors throw, except access denied, which takes the retry below.
        /// </summary>
        private IntPtr OpenKey(string keyPath, uint access)
        {
            string full = _mount + "\\" + keyPath;
            int rc = RegOpenKeyEx(HkeyLocalMachine, full, 0, access, out IntPtr key);
            if (rc == ErrorSuccess)
            {
                return key;
            }

            if (rc == ErrorFileNotFound)
            {
                return IntPtr.Zero;
            }

            if (rc != ErrorAccessDenied)
            {
                Check(rc, nameof(RegOpenKeyEx), full);
            }

            // The hive's ACLs deny the caller: open with backup/restore semantics instead, which
            // the privileges raised at Open allow.
            Check(RegCreateKeyEx(HkeyLocalMachine, full, 0, null, RegOptionBackupRestore, 0, IntPtr.Zero, out key, out uint disposition), nameof(RegCreateKeyEx), full);
            // Opening through RegCreateKeyEx can create the key; when it did, the new key is
            // closed and deleted so the hive stays unchanged and the key reads as absent.
            if (disposition == RegCreatedNewKey)
            {
                // The key did not exist before: remove it again.
                RegCloseKey(key);
                RegDeleteKey(HkeyLocalMachine, full);
                return IntPtr.Zero;
            }

            return key;
        }

        /// <summary>
        /// Whether the pid is a process that could own our mounts right now. PID reuse can only
        /// keep a dead run's mount looking alive -- the safe side.
        /// </summary>
        private static bool IsRunning(int pid)
        {
            // GetProcessById throws ArgumentException when no such process exists; both caught
            // exceptions count as not running, which lets the sweep unload that mount.
            try
            {
                using Process process = Process.GetProcessById(pid);
                return !process.HasExited;
            }
            catch (ArgumentException)
            {
                return false;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        private static void EnablePrivileges()
        {
            const uint tokenAdjustPrivileges = 0x00000020;
            const uint tokenQuery = 0x00000008;
            const uint enabled = 0x00000002;

            // The token is opened only to query and adjust privileges; each privilege is then
            // looked up and enabled on its own.
            if (!OpenProcessToken(Process.GetCurrentProcess().Handle, tokenQuery | tokenAdjustPrivileges, out IntPtr token))
            {
                throw new UnauthorizedAccessException("The process token cannot be opened (" + new Win32Exception().Message + ").");
            }

            try
            {
                foreach (string privilege in new[] { "SeBackupPrivilege", "SeRestorePrivilege" })
                {
                    if (!LookupPrivilegeValue(null, privilege, out long luid))
                    {
                        throw new UnauthorizedAccessException($"{privilege} is unknown (" + new Win32Exception().Message + ").");
                    }

                    // One entry per call; no previous state is asked for, so nothing disables the
                    // privileges afterwards and they stay on for the process.
                    TokenPrivileges state = new()
                    {
                        Count = 1,
                        Luid = luid,
                        Attributes = enabled
                    };

                    bool adjusted = AdjustTokenPrivileges(token, false, ref state, 0, IntPtr.Zero, IntPtr.Zero);
                    // AdjustTokenPrivileges can return true without granting anything, so the last
                    // error must also be checked for ErrorNotAllAssigned.
                    int error = Marshal.GetLastWin32Error();
                    if (!adjusted || error == ErrorNotAllAssigned)
                    {
                        throw new UnauthorizedAccessException($"Changing a hive needs {privilege}, which administrators have (in the ValnoLio medium the tools run as SYSTEM).");
                    }
                }
            }
            finally
            {
                // Runs even when a privilege throws, so the token handle is always closed.
                CloseHandle(token);
            }
        }

        /// <summary>
        /// Access denied becomes UnauthorizedAccessException and every other code an IOException;
        /// these are the two types HiveWriter.Write catches and turns into a failed result.
        /// </summary>
        private static void Check(int rc, string function, string what)
        {
            if (rc == ErrorSuccess)
            {
                return;
            }

            string message = $"{function} failed for '{what}' (Windows error {rc}: {new Win32Exception(rc).Message}).";
            throw rc == ErrorAccessDenied
                ? new UnauthorizedAccessException(message)
                : new IOException(message);
        }
    }
}
