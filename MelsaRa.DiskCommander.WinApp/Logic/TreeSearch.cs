using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.DiskCommander.LibEngine.Search;
using MelsaRa.DiskCommander.WinApp.ViewModels;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.DiskCommander.WinApp.Logic;

/// <summary>
///     A source whose catalogue IS the loaded file tree — a backup, in place or mounted, an archive, or a kept
///     snapshot. Names and metadata come from the already-parsed <see cref="FileObject"/>s.
///     
///     Walking the tree is allocation-heavy (one full enumeration per scope), so the walked contents are cached per
///     scope, weakly: the cache can never keep a discarded tree alive.
/// </summary>
internal sealed class TreeSearch : ISearchCatalog
{
    /// <summary>
    ///     A name carrying a timestamp (a snapshot's kept name) stands in for the date the tree does not retain.
    /// </summary>
    private readonly bool NameCarriesDate;

    /// <summary>
    ///     The node whose contents are searched — a whole tree, or a subfolder being searched from.
    /// </summary>
    private readonly FileObject Start;

    public TreeSearch(FileObject start, string sourceKey, bool nameCarriesDate = false)
    {
        Start = start;
        SourceKey = sourceKey;
        NameCarriesDate = nameCarriesDate;
    }

    /// <summary>
    ///     A backup, named after its mounted volume when there is one, otherwise after the node itself.
    /// </summary>
    public static TreeSearch OfBackup(FileObject start)
    {
        return new TreeSearch(start, start.MountedImageVolume?.Name ?? start.Name ?? string.Empty);
    }

    /// <summary>
    ///     A kept snapshot of <paramref name="start"/> — its name, not its content, says what it is.
    /// </summary>
    public static TreeSearch OfSnapshot(FileObject start, FileObject snapshot)
    {
        return new TreeSearch(start, ResultLeafNode.KeptName(snapshot), nameCarriesDate: true);
    }

    /// <summary>
    ///     A search below <paramref name="start"/>, named after the archive it is inside, or after
    ///     <paramref name="start"/> itself when it is that archive.
    /// </summary>
    public static TreeSearch OfArchive(FileObject start)
    {
        var volume = start;
        // Climbs until a browsable archive or the root; with no archive above, the root's name is
        // used.
        while (!volume.IsBrowsableArchive && volume.Parent is { } parent)
            volume = parent;

        return new TreeSearch(start, volume.Name ?? start.Name ?? string.Empty);
    }

    /// <summary>
    ///     Every mounted backup volume, each as a source of its own.
    /// </summary>
    public static List<ISearchCatalog> OfOpenedBackups()
    {
        IEnumerable<FileObject> volumes = Enumerable.Empty<FileObject>();
        if (FileObject.MountedDrives?.HasChildren ?? false)
            volumes = FileObject.MountedDrives.Children;

        return volumes
            .Where(volume => volume.IsMountedImageVolume)
            .Select(volume => (ISearchCatalog)OfBackup(volume))
            .ToList();
    }

    public string SourceKey { get; }

    public string ScopeKey => SourceKey + "|" + Start.FullPath;

    public string ContentUnsupportedReason => Properties.Resources.Search_Source_NameOnly;

    /// <summary>
    /// The tree has no build time of its own, so the current time is reported each time this is
    /// read.
    /// </summary>
    public DateTime BuiltUtc => DateTime.UtcNow;

    /// <summary>
    /// Empty for a snapshot, whose name already carries its date, and when the volume has no
    /// analysis time later than DateTime.MinValue.
    /// </summary>
    public string Description => NameCarriesDate ||
                                 !(Start.GetVolume?.AnalysisCreated is { } analysed && analysed > DateTime.MinValue)
        ? string.Empty
        : string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            Properties.Resources.Search_Source_AsOf,
            Helpers.TimeFormatter.FormatPointInTime(new DateTimeOffset(analysed)));

    /// <summary>
    ///     Brute force: a walk's records are already in memory, so each is scanned against the
    ///     <see cref="SearchQuery"/>, the full path only when the query needs it.
    /// </summary>
    public IReadOnlyList<SearchHit> Search(SearchQuery query, CancellationToken cancellationToken, out long examined)
    {
        examined = 0;

        var source = Load(Start, SourceKey, cancellationToken);
        if (source == null)
            return [];

        var indexes = new System.Collections.Generic.List<int>();
        var matchesFullPath = query.RequiresFullPath;

        for (var i = 0; i < source.Count; ++i)
        {
            // Cancellation is polled once every 4096 records (when the low 12 bits of the index
            // are zero), keeping the token check off the hot path; a cancelled scan returns the
            // hits found so far rather than nothing.
            if ((i & 0xFFF) == 0 && cancellationToken.IsCancellationRequested)
                break;

            ++examined;

            // Metadata is tested first because it needs no string work; the name and then the full
            // path, the costlier checks, run only for records that survive it.
            if (!query.MatchesMetadata(
                    source.IsDirectory(i),
                    source.GetSize(i),
                    source.GetAllocatedSize(i),
                    source.GetCreationFiletime(i),
                    source.GetLastWriteFiletime(i),
                    source.GetAttributes(i)))
                continue;

            var name = source.GetName(i);
            if (!query.MatchesName(name.AsSpan()))
                continue;

            // The full path is consulted only when the query asks for it, so a name-only query
            // never touches the path list.
            if ((!matchesFullPath || query.MatchesFullPath(name.AsSpan(), source.GetFullPath(i).AsSpan(), false)))
                indexes.Add(i);
        }

        // Hits point into a subset that holds only the matching nodes, so each hit's index is its
        // position in the subset, not in the cached walk.
        var subset = source.Subset(indexes);
        var hits = new List<SearchHit>(indexes.Count);
        for (var i = 0; i < indexes.Count; ++i)
            hits.Add(new SearchHit(subset, i));

        return hits;
    }

    // A hit from a tree refers to the tree's own node, which can be looked up again from the hit.
    public static bool IsTreeHit(SearchHit hit) => hit.Source is TreeHitSource;

    public static FileObject? NodeOf(SearchHit hit) => (hit.Source as TreeHitSource)?.NodeAt(hit.Index);

    /// <summary>
    ///     Drops any cached walk that <paramref name="node"/> is part of — itself, an ancestor, or anything below
    ///     it. A file-operations pass changes the tree under a cached snapshot: without a reload, the next search
    ///     would match (and could open) entries that no longer exist.
    /// </summary>
    public static void ForgetTreeAt(FileObject node)
    {
        // Removing every ancestor covers cached walks that contain the node; a walk cached under
        // an ancestor would otherwise still list the old entries.
        for (FileObject? up = node; up != null; up = up.Parent)
            Cache.Remove(up);

        // The keys are copied to a list before removing, so the table is not changed while it is
        // being enumerated.
        foreach (var start in Cache.Select(entry => entry.Key).Where(start => start.IsChildOf(node)).ToList())
            Cache.Remove(start);
    }

    /// <summary>
    ///     Walks the whole tree below <paramref name="start"/> once and keeps its nodes with their paths. The cache
    ///     is keyed by <paramref name="start"/> alone, so the same scope searched under two source keys shares one walk.
    /// </summary>
    private static TreeHitSource? Load(FileObject start, string sourceKey, CancellationToken cancellationToken)
    {
        // A cached walk is reused whatever source key is asked for, so its VolumeRoot is the key
        // of the first search that walked this scope.
        if (Cache.TryGetValue(start, out var cached))
            return cached;

        try
        {
            var source = new TreeHitSource(sourceKey);
            var pending = new Stack<FileObject>();
            pending.Push(start);

            while (pending.Count > 0)
            {
                // A cancelled walk returns null and caches nothing, so a partial walk is never
                // served to a later search.
                if (cancellationToken.IsCancellationRequested)
                    return null;

                var children = pending.Pop().Children;
                if (children == null)
                    continue;

                // The children are copied before iterating, so a change to the live collection
                // during the walk does not break the enumeration.
                foreach (var child in children.ToArray())
                {
                    source.Add(child);
                    if (child.IsFolder)
                        pending.Push(child);
                }
            }

            // Only a completed walk is stored; AddOrUpdate replaces a walk another thread may have
            // stored for the same start meanwhile.
            Cache.AddOrUpdate(start, source);

            return source;
        }
        catch (Exception e)
        {
            // Any failure while walking ends up as an empty result for the search instead of an
            // exception.
            Internals.Log?.Error("Walking '" + start.Name + "' for a search failed", e);
            return null;
        }
    }

    /// <summary>
    ///     Walks of live trees, weakly held: a scope is walked once while it is alive, and its projection goes with
    ///     its tree.
    /// </summary>
    private static readonly ConditionalWeakTable<FileObject, TreeHitSource> Cache = [];

    private sealed class TreeHitSource : ICatalogHitSource
    {
        /// <summary>
        ///     The walked nodes, parallel to <see cref="Paths"/>.
        /// </summary>
        private readonly List<FileObject> Nodes = [];

        private readonly List<string> Paths = [];

        /// <summary>
        ///     What the hit's volume is called in the columns.
        /// </summary>
        public TreeHitSource(string volumeRoot)
        {
            VolumeRoot = volumeRoot;
        }

        public int Count => Nodes.Count;

        /// <summary>
        ///     The path is taken once during the walk rather than rebuilt for every search.
        /// </summary>
        public void Add(FileObject node)
        {
            Nodes.Add(node);
            Paths.Add(node.FullPath);
        }

        /// <summary>
        ///     The nodes at <paramref name="indexes"/>, copied into a source of their own.
        /// </summary>
        public TreeSearch.TreeHitSource Subset(List<int> indexes)
        {
            var subset = new TreeHitSource(VolumeRoot);
            foreach (var index in indexes)
            {
                subset.Nodes.Add(Nodes[index]);
                subset.Paths.Add(Paths[index]);
            }

            return subset;
        }

        public FileObject NodeAt(int index)
        {
            return Nodes[index];
        }

        public string VolumeRoot { get; }

        public string GetName(int index)
        {
            return Nodes[index].Name ?? string.Empty;
        }

        public string GetFullPath(int index)
        {
            return Paths[index];
        }

        public long GetSize(int index)
        {
            // Folders report size 0, so size filters match them only against zero.
            return Nodes[index].IsFolder ? 0 : Nodes[index].Size;
        }

        public long GetAllocatedSize(int index)
        {
            return Nodes[index].IsFolder ? 0 : Nodes[index].SizeOnDisk;
        }

        public long GetCreationFiletime(int index)
        {
            return Filetime(Nodes[index].CreationTimeUtc);
        }

        public long GetLastWriteFiletime(int index)
        {
            return Filetime(Nodes[index].LastWriteTimeUtc);
        }

        public uint GetAttributes(int index)
        {
            return (uint)Nodes[index].RawFileAttributes;
        }

        public bool IsDirectory(int index)
        {
            return Nodes[index].IsFolder;
        }

        private static long Filetime(DateTime utc)
        {
            // A missing timestamp (default DateTime) maps to 0; so does one that ToFileTimeUtc
            // rejects, such as a date before 1601.
            if (utc == default)
                return 0;

            try
            {
                return utc.ToFileTimeUtc();
            }
            catch (ArgumentOutOfRangeException)
            {
                return 0;
            }
        }
    }
}
