using System.Diagnostics.CodeAnalysis;

namespace MelsaRa.Shared.UpdateManager.Library.Targets;

/// <summary>
/// Immutable version description of a Windows installation.
/// </summary>
/// <remarks>
/// The four-part <see cref="Version"/> (major.minor.build.ubr) is what update selection works
/// with; for Windows 10/11 major/minor stay 10.0 and only the build discriminates.
/// <see cref="Ubr"/> equals the revision of the version and is kept as an own value. All
/// descriptive fields are optional, because the various paths of the reading cannot determine
/// all values.
/// </remarks>
public sealed record OsVersionInfo
{
    /// <summary>Four-part version of the installation.</summary>
    public required Version Version { get; init; }

    /// <summary>Update build revision (=<c>Version.Revision</c>); <c>null</c> when the reading could not determine it.</summary>
    public int? Ubr { get; init; }

    /// <summary>Product name, for example <c>Microsoft Windows 11 Pro</c>; <c>null</c> when unknown.</summary>
    public string? ProductName { get; init; }

    /// <summary>Display version, for example <c>23H2</c>; <c>null</c> when the build has no known mapping.</summary>
    public string? DisplayVersion { get; init; }

    /// <summary>Edition ID, for example <c>Professional</c>; <c>null</c> when unknown.</summary>
    public string? EditionId { get; init; }

    /// <summary>Architecture as named by dism.exe, for example <c>amd64</c>.</summary>
    public string? Architecture { get; init; }

    /// <summary>Source of the determination.</summary>
    public OsVersionSource Source { get; init; }

    /// <summary>Build component of <see cref="Version"/>.</summary>
    public int Build => Version.Build;

    /// <summary>Whether the installation is Windows 11 (major 10, build 22000 or later).</summary>
    public bool IsWindows11 => Version.Major == 10 && Version.Build >= 22000;
}
