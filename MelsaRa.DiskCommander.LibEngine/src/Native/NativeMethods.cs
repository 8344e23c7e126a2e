using System;
using System.Runtime.InteropServices;

namespace MelsaRa.DiskCommander.LibEngine.Native
{
	/// <summary>
	/// P/Invoke declarations for Win32. Struct layouts and character sets must match the native
	/// definitions exactly, or the marshalled data will be misread.
	/// </summary>
	public static class NativeMethods
	{
		/// <summary>
		/// Win-32
		/// </summary>
		[DllImport("kernel32.dll", EntryPoint = "CreateFile", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern nint CreateFile(
			string lpFileName,
			uint dwDesiredAccess,
			uint dwShareMode,
			nint lpSecurityAttributes,
			uint dwCreationDisposition,
			uint dwFlagsAndAttributes,
			nint hTemplateFile);

		/// <summary>
		/// Defines the FILE_ID_BOTH_DIR_INFO structure. Information about a file in a directory.
		/// Used with the GetFileInformationByHandleEx function.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct FILE_ID_BOTH_DIR_INFO
		{
			public uint NextEntryOffset;
			public uint FileIndex;
			public LargeInteger CreationTime;
			public LargeInteger LastAccessTime;
			public LargeInteger LastWriteTime;
			public LargeInteger ChangeTime;
			public LargeInteger EndOfFile;
			public LargeInteger AllocationSize;
			public uint FileAttributes;
			public uint FileNameLength;
			public uint EaSize;
			/// <summary>
			/// This field is declared as a 2-byte char to match a native field in this position,
			/// which keeps the offset of ShortName correct.
			/// </summary>
			public char ShortNameLength;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 12)]
			public string ShortName;
			public LargeInteger FileId;
			/// <summary>
			/// SizeConst 1 marshals only the first character. The full name occupies FileNameLength
			/// bytes starting at this offset and must be read from the raw buffer.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1)]
			public string FileName;
		}

		/// <summary>
		/// ByHandleFileInformation
		/// FILE_STANDARD_INFO
		/// FILE_COMPATIBILITY_INFO
		/// FILE_ALIGNMENT_INFO
		/// FILE_ALLOCATION_INFO
		/// FILE_BASIC_INFO
		/// FILE_DISPOSITION_INFO
		/// FILE_END_OF_FILE_INFO
		/// FILE_INTERNAL_INFO
		/// FILE_MODE_INFORMATION
		/// FILE_NAME_INFORMATION
		/// FILE_PROCESS_IDS_USING_FILE_INFORMATION
		/// FILE_REMAINING_TIME_INFORMATION
		/// FILE_RESERVE_INFO
		/// FILE_STREAM_INFO
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct FILE_STREAM_INFO
		{
			public uint NextEntryOffset;
			public uint StreamNameLength;
			public LargeInteger StreamSize;
			public LargeInteger StreamAllocationSize;
			/// <summary>
			/// Same single-character stub as FileName; StreamNameLength gives the real length in
			/// bytes.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1)]
			public string StreamName;
		}

		/// <summary>
		/// IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);
		/// </summary>
		[DllImport("user32.dll", EntryPoint = "GetSystemMenu", CharSet = CharSet.Auto, SetLastError = true)]
		public static extern nint GetSystemMenu(nint hWnd, bool bRevert);

		/// <summary>
		/// Low and High overlay QuadPart, so writing either pair or QuadPart changes the other
		/// view.
		/// </summary>
		[StructLayout(LayoutKind.Explicit)]
		public struct LargeInteger
		{
			[FieldOffset(0)]
			public int Low;
			[FieldOffset(4)]
			public int High;
			[FieldOffset(0)]
			public long QuadPart;

			public long ToInt64()
			{
				// Low is widened as uint so its sign bit does not spread into the upper 32 bits.
				// Example: High 1, Low -1 gives 0x1_FFFFFFFF.
				return ((long)this.High) << 32 | (uint)this.Low;
			}

			public static LargeInteger FromInt64(long value)
			{
				return new LargeInteger
				{
					Low = (int)value,
					High = (int)(value >> 32),
				};
			}

		}

		/// <summary>
		/// 0x1, UNC Name + remaining path
		/// 0x2, Remote Name
		/// </summary>
		public enum InfoLevel
		{
			UniversalName = 1,
			RemoteName = 2
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
		public struct UNIVERSAL_NAME_INFO
		{
			/// <summary>
			/// This attribute belongs to the field below; the XML comment placed after it is not
			/// attached as documentation.
			/// </summary>
			[MarshalAs(UnmanagedType.LPTStr)]
			/// <summary>
			/// Pointer to a UTF-8 or UTF-16 encoded string that the function uses to return 
			/// the universal name of a resource.
			/// </summary>
			public string lpUniversalName;
		}

		/// <summary>
		/// arbitrary position where the menu is to be displayed. 
		/// IntPtr TrackPopupMenuEx(IntPtr hmenu, uint fuFlags, int x, int y, IntPtr hwnd, IntPtr lptpm);
		/// </summary>
		[DllImport("user32.dll", EntryPoint = "TrackPopupMenuEx")]
		public static extern int TrackPopupMenuEx(nint hmenu, uint fuFlags, int x, int y, nint hwnd, nint lptpm);

		/// <summary>
		/// IntPtr PostMessage(IntPtr hWnd, uint nMsg, IntPtr wParam, IntPtr lParam);
		/// </summary>
		[DllImport("user32.dll", EntryPoint = "PostMessage")]
		public static extern nint PostMessage(nint hWnd, uint Msg, nint wParam, nint lParam);

		/// <summary>
		/// This overload marshals the result into a struct. The IntPtr overload below lets the
		/// caller supply a raw buffer and learn the required size through lpBufferSize.
		/// </summary>
		public static int WNetGetUniversalName(string lpLocalPath, InfoLevel dwInfoLevel, ref UNIVERSAL_NAME_INFO lpBuffer, ref int lpBufferSize)
		{
			const int ErrorMoreData = 234;
			int size = Math.Max(lpBufferSize, Marshal.SizeOf<UNIVERSAL_NAME_INFO>());
			nint buffer = Marshal.AllocHGlobal(size);
			try
			{
				int result = WNetGetUniversalName(lpLocalPath, dwInfoLevel, buffer, ref size);
				if (result == ErrorMoreData)
				{
					Marshal.FreeHGlobal(buffer);
					buffer = 0;
					buffer = Marshal.AllocHGlobal(size);
					result = WNetGetUniversalName(lpLocalPath, dwInfoLevel, buffer, ref size);
				}
				if (result == 0)
				{
					lpBuffer = Marshal.PtrToStructure<UNIVERSAL_NAME_INFO>(buffer);
				}
				lpBufferSize = size;
				return result;
			}
			finally
			{
				Marshal.FreeHGlobal(buffer);
			}
		}

		[DllImport("mpr.dll", EntryPoint = "WNetGetUniversalName", CharSet = CharSet.Auto)]
		public static extern int WNetGetUniversalName([MarshalAs(UnmanagedType.LPTStr)] string lpLocalPath, InfoLevel dwInfoLevel, nint lpBuffer, ref int lpBufferSize);

		/// <summary>
		/// IntPtr GetDC(HWND hWnd)
		/// </summary>
		[DllImport("user32.dll", EntryPoint = "GetDC", ExactSpelling = true, SetLastError = true)]
		public static extern nint GetDC(nint hWnd);

		/// <summary>
		///  IntPtr CreateCompatibleDC( IntPtr hDC)
		/// </summary>
		[DllImport("gdi32.dll", EntryPoint = "CreateCompatibleDC", ExactSpelling = true, SetLastError = true)]
		public static extern nint CreateCompatibleDC(nint hDC);

		/// <summary>
		///  IntPtr SelectObject( IntPtr hDC, IntPtr hObject);
		/// </summary>
		[DllImport("gdi32.dll", EntryPoint = "SelectObject", ExactSpelling = true)]
		public static extern nint SelectObject(nint hDC, nint hObject);

		[DllImport("user32.dll", EntryPoint = "UpdateLayeredWindow", ExactSpelling = true, SetLastError = true)]
		public static extern Win32.Bool UpdateLayeredWindow(nint hwnd, nint hdcDst, ref Win32.Point pptDst, ref Win32.Size psize, nint hdcSrc, ref Win32.Point pprSrc, int crKey, ref Win32.BLENDFUNCTION pblend, int dwFlags);

		/// <summary>
		/// bool DeleteObject( IntPtr hObject )
		/// </summary>
		[DllImport("gdi32.dll", EntryPoint = "DeleteObject", ExactSpelling = true, SetLastError = true)]
		public static extern Win32.Bool DeleteObject(nint hObject);

		/// <summary>
		/// int ReleaseDC( HWND hWnd, HDC hDC  )
		/// </summary>
		[DllImport("user32.dll", EntryPoint = "ReleaseDC", ExactSpelling = true)]
		public static extern int ReleaseDC(nint hWnd, nint hDC);

		/// <summary>
		/// bool DeleteDC( IntPtr hdc )
		/// </summary>
		[DllImport("gdi32.dll", EntryPoint = "DeleteDC", ExactSpelling = true, SetLastError = true)]
		public static extern Win32.Bool DeleteDC(nint hdc);

		/// <summary>
		/// Enables, disables, or grays the specified menu item.
		/// BOOL WINAPI EnableMenuItem(
		///     __in  HMENU hMenu, 
		///     __in  UINT uIDEnableItem,
		///     __in UINT uEnable );
		/// </summary>
		[DllImport("user32.dll", EntryPoint = "EnableMenuItem")]
		public static extern bool EnableMenuItem(nint hMenu, uint uIDEnableItem, uint uEnable);
	}
}
