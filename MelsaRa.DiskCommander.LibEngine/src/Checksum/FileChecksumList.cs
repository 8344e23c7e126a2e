/*
 * Serializable list of FileChecksum entries; it adds no members of its own.
 */
namespace MelsaRa.DiskCommander.LibEngine.Checksum
{
	[System.Serializable]
	public class FileChecksumList : List<FileChecksum>
	{
		public FileChecksumList()
		{ }
	}
}
