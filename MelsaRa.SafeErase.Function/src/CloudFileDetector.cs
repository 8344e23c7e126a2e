using System.Runtime.InteropServices;

namespace MelsaRa.SafeErase.Function.Core
{
	/// <summary>
	/// Detection by attribute bits and by reparse tag; every check answers false on any failure, so
	/// an unreadable path is never skipped as a cloud file.
	/// </summary>
	public static class CloudFileDetector
	{
		public const FileAttributes RecallOnOpen = (FileAttributes)0x00040000;
		public const FileAttributes RecallOnDataAccess = (FileAttributes)0x00400000;

		/// <summary>
		/// Any one of these bits means reading the data would recall it from the cloud rather than
		/// read local bytes.
		/// </summary>
		private const FileAttributes ContentNotLocalAttributes = RecallOnOpen | RecallOnDataAccess | FileAttributes.Offline;
		private const uint CloudReparseTag = 0x9000001A;
		/// <summary>
		/// The cloud tag family differs only in these bits, so masking them out matches every
		/// variant against the base tag.
		/// </summary>
		private const uint CloudReparseTagVariantMask = 0x0000F000;

		private const int FindExInfoBasic = 1;
		private const int FindExSearchNameMatch = 0;

		private static readonly IntPtr InvalidHandleValue = new IntPtr(-1);

		[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "FindFirstFileExW")]
		private static extern IntPtr FindFirstFileExW(string lpFileName, int fInfoLevelId,
			out WIN32_FIND_DATAW lpFindFileData, int fSearchOp, IntPtr lpSearchFilter, int dwAdditionalFlags);

		[DllImport("kernel32.dll", EntryPoint = "FindClose", SetLastError = true)]
		private static extern bool FindClose(IntPtr hFindFile);

		/// <summary>True when the attributes mark a cloud placeholder whose content is not on the volume.</summary>
		public static bool IsContentNotLocal(FileAttributes attributes) =>
			(attributes & ContentNotLocalAttributes) != 0;

		/// <summary>True when the path's attributes mark a cloud placeholder whose content is not on the volume.</summary>
		public static bool IsContentNotLocal(string path)
		{
			try
			{
				return IsContentNotLocal(File.GetAttributes(path));
			}
			catch
			{
				// Unreadable attributes: not provably recalling, let the erase run.
				return false;
			}
		}

		/// <summary>True when the reparse tag is one of the cloud file tags.</summary>
		public static bool IsCloudReparseTag(uint reparseTag) =>
			(reparseTag & ~CloudReparseTagVariantMask) == CloudReparseTag;

		/// <summary>True when the path is a named cloud placeholder by reparse tag. Fails open.</summary>
		public static bool IsCloudFile(string path)
		{
			// Cloud reparse tags exist only on Windows; other platforms always answer false.
			if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
			{
				return false;
			}

			if (String.IsNullOrEmpty(path))
			{
				return false;
			}

			try
			{
				// Checking the attribute first avoids a directory search for the common case of a
				// plain file.
				if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0)
				{
					return false;
				}

				return TryGetReparseTag(path, out var tag) && IsCloudReparseTag(tag);
			}
			catch
			{
				return false;
			}
		}

		internal static bool TryGetReparseTag(string path, out uint tag)
		{
			tag = 0;

			string enumeratePath = Path.TrimEndingDirectorySeparator(path);

			// A root or drive letter has no file name to match; FindFirstFileExW lists the parent
			// and the root itself would never be found.
			if (String.IsNullOrEmpty(Path.GetFileName(enumeratePath)))
			{
				return false;
			}

			// The find data carries the reparse tag in dwReserved0, which plain attribute calls do
			// not expose.
			var found = FindFirstFileExW(ToExtendedPath(enumeratePath), FindExInfoBasic, out var data,
				FindExSearchNameMatch, IntPtr.Zero, 0);
			if (found == InvalidHandleValue)
			{
				return false;
			}

			// The handle is only needed for the one record already copied out, so it is closed at
			// once.
			FindClose(found);
			if ((data.dwFileAttributes & (uint)FileAttributes.ReparsePoint) == 0)
			{
				return false;
			}

			// dwReserved0 holds the reparse tag only when the reparse point attribute is set,
			// which the check above ensures.
			tag = data.dwReserved0;
			return true;
		}

		private static string ToExtendedPath(string path)
		{
			// Paths under 260 characters, or already in extended form, need no prefix; longer ones
			// would fail without it.
			if (path.Length < 260 || path.StartsWith("\\\\?\\", StringComparison.Ordinal))
			{
				return path;
			}

			return path.StartsWith("\\\\", StringComparison.Ordinal)
				? "\\\\?\\UNC\\" + path.Substring(2)
				: "\\\\?\\" + path;
		}

		/// <summary>
		/// Field order and sizes must match the native structure exactly, or the marshalled reparse
		/// tag and name land in the wrong fields.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private struct WIN32_FIND_DATAW
		{
			public uint dwFileAttributes;
			public System.Runtime.InteropServices.ComTypes.FILETIME ftCreationTime;
			public System.Runtime.InteropServices.ComTypes.FILETIME ftLastAccessTime;
			public System.Runtime.InteropServices.ComTypes.FILETIME ftLastWriteTime;
			public uint nFileSizeHigh;
			public uint nFileSizeLow;
			public uint dwReserved0;
			public uint dwReserved1;

			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
			public string cFileName;

			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
			public string cAlternateFileName;
		}
	}
}
