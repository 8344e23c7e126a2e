using System.Runtime.InteropServices;
using System.Text;

namespace MelsaRa.DiskImage.EAL.Lib
{
    /// <summary>
    /// The entry points of the native imaging engine (storage, image and backup engines) and the
    /// few Win32 calls the wrapper makes. DiskImageEAL derives from this class, so its wrappers call
    /// these under the same names. The engine DLL is Windows code and ships with the product, not
    /// with this source.
    /// </summary>
    public abstract class NativeMethods
    {
        internal const string EngineDll = "oodieal.dll";

        /// <summary>Capacity of the text buffers the engine fills (it writes up to 2048 characters).</summary>
        internal const int STRINGBUILDER_INITIAL_SIZE = 2048;
        internal const int SilentErrorTextCapacity = 4096;
        internal const int STATUS_UNSUCCESSFUL = unchecked((int)0xC0000001);

        // Registry values and process environment variables through which the engine finds its
        // log file and process control flags.
        internal const string LogFileValueName = "LogFile";
        internal const string ProcessControlFlagsValueName = "ProcessControlFlags";
        internal const string ProcessRegistryBaseKeyVariable = "EAL_REGISTRY_BASE_KEY";
        internal const string ProcessControlRegistryKeyVariable = "EAL_PROCESS_CONTROL_KEY";

        // Whether the loaded engine exports FreeList / FreeStringList; older engines do not.
        private protected static bool? hasFreeList;
        private protected static bool? hasFreeStringList;

        private protected NativeMethods() { }

        /// <summary>Tells whether the engine DLL can be loaded and exports a function.</summary>
        internal static class NativeExports
        {
            internal static bool Exists(string exportName) =>
                NativeLibrary.TryLoad(EngineDll, typeof(NativeMethods).Assembly, null, out IntPtr handle)
                && NativeLibrary.TryGetExport(handle, exportName, out _);
        }

        #region Engines, lists and errors
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int RegisterStorageEngine();
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int RegisterImageEngine();
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int RegisterBackupEngine();
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern IntPtr GetStorageInterface();
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern IntPtr GetImageEngineInterface();
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern IntPtr GetBackupEngineInterface();
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern void SetCommunicationObject(IntPtr storageInterface, IntPtr imageInterface, IntPtr backupInterface);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern bool HasErrorInformation(IntPtr engineInterface);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern void GetErrorInformation(IntPtr engineInterface, StringBuilder text, int capacity);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        public static extern DiskImageEAL.EngineErrors GetEngineError();
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        public static extern DiskImageEAL.NtStatusErrors GetNTSTATUS();
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern IntPtr CreateList();
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern void AddItemToList(IntPtr item, IntPtr list);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern IntPtr GetItemFromList(IntPtr list, uint index);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern uint GetListCount(IntPtr list);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern void FreeList(IntPtr list);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern IntPtr CreateStringList();
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern void AddStringToList(string text, IntPtr stringList);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern void GetStringFromList(IntPtr stringList, ulong index, StringBuilder text);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern ulong GetStringListSize(IntPtr stringList);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern void FreeStringList(IntPtr stringList);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        public static extern void FreeEalPointer(IntPtr pointer);
        [DllImport(EngineDll, CharSet = CharSet.Unicode, EntryPoint = "FreeEalEntry")]
        internal static extern void FreeEalEntryNative(IntPtr entry);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        public static extern IntPtr GetFileSystemRootEntry(IntPtr fileSystem);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        public static extern IntPtr GetFirstChild(IntPtr fileSystem, long objectId);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        public static extern IntPtr GetSibling(IntPtr fileSystem, long objectId);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        public static extern bool HasChildren(IntPtr fileSystem, long objectId);
        #endregion

        #region Storage engine: drives, volumes, regions
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern void InitializeStorage(IntPtr storageInterface);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern void SetInitializedStorageDevices(IntPtr storageInterface, ushort devices);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern ushort GetInitializedStorageDevices(IntPtr storageInterface);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern ulong GetDriveCount(IntPtr storageInterface);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern IntPtr GetDriveList(IntPtr storageInterface);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern IntPtr GetStorageDriveList(IntPtr storageInterface, bool refresh, ushort wantedDevices);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern IntPtr GetStorageVolumeList(IntPtr storageInterface, bool refresh, ushort wantedDevices);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern IntPtr GetInitializedDrives(IntPtr storageInterface);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern IntPtr GetInitializedVolumes(IntPtr storageInterface);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern bool RescanDisks(IntPtr storageInterface);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern void GetDriveModel(IntPtr drive, StringBuilder text);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern void GetDriveSerialNumber(IntPtr drive, StringBuilder text);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern void GetDriveGuid(IntPtr drive, StringBuilder text);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern ulong GetDriveSize(IntPtr drive);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern void GetDriveVolumeName(IntPtr volume, StringBuilder text);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern void GetDriveVolumeLabel(IntPtr volume, StringBuilder text);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern ulong GetVolumeOffset(IntPtr volume);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern ulong GetVolumeFreeSpace(IntPtr volume);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern ulong GetVolumeSize(IntPtr volume);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int GetVolumeID(IntPtr volume);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern ushort GetVolumeFileSystemType(IntPtr volume);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern bool IsSystemVolume(IntPtr volume);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern bool IsActiveOSVolume(IntPtr volume);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern ulong GetRegionSize(IntPtr region);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern ulong GetRegionOffset(IntPtr region);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern bool IsEmptyRegion(IntPtr region);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern uint GetRegionFlags(IntPtr region);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern IntPtr StorageFindVolumeByLetter(IntPtr storageInterface, char driveLetter);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern IntPtr StorageFindVolumeByString(IntPtr storageInterface, string identifier, ushort identifierType);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern IntPtr StorageFindDriveByNumber(IntPtr storageInterface, uint driveNumber);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern IntPtr StorageFindDriveByString(IntPtr storageInterface, string identifier, ushort identifierType);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern IntPtr StorageFindRegionByDriveAndOffset(IntPtr storageInterface, uint driveNumber, ulong regionStart);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern IntPtr StorageFindRegionByString(IntPtr storageInterface, string identifier, ushort identifierType, ulong regionStart);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern IntPtr GetStorageUnusedDriveLetters(IntPtr storageInterface);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern char GetNextUnusedDriveLetter(IntPtr storageInterface);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int AssignDriveLetter(IntPtr storageInterface, IntPtr volume, char driveLetter);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int AssignDriveLetterFromOfflineOperatingSystem(IntPtr storageInterface, IntPtr offlineOperatingSystem);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int CreatePartitionInRegion(IntPtr storageInterface, IntPtr region, ulong partitionSize, byte partitionType, ushort alignment, char driveLetter, ref IntPtr createdVolume);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int CreatePartitionOnDrive(IntPtr storageInterface, IntPtr drive, ulong partitionBegin, ulong partitionSize, byte partitionType, ushort alignment, char driveLetter, ref IntPtr createdVolume);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int CreatePartitionGpt(IntPtr storageInterface, IntPtr drive, ulong partitionBegin, ulong partitionSize, string partitionType, string partitionName, ushort alignment, char driveLetter, ref IntPtr createdVolume);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int DeletePartition(IntPtr storageInterface, IntPtr region, ref IntPtr unallocatedRegion);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int GrowPartition(IntPtr storageInterface, IntPtr volume, long bytesToGrow);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int SetPartitionActive(IntPtr storageInterface, IntPtr partition, bool setActive);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int SetPartitionType(IntPtr storageInterface, IntPtr partition, byte partitionType);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int SetPartitionTypeGpt(IntPtr storageInterface, IntPtr partition, string partitionType);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int AlignPartitionParameter(IntPtr storageInterface, IntPtr drive, ref ulong partitionBegin, ref ulong partitionSize, ushort alignment);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern bool IsVolumeSizeInAlignedVolumeSize(IntPtr storageInterface, IntPtr volume, ulong volumeSize);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern void DetectAndSetDriveAlignment(IntPtr storageInterface, IntPtr drive);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int ClearDrive(IntPtr storageInterface, IntPtr drive, bool driveIsSuperFloppy);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int InitializeMBR(IntPtr storageInterface, IntPtr drive);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int InitializeGPT(IntPtr storageInterface, IntPtr drive, ulong msftReservedOffset, ulong msftReservedSize, ulong efiSystemPartitionOffset, ulong efiSystemPartitionSize, ulong recoveryPartition1Offset, ulong recoveryPartition1Size, ulong recoveryPartition2Offset, ulong recoveryPartition2Size, ulong recoveryPartition3Offset, ulong recoveryPartition3Size);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern bool IsSuperFloppy(IntPtr storageInterface, IntPtr drive);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int FormatVolume(IntPtr storageInterface, IntPtr volume, bool quickFormat, bool enableCompression, bool forceDismount, ushort fileSystemType, uint allocationUnitSize, string? label, DiskImageEAL.TFPSystemCallback? systemCallback, DiskImageEAL.TFPCommunicateStatus communicateStatus, DiskImageEAL.TFPCommunicateCallback communicateCallback);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int StorageChkdsk(IntPtr storageInterface, IntPtr volume, bool correctErrors, bool verbose, bool checkOnlyIfDirty, bool locateBadSectors, DiskImageEAL.TFPSystemCallback? systemCallback, DiskImageEAL.TFPCommunicateStatus communicateStatus, DiskImageEAL.TFPCommunicateCallback communicateCallback);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int SetStorageVolumeLabel(IntPtr storageInterface, IntPtr volume, string volumeLabel);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int StorageFillDiskSectors(IntPtr storageInterface, IntPtr drive, IntPtr volume, IntPtr region, int valueToFill);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int StorageFillUnusedDiskSectors(IntPtr storageInterface, IntPtr drive, IntPtr volume, IntPtr region, int valueToFill);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern bool SupportDynamicDisks(IntPtr storageInterface);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern bool SupportGPTDisks(IntPtr storageInterface);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int ConvertDiskToDynamic(IntPtr storageInterface, IntPtr drive);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int ConvertDynamicDiskToBasic(IntPtr storageInterface, IntPtr drive);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int ImportDynamicDisks(IntPtr storageInterface, IntPtr drives);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int CreateSimpleVolume(IntPtr storageInterface, IntPtr drive, ulong volumeSize, char driveLetter, ref IntPtr createdVolume);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int CreateStripedVolume(IntPtr storageInterface, IntPtr drives, ulong volumeSize, char driveLetter, ref IntPtr createdVolume);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int CreateMirroredVolume(IntPtr storageInterface, IntPtr drive1, IntPtr drive2, ulong volumeSize, char driveLetter, ref IntPtr createdVolume);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int CreateSpannedVolume(IntPtr storageInterface, IntPtr drives, ulong[] sizesPerDrive, uint driveCount, ulong volumeSize, char driveLetter, ref IntPtr createdVolume);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int CreateRaid5Volume(IntPtr storageInterface, IntPtr drives, ulong raidColumnSize, ulong volumeSize, char driveLetter, ref IntPtr createdVolume);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int AddMirror(IntPtr storageInterface, IntPtr volume, IntPtr drive, ref IntPtr createdVolume);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int RemoveMirror(IntPtr storageInterface, IntPtr volume, IntPtr drive);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int SplitMirror(IntPtr storageInterface, IntPtr volume, IntPtr drive, char driveLetter);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int DeleteVolume(IntPtr storageInterface, IntPtr volume);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int GrowVolume(IntPtr storageInterface, IntPtr volume, long bytesToGrow, IntPtr drives, ulong[]? sizesPerDrive, uint driveCount);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int SetReadOnlyFlag(IntPtr storageInterface, IntPtr drive);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int RevokeReadOnlyFlag(IntPtr storageInterface, IntPtr drive);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int SetDiskOnline(IntPtr storageInterface, IntPtr drive);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int SetDiskOffline(IntPtr storageInterface, IntPtr drive);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int ReconnectDisk(IntPtr storageInterface, IntPtr drive);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int RestartVolume(IntPtr storageInterface, IntPtr volume);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int RemoveDisk(IntPtr storageInterface, IntPtr drive);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern void RefreshDriveList(IntPtr storageInterface);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern void RefreshVolume(IntPtr storageInterface, IntPtr volume);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int ScanForHardwareChanges(IntPtr storageInterface);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern bool IsStorageRefreshNecessary(IntPtr storageInterface);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern bool GetLastStorageDeviceChangeTimestamp(IntPtr storageInterface, StringBuilder timeString, uint capacity);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern void FreeGarbageCollector(IntPtr storageInterface);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern bool LockStorageObjectAccess(IntPtr storageInterface);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern bool UnlockStorageObjectAccess(IntPtr storageInterface);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int MapNetworkDrive(IntPtr storageInterface, string remoteName, string? localName, string? userID, string? password);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int DisconnectNetworkDrive(IntPtr storageInterface, string localName);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int GetSMARTIdentify(IntPtr storageInterface, IntPtr drive, ref DiskImageEAL.SMARTIDENTIFY smartIdentify);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern IntPtr GetDiskSignatures(IntPtr storageInterface);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int StorageStub(IntPtr storageInterface, uint sleepInMilliseconds);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int CreateStorageReport(IntPtr storageInterface, string reportAndPath, string? description, string? jobName, string? jobId, string? jobStart, string? jobEnd);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int ClearStorageReport(IntPtr storageInterface);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int ChangeStorageReportCreation(IntPtr storageInterface, bool activate);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int ActivateStorageStatusOutputFile(IntPtr storageInterface, string statusFileAndPath);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern void DeactivateStorageStatusOutputFile(IntPtr storageInterface);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern void SetStorageGlobalUserCredentials(IntPtr storageInterface, string userName, string password);
        #endregion

        #region Image engine
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern ushort GetBaseImageFactoryKey(IntPtr imageInterface, string factory);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern ushort GetDeviceFactoryKey(IntPtr imageInterface, string factory);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern IntPtr GetImageFactoryElements(IntPtr imageInterface, ushort factoryType);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int CreateImage(IntPtr imageInterface, ushort baseImageType, ushort deviceType, IntPtr drives, IntPtr volumes, IntPtr regions, ushort compression, ushort encryption, uint imageFormat, string filename, string comment, string password, DiskImageEAL.TFPCommunicateStatus communicateStatus, DiskImageEAL.TFPCommunicateCallback communicateCallback);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int CreateImageEx(IntPtr imageInterface, ushort imageType, ushort compression, ushort encryption, ushort checksum, ushort deviceType, string filename, IntPtr imageParameter, string password, string comment, long imageSizeInMByte, int parameterFlags, string? jobId, string? xmlInformationFile, StringBuilder newImageName, uint newImageNameCapacity, DiskImageEAL.TFPCommunicateStatus communicateStatus, DiskImageEAL.TFPCommunicateCallback communicateCallback);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int CreateIncrementalImage(IntPtr imageInterface, ushort deviceType, ushort compression, ushort encryption, string baseFilename, string newFilename, string comment, string password, DiskImageEAL.TFPCommunicateStatus communicateStatus, DiskImageEAL.TFPCommunicateCallback communicateCallback);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int CreateIncrementalImageEx(IntPtr imageInterface, ushort baseDeviceType, string baseFilename, string basePassword, ushort compression, ushort encryption, ushort newDeviceType, string newFilename, IntPtr imageParameter, string newPassword, string comment, long imageSizeInMByte, int parameterFlags, string? jobId, string? xmlInformationFile, StringBuilder newImageName, uint newImageNameCapacity, DiskImageEAL.TFPCommunicateStatus communicateStatus, DiskImageEAL.TFPCommunicateCallback communicateCallback);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int RestoreImage(IntPtr imageInterface, IntPtr targetSourceLinkageList, string filename, string password, DiskImageEAL.TFPCommunicateStatus communicateStatus, DiskImageEAL.TFPCommunicateCallback communicateCallback);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int RestoreImageEx(IntPtr imageInterface, ushort deviceType, string filename, IntPtr imageParameter, string password, DiskImageEAL.TFPCommunicateStatus communicateStatus, DiskImageEAL.TFPCommunicateCallback communicateCallback);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int ValidateImage(IntPtr imageInterface, ushort deviceType, string filename, string password, DiskImageEAL.TFPCommunicateStatus communicateStatus, DiskImageEAL.TFPCommunicateCallback communicateCallback);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int ValidateImageEx(IntPtr imageInterface, ushort deviceType, string imageName, string password, bool allSplits, IntPtr imageObjectIds, DiskImageEAL.TFPCommunicateStatus communicateStatus, DiskImageEAL.TFPCommunicateCallback communicateCallback);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int VerifyImage(IntPtr imageInterface, ushort deviceType, string imageName, string password, ushort parameter, bool allSplits, DiskImageEAL.TFPCommunicateStatus communicateStatus, DiskImageEAL.TFPCommunicateCallback communicateCallback);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int CloneDevice(IntPtr imageInterface, ushort baseImageType, IntPtr targetSourceLinkageList, DiskImageEAL.TFPCommunicateStatus communicateStatus, DiskImageEAL.TFPCommunicateCallback communicateCallback);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int CloneDeviceEx(IntPtr imageInterface, ushort imageType, IntPtr imageParameter, int parameterFlags, DiskImageEAL.TFPCommunicateStatus communicateStatus, DiskImageEAL.TFPCommunicateCallback communicateCallback);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int ConvertImage(IntPtr imageInterface, ushort compression, ushort encryption, ushort deviceType, string newImageName, IntPtr imageParameter, string? password, string? comments, long imageSizeInMByte, int parameterFlags, string? xmlInformationFile, DiskImageEAL.TFPCommunicateStatus communicateStatus, DiskImageEAL.TFPCommunicateCallback communicateCallback);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int ConvertToVHDX(IntPtr imageInterface, string sourceFilename, string sourcePassword, string targetFilename, string targetPassword, DiskImageEAL.TFPCommunicateStatus communicateStatus, DiskImageEAL.TFPCommunicateCallback communicateCallback);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern IntPtr MountImage(IntPtr imageInterface, string filename, string password, IntPtr drive, IntPtr volume, string driveLetter);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int MountISO(IntPtr imageInterface, ushort deviceType, string isoName, char driveLetter);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int DismountImage(IntPtr imageInterface, IntPtr mountedDrives);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern IntPtr FindDriveByNumber(IntPtr imageInterface, uint driveNumber);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern IntPtr FindDriveByString(IntPtr imageInterface, string identifier, ushort identifierType);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern IntPtr FindVolumeByLetter(IntPtr imageInterface, char driveLetter);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern IntPtr FindVolumeByString(IntPtr imageInterface, string identifier, ushort identifierType);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern IntPtr FindRegionByDriveAndOffset(IntPtr imageInterface, uint driveNumber, ulong regionStart);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern IntPtr FindRegionByString(IntPtr imageInterface, string identifier, ushort identifierType, ulong regionStart);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern IntPtr GetUnusedDriveLetters(IntPtr imageInterface);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int CreateImageReport(IntPtr imageInterface, string reportAndPath, string? description, string? jobName, string? jobId, string? jobStart, string? jobEnd);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int ClearImageReport(IntPtr imageInterface);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int ChangeImageReportCreation(IntPtr imageInterface, bool activate);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int ActivateImageStatusOutputFile(IntPtr imageInterface, string statusFileAndPath);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern void DeactivateImageStatusOutputFile(IntPtr imageInterface);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern void SetImageGlobalUserCredentials(IntPtr imageInterface, string userName, string password);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int RegisterImagePwd(IntPtr imageInterface, string password, string? publicKey);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int GetRegisteredImagePwd(IntPtr imageInterface, StringBuilder password, uint capacity);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int EncryptImagePwd(IntPtr imageInterface, StringBuilder password, uint capacity);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int DecryptImagePwd(IntPtr imageInterface, StringBuilder password, uint capacity);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern void HasImageFilePassword(IntPtr imageInterface, ushort deviceType, string imageName, ref bool hasPassword);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int CheckWithImageFilePassword(IntPtr imageInterface, ushort deviceType, string imageName, string password);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int ImageAccessCheck(IntPtr imageInterface, ushort deviceType, string deviceName, bool checkWriteAccess, bool checkDirectory);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int ImageSendMailCheck(IntPtr imageInterface, string? recipients, string message);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int SystemShutDown(IntPtr imageInterface);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int SystemRestart(IntPtr imageInterface);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int SystemLogOff(IntPtr imageInterface);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int FillUnusedDiskSectors(IntPtr imageInterface, IntPtr drive, IntPtr volume, IntPtr region, int valueToFill);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int FillDiskSectors(IntPtr imageInterface, IntPtr drive, IntPtr volume, IntPtr region, int valueToFill);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int RunChkdsk(IntPtr imageInterface, IntPtr volume, bool correctErrors, bool verbose, bool checkOnlyIfDirty, bool locateBadSectors);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int SubstituteVolume(IntPtr imageInterface, IntPtr volumeToBeReplaced, IntPtr destinationVolume, IntPtr systemVolume);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int ActivateSetup(IntPtr imageInterface, ushort setupType, bool unattended, string? operatingSystemPath);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int AssumeDevices(IntPtr imageInterface, string operatingSystemPath);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int ReplaceHAL(IntPtr imageInterface, string operatingSystemPath);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int GetCurrentSIDString(IntPtr imageInterface, string? operatingSystemPath, StringBuilder sid, uint capacity);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int ChangeSID(IntPtr imageInterface, string? operatingSystemPath);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int GetOSComputerName(IntPtr imageInterface, string? operatingSystemPath, StringBuilder computerName, uint capacity);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int ChangeOSComputerName(IntPtr imageInterface, string computerName, string? operatingSystemPath);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern bool DriverCanBeAdded(IntPtr imageInterface);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int AddDriver(IntPtr imageInterface, string driverOrPath, bool forceUnsigned, bool recurse, string imagePath);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern void SetIgnoredFile(IntPtr imageInterface, string filename);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern void ClearIgnoredFiles(IntPtr imageInterface);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern IntPtr GetIgnoredFiles(IntPtr imageInterface);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern void SetUncompressedFile(IntPtr imageInterface, string uncompressedFile);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern void ClearUncompressedFiles(IntPtr imageInterface);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern IntPtr GetUncompressedFiles(IntPtr imageInterface);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern bool RefreshImageComponents(IntPtr imageInterface);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int ImageEngineStub(IntPtr imageInterface, uint sleepInMilliseconds);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int GetImageUniversalName(IntPtr imageInterface, string fileName, StringBuilder universalName, uint capacity, ref uint uncCheckResult);
        #endregion

        #region Image information, contents and parameters
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern IntPtr GetImageInformation(IntPtr imageInterface, ushort deviceType, string filename);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern void GetImageCreationDate(IntPtr imageInformation, StringBuilder text);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern void GetImageCreationUser(IntPtr imageInformation, StringBuilder text);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern void GetImageCreationComputer(IntPtr imageInformation, StringBuilder text);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern void GetImageComments(IntPtr imageInformation, StringBuilder text);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern void GetImageID(IntPtr imageInformation, StringBuilder text);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern ulong GetImageDiskCount(IntPtr imageInformation);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern ushort GetImageEncryptionType(IntPtr imageInformation);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern ushort GetImageType(IntPtr imageInformation);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern bool IsIncrementalImage(IntPtr imageInformation);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern IntPtr GetParentImageList(IntPtr imageInformation);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern IntPtr GetParentImageListIDs(IntPtr imageInformation);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern IntPtr GetExcludedEntries(IntPtr imageInformation);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern IntPtr GetImageDriveList(IntPtr imageInformation);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern IntPtr GetImageVolumeList(IntPtr imageInformation);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern IntPtr GetImageDriveVolumeList(IntPtr imageDrive);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern IntPtr GetImageDriveRegionList(IntPtr imageDrive);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern bool CompareImageDriveWithDrive(IntPtr imageDrive, IntPtr drive);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern bool IsCompleteImageRegion(IntPtr imageRegion);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern bool IsCompleteImageVolume(IntPtr imageVolume);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern ulong GetImageVolumeOffset(IntPtr imageVolume);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern char GetImageVolumeDriveLetter(IntPtr imageVolume);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern IntPtr GetImageVolumeFileSystem(IntPtr imageInterface, string filename, int volumeId, string password, DiskImageEAL.TFPCommunicateStatus communicateStatus, DiskImageEAL.TFPCommunicateCallback communicateCallback);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern uint ExtractFileFromImage(IntPtr fileSystem, long objectId, string destination);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern IntPtr CreateImageParameterObject(IntPtr imageInterface, ushort imageType);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern IntPtr CreateImageParameterObjectForImage(IntPtr imageInterface, ushort deviceType, string imageName);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int DestroyImageParameterObject(IntPtr imageInterface, IntPtr imageParameter);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern ushort GetImageParameterIdentifier(IntPtr imageParameter);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int SetImageParameterFlags(IntPtr imageParameter, uint flags);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int ClearImageParameterFlags(IntPtr imageParameter);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern uint GetImageParameterFlags(IntPtr imageParameter);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern bool SetImageParameterObjects(IntPtr imageParameter, IntPtr drives, IntPtr volumes, IntPtr regions);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern bool SetImageParameterTargetSourceLinkage(IntPtr imageParameter, IntPtr targetSourceLinkageList);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern bool SetImageParameterTargetFormat(IntPtr imageParameter, uint targetFormat);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern uint GetImageParameterTargetFormat(IntPtr imageParameter);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern bool SetImageParameterTargetType(IntPtr imageParameter, uint targetType);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern bool SetImageParameterConvertInformation(IntPtr imageParameter, ushort sourceDeviceType, string sourceImageName, string? sourcePassword);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern bool SetImageParameterDriveToMount(IntPtr imageParameter, IntPtr imageDrive);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern bool SetImageParameterVolumeToMount(IntPtr imageParameter, IntPtr imageVolume, char driveLetter);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern bool SetImageParameterDriveLetter(IntPtr imageParameter, IntPtr imageVolume, char driveLetter);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern bool ClearImageParameterLists(IntPtr imageParameter, ushort lists);
        #endregion

        #region Backup engine
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int CreateBackup(IntPtr backupInterface, IntPtr backupSet, string filename, ushort backupType, ushort compression, ushort encryption, string password, string comment, ushort forceDismount, DiskImageEAL.TFPCommunicateStatus communicateStatus, DiskImageEAL.TFPCommunicateCallback communicateCallback);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int CreateBackupEx(IntPtr backupInterface, IntPtr backupSet, ushort backupType, ushort compression, ushort encryption, ushort checksum, ushort deviceType, string filename, string password, string comment, long backupSizeInMByte, int parameterFlags, string? jobId, DiskImageEAL.TFPCommunicateStatus communicateStatus, DiskImageEAL.TFPCommunicateCallback communicateCallback);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int CreateIncrementalBackup(IntPtr backupInterface, string baseFilename, string newFilename, ushort compression, ushort encryption, string password, string comment, ushort forceDismount, DiskImageEAL.TFPCommunicateStatus communicateStatus, DiskImageEAL.TFPCommunicateCallback communicateCallback);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int CreateIncrementalBackupEx(IntPtr backupInterface, ushort baseDeviceType, string baseFilename, string basePassword, ushort compression, ushort encryption, ushort checksum, ushort newDeviceType, string newFilename, string newPassword, string comment, long backupSizeInMByte, int parameterFlags, string? jobId, DiskImageEAL.TFPCommunicateStatus communicateStatus, DiskImageEAL.TFPCommunicateCallback communicateCallback);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int RestoreBackup(IntPtr backupInterface, string filename, string targetPath, string password, DiskImageEAL.TFPCommunicateStatus communicateStatus, DiskImageEAL.TFPCommunicateCallback communicateCallback);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int RestoreBackupEx(IntPtr backupInterface, ushort deviceType, string filename, string password, string? targetPath, int parameterFlags, DiskImageEAL.TFPCommunicateStatus communicateStatus, DiskImageEAL.TFPCommunicateCallback communicateCallback);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int ValidateBackup(IntPtr backupInterface, string filename, string password, DiskImageEAL.TFPCommunicateStatus communicateStatus, DiskImageEAL.TFPCommunicateCallback communicateCallback);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int ValidateBackupEx(IntPtr backupInterface, ushort deviceType, string filename, string password, bool allSplits, DiskImageEAL.TFPCommunicateStatus communicateStatus, DiskImageEAL.TFPCommunicateCallback communicateCallback);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int CreateBackupReport(IntPtr backupInterface, string reportAndPath, string? description, string? jobName, string? jobId, string? jobStart, string? jobEnd);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int ClearBackupReport(IntPtr backupInterface);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int ChangeBackupReportCreation(IntPtr backupInterface, bool activate);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int ActivateBackupStatusOutputFile(IntPtr backupInterface, string statusFileAndPath);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern void DeactivateBackupStatusOutputFile(IntPtr backupInterface);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern void SetBackupGlobalUserCredentials(IntPtr backupInterface, string userName, string password);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int RegisterBackupPwd(IntPtr backupInterface, string password, string? publicKey);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int GetRegisteredBackupPwd(IntPtr backupInterface, StringBuilder password, uint capacity);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int EncryptBackupPwd(IntPtr backupInterface, StringBuilder password, uint capacity);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int DecryptBackupPwd(IntPtr backupInterface, StringBuilder password, uint capacity);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern void HasBackupFilePassword(IntPtr backupInterface, ushort deviceType, string backupName, ref bool hasPassword);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int CheckWithBackupFilePassword(IntPtr backupInterface, ushort deviceType, string backupName, string password);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int BackupAccessCheck(IntPtr backupInterface, ushort deviceType, string deviceName, bool checkWriteAccess, bool checkDirectory);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int BackupSendMailCheck(IntPtr backupInterface, string recipients, string message);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int BackupSystemShutDown(IntPtr backupInterface);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int BackupSystemRestart(IntPtr backupInterface);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int BackupSystemLogOff(IntPtr backupInterface);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern IntPtr FindBackupVolumeByLetter(IntPtr backupInterface, char driveLetter);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern IntPtr FindBackupVolumeByString(IntPtr backupInterface, string identifier, ushort identifierType);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern IntPtr FindBackupDriveByNumber(IntPtr backupInterface, uint driveNumber);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern IntPtr FindBackupDriveByString(IntPtr backupInterface, string identifier, ushort identifierType);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern IntPtr FindBackupRegionByDriveAndOffset(IntPtr backupInterface, uint driveNumber, ulong regionStart);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern IntPtr FindBackupRegionByString(IntPtr backupInterface, string identifier, ushort identifierType, ulong regionStart);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern bool RefreshBackupComponents(IntPtr backupInterface);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int BackupEngineStub(IntPtr backupInterface, uint sleepInMilliseconds);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int InitializeBackupSubInterfaces(IntPtr backupInterface, ushort subInterfaces);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int DeInitializeBackupSubInterfaces(IntPtr backupInterface, ushort subInterfaces);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern int GetBackupUniversalName(IntPtr backupInterface, string fileName, StringBuilder universalName, uint capacity, ref uint uncCheckResult);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern IntPtr GetBackupFactoryElements(IntPtr backupInterface);
        #endregion

        #region Backup information, contents and sets
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern IntPtr GetBackupInformation(IntPtr backupInterface, string filename);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern void GetBackupCreationDate(IntPtr backupInformation, StringBuilder text);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern void GetBackupCreationUser(IntPtr backupInformation, StringBuilder text);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern void GetBackupCreationComputer(IntPtr backupInformation, StringBuilder text);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern void GetBackupComments(IntPtr backupInformation, StringBuilder text);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern ulong GetBackupDiskCount(IntPtr backupInformation);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern ushort GetBackupEncryptionType(IntPtr backupInformation);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern bool IsIncrementalBackup(IntPtr backupInformation);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern IntPtr GetParentBackupList(IntPtr backupInformation);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern IntPtr GetBackupDriveList(IntPtr backupInformation);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern IntPtr GetBackupVolumeList(IntPtr backupInformation);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern IntPtr GetBackupDriveVolumeList(IntPtr backupDrive);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern bool CompareBackupDriveWithDrive(IntPtr backupDrive, IntPtr drive);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern IntPtr GetBackupSetFromInformation(IntPtr backupInformation);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern IntPtr GetBackupContentFileTree(IntPtr backupInterface, string filename, string password);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern IntPtr GetBackupContents(IntPtr fileSystem);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        public static extern IntPtr GetBackupFileTreeRootEntry(IntPtr fileSystem);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern ulong GetFileAndFolderCount(IntPtr fileSystem);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern uint ExtractFileFromBackup(IntPtr fileSystem, long objectId, string destination, DiskImageEAL.TFPCommunicateStatus communicateStatus, DiskImageEAL.TFPCommunicateCallback communicateCallback);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern IntPtr CreateBackupSet(string name);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern void AddCriteriaToBackupSet(IntPtr backupSet, IntPtr criteriaList);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern void SetBackupSetIncludedObjects(IntPtr backupSet, IntPtr includedObjects);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern void SetBackupSetExcludedObjects(IntPtr backupSet, IntPtr excludedObjects);
        [DllImport(EngineDll, CharSet = CharSet.Unicode)]
        internal static extern bool IsValidBackupCriteria(IntPtr storageInterface, string sourceFileOrFolder);
        #endregion

        #region Win32 network connections (mpr.dll)
        internal enum NETRESOURCEType : uint
        {
            RESOURCETYPE_ANY = 0,
            RESOURCETYPE_DISK = 1,
            RESOURCETYPE_PRINT = 2
        }

        [Flags]
        internal enum CONNECT : uint
        {
            CONNECT_UPDATE_PROFILE = 0x1,
            CONNECT_TEMPORARY = 0x4,
            CONNECT_INTERACTIVE = 0x8
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal class NETRESOURCE
        {
            public uint dwScope;
            public NETRESOURCEType dwType;
            public uint dwDisplayType;
            public uint dwUsage;
            public string? lpLocalName;
            public string? lpRemoteName;
            public string? lpComment;
            public string? lpProvider;
        }

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        internal static extern uint WNetAddConnection2(NETRESOURCE netResource, string? password, string? username, CONNECT flags);
        #endregion
    }
}
