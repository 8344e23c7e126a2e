using System.Diagnostics;
using System.Globalization;
using System.Reflection;

namespace MelsaRa.Shared.Lib.Base.Config;

/// <summary>
/// Name, version and path of the running product, read from the entry assembly (the
/// application's executable).
/// </summary>
public static class Product
{
    private static readonly Lazy<Assembly?> _entryAssembly = new(Assembly.GetEntryAssembly);

    /// <summary>The product name of the entry assembly, or its assembly name when none is set.</summary>
    public static string ProductName
    {
        get
        {
            var assembly = _entryAssembly.Value;
            var product = assembly?.GetCustomAttribute<AssemblyProductAttribute>()?.Product;
            return !string.IsNullOrWhiteSpace(product) ? product : assembly?.GetName().Name ?? string.Empty;
        }
    }

    /// <summary>The version of the entry assembly, or null when there is none.</summary>
    private static Version? Version => _entryAssembly.Value?.GetName().Version;

    /// <summary>Major.Minor.Build, as shown to the user.</summary>
    public static string VersionString => VersionWithoutRevision?.ToString(3) ?? string.Empty;

    /// <summary>Major.Minor.Build.Revision.</summary>
    public static string VersionStringComplete
    {
        get
        {
            var version = Version;
            return version == null ? string.Empty : string.Format(CultureInfo.InvariantCulture, "{0}.{1}.{2}.{3}",
                version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));
        }
    }

    /// <summary>The version with its revision dropped (Major.Minor.Build), or null when there is none.</summary>
    public static Version? VersionWithoutRevision
    {
        get
        {
            var version = Version;
            return version == null ? null : new Version(version.Major, version.Minor, Math.Max(version.Build, 0));
        }
    }

    /// <summary>The full path of the running executable, or null when it cannot be told.</summary>
    public static string? ExecutablePath => Environment.ProcessPath;
}
