using System.Runtime.InteropServices;

namespace MelsaRa.Shared.WinRE.Dism.Native;

/// <summary>The functions and structures of dismapi.dll that the wrapper calls.</summary>
/// <remarks>Strings are read from the native pointers; every returned structure is freed with DismDelete.</remarks>
internal static class DismNative
{
    private const string Library = "dismapi.dll";

    /// <summary>The image path that opens a session on the running Windows.</summary>
    internal const string OnlineImage = "DISM_{53BFAE52-B167-4E2F-A258-0A37B57FF845}";

    internal const int S_OK = 0;

    /// <summary>The change succeeded; the session must be closed and opened again before further use.</summary>
    internal const int DISMAPI_S_RELOAD_IMAGE_SESSION_REQUIRED = 0x00000001;

    /// <summary>ERROR_SUCCESS_REBOOT_REQUIRED as DISM returns it.</summary>
    internal const int ERROR_SUCCESS_REBOOT_REQUIRED = 3010;

    /// <summary>CBS_E_NOT_APPLICABLE.</summary>
    internal const int CBS_E_NOT_APPLICABLE = unchecked((int)0x800F081E);

    /// <summary>DISMAPI_E_DISMAPI_NOT_INITIALIZED.</summary>
    internal const int DISMAPI_E_DISMAPI_NOT_INITIALIZED = unchecked((int)0xC0040001);

    /// <summary>E_FAIL, reported when dismapi.dll cannot be loaded.</summary>
    internal const int E_FAIL = unchecked((int)0x80004005);

    /// <summary>
    /// Read-write and commit are the absence of the read-only and discard bits, so each pair is one
    /// value or the other, never combined.
    /// </summary>
    internal const uint DISM_MOUNT_READWRITE = 0x00000000;
    internal const uint DISM_MOUNT_READONLY = 0x00000001;
    internal const uint DISM_COMMIT_IMAGE = 0x00000000;
    internal const uint DISM_DISCARD_IMAGE = 0x00000001;
    /// <summary>
    /// This is a separate bit from DISM_DISCARD_IMAGE, for the flags of DismCommitImage.
    /// </summary>
    internal const uint DISM_COMMIT_APPEND = 0x00020000;

    /// <summary>
    /// Tells DismGetPackageInfo(Ex) and DismRemovePackage whether the identifier string is a
    /// package name or a package file path; the values must match the native enum.
    /// </summary>
    internal enum DismPackageIdentifier
    {
        None = 0,
        Name = 1,
        Path = 2,
    }

    /// <summary>
    /// Selects whether DismMountImage uses imageIndex or imageName.
    /// </summary>
    internal enum DismImageIdentifier
    {
        Index = 0,
        Name = 1,
    }

    /// <summary>
    /// This must match the native progress callback: current and total counts, plus the userData
    /// passed to the operation.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate void ProgressCallback(uint current, uint total, IntPtr userData);

    /// <summary>
    /// Every other call fails with DISMAPI_E_DISMAPI_NOT_INITIALIZED until this succeeds.
    /// </summary>
    [DllImport(Library, CharSet = CharSet.Unicode, ExactSpelling = true)]
    internal static extern int DismInitialize(DismLogLevel logLevel, string? logFilePath, string? scratchDirectory);

    [DllImport(Library, ExactSpelling = true)]
    internal static extern int DismShutdown();

    /// <summary>
    /// Pass OnlineImage as imagePath for the running Windows. The session handle is closed with
    /// DismCloseSession.
    /// </summary>
    [DllImport(Library, CharSet = CharSet.Unicode, ExactSpelling = true)]
    internal static extern int DismOpenSession(string imagePath, string? windowsDirectory, string? systemDrive, out uint session);

    [DllImport(Library, ExactSpelling = true)]
    internal static extern int DismCloseSession(uint session);

    [DllImport(Library, ExactSpelling = true)]
    internal static extern int DismGetLastErrorMessage(out IntPtr errorMessage);

    /// <summary>
    /// Takes the pointer DISM returned, once. For an array that is the pointer to the first
    /// element, which frees the whole array.
    /// </summary>
    [DllImport(Library, ExactSpelling = true)]
    internal static extern int DismDelete(IntPtr dismStructure);

    [DllImport(Library, CharSet = CharSet.Unicode, ExactSpelling = true)]
    internal static extern int DismMountImage(string imageFilePath, string mountPath, uint imageIndex, string? imageName,
        DismImageIdentifier imageIdentifier, uint flags, IntPtr cancelEvent, ProgressCallback? progress, IntPtr userData);

    [DllImport(Library, CharSet = CharSet.Unicode, ExactSpelling = true)]
    internal static extern int DismUnmountImage(string mountPath, uint flags, IntPtr cancelEvent, ProgressCallback? progress, IntPtr userData);

    [DllImport(Library, CharSet = CharSet.Unicode, ExactSpelling = true)]
    internal static extern int DismRemountImage(string mountPath);

    [DllImport(Library, ExactSpelling = true)]
    internal static extern int DismCommitImage(uint session, uint flags, IntPtr cancelEvent, ProgressCallback? progress, IntPtr userData);

    [DllImport(Library, CharSet = CharSet.Unicode, ExactSpelling = true)]
    internal static extern int DismGetImageInfo(string imageFilePath, out IntPtr imageInfo, out uint count);

    [DllImport(Library, ExactSpelling = true)]
    internal static extern int DismGetMountedImageInfo(out IntPtr mountedImageInfo, out uint count);

    [DllImport(Library, ExactSpelling = true)]
    internal static extern int DismCleanupMountpoints();

    /// <summary>
    /// These are marshaled as 4-byte Win32 BOOLs, matching the native parameters.
    /// </summary>
    [DllImport(Library, CharSet = CharSet.Unicode, ExactSpelling = true)]
    internal static extern int DismAddPackage(uint session, string packagePath, [MarshalAs(UnmanagedType.Bool)] bool ignoreCheck,
        [MarshalAs(UnmanagedType.Bool)] bool preventPending, IntPtr cancelEvent, ProgressCallback? progress, IntPtr userData);

    [DllImport(Library, CharSet = CharSet.Unicode, ExactSpelling = true)]
    internal static extern int DismRemovePackage(uint session, string identifier, DismPackageIdentifier packageIdentifier,
        IntPtr cancelEvent, ProgressCallback? progress, IntPtr userData);

    [DllImport(Library, ExactSpelling = true)]
    internal static extern int DismGetPackages(uint session, out IntPtr packages, out uint count);

    [DllImport(Library, CharSet = CharSet.Unicode, ExactSpelling = true)]
    internal static extern int DismGetPackageInfo(uint session, string identifier, DismPackageIdentifier packageIdentifier, out IntPtr packageInfo);

    [DllImport(Library, CharSet = CharSet.Unicode, ExactSpelling = true)]
    internal static extern int DismGetPackageInfoEx(uint session, string identifier, DismPackageIdentifier packageIdentifier, out IntPtr packageInfoEx);

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    internal struct SystemTime
    {
        internal ushort Year;
        internal ushort Month;
        internal ushort DayOfWeek;
        internal ushort Day;
        internal ushort Hour;
        internal ushort Minute;
        internal ushort Second;
        internal ushort Milliseconds;

        /// <summary>The time as UTC; <c>default</c> for an unset or invalid value.</summary>
        internal readonly DateTime ToDateTime()
        {
            // DayOfWeek is ignored. Other impossible fields, such as day 31 of April or hour 24,
            // are left to the catch below.
            if (Year == 0 || Month is 0 or > 12 || Day == 0)
            {
                return default;
            }

            try
            {
                return new DateTime(Year, Month, Day, Hour, Minute, Second, Milliseconds, DateTimeKind.Utc);
            }
            catch (ArgumentOutOfRangeException)
            {
                return default;
            }
        }
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    internal struct DismPackageNative
    {
        internal IntPtr PackageName;
        internal DismPackageFeatureState PackageState;
        internal DismReleaseType ReleaseType;
        internal SystemTime InstallTime;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    internal struct DismCustomPropertyNative
    {
        internal IntPtr Name;
        internal IntPtr Value;
        internal IntPtr Path;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    internal struct DismFeatureNative
    {
        internal IntPtr FeatureName;
        internal DismPackageFeatureState State;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    internal struct DismPackageInfoNative
    {
        internal IntPtr PackageName;
        internal DismPackageFeatureState PackageState;
        internal DismReleaseType ReleaseType;
        internal SystemTime InstallTime;
        /// <summary>
        /// This is a native BOOL: any nonzero value means applicable.
        /// </summary>
        internal int Applicable;
        internal IntPtr Copyright;
        internal IntPtr Company;
        internal SystemTime CreationTime;
        internal IntPtr DisplayName;
        internal IntPtr Description;
        internal IntPtr InstallClient;
        internal IntPtr InstallPackageName;
        internal SystemTime LastUpdateTime;
        internal IntPtr ProductName;
        internal IntPtr ProductVersion;
        internal DismRestartType RestartRequired;
        internal int FullyOffline;
        internal IntPtr SupportInformation;
        /// <summary>
        /// Points to CustomPropertyCount DismCustomPropertyNative entries; Feature likewise points
        /// to FeatureCount DismFeatureNative entries.
        /// </summary>
        internal IntPtr CustomProperty;
        internal uint CustomPropertyCount;
        internal IntPtr Feature;
        internal uint FeatureCount;
    }

    /// <summary>DismPackageInfoEx: the fields of DismPackageInfo followed by the capability id.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    internal struct DismPackageInfoExNative
    {
        /// <summary>
        /// Embedding the whole base structure keeps its field offsets. Under Pack = 4, CapabilityId
        /// follows FeatureCount with no padding up to 8 bytes.
        /// </summary>
        internal DismPackageInfoNative Info;
        internal IntPtr CapabilityId;
    }

    /// <summary>
    /// With Pack = 4 no field is padded past a 4-byte boundary. On x64 this puts ProductName at
    /// offset 36, right after Architecture (ImageSize 24, Architecture 32), where natural alignment
    /// would give 40. Changing the packing shifts every later field.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    internal struct DismImageInfoNative
    {
        internal int ImageType;
        internal uint ImageIndex;
        internal IntPtr ImageName;
        internal IntPtr ImageDescription;
        internal ulong ImageSize;
        internal uint Architecture;
        internal IntPtr ProductName;
        internal IntPtr EditionId;
        internal IntPtr InstallationType;
        internal IntPtr Hal;
        internal IntPtr ProductType;
        internal IntPtr ProductSuite;
        internal uint MajorVersion;
        internal uint MinorVersion;
        internal uint Build;
        internal uint SpBuild;
        internal uint SpLevel;
        internal int Bootable;
        internal IntPtr SystemRoot;
        internal IntPtr Language;
        internal uint LanguageCount;
        internal uint DefaultLanguageIndex;
        internal IntPtr CustomizedInfo;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    internal struct DismMountedImageInfoNative
    {
        internal IntPtr MountPath;
        internal IntPtr ImageFilePath;
        internal uint ImageIndex;
        internal DismMountMode MountMode;
        internal DismMountStatus MountStatus;
    }

    /// <summary>Reads <paramref name="count"/> consecutive structures starting at <paramref name="first"/>.</summary>
    internal static T[] ReadArray<T>(IntPtr first, uint count) where T : struct
    {
        // A count of 0 gives an empty array and never reads first, so a null pointer with a zero
        // count is accepted.
        var items = new T[count];
        // This is the marshaled size, which follows the Pack = 4 layout, so the stride matches the
        // native array rather than the managed struct.
        var size = Marshal.SizeOf<T>();
        for (var index = 0; index < items.Length; index++)
        {
            // The structures are copies; strings inside them still point into DISM memory and must
            // be read before DismDelete frees the block.
            items[index] = Marshal.PtrToStructure<T>(first + (index * size));
        }

        return items;
    }

    /// <summary>A native string, or null for a null pointer.</summary>
    internal static string? ReadString(IntPtr value) => value == IntPtr.Zero ? null : Marshal.PtrToStringUni(value);
}
