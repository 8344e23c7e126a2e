using MelsaRa.DiskCommander.LibEngine.MftScan;

namespace MelsaRa.DiskCommander.LibEngine.Search;

// Adapter: an MFT index built by MftScanner is usable by the search engine as it is, only the
// vocabulary differs. The memory layout, the string pool and the directory index are reused unchanged.
//
// The source keeps the scan result alive on its own; it is not released separately.
public sealed class MftIndexHitSource : ISearchHitSource
{
	private readonly MftScanResult Result;

	/// <summary>
	/// Holds the result for as long as this source lives, so hits referring to it keep working
	/// after the service drops its copy.
	/// </summary>
	public MftIndexHitSource(MftScanResult result) { Result = result; }

	public string VolumeRoot => Result.VolumeRoot;

	public string GetName(int index) => Result.Store.NameOf(index);
	/// <summary>
	/// Full paths are resolved by the scan result, not the store, since they need the directory
	/// index.
	/// </summary>
	public string GetFullPath(int index) => Result.GetFullPath(index);
	public long GetSize(int index) => Result.Store.SizeOf(index);
	public long GetAllocatedSize(int index) => Result.Store.AllocatedSizeOf(index);
	public long GetCreationFiletime(int index) => Result.Store.CreationFiletimeOf(index);
	public long GetLastWriteFiletime(int index) => Result.Store.LastWriteFiletimeOf(index);
	public uint GetAttributes(int index) => Result.Store.AttributesOf(index);
	public bool IsDirectory(int index) => Result.Store.IsDirectory(index);
}
