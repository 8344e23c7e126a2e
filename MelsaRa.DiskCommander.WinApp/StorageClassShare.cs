/*
 * Per storage class counts of files, bytes and archived items, with a display name.
 */
using MelsaRa.DiskCommander.WinApp.Logic.RemoteStorage;

namespace MelsaRa.DiskCommander.WinApp
{
	internal sealed record StorageClassShare(string StorageClass, long Files, long Bytes, long Archived)
	{
		public string Name => RemoteArchiveCommands.ClassName(StorageClass, null);
	}
}
