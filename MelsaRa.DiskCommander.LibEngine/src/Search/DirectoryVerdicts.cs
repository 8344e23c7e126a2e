using MelsaRa.DiskCommander.LibEngine.MftScan;

namespace MelsaRa.DiskCommander.LibEngine.Search;

/// <summary>
/// The scope test of an index walk, decided once per directory instead of once per entry: an
/// entry is in scope when its parent directory is a root of the scope or lies below one. Each
/// directory's verdict is taken from its path the first time it is asked for and kept.
/// </summary>
internal sealed class DirectoryVerdicts : IDisposable
{
	private const byte Unknown = 0;
	private const byte Admitted = 1;
	private const byte Rejected = 2;

	private readonly MftScanResult Result;
	private readonly string[] Roots;
	private byte[] Verdicts;

	private DirectoryVerdicts(MftScanResult result, string[] roots)
	{
		Result = result;
		Roots = roots;
		Verdicts = new byte[result.Count];
	}

	/// <summary>
	/// Verdicts for a scope with roots; null when the query has none, or when its exclusions
	/// test every path (fragments, system folders), so the full path must be built anyway.
	/// </summary>
	public static DirectoryVerdicts TryCreate(MftScanResult result, SearchQuery query)
	{
		SearchScope scope = query.Scope;
		if (scope.Roots.Count == 0 || scope.Exclusions.HasPathFragments || scope.Exclusions.SkipSystemFolders)
		{
			return null;
		}
		string[] roots = scope.Roots
			.Where(root => !string.IsNullOrEmpty(root))
			// Index paths separate with '\\' below the volume root; a root that ends in a separator is kept as it is.
			.Select(root => SearchScope.IsSeparator(root[^1]) ? root : root + "\\")
			.ToArray();
		return new DirectoryVerdicts(result, roots);
	}

	/// <summary>Whether the children of the directory are in scope; an unknown parent (-1) never is.</summary>
	public bool Admits(int parentIndex)
	{
		byte[] verdicts = Verdicts;
		if (parentIndex < 0 || verdicts is null || parentIndex >= verdicts.Length)
		{
			return false;
		}
		byte verdict = verdicts[parentIndex];
		if (verdict == Unknown)
		{
			// Parallel walkers may decide the same directory twice; both write the same value.
			string path = Result.GetDirectoryPathWithSeparator(parentIndex);
			verdict = Roots.Any(root => path.StartsWith(root, StringComparison.OrdinalIgnoreCase)) ? Admitted : Rejected;
			verdicts[parentIndex] = verdict;
		}
		return verdict == Admitted;
	}

	public void Dispose()
	{
		Verdicts = null;
	}
}
