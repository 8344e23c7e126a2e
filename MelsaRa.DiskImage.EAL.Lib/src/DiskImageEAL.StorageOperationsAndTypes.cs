using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Numerics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Serialization;
using DiscUtils.Ntfs;
using Microsoft.Win32;

namespace MelsaRa.DiskImage.EAL.Lib;

public partial class DiskImageEAL
{
    /// <summary>
    /// Activates or deactivates a specified and initialized partition.
    /// Marks a partition as active for MBR disks (single boot partition).
    /// </summary>
    /// <param name="partition">Selected partition to activate or deactivate on current MBR disk.</param>
    /// <param name="setActive">True: Activate selected partition, False: Deactivate selected partition.</param>
    public int SetPartitionActive(Volume partition, bool setActive = true) => SetPartitionActive(storageInterface, partition.diskImageObject, setActive);

    /// <summary>
    /// Sets the partition type for MBR disks.
    /// Marks a partition with a type ID for MBR disks (multi boot partitions).
    /// </summary>
    /// <param name="partition">Selected partition to set the partition type ID on current MBR disk.</param>
    /// <param name="partitionType">The partition type ID to set.</param>
    public int SetPartitionType(Volume partition, byte partitionType) => SetPartitionType(storageInterface, partition.diskImageObject, partitionType);

    /// <summary>
    /// Sets the partition type for GPT disks.
    /// Marks a partition with a type ID for GPT disks (multi boot partitions).
    /// </summary>
    /// <param name="partition">Selected partition to set the partition type ID on current GPT disk.</param>
    /// <param name="partitionType">The partition type Guid to set.</param>
    public int SetPartitionType(Volume partition, Guid partitionType) => SetPartitionTypeGpt(storageInterface, partition.diskImageObject, partitionType.ToString());

    /// <summary>
    /// Adjusting a partition offset and partition size to match a discs geometry heads and sector ranges.
    /// </summary>
    /// <param name="partitionBegin">Reference to the partition offset.</param>
    /// <param name="partitionSize">Reference to the partition size.</param>
    /// <returns>0: Align is not necessary, 1: Offset is aligned, 2: Size is aligned, 4: On HDD aligned to 1MB</returns>
    public int AlignPartitionParameter(Drive drive, ref ulong partitionBegin, ref ulong partitionSize, AlignmentType alignment = AlignmentType.DefaultWindowsAlignment) => AlignPartitionParameter(storageInterface, drive.diskImageObject, ref partitionBegin, ref partitionSize, (ushort)alignment);

    /// <summary>
    /// Compare a given volume size if it matches a storage geometry alignment.
    /// </summary>
    /// <param name="volume">Volume to test if the size matches an aligned size.</param>
    /// <param name="volumeSize">Size in bytes to test if it is an aligned size.</param>
    /// <returns>True: If the size matches the block size alignment, False: If the size does not match.</returns>
    public bool IsVolumeSizeAligned(Volume volume, ulong volumeSize) => IsVolumeSizeInAlignedVolumeSize(storageInterface, volume.diskImageObject, volumeSize);

    /// <summary>
    /// Detects and sets the alignment of the underlying drive, for example just before creating a volume.
    /// </summary>
    /// <param name="drive">Drive to align.</param>
    public void DetectAndSetDriveAlignment(Drive drive) => DetectAndSetDriveAlignment(storageInterface, drive.diskImageObject);

    /// <summary>
    /// Removes the master boot record or GPT of a given drive, to prepare this drive to be a basic GPT/MBR storage device or to be converted into a dynamic disk.
    /// </summary>
    /// <param name="drive">Drive to initialize.</param>
    /// <param name="driveIsSuperFloppy">False: If this drive was not initialized before, &lt;br/&gt;
    /// True:  If this drive was not initialized before and the whole drive is used without partitioning.</param>
    /// <returns>0: OK, non-zero value: Error occurred.</returns>
    public int ClearDrive(Drive drive, bool driveIsSuperFloppy = false) => ClearDrive(storageInterface, drive.diskImageObject, driveIsSuperFloppy);

    /// <summary>
    /// Initializes a drive for MBR mode.
    /// </summary>
    /// <param name="drive">Specifies the drive to initialize.</param>
    /// <returns>0: OK, non-zero value: Error occurred.</returns>
    public int InitializeMBR(Drive drive) => InitializeMBR(storageInterface, drive.diskImageObject);

    /// <summary>
    /// Initializes a drive for GPT mode.
    /// </summary>
    /// <param name="drive">Specifies the drive to initialize.</param>
    /// <returns>0: OK, non-zero value: Error occurred.</returns>
    public int InitializeGPT(Drive drive, ulong msftReservedOffset = 0uL, ulong msftReservedSize = 0uL, ulong efiSystemPartitionOffset = 0uL, ulong efiSystemPartitionSize = 0uL, ulong recoveryPartition1Offset = 0uL, ulong recoveryPartition1Size = 0uL, ulong recoveryPartition2Offset = 0uL, ulong recoveryPartition2Size = 0uL, ulong recoveryPartition3Offset = 0uL, ulong recoveryPartition3Size = 0uL)
    {
        return InitializeGPT(storageInterface, drive.diskImageObject, msftReservedOffset, msftReservedSize, efiSystemPartitionOffset, efiSystemPartitionSize, recoveryPartition1Offset, recoveryPartition1Size, recoveryPartition2Offset, recoveryPartition2Size, recoveryPartition3Offset, recoveryPartition3Size);
    }

    /// <summary>
    /// Tests whether a drive holds a volume boot record at position zero and is used without partitioning (a "super floppy").
    /// </summary>
    /// <param name="drive">Reference to the drive to process.</param>
    /// <returns>True: This drive can act as a volume storage, False: No, this drive acts as partitioned storage.</returns>
    public bool IsSuperFloppy(Drive drive) => IsSuperFloppy(storageInterface, drive.diskImageObject);

    /// <summary>
    /// Wraps a managed system callback in the delegate shape the engine calls. A null callback
    /// gives null, so the engine gets no callback pointer at all.
    /// </summary>
    private static TFPSystemCallback? WrapSystemCallback(_OnSystemCallback? onSystemCallback)
    {
        if (onSystemCallback == null)
            return null;
        return (infoPointer) =>
        {
            try
            {
                // The engine passes a pointer to its own structure. It is copied into a managed
                // SystemCallbackInfo, so the handler never touches native memory.
                SYSTEM_CALLBACK_INFO info = Marshal.PtrToStructure<SYSTEM_CALLBACK_INFO>(infoPointer);
                // Percent is null unless HasPercent is set, so a real 0% can be told apart from
                // "no progress value". A zero Output pointer becomes null rather than an empty
                // string.
                SystemCallbackInfo callbackInfo = new SystemCallbackInfo
                {
                    Command = (SystemCallbackCommand)info.Command,
                    SubAction = info.SubAction,
                    Percent = info.HasPercent ? info.Percent : null,
                    Output = info.Output == nint.Zero ? null : Marshal.PtrToStringUni(info.Output),
                    OutputLines = info.OutputLines
                };
                // A true result from the handler is returned to the engine as 1 and false as 0.
                return onSystemCallback(callbackInfo) ? 1 : 0;
            }
            catch
            {
                // Exceptions are caught here so they never unwind through the native caller. A
                // throwing handler returns the same 1 as a handler that returned true.
                return 1;
            }
        };
    }

    public int Format(Volume volume, FileSystemType fileSystemType, bool quickFormat = true, bool enableCompression = false, bool forceDismount = false, uint allocationUnitSize = 0, string? label = null, _OnSystemCallback? onSystemCallback = null)
    {
        // The wrapper delegate is created once and passed to native code. It must stay reachable
        // until the native call has returned.
        TFPSystemCallback? callback = WrapSystemCallback(onSystemCallback);
        try
        {
            try
            {
                // A start status is posted before the engine call. The matching end status is
                // posted in the finally block, so the pair stays balanced even if the call throws.
                ProcessStatus(99001, 0, 0, string.Empty, true);
                // The file system type is narrowed to ushort for the engine. FileSystemType values
                // must stay within that range.
                return FormatVolume(storageInterface, volume.diskImageObject, quickFormat, enableCompression, forceDismount, (ushort)fileSystemType, allocationUnitSize, label, callback, CommunicateStatus, CommunicateCallback);
            }
            catch
            {
            }
        }
        finally
        {
            // Keeps the wrapper delegate alive until this point. Without it, the GC could collect
            // the delegate while the engine still holds its function pointer.
            GC.KeepAlive(callback);
            ProcessStatus(99002, 0, 0, string.Empty, true);
        }
        // Reached only when the engine call threw. The exception is swallowed and reported as -1,
        // which is distinct from the 0 success code.
        return -1;
    }

    public int StorageChkdsk(Volume volume, bool correctErrors = false, bool verbose = false, bool checkOnlyIfDirty = false, bool locateBadSectors = false, _OnSystemCallback? onSystemCallback = null)
    {
        // Same lifetime rule as in Format: the delegate must outlive the native chkdsk call.
        TFPSystemCallback? callback = WrapSystemCallback(onSystemCallback);
        try
        {
            try
            {
                // The start/end status pair brackets the check exactly as in Format.
                ProcessStatus(99001, 0, 0, string.Empty, true);
                return StorageChkdsk(storageInterface, volume.diskImageObject, correctErrors, verbose, checkOnlyIfDirty, locateBadSectors, callback, CommunicateStatus, CommunicateCallback);
            }
            catch
            {
            }
        }
        finally
        {
            // Keeps the callback reachable until the native call has finished.
            GC.KeepAlive(callback);
            ProcessStatus(99002, 0, 0, string.Empty, true);
        }
        // -1 here means the call threw, not that the engine returned an error code.
        return -1;
    }

    /// <summary>
    /// Sets the current volume label on an existing volume.
    /// </summary>
    /// <param name="volume">Volume to set the new label.</param>
    /// <param name="volumeLabel">New label for the current volume.</param>
    /// <returns>0: OK, 1: Failed.</returns>
    public int SetVolumeLabel(Volume volume, string volumeLabel) => SetStorageVolumeLabel(storageInterface, volume.diskImageObject, volumeLabel);

    /// <summary>
    /// Fills or overwrites all sectors on a given drive, volume or region with 0x00 or 0xFF.
    /// </summary>
    /// <param name="drive">Specifies the drive to overwrite.</param>
    /// <param name="volume">Specifies the volume to overwrite.</param>
    /// <param name="region">Specifies a region to overwrite.</param>
    /// <param name="valueToFill">Value to fill the sector content: 0x00 or 0xFF (only for wiping functions).</param>
    /// <returns>0: OK, non-zero value: Error occurred.</returns>
    public int StorageFillDiskSectors(Drive? drive = null, Volume? volume = null, Region? region = null, int valueToFill = 0)
    {
        // Any of drive, volume or region may be null. Each null is passed as a zero handle.
        return StorageFillDiskSectors(storageInterface, drive != null ? drive.diskImageObject : nint.Zero, volume != null ? volume.diskImageObject : nint.Zero, region != null ? region.diskImageObject : nint.Zero, valueToFill);
    }

    /// <summary>
    /// Fills or overwrites all unused sectors on a given drive, volume or region with a one-byte value.
    /// </summary>
    /// <param name="drive">Specifies the drive to overwrite.</param>
    /// <param name="volume">Specifies the volume to overwrite.</param>
    /// <param name="region">Specifies a region to overwrite.</param>
    /// <param name="valueToFill">Value to fill the unused sectors content (only for wiping functions).</param>
    /// <returns>0: OK, non-zero value: Error occurred.</returns>
    public int StorageFillUnusedDiskSectors(Drive? drive = null, Volume? volume = null, Region? region = null, int valueToFill = 0)
    {
        // Null arguments become zero handles, as in StorageFillDiskSectors.
        return StorageFillUnusedDiskSectors(storageInterface, drive != null ? drive.diskImageObject : nint.Zero, volume != null ? volume.diskImageObject : nint.Zero, region != null ? region.diskImageObject : nint.Zero, valueToFill);
    }

    /// <summary>
    /// Tests if the engine supports dynamic disks.
    /// </summary>
    public bool SupportsDynamicDisks() => SupportDynamicDisks(storageInterface);

    /// <summary>
    /// Tests if the engine supports GUID partition table GPT disks.
    /// </summary>
    public bool SupportsGPTDisks() => SupportGPTDisks(storageInterface);

    /// <summary>
    /// Converts a basic drive into a dynamic disk.
    /// </summary>
    /// <param name="drive">Drive to convert into a dynamic disk.</param>
    /// <returns>0: OK, non-zero value: Error occurred.</returns>
    public int ConvertDiskToDynamic(Drive drive) => ConvertDiskToDynamic(storageInterface, drive.diskImageObject);

    /// <summary>
    /// Converts a dynamic drive back into a basic disk.
    /// </summary>
    /// <param name="dynamicDrive">Reference to the drive to the convert operation.</param>
    /// <returns>0: OK, non-zero value: Error occurred.</returns>
    public int ConvertDynamicDiskToBasic(Drive dynamicDrive) => ConvertDynamicDiskToBasic(storageInterface, dynamicDrive.diskImageObject);

    /// <summary>
    /// Imports all dynamic drives.
    /// </summary>
    /// <param name="drives">List of drives to import.</param>
    public int ImportDynamicDisks(DriveList drives) => ImportDynamicDisks(storageInterface, drives.diskImageObject);

    /// <summary>
    /// Creates a new simple volume on a specified dynamic drive.
    /// A simple volume means that no data will be mirrored or parity checked.
    /// </summary>
    /// <param name="dynamicDrive">Specifies the dynamic drive to create a new volume on.</param>
    /// <param name="volumeSize">Size in bytes of the volume to create.</param>
    /// <param name="createdVolume">Returns the volume object if the creation succeeded.</param>
    /// <param name="driveLetter">Drive letter to assign to the new volume (optional).</param>
    /// <returns>0: OK, non-zero value: Error occurred.</returns>
    public int CreateSimpleVolume(Drive dynamicDrive, ulong volumeSize, out Volume? createdVolume, char driveLetter = '\0')
    {
        // The engine writes the new volume handle into this pointer. It starts at zero, so a call
        // that writes nothing yields no volume.
        nint volPtr = IntPtr.Zero;
        int result = CreateSimpleVolume(storageInterface, dynamicDrive.diskImageObject, volumeSize, driveLetter, ref volPtr);
        // createdVolume depends only on whether a handle came back, not on the result code.
        // Callers should check both.
        createdVolume = volPtr == IntPtr.Zero ? null : new Volume(volPtr);
        return result;
    }

    /// <summary>
    /// Creates a new striped volume on a specified set of dynamic drives.
    /// A striped volume means that the data is spread in blocks of equal amount on all drives.
    /// No mirroring or parity checking is used. This means, that if one drive fails the whole volume fails!
    /// </summary>
    /// <param name="drives">A list of drives to spread the striped data onto.</param>
    /// <param name="volumeSize">Size in bytes of the striped volume to create.</param>
    /// <param name="createdVolume">Returns the volume object if the creation succeeded.</param>
    /// <param name="driveLetter">Drive letter to assign to the new volume (optional).</param>
    /// <returns>0: OK, non-zero value: Error occurred.</returns>
    public int CreateStripedVolume(DriveList drives, ulong volumeSize, out Volume? createdVolume, char driveLetter = '\0')
    {
        // As with simple volumes, a zero handle gives a null createdVolume, independent of the
        // result.
        nint volPtr = IntPtr.Zero;
        int result = CreateStripedVolume(storageInterface, drives.diskImageObject, volumeSize, driveLetter, ref volPtr);
        createdVolume = volPtr == IntPtr.Zero ? null : new Volume(volPtr);
        return result;
    }

    /// <summary>
    /// Creates a new mirrored volume on a specified set of two dynamic drives.
    /// A mirrored volume means that the data is propagated on both drives.
    /// If one drive fails the whole volume works on without any interruption.
    /// </summary>
    /// <param name="dynamicDrive1">Specifies the first dynamic drive to create a mirrored volume.</param>
    /// <param name="dynamicDrive2">Specifies the second dynamic drive to create a mirrored volume.</param>
    /// <param name="volumeSize">Size in bytes of the mirrored volume to create.</param>
    /// <param name="createdVolume">Returns the volume object if the creation succeeded.</param>
    /// <param name="driveLetter">Drive letter to assign to the new volume (optional).</param>
    /// <returns>0: OK, non-zero value: Error occurred.</returns>
    public int CreateMirroredVolume(Drive dynamicDrive1, Drive dynamicDrive2, ulong volumeSize, out Volume? createdVolume, char driveLetter = '\0')
    {
        // Both drives are passed in the given order. The out volume is null when no handle is
        // written.
        nint volPtr = IntPtr.Zero;
        int result = CreateMirroredVolume(storageInterface, dynamicDrive1.diskImageObject, dynamicDrive2.diskImageObject, volumeSize, driveLetter, ref volPtr);
        createdVolume = volPtr == IntPtr.Zero ? null : new Volume(volPtr);
        return result;
    }

    /// <summary>
    /// Creates a new spanned volume on a specified set of dynamic drives.
    /// A spanned volume means that data is spread over several dynamic drives without any
    /// redundancy or mirroring. If one drive fails the whole volume fails.
    /// </summary>
    /// <param name="drives">List of drives to create a spanned volume.</param>
    /// <param name="sizesPerDrive">Array of volume sizes for each specified drive.</param>
    /// <param name="volumeSize">Size in bytes of the spanned volume to create.</param>
    /// <param name="createdVolume">Returns the volume object if the creation succeeded.</param>
    /// <param name="driveLetter">Drive letter to assign to the new volume (optional).</param>
    /// <returns>0: OK, non-zero value: Error occurred.</returns>
    public int CreateSpannedVolume(DriveList drives, ulong[] sizesPerDrive, ulong volumeSize, out Volume? createdVolume, char driveLetter = '\0')
    {
        nint volPtr = IntPtr.Zero;
        // The out parameter is assigned before the early return, so it is null on the rejected
        // path.
        createdVolume = null;
        // A null or empty size list is rejected with -1 before any engine call.
        if (sizesPerDrive == null || sizesPerDrive.Length == 0)
            return -1;
        // The engine gets the array together with its length as the element count.
        int result = CreateSpannedVolume(storageInterface, drives.diskImageObject, sizesPerDrive, (uint)sizesPerDrive.Length, volumeSize, driveLetter, ref volPtr);
        createdVolume = volPtr == IntPtr.Zero ? null : new Volume(volPtr);
        return result;
    }

    /// <summary>
    /// Creates a new RAID 5 volume on a specified set of dynamic drives.
    /// A RAID5 volume means that data is written in block structure on every dynamic drive,
    /// together with parity information. The volume will continue working even if one of the drives fails.
    /// </summary>
    /// <param name="drives">List of drives to create a RAID5 volume on.</param>
    /// <param name="volumeSize">Size in bytes of the RAID5 volume to create.</param>
    /// <param name="createdVolume">Returns the volume object if the creation succeeded.</param>
    /// <param name="driveLetter">Drive letter to assign to the new volume (optional).</param>
    /// <returns>0: OK, non-zero value: Error occurred.</returns>
    public int CreateRaid5Volume(DriveList drives, ulong raidColumnSize, ulong volumeSize, out Volume? createdVolume, char driveLetter = '\0')
    {
        // raidColumnSize is passed to the engine unchanged.
        nint volPtr = IntPtr.Zero;
        int result = CreateRaid5Volume(storageInterface, drives.diskImageObject, raidColumnSize, volumeSize, driveLetter, ref volPtr);
        createdVolume = volPtr == IntPtr.Zero ? null : new Volume(volPtr);
        return result;
    }

    /// <summary>
    /// Creates a mirrored volume on an already existing volume by adding a mirror drive.
    /// </summary>
    /// <param name="volume">Reference to a volume that should become mirrored.</param>
    /// <param name="dynamicDrive">Reference to the dynamic drive to become the mirror.</param>
    /// <param name="createdVolume">Returns the volume object if the creation succeeded.</param>
    /// <returns>0: OK, non-zero value: Error occurred.</returns>
    public int AddMirror(Volume volume, Drive dynamicDrive, out Volume? createdVolume)
    {
        // Zero means no mirrored volume handle came back.
        nint volPtr = IntPtr.Zero;
        int result = AddMirror(storageInterface, volume.diskImageObject, dynamicDrive.diskImageObject, ref volPtr);
        createdVolume = volPtr == IntPtr.Zero ? null : new Volume(volPtr);
        return result;
    }

    /// <summary>
    /// Removes a drive from a mirrored volume.
    /// </summary>
    /// <param name="volume">Reference to the volume to remove the mirror from.</param>
    /// <param name="dynamicDrive">Reference to the drive (mirror) to remove.</param>
    public int RemoveMirror(Volume volume, Drive dynamicDrive) => RemoveMirror(storageInterface, volume.diskImageObject, dynamicDrive.diskImageObject);

    /// <summary>
    /// Splits a mirrored volume into two independent volumes.
    /// </summary>
    /// <param name="volume">Reference to the volume to split.</param>
    /// <param name="dynamicDrive">Reference to the drive (mirror) to remove.</param>
    /// <param name="driveLetter">Drive letter to assign to the new volume (optional).</param>
    /// <returns>0: OK, non-zero value: Error occurred.</returns>
    public int SplitMirror(Volume volume, Drive dynamicDrive, char driveLetter = '\0') => SplitMirror(storageInterface, volume.diskImageObject, dynamicDrive.diskImageObject, driveLetter);

    /// <summary>
    /// Deletes an existing volume object.
    /// </summary>
    /// <param name="volume">Reference to the volume to process.</param>
    public int DeleteVolume(Volume volume) => DeleteVolume(storageInterface, volume.diskImageObject);

    /// <summary>
    /// Increases the volume by a given size and, if given, places the new part of the volume on a specified list of drives.
    /// </summary>
    /// <param name="volumeToGrow">Reference to the volume to grow.</param>
    /// <param name="bytesToGrow">Size in bytes to grow the volume size.</param>
    /// <param name="drives">List of drives on which the expanded volume will work.</param>
    /// <param name="sizesPerDrive">Array of sizes for each drive on which the volume will work expanded</param>
    public int GrowVolume(Volume volumeToGrow, long bytesToGrow, DriveList? drives = null, ulong[]? sizesPerDrive = null)
    {
        // Drives and per-drive sizes are used only together. If either is missing or the size list
        // is empty, both go to the engine as empty (zero handle, null array, count 0).
        if (drives == null || sizesPerDrive == null || sizesPerDrive.Length == 0)
            return GrowVolume(storageInterface, volumeToGrow.diskImageObject, bytesToGrow, IntPtr.Zero, null, 0);
        // The count passed is the length of sizesPerDrive.
        return GrowVolume(storageInterface, volumeToGrow.diskImageObject, bytesToGrow, drives.diskImageObject, sizesPerDrive, (uint)sizesPerDrive.Length);
    }

    /// <summary>
    /// Sets the current drive to read-only mode.
    /// </summary>
    /// <param name="drive">Drive to set to read-only.</param>
    public int SetReadOnly(Drive drive) => SetReadOnlyFlag(storageInterface, drive.diskImageObject);

    /// <summary>
    /// Clears the read-only mode of a current drive.
    /// </summary>
    /// <param name="drive">Drive to release from read-only.</param>
    public int RevokeReadOnly(Drive drive) => RevokeReadOnlyFlag(storageInterface, drive.diskImageObject);

    /// <summary>
    /// Sets the current drive to operational state.
    /// </summary>
    /// <param name="drive">Drive to set to operational.</param>
    public int SetDiskOnline(Drive drive) => SetDiskOnline(storageInterface, drive.diskImageObject);

    /// <summary>
    /// Sets the current drive to nonoperational state.
    /// </summary>
    /// <param name="drive">Drive to set to nonoperational.</param>
    public int SetDiskOffline(Drive drive) => SetDiskOffline(storageInterface, drive.diskImageObject);

    /// <summary>
    /// Sets the current drive connection to online.
    /// </summary>
    /// <param name="drive">Drive to connect.</param>
    public int ReconnectDisk(Drive drive) => ReconnectDisk(storageInterface, drive.diskImageObject);

    /// <summary>
    /// Restarts a volume.
    /// </summary>
    /// <param name="volume">Volume to process.</param>
    public int RestartVolume(Volume volume) => RestartVolume(storageInterface, volume.diskImageObject);

    /// <summary>
    /// Removes a disk from the system.
    /// </summary>
    /// <param name="drive">Drive to remove.</param>
    public int RemoveDisk(Drive drive) => RemoveDisk(storageInterface, drive.diskImageObject);

    /// <summary>
    /// Refreshes the current drive list by scanning all objects freshly.
    /// </summary>
    public void RefreshDriveList() => RefreshDriveList(storageInterface);

    /// <summary>
    /// Refreshes a current volume by scanning the object freshly.
    /// </summary>
    /// <param name="volume">Volume to refresh.</param>
    public void RefreshVolume(Volume volume) => RefreshVolume(storageInterface, volume.diskImageObject);

    /// <summary>
    /// Tests the system for released volumes or drives and removes freed volumes from the internally buffered structures.
    /// </summary>
    /// <returns>0: OK, non-zero value: Error occurred.</returns>
    public int ScanForHardwareChanges() => ScanForHardwareChanges(storageInterface);

    /// <summary>
    /// Tests if the current storage structure has changed and a refreshment is necessary.
    /// </summary>
    /// <returns>True: A refresh is required, False: No changes in the storage configuration.</returns>
    public bool IsStorageRefreshNecessary() => IsStorageRefreshNecessary(storageInterface);

    /// <summary>
    /// Retrieves a time string which has the time when the OS announced a storage change.
    /// </summary>
    /// <returns>Time string or empty string if failed</returns>
    public string GetLastStorageDeviceChangeTimestamp()
    {
        // Returns an empty string when the engine call reports failure, so an empty result means
        // "no timestamp".
        StringBuilder timeString = new StringBuilder(STRINGBUILDER_INITIAL_SIZE);
        return GetLastStorageDeviceChangeTimestamp(storageInterface, timeString, 2048u) ? timeString.ToString() : string.Empty;
    }

    /// <summary>
    /// Frees up internally buffered unused memory structures.
    /// </summary>
    public void FreeGarbageCollector() => FreeGarbageCollector(storageInterface);

    /// <summary>
    /// Locks the currently mounted storage structures against a concurrent access by invoking this function.
    /// </summary>
    public bool LockStorageObjectAccess() => LockStorageObjectAccess(storageInterface);

    /// <summary>
    /// Removes the lock from a current set mount list.
    /// </summary>
    public bool UnlockStorageObjectAccess() => UnlockStorageObjectAccess(storageInterface);

    /// <summary>
    /// Maps a remote Unix or Windows network folder to a free drive letter access path.
    /// </summary>
    /// <param name="remoteName">Remote name or UNC path of the network path to map.</param>
    /// <param name="localName">Drive letter assigned to the mapping if a mapping is desired.</param>
    /// <param name="userID">User of the network path to map.</param>
    /// <param name="password">Password for the network user if given User ID ("Domain\UserName").</param>
    /// <returns>0: OK, non-zero value: Error occurred.</returns>
    public int MapNetworkDrive(string remoteName, string? localName = null, string? userID = null, string? password = null) => MapNetworkDrive(storageInterface, remoteName, localName, userID, password);

    /// <summary>
    /// Disconnects a given drive letter mapping of a current network path mapping.
    /// </summary>
    /// <param name="localName">Drive letter of the network path maaping to remove.</param>
    /// <returns>0: OK, non-zero value: Error occurred.</returns>
    public int DisconnectNetworkDrive(string localName) => DisconnectNetworkDrive(storageInterface, localName);

    /// <summary>
    /// Retrieves the SMART identification result from the given drive.
    /// </summary>
    /// <param name="drive">Drive to query.</param>
    /// <param name="smartIdentify">Specifies the structure containing the drive's identification data.</param>
    /// <returns>0: OK, non-zero value: Error occurred.</returns>
    public int GetSmartIdentify(Drive drive, out SMARTIDENTIFY smartIdentify)
    {
        // The structure is zeroed before it is passed by ref, so on failure the caller gets a
        // default value rather than stale data.
        smartIdentify = default;
        return GetSMARTIdentify(storageInterface, drive.diskImageObject, ref smartIdentify);
    }

    /// <summary>Convert SMART identify fixed-length string field (pattern: swap the bytes of each 16-bit word, then trim null/space).</summary>
    public static string GetSmartString(byte[] field)
    {
        // A null or empty field gives an empty string.
        if (field == null || field.Length == 0) return string.Empty;
        byte[] tmp = new byte[field.Length];
        // Swaps the two bytes of each 16-bit word. For example, bytes 0x42 0x41 become 0x41 0x42,
        // which reads "AB".
        for (int i = 0; i + 1 < field.Length; i += 2)
        {
            tmp[i] = field[i + 1];
            tmp[i + 1] = field[i];
        }

        // An odd trailing byte has no partner and is copied unchanged.
        if ((field.Length & 1) != 0)
            tmp[field.Length - 1] = field[field.Length - 1];
        // Trims NUL and space padding from both ends. A field of only padding yields an empty
        // string.
        return Encoding.ASCII.GetString(tmp).Trim((char)0, ' ');
    }

    /// <summary>Disk signatures (MBR 32-bit IDs) present on drives.</summary>
    public List<int> GetDiskSignatures()
    {
        List<int> result = new List<int>();
        // Engine entries are parsed as int. Entries that do not parse are dropped without error,
        // so the list may be shorter than the engine's output.
        foreach (string s in ToStringList(GetDiskSignatures(storageInterface), true))
        {
            if (int.TryParse(s, out int v))
                result.Add(v);
        }

        return result;
    }

    /// <summary>
    /// This function simulates a storage test action and sleeps a certain amount of milliseconds.
    /// </summary>
    /// <param name="sleepInMilliseconds">Milliseconds to sleep after sending sleep command to engine.</param>
    /// <returns>0: OK, non-zero value: Error occurred.</returns>
    public int StorageStub(uint sleepInMilliseconds) => StorageStub(storageInterface, sleepInMilliseconds);

    /// <summary>
    /// Creates a backup and image report over all actions and logs taken during running the storage engine.
    /// </summary>
    /// <param name="reportAndPath">Filename and path of the new report to create.</param>
    /// <param name="description">Additional description for the storage report.</param>
    /// <param name="jobName">Job name of the target system or backup.</param>
    /// <param name="jobId">Job id (number) of the backup or image process.</param>
    /// <param name="jobStart">If not NULL points to initial time of the backup or image process.</param>
    /// <param name="jobEnd">If not NULL points to end time of the backup or image process.</param>
    /// <returns>0: OK, non-zero value: Error occurred.</returns>
    public int CreateStorageReport(string reportAndPath, string? description = null, string? jobName = null, string? jobId = null, string? jobStart = null, string? jobEnd = null)
    {
        return CreateStorageReport(storageInterface, reportAndPath, description, jobName, jobId, jobStart, jobEnd);
    }

    /// <summary>
    /// Clears the currently stored backup and image logs. Cleanup recorded backup and image logs.
    /// </summary>
    public int ClearStorageReport() => ClearStorageReport(storageInterface);

    /// <summary>
    /// Turns image and backup details logging on or off to create a report on.
    /// </summary>
    /// <param name="activate">True: To record all backup and image activities for the next report, False: To deactivate the recording for the next report.</param>
    public int SetStorageReportCreation(bool activate) => ChangeStorageReportCreation(storageInterface, activate);

    /// <summary>
    /// Forwards the output of the engine into a specified output log file.
    /// </summary>
    /// <param name="statusFileAndPath">Filename and path.</param>
    /// <returns>0: OK, non-zero value: Error occurred.</returns>
    public int ActivateStorageStatusOutputFile(string statusFileAndPath) => ActivateStorageStatusOutputFile(storageInterface, statusFileAndPath);

    /// <summary>
    /// Stops forwarding the output of the engine into the status output file.
    /// </summary>
    public void DeactivateStorageStatusOutputFile() => DeactivateStorageStatusOutputFile(storageInterface);

    /// <summary>
    /// Sets a global user credentials for the current storage interface usage.
    /// </summary>
    /// <param name="userName">The user name for the storage credentials.</param>
    /// <param name="password">The password for the storage credentials.</param>
    public void SetStorageGlobalUserCredentials(string userName, string password) => SetStorageGlobalUserCredentials(storageInterface, userName, password);

    /// <summary>
    /// Static handle shared by every DiskImageEAL instance. It stays zero until assigned, and all
    /// storage wrappers above pass it through as is.
    /// </summary>
    public static IntPtr storageInterface = IntPtr.Zero;

    /// <summary>
    /// Static image engine handle, shared across instances and zero until assigned.
    /// </summary>
    public static IntPtr imageInterface = IntPtr.Zero;

    /// <summary>
    /// Static backup engine handle, shared across instances and zero until assigned.
    /// </summary>
    public static IntPtr backupInterface = IntPtr.Zero;

    /// <summary>
    /// These values are cast to ushort and passed to the engine. The numbers must not change.
    /// </summary>
    public enum AlignmentType : ushort
    {
        NoAlignment = 0,
        DefaultWindowsAlignment = 1,
        CHSAlignment = 2,
        SSDAlignment = 4
    }

    /// <summary>
    /// The numeric values cross to the engine, so renumbering or reordering breaks compatibility.
    /// </summary>
    public enum ChecksumTypes : ushort
    {
        NonHashFunction = 0,
        MD5HashFunction = 1,
        SHA1HashFunction = 2,
        SHA2HashFunction256Bit = 3,
        SHA2HashFunction512Bit = 4,
        CRC32HashFunction = 5,
        CRC16HashFunction = 6
    }

    /// <summary>
    /// The values are passed to the engine as ushort, so keep the numbers as declared.
    /// </summary>
    public enum CompressionTypes : ushort
    {
        NonCompression = 0,
        LZNT1Standard = 1,
        LZNT1Maximum = 2,
        BZIP2BlockSize1K = 3,
        BZIP2BlockSize4K = 4,
        BZIP2BlockSize9K = 5,
        ZIPDeflateCompression = 6
    }

    /// <summary>
    /// These numeric values are fixed engine codes. Keep them exactly as declared.
    /// </summary>
    public enum EncryptionTypes : ushort
    {
        NonEncryption = 0,
        None = NonEncryption,
        AES_CFB_Encryption128Bit = 44625,
        AES_CFB_Encryption192Bit = 44626,
        AES_CFB_Encryption256Bit = 44627,
        DES_MD5_WindowsEncryption = 19795,
        RC2_MD5_WindowsEncryption = 19796,
        RC4_MD5_WindowsEncryption = 19797
    }

    /// <summary>
    /// Flags enum: the options combine with bitwise OR, so each new member needs its own bit.
    /// </summary>
    [Flags]
    public enum DataProtection
    {
        NoProtectionFlag = 0,
        ForceDismount = 1,
        SnapshotDriver = 2,
        VolumeShadowCopyService = 4
    }

    /// <summary>
    /// Device codes are engine values. Keep them as they stand.
    /// </summary>
    public enum DeviceTypes : ushort
    {
        NoDevice = 0,
        NativeDevice = 257,
        NativeFilesystemDevice = 258,
        FTPDevice = 259,
        // A disk image container on a file system.
        DiskImageCOFS = NativeFilesystemDevice
    }

    public enum BackupType : ushort
    {
        NonBackup = 0,
        ExtendedZIPFileBackup = 1,
        FileBackupV2 = 2
    }

    /// <summary>
    /// Bit flags reported per file system entry. A single entry can carry several flags at once.
    /// </summary>
    [Flags]
    public enum FileSystemEntryType : uint
    {
        UnknownFileSystemFlag = 0,
        IsDirectory = 1,
        IsDeleted = 2,
        DataRunsAreCompleted = 4,
        IsCompressed = 8,
        IsCrypted = 16,
        IsStream = 32,
        Archive = 64,
        System = 128,
        Hidden = 256,
        ReadOnly = 512,
        Temporary = 1024,
        Sparse = 2048,
        IsVirtual = 4096,
        IsMetaInformation = 8192,
        IsHardLink = 16384,
        HasHardLinks = 32768,
        IsReparsePoint = 65536,
        // The names the file system readers of MelsaRa.Shared.FileSystem use.
        Directory = IsDirectory,
        Readonly = ReadOnly,
        Compressed = IsCompressed,
        Encrypted = IsCrypted,
        OfflineReparse = IsReparsePoint
    }

    /// <summary>
    /// Bit flags combined with OR. The values are not contiguous, so new members must use a free
    /// bit.
    /// </summary>
    [Flags]
    public enum BackupEngineParameter
    {
        NoParameterFlag = 0,
        PostProcessValidateBackup = 8,
        ChangeInitialCondition = 0x10,
        IgnoreReadErrors = 0x40,
        IgnoreInvalidFreeSizeAppointment = 0x80,
        OverwriteTargetData = 0x100,
        IgnoreSnapshotCacheOverflow = 0x200,
        IgnoreDataModification = 0x400,
        OverwriteBackupAutomatically = 0x800,
        ConsiderSecurityPermissions = 0x1000,
        SkipDamagedEntries = 0x2000
    }

    /// <summary>
    /// Codes match the engine's numbering. -1 is outside the engine range and marks an invalid
    /// code.
    /// </summary>
    public enum EngineErrors
    {
        INVALID_ERROR_CODE = -1,
        ENGINE_ERROR_INTERNAL = 0,
        ENGINE_ERROR_NEED_DATA = 1,
        ERROR_NOT_ENOUGH_MEMORY = 2,
        /// <summary>
        /// Indicates that a device could not be opened. This can be a logical drive or the physical drive.
        /// </summary>
        ENGINE_ERROR_DEVICE_OPEN = 3,
        /// <summary>
        /// Indicates that a volume could not be locked. The device could be in use (for example, a page
        /// file that is currently opened or mapped files).
        /// </summary>
        ENGINE_ERROR_VOLUME_LOCK = 4,
        ENGINE_ERROR_DRIVELAYOUT_INVALID = 5,
        ENGINE_ERROR_DISKTYPE_INVALID = 6,
        ENGINE_ERROR_OS_INVALID = 7,
        ENGINE_ERROR_IMAGEFILE_INVALID = 8,
        ERROR_INVALID_KEYWORD_PARAMETER = 9,
        ERROR_PASSWORD_INVALID = 10,
        ENGINE_ERROR_IMAGEFILE_SOURCE = 11,
        ENGINE_ERROR_IMAGEFILE_TARGET = 12,
        ENGINE_ERROR_IMAGEFILE_MOUNT = 13,
        ENGINE_ERROR_INVALID_BACKUP_CHAIN = 14,
        ENGINE_ERROR_TARGET_PREPARE = 15,
        ENGINE_ERROR_TARGET_SIZE = 16,
        ENGINE_ERROR_SPLITFILE_INVALID = 17,
        ENGINE_ERROR_NESTED_MOUNT = 18,
        ENGINE_ERROR_SCRIPTFILE_INVALID = 19,
        ENGINE_ERROR_CONVERSION = 20,
        ENGINE_ERROR_INVALID_ENCRYPTION = 21,
        ENGINE_ERROR_INVALID_COMPRESSION = 22,
        ENGINE_ERROR_INVALID_CHECKSUM = 23,
        ENGINE_ERROR_INVALID_DEVICE = 24,
        ERROR_APP_EDITION = 25,
        ERROR_SERVICE_BUSY = 26,
        ERROR_MAIL_NOT_EXPECTED_ANSWER = 27,
        ERROR_VERSION_RESTORE_RESTRICTIONS_CONFLICT = 28,
        ERROR_JOB_PRE_PROCESSING = 29,
        ERROR_JOB_POST_PROCESSING = 30,
        ERROR_NEED_CREDENTIALS = 31,
        ERROR_INVALID_IMAGE_PATH = 32,
        WRONG_PASSWORD = ERROR_PASSWORD_INVALID
    }

    public enum FactoryType : ushort
    {
        Device = 0,
        BaseImage = 1
    }

    /// <summary>
    /// FAT32 is 4 and exFAT is 5 even though they are declared in the other order. The numbers, not
    /// the declaration order, are what Format sends to the engine.
    /// </summary>
    public enum FileSystemType
    {
        Unknown = 0,
        UNKNOWN = Unknown,
        RAW = 1,
        NTFS = 2,
        FAT = 3,
        exFAT = 5,
        FAT32 = 4,
        CDFS = 6,
        UDF = 7,
        EXT = 8,
        EXT2 = 9,
        ReFS = 10
    }

    /// <summary>
    /// Field order and types define the native layout. Reordering fields breaks marshalling.
    /// </summary>
    public struct COMMUNICATE_CALLBACK
    {
        public ulong messageID;
        public nint bufferToShow;
        public nint bufferToFill;
        public nint bufferSize;
    }

    /// <summary>
    /// Field order defines the marshalled layout. variableString is marshalled as a UTF-16 string
    /// pointer.
    /// </summary>
    public struct COMMUNICATE_STATUS
    {
        public ulong status;
        public ulong message;
        public ulong largeValue;
        public ulong partMessageID;
        public ulong partStatus;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string variableString;
    }

    /// <summary>
    /// Layout must match the engine's entry record. The name is located by ulNameOffset and
    /// usNameLength rather than stored inline.
    /// </summary>
    public struct FILESYSTEM_ENTRY
    {
        public long llObjectID;
        public FileSystemEntryType uiFileType;
        public ulong ullFileSize;
        public long llCreationTime;
        public long llWriteTime;
        public long llLastAccessTime;
        public uint ulNameOffset;
        public ushort usNameLength;
    }

    public sealed class SystemCallbackInfo
    {
        public SystemCallbackCommand Command { get; init; }
        public uint SubAction { get; init; }
        public uint? Percent { get; init; }
        public string? Output { get; init; }
        public uint OutputLines { get; init; }

        /// <summary>
        /// Format is "Command", then " N%" when Percent has a value, then " 'Output'" when Output
        /// is non-empty. For example: "Run 42% 'done'".
        /// </summary>
        public override string ToString()
        {
            string core = $"{Command}";
            string? percent = Percent.HasValue ? $" {Percent.Value}%" : string.Empty;
            return core + percent + (string.IsNullOrEmpty(Output) ? string.Empty : " '" + Output + "'");
        }
    }

    /// <summary>
    /// Detects whether the native library can be loaded and exports FreeEalEntry.
    /// </summary>
    private static readonly Lazy<bool> HasFreeEalEntry = new(() =>
        NativeLibrary.TryLoad("oodieal.dll", typeof(DiskImageEAL).Assembly, null, out IntPtr handle)
        && NativeLibrary.TryGetExport(handle, "FreeEalEntry", out _));

    /// <summary>
    /// Policy for handling silent engine errors.
    /// </summary>
    public static SilentEngineErrorPolicy SilentEngineErrorHandling { get; set; } = SilentEngineErrorPolicy.Report;

    public static _OnCallback OnIterateFilesAndFoldersFromDrive = null;

    public static _OnCallback OnCalculateTotalStatus = null;

    public static _OnBackupCallback OnBackupFileExist = null;

    public static _OnBackupCallback OnBackupFileNotFound = null;

    public static _OnBackupCallback OnTargetDeviceFullRemovable = null;

    public static _OnBackupCallback OnTargetDeviceFullNonRemovable = null;

    public static _OnBackupCallback OnBackupPasswordRequired = null;

    public static _OnBackupCallback OnInvalidTargetFreeSize = null;

    public static _OnBackupCallback OnOverwriteTargetData = null;

    public static _OnBackupCallback OnDataInBackupChanged = null;

    public static _OnBackupCallback OnCouldNotOpenSourceFile = null;

    public static _OnBackupCallback OnCouldNotReadFromSourceFile = null;

    public static _OnBackupCallback OnSkipDamagedEntries = null;

    public static _OnBackupCallback OnOptionalHasSplittedAnBackupDevice = null;

    public static _OnImageCallback OnCreateImageWithoutDataProtection = null;

    public static _OnImageCallback OnSnapshotCacheOverflow = null;

    public static _OnImageCallback OnDataProtectionChangedDuringProcessing = null;

    public static _OnImageCallback OnOptionalShouldBeDataProtectionFallback = null;

    public static _OnImageCallback OnOptionalVssSnapshotDriverFailed = null;

    public static _OnImageCallback OnImageFileExist = null;

    public static _OnImageCallback OnImageFileNotFound = null;

    public static _OnImageCallback OnImageFileOnSourceVolume = null;

    public static _OnImageCallback OnImageFileOnTargetVolume = null;

    public static _OnImageCallback OnImagePasswordRequired = null;

    public static _OnImageCallback OnChangeRestoredRegistriesOnly = null;

    public static _OnImageCallback OnImageFileOnTargetDrive = null;

    public static _OnImageCallback OnTargetSourceIdentical = null;

    public static _OnImageCallback OnSourceVolumeWasAlsoBootable = null;

    public static _OnImageCallback OnClearTargetDrive = null;

    public static _OnImageCallback OnClearTargetDriveOnRecoveryPartition = null;

    public static _OnImageCallback OnDataInImageChanged = null;

    public static _OnImageCallback OnConvertMultipleDiskVolume = null;

    public static _OnImageCallback OnIdenticalSourceTargetImagefile = null;

    public static _OnImageCallback OnDissolveVhdDiskSignatureCollision = null;

    public static _OnImageCallback OnTargetFilesystemDifferFromSource = null;

    public static _OnImageCallback OnDefineTargetVolumeSize = null;

    public static _OnImageCallback OnCreateTargetDriveIdenticalWithSource = null;

    public static _OnImageCallback OnProcessOnlyTheSelectedDisk = null;

    public static _OnImageCallback OnCannotBeReadImageOrPart = null;

    public static _OnImageCallback OnCannotBeReadImagePartLastSplit = null;

    public static _OnImageCallback OnIgnoreSystemReservedBootmgrPartition = null;

    public static _OnImageCallback OnImagePartExists = null;

    public static _OnImageCallback OnOptionalHasSplittedAnImageDevice = null;

    public static _OnImageCallback OnIgnoreReadErrorsFromDevice = null;

    public static _OnCallback OnCreateBackup = null;

    public static _OnCallback OnReadDataFromBackup = null;

    public static _OnCallback OnValidateBackupFile = null;

    public static _OnCallback OnProcessLargeFile = null;

    public static _OnCallback OnProcessInitializeBackupFile = null;

    public static _OnCallback OnProcessCurrentFile = null;

    public static _OnCallback OnAllProgress = null;

    public static _OnCallback OnCurrentProgress = null;

    public static _OnCallback OnWaitForNewDevice = null;

    public static _OnCallback OnStartProcessing = null;

    public static _OnCallback OnEndProcessing = null;

    public static _OnCallback OnGlobalStartProcessing = null;

    public static _OnCallback OnGlobalEndProcessing = null;

    /// <summary>
    /// Shared counter guarded by StartCounterLock. Updates should take that lock, since engine
    /// callbacks may arrive on other threads.
    /// </summary>
    public static int StartCounter = 0;

    /// <summary>
    /// Lock object used only for StartCounter.
    /// </summary>
    private static readonly object StartCounterLock = new object();

    public static _OnCallback OnCloneFile = null;

    public static _OnCallback OnReadData = null;

    public static _OnCallback OnReadSectors = null;

    public static _OnCallback? OnFindDataInFile = null;

    public static _OnCallback OnScanForFileRecordEntries = null;

    public static _OnCallback OnScanForNamedFilesAndFolders = null;

    public static _OnCallback OnSetFileSecurityPermissions = null;

    public static _OnCallback OnProcessUsedSectors = null;

    public static _OnCallback OnProcessForensicSectors = null;

    public static _OnCallback? OnProcessImageRestore = null;

    public static _OnCallback OnProcessRemainingSectors = null;

    public static _OnCallback OnProcessSystemSectors = null;

    public static _OnCallback OnProcessValidatePartitionSectors = null;

    public static _OnCallback OnProcessValidateSystemSectors = null;

    public static _OnCallback OnValidateImagefile = null;

    public static _OnCallback OnDataChangeSize = null;

    public static _OnCallback OnReadDataFromImage = null;

    public static _OnCallback OnWaitForMountedDevice = null;

    public static _OnCallback OnReadFileAndFoldersFromImage = null;

    public static _OnCallback OnReadFileAndFoldersFromDevice = null;

    public static _OnCallback OnDataThroughputWriting = null;

    public static _OnCallback OnDataThroughputReading = null;

    public static _OnCallback OnStartImageRestore = null;

    public static _OnCallback OnStartEALGlobalProcessing = null;

    public static _OnCallback OnEndEALGlobalProcessing = null;

    public static _OnCallback OnDetectDataCluster = null;

    public static _OnCallback OnProcessSystemCall = null;

    public static _OnCallback OnFindFiles = null;

    public static _OnCallback? OnSearchInDirectory = null;

    public static _OnCallback OnInitializeStorageDisks = null;

    public static _OnCallback OnInitializeOpticalDisks = null;

    public static _OnCallback OnInitializeFloppyDisks = null;

    public static _OnCallback OnInitializeStorageVolumes = null;

    public static _OnCallback OnProcessCopyFiles = null;

    public static _OnCallback OnUpdateSidRegistry = null;

    public static _OnCallback OnUpdateSidFilesystem = null;

    public static _OnCallback OnCollectCurrentDeviceInfo = null;

    public static _OnCallback OnCollectTargetDeviceInfo = null;

    public static _OnCallback OnSearchForAssumedDevices = null;

    public static _OnCallback InstallDetectedDevice = null;

    public static _OnCallback InstallDetectedDeviceHardwareID = null;

    public static _OnCallback InstallDetectedDeviceDriver = null;

    /// <summary>
    /// Static fields keep the delegates handed to the engine reachable for the life of the process,
    /// so the GC never collects one while native code may still call it.
    /// </summary>
    private static class SystemCallbackKeeper
    {
        public static TFPCommunicateStatus m_CommunicateStatus = null;

        public static TFPCommunicateCallback m_CommunicateCallback = null;

        public static Func<string, SilentEngineError> m_SilentEngineError = null;
    }
}
