/*
 * A single search filter that combines a name pattern with optional date, size, path-length and
 * category criteria, each chosen through an enum and turned into a range. The pattern is a plain
 * match-or-contains text unless it holds '?' or '*'. In that case it is split on semicolons into
 * case-insensitive wildcard alternatives. IsMatching requires some data to be set and then ANDs
 * every test, while IsCriteriaMatching does the same without the pattern. Range bounds are
 * recomputed from DateTime.Today and size constants on each read. Equals compares every setting,
 * so lists of filters can detect duplicates.
 */
using System;
using System.Xml.Serialization;
using MelsaRa.DiskStat.LibEngine.Localization;
using MelsaRa.Shared.Lib.Base.Support;

namespace MelsaRa.DiskStat.LibEngine.DataStructures
{
    [System.Serializable]
    public class Filter
    {
        /// <summary>
        /// Separates alternative wildcard patterns, for example "*.jpg;*.png".
        /// </summary>
        private const char PATTERN_SEPARATOR = ';';
        public string Pattern { get; set; } = string.Empty;
        /// <summary>
        /// Derived from Pattern, not stored: "report" gives Contains and "*.txt" gives Wildcard.
        /// Being get-only, it is not written by XmlSerializer.
        /// </summary>
        public FilterPatternModeEnum PatternMode
        {
            get
            {
                if (!Pattern.HasWildcards('?', '*')) { return FilterPatternModeEnum.Contains; }
                return FilterPatternModeEnum.Wildcard;
            }
        }
        /// <summary>
        /// AllSubFolders is the default here and again in ResetOptions; CheckSubFolders reads this
        /// value.
        /// </summary>
        public FilterScopeEnum Scope
        {
            get; set;
        } = FilterScopeEnum.AllSubFolders;
        public FilterDateModifiedEnum DateModified
        {
            get; set;
        }
        public FilterSizeEnum Size
        {
            get; set;
        }
        public FilterPathLengthEnum PathLength
        {
            get; set;
        }
        /// <summary>
        /// Null means no category restriction; IsCategoryMatching then accepts everything.
        /// </summary>
        public FileCategory FileCategory { get; set; }
        /// <summary>
        /// Emptying the pattern also makes PatternMode report Contains.
        /// </summary>
        public void ClearPattern()
        {
            this.Pattern = string.Empty;
        }
        /// <summary>
        /// A filter with nothing set returns false here, whereas IsCriteriaMatching returns true in
        /// that case. The &amp;&amp; chain stops at the first failing test. The pattern is checked
        /// against the bare name, while path length and category use fullname.
        /// </summary>
        public bool IsMatching(string fullname, string name, string extension, bool isFile, long size, DateTime dateModified)
        {
            if (!HasData)
            {
                return false;
            }

            return IsPatternMatching(name)
                   && IsSizeInRange(size)
                   && IsDateModifiedInRange(dateModified)
                   && IsPathLengthInRange(fullname)
                   && IsCategoryMatching(fullname, extension, isFile);
        }
        /// <summary>
        /// Clears every criterion except Pattern; call ClearPattern as well to empty the filter
        /// completely.
        /// </summary>
        public void ResetOptions()
        {
            Scope = FilterScopeEnum.AllSubFolders;
            DateModified = FilterDateModifiedEnum.None;
            this.Size = FilterSizeEnum.None;
            this.PathLength = FilterPathLengthEnum.None;
            this.FileCategory = null;
        }
        /// <summary>
        /// Pattern is ignored here, so this answers only whether the date, size, path-length and
        /// category settings accept the item.
        /// </summary>
        public bool IsCriteriaMatching(string fullname, string extension, bool isFile, long size, DateTime dateModified)
        {
            // No criteria set
            if (this.DateModified == FilterDateModifiedEnum.None
                && this.Size == FilterSizeEnum.None
                && this.PathLength == FilterPathLengthEnum.None
                && this.FileCategory == null
                )
            {
                return true;
            }
            // All four tests are evaluated before they are combined, unlike the short-circuit
            // chain in IsMatching.
            var sizeMatch = IsSizeInRange(size);
            var dateMatch = IsDateModifiedInRange(dateModified);
            var pathLengthMatch = IsPathLengthInRange(fullname);
            var categoryMatch = IsCategoryMatching(fullname, extension, isFile);


            return sizeMatch && dateMatch && pathLengthMatch && categoryMatch;
        }
        public bool IsPatternMatching(string name)
        {
            // If no pattern is set, then always match
            if (string.IsNullOrEmpty(Pattern))
            {
                return true;
            }

            // Check pattern mode
            if (PatternMode == FilterPatternModeEnum.Wildcard)
            {
                return IsWildcardMatch(name, Pattern);
            }
            // Contains mode delegates to the shared IsMatchOrContains extension with the whole
            // Pattern, semicolons included.
            return name.IsMatchOrContains(this.Pattern);
            
        }
        // Handles wildcard matching with multiple patterns
        private bool IsWildcardMatch(string name, string pattern)
        {
            // An empty name never matches. An empty pattern matches, though IsPatternMatching has
            // already returned for that case before calling here.
            if (string.IsNullOrEmpty(name)) return false;
            if (string.IsNullOrEmpty(pattern)) return true;

            // Replace semicolons with OR logic for patterns
            var patterns = pattern.Split(new[] { PATTERN_SEPARATOR }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var singlePattern in patterns)
            {
                // Surrounding spaces are trimmed, so "*.jpg; *.png" works. A pattern made only of
                // separators yields no entries and therefore no match.
                var trimmedPattern = singlePattern.Trim();
                if (MatchSingleWildcard(name, trimmedPattern))
                {
                    return true;
                }
            }
            return false;
        }

        // Helper method to match a single wildcard pattern
        private bool MatchSingleWildcard(string text, string pattern)
        {
            // This is a greedy matcher that backtracks to the last '*'. tempStarIdx holds the
            // pattern position of that star, and starIdx the text position it started absorbing
            // from. On a mismatch the star takes one more character and matching resumes just
            // after it. Worked example: for "a.txt" against "*.t?t", the star is recorded, '.'
            // fails against 'a', the star absorbs 'a', and the rest matches. The end is reached
            // with pIdx equal to 5, the pattern length, so the result is true.
            int tIdx = 0, pIdx = 0;
            int starIdx = -1, tempStarIdx = -1;
            int textLen = text.Length;
            int patLen = pattern.Length;

            // Convert to lowercase for case-insensitive comparison
            text = text.ToLowerInvariant(); // Use ToLowerInvariant for consistency
            // Both sides are lowered with the invariant culture, so "Photo.JPG" matches "*.jpg".
            pattern = pattern.ToLowerInvariant();

            while (tIdx < textLen)
            {
                if (pIdx < patLen && (pattern[pIdx] == '?' || pattern[pIdx] == text[tIdx]))
                {
                    tIdx++;
                    pIdx++;
                }
                else if (pIdx < patLen && pattern[pIdx] == '*')
                {
                    tempStarIdx = pIdx;
                    starIdx = tIdx;
                    pIdx++;
                }
                else if (tempStarIdx != -1)
                {
                    pIdx = tempStarIdx + 1;
                    starIdx++;
                    tIdx = starIdx;
                }
                else
                {
                    // A mismatch with no earlier '*' to fall back on ends the match at once, for
                    // example "abc" against "x*".
                    return false;
                }
            }

            // Trailing stars can match nothing, so "abc" against "abc**" succeeds; any other
            // leftover pattern character makes it fail.
            while (pIdx < patLen && pattern[pIdx] == '*')
            {
                pIdx++;
            }
            return pIdx == patLen;
        }
        /// <summary>
        /// This is the inclusive lower bound at local midnight, and null means open-ended. ThisWeek
        /// covers today and the six days before it. LastWeek starts 13 days back and, through
        /// DateModifiedTo, ends at midnight six days back. LastMonth and LastYear start on the
        /// first day of the previous month or year.
        /// </summary>
        private DateTime? DateModifiedFrom
        {
            get
            {
                var dateToUse = DateTime.Today;
                switch (this.DateModified)
                {
                    case FilterDateModifiedEnum.None:
                        return null;
                    case FilterDateModifiedEnum.Today:
                        return dateToUse;
                    case FilterDateModifiedEnum.Yesterday:
                        return dateToUse.AddDays(-1);
                    case FilterDateModifiedEnum.ThisWeek:
                        return dateToUse.AddDays(-6);
                    case FilterDateModifiedEnum.LastWeek:
                        return dateToUse.AddDays(-13);
                    case FilterDateModifiedEnum.ThisMonth:
                        return new DateTime(dateToUse.Year, dateToUse.Month, 1);
                    case FilterDateModifiedEnum.LastMonth:
                        dateToUse = dateToUse.AddMonths(-1);
                        return new DateTime(dateToUse.Year, dateToUse.Month, 1);
                    case FilterDateModifiedEnum.ThisYear:
                        return new DateTime(dateToUse.Year, 1, 1);
                    case FilterDateModifiedEnum.LastYear:
                        dateToUse = dateToUse.AddYears(-1);
                        return new DateTime(dateToUse.Year, 1, 1);
                    default:
                        return null;
                }
            }
        }

        /// <summary>
        /// This is the inclusive upper bound, and null means open-ended for the current-period
        /// choices. For Yesterday it is today's midnight, so a time of exactly 00:00 today falls
        /// inside Yesterday as well as Today. LastMonth ends at midnight on the first of the
        /// current month, and LastYear at January 1 of the current year.
        /// </summary>
        private DateTime? DateModifiedTo
        {
            get
            {
                var dateToUse = DateTime.Today;
                switch (this.DateModified)
                {
                    case FilterDateModifiedEnum.None:
                        return null;
                    case FilterDateModifiedEnum.Today:
                        return null;
                    case FilterDateModifiedEnum.Yesterday:
                        return dateToUse;
                    case FilterDateModifiedEnum.ThisWeek:
                        return null;
                    case FilterDateModifiedEnum.LastWeek:
                        return dateToUse.AddDays(-6);
                    case FilterDateModifiedEnum.ThisMonth:
                        return null;
                    case FilterDateModifiedEnum.LastMonth:
                        return new DateTime(dateToUse.Year, dateToUse.Month, 1);
                    case FilterDateModifiedEnum.ThisYear:
                        return null;
                    case FilterDateModifiedEnum.LastYear:
                        return new DateTime(dateToUse.Year, 1, 1);
                    default:
                        return null;
                }
            }
        }
        /// <summary>
        /// Both bounds are inclusive and are recomputed from DateTime.Today on every read, so the
        /// same filter accepts different dates on different days.
        /// </summary>
        public bool IsDateModifiedInRange(DateTime dateTime)
        {
            if (this.DateModifiedFrom != null)
            {
                if (dateTime < this.DateModifiedFrom)
                {
                    return false;
                }
            }
            if (this.DateModifiedTo != null)
            {
                if (dateTime > this.DateModifiedTo)
                {
                    return false;
                }
            }
            return true;
        }
        private const long KB = 1024;
        private const long MB = 1024 * 1024;
        /// <summary>
        /// GB is a long, so 2 * GB is computed in long arithmetic as 2147483648, which is above the
        /// int range.
        /// </summary>
        private const long GB = 1024 * 1024 * 1024;
        // 0 Byte
        // 1  - 32 KB
        // 32 - 1024 KB
        // 1  - 64    MB
        // 64 - 256   MB
        // 256 - 2048 MB
        // > 2     GB
        private long? SizeInBytesFrom
        {
            get
            {
                switch (this.Size)
                {
                    case FilterSizeEnum.None:
                        return null;
                    case FilterSizeEnum.Empty:
                        return 0;
                    case FilterSizeEnum.Tiny:
                        return 1;
                    case FilterSizeEnum.Small:
                        return 32 * KB;
                    case FilterSizeEnum.Medium:
                        return MB;
                    case FilterSizeEnum.Large:
                        return 64 * MB;
                    case FilterSizeEnum.XLarge:
                        return 256 * MB;
                    case FilterSizeEnum.XXLarge:
                        return 2 * GB;
                    default:
                        return null;
                }
            }
        }

        private long? SizeInBytesTo
        {
            get
            {
                switch (this.Size)
                {
                    case FilterSizeEnum.None:
                        return null;
                    case FilterSizeEnum.Empty:
                        return 1;
                    case FilterSizeEnum.Tiny:
                        return 32 * KB;
                    case FilterSizeEnum.Small:
                        return MB;
                    case FilterSizeEnum.Medium:
                        return 64 * MB;
                    case FilterSizeEnum.Large:
                        return 256 * MB;
                    case FilterSizeEnum.XLarge:
                        return 2 * GB;
                    case FilterSizeEnum.XXLarge:
                        return null;
                    default:
                        return null;
                }
            }
        }
        /// <summary>
        /// The size must lie between SizeInBytesFrom and SizeInBytesTo inclusive; a null bound on
        /// either side is not checked.
        /// </summary>
        public bool IsSizeInRange(long size)
        {
            if (this.SizeInBytesFrom != null)
            {
                if (size < this.SizeInBytesFrom && this.SizeInBytesFrom != null)
                {
                    return false;
                }
            }
            if (this.SizeInBytesTo != null)
            {
                if (size > this.SizeInBytesTo && this.SizeInBytesTo != null)
                {
                    return false;
                }
            }
            return true;
        }
        // 0 - 99, 100 - 199, 200 - 259, 260 - 499, 500 and more
        private int? PathLengthFrom
        {
            get
            {
                switch (this.PathLength)
                {
                    case FilterPathLengthEnum.None:
                        return null;
                    case FilterPathLengthEnum.Short:
                        return 0;
                    case FilterPathLengthEnum.Medium:
                        return 100;
                    case FilterPathLengthEnum.Long:
                        return 200;
                    case FilterPathLengthEnum.VeryLong:
                        return 260;
                    case FilterPathLengthEnum.ExtraLong:
                        return 500;
                    default:
                        return null;
                }
            }
        }
        private int? PathLengthTo
        {
            get
            {
                switch (this.PathLength)
                {
                    case FilterPathLengthEnum.None:
                        return null;
                    case FilterPathLengthEnum.Short:
                        return 99;
                    case FilterPathLengthEnum.Medium:
                        return 199;
                    case FilterPathLengthEnum.Long:
                        return 259;
                    case FilterPathLengthEnum.VeryLong:
                        return 499;
                    case FilterPathLengthEnum.ExtraLong:
                        return null;
                    default:
                        return null;
                }
            }
        }
        public bool IsPathLengthInRange(string fullPath)
        {
            // A null or empty path passes every length range, even when PathLength is set.
            if (string.IsNullOrEmpty(fullPath))
            {
                return true;
            }

            // The length counts every character of the full path string, including the drive and
            // separators.
            var pathLength = fullPath.Length;
            if (this.PathLengthFrom != null)
            {
                if (pathLength < this.PathLengthFrom && this.PathLengthFrom != null)
                {
                    return false;
                }
            }
            if (this.PathLengthTo != null)
            {
                if (pathLength > this.PathLengthTo && this.PathLengthTo != null)
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// The tests run in the same order as the category lookup in FileCategoryCollection: path,
        /// then exact file (files only), then extension. Any one succeeding is enough.
        /// </summary>
        public bool IsCategoryMatching(string fullname, string extension, bool isFile)
        {
            if (this.FileCategory == null)
            {
                return true;
            }
            if (this.FileCategory.IsPathMatching(fullname))
            {
                return true;
            }
            if (isFile && this.FileCategory.IsFileMatching(fullname))
            {
                return true;
            }
            if (this.FileCategory.IsFileExtensionMatching(extension))
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Any single set item makes this true. Scope is not counted, so a filter that changes only
        /// Scope has no data.
        /// </summary>
        public bool HasData
        {
            get
            {
                return !string.IsNullOrEmpty(Pattern)
                    || (this.DateModified != FilterDateModifiedEnum.None)
                    || (this.Size != FilterSizeEnum.None)
                    || (this.PathLength != FilterPathLengthEnum.None)
                    || (this.FileCategory != null)
                    ;
            }
        }
        public bool CheckSubFolders
        {
            get
            {
                return Scope == FilterScopeEnum.AllSubFolders;
            }
        }
        /// <summary>
        /// MemberwiseClone is shallow: the clone shares the same FileCategory object and Pattern
        /// string.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone();
        }
        public override string ToString()
        {
            return base.ToString();
        }
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            if (!(obj is Filter filter))
            {
                return false;
            }

            // FileCategory is compared with ==, which is a reference comparison unless that type
            // overloads the operator. PatternMode follows from Pattern, so it cannot differ once
            // the patterns are equal.
            return Pattern == filter.Pattern
                   && this.Scope == filter.Scope
                   && this.PatternMode == filter.PatternMode
                   && this.DateModified == filter.DateModified
                   && this.Size == filter.Size
                   && this.PathLength == filter.PathLength
                   && this.FileCategory == filter.FileCategory;
        }
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
        /// <summary>
        /// Wraps every case-insensitive occurrence of the pattern in &lt;hl&gt;…&lt;/hl&gt; tags,
        /// using the current culture. Worked example: text "Data_data" with pattern "data" yields
        /// "&lt;hl&gt;Data&lt;/hl&gt;_&lt;hl&gt;data&lt;/hl&gt;". The copied text keeps the
        /// original casing.
        /// </summary>
        private string HighlightTextWithContainsPattern(string text, string pattern)
        {
            string sourceText = "";
            int index;
            string search = pattern;
            while ((text != null) && ((index = text.IndexOf(search, StringComparison.CurrentCultureIgnoreCase)) != -1))
            {
                sourceText += text.Substring(0, index);
                sourceText += "<hl>";
                sourceText += text.Substring(index, search.Length);
                sourceText += "</hl>";
                text = text.Substring(index + search.Length);
            }
            sourceText += text;
            return sourceText;
        }
        /// <summary>
        /// Marks up the whole text as one &lt;hl&gt; span when any semicolon-separated alternative
        /// matches it; otherwise the text is returned unchanged.
        /// </summary>
        private string HighlightTextWithWildcardPattern(string text, string pattern)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(pattern))
                return text;

            var patterns = pattern.Split(new[] { PATTERN_SEPARATOR }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var singlePattern in patterns)
            {
                var trimmedPattern = singlePattern.Trim();
                if (!string.IsNullOrEmpty(trimmedPattern) && this.MatchSingleWildcard(text, trimmedPattern))
                {
                    return "<hl>" + text + "</hl>";
                }
            }
            return text;
        }

        /// <summary>
        /// Null or empty text or pattern returns the text as it is. In Contains mode every
        /// occurrence of the pattern is wrapped in &lt;hl&gt; tags.
        /// </summary>
        public string HighlightTextWithPattern(string text)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(this.Pattern))
                return text;

            if (this.PatternMode == FilterPatternModeEnum.Wildcard)
            {
                return text; // Wildcard patterns are not highlighted
            }
            else
            {
                return HighlightTextWithContainsPattern(text, this.Pattern);
            }
        }
    }
}
