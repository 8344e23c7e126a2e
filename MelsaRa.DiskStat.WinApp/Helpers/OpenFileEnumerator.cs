using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace MelsaRa.DiskStat.WinApp.Helpers;

/// <summary>A file handle that a process holds open.</summary>
public sealed record OpenFileInfo(string FilePath, int ProcessId, string ProcessName, string? ProcessExecutablePath);

/// <summary>
/// Lists the files that processes hold open: the system handle table is read with
/// NtQuerySystemInformation, each file handle is copied into this process and its path read back.
/// Joined from DiskCommander; processes whose handles cannot be read are left out.
/// </summary>
public static class OpenFileEnumerator
{
    private const int SystemExtendedHandleInformation = 64;
    private const uint StatusInfoLengthMismatch = 0xC0000004;
    private const uint ProcessDupHandle = 0x0040;
    private const uint ProcessQueryLimitedInformation = 0x1000;
    private const uint DuplicateSameAccess = 0x0002;
    private const uint FileTypeDisk = 0x0001;

    /// <summary>
    /// Must match the native extended handle entry field for field. It is 40 bytes in a 64-bit
    /// process and 28 in a 32-bit one, which sets the stride in ReadHandleTable.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct HandleEntry
    {
        public nint Object;
        public nuint UniqueProcessId;
        public nuint HandleValue;
        public uint GrantedAccess;
        public ushort CreatorBackTraceIndex;
        public ushort ObjectTypeIndex;
        public uint HandleAttributes;
        public uint Reserved;
    }

    [DllImport("ntdll.dll")]
    private static extern uint NtQuerySystemInformation(int infoClass, nint info, int length, out int returnLength);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint access, bool inherit, int processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint handle);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DuplicateHandle(nint sourceProcess, nint sourceHandle, nint targetProcess, out nint targetHandle, uint access, bool inherit, uint options);

    [DllImport("kernel32.dll")]
    private static extern nint GetCurrentProcess();

    [DllImport("kernel32.dll")]
    private static extern uint GetFileType(nint file);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetFinalPathNameByHandle(nint file, StringBuilder path, uint length, uint flags);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryFullProcessImageName(nint process, uint flags, StringBuilder name, ref int size);

    /// <summary>
    /// Every open file handle of every process that could be inspected.
    /// </summary>
    public static List<OpenFileInfo> EnumerateOpenFiles()
    {
        var found = new List<OpenFileInfo>();
        HandleEntry[] handles = ReadHandleTable();
        int ownId = Environment.ProcessId;
        // One OpenProcess per pid. A failed open is stored with a zero handle, so that process is
        // not tried again and all its handles are skipped.
        var processes = new Dictionary<int, (nint Handle, string Name, string? Path)>();
        try
        {
            for (int i = 0; i < handles.Length; i++)
            {
                int pid = (int)handles[i].UniqueProcessId;
                // Skips this process and the lowest pids, which include the idle (0) and System
                // (4) processes.
                if (pid == ownId || pid <= 4)
                    continue;
                if (!processes.TryGetValue(pid, out var process))
                {
                    // Duplicate-handle access is needed for DuplicateHandle, limited query access
                    // for the image path. The name comes from Process, apart from the handle.
                    process = (OpenProcess(ProcessDupHandle | ProcessQueryLimitedInformation, false, pid), NameOf(pid), null);
                    if (process.Handle != 0)
                        process.Path = ImagePathOf(process.Handle);
                    processes[pid] = process;
                }
                if (process.Handle == 0)
                    continue;
                if (FilePathOf(process.Handle, (nint)handles[i].HandleValue) is { } path)
                    found.Add(new OpenFileInfo(path, pid, process.Name, process.Path));
            }
        }
        finally
        {
            foreach (var process in processes.Values)
                if (process.Handle != 0)
                    CloseHandle(process.Handle);
        }
        return found;
    }

    private static HandleEntry[] ReadHandleTable()
    {
        int length = 1 << 20;
        while (true)
        {
            nint buffer = Marshal.AllocHGlobal(length);
            try
            {
                uint status = NtQuerySystemInformation(SystemExtendedHandleInformation, buffer, length, out int needed);
                if (status == StatusInfoLengthMismatch)
                {
                    // The table can grow between calls, so the new size has slack: at 1 MiB with 3
                    // MiB needed, the next try uses 3 MiB plus 64 KiB.
                    length = Math.Max(length * 2, needed + (1 << 16));
                    continue;
                }
                if (status != 0)
                    throw new InvalidOperationException($"NtQuerySystemInformation failed (0x{status:X8}).");

                // SYSTEM_HANDLE_INFORMATION_EX: count, reserved, then the entries.
                long count = Marshal.ReadIntPtr(buffer);
                int size = Marshal.SizeOf<HandleEntry>();
                var entries = new HandleEntry[count];
                for (long i = 0; i < count; i++)
                    entries[i] = Marshal.PtrToStructure<HandleEntry>(buffer + 2 * IntPtr.Size + (nint)(i * size));
                return entries;
            }
            finally
            {
                // Also runs on continue, so each retry frees the smaller buffer before allocating
                // the next.
                Marshal.FreeHGlobal(buffer);
            }
        }
    }

    /// <summary>The path of a disk file handle of another process; null for any other handle.</summary>
    private static string? FilePathOf(nint process, nint handle)
    {
        if (!DuplicateHandle(process, handle, GetCurrentProcess(), out nint copy, 0, false, DuplicateSameAccess))
            return null;
        try
        {
            // Only disk files: asking a pipe for its name can block.
            if (GetFileType(copy) != FileTypeDisk)
                return null;
            var path = new StringBuilder(1024);
            uint length = GetFinalPathNameByHandle(copy, path, (uint)path.Capacity, 0);
            // A length at or above the capacity is the size the path would need; such paths are
            // skipped, not retried.
            if (length == 0 || length >= path.Capacity)
                return null;
            string text = path.ToString();
            // Strips the long-path prefix: "\\?\UNC\srv\share\a.txt" becomes "\\srv\share\a.txt"
            // and "\\?\C:\a.txt" becomes "C:\a.txt".
            return text.StartsWith(@"\\?\UNC\", StringComparison.Ordinal) ? @"\\" + text[8..]
                : text.StartsWith(@"\\?\", StringComparison.Ordinal) ? text[4..]
                : text;
        }
        finally
        {
            CloseHandle(copy);
        }
    }

    private static string NameOf(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            return process.ProcessName;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            // The process may have exited; the pid as text stands in for the name.
            return pid.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    private static string? ImagePathOf(nint process)
    {
        var name = new StringBuilder(1024);
        int size = name.Capacity;
        return QueryFullProcessImageName(process, 0, name, ref size) ? name.ToString() : null;
    }
}
