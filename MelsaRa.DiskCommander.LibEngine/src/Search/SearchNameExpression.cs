/*
 * A tree of name-matching expressions: each node reports whether a name or full path matches it
 * and whether it accepts only names that another matcher also accepts. All and Any build
 * combinators and splice in nested ones of the same kind, and Not removes a double negation.
 * Narrows answers true only where structure proves it, and false otherwise.
 */
using System;
using System.Collections.Generic;

namespace MelsaRa.DiskCommander.LibEngine.Search;

public abstract class SearchNameExpression : ISearchNameMatcher
{
	public abstract bool Matches(ReadOnlySpan<char> name, ReadOnlySpan<char> fullPath);
	public abstract bool RequiresFullPath { get; }
	public abstract bool StructurallyEquals(SearchNameExpression other);

	// Whether this one is a subset of a single other expression.
	protected abstract bool NarrowsSingle(SearchNameExpression other);

	/// <summary>
	/// Any expression narrows MatchAllNames, and a matcher outside this hierarchy is never
	/// narrowed.
	/// </summary>
	public bool Narrows(ISearchNameMatcher other)
	{
		if (other is MatchAllNames)
		{
			return true;
		}
		if (!(other is SearchNameExpression expression))
		{
			return false;
		}
		if (StructurallyEquals(expression))
		{
			return true;
		}
		// Every accepted name must satisfy each of the children.
		if (expression is SearchNameAll requireAll)
		{
			// To narrow All(a, b), this must narrow both a and b.
			foreach (SearchNameExpression child in requireAll.Children)
			{
				if (!Narrows(child))
				{
					return false;
				}
			}
			return true;
		}
		return NarrowsSingle(expression);
	}

	public static SearchNameExpression All(IReadOnlyList<SearchNameExpression> children) => Combine(children, true);

	public static SearchNameExpression Any(IReadOnlyList<SearchNameExpression> children) => Combine(children, false);

	// NOT(NOT(x)) is x: the double negation must not cost a call per name of the index.
	public static SearchNameExpression Not(SearchNameExpression inner)
	{
		return inner is SearchNameNegation negation ? negation.Inner : new SearchNameNegation(inner);
	}

	/// <summary>
	/// One child comes back unwrapped, and an empty list yields an empty combinator. All(a, All(b,
	/// c)) becomes All(a, b, c), but only one level is spliced in.
	/// </summary>
	private static SearchNameExpression Combine(IReadOnlyList<SearchNameExpression> children, bool requireAll)
	{
		if (children.Count == 1)
		{
			return children[0];
		}
		List<SearchNameExpression> flat = new List<SearchNameExpression>(children.Count);
		foreach (SearchNameExpression child in children)
		{
			if (requireAll && child is SearchNameAll nested)
			{
				flat.AddRange(nested.Children);
				continue;
			}
			if (!requireAll && child is SearchNameAnyOf nestedAlternative)
			{
				flat.AddRange(nestedAlternative.Children);
				continue;
			}
			flat.Add(child);
		}
		SearchNameExpression[] all = flat.ToArray();
		return requireAll ? new SearchNameAll(all) : new SearchNameAnyOf(all);
	}

	/// <summary>
	/// Order counts, so All(a, b) and All(b, a) compare unequal.
	/// </summary>
	private protected static bool SameChildren(IReadOnlyList<SearchNameExpression> left, IReadOnlyList<SearchNameExpression> right)
	{
		if (left.Count != right.Count)
		{
			return false;
		}
		for (int i = 0; i < left.Count; i++)
		{
			if (!left[i].StructurallyEquals(right[i]))
			{
				return false;
			}
		}
		return true;
	}
}
