using System.Runtime.InteropServices;
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Utilities.Common;
using MelsaRa.SafeErase.Resources.Properties;

namespace MelsaRa.SafeErase.Function.Tasks
{
	/// <summary>
	/// Overwrites what deleted files left on the chosen volumes: the unused tails of the files'
	/// last clusters, the free space, and the free file records, as the settings ask.
	/// </summary>
	public sealed class FreeSpaceWipingTask : BaseTask
	{
		/// <summary>The folder on the volume that holds the fill files while the task runs.</summary>
		internal const string WorkFolderName = "~SafeErase.tmp";

		private const int FillBufferSize = 1024 * 1024;
		private const long FillFileSize = 1024L * 1024 * 1024;
		private const int MaxRecordFiles = 1_000_000;
		private const int RecordFileSize = 600;
		/// <summary>Files this small may live inside their file record; they have no cluster tail.</summary>
		private const long MinimumTipFileSize = 1024;

		private static readonly Lazy<FreeSpaceWipingTask> Shared = new(() => new FreeSpaceWipingTask());
		private readonly List<EraseTarget> _targets = new List<EraseTarget>();

		private FreeSpaceWipingTask() : base("FreeSpace", Strings.Task_FreeSpace)
		{
			UpdateEnabledState();
		}

		public static FreeSpaceWipingTask Instance => Shared.Value;

		/// <summary>The volumes (<see cref="PartitionTarget"/>) whose free space is overwritten.</summary>
		public override List<EraseTarget> UserSelectedEraseTargets => _targets;

		/// <summary>On Windows the volume root and its file records need administrator rights.</summary>
		public override void UpdateEnabledState() => Enabled = !OperatingSystem.IsWindows() || CommonUtilities.UserIsAdministrator;

		protected internal override void Execute(TaskContext context)
		{
			List<PartitionTarget> volumes = _targets.OfType<PartitionTarget>().Where(volume => volume.RootPath.Length > 0).ToList();
			UserSettings settings = SharedConfig.UserSettings;
			context.BeginItems(volumes.Count);
			for (int index = 0; index < volumes.Count && !context.StopRequested; index++)
			{
				PartitionTarget volume = volumes[index];
				if (context.IsSimulation)
				{
					context.ItemDone(volume.DisplayName, index, String.Format(Strings.Engine_Found, volume.DisplayName), diskId: volume.DiskId);
					continue;
				}

				try
				{
					var wipe = new VolumeWipe(context, volume, index);
					bool complete = wipe.Run(settings.EraseClusterTips, settings.EraseFreeSpace, settings.EraseMFT);
					if (complete)
					{
						context.ItemDone(volume.DisplayName, index, String.Format(Strings.Engine_FreeSpaceErased, volume.DisplayName, wipe.SkippedTips),
							isWarning: wipe.SkippedTips > 0, diskId: volume.DiskId);
					}
					else
					{
						context.ItemFailed(volume.DisplayName, index, (uint)SafeEraseCore.ErrorCancelledPartlyOverwritten, Strings.Engine_CancelledPartly, volume.DiskId);
					}
				}
				catch (Exception ex)
				{
					CommonUtilities.LogException(ex);
					context.ItemFailed(volume.DisplayName, index, (uint)(ex.HResult & 0xFFFF), ex.Message, volume.DiskId);
				}
			}
		}

		/// <summary>The work on one volume; the fill files are removed again whatever happens.</summary>
		private sealed class VolumeWipe
		{
			private readonly TaskContext _context;
			private readonly PartitionTarget _volume;
			private readonly int _itemNumber;
			private readonly string _workFolder;
			private readonly byte[] _buffer = new byte[FillBufferSize];
			private int _phase;
			private int _phaseCount;

			public VolumeWipe(TaskContext context, PartitionTarget volume, int itemNumber)
			{
				_context = context;
				_volume = volume;
				_itemNumber = itemNumber;
				_workFolder = Path.Combine(volume.RootPath, WorkFolderName);
			}

			/// <summary>Tails left as they were because the file was in use or not writable.</summary>
			public int SkippedTips { get; private set; }

			/// <summary>False when the user broke it off.</summary>
			public bool Run(bool clusterTips, bool freeSpace, bool fileRecords)
			{
				_phaseCount = (clusterTips ? 1 : 0) + (freeSpace ? 1 : 0) + (fileRecords ? 1 : 0);
				Directory.CreateDirectory(_workFolder);
				try
				{
					File.SetAttributes(_workFolder, FileAttributes.Directory | FileAttributes.Hidden);
					return (!clusterTips || Next(WipeClusterTips))
						&& (!freeSpace || Next(FillFreeSpace))
						&& (!fileRecords || Next(FillFileRecords));
				}
				finally
				{
					// The fill files hold fill data only, so a plain delete is enough.
					Directory.Delete(_workFolder, true);
				}
			}

			private bool Next(Func<bool> phase)
			{
				bool done = phase();
				_phase++;
				return done;
			}

			private bool Report(int pass, int passTotal, double phaseShare) =>
				_context.Progress(_volume.DisplayName, _itemNumber, pass, passTotal,
					(int)Math.Min(99, (_phase + Math.Clamp(phaseShare, 0, 1)) * 100 / Math.Max(_phaseCount, 1)), _volume.DiskId);

			/// <summary>
			/// Writes each pass into the unused tail of every file's last cluster (past its end),
			/// then cuts the file back to its length and restores its times, so the files stay as
			/// they were.
			/// </summary>
			private bool WipeClusterTips()
			{
				long clusterSize = GetClusterSize(_volume.RootPath);
				var options = new EnumerationOptions
				{
					RecurseSubdirectories = true,
					IgnoreInaccessible = true,
					AttributesToSkip = FileAttributes.ReparsePoint | FileAttributes.Offline | FileAttributes.Compressed
						| FileAttributes.SparseFile | FileAttributes.Encrypted,
				};
				List<IFillMethod> passes = _context.CreateFillMethods();
				int count = 0;
				foreach (string file in Directory.EnumerateFiles(_volume.RootPath, "*", options))
				{
					if (LinkTargetPolicy.IsSameOrBelow(file, _workFolder))
					{
						continue;
					}

					if (++count % 256 == 0 && (!Report(0, 0, 0) || _context.StopRequested))
					{
						return false;
					}

					WipeTip(file, clusterSize, passes);
				}

				return true;
			}

			private void WipeTip(string file, long clusterSize, List<IFillMethod> passes)
			{
				try
				{
					var info = new FileInfo(file);
					long length = info.Length;
					int tail = (int)(clusterSize - length % clusterSize);
					if (length < MinimumTipFileSize || tail == clusterSize || tail > _buffer.Length)
					{
						return;
					}

					DateTime created = info.CreationTimeUtc, written = info.LastWriteTimeUtc, accessed = info.LastAccessTimeUtc;
					using (var stream = new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.Read, 1, FileOptions.WriteThrough))
					{
						try
						{
							foreach (IFillMethod pass in passes)
							{
								pass.Fill(_buffer, 0, tail);
								stream.Position = length;
								stream.Write(_buffer, 0, tail);
								stream.Flush(true);
							}
						}
						finally
						{
							stream.SetLength(length);
						}
					}

					File.SetCreationTimeUtc(file, created);
					File.SetLastWriteTimeUtc(file, written);
					File.SetLastAccessTimeUtc(file, accessed);
				}
				catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
				{
					SkippedTips++;
				}
			}

			/// <summary>
			/// Fills the free space with fill files in the first pass (the last write is tried in
			/// smaller and smaller pieces until nothing fits), then overwrites the same files with
			/// each further pass.
			/// </summary>
			private bool FillFreeSpace()
			{
				List<IFillMethod> passes = _context.CreateFillMethods();
				long free = Math.Max(FreeBytes(_volume.RootPath), 1);
				var files = new List<(string Path, long Length)>();

				long written = 0;
				bool full = false;
				while (!full)
				{
					string path = Path.Combine(_workFolder, $"fill{files.Count:D5}.tmp");
					long length = 0;
					using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.WriteThrough))
					{
						int chunk = FillBufferSize;
						while (length < FillFileSize)
						{
							passes[0].Fill(_buffer, 0, chunk);
							try
							{
								stream.Write(_buffer, 0, chunk);
							}
							catch (IOException)
							{
								// The volume is full: the rest is tried in halves down to one sector.
								stream.SetLength(length);
								chunk /= 2;
								if (chunk < 512)
								{
									full = true;
									break;
								}

								continue;
							}

							length += chunk;
							written += chunk;
							if (!Report(1, passes.Count, written / (double)free / passes.Count) || _context.StopImmediately)
							{
								return false;
							}
						}
					}

					files.Add((path, length));
				}

				for (int pass = 1; pass < passes.Count; pass++)
				{
					foreach (var (path, length) in files)
					{
						using var stream = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.None, 1, FileOptions.WriteThrough);
						for (long position = 0; position < length; position += FillBufferSize)
						{
							int count = (int)Math.Min(FillBufferSize, length - position);
							passes[pass].Fill(_buffer, 0, count);
							stream.Write(_buffer, 0, count);
							written += count;
							if (!Report(pass + 1, passes.Count, written / (double)free / passes.Count) || _context.StopImmediately)
							{
								return false;
							}
						}
					}
				}

				return true;
			}

			/// <summary>
			/// Creates small fill files until the volume takes no more, so the free file records
			/// (where small files keep their data) are overwritten. They go into the work folder,
			/// which exists already: after the free space is filled a new folder finds no cluster.
			/// </summary>
			private bool FillFileRecords()
			{
				List<IFillMethod> passes = _context.CreateFillMethods();
				for (int index = 0; index < MaxRecordFiles; index++)
				{
					try
					{
						passes[index % passes.Count].Fill(_buffer, 0, RecordFileSize);
						using var stream = new FileStream(Path.Combine(_workFolder, index.ToString("D7") + ".tmp"), FileMode.CreateNew, FileAccess.Write, FileShare.None, 1);
						stream.Write(_buffer, 0, RecordFileSize);
					}
					catch (IOException)
					{
						break;
					}

					if (index % 1000 == 999 && (!Report(0, 0, index / (double)MaxRecordFiles) || _context.StopImmediately))
					{
						return false;
					}
				}

				return true;
			}
		}

		private static long FreeBytes(string root)
		{
			try
			{
				return new DriveInfo(root).AvailableFreeSpace;
			}
			catch (ArgumentException)
			{
				return 0;
			}
		}

		[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
		private static extern bool GetDiskFreeSpaceW(string rootPathName, out uint sectorsPerCluster, out uint bytesPerSector, out uint freeClusters, out uint totalClusters);

		/// <summary>The cluster size of the volume; 4 KiB where it cannot be read.</summary>
		private static long GetClusterSize(string root)
		{
			if (OperatingSystem.IsWindows() && GetDiskFreeSpaceW(Path.EndsInDirectorySeparator(root) ? root : root + "\\", out uint sectors, out uint bytes, out _, out _))
			{
				return (long)sectors * bytes;
			}

			return 4096;
		}
	}
}
