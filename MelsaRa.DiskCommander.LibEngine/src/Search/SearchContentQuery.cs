using System;
using MelsaRa.DiskCommander.LibEngine.Search;
namespace MelsaRa.DiskCommander.LibEngine.Search
{
    /// <summary>
    /// Options for searching the contents of files.
    /// </summary>
    public sealed record SearchContentQuery
    {
        /// <summary>
        /// 64 MiB, that is 67,108,864 bytes.
        /// </summary>
        public const long DefaultMaxFileSizeInBytes = 64 * 1024 * 1024;

        /// <summary>The text to look for.</summary>
        public string Text { get; init; } = String.Empty;

        public SearchContentMode Mode { get; init; } = SearchContentMode.Literal;

        public bool CaseSensitive { get; init; } = false;

        /// <summary>
        /// Whether binary files are skipped; on by default.
        /// </summary>
        public bool SkipBinaryFiles { get; init; } = true;

        /// <summary>
        /// The largest file size, in bytes, that is searched.
        /// </summary>
        public long MaxFileSizeInBytes { get; init; } = DefaultMaxFileSizeInBytes;

        /// <summary>
        /// The name of the text encoding to read files with.
        /// </summary>
        public string EncodingName { get; init; } = null;

        /// <summary>
        /// A null or empty text counts as no content search.
        /// </summary>
        public bool IsEmpty => String.IsNullOrEmpty(Text);

        /// <summary>
        /// True if this query can only match what <paramref name="previous"/> matched, so its hits
        /// may be reused rather than rescanning. All options must agree; AnyOf and regular
        /// expression queries must have the same text, other queries must extend the previous text.
        /// </summary>
        public bool Narrows(SearchContentQuery previous)
        {
            if (previous == null)
            {
                return false;
            }
            // Any differing option can change which files are read or how text matches, so earlier
            // hits would not be a superset.
            if (this.Mode != previous.Mode
                || this.CaseSensitive != previous.CaseSensitive
                || this.SkipBinaryFiles != previous.SkipBinaryFiles
                || this.MaxFileSizeInBytes != previous.MaxFileSizeInBytes
                || !String.Equals(this.EncodingName, previous.EncodingName, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            switch (Mode)
            {
                case SearchContentMode.AnyOf:
                case SearchContentMode.RegularExpression:
                    // Changing an AnyOf list or a pattern can widen the result, so only identical
                    // text allows reuse.
                    return String.Equals(Text, previous.Text, StringComparison.Ordinal);
                default:
                    // A literal that extends the previous one can only match where the shorter
                    // did; for example "report2" narrows "report". The comparison follows the
                    // query's own case rule.
                    return Text.StartsWith(previous.Text,
                        CaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
