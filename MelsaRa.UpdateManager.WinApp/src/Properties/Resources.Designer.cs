//------------------------------------------------------------------------------
// Strongly typed access to Properties/Resources.resx (kept in step with the resx by hand).
//------------------------------------------------------------------------------

#nullable enable

using System.Globalization;
using MelsaRa.Shared.Lib.Base.Localization;

namespace MelsaRa.UpdateManager.WinApp.Properties;

/// <summary>The texts of the application; #APPNAME# and the other placeholders are replaced on lookup.</summary>
internal class Resources
{
    private static CustomResourceManager? resourceMan;

    /// <summary>The manager of the texts (base name MelsaRa.UpdateManager.WinApp.Properties.Resources).</summary>
    public static CustomResourceManager ResourceManager =>
        resourceMan ??= new CustomResourceManager("MelsaRa.UpdateManager.WinApp.Properties.Resources", typeof(Resources).Assembly);

    /// <summary>Overrides the UI culture for the lookups; null uses the current UI culture.</summary>
    public static CultureInfo? Culture { get; set; }

    private static string GetString(string name) => ResourceManager.GetString(name, Culture) ?? name;

    public static string Action_TryAgain => GetString("Action_TryAgain");

    public static string Applicability_Checking => GetString("Applicability_Checking");

    public static string Applicability_NotChecked => GetString("Applicability_NotChecked");

    public static string ApplicationName => GetString("ApplicationName");

    public static string Busy_Cancel_Download_Confirm => GetString("Busy_Cancel_Download_Confirm");

    public static string Busy_Cancel_Mount_Confirm => GetString("Busy_Cancel_Mount_Confirm");

    public static string Busy_Cancelling => GetString("Busy_Cancelling");

    public static string Busy_ClosingAfterCurrent => GetString("Busy_ClosingAfterCurrent");

    public static string Busy_StopAfterCurrent => GetString("Busy_StopAfterCurrent");

    public static string Busy_StopAfterCurrent_Tip => GetString("Busy_StopAfterCurrent_Tip");

    public static string Busy_Stopping => GetString("Busy_Stopping");

    public static string Busy_TasksLocked => GetString("Busy_TasksLocked");

    public static string Close_AfterCurrent => GetString("Close_AfterCurrent");

    public static string Close_Busy_ReadOnly => GetString("Close_Busy_ReadOnly");

    public static string Close_Busy_Servicing_Format => GetString("Close_Busy_Servicing_Format");

    public static string Close_Busy_Wait => GetString("Close_Busy_Wait");

    public static string Close_KeepWorking => GetString("Close_KeepWorking");

    public static string Commit_Failed_Format => GetString("Commit_Failed_Format");

    public static string Commit_Status_Format => GetString("Commit_Status_Format");

    public static string Details_Description => GetString("Details_Description");

    public static string Details_InstalledBy => GetString("Details_InstalledBy");

    public static string Details_InstalledOn => GetString("Details_InstalledOn");

    public static string Details_Kb => GetString("Details_Kb");

    public static string Details_Kind => GetString("Details_Kind");

    public static string Details_NotSpecified => GetString("Details_NotSpecified");

    public static string Details_Package => GetString("Details_Package");

    public static string Details_ProductVersion => GetString("Details_ProductVersion");

    public static string Details_Removal => GetString("Details_Removal");

    public static string Details_Removal_Possible => GetString("Details_Removal_Possible");

    public static string Details_Restart => GetString("Details_Restart");

    public static string Details_State => GetString("Details_State");

    public static string Details_Superseded_Explanation => GetString("Details_Superseded_Explanation");

    public static string Details_SupersededBy => GetString("Details_SupersededBy");

    public static string Details_Type => GetString("Details_Type");

    public static string Dism_Failed => GetString("Dism_Failed");

    public static string Error_Code_Format => GetString("Error_Code_Format");

    public static string Error_WithCode_Format => GetString("Error_WithCode_Format");

    public static string Export_Failed => GetString("Export_Failed");

    public static string Export_FileName_Format => GetString("Export_FileName_Format");

    public static string Export_Filter => GetString("Export_Filter");

    public static string Export_History_FileName_Format => GetString("Export_History_FileName_Format");

    public static string Export_History_Title => GetString("Export_History_Title");

    public static string Export_Overwrite_Format => GetString("Export_Overwrite_Format");

    public static string Export_ShortName_Live => GetString("Export_ShortName_Live");

    public static string Export_Title => GetString("Export_Title");

    public static string Export_What_History => GetString("Export_What_History");

    public static string Export_What_Installed => GetString("Export_What_Installed");

    public static string Finish => GetString("Finish");

    public static string History_Description => GetString("History_Description");

    public static string History_Empty_Format => GetString("History_Empty_Format");

    public static string History_Empty_Title => GetString("History_Empty_Title");

    public static string History_Loading => GetString("History_Loading");

    public static string History_NewerSchema => GetString("History_NewerSchema");

    public static string History_Recovered => GetString("History_Recovered");

    public static string History_Run_By_Format => GetString("History_Run_By_Format");

    public static string History_Run_Rollback_Format => GetString("History_Run_Rollback_Format");

    public static string History_Run_Summary_Format => GetString("History_Run_Summary_Format");

    public static string History_Run_Undone_Format => GetString("History_Run_Undone_Format");

    public static string History_Run_ViaCmd => GetString("History_Run_ViaCmd");

    public static string History_Source_Other_Format => GetString("History_Source_Other_Format");

    public static string History_Source_Own => GetString("History_Source_Own");

    public static string History_Source_WindowsUpdate => GetString("History_Source_WindowsUpdate");

    public static string History_StartedEmpty => GetString("History_StartedEmpty");

    public static string History_Unavailable => GetString("History_Unavailable");

    public static string History_Unavailable_Title => GetString("History_Unavailable_Title");

    public static string History_Undo => GetString("History_Undo");

    public static string History_Undo_Preparing => GetString("History_Undo_Preparing");

    public static string History_WuEmpty_Text => GetString("History_WuEmpty_Text");

    public static string Image_UnmountFailed => GetString("Image_UnmountFailed");

    public static string Image_UnsupportedFile => GetString("Image_UnsupportedFile");

    public static string Image_VhdDiscardMayNotRevert => GetString("Image_VhdDiscardMayNotRevert");

    public static string Install_AlreadyInstalled => GetString("Install_AlreadyInstalled");

    public static string Install_NotApplicable => GetString("Install_NotApplicable");

    public static string Install_Nothing => GetString("Install_Nothing");

    public static string Install_Order_Hint => GetString("Install_Order_Hint");

    public static string Install_Review_Text => GetString("Install_Review_Text");

    public static string Install_Review_Title_Format => GetString("Install_Review_Title_Format");

    public static string Install_Review_Title_One => GetString("Install_Review_Title_One");

    public static string Install_Start_Format => GetString("Install_Start_Format");

    public static string Install_Start_One => GetString("Install_Start_One");

    public static string Installed_Busy_Title => GetString("Installed_Busy_Title");

    public static string Installed_Description => GetString("Installed_Description");

    public static string Installed_Details_Hide => GetString("Installed_Details_Hide");

    public static string Installed_Details_Show => GetString("Installed_Details_Show");

    public static string Installed_Empty_Text => GetString("Installed_Empty_Text");

    public static string Installed_Empty_Title => GetString("Installed_Empty_Title");

    public static string Installed_NoMatch_Text => GetString("Installed_NoMatch_Text");

    public static string Installed_NoMatch_Title => GetString("Installed_NoMatch_Title");

    public static string Installed_NotRemovable_Pending => GetString("Installed_NotRemovable_Pending");

    public static string Installed_NotRemovable_Permanent => GetString("Installed_NotRemovable_Permanent");

    public static string Installed_ReadingDetails_Format => GetString("Installed_ReadingDetails_Format");

    public static string Installed_Remove => GetString("Installed_Remove");

    public static string Installed_ScanFailed_Format => GetString("Installed_ScanFailed_Format");

    public static string Installed_ScanFailed_Title => GetString("Installed_ScanFailed_Title");

    public static string Installed_Scanning => GetString("Installed_Scanning");

    public static string Installed_ShowSuperseded => GetString("Installed_ShowSuperseded");

    public static string LogFileUnavailable => GetString("LogFileUnavailable");

    public static string Mount_Failed_Format => GetString("Mount_Failed_Format");

    public static string Mount_Status_Format => GetString("Mount_Status_Format");

    public static string Notice_DetailsIncomplete => GetString("Notice_DetailsIncomplete");

    public static string Notice_DownloadCancelled => GetString("Notice_DownloadCancelled");

    public static string Notice_DropNotPossible => GetString("Notice_DropNotPossible");

    public static string Notice_Exported_Format => GetString("Notice_Exported_Format");

    public static string Notice_FilesIgnored_Format => GetString("Notice_FilesIgnored_Format");

    public static string Notice_FilesIgnored_One => GetString("Notice_FilesIgnored_One");

    public static string Notice_FolderEmpty_Format => GetString("Notice_FolderEmpty_Format");

    public static string Notice_ForeignImageChanged => GetString("Notice_ForeignImageChanged");

    public static string Notice_Hidden_Format => GetString("Notice_Hidden_Format");

    public static string Notice_HistoryVolatile => GetString("Notice_HistoryVolatile");

    public static string Notice_ImageChanged => GetString("Notice_ImageChanged");

    public static string Notice_LegacyImported_Format => GetString("Notice_LegacyImported_Format");

    public static string Notice_LegacyImported_One => GetString("Notice_LegacyImported_One");

    public static string Notice_OpenFolder => GetString("Notice_OpenFolder");

    public static string Notice_PendingOffline => GetString("Notice_PendingOffline");

    public static string Notice_ReadAgain => GetString("Notice_ReadAgain");

    public static string Notice_RestartPending => GetString("Notice_RestartPending");

    public static string Notice_StaleMount_Format => GetString("Notice_StaleMount_Format");

    public static string Notice_Unhidden_Format => GetString("Notice_Unhidden_Format");

    public static string Operation_Skipped_AfterCancel => GetString("Operation_Skipped_AfterCancel");

    public static string OperationFailed => GetString("OperationFailed");

    public static string Packages_Check => GetString("Packages_Check");

    public static string Packages_Collecting => GetString("Packages_Collecting");

    public static string Packages_Description => GetString("Packages_Description");

    public static string Packages_FileDialog_Title => GetString("Packages_FileDialog_Title");

    public static string Packages_FileFilter => GetString("Packages_FileFilter");

    public static string Packages_FolderDialog_Title => GetString("Packages_FolderDialog_Title");

    public static string PackageState_InstallPending_NextStart => GetString("PackageState_InstallPending_NextStart");

    public static string PackageState_UninstallPending_NextStart => GetString("PackageState_UninstallPending_NextStart");

    public static string ProgressStep => GetString("ProgressStep");

    public static string Remount_Status_Format => GetString("Remount_Status_Format");

    public static string Remove_NotRemovable => GetString("Remove_NotRemovable");

    public static string Remove_Permanent => GetString("Remove_Permanent");

    public static string Remove_Review_Caution => GetString("Remove_Review_Caution");

    public static string Remove_Review_SecurityWarning => GetString("Remove_Review_SecurityWarning");

    public static string Remove_Review_Text => GetString("Remove_Review_Text");

    public static string Remove_Review_Title_Format => GetString("Remove_Review_Title_Format");

    public static string Remove_Review_Title_One => GetString("Remove_Review_Title_One");

    public static string Remove_Start_Format => GetString("Remove_Start_Format");

    public static string Remove_Start_One => GetString("Remove_Start_One");

    public static string Restart_Confirm => GetString("Restart_Confirm");

    public static string Restart_Failed => GetString("Restart_Failed");

    public static string Result_ForeignImage_Text => GetString("Result_ForeignImage_Text");

    public static string Result_HistoryNotRecorded => GetString("Result_HistoryNotRecorded");

    public static string Result_Image_Text => GetString("Result_Image_Text");

    public static string Result_Installed_Title_Format => GetString("Result_Installed_Title_Format");

    public static string Result_Installed_Title_One => GetString("Result_Installed_Title_One");

    public static string Result_None_Text => GetString("Result_None_Text");

    public static string Result_None_Title => GetString("Result_None_Title");

    public static string Result_NothingToDo_Text => GetString("Result_NothingToDo_Text");

    public static string Result_NothingToDo_Title => GetString("Result_NothingToDo_Title");

    public static string Result_NotStarted_Title => GetString("Result_NotStarted_Title");

    public static string Result_Offline_Text => GetString("Result_Offline_Text");

    public static string Result_Partial_Text => GetString("Result_Partial_Text");

    public static string Result_Partial_Title_Format => GetString("Result_Partial_Title_Format");

    public static string Result_Removed_Title_Format => GetString("Result_Removed_Title_Format");

    public static string Result_Removed_Title_One => GetString("Result_Removed_Title_One");

    public static string Result_Restart_Text_Format => GetString("Result_Restart_Text_Format");

    public static string Result_Restart_Title => GetString("Result_Restart_Title");

    public static string Result_RestartNow => GetString("Result_RestartNow");

    public static string Result_Stopped_Text => GetString("Result_Stopped_Text");

    public static string Result_Stopped_Title_Format => GetString("Result_Stopped_Title_Format");

    public static string Result_Success_Text => GetString("Result_Success_Text");

    public static string Result_Undone_Title_Format => GetString("Result_Undone_Title_Format");

    public static string Result_Undone_Title_One => GetString("Result_Undone_Title_One");

    public static string Result_WuInstalled_Title_Format => GetString("Result_WuInstalled_Title_Format");

    public static string Result_WuInstalled_Title_One => GetString("Result_WuInstalled_Title_One");

    public static string Review_HiddenByFilter => GetString("Review_HiddenByFilter");

    public static string Review_Note_ForeignImage => GetString("Review_Note_ForeignImage");

    public static string Review_Note_Image => GetString("Review_Note_Image");

    public static string Review_Note_NoUndo => GetString("Review_Note_NoUndo");

    public static string Review_Note_Offline => GetString("Review_Note_Offline");

    public static string Review_PendingRestartWarning => GetString("Review_PendingRestartWarning");

    public static string Review_ServicingBusyWarning => GetString("Review_ServicingBusyWarning");

    public static string Rollback_Changed => GetString("Rollback_Changed");

    public static string Rollback_Permanent => GetString("Rollback_Permanent");

    public static string Selection_Count_Format => GetString("Selection_Count_Format");

    public static string Selection_Count_One => GetString("Selection_Count_One");

    public static string Servicing_Busy => GetString("Servicing_Busy");

    public static string Settings_LanguageLocked_Busy => GetString("Settings_LanguageLocked_Busy");

    public static string Settings_LanguageLocked_Mount => GetString("Settings_LanguageLocked_Mount");

    public static string Settings_ProgramUpdates => GetString("Settings_ProgramUpdates");

    public static string ShutdownBlockReason => GetString("ShutdownBlockReason");

    public static string State_AlreadyInstalled => GetString("State_AlreadyInstalled");

    public static string State_Cancelled => GetString("State_Cancelled");

    public static string State_Declined => GetString("State_Declined");

    public static string State_Downloaded => GetString("State_Downloaded");

    public static string State_Downloading => GetString("State_Downloading");

    public static string State_Failed => GetString("State_Failed");

    public static string State_Hidden => GetString("State_Hidden");

    public static string State_Installed => GetString("State_Installed");

    public static string State_InstalledPendingStart => GetString("State_InstalledPendingStart");

    public static string State_InstalledRestart => GetString("State_InstalledRestart");

    public static string State_NotApplicable => GetString("State_NotApplicable");

    public static string State_NotPresent => GetString("State_NotPresent");

    public static string State_NotRemovable => GetString("State_NotRemovable");

    public static string State_Removed => GetString("State_Removed");

    public static string State_RemovedPendingStart => GetString("State_RemovedPendingStart");

    public static string State_RemovedRestart => GetString("State_RemovedRestart");

    public static string State_Running => GetString("State_Running");

    public static string State_Shown => GetString("State_Shown");

    public static string State_Skipped => GetString("State_Skipped");

    public static string State_Undone => GetString("State_Undone");

    public static string State_UndonePendingStart => GetString("State_UndonePendingStart");

    public static string State_UndoneRestart => GetString("State_UndoneRestart");

    public static string State_Waiting => GetString("State_Waiting");

    public static string Step_ReadingDetails => GetString("Step_ReadingDetails");

    public static string Step_Removing => GetString("Step_Removing");

    public static string Stop_Confirm_Format => GetString("Stop_Confirm_Format");

    public static string Target_Choose_Text => GetString("Target_Choose_Text");

    public static string Target_Choose_Title => GetString("Target_Choose_Title");

    public static string Target_CommitImage => GetString("Target_CommitImage");

    public static string Target_Detecting => GetString("Target_Detecting");

    public static string Target_FlowLine_Format => GetString("Target_FlowLine_Format");

    public static string Target_ImageFile_Format => GetString("Target_ImageFile_Format");

    public static string Target_ImageFile_InSentence_Format => GetString("Target_ImageFile_InSentence_Format");

    public static string Target_Inspecting => GetString("Target_Inspecting");

    public static string Target_Live => GetString("Target_Live");

    public static string Target_Live_Format => GetString("Target_Live_Format");

    public static string Target_Live_InSentence => GetString("Target_Live_InSentence");

    public static string Target_Mounted_InSentence_Format => GetString("Target_Mounted_InSentence_Format");

    public static string Target_MountedFolder_Format => GetString("Target_MountedFolder_Format");

    public static string Target_NoneFound_Text => GetString("Target_NoneFound_Text");

    public static string Target_NoneFound_Title => GetString("Target_NoneFound_Title");

    public static string Target_OfflineRoot_Format => GetString("Target_OfflineRoot_Format");

    public static string Target_OfflineRoot_InSentence_Format => GetString("Target_OfflineRoot_InSentence_Format");

    public static string Target_Os_Format => GetString("Target_Os_Format");

    public static string Target_OsBuildOnly_Format => GetString("Target_OsBuildOnly_Format");

    public static string Target_OsUnknown => GetString("Target_OsUnknown");

    public static string Target_Other => GetString("Target_Other");

    public static string Target_ReadOnly_Note => GetString("Target_ReadOnly_Note");

    public static string Target_ReadOnly_Suffix => GetString("Target_ReadOnly_Suffix");

    public static string Target_StaleMount_Release => GetString("Target_StaleMount_Release");

    public static string Target_StaleMount_Use => GetString("Target_StaleMount_Use");

    public static string Target_SwitchToLive => GetString("Target_SwitchToLive");

    public static string Target_Unavailable_Format => GetString("Target_Unavailable_Format");

    public static string Target_Unavailable_Suffix => GetString("Target_Unavailable_Suffix");

    public static string Target_Unavailable_Title => GetString("Target_Unavailable_Title");

    public static string Target_Unmount => GetString("Target_Unmount");

    public static string TargetDialog_Browse => GetString("TargetDialog_Browse");

    public static string TargetDialog_Error_Esd => GetString("TargetDialog_Error_Esd");

    public static string TargetDialog_Error_FileMissing => GetString("TargetDialog_Error_FileMissing");

    public static string TargetDialog_Error_ImageInfo => GetString("TargetDialog_Error_ImageInfo");

    public static string TargetDialog_Error_NotMounted => GetString("TargetDialog_Error_NotMounted");

    public static string TargetDialog_Error_NoWindows => GetString("TargetDialog_Error_NoWindows");

    public static string TargetDialog_Error_RunningSystem => GetString("TargetDialog_Error_RunningSystem");

    public static string TargetDialog_Folder_Title => GetString("TargetDialog_Folder_Title");

    public static string TargetDialog_ImageFile_Title => GetString("TargetDialog_ImageFile_Title");

    public static string TargetDialog_ImageFilter => GetString("TargetDialog_ImageFilter");

    public static string TargetDialog_ImageIndex_Format => GetString("TargetDialog_ImageIndex_Format");

    public static string TargetDialog_ReadingImage => GetString("TargetDialog_ReadingImage");

    public static string Undo_Can_Hide => GetString("Undo_Can_Hide");

    public static string Undo_Can_Reinstall_Format => GetString("Undo_Can_Reinstall_Format");

    public static string Undo_Can_Remove => GetString("Undo_Can_Remove");

    public static string Undo_Can_Unhide => GetString("Undo_Can_Unhide");

    public static string Undo_Nothing => GetString("Undo_Nothing");

    public static string Undo_Review_Text => GetString("Undo_Review_Text");

    public static string Undo_Review_Title_Format => GetString("Undo_Review_Title_Format");

    public static string Undo_Start_Format => GetString("Undo_Start_Format");

    public static string Undo_Start_One => GetString("Undo_Start_One");

    public static string Unmount_Discard => GetString("Unmount_Discard");

    public static string Unmount_Failed_Commit_Format => GetString("Unmount_Failed_Commit_Format");

    public static string Unmount_Failed_Discard_Format => GetString("Unmount_Failed_Discard_Format");

    public static string Unmount_Prompt_Format => GetString("Unmount_Prompt_Format");

    public static string Unmount_Save => GetString("Unmount_Save");

    public static string Unmount_Status_Commit_Format => GetString("Unmount_Status_Commit_Format");

    public static string Unmount_Status_Discard_Format => GetString("Unmount_Status_Discard_Format");

    public static string Wizard_Install => GetString("Wizard_Install");

    public static string Wizard_Packages => GetString("Wizard_Packages");

    public static string Wizard_Remove => GetString("Wizard_Remove");

    public static string Wizard_Search => GetString("Wizard_Search");

    public static string Wizard_Select => GetString("Wizard_Select");

    public static string Wizard_Undo => GetString("Wizard_Undo");

    public static string Wu_CannotHideMandatory => GetString("Wu_CannotHideMandatory");

    public static string Wu_DownloadSize_Format => GetString("Wu_DownloadSize_Format");

    public static string Wu_Driver => GetString("Wu_Driver");

    public static string Wu_Found_Text => GetString("Wu_Found_Text");

    public static string Wu_Found_Title_Format => GetString("Wu_Found_Title_Format");

    public static string Wu_Found_Title_One => GetString("Wu_Found_Title_One");

    public static string Wu_Hidden => GetString("Wu_Hidden");

    public static string Wu_Hidden_NotSelectable => GetString("Wu_Hidden_NotSelectable");

    public static string Wu_Hide => GetString("Wu_Hide");

    public static string Wu_Install_Format => GetString("Wu_Install_Format");

    public static string Wu_Install_One => GetString("Wu_Install_One");

    public static string Wu_Interactive_NotSelectable => GetString("Wu_Interactive_NotSelectable");

    public static string Wu_LastSearch_Format => GetString("Wu_LastSearch_Format");

    public static string Wu_LastSearch_Never => GetString("Wu_LastSearch_Never");

    public static string Wu_LicenseTitle => GetString("Wu_LicenseTitle");

    public static string Wu_LiveOnly_Text => GetString("Wu_LiveOnly_Text");

    public static string Wu_LiveOnly_Title => GetString("Wu_LiveOnly_Title");

    public static string Wu_NoConnection => GetString("Wu_NoConnection");

    public static string Wu_Optional => GetString("Wu_Optional");

    public static string Wu_Search => GetString("Wu_Search");

    public static string Wu_SearchFailed_Title => GetString("Wu_SearchFailed_Title");

    public static string Wu_Searching => GetString("Wu_Searching");

    public static string Wu_ServiceDisabled_Text => GetString("Wu_ServiceDisabled_Text");

    public static string Wu_ServiceDisabled_Title => GetString("Wu_ServiceDisabled_Title");

    public static string Wu_ServiceUnavailable => GetString("Wu_ServiceUnavailable");

    public static string Wu_Source_Managed_Format => GetString("Wu_Source_Managed_Format");

    public static string Wu_Source_Microsoft => GetString("Wu_Source_Microsoft");

    public static string Wu_Status_Downloading => GetString("Wu_Status_Downloading");

    public static string Wu_Status_Hiding_Format => GetString("Wu_Status_Hiding_Format");

    public static string Wu_Status_Unhiding_Format => GetString("Wu_Status_Unhiding_Format");

    public static string Wu_Unavailable_Title => GetString("Wu_Unavailable_Title");

    public static string Wu_Unhide => GetString("Wu_Unhide");
}
