using Microsoft.Win32.SafeHandles;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
namespace MelsaRa.SafeErase.Function.Core
{
	/// <summary>
	/// Link, identity and name removal helpers. On other platforms the native calls are skipped and
	/// identity falls back to the full path.
	/// </summary>
	public static class FileSystemLinks
	{
		private const int MaxPath = 260;
		private const uint FileReadAttributes = 0x80;
		private const uint DeleteAccess = 0x10000;
		private const uint FileShareAll = 7;
		private const uint OpenExisting = 3;
		private const uint FileFlagBackupSemantics = 0x02000000;
		private const uint FileFlagOpenReparsePoint = 0x00200000;
		private const int FileDispositionInfoExClass = 21;
		private const uint FileDispositionFlagDelete = 0x1;
		private const uint FileDispositionFlagPosixSemantics = 0x2;
		private const uint FileDispositionFlagIgnoreReadOnly = 0x10;
		private const int FileIdInfoClass = 18;
		private const uint VolumeNameDos = 0;
		private const int MaxVolumeNameLength = 50;

		[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CreateFileW")]
		private static extern SafeFileHandle CreateFileW(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

		[DllImport("kernel32.dll", SetLastError = true, EntryPoint = "GetFileInformationByHandle")]
		private static extern bool GetFileInformationByHandle(SafeFileHandle hFile, out ByHandleFileInformation lpFileInformation);

		[DllImport("kernel32.dll", SetLastError = true, EntryPoint = "SetFileInformationByHandle")]
		private static extern bool SetFileInformationByHandle(SafeFileHandle hFile, int fileInformationClass, ref FileDispositionInfoEx lpFileInformation, int dwBufferSize);

		[DllImport("kernel32.dll", SetLastError = true, EntryPoint = "GetFileInformationByHandleEx")]
		private static extern bool GetFileInformationByHandleEx(SafeFileHandle hFile, int fileInformationClass, out FileIdInfo lpFileInformation, int dwBufferSize);

		[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "GetFinalPathNameByHandleW")]
		private static extern uint GetFinalPathNameByHandleW(SafeFileHandle hFile, [Out] char[] lpszFilePath, uint cchFilePath, uint dwFlags);

		[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "GetVolumeNameForVolumeMountPointW")]
		private static extern bool GetVolumeNameForVolumeMountPointW(string lpszVolumeMountPoint, [Out] char[] lpszVolumeName, uint cchBufferLength);

		/// <summary>
		/// Returns a fully qualified path in extended-length form when it reaches MAX_PATH or one
		/// of its segments ends in a space or a dot; otherwise the path is returned unchanged.
		/// </summary>
		public static string ExactPath(string path)
		{
			// Device and already-extended paths, and relative paths, cannot take the prefix and
			// are returned as given.
			if (String.IsNullOrEmpty(path) || path.StartsWith("\\\\?\\", StringComparison.Ordinal) || path.StartsWith("\\\\.\\", StringComparison.Ordinal) || !Path.IsPathFullyQualified(path))
			{
				return path;
			}

			// The extended form disables separator translation, so a path with '/' would stop
			// resolving.
			if (path.Contains('/'))
			{
				return path;
			}

			var joinCanBeWrong = path.Length >= MaxPath;
			foreach (var part in path.Split(Path.DirectorySeparatorChar))
			{
				// The extended form disables '.' and '..' processing, so such a path is left for
				// normal resolution.
				if (part is "." or "..")
				{
					return path;
				}

				// Normal Win32 resolution strips a trailing space or dot from a name and would
				// open a different entry; the extended form keeps it exactly.
				joinCanBeWrong |= part is { Length: > 0 } && part[^1] is ' ' or '.';
			}

			if (!joinCanBeWrong)
			{
				return path;
			}

			return path.StartsWith("\\\\", StringComparison.Ordinal) ? "\\\\?\\UNC\\" + path.Substring(2) : "\\\\?\\" + path;
		}

		/// <summary>
		/// True when the entry is a reparse point with a link target, or when its link target
		/// cannot be read.
		/// </summary>
		public static bool IsLink(FileSystemInfo entry)
		{
			try
			{
				if ((entry.Attributes & FileAttributes.ReparsePoint) == 0)
				{
					return false;
				}

				// A reparse point without a link target, such as a cloud placeholder, is not a
				// link.
				return entry.LinkTarget is not null;
			}
			catch
			{
				// An entry whose reparse data cannot be read is treated as a link, so the walk
				// does not descend into it.
				return true;
			}
		}

		public static bool HasMultipleHardLinks(string path)
		{
			if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
			{
				return false;
			}

			using SafeFileHandle handle = CreateFileW(path, FileReadAttributes, FileShareAll, IntPtr.Zero, OpenExisting, FileFlagBackupSemantics | FileFlagOpenReparsePoint, IntPtr.Zero);
			if (handle.IsInvalid)
			{
				return false;
			}

			return GetFileInformationByHandle(handle, out var information) && information.NumberOfLinks > 1;
		}

		/// <summary>
		/// Removes the directory entry without touching the file's contents.
		/// </summary>
		/// <remarks>
		/// Used where erasure would rewrite the target itself: a link, or one of several hard
		/// links to the same file.
		/// </remarks>
		public static void DeleteNameIgnoringReadOnly(string path)
		{
			using SafeFileHandle handle = CreateFileW(path, DeleteAccess, FileShareAll, IntPtr.Zero, OpenExisting, FileFlagBackupSemantics | FileFlagOpenReparsePoint, IntPtr.Zero);
			if (handle.IsInvalid)
			{
				throw new Win32Exception(Marshal.GetLastWin32Error(), $"Cannot open '{path}' for deletion.");
			}

			var disposition = new FileDispositionInfoEx
			{
				// POSIX semantics remove the name at once, and IGNORE_READONLY_ATTRIBUTE lets
				// read-only entries be deleted too.
				Flags = FileDispositionFlagDelete | FileDispositionFlagPosixSemantics | FileDispositionFlagIgnoreReadOnly,
			};
			// The buffer size must be that of the extended structure, which carries only the
			// flags.
			if (!SetFileInformationByHandle(handle, FileDispositionInfoExClass, ref disposition, Marshal.SizeOf<FileDispositionInfoEx>()))
			{
				throw new Win32Exception(Marshal.GetLastWin32Error(), $"Cannot delete '{path}'.");
			}
		}

		/// <summary>
		/// True when the path is the root of another volume, selected through a path that goes
		/// through its containing drive: a volume mount point.
		/// </summary>
		public static bool IsVolumeMountPoint(DirectoryInfo entry)
		{
			if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
			{
				return false;
			}

			// The reparse data names the mounted volume directly; otherwise the volume name of
			// the path decides.
			try
			{
				// A link target that is a volume GUID path names a whole filesystem.
				if (entry.LinkTarget is { } volumeName && IsVolumeGuidPath(volumeName))
				{
					return true;
				}
			}
			catch
			{
				// Reparse data that cannot be read is not assumed harmless.
				return true;
			}

			var volume = new char[MaxVolumeNameLength];
			var mountPoint = Path.TrimEndingDirectorySeparator(entry.FullName) + Path.DirectorySeparatorChar;
			// The call succeeds only when the folder is the root of a mounted volume; a plain
			// folder yields false.
			return GetVolumeNameForVolumeMountPointW(mountPoint, volume, (uint)volume.Length);
		}

		/// <summary>
		/// The GUID path identifying a drive's own mounted volume: '\\?\Volume{guid}\'.
		/// </summary>
		public static string? GetVolumeName(string root)
		{
			var volume = new char[MaxVolumeNameLength];
			var mountPoint = root.EndsWith(Path.DirectorySeparatorChar)
				? root
				: root + Path.DirectorySeparatorChar;

			// The fixed buffer is zero-filled, so the trailing NULs are trimmed from the name.
			return GetVolumeNameForVolumeMountPointW(mountPoint, volume, (uint)volume.Length)
				? new string(volume).TrimEnd('\0')
				: null;
		}

		/// <summary>
		/// Resolves a link to the file or folder it names, following a chain of links.
		/// </summary>
		/// <remarks>
		/// On Windows the link is opened with links followed and the final path of the handle is
		/// read; a link whose target is a UNC path is not resolved. Other platforms resolve
		/// through the framework.
		/// </remarks>
		public static bool TryResolveFinalTarget(FileSystemInfo link, out LinkTargetInfo target)
		{
			target = default;

			try
			{
				if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
				{
					var resolved = link.ResolveLinkTarget(returnFinalTarget: true);
					if (resolved is not { Exists: true })
					{
						return false;
					}

					var path = Path.TrimEndingDirectorySeparator(resolved.FullName);
					target = new LinkTargetInfo(path, resolved is DirectoryInfo, path);
					return true;
				}

				var disposition = link.LinkTarget;
				// UNC targets are refused before the handle is opened, so a link to a network
				// share is never resolved.
				if (disposition is null || NormalizeWin32Path(disposition).StartsWith("\\\\", StringComparison.Ordinal))
				{
					return false;
				}

				// Opening with links followed lands the handle on the final target of a chain.
				using var handle = OpenForMetadata(link.FullName, followLinks: true);
				if (handle.IsInvalid || !TryGetFinalPath(handle, out var finalPath) || !GetFileInformationByHandle(handle, out var information))
				{
					return false;
				}

				// The identity comes from the same handle as the path, so both describe the one
				// file reached.
				target = new LinkTargetInfo(finalPath, (information.FileAttributes & (uint)FileAttributes.Directory) != 0, GetIdentity(handle, information));
				return true;
			}
			catch (Exception ex)
			{
				SafeEraseCore.ErrorHandler?.Invoke(ex, $"Failed to resolve link target: {link.FullName}");
				return false;
			}
		}

		/// <summary>
		/// Final path with links resolved on Windows; otherwise, or when the open fails, the full
		/// path without a trailing separator.
		/// </summary>
		public static string GetRealPath(string path)
		{
			if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
			{
				using var handle = OpenForMetadata(path, followLinks: true);
				if (!handle.IsInvalid && TryGetFinalPath(handle, out var finalPath))
				{
					return finalPath;
				}
			}

			return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
		}

		/// <summary>
		/// The file a path ultimately names, so that two names for it can be recognised.
		/// </summary>
		/// <remarks>
		/// Windows answers with the volume serial and the file id of the handle; elsewhere the
		/// full path stands in for it.
		/// </remarks>
		public static bool TryGetIdentity(string path, out string identity)
		{
			identity = String.Empty;

			if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
			{
				// Outside Windows the identity is just the path, so two names for one file are not
				// recognised as the same.
				identity = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
				return true;
			}

			// The name itself is opened, not its target, so a link has its own identity.
			using var handle = OpenForMetadata(path, followLinks: false);
			if (handle.IsInvalid || !GetFileInformationByHandle(handle, out var information))
			{
				return false;
			}

			identity = GetIdentity(handle, information);
			return true;
		}

		private static SafeFileHandle OpenForMetadata(string path, bool followLinks) =>
			CreateFileW(path, FileReadAttributes, FileShareAll, IntPtr.Zero, OpenExisting,
				FileFlagBackupSemantics | (followLinks ? 0u : FileFlagOpenReparsePoint), IntPtr.Zero);

		/// <summary>
		/// A string identifying the file a handle is open on.
		/// </summary>
		/// <remarks>
		/// The 128-bit file id is preferred; the file index is the fallback for volumes that do
		/// not report it.
		/// </remarks>
		private static string GetIdentity(SafeFileHandle handle, ByHandleFileInformation information)
		{
			if (GetFileInformationByHandleEx(handle, FileIdInfoClass, out var id, Marshal.SizeOf<FileIdInfo>()))
			{
				// Both identity forms start with the volume serial, so equal file ids on different
				// volumes stay distinct.
				return $"{id.VolumeSerialNumber:X16}:{id.FileIdHigh:X16}{id.FileIdLow:X16}";
			}

			// Fallback from GetFileInformationByHandle, with the 32-bit serial and the 64-bit
			// index.
			return $"{information.VolumeSerialNumber:X16}:{information.FileIndexHigh:X8}{information.FileIndexLow:X8}";
		}

		/// <summary>Reads the final path of the handle, growing the buffer until it fits.</summary>
		private static bool TryGetFinalPath(SafeFileHandle handle, out string finalPath)
		{
			finalPath = String.Empty;

			var buffer = new char[512];
			while (true)
			{
				uint length = GetFinalPathNameByHandleW(handle, buffer, (uint)buffer.Length, VolumeNameDos);
				if (length == 0)
				{
					return false;
				}

				// The count excludes the NUL, so a length equal to the buffer means it did not fit.
				if (length < (uint)buffer.Length)
				{
					// The final path comes in '\\?\' form; it is normalised so it compares against
					// ordinary paths.
					finalPath = Path.TrimEndingDirectorySeparator(NormalizeWin32Path(new string(buffer, 0, (int)length)));

					// A bare drive name gets its separator back, so that it names the root.
					if (finalPath is [_, ':'])
					{
						finalPath += Path.DirectorySeparatorChar;
					}

					return true;
				}

				// When the buffer is too small the return value is the size needed including the
				// NUL, so the next call fits.
				buffer = new char[length];
			}
		}

		/// <summary>
		/// Converts a Win32 file namespace path to its DOS device form.
		/// </summary>
		public static string NormalizeWin32Path(string path)
		{
			// '\??\' is the NT form found in reparse data; both map to the same DOS path.
			foreach (var prefix in new[] { "\\\\?\\", "\\??\\" })
			{
				if (!path.StartsWith(prefix, StringComparison.Ordinal))
				{
					continue;
				}

				var remainder = path.Substring(prefix.Length);
				if (remainder.StartsWith("UNC\\", StringComparison.OrdinalIgnoreCase))
				{
					// For example '\\?\UNC\server\share' becomes '\\server\share'.
					return "\\\\" + remainder.Substring(4);
				}

				// '\\?\C:\...' is the device path of a disk; a remainder without a drive letter
				// names no local path and keeps the '\\?\' form.
				return remainder.Length >= 2 && remainder[1] == ':' ? remainder : "\\\\?\\" + remainder;
			}

			return path;
		}

		/// <summary>True for '\\?\Volume{guid}\' and its '\??\' form; both are a whole filesystem.</summary>
		private static bool IsVolumeGuidPath(string path) => NormalizeWin32Path(path).StartsWith(@"\\?\Volume{", StringComparison.OrdinalIgnoreCase);

		/// <summary>
		/// Layout must match BY_HANDLE_FILE_INFORMATION field for field.
		/// </summary>
		private struct ByHandleFileInformation
		{
			public uint FileAttributes;
			public System.Runtime.InteropServices.ComTypes.FILETIME CreationTime;
			public System.Runtime.InteropServices.ComTypes.FILETIME LastAccessTime;
			public System.Runtime.InteropServices.ComTypes.FILETIME LastWriteTime;
			public uint VolumeSerialNumber;
			public uint FileSizeHigh;
			public uint FileSizeLow;
			public uint NumberOfLinks;
			public uint FileIndexHigh;
			public uint FileIndexLow;
		}

		private struct FileDispositionInfoEx
		{
			public uint Flags;
		}

		/// <summary>
		/// FileIdHigh follows FileIdLow in memory, matching the native 128-bit id layout.
		/// </summary>
		private struct FileIdInfo
		{
			public ulong VolumeSerialNumber;
			public ulong FileIdLow;
			public ulong FileIdHigh;
		}
	}
}
