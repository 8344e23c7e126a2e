namespace MelsaRa.Shared.UpdateManager.Library.Packages;

/// <summary>One update contained in an <see cref="PackageFileInfo"/>.</summary>
/// <param name="FileName">The file associated with the package; this may not be the package file itself.</param>
/// <param name="PackageName">The package's stable machine name.</param>
/// <param name="State">Whether the update is installed.</param>
/// <param name="Applicable">Whether this system needs the update.</param>
/// <param name="Kind">The update's kind.</param>
/// <param name="Restart">The update's reboot behavior.</param>
public sealed record PackageFileContent
{
    /// <summary>
    /// Required because a contained update always names a file, even when PackageName is not known.
    /// </summary>
    public required string FileName { get; init; }

    /// <summary>
    /// May be null; the detail cache can only fill details for contents that carry a real name.
    /// </summary>
    public string? PackageName { get; init; }

    public PackageState? State { get; init; }

    public bool? Applicable { get; init; }

    public UpdateKind? Kind { get; init; }

    /// <summary>
    /// Defaults to Unknown, matching the fallback the cache uses for unrecognized restart values.
    /// </summary>
    public RestartBehavior Restart { get; init; } = RestartBehavior.Unknown;
}
