using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Reporting;
using MelsaRa.SafeErase.Function.Utilities.Common;
using MelsaRa.SafeErase.Resources.Properties;

namespace MelsaRa.SafeErase.Function.Tasks
{
	/// <summary>
	/// Overwrites whole disks or partitions sector by sector (Windows raw device access): the
	/// volumes on them are locked and taken offline first, and a disk may get a new NTFS
	/// partition afterwards.
	/// </summary>
	public sealed class DiskEraseTask : BaseTask
	{
		private const uint GenericRead = 0x80000000;
		private const uint GenericWrite = 0x40000000;
		private const uint ShareReadWrite = 3;
		private const uint OpenExisting = 3;
		private const uint FileFlagNoBuffering = 0x20000000;
		private const uint FileFlagWriteThrough = 0x80000000;
		private const uint FsctlLockVolume = 0x00090018;
		private const uint FsctlDismountVolume = 0x00090020;
		private const uint IoctlDiskGetLengthInfo = 0x0007405C;
		private const uint IoctlDiskUpdateProperties = 0x00070140;
		/// <summary>
		/// One write is 1 MiB, a multiple of SectorAlignment, as unbuffered device writes need both
		/// the buffer address and its length to be sector-aligned.
		/// </summary>
		private const int WriteSize = 1024 * 1024;
		private const int SectorAlignment = 4096;

		private static readonly Lazy<DiskEraseTask> Shared = new(() => new DiskEraseTask());
		private readonly List<EraseTarget> _targets = new List<EraseTarget>();
		private readonly List<ErasureRecordEntry> _records = new List<ErasureRecordEntry>();

		private DiskEraseTask() : base("Drives", Strings.Task_DiskErase)
		{
			UpdateEnabledState();
		}

		public static DiskEraseTask Instance => Shared.Value;

		/// <summary>The disks (<see cref="DiskTarget"/>) and partitions (<see cref="PartitionTarget"/>) to erase.</summary>
		public override List<EraseTarget> UserSelectedEraseTargets => _targets;

		/// <summary>What the last run did to each target, for the erasure record.</summary>
		public IReadOnlyList<ErasureRecordEntry> Records => _records;

		/// <summary>Raw disk access needs administrator rights on Windows and is not offered elsewhere.</summary>
		public override void UpdateEnabledState() => Enabled = OperatingSystem.IsWindows() && CommonUtilities.UserIsAdministrator;

		protected internal override void Execute(TaskContext context)
		{
			// Records only ever describe the latest run.
			_records.Clear();
			// A copy is walked so that changing the selection during a run does not shift the
			// loop.
			List<EraseTarget> targets = [.. _targets];
			context.BeginItems(targets.Count);
			for (int index = 0; index < targets.Count && !context.StopRequested; index++)
			{
				EraseTarget target = targets[index];
				DateTime start = DateTime.Now;
				if (context.IsSimulation)
				{
					context.ItemDone(target.DisplayName, index, String.Format(Strings.Engine_Found, target.DisplayName), diskId: target.DiskId);
					context.DiskFinished(target.DiskId, true);
					continue;
				}

				List<IFillMethod> passes = context.CreateFillMethods();
				uint error = 0;
				bool formatted = false;
				try
				{
					if (!Overwrite(context, target, index, passes))
					{
						throw new OperationCanceledException(Strings.Engine_CancelledPartly);
					}

					// Only whole disks get a new partition; a partition target is left as raw
					// overwritten space.
					if (target is DiskTarget { FormatAfterErase: true } disk)
					{
						FormatDisk(disk.DiskId);
						formatted = true;
					}

					context.ItemDone(target.DisplayName, index, String.Format(Strings.Engine_DriveErased, target.DisplayName), diskId: target.DiskId);
				}
				catch (Exception ex)
				{
					CommonUtilities.LogException(ex);
					// HRESULTs built by Open and Control keep the Win32 code in their low 16 bits,
					// e.g. 0x80070005 gives 5; a break-off gets its own code.
					error = ex is OperationCanceledException ? (uint)SafeEraseCore.ErrorCancelledPartlyOverwritten : (uint)(ex.HResult & 0xFFFF);
					context.ItemFailed(target.DisplayName, index, error, ex.Message, target.DiskId);
				}

				// Every target is reported as finished and recorded, whether it failed or not.
				context.DiskFinished(target.DiskId, error == 0, error);
				var diskTarget = target as DiskTarget;
				_records.Add(new ErasureRecordEntry(target.DisplayName, diskTarget?.DiskName ?? string.Empty, diskTarget?.SerialNumber ?? string.Empty,
					diskTarget?.StorageBusType ?? string.Empty, target.Size, context.Method.ToString(), passes.Count, start, DateTime.Now,
					error == 0, error, diskTarget?.AssetTag, diskTarget?.Disposition, formatted));
			}
		}

		/// <summary>Writes every pass over the whole device; false when broken off.</summary>
		private static unsafe bool Overwrite(TaskContext context, EraseTarget target, int index, List<IFillMethod> passes)
		{
			var volumes = new List<SafeFileHandle>();
			// Raw writes go through this aligned native block; it is freed in the finally block
			// even when opening or locking throws.
			void* memory = NativeMemory.AlignedAlloc(WriteSize, SectorAlignment);
			try
			{
				// Each volume is locked and dismounted; the locks hold while the handles stay open.
				IEnumerable<string> volumePaths = target is DiskTarget disk ? disk.VolumePaths : [];
				// The volume handles stay open until the finally block, because closing one would
				// release its lock during the write.
				foreach (string volumePath in volumePaths)
				{
					SafeFileHandle volume = Open(VolumeDevice(volumePath), 0);
					volumes.Add(volume);
					Control(volume, FsctlLockVolume);
					Control(volume, FsctlDismountVolume);
				}

				using SafeFileHandle device = Open(target.DevicePath, FileFlagNoBuffering | FileFlagWriteThrough);
				// A partition's device path is itself a volume, so the lock and dismount are done
				// on the write handle.
				if (target is PartitionTarget)
				{
					Control(device, FsctlLockVolume);
					Control(device, FsctlDismountVolume);
				}

				long size = GetLength(device);
				var buffer = new Span<byte>(memory, WriteSize);
				// Fill methods take a managed array, so each piece is filled here and then copied
				// into the aligned block.
				byte[] chunk = new byte[WriteSize];
				for (int pass = 0; pass < passes.Count; pass++)
				{
					for (long position = 0; position < size; position += WriteSize)
					{
						// The last piece may be shorter: a 2.5 MiB device is written as 1 MiB, 1
						// MiB and 0.5 MiB.
						int count = (int)Math.Min(WriteSize, size - position);
						passes[pass].Fill(chunk, 0, count);
						chunk.AsSpan(0, count).CopyTo(buffer);
						RandomAccess.Write(device, buffer.Slice(0, count), position);
						// Overall percent across all passes: with 3 passes, halfway through the
						// second one gives (1 + 0.5) * 100 / 3 = 50.
						int percent = (int)((pass + (position + count) / (double)size) * 100 / passes.Count);
						if (!context.Progress(target.DisplayName, index, pass + 1, passes.Count, percent, target.DiskId))
						{
							// A break-off leaves the device partly overwritten; the finally block
							// still frees the block and unlocks the volumes.
							return false;
						}
					}
				}

				if (target is DiskTarget)
				{
					// The passes overwrote the partition table, so Windows is told to read the
					// disk's layout again.
					Control(device, IoctlDiskUpdateProperties);
				}

				return true;
			}
			finally
			{
				NativeMemory.AlignedFree(memory);
				foreach (SafeFileHandle volume in volumes)
				{
					volume.Dispose();
				}
			}
		}

		/// <summary>"C:\" becomes "\\.\C:", "\\?\Volume{...}\" loses its last separator.</summary>
		private static string VolumeDevice(string volumePath)
		{
			string trimmed = volumePath.TrimEnd('\\');
			return trimmed.Length == 2 && trimmed[1] == ':' ? @"\\.\" + trimmed : trimmed;
		}

		/// <summary>Gives the disk one GPT partition with a quick-formatted NTFS volume and a drive letter (diskpart).</summary>
		private static void FormatDisk(int diskNumber)
		{
			// One script per disk number; it is deleted in the finally block even when diskpart
			// fails.
			string script = Path.Combine(Path.GetTempPath(), $"safeerase-format-{diskNumber}.txt");
			// "clean" removes every partition, which is why this runs only after a completed
			// overwrite.
			File.WriteAllLines(script, [$"select disk {diskNumber}", "clean", "convert gpt", "create partition primary", "format fs=ntfs quick", "assign"]);
			try
			{
				using var process = Process.Start(new ProcessStartInfo("diskpart.exe", $"/s \"{script}\"") { UseShellExecute = false, CreateNoWindow = true })
					?? throw new IOException("diskpart could not be started.");
				// No timeout: the run blocks until diskpart has ended.
				process.WaitForExit();
				if (process.ExitCode != 0)
				{
					throw new IOException($"diskpart ended with code {process.ExitCode}.");
				}
			}
			finally
			{
				File.Delete(script);
			}
		}

		[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CreateFileW")]
		private static extern SafeFileHandle CreateFileW(string fileName, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);

		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool DeviceIoControl(SafeFileHandle device, uint code, IntPtr input, int inputSize, out long output, int outputSize, out int returned, IntPtr overlapped);

		private static SafeFileHandle Open(string path, uint flags)
		{
			SafeFileHandle handle = CreateFileW(path, GenericRead | GenericWrite, ShareReadWrite, IntPtr.Zero, OpenExisting, flags, IntPtr.Zero);
			if (handle.IsInvalid)
			{
				int error = Marshal.GetLastPInvokeError();
				handle.Dispose();
				// The Win32 error is wrapped as an HRESULT, e.g. 5 becomes 0x80070005, which
				// Execute turns back into 5.
				throw new IOException($"{path} cannot be opened.", unchecked((int)(0x80070000u | (uint)error)));
			}

			return handle;
		}

		private static void Control(SafeFileHandle device, uint code)
		{
			if (!DeviceIoControl(device, code, IntPtr.Zero, 0, out _, 0, out _, IntPtr.Zero))
			{
				int error = Marshal.GetLastPInvokeError();
				throw new IOException($"Device control 0x{code:X} failed.", unchecked((int)(0x80070000u | (uint)error)));
			}
		}

		private static long GetLength(SafeFileHandle device)
		{
			if (!DeviceIoControl(device, IoctlDiskGetLengthInfo, IntPtr.Zero, 0, out long length, sizeof(long), out _, IntPtr.Zero))
			{
				int error = Marshal.GetLastPInvokeError();
				throw new IOException("The size of the device cannot be read.", unchecked((int)(0x80070000u | (uint)error)));
			}

			return length;
		}
	}
}
