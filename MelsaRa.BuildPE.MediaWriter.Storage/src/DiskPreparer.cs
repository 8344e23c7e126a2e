using System.ComponentModel;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

using MelsaRa.BuildPE.MediaWriter.Models;
using MelsaRa.BuildPE.MediaWriter.Safety;

namespace MelsaRa.BuildPE.MediaWriter.Storage;

/// <summary>
/// Readies the verified target disk. It is cleared and given the chosen partition
/// style and one partition, and then a file system. Every destructive step follows a
/// fresh verification of the disk.
/// </summary>
internal sealed class DiskPreparer
{
    // The only volume type written by default.
    private const string GptBasicData = "{ebd0a0a2-b9e5-4433-87c0-68b6b72699c7}";

    /// <summary>
    /// Both values are written as a byte into the MBR entry when a kept partition is rewritten.
    /// </summary>
    private const ushort MbrFat32Lba = 0x0C;
    private const ushort MbrIfs = 0x07;

    private const ushort PartitionStyleRaw = 0;
    private const ushort PartitionStyleMbr = 1;
    private const ushort PartitionStyleGpt = 2;

    // ERROR_DISK_ALREADY_INITIALIZED: the controller converted the style itself
    // between the two reads below.
    private const uint StorageReturnDiskAlreadyInitialized = 0xA029; // 41001

    // Storage management returns a busy code while the host's cache of the disk has
    // not caught up with its partition table. Only that case is retried, and only a
    // handful of times: every other failure surfaces at once.
    private static readonly uint[] StorageReturnsLayoutNotSettled = { 0x9C40, 0x9C42 }; // 40000, 40002
    /// <summary>
    /// Total number of CreatePartition calls, the first one included.
    /// </summary>
    private const int CreatePartitionAttempts = 3;

    /// <summary>
    /// 16 MiB is 16,777,216 bytes. It is the shortfall allowed between a free extent or a partition
    /// end and the disk size.
    /// </summary>
    private const ulong LeftoverSlackBytes = 16UL * 1024 * 1024;
    private static readonly TimeSpan SettleTimeout = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan SettleInterval = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Appended to refusals raised while opening or verifying the disk for the wipe.
    /// </summary>
    private const string WipeRefusedOutcome = "The disk was already cleared; its old partition table was not removed.";
    private const int PartitionTableWipeBytes = 1024 * 1024;

    private const uint GenericRead = 0x80000000;
    private const uint GenericWrite = 0x40000000;
    private const uint FileShareRead = 0x1;
    private const uint FileShareWrite = 0x2;
    private const uint OpenExisting = 3;
    private const uint FileFlagWriteThrough = 0x80000000;

    private const uint IoctlDiskGetDriveGeometryEx = 0x000700A0;
    private const uint IoctlStorageGetDeviceNumber = 0x002D1080;
    private const uint FileDeviceDisk = 7;
    private const uint IoctlDiskUpdateProperties = 0x00070140;
    private const uint FsctlLockVolume = 0x00090018;
    private const uint FsctlDismountVolume = 0x00090020;
    private const uint IoctlDiskCreateDisk = 0x0007C058;
    /// <summary>
    /// Size of the CREATE_DISK input buffer, filled in field by field in WipeOpenedDisk.
    /// </summary>
    private const int CreateDiskBytes = 24;
    private const uint LayoutStyleGpt = 1;

    private const string MbrEntryRefusedOutcome = "The partition's type and active flag were not set.";
    private const uint IoctlDiskGetDriveLayoutEx = 0x00070050;
    private const uint IoctlDiskSetDriveLayoutEx = 0x0007C054;
    private const uint LayoutStyleMbr = 0;
    /// <summary>
    /// Entry offsets are relative to the start of each 144-byte entry, which follows the 48-byte
    /// header.
    /// </summary>
    private const int LayoutHeaderBytes = 48;
    private const int LayoutEntryBytes = 144;
    private const int EntryStartingOffset = 8;
    private const int EntryRewritePartition = 28;
    private const int EntryMbrPartitionType = 32;
    private const int EntryMbrBootIndicator = 33;

    internal PreparedVolume Prepare(
        TargetDisk target,
        UsbWriteOptions options,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(options);
        options.Validate();
        ct.ThrowIfCancellationRequested();

        // All later storage calls share this one connection.
        ManagementScope scope = StorageWmi.Connect();

        // The evidence sources must still agree with the mapping.
        DiskFacts disk = TargetVerifier.Reverify(
            target,
            StorageWmi.ReadAllDisks(scope),
            "Nothing was erased.");

        // An offline disk is brought online first, then cleared of whatever
        // it carries.
        using (ManagementObject d = StorageWmi.GetDiskByObjectId(scope, disk.ObjectId))
        {
            if (StorageWmi.Get<bool>(d, "IsOffline"))
            {
                StorageWmi.InvokeChecked(d, "Online");
            }

            // The disk is not zeroed here. The partition-table areas are zeroed later only if
            // partitions survive.
            StorageWmi.InvokeChecked(d, "Clear", p =>
            {
                p["RemoveData"] = true;
                p["RemoveOEM"] = true;
                p["ZeroOutEntireDisk"] = false;
            });
        }

        // The cleared layout is reported only once the host has read the disk again;
        // CreatePartition does not run on a stale snapshot.
        WaitUntilCleared(scope, disk.ObjectId, ct);

        // The chosen style is applied, or is already in effect.
        ushort style = options.PartitionScheme == PartitionScheme.Gpt
            ? PartitionStyleGpt
            : PartitionStyleMbr;
        // False means a leftover partition survived the wipe and has to be reused.
        bool styleInitialized = InitializeStyle(scope, target, style, out string wipeOutcome);

        using ManagementObject fresh = StorageWmi.GetDiskByObjectId(scope, disk.ObjectId);
        // 512 is used when the property is missing. The managed formatter compares it against the
        // sector size read from the opened volume.
        uint sectorSize = StorageWmi.Get<uint>(fresh, "LogicalSectorSize", 512);

        // One partition, up to its end. The drive letter is whatever
        // Windows assigns, and drive letter order is never a safety criterion.
        (char letter, ulong offset, ulong size) = styleInitialized
            ? CreatePartitionSettled(scope, fresh, disk, options, ct)
            // The disk could not be emptied: the one partition left on it is reused
            // once it has been checked.
            : ReuseLeftoverPartition(scope, fresh, disk, options, wipeOutcome);

        // A new MBR partition is marked active when a BIOS boot code follows.
        if (styleInitialized
            && options.PartitionScheme == PartitionScheme.Mbr
            && options.NeedsBiosBootCode)
        {
            // A null type keeps the type CreatePartition set. Only the boot flag is written.
            SetMbrEntry(
                StorageWmi.Get<string>(fresh, "Path") ?? string.Empty,
                disk,
                offset,
                null,
                active: true);
        }

        ct.ThrowIfCancellationRequested();

        // The reported partition size decides which formatter runs, not the size that was asked
        // for.
        if (Fat32Layout.NeedsManagedFormatter(options.FileSystem, size))
        {
            Fat32Layout layout = FormatLargeFat32(
                scope, letter, disk.Number, offset, size, sectorSize, options, ct);

            // The path is the drive root, for example "E:\".
            return new PreparedVolume(letter, $"{letter}:\\", options.FileSystem, disk)
            {
                ManagedFat32 = true,
                Fat32 = layout,
            };
        }

        // The new file system is asked for on its own.
        Format(scope, letter, disk.Number, options);

        return new PreparedVolume(letter, $"{letter}:\\", options.FileSystem, disk);
    }

    /// <summary>The partition type the two file systems are prepared under.</summary>
    private static ushort MbrTypeFor(UsbWriteOptions options) =>
        options.FileSystem == TargetFileSystem.Ntfs
            ? MbrIfs
            : MbrFat32Lba;

    /// <summary>
    /// Waits until the host reports the cleared disk: raw, or without partitions.
    /// </summary>
    private static void WaitUntilCleared(ManagementScope scope, string objectId, CancellationToken ct)
    {
        WaitForLayout(
            scope, objectId,
            d => StorageWmi.Get<ushort>(d, "PartitionStyle") == PartitionStyleRaw || !HasPartitions(d),
            ct);
    }

    /// <summary>
    /// Polls the disk until <paramref name="settled"/> holds for a read made after the
    /// host's cache of it was refreshed, or the settle time has passed. Returns false
    /// when the time ran out.
    /// </summary>
    private static bool WaitForLayout(
        ManagementScope scope, string objectId, Func<ManagementObject, bool> settled, CancellationToken ct)
    {
        // The deadline is checked only after a read, so the condition is always tested at least
        // once, and a read taken after the deadline still counts.
        DateTime give_up = DateTime.UtcNow + SettleTimeout;

        while (true)
        {
            // The cache update comes before the per-disk refresh. Otherwise the disk object would
            // be refreshed from stale host data.
            StorageWmi.UpdateHostStorageCache(scope);

            using (ManagementObject d = StorageWmi.GetDiskByObjectId(scope, objectId))
            {
                // A failed refresh is ignored, and the read below still decides.
                try
                {
                    StorageWmi.InvokeChecked(d, "Refresh");
                }
                catch (Exception ex) when (ex is StorageOperationException or ManagementException)
                {
                }
            }

            // The disk is fetched again so that the check sees values from after the refresh, not
            // the object that was refreshed.
            using (ManagementObject d = StorageWmi.GetDiskByObjectId(scope, objectId))
            {
                if (settled(d))
                {
                    return true;
                }
            }

            if (DateTime.UtcNow >= give_up)
            {
                return false;
            }

            // Cancellation is checked only between polls, never in the middle of a read.
            ct.ThrowIfCancellationRequested();

            Thread.Sleep(SettleInterval);
        }
    }

    /// <summary>
    /// Makes the write partition. While the controller reports that the layout has not
    /// settled, the attempt is repeated on a fresh read of the disk, up to
    /// <see cref="CreatePartitionAttempts"/> attempts in all.
    /// </summary>
    private static (char Letter, ulong Offset, ulong Size) CreatePartitionSettled(
        ManagementScope scope,
        ManagementObject fresh,
        DiskFacts disk,
        UsbWriteOptions options,
        CancellationToken ct)
    {
        int attempt = 1;

        while (true)
        {
            // The first attempt uses the disk read the caller passed in, with no wait. Later
            // attempts wait for the layout and read the disk again. Trace: attempt 1 is busy, then
            // attempt 2 is busy, then attempt 3's busy code is rethrown. That is three calls in
            // all.
            if (attempt == 1)
            {
                try
                {
                    return CreatePartition(scope, fresh, disk, options);
                }
                catch (StorageOperationException ex)
                    when (StorageReturnsLayoutNotSettled.Contains(ex.ReturnCode))
                {
                    // Only the layout-not-settled codes are retried here. Any other failure from
                    // the first call surfaces at once.
                    attempt++;
                    continue;
                }
            }

            ct.ThrowIfCancellationRequested();

            // The disk is given time to show no partitions and free space spanning it.
            WaitForLayout(scope, disk.ObjectId, d => !HasPartitions(d) && HasFreeSpace(d, disk), ct);

            using ManagementObject refreshed = StorageWmi.GetDiskByObjectId(scope, disk.ObjectId);

            try
            {
                return CreatePartition(scope, refreshed, disk, options);
            }
            catch (StorageOperationException ex)
                when (StorageReturnsLayoutNotSettled.Contains(ex.ReturnCode)
                      && attempt < CreatePartitionAttempts)
            {
                // Another attempt follows.
            }

            // Reached only after a busy code was swallowed while attempts remained.
            attempt++;
        }
    }

    /// <summary>
    /// True when the read disk reports a free extent spanning nearly the whole disk, or
    /// reports none at all.
    /// </summary>
    private static bool HasFreeSpace(ManagementObject d, DiskFacts disk)
    {
        ulong free = StorageWmi.Get<ulong>(d, "LargestFreeExtent", ulong.MaxValue);

        // ulong.MaxValue is the default used when the property cannot be read, so an unreported
        // extent counts as free. That case is tested first so that adding the slack cannot
        // overflow. On a 32,000,000,000-byte disk, the extent must be at least 31,983,222,784
        // bytes.
        return free == ulong.MaxValue
               || free + LeftoverSlackBytes >= disk.SizeBytes;
    }

    /// <summary>
    /// Creates the one partition and returns its drive letter, offset and size as the
    /// created partition reports them.
    /// </summary>
    private static (char Letter, ulong Offset, ulong Size) CreatePartition(
        ManagementScope scope,
        ManagementObject fresh,
        DiskFacts disk,
        UsbWriteOptions options)
    {
        string arguments = string.Empty;

        ManagementBaseObject output;
        try
        {
            output = StorageWmi.InvokeChecked(fresh, "CreatePartition", p =>
            {
                // A limit at or above the disk size is the same as no limit, and the maximum size
                // is used.
                if (options.MaxPartitionSizeBytes is { } limit && limit < disk.SizeBytes)
                {
                    p["Size"] = limit;
                }
                else
                {
                    p["UseMaximumSize"] = true;
                }

                p["AssignDriveLetter"] = true;

                if (options.PartitionScheme == PartitionScheme.Gpt)
                {
                    p["GptType"] = GptBasicData;
                }
                else
                {
                    p["MbrType"] = MbrTypeFor(options);
                }

                // The arguments are recorded inside the callback, so they are known even when the
                // call itself throws.
                arguments = DescribeArguments(p);
            });
        }
        catch (StorageOperationException ex)
        {
            throw new StorageOperationException(
                $"{ex.Message} Arguments: {arguments}. " +
                $"Disk after Clear/Initialize: {DescribeDisk(scope, disk.ObjectId)}.",
                ex.ReturnCode,
                ex);
        }

        using ManagementBaseObject created = (ManagementBaseObject)output["CreatedPartition"];
        char letter = StorageWmi.Get<char>(created, "DriveLetter");
        // Without a readable number, the default guarantees a mismatch below.
        uint createdDisk = StorageWmi.Get<uint>(created, "DiskNumber", uint.MaxValue);

        // Windows reports a partition without a letter as '\0' or a space.
        if (letter is '\0' or ' ')
        {
            throw new StorageOperationException(
                "The partition was created but Windows assigned no drive letter to it.");
        }

        // DiskNumber defaults to uint.MaxValue when it cannot be read, which never equals a
        // verified disk number. A missing value therefore stops the run.
        if (createdDisk != disk.Number)
        {
            throw new TargetChangedException(
                $"The new partition reports disk {createdDisk}, not disk {disk.Number}. Not formatting.");
        }

        return (
            letter,
            StorageWmi.Get<ulong>(created, "Offset"),
            StorageWmi.Get<ulong>(created, "Size"));
    }

    /// <summary>
    /// Used when the disk could not be emptied: a single partition that spans the disk,
    /// fits the size limit and carries a usable type is kept, its MBR flags are set
    /// again, and it is given a drive letter when it has none.
    /// </summary>
    private static (char Letter, ulong Offset, ulong Size) ReuseLeftoverPartition(
        ManagementScope scope,
        ManagementObject fresh,
        DiskFacts disk,
        UsbWriteOptions options,
        string wipeOutcome)
    {
        string set_up = "The disk could not be emptied (" + wipeOutcome + "), and the partition left on it cannot be used";

        // GetRelated creates one ManagementObject per partition; all of them are
        // disposed before leaving this method.
        List<ManagementObject> found = new();

        foreach (ManagementBaseObject related in fresh.GetRelated("MSFT_Partition"))
        {
            found.Add((ManagementObject)related);
        }

        try
        {
            // Zero partitions or more than one are both refused. Only exactly one is reused.
            if (found.Count != 1)
            {
                throw new StorageOperationException(
                    $"{set_up}: it carries {found.Count} partitions. " +
                    $"Disk: {DescribeDisk(scope, disk.ObjectId)}.");
            }

            ManagementObject partition = found[0];

            ushort style = StorageWmi.Get<ushort>(fresh, "PartitionStyle");
            ulong offset = StorageWmi.Get<ulong>(partition, "Offset");
            ulong size = StorageWmi.Get<ulong>(partition, "Size");

            string what =
                $"partition style {style}, {TargetDisk.FormatSize(size)} at offset {offset:N0}";

            // A partition that does not reach the end on a whole-disk target is
            // a surviving container, not a usable write region.
            if (offset + size + LeftoverSlackBytes < disk.SizeBytes)
            {
                throw new StorageOperationException($"{set_up}: it does not span the disk ({what}).");
            }

            // Only an explicit limit is checked. Without one, any size that spans the disk passes.
            if (options.MaxPartitionSizeBytes is { } limit && size > limit)
            {
                throw new StorageOperationException(
                    $"{set_up}: it is larger than {TargetDisk.FormatSize(limit)} ({what}).");
            }

            // The flags are set again over whatever the partition carried:
            // a BIOS boots only the one marked active.
            if (offset == 0)
            {
                // A file system stretching to the start of the disk leaves no
                // partition table to be marked in.
                if (options.NeedsBiosBootCode)
                {
                    throw new StorageOperationException(
                        $"{set_up}: the stick holds a file system without a partition table, " +
                        "which a BIOS cannot boot and which cannot be marked active. " +
                        "Choose a UEFI profile, or clean the stick with diskpart.");
                }
            }
            else if (style == PartitionStyleMbr)
            {
                SetMbrEntry(
                    StorageWmi.Get<string>(fresh, "Path") ?? string.Empty,
                    disk,
                    offset,
                    (byte)MbrTypeFor(options),
                    active: options.NeedsBiosBootCode);
            }
            else if (style == PartitionStyleGpt)
            {
                if (options.NeedsBiosBootCode)
                {
                    throw new StorageOperationException($"{set_up}: a BIOS cannot boot from GPT ({what}).");
                }

                string gpt_type = StorageWmi.Get<string>(partition, "GptType") ?? string.Empty;

                if (!string.Equals(gpt_type, GptBasicData, StringComparison.OrdinalIgnoreCase))
                {
                    throw new StorageOperationException(
                        $"{set_up}: it is not a basic data partition ({what}, type {gpt_type}).");
                }
            }
            else
            {
                throw new StorageOperationException($"{set_up} ({what}).");
            }

            // The letter is looked up by offset on the disk number, not taken from the partition
            // object read above.
            return (EnsureDriveLetter(scope, disk.Number, offset), offset, size);
        }
        finally
        {
            foreach (ManagementObject p in found)
            {
                // All related objects are disposed, including when a check above throws.
                p.Dispose();
            }
        }
    }

    /// <summary>
    /// A kept partition often has no drive letter. The partition at the offset is
    /// found again on the disk, and a letter is asked for only when it has none.
    /// </summary>
    private static char EnsureDriveLetter(ManagementScope scope, uint diskNumber, ulong offset)
    {
        // At most two passes: the first may ask for a letter, and the second only reads again.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            // The query creates fresh handles for every partition; the one found at
            // the offset is kept, all others are disposed at once.
            ManagementObject? found = null;

            foreach (ManagementObject p in StorageWmi.Query(
                         scope,
                         $"SELECT * FROM MSFT_Partition WHERE DiskNumber = " +
                         $"{diskNumber}"))
            {
                // A partition whose offset cannot be read gets ulong.MaxValue, which does not
                // match a real partition offset.
                if (found is null && StorageWmi.Get<ulong>(p, "Offset", ulong.MaxValue) == offset)
                {
                    found = p;
                }
                else
                {
                    p.Dispose();
                }
            }

            using ManagementObject partition = found ??
                                               throw new TargetChangedException(
                                                   $"The partition at offset {offset:N0} is no longer on disk {diskNumber}. Not formatting.");

            char letter = StorageWmi.Get<char>(partition, "DriveLetter");

            // Any value that is not an ASCII letter, '\0' or a space included, counts as no
            // letter.
            if (char.IsAsciiLetter(letter))
            {
                return letter;
            }

            if (attempt == 0)
            {
                // Windows is asked once for the next free letter; the partition is
                // then read again.
                StorageWmi.InvokeChecked(partition, "AddAccessPath", p => p["AssignDriveLetter"] = true);
            }
        }

        // Reached when the letter asked for still does not show on the second read.
        throw new StorageOperationException(
            "Windows assigned no drive letter to the partition left on the disk.");
    }

    /// <summary>The arguments the controller was actually given, for the diagnostics.</summary>
    private static string DescribeArguments(ManagementBaseObject inParams)
    {
        List<string> given = new();

        foreach (PropertyData property in inParams.Properties)
        {
            if (property.Value is not null)
            {
                given.Add($"{property.Name}={property.Value}");
            }
        }

        return string.Join(", ", given);
    }

    /// <summary>The disk's own description, for the diagnostics.</summary>
    private static string DescribeDisk(ManagementScope scope, string objectId)
    {
        try
        {
            using ManagementObject disk = StorageWmi.GetDiskByObjectId(scope, objectId);

            string[] properties =
            {
                "PartitionStyle", "NumberOfPartitions", "Size", "AllocatedSize",
                "LargestFreeExtent", "LogicalSectorSize", "PhysicalSectorSize",
                "IsReadOnly", "IsOffline", "OfflineReason",
                "BusType", "ProvisioningType", "OperationalStatus", "HealthStatus",
            };

            List<string> described = new();

            foreach (string name in properties)
            {
                object value;

                try
                {
                    value = disk[name];
                }
                catch (ManagementException)
                {
                    // A property this disk class does not expose is left out rather than failing
                    // the description.
                    continue;
                }

                // Array values are joined with '|', so that ", " keeps separating properties.
                described.Add($"{name}={(value is Array array
                    ? string.Join("|", array.Cast<object>())
                    : value)}");
            }

            // The removable answer is three-valued: yes, no, or unknown when the query returns
            // nothing.
            described.Add("Removable=" + (DeviceDescriptor.QueryRemovableMedia(
                           StorageWmi.Get<string>(disk, "Path")) is { } removable
                       ? removable ? "yes" : "no"
                       : "unknown"));

            return string.Join(", ", described);
        }
        catch (Exception ex)
        {
            // A diagnostics failure never replaces the error it is describing. The text reports it
            // instead.
            return "unreadable (" + ex.Message + ")";
        }
    }

    /// <summary>
    /// FAT-32 volumes the standard formatter does not handle are formatted by
    /// <see cref="Fat32Formatter"/> through a raw handle for the partition, and the
    /// volume is then waited for until Windows mounts it as FAT32.
    /// </summary>
    private static Fat32Layout FormatLargeFat32(
        ManagementScope scope,
        char letter,
        uint diskNumber,
        ulong offset,
        ulong size,
        uint sectorSize,
        UsbWriteOptions options,
        CancellationToken ct)
    {
        // Verified again: the letter is asserted on the device about to be formatted.
        RequireLetterOnDisk(scope, letter, diskNumber);

        // A zero size would give a layout with no sectors, so it is refused before the device is
        // opened.
        if (size == 0)
        {
            throw new StorageOperationException("The new partition reports no size. Not formatting.");
        }

        Fat32Layout layout;

        using (RawVolume volume = RawVolume.OpenForFormat(letter, diskNumber, offset, size))
        {
            // The layout is computed from the volume's sector size, so the volume and the disk
            // must agree before that size is relied on.
            if (volume.BytesPerSector != sectorSize)
            {
                throw new StorageOperationException(
                    $"Drive {letter}: reports {volume.BytesPerSector}-byte sectors, the disk {sectorSize}-byte sectors. Not formatting.");
            }

            // The geometry is part of the boot sector too, so it is the device's own
            // values rather than derived ones.
            layout = Fat32Layout.Compute(size, volume.BytesPerSector, offset) with
            {
                SectorsPerTrack = volume.SectorsPerTrack,
                Heads = volume.Heads,
            };

            Fat32Formatter.Format(
                volume,
                layout,
                options.EffectiveVolumeLabel(),
                Fat32Formatter.NewVolumeId(),
                DateTime.Now,
                ct);
        }

        // FAT32 is the name DriveInfo.DriveFormat reports for this file system. The comparison
        // ignores case.
        WaitForFileSystem(letter, "FAT32");

        return layout;
    }

    /// <summary>
    /// Waits up to ten seconds for Windows to report the file system on the letter.
    /// </summary>
    private static void WaitForFileSystem(char letter, string fileSystem)
    {
        DriveInfo drive = new(letter + ":\\");
        string state = "nothing";

        // 40 polls × 250 ms, about 10 seconds.
        for (int attempt = 0; attempt < 40; attempt++)
        {
            try
            {
                if (drive.IsReady)
                {
                    // The last format seen is kept for the error message. It stays "nothing" when
                    // the drive was never ready.
                    state = drive.DriveFormat;

                    if (string.Equals(state, fileSystem, StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }
                }
            }
            catch (IOException)
            {
                // Not mounted yet.
            }

            Thread.Sleep(250);
        }

        throw new StorageOperationException(
            $"Windows did not mount the new {fileSystem} file system on {letter}: (it sees {state}).");
    }

    private static void Format(
        ManagementScope scope,
        char letter,
        uint diskNumber,
        UsbWriteOptions options)
    {
        // The letter is checked on the disk number right before formatting, because a letter can
        // be reassigned after partitioning.
        RequireLetterOnDisk(scope, letter, diskNumber);

        ManagementObject? volume = null;

        foreach (ManagementObject v in StorageWmi.Query(scope, "SELECT * FROM MSFT_Volume"))
        {
            // Only the first volume with the letter is kept. Every other object from the query is
            // disposed at once.
            if (volume is null && StorageWmi.Get<char>(v, "DriveLetter") == letter)
            {
                volume = v;
            }
            else
            {
                v.Dispose();
            }
        }

        using ManagementObject target = volume ??
                                        throw new StorageOperationException(
                                            $"No volume is mounted on {letter}: after partitioning.");

        StorageWmi.InvokeChecked(target, "Format", p =>
        {
            p["FileSystem"] = options.FileSystem == TargetFileSystem.Ntfs ? "NTFS" : "FAT32";
            p["FileSystemLabel"] = options.EffectiveVolumeLabel();
            // A quick format. Force lets the format proceed on a volume that is in use.
            p["Full"] = false;
            p["Force"] = true;
        });
    }

    /// <summary>
    /// The letter must belong to a partition of the verified device. A letter
    /// that has moved (assigned to something else after partitioning) stops the run.
    /// </summary>
    private static void RequireLetterOnDisk(ManagementScope scope, char letter, uint diskNumber)
    {
        foreach (ManagementObject p in StorageWmi.Query(
                     scope,
                     $"SELECT * FROM MSFT_Partition WHERE DiskNumber = {diskNumber}"))
        {
            using (p)
            {
                // Each partition object is disposed once checked, including the one that matches.
                if (StorageWmi.Get<char>(p, "DriveLetter") == letter)
                {
                    return;
                }
            }
        }

        throw new TargetChangedException(
            $"Drive {letter}: is not on disk {diskNumber}. Not formatting.");
    }

    /// <summary>
    /// The partition style is applied through the disk's own interface and then
    /// read back. Returns false when the disk still carries a partition that has to be
    /// reused instead.
    /// </summary>
    private static bool InitializeStyle(
        ManagementScope scope,
        TargetDisk target,
        ushort style,
        out string wipeOutcome)
    {
        wipeOutcome = "not wiped";

        string objectId = target.Facts.ObjectId;

        using (ManagementObject d = StorageWmi.GetDiskByObjectId(scope, objectId))
        {
            ushort current = StorageWmi.Get<ushort>(d, "PartitionStyle");

            // The style is already the one asked for and the disk holds no
            // partitions: nothing changes.
            if (current == style && !HasPartitions(d))
            {
                return true;
            }

            if (current == PartitionStyleRaw)
            {
                try
                {
                    StorageWmi.InvokeChecked(d, "Initialize", p => p["PartitionStyle"] = style);
                    return true;
                }
                catch (StorageOperationException ex)
                    when (ex.ReturnCode == StorageReturnDiskAlreadyInitialized)
                {
                }
            }
        }

        // The disk already carries a style: an empty disk is accepted or converted.
        if (AcceptOrConvert(scope, objectId, style))
        {
            return true;
        }

        // The disk still carries partitions: after a fresh verification, its volumes
        // are dismounted and the start and end of the disk are zeroed before an empty
        // partition table is written.
        DiskFacts verified = TargetVerifier.Reverify(
            target,
            StorageWmi.ReadAllDisks(scope),
            WipeRefusedOutcome);

        string path;
        List<string> volume_paths;

        using (ManagementObject d = StorageWmi.GetDiskByObjectId(scope, objectId))
        {
            path = StorageWmi.Get<string>(d, "Path") ?? string.Empty;
            volume_paths = VolumePathsOf(d);
        }

        Exception? wipe_error = null;

        try
        {
            WipePartitionTables(path, verified, volume_paths, style);
            // This text is used only if a partition still shows afterwards. It describes the wipe
            // as having succeeded.
            wipeOutcome = "zeroed and given an empty partition table, but Windows still lists a partition";
        }
        catch (Exception ex) when (ex is Win32Exception or IOException or UnauthorizedAccessException)
        {
            // If Windows still refuses the disk below, the cause is reported as the
            // style failure instead of a bare controller code.
            wipe_error = ex;
            wipeOutcome = "wiping it failed: " + ex.Message;
        }

        using (ManagementObject d = StorageWmi.GetDiskByObjectId(scope, objectId))
        {
            try
            {
                StorageWmi.InvokeChecked(d, "Refresh");
            }
            catch (Exception ex) when (ex is StorageOperationException or ManagementException)
            {
            }
        }

        using ManagementObject now = StorageWmi.GetDiskByObjectId(scope, objectId);
        ushort new_style = StorageWmi.Get<ushort>(now, "PartitionStyle");

        // A raw disk after the wipe still needs Initialize to get a style.
        if (new_style == PartitionStyleRaw)
        {
            // The disk may still be reported raw while the host catches up with the new
            // table; when Initialize is refused for that reason, the settled disk is
            // read again instead.
            try
            {
                StorageWmi.InvokeChecked(now, "Initialize", p => p["PartitionStyle"] = style);
                return true;
            }
            catch (StorageOperationException ex)
                when (ex.ReturnCode == StorageReturnDiskAlreadyInitialized)
            {
                WaitForLayout(
                    scope, objectId,
                    d => StorageWmi.Get<ushort>(d, "PartitionStyle") != PartitionStyleRaw,
                    CancellationToken.None);

                if (AcceptOrConvert(scope, objectId, style))
                {
                    return true;
                }

                using ManagementObject moved_on = StorageWmi.GetDiskByObjectId(scope, objectId);

                // Partitions that reappear switch to reuse instead of failing.
                if (HasPartitions(moved_on))
                {
                    return false;
                }

                // The disk is neither acceptable nor partitioned, so the original
                // already-initialized error propagates.
                throw;
            }
        }

        if (HasPartitions(now))
        {
            return false;
        }

        if (new_style == style)
        {
            return true;
        }

        // A return code of 0 marks this as not a controller code. The wipe error, if any, is the
        // inner exception.
        throw new StorageOperationException(
            $"The disk still reports partition style {new_style} after Clear" + (wipe_error is null
                ? " and after its partition tables were zeroed."
                : "; zeroing its partition tables failed: " + wipe_error.Message),
            0,
            wipe_error);
    }

    private static bool HasPartitions(ManagementObject disk) =>
        StorageWmi.Get<uint>(disk, "NumberOfPartitions") != 0;

    /// <summary>
    /// Reads the disk after a host cache update. A disk without partitions that already
    /// has the style is accepted; one with another style is converted. A raw disk or
    /// one with partitions is left alone.
    /// </summary>
    private static bool AcceptOrConvert(ManagementScope scope, string objectId, ushort style)
    {
        // The host cache is updated before the read, so that a style converted or initialized
        // moments earlier is seen.
        StorageWmi.UpdateHostStorageCache(scope);

        using ManagementObject d = StorageWmi.GetDiskByObjectId(scope, objectId);
        ushort current = StorageWmi.Get<ushort>(d, "PartitionStyle");

        // A raw disk needs Initialize, not ConvertStyle, and a disk with partitions cannot be
        // converted. Both are left to the caller.
        if (current == PartitionStyleRaw || HasPartitions(d))
        {
            return false;
        }

        if (current == style)
        {
            return true;
        }

        try
        {
            StorageWmi.InvokeChecked(d, "ConvertStyle", p => p["PartitionStyle"] = style);
            return true;
        }
        catch (Exception ex) when (ex is StorageOperationException or ManagementException)
        {
            // A refused conversion is reported as false, which leads on to the wipe path rather
            // than an error.
            return false;
        }
    }

    /// <summary>
    /// The disk's volumes are locked and dismounted first; their handles are held until
    /// the partition tables are wiped and then closed. A volume that cannot be reached
    /// is skipped and leaves the outcome to the wipe itself.
    /// </summary>
    /// <param name="volumePaths">The disk's volume instance paths (<c>MSFT_Partition.AccessPaths</c>).</param>
    private static void WipePartitionTables(
        string devicePath,
        DiskFacts verified,
        IReadOnlyList<string> volumePaths,
        ushort style)
    {
        List<SafeFileHandle> held = new();

        try
        {
            foreach (string path in volumePaths)
            {
                // Volumes that cannot be opened are skipped. The wipe still runs.
                SafeFileHandle? handle = DismountVolume(path);

                if (handle is not null)
                {
                    held.Add(handle);
                }
            }

            // The dismounted volumes stay locked through the wipe, so nothing remounts them in
            // between.
            WipeOpenedDisk(devicePath, verified, style);
        }
        finally
        {
            foreach (SafeFileHandle handle in held)
            {
                handle.Dispose();
            }
        }
    }

    /// <summary>
    /// Zeroes the first and the last megabyte of the verified disk, where the MBR, the
    /// GPT and its backup live, and writes an empty partition table of the chosen style.
    /// </summary>
    private static void WipeOpenedDisk(string devicePath, DiskFacts verified, ushort style)
    {
        using SafeFileHandle handle = OpenVerifiedDisk(devicePath, verified, WipeRefusedOutcome);

        long size = (long)verified.SizeBytes;
        // Each end gets at most 1 MiB, and never more than half the disk, so the two zeroed ranges
        // cannot overlap. A 1,000,000-byte disk gets 500,000 bytes zeroed at each end.
        int span = (int)Math.Min(PartitionTableWipeBytes, size / 2);

        // A disk smaller than 2 bytes has nothing to zero. No table is written, and the method
        // returns without error.
        if (span <= 0)
        {
            return;
        }

        byte[] zeros = new byte[span];

        RandomAccess.Write(handle, zeros, 0);
        // This range ends exactly at the last byte, where a GPT keeps its backup header.
        RandomAccess.Write(handle, zeros, size - span);

        // The zeros reach the disk before Windows rereads its partition table.
        FlushFileBuffers(handle);

        // IOCTL_DISK_CREATE_DISK: an empty partition table of the chosen style.
        byte[] created = new byte[CreateDiskBytes];

        // CREATE_DISK is 24 bytes: the style at byte 0, then either the GPT disk GUID at byte 4
        // and its maximum partition count at byte 20, or the MBR signature at byte 4.
        if (style == PartitionStyleGpt)
        {
            BitConverter.GetBytes(LayoutStyleGpt).CopyTo(created, 0);

            Guid guid = Guid.NewGuid();
            guid.ToByteArray().CopyTo(created, 4);

            BitConverter.GetBytes(128u).CopyTo(created, 20); // maximum partition count
        }
        else
        {
            BitConverter.GetBytes(0u).CopyTo(created, 0); // MBR

            // The MBR signature is nonzero: Next(1, int.MaxValue) yields 1 through 2,147,483,646.
            BitConverter.GetBytes((uint)Random.Shared.Next(1, int.MaxValue)).CopyTo(created, 4);
        }

        // If this call fails, the disk has already been zeroed at both ends. The error says the
        // table was not written, and the caller still reads the disk's state afterwards.
        if (!DeviceIoControl(handle, IoctlDiskCreateDisk, created, created.Length, null, 0, out _, IntPtr.Zero))
        {
            int error = Marshal.GetLastWin32Error();

            throw new Win32Exception(
                error,
                "Cannot write an empty partition table (" + new Win32Exception(error).Message + ").");
        }

        // The layout was changed behind the host's cache; publish the new one
        // before the storage management read follows it.
        DeviceIoControl(handle, IoctlDiskUpdateProperties, IntPtr.Zero, 0, null, 0, out _, IntPtr.Zero);
    }

    /// <summary>
    /// Sets the boot flag, and the type when one is given, of the MBR partition at the
    /// offset through the drive layout. The boot flag of every other entry is cleared;
    /// the disk's signature and its other entries are otherwise kept as they are.
    /// </summary>
    private static void SetMbrEntry(string devicePath, DiskFacts verified, ulong partitionOffset, byte? type, bool active)
    {
        using SafeFileHandle handle = OpenVerifiedDisk(devicePath, verified, MbrEntryRefusedOutcome);

        // The buffer holds the layout header and 128 entries: 48 + 128 × 144 = 18,480 bytes. A
        // disk with more entries than that makes the read fail rather than come back cut short.
        byte[] layout = new byte[18480];

        if (!DeviceIoControl(
                handle, IoctlDiskGetDriveLayoutEx, IntPtr.Zero, 0, layout, layout.Length, out int returned, IntPtr.Zero))
        {
            throw new Win32Exception(
                Marshal.GetLastWin32Error(),
                "Cannot read the partition layout. The partition's type and active flag were not set.");
        }

        if (BitConverter.ToUInt32(layout, 0) != LayoutStyleMbr)
        {
            throw new StorageOperationException(
                "The disk does not carry an MBR. The partition's type and active flag were not set.");
        }

        int count = (int)BitConverter.ToUInt32(layout, 4);

        // The header gives the entry count, and all entries must lie inside the bytes actually
        // returned. With 4 entries that is 48 + 4 × 144 = 624 bytes. A count of zero means there
        // is nothing to mark, so it is refused as well.
        if (count <= 0 || LayoutHeaderBytes + count * LayoutEntryBytes > returned)
        {
            throw new StorageOperationException(
                "The partition layout is incomplete. The partition's type and active flag were not set.");
        }

        bool found = false;

        for (int index = 0; index < count; index++)
        {
            int entry = LayoutHeaderBytes + index * LayoutEntryBytes;

            // An entry with type 0 is an unused MBR slot. It may carry a stale offset, so it is
            // never taken as the target.
            bool target =
                layout[entry + EntryMbrPartitionType] != 0
                && BitConverter.ToUInt64(layout, entry + EntryStartingOffset) == partitionOffset;

            found |= target;

            // Every entry that is not the target has its boot flag cleared. This leaves at most
            // one active partition. When active is false, even the target ends up unflagged.
            layout[entry + EntryMbrBootIndicator] = (byte)(target && active ? 1 : 0);

            // A null type leaves the type byte as it was read. Only the active flag changes then.
            if (target && type is { } partitionType)
            {
                layout[entry + EntryMbrPartitionType] = partitionType;
            }

            // Every entry is written back as it was read apart from this flag: a kept
            // entry whose flag is not set again is removed from the layout by the
            // controller.
            layout[entry + EntryRewritePartition] = 1;
        }

        if (!found)
        {
            throw new TargetChangedException(
                "The partition is not in the disk's layout. The partition's type and active flag were not set.");
        }

        // Only the header and the counted entries are written back, not the whole 18,480-byte
        // buffer.
        if (!DeviceIoControl(
                handle,
                IoctlDiskSetDriveLayoutEx,
                layout,
                LayoutHeaderBytes + count * LayoutEntryBytes,
                null,
                0,
                out _,
                IntPtr.Zero))
        {
            throw new Win32Exception(
                Marshal.GetLastWin32Error(),
                "Cannot write the partition layout. The partition's type and active flag were not set.");
        }

        // The result is not checked. The layout is already written when this runs.
        DeviceIoControl(handle, IoctlDiskUpdateProperties, IntPtr.Zero, 0, null, 0, out _, IntPtr.Zero);
    }

    /// <summary>
    /// The physical path is never used on its own: the device is opened for read and
    /// write and its disk number and size are read back from it and checked against the
    /// verified numbers before any control is asked. A mismatch opens nothing.
    /// </summary>
    private static SafeFileHandle OpenVerifiedDisk(string devicePath, DiskFacts verified, string refusedOutcome)
    {
        if (string.IsNullOrWhiteSpace(devicePath))
        {
            throw new StorageOperationException("The disk reports no device path. " + refusedOutcome);
        }

        // Write-through sends each write to the device rather than leaving it in a cache. The
        // flush after the zeroing still follows.
        SafeFileHandle handle = CreateFileW(
            devicePath,
            GenericRead | GenericWrite,
            FileShareRead | FileShareWrite,
            IntPtr.Zero,
            OpenExisting,
            FileFlagWriteThrough,
            IntPtr.Zero);

        if (handle.IsInvalid)
        {
            int error = Marshal.GetLastWin32Error();
            // An invalid handle is still disposed. The error code is captured first, because
            // disposing can overwrite the last error.
            handle.Dispose();

            throw new Win32Exception(error, "Cannot open the disk (" + new Win32Exception(error).Message + "). " + refusedOutcome);
        }

        try
        {
            RequireOpenedDisk(handle, verified, refusedOutcome);

            return handle;
        }
        catch
        {
            // The handle is closed on any verification failure, so a caller never receives a
            // handle to an unverified device.
            handle.Dispose();

            throw;
        }
    }

    private static void RequireOpenedDisk(SafeFileHandle handle, DiskFacts verified, string refusedOutcome)
    {
        byte[] number = new byte[12];

        if (!DeviceIoControl(handle, IoctlStorageGetDeviceNumber, IntPtr.Zero, 0, number, number.Length, out int returned, IntPtr.Zero))
        {
            throw new Win32Exception(
                Marshal.GetLastWin32Error(),
                "Cannot ask the opened device which disk it is. " + refusedOutcome);
        }

        // STORAGE_DEVICE_NUMBER starts with the device type and the device number, 4 bytes each.
        // Fewer than 8 bytes cannot show which disk was opened.
        if (returned < 8)
        {
            throw new TargetChangedException("The opened device did not say which disk it is. " + refusedOutcome);
        }

        uint device_type = BitConverter.ToUInt32(number, 0);
        uint device_number = BitConverter.ToUInt32(number, 4);

        // The handle is accepted only when it is a disk and carries the verified number. A path
        // that now leads to another device is refused before any control code is sent.
        if (device_type != FileDeviceDisk || device_number != verified.Number)
        {
            throw new TargetChangedException(
                $"The device opened for disk {verified.Number} reports itself as device {device_number} of type {device_type}. {refusedOutcome}");
        }

        byte[] geometry = new byte[256];

        if (!DeviceIoControl(handle, IoctlDiskGetDriveGeometryEx, IntPtr.Zero, 0, geometry, geometry.Length, out returned, IntPtr.Zero))
        {
            throw new Win32Exception(
                Marshal.GetLastWin32Error(),
                "Cannot read the size of the opened disk. " + refusedOutcome);
        }

        // DISK_GEOMETRY_EX: the disk size follows the 24-byte geometry.
        if (returned < 24 + 8)
        {
            throw new TargetChangedException("The opened disk did not report its size. " + refusedOutcome);
        }

        ulong size = BitConverter.ToUInt64(geometry, 24);

        // The size must match to the byte. Two disks with the same number but different sizes are
        // treated as a changed target.
        if (size != verified.SizeBytes)
        {
            throw new TargetChangedException(
                $"The device opened for disk {verified.Number} is {size:N0} bytes, the disk {verified.SizeBytes:N0} bytes. {refusedOutcome}");
        }
    }

    /// <summary>
    /// The volume instance paths of the disk's partitions.
    /// </summary>
    private static List<string> VolumePathsOf(ManagementObject disk)
    {
        List<string> paths = new();

        try
        {
            foreach (ManagementBaseObject p in disk.GetRelated("MSFT_Partition"))
            {
                using (p)
                {
                    // Partitions without access paths have no volume to dismount.
                    if (p["AccessPaths"] is not string[] access)
                    {
                        continue;
                    }

                    foreach (string path in access)
                    {
                        if (path.StartsWith(@"\\?\Volume{", StringComparison.OrdinalIgnoreCase))
                        {
                            // A volume path without the trailing backslash opens the volume device
                            // itself. With the backslash, it would open the volume's root
                            // directory.
                            paths.Add(path.TrimEnd('\\'));
                        }
                    }
                }
            }
        }
        catch (ManagementException)
        {
        }

        return paths;
    }

    /// <summary>
    /// Returns the held volume handle, or null when the volume could not be opened:
    /// an unreachable volume leaves the wipe to its own verdict.
    /// </summary>
    private static SafeFileHandle? DismountVolume(string volumePath)
    {
        SafeFileHandle handle = CreateFileW(
            volumePath,
            GenericRead | GenericWrite,
            FileShareRead | FileShareWrite,
            IntPtr.Zero,
            OpenExisting,
            0,
            IntPtr.Zero);

        if (handle.IsInvalid)
        {
            handle.Dispose();

            return null;
        }

        // The lock is tried for a few seconds; the volume is dismounted whether or
        // not it was taken.
        for (int attempt = 0; attempt < 20; attempt++)
        {
            if (DeviceIoControl(handle, FsctlLockVolume, IntPtr.Zero, 0, null, 0, out _, IntPtr.Zero))
            {
                break;
            }

            Thread.Sleep(250);
        }

        // Dismounting is asked for even without the lock. Its result is not checked.
        DeviceIoControl(handle, FsctlDismountVolume, IntPtr.Zero, 0, null, 0, out _, IntPtr.Zero);

        return handle;
    }

    // ---- Windows I/O control -------------------------------------------------

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFileW(
        string lpFileName,
        uint dwDesiredAccess,
        uint dwShareMode,
        IntPtr lpSecurityAttributes,
        uint dwCreationDisposition,
        uint dwFlagsAndAttributes,
        IntPtr hTemplateFile);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(
        SafeFileHandle hDevice,
        uint dwIoControlCode,
        IntPtr lpInBuffer,
        int nInBufferSize,
        byte[]? lpOutBuffer,
        int nOutBufferSize,
        out int lpBytesReturned,
        IntPtr lpOverlapped);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(
        SafeFileHandle hDevice,
        uint dwIoControlCode,
        byte[] lpInBuffer,
        int nInBufferSize,
        byte[]? lpOutBuffer,
        int nOutBufferSize,
        out int lpBytesReturned,
        IntPtr lpOverlapped);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool FlushFileBuffers(SafeFileHandle hFile);
}
