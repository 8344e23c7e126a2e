using System;
using System.Runtime.InteropServices;
using System.Text;


namespace MelsaRa.DiskImage.EAL.Lib {
  /// <summary>
  ///  The engine abstraction layer handle allows access to the engines internal interface.
  /// </summary>
  public partial class DiskImageEAL {
    /// <summary>
    /// Wrapped so that a managed exception thrown by a subscriber never crosses into the native
    /// engine; a failing handler is answered with 0.
    /// </summary>
    internal static int CommunicateStatus(System.IntPtr param)
      => GuardEngineCallback("status", () => DispatchStatus(param), 0);

    private static int DispatchStatus(System.IntPtr param) {

      // The engine passes a pointer to a COMMUNICATE_STATUS block; it is copied into a managed
      // struct before any field is read.
      COMMUNICATE_STATUS? status = (COMMUNICATE_STATUS?)Marshal.PtrToStructure(param, typeof(COMMUNICATE_STATUS));
      // A null result is answered with 1 instead of dispatching; the HasValue test repeats the
      // null check for the nullable struct.
      if (status == null || !status.HasValue) {
        return 1;
      }
      int result = 0;
      // ulong.MaxValue marks an unused message slot, so a block can carry a global message, a part
      // message, or both.
      if (status.Value.message != ulong.MaxValue) {
        result = ProcessStatus(status.Value.message, status.Value.status, status.Value.largeValue, status.Value.variableString, true);
      }
      // When both slots are set, both are dispatched but only the part message's result is
      // returned; the global message's result is overwritten.
      if (status.Value.partMessageID != ulong.MaxValue) {
        // The part message reuses largeValue and variableString from the same block and is
        // dispatched with globalScope false.
        result = ProcessStatus(status.Value.partMessageID, status.Value.partStatus, status.Value.largeValue, status.Value.variableString, false);
      }
      return result;
    }


    /// <summary>
    ///	This methor evaluates the status of system process instructions.
    /// </summary>
    /// <param name="diskImageEALStatus">The current status of process to be evaluated.</param>
    private static DiskImageEALStatus.ResultEnum ProcessSystemStatus(DiskImageEALStatus diskImageEALStatus) {
      switch (diskImageEALStatus.Message) {
        case (ulong)5001: OnDetectDataCluster?.Invoke(diskImageEALStatus); break;
        case (ulong)5003: OnProcessSystemCall?.Invoke(diskImageEALStatus); break;
        case (ulong)5004: OnFindFiles?.Invoke(diskImageEALStatus); break;
        case (ulong)5005: OnSearchInDirectory?.Invoke(diskImageEALStatus); break;
        case (ulong)5006: OnInitializeStorageDisks?.Invoke(diskImageEALStatus); break;
        case (ulong)5007: OnInitializeOpticalDisks?.Invoke(diskImageEALStatus); break;
        case (ulong)5008: OnInitializeFloppyDisks?.Invoke(diskImageEALStatus); break;
        case (ulong)5009: OnInitializeStorageVolumes?.Invoke(diskImageEALStatus); break;
        case (ulong)5010: OnProcessCopyFiles?.Invoke(diskImageEALStatus); break;
        case (ulong)5011: OnUpdateSidRegistry?.Invoke(diskImageEALStatus); break;
        case (ulong)5012: OnUpdateSidFilesystem?.Invoke(diskImageEALStatus); break;
        case (ulong)5013: OnCollectCurrentDeviceInfo?.Invoke(diskImageEALStatus); break;
        case (ulong)5014: OnCollectTargetDeviceInfo?.Invoke(diskImageEALStatus); break;
        case (ulong)5015: OnSearchForAssumedDevices?.Invoke(diskImageEALStatus); break;
        case (ulong)5016: InstallDetectedDevice?.Invoke(diskImageEALStatus); break;
        case (ulong)5017: InstallDetectedDeviceHardwareID?.Invoke(diskImageEALStatus); break;
        case (ulong)5018: InstallDetectedDeviceDriver?.Invoke(diskImageEALStatus); break;
        // Recognised system message ids that currently raise no event; they still return Success.
        case (ulong)5019: break;
        case (ulong)5020: break;
        case (ulong)5021: break;
        case (ulong)5022: break;
        case (ulong)5023: break;
        case (ulong)5024: break;
        case (ulong)5025: break;
      }
      return DiskImageEALStatus.ResultEnum.Success;
    }


    /// <summary>
    ///	This methor evaluates the status of basement instructions.
    /// </summary>
    /// <param name="diskImageEALStatus">The current status of process to be evaluated.</param>
    private static DiskImageEALStatus.ResultEnum ProcessBasementStatus(DiskImageEALStatus diskImageEALStatus) {
      switch (diskImageEALStatus.Message) {
        // 1001: Updates the progress bar for the current instruction.
        case (ulong)1001:
          OnAllProgress?.Invoke(diskImageEALStatus);
          break;
        // 1002: Waits for availability of a specific device.
        case (ulong)1002:
          OnWaitForNewDevice?.Invoke(diskImageEALStatus);
          break;
        // 1003: Starts the processing of an instruction.
        case (ulong)1003:
          // StartCounter tracks nested instruction starts. The global start event fires only on
          // the first start after the count reaches zero, while the per-instruction event fires on
          // every start.
          lock (StartCounterLock) {
            if (StartCounter == 0) {
              OnGlobalStartProcessing?.Invoke(diskImageEALStatus);
            }
            StartCounter++;
            OnStartProcessing?.Invoke(diskImageEALStatus);
          }
          break;
        // 1004: Ends the processing of an instruction.
        case (ulong)1004:
          lock (StartCounterLock) {
            // Decrement comes before the test, so the global end event fires on the end that
            // balances the first start. An end without a matching start drives the counter below
            // zero, and the global events stop pairing until it is restored.
            StartCounter--;
            if (StartCounter == 0) {
              OnGlobalEndProcessing?.Invoke(diskImageEALStatus);
            }
            // The per-instruction end event fires after the global end, so subscribers get the
            // global end first for the outermost instruction.
            OnEndProcessing?.Invoke(diskImageEALStatus);
          }
          break;
      }
      return DiskImageEALStatus.ResultEnum.Success;
    }


    /// <summary>
    ///	This methor evaluates the status of file system interpreter instructions.
    /// </summary>
    /// <param name="diskImageEALStatus">The current status of process to be evaluated.</param>
    private static DiskImageEALStatus.ResultEnum ProcessFsInterpreterStatus(DiskImageEALStatus diskImageEALStatus) {
      switch (diskImageEALStatus.Message) {
        // Only file system messages pass the subscriber's answer back to the engine, which may use
        // it to stop processing. With no subscriber the answer is 0.
        case (ulong)18001: return (DiskImageEALStatus.ResultEnum)(OnCloneFile != null ? OnCloneFile.Invoke(diskImageEALStatus) : 0);
        case (ulong)18002: return (DiskImageEALStatus.ResultEnum)(OnReadData != null ? OnReadData.Invoke(diskImageEALStatus) : 0);
        case (ulong)18003: return (DiskImageEALStatus.ResultEnum)(OnReadSectors != null ? OnReadSectors.Invoke(diskImageEALStatus) : 0);
        case (ulong)18004: return (DiskImageEALStatus.ResultEnum)(OnFindDataInFile != null ? OnFindDataInFile.Invoke(diskImageEALStatus) : 0);
        case (ulong)18005: return (DiskImageEALStatus.ResultEnum)(OnScanForFileRecordEntries != null ? OnScanForFileRecordEntries.Invoke(diskImageEALStatus) : 0);
        case (ulong)18006: return (DiskImageEALStatus.ResultEnum)(OnScanForNamedFilesAndFolders != null ? OnScanForNamedFilesAndFolders.Invoke(diskImageEALStatus) : 0);
        case (ulong)18007: return (DiskImageEALStatus.ResultEnum)(OnSetFileSecurityPermissions != null ? OnSetFileSecurityPermissions.Invoke(diskImageEALStatus) : 0);
      }
      return DiskImageEALStatus.ResultEnum.Success;
    }


    /// <summary>
    ///	This methor evaluates the status of backup instructions.
    /// </summary>
    /// <param name="diskImageEALStatus">The current status of process to be evaluated.</param>
    private static DiskImageEALStatus.ResultEnum ProcessBackupStatus(DiskImageEALStatus diskImageEALStatus) {
      switch (diskImageEALStatus.Message) {
        case (ulong)25001: OnIterateFilesAndFoldersFromDrive?.Invoke(diskImageEALStatus); break;
        case (ulong)25002: OnCalculateTotalStatus?.Invoke(diskImageEALStatus); break;
        case (ulong)25003: OnCreateBackup?.Invoke(diskImageEALStatus); break;
        case (ulong)25004: OnDataThroughputWriting?.Invoke(diskImageEALStatus); break;
        case (ulong)25005: OnDataThroughputReading?.Invoke(diskImageEALStatus); break;
        case (ulong)25006: OnReadDataFromBackup?.Invoke(diskImageEALStatus); break;
        case (ulong)25007: OnValidateBackupFile?.Invoke(diskImageEALStatus); break;
        case (ulong)25008: OnProcessLargeFile?.Invoke(diskImageEALStatus); break;
        case (ulong)25009: OnProcessInitializeBackupFile?.Invoke(diskImageEALStatus); break;
        // 25999 lies outside the 25001 to 25009 run but belongs to the same backup module.
        case (ulong)25999: OnProcessCurrentFile?.Invoke(diskImageEALStatus); break;
      }
      return DiskImageEALStatus.ResultEnum.Success;
    }

    /// <summary>
    ///	This methor evaluates the status of image instructions.
    /// </summary>
    /// <param name="diskImageEALStatus">The current status of process to be evaluated.</param>
    private static DiskImageEALStatus.ResultEnum ProcessImageStatus(DiskImageEALStatus diskImageEALStatus) {
      switch (diskImageEALStatus.Message) {
        // 7801 is the restore start; it is listed first but matched by value, so its position in
        // the switch does not matter.
        case (ulong)7801: OnStartImageRestore?.Invoke(diskImageEALStatus); break;
        case (ulong)7001: OnProcessUsedSectors?.Invoke(diskImageEALStatus); break;
        case (ulong)7002: OnProcessForensicSectors?.Invoke(diskImageEALStatus); break;
        case (ulong)7003: OnProcessImageRestore?.Invoke(diskImageEALStatus); break;
        case (ulong)7004: OnProcessRemainingSectors?.Invoke(diskImageEALStatus); break;
        case (ulong)7005: OnProcessSystemSectors?.Invoke(diskImageEALStatus); break;
        case (ulong)7006: OnProcessValidatePartitionSectors?.Invoke(diskImageEALStatus); break;
        case (ulong)7007: OnProcessValidateSystemSectors?.Invoke(diskImageEALStatus); break;
        case (ulong)7008: OnValidateImagefile?.Invoke(diskImageEALStatus); break;
        case (ulong)7009: OnDataChangeSize?.Invoke(diskImageEALStatus); break;
        case (ulong)7010: OnReadDataFromImage?.Invoke(diskImageEALStatus); break;
        case (ulong)7011: OnWaitForMountedDevice?.Invoke(diskImageEALStatus); break;
        case (ulong)7012: OnReadFileAndFoldersFromImage?.Invoke(diskImageEALStatus); break;
        case (ulong)7013: OnReadFileAndFoldersFromDevice?.Invoke(diskImageEALStatus); break;
        // Image throughput messages raise the same events as backup messages 25004 and 25005, so
        // one subscriber receives throughput from both modules.
        case (ulong)7014: OnDataThroughputWriting?.Invoke(diskImageEALStatus); break;
        case (ulong)7015: OnDataThroughputReading?.Invoke(diskImageEALStatus); break;
      }
      return DiskImageEALStatus.ResultEnum.Success;
    }


    #region Statics...
    /// <summary>
    /// Processes information for displaying the current status like progress bars.
    /// </summary>
    /// <param name="diskImageEALStatus">Contains information about the FIE structure.</param>
    private static DiskImageEALStatus.ResultEnum InternalStatus(DiskImageEALStatus diskImageEALStatus) {
      switch (diskImageEALStatus.Message) {
        // 99001	EAL Global Start
        case (ulong)99001:
          OnStartEALGlobalProcessing?.Invoke(diskImageEALStatus);
          break;
        // 99002	EAL Global End
        case (ulong)99002:
          OnEndEALGlobalProcessing?.Invoke(diskImageEALStatus);
          break;
      }
      return DiskImageEALStatus.ResultEnum.Success;
    }


    /// <summary>
    /// Detaches all callbacks currently attached to EAL callbacks.
    /// </summary>
    public static void ResetAllCallbacks() {
      // Events are set to null and not unsubscribed, so after this call every message is
      // dispatched with no listener and gets the default answer. SilentEngineErrorDetected and
      // CallbackFailed are not cleared here.
      OnStartEALGlobalProcessing = null;
      OnEndEALGlobalProcessing = null;

      // Clearing the same handler twice has no further effect.
      OnAllProgress = null;
      OnAllProgress = null;
      OnCurrentProgress = null;
      OnWaitForNewDevice = null;
      OnStartProcessing = null;
      OnEndProcessing = null;
      OnGlobalStartProcessing = null;
      OnGlobalEndProcessing = null;

      OnDetectDataCluster = null;
      OnProcessSystemCall = null;
      OnFindFiles = null;
      OnSearchInDirectory = null;
      OnInitializeStorageDisks = null;
      OnInitializeOpticalDisks = null;
      OnInitializeFloppyDisks = null;
      OnInitializeStorageVolumes = null;
      OnProcessCopyFiles = null;
      OnUpdateSidRegistry = null;
      OnUpdateSidFilesystem = null;
      OnCollectCurrentDeviceInfo = null;
      OnCollectTargetDeviceInfo = null;
      OnSearchForAssumedDevices = null;
      InstallDetectedDevice = null;
      InstallDetectedDeviceHardwareID = null;
      InstallDetectedDeviceDriver = null;

      OnCloneFile = null;
      OnReadData = null;
      OnReadSectors = null;
      OnFindDataInFile = null;
      OnScanForFileRecordEntries = null;
      OnScanForNamedFilesAndFolders = null;
      OnSetFileSecurityPermissions = null;

      OnIterateFilesAndFoldersFromDrive = null;
      OnCalculateTotalStatus = null;
      OnCreateBackup = null;
      OnReadDataFromBackup = null;
      OnValidateBackupFile = null;
      OnProcessLargeFile = null;
      OnProcessInitializeBackupFile = null;
      OnProcessCurrentFile = null;
      OnBackupFileExist = null;
      OnBackupFileNotFound = null;
      OnTargetDeviceFullRemovable = null;
      OnTargetDeviceFullNonRemovable = null;
      OnBackupPasswordRequired = null;
      OnInvalidTargetFreeSize = null;
      OnOverwriteTargetData = null;
      OnDataInBackupChanged = null;
      OnCouldNotOpenSourceFile = null;
      OnCouldNotReadFromSourceFile = null;
      OnSkipDamagedEntries = null;
      OnOptionalHasSplittedAnBackupDevice = null;
      
      OnProcessUsedSectors = null;
      OnProcessForensicSectors = null;
      OnProcessImageRestore = null;
      OnProcessRemainingSectors = null;
      OnProcessSystemSectors = null;
      OnProcessValidatePartitionSectors = null;
      OnProcessValidateSystemSectors = null;
      OnValidateImagefile = null;
      OnDataChangeSize = null;
      OnReadDataFromImage = null;
      OnWaitForMountedDevice = null;
      OnReadFileAndFoldersFromImage = null;
      OnReadFileAndFoldersFromDevice = null;
      OnDataThroughputWriting = null;
      OnDataThroughputReading = null;
      OnStartImageRestore = null;
      OnIgnoreReadErrorsFromDevice = null;
      OnCreateImageWithoutDataProtection = null;
      OnSnapshotCacheOverflow = null;
      OnDataProtectionChangedDuringProcessing = null;
      OnOptionalShouldBeDataProtectionFallback = null;
      OnOptionalVssSnapshotDriverFailed = null;
      OnImageFileExist = null;
      OnImageFileNotFound = null;
      OnImageFileOnSourceVolume = null;
      OnImageFileOnTargetVolume = null;
      OnImagePasswordRequired = null;
      OnChangeRestoredRegistriesOnly = null;
      OnImageFileOnTargetDrive = null;
      OnTargetSourceIdentical = null;
      OnSourceVolumeWasAlsoBootable = null;
      OnClearTargetDrive = null;
      OnClearTargetDriveOnRecoveryPartition = null;
      OnDataInImageChanged = null;
      OnConvertMultipleDiskVolume = null;
      OnIdenticalSourceTargetImagefile = null;
      OnDissolveVhdDiskSignatureCollision = null;
      OnTargetFilesystemDifferFromSource = null;
      OnDefineTargetVolumeSize = null;
      OnCreateTargetDriveIdenticalWithSource = null;
      OnProcessOnlyTheSelectedDisk = null;
      OnCannotBeReadImageOrPart = null;
      OnCannotBeReadImagePartLastSplit = null;
      OnIgnoreSystemReservedBootmgrPartition = null;
      OnImagePartExists = null;
      OnOptionalHasSplittedAnImageDevice = null;
    }


    /// <summary>
    /// Processess the passed status values to communicate the status of the current running process.
    /// </summary>
    /// <param name="message">Message identifier; its module part selects the evaluating method.</param>
    /// <param name="status">Status value of the message.</param>
    /// <param name="largeStatus">Large status value of the message.</param>
    /// <param name="variable">Variable text of the message.</param>
    /// <param name="globalScope">Defines whether the message has global scope.</param>
    private static int ProcessStatus(ulong message, ulong status, ulong largeStatus, string variable, bool globalScope) {
      // Structure containing all information for the current process.
      DiskImageEALStatus engineStatus = new DiskImageEALStatus(message, status, largeStatus, variable, globalScope);
      // Provides an information for the calling process to decide about breaking the process.
      DiskImageEALStatus.ResultEnum? result = DiskImageEALStatus.ResultEnum.Success;

      // The module part of the message id picks the evaluator, e.g. 7003 goes to the image handler
      // and 18001 to the file system handler. An unknown module leaves the result at Success, so
      // the engine continues.
      switch (engineStatus.ModuleID) {
        case (ulong)1: result = ProcessBasementStatus(engineStatus); break;
        case (ulong)5: result = ProcessSystemStatus(engineStatus); break;
        case (ulong)7: result = ProcessImageStatus(engineStatus); break;
        case (ulong)18: result = ProcessFsInterpreterStatus(engineStatus); break;
        case (ulong)25: result = ProcessBackupStatus(engineStatus); break;
        case (ulong)99: result = InternalStatus(engineStatus); break;
      }
      // The enum value goes back to the engine as an int; only the file system handlers can return
      // anything other than Success.
      return (int)result;
    }
    #endregion


    /// <summary>
    /// Validates an existing image file.
    /// </summary>
    /// <param name="filename">Name of an existing image file.</param>
    /// <param name="password">Provides the security options.</param>
    /// <returns>
    /// TRUE: Backup data is valid and can be used.
    /// FALSE: Image file has been checked and result is invalid.
    /// </returns>
    public int ValidateImage(string filename, System.Security.SecureString password = null) {
      try {
        // The factory key is looked up before the start message, so a failure in this lookup still
        // sends the end message from finally without a preceding start.
        ushort filesystemKey = GetDeviceFactoryKey("filesystem");
        // The start and end internal messages enclose the engine call, so
        // OnStartEALGlobalProcessing and OnEndEALGlobalProcessing subscribers see matching pairs.
        // The end message is sent in finally, even when the call throws.
        ProcessStatus(99001, 0, 0, string.Empty, true);
        // A null password is passed as an empty string, and the secure string is turned into a
        // plain managed string for the native call.
        return ValidateImage(imageInterface
                                  , filesystemKey
                                  , filename
                                  , (password != null ? Support.SecureStringEx.ConvertToString(password) : null) ?? string.Empty
                                  , CommunicateStatus
                                  , CommunicateCallback);
      }
      catch {
      }
      finally {
        ProcessStatus(99002, 0, 0, string.Empty, true);
      }
      // Reached only when an exception was swallowed; -1 tells the caller the call did not
      // complete. Unlike RestoreImage, this result does not pass through the silent error check.
      return -1;
    }


    /// <summary>
    /// Restores the contents of an image file to a target device.
    /// </summary>
    /// <param name="linkages">Holds the association of sources and their target volumes.</param>
    /// <param name="filename">Name of an existing image file.</param>
    /// <param name="password">hold the security options.</param>
    /// <returns>
    ///	TRUE: Backup has been successfully restored.
    ///	FALSE: Backup process has been aborted. 
    /// </returns>
    public int RestoreImage(TargetSourceLinkageList linkages, string filename, System.Security.SecureString password = null) {
      try {
        ProcessStatus(99001, 0, 0, string.Empty, true);
        // A zero result from the engine is still checked against the error channel, so depending
        // on SilentEngineErrorHandling a silent failure can become STATUS_UNSUCCESSFUL.
        return CheckSilentEngineError("RestoreImage", RestoreImage(imageInterface
                                                  , linkages.targetSourceLinkageList
                                                  , filename
                                                  , (password != null ? Support.SecureStringEx.ConvertToString(password) : null) ?? string.Empty
                                                  , CommunicateStatus
                                                  , CommunicateCallback));
      }
      catch {
      }
      finally {
        RescanDisks();
        ProcessStatus(99002, 0, 0, string.Empty, true);
      }
      // Reached only after an exception, such as a null linkages argument, which is swallowed by
      // the empty catch.
      return -1;
    }


    /// <summary>
    /// This method determines the current factory key of buil in image factory by name.
    /// </summary>
    public ushort GetBaseImageFactoryKey(string factory) {
      return GetBaseImageFactoryKey(imageInterface, factory);
    }


    /// <summary>
    /// This method determines the current factory key of built-in device factory by name.
    /// </summary>
    public ushort GetDeviceFactoryKey(string imageFactoryKey) {
      return GetDeviceFactoryKey(imageInterface, imageFactoryKey);
    }


    /// <summary>
    /// This method queries the from internal engine interface whether extended error information is available or not.
    /// </summary>
    /// <returns>
    ///	TRUE: Error information is available and can be queried using <see cref="GetImageErrorInformation"/> method.
    ///	FALSE: No error information is available.
    /// </returns>
    public bool HasImageErrorInformation() {
      return HasErrorInformation(imageInterface);
    }


    /// <summary>
    /// This method queries the extended error information from the internal engine interface.
    /// </summary>
    /// <returns>A string containing the error description.</returns>
    public string GetImageErrorInformation() {
      // The engine fills a buffer of at most STRINGBUILDER_INITIAL_SIZE characters, and the
      // capacity is passed so it cannot write more.
      System.Text.StringBuilder text = new System.Text.StringBuilder(STRINGBUILDER_INITIAL_SIZE);
      GetErrorInformation(imageInterface, text, text.Capacity);
      return text.ToString();
    }


    /// <summary>
    ///	Sets files in source and/or target drive to be ignored by the restore.
    /// </summary>
    /// <param name="filename">
    ///	Files or directories to be excluded from the restore of image data.
    ///	Allows both kinds, filenames (partial or complete) and directories.
    /// </param>
    public void SetIgnoredFile(string filename) {
      SetIgnoredFile(imageInterface, filename);
    }


    /// <summary>
    /// This method sets the list of ignored files to empty.
    ///	Removes all entries of the ignore list.
    /// </summary>
    public void ClearIgnoredFiles() {
      ClearIgnoredFiles(imageInterface);
    }


    /// <summary>
    /// Initiates a storage interface.
    /// </summary>
    public void InitializeStorage() {
      InitializeStorage(storageInterface);
    }

    /// <summary>
    /// Sets the stored initialized devices.
    /// </summary>
    /// <param name="devices"></param>
    public void SetInitializedStorageDevices(ushort devices) {
      SetInitializedStorageDevices(storageInterface, devices);
    }


    /// <summary>
    /// Gets the detected storage drives in total as list.
    /// </summary>
    /// <remarks>
    ///	This function no longer detects the drives or checks encryption status for each drive.
    ///	If one or both are true, call RescanDisks() before using this function.
    /// </remarks>
    /// <returns>Total number of detected storage drivess.</returns>
    public ulong GetDriveCount() {
      return GetDriveCount(storageInterface);
    }


    /// <summary>
    /// This function provides the found storage drives as dynamically allocated array. 
    /// </summary>
    /// <remarks>
    ///	The count of storage drives is determined by <see cref="GetDriveCount"/> function.
    ///	The callers responsibility to free this array by eng_FreeList function.
    ///	This function no longer detects the drives or checks encryption status for each drive.
    ///	If required, call <see cref="RescanDisks"/> before using this function.
    /// </remarks>
    /// <returns>Pointer to structure containing further information to the provided storage disk.</returns>
    public System.IntPtr GetDriveList() {
      return GetDriveList(storageInterface);
    }


    /// <summary>
    ///	Gets the storage drives' vendor model description.
    /// </summary>
    /// <param name="drive">A storage drive object.</param>
    /// <returns>A sting containing the drive description.</returns>
    public string GetDriveModel(System.IntPtr drive) {
      // No capacity is passed here, so the buffer must be at least as large as the engine writes
      // for this field.
      System.Text.StringBuilder text = new System.Text.StringBuilder(STRINGBUILDER_INITIAL_SIZE);
      GetDriveModel(drive, text);
      return text.ToString();
    }


    /// <summary>
    /// Gets the storage drives' vendor serial number.
    /// </summary>
    /// <param name="drive">A storage drive object.</param>
    /// <returns>A sting containing the drive serial number.</returns>
    public string GetDriveSerialNumber(System.IntPtr drive) {
      System.Text.StringBuilder text = new System.Text.StringBuilder(STRINGBUILDER_INITIAL_SIZE);
      GetDriveSerialNumber(drive, text);
      return text.ToString();
    }


    /// <summary>
    /// Gets the storage drives' vendor internal GUID, if existent.
    /// </summary>
    /// <param name="drive">A storage drive object.</param>
    /// <returns>A sting containing the storage drives' UID.</returns>
    public string GetDriveGuid(System.IntPtr drive) {
      System.Text.StringBuilder text = new System.Text.StringBuilder(STRINGBUILDER_INITIAL_SIZE);
      GetDriveGuid(drive, text);
      return text.ToString();
    }


    /// <summary>
    /// Gets the storage drives' volume name.
    ///	In GPT case, the volume name is defined during partitioning.
    ///	This is normally an optional value.
    /// </summary>
    /// <param name="volume">A storage volume object.</param>
    /// <returns>A string containing the storage drive volume GUID or "no access" in case of unreadable drives.</returns>
    public string GetDriveVolumeName(System.IntPtr volume) {
      System.Text.StringBuilder text = new System.Text.StringBuilder(STRINGBUILDER_INITIAL_SIZE);
      GetDriveVolumeName(volume, text);
      return text.ToString();
    }


    /// <summary>
    /// Gets the storage drives' volume label.
    /// </summary>
    /// <param name="volume">A storage volume object.</param>
    /// <returns>A string containing the storage drive volume label or "no access" in case of unreadable drives.</returns>
    public string GetDriveVolumeLabel(System.IntPtr volume) {
      System.Text.StringBuilder text = new System.Text.StringBuilder(STRINGBUILDER_INITIAL_SIZE);
      GetDriveVolumeLabel(volume, text);
      return text.ToString();
    }


    /// <summary>
    /// Refresh information about available hardware. This function SHOULD be called to get actual data.
    /// If we have a call to this function, we can skip callbacks to various device state detection methods
    ///	like us=ui AST volume guid=unknown or something comparable.
    /// </summary>
    /// <returns>A flag whether the operation has been successfully completed.</returns>
    public bool RescanDisks() {
      return RescanDisks(storageInterface);
    }


    /// <summary>
    ///	Gets a flag whether the storage interface has a detailed error description available. 
    /// </summary>
    /// <returns>A logical value indicating whether such information is available or not.</returns>
    public bool HasStorageErrorInformation() {
      return HasErrorInformation(storageInterface);
    }


    /// <summary>
    ///	Gets the storage interfaces' detailed error description. 
    /// </summary>
    /// <returns>A string containing the error description.</returns>
    public string GetStorageErrorInformation() {
      System.Text.StringBuilder text = new System.Text.StringBuilder(STRINGBUILDER_INITIAL_SIZE);
      GetErrorInformation(storageInterface, text, text.Capacity);
      return text.ToString();
    }


    /// <summary>
    ///	This method queries the storage interface for the list of drives and returns it as List of objects.
    /// </summary>
    /// <param name="refresh">Defines whether to refresh physical disk drives and/or assumed storage device, default is FALSE.</param>
    /// <param name="wantedDevices">Declares the storage types to be validated; may be volumes found on a given drive 
    /// or volumes found on any storage device on the system.</param>
    /// <returns>A GenericObjectList structure containing Drive classes with detected physiscal storage drives.</returns>
    public Lib.DriveList GetDriveList(bool refresh = false, StorageDevice wantedDevices = StorageDevice.DefaultDevices) {
      return new Lib.DriveList(GetStorageDriveList(storageInterface, refresh, (ushort)wantedDevices));
    }


    /// <summary>
    /// This method queries the storage interface for the list of drives and returns it as List of objects.
    /// </summary>
    /// <param name="refresh">Defines whether to refresh physical disk drives and/or assumed storage device, default is FALSE.</param>
    /// <param name="wantedDevices">Declares the storage types to be validated; may be volumes found on a given drive 
		/// or volumes found on any storage device on the system.</param>
    /// <returns>A Volume class containing detected storage volumes.</returns>
    public Lib.VolumeList GetVolumeList(bool refresh = false, StorageDevice wantedDevices = StorageDevice.DefaultDevices) {
      return new Lib.VolumeList(GetStorageVolumeList(storageInterface, refresh, (ushort)wantedDevices), false);
    }


    /// <summary>
    /// Gets the list of initialized drives as GenericObjectList.
    /// </summary>
    /// <returns>The intialized drive generic object list.</returns>
    public Lib.DriveList GetInitializedDriveList() {
      return new Lib.DriveList(GetInitializedDrives(storageInterface));
    }


    /// <summary>
    ///	Gets the list of initialized volumes as GenericObjectList.
    /// </summary>
    /// <returns>The intialized drive generic object list.</returns>
    public Lib.VolumeList GetInitializedVolumeList() {
      return new Lib.VolumeList(GetInitializedVolumes(storageInterface), false);
    }


    /// <summary>
    /// Gets the initialized storage devices with their volumes and contents.
    /// </summary>
    /// <returns>
    ///	A <c>StorageDevice</c> flag giving the all storage types initialized since the last
    ///	storage interface initializing.</returns>
    public StorageDevice GetInitializedStorageDevices() {
      return (StorageDevice)GetInitializedStorageDevices(storageInterface);
    }


    /// <summary>
    /// This methods allows to  query the Storage interface for the Drive by it's name.
    /// </summary>
    /// <param name="driveLetter">Drive letter.</param>
    /// <returns>Storage volume object or NULL on error.</returns>
    public Lib.Volume FindStorageVolume(char driveLetter) {
      System.IntPtr storageObject = StorageFindVolumeByLetter(storageInterface, driveLetter);
      // A zero pointer from the engine means not found and is mapped to null; callers must check
      // for null.
      return storageObject == System.IntPtr.Zero ? null : new Lib.Volume(storageObject);
    }

    /// <summary>
    /// This methods allows to  query the Storage interface for the Drive by it's name.
    /// </summary>
    /// <param name="identifier">Identifier uniquely describing the storage volume wanted.</param>
    /// <param name="identifierType">Type of identifier provided.</param>
    /// <returns>Storage volume object or NULL on error.</returns>
    public Lib.Volume FindStorageVolume(string identifier, StringIdentifier identifierType) {
      System.IntPtr storageObject = StorageFindVolumeByString(storageInterface, identifier, (ushort)identifierType);
      return storageObject == System.IntPtr.Zero ? null : new Lib.Volume(storageObject);
    }


    /// <summary>
    /// This methods allows to  query the Storage interface for the Drive by it's name.
    /// </summary>
    /// <param name="driveNumber">Drive number.</param>
    /// <returns>Storage drive object or NULL on error.</returns>
    public Lib.Drive FindStorageDrive(uint driveNumber) {
      System.IntPtr storageObject = StorageFindDriveByNumber(storageInterface, driveNumber);
      return storageObject == System.IntPtr.Zero ? null : new Lib.Drive(storageObject);
    }


    /// <summary>
    /// This methods allows to  query the Storage interface for the Drive by it's name.
    /// </summary>
    /// <param name="identifier">Identifier uniquely describing the storage drive wanted.</param>
    /// <param name="identifierType">Type of identifier provided.</param>
    /// <returns>Storage drive object or NULL on error.</returns>
    public Lib.Drive FindStorageDrive(string identifier, StringIdentifier identifierType) {
      System.IntPtr storageObject = StorageFindDriveByString(storageInterface, identifier, (ushort)identifierType);
      return storageObject == System.IntPtr.Zero ? null : new Lib.Drive(storageObject);
    }


    /// <summary>
    /// This methods allows to  query the Storage interface for the Drive by it's name.
    /// </summary>
    /// <param name="driveNumber">Drive number.</param>
    /// <param name="regionStart">Region starting offset containing physical distance start.</param>
    /// <returns>Storage Drive object or NULL on error.</returns>
    public Lib.Region FindStorageRegion(uint driveNumber, ulong regionStart) {
      System.IntPtr storageObject = StorageFindRegionByDriveAndOffset(storageInterface, driveNumber, regionStart);
      return storageObject == System.IntPtr.Zero ? null : new Lib.Region(storageObject);
    }


    /// <summary>
    /// This methods allows to  query the Storage interface for the Drive by it's name.
    /// </summary>
    /// <param name="identifier">Identifier uniquely describing the storage drive wanted.</param>
    /// <param name="identifierType">Type of identifier provided.</param>
    /// <param name="regionStart">Region starting offset containing physical distance start.</param>
    /// <returns>Storage Drive object or NULL on error.</returns>
    public Lib.Region FindStorageRegion(string identifier, StringIdentifier identifierType, ulong regionStart) {
      System.IntPtr storageObject = StorageFindRegionByString(storageInterface, identifier, (ushort)identifierType, regionStart);
      return storageObject == System.IntPtr.Zero ? null : new Lib.Region(storageObject);
    }


    /// <summary>
    ///	This method detects all drive letters currently not in use.
    /// </summary>
    /// <remarks>
    /// Previous user assigned drive letters are preferred and are returned first 
    /// unless they are currently in use and may be used by detected volumes.
    /// </remarks>
    /// <returns>
    /// A list with drive letters not in use.
    /// </returns>
    public System.Collections.Generic.List<char> GetStorageUnusedDriveLetters() {
      System.Collections.Generic.List<char> unusedLetters = new System.Collections.Generic.List<char>();
      // Each entry holds the letter as its first character; empty entries are skipped, so the list
      // can be shorter than the engine's list.
      foreach (string entry in ToStringList(GetStorageUnusedDriveLetters(storageInterface), true)) {
        if (entry.Length > 0) {
          unusedLetters.Add(entry[0]);
        }
      }
      return unusedLetters;
    }


    /// <summary>
    ///	This method detects the next available unused drive letter.
    /// </summary>
    /// <remarks>
    ///	The function prefers drive letters detected at last initializaton and assigned 
    ///	to the options drives byuser EALs (like backup or restore destinations). 
    ///	If the prefered drive letter is not available, the next available - means not 
    ///	assigned to any storage - but prefered drive letter is returned.
    ///	The function prevents assigning unused drive letters at class initialization 
    ///	lasting drive letters to any removable drive.
    /// </remarks>
    /// <returns>
    ///	A <c>char</c> value of the next unallocated drive letter or 0 on error.
    ///	Use <see cref="GetStorageErrorInformation"/> to determine the error.
    /// </returns>
    public char GetNextUnusedDriveLetter() => GetNextUnusedDriveLetter(storageInterface);


    /// <summary>
    /// This method assigns a named drive letter to a volume.
    /// </summary>
    /// <remarks>
    ///	If the drive letter is in use (it is quite unusual), a warning is given and the operation is aborted. 
    ///	Please use <see cref="RescanDisks"/> to renew the storage interface after changing the drive letter.
    /// </remarks>
    /// <param name="volume">Volume to assign a new drive letter.</param>
    /// <param name="driveLetter">Drive letter to assign to the selected volume.
    ///	Use GetNextUnusedDriveLetter() to obtain a by-the-engine-preferred drive letter.
    /// </param>
    public int AssignDriveLetter(Volume volume, char driveLetter) => AssignDriveLetter(storageInterface, volume.diskImageObject, driveLetter);


    /// <summary>
    ///	This method assigns any drive letter to an offline operating system after changing the hive's signature.
    /// </summary>
    /// <remarks>
    ///	Any error meansimilar to the AssignDriveLetter function.
    ///	This fuction must be called after UpdateSidRegistry has been completed, 
    ///	but before or after changing the filesystem's volume identifier with respect to the File System Object.
    ///	That is, AssignDriveLetter function will accept any operating system drive 
    ///	no matter whether it has been updated or no
    /// </remarks>
    /// <param name="offlineOperatingSystem">If provided, STORAGE_VOLUME to assign a new drive letter, if NULL
    /// the engine will look for any known operating systems.</param>
    /// <returns>One of the following values: 0 = Success, !0 = Error.</returns>
    public int AssignDriveLetterFromOfflineOperatingSystem(Lib.Volume offlineOperatingSystem = null) => AssignDriveLetterFromOfflineOperatingSystem(storageInterface, offlineOperatingSystem != null ? offlineOperatingSystem.diskImageObject : System.IntPtr.Zero);


    /// <summary>
    ///	This methodallows to create a new partition in a previously read free region.
    /// </summary>
    /// <param name="region">A logical <c>Region</c> object that describes the area where a new volume shall be created.</param>
    /// <param name="partitionSize">Defines the newly created volume's target size in bytes.
    /// Shrinking or growing depends on the data in the source. If source is smaller than target,
    /// target space will be adjusted to source data. If target is smaller than source,
    /// target size will be enlarged to fit the complete source data.</param>
    /// <param name="partitionType">MBR partition type as defined by 'Microsoft Reserved Partition'.</param>
    /// <param name="createdVolume">Newly created <c>Volume</c> object (MS-DOS partition type as of input parameter or zero).</param>
    /// <param name="alignment">How to align the new volume;
    ///	0: Align to 1 KiB borders; 1:	Align to 1 MiB borders; 2: Microfost's default alignment (Windows versions before 2003), this option should be preferred.
    ///	Please note that we do always expect a value, zero defaults to WINDOWS_NT_ALIGNMENT, because GPT partition offset field we are using
    ///	accepts only 1KiB alignment. We can ignore partitions in between...
    /// </param> 
    /// <param name="driveLetter">The new volume's assigned <c>DriveLetter</c> of the WinNT boot manager.
    /// Use <see cref="GetNextUnusedDriveLetter"/> to obtain a by-the-engine-preferred drive letter.</param>
    public int CreatePartition(Lib.Region region, ulong partitionSize, byte partitionType, out Volume createdVolume, AlignmentType alignment = AlignmentType.DefaultWindowsAlignment, char driveLetter = '\0') {
      System.IntPtr storageObject = System.IntPtr.Zero;
      // The out pointer starts as zero, so if the engine does not set it the created volume is
      // null whatever the result code.
      int result = CreatePartitionInRegion(storageInterface, region.diskImageObject, partitionSize, partitionType, (ushort)alignment, driveLetter, ref storageObject);
      createdVolume = storageObject == System.IntPtr.Zero ? null : new Volume(storageObject);
      return result;
    }


    /// <summary>
    ///	This methodallows to create a new partition in the Master Boot Record.
    /// </summary>
    /// <param name="drive">A logical <c>Drive</c> object that describes the new volumes target drive.</param>
    /// <param name="partitionBegin">Defines the start offset of the new volume in bytes.</param>
    /// <param name="partitionSize">Defines the newly created volume's target size in bytes.
    /// Shrinking or growing depends on the data in the source. If source is smaller than target,
    /// target space will be adjusted to source data. If target is smaller than source,
    /// target size will be enlarged to fit the complete source data.</param>
    /// <param name="partitionType">MBR partition type as defined by 'Microsoft Reserved Partition'.</param>
    /// <param name="createdVolume">Newly created <c>Volume</c> object (MS-DOS partition type as of input parameter or zero).</param>
    /// <param name="alignment">How to align the new volume;
    ///	0: Align to 1 KiB borders; 1:	Align to 1 MiB borders; 2: Microfost's default alignment (Windows versions before 2003), this option should be preferred.
    ///	Please note that we do always expect a value, zero defaults to WINDOWS_NT_ALIGNMENT, because GPT partition offset field we are using
    ///	accepts only 1KiB alignment. We can ignore partitions in between...
    /// </param>
    /// <param name="driveLetter">The new volume's assigned <c>DriveLetter</c> of the WinNT boot manager.
    /// Use <see cref="GetNextUnusedDriveLetter"/> to obtain a by-the-engine-preferred drive letter.</param>
    public int CreatePartition(Lib.Drive drive, ulong partitionBegin, ulong partitionSize, byte partitionType, out Volume createdVolume, AlignmentType alignment = AlignmentType.DefaultWindowsAlignment, char driveLetter = '\0') {
      System.IntPtr storageObject = System.IntPtr.Zero;
      int result = CreatePartitionOnDrive(storageInterface, drive.diskImageObject, partitionBegin, partitionSize, partitionType, (ushort)alignment, driveLetter, ref storageObject);
      createdVolume = storageObject == System.IntPtr.Zero ? null : new Volume(storageObject);
      return result;
    }


    /// <summary>
    ///	This methodallows to create a new partition a GUID Partition Table.
    /// </summary>
    /// <param name="drive">A logical <c>Drive</c> object that describes the new volumes target drive.</param>
    /// <param name="partitionBegin">Defines the start offset of the new volume in bytes.</param>
    /// <param name="partitionSize">Defines the newly created volume's target size in bytes.
    /// Shrinking or growing depends on the data in the source. If source is smaller than target,
    /// target space will be adjusted to source data. If target is smaller than source,
    /// target size will be enlarged to fit the complete source data.</param>
    /// <param name="partitionType">GPT partition type GUID as provided by Microsoft</param>
    /// <param name="partitionName">Free-text label for the partition.</param>
    /// <param name="createdVolume">Newly created <c>Volume</c> object.</param>
    /// <param name="alignment">How to align the new volume;
    ///	0: Align to 1 KiB borders; 1:	Align to 1 MiB borders; 2: Microfost's default alignment (Windows versions before 2003), this option should be preferred.
    ///	Please note that we do always expect a value, zero defaults to WINDOWS_NT_ALIGNMENT, because GPT partition offset field we are using
    ///	accepts only 1KiB alignment. We can ignore partitions in between...
    /// </param>
    /// <param name="driveLetter">The new volume's assigned <c>DriveLetter</c> of the WinNT boot manager.
    /// Use <see cref="GetNextUnusedDriveLetter"/> to obtain a by-the-engine-preferred drive letter.</param>
    public int CreatePartition(Lib.Drive drive, ulong partitionBegin, ulong partitionSize, System.Guid partitionType, string partitionName, out Volume createdVolume, AlignmentType alignment = AlignmentType.DefaultWindowsAlignment, char driveLetter = '\0') {
      System.IntPtr storageObject = System.IntPtr.Zero;
      // The GUID is passed in its default string form, without braces.
      int result = CreatePartitionGpt(storageInterface, drive.diskImageObject, partitionBegin, partitionSize, partitionType.ToString(), partitionName, (ushort)alignment, driveLetter, ref storageObject);
      createdVolume = storageObject == System.IntPtr.Zero ? null : new Volume(storageObject);
      return result;
    }


    /// <summary>
    /// This method deletes a primary partition defined in the object passed.
    /// </summary>
    /// <param name="regionToDelete">Region to delete from the File System Object.
    /// This should be a partition region containing the file system, not the data or metadata.</param>
    /// <param name="unallocatedRegion">STORAGE_REGION of the newly 'free' space.</param>
    /// <returns>One of the following values: DEF_SUCCESS = Success, !DEF_SUCCESS = Error.
    ///	Use <see cref="GetStorageErrorInformation"/> to determine the error.</returns>
    public int DeletePartition(Lib.Region regionToDelete, out Region unallocatedRegion) {
      System.IntPtr storageObject = System.IntPtr.Zero;
      int result = DeletePartition(storageInterface, regionToDelete.diskImageObject, ref storageObject);
      // The freed region is returned only when the engine supplies one; otherwise it is null even
      // on success.
      unallocatedRegion = storageObject == System.IntPtr.Zero ? null : new Region(storageObject);
      return result;
    }


    /// <summary>
    /// This method grows a primary partition defined in the object passed.
    /// </summary>
    /// <param name="volumeToGrow">Volume to grow.</param>
    /// <param name="bytesToGrow">Space to add, pay attention to align the partition minimum
    ///	1K, 16K, 2048K, depending on the alignment used while creating the partition.</param>
    /// <returns>One of the following values: 0 = Success, !0 = Error.
    ///	Use <see cref="GetStorageErrorInformation"/> to determine the error.
    ///	Common errors are, beside from DEF_ERROR, DEF_SYSTEMERROR, DEF_NOTSUPPORTED and DEF_MEMORY:
    ///	- DEF_AUTHORISED			Too less space after the volume 
    ///	- DEF_INVALIDSPACE		Invalid storage space requested, e.g. less than 16K (NTFS)
    /// </returns>
    public int GrowPartition(Lib.Volume volumeToGrow, long bytesToGrow) => GrowPartition(storageInterface, volumeToGrow.diskImageObject, bytesToGrow);


    /// <summary>
    /// This function safely clears the passed pointer if it refers to an object in the list.
    ///	Otherwise the return value is FALSE and the pointer left untouched.
    ///	We need strict checking of passed parameters to guarantee availability of the entry
    ///	and that the pointer has not been changed inadvertedly.
    /// </summary>
    /// <param name="entry">Pointer to the entry to be removed if it is in this list.</param>
    public static bool FreeEntry(System.IntPtr entry) {
      // A zero pointer, or an engine that lacks the entry free export, returns false without
      // touching the pointer.
      if (entry == System.IntPtr.Zero || !HasFreeEalEntry.Value) {
        return false;
      }
      FreeEalEntryNative(entry);
      return true;
    }


    /// <summary>
    /// Safe wrapper around the native FreeList call. No-op on engine DLLs that
    /// do not export FreeList (mixed-version fallback).
    /// </summary>
    internal static void TryFreeList(System.IntPtr list) {
      if (list == System.IntPtr.Zero) return;
      // Whether the export exists is looked up once and cached in hasFreeList; without it the list
      // is not freed.
      if (!(hasFreeList ?? (hasFreeList = NativeExports.Exists("FreeList"))) == true) return;
      // Exceptions are swallowed because this runs as cleanup and must not hide the caller's
      // primary result.
      try { FreeList(list); } catch { /* best-effort cleanup */ }
    }


    /// <summary>
    /// Safe wrapper around the native FreeStringList call. No-op on engine DLLs
    /// that do not export FreeStringList.
    /// </summary>
    internal static void TryFreeStringList(System.IntPtr stringList) {
      if (stringList == System.IntPtr.Zero) return;
      // Cached like the FreeList check, and a missing export means nothing is freed.
      if (!(hasFreeStringList ?? (hasFreeStringList = NativeExports.Exists("FreeStringList"))) == true) return;
      try { FreeStringList(stringList); } catch { /* best-effort cleanup */ }
    }


    /// <summary>Raised whenever the engine under a silent policy reports a failure (see
    /// <see cref="DiskImageEAL.SilentEngineErrorHandling"/>).</summary>
    public static event Action<SilentEngineError> SilentEngineErrorDetected;

    /// <summary>The error of the most recent silent engine failure, or null.</summary>
    public static SilentEngineError LastSilentEngineError { get; private set; }

    /// <summary>uint overload for entry points declared as returning UINT32.
    /// Cast to int is safe: status values are small non-negative constants, never wrapped HRESULTs.</summary>
    internal static uint CheckSilentEngineError(string operation, uint result) => (uint)CheckSilentEngineError(operation, (int)result);


    /// <summary>
    /// Shared post-call hook: converts a failure reported with an unreadable error channel into a
    /// nonzero managed status (when the layer default policy is Fail) and raises
    /// SilentEngineErrorDetected. Returns a status to propagate.
    /// </summary>
    internal static int CheckSilentEngineError(string operation, int result) {
      // Cleared first so a caller reading LastSilentEngineError after this call never sees an
      // error left over from an earlier operation; it is set again only when the policy path
      // raises a new one.
      LastSilentEngineError = null;
      return EvaluateSilentEngineError(operation, result, SilentEngineErrorHandling,
        () => HasErrorInformation(imageInterface),
        op => ReadSilentEngineError(op),
        error => { LastSilentEngineError = error; RaiseSilentEngineError(error); });
    }

    /// <summary>
    /// Policy core, engine- and I/O-independent and therefore unit-testable: with Fail policy a 0
    /// result whose engine-interface channel reports an error is converted to STATUS_UNSUCCESSFUL.
    /// </summary>
    internal static int EvaluateSilentEngineError(string operation, int result, SilentEngineErrorPolicy policy, Func<bool> hasErrorInformation, Func<string, SilentEngineError> readError, Action<SilentEngineError> raise) {
      // Only a zero result can be a silent failure: a nonzero result already reports an error and
      // is passed through unchanged, and the Ignore policy skips all inspection of the error
      // channel.
      if (result != 0 || policy == SilentEngineErrorPolicy.Ignore) return result;

      bool reported;
      // If the engine's error query itself throws, the original result is kept rather than turning
      // a reported success into a failure on an unreadable channel.
      try { reported = hasErrorInformation(); } catch { return result; }
      if (!reported) return result;

      SilentEngineError error;
      // A failing read of the error details still raises the event, with an empty text and the
      // invalid-code markers for both engine and NT status codes, so listeners learn that an error
      // was flagged.
      try { error = readError(operation); } catch { error = new SilentEngineError(operation, string.Empty, EngineErrors.INVALID_ERROR_CODE, NtStatusErrors.INVALID_ERROR_CODE); }
      raise(error);
      // Only the Fail policy turns the zero result into STATUS_UNSUCCESSFUL; any other non-Ignore
      // policy raises the event but keeps the original zero result.
      return policy == SilentEngineErrorPolicy.Fail ? STATUS_UNSUCCESSFUL : result;
    }

    private static SilentEngineError ReadSilentEngineError(string operation) {
      // Error text is read from the image interface only, into a buffer of SilentErrorTextCapacity
      // characters.
      StringBuilder text = new StringBuilder(SilentErrorTextCapacity);
      GetErrorInformation(imageInterface, text, text.Capacity);
      return new SilentEngineError(operation, text.ToString(), GetEngineError(), GetNTSTATUS());
    }

    private static void RaiseSilentEngineError(SilentEngineError error) {
      // A throwing listener is ignored so the silent error path still returns its status.
      try { SilentEngineErrorDetected?.Invoke(error); } catch { /* a listener must not break the silent path further */ }
    }



    /// <summary>
    /// Invokes the registered engine callback safely. A callback that throws is reported through
    /// CallbackFailed (when subscribed) and answered as if it wished to continue, so the calling
    /// engine process does not abort because of a misbehaving managed listener.
    /// </summary>
    private static int GuardEngineCallback(string kind, System.Func<int> handler, int answerOnFailure) {
      // Any exception is reported through CallbackFailed and answered with answerOnFailure, so the
      // engine carries on instead of aborting.
      try {
        return handler();
      }
      catch (System.Exception ex) {
        // The report is guarded as well, so a throwing CallbackFailed subscriber cannot push an
        // exception back into the engine.
        try { CallbackFailed?.Invoke(kind, ex); } catch { /* reporting must never throw into the engine */ }
        return answerOnFailure;
      }
    }


    /// <summary>
    /// Raised when an unmanaged engine callback (status/comprehensive/file system) raised a
    /// managed exception. Such exceptions must never propagate across the unmanaged engine
    /// boundary; they are caught, reported here and answered with a continue response.
    /// </summary>
    public static event System.Action<string, System.Exception> CallbackFailed;
  }
}
