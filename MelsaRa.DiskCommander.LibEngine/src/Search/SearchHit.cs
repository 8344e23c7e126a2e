using System;

using MelsaRa.DiskCommander.LibEngine.MftScan;

namespace MelsaRa.DiskCommander.LibEngine.Search;

// One search result: the matched entry together with a pointer back to the index it was found in.
// A struct, so that an index with a million hits costs a million small placements instead of a
// million objects. A hit is only meaningful while the lease backing it is held.
public readonly struct SearchHit
{
	/// <summary>
	/// The constructor does no checks; a default-constructed hit has a null Source, and every
	/// accessor but IsValid and ToString then throws.
	/// </summary>
	public SearchHit(ISearchHitSource source, int index) { Source = source; Index = index; }

	public ISearchHitSource Source { get; }
	public int Index { get; }

	public bool IsValid => Source != null;

	public string Name => Source.GetName(Index);
	public string FullPath => Source.GetFullPath(Index);
	public long Size => Source.GetSize(Index);
	public long AllocatedSize => Source.GetAllocatedSize(Index);
	public uint Attributes => Source.GetAttributes(Index);
	public bool IsDirectory => Source.IsDirectory(Index);

	/// <summary>
	/// Returns DateTime.MinValue when the record has no usable timestamp; the raw value stays
	/// available below.
	/// </summary>
	public DateTime LastWriteTimeUtc => ToDateTime(Source.GetLastWriteFiletime(Index));
	public DateTime CreationTimeUtc => ToDateTime(Source.GetCreationFiletime(Index));

	public long LastWriteFiletime => Source.GetLastWriteFiletime(Index);
	public long CreationFiletime => Source.GetCreationFiletime(Index);

	private static DateTime ToDateTime(long filetime)
	{
		// Zero or out of range means the record carried no timestamp.
		if (filetime <= 0 || filetime > DateTime.MaxValue.ToFileTimeUtc())
		{
			return DateTime.MinValue; // no timestamp
		}
		// Example: 116444736000000000 is 1970-01-01 00:00 UTC, counted in 100-ns ticks since 1601.
		return DateTime.FromFileTimeUtc(filetime);
	}

	public override string ToString() => IsValid ? FullPath : "(no hit)";
}
