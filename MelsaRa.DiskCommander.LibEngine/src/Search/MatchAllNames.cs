namespace MelsaRa.DiskCommander.LibEngine.Search;

/// <summary>
/// The name predicate of a query without name terms: every name matches. There is one instance,
/// so <see cref="SearchQuery.IsEmpty"/> can tell the match-all state by reference.
/// </summary>
public sealed class MatchAllNames : SearchNameExpression
{
	public static readonly MatchAllNames Instance = new();

	private MatchAllNames()
	{
	}

	public override bool RequiresFullPath => false;

	public override bool Matches(ReadOnlySpan<char> name, ReadOnlySpan<char> fullPath) => true;

	public override bool StructurallyEquals(SearchNameExpression other) => other is MatchAllNames;

	/// <summary>Matching everything narrows nothing but itself, which Narrows already answers.</summary>
	protected override bool NarrowsSingle(SearchNameExpression other) => false;

	public override string ToString() => "*";
}
