namespace MelsaRa.DiskCommander.LibEngine.Search
{
    /// <summary>
    /// One finished search: the hits, the per-source status, and the leases keeping the shared
    /// indexes the hits were read from loaded. Dispose the set when the results are gone.
    /// </summary>
    public sealed class SearchResultSet : IDisposable
    {
        /// <summary>
        /// The set owns these leases from construction on. Each keeps a shared index loaded until
        /// it is disposed here, so hits read from that index stay valid only while the set is
        /// alive.
        /// </summary>
        private readonly List<SearchIndexLease> Leases;

        /// <param name="contentByPath">
        /// Matched lines per content-searched hit, keyed by the hit's full path. Null when the
        /// search was a pure name search; <see cref="ContentFor"/> then answers null for every hit.
        /// </param>
        /// <param name="content">Progress of the content pass; default for a pure name search.</param>
        internal SearchResultSet(SearchQuery query, IReadOnlyList<SearchHit> hits, List<SearchIndexLease> leases,
            IReadOnlyList<SearchSourceStatus> sources, long examined, TimeSpan elapsed, bool isComplete, bool wasNarrowed,
            IReadOnlyDictionary<string, ContentResult> contentByPath = null, SearchContentProgress content = default)
        {
            // The hits, sources and content dictionary are stored as given, not copied, so the
            // caller must not modify them after handing them over.
            Query = query; Hits = hits; Leases = leases; Sources = sources;
            Examined = examined; Elapsed = elapsed; IsComplete = isComplete; WasNarrowed = wasNarrowed;
            ContentByPath = contentByPath;
            // Defaults to all zeros for a name search, so Candidates reads zero rather than
            // indicating that the content pass failed.
            Content = content;
        }

        /// <summary>Content results keyed by hit path, when the query asked for content; otherwise null.</summary>
        public IReadOnlyDictionary<string, ContentResult> ContentByPath { get; }

        /// <summary>Progress of the content pass; <see cref="SearchContentProgress.Candidates"/> is zero for a pure name search.</summary>
        public SearchContentProgress Content { get; }

        /// <summary>True when this search was content-inclusive, so <see cref="ContentFor"/> may answer rather than always null.</summary>
        public bool HasContentResults => ContentByPath is not null;

        /// <summary>
        /// Matched lines for the hit at <paramref name="fullPath"/>, or null when there are none
        /// recorded for it.
        /// </summary>
        public ContentResult ContentFor(string fullPath) =>
            ContentByPath is not null && ContentByPath.TryGetValue(fullPath, out var result) ? result : null;

        /// <summary>The query these results answer.</summary>
        public SearchQuery Query { get; }

        /// <summary>Matching hits across all sources.</summary>
        public IReadOnlyList<SearchHit> Hits { get; }

        /// <summary>One status per source.</summary>
        public IReadOnlyList<SearchSourceStatus> Sources { get; }

        /// <summary>Entries examined.</summary>
        public long Examined { get; }

        /// <summary>Time the search took.</summary>
        public TimeSpan Elapsed { get; }

        /// <summary>True when the search covered everything it was asked to.</summary>
        public bool IsComplete { get; }

        /// <summary>True when the run was a pass through a previous result set instead of a walk over the disks.</summary>
        public bool WasNarrowed { get; }

        /// <summary>Number of hits.</summary>
        public int Count => Hits.Count;

        /// <summary>Release the shared indexes this result set was read from.</summary>
        public void Dispose()
        {
            // Every lease is released exactly once per call. Clearing afterwards makes a repeated
            // Dispose a no-op instead of releasing the same indexes again.
            foreach (var lease in Leases) lease.Dispose();
            Leases.Clear();
        }
    }
}
