using System.Globalization;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace MelsaRa.Shared.Lib.Base.SystemInfo;

/// <summary>
/// The Windows version of this machine for support texts: edition, version, build, code name
/// and system type, read from the registry (<c>HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion</c>).
/// </summary>
public static class SystemInfo
{
    private const string CurrentVersionKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";

    /// <summary>A range of builds (inclusive) and its version and code name; an empty version marks a build without a public name.</summary>
    public sealed record VersionMapping(int MinBuild, int MaxBuild, string Version, string Codename);

    /// <summary>The Windows 10/11 releases by build, oldest first.</summary>
    public static readonly IReadOnlyList<VersionMapping> Windows10VersionMappings =
    [
        new(10240, 10585, "1507", "Threshold 1"),
        new(10586, 14392, "1511", "Threshold 2"),
        new(14393, 15062, "1607", "Redstone 1"),
        new(15063, 16298, "1703", "Redstone 2"),
        new(16299, 17133, "1709", "Redstone 3"),
        new(17134, 17762, "1803", "Redstone 4"),
        new(17763, 18361, "1809", "Redstone 5"),
        new(18362, 18362, "1903", "19H1"),
        new(18363, 19040, "1909", "19H2"),
        new(19041, 19041, "2004", "Vibranium"),
        new(19042, 19042, "20H2", "Vibranium"),
        new(19043, 19043, "21H1", "Vibranium"),
        new(19044, 19044, "21H2", "Vibranium"),
        new(19045, 19999, "22H2", "Vibranium"),
        new(20000, 21999, "", ""),
        new(22000, 22620, "21H2", "Sun Valley"),
        new(22621, 22630, "22H2", "Sun Valley 2"),
        new(22631, 26099, "23H2", "Sun Valley 3"),
        new(26100, 26199, "24H2", "Germanium"),
    ];

    private static readonly Lazy<IReadOnlyDictionary<string, object>> _values = new(ReadValues);

    /// <summary>The edition, e.g. "Windows 11 Pro".</summary>
    public static string ProductName
    {
        get
        {
            var name = Value("ProductName") ?? RuntimeInformation.OSDescription;
            // Windows 11 still names itself "Windows 10" in the registry; the build tells.
            return Build >= 22000 ? name.Replace("Windows 10", "Windows 11", StringComparison.Ordinal) : name;
        }
    }

    /// <summary>The version, e.g. "23H2"; empty when unknown.</summary>
    public static string ReleaseId => Value("DisplayVersion") ?? Value("ReleaseId") ?? Mapping?.Version ?? string.Empty;

    /// <summary>The build with its update revision, e.g. "22631.4317".</summary>
    public static string OSBuildText
    {
        get
        {
            var ubr = _values.Value.TryGetValue("UBR", out var value) && value is int revision ? revision : -1;
            return ubr >= 0 ? string.Format(CultureInfo.InvariantCulture, "{0}.{1}", Build, ubr) : Build.ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>The code name of the release, e.g. "Sun Valley 3"; empty when unknown.</summary>
    public static string Codename => Mapping?.Codename ?? string.Empty;

    /// <summary>E.g. "64-bit operating system, x64-based processor".</summary>
    public static string SystemTypeText => string.Format(CultureInfo.InvariantCulture, "{0}-bit operating system, {1}-based processor",
        Environment.Is64BitOperatingSystem ? 64 : 32, RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant());

    /// <summary>The build number.</summary>
    internal static int Build => int.TryParse(Value("CurrentBuildNumber") ?? Value("CurrentBuild"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var build)
        ? build : Environment.OSVersion.Version.Build;

    /// <summary>The release of a build; null for a build outside the table.</summary>
    internal static VersionMapping? GetMapping(int build) => Windows10VersionMappings.FirstOrDefault(m => build >= m.MinBuild && build <= m.MaxBuild);

    private static VersionMapping? Mapping => GetMapping(Build);

    private static string? Value(string name) => _values.Value.TryGetValue(name, out var value) && value is string text && text.Length > 0 ? text : null;

    private static IReadOnlyDictionary<string, object> ReadValues()
    {
        var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        if (!OperatingSystem.IsWindows())
        {
            return values;
        }
        try
        {
            using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(CurrentVersionKey);
            foreach (var name in key?.GetValueNames() ?? [])
            {
                if (key!.GetValue(name) is { } value)
                {
                    values[name] = value;
                }
            }
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
        }
        return values;
    }
}
