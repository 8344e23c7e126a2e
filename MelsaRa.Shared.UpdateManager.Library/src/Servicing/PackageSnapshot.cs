using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.UpdateManager.Library.Packages;
using MelsaRa.Shared.WinRE.Dism;

namespace MelsaRa.Shared.UpdateManager.Library.Servicing
{
    /// <summary>
    /// The package names, states and release types of an image.
    /// </summary>
    internal readonly record struct PackageSnapshotEntry(
        string Name,
        PackageState State,
        PackageReleaseType ReleaseType);

    /// <summary>
    /// The package listing of an image at a point in time. Two snapshots are compared
    /// to find what an operation added or removed.
    /// </summary>
    internal sealed class PackageSnapshot
    {
        /// <summary>The snapshot of an image without packages; the fallback when a listing is unavailable.</summary>
        internal static PackageSnapshot Empty { get; } = new PackageSnapshot(
            new System.Collections.Generic.List<PackageSnapshotEntry>(),
            new System.Collections.Generic.Dictionary<string, PackageSnapshotEntry>(System.StringComparer.OrdinalIgnoreCase));

        /// <summary>
        /// Listing order of the snapshot, which GetAddedSince and GetRemovedSince walk so their
        /// results follow that order.
        /// </summary>
        private readonly System.Collections.Generic.List<PackageSnapshotEntry> _entries;
        /// <summary>
        /// Holds the same entries as _entries keyed by name ignoring case; the two never disagree
        /// because From fills both from one pass.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, PackageSnapshotEntry> _byName;

        private PackageSnapshot(
            System.Collections.Generic.List<PackageSnapshotEntry> entries,
            System.Collections.Generic.Dictionary<string, PackageSnapshotEntry> byName)
        {
            _entries = entries;
            _byName = byName;
        }

        /// <summary>The packages in the order DISM lists them.</summary>
        internal System.Collections.Generic.IReadOnlyList<PackageSnapshotEntry> Entries => _entries;

        /// <summary>Gets the package count.</summary>
        internal int Count => _entries.Count;

        /// <summary>Reads the package listing of an open session.</summary>
        internal static PackageSnapshot Take(IDismImageSession session)
        {
            System.ArgumentNullException.ThrowIfNull(session, nameof(session));
            return From(session.GetPackages());
        }

        /// <summary>Builds a snapshot from package information structs; the testable core of <see cref="Take"/>.</summary>
        internal static PackageSnapshot From(System.Collections.Generic.IEnumerable<DismPackage> packages)
        {
            System.ArgumentNullException.ThrowIfNull(packages, nameof(packages));
            var entries = new System.Collections.Generic.List<PackageSnapshotEntry>();
            var byName = new System.Collections.Generic.Dictionary<string, PackageSnapshotEntry>(System.StringComparer.OrdinalIgnoreCase);
            foreach (DismPackage package in packages)
            {
                // Null entries and blank names are dropped rather than thrown on, so a partly bad
                // listing still yields a usable snapshot.
                if (package is null || string.IsNullOrWhiteSpace(package.PackageName))
                {
                    continue;
                }
                var entry = new PackageSnapshotEntry(
                    package.PackageName,
                    PackageMapper.MapState(package.PackageState),
                    PackageMapper.MapReleaseType(package.ReleaseType));
                // Only the first entry for a name, compared ignoring case, enters both
                // collections, so Count counts distinct names.
                if (!byName.TryAdd(entry.Name, entry))
                {
                    // A duplicate name would make differencing ambiguous; the first entry wins.
                    Internals.Log?.Info("Package {0} listed twice by DISM; the second entry is ignored.", entry.Name);
                    continue;
                }
                entries.Add(entry);
            }
            return new PackageSnapshot(entries, byName);
        }

        /// <summary>Looks up a package by name, case-insensitively.</summary>
        internal bool TryGet(string packageName, out PackageSnapshotEntry entry)
        {
            // A null or empty name is never in the listing; returning false here also keeps the
            // dictionary from throwing on a null key.
            if (string.IsNullOrEmpty(packageName))
            {
                entry = default;
                return false;
            }
            return _byName.TryGetValue(packageName, out entry);
        }

        /// <summary>Gets the state of a package; <c>null</c> when it is not in the listing.</summary>
        internal PackageState? GetState(string packageName)
        {
            return TryGet(packageName, out PackageSnapshotEntry entry) ? entry.State : null;
        }

        /// <summary>Reports whether a package is present and usable in the image.</summary>
        internal bool IsPresent(string packageName)
        {
            return TryGet(packageName, out PackageSnapshotEntry entry) && IsPresentState(entry.State);
        }

        /// <summary>
        /// The packages staged, installed, pending installation or partially installed in
        /// this snapshot that are absent or in another state in <paramref name="before"/> —
        /// what an operation added.
        /// </summary>
        internal System.Collections.Generic.IReadOnlyList<string> GetAddedSince(PackageSnapshot before)
        {
            System.ArgumentNullException.ThrowIfNull(before, nameof(before));
            var added = new System.Collections.Generic.List<string>();
            foreach (PackageSnapshotEntry entry in _entries)
            {
                // Only states that put a package in the image count as added; a package now
                // Removed or UninstallPending is never reported here.
                if (entry.State is not (PackageState.Staged or PackageState.Installed or PackageState.InstallPending or PackageState.PartiallyInstalled))
                {
                    continue;
                }
                // A state change also counts: a package Staged before and Installed now is
                // reported as added, as is one that goes from Installed to InstallPending.
                if (!before.TryGet(entry.Name, out PackageSnapshotEntry prior) || prior.State != entry.State)
                {
                    added.Add(entry.Name);
                }
            }
            return added;
        }

        /// <summary>
        /// The packages present in <paramref name="before"/> that are absent, no longer
        /// present or newly pending removal here — what an operation removed directly or
        /// via supersedence.
        /// </summary>
        internal System.Collections.Generic.IReadOnlyList<string> GetRemovedSince(PackageSnapshot before)
        {
            System.ArgumentNullException.ThrowIfNull(before, nameof(before));
            var removed = new System.Collections.Generic.List<string>();
            foreach (PackageSnapshotEntry entry in before._entries)
            {
                // A package absent or unset before cannot be removed by the operation, so it is
                // skipped.
                if (!IsPresentState(entry.State))
                {
                    continue;
                }
                // Three ways to count as removed: gone from this listing, now None or Removed, or
                // newly UninstallPending. One already UninstallPending before is not reported
                // again.
                if (!TryGet(entry.Name, out PackageSnapshotEntry current)
                    || !IsPresentState(current.State)
                    || (current.State == PackageState.UninstallPending && entry.State != PackageState.UninstallPending))
                {
                    removed.Add(entry.Name);
                }
            }
            return removed;
        }

        /// <summary>
        /// Classifies a package state as present. Only the unset state and Removed no longer
        /// mean a usable, listed package; UninstallPending still counts as present so a
        /// pending removal is queryable.
        /// </summary>
        private static bool IsPresentState(PackageState state)
        {
            // Every state other than None and Removed counts as present, including Staged, pending
            // and partial states.
            return state is not PackageState.None and not PackageState.Removed;
        }
    }
}
