using System.Runtime.InteropServices;

namespace MelsaRa.DiskImage.EAL.Lib
{
    public partial class DiskImageEAL
    {
        // The is the flags that are returned by the drive list of the image.
        [Flags]
        public enum StorageDevice : ushort
        {
            /// <summary>
            /// Zero selects the default set, so test it with equality; a bitwise check against zero
            /// is always false.
            /// </summary>
            DefaultDevices = 0,
            AllDevices = 1,
            DiskDevice = 2,
            CDROMDevice = 4,
            FloppyDevice = 8,
        }

        // The string list for each drive contains these information elements:
        // Drive index can be used to access the particular element of the list.
        public enum StringIdentifier : ushort
        {
            UnknownStringIdentifier = 0,
            DeviceNameIdentifier = 1,
            VolumeLabelIdentifier = 2,
            UniqueNameIdentifier = 3,
            ModelNameIdentifier = 4,
            SerialNumberIdentifier = 5,
        }

        // There are several modules in the library that can connected to this interface.
        // Some of them can be initialized separately when this is needed. This is needed
        // on some occasion in a server environment. There is no standardized way of initializing
        // the libray.
        [Flags]
        public enum SubInterfaces : ushort
        {
            /// <summary>
            /// Zero means nothing is skipped; each set bit leaves one module uninitialized.
            /// </summary>
            InitializeAllSubInterfaces = 0,
            DontInitializeStorageInterface = 1,
            DontInitializeSystemPropertiesInterface = 2,
        }

        // These flags can be used to control the behavior of the application either by passing
        // special values to the backup or apply process or by installing special hooks. This hooks
        // increase the performance of the operation dramatically or the function is required
        // to get access to this infos.
        [Flags]
        public enum ProcessingParameterFlag : uint
        {
            NoProcessingParameterFlag = 0,

            // This flag will base the disk stuff on the objects inside the drive
            WriteHarddiskDrive = 1,

            // This will fill empty blocks with null
            FillEmptyBlocksNull = 2,

            // This requires layout information about the drives
            ConsiderLayoutInformation = 4,

            // Uses a filesystem interpretation of the process
            UseFilesystemInterpretation = 8,
            /// <summary>
            /// RecoverUsingFilesystem and HashUnchangedData share bit 16, so a flag test cannot
            /// tell them apart; the meaning depends on the operation receiving the flags.
            /// </summary>
            RecoverUsingFilesystem = 16,
            HashUnchangedData = 16,

            // Restore the volume as it is
            CreateVolumeLikeSource = 32,
            /// <summary>
            /// Shares bit 32 with CreateVolumeLikeSource, so both names read as set when either is
            /// passed.
            /// </summary>
            DontHashUnchangedData = 32,


            // this is for internal use
            IgnoreReadErrors = 64,
            SetBootPartitionBootable = 128,

            //This means that too small partitions can be copied, but not automatically
            // they are only copied when they are specially named
            ClearTargetDrive = 256,
            AppendSourceObjects = 512,
            CHSAlignmentPreferred = 1024,
            IgnoreInvalidFreeSizeAppointment = 2048,
            OverwriteTargetData = 4096,
            IgnoreSnapshotCacheOverflow = 8192,
            IgnoreDataModification = 16384,
            /// <summary>
            /// Shares bit 16384 with IgnoreDataModification.
            /// </summary>
            ConvertMultipleDiskVolumeAutomatically = 16384,
            OverwriteImageAutomatically = 32768,
            /// <summary>
            /// Shares bit 32768 with OverwriteImageAutomatically.
            /// </summary>
            DisableMergeMBR = 32768,
            DisableAdjustBootBlockEntries = 65536,
            DisableMountedDevicesAssignment = 131072,
            DisableBCDChanges = 262144,
            DisableEnableBigLBA = 524288,
            DisableDriveletterAssignment = 1048576,
            AutomaticallyAdjustLastPartition = 2097152,
        }

        public enum ProcessControlFlags
        {
            NonProcessControlFlag = 0,  // No control flag set
            DisableDisplayRequirement = 1, // Disable that the display must be switched on.
        }

        // Communicate the requested setup mode to the timewalk engine
        public enum SetupType : ushort
        {
            NoSpecificSetup = 0,
            MiniSetup = 1,
        }

        [Flags]
        public enum ImageParameterList : ushort
        {
            Drives = 0x01,
            Volumes = 0x02,
            Regions = 0x04,
            TargetSourceLinkage = 0x08,
            ConvertInformation = 0x10,
            MountInformation = 0x20,
            /// <summary>
            /// All is the OR of the six flags above, 0x01 through 0x20, which gives 0x3F.
            /// </summary>
            All = 0x3F,
        }

        public enum NtStatusErrors
        {
            /// <summary>
            /// Negative so it stays outside the zero-based range of real codes.
            /// </summary>
            INVALID_ERROR_CODE = -1,
            ERROR_NEED_CREDENTIALS = 0,
            ERROR_ACCESS_DENIED = 1,
            ERROR_LOGON_FAILURE = 2,
            ERROR_ACCOUNT_RESTRICTION = 3,
            ERROR_INVALID_LOGON_HOURS = 4,
            ERROR_PASSWORD_EXPIRED = 5,
            ERROR_INVALID_KEYWORD_PARAMETER = 6,
            ERROR_ACCOUNT_DISABLED = 7,
            ERROR_ACCOUNT_LOCKED_OUT = 8,
            ERROR_OBJECT_NAME = 9,
            ERROR_OBJECT_PATH = 10,
            ERROR_OBJECT_COLLISION = 11,
            ERROR_DISK_FULL = 12,
            ERROR_SERVICE_BUSY = 13,
            ERROR_MAIL_NOT_EXPECTED_ANSWER = 14,
        }

        public enum ImageFormat
        {
            /// <summary>
            /// Members take implicit values starting at zero, so inserting a member renumbers every
            /// one after it.
            /// </summary>
            UndefinedImage,
            OODiskImage,
            VHDImage,
            VHDXImage,
        }

        public enum ImageTypes
        {
            NoImage = 0,
            UsedSectors = 1,
            Forensic = 2,
            DirectForensic = 3,
        }


        // This block contains the way that the EAL lib can be controlled. In particular
        // processing functions that are run in other contexts should be controlled

        // Define the Engine Parameter Flags
        [Flags]
        public enum ImageEngineParameter
        {
            NoParameterFlag = 0,
            /// <summary>
            /// Values start at 8; bits 1, 2 and 4 are not assigned here.
            /// </summary>
            PostProcessValidateImage = 8,
            PostProcessChkdsk = 16,
            PostProcessConvertToVHD = 32,
            ChangeInitialCondition = 64,
            PostProcessConvertToVHDX = 128,
        }

        // The Imaging engine communicates with the OSF through this command.
        // Handling of these commands is platform dependent
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        internal delegate int TFPSystemCallback(IntPtr info);

        public delegate bool _OnSystemCallback(SystemCallbackInfo info);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int TFPCommunicateCallback(IntPtr param);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int TFPCommunicateStatus(IntPtr param);
        // Settings
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct SMARTIDENTIFY
        {
            public ushort GenConfig;
            public ushort NumCyls;
            public ushort Reserved1;
            public ushort NumHeads;
            public ushort BytesPerTrack;
            public ushort BytesPerSector;
            public ushort SectorsPerTrack;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
            public ushort[] VendorUnique;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
            public byte[] SerialNumber;
            public ushort BufferType;
            public ushort BufferSize;
            public ushort ECCSize;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public byte[] FirmwareRev;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 40)]
            public byte[] ModelNumber;
            public ushort MoreVendorUnique;
            public ushort DoubleWordIO;
            public ushort Capabilities;
            public ushort Reserved2;
            public ushort PIOTiming;
            public ushort DMATiming;
            public ushort BS;
            //IDENTIFY_DATA2
            public ushort NumCurrentCyls;
            public ushort NumCurrentHeads;
            public ushort NumCurrentSectorsPerTrack;
            public uint CurrentSectorCapacity;
            public ushort MultSectorStuff;
            public uint TotalAddressableSectors;
            public ushort SingleWordDMA;
            public ushort MultiWordDMA;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
            public byte[] Reserved3;
        }
        [StructLayout(LayoutKind.Sequential)]
        internal struct SYSTEM_CALLBACK_INFO
        {
            public uint Command;
            public uint SubAction;
            public uint Percent;
            [MarshalAs(UnmanagedType.Bool)]
            public bool HasPercent;
            public IntPtr Output;
            public uint OutputLines;
        }

        // The kind of command that is currently running
        public enum SystemCallbackCommand : uint
        {
            /// <summary>
            /// Values are implicit and sequential; the placeholder members keep later commands on
            /// their numeric codes, so none may be removed.
            /// </summary>
            Progress,                       // 0x0 Show progress in percent
            DoneWithStructure,              // 0x1 The structure was read or written, show time and size
            Unknown2,                       // Unknown
            Unknown3,                       // Unknown
            Unknown4,                       // Unknown
            Unknown5,                       // Unknown
            InsufficientRights,             // 0x6 Insufficient rights
            FsNotSupported,                 // 0x7 No valid and support file system detecetd
            VolumeInUse,                    // 0x8 A volume is in use
            Unknown9,                       // Unknown
            UnknownA,                       // Unknown
            Done,                           // Done
            UnknownC,                       // Unknown
            UnknownD,                       // Unknown
            Output,                         // General text that should be printed to the systems console
            StructureProgress,              // Show the progress of reading or writing one structure in the image file.
            ClusterSizeTooSmall,          // 0x10 This cluster size is too small.
        }
        // The new callback interface. The OS needs to provide its own callback interface
        // but with this information. later on we idealy have an callback into the Timewalk.Dll
        // than we do not have to take care.
        public delegate DiskImageEALStatus.ResultEnum _OnImageCallback(string bufferToShow, ref string bufferToFill);
        public delegate DiskImageEALStatus.ResultEnum _OnBackupCallback(string bufferToShow, ref string bufferToFill);
        public delegate DiskImageEALStatus.ResultEnum _OnCallback(DiskImageEALStatus diskImageEALStatus);
    }
}
