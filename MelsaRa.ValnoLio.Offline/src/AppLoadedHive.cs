/*
 * Edits a registry hive file through a root handle that RegLoadAppKey returns when the file is
 * opened. Each read or write opens the needed subkey relative to that root with narrow access
 * rights, makes one Win32 call and closes the subkey handle in a finally block. Check turns any
 * nonzero return code into an exception: UnauthorizedAccessException for access denied,
 * IOException otherwise. A missing key or value gives null, false, an empty list or a silent
 * return, except in SetValue and DeleteValue. Callers use Open, then any operations, then Commit
 * to flush or Dispose to discard the handle; after either one, any operation that needs the root
 * throws ObjectDisposedException.
 */
using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace MelsaRa.ValnoLio.Offline;

/// <summary>The demo mode's hive access: every value read from, and written to, a hive that Windows itself loaded
/// with <c>RegLoadAppKey</c>.</summary>
/// <remarks>
/// <para>A hive loaded with <c>RegLoadAppKey</c> may be written to by the code that loaded it, without administrator
/// rights.</para>
/// <para><see cref="Commit"/> flushes the hive to its file and closes it; <see cref="Dispose"/> only closes it.</para>
/// </remarks>
public sealed class AppLoadedHive : IHiveFileEditor, IDisposable
{
    /// <summary>
    /// Standard Win32 return codes that the methods below test for by value.
    /// </summary>
    private const int ErrorSuccess = 0;
    private const int ErrorFileNotFound = 2;
    private const int ErrorAccessDenied = 5;
    private const int ErrorMoreData = 234;
    private const int ErrorNoMoreItems = 259;

    /// <summary>
    /// Standard registry access-right bits; the methods request only the bits each call needs.
    /// </summary>
    private const uint KeyQueryValue = 0x0001;
    private const uint KeySetValue = 0x0002;
    private const uint KeyCreateSubKey = 0x0004;
    private const uint KeyEnumerateSubKeys = 0x0008;
    private const uint KeyAllAccess = 0x000F_003F;

    /// <summary>
    /// The loaded hive's root handle; zero means Commit or Dispose has already closed it.
    /// </summary>
    private nint _root;

    /// <summary>Loads <paramref name="file"/> in its own right, writeable - fails (access denied) when the file does
    /// not allow changes without administrator rights.</summary>
    public static IHiveFileEditor Open(string file)
    {
        int rc = RegLoadAppKey(file, out nint key, KeyAllAccess, 0, 0);
        // Access denied is checked before Check so that this case gets a message explaining that
        // the file is not a demo hive.
        if (rc == ErrorAccessDenied)
        {
            throw new UnauthorizedAccessException(
                "'" + file + "' does not allow changes without administrator rights - it is not a demo hive (Windows error 5).");
        }

        Check(rc, nameof(RegLoadAppKey), file);
        return new AppLoadedHive(key);
    }

    private AppLoadedHive(nint root) => _root = root;

    /// <summary>
    /// Every operation except Commit and Dispose reaches the handle through here, so using the
    /// object after it is closed throws instead of passing a zero handle to Windows.
    /// </summary>
    private nint Root
    {
        get
        {
            if (_root == nint.Zero)
            {
                throw new ObjectDisposedException(nameof(AppLoadedHive));
            }

            return _root;
        }
    }

    /// <summary>
    /// Returns zero when the key is absent; any nonzero handle it returns must be closed by the
    /// caller.
    /// </summary>
    private nint OpenKey(string keyPath, uint access)
    {
        int rc = RegOpenKeyEx(Root, keyPath, 0, access, out nint result);
        if (rc == ErrorFileNotFound)
        {
            return nint.Zero;
        }

        Check(rc, nameof(RegOpenKeyEx), keyPath);
        return result;
    }

    /// <summary>
    /// The message combines the function, the target and Windows' own text for the code, for
    /// example "RegDeleteKey failed for 'A\B' (Windows error 5: ...)".
    /// </summary>
    private static void Check(int rc, string function, string what)
    {
        if (rc == ErrorSuccess)
        {
            return;
        }

        string text = $"{function} failed for '{what}' (Windows error {rc}: {new System.ComponentModel.Win32Exception(rc).Message}).";
        Exception exception = rc switch
        {
            ErrorAccessDenied => new UnauthorizedAccessException(text),
            _ => new IOException(text),
        };
        throw exception;
    }

    #region IHiveFileEditor

    public (uint Type, byte[] Data)? GetValue(string keyPath, string name)
    {
        nint key = OpenKey(keyPath, KeyQueryValue);
        if (key == nint.Zero)
        {
            return null;
        }

        try
        {
            uint size = 0;
            // The first call passes no buffer and only learns the value's type and byte size.
            int rc = RegQueryValueEx(key, name, nint.Zero, out uint type, null, ref size);
            if (rc == ErrorFileNotFound)
            {
                return null;
            }

            // Windows may report the size with either success or more-data, so both are accepted
            // at this point.
            if (rc is not ErrorSuccess and not ErrorMoreData)
            {
                Check(rc, nameof(RegQueryValueEx), keyPath + "\\" + name);
            }

            // For a 12-byte value, size is 12, and the second call fills this 12-byte buffer.
            byte[] data = new byte[(int)size];
            Check(RegQueryValueEx(key, name, nint.Zero, out type, data, ref size), nameof(RegQueryValueEx), keyPath + "\\" + name);
            // The slice trims the array to the size the second call reports, in case it is smaller
            // than the first call's size.
            return (type, data[..(int)size]);
        }
        finally
        {
            RegCloseKey(key);
        }
    }

    public void SetValue(string keyPath, string name, uint type, byte[] data)
    {
        // The key is not created here, so a missing key throws instead of returning null as
        // GetValue does.
        nint key = OpenKey(keyPath, KeySetValue);
        if (key == nint.Zero)
        {
            throw new IOException("The key " + keyPath + " does not exist in the loaded hive.");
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
        nint key = OpenKey(keyPath, KeySetValue);
        if (key == nint.Zero)
        {
            throw new IOException("The key " + keyPath + " does not exist in the loaded hive.");
        }

        try
        {
            // A missing value is not filtered out, so Check raises an IOException for error 2.
            Check(RegDeleteValue(key, name), nameof(RegDeleteValue), keyPath + "\\" + name);
        }
        finally
        {
            RegCloseKey(key);
        }
    }

    /// <summary>
    /// Opens the key only to test whether it exists; the handle is closed right away.
    /// </summary>
    public bool KeyExists(string keyPath)
    {
        nint key = OpenKey(keyPath, KeyQueryValue);
        if (key == nint.Zero)
        {
            return false;
        }

        RegCloseKey(key);
        return true;
    }

    public void CreateKey(string keyPath)
    {
        // RegCreateKeyEx opens the key if it exists and creates any missing keys along the path;
        // the handle is only needed for the call itself, so it is closed at once.
        Check(RegCreateKeyEx(Root, keyPath, 0, null, 0, KeyQueryValue | KeySetValue | KeyCreateSubKey, nint.Zero, out nint result, out _),
            nameof(RegCreateKeyEx), keyPath);
        RegCloseKey(result);
    }

    public void DeleteKey(string keyPath)
    {
        // RegDeleteKey removes only a key with no subkeys; an absent key counts as already
        // deleted.
        int rc = RegDeleteKey(Root, keyPath);
        if (rc == ErrorFileNotFound)
        {
            return;
        }

        Check(rc, nameof(RegDeleteKey), keyPath);
    }

    public void DeleteKeyTree(string keyPath)
    {
        // Unlike DeleteKey, this also removes all subkeys and values below the path; an absent key
        // again returns quietly.
        int rc = RegDeleteTree(Root, keyPath);
        if (rc == ErrorFileNotFound)
        {
            return;
        }

        Check(rc, nameof(RegDeleteTree), keyPath);
    }

    public IReadOnlyList<string> SubKeyNames(string keyPath)
    {
        nint key = OpenKey(keyPath, KeyEnumerateSubKeys);
        if (key == nint.Zero)
        {
            return [];
        }

        List<string> names = [];
        try
        {
            // Starts at 256 characters; a larger buffer is kept for the indices that follow.
            char[] buffer = new char[256];
            for (uint index = 0; ; index++)
            {
                uint length = (uint)buffer.Length;
                int rc = RegEnumKeyEx(key, index, buffer, ref length, nint.Zero, null, nint.Zero, nint.Zero);
                if (rc == ErrorNoMoreItems)
                {
                    break;
                }

                if (rc == ErrorMoreData)
                {
                    // Grows 256 to 1024, then doubles, for example 1024 to 2048; the key at that
                    // index is retried only once.
                    buffer = new char[Math.Max(buffer.Length * 2, 1024)];
                    length = (uint)buffer.Length;
                    rc = RegEnumKeyEx(key, index, buffer, ref length, nint.Zero, null, nint.Zero, nint.Zero);
                }

                Check(rc, nameof(RegEnumKeyEx), keyPath);
                // On success, length holds the characters written without the terminating null, so
                // that is how much of the buffer is copied.
                names.Add(new string(buffer, 0, (int)length));
            }
        }
        finally
        {
            RegCloseKey(key);
        }

        return names;
    }

    /// <summary>Flushes the hive to its file and closes it.</summary>
    public void Commit()
    {
        // Calling Commit again after the hive is closed does nothing.
        if (_root == nint.Zero)
        {
            return;
        }

        // The flush comes before the close; if the flush throws, _root stays set, so Dispose can
        // still close the handle.
        Check(RegFlushKey(_root), nameof(RegFlushKey), "the demo hive");
        RegCloseKey(_root);
        _root = nint.Zero;
    }

    /// <summary>
    /// Closes without flushing; calling it after Commit or a second time does nothing.
    /// </summary>
    public void Dispose()
    {
        if (_root != nint.Zero)
        {
            RegCloseKey(_root);
            _root = nint.Zero;
        }
    }

    #endregion

    /// <summary>
    /// With CharSet.Unicode the runtime binds these string-taking imports to the wide-character (W)
    /// exports of advapi32.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = nameof(RegLoadAppKey), CharSet = CharSet.Unicode)]
    private static extern int RegLoadAppKey(string file, out nint key, uint desired, uint options, uint reserved);

    [DllImport("advapi32.dll", EntryPoint = nameof(RegOpenKeyEx), CharSet = CharSet.Unicode)]
    private static extern int RegOpenKeyEx(nint key, string subKey, uint options, uint desired, out nint result);

    [DllImport("advapi32.dll", EntryPoint = nameof(RegCreateKeyEx), CharSet = CharSet.Unicode)]
    private static extern int RegCreateKeyEx(nint key, string subKey, uint reserved, string className, uint options, uint desired,
        nint securityAttributes, out nint result, out uint disposition);

    [DllImport("advapi32.dll", EntryPoint = nameof(RegDeleteKey), CharSet = CharSet.Unicode)]
    private static extern int RegDeleteKey(nint key, string subKey);

    [DllImport("advapi32.dll", EntryPoint = nameof(RegDeleteTree), CharSet = CharSet.Unicode)]
    private static extern int RegDeleteTree(nint key, string subKey);

    [DllImport("advapi32.dll", EntryPoint = nameof(RegEnumKeyEx), CharSet = CharSet.Unicode)]
    private static extern int RegEnumKeyEx(nint key, uint index, [Out] char[] name, ref uint nameSize, nint reserved,
        [Out] char[] className, nint classSize, nint lastWriteTime);

    [DllImport("advapi32.dll", EntryPoint = nameof(RegQueryValueEx), CharSet = CharSet.Unicode)]
    private static extern int RegQueryValueEx(nint key, string valueName, nint reserved, out uint type, byte[] data, ref uint dataSize);

    [DllImport("advapi32.dll", EntryPoint = nameof(RegSetValueEx), CharSet = CharSet.Unicode)]
    private static extern int RegSetValueEx(nint key, string valueName, uint reserved, uint type, byte[] data, uint dataSize);

    [DllImport("advapi32.dll", EntryPoint = nameof(RegDeleteValue), CharSet = CharSet.Unicode)]
    private static extern int RegDeleteValue(nint key, string valueName);

    /// <summary>
    /// RegFlushKey and RegCloseKey take no strings, so they need no CharSet.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = nameof(RegFlushKey))]
    private static extern int RegFlushKey(nint key);

    [DllImport("advapi32.dll", EntryPoint = nameof(RegCloseKey))]
    private static extern int RegCloseKey(nint key);
}
