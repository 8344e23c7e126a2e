namespace MelsaRa.Shared.UpdateManager.Library.Packages;

/// <summary>Computes supersedence truth over a single inspection's packages: u8750 is declared superseded by
/// u8755 only when u8755's published identity encodes a strictly newer version in the same KB family.</summary>
internal static class SupersedenceResolver
{
    /// <summary>Returns <paramref name="updates"/> with <see cref="InstalledUpdate.SupersededBy"/> set
    /// truthfully. The resolver never changes <see cref="PackageState.Superseded"/>: the caller already
    /// asserted that state from CBS evidence, which the deployment image is ground truth for.</summary>
    internal static IReadOnlyList<InstalledUpdate> Resolve(IReadOnlyList<InstalledUpdate> updates)
    {
        ArgumentNullException.ThrowIfNull(updates);

        // Highest-versioned live package per KB family; family names match case-insensitively, so
        // differently cased spellings share one slot.
        Dictionary<string, InstalledUpdate> newestByFamily = new(StringComparer.OrdinalIgnoreCase);
        foreach (InstalledUpdate update in updates)
        {
            // Only packages still present on the image can act as the newer one; superseded or
            // removed entries and ones without a parsed version never win.
            if (update.Identity is not { Version: not null } identity
                || update.State is not (PackageState.Installed or PackageState.Staged
                    or PackageState.UninstallPending or PackageState.PartiallyInstalled))
            {
                continue;
            }

            // Strict less-than keeps the first-seen package when two share a version, so input
            // order breaks ties.
            if (!newestByFamily.TryGetValue(identity.Family, out InstalledUpdate? current)
                || current.Identity!.Value.Version < identity.Version)
            {
                newestByFamily[identity.Family] = update;
            }
        }

        // Output keeps input length and order; unchanged entries are the same instances as the
        // input.
        InstalledUpdate[] resolved = new InstalledUpdate[updates.Count];
        for (int index = 0; index < updates.Count; index++)
        {
            InstalledUpdate update = updates[index];
            resolved[index] = update;
            // A superseded entry stays unlinked when its family has no live package or the newest
            // live one is not strictly newer, so SupersededBy is never set to an equal or older
            // package.
            if (update.State != PackageState.Superseded || update.Identity is not { Version: not null } identity
                || !newestByFamily.TryGetValue(identity.Family, out InstalledUpdate? newest)
                || newest.Identity!.Value.Version <= identity.Version)
            {
                continue;
            }

            resolved[index] = update with
            {
                SupersededBy = newest.PackageName
            };
        }

        return resolved;
    }
}
