using System.Collections.Concurrent;
using System.Management;

namespace MelsaRa.Shared.Lib.Support;

/// <summary>The BitLocker state of a volume.</summary>
public enum VolumeEncryptionStatus
{
    /// <summary>Not known: no local drive, no BitLocker, or no right to ask.</summary>
    Unknown,
    NotEncrypted,
    /// <summary>Encrypted with protection on.</summary>
    Encrypted,
    /// <summary>Encrypted and locked.</summary>
    Locked,
    /// <summary>Encrypted, but protection is suspended (the key lies open on the volume).</summary>
    Suspended,
    Encrypting,
    Decrypting
}

/// <summary>
/// Security facts of the volume a path lies on: its BitLocker state and whether it is a portable
/// (removable or USB) device. Both are read by WMI; the portable answer is cached per drive until
/// <see cref="InvalidatePortableCache"/>.
/// </summary>
public static class VolumeSecurity
{
    private const string EncryptionScope = @"root\CIMV2\Security\MicrosoftVolumeEncryption";

    private static readonly ConcurrentDictionary<string, bool> _portableCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Whether the status means the data on the volume is protected by encryption.</summary>
    public static bool MeansProtected(VolumeEncryptionStatus status) =>
        status is VolumeEncryptionStatus.Encrypted or VolumeEncryptionStatus.Locked;

    /// <summary>The BitLocker state of the path's drive; Unknown for network paths and when it cannot be read.</summary>
    public static VolumeEncryptionStatus GetEncryptionStatus(string? path)
    {
        var drive = DriveLetterOf(path);
        if (drive == null || !OperatingSystem.IsWindows())
        {
            return VolumeEncryptionStatus.Unknown;
        }
        try
        {
            using var searcher = new ManagementObjectSearcher(EncryptionScope,
                $"SELECT DriveLetter, ProtectionStatus, ConversionStatus FROM Win32_EncryptableVolume WHERE DriveLetter = '{drive}'");
            foreach (ManagementObject volume in searcher.Get())
            {
                using (volume)
                {
                    var protection = Convert.ToUInt32(volume["ProtectionStatus"] ?? 2u);
                    var conversion = Convert.ToUInt32(volume["ConversionStatus"] ?? 0u);
                    return FromWmi(protection, conversion, IsLocked(volume));
                }
            }
        }
        catch (Exception ex) when (ex is ManagementException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException or PlatformNotSupportedException)
        {
        }
        return VolumeEncryptionStatus.Unknown;
    }

    /// <summary>Whether the path's drive is a removable drive or a disk attached by USB.</summary>
    public static bool IsPortableDevice(string? path)
    {
        var drive = DriveLetterOf(path);
        if (drive == null)
        {
            return false;
        }
        return _portableCache.GetOrAdd(drive, QueryPortable);
    }

    /// <summary>Forgets the cached portable answers, so drives attached since are asked again.</summary>
    public static void InvalidatePortableCache() => _portableCache.Clear();

    /// <summary>
    /// Maps Win32_EncryptableVolume's ProtectionStatus (0 off, 1 on, 2 unknown) and
    /// ConversionStatus (0 decrypted, 1 encrypted, 2 encrypting, 3 decrypting, 4/5 paused).
    /// </summary>
    internal static VolumeEncryptionStatus FromWmi(uint protectionStatus, uint conversionStatus, bool locked)
    {
        if (locked)
        {
            return VolumeEncryptionStatus.Locked;
        }
        return conversionStatus switch
        {
            0 => VolumeEncryptionStatus.NotEncrypted,
            2 or 4 => VolumeEncryptionStatus.Encrypting,
            3 or 5 => VolumeEncryptionStatus.Decrypting,
            1 => protectionStatus switch
            {
                1 => VolumeEncryptionStatus.Encrypted,
                0 => VolumeEncryptionStatus.Suspended,
                _ => VolumeEncryptionStatus.Unknown
            },
            _ => VolumeEncryptionStatus.Unknown
        };
    }

    private static bool IsLocked(ManagementObject volume)
    {
        try
        {
            using var result = volume.InvokeMethod("GetLockStatus", null, null);
            return result != null && Convert.ToUInt32(result["LockStatus"] ?? 0u) == 1;
        }
        catch (ManagementException)
        {
            return false;
        }
    }

    private static bool QueryPortable(string drive)
    {
        try
        {
            var info = new DriveInfo(drive + "\\");
            if (info.DriveType == DriveType.Removable)
            {
                return true;
            }
            if (info.DriveType != DriveType.Fixed || !OperatingSystem.IsWindows())
            {
                return false;
            }

            // A fixed drive is portable when its disk hangs on USB.
            using var partitions = new ManagementObjectSearcher(
                $"ASSOCIATORS OF {{Win32_LogicalDisk.DeviceID='{drive}'}} WHERE AssocClass = Win32_LogicalDiskToPartition");
            foreach (ManagementObject partition in partitions.Get())
            {
                using (partition)
                using (var disks = new ManagementObjectSearcher(
                    $"ASSOCIATORS OF {{Win32_DiskPartition.DeviceID='{partition["DeviceID"]}'}} WHERE AssocClass = Win32_DiskDriveToDiskPartition"))
                {
                    foreach (ManagementObject disk in disks.Get())
                    {
                        using (disk)
                        {
                            var interfaceType = disk["InterfaceType"] as string;
                            var mediaType = disk["MediaType"] as string;
                            if (string.Equals(interfaceType, "USB", StringComparison.OrdinalIgnoreCase)
                                || (mediaType?.Contains("External", StringComparison.OrdinalIgnoreCase) ?? false)
                                || (mediaType?.Contains("Removable", StringComparison.OrdinalIgnoreCase) ?? false))
                            {
                                return true;
                            }
                        }
                    }
                }
            }
        }
        catch (Exception ex) when (ex is ManagementException or UnauthorizedAccessException or IOException or ArgumentException
                                       or System.Runtime.InteropServices.COMException or PlatformNotSupportedException)
        {
        }
        return false;
    }

    /// <summary>"C:" for a path on a drive letter; null for network and relative paths.</summary>
    internal static string? DriveLetterOf(string? path)
    {
        if (path is { Length: >= 2 } && char.IsAsciiLetter(path[0]) && path[1] == ':')
        {
            return char.ToUpperInvariant(path[0]) + ":";
        }
        return null;
    }
}
