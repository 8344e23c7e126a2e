using System;
using System.Collections.Generic;
using System.Globalization;

namespace MelsaRa.Shared.Lib.Base.Storage;

/// <summary>
/// S3 storage classes, what they cost to read, and whether an object's data is online.
/// </summary>
public static class StorageClasses
{
    public const string Standard = "STANDARD";
    public const string StandardIa = "STANDARD_IA";
    public const string OneZoneIa = "ONEZONE_IA";
    public const string IntelligentTiering = "INTELLIGENT_TIERING";
    public const string GlacierInstantRetrieval = "GLACIER_IR";
    public const string Glacier = "GLACIER";
    public const string DeepArchive = "DEEP_ARCHIVE";

    public const string ArchiveAccess = "ARCHIVE_ACCESS";
    public const string DeepArchiveAccess = "DEEP_ARCHIVE_ACCESS";

    /// <summary>The storage classes offered for an upload.</summary>
    public static IReadOnlyList<string> ForUpload { get; } = new[]
    {
        Standard, IntelligentTiering, StandardIa, OneZoneIa, GlacierInstantRetrieval, Glacier, DeepArchive,
    };

    /// <summary>True for the archival classes (and intelligent-tiering once it has moved a copy there).</summary>
    public static bool IsArchival(string? storageClass, string? archiveStatus = null) =>
        Is(storageClass, Glacier) || Is(storageClass, DeepArchive)
        || Is(archiveStatus, ArchiveAccess) || Is(archiveStatus, DeepArchiveAccess);

    /// <summary>True when reading the object can fail or cost more than a PUT.</summary>
    public static bool IsNonStandard(string? storageClass) =>
        !string.IsNullOrEmpty(storageClass) && !Is(storageClass, Standard);

    /// <summary>Minimum storage duration in days, beyond which there is no charge: Deep Archive 180,
    /// Glacier and GLACIER_IR 90, every other class 0.</summary>
    public static int MinimumStorageDays(string? storageClass) =>
        Is(storageClass, DeepArchive) ? 180 : Is(storageClass, Glacier) || Is(storageClass, GlacierInstantRetrieval) ? 90 : 0;

    /// <summary>The retrieval speeds a class offers. Only full Glacier without an archive tier has Expedited
    /// (minutes instead of hours); everything else offers Standard and Bulk.</summary>
    public static IReadOnlyList<RestoreTier> TiersFor(string? storageClass, string? archiveStatus = null) =>
        Is(storageClass, Glacier) && string.IsNullOrEmpty(archiveStatus)
            ? new[] { RestoreTier.Expedited, RestoreTier.Standard, RestoreTier.Bulk }
            : new[] { RestoreTier.Standard, RestoreTier.Bulk };

    /// <summary>
    /// Parses S3's <c>x-amz-restore</c> header.
    /// <para><c>ongoing-request="true"</c> means retrieval is still running.<br/>
    /// <c>ongoing-request="false", expiry-date="…"</c> means a retrieved copy was made and is readable until expiry.
    /// A <c>null</c>/empty header yields <c>(null, null)</c>: no restore has been made.</para>
    /// </summary>
    public static (bool? Ongoing, DateTime? Expiry) ParseRestoreHeader(string? header)
    {
        if (string.IsNullOrWhiteSpace(header)) return (null, null);

        bool? ongoing = null;
        DateTime? expiry = null;

        var request = ValueOf(header, "ongoing-request");
        if (request != null) ongoing = string.Equals(request, "true", StringComparison.OrdinalIgnoreCase);

        var date = ValueOf(header, "expiry-date");
        // A date without a zone is taken as UTC; if it cannot be parsed, expiry stays null while
        // ongoing is still reported.
        if (date != null && DateTime.TryParse(date, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var expiryAt))
        {
            expiry = DateTime.SpecifyKind(expiryAt, DateTimeKind.Utc);
        }
        return (ongoing, expiry);
    }

    private static string? ValueOf(string header, string name)
    {
        // The header is matched with the quote included, e.g. name="; the value ends at the next
        // quote, and a missing closing quote gives null.
        var marker = name + "=\"";
        var start = header.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        if (start < 0) return null;

        // 2 skips the '=' and the opening quote.
        var valueStart = start + name.Length + 2;
        var end = header.IndexOf('"', valueStart);
        return end < 0 ? null : header[valueStart..end];
    }

    private static bool Is(string? value, string expected) =>
        string.Equals(value, expected, StringComparison.OrdinalIgnoreCase);
}
