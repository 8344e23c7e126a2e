/*
 * Immutable records describe an export of package files: a top-level document with a schema tag, a
 * generation time and a list of files, each file holding its classification, size, optional
 * message and a list of contained entries. Collections default to empty arrays, not null.
 */
using System;
using System.Collections.Generic;

namespace MelsaRa.Shared.UpdateManager.Library.Export;

internal sealed record PackageFilesExport
{
    public string Schema { get; init; } = "ooum.package-files/1";
    /// <summary>
    /// Has no default, so it stays DateTime.MinValue unless set.
    /// </summary>
    public DateTime GeneratedUtc { get; init; }
    public IReadOnlyList<PackageFileExport> Files { get; init; } = Array.Empty<PackageFileExport>();
}

internal sealed record PackageFileExport
{
    public string FilePath { get; init; } = string.Empty;
    public Packages.PackageFileType FileType { get; init; }
    public Packages.Applicability Applicability { get; init; }
    public string? KbArticleId { get; init; }
    public string? Title { get; init; }
    public Packages.UpdateKind Kind { get; init; }
    public Packages.RestartBehavior Restart { get; init; }
    public long SizeBytes { get; init; }
    public string? Message { get; init; }
    public IReadOnlyList<PackageFileContentExport> Contents { get; init; } = Array.Empty<PackageFileContentExport>();
}

internal sealed record PackageFileContentExport
{
    public string FileName { get; init; } = string.Empty;
    public string? PackageName { get; init; }
    public Packages.PackageState? State { get; init; }
    /// <summary>
    /// Null leaves applicability unstated, which differs from false.
    /// </summary>
    public bool? Applicable { get; init; }
    public Packages.UpdateKind? Kind { get; init; }
    public Packages.RestartBehavior Restart { get; init; }
}
