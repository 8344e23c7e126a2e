namespace MelsaRa.DiskCommander.LibEngine.Search
{
    /// <summary>Tuning for one search run; the defaults suit an interactive viewer.</summary>
    public sealed class SearchRunOptions
    {
        /// <summary>
        /// The viewer's current results. When set, the run is a narrowing pass over this set
        /// instead of a walk over the disks.
        /// </summary>
        public SearchResultSet Previous { get; init; }

        /// <summary>
        /// Cooperative cancellation: polled while the search runs, so asking it to stop ends the
        /// search with the partial result. Must not throw.
        /// </summary>
        public Func<bool> ShouldYield { get; init; }

        /// <summary>When set, only the content catalogs are searched.</summary>
        public bool CatalogsOnly { get; init; }

        /// <summary>Rows or entries packed into one published batch.</summary>
        public int BatchSize { get; init; } = 512;

        /// <summary>Cap on the returned rows.</summary>
        public int MaxResults { get; init; } = 5_000_000;

        /// <summary>
        /// Build an on-demand source's missing index for volumes this search skipped.
        /// </summary>
        public bool BuildMissingIndexes { get; init; } = true;

        /// <summary>
        /// Ceiling on the matched lines a search records per file when the query asks for them.
        /// </summary>
        public int MaxMatchesPerFile { get; init; } = 20;

        /// <summary>Content sources, reading each candidate's matched lines. Empty by default.</summary>
        public IReadOnlyList<ISearchCatalog> Catalogs { get; init; } = Array.Empty<ISearchCatalog>();

        /// <summary>
        /// Archive content inspector, consulted when the query asks for names an archive holds.
        /// Optional.
        /// </summary>
        public IArchiveSearch Archives { get; init; }
    }
}
