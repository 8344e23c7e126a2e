using System.Globalization;
using System.Runtime.InteropServices;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Utilities;
using MelsaRa.Shared.Lib.UI.Converter;
using MelsaRa.Shared.Lib.UI.Support;

namespace MelsaRa.SafeErase.WinApp.UI.Operation;

/// <summary>Sizes, durations and estimates of an erase job as the pages show them.</summary>
public static class EraseJobInfo
{
    /// <summary>The overwrite speed the estimate assumes, in bytes per second and pass.</summary>
    public const long AssumedBytesPerSecond = 100L * 1024 * 1024;

    /// <summary>"1.5 GB"; "0 Bytes" for a negative size.</summary>
    public static string FormatSize(long bytes) => Converter.ConvertBytes(Math.Max(bytes, 0), 1, true) ?? string.Empty;

    /// <summary>"0:05:07" below a day, "1.02:00:00" above.</summary>
    public static string FormatDuration(TimeSpan duration)
    {
        duration = duration < TimeSpan.Zero ? TimeSpan.Zero : TimeSpan.FromSeconds(Math.Floor(duration.TotalSeconds));
        return duration.Days > 0
            ? duration.ToString(@"d\.hh\:mm\:ss", CultureInfo.InvariantCulture)
            : duration.ToString(@"h\:mm\:ss", CultureInfo.InvariantCulture);
    }

    /// <summary>A remaining time, rounded up to the minute: "about 3 min", "about 2 h 05 min", "less than a minute".</summary>
    public static string FormatEstimate(TimeSpan estimate)
    {
        if (estimate < TimeSpan.FromMinutes(1))
        {
            return "less than a minute";
        }

        int minutes = (int)Math.Ceiling(estimate.TotalMinutes);
        return minutes < 60
            ? $"about {minutes} min"
            : $"about {minutes / 60} h {minutes % 60:00} min";
    }

    /// <summary>
    /// The time to overwrite <paramref name="bytes"/> with every pass of the method at
    /// <see cref="AssumedBytesPerSecond"/>; empty when nothing is overwritten.
    /// </summary>
    public static string EstimateDuration(EraseMethod method, long bytes)
    {
        int passes = Constants.MethodCycles.TryGetValue(method, out int cycles) ? cycles : 0;
        if (bytes <= 0 || passes == 0)
        {
            return string.Empty;
        }

        return FormatEstimate(TimeSpan.FromSeconds((double)bytes * passes / AssumedBytesPerSecond));
    }

    /// <summary>True when every path lies on a drive without seek penalty (an SSD); false when any cannot be told.</summary>
    public static bool ArePathsOnSsd(IEnumerable<string> paths)
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        List<string> roots = [.. paths.Select(Path.GetPathRoot).OfType<string>().Where(root => root.Length >= 2 && root[1] == ':')
            .Select(root => root[..2].ToUpperInvariant()).Distinct()];
        return roots.Count > 0 && roots.All(NoSeekPenalty);
    }

    /// <summary>
    /// Whether the folders that hold the traces (local application data and temp) lie on an SSD:
    /// checked off the UI thread, under a wait cursor.
    /// </summary>
    public static async Task<bool> AreTraceFoldersOnSsdAsync()
    {
        string[] paths = [Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Path.GetTempPath()];
        using (new WaitCursor())
        {
            return await Task.Run(() => ArePathsOnSsd(paths));
        }
    }

    private static bool NoSeekPenalty(string volume)
    {
        using var handle = CreateFileW(@"\\.\" + volume, 0, FileShare.ReadWrite, IntPtr.Zero, FileMode.Open, 0, IntPtr.Zero);
        if (handle.IsInvalid)
        {
            return false;
        }

        // StorageDeviceSeekPenaltyProperty (7), PropertyStandardQuery (0).
        int[] query = [7, 0, 0];
        byte[] result = new byte[12];
        return DeviceIoControl(handle, IoctlStorageQueryProperty, query, sizeof(int) * query.Length, result, result.Length, out int returned, IntPtr.Zero)
            && returned >= 9 && result[8] == 0;
    }

    private const uint IoctlStorageQueryProperty = 0x002D1400;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFileW(string fileName, uint access, FileShare share, IntPtr security,
        FileMode mode, uint flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(Microsoft.Win32.SafeHandles.SafeFileHandle device, uint code, int[] inBuffer, int inSize,
        byte[] outBuffer, int outSize, out int returned, IntPtr overlapped);
}
