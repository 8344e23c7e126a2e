using System.Globalization;

namespace MelsaRa.Shared.UpdateManager.Library.Packages;

/// <summary>
/// Reads the Rollup Fix build out of each package's <c>Package_for_RollupFix~…</c> member and
/// puts the files in installation order: servicing stack, cumulative updates, .NET, then the rest.
/// </summary>
public static class InstallOrderPlanner
{
    private const string RollupFixPackageName = "Package_for_RollupFix";

    /// <summary>
    /// Returns <paramref name="files"/> reordered for installation. Does not read the files or hit
    /// DISM — the members are already on <see cref="PackageFileInfo.Contents"/>.
    /// </summary>
    public static IReadOnlyList<PackageFileInfo> Order(IReadOnlyList<PackageFileInfo> files)
    {
        ArgumentNullException.ThrowIfNull(files);

        // One key per file, built once so the sort never re-reads contents or re-parses KB
        // numbers.
        var keyed = new List<OrderKey>(files.Count);
        for (var i = 0; i < files.Count; i++)
        {
            // A null entry fails here rather than surfacing later as a null reference inside the
            // comparer.
            var file = files[i] ?? throw new ArgumentException("The list contains null.", nameof(files));
            keyed.Add(new OrderKey(
                file,
                i,
                Rank(file.Kind),
                GetRollupFixVersion(file),
                GetKbNumber(file)));
        }

        // List.Sort is not stable; the Index tiebreak in Compare is what keeps equal files in
        // their input order.
        keyed.Sort(Compare);
        return keyed.Select(static key => key.File).ToArray();
    }

    /// <summary>SSU first, then a cumulative, then .NET, then the rest.</summary>
    private static int Rank(UpdateKind kind) => kind switch
    {
        UpdateKind.ServicingStack => 0,
        UpdateKind.CumulativeUpdate => 1,
        UpdateKind.DotNetFramework => 2,
        UpdateKind.Update => 3,
        UpdateKind.Other => 5,
        _ => 4,
    };

    /// <summary>
    /// Every path ends at Index, so no two distinct files compare equal and the order is
    /// deterministic.
    /// </summary>
    private static int Compare(OrderKey a, OrderKey b)
    {
        var rank = a.Rank.CompareTo(b.Rank);
        if (rank != 0)
        {
            return rank;
        }

        // Ranks are equal at this point, so only cumulative updates get ordered by build or KB
        // number.
        if (a.Rank == Rank(UpdateKind.CumulativeUpdate))
        {
            // Files with a Rollup Fix build come first and sort by it; the KB number only
            // decides between files whose build could not be read.
            var group = a.CumulativeGroup.CompareTo(b.CumulativeGroup);
            if (group != 0)
            {
                return group;
            }

            // With equal groups both sides have a version, or neither does; group 1 has KB numbers
            // on both sides, group 2 falls through to Index.
            if (a.Version is not null && b.Version is not null)
            {
                rank = a.Version.CompareTo(b.Version);
            }
            else if (a.KbNumber is { } left && b.KbNumber is { } right)
            {
                rank = left.CompareTo(right);
            }

            if (rank != 0)
            {
                return rank;
            }
        }

        return a.Index.CompareTo(b.Index);
    }

    /// <summary>
    /// Highest version among <c>Package_for_RollupFix~…</c> members, or null when there is none.
    /// </summary>
    private static Version? GetRollupFixVersion(PackageFileInfo file)
    {
        Version? highest = null;
        foreach (var content in file.Contents)
        {
            // Members that are null, unparsable or not the Rollup Fix package are skipped; a file
            // with none yields null.
            if (content?.PackageName is null
                || !PackageIdentity.TryParse(content.PackageName, out var identity)
                || !identity.Name.Equals(RollupFixPackageName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (identity.Version is not null && (highest is null || identity.Version > highest))
            {
                highest = identity.Version;
            }
        }

        return highest;
    }

    private static long? GetKbNumber(PackageFileInfo file)
    {
        // The KB number in the file name wins over the stored article id; when the name holds
        // several, the first is taken.
        var kb = KbArticle.FindAll(Path.GetFileName(file.FilePath)).FirstOrDefault()
            ?? file.KbArticleId;
        // The normalized id is "KB" plus 6 to 8 digits, so skipping two characters leaves digits
        // only: "KB5012170" gives 5012170.
        if (kb is not null
            && KbArticle.TryNormalize(kb, out var normalized)
            && long.TryParse(normalized.AsSpan(2), NumberStyles.None, CultureInfo.InvariantCulture, out var number))
        {
            return number;
        }

        return null;
    }

    private sealed record OrderKey(
        PackageFileInfo File,
        int Index,
        int Rank,
        Version? Version,
        long? KbNumber)
    {
        /// <summary>
        /// 0 when a build is known, 1 with only a KB number, 2 with neither.
        /// </summary>
        internal int CumulativeGroup => Version is not null ? 0 : KbNumber is not null ? 1 : 2;
    }
}
