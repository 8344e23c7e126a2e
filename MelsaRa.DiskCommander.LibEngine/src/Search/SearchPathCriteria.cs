namespace MelsaRa.DiskCommander.LibEngine.Search
{
    /// <summary>
    /// Path filters applied to every source: a case-insensitive substring of the full path plus
    /// bounds on its length and on its depth (the number of separators in the path). Every bound
    /// is optional, so the default instance is unset and matches everything it is asked about.
    /// </summary>
    public sealed record SearchPathCriteria
    {
        /// <summary>Case-insensitive substring the full path must contain.</summary>
        public string Contains { get; init; }

        /// <summary>Lowest accepted path length, in characters.</summary>
        public int? MinLength { get; init; }

        /// <summary>Highest accepted path length, in characters.</summary>
        public int? MaxLength { get; init; }

        /// <summary>Smallest accepted folder depth.</summary>
        public int? MinDepth { get; init; }

        /// <summary>Largest accepted folder depth.</summary>
        public int? MaxDepth { get; init; }

        /// <summary>
        /// True when at least one criterion is set; an unset filter keeps everything.
        /// </summary>
        public bool IsSet
        {
            get
            {
                // Must list every criterion that Matches checks; otherwise a set filter would be
                // reported as unset and skipped.
                return !string.IsNullOrEmpty(Contains) || MinLength.HasValue || MaxLength.HasValue
                    || MinDepth.HasValue || MaxDepth.HasValue;
            }
        }

        /// <summary>
        /// True when the full path satisfies every set criterion. The depth is derived from the
        /// path itself.
        /// </summary>
        public bool Matches(ReadOnlySpan<char> fullPath)
        {
            // Length bounds are checked first because they are cheapest. A path of exactly
            // MinLength or MaxLength characters still passes, since both bounds are inclusive.
            if (MinLength.HasValue && fullPath.Length < MinLength.Value) return false;
            if (MaxLength.HasValue && fullPath.Length > MaxLength.Value) return false;
            // Null and empty Contains are both treated as unset, matching IsSet, so an empty
            // string never rejects a path.
            if (!string.IsNullOrEmpty(Contains) && !fullPath.Contains(Contains.AsSpan(), StringComparison.OrdinalIgnoreCase)) return false;

            // The separator scan runs only when a depth bound is set, so length and substring
            // filters alone never walk the path twice.
            if (MinDepth.HasValue || MaxDepth.HasValue)
            {
                var depth = DepthOf(fullPath);
                if (MinDepth.HasValue && depth < MinDepth.Value) return false;
                if (MaxDepth.HasValue && depth > MaxDepth.Value) return false;
            }
            return true;
        }

        /// <summary>
        /// Number of backslash separators in the path that are followed by further characters.
        /// </summary>
        private static int DepthOf(ReadOnlySpan<char> fullPath)
        {
            // For example, "C:\a\b.txt" gives 2, and "C:\a\" gives 1 because the trailing
            // backslash is not counted. Forward slashes are never counted.
            var depth = 0;
            for (var i = 0; i < fullPath.Length; i++)
                if (fullPath[i] == '\\' && i + 1 < fullPath.Length) depth++;   // a trailing separator is not a folder above the last one
            return depth;
        }
    }
}
