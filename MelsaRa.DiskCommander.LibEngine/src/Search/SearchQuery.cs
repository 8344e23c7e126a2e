using System;

namespace MelsaRa.DiskCommander.LibEngine.Search
{
    /// <summary>
    /// A normalized, immutable search request. The original display text is kept in
    /// <see cref="Text"/>.
    /// </summary>
    public sealed class SearchQuery
    {
        /// <summary>Empty query used as the zero value.</summary>
        public static readonly SearchQuery Empty = new SearchQuery();

        /// <summary>Original user-entered text.</summary>
        public string Text { get; init; } = string.Empty;

        /// <summary>
        /// Name predicate — <see cref="MatchAllNames.Instance"/> when no name term was entered.
        /// </summary>
        public ISearchNameMatcher Name { get; init; } = MatchAllNames.Instance;

        public SearchKind Kind { get; init; }
        public SearchScope Scope { get; init; } = SearchScope.AllLocal;
        public SearchPathCriteria Path { get; init; }
        public SearchExtensionSet Extensions { get; init; }
        public SearchCategoryFilter Category { get; init; }
        public SearchSizeRange Size { get; init; } = SearchSizeRange.Any;
        public SearchDateRange Modified { get; init; } = SearchDateRange.Any;
        public SearchDateRange Created { get; init; } = SearchDateRange.Any;
        public SearchAttributeFilter Attributes { get; init; } = SearchAttributeFilter.Any;
        public SearchContentQuery Content { get; init; }
        /// <summary>
        /// Null content and empty content both count as no content search.
        /// </summary>
        public bool HasContentSearch => Content?.IsEmpty == false;

        /// <summary>
        /// True when a predicate needs the reconstructed full path.
        /// </summary>
        public bool RequiresFullPath =>
            Name.RequiresFullPath
            || (Path?.IsSet ?? false)
            || (Category?.RequiresFullPath ?? false)
            || Scope.Roots.Count > 0
            || Scope.Exclusions.SkipSystemFolders
            || Scope.Exclusions.HasPathFragments;

        /// <summary>
        /// Whether this query is the match-all state. Compares by reference against
        /// <see cref="MatchAllNames.Instance"/>; an arbitrary match-all expression of any
        /// other shape is reported as non-empty.
        /// </summary>
        public bool IsEmpty => ReferenceEquals(Name, MatchAllNames.Instance)
            && Kind == SearchKind.FilesAndFolders
            && !Size.IsSet
            && !Modified.IsSet
            && !Created.IsSet
            && !Attributes.IsSet
            && Path?.IsSet != true
            && Extensions?.IsSet != true
            && Category is null
            && !HasContentSearch;

        /// <summary>
        /// Metadata part of the predicate. The name is evaluated separately.
        /// </summary>
        public bool MatchesMetadata(
            bool isDirectory,
            long size,
            long allocatedSize,
            long creationFiletime,
            long lastWriteFiletime,
            uint attributes)
        {
            // Only kind mismatches return here; other kinds fall through to the remaining checks.
            switch (Kind)
            {
                case SearchKind.FilesOnly when isDirectory:
                case SearchKind.FoldersOnly when !isDirectory:
                    return false;
            }
            // A size filter excludes every folder.
            if (Size.IsSet && (isDirectory || !Size.Contains(size, allocatedSize)))
            {
                return false;
            }
            // Categories apply to files only, so any category filter rejects folders.
            if ((Category is not null) && isDirectory)
            {
                return false;
            }
            return Modified.Contains(lastWriteFiletime)
                && Created.Contains(creationFiletime)
                && Attributes.Matches(attributes);
        }

        /// <summary>
        /// Cheap checks run before the full path is built; extension and category come before the
        /// name terms.
        /// </summary>
        public bool MatchesName(ReadOnlySpan<char> name)
        {
            if (Extensions?.IsSet == true && !Extensions.Matches(name))
            {
                return false;
            }
            // Name-only category check; only an explicit false rejects here.
            if (Category?.MatchesName(name) == false)
            {
                return false;
            }
            // Name terms that need the full path are matched by MatchesFullPath.
            return Name.RequiresFullPath || Name.Matches(name, ReadOnlySpan<char>.Empty);
        }

        public bool MatchesFullPath(
            ReadOnlySpan<char> name,
            ReadOnlySpan<char> fullPath,
            bool checkScope = true)
        {
            // Exclusions are always applied, even when checkScope is false.
            if (Scope.Exclusions.IsExcluded(fullPath))
            {
                return false;
            }
            if (checkScope && !Scope.ContainsPath(fullPath))
            {
                return false;
            }
            if (Path?.IsSet == true && !Path.Matches(fullPath))
            {
                return false;
            }
            if ((Category?.RequiresFullPath ?? false) && !Category.MatchesFullPath(name, fullPath))
            {
                return false;
            }
            // Only full-path name terms are checked here; name-only terms were settled by
            // MatchesName.
            return !Name.RequiresFullPath || Name.Matches(name, fullPath);
        }

        /// <summary>
        /// True when this query is the same query as <paramref name="previous"/> with
        /// the Name predicate narrowed: every non-Name predicate — scope, kind, size,
        /// dates, attributes, path, extensions, category — is structurally equal, the
        /// content search matches, and the Name matcher narrows the previous one.
        /// </summary>
        public bool Narrows(SearchQuery previous)
        {
            // Nothing narrows an empty query, because its results were never limited.
            if (previous is null || previous.IsEmpty)
            {
                return false;
            }
            // Every non-Name predicate must be structurally equal: the result then stays
            // within the prior result.
            if (!SameScope(previous.Scope)
                || Kind != previous.Kind
                || !Size.Equals(previous.Size)
                || !Modified.Equals(previous.Modified)
                || !Created.Equals(previous.Created)
                || !Attributes.Equals(previous.Attributes)
                || !Equals(Path, previous.Path)
                || !Equals(Extensions, previous.Extensions)
                || !Equals(Category, previous.Category))
            {
                return false;
            }
            if (HasContentSearch != previous.HasContentSearch)
            {
                return false;
            }
            // Content must both narrow and have the same text; the two are required together.
            if (HasContentSearch
                && (Content?.Narrows(previous.Content) != true
                    || !string.Equals(Content.Text, previous.Content.Text, StringComparison.Ordinal)))
            {
                return false;
            }
            // The name matcher is the only part allowed to differ.
            return Name.Narrows(previous.Name);
        }

        /// <summary>Structural scope equality, including exclusions.</summary>
        private bool SameScope(SearchScope other)
        {
            if (ReferenceEquals(Scope, other))
            {
                return true;
            }
            // Roots are compared in order, ignoring case, so the same roots in a different order
            // count as a different scope.
            if (Scope.Kind != other.Kind || Scope.Roots.Count != other.Roots.Count)
            {
                return false;
            }
            for (int i = 0; i < Scope.Roots.Count; i++)
            {
                if (!string.Equals(Scope.Roots[i], other.Roots[i], StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }
            return SameExclusions(Scope.Exclusions, other.Exclusions);
        }

        private static bool SameExclusions(SearchExclusions left, SearchExclusions right)
        {
            if (ReferenceEquals(left, right))
            {
                return true;
            }
            if (left.SkipSystemFolders != right.SkipSystemFolders
                || left.SkipReparsePoints != right.SkipReparsePoints
                || left.SkipMountedVolumes != right.SkipMountedVolumes
                || left.PathFragments.Count != right.PathFragments.Count)
            {
                return false;
            }
            var leftFragments = left.PathFragments;
            var rightFragments = right.PathFragments;
            // Fragments are compared by position, ignoring case.
            for (int i = 0; i < leftFragments.Count; i++)
            {
                if (!string.Equals(leftFragments[i], rightFragments[i], StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }
            return true;
        }

        public override string ToString()
        {
            return string.IsNullOrEmpty(Text) ? "(empty search)" : Text;
        }
    }
}
