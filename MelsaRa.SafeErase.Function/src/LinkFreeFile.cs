using Microsoft.Win32.SafeHandles;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace MelsaRa.SafeErase.Function.Core
{
	/// <summary>
	/// Windows handle calls for the wipe: everything after the open works on the handle, so a
	/// path swapped for a link in between cannot redirect a write, rename or delete. Failures
	/// throw an IOException whose HResult carries the Win32 error.
	/// </summary>
	internal static class LinkFreeFile
	{
		private const uint OpenExisting = 3;
		private const uint FileFlagBackupSemantics = 0x02000000;
		private const uint FileFlagOpenReparsePoint = 0x00200000;
		private const uint Synchronize = 0x00100000;

		private const int FileBasicInfoClass = 0;
		private const int FileStandardInfoClass = 1;
		private const int FileRenameInfoClass = 3;
		private const int FileDispositionInfoClass = 4;
		private const int FileStreamInfoClass = 7;
		private const int FileDispositionInfoExClass = 21;

		private const uint FileDispositionFlagDelete = 0x1;
		private const uint FileDispositionFlagPosixSemantics = 0x2;
		private const uint FileDispositionFlagIgnoreReadOnly = 0x10;

		private const int ErrorHandleEof = 38;
		private const int ErrorInvalidParameter = 87;
		private const int ErrorNotSupported = 50;
		private const int ErrorMoreData = 234;
		private const int ErrorFileExists = 80;
		private const int ErrorAlreadyExists = 183;

		private const uint FileOpen = 1;
		private const uint FileNonDirectoryFile = 0x40;
		private const uint FileSynchronousIoNonAlert = 0x20;
		private const uint ObjCaseInsensitive = 0x40;

		/// <summary>The unnamed data stream every file has; it is the file itself, not an extra stream.</summary>
		private const string DefaultStreamName = "::$DATA";

		[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CreateFileW")]
		private static extern SafeFileHandle CreateFileW(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool GetFileInformationByHandleEx(SafeFileHandle hFile, int fileInformationClass, IntPtr lpFileInformation, int dwBufferSize);

		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool SetFileInformationByHandle(SafeFileHandle hFile, int fileInformationClass, IntPtr lpFileInformation, int dwBufferSize);

		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool FlushFileBuffers(SafeFileHandle hFile);

		[DllImport("ntdll.dll")]
		private static extern int NtCreateFile(out SafeFileHandle fileHandle, uint desiredAccess, ref ObjectAttributes objectAttributes, out IoStatusBlock ioStatusBlock, IntPtr allocationSize, uint fileAttributes, uint shareAccess, uint createDisposition, uint createOptions, IntPtr eaBuffer, uint eaLength);

		[DllImport("ntdll.dll")]
		private static extern int RtlNtStatusToDosError(int status);

		/// <summary>Opens an existing file or folder; a link is opened itself when asked.</summary>
		public static SafeFileHandle Open(string path, uint access, FileShare share, bool directory, bool openReparsePoint)
		{
			uint flags = (directory ? FileFlagBackupSemantics : 0u) | (openReparsePoint ? FileFlagOpenReparsePoint : 0u);
			SafeFileHandle handle = CreateFileW(path, access, (uint)(share & (FileShare.Read | FileShare.Write | FileShare.Delete)),
				IntPtr.Zero, OpenExisting, flags, IntPtr.Zero);
			if (handle.IsInvalid)
			{
				int error = Marshal.GetLastPInvokeError();
				handle.Dispose();
				throw Failure(error, "Cannot open " + path);
			}

			return handle;
		}

		/// <summary>
		/// Opens a named stream relative to an open file, by a name as GetStreamNames returns it
		/// (":name:$DATA"), so the stream belongs to the very file the handle is on.
		/// </summary>
		public static SafeFileHandle OpenStream(SafeFileHandle file, string streamName, uint access)
		{
			IntPtr name = Marshal.StringToHGlobalUni(streamName);
			try
			{
				var unicodeName = new UnicodeString
				{
					Length = (ushort)(streamName.Length * 2),
					MaximumLength = (ushort)(streamName.Length * 2),
					Buffer = name,
				};
				IntPtr namePointer = Marshal.AllocHGlobal(Marshal.SizeOf<UnicodeString>());
				try
				{
					Marshal.StructureToPtr(unicodeName, namePointer, false);
					bool added = false;
					file.DangerousAddRef(ref added);
					try
					{
						var attributes = new ObjectAttributes
						{
							Length = Marshal.SizeOf<ObjectAttributes>(),
							RootDirectory = file.DangerousGetHandle(),
							ObjectName = namePointer,
							Attributes = ObjCaseInsensitive,
						};
						int status = NtCreateFile(out SafeFileHandle stream, access | Synchronize, ref attributes, out _, IntPtr.Zero, 0,
							(uint)(FileShare.Read | FileShare.Write | FileShare.Delete), FileOpen, FileNonDirectoryFile | FileSynchronousIoNonAlert, IntPtr.Zero, 0);
						if (status < 0)
						{
							stream.Dispose();
							throw Failure(RtlNtStatusToDosError(status), "Cannot open stream " + streamName);
						}

						return stream;
					}
					finally
					{
						if (added)
						{
							file.DangerousRelease();
						}
					}
				}
				finally
				{
					Marshal.FreeHGlobal(namePointer);
				}
			}
			finally
			{
				Marshal.FreeHGlobal(name);
			}
		}

		public static FileAttributes GetAttributes(SafeFileHandle handle)
		{
			FileBasicInfo info = Query<FileBasicInfo>(handle, FileBasicInfoClass);
			return (FileAttributes)info.FileAttributes;
		}

		/// <summary>Sets the attributes; the time stamps stay as they are.</summary>
		public static void SetAttributes(SafeFileHandle handle, FileAttributes attributes)
		{
			// Zero times mean "unchanged"; zero attributes would too, so Normal stands for none.
			var info = new FileBasicInfo { FileAttributes = attributes == 0 ? (uint)FileAttributes.Normal : (uint)attributes };
			Set(handle, FileBasicInfoClass, info);
		}

		/// <summary>The data size and the number of names (hard links) of the file.</summary>
		public static (long Length, uint Links) GetSizeAndLinks(SafeFileHandle handle)
		{
			FileStandardInfo info = Query<FileStandardInfo>(handle, FileStandardInfoClass);
			return (info.EndOfFile, info.NumberOfLinks);
		}

		/// <summary>The named data streams of the file or folder, as ":name:$DATA"; the unnamed one is left out.</summary>
		public static IEnumerable<string> GetStreamNames(SafeFileHandle handle)
		{
			int size = 4096;
			while (true)
			{
				IntPtr buffer = Marshal.AllocHGlobal(size);
				try
				{
					if (!GetFileInformationByHandleEx(handle, FileStreamInfoClass, buffer, size))
					{
						int error = Marshal.GetLastPInvokeError();
						// A folder without streams, or a volume without stream support, has none.
						if (error is ErrorHandleEof or ErrorInvalidParameter or ErrorNotSupported)
						{
							return [];
						}

						if (error == ErrorMoreData && size < 16 * 1024 * 1024)
						{
							size *= 4;
							continue;
						}

						throw Failure(error, "Cannot list the streams");
					}

					var names = new List<string>();
					int offset = 0;
					while (true)
					{
						// FILE_STREAM_INFO: NextEntryOffset, StreamNameLength, StreamSize, StreamAllocationSize, StreamName.
						int next = Marshal.ReadInt32(buffer, offset);
						int nameLength = Marshal.ReadInt32(buffer, offset + 4);
						string name = Marshal.PtrToStringUni(buffer + offset + 24, nameLength / 2);
						if (!String.Equals(name, DefaultStreamName, StringComparison.OrdinalIgnoreCase))
						{
							names.Add(name);
						}

						if (next == 0)
						{
							return names;
						}

						offset += next;
					}
				}
				finally
				{
					Marshal.FreeHGlobal(buffer);
				}
			}
		}

		/// <summary>
		/// Renames the file within its folder. False when the new name is taken; other failures throw.
		/// </summary>
		public static bool TryRename(SafeFileHandle handle, string newName)
		{
			// FILE_RENAME_INFO: a 4-byte flag padded to pointer size, the root handle, the name length, the name.
			int rootOffset = IntPtr.Size;
			int lengthOffset = rootOffset + IntPtr.Size;
			int nameOffset = lengthOffset + 4;
			byte[] name = Encoding.Unicode.GetBytes(newName);
			int size = nameOffset + name.Length + 2;
			IntPtr buffer = Marshal.AllocHGlobal(size);
			try
			{
				for (int index = 0; index < size; index++)
				{
					Marshal.WriteByte(buffer, index, 0);
				}

				Marshal.WriteInt32(buffer, lengthOffset, name.Length);
				Marshal.Copy(name, 0, buffer + nameOffset, name.Length);
				if (SetFileInformationByHandle(handle, FileRenameInfoClass, buffer, size))
				{
					return true;
				}

				int error = Marshal.GetLastPInvokeError();
				if (error is ErrorFileExists or ErrorAlreadyExists)
				{
					return false;
				}

				throw Failure(error, "Cannot rename to " + newName);
			}
			finally
			{
				Marshal.FreeHGlobal(buffer);
			}
		}

		/// <summary>
		/// Deletes the name at once where the volume allows it (POSIX semantics), else when the
		/// handle closes. The handle must carry delete access.
		/// </summary>
		public static void MarkForDeletion(SafeFileHandle handle, bool ignoreReadOnly)
		{
			uint flags = FileDispositionFlagDelete | FileDispositionFlagPosixSemantics | (ignoreReadOnly ? FileDispositionFlagIgnoreReadOnly : 0u);
			if (TrySet(handle, FileDispositionInfoExClass, flags, out int error))
			{
				return;
			}

			// Older systems and FAT volumes know only the plain disposition.
			if (error is not (ErrorInvalidParameter or ErrorNotSupported) || !TrySet(handle, FileDispositionInfoClass, 1u, out error))
			{
				throw Failure(error, "Cannot delete");
			}
		}

		public static void Flush(SafeFileHandle handle)
		{
			if (!FlushFileBuffers(handle))
			{
				throw Failure(Marshal.GetLastPInvokeError(), "Cannot flush");
			}
		}

		private static T Query<T>(SafeFileHandle handle, int informationClass) where T : struct
		{
			int size = Marshal.SizeOf<T>();
			IntPtr buffer = Marshal.AllocHGlobal(size);
			try
			{
				if (!GetFileInformationByHandleEx(handle, informationClass, buffer, size))
				{
					throw Failure(Marshal.GetLastPInvokeError(), "Cannot read file information");
				}

				return Marshal.PtrToStructure<T>(buffer);
			}
			finally
			{
				Marshal.FreeHGlobal(buffer);
			}
		}

		private static void Set<T>(SafeFileHandle handle, int informationClass, T value) where T : struct
		{
			int size = Marshal.SizeOf<T>();
			IntPtr buffer = Marshal.AllocHGlobal(size);
			try
			{
				Marshal.StructureToPtr(value, buffer, false);
				if (!SetFileInformationByHandle(handle, informationClass, buffer, size))
				{
					throw Failure(Marshal.GetLastPInvokeError(), "Cannot set file information");
				}
			}
			finally
			{
				Marshal.FreeHGlobal(buffer);
			}
		}

		private static bool TrySet(SafeFileHandle handle, int informationClass, uint value, out int error)
		{
			IntPtr buffer = Marshal.AllocHGlobal(4);
			try
			{
				Marshal.WriteInt32(buffer, (int)value);
				bool done = SetFileInformationByHandle(handle, informationClass, buffer, 4);
				error = done ? 0 : Marshal.GetLastPInvokeError();
				return done;
			}
			finally
			{
				Marshal.FreeHGlobal(buffer);
			}
		}

		/// <summary>An IOException with the Win32 error in its HResult, so the caller can report the code.</summary>
		private static IOException Failure(int error, string what) =>
			new IOException(what + ": " + new Win32Exception(error).Message, unchecked((int)(0x80070000u | (uint)(error & 0xFFFF))));

		[StructLayout(LayoutKind.Sequential)]
		private struct FileBasicInfo
		{
			public long CreationTime;
			public long LastAccessTime;
			public long LastWriteTime;
			public long ChangeTime;
			public uint FileAttributes;
		}

		[StructLayout(LayoutKind.Sequential)]
		private struct FileStandardInfo
		{
			public long AllocationSize;
			public long EndOfFile;
			public uint NumberOfLinks;
			public byte DeletePending;
			public byte Directory;
		}

		[StructLayout(LayoutKind.Sequential)]
		private struct UnicodeString
		{
			public ushort Length;
			public ushort MaximumLength;
			public IntPtr Buffer;
		}

		[StructLayout(LayoutKind.Sequential)]
		private struct ObjectAttributes
		{
			public int Length;
			public IntPtr RootDirectory;
			public IntPtr ObjectName;
			public uint Attributes;
			public IntPtr SecurityDescriptor;
			public IntPtr SecurityQualityOfService;
		}

		[StructLayout(LayoutKind.Sequential)]
		private struct IoStatusBlock
		{
			public IntPtr Status;
			public IntPtr Information;
		}
	}
}
