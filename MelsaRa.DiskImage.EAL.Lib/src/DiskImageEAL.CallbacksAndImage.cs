using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security;

using MelsaRa.DiskImage.EAL.Lib.Support;


namespace MelsaRa.DiskImage.EAL.Lib
{
	public partial class DiskImageEAL
    {
        #region private functions

        /// <summary>
        /// Handles engine prompts whose IDs fall in the 25000 range. Each known ID is forwarded to
        /// the matching host event, and the event's answer becomes the return value. If nobody
        /// subscribed to the event, the null-conditional call yields null, and GetValueOrDefault
        /// then turns that into the enum's zero value. An ID not listed here keeps the initial
        /// Success value.
        /// </summary>
        private static int ProcessBackupCallback(ulong messageID, string bufferToShow, ref string bufferToFill)
        {
            // Starts as Success so that an unlisted ID inside the backup range still returns a
            // defined answer. A listed ID with no subscriber overwrites this with null instead.
            DiskImageEALStatus.ResultEnum? returnValue = DiskImageEALStatus.ResultEnum.Success;
            switch (messageID)
            {
                // 25251  IDS_BACKUPEXIST
                case 25251:
                    returnValue = OnBackupFileExist?.Invoke(bufferToShow, ref bufferToFill);
                    break;
                // 25252  IDS_BACKUPNOTEXIST
                case 25252:
                    returnValue = OnBackupFileNotFound?.Invoke(bufferToShow, ref bufferToFill);
                    break;
                // 25253  IDS_TARGETDISKFULLREMOVABLE
                case 25253:
                    returnValue = OnTargetDeviceFullRemovable?.Invoke(bufferToShow, ref bufferToFill);
                    break;
                // 25254  IDS_TARGETDISKFULLNONREMOVABLE
                case 25254:
                    returnValue = OnTargetDeviceFullNonRemovable?.Invoke(bufferToShow, ref bufferToFill);
                    break;
                // 25255  IDS_BACKUPPWDREQUIRED
                case 25255:
                    returnValue = OnBackupPasswordRequired?.Invoke(bufferToShow, ref bufferToFill);
                    break;
                // 25256  IDS_TARGETSIZEINVALID
                case 25256:
                    returnValue = OnInvalidTargetFreeSize?.Invoke(bufferToShow, ref bufferToFill);
                    break;
                // 25257  IDS_CONFIRMOVERWRITE
                case 25257:
                    returnValue = OnOverwriteTargetData?.Invoke(bufferToShow, ref bufferToFill);
                    break;
                // 25259  IDS_BACKUP_SET_CHANGED
                case 25259:
                    returnValue = OnDataInBackupChanged?.Invoke(bufferToShow, ref bufferToFill);
                    break;
                // 25260  IDS_CANNOTOPENFILE_ENG
                case 25260:
                    returnValue = OnCouldNotOpenSourceFile?.Invoke(bufferToShow, ref bufferToFill);
                    break;
                // 25261  IDS_CANNOTREADFROMFILE
                case 25261:
                    returnValue = OnCouldNotReadFromSourceFile?.Invoke(bufferToShow, ref bufferToFill);
                    break;
                // 25262  IDS_SKIP_DAMAGED_ENTRIES
                case 25262:
                    returnValue = OnSkipDamagedEntries?.Invoke(bufferToShow, ref bufferToFill);
                    break;
                // 25499  IDS_OPTIONALHASDEVICE
                case 25499:
                    returnValue = OnOptionalHasSplittedAnBackupDevice?.Invoke(bufferToShow, ref bufferToFill);
                    break;
                // Callback Not handled
                default:
                    {
                        break;
                    }
            }
            // A null result (a listed ID with no subscriber) becomes the numeric value 0 here,
            // which is not necessarily the value of Success.
            return (int)returnValue.GetValueOrDefault();
        }

        /// <summary>
        /// Entry point the native engine calls for every question prompt. The dispatch runs inside
        /// GuardEngineCallback, tagged "question" and with 0 as the value passed alongside it, so
        /// an exception thrown by a host handler is not passed straight into the native caller.
        /// </summary>
        internal static int CommunicateCallback(IntPtr param)
        {
            return GuardEngineCallback(
    "question",
    () => DispatchCallback(param),
    0);
        }

        /// <summary>
        /// Reads the native COMMUNICATE_CALLBACK structure behind param, asks the host for a
        /// decision, and writes the host's reply text back into the same native memory.
        /// </summary>
        private static int DispatchCallback(IntPtr param)
        {
            var callbackObject = (COMMUNICATE_CALLBACK?)Marshal.PtrToStructure(param, typeof(COMMUNICATE_CALLBACK));
            // Returning 1 here tells the engine to cancel the prompt when the structure cannot be
            // read.
            if (callbackObject == null || callbackObject == null)
                return 1; // fail => engine cancels

            // The text shown to the user is a UTF-16 string owned by the engine. It is copied into
            // managed memory before any handler runs.
            var bufferToShow = Marshal.PtrToStringUni(callbackObject.Value.bufferToShow);
            // Starts empty so that an answer is always written back, even when no handler fills
            // the buffer.
            string? bufferToFill = string.Empty;

            // A null display text is passed on as an empty string, so handlers never receive null.
            int decision = ProcessCallback(callbackObject.Value.messageID, bufferToShow ?? "", ref bufferToFill);

            // The reply is copied into unmanaged UTF-16 memory, because the engine reads it
            // through a raw pointer after this call returns.
            IntPtr nativeString = Marshal.StringToHGlobalUni(bufferToFill);
            // A fresh structure is built here, so only bufferToFill carries data. Every other
            // field is written back with its default value.
            callbackObject = new COMMUNICATE_CALLBACK { bufferToFill = nativeString };
            // fDeleteOld is false, so nothing the old structure pointed to is released by this
            // call.
            Marshal.StructureToPtr(callbackObject, param, false);

            return ToEngineAnswer(decision);
        }

        /// <summary>
        /// Flips the managed decision into the engine's convention. A decision of 0 becomes 1, and
        /// any other value becomes 0. For example, a handler result of 0 yields 1, and a result of
        /// 2 yields 0.
        /// </summary>
        internal static int ToEngineAnswer(int answer)
        {
            int outputMessage = answer == 0 ? 1 : 0;
            return outputMessage;
        }
        /// <summary>
        /// Routes a prompt by its thousands group: messageID / 1000. For example, 7251 / 1000 gives
        /// 7, and 23499 / 1000 gives 23. Both of these go to the image handler. 21xxx goes to the
        /// system handler and 25xxx goes to the backup handler. Any other group returns 0, which
        /// ToEngineAnswer turns into 1.
        /// </summary>
        internal static int ProcessCallback(ulong messageID, string bufferToShow, ref string bufferToFill)
        {
            int returnValue = 0;
            // The division is integer division on ulong, so IDs below 1000 end up in group 0 and
            // fall through to the default case.
            switch (messageID / 1000)
            {
                // Image Callbacks
                case 7: 
                // Groups 7 and 23 share one handler, because ProcessImageCallback switches on the
                // full ID and covers both ranges.
                case 23:
                    {
                        returnValue = ProcessImageCallback(messageID, bufferToShow, ref bufferToFill);
                        break;
                    }
                // System Callbacks
                case 21: 
                    {
                        returnValue = ProcessSystemCallback(messageID, bufferToShow, ref bufferToFill);
                        break;
                    }
                // Backup Callbacks
                case 25:
                    {
                        returnValue = ProcessBackupCallback(messageID, bufferToShow, ref bufferToFill);
                        break;
                    }
                // Callback Not handled
                default:
                    {
                        break;
                    }
            }
            return returnValue;
        }

        /// <summary>
        /// Handles image prompts with IDs in the 7000 and 23000 ranges. The same rules as the
        /// backup handler apply: a listed ID with no subscriber returns the enum's zero value, and
        /// an unlisted ID returns Success.
        /// </summary>
        private static int ProcessImageCallback(ulong messageID, string bufferToShow, ref string bufferToFill)
        {
            DiskImageEALStatus.ResultEnum? returnValue = DiskImageEALStatus.ResultEnum.Success;

            switch (messageID)
            {
                // 7251  IDS_IMAGEEXIST
                case 7251: 
                    {
                        returnValue = OnImageFileExist?.Invoke(bufferToShow, ref bufferToFill);
                        break;
                    }
                // 7252  IDS_IMAGENOTEXIST
                case 7252: 
                    {
                        returnValue = OnImageFileNotFound?.Invoke(bufferToShow, ref bufferToFill);
                        break;
                    }
                // 7253  IDS_TARGETDISKFULLREMOVABLE
                case 7253: 
                    {
                        // Shares its host events with backup prompts 25253, 25254, 25256 and
                        // 25257. A subscriber therefore cannot tell from the event alone whether
                        // an image or a backup operation raised the prompt.
                        returnValue = OnTargetDeviceFullRemovable?.Invoke(bufferToShow, ref bufferToFill);
                        break;
                    }
                // 7254  IDS_TARGETDISKFULLNONREMOVABLE
                case 7254: 
                    {
                        returnValue = OnTargetDeviceFullNonRemovable?.Invoke(bufferToShow, ref bufferToFill);
                        break;
                    }
                // 7255  IDS_SOURCEONTARGET
                case 7255: 
                    {
                        returnValue = OnImageFileOnSourceVolume?.Invoke(bufferToShow, ref bufferToFill);
                        break;
                    }
                // 7256  IDS_TARGETONSOURCE
                case 7256: 
                    {
                        returnValue = OnImageFileOnTargetVolume?.Invoke(bufferToShow, ref bufferToFill);
                        break;
                    }
                // 7257  IDS_IMGPWDREQUIRED
                case 7257: 
                    {
                        returnValue = OnImagePasswordRequired?.Invoke(bufferToShow, ref bufferToFill);
                        break;
                    }
                // 7258  IDS_REGISTRYONLY
                case 7258: 
                    {
                        returnValue = OnChangeRestoredRegistriesOnly?.Invoke(bufferToShow, ref bufferToFill);
                        break;
                    }
                // 7259  IDS_TARGETONSOURCEDRIVE
                case 7259: 
                    {
                        returnValue = OnImageFileOnTargetDrive?.Invoke(bufferToShow, ref bufferToFill);
                        break;
                    }
                // 7260  IDS_TARGET_EQ_SOURCE
                case 7260: 
                    {
                        returnValue = OnTargetSourceIdentical?.Invoke(bufferToShow, ref bufferToFill);
                        break;
                    }
                // 7261  IDS_SRC_BOOTVOL_REIMAGED
                case 7261: 
                    {
                        returnValue = OnSourceVolumeWasAlsoBootable?.Invoke(bufferToShow, ref bufferToFill);
                        break;
                    }
                // 7262  IDS_CLEARDRIVE
                case 7262: 
                    {
                        returnValue = OnClearTargetDrive?.Invoke(bufferToShow, ref bufferToFill);
                        break;
                    }
                // 7263  IDS_CLEARDRIVEONHPRECOOVERY
                case 7263: 
                    {
                        returnValue = OnClearTargetDriveOnRecoveryPartition?.Invoke(bufferToShow, ref bufferToFill);
                        break;
                    }
                // 7264  IDS_TARGETSIZEINVALID
                case 7264: 
                    {
                        returnValue = OnInvalidTargetFreeSize?.Invoke(bufferToShow, ref bufferToFill);
                        break;
                    }
                // 7265  IDS_CONFIRMOVERWRITE
                case 7265: 
                    {
                        returnValue = OnOverwriteTargetData?.Invoke(bufferToShow, ref bufferToFill);
                        break;
                    }
                // 7266  IDS_IMAGE_SET_CHANGED
                case 7266: 
                    {
                        returnValue = OnDataInImageChanged?.Invoke(bufferToShow, ref bufferToFill);
                        break;
                    }
                // 7267  IDS_CONVERT_MULTIPLE_DISK
                case 7267: 
                    {
                        returnValue = OnConvertMultipleDiskVolume?.Invoke(bufferToShow, ref bufferToFill);
                        break;
                    }
                // 7268  IDS_SOURCE_EQ_TARGET_IMAGE
                case 7268: 
                    {
                        returnValue = OnIdenticalSourceTargetImagefile?.Invoke(bufferToShow, ref bufferToFill);
                        break;
                    }
                // 7269  IDS_DISSOLVEVHDSIGNATURECOLLISION
                case 7269: 
                    {
                        returnValue = OnDissolveVhdDiskSignatureCollision?.Invoke(bufferToShow, ref bufferToFill);
                        break;
                    }
                // 7270  IDS_DESTTARGETFILESYSTEMDIFFERS
                case 7270: 
                    {
                        returnValue = OnTargetFilesystemDifferFromSource?.Invoke(bufferToShow, ref bufferToFill);
                        break;
                    }
                // 7271  IDS_DEFINEDESTVOLSIZE
                case 7271: 
                    {
                        returnValue = OnDefineTargetVolumeSize?.Invoke(bufferToShow, ref bufferToFill);
                        break;
                    }
                // 7272  IDS_CREATEDESTDRIVEIDENTICAL
                case 7272: 
                    {
                        returnValue = OnCreateTargetDriveIdenticalWithSource?.Invoke(bufferToShow, ref bufferToFill);
                        break;
                    }
                // 7273  IDS_PROCESSONLYSELECTEDDRIVE
                case 7273: 
                    {
                        returnValue = OnProcessOnlyTheSelectedDisk?.Invoke(bufferToShow, ref bufferToFill);
                        break;
                    }
                // 7274  IDS_IMAGEORPARTNOTREADABLE
                case 7274: 
                    {
                        returnValue = OnCannotBeReadImageOrPart?.Invoke(bufferToShow, ref bufferToFill);
                        break;
                    }
                // 7275  IDS_NEXTSPLITNOTREADABLE
                case 7275: 
                    {
                        returnValue = OnCannotBeReadImagePartLastSplit?.Invoke(bufferToShow, ref bufferToFill);
                        break;
                    }
                // This case has no ID comment like its neighbours. It is forwarded to
                // OnIgnoreSystemReservedBootmgrPartition.
                case 7276:
                    {
                        returnValue = OnIgnoreSystemReservedBootmgrPartition?.Invoke(bufferToShow, ref bufferToFill);
                        break;
                    }
                // 7277  IDS_IMAGEPARTEXIST
                case 7277:  
                    {
                        returnValue = OnImagePartExists?.Invoke(bufferToShow, ref bufferToFill);
                        break;
                    }
                // 7499  IDS_OPTIONALHASDEVICE
                case 7499: 
                    {
                        returnValue = OnOptionalHasSplittedAnImageDevice?.Invoke(bufferToShow, ref bufferToFill);
                        break;
                    }
                // 23251  IDS_OPTIONALNODATAPROTECTION
                case 23251: 
                    {
                        returnValue = OnCreateImageWithoutDataProtection?.Invoke(bufferToShow, ref bufferToFill);
                        break;
                    }
                // 23252  IDS_OPTIONLCACHEOVERFLOW
                case 23252: 
                    {
                        returnValue = OnSnapshotCacheOverflow?.Invoke(bufferToShow, ref bufferToFill);
                        break;
                    }
                // 23253  IDS_DATAPROTCACHE
                case 23253: 
                    {
                        returnValue = OnDataProtectionChangedDuringProcessing?.Invoke(bufferToShow, ref bufferToFill);
                        break;
                    }
                // 23498  IDS_OPTIONALDPFALLBACK
                case 23498:
                    {
                        returnValue = OnOptionalShouldBeDataProtectionFallback?.Invoke(bufferToShow, ref bufferToFill);
                        break;
                    }
                // 23499  IDS_OPTIONALVSSSNAPDRVFAILED
                case 23499:
                    {
                        returnValue = OnOptionalVssSnapshotDriverFailed?.Invoke(bufferToShow, ref bufferToFill);
                        break;
                    }
                // Callback Not handled
                default:
                {
                    break;
                }
            }
            return (int)returnValue.GetValueOrDefault();
        }

        /// <summary>
        /// Handles prompts in the 21000 range. Only the ID held in IgnoreReadErrorsFromDeviceId is
        /// dispatched. Every other ID returns Success.
        /// </summary>
        private static int ProcessSystemCallback(ulong messageID, string bufferToShow, ref string bufferToFill)
        {
            DiskImageEALStatus.ResultEnum? returnValue = DiskImageEALStatus.ResultEnum.Success;

            switch (messageID)
            {
                // A guarded case pattern is used because the ID is a member value rather than a
                // literal, and a literal case label would not accept it.
                case var id when id == IgnoreReadErrorsFromDeviceId:
                    {
                        var cb = OnIgnoreReadErrorsFromDevice;
                        // Unlike the other handlers, a missing subscriber here yields 1 rather
                        // than the zero value. ToEngineAnswer then turns that 1 into an engine
                        // answer of 0.
                        returnValue = (DiskImageEALStatus.ResultEnum)((int?)cb?.Invoke(bufferToShow, ref bufferToFill) ?? 1);
                        break;
                    }
                // Callback Not handled
                default:
                    {
                        break;
                    }
            }
            return (int)returnValue.GetValueOrDefault();
        }

        #endregion

        #region public functions

        /// <summary>
        /// Clones the drives paired in targetSourceLinkageList. The call is bracketed by status
        /// 99001 (start) and 99002 (end). It returns the engine's result, or -1 if an exception was
        /// thrown.
        /// </summary>
        public int CloneDrive(
            ImageTypes imageType,
            TargetSourceLinkageList targetSourceLinkageList)
        {
            try
			{
                // The engine looks up image types by factory name, so the enum is translated into
                // that name first. Any value not listed falls back to "used sector".
                string imageTypeString = imageType switch
                {
                    ImageTypes.UsedSectors => "used sector",
                    ImageTypes.Forensic => "forensic sector",
                    ImageTypes.DirectForensic => "direct forensic sector",
                    _ => "used sector",
                };
                var engineDiskImageType = this.GetBaseImageFactoryKey(imageTypeString);


                // The start status is raised before the engine call so that listeners see the
                // start before any progress or prompt arrives.
                ProcessStatus(99001, 0, 0, "", true);

                return CloneDevice(
                    imageInterface, 
                    engineDiskImageType, 
                    targetSourceLinkageList.targetSourceLinkageList, 
                    CommunicateStatus, 
                    CommunicateCallback);
            }
			catch
			{
			}
			finally
			{
                // The end status is in finally so that the 99002 notification is sent whether the
                // engine call returns or throws.
                ProcessStatus(99002, 0, 0, "", true);
            }

            // This point is reached only when the try block threw.
            return -1;
        }

        /// <summary>
        /// Converts an image to VHDX with the same 99001/99002 bracket. It returns -1 if an
        /// exception was thrown.
        /// </summary>
        public int ConvertToVHDX(
            string sourceFilename, 
            string sourcePassword, 
            string targetFilename, 
            string targetPassword)
        {
            try
            {
                ProcessStatus(99001, 0, 0, "", true);

                return ConvertToVHDX(
                    imageInterface, 
                    sourceFilename, 
                    sourcePassword, 
                    targetFilename, 
                    targetPassword,
                    CommunicateStatus,
                    CommunicateCallback);
            }
            catch
            {
            }
            finally
            {
                ProcessStatus(99002, 0, 0, "", true);
            }

            return -1;
        }

        #endregion

        #region new public functions

        /// <summary>
        /// Copies a native string list into a new managed list. A zero pointer gives an empty list
        /// and nothing is freed. The strings are read out before the native list is released, so
        /// the managed list stays valid afterwards.
        /// </summary>
        private static List<string> ToStringList(IntPtr nativeStringList, bool freeNativeList = true)
        {
            var managedList = new List<string>();
            if (nativeStringList == IntPtr.Zero)
                return managedList;

            var stringList = new StringList(nativeStringList);

            ulong count = stringList.GetStringListSize();
            // The count is read once, before the loop, so the loop runs from 0 to count - 1 inside
            // the range the native list reports.
            for (ulong i = 0; i < count; i++)
                managedList.Add(stringList.GetStringFromList(i));

            // The native list is released only after every entry has been copied.
            if (freeNativeList)
                TryFreeStringList(nativeStringList);

            return managedList;
        }

        /// <summary>
        /// Create a report file with the results of the more recent successful Image operation. It is activated and cleared by <see cref="SetImageReportCreation(bool)"/> and <see cref="ClearImageReport()"/>.
        /// </summary>
        /// <param name="reportAndPath">Complete path and name of the report file.</param>
        /// <param name="description">Description for the report.</param>
        /// <param name="jobName">Job name to be included as entry in the report file.</param>
        /// <param name="jobId">Job Id to be included as entry in the report file.</param>
        /// <param name="jobStart">Start time of the job to be included as entry in the report file.</param>
        /// <param name="jobEnd">Completion time of the job to be included as entry in the report file.</param>
        public int CreateImageReport(string reportAndPath, string? description = null, string? jobName = null, string? jobId = null, string? jobStart = null, string? jobEnd = null)
		{
			return CreateImageReport(imageInterface, reportAndPath, description, jobName, jobId, jobStart,	jobEnd);
		}

        /// <summary>
        /// Clear the activation for the Create Image Report function activated by <see cref="SetImageReportCreation(bool)"/>
        /// </summary>
        public int ClearImageReport()
        {
            return ClearImageReport(imageInterface);
        }

        /// <summary>
        /// Activate or deactivate the Create Image Report function. It creates a report file with the results of the more recent successful Image operation.
        /// </summary>
        /// <param name="activate">true, if activated, elsewhere false.</param>
        public int SetImageReportCreation(bool activate)
        {
            return ChangeImageReportCreation(imageInterface, activate);
        }

        /// <summary>
        /// Activates creating a status output file with the current status of the running operation.
        /// </summary>
        /// <param name="statusFileAndPath">Complete path and name of the status file.</param>
        public int ActivateImageStatusOutputFile(string statusFileAndPath)
        {
            return ActivateImageStatusOutputFile(imageInterface, statusFileAndPath);
        }

        /// <summary>
        /// Deactivates the creation of the image status file.
        /// </summary>
        public void DeactivateImageStatusOutputFile()
        {
            DeactivateImageStatusOutputFile(imageInterface);
        }

        /// <summary>
        /// Defines username and password the imaging engine uses for its operations.
        /// </summary>
        /// <param name="userName">Username, including domain prefix if necessary.</param>
        /// <param name="password">Password of the user.</param>
        public void SetImageGlobalUserCredentials(string userName, string password)
        {
            SetImageGlobalUserCredentials(imageInterface, userName, password);
        }
        #region image password

        /// <summary>
		/// Register an image password with the imaging engine. To get the value back use <seealso cref="GetRegisteredImagePassword(out string)"/>.
		/// </summary>
		/// <param name="imagePassword">Password to be registered.</param>
		/// <param name="publicKey">Optional public key.</param>
		public int RegisterImagePassword(string imagePassword, string? publicKey = null)
        {
            return RegisterImagePwd(imageInterface, imagePassword, publicKey);
        }

        /// <summary>
        /// Provides the currently registered password.
        /// </summary>
        /// <param name="imagePassword">Registered password.</param>
        public int GetRegisteredImagePassword(out string imagePassword)
        {
            var sState = new System.Text.StringBuilder(STRINGBUILDER_INITIAL_SIZE);
            // The capacity limit of 2048 is passed to the engine separately from the builder's
            // initial size.
            int result = GetRegisteredImagePwd(imageInterface, sState, 2048);
            imagePassword = sState.ToString();
            return result;
        }

        /// <summary>
        /// Encrypts an image password with the Disk Image credentials.
        /// </summary>
        /// <param name="imagePassword">password to encrypt / encode.</param>
        public int EncryptImagePassword(ref string imagePassword)
        {
            // The builder starts with the input password, so the engine reads the clear text from
            // it and overwrites it with the encrypted text in place.
            var sState = new System.Text.StringBuilder(imagePassword, STRINGBUILDER_INITIAL_SIZE);
            int result = EncryptImagePwd(imageInterface, sState, 2048);
            imagePassword = sState.ToString();
            return result;
        }

        /// <summary>
        /// Decrypts the passed image password with the Disk Image application credentials.
        /// </summary>
        /// <param name="imagePassword">password to decrypt / decode.</param>
        public int DecryptImagePassword(ref string imagePassword)
        {
            // Works in place in the same way as EncryptImagePassword: the encoded value goes in
            // and the decoded value is written back into the same builder.
            var sState = new System.Text.StringBuilder(imagePassword, STRINGBUILDER_INITIAL_SIZE);
            int result = DecryptImagePwd(imageInterface, sState, 2048);
            imagePassword = sState.ToString();
            return result;
        }

        /// <summary>
        /// Indicates whether a password is required to read from the image or to write to the image. Use <see cref="CheckImagePassword(string, string, DeviceTypes)"/> to check a password for the image.
        /// </summary>
        /// <param name="imageName">File and path name of the image or backup file.</param>
        /// <param name="deviceType">Type of the image (backup).</param>
        /// <returns>true if a password is needed to access the image, elsewhere false.</returns>
        public bool HasImagePassword(
            string imageName,
            DeviceTypes deviceType = DeviceTypes.NativeFilesystemDevice)
        {
            // Starts as false, so the method answers false whenever the engine leaves the flag
            // unchanged. The engine's result code is not returned from this method.
            bool pwRequired = false;
            HasImageFilePassword(
                imageInterface,
                (ushort)deviceType,
                imageName,
                ref pwRequired);
            return pwRequired;
        }

        /// <summary>
        /// Check a password against an image file. Use <see cref="HasImagePassword(string, DeviceTypes)"/> to test whether a password is needed.
        /// </summary>
        /// <param name="imageName">File and path name of the image or backup file.</param>
        /// <param name="password">Password to use for test.</param>
        /// <param name="deviceType">Type of the image (backup).</param>
        /// <returns>Result code of the engine.</returns>
        public int CheckImagePassword(
            string imageName,
            string password,
            DeviceTypes deviceType = DeviceTypes.NativeFilesystemDevice)
        {
            return CheckWithImageFilePassword(
                imageInterface,
                (ushort)deviceType,
                imageName,
                password);
        }
        #endregion

        /// <summary>
        /// Check the integrity of an image file and optionally the completeness of a multipart image set.
        /// </summary>
        /// <param name="imageName">File and path name of the image or backup file.</param>
        /// <param name="password">Image password if present, else null.</param>
        /// <param name="allSplits">true, if all parts of a multipart image are tested.</param>
        /// <param name="imageObjectIds">IDs of the image objects to be tested.</param>
        /// <param name="deviceType">Type of the image (backup).</param>
        public int ValidateImageEx(
            string imageName,
            SecureString? password = null,
            bool allSplits = true,
            IList<uint>? imageObjectIds = null,
            DeviceTypes deviceType = DeviceTypes.NativeFilesystemDevice)
        {
            // Stays IntPtr.Zero unless object IDs are supplied. In that case the engine receives
            // no list at all and no native list is created.
            IntPtr imageObjectIdList = IntPtr.Zero;
            try
            {
                ProcessStatus(99001, 0, 0, string.Empty, true);

                // A null collection and an empty collection are treated the same way: no list is
                // built.
                if (imageObjectIds != null && imageObjectIds.Count > 0)
                {
                    imageObjectIdList = CreateList();
                    foreach (uint imageObjectId in imageObjectIds)
                        AddItemToList(new IntPtr(imageObjectId), imageObjectIdList);
                }

                return ValidateImageEx(
                    imageInterface,
                    (ushort)deviceType,
                    imageName,
                    password?.ConvertToString() ?? string.Empty,
                    allSplits,
                    imageObjectIdList,
                    CommunicateStatus,
                    CommunicateCallback);
            }
            catch
            {
            }
            finally
            {
                // Runs on every path, including the one where no list was created and
                // imageObjectIdList is still IntPtr.Zero.
                TryFreeList(imageObjectIdList);

                ProcessStatus(99002, 0, 0, string.Empty, true);
            }

            // This point is reached only when the try block threw.
            return -1;
        }

        /// <summary>
        /// Verifies an image by reading its backup or image data.
        /// </summary>
        /// <param name="imageName">File and path name of the image or backup file.</param>
        /// <param name="parameter">Verification flags passed to the engine.</param>
        /// <param name="password">Image password if present, else null.</param>
        /// <param name="allSplits">true, if all parts of a multipart image are tested.</param>
        /// <param name="deviceType">Type of the image (backup).</param>
        public int VerifyImage(
            string imageName,
            SecureString? password = null,
            ushort parameter = 0,
            bool allSplits = true,
            DeviceTypes deviceType = DeviceTypes.NativeFilesystemDevice)
        {
            try
            {
                ProcessStatus(99001, 0, 0, string.Empty, true);

                // A null password becomes an empty string, as in ValidateImageEx.
                return VerifyImage(
                    imageInterface,
                    (ushort)deviceType,
                    imageName,
                    password?.ConvertToString() ?? string.Empty,
                    parameter,
                    allSplits,
                    CommunicateStatus,
                    CommunicateCallback);
            }
            catch
            {
            }
            finally
            {
                ProcessStatus(99002, 0, 0, string.Empty, true);
            }

            return -1;
        }

        /// <summary>
        /// Convert or change the compression, password, comment and other parameters of an existing image or backup file. Use <see cref="ImageParameter"/> class to set desired conversion types.
        /// </summary>
        /// <param name="newImageName">Name of the new image or backup file to be created.</param>
        /// <param name="newCompression">Compression type for the target image or backup.</param>
        /// <param name="newEncryption">Encryption to be used for the new image or backup file.</param>
        /// <param name="newPassword">Password for the new image or backup file, or null.</param>
        /// <param name="newComments">Comment to be included into the new image or backup file.</param>
        /// <param name="newImageSizeInMByte">Target size of the image parts in megabyte.</param>
        /// <param name="imageParameter">Parameters of the conversion.</param>
        /// <param name="parameterFlags">Flags that set a special behaviour of the conversion run.</param>
        /// <param name="xmlInformationFile">File information file to be used for the conversion.</param>
        /// <param name="newDeviceType">Type of the new image or backup.</param>
        public int ConvertImage(
            ImageParameter imageParameter,
            string newImageName,
            CompressionTypes newCompression,
            EncryptionTypes newEncryption = EncryptionTypes.NonEncryption,
            string? newPassword = null,
            string? newComments = null,
            long newImageSizeInMByte = -1,
            ImageEngineParameter parameterFlags = ImageEngineParameter.NoParameterFlag,
            string? xmlInformationFile = null,
            DeviceTypes newDeviceType = DeviceTypes.NativeFilesystemDevice)
        {
            // Unlike the other long operations, this call is not bracketed by 99001/99002 status
            // messages and is not wrapped in try/catch.
            return ConvertImage(
                imageInterface,
                (ushort)newCompression,
                (ushort)newEncryption,
                (ushort)newDeviceType,
                newImageName,
                imageParameter.parameterObject,
                newPassword,
                newComments,
                newImageSizeInMByte,
                (int)parameterFlags,
                xmlInformationFile,
                CommunicateStatus,
                CommunicateCallback);
        }

        /// <summary>
        /// Dismount an image or backup in order to release virtual volumes and making drive letters available for other volumes.
        /// </summary>
        /// <param name="mountedDrives">List of Drive objects to dismount volumes for.</param>
        public int DismountImage(
            DriveList mountedDrives)
        {
            // Passes the native handle held by the DriveList straight to the engine.
            return DismountImage(imageInterface, mountedDrives.diskImageObject);
        }

        /// <summary>
        /// Mounts an ISO file to a drive letter.
        /// </summary>
        /// <param name="isoName">File and path name of the ISO file.</param>
        /// <param name="driveLetter">Drive letter to mount to.</param>
        /// <param name="deviceType">Type of the image.</param>
        public int MountISO(
            string isoName,
            char driveLetter,
            DeviceTypes deviceType = DeviceTypes.NativeFilesystemDevice)
        {
            return MountISO(imageInterface, (ushort)deviceType, isoName, driveLetter);
        }

        /// <summary>
        /// Check whether a file is accessable with read and write access, and a directory access test possibility.
        /// </summary>
        /// <param name="deviceName">Name or type of the file or device.</param>
        /// <param name="checkWriteAccess"><c>true</c> if write access should be tested, else <c>false</c>.</param>
        /// <param name="checkDirectory">Tests for directory access.</param>
        /// <param name="deviceType">Type of the image (backup).</param>
        public int CheckImageAccess(string deviceName, bool checkWriteAccess, bool checkDirectory, DeviceTypes deviceType = DeviceTypes.NativeFilesystemDevice)
        {
            return ImageAccessCheck(imageInterface, (ushort)deviceType, deviceName, checkWriteAccess, checkDirectory);
        }

        /// <summary>
        /// Check whether sending the image status by e-mail is activated and send the specified message.
        /// </summary>
        /// <param name="recipients">EMail recipients.</param>
        /// <param name="message">EMail message.</param>
        public int CheckImageSendMail(string? recipients, string message)
        {
            return ImageSendMailCheck(imageInterface, recipients, message);
        }

        /// <summary>
        /// Shuts the system down.
        /// </summary>
        public int ShutDownSystem()
        {
            return SystemShutDown(imageInterface);
        }

        /// <summary>
        /// Restarts the system.
        /// </summary>
        public int RestartSystem()
        {
            return SystemRestart(imageInterface);
        }

        /// <summary>
        /// Logs off the current user.
        /// </summary>
        public int LogOffUser()
        {
            return SystemLogOff(imageInterface);
        }        

        /// <summary>
        /// All unused sectors will be set with a constant value so that old data does not leak.
        /// </summary>
        /// <param name="drive">Drive object to be filled, or null if volume or region is specified.</param>
        /// <param name="volume">Volume object to be filled, or null if drive or region is specified.</param>
        /// <param name="region">Region object to be filled, or null if drive or volume is specified.</param>
        /// <param name="valueToFill">Constant to set for all unused sectors. Default = 0.</param>
        public int FillUnusedDiskSectors(Drive? drive = null, Volume? volume = null, Region? region = null, int valueToFill = 0)
        {
            return FillUnusedDiskSectors(
                imageInterface,
                drive != null ? drive.diskImageObject : IntPtr.Zero,
                volume != null ? volume.diskImageObject : IntPtr.Zero,
                region != null ? region.diskImageObject : IntPtr.Zero,
                valueToFill);
        }

        /// <summary>
        /// Fill all sectors with the same constant. All existing data will be destroyed.
        /// </summary>
        /// <param name="drive">Drive object to be filled, or null if volume or region is specified.</param>
        /// <param name="volume">Volume object to be filled, or null if drive or region is specified.</param>
        /// <param name="region">Region object to be filled, or null if drive or volume is specified.</param>
        /// <param name="valueToFill">Constant to set for all sectors. Default = 0.</param>
        public int FillDiskSectors(Drive? drive = null, Volume? volume = null, Region? region = null, int valueToFill = 0)
        {
            return FillDiskSectors(
                imageInterface,
                drive != null ? drive.diskImageObject : IntPtr.Zero,
                volume != null ? volume.diskImageObject : IntPtr.Zero,
                region != null ? region.diskImageObject : IntPtr.Zero,
                valueToFill);
        }

        /// <summary>
        /// Executes Microsoft® Chkdsk on the volume specified, optionally checks and repairs a volume.
        /// </summary>
        /// <param name="volume">Specifies the Volume object to be checked.</param>
        /// <param name="correctErrors">Corrects file-system errors for the volume.</param>
        /// <param name="verbose">Indicates whether detailed output is given.</param>
        /// <param name="checkOnlyIfDirty">Checks the volume only if it is marked dirty.</param>
        /// <param name="locateBadSectors">Locates bad sectors and recovers readable information (implies <paramref name="correctErrors"/>).</param>
        public int Chkdsk(Volume volume, bool correctErrors = false, bool verbose = false, bool checkOnlyIfDirty = false, bool locateBadSectors = false)
        {
            return RunChkdsk(
                imageInterface,
                volume.diskImageObject,
                correctErrors,
                verbose,
                checkOnlyIfDirty,
                locateBadSectors);
        }

        /// <summary>
        /// Replaces the specified volume in BCD databases with the specified new destination volume.
        /// </summary>
        /// <param name="volumeToBeReplaced">Volume object to be replaced with the <paramref name="destinationVolume"/> object.</param>
        /// <param name="destinationVolume">Volume object to substitute with.</param>
        /// <param name="systemVolume">Optional Volume object that points to the system partition of the boot configuration database to be changed.</param>
        public int SubstituteVolume(Volume volumeToBeReplaced, Volume destinationVolume, Volume? systemVolume = null)
        {
            return SubstituteVolume(
                imageInterface,
                volumeToBeReplaced.diskImageObject,
                destinationVolume.diskImageObject,
                systemVolume != null ? systemVolume.diskImageObject : IntPtr.Zero);
        }

        /// <summary>
        /// Activates Microsoft® OS Setup.
        /// </summary>
        /// <param name="setupType">Specifies how the Setup should start when next OS starts.</param>
        /// <param name="unattended">Specifies whether Setup runs unattended.</param>
        /// <param name="operatingSystemPath">Operating system path.</param>
        public int ActivateSetup(SetupType setupType, bool unattended, string? operatingSystemPath = null)
        {
            return ActivateSetup(imageInterface, (ushort)setupType, unattended, operatingSystemPath);
        }

        /// <summary>
        /// Assumes the devices of the specified operating system installation.
        /// </summary>
        /// <param name="operatingSystemPath">Operating system path.</param>
        public int AssumeDevices(string operatingSystemPath)
        {
            return AssumeDevices(imageInterface, operatingSystemPath);
        }

        /// <summary>
        /// Replace Hal.DLL on the specified installation.
        /// </summary>
        /// <param name="operatingSystemPath">Operating system path.</param>
        public int ReplaceHAL(string operatingSystemPath)
        {
            return ReplaceHAL(imageInterface, operatingSystemPath);
        }        

        /// <summary>
        /// Provides the SID of the running operating system, or of the one on the specified OS path. To change SID, call <see cref="ChangeSID(string)"/>.
        /// </summary>
        /// <param name="currentSID">Stores a string with the current SID.</param>
        /// <param name="operatingSystemPath">Operating system path.</param>
        public int GetCurrentSID(out string currentSID, string? operatingSystemPath = null)
        {
            var sState = new System.Text.StringBuilder(STRINGBUILDER_INITIAL_SIZE);
            int nResult = GetCurrentSIDString(imageInterface, operatingSystemPath, sState, 2048);
            currentSID = sState.ToString();
            return nResult;
        }

        /// <summary>
        /// Change the SID of the operating system on the specified path.
        /// </summary>
        /// <param name="operatingSystemPath">Operating system path.</param>
        public int ChangeSID(string? operatingSystemPath = null)
        {
            return ChangeSID(imageInterface, operatingSystemPath);
        }

        /// <summary>
        /// Get the computer name as specified in the Windows® Registry.
        /// </summary>
        /// <param name="computerName">Computer name.</param>
        /// <param name="operatingSystemPath">Operating system path.</param>
        public int GetComputerName(out string computerName, string? operatingSystemPath = null)
        {
            var sState = new System.Text.StringBuilder(STRINGBUILDER_INITIAL_SIZE);
            int nResult = GetOSComputerName(imageInterface, operatingSystemPath, sState, 2048);
            computerName = sState.ToString();
            return nResult;
        }

        /// <summary>
        /// Change the computer name of the target operating system installation as specified in the Windows® Registry.
        /// </summary>
        /// <param name="computerName">Computer name.</param>
        /// <param name="operatingSystemPath">Operating system path.</param>
        public int ChangeComputerName(string computerName, string? operatingSystemPath = null)
        {
            return ChangeOSComputerName(imageInterface, computerName, operatingSystemPath);
        }

        /// <summary>
        /// Indicates whether a driver can be added.
        /// </summary>
        /// <returns>true if a driver can be added, else false.</returns>
        public bool CanAddDriver()
        {
            return DriverCanBeAdded(imageInterface);
        }
        
        /// <summary>
        /// Add a Windows driver from the specified file or path to the operating system.
        /// </summary>
        /// <param name="driverOrPath">The filename or path with driver files.</param>
        /// <param name="imagePath">Operating system path the driver should be added to.</param>
        /// <param name="forceUnsigned">Forces an unsigned driver to be added.</param>
        /// <param name="recurse">Searches subfolders for driver files as well.</param>
        public int AddDriver(string driverOrPath, string imagePath, bool forceUnsigned = false, bool recurse = false)
        {
            return AddDriver(imageInterface, driverOrPath, forceUnsigned, recurse, imagePath);
        }

        /// <summary>
        /// Returns the list of ignored files.
        /// </summary>
        public List<string> GetIgnoredFiles()
        {
            return ToStringList(GetIgnoredFiles(imageInterface), freeNativeList: true);
        }

        /// <summary>
        /// Adds a file to be stored uncompressed.
        /// </summary>
        /// <param name="uncompressedFile">File to be stored uncompressed.</param>
        public void SetUncompressedFile(string uncompressedFile)
        {
            SetUncompressedFile(imageInterface, uncompressedFile);
        }

        /// <summary>
        /// Clears the list of files to be stored uncompressed.
        /// </summary>
        public void ClearUncompressedFiles()
        {
            ClearUncompressedFiles(imageInterface);
        }

        /// <summary>
        /// Returns the list of files to be stored uncompressed.
        /// </summary>
        public List<string> GetUncompressedFiles()
        {
            return ToStringList(GetUncompressedFiles(imageInterface), freeNativeList: true);
        }

        /// <summary>
        /// Refreshes the components of the imaging engine.
        /// </summary>
        public bool RefreshImageComponents()
        {
            return RefreshImageComponents(imageInterface);
        }

        /// <summary>
        /// Calls the engine stub with the specified sleep time.
        /// </summary>
        /// <param name="sleepInMilliseconds">Sleep time in milliseconds.</param>
        public int ImageEngineStub(uint sleepInMilliseconds)
        {
            return ImageEngineStub(imageInterface, sleepInMilliseconds);
        }

        /// <summary>
        /// Resolves the universal (UNC) name of the specified file or path.
        /// </summary>
        /// <param name="fileName">Network path or mapped drive path.</param>
        /// <param name="uncCheckResult">Result of the check.</param>
        /// <returns>The universal name of the specified file or path.</returns>
        public string GetUniversalName(string fileName, out uint uncCheckResult)
        {
            // The engine writes at most 2048 characters. The return value is whatever the builder
            // holds afterwards, which may be empty.
            var sState = new System.Text.StringBuilder(STRINGBUILDER_INITIAL_SIZE);
            // The ref argument must have a value before the call, so it is set to 0 here in case
            // the engine does not write it.
            uncCheckResult = 0;
            GetImageUniversalName(imageInterface, fileName, sState, 2048, ref uncCheckResult);
            return sState.ToString();
        }

        /// <summary>
        /// Returns the available factory elements of the specified type.
        /// </summary>
        /// <param name="factoryType">Type of the elements that are to be returned.</param>
        /// <returns>Dictionary of the available factory elements by key.</returns>
        public Dictionary<ushort, string> GetFactoryElements(FactoryType factoryType)
        {
            // Builds a key-to-name map from engine entries of the form "key|name". For example,
            // the entry "3|filesystem" becomes key 3 with the name "filesystem".
            var result = new Dictionary<ushort, string>();
            var names = ToStringList(GetImageFactoryElements(imageInterface, (ushort)factoryType), freeNativeList: true);
            foreach (var entry in names)
            {
                int sep = entry.IndexOf('|');
                // Entries with no '|' and entries that start with '|' have no key part, so they
                // are skipped.
                if (sep <= 0) continue;
                // Entries whose key is not a valid ushort, for example "70000|x", are skipped. If
                // a key appears twice, the later entry replaces the earlier one. Everything after
                // the first '|' is kept as the name, including any further '|' characters.
                if (ushort.TryParse(entry[..sep], out var key)) result[key] = entry[(sep + 1)..];
            }
            return result;
        }

        /// <summary>
        /// Create a new image or backup of the specified disks, volumes or regions.
        /// </summary>
        /// <param name="disks">Drive object(s) to be imaged.</param>
        /// <param name="volumes">Volume object(s) to be imaged.</param>
        /// <param name="regions">Region object(s) to be imaged.</param>
        /// <param name="filename">Name and path of the image file to be created.</param>
        /// <param name="compression">Compression type for the new image or backup.</param>
        /// <param name="imageType">Type of the image; normal, forensic, or direct forensic.</param>
        /// <param name="imageFormat">Format of the image file to be created.</param>
        /// <param name="encryption">Defines the image encryption to be used for the new image or backup file.</param>
        /// <param name="comment">Comment to be included into the new image or backup file.</param>
        /// <param name="password">Defines a password for data encryption of the target image, or null if no data encryption is to be used.</param>
        public int CreateImage(
            DriveList? disks,
            VolumeList? volumes,
            RegionList? regions,
            string filename,
            CompressionTypes compression,
            ImageTypes imageType,
            ImageFormat imageFormat,
            EncryptionTypes encryption = EncryptionTypes.NonEncryption,
            string? comment = null,
            SecureString? password = null)
        {
            try
            {
                // Start status for the image run. The matching 99002 end status is sent from
                // finally.
                ProcessStatus(99001, 0, 0, string.Empty, true);

                // Uses the same type-to-factory-name mapping as CloneDrive. Unknown values fall
                // back to "used sector".
                string imageTypeString = imageType switch
                {
                    ImageTypes.UsedSectors => "used sector",
                    ImageTypes.Forensic => "forensic sector",
                    ImageTypes.DirectForensic => "direct forensic sector",
                    _ => "used sector",
                };
                var engineDiskImageType = this.GetBaseImageFactoryKey(imageTypeString);
                // The device type is always the "filesystem" factory entry, whatever imageFormat
                // is passed in.
                var deviceType = this.GetDeviceFactoryKey(imageFactoryKey: "filesystem");

                // A null list is passed as IntPtr.Zero, so callers can image any combination of
                // disks, volumes and regions.
                var diskObject = disks != null ? disks.diskImageObject : IntPtr.Zero;
                var volumeObject = volumes != null ? volumes.diskImageObject : IntPtr.Zero;
                var regionObject = regions != null ? regions.diskImageObject : IntPtr.Zero;

                int nResult = CreateImage(
                    imageInterface,
                    engineDiskImageType,
                    deviceType,
                    diskObject,
                    volumeObject,
                    regionObject,
                    (ushort)compression,
                    (ushort)encryption,
                    (uint)imageFormat,
                    filename,
                    comment ?? string.Empty,
                    password?.ConvertToString() ?? string.Empty,
                    CommunicateStatus,
                    CommunicateCallback);
                
                // The engine's raw result is routed through CheckSilentEngineError before it
                // reaches the caller.
                return CheckSilentEngineError(nameof(CreateImage), nResult);
            }
            catch
            {
            }
            finally
            {
                // The disks are rescanned before the end status is sent, so listeners reacting to
                // 99002 see the refreshed disk state. This runs even if the call threw.
                this.RescanDisks();

                ProcessStatus(99002, 0, 0, string.Empty, true);
            }

            // This point is reached only when the try block threw.
            return -1;
        }

        /// <summary>
        /// Create a new incremental image based on an existing image.
        /// </summary>
        /// <param name="baseFilename">Base image file.</param>
        /// <param name="newFilename">Filename of the image to be created.</param>
        /// <param name="compression">Compression type for the new image.</param>
        /// <param name="encryption">Encryption to be used for the new image file.</param>
        /// <param name="comment">Comment to be included into the new image file.</param>
        /// <param name="password">Defines a password for data encryption of the target image, or null if no data encryption is to be used.</param>
        public int CreateIncrementalImage(
            string baseFilename,
            string newFilename,
            CompressionTypes compression,
            EncryptionTypes encryption = EncryptionTypes.NonEncryption,
            string? comment = null,
            SecureString? password = null)
        {
            try
            {
                ProcessStatus(99001, 0, 0, string.Empty, true);

                // Incremental images also always use the "filesystem" device factory entry.
                var deviceType = this.GetDeviceFactoryKey(imageFactoryKey: "filesystem");
                int nResult = CreateIncrementalImage(
                    imageInterface,
                    deviceType,
                    (ushort)compression,
                    (ushort)encryption,
                    baseFilename,
                    newFilename,
                    comment ?? string.Empty,
                    password?.ConvertToString() ?? string.Empty,
                    CommunicateStatus,
                    CommunicateCallback);
                
                return CheckSilentEngineError("CreateIncrementalImage", nResult);
            }
            catch
            {
            }
            finally
            {
                // Rescans the disks before the end status is sent, as CreateImage does.
                this.RescanDisks();

                ProcessStatus(99002, 0, 0, string.Empty, true);
            }

            return -1;
        }

        /// <summary>
        /// Finds a drive by its number.
        /// </summary>
        /// <param name="driveNumber">Number of the drive.</param>
        /// <returns>A Drive object if a disk was found, else null.</returns>
        public Drive? FindDrive(uint driveNumber)
        {
            var diskImageObject = FindDriveByNumber(imageInterface, driveNumber);
            // IntPtr.Zero from the engine means no match was found, and it is mapped to null
            // rather than wrapped in a Drive object.
            return diskImageObject == IntPtr.Zero ? null : new Drive(diskImageObject);
        }

        /// <summary>
        /// Find a volume by its drive letter.
        /// </summary>
        /// <param name="driveLetter">Drive letter of the volume.</param>
        /// <returns>A Volume object if a volume was found, else null.</returns>
        public Volume? FindVolume(char driveLetter)
        {
            var diskImageObject = FindVolumeByLetter(imageInterface, driveLetter);
            // A zero handle means no volume was found, so null is returned.
            return diskImageObject == IntPtr.Zero ? null : new Volume(diskImageObject);
        }

        /// <summary>
        /// Find a volume by a text based identifier.
        /// </summary>
        /// <param name="identifier">Text based volume identifier.</param>
        /// <param name="identifierType">Type of the volume identifier.</param>
        /// <returns>A Volume object if a volume was found, else null.</returns>
        public Volume? FindVolume(string identifier, StringIdentifier identifierType)
        {
            var diskImageObject = FindVolumeByString(imageInterface, identifier, (ushort)identifierType);
            return diskImageObject == IntPtr.Zero ? null : new Volume(diskImageObject);
        }

        /// <summary>
        /// Find a drive by a text based identifier as specified in the <see cref="StringIdentifier"/> description.
        /// </summary>
        /// <param name="identifier">Text based value that designates a disk.</param>
        /// <param name="identifierType">Type of the identifier.</param>
        /// <returns>A Drive object if a disk was found, else null.</returns>
        public Drive? FindDrive(string identifier, StringIdentifier identifierType)
        {
            var diskImageObject = FindDriveByString(imageInterface, identifier, (ushort)identifierType);
            return diskImageObject == IntPtr.Zero ? null : new Drive(diskImageObject);
        }

        /// <summary>
        /// Find a region by drive number and start address.
        /// </summary>
        /// <param name="driveNumber">Number of the drive.</param>
        /// <param name="regionStart">Start sector/block address of the region.</param>
        /// <returns>A corresponding Region object if a region was found, else null.</returns>
        public Region? FindRegion(uint driveNumber, ulong regionStart)
        {
            var diskImageObject = FindRegionByDriveAndOffset(imageInterface, driveNumber, regionStart);
            // A zero handle means no region starts at this address on that drive, so null is
            // returned.
            return diskImageObject == IntPtr.Zero ? null : new Region(diskImageObject);
        }

        /// <summary>
        /// Find a region by a text based identifier of type <see cref="StringIdentifier"/> and start address.
        /// </summary>
        /// <param name="identifier">Text based identifier.</param>
        /// <param name="identifierType">Type of identifier.</param>
        /// <param name="regionStart">Start sector/block address of the region.</param>
        /// <returns>A corresponding Region object if a region was found, else null.</returns>
        public Region? FindRegion(string identifier, StringIdentifier identifierType, ulong regionStart)
        {
            var diskImageObject = FindRegionByString(imageInterface, identifier, (ushort)identifierType, regionStart);
            return diskImageObject == IntPtr.Zero ? null : new Region(diskImageObject);
        }

        /// <summary>
        /// Gathers the list of unused drive letters.
        /// </summary>
        public List<char> GetUnusedDriveLetters()
        {
            var result = new List<char>();
            foreach (var drive in ToStringList(GetUnusedDriveLetters(imageInterface), freeNativeList: true))
                if (drive.Length > 0) result.Add(drive[0]);
            return result;
        }

        #endregion
    }
}
