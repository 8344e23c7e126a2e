using System.IO;

namespace MelsaRa.DiskCommander.WinApp.ViewModels
{
	/// <summary>
	/// The columns of a search result row, read from the hit (name and path once, then cached).
	/// </summary>
	public sealed partial class SearchHitVM
	{
		public string Name => NameValue ??= Hit.Name;

		public string FullPath => PathValue ??= Hit.FullPath;

		public long Size => Hit.Size;

		public FileAttributes Attributes => (FileAttributes)Hit.Attributes;

		public bool IsDirectory => Hit.IsDirectory;
	}
}
