namespace MelsaRa.SafeErase.Function.Core
{
	/// <summary>Tells whether overwriting a file writes onto the clusters that hold its data.</summary>
	public static class OverwriteLocation
	{
		/// <summary>
		/// File systems that write changed data to new clusters instead of the old ones.
		/// </summary>
		private static readonly string[] CopyOnWriteFormats = ["ReFS", "btrfs", "zfs", "apfs"];

		/// <summary>
		/// False when the file is compressed or sparse (the file system may store the new data in
		/// other clusters) or lies on a copy-on-write file system; true otherwise, and when the
		/// facts cannot be read.
		/// </summary>
		public static bool IsInPlace(string fileName)
		{
			try
			{
				string path = FileSystemLinks.ExactPath(fileName);
				if ((File.GetAttributes(path) & (FileAttributes.Compressed | FileAttributes.SparseFile)) != 0)
				{
					return false;
				}

				string? root = Path.GetPathRoot(Path.GetFullPath(path));
				if (String.IsNullOrEmpty(root))
				{
					return true;
				}

				string format = new DriveInfo(root).DriveFormat;
				return !CopyOnWriteFormats.Contains(format, StringComparer.OrdinalIgnoreCase);
			}
			catch
			{
				return true;
			}
		}
	}
}
