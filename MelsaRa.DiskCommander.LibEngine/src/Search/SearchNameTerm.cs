/*
 * Matches one pattern against either the bare name or the full path, as a case-aware substring, a
 * *-and-? wildcard or a regular expression. TryCreate is the only way to build a term: it rejects
 * empty patterns and compiles regex patterns up front, reporting an invalid one through its error
 * output. Matching then picks the subject by Target and dispatches on Kind. Regex matching is
 * time-bounded, and a timeout counts as no match. Narrowing is recognised only between substring
 * terms with the same target and case setting.
 */
using System;
using System.Text.RegularExpressions;

namespace MelsaRa.DiskCommander.LibEngine.Search
{
    /// <summary>
    /// A single name-matching term: a <see cref="SearchTermKind.Substring"/>, a
    /// <see cref="SearchTermKind.Wildcard"/> (<c>*</c>/<c>?</c>) or a
    /// <see cref="SearchTermKind.Regex"/>; <see cref="Target"/> chooses name versus full-path matching.
    /// </summary>
    public sealed class SearchNameTerm : SearchNameExpression
    {
        // Hostile-pattern protection is applied to every regex term.
        private static readonly TimeSpan RegexTimeout = TimeSpan.FromMilliseconds(250);

        /// <summary>
        /// Set only for Regex terms and null otherwise; Matches reads it only in the Regex branch.
        /// </summary>
        private readonly Regex Expression;

        private SearchNameTerm(string pattern, SearchTermKind kind, SearchTermTarget target, bool caseSensitive, Regex expression)
        {
            Pattern = pattern;
            Kind = kind;
            Target = target;
            CaseSensitive = caseSensitive;
            Expression = expression;
        }

        /// <summary>The bare term text, without regex delimiters.</summary>
        public string Pattern { get; }
        public SearchTermKind Kind { get; }
        public SearchTermTarget Target { get; }
        public bool CaseSensitive { get; }
        public override bool RequiresFullPath => Target == SearchTermTarget.FullPath;

        /// <summary>Compiles a term; <paramref name="error"/> explains an invalid regex.</summary>
        public static bool TryCreate(string pattern, SearchTermKind kind, SearchTermTarget target,
            bool caseSensitive, out SearchNameTerm term, out string error)
        {
            term = null;
            error = null;
            if (string.IsNullOrEmpty(pattern))
            {
                error = "empty term";
                return false;
            }
            Regex expression = null;
            if (kind == SearchTermKind.Regex)
            {
                try
                {
                    // An invalid pattern throws ArgumentException from the Regex constructor,
                    // which becomes the returned error text.
                    expression = CreateRegex(pattern, caseSensitive);
                }
                catch (ArgumentException exception)
                {
                    error = exception.Message;
                    return false;
                }
            }
            term = new SearchNameTerm(pattern, kind, target, caseSensitive, expression);
            return true;
        }

        private static Regex CreateRegex(string pattern, bool caseSensitive)
        {
            RegexOptions options = RegexOptions.CultureInvariant;
            if (!caseSensitive)
            {
                options |= RegexOptions.IgnoreCase;
            }
            try
            {
                // Tries the non-backtracking engine first and keeps the 250 ms timeout either way.
                return new Regex(pattern, options | RegexOptions.NonBacktracking, RegexTimeout);
            }
            catch (NotSupportedException)
            {
                // Non-backtracking constructs beyond the linear subset fall back to bounded matching.
                return new Regex(pattern, options, RegexTimeout);
            }
        }

        public override bool Matches(ReadOnlySpan<char> name, ReadOnlySpan<char> fullPath)
        {
            ReadOnlySpan<char> subject = Target == SearchTermTarget.FullPath ? fullPath : name;
            // An empty subject never matches, so even a lone "*" pattern rejects an empty name or
            // path.
            if (subject.IsEmpty)
            {
                return false;
            }
            StringComparison comparison = CaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            switch (Kind)
            {
                case SearchTermKind.Substring:
                    return subject.Contains(Pattern.AsSpan(), comparison);
                case SearchTermKind.Wildcard:
                    return IsWildcardMatch(subject, Pattern.AsSpan(), CaseSensitive);
                case SearchTermKind.Regex:
                    try
                    {
                        return Expression.IsMatch(subject);
                    }
                    catch (RegexMatchTimeoutException)
                    {
                        // A regex that runs past its timeout is treated as a non-match instead of
                        // failing the search.
                        return false;
                    }
            }
            // Reached only for a Kind value outside the three handled cases.
            return false;
        }

        /// <summary>
        /// Span wildcard matching that retries only from the last <c>*</c>; no allocation,
        /// invariant case handling.
        /// </summary>
        private static bool IsWildcardMatch(ReadOnlySpan<char> text, ReadOnlySpan<char> pattern, bool caseSensitive)
        {
            int ti = 0;
            int pi = 0;
            int starPattern = -1;
            int starText = 0;
            while (ti < text.Length)
            {
                if (pi < pattern.Length
                    && (pattern[pi] == '?' || SameChar(pattern[pi], text[ti], caseSensitive)))
                {
                    pi++;
                    ti++;
                    continue;
                }
                if (pi < pattern.Length && pattern[pi] == '*')
                {
                    // Remembers where the star is and lets it match zero characters first.
                    starPattern = pi++;
                    starText = ti;
                    continue;
                }
                if (starPattern >= 0)
                {
                    // On a mismatch after a star, the star absorbs one more text character and the
                    // pattern resumes just after it.
                    pi = starPattern + 1;
                    ti = ++starText;
                    continue;
                }
                return false;
            }
            // Once the text is used up, only trailing stars may remain unmatched; "ab*" against
            // "ab" succeeds here.
            while (pi < pattern.Length && pattern[pi] == '*')
            {
                pi++;
            }
            return pi == pattern.Length;
        }

        private static bool SameChar(char pattern, char text, bool caseSensitive)
        {
            // Checks exact equality before the invariant upper-case comparison, which runs only
            // when case is ignored.
            return pattern == text
                || (!caseSensitive && char.ToUpperInvariant(pattern) == char.ToUpperInvariant(text));
        }

        public override bool StructurallyEquals(SearchNameExpression other)
        {
            // The pattern is compared ordinally even for case-insensitive terms, so "Foo" and
            // "foo" count as different.
            return other is SearchNameTerm term
                && term.Kind == Kind
                && term.Target == Target
                && term.CaseSensitive == CaseSensitive
                && string.Equals(term.Pattern, Pattern, StringComparison.Ordinal);
        }

        protected override bool NarrowsSingle(SearchNameExpression other)
        {
            // A substring term that extends the previous one narrows it. "report" narrows "rep",
            // because any subject containing "report" also contains "rep". The prefix test follows
            // the term's own case setting.
            return other is SearchNameTerm previous
                && Kind == SearchTermKind.Substring
                && previous.Kind == SearchTermKind.Substring
                && Target == previous.Target
                && CaseSensitive == previous.CaseSensitive
                && Pattern.StartsWith(previous.Pattern,
                    CaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);
        }

        public override string ToString()
        {
            // Regex terms are shown between slashes; other kinds show their bare pattern.
            return Kind == SearchTermKind.Regex ? "/" + Pattern + "/" : Pattern;
        }
    }
}
