using System.Management;
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Function.Browser.Configuration.Models;
using MelsaRa.SafeErase.Resources.Properties;

namespace MelsaRa.SafeErase.Function.Browser.Configuration
{
	/// <summary>Lists the disks and partitions of this computer (Windows storage management, WMI).</summary>
	public static class PartitionHelper
	{
		/// <summary>
		/// The WMI namespace of the MSFT_Disk, MSFT_Partition, MSFT_Volume and MSFT_PhysicalDisk
		/// classes queried below.
		/// </summary>
		internal const string StorageScope = @"\\.\root\Microsoft\Windows\Storage";

		/// <summary>Gaps smaller than this between partitions are alignment, not unpartitioned space.</summary>
		private const long MinimumAreaSize = 16L * 1024 * 1024;

		/// <summary>
		/// BusType and MediaType numbers as MSFT_Disk and MSFT_PhysicalDisk report them; they must
		/// match the positions in BusTypeNames (7 is "USB", 17 is "NVMe").
		/// </summary>
		private const ushort BusTypeUsb = 7;
		private const ushort BusTypeNvme = 17;
		private const ushort MediaTypeHdd = 3;
		private const ushort MediaTypeSsd = 4;

		/// <summary>
		/// Indexed by the BusType number, so the order must not change.
		/// </summary>
		private static readonly string[] BusTypeNames =
		[
			"Unknown", "SCSI", "ATAPI", "ATA", "IEEE 1394", "SSA", "Fibre Channel", "USB", "RAID", "iSCSI", "SAS", "SATA",
			"SD", "MMC", "Virtual", "File Backed Virtual", "Storage Spaces", "NVMe", "SCM", "UFS",
		];

		/// <summary>
		/// The rows of the drive list: each disk followed by its partitions in disk order.
		/// <paramref name="volumesOnly"/> keeps only partitions with a mounted file system,
		/// <paramref name="hideUnpartitionedAreas"/> leaves out areas no partition covers, and
		/// <paramref name="readFreeSpace"/> fills in the free bytes of each volume.
		/// </summary>
		public static List<DiskPartition> GetPartitionCollection(bool volumesOnly, bool hideUnpartitionedAreas, bool readFreeSpace)
		{
			// WMI storage management exists only on Windows; elsewhere the list is empty.
			if (!OperatingSystem.IsWindows())
			{
				return [];
			}

			return Build(ReadDisks(), volumesOnly, hideUnpartitionedAreas, readFreeSpace);
		}

		/// <summary>
		/// Uses only the facts passed in and makes no WMI calls.
		/// </summary>
		internal static List<DiskPartition> Build(IEnumerable<DiskFact> disks, bool volumesOnly, bool hideUnpartitionedAreas, bool readFreeSpace)
		{
			var rows = new List<DiskPartition>();
			// Rows follow disk numbers whatever order the query returned.
			foreach (DiskFact disk in disks.OrderBy(d => d.Number))
			{
				var diskTarget = new DiskTarget
				{
					DiskId = disk.Number,
					DiskName = disk.Name,
					DisplayName = disk.Name,
					Size = disk.Size,
					SerialNumber = disk.Serial,
					StorageBusType = disk.BusType < BusTypeNames.Length ? BusTypeNames[disk.BusType] : BusTypeNames[0],
					DiskType = disk.BusType == BusTypeUsb ? XmlDiskType.Usb
						: disk.MediaType == MediaTypeSsd || disk.BusType == BusTypeNvme ? XmlDiskType.SolidStateDrive
						: disk.MediaType == MediaTypeHdd ? XmlDiskType.HardDisk : XmlDiskType.Unknown,
					IsOnlyDestructableOffline = disk.IsSystem || disk.IsBoot || disk.Partitions.Any(p => p.IsSystem || p.IsBoot || p.IsWindows),
				};
				// Partitions without a volume path add nothing here.
				diskTarget.VolumePaths.AddRange(disk.Partitions.Select(p => p.VolumePath).OfType<string>());

				var diskRow = new DiskPartition(diskTarget);
				rows.Add(diskRow);

				// The first 1 MiB never counts as unpartitioned. A first partition at offset 1 MiB
				// leaves a gap of 0.
				long end = 1024 * 1024;
				foreach (PartitionFact partition in disk.Partitions.OrderBy(p => p.Offset))
				{
					// Overlapping partitions give a negative gap, which AddArea drops.
					AddArea(rows, diskRow, partition.Offset - end, hideUnpartitionedAreas);
					// Max keeps the end from moving back when one partition lies inside another.
					end = Math.Max(end, partition.Offset + partition.Size);
					// A skipped partition has already advanced the end, so its space never shows
					// as unpartitioned.
					if (volumesOnly && String.IsNullOrEmpty(partition.FileSystem))
					{
						continue;
					}

					string letter = partition.Letter is { } l ? l + ":" : string.Empty;
					var target = new PartitionTarget
					{
						DiskId = disk.Number,
						DiskType = diskTarget.DiskType,
						PartitionNumber = partition.Number,
						VolumeLetter = letter.Length > 0 ? letter : null,
						RootPath = letter.Length > 0 ? letter + "\\" : partition.VolumePath ?? string.Empty,
						FileSystem = partition.FileSystem,
						Label = partition.Label,
						Offset = partition.Offset,
						Size = partition.Size,
						IsSystemDrive = partition.IsWindows,
						IsOnlyDestructableOffline = partition.IsSystem || partition.IsBoot,
						DisplayName = String.Join(" ", new[] { letter, partition.Label.Length > 0 ? partition.Label : String.Format(Strings.Drives_PartitionName, partition.Number) }.Where(part => part.Length > 0)),
					};
					rows.Add(new DiskPartition(target, diskRow, readFreeSpace ? partition.Free : null));
				}

				// The last 1 MiB is left out too. On a 100 MiB disk whose last partition ends at
				// 80 MiB, the area is 100 − 1 − 80 = 19 MiB and is shown.
				AddArea(rows, diskRow, disk.Size - 1024 * 1024 - end, hideUnpartitionedAreas);
			}

			return rows;
		}

		private static void AddArea(List<DiskPartition> rows, DiskPartition disk, long size, bool hide)
		{
			// Negative and small sizes fail this test, so the ulong cast below never sees a
			// negative value.
			if (!hide && size >= MinimumAreaSize)
			{
				rows.Add(new DiskPartition(Strings.Drives_Unpartitioned, (ulong)size, disk));
			}
		}

		private static List<DiskFact> ReadDisks()
		{
			var scope = new ManagementScope(StorageScope);
			// A failed connection throws to the caller; no partial list is returned.
			scope.Connect();

			var mediaTypes = new Dictionary<string, ushort>();
			foreach (ManagementBaseObject physical in Query(scope, "SELECT DeviceId, MediaType FROM MSFT_PhysicalDisk"))
			{
				// Keyed by DeviceId text and looked up by the disk number in invariant digits. A
				// disk with no entry gets media type 0.
				mediaTypes[physical["DeviceId"]?.ToString() ?? string.Empty] = Convert.ToUInt16(physical["MediaType"] ?? 0);
			}

			// Partitions reach their volume through AccessPaths, compared ignoring case.
			var volumes = new Dictionary<string, ManagementBaseObject>(StringComparer.OrdinalIgnoreCase);
			foreach (ManagementBaseObject volume in Query(scope, "SELECT Path, FileSystem, FileSystemLabel, SizeRemaining FROM MSFT_Volume"))
			{
				if (volume["Path"] is string path)
				{
					volumes[path] = volume;
				}
			}

			// Read once and filtered per disk below, not queried again for each disk.
			var partitions = Query(scope, "SELECT DiskNumber, PartitionNumber, DriveLetter, Offset, Size, IsSystem, IsBoot, AccessPaths FROM MSFT_Partition").ToList();
			// The letter of the system directory's root, e.g. 'C' for "C:\Windows\System32"; null
			// when the root is empty.
			char? windowsLetter = Path.GetPathRoot(Environment.SystemDirectory) is { Length: > 0 } root ? char.ToUpperInvariant(root[0]) : null;

			var disks = new List<DiskFact>();
			foreach (ManagementBaseObject disk in Query(scope, "SELECT Number, FriendlyName, Size, SerialNumber, BusType, IsSystem, IsBoot FROM MSFT_Disk"))
			{
				int number = Convert.ToInt32(disk["Number"]);
				var fact = new DiskFact(number, disk["FriendlyName"]?.ToString()?.Trim() ?? string.Empty, Convert.ToInt64(disk["Size"] ?? 0L),
					disk["SerialNumber"]?.ToString()?.Trim() ?? string.Empty, Convert.ToUInt16(disk["BusType"] ?? 0),
					mediaTypes.GetValueOrDefault(number.ToString(System.Globalization.CultureInfo.InvariantCulture)),
					disk["IsSystem"] is true, disk["IsBoot"] is true);

				foreach (ManagementBaseObject partition in partitions.Where(p => Convert.ToInt32(p["DiskNumber"]) == number))
				{
					// A partition without a drive letter reports no char, or one that is not a
					// letter; both become null below.
					char letter = partition["DriveLetter"] is char c ? c : '\0';
					string[] accessPaths = partition["AccessPaths"] as string[] ?? [];
					// The first access path that names a known volume wins; null when none does.
					ManagementBaseObject? volume = accessPaths.Select(path => volumes.GetValueOrDefault(path)).FirstOrDefault(v => v is not null);
					char? driveLetter = char.IsAsciiLetter(letter) ? char.ToUpperInvariant(letter) : null;
					fact.Partitions.Add(new PartitionFact(Convert.ToInt32(partition["PartitionNumber"]), Convert.ToInt64(partition["Offset"] ?? 0L),
						Convert.ToInt64(partition["Size"] ?? 0L), driveLetter, volume?["Path"] as string,
						volume?["FileSystem"]?.ToString() ?? string.Empty, volume?["FileSystemLabel"]?.ToString() ?? string.Empty,
						volume?["SizeRemaining"] is { } free ? Convert.ToUInt64(free) : null,
						partition["IsSystem"] is true, partition["IsBoot"] is true, driveLetter is not null && driveLetter == windowsLetter));
				}

				disks.Add(fact);
			}

			return disks;
		}

		internal static IEnumerable<ManagementBaseObject> Query(ManagementScope scope, string wql)
		{
			using var searcher = new ManagementObjectSearcher(scope, new ObjectQuery(wql));
			// Results are copied into a list before the searcher is disposed.
			return searcher.Get().Cast<ManagementBaseObject>().ToList();
		}

		internal sealed record DiskFact(int Number, string Name, long Size, string Serial, ushort BusType, ushort MediaType, bool IsSystem, bool IsBoot)
		{
			/// <summary>
			/// Filled after the record is created, while the partitions are read.
			/// </summary>
			public List<PartitionFact> Partitions { get; } = new List<PartitionFact>();
		}

		internal sealed record PartitionFact(int Number, long Offset, long Size, char? Letter, string? VolumePath, string FileSystem, string Label,
			ulong? Free, bool IsSystem, bool IsBoot, bool IsWindows);
	}
}
