using System.Collections.Concurrent;
using System.Runtime.InteropServices;

using Microsoft.Win32.SafeHandles;

namespace MelsaRa.DiskCommander.LibEngine.Search;

/// <summary>
/// How many readers a drive bears: a drive without seek penalty (an SSD) reads well in
/// parallel, a spinning disk does not. Asked of Windows once per volume (IOCTL_STORAGE_QUERY_PROPERTY,
/// StorageDeviceSeekPenaltyProperty); where Windows cannot tell, the answer is "uncertain".
/// </summary>
internal static class StorageMedia
{
	private const uint IoctlStorageQueryProperty = 0x002D1400;
	private const int StorageDeviceSeekPenaltyProperty = 7;
	private const int PropertyStandardQuery = 0;

	private static readonly ConcurrentDictionary<string, (bool Penalty, bool Certain)> Known = new(StringComparer.OrdinalIgnoreCase);

	[StructLayout(LayoutKind.Sequential)]
	private struct StoragePropertyQuery
	{
		public int PropertyId;
		public int QueryType;
		public byte AdditionalParameters;
	}

	[StructLayout(LayoutKind.Sequential)]
	private struct DeviceSeekPenaltyDescriptor
	{
		public uint Version;
		public uint Size;
		[MarshalAs(UnmanagedType.U1)]
		public bool IncursSeekPenalty;
	}

	[DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
	[return: MarshalAs(UnmanagedType.Bool)]
	private static extern bool DeviceIoControl(SafeFileHandle device, uint controlCode, ref StoragePropertyQuery input,
		uint inputSize, out DeviceSeekPenaltyDescriptor output, uint outputSize, out uint returned, IntPtr overlapped);

	/// <summary>
	/// Readers for the drive: up to eight (one per processor) without seek penalty, one with it,
	/// two when that is not known.
	/// </summary>
	public static int RecommendedReaders(string volumeRoot)
	{
		bool penalty = HasSeekPenalty(volumeRoot, out bool certain);
		if (!certain)
		{
			return 2;
		}
		return penalty ? 1 : Math.Clamp(Environment.ProcessorCount, 2, 8);
	}

	/// <summary>
	/// Whether reading the drive pays for seeking; <paramref name="certain"/> is false when the
	/// drive did not say, and the answer is then true.
	/// </summary>
	public static bool HasSeekPenalty(string volumeRoot, out bool certain)
	{
		(bool penalty, bool known) = Known.GetOrAdd(volumeRoot ?? string.Empty, Query);
		certain = known;
		return penalty;
	}

	private static (bool Penalty, bool Certain) Query(string volumeRoot)
	{
		if (!OperatingSystem.IsWindows() || volumeRoot.Length < 2 || volumeRoot[1] != ':' || !char.IsLetter(volumeRoot[0]))
		{
			return (true, false);
		}
		try
		{
			// No access rights are needed to ask a device for its properties.
			using SafeFileHandle handle = MftScan.MftInterop.CreateFileW(@"\\.\" + volumeRoot[0] + ":", 0,
				MftScan.MftInterop.FileShareRead | MftScan.MftInterop.FileShareWrite, IntPtr.Zero, MftScan.MftInterop.OpenExisting, 0, IntPtr.Zero);
			if (handle.IsInvalid)
			{
				return (true, false);
			}
			var query = new StoragePropertyQuery { PropertyId = StorageDeviceSeekPenaltyProperty, QueryType = PropertyStandardQuery };
			if (!DeviceIoControl(handle, IoctlStorageQueryProperty, ref query, (uint)Marshal.SizeOf<StoragePropertyQuery>(),
					out DeviceSeekPenaltyDescriptor descriptor, (uint)Marshal.SizeOf<DeviceSeekPenaltyDescriptor>(), out uint returned, IntPtr.Zero)
				|| returned < Marshal.SizeOf<DeviceSeekPenaltyDescriptor>())
			{
				return (true, false);
			}
			return (descriptor.IncursSeekPenalty, true);
		}
		catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or IOException)
		{
			return (true, false);
		}
	}
}
