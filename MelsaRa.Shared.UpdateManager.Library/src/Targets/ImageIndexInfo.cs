using System;
using System.Collections.Generic;

namespace MelsaRa.Shared.UpdateManager.Library.Targets;

/// <summary>
/// Metadata describing one index inside a Windows image file.
/// </summary>
/// <remarks>
/// DISM uses a simple image index for most servicing operations, so this model captures the
/// information needed to disambiguate images that contain multiple editions or container mounts.
/// </remarks>
public sealed record ImageIndexInfo
{
    /// <summary>
    /// Gets the simple 1-based image index.
    /// </summary>
    public int Index { get; init; }

    /// <summary>
    /// Gets the image name from DISM metadata.
    /// </summary>
    public string Name { get; init; }

    /// <summary>
    /// Gets the image description from DISM metadata.
    /// </summary>
    public string Description { get; init; }

    /// <summary>
    /// Gets the Windows edition identifier.
    /// </summary>
    public string EditionId { get; init; }

    /// <summary>
    /// Gets the operating system version metadata.
    /// </summary>
    public Version? Version { get; init; }

    /// <summary>
    /// Gets the normalized image architecture label.
    /// </summary>
    public string Architecture { get; init; }

    /// <summary>
    /// Gets the declared image languages.
    /// </summary>
    public IReadOnlyList<string> Languages { get; init; } = [];

    /// <summary>
    /// Gets the uncompressed image size in bytes.
    /// </summary>
    public ulong SizeBytes { get; init; }
}
