using System;
using System.Linq;

namespace MelsaRa.DiskCommander.LibEngine.Search
{
    /// <summary>
    /// Result of parsing a search query: the query on success, otherwise the diagnostic
    /// and the span it refers to. Equality covers the query and the diagnostic fields.
    /// </summary>
    public readonly record struct SearchQueryParseResult
    {
        /// <summary>
        /// The parsed query; a failure yields <see cref="SearchQuery.Empty"/>.
        /// </summary>
        public SearchQuery Query { get; }

        /// <summary>
        /// Non-null diagnostic when parsing fails. Callers pair <see cref="Error"/> with
        /// <see cref="ErrorPosition"/> and <see cref="ErrorLength"/>.
        /// </summary>
        public string Error { get; }

        /// <summary>
        /// Character position of the failure. A value of 0 is valid when the failure occurs
        /// at the first character.
        /// </summary>
        public int ErrorPosition { get; }

        /// <summary>
        /// Length of the failing span; at least 1 on failure, 0 on success.
        /// </summary>
        public int ErrorLength { get; }

        /// <summary>True when parsing produced no error.</summary>
        public bool IsValid => Error is null;

        /// <summary>
        /// Private; build instances through Success or Failure so that Error, position and length
        /// stay consistent.
        /// </summary>
        private SearchQueryParseResult(SearchQuery query, string error, int errorPosition, int errorLength)
        {
            Query = query;
            Error = error;
            ErrorPosition = errorPosition;
            ErrorLength = errorLength;
        }

        internal static SearchQueryParseResult Success(SearchQuery query)
        {
            // Success has a null Error and a zero position and length, so IsValid is true.
            return new SearchQueryParseResult(query, null, 0, 0);
        }

        internal static SearchQueryParseResult Failure(string error, int position, int length)
        {
            // A failure always highlights at least one character.
            return new SearchQueryParseResult(SearchQuery.Empty, error, position, Math.Max(1, length));
        }
    }
}
