/*
 * Decides whether a file-system entry passes a user-defined filter. The filter combines a name
 * pattern (regex, wildcard list or plain substring) with size, modified-date and path-length bands
 * and an optional file category, and it can also wrap pattern hits in text with <hl> markers.
 * Costly derived state is cached: the compiled regex is rebuilt only when Pattern or UseRegex
 * changes, and the date bounds are recomputed once per local day or when DateModified changes.
 * Private properties turn each band enum into inclusive numeric bounds. IsMatching checks all
 * criteria, and IsCriteriaMatching checks all of them except the pattern.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using MelsaRa.Shared.Lib.Base.Support;

namespace MelsaRa.DiskCommander.LibEngine.DataStructures
{
    /// <summary>
    /// Binary serialization copies every field except the two marked NonSerialized, so after
    /// deserialization the regex cache starts empty and is rebuilt on first use.
    /// </summary>
    [Serializable]
    public class Filter
    {
        private const char PATTERN_SEPARATOR = ';';
        private const long KB = 1024L;
        private const long MB = 1048576L;
        private const long GB = 1073741824L;

        private bool _UseRegex;

        /// <summary>
        /// Cached, compiled regex for the current Pattern. Invalidated whenever the pattern or the
        /// regex mode changes (see GetRegex()).
        /// </summary>
        [NonSerialized] private Regex _CompiledRegex;
        /// <summary>
        /// Holds the pattern that _CompiledRegex was built from. GetRegex compares it with the
        /// current Pattern, which lets Pattern stay a plain auto-property.
        /// </summary>
        [NonSerialized] private string _CompiledRegexPattern;

        public string Pattern { get; set; } = string.Empty;

        public bool UseRegex
        {
            get => _UseRegex;
            set
            {
                // Only a real change drops the cache, so assigning the same value keeps the
                // compiled regex.
                if (_UseRegex != value)
                {
                    _UseRegex = value;
                    _CompiledRegex = null;
                    _CompiledRegexPattern = null;
                }
            }
        }

        /// <summary>
        /// The mode is derived on every read rather than stored. UseRegex takes priority; otherwise
        /// a '?' or '*' in Pattern selects wildcard matching, and anything else falls back to a
        /// contains test. For example, "*.log" is Wildcard, "report" is Contains, and "*.log" with
        /// UseRegex set is Regex.
        /// </summary>
        public FilterPatternModeEnum PatternMode
        {
            get
            {
                if (UseRegex)
                {
                    return FilterPatternModeEnum.Regex;
                }
                if (StringEx.HasWildcards(Pattern, '?', '*'))
                {
                    return FilterPatternModeEnum.Wildcard;
                }
                return FilterPatternModeEnum.Contains;
            }
        }

        /// <summary>
        /// Returns the regex for the current Pattern, or null when Pattern is empty or not a valid
        /// expression. Callers treat null as no match, as no highlighting, or as an invalid
        /// pattern.
        /// </summary>
        private Regex GetRegex()
        {
            if (string.IsNullOrEmpty(Pattern))
            {
                return null;
            }
            // A change of Pattern is detected here by comparing it with the remembered source
            // text, because setting Pattern does not clear the cache itself.
            if (_CompiledRegex != null && _CompiledRegexPattern == Pattern)
            {
                return _CompiledRegex;
            }
            _CompiledRegexPattern = Pattern;
            try
            {
                // IgnoreCase: filenames on Windows are case-insensitive, and this keeps
                // regex filtering consistent with the wildcard/contains filtering below.
                // Compiled: the pattern is evaluated against every filename on a drive, so trade
                // the one-off compile cost for faster repeated matching.
                // Timeout: guards against catastrophic backtracking on user-supplied patterns
                // running across huge numbers of filenames.
                _CompiledRegex = new Regex(Pattern,
                                           RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant,
                                           TimeSpan.FromSeconds(1));
            }
            catch (ArgumentException)
            {
                // Invalid pattern - cache a negative result so we don't attempt to compile on
                // every filename too.
                _CompiledRegex = null;
            }
            return _CompiledRegex;
        }

        /// <summary>
        /// True when the pattern is empty, or (for regex mode) a valid regular expression.
        /// Used by the UI to flag an invalid pattern.
        /// </summary>
        public bool IsRegexPatternValid => !UseRegex || string.IsNullOrEmpty(Pattern) || GetRegex() != null;

        /// <summary>
        /// Without the reset below, the previous band's From/To values would stay in effect until
        /// the next local midnight.
        /// </summary>
        public FilterDateModifiedEnum DateModified
        {
            get => _dateModified;
            set
            {
                if (_dateModified == value)
                {
                    return;
                }
                _dateModified = value;
                // Force the date bounds to be recomputed against the new filter setting.
                _dateBoundsValidUntilUtc = DateTime.MinValue;
            }
        }
        private FilterDateModifiedEnum _dateModified;
        private DateTime? _dateModifiedFrom;
        private DateTime? _dateModifiedTo;

        /// <summary>
        /// None of the matching methods here evaluate Scope; callers read it through
        /// CheckSubFolders. New filters default to searching all subfolders.
        /// </summary>
        public FilterScopeEnum Scope { get; set; } = FilterScopeEnum.AllSubFolders;
        public FilterSizeEnum Size { get; set; }
        public FilterPathLengthEnum PathLength { get; set; }
        public FileCategory FileCategory { get; set; }

        public void ClearPattern()
        {
            Pattern = string.Empty;
        }

        /// <summary>
        /// Runs the full test for one entry. A filter with no criteria at all (HasData false)
        /// matches nothing. Otherwise the checks run in the order pattern, size, date, path length,
        /// category and stop at the first failure. The pattern test uses only name, while the
        /// path-length and category tests use fullname.
        /// </summary>
        public bool IsMatching(string fullname, string name, string extension, bool isFile, long size, DateTime dateModified)
        {
            if (!HasData)
            {
                return false;
            }
            if (IsPatternMatching(name) == false)
            {
                return false;
            }
            if (IsSizeInRange(size) == false)
            {
                return false;
            }
            if (IsDateModifiedInRange(dateModified) == false)
            {
                return false;
            }
            if (IsPathLengthInRange(fullname) == false)
            {
                return false;
            }
            if (IsCategoryMatching(fullname, extension, isFile) == false)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Clears every criterion except Pattern and UseRegex. Going through the DateModified
        /// setter also invalidates the cached date bounds.
        /// </summary>
        public void ResetOptions()
        {
            Scope = FilterScopeEnum.AllSubFolders;
            DateModified = FilterDateModifiedEnum.None;
            Size = FilterSizeEnum.None;
            PathLength = FilterPathLengthEnum.None;
            FileCategory = null;
        }

        /// <summary>
        /// Works like IsMatching but ignores Pattern. With no size, date, path-length or category
        /// criterion it returns true, unlike IsMatching, which returns false for an empty filter.
        /// Otherwise all four checks are evaluated without early exit, and all of them must pass.
        /// </summary>
        public bool IsCriteriaMatching(string fullname, string extension, bool isFile, long size, DateTime dateModified)
        {
            if (DateModified == FilterDateModifiedEnum.None
                && Size == FilterSizeEnum.None
                && PathLength == FilterPathLengthEnum.None
                && FileCategory == null)
            {
                return true;
            }
            bool sizeMatching = IsSizeInRange(size);
            bool dateTimeMatching = IsDateModifiedInRange(dateModified);
            bool pathLengthMatching = IsPathLengthInRange(fullname);
            bool categoryMatching = IsCategoryMatching(fullname, extension, isFile);
            return sizeMatching && dateTimeMatching && pathLengthMatching && categoryMatching;
        }

        public bool IsPatternMatching(string name)
        {
            if (string.IsNullOrEmpty(Pattern))
            {
                return true;
            }
            switch (PatternMode)
            {
                case FilterPatternModeEnum.Regex:
                    Regex regex = GetRegex();
                    // An invalid regex makes every name fail instead of throwing once for each
                    // file.
                    if (regex == null)
                    {
                        return false;
                    }
                    try
                    {
                        return regex.IsMatch(name);
                    }
                    catch (RegexMatchTimeoutException)
                    {
                        // A match that exceeds the one-second timeout counts as not matching, so
                        // one pathological name cannot stop a scan.
                        return false;
                    }
                case FilterPatternModeEnum.Wildcard:
                    {
                        return IsWildcardMatch(name, Pattern);
                    }
                default:
                    {
                        // Contains mode passes the whole Pattern, including any ';', to the string
                        // extension; the semicolon list is split only in wildcard mode.
                        return name.IsMatchOrContains(Pattern);
                    }
            }
        }

        /// <summary>
        /// Splits the pattern on ';', trims each part, and returns true as soon as any part matches
        /// the whole name; for example, "*.jpg; *.png" accepts "holiday.PNG". An empty name never
        /// matches. A part made only of spaces trims to empty and then fails against any non-empty
        /// name.
        /// </summary>
        private bool IsWildcardMatch(string name, string pattern)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }
            if (string.IsNullOrEmpty(pattern))
            {
                return true;
            }
            string[] patterns = pattern.Split(PATTERN_SEPARATOR, StringSplitOptions.RemoveEmptyEntries);
            foreach (string myPattern in patterns)
            {
                string newPattern = myPattern.Trim();
                if (MatchSingleWildcard(name, newPattern))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Performs a whole-string match in which '?' stands for exactly one character and '*' for
        /// any run of characters, compared case-insensitively after ToLowerInvariant. It walks text
        /// and pattern with two indexes. On a mismatch after a '*', it restarts the pattern just
        /// past that star and lets the star absorb one more character of text. This needs no
        /// recursion and costs at most O(text length × pattern length).
        /// </summary>
        private bool MatchSingleWildcard(string text, string pattern)
        {
            // Convert both to lowercase for case-insensitive matching
            text = text.ToLowerInvariant();
            pattern = pattern.ToLowerInvariant();

            int textIndex = 0;
            int patternIndex = 0;
            int lastStarPosition = -1;
            int lastMatchPosition = -1;

            while (textIndex < text.Length)
            {
                // Case 1: Exact match or '?' wildcard
                if (patternIndex < pattern.Length &&
                    (pattern[patternIndex] == '?' || pattern[patternIndex] == text[textIndex]))
                {
                    textIndex++;
                    patternIndex++;
                }
                // Case 2: '*' wildcard encountered
                else if (patternIndex < pattern.Length && pattern[patternIndex] == '*')
                {
                    // Records where the star sits and where in the text it starts absorbing; it
                    // first tries to match zero characters.
                    lastStarPosition = patternIndex;
                    lastMatchPosition = textIndex;
                    patternIndex++;
                }
                // Case 3: No match but we have a previous '*' to backtrack to
                else if (lastStarPosition != -1)
                {
                    // Example: for "*.txt" against "a.txt", the '.' fails at 'a', so the star
                    // absorbs 'a' (lastMatchPosition goes from 0 to 1) and matching resumes at
                    // text index 1 with the pattern's '.'.
                    patternIndex = lastStarPosition + 1;
                    lastMatchPosition++;
                    textIndex = lastMatchPosition;
                }
                // Case 4: No match and no '*' to backtrack to
                else
                {
                    return false;
                }
            }

            // All characters in the string have been processed
            // Check if there are any remaining non-wildcard characters in pattern
            while (patternIndex < pattern.Length && pattern[patternIndex] == '*')
            {
                patternIndex++;
            }

            // Leftover stars were skipped above, so "abc*" matches "abc". Any other pattern
            // character still unconsumed means the text ran out, so "abc?" fails on "abc".
            return patternIndex == pattern.Length;
        }

        /// <summary>
        /// Both bounds are inclusive and either may be absent. Reading DateModifiedFrom/To triggers
        /// the once-a-day recomputation, so the first call after midnight pays for it.
        /// </summary>
        public bool IsDateModifiedInRange(DateTime dateTime)
        {
            if (DateModifiedFrom.HasValue && dateTime < DateModifiedFrom)
            {
                return false;
            }
            if (DateModifiedTo.HasValue && dateTime > DateModifiedTo)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Inclusive at both ends, so a size equal to a band boundary falls into both adjacent
        /// bands. For example, a file of exactly 1048576 bytes passes both Small (32768–1048576)
        /// and Medium (1048576–67108864). With Size None both bounds are null and every size
        /// passes.
        /// </summary>
        public bool IsSizeInRange(long size)
        {
            if (SizeInBytesFrom.HasValue && size < SizeInBytesFrom && SizeInBytesFrom.HasValue)
            {
                return false;
            }
            if (SizeInBytesTo.HasValue && size > SizeInBytesTo && SizeInBytesTo.HasValue)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Measures the full path in characters, with inclusive bounds; a null or empty path always
        /// passes. The bands do not overlap: Short 0–99, Medium 100–199, Long 200–259, VeryLong
        /// 260–499, ExtraLong 500 and up.
        /// </summary>
        public bool IsPathLengthInRange(string fullPath)
        {
            if (string.IsNullOrEmpty(fullPath))
            {
                return true;
            }
            int length = fullPath.Length;
            if (PathLengthFrom.HasValue && length < PathLengthFrom && PathLengthFrom.HasValue)
            {
                return false;
            }
            if (PathLengthTo.HasValue && length > PathLengthTo && PathLengthTo.HasValue)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Tries three category tests in turn and accepts on the first that passes: the path test,
        /// then (for files only) the file test on the full name, then the extension test, which
        /// also runs for folders.
        /// </summary>
        public bool IsCategoryMatching(string fullname, string extension, bool isFile)
        {
            if (FileCategory == null)
            {
                return true;
            }
            if (FileCategory.IsPathMatching(fullname))
            {
                return true;
            }
            if (isFile && FileCategory.IsFileMatching(fullname))
            {
                return true;
            }
            return FileCategory.IsFileExtensionMatching(extension);
        }

        /// <summary>
        /// Returns the text with each pattern hit wrapped in &lt;hl&gt;…&lt;/hl&gt; markers for
        /// display. Wildcard mode returns the text unchanged, and so does an empty text or pattern.
        /// </summary>
        public string HighlightTextWithPattern(string text)
        {
            if (string.IsNullOrEmpty(text) || String.IsNullOrEmpty(Pattern))
            {
                return text;
            }

            switch (PatternMode)
            {
                case FilterPatternModeEnum.Regex:
                    return HighlightTextWithRegexPattern(text);
                case FilterPatternModeEnum.Wildcard:
                    return text;
                default:
                    return HighlightTextWithContainsPattern(text, Pattern);
            }
        }

        /// <summary>
        /// Copies the text between matches and wraps each match in markers. Matches is evaluated
        /// lazily, so a timeout can surface inside the loop; it is caught and the unmarked text is
        /// returned.
        /// </summary>
        private string HighlightTextWithRegexPattern(string text)
        {
            Regex regex = GetRegex();
            if (regex == null)
            {
                return text;
            }
            try
            {
                StringBuilder builder = new StringBuilder(text.Length + 16);
                int lastIndex = 0;
                foreach (Match match in regex.Matches(text))
                {
                    // Zero-length matches, such as those "x*" produces at positions without an x,
                    // are skipped so that no empty <hl></hl> pairs appear.
                    if (match.Length <= 0)
                    {
                        continue;
                    }
                    builder.Append(text, lastIndex, match.Index - lastIndex);
                    builder.Append("<hl>");
                    builder.Append(text, match.Index, match.Length);
                    builder.Append("</hl>");
                    lastIndex = match.Index + match.Length;
                }
                builder.Append(text, lastIndex, text.Length - lastIndex);
                return builder.ToString();
            }
            catch (RegexMatchTimeoutException)
            {
                return text;
            }
        }

        /// <summary>
        /// Repeatedly finds the search text with a current-culture, case-insensitive search,
        /// appends everything before it plus the hit inside markers, and continues on the
        /// remainder. Example: "MyPhoto photo" with "photo" gives "My&lt;hl&gt;Photo&lt;/hl&gt;
        /// &lt;hl&gt;photo&lt;/hl&gt;", keeping the original casing of each hit.
        /// </summary>
        private string HighlightTextWithContainsPattern(string text, string search)
        {
            string result = "";
            int num;
            while (text != null && (num = text.IndexOf(search, StringComparison.CurrentCultureIgnoreCase)) != -1)
            {
                result += text.Substring(0, num);
                result += "<hl>";
                result += text.Substring(num, search.Length);
                result += "</hl>";
                text = text.Substring(num + search.Length);
            }
            result += text;
            return result;
        }

        /// <summary>
        /// Marks the whole text when any ';'-separated wildcard part matches it, since the wildcard
        /// matcher reports no positions for partial hits.
        /// </summary>
        private string HighlightTextWithWildcardPattern(string text, string pattern)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(pattern))
            {
                return text;
            }
            string[] patterns = pattern.Split(PATTERN_SEPARATOR, StringSplitOptions.RemoveEmptyEntries);
            foreach (string myPattern in patterns)
            {
                string newPattern = myPattern.Trim();
                if (string.IsNullOrEmpty(newPattern))
                {
                    continue;
                }
                if (MatchSingleWildcard(text, newPattern))
                {
                    return $"<hl>{text}</hl>";
                }
            }
            return text;
        }

        /// <summary>
        /// Date filter bounds (DateModifiedFrom/To) are derived from DateTime.Now, so they are
        /// computed once per calendar day instead of once per evaluated file. A cheap UTC check
        /// keeps the filter accurate across date changes without re-running the date arithmetic
        /// for every filename on a drive.
        /// </summary>
        private void EnsureDateBounds()
        {
            // _dateBoundsValidUntilUtc starts at DateTime.MinValue, and the DateModified setter
            // resets it to that value, so the first read after either always computes.
            if (DateTime.UtcNow < _dateBoundsValidUntilUtc)
            {
                return;
            }
            DateTime now = DateTime.Today;
            _dateModifiedFrom = ComputeDateModifiedFrom(now);
            _dateModifiedTo = ComputeDateModifiedTo(now);
            // The bounds stay valid until the next local midnight, converted to UTC so that the
            // check above can compare against DateTime.UtcNow.
            _dateBoundsValidUntilUtc = now.AddDays(1).ToUniversalTime();
        }

        private DateTime _dateBoundsValidUntilUtc = DateTime.MinValue;

        private DateTime? DateModifiedFrom
        {
            get
            {
                EnsureDateBounds();
                return _dateModifiedFrom;
            }
        }

        private DateTime? DateModifiedTo
        {
            get
            {
                EnsureDateBounds();
                return _dateModifiedTo;
            }
        }

        /// <summary>
        /// Returns the start of the date band, counted from today's local midnight; null means no
        /// lower bound. ThisWeek starts six days back (seven days including today), LastWeek starts
        /// thirteen days back, and the month and year bands start on the 1st of the month or on 1
        /// January.
        /// </summary>
        private DateTime? ComputeDateModifiedFrom(DateTime dateTime)
        {
            switch (DateModified)
            {
                case FilterDateModifiedEnum.Today:
                    return dateTime;
                case FilterDateModifiedEnum.Yesterday:
                    return dateTime.AddDays(-1);
                case FilterDateModifiedEnum.ThisWeek:
                    return dateTime.AddDays(-6);
                case FilterDateModifiedEnum.LastWeek:
                    return dateTime.AddDays(-13);
                case FilterDateModifiedEnum.ThisMonth:
                    return new DateTime(dateTime.Year, dateTime.Month, 1);
                case FilterDateModifiedEnum.LastMonth:
                    dateTime = dateTime.AddMonths(-1);
                    return new DateTime(dateTime.Year, dateTime.Month, 1);
                case FilterDateModifiedEnum.ThisYear:
                    return new DateTime(dateTime.Year, 1, 1);
                case FilterDateModifiedEnum.LastYear:
                    dateTime = dateTime.AddYears(-1);
                    return new DateTime(dateTime.Year, 1, 1);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Returns the end of the date band; null leaves the band open up to now. Each closed band
        /// ends where the next one begins: Yesterday ends at today's midnight, LastWeek ends six
        /// days back where ThisWeek starts, LastMonth ends on the 1st of this month, and LastYear
        /// ends on 1 January of this year. Because IsDateModifiedInRange treats the end as
        /// inclusive, an entry stamped exactly at such a midnight matches both bands.
        /// </summary>
        private DateTime? ComputeDateModifiedTo(DateTime dateTime)
        {
            switch (DateModified)
            {
                case FilterDateModifiedEnum.Today:
                    return null;
                case FilterDateModifiedEnum.Yesterday:
                    return dateTime;
                case FilterDateModifiedEnum.ThisWeek:
                    return null;
                case FilterDateModifiedEnum.LastWeek:
                    return dateTime.AddDays(-6);
                case FilterDateModifiedEnum.ThisMonth:
                    return null;
                case FilterDateModifiedEnum.LastMonth:
                    return new DateTime(dateTime.Year, dateTime.Month, 1);
                case FilterDateModifiedEnum.ThisYear:
                    return null;
                case FilterDateModifiedEnum.LastYear:
                    return new DateTime(dateTime.Year, 1, 1);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Gives the lower size bound in bytes; together with SizeInBytesTo the bands are Empty
        /// 0–1, Tiny 1–32768, Small 32768 to 1 MiB, Medium 1 to 64 MiB, Large 64 to 256 MiB, XLarge
        /// 256 MiB to 2 GiB, and XXLarge from 2 GiB with no upper limit. Null for None.
        /// </summary>
        private long? SizeInBytesFrom
        {
            get
            {
                switch (Size)
                {
                    case FilterSizeEnum.Empty:
                        return 0L;
                    case FilterSizeEnum.Tiny:
                        return 1L;
                    case FilterSizeEnum.Small:
                        return 1024 * 32;
                    case FilterSizeEnum.Medium:
                        return 1048576L;
                    case FilterSizeEnum.Large:
                        return 67108864L;
                    case FilterSizeEnum.XLarge:
                        return 268435456L;
                    case FilterSizeEnum.XXLarge:
                        return 2147483648L;
                }
                return null;
            }
        }

        private long? SizeInBytesTo
        {
            get
            {
                switch (Size)
                {
                    case FilterSizeEnum.Empty:
                        return 1L;
                    case FilterSizeEnum.Tiny:
                        return 32768L;
                    case FilterSizeEnum.Small:
                        return 1048576L;
                    case FilterSizeEnum.Medium:
                        return 67108864L;
                    case FilterSizeEnum.Large:
                        return 268435456L;
                    case FilterSizeEnum.XLarge:
                        return 2147483648L;
                    case FilterSizeEnum.XXLarge:
                        return null;
                }
                return null;
            }
        }

        private int? PathLengthFrom
        {
            get
            {
                switch (PathLength)
                {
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
                }
                return null;
            }
        }

        private int? PathLengthTo
        {
            get
            {
                switch (PathLength)
                {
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
                }
                return null;
            }
        }

        /// <summary>
        /// True when any criterion is set: a non-empty Pattern, a non-None date, size or
        /// path-length band, or a category. Scope and UseRegex alone do not count, so IsMatching
        /// rejects everything when only they are set.
        /// </summary>
        public bool HasData
        {
            get
            {
                if (!String.IsNullOrEmpty(Pattern))
                {
                    return true;
                }
                if (DateModified != FilterDateModifiedEnum.None)
                {
                    return true;
                }
                if (Size != FilterSizeEnum.None)
                {
                    return true;
                }
                if (PathLength != FilterPathLengthEnum.None)
                {
                    return true;
                }
                return FileCategory != null;
            }
        }

        public bool CheckSubFolders => Scope == FilterScopeEnum.AllSubFolders;

        /// <summary>
        /// MemberwiseClone copies fields shallowly, so the clone shares the FileCategory object and
        /// the cached Regex with the original, along with the cached date bounds.
        /// </summary>
        public object Clone()
        {
            return (Filter)MemberwiseClone();
        }

        public override string ToString()
        {
            return base.ToString();
        }

        /// <summary>
        /// Provides the value equality FilterList uses to find duplicates. Pattern is compared
        /// ordinally and case-sensitively, UseRegex is covered through PatternMode, and
        /// FileCategory is compared with ==.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            if (obj is not Filter cFilter)
            {
                return false;
            }
            if (Pattern != cFilter.Pattern)
            {
                return false;
            }
            if (Scope != cFilter.Scope)
            {
                return false;
            }
            if (PatternMode != cFilter.PatternMode)
            {
                return false;
            }
            if (DateModified != cFilter.DateModified)
            {
                return false;
            }
            if (Size != cFilter.Size)
            {
                return false;
            }
            return PathLength == cFilter.PathLength && FileCategory == cFilter.FileCategory;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
