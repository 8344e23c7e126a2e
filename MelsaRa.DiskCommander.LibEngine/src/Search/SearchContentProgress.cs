namespace MelsaRa.DiskCommander.LibEngine.Search
{
    /// <summary>
    /// How far the content pass of a search is, as running counters a long-running search can
    /// publish on every batch it finishes.
    /// </summary>
    /// <param name="Candidates">Content candidates the query selected.</param>
    /// <param name="Read">Candidates already given a verdict.</param>
    /// <param name="FilesWithMatches">Verdicts that found the text.</param>
    /// <param name="TotalMatches">Matches found across those files.</param>
    /// <param name="SkippedBinary">Readable files classified as binary rather than text.</param>
    /// <param name="SkippedTooLarge">Files over the query's own inspection size limit.</param>
    /// <param name="SkippedUnreadable">Files that failed to open.</param>
    /// <param name="BytesRead">Bytes read while basing verdicts.</param>
    public readonly record struct SearchContentProgress(int Candidates, int Read,
        int FilesWithMatches, int TotalMatches, int SkippedBinary, int SkippedTooLarge,
        int SkippedUnreadable, long BytesRead)
    {
        /// <summary>Files examined but passed over, whatever the reason.</summary>
        public int Skipped => SkippedBinary + SkippedTooLarge + SkippedUnreadable;
    }
}
