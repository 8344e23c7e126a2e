/*
 * Wraps three native engine interfaces (storage, image and backup) behind managed methods that
 * take enums, SecureStrings and builder objects and pass them on as ushorts, plain strings and
 * combined int flags. The constructor writes logging and process-control settings under
 * HKEY_LOCAL_MACHINE before registering the engines, obtains the interface handles that every
 * later call uses, links them through the communication object, and only then removes the logging
 * advertisement again. Long-running operations report status 99001 before the native call and
 * 99002 in a finally block, swallow exceptions and return -1 in that case. Image operations also
 * rescan disks afterwards. Short query and setting methods call the native function directly and
 * let exceptions reach the caller.
 */
using System;
using System.Security;
using System.Text;
using static MelsaRa.DiskImage.EAL.Lib.NativeMethods;
using static MelsaRa.DiskImage.EAL.Lib.Support.SecureStringEx;
using Microsoft.Win32;
using System.Collections.Generic;
using MelsaRa.DiskImage.EAL.Lib.Support;
using System.Linq;

namespace MelsaRa.DiskImage.EAL.Lib;

public partial class DiskImageEAL
{
    /// <summary>
    /// The constructor sets this true as its final statement, after every registration and
    /// initialization step has returned.
    /// </summary>
    public bool IsInitialized{get; private set;}

    /// <summary>
    /// Filled from the engine's output buffer in the finally blocks of CreateImageEx and
    /// CreateIncrementalImageEx, so it is overwritten on every attempt, including one that threw;
    /// it may then be empty or hold whatever the engine wrote before failing.
    /// </summary>
    public string LastCreatedImageName{get; private set;} = string.Empty;

    /// <summary>
    /// The order matters: registry and environment settings are written before any engine is
    /// registered, the three interface handles are fetched only after their engines are registered,
    /// and SetCommunicationObject needs all three handles. A null or empty regKey skips both
    /// registry steps.
    /// </summary>
    public DiskImageEAL(string? logFile = null, string? regKey = null, ProcessControlFlags? processControlFlags = null) {
        // With a log file, the value is written and the key name is published in a process
        // environment variable; without one, any earlier log value under that key is deleted.
        SetLoggingViaRegistry(Registry.LocalMachine, logFile, regKey);
        SetProcessControlFlags(Registry.LocalMachine, regKey, processControlFlags);
        RegisterStorageEngine();
        RegisterImageEngine();
        RegisterBackupEngine();
        // These handles are stored in instance fields and passed as the first argument to every
        // native call in the methods below.
        storageInterface = GetStorageInterface();
        imageInterface = GetImageEngineInterface();
        backupInterface = GetBackupEngineInterface();
        InitializeStorage();
        SetInitializedStorageDevices(0);
        // Hands storageInterface, imageInterface and backupInterface to the native side together,
        // so it must follow the three Get*Interface calls above.
        SetCommunicationObject();
        // Prevent child processes (which inherit this process's environment) from
        // re-writing the engine log file after this object has been created.
        // Must run after all initialization is complete.
        if (!string.IsNullOrEmpty(logFile)) HideLoggingFromLaterDlls(Registry.LocalMachine, regKey);
        IsInitialized = true;
    }

    /// <summary>
    /// Undoes the advertisement made by SetLoggingViaRegistry: deletes the log file value from the
    /// key and removes the environment variable that named the key. Passing null to
    /// SetEnvironmentVariable deletes the variable from the process environment.
    /// </summary>
    internal static void HideLoggingFromLaterDlls(RegistryKey root, string? regKey)
    {
        RemoveLogFileValue(root, regKey);
        Environment.SetEnvironmentVariable(ProcessRegistryBaseKeyVariable, null, EnvironmentVariableTarget.Process);
    }

    /// <summary>
    /// Does nothing for a null or empty key name. A missing key makes OpenSubKey return null, so
    /// the null-conditional call is skipped, and a missing value is ignored because
    /// throwOnMissingValue is false; any other error, such as lacking write access to the key, is
    /// swallowed.
    /// </summary>
    internal static void RemoveLogFileValue(RegistryKey root, string? regKey)
    {
        if (string.IsNullOrEmpty(regKey)) return;
        try
        {
            using var key = root.OpenSubKey(regKey, writable: true);
            key?.DeleteValue(LogFileValueName, throwOnMissingValue: false);
        }
        catch { }
    }

    /// <summary>
    /// Sets the process-level LocalLogFile variable only when a non-empty path is given; a null or
    /// empty path leaves any existing value in place rather than clearing it. Errors are swallowed.
    /// </summary>
    private void SetLoggingViaEnvVariable(string? loggingPath = null)
    {
        try
        {
            if (!string.IsNullOrEmpty(loggingPath))
            {
                Environment.SetEnvironmentVariable("LocalLogFile", loggingPath, EnvironmentVariableTarget.Process);
            }
        }
        catch {}
    }

    /// <summary>
    /// Returns the code from CheckSilentEngineError on a completed native call, or -1 if anything
    /// in the try block throws. ImageEngineParameter and DataProtection are ORed into one int, so
    /// their bits share one field; for example values 1 and 16 would be sent as 17. The finally
    /// block always runs, even on the successful return path.
    /// </summary>
    public int CreateImageEx(ImageParameter imageParameter,
                            string filename,
                            ImageTypes imageType,
                            CompressionTypes compression,
                            EncryptionTypes encryption = EncryptionTypes.NonEncryption,
                            ChecksumTypes checksum = ChecksumTypes.NonHashFunction,
                            string? comment = null,
                            SecureString? password = null,
                            long imageSizeInMByte = -1,
                            ImageEngineParameter parameterFlags = ImageEngineParameter.NoParameterFlag,
                            DataProtection dataProtection = DataProtection.NoProtectionFlag,
                            string? jobId = null,
                            string? xmlInformationFile = null,
                            DeviceTypes deviceType = DeviceTypes.NativeFilesystemDevice)
    {
        // Declared outside the try so the finally block can still read whatever name the engine
        // wrote into it.
        var newImageName = new StringBuilder(STRINGBUILDER_INITIAL_SIZE);
        try
        {
            // Status 99001 is reported before the engine starts; the matching 99002 is sent from
            // the finally block, so a caller always sees the pair.
            ProcessStatus(99001, 0, 0, string.Empty, true);
            // A null password becomes an empty string and the SecureString is converted to a plain
            // string for the native call; jobId and xmlInformationFile are passed on even when
            // null. The engine writes the created image name into newImageName.
            var nativeResult = CreateImageEx(imageInterface,
                                            (ushort)imageType,
                                            (ushort)compression,
                                            (ushort)encryption,
                                            (ushort)checksum,
                                            (ushort)deviceType,
                                            filename,
                                            imageParameter.parameterObject,
                                            password != null ? SecureStringEx.ConvertToString(password) : string.Empty,
                                            comment ?? string.Empty,
                                            imageSizeInMByte,
                                            (int)parameterFlags | (int)dataProtection,
                                            jobId,
                                            xmlInformationFile,
                                            newImageName,
                                            2048u,
                                            CommunicateStatus, CommunicateCallback);
            // The finally block runs before this value reaches the caller, so LastCreatedImageName
            // is already updated when the method returns.
            return CheckSilentEngineError(nameof(CreateImageEx), nativeResult);
        }
        catch {}
        finally
        {
            // Recorded even when the native call threw, so it reflects only what reached the
            // buffer.
            LastCreatedImageName = newImageName.ToString();
            // Rescans disks after every attempt, successful or not.
            RescanDisks();
            ProcessStatus(99002, 0, 0 , string.Empty, true);
        }
        // Reached only when an exception was swallowed in the try block.
        return -1;
    }

    /// <summary>
    /// The base image is opened with password, and the new image is written with newPassword, or
    /// with password when newPassword is null. The same deviceType value is sent for both the base
    /// and the new image. Results, status pairing and LastCreatedImageName follow CreateImageEx.
    /// </summary>
    public int CreateIncrementalImageEx(ImageParameter imageParameter,
                                        string baseFilename,
                                        string newFilename,
                                        CompressionTypes compression,
                                        EncryptionTypes encryption = EncryptionTypes.NonEncryption,
                                        string? comment = null,
                                        SecureString? password = null,
                                        SecureString? newPassword = null,
                                        long imageSizeInMByte = -1,
                                        ImageEngineParameter parameterFlags = ImageEngineParameter.NoParameterFlag,
                                        DataProtection dataProtection = DataProtection.NoProtectionFlag,
                                        string? jobId = null,
                                        string? xmlInformationFile = null,
                                        DeviceTypes deviceType = DeviceTypes.NativeFilesystemDevice)
    {
        var newImageName = new StringBuilder(STRINGBUILDER_INITIAL_SIZE);
        try
        {
            ProcessStatus(99001, 0, 0, string.Empty, true);
            // For example, newPassword null and password set gives the same plain string for both
            // password arguments; both null gives two empty strings.
            var nativeResult = CreateIncrementalImageEx(imageInterface,
                                                        (ushort)deviceType,
                                                        baseFilename,
                                                        password != null ? SecureStringEx.ConvertToString(password) : string.Empty,
                                                        (ushort)compression,
                                                        (ushort)encryption,
                                                        (ushort)deviceType,
                                                        newFilename,
                                                        imageParameter.parameterObject,
                                                        (newPassword ?? password) != null ? SecureStringEx.ConvertToString((newPassword ?? password)!) : string.Empty,
                                                        comment ?? string.Empty,
                                                        imageSizeInMByte,
                                                        (int)parameterFlags | (int)dataProtection,
                                                        jobId,
                                                        xmlInformationFile,
                                                        newImageName,
                                                        2048u,
                                                        CommunicateStatus, CommunicateCallback);
            return CheckSilentEngineError(nameof(CreateIncrementalImageEx), nativeResult);
        }
        catch {}
        finally
        {
            LastCreatedImageName = newImageName.ToString();
            RescanDisks();
            ProcessStatus(99002, 0, 0 , string.Empty, true);
        }
        return -1;
    }

    /// <summary>
    /// Restores an image through the image interface; it keeps the same status pairing, rescan and
    /// -1-on-exception behaviour as image creation but records no image name.
    /// </summary>
    public int RestoreImageEx(ImageParameter imageParameter,
                              string filename,
                              SecureString? password = null,
                              DeviceTypes deviceType = DeviceTypes.NativeFilesystemDevice)
    {
        try
        {
            ProcessStatus(99001, 0, 0, string.Empty, true);
            var nativeResult = RestoreImageEx(imageInterface,
                                              (ushort)deviceType,
                                              filename,
                                              imageParameter.parameterObject,
                                              password != null ? SecureStringEx.ConvertToString(password) : string.Empty,
                                              CommunicateStatus, CommunicateCallback);
            return CheckSilentEngineError(nameof(RestoreImageEx), nativeResult);
        }
        catch {}
        finally
        {
            RescanDisks();
            ProcessStatus(99002, 0, 0 , string.Empty, true);  
        }
        return -1;
    }

    /// <summary>
    /// Unlike the other image methods, the native result is returned directly without passing
    /// through CheckSilentEngineError. Disks are still rescanned and 99002 reported in the finally
    /// block.
    /// </summary>
    public int CloneDeviceEx(ImageParameter imageParameter, 
                             ImageTypes imageType,
                             ImageEngineParameter parameterFlags = ImageEngineParameter.NoParameterFlag,
                             DataProtection dataProtection = DataProtection.NoProtectionFlag)
    {
        try
        {
            ProcessStatus(99001, 0, 0, string.Empty, true);
            return CloneDeviceEx(imageInterface,
                                 (ushort)imageType,
                                 imageParameter.parameterObject, 
                                 (int)parameterFlags | (int)dataProtection,
                                 CommunicateStatus, CommunicateCallback);
        }
        catch {}
        finally
        {
            RescanDisks();
            ProcessStatus(99002, 0, 0 , string.Empty, true);  
        }
        return -1;
    }

    /// <summary>
    /// backupSet.Build() runs inside the try, so an exception while building the set also yields -1
    /// and still sends 99002. Backup methods do not rescan disks. The default flags ask the engine
    /// to overwrite an existing backup automatically.
    /// </summary>
    public int CreateBackupEx(BackupSet backupSet,
                              string filename,
                              BackupType backupType = BackupType.FileBackupV2,
                              CompressionTypes compression = CompressionTypes.BZIP2BlockSize9K,
                              EncryptionTypes encryption = EncryptionTypes.NonEncryption,
                              ChecksumTypes checksum = ChecksumTypes.NonHashFunction,
                              string? comment = null,
                              SecureString? password = null,
                              long backupSizeInMByte = -1,
                              BackupEngineParameter parameterFlags = BackupEngineParameter.OverwriteBackupAutomatically,
                              DataProtection dataProtection = DataProtection.NoProtectionFlag,
                              string? jobId = null,
                              DeviceTypes deviceType = DeviceTypes.NativeFilesystemDevice)
    {
        try
        {
            ProcessStatus(99001, 0, 0, string.Empty, true);
            return CreateBackupEx(backupInterface,
                                  backupSet.Build(),
                                  (ushort)backupType,
                                  (ushort)compression,
                                  (ushort)encryption,
                                  (ushort)checksum,
                                  (ushort)deviceType,
                                  filename,
                                  password != null ? SecureStringEx.ConvertToString(password) : string.Empty,
                                  comment ?? string.Empty,
                                  backupSizeInMByte,
                                  (int)parameterFlags | (int)dataProtection,
                                  jobId,
                                  CommunicateStatus, CommunicateCallback);
        }
        catch {}
        finally
        {
            ProcessStatus(99002, 0, 0 , string.Empty, true);  
        }
        return -1;
    }

    /// <summary>
    /// Same password rule as the incremental image: newPassword, falling back to password, secures
    /// the new file, and the base file is opened with password. deviceType is sent for both files.
    /// </summary>
    public int CreateIncrementalBackupEx(string baseFilename,
                                         string newFilename, 
                                         CompressionTypes compression = CompressionTypes.BZIP2BlockSize9K,
                                         EncryptionTypes encryption = EncryptionTypes.NonEncryption,
                                         ChecksumTypes checksum = ChecksumTypes.NonHashFunction,
                                         string? comment = null,
                                         SecureString? password = null,
                                         SecureString? newPassword = null,
                                         long backupSizeInMByte = -1,
                                         BackupEngineParameter parameterFlags = BackupEngineParameter.NoParameterFlag,
                                         DataProtection dataProtection = DataProtection.NoProtectionFlag,
                                         string? jobId = null,
                                         DeviceTypes deviceType = DeviceTypes.NativeFilesystemDevice)
    {
        try
        {
            ProcessStatus(99001, 0, 0, string.Empty, true);
            return CreateIncrementalBackupEx(backupInterface,
                                  (ushort)deviceType,
                                  baseFilename,
                                  password != null ? SecureStringEx.ConvertToString(password) : string.Empty,
                                  (ushort)compression,
                                  (ushort)encryption,
                                  (ushort)checksum,
                                  (ushort)deviceType,
                                  newFilename,
                                  (newPassword ?? password) != null ? SecureStringEx.ConvertToString((newPassword ?? password)!) : string.Empty,
                                  comment ?? string.Empty,
                                  backupSizeInMByte,
                                  (int)parameterFlags | (int)dataProtection,
                                  jobId,
                                  CommunicateStatus, CommunicateCallback);
        }
        catch {}
        finally
        {
            ProcessStatus(99002, 0, 0 , string.Empty, true);  
        }
        return -1;
    }

    /// <summary>
    /// targetPath is passed on as given, including null. Only BackupEngineParameter is sent here;
    /// there is no DataProtection argument to combine with it.
    /// </summary>
    public int RestoreBackupEx(string filename,
                               string? targetPath = null,
                               SecureString? password = null,
                               BackupEngineParameter parameterFlags = BackupEngineParameter.OverwriteTargetData,
                               DeviceTypes deviceType = DeviceTypes.NativeFilesystemDevice)
    {
        try
        {
            ProcessStatus(99001, 0, 0, string.Empty, true);
            return RestoreBackupEx(backupInterface,
                                  (ushort)deviceType,
                                  filename,
                                  password != null ? SecureStringEx.ConvertToString(password) : string.Empty,
                                  targetPath,
                                  (int)parameterFlags,
                                  CommunicateStatus, CommunicateCallback);
        }
        catch {}
        finally
        {
            ProcessStatus(99002, 0, 0 , string.Empty, true);  
        }
        return -1;
    }

    /// <summary>
    /// allSplits is passed straight through to the engine; it defaults to true.
    /// </summary>
    public int ValidateBackupEx(string filename,
                                SecureString? password = null,
                                bool allSplits = true,
                                DeviceTypes deviceType = DeviceTypes.NativeFilesystemDevice)
    {
        try
        {
            ProcessStatus(99001, 0, 0, string.Empty, true);
            return ValidateBackupEx(backupInterface,
                                  (ushort)deviceType,
                                  filename,
                                  password != null ? SecureStringEx.ConvertToString(password) : string.Empty,
                                  allSplits,
                                  CommunicateStatus, CommunicateCallback);
        }
        catch {}
        finally
        {
            ProcessStatus(99002, 0, 0 , string.Empty, true);  
        }
        return -1;
    }

    /// <summary>
    /// Unlike the long-running wrappers, this and the following pass-through methods have no status
    /// events and no exception handling, so exceptions from the native call reach the caller. Null
    /// optional arguments are passed on as null.
    /// </summary>
    public int CreateBackupReport(string reportAndPath,
                                  string? description = null,
                                  string? jobName = null,
                                  string? jobId = null,
                                  string? jobStart = null,
                                  string? jobEnd = null)
    {
        return CreateBackupReport(backupInterface,
                                  reportAndPath,
                                  description, 
                                  jobName, 
                                  jobId, 
                                  jobStart, 
                                  jobEnd);
    }
    /// <summary>
    /// Returns the native result of clearing the report.
    /// </summary>
    public int ClearBackupReport()
    {
        return ClearBackupReport(backupInterface);
    }

    /// <summary>
    /// Forwards the flag to ChangeBackupReportCreation.
    /// </summary>
    public int SetBackupReportCreation(bool activate)
    {
        return ChangeBackupReportCreation(backupInterface, activate);
    }

    /// <summary>
    /// Returns the native result of enabling the status output file.
    /// </summary>
    public int ActivateBackupStatusOutputFile(string statusFileAndPath)
    {
        return ActivateBackupStatusOutputFile(backupInterface, statusFileAndPath);
    }

    /// <summary>
    /// No result is returned to the caller.
    /// </summary>
    public void DeactivateBackupStatusOutputFile()
    {
        DeactivateBackupStatusOutputFile(backupInterface);
    }

    /// <summary>
    /// Takes the password as a plain string, not a SecureString, and forwards both values
    /// unchanged.
    /// </summary>
    public void SetBackupGlobalUserCredentials(string userName, string password)
    {
        SetBackupGlobalUserCredentials(backupInterface,
                                       userName,
                                       password);
    }

    /// <summary>
    /// publicKey may be null and is passed on as is.
    /// </summary>
    public int RegisterBackupPassword(string backupPassword, string? publicKey = null)
    {
        return RegisterBackupPwd(backupInterface,
                                 backupPassword,
                                 publicKey);
    }

    /// <summary>
    /// The engine writes the registered password into the buffer; the out parameter is set from it
    /// whatever the returned code is.
    /// </summary>
    public int GetRegisteredBackupPassword(out string backupPassword)
    {
        StringBuilder buffer = new StringBuilder(STRINGBUILDER_INITIAL_SIZE);
        var result = GetRegisteredBackupPwd(backupInterface,
                                            buffer,
                                            2048u);
        backupPassword = buffer.ToString();
        return result;
    }

    /// <summary>
    /// The buffer starts with the current password and the engine rewrites it in place; the ref
    /// argument is replaced with the buffer contents whatever the returned code is.
    /// </summary>
    public int EncryptBackupPassword(ref string backupPassword)
    {
        StringBuilder buffer = new StringBuilder(backupPassword, STRINGBUILDER_INITIAL_SIZE);
        var result = EncryptBackupPwd(backupInterface,
                                            buffer,
                                            2048u);
        backupPassword = buffer.ToString();
        return result;
    }
    /// <summary>
    /// Works in place like EncryptBackupPassword: the buffer is seeded with the input and its
    /// contents replace the ref argument afterwards.
    /// </summary>
    public int DecryptBackupPassword(ref string backupPassword)
    {
        StringBuilder buffer = new StringBuilder(backupPassword, STRINGBUILDER_INITIAL_SIZE);
        var result = DecryptBackupPwd(backupInterface,
                                            buffer,
                                            2048u);
        backupPassword = buffer.ToString();
        return result;
    }

    /// <summary>
    /// The native return code is discarded; the answer comes only through the ref flag, which stays
    /// false unless the engine sets it.
    /// </summary>
    public bool HasBackupPassword(string backupName, DeviceTypes deviceType = DeviceTypes.NativeFilesystemDevice)
    {
        bool hasPassword = false;
        HasBackupFilePassword(backupInterface,
                              (ushort)deviceType,
                              backupName,
                              ref hasPassword);
        return hasPassword;
    }

    /// <summary>
    /// Checks the given plain-string password against the backup file and returns the engine's
    /// code.
    /// </summary>
    public int CheckBackupPassword(string backupName, string password, DeviceTypes deviceType = DeviceTypes.NativeFilesystemDevice)
    {
        return CheckWithBackupFilePassword(backupInterface,
                                            (ushort)deviceType,
                                            backupName,
                                            password);
    }

    /// <summary>
    /// Both booleans are forwarded unchanged to choose which access checks the engine runs.
    /// </summary>
    public int CheckBackupAccess(string deviceName,
                                 bool checkWriteAccess,
                                 bool checkDirectory,
                                 DeviceTypes deviceType = DeviceTypes.NativeFilesystemDevice)
    {
        return BackupAccessCheck(backupInterface,
                                (ushort)deviceType,
                                deviceName,
                                checkWriteAccess,
                                checkDirectory);
    }

    /// <summary>
    /// Forwards recipients and message unchanged and returns the engine's code.
    /// </summary>
    public int CheckBackupSendMail(string recipients, string message)
    {
        return BackupSendMailCheck(backupInterface,
                                    recipients,
                                    message);
    }

    /// <summary>
    /// Returns the engine's result code directly.
    /// </summary>
    public int ShutDownSystemAfterBackup()
    {
        return BackupSystemShutDown(backupInterface);
    }

    /// <summary>
    /// Returns the engine's result code directly.
    /// </summary>
    public int RestartSystemAfterBackup()
    {
        return BackupSystemRestart(backupInterface);
    }

    /// <summary>
    /// Returns the engine's result code directly.
    /// </summary>
    public int LogOffUserAfterBackup()
    {
        return BackupSystemLogOff(backupInterface);
    }

    /// <summary>
    /// A zero handle means no match and yields null; any other handle is wrapped in a new Volume.
    /// </summary>
    public Volume? FindBackupVolume(char driveLetter)
    {
        var volumeHandle = FindBackupVolumeByLetter(backupInterface,
                                       driveLetter);
        return volumeHandle == IntPtr.Zero ? null : new Volume(volumeHandle);
    }
    /// <summary>
    /// identifierType is sent as a ushort telling the engine how to read identifier; a zero handle
    /// yields null.
    /// </summary>
    public Volume? FindBackupVolume(string identifier, StringIdentifier identifierType)
    {
        var volumeHandle = FindBackupVolumeByString(backupInterface,
                                       identifier,
                                       (ushort)identifierType);
        return volumeHandle == IntPtr.Zero ? null : new Volume(volumeHandle);
    }

    /// <summary>
    /// A zero handle means no drive was found and yields null; otherwise the handle is wrapped in a
    /// new Drive.
    /// </summary>
    public Drive? FindBackupDrive(uint driveNumber)
    {
        var driveHandle = FindBackupDriveByNumber(backupInterface,
                                       driveNumber);
        return driveHandle == IntPtr.Zero ? null : new Drive(driveHandle);
    }
    /// <summary>
    /// Same lookup by string identifier, with identifierType sent as a ushort; a zero handle yields
    /// null.
    /// </summary>
    public Drive? FindBackupDrive(string identifier, StringIdentifier identifierType)
    {
        var driveHandle = FindBackupDriveByString(backupInterface,
                                       identifier,
                                       (ushort)identifierType);
        return driveHandle == IntPtr.Zero ? null : new Drive(driveHandle);
    }

    /// <summary>
    /// Looks up a region by drive number and start offset; a zero handle yields null, otherwise a
    /// new Region wraps it.
    /// </summary>
    public Region? FindBackupRegion(uint driveNumber, ulong regionStart)
    {
        var regionHandle = FindBackupRegionByDriveAndOffset(backupInterface,
                                       driveNumber,
                                       regionStart);
        return regionHandle == IntPtr.Zero ? null : new Region(regionHandle);
    }
    /// <summary>
    /// Same region lookup with the drive named by a string identifier; a zero handle yields null.
    /// </summary>
    public Region? FindBackupRegion(string identifier, StringIdentifier identifierType, ulong regionStart)
    {
        var regionHandle = FindBackupRegionByString(backupInterface,
                                       identifier,
                                       (ushort)identifierType,
                                       regionStart);
        return regionHandle == IntPtr.Zero ? null : new Region(regionHandle);
    }

    /// <summary>
    /// Returns the engine's boolean result unchanged.
    /// </summary>
    public bool RefreshBackupComponents()
    {
        return RefreshBackupComponents(backupInterface);
    }

    /// <summary>
    /// Passes the sleep time in milliseconds to the engine and returns its code.
    /// </summary>
    public int BackupEngineStub(uint sleepInMilliseconds)
    {
        return BackupEngineStub(backupInterface,
                                sleepInMilliseconds);
    }
    /// <summary>
    /// The enum is narrowed to ushort for the native call; the default selects all sub-interfaces.
    /// </summary>
    public int InitializeBackupSubInterfaces(SubInterfaces subInterfaces = SubInterfaces.InitializeAllSubInterfaces)
    {
        return InitializeBackupSubInterfaces(backupInterface,
                                             (ushort)subInterfaces);
    }
    /// <summary>
    /// Uses the same enum and default as initialization, so omitting the argument deinitializes all
    /// sub-interfaces.
    /// </summary>
    public int DeInitializeBackupSubInterfaces(SubInterfaces subInterfaces = SubInterfaces.InitializeAllSubInterfaces)
    {
        return DeInitializeBackupSubInterfaces(backupInterface,
                                               (ushort)subInterfaces);
    }

    /// <summary>
    /// uncCheckResult is zeroed before the call so it has a defined value if the engine leaves it
    /// untouched. The native return code is discarded; the caller gets only the buffer text and the
    /// check result.
    /// </summary>
    public string GetBackupUniversalName(string fileName, out uint uncCheckResult)
    {
        var builder = new StringBuilder(STRINGBUILDER_INITIAL_SIZE);
        uncCheckResult = 0;
        GetBackupUniversalName(backupInterface,
                               fileName, 
                               builder,
                               2048u,
                               ref uncCheckResult);
        return builder.ToString();
    }

    /// <summary>
    /// Each entry is expected as "key|value": for example "12|Name" maps 12 to "Name". Entries with
    /// no pipe or a pipe first are skipped, as are keys that are not numbers in the ushort range 0
    /// to 65535. A repeated key keeps the last value seen.
    /// </summary>
    public Dictionary<ushort, string> GetBackupFactoryElements()
    {
        var result = new Dictionary<ushort, string>();
        foreach (var item in ToStringList(GetBackupFactoryElements(backupInterface), true))
        {
            var pipePos = item.IndexOf('|');
            if (pipePos <= 0) continue;
            if (ushort.TryParse(item.Substring(0, pipePos), out var key))
                result[key] = item.Substring(pipePos + 1);
        }
        return result;
    }

    /// <summary>
    /// Static and independent of the engines. A username with neither a backslash nor an at sign is
    /// prefixed with ".\", so "bob" becomes ".\bob" while "DOMAIN\bob" and "bob@domain" pass
    /// unchanged; a null username is passed as null. CONNECT_TEMPORARY means the mapping is not
    /// remembered for later logons, and the Win32 result is returned, where 0 means success.
    /// </summary>
    static public uint ConnectNetworkDrive(string drive, string netPath, string username, string password)
    {
        if (username != null && !username.Contains('\\') && !username.Contains('@'))
            username = ".\\" + username;
        NETRESOURCE nr = new ()
                        {
                            dwType      = NETRESOURCEType.RESOURCETYPE_ANY,
                            lpLocalName = drive,
                            lpRemoteName= netPath,
                            lpProvider  = null
                        };
        const CONNECT dwFlags = CONNECT.CONNECT_TEMPORARY;
        return WNetAddConnection2(nr, password, username, dwFlags);
    }

    /// <summary>
    /// A null or empty regKey returns at once. A given logFile creates or opens the key, writes the
    /// value and publishes the key name in a process environment variable; no logFile deletes the
    /// value instead. Any failure, such as lacking write access to HKEY_LOCAL_MACHINE, is
    /// swallowed.
    /// </summary>
    internal static void SetLoggingViaRegistry(RegistryKey root, string? logFile = null, string? regKey = null)
    {
        try
        {
            if (string.IsNullOrEmpty(regKey)) return;

            if (!string.IsNullOrEmpty(logFile))
            {
                // Log path: write the value AND advertise the key to child processes.
                using var key = root.CreateSubKey(regKey, writable: true);
                key.SetValue(LogFileValueName, logFile);
                Environment.SetEnvironmentVariable(ProcessRegistryBaseKeyVariable, regKey, EnvironmentVariableTarget.Process);
            }
            else
            {
                RemoveLogFileValue(root, regKey);
            }
        }
        catch {}
    }

    /// <summary>
    /// Static entry point that writes the same settings the constructor does, always under
    /// HKEY_LOCAL_MACHINE, without creating an instance.
    /// </summary>
    public static void ConfigureProcessControlFlags(string? regKey, ProcessControlFlags? processControlFlags = null)
    {
        SetProcessControlFlags(Registry.LocalMachine, regKey, processControlFlags);
    }

    /// <summary>
    /// The environment variable is set before the try block, so it names the key even if the
    /// registry write then fails. An explicit flag value always overwrites the stored DWORD; with
    /// null, an existing value is kept and 0 is written only when none exists. Errors in the
    /// registry part are swallowed.
    /// </summary>
    internal static void SetProcessControlFlags(RegistryKey root, string? regKey = null,
        ProcessControlFlags? processControlFlags = null)
    {
        if (string.IsNullOrEmpty(regKey)) return;
        Environment.SetEnvironmentVariable(ProcessControlRegistryKeyVariable, regKey, EnvironmentVariableTarget.Process);
        try
        {
            using var key = root.CreateSubKey(regKey, writable: true);
            // Read before any write so the null case can tell an absent value from an existing
            // one.
            var pc = key.GetValue(ProcessControlFlagsValueName);

            if (processControlFlags.HasValue)
                key.SetValue(ProcessControlFlagsValueName, (int)processControlFlags.Value, RegistryValueKind.DWord);
            else if (pc == null)
                // Provide a default flag value only if one doesn't already exist.
                key.SetValue(ProcessControlFlagsValueName, (int)0, RegistryValueKind.DWord);
        }
        catch {}
    }

    /// <summary>
    /// Always uses BackupType.FileBackupV2; forceDismount is sent as 1 or 0. Status pairing and -1
    /// on exception match the other long-running backup methods.
    /// </summary>
    public int CreateBackup(BackupSet backupSet,
                            string filename,
                            string comment,
                            CompressionTypes compression,
                            EncryptionTypes encryption = EncryptionTypes.NonEncryption,
                            SecureString? password = null,
                            bool forceDismount = false)
    {
        try
        {
            ProcessStatus(99001, 0, 0, string.Empty, true);
            return CreateBackup(backupInterface,
                                backupSet.Build(),
                                filename,
                                (ushort)BackupType.FileBackupV2,
                                (ushort)compression,
                                (ushort)encryption,
                                password != null ? SecureStringEx.ConvertToString(password) : string.Empty,
                                comment ?? string.Empty,
                                forceDismount ? (ushort)1 : (ushort)0,
                                CommunicateStatus, CommunicateCallback);
        }
        catch {}
        finally
        {
            ProcessStatus(99002, 0, 0, string.Empty, true);
        }
        return -1;
    }
    
    /// <summary>
    /// Uses one password for both base and new file, unlike CreateIncrementalBackupEx;
    /// forceDismount is sent as 1 or 0.
    /// </summary>
    public int CreateIncrementalBackup(string baseFilename,
                                       string newFilename,
                                       string comment,
                                       CompressionTypes compression,
                                       EncryptionTypes encryption = EncryptionTypes.NonEncryption,
                                       SecureString? password = null,
                                       bool forceDismount = false)
    {
        try
        {
            ProcessStatus(99001, 0, 0, string.Empty, true);
            return CreateIncrementalBackup(backupInterface,
                                           baseFilename,
                                           newFilename,
                                           (ushort)compression,
                                           (ushort)encryption,
                                           password != null ? SecureStringEx.ConvertToString(password) : string.Empty,
                                           comment ?? string.Empty,
                                           forceDismount ? (ushort)1 : (ushort)0,
                                           CommunicateStatus, CommunicateCallback);
        }
        catch {}
        finally
        {
            ProcessStatus(99002, 0, 0, string.Empty, true);
        }
        return -1;
    }

    /// <summary>
    /// targetPath is required here, unlike RestoreBackupEx; the status pairing and -1 on exception
    /// are the same.
    /// </summary>
    public int RestoreBackup(string filename, string targetPath, SecureString? password = null)
    {
        try
        {
            ProcessStatus(99001, 0, 0, string.Empty, true);
            return RestoreBackup(backupInterface,
                                 filename,
                                 targetPath,
                                 password != null ? SecureStringEx.ConvertToString(password) : string.Empty,
                                 CommunicateStatus, CommunicateCallback);
        }
        catch {}
        finally
        {
            ProcessStatus(99002, 0, 0, string.Empty, true);
        }
        return -1;
    }

    /// <summary>
    /// Validation without the device type or split options of ValidateBackupEx.
    /// </summary>
    public int ValidateBackup(string filename, SecureString? password = null)
    {
        try
        {
            ProcessStatus(99001, 0, 0, string.Empty, true);
            return ValidateBackup(backupInterface,
                                  filename,
                                  password != null ? SecureStringEx.ConvertToString(password) : string.Empty,
                                  CommunicateStatus, CommunicateCallback);
        }
        catch {}
        finally
        {
            ProcessStatus(99002, 0, 0, string.Empty, true);
        }
        return -1;
    }

    /// <summary>
    /// Returns the engine's boolean directly; check it before reading the text with
    /// GetBackupErrorInformation.
    /// </summary>
    public bool HasBackupErrorInformation()
    {
        return HasErrorInformation(backupInterface);
    }
    public string GetBackupErrorInformation()
    {
        // The capacity passed to the engine is builder.Capacity, the size of the buffer that was
        // actually allocated.
        var builder = new StringBuilder(SilentErrorTextCapacity);
        GetErrorInformation(backupInterface,
                            builder,
                            builder.Capacity);
        return builder.ToString();
    }

    /// <summary>
    /// Public, so it can be called again after construction; it always passes the three handles
    /// fetched in the constructor.
    /// </summary>
    public void SetCommunicationObject()
    {
        SetCommunicationObject(storageInterface,
                               imageInterface,
                               backupInterface);
    }
}
