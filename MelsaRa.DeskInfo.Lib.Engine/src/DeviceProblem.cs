/*
 * Names device problem conditions by explicit numbers from 1 to 57, so a numeric problem code can
 * be cast directly to a member and compared by name. The numbers must stay as written. A value
 * with no member, such as 0 or anything above 57, still casts without error, but it yields an
 * unnamed value that Enum.IsDefined rejects.
 */
namespace MelsaRa.DeskInfo.Lib.Engine
{
    public enum DeviceProblem
    {
        NotConfigured = 1,
        DriverCannotLoad = 2,
        DriverCorruptedOrLowMemory = 3,
        RegistryCorrupted = 4,
        ResourceTypeNotManaged = 5,
        BootConfigurationConflict = 6,
        CannotFilter = 7,
        DriverLoaderMissing = 8,
        FirmwareResourcesInvalid = 9,
        CannotStart = 10,
        DeviceFailed = 11,
        NotEnoughFreeResources = 12,
        CannotVerifyResources = 13,
        RestartRequired = 14,
        ReenumerationProblem = 15,
        ResourcesNotIdentified = 16,
        UnknownResourceType = 17,
        ReinstallDrivers = 18,
        RegistryConfigurationCorrupted = 19,
        VxdLoaderFailure = 20,
        BeingRemoved = 21,
        Disabled = 22,
        SystemFailure = 23,
        NotPresent = 24,
        StillBeingSetUp = 25,
        /// <summary>
        /// This stays a separate member from StillBeingSetUp because the two carry different codes,
        /// 25 and 26.
        /// </summary>
        StillBeingSetUp2 = 26,
        NoValidLogConfiguration = 27,
        DriversNotInstalled = 28,
        DisabledByFirmware = 29,
        IrqConflict = 30,
        NotWorkingProperly = 31,
        ServiceDisabled = 32,
        CannotDetermineResources = 33,
        CannotDetermineSettings = 34,
        MissingFirmwareInformation = 35,
        PciIrqConflict = 36,
        DriverInitFailed = 37,
        DriverAlreadyLoaded = 38,
        DriverMissingOrCorrupt = 39,
        RegistryEntryInvalid = 40,
        DriverLoadedButDeviceNotFound = 41,
        DuplicateDevice = 42,
        StoppedAfterReportingProblems = 43,
        StoppedByApplicationOrService = 44,
        NotConnected = 45,
        ShuttingDown = 46,
        PreparedForSafeRemoval = 47,
        DriverBlocked = 48,
        RegistryTooLarge = 49,
        PropertiesNotApplied = 50,
        WaitingForAnotherDevice = 51,
        UnsignedDriver = 52,
        ReservedForKernelDebugger = 53,
        FailedReset = 54,
        /// <summary>
        /// Numbering jumps from 54 to 56, so 55 has no member and casts to an unnamed value.
        /// </summary>
        DeviceSecurityPolicyBlocked = 56,
        DeviceOrDriverNotPlugAndPlay = 57,
    }
}
