using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.DiskCommander.LibEngine.DataStructures;

namespace MelsaRa.DiskCommander.LibEngine.Search
{
    /// <summary>
    /// Ranks every configured file category once, so a name or extension query can be
    /// answered for any number of entries while preserving the configured category order.
    /// </summary>
    public sealed class SearchCategoryFilter : IEquatable<SearchCategoryFilter>
    {
        /// <summary>
        /// Categories in configured order; the first category whose rules match an entry decides
        /// it, so order is the priority.
        /// </summary>
        private readonly FileCategory[] Categories;
        private readonly FileCategory Wanted;
        /// <summary>
        /// Number of leading categories that are consulted: up to and including the wanted one,
        /// since a later category can never claim an entry first.
        /// </summary>
        private readonly int Decisive;

        private SearchCategoryFilter(FileCategory[] categories, FileCategory wanted, int decisive)
        {
            this.Categories = categories;
            this.Wanted = wanted;
            this.Decisive = decisive;
            // Only the decisive prefix matters; a path rule after the wanted category can never be
            // reached, so it does not force path building.
            for (int i = 0; i < decisive; i++)
            {
                if (categories [i].UsesPathOrFileNames)
                {
                    this.RequiresFullPath = true;
                    break;
                }
            }
        }

        /// <summary>True if any category referenced by the query matches paths or names,
        /// so the engine must build the item's full path for each candidate.</summary>
        public bool RequiresFullPath { get; }

        /// <summary>A key for a category: the name of a custom category, otherwise the lowercase type name.</summary>
        public static string KeyOf(FileCategory category)
        {
            return category.Category == FileCategory.CategoryType.Custom
                ? category.Name
                : category.Category.ToString ().ToLowerInvariant ();
        }

        /// <summary>
        /// Builds a filter for the category named by the query. User defined categories
        /// match first, since their names can shadow built in ones. Photo resolves to Picture.
        /// </summary>
        public static bool TryParse(string value, IReadOnlyList<FileCategory> categories, out SearchCategoryFilter filter)
        {
            filter = null;
            // An explicit list wins; otherwise user settings, then the built in defaults when the
            // user has none.
            var source = categories ?? SharedConfig.UserSettings.FileCategories
                ?? SharedConfig.GetDefaultFileCategories ();
            var ordered = Snapshot (source);
            string requested = value.Trim ();
            // A blank or whitespace-only query names no category and yields no filter.
            if (requested.Length == 0)
            {
                return false;
            }

            // Custom names are checked before built in type names, so a custom category called
            // like a type shadows that type.
            for (int i = 0; i < ordered.Length; i++)
            {
                if (ordered [i].Category == FileCategory.CategoryType.Custom
                    && string.Equals (ordered [i].Name, requested, StringComparison.OrdinalIgnoreCase))
                {
                    filter = new SearchCategoryFilter (ordered, ordered [i], i + 1);
                    return true;
                }
            }

            FileCategory.CategoryType type;
            if (!TryParseType (requested, out type))
            {
                return false;
            }
            if (type == FileCategory.CategoryType.Photo)
            {
                type = FileCategory.CategoryType.Picture;
            }
            // File selects whatever no configured category claims: every category is consulted and
            // only entries falling through all of them match.
            if (type == FileCategory.CategoryType.File)
            {
                filter = new SearchCategoryFilter (ordered, FileCategoryCollection.DefaultCategory, ordered.Length);
                return true;
            }

            // The first category of the type wins; duplicates later in the list are never wanted.
            int index = Array.FindIndex (ordered, p => p.Category == type);
            filter = index >= 0
                ? new SearchCategoryFilter (ordered, ordered [index], index + 1)
                : new SearchCategoryFilter (ordered, new FileCategory (type), 0);
            return true;
        }

        /// <summary>
        /// The verdict for an entry from its own name alone: true for a match, false for an exclusion,
        /// and <c>null</c> when the name cannot decide and the full path must be consulted
        /// (that is, only <see cref="RequiresFullPath"/> filters reach null).
        /// </summary>
        public bool? MatchesName(ReadOnlySpan<char> name)
        {
            return Evaluate(name, ReadOnlySpan<char>.Empty, hasPath: false);
        }

        /// <summary>The verdict once the full path is known.</summary>
        public bool MatchesFullPath(ReadOnlySpan<char> name, ReadOnlySpan<char> fullPath)
        {
            return Evaluate(name, fullPath, hasPath: true).GetValueOrDefault();
        }

        private bool? Evaluate(ReadOnlySpan<char> name, ReadOnlySpan<char> fullPath, bool hasPath)
        {
            ReadOnlySpan<char> extension = Path.GetExtension(name);
            for (int i = 0; i < Decisive; i++)
            {
                FileCategory category = Categories [i];
                // Extension rules are tried before path rules within the same category, and either
                // one ends the search.
                if (category.IsFileExtensionMatching(extension))
                {
                    return IsWanted(category);
                }
                if (category.UsesPathOrFileNames)
                {
                    if (!hasPath)
                    {
                        // A path rule is reached before any decision, so the answer depends on the
                        // path; callers must retry with MatchesFullPath.
                        return null;
                    }
                    if (category.IsPathMatching(fullPath) || category.IsFileMatching(fullPath))
                    {
                        return IsWanted(category);
                    }
                }
            }
            // Nothing claimed the entry: only the File filter, which wants the default category,
            // accepts it.
            return ReferenceEquals(Wanted, FileCategoryCollection.DefaultCategory);
        }

        private bool IsWanted(FileCategory category)
        {
            // Identity, not equality: two categories with equal rules stay distinct by their
            // position.
            return ReferenceEquals(category, Wanted);
        }

        private static bool TryParseType(string key, out FileCategory.CategoryType type)
        {
            // None and Custom cannot be requested by type name; Custom only by its own name.
            foreach (FileCategory.CategoryType candidate in Enum.GetValues<FileCategory.CategoryType>()
                .Where(candidate => candidate != FileCategory.CategoryType.None
                    && candidate != FileCategory.CategoryType.Custom))
            {
                if (string.Equals(candidate.ToString(), key, StringComparison.OrdinalIgnoreCase))
                {
                    type = candidate;
                    return true;
                }
            }
            type = FileCategory.CategoryType.None;
            return false;
        }

        /// <summary>Copies the configured categories so later edits cannot reshuffle the priority order.</summary>
        private static FileCategory[] Snapshot(IReadOnlyList<FileCategory> categories)
        {
            var snapshot = new FileCategory [categories.Count];
            for (int i = 0; i < snapshot.Length; i++)
            {
                snapshot [i] = categories [i];
            }
            return snapshot;
        }

        /// <summary>
        /// Equal when both rank the same category instances in the same order and want a
        /// category of the same type and name.
        /// </summary>
        public bool Equals(SearchCategoryFilter other)
        {
            if (other == null)
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            // Cheap scalar checks first, then the per-slot identity scan over the snapshot.
            if (this.Decisive != other.Decisive
                || this.Categories.Length != other.Categories.Length
                || this.Wanted.Category != other.Wanted.Category
                || !string.Equals(this.Wanted.Name, other.Wanted.Name, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            for (int i = 0; i < this.Categories.Length; i++)
            {
                if (!ReferenceEquals(this.Categories [i], other.Categories [i]))
                {
                    return false;
                }
            }
            return true;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as SearchCategoryFilter);
        }

        public override int GetHashCode()
        {
            // Combines only fields that Equals compares, so equal filters always hash alike; the
            // wanted name is left out because it is compared ignoring case.
            return HashCode.Combine(this.Wanted.Category, this.Decisive, this.Categories.Length);
        }
    }
}
