namespace MelsaRa.DiskCommander.LibEngine.Search;

/// <summary>
/// The hits of a directory walk of one volume, kept as they are found: the walk appends from
/// several threads while the viewer already reads earlier hits.
/// </summary>
internal sealed class EnumerationHitSource : ISearchHitSource
{
	private readonly record struct Entry(string Name, string FullPath, long Size, long CreationFiletime,
		long LastWriteFiletime, uint Attributes, bool IsDirectory);

	private readonly List<Entry> Entries = new();

	public EnumerationHitSource(string volumeRoot)
	{
		VolumeRoot = volumeRoot;
	}

	public string VolumeRoot { get; }

	/// <summary>Appends an entry and returns its index.</summary>
	public int Add(string name, string fullPath, long size, long creationFiletime, long lastWriteFiletime, uint attributes, bool isDirectory)
	{
		lock (Entries)
		{
			Entries.Add(new Entry(name, fullPath, size, creationFiletime, lastWriteFiletime, attributes, isDirectory));
			return Entries.Count - 1;
		}
	}

	private Entry Get(int index)
	{
		lock (Entries)
		{
			return Entries[index];
		}
	}

	public string GetName(int index) => Get(index).Name;
	public string GetFullPath(int index) => Get(index).FullPath;
	public long GetSize(int index) => Get(index).Size;
	/// <summary>A walk does not learn the allocated size; the length stands in for it.</summary>
	public long GetAllocatedSize(int index) => Get(index).Size;
	public long GetCreationFiletime(int index) => Get(index).CreationFiletime;
	public long GetLastWriteFiletime(int index) => Get(index).LastWriteFiletime;
	public uint GetAttributes(int index) => Get(index).Attributes;
	public bool IsDirectory(int index) => Get(index).IsDirectory;
}
