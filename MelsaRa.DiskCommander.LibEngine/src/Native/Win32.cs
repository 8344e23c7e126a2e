using System.Runtime.InteropServices;

namespace MelsaRa.DiskCommander.LibEngine.Native
{
	/// <summary>
	/// Win32 types passed to the GDI and layered-window functions of <see cref="NativeMethods"/>.
	/// </summary>
	public static class Win32
	{
		/// <summary>The Win32 BOOL: a 32-bit value, zero for false.</summary>
		public enum Bool
		{
			False = 0,
			True
		}

		/// <summary>POINT.</summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct Point
		{
			public int x;
			public int y;
		}

		/// <summary>SIZE.</summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct Size
		{
			public int cx;
			public int cy;
		}

		/// <summary>BLENDFUNCTION of UpdateLayeredWindow.</summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct BLENDFUNCTION
		{
			public byte BlendOp;
			public byte BlendFlags;
			public byte SourceConstantAlpha;
			public byte AlphaFormat;
		}
	}
}
