namespace MelsaRa.DiskCommander.LibEngine.Search;

/// <summary>Tells which entries of a walk are archives whose content the archive search can read.</summary>
internal static class SearchArchives
{
	/// <summary>Cloud placeholders and offline files are not read: that would fetch them first.</summary>
	private const uint NotLocal = (uint)FileAttributes.Offline | 0x00040000u /* RECALL_ON_OPEN */ | 0x00400000u /* RECALL_ON_DATA_ACCESS */;

	/// <summary>A local file whose name ends in .zip.</summary>
	public static bool IsArchive(ReadOnlySpan<char> name, bool isDirectory, uint attributes)
	{
		return !isDirectory
			&& (attributes & NotLocal) == 0
			&& name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase);
	}
}
