namespace MelsaRa.Shared.UpdateManager.Library.Packages;

/// <summary>Information about a file the host knows how to recognize (CAB, MSU, or MSP package).
/// </summary>
public sealed record PackageFileInfo
{
    /// <summary>The file's path.</summary>
    public required string FilePath { get; init; }

    /// <summary>The file's type.</summary>
    public PackageFileType FileType { get; init; } = PackageFileType.None;

    /// <summary>The file's applicability against the target image. Defaults to
    /// <see cref="Applicability.NotApplicable"/>.</summary>
    public Applicability Applicability { get; init; } = Applicability.NotApplicable;

    /// <summary>The KB article the package addresses, or <c>null</c>.</summary>
    public string? KbArticleId { get; init; }

    /// <summary>The package's display title, or <c>null</c>.</summary>
    public string? Title { get; init; }

    /// <summary>
    /// Carries no initializer, so it defaults to the enum's zero value unless set.
    /// </summary>
    public UpdateKind Kind { get; init; }

    /// <summary>The package's reboot behavior; defaults to <see cref="RestartBehavior.Unknown"/>.</summary>
    public RestartBehavior Restart { get; init; } = RestartBehavior.Unknown;

    /// <summary>The size of <see cref="FilePath"/> in bytes, or <c>0</c> when unreadable.</summary>
    public long SizeBytes { get; init; }

    /// <summary>The updates contained in the file.</summary>
    public IReadOnlyList<PackageFileContent> Contents { get; init; } = [];

    /// <summary>A diagnostic message (a classification failure), or <c>null</c>.</summary>
    public string? Message { get; init; }
};
