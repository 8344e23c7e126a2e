/*
 * Combines name expressions into AND, OR and NOT nodes that evaluate their children against the
 * same name and full path. AND and OR stop at the first child that settles the result. Both fix
 * RequiresFullPath at construction from their children, while NOT reads it from its inner
 * expression on each call. Their NarrowsSingle overrides decide narrowing from the children's own
 * Narrows answers.
 */
using System;
using System.Collections.Generic;

namespace MelsaRa.DiskCommander.LibEngine.Search
{
    /// <summary>AND over name expressions.</summary>
    public sealed class SearchNameAll : SearchNameExpression
    {
        internal SearchNameAll(SearchNameExpression[] children)
        {
            Children = children;
            // Computed once here, so it reflects only the children array as passed to the
            // constructor.
            RequiresFullPath = AnyRequiresFullPath(children);
        }

        public IReadOnlyList<SearchNameExpression> Children { get; }
        public override bool RequiresFullPath { get; }

        /// <summary>
        /// Evaluates children in order and returns false at the first miss; an empty child list
        /// matches every name.
        /// </summary>
        public override bool Matches(ReadOnlySpan<char> name, ReadOnlySpan<char> fullPath)
        {
            for (int i = 0; i < Children.Count; i++)
            {
                if (!Children[i].Matches(name, fullPath))
                {
                    return false;
                }
            }
            return true;
        }

        public override bool StructurallyEquals(SearchNameExpression other)
        {
            return other is SearchNameAll all && SameChildren(Children, all.Children);
        }

        /// <summary>
        /// An AND is at least as strict as each of its children, so one child that narrows the
        /// other expression is enough.
        /// </summary>
        protected override bool NarrowsSingle(SearchNameExpression other)
        {
            foreach (SearchNameExpression child in Children)
            {
                if (child.Narrows(other))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Shared with SearchNameAnyOf: a compound needs the full path as soon as any single child
        /// does; an empty list gives false.
        /// </summary>
        internal static bool AnyRequiresFullPath(IReadOnlyList<SearchNameExpression> children)
        {
            foreach (SearchNameExpression child in children)
            {
                if (child.RequiresFullPath)
                {
                    return true;
                }
            }
            return false;
        }

        public override string ToString()
        {
            // Joins without parentheses, unlike the OR form, which wraps itself in them.
            return string.Join(" AND ", Children);
        }
    }

    /// <summary>OR over name expressions.</summary>
    public sealed class SearchNameAnyOf : SearchNameExpression
    {
        internal SearchNameAnyOf(SearchNameExpression[] children)
        {
            Children = children;
            RequiresFullPath = SearchNameAll.AnyRequiresFullPath(children);
        }

        public IReadOnlyList<SearchNameExpression> Children { get; }
        public override bool RequiresFullPath { get; }

        /// <summary>
        /// Returns true at the first child that matches; an empty child list never matches.
        /// </summary>
        public override bool Matches(ReadOnlySpan<char> name, ReadOnlySpan<char> fullPath)
        {
            for (int i = 0; i < Children.Count; i++)
            {
                if (Children[i].Matches(name, fullPath))
                {
                    return true;
                }
            }
            return false;
        }

        public override bool StructurallyEquals(SearchNameExpression other)
        {
            return other is SearchNameAnyOf any && SameChildren(Children, any.Children);
        }

        /// <summary>
        /// An OR is only as strict as its loosest branch, so every child must narrow the other
        /// expression; with no children this returns true.
        /// </summary>
        protected override bool NarrowsSingle(SearchNameExpression other)
        {
            foreach (SearchNameExpression child in Children)
            {
                if (!child.Narrows(other))
                {
                    return false;
                }
            }
            return true;
        }

        public override string ToString()
        {
            return "(" + string.Join(" OR ", Children) + ")";
        }
    }

    /// <summary>Logical NOT over one name expression.</summary>
    public sealed class SearchNameNegation : SearchNameExpression
    {
        internal SearchNameNegation(SearchNameExpression inner)
        {
            Inner = inner;
        }

        public SearchNameExpression Inner { get; }
        public override bool RequiresFullPath => Inner.RequiresFullPath;

        public override bool Matches(ReadOnlySpan<char> name, ReadOnlySpan<char> fullPath)
        {
            return !Inner.Matches(name, fullPath);
        }

        public override bool StructurallyEquals(SearchNameExpression other)
        {
            return other is SearchNameNegation negation && Inner.StructurallyEquals(negation.Inner);
        }

        /// <summary>
        /// A negation never counts as narrowing, whatever its inner expression is.
        /// </summary>
        protected override bool NarrowsSingle(SearchNameExpression other)
        {
            return false;
        }

        public override string ToString()
        {
            return "NOT " + Inner;
        }
    }
}
