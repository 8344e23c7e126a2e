/*
 * Collects the engine's text keys as string constants, so callers use one name instead of
 * repeating literals. Each value is a key rather than display text, shaped for a lookup that takes
 * a key and format arguments, like IPackageBatchHost.Text. The keys are grouped by prefix: titles,
 * general operation states, servicing access, targets, images, progress steps, removal,
 * installation, DISM, roll-back, history, export and Windows Update. Being const, each value is
 * copied into every use at compile time, so changing a value changes the key looked up, and any
 * text table keyed by it must change with it.
 */
namespace MelsaRa.Shared.UpdateManager.Library
{
  /// <summary>
  /// Internal, so the keys can be referenced by name only inside this assembly.
  /// </summary>
  internal static class EngineText
  {
    /// <summary>
    /// Title keys are kept apart from message keys because a prompt such as
    /// IPackageBatchHost.Confirm takes the message and the title as separate arguments.
    /// </summary>
    public const string ErrorTitle = "Error_Title";
    public const string InformationTitle = "Information_Title";
    public const string OperationFailed = "OperationFailed";
    /// <summary>
    /// There are two cancellation keys: this one for the item running when cancellation arrived
    /// (compare ItemOutcome.Cancelled), and the next for items passed over after it.
    /// </summary>
    public const string OperationCancelled = "Operation_Cancelled";
    public const string OperationSkippedAfterCancel = "Operation_Skipped_AfterCancel";
    /// <summary>
    /// Busy and NotElevated share names with OperationOutcome values; the DISM init and
    /// access-denied keys have no outcome of the same name.
    /// </summary>
    public const string ServicingBusy = "Servicing_Busy";
    public const string ServicingNotElevated = "Servicing_NotElevated";
    public const string ServicingDismInitFailed = "Servicing_DismInitFailed";
    public const string ServicingAccessDenied = "Servicing_AccessDenied";
    /// <summary>
    /// Shares its name with OperationOutcome.TargetUnavailable.
    /// </summary>
    public const string TargetUnavailable = "Target_Unavailable";
    public const string TargetRunningSystemIsLive = "Target_RunningSystemIsLive";
    public const string TargetNoWindowsFound = "Target_NoWindowsFound";
    public const string TargetSessionFailed = "Target_SessionFailed";
    public const string TargetParseFailed = "Target_ParseFailed";
    public const string DiscoveryMountsUnavailable = "Discovery_MountsUnavailable";
    /// <summary>
    /// ImageFileType.Esd is documented as no service target, so ESD gets its own key apart from
    /// other unsupported image files.
    /// </summary>
    public const string ImageEsdNotSupported = "Image_EsdNotSupported";
    public const string ImageUnsupportedFile = "Image_UnsupportedFile";
    public const string ImageIndexInvalid = "Image_IndexInvalid";
    public const string ImageMountFailed = "Image_MountFailed";
    public const string ImageMountDirectoryUntrusted = "Image_MountDirectoryUntrusted";
    public const string ImageUnmountFailed = "Image_UnmountFailed";
    public const string ImageReadOnlyMount = "Image_ReadOnlyMount";
    /// <summary>
    /// Shares its name with MountState.NeedsRemount.
    /// </summary>
    public const string ImageNeedsRemount = "Image_NeedsRemount";
    public const string ImageNotOwned = "Image_NotOwned";
    public const string ImageVhdDiscardMayNotRevert = "Image_VhdDiscardMayNotRevert";
    /// <summary>
    /// Step_ keys are present-tense progress texts, the kind of description that
    /// IPackageBatchHost.RaiseStepChanged passes alongside its step counters.
    /// </summary>
    public const string StepReadingDetails = "Step_ReadingDetails";
    public const string StepMounting = "Step_Mounting";
    public const string StepUnmounting = "Step_Unmounting";
    public const string StepCommitting = "Step_Committing";
    public const string StepRemounting = "Step_Remounting";
    public const string StepChecking = "Step_Checking";
    public const string StepInstalling = "Step_Installing";
    public const string StepRemoving = "Step_Removing";
    public const string StepDownloading = "Step_Downloading";
    public const string StepSearching = "Step_Searching";
    public const string StepHiding = "Step_Hiding";
    public const string StepUnhiding = "Step_Unhiding";
    /// <summary>
    /// NotPresent and NotRemovable share names with ItemOutcome values, and Permanent matches
    /// RemovalHint.ProbablyPermanent.
    /// </summary>
    public const string RemoveNotPresent = "Remove_NotPresent";
    public const string RemoveAlreadyPending = "Remove_AlreadyPending";
    public const string RemoveNotRemovable = "Remove_NotRemovable";
    public const string RemovePermanent = "Remove_Permanent";
    public const string RemoveNoChange = "Remove_NoChange";
    /// <summary>
    /// AlreadyInstalled and NotApplicable share names with Applicability values.
    /// </summary>
    public const string InstallFileNotFound = "Install_FileNotFound";
    public const string InstallUnsupportedFileType = "Install_UnsupportedFileType";
    public const string InstallAlreadyInstalled = "Install_AlreadyInstalled";
    public const string InstallNoChange = "Install_NoChange";
    public const string InstallNotApplicable = "Install_NotApplicable";
    /// <summary>
    /// This is the one key phrased as a prompt, matching ApplicabilityUnknownPolicy.Ask, which asks
    /// the user about each Unknown applicability result.
    /// </summary>
    public const string InstallApplicabilityUnknownPrompt = "Install_ApplicabilityUnknown_Prompt";
    public const string InstallNewServicingStackRequired = "Install_NewServicingStackRequired";
    /// <summary>
    /// Dism_ keys name DISM failure classes, and Dism_Failed at the end is the general case.
    /// </summary>
    public const string DismSourceMissing = "Dism_SourceMissing";
    public const string DismPendingOperations = "Dism_PendingOperations";
    public const string DismNotAllowedOffline = "Dism_NotAllowedOffline";
    public const string DismStoreCorruption = "Dism_StoreCorruption";
    public const string DismBusy = "Dism_Busy";
    public const string DismInstallersFailed = "Dism_InstallersFailed";
    public const string DismSessionLost = "Dism_SessionLost";
    public const string DismBatchStopped = "Dism_BatchStopped";
    public const string DismFailed = "Dism_Failed";
    /// <summary>
    /// Rollback_ keys name reasons a history entry cannot be undone, such as an entry that is
    /// itself a roll-back, a driver step or an image commit or discard.
    /// </summary>
    public const string RollbackNoSource = "Rollback_NoSource";
    public const string RollbackSourceChanged = "Rollback_SourceChanged";
    public const string RollbackPermanent = "Rollback_Permanent";
    public const string RollbackNoPackageIdentities = "Rollback_NoPackageIdentities";
    public const string RollbackDriver = "Rollback_Driver";
    public const string RollbackLegacyEntry = "Rollback_LegacyEntry";
    public const string RollbackOfRollback = "Rollback_OfRollback";
    public const string RollbackImageOperation = "Rollback_ImageOperation";
    public const string RollbackAlreadyRolledBack = "Rollback_AlreadyRolledBack";
    public const string RollbackWrongTarget = "Rollback_WrongTarget";
    public const string RollbackChanged = "Rollback_Changed";
    public const string RollbackNothingToUndo = "Rollback_NothingToUndo";
    /// <summary>
    /// These line up with the HistoryReadStatus values other than Ok, which needs no message.
    /// </summary>
    public const string HistoryUnavailable = "History_Unavailable";
    public const string HistoryRecovered = "History_Recovered";
    public const string HistoryStartedEmpty = "History_StartedEmpty";
    public const string HistoryNewerSchema = "History_NewerSchema";
    public const string ExportFailed = "Export_Failed";
    public const string WuNotSupportedForTarget = "Wu_NotSupportedForTarget";
    public const string WuServiceUnavailable = "Wu_ServiceUnavailable";
    public const string WuServiceDisabled = "Wu_ServiceDisabled";
    public const string WuServiceStopping = "Wu_ServiceStopping";
    public const string WuDisabledByPolicy = "Wu_DisabledByPolicy";
    public const string WuNoConnection = "Wu_NoConnection";
    public const string WuInstallerBusy = "Wu_InstallerBusy";
    public const string WuRebootRequiredBeforeInstall = "Wu_RebootRequiredBeforeInstall";
    public const string WuRestartInProgress = "Wu_RestartInProgress";
    public const string WuSetupInProgress = "Wu_SetupInProgress";
    public const string WuLicenseDeclined = "Wu_LicenseDeclined";
    /// <summary>
    /// This is a title, not a message: IWindowsUpdateHost.AcceptLicense receives the update title
    /// and the license text separately.
    /// </summary>
    public const string WuLicenseTitle = "Wu_LicenseTitle";
    public const string WuInteractiveSkipped = "Wu_InteractiveSkipped";
    public const string WuNeedsInteractiveUser = "Wu_NeedsInteractiveUser";
    public const string WuUpdateNotFound = "Wu_UpdateNotFound";
    /// <summary>
    /// Matches the IUpdate.IsMandatory flag in the COM interop.
    /// </summary>
    public const string WuCannotHideMandatory = "Wu_CannotHideMandatory";
    public const string WuNotApplicable = "Wu_NotApplicable";
    public const string WuNothingToInstall = "Wu_NothingToInstall";
    public const string WuAllFailed = "Wu_AllFailed";
    public const string WuUninstallNotAllowed = "Wu_UninstallNotAllowed";
    public const string WuInvalidCriteria = "Wu_InvalidCriteria";
    public const string WuInstallerFailed = "Wu_InstallerFailed";
    public const string WuNeedsAnotherDownload = "Wu_NeedsAnotherDownload";
    public const string WuNotDownloaded = "Wu_NotDownloaded";
    public const string WuBitsUnavailable = "Wu_BitsUnavailable";
    public const string WuFailed = "Wu_Failed";
  }
}
