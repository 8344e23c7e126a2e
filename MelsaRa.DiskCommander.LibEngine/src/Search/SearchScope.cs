namespace MelsaRa.DiskCommander.LibEngine.Search
{
    /// <summary>
    /// Where a search looks: the kind of place, the folders it starts from, and what it leaves
    /// out. Without roots every path is in scope.
    /// </summary>
    public sealed class SearchScope
    {
        /// <summary>Every local drive, no roots, default exclusions.</summary>
        public static readonly SearchScope AllLocal = new SearchScope { Kind = SearchScopeKind.AllLocalDrives };

        public SearchScopeKind Kind { get; init; }

        /// <summary>Folders the search covers, each with everything below it.</summary>
        public IReadOnlyList<string> Roots { get; init; } = Array.Empty<string>();

        public SearchExclusions Exclusions { get; init; } = SearchExclusions.Default;

        /// <summary>
        /// True when the path lies below one of the roots (the root itself is where the search
        /// starts, not one of its results), or when there are no roots.
        /// </summary>
        public bool ContainsPath(ReadOnlySpan<char> fullPath)
        {
            if (Roots.Count == 0)
            {
                return true;
            }
            foreach (string root in Roots)
            {
                if (IsBelow(fullPath, root))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Whether the path is strictly below the folder, ignoring case and a trailing separator.</summary>
        internal static bool IsBelow(ReadOnlySpan<char> path, string folder)
        {
            if (string.IsNullOrEmpty(folder))
            {
                return false;
            }
            ReadOnlySpan<char> trimmed = folder.AsSpan().TrimEnd(Separators);
            // "C:\a" is below "C:\" and "C:\a\b" below "C:\a", but "C:\ab" is not below "C:\a".
            return path.Length > trimmed.Length + 1
                && IsSeparator(path[trimmed.Length])
                && path.StartsWith(trimmed, StringComparison.OrdinalIgnoreCase);
        }

        internal static readonly char[] Separators = ['\\', '/'];

        internal static bool IsSeparator(char c) => c == '\\' || c == '/';
    }

    /// <summary>
    /// What a search leaves out wherever it looks: paths containing a fragment, system folders,
    /// and folders reached through links or mounted volumes.
    /// </summary>
    public sealed class SearchExclusions
    {
        /// <summary>No fragments, no system folders skipped; links and mounted volumes are not followed.</summary>
        public static readonly SearchExclusions Default = new SearchExclusions();

        /// <summary>Parts of a path (case-insensitive) that exclude it.</summary>
        public IReadOnlyList<string> PathFragments { get; init; } = Array.Empty<string>();

        public bool HasPathFragments => PathFragments.Count > 0;

        /// <summary>Leave out the Windows folder, the recycle bins and System Volume Information.</summary>
        public bool SkipSystemFolders { get; init; }

        /// <summary>Do not walk into folders that link elsewhere (junctions, symbolic links).</summary>
        public bool SkipReparsePoints { get; init; } = true;

        /// <summary>Do not walk into folders where another volume is mounted.</summary>
        public bool SkipMountedVolumes { get; init; } = true;

        private static readonly string[] SystemFolderNames = ["$Recycle.Bin", "System Volume Information"];

        /// <summary>True when the path is left out by a fragment or, if asked, as a system folder.</summary>
        public bool IsExcluded(ReadOnlySpan<char> fullPath)
        {
            if (fullPath.IsEmpty)
            {
                return false;
            }
            foreach (string fragment in PathFragments)
            {
                if (!string.IsNullOrEmpty(fragment) && fullPath.Contains(fragment.AsSpan(), StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return SkipSystemFolders && IsSystemPath(fullPath);
        }

        private static bool IsSystemPath(ReadOnlySpan<char> fullPath)
        {
            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            if (windows.Length > 0
                && (SearchScope.IsBelow(fullPath, windows) || fullPath.TrimEnd(SearchScope.Separators).Equals(windows.AsSpan().TrimEnd(SearchScope.Separators), StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }
            // A system folder name as one whole segment of the path, anywhere in it.
            foreach (string name in SystemFolderNames)
            {
                int from = 0;
                while (from < fullPath.Length)
                {
                    int at = fullPath[from..].IndexOf(name.AsSpan(), StringComparison.OrdinalIgnoreCase);
                    if (at < 0)
                    {
                        break;
                    }
                    at += from;
                    int end = at + name.Length;
                    if (at > 0 && SearchScope.IsSeparator(fullPath[at - 1]) && (end == fullPath.Length || SearchScope.IsSeparator(fullPath[end])))
                    {
                        return true;
                    }
                    from = at + 1;
                }
            }
            return false;
        }
    }
}
