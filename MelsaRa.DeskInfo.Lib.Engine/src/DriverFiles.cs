using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Security;
using System.Threading;
using Microsoft.Win32;

namespace MelsaRa.DeskInfo.Lib.Engine;

/// <summary>
/// The file behind a device's driver: the image the kernel loads when the device's service starts, with its version stamp, size and last write
/// time. All of it comes from two read-only sources: the device's <c>Service</c> value under <c>SYSTEM\CurrentControlSet\Enum</c> and the
/// service's <c>ImagePath</c>; nothing is installed, nothing is run.
/// </summary>
/// <param name="Path">Full path to the driver image.</param>
/// <param name="Version">
/// 4-part file version from the image's version resource. Null when the image has none (reported as 0.0.0.0), so the report omits the value
/// rather than printing a number that says nothing.
/// </param>
/// <param name="Size">Size in bytes; null when the image is not accessible.</param>
/// <param name="Date">Last write time; null when the image is not accessible.</param>
internal sealed record DriverFile(string? Path, Version? Version, ulong? Size, DateTime? Date);

/// <summary>
/// Resolves a device's driver image from the registry only; every registry or file failure ends as
/// a null or partial result, never as an exception, except cancellation.
/// </summary>
internal static class DriverFiles
{
    private const string SharedKey = "Registry.DriverFiles";
    private const string ControlSet = @"SYSTEM\CurrentControlSet\";

    /// <summary> The describing file of the device at the given PnP ID, or null when the device has no driver. </summary>
    public static DriverFile? ForDevice(SystemReportContext context, string? pnpDeviceId, CancellationToken cancellationToken)
    {
        if (String.IsNullOrEmpty(pnpDeviceId)) { return null; }

        // Stays null when the device key is missing or has no string Service value, and ForService
        // then returns null.
        string? serviceName = null;
        try {
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(ControlSet + @"Enum\" + pnpDeviceId);
            serviceName = key?.GetValue("Service") as string;
        } catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException) {
            // Unreadable device subtree (unusual ACLs): degrade to no driver rather than failing the report.
            context.Log.Debug($"SystemReport: device key of {pnpDeviceId} not readable: {ex.Message}");
        }

        return ForService(context, serviceName, cancellationToken);
    }

    /// <summary>
    /// The named service's image file; null when the service name is empty or unknown. Memoized per name through <see cref="SystemReportContext.GetShared{T}"/>:
    /// the device-to-service map is many-to-one, so without it each sibling re-reads the registry and re-stats the image. Unknown services are
    /// memoized as null too.
    /// </summary>
    public static DriverFile? ForService(SystemReportContext context, string? serviceName, CancellationToken cancellationToken)
    {
        if (String.IsNullOrEmpty(serviceName)) { return null; }

        cancellationToken.ThrowIfCancellationRequested();
        // One dictionary per report context, keyed case-insensitively, so "Disk" and "disk" share
        // one entry. GetOrAdd may run the factory twice under a race; both runs only read, so
        // either result is kept.
        return context.GetShared<ConcurrentDictionary<string, DriverFile?>>(
            SharedKey, _ => new ConcurrentDictionary<string, DriverFile?>(StringComparer.OrdinalIgnoreCase), cancellationToken).GetOrAdd(
            serviceName, name => NormalizeImagePath(ReadImagePath(name)) is { } path ? Describe(path) : null);
    }

    /// <summary> The standard field set: <c>Driver</c> <c>DriverFileVersion</c> <c>DriverFileSize</c> <c>DriverFileDate</c>. </summary>
    public static void Add(SystemReportSectionBuilder builder, DriverFile? driver)
    {
        builder.Add("Driver", SystemReportValue.Text(driver?.Path));
        if (driver is not null) {
            builder.AddIfPresent("DriverFileVersion", SystemReportValue.Version(driver.Version));
            builder.AddIfPresent("DriverFileSize", SystemReportValue.Bytes(driver.Size));
            builder.AddIfPresent("DriverFileDate", SystemReportValue.DateTime(driver.Date));
        }
    }

    /// <summary>
    /// The service's image path with environment variables expanded; null when the service key is missing or unreadable. Kernel drivers without
    /// an <c>ImagePath</c> load <c>%SystemRoot%\System32\drivers\&lt;name&gt;.sys</c>.
    /// </summary>
    private static string? ReadImagePath(string serviceName)
    {
        try {
            using RegistryKey? service = Registry.LocalMachine.OpenSubKey(ControlSet + @"Services\" + serviceName);
            if (service is null) { return null; }
            // Reads the raw text so expansion happens once here; for REG_EXPAND_SZ this gives the
            // same result as letting the registry expand it.
            if (service.GetValue("ImagePath", null, RegistryValueOptions.DoNotExpandEnvironmentNames) is string raw) {
                return Environment.ExpandEnvironmentVariables(raw);
            }
            // Relative fallback that NormalizeImagePath roots under the Windows folder, e.g.
            // "disk" becomes "<Windows>\System32\drivers\disk.sys".
            return @"System32\drivers\" + serviceName + ".sys";
        } catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException) {
            return null;
        }
    }

    /// <summary>
    /// Normalizes the forms kernel-driver ImagePath values use (NT namespace and driver-relative shorthand) into an ordinary absolute path so File.Exists and
    /// the version API reach the file; null for an empty input.
    /// </summary>
    internal static string? NormalizeImagePath(string? imagePath)
    {
        if (String.IsNullOrWhiteSpace(imagePath)) { return null; }
        // Drops surrounding quotes after trimming, e.g. "\"C:\\x.sys\"" becomes C:\x.sys; quotes
        // inside the path are left alone.
        string path = imagePath.Trim().Trim('"');
        string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // The NT DOS-devices prefix: "\??\C:\Windows\x.sys" becomes "C:\Windows\x.sys". Compared
        // ordinally because it holds no letters.
        if (path.StartsWith(@"\??\", StringComparison.Ordinal)) {
            path = path[4..];
        } else if (path.StartsWith(@"\SystemRoot\", StringComparison.OrdinalIgnoreCase)) {
            // "\SystemRoot\System32\drivers\a.sys" becomes "<Windows>\System32\drivers\a.sys"; the
            // prefix is removed first so Path.Combine does not treat the rest as rooted.
            path = Path.Combine(windows, path[@"\SystemRoot\".Length..]);
        } else if (path.StartsWith(@"System32\", StringComparison.OrdinalIgnoreCase)) {
            path = Path.Combine(windows, path);
        }
        // Any other form, including an already absolute path, is returned as is.
        return path;
    }

    private static DriverFile Describe(string path)
    {
        Version? version = null;
        ulong? size = null;
        DateTime? date = null;
        try {
            FileInfo info = new(path);
            // A missing file still yields a DriverFile carrying the path, with version, size and
            // date left null.
            if (info.Exists) {
                size = (ulong)info.Length;
                date = info.LastWriteTime;
                FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(path);
                // A zero sum means all four parts are 0, i.e. the image has no usable version
                // resource; the parts are ushort-sized, so the sum cannot overflow.
                if (fvi.FileMajorPart + fvi.FileMinorPart + fvi.FileBuildPart + fvi.FilePrivatePart > 0) {
                    version = new Version(fvi.FileMajorPart, fvi.FileMinorPart, fvi.FileBuildPart, fvi.FilePrivatePart);
                }
            }
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) {
            // Image not readable from this context: the row still carries the path.
        }
        return new DriverFile(path, version, size, date);
    }
}
