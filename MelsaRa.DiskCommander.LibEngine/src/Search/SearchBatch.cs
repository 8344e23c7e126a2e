namespace MelsaRa.DiskCommander.LibEngine.Search
{
    /// <summary>
    /// One batch of results published while a search runs, so the viewer can show what has been
    /// found so far and extend it instead of replacing it.
    /// </summary>
    public sealed class SearchBatch
    {
        /// <param name="hits">Hits of this batch.</param>
        /// <param name="totalMatched">Matches found so far across all sources (the viewer's counter).</param>
        /// <param name="examined">Entries examined so far.</param>
        /// <param name="elapsed">Time since the search started.</param>
        /// <param name="content">Content results added in this batch, keyed by the hit path; null unless the query asked for content.</param>
        public SearchBatch(IReadOnlyList<SearchHit> hits, int totalMatched, long examined, TimeSpan elapsed,
            IReadOnlyDictionary<string, ContentResult> content = null)
        { Hits = hits; TotalMatched = totalMatched; Examined = examined; Elapsed = elapsed; Content = content; }

        /// <summary>New hits of this batch only; the caller extends what it has shown.</summary>
        public IReadOnlyList<SearchHit> Hits { get; }

        /// <summary>Content results added in this batch, keyed by the hit path; null unless the query asked for content.</summary>
        public IReadOnlyDictionary<string, ContentResult> Content { get; }

        /// <summary>Matches found so far across all sources.</summary>
        public int TotalMatched { get; }

        /// <summary>Entries examined so far.</summary>
        public long Examined { get; }

        /// <summary>Time since the search started, for throttling the viewer's redraw.</summary>
        public TimeSpan Elapsed { get; }
    }
}
