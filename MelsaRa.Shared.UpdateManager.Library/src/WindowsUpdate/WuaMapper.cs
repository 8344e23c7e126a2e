using System.Runtime.InteropServices;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.UpdateManager.Library.Packages;
using MelsaRa.Shared.UpdateManager.Library.WindowsUpdate.Interop;

namespace MelsaRa.Shared.UpdateManager.Library.WindowsUpdate;

/// <summary>
/// Pure mapping from native Windows Update Agent shapes to the UpdateManager shapes.
/// The native objects are read here, and every caller works with the records this
/// produces.
/// </summary>
/// <remarks>
/// <para>
/// <b>COM ownership.</b> The instances handed in are borrowed views owned by the
/// caller. This class releases only the nested Agent references it obtains itself:
/// the identity, the categories collection and each category, the installation
/// behavior, and each inner string collection. It releases each of them once, before
/// it returns.
/// </para>
/// <para>
/// <b>Strings.</b> Every Agent string is trimmed. A blank source reads as null, not
/// empty, and blank items of the nested collections are dropped.
/// </para>
/// <para>
/// <b>Timestamps.</b> Every Agent date is stamped as UTC. The unreadable sentinel
/// (DATE 0.0, Dec 30 1899) reads as null. An absent fact is null and is never made up.
/// </para>
/// </remarks>
internal static class WuaMapper
{
    private const string ClassificationCategoryType = "UpdateClassification";

    /// <summary>
    /// The first plausible year for an Agent timestamp. A DATE below it is the
    /// unreadable sentinel (0.0, Dec 30 1899) and reads as null.
    /// </summary>
    private const int FirstPlausibleYear = 1980;

    /// <summary>
    /// Maps one Agent update to a <see cref="WuUpdate"/> and releases the nested Agent
    /// objects it reads.
    /// </summary>
    internal static WuUpdate MapUpdate(IUpdate update)
    {
        ArgumentNullException.ThrowIfNull(update);

        IUpdateIdentity? identity = null;
        ICategoryCollection? categories = null;
        IInstallationBehavior? installationBehavior = null;
        IStringCollection? kbArticleIds = null;
        IStringCollection? moreInfoUrls = null;
        IStringCollection? supersededUpdateIds = null;
        try
        {
            identity = update.Identity;
            // A missing identity or blank ID yields an empty string, which is refused below rather
            // than producing a record no caller could match.
            var updateId = WuCriteria.NormalizeUpdateId(identity?.UpdateID ?? string.Empty);
            if (updateId.Length == 0)
                throw new COMException("The update has no UpdateID.", unchecked((int)0x80240FFF));

            // Read once so the license flag and the decision to fetch the license text agree.
            var eulaAccepted = update.EulaAccepted;
            categories = update.Categories;
            var (categoryNames, classification) = ReadCategories(categories);
            installationBehavior = update.InstallationBehavior;
            kbArticleIds = update.KBArticleIDs;
            moreInfoUrls = update.MoreInfoUrls;
            supersededUpdateIds = update.SupersededUpdateIDs;

            // identity is known non-null here, since a null identity would have left updateId
            // empty and thrown above.
            return new WuUpdate
            {
                UpdateId = updateId,
                RevisionNumber = identity!.RevisionNumber,
                Title = NullIfEmpty(update.Title) ?? string.Empty,
                Description = NullIfEmpty(update.Description),
                KbArticleIds = NormalizeKbArticleIds(ReadStrings(kbArticleIds)),
                Type = update.Type == WuaUpdateTypeCode.Driver ? WuUpdateType.Driver : WuUpdateType.Software,
                Classification = classification,
                Categories = categoryNames,
                MsrcSeverity = NullIfEmpty(update.MsrcSeverity),
                IsInstalled = update.IsInstalled,
                IsDownloaded = update.IsDownloaded,
                IsHidden = update.IsHidden,
                IsMandatory = update.IsMandatory,
                IsBeta = update.IsBeta,
                IsUninstallable = update.IsUninstallable,
                BrowseOnly = ReadBrowseOnly(update),
                LicenseAccepted = eulaAccepted,
                LicenseText = eulaAccepted ? null : ReadLicenseText(update),
                CanRequestUserInput = installationBehavior?.CanRequestUserInput ?? false,
                RestartBehavior = MapRebootBehavior(installationBehavior),
                MinDownloadSize = ToBytes(update.MinDownloadSize),
                MaxDownloadSize = ToBytes(update.MaxDownloadSize),
                LastDeploymentChangeUtc = ToUtc(update.LastDeploymentChangeTime),
                SupportUrl = NullIfEmpty(update.SupportUrl),
                MoreInfoUrls = ReadStrings(moreInfoUrls),
                SupersededUpdateIds = ReadStrings(supersededUpdateIds),
            };
        }
        finally
        {
            // Released in reverse order of acquisition; each slot may still be null if an earlier
            // read threw, and Release treats null as a no-op.
            WuaComObjects.Release(supersededUpdateIds);
            WuaComObjects.Release(moreInfoUrls);
            WuaComObjects.Release(kbArticleIds);
            WuaComObjects.Release(installationBehavior);
            WuaComObjects.Release(categories);
            WuaComObjects.Release(identity);
        }
    }

    /// <summary>
    /// Maps one IUpdateHistoryEntry to a <see cref="WuHistoryEntry"/> and releases the
    /// identity it reads.
    /// </summary>
    internal static WuHistoryEntry MapHistoryEntry(IUpdateHistoryEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);

        IUpdateIdentity? identity = null;
        try
        {
            identity = entry.UpdateIdentity;
            // Unlike MapUpdate, a history entry without an identity is kept, with a null UpdateId
            // and revision 0.
            var rawUpdateId = identity?.UpdateID;
            var serviceId = NullIfEmpty(entry.ServiceID);
            var title = NullIfEmpty(entry.Title);
            // History entries expose no KB list, so KB numbers are taken from the title and only
            // the first is kept.
            var kbArticles = KbArticle.FindAll(title);

            return new WuHistoryEntry
            {
                DateUtc = ToUtc(entry.Date) ?? default,
                Operation = entry.Operation switch
                {
                    WuaOperationCode.Installation => WuHistoryOperation.Installation,
                    WuaOperationCode.Uninstallation => WuHistoryOperation.Uninstallation,
                    _ => WuHistoryOperation.Unknown,
                },
                Result = MapResultCode(entry.ResultCode),
                HResult = entry.HResult,
                UnmappedResultCode = entry.UnmappedResultCode,
                Title = title,
                Description = NullIfEmpty(entry.Description),
                KbArticleId = kbArticles.Count > 0 ? kbArticles[0] : null,
                UpdateId = string.IsNullOrWhiteSpace(rawUpdateId) ? null : WuCriteria.NormalizeUpdateId(rawUpdateId),
                RevisionNumber = identity?.RevisionNumber ?? 0,
                ClientApplicationId = NullIfEmpty(entry.ClientApplicationID),
                Server = WuCriteria.FromServerSelection(entry.ServerSelection, serviceId),
                ServiceId = serviceId,
                SupportUrl = NullIfEmpty(entry.SupportUrl),
            };
        }
        finally
        {
            WuaComObjects.Release(identity);
        }
    }

    /// <summary>
    /// Maps an operation result code by its own meanings: 1 and 2 are distinct outcomes.
    /// A value outside 0..5 (the contract's set) degrades to Failed, the safe reading.
    /// </summary>
    internal static WuResultCode MapResultCode(int resultCode)
        => resultCode is >= 0 and <= 5 ? (WuResultCode)resultCode : WuResultCode.Failed;

    /// <summary>
    /// Normalizes a set of KB Article identifiers: valid canonical digits only, in
    /// first-seen order, de-duplicated. Invalid or blank items are skipped.
    /// </summary>
    internal static IReadOnlyList<string> NormalizeKbArticleIds(IEnumerable<string> values)
    {
        var result = new List<string>();
        foreach (var value in values)
        {
            // List.Contains makes this quadratic, which is acceptable for the handful of KB IDs an
            // update carries.
            if (KbArticle.TryNormalize(value, out var normalized) && !result.Contains(normalized))
                result.Add(normalized);
        }
        return result;
    }

    private static (IReadOnlyList<string> Names, string? Classification) ReadCategories(ICategoryCollection? categories)
    {
        if (categories == null)
            return ([], null);

        var names = new List<string>();
        string? classification = null;

        // Count is read once so each pass does not make another call across COM.
        var count = categories.Count;
        for (var index = 0; index < count; index++)
        {
            ICategory? category = null;
            try
            {
                // Each category is released in finally even when skipped, so a blank name does not
                // leak it.
                category = categories[index];
                var name = NullIfEmpty(category.Name);
                if (name == null)
                    continue;

                names.Add(name);
                // The first category whose type matches wins; later classification categories are
                // still listed in names but ignored here.
                if (classification == null && string.Equals(category.Type, ClassificationCategoryType, StringComparison.OrdinalIgnoreCase))
                    classification = name;
            }
            finally
            {
                WuaComObjects.Release(category);
            }
        }

        return (names, classification);
    }

    private static IReadOnlyList<string> ReadStrings(IStringCollection? strings)
    {
        if (strings == null)
            return Array.Empty<string>();

        var result = new List<string>();
        var count = strings.Count;
        for (var index = 0; index < count; index++)
        {
            var value = NullIfEmpty(strings[index]);
            if (value != null)
                result.Add(value);
        }
        return result;
    }

    private static bool ReadBrowseOnly(IUpdate update)
    {
        try
        {
            // IUpdate3 is an optional interface; when the cast fails the update is treated as not
            // browse-only.
            return update is IUpdate3 update3 && update3.BrowseOnly;
        }
        catch (COMException exception)
        {
            Internals.Log?.Debug("IUpdate3.BrowseOnly not readable: {0}", exception.Message);
            return false;
        }
    }

    private static string? ReadLicenseText(IUpdate update)
    {
        try
        {
            return NullIfEmpty(update.EulaText);
        }
        catch (COMException exception)
        {
            Internals.Log?.Warning(exception, "IUpdate.EulaText not readable (0x{0:X8})", exception.HResult);
            return null;
        }
    }

    private static RestartBehavior MapRebootBehavior(IInstallationBehavior? behavior)
    {
        // A null behavior gives a null switch input, which falls through to Unknown.
        return behavior?.RebootBehavior switch
        {
            0 => RestartBehavior.Never,
            1 => RestartBehavior.Required,
            2 => RestartBehavior.Possible,
            _ => RestartBehavior.Unknown,
        };
    }

    /// <summary>
    /// The Agent reports sizes as decimal; negatives clamp to 0 and anything at or beyond
    /// long.MaxValue clamps to it, e.g. 1234.9 becomes 1234.
    /// </summary>
    private static long ToBytes(decimal value)
    {
        if (value <= 0)
            return 0;

        return value >= long.MaxValue ? long.MaxValue : (long)decimal.Truncate(value);
    }

    /// <summary>
    /// Stamps an Agent DATE as UTC. A moment below <see cref="FirstPlausibleYear"/>,
    /// which only the unreadable sentinel DATE 0.0 (Dec 30 1899) reaches, reads as null.
    /// </summary>
    private static DateTimeOffset? ToUtc(DateTime value)
    {
        // DATE 0.0 has year 1899, so the cutoff at 1980 catches it without comparing exact values.
        if (value.Year < FirstPlausibleYear)
            return null;
        // SpecifyKind only relabels the value; no time-zone conversion happens.
        return new DateTimeOffset(DateTime.SpecifyKind(value, DateTimeKind.Utc));
    }

    private static string? NullIfEmpty(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
