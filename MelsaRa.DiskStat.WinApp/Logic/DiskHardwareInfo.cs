// Ignore Spelling: Ata disk

using MelsaRa.Shared.Lib.Base.Logging;
using System;
using System.Linq;
using System.Management;

namespace MelsaRa.DiskStat.WinApp.Logic;

/// <summary>
/// Holds identification, geometry and file-system details for the disk behind one drive letter, as
/// filled by GetHardwareInfo; any field a query could not read keeps its default, an empty string
/// or null, so callers must expect partial data.
/// </summary>
public class DiskHardwareInfo
{
	public string Model { get; set; } = string.Empty;
	public string Manufacturer { get; set; } = string.Empty;
	public string SerialNumber { get; set; } = string.Empty;
	public string FirmwareVersion { get; set; } = string.Empty;
	public string InterfaceType { get; set; } = string.Empty;
	public string MediaType { get; set; } = string.Empty;
	public string BusType { get; set; } = string.Empty;
	/// <summary>
	/// The nullable numeric and flag fields stay null when the WMI property was absent or did not
	/// parse, which is distinct from a real zero or false.
	/// </summary>
	public long? TotalSectors { get; set; }
	public uint? BytesPerSector { get; set; }
	public long? PhysicalBlockSize { get; set; }
	public string DeviceID { get; set; } = string.Empty;
	public string PNPDeviceID { get; set; } = string.Empty;
	public string Status { get; set; } = string.Empty;
	public bool? SmartSupported { get; set; }
	public string SmartStatus { get; set; } = string.Empty;
	public string PartitionStyle { get; set; } = string.Empty;
	public int? PartitionCount { get; set; }
	public string FileSystemType { get; set; } = string.Empty;
	public string VolumeSerialNumber { get; set; } = string.Empty;
	public string VolumeName { get; set; } = string.Empty;
	public bool? Compressed { get; set; } = null;
	public bool? SupportsFileBasedCompression { get; set; } = null;
	public uint? SectorsPerCluster { get; set; }
	public uint? ClusterSize { get; set; }

	
	/// <summary>
	/// Returns null for a null or empty drive letter; otherwise each of the three query steps
	/// catches and logs its own errors, so a drive whose queries fail still yields an object with
	/// some or all fields at their defaults.
	/// </summary>
	public static DiskHardwareInfo GetHardwareInfo(string driveLetter)
	{
		if (string.IsNullOrEmpty(driveLetter))
		{
			Internals.Log?.Debug("GetHardwareInfo: Drive letter is null or empty");
			return null;
		}

		try
		{
			var hwInfo = new DiskHardwareInfo();


			// Brings the input to the 'X:' form that Win32_LogicalDisk.DeviceID uses: 'C:\' and
			// 'C:/' become 'C:', and a bare 'C' becomes 'C:'.
			var cleanDriveLetter = driveLetter.TrimEnd('\\', '/');
			if (!cleanDriveLetter.EndsWith(":"))
				cleanDriveLetter += ":";

			Internals.Log?.Debug($"GetHardwareInfo: Getting hardware info for drive {cleanDriveLetter}");


			// The order of the three steps matters: GetVolumeInfo only fills FileSystemType and
			// VolumeSerialNumber when the logical-disk step left them empty, and it divides by
			// BytesPerSector, which only the physical-disk step sets.
			GetLogicalDiskInfo(cleanDriveLetter, hwInfo);


			GetPhysicalDiskInfo(cleanDriveLetter, hwInfo);


			GetVolumeInfo(cleanDriveLetter, hwInfo);

			Internals.Log?.Debug($"GetHardwareInfo: Successfully retrieved hardware info for drive {cleanDriveLetter}");

			return hwInfo;
		}
		catch (System.Exception ex)
		{
			Internals.Log?.Error($"GetHardwareInfo: Failed to retrieve hardware info for drive {driveLetter}: {ex.Message}");
			return null;
		}
	}

	private static void GetLogicalDiskInfo(string driveLetter, DiskHardwareInfo info)
	{
		try
		{
			// The drive letter sits inside single quotes in the WQL text, so it passes through
			// EscapeWql first.
			var query = $"SELECT * FROM Win32_LogicalDisk WHERE DeviceID = '{EscapeWql(driveLetter)}'";
			Internals.Log?.Debug($"GetLogicalDiskInfo: Querying Win32_LogicalDisk for {driveLetter}");

			using (var searcher = new ManagementObjectSearcher(query))
			{
				var results = searcher.Get();
				int count = 0;

				// Only the first matching logical disk is read; the loop breaks after it and the
				// counter just tells an empty result apart for the warning.
				foreach (ManagementObject disk in results)
				{
					count++;

					info.FileSystemType = GetPropertyValue(disk, "FileSystem");
					info.VolumeSerialNumber = GetPropertyValue(disk, "VolumeSerialNumber");
					info.VolumeName = GetPropertyValue(disk, "VolumeName");
					info.Compressed = GetPropertyBool(disk, "Compressed");
					info.SupportsFileBasedCompression = GetPropertyBool(disk, "SupportsFileBasedCompression");

					// This MediaType is only logged; the stored MediaType comes from
					// DetermineMediaType during the physical-disk step.
					var mediaType = GetPropertyValue(disk, "MediaType");
					Internals.Log?.Debug($"GetLogicalDiskInfo: Found logical disk - FileSystem={info.FileSystemType}, MediaType={mediaType}");

					break;
				}

				if (count == 0)
					Internals.Log?.Warning($"GetLogicalDiskInfo: No logical disk found for {driveLetter}");
			}
		}
		catch (System.Exception ex)
		{
			Internals.Log?.Error($"GetLogicalDiskInfo: Error querying Win32_LogicalDisk for {driveLetter}: {ex.Message}");
		}
	}

	/// <summary>
	/// Walks two WMI associations, from the logical disk to its partition and from that partition
	/// to its Win32_DiskDrive, taking the first result at each hop; when no partition is found
	/// every physical field stays at its default.
	/// </summary>
	private static void GetPhysicalDiskInfo(string driveLetter, DiskHardwareInfo info)
	{
		try
		{
			// The doubled braces put literal braces around the object path in the interpolated
			// string.
			var partitionQuery = $"ASSOCIATORS OF {{Win32_LogicalDisk.DeviceID='{EscapeWql(driveLetter)}'}} WHERE AssocClass = Win32_LogicalDiskToPartition";
			Internals.Log?.Debug($"GetPhysicalDiskInfo: Querying for partition association for {driveLetter}");

			ManagementObject partition = null;
			using (var searcher = new ManagementObjectSearcher(partitionQuery))
			{
				var results = searcher.Get();
				int count = 0;

				foreach (ManagementObject part in results)
				{
					count++;
					partition = part;
					Internals.Log?.Debug($"GetPhysicalDiskInfo: Found partition {part["DeviceID"]}");
					break;
				}

				if (count == 0)
					Internals.Log?.Warning($"GetPhysicalDiskInfo: No partition found for {driveLetter}");
			}

			if (partition == null)
				return;

			var diskQuery = $"ASSOCIATORS OF {{Win32_DiskPartition.DeviceID='{partition["DeviceID"]}'}} WHERE AssocClass = Win32_DiskDriveToDiskPartition";
			Internals.Log?.Debug($"GetPhysicalDiskInfo: Querying for physical disk");

			using (var searcher = new ManagementObjectSearcher(diskQuery))
			{
				var results = searcher.Get();
				int count = 0;

				foreach (ManagementObject disk in results)
				{
					count++;

					// Model and InterfaceType must be stored before DetermineMediaType and
					// DetermineBusType run below, because both read them back from info.
					info.Model = GetPropertyValue(disk, "Model");
					info.Manufacturer = GetPropertyValue(disk, "Manufacturer");
					// Leading and trailing whitespace is stripped from the serial number.
					info.SerialNumber = GetPropertyValue(disk, "SerialNumber")?.Trim() ?? string.Empty;
					info.FirmwareVersion = GetPropertyValue(disk, "FirmwareRevision");
					info.InterfaceType = GetPropertyValue(disk, "InterfaceType");
					info.DeviceID = GetPropertyValue(disk, "DeviceID");
					info.PNPDeviceID = GetPropertyValue(disk, "PNPDeviceID");
					info.Status = GetPropertyValue(disk, "Status");

					Internals.Log?.Debug($"GetPhysicalDiskInfo: Found physical disk - Model={info.Model}, Manufacturer={info.Manufacturer}");

					info.TotalSectors = GetPropertyLong(disk, "TotalSectors");
					// BytesPerSector is later the divisor for SectorsPerCluster in GetVolumeInfo.
					info.BytesPerSector = GetPropertyUInt(disk, "BytesPerSector");
					info.PartitionCount = GetPropertyInt(disk, "Partitions");

					DetermineMediaType(disk, info);
					DetermineBusType(disk, info);
					CheckSmartSupport(disk, info);

					break;
				}

				if (count == 0)
					Internals.Log?.Warning($"GetPhysicalDiskInfo: No physical disk found for partition {partition["DeviceID"]}");
			}

			partition?.Dispose();
		}
		catch (System.Exception ex)
		{
			Internals.Log?.Error($"GetPhysicalDiskInfo: Error querying physical disk info for {driveLetter}: {ex.Message}");
		}
	}

	/// <summary>
	/// Reads Win32_Volume for the drive letter, uses its file system and serial number only as
	/// fallbacks, and derives the cluster geometry from BlockSize; only the first match is read.
	/// </summary>
	private static void GetVolumeInfo(string driveLetter, DiskHardwareInfo info)
	{
		try
		{
			var query = $"SELECT * FROM Win32_Volume WHERE DriveLetter = '{EscapeWql(driveLetter)}'";
			Internals.Log?.Debug($"GetVolumeInfo: Querying Win32_Volume for {driveLetter}");

			using (var searcher = new ManagementObjectSearcher(query))
			{
				var results = searcher.Get();
				int count = 0;

				foreach (ManagementObject volume in results)
				{
					count++;

					if (string.IsNullOrEmpty(info.FileSystemType))
						info.FileSystemType = GetPropertyValue(volume, "FileSystem");

					if (string.IsNullOrEmpty(info.VolumeSerialNumber))
						info.VolumeSerialNumber = GetPropertyValue(volume, "SerialNumber");

					// BlockSize is read twice: as a long for PhysicalBlockSize and as a uint for
					// ClusterSize and the sector division.
					info.PhysicalBlockSize = GetPropertyLong(volume, "BlockSize");

					var blockSize = GetPropertyUInt(volume, "BlockSize");
					if (blockSize.HasValue)
					{
						info.ClusterSize = blockSize.Value;
						// Integer division behind a zero guard: a 4096-byte block over 512-byte
						// sectors gives 8; with BytesPerSector null or 0, SectorsPerCluster stays
						// null.
						if (info.BytesPerSector.HasValue && info.BytesPerSector.Value > 0)
							info.SectorsPerCluster = blockSize.Value / info.BytesPerSector.Value;
					}

					Internals.Log?.Debug($"GetVolumeInfo: Found volume - BlockSize={info.PhysicalBlockSize}, ClusterSize={info.ClusterSize}, SectorsPerCluster={info.SectorsPerCluster}");

					break;
				}

				if (count == 0)
					Internals.Log?.Warning($"GetVolumeInfo: No volume found for {driveLetter}");
			}
		}
		catch (System.Exception ex)
		{
			Internals.Log?.Error($"GetVolumeInfo: Error querying Win32_Volume for {driveLetter}: {ex.Message}");
		}
	}

	/// <summary>
	/// Tries three sources in turn and stops at the first that gives an answer:
	/// MSFT_PhysicalDisk.MediaType, keywords in the model name, then the Win32_DiskDrive MediaType
	/// text; if none answers, MediaType gets the Unknown text.
	/// </summary>
	private static void DetermineMediaType(ManagementObject disk, DiskHardwareInfo info)
	{
		try
		{

			var deviceId = GetPropertyValue(disk, "DeviceID");
			if (!string.IsNullOrEmpty(deviceId))
			{

				// A DeviceID ending in PHYSICALDRIVE1 gives '1', which is matched against
				// MSFT_PhysicalDisk.DeviceId; an empty result skips this source.
				var diskNumber = ExtractDiskNumber(deviceId);
				if (!string.IsNullOrEmpty(diskNumber))
				{
					Internals.Log?.Debug($"DetermineMediaType: Querying MSFT_PhysicalDisk for disk {diskNumber}");

					// Each failure in this query is only logged, and the method falls through to
					// the model-name check.
					try
					{
						var query = $"SELECT MediaType FROM MSFT_PhysicalDisk WHERE DeviceId = '{diskNumber}'";
						// MSFT_PhysicalDisk lives in the root\Microsoft\Windows\Storage namespace,
						// not the default namespace the other queries use.
						using (var searcher = new ManagementObjectSearcher(@"root\Microsoft\Windows\Storage", query))
						{
							var results = searcher.Get();
							foreach (ManagementObject storageDisk in results)
							{
								var mediaTypeValue = GetPropertyUShort(storageDisk, "MediaType");
								var mediaTypeStr = MapPhysicalDiskMediaType(mediaTypeValue);

								// Only Unspecified, value 0 and also what GetPropertyUShort
								// returns for a missing value, moves on to the next source; any
								// other value, including an unlisted one that maps to Unknown, is
								// stored and ends the method.
								if (mediaTypeStr != WinApp.Properties.Resources.DiskInfo_Unspecified)
								{
									info.MediaType = mediaTypeStr;
									Internals.Log?.Debug($"DetermineMediaType: Got media type {mediaTypeStr} (value={mediaTypeValue}) from MSFT_PhysicalDisk");
									return;
								}
								else
								{
									Internals.Log?.Debug($"DetermineMediaType: MSFT_PhysicalDisk returned Unspecified, will try other methods");
								}
							}
						}
					}
					catch (ManagementException mgmtEx)
					{

						Internals.Log?.Debug($"DetermineMediaType: MSFT_PhysicalDisk query failed (may not be Windows 8+): {mgmtEx.Message}");
					}
					catch (UnauthorizedAccessException uaEx)
					{

						Internals.Log?.Debug($"DetermineMediaType: Access denied to MSFT_PhysicalDisk: {uaEx.Message}");
					}
					catch (System.Exception ex)
					{

						Internals.Log?.Warning($"DetermineMediaType: Unexpected error querying MSFT_PhysicalDisk: {ex.Message}");
					}
				}
			}


			// The model name is upper-cased so the NVME, SSD and SOLID STATE keywords match in any
			// case; any match is taken as SSD.
			var modelUpper = info.Model?.ToUpperInvariant() ?? "";
			if (modelUpper.Contains("NVME") || modelUpper.Contains("SSD") || modelUpper.Contains("SOLID STATE"))
			{
				info.MediaType = WinApp.Properties.Resources.DiskInfo_SSD;
				Internals.Log?.Debug($"DetermineMediaType: Detected SSD from model name '{info.Model}'");
				return;
			}


			var mediaType = GetPropertyValue(disk, "MediaType");
			Internals.Log?.Debug($"DetermineMediaType: MediaType property = '{mediaType}'");

			// The Win32_DiskDrive MediaType text is matched by substring ignoring case, with the
			// SSD wording checked before HDD.
			if (!string.IsNullOrEmpty(mediaType))
			{
				if (mediaType.Contains("SSD", StringComparison.OrdinalIgnoreCase) ||
					mediaType.Contains("Solid State", StringComparison.OrdinalIgnoreCase))
				{
					info.MediaType = WinApp.Properties.Resources.DiskInfo_SSD;
					Internals.Log?.Debug("DetermineMediaType: Detected SSD from MediaType property");
					return;
				}
				else if (mediaType.Contains("HDD", StringComparison.OrdinalIgnoreCase))
				{
					info.MediaType = WinApp.Properties.Resources.DiskInfo_HDD;
					Internals.Log?.Debug("DetermineMediaType: Detected HDD from MediaType property");
					return;
				}
			}


			// A new object starts with an empty MediaType, so this gives Unknown whenever no
			// earlier source returned.
			if (string.IsNullOrEmpty(info.MediaType))
			{
				info.MediaType = WinApp.Properties.Resources.DiskInfo_Unknown;
				Internals.Log?.Debug($"DetermineMediaType: Unable to determine media type, set to {info.MediaType}");
			}
		}
		catch (System.Exception ex)
		{
			Internals.Log?.Error($"DetermineMediaType: Error determining media type: {ex.Message}");

			// On error an earlier value is kept; only an empty one becomes Unknown.
			if (string.IsNullOrEmpty(info.MediaType))
				info.MediaType = WinApp.Properties.Resources.DiskInfo_Unknown;
		}
	}

	/// <summary>
	/// Determines bus type.
	/// Uses InterfaceType from Win32_DiskDrive or MSFT_PhysicalDisk.BusType.
	/// </summary>
	private static void DetermineBusType(ManagementObject disk, DiskHardwareInfo info)
	{
		try
		{

			// A non-empty InterfaceType from Win32_DiskDrive wins, so MSFT_PhysicalDisk.BusType is
			// only consulted when it is missing.
			var interfaceType = info.InterfaceType;
			if (!string.IsNullOrEmpty(interfaceType))
			{
				info.BusType = interfaceType;
				return;
			}


			var deviceId = GetPropertyValue(disk, "DeviceID");
			if (!string.IsNullOrEmpty(deviceId))
			{
				var diskNumber = ExtractDiskNumber(deviceId);
				if (!string.IsNullOrEmpty(diskNumber))
				{
					var query = $"SELECT BusType FROM MSFT_PhysicalDisk WHERE DeviceId = '{diskNumber}'";
					using (var searcher = new ManagementObjectSearcher(@"root\Microsoft\Windows\Storage", query))
					{
						var results = searcher.Get();
						// Only the first matching storage disk is read; a missing BusType reads as
						// 0 and maps to Unknown.
						foreach (ManagementObject storageDisk in results)
						{
							var busTypeValue = GetPropertyUShort(storageDisk, "BusType");
							info.BusType = MapBusType(busTypeValue);
							return;
						}
					}
				}
			}


			if (string.IsNullOrEmpty(info.BusType))
				info.BusType = WinApp.Properties.Resources.DiskInfo_Unknown;
		}
		catch
		{
			// Any failure leaves an already set BusType and otherwise marks it Unknown.
			if (string.IsNullOrEmpty(info.BusType))
				info.BusType = WinApp.Properties.Resources.DiskInfo_Unknown;
		}
	}

	/// <summary>
	/// SmartSupported starts null on a new object, so it ends true only when some capability
	/// description contains SMART ignoring case and false otherwise; an exception marks it false
	/// with the Unknown status.
	/// </summary>
	private static void CheckSmartSupport(ManagementObject disk, DiskHardwareInfo info)
	{
		try
		{
			// CapabilityDescriptions is read as a string array. If the property has another shape,
			// the cast gives null and SMART is reported as not supported.
			var capabilities = disk["CapabilityDescriptions"] as string[];
			if (capabilities != null)
			{
				foreach (var cap in capabilities)
				{
					if (cap.Contains("SMART", StringComparison.OrdinalIgnoreCase))
					{
						info.SmartSupported = true;
						info.SmartStatus = WinApp.Properties.Resources.DiskInfo_Supported;
						break;
					}
				}
			}

			if (!info.SmartSupported.HasValue)
			{
				info.SmartSupported = false;
				info.SmartStatus = WinApp.Properties.Resources.DiskInfo_NotSupported;
			}
		}
		catch
		{
			info.SmartSupported = false;
			info.SmartStatus = WinApp.Properties.Resources.DiskInfo_Unknown;
		}
	}

	#region Helper Methods

	/// <summary>
	/// Doubles each backslash and puts a backslash before each single quote so the value can sit
	/// inside a quoted WQL string; null becomes an empty string.
	/// </summary>
	private static string EscapeWql(string value)
	{
		return value?.Replace("\\", "\\\\").Replace("'", "\\'") ?? string.Empty;
	}

	/// <summary>
	/// A null value and any exception from the indexer both give an empty string, so callers never
	/// receive null.
	/// </summary>
	private static string GetPropertyValue(ManagementObject obj, string propertyName)
	{
		try
		{
			return obj[propertyName]?.ToString() ?? string.Empty;
		}
		catch
		{
			return string.Empty;
		}
	}

	/// <summary>
	/// Parses the value's text, so only text that bool.TryParse accepts, True or False in any case,
	/// gives a result; anything else gives null.
	/// </summary>
	private static bool? GetPropertyBool(ManagementObject obj, string propertyName)
	{
		try
		{
			var value = obj[propertyName];
			if (value != null && bool.TryParse(value.ToString(), out bool result))
				return result;
			return null;
		}
		catch
		{
			return null;
		}
	}

	private static int? GetPropertyInt(ManagementObject obj, string propertyName)
	{
		try
		{
			var value = obj[propertyName];
			if (value != null && int.TryParse(value.ToString(), out int result))
				return result;
			return null;
		}
		catch
		{
			return null;
		}
	}

	/// <summary>
	/// Takes a boxed uint directly and otherwise parses the text, so a value of another integer
	/// type whose text is 4096 still gives 4096.
	/// </summary>
	private static uint? GetPropertyUInt(ManagementObject obj, string propertyName)
	{
		try
		{
			var value = obj[propertyName];
			if (value != null)
			{
				if (value is uint uintValue)
					return uintValue;
				if (uint.TryParse(value.ToString(), out uint result))
					return result;
			}
			return null;
		}
		catch
		{
			return null;
		}
	}

	/// <summary>
	/// Unlike the other readers this returns 0, not null, when the value is absent or unreadable;
	/// both mappers treat 0 as unspecified or unknown.
	/// </summary>
	private static ushort GetPropertyUShort(ManagementObject obj, string propertyName)
	{
		try
		{
			var value = obj[propertyName];
			if (value != null)
			{
				if (value is ushort ushortValue)
					return ushortValue;
				if (ushort.TryParse(value.ToString(), out ushort result))
					return result;
			}
			return 0;
		}
		catch
		{
			return 0;
		}
	}

	/// <summary>
	/// Accepts a boxed long or ulong and otherwise falls back to parsing the text.
	/// </summary>
	private static long? GetPropertyLong(ManagementObject obj, string propertyName)
	{
		try
		{
			var value = obj[propertyName];
			if (value != null)
			{
				if (value is long longValue)
					return longValue;
				if (value is ulong ulongValue)
					return (long)ulongValue;
				if (long.TryParse(value.ToString(), out long result))
					return result;
			}
			return null;
		}
		catch
		{
			return null;
		}
	}

	/// <summary>
	/// Rewrites three Win32_DiskDrive MediaType phrases into short labels, passes any other text
	/// through unchanged and turns null or empty into an empty string.
	/// </summary>
	private static string MapMediaType(string mediaType)
	{
		if (string.IsNullOrEmpty(mediaType))
			return string.Empty;


		return mediaType switch
		{
			"Fixed hard disk media" => "HDD (Hard Disk Drive)",
			"Removable Media" => "Removable Drive",
			"External hard disk media" => "External HDD",
			_ => mediaType
		};
	}

	/// <summary>
	/// Maps MSFT_PhysicalDisk.MediaType enum values to readable strings
	/// </summary>
	private static string MapPhysicalDiskMediaType(ushort mediaType)
	{

		// Values 3, 4 and 5 give HDD, SSD and SCM; 0 gives Unspecified, which DetermineMediaType
		// treats as no answer; any other value gives Unknown.
		return mediaType switch
		{
			0 => WinApp.Properties.Resources.DiskInfo_Unspecified,
			3 => WinApp.Properties.Resources.DiskInfo_HDD,
			4 => WinApp.Properties.Resources.DiskInfo_SSD,
			5 => WinApp.Properties.Resources.DiskInfo_SCM,
			_ => WinApp.Properties.Resources.DiskInfo_Unknown
		};
	}

	private static string MapBusType(ushort busType)
	{

		// Unlisted codes keep their number visible: 20 gives the Unknown text followed by ' (20)'.
		return busType switch
		{
			0 => WinApp.Properties.Resources.DiskInfo_Unknown,
			1 => "SCSI",
			2 => "ATAPI",
			3 => "ATA",
			4 => "IEEE 1394",
			5 => "SSA",
			6 => "Fibre Channel",
			7 => "USB",
			8 => "RAID",
			9 => "iSCSI",
			10 => "SAS",
			11 => "SATA",
			12 => "SD",
			13 => "MMC",
			14 => "Virtual",
			15 => "File Backed Virtual",
			16 => "Storage Spaces",
			17 => "NVMe",
			_ => $"{WinApp.Properties.Resources.DiskInfo_Unknown} ({busType})"
		};
	}

	/// <summary>
	/// Returns the text after PHYSICALDRIVE, matched ignoring case, only when it is one to three
	/// digits; a DeviceID ending in PHYSICALDRIVE12 gives '12', and anything else gives an empty
	/// string.
	/// </summary>
	private static string ExtractDiskNumber(string deviceId)
	{
		try
		{

			if (deviceId.Contains("PHYSICALDRIVE", StringComparison.OrdinalIgnoreCase))
			{
				var startIndex = deviceId.IndexOf("PHYSICALDRIVE", StringComparison.OrdinalIgnoreCase) + "PHYSICALDRIVE".Length;
				if (startIndex < deviceId.Length)
				{
					var numberPart = deviceId.Substring(startIndex);

					if (!string.IsNullOrEmpty(numberPart) && numberPart.Length <= 3 && numberPart.All(char.IsDigit))
						return numberPart;
				}
			}
			return string.Empty;
		}
		catch
		{
			return string.Empty;
		}
	}
	#endregion
}
