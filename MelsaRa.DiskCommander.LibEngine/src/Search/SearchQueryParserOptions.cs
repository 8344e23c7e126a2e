using System;
using System.Collections.Generic;
using MelsaRa.DiskCommander.LibEngine.DataStructures;

namespace MelsaRa.DiskCommander.LibEngine.Search
{
    /// <summary>
    /// Settings for parsing search queries. Categories are injected explicitly.
    /// </summary>
    public sealed class SearchQueryParserOptions
    {
        /// <summary>
        /// Scope given to the parsed query; defaults to <see cref="SearchScope.AllLocal"/>.
        /// </summary>
        public SearchScope Scope { get; init; } = SearchScope.AllLocal;

        /// <summary>
        /// How bare words are matched. Defaults to <see cref="SearchTermKind.Wildcard"/>.
        /// </summary>
        public SearchTermKind DefaultTermKind { get; init; } = SearchTermKind.Wildcard;

        /// <summary>
        /// Whether name matching is case-sensitive. Default: false.
        /// </summary>
        public bool CaseSensitive { get; init; }

        /// <summary>
        /// When false (default), <see cref="SearchNameTerm"/> matches the name only; when true,
        /// it matches the full path.
        /// </summary>
        public bool MatchFullPath { get; init; }

        /// <summary>
        /// Categories available to category filters, supplied by the host.
        /// </summary>
        public IReadOnlyList<FileCategory> FileCategories { get; init; }

        /// <summary>
        /// Optional default content-search options.
        /// </summary>
        public SearchContentQuery Content { get; init; }

        /// <summary>
        /// All settings come from init accessors; a default instance gives a name-only,
        /// case-insensitive wildcard search over all local disks.
        /// </summary>
        public SearchQueryParserOptions()
        {
        }
        /// <summary>
        /// Timestamp anchor for relative dates; defaults to the UTC time at which these
        /// options were created.
        /// </summary>
        public DateTime NowUtc { get; init; } = DateTime.UtcNow;
    }
}
