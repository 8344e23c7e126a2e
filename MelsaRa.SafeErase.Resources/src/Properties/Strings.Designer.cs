//------------------------------------------------------------------------------
// Strongly typed access to Strings.resx, in the form the resource generator writes.
//------------------------------------------------------------------------------

namespace MelsaRa.SafeErase.Resources.Properties
{
    /// <summary>SafeErase's texts.</summary>
    [global::System.Diagnostics.DebuggerNonUserCode()]
    [global::System.Runtime.CompilerServices.CompilerGenerated()]
    public class Strings
    {
        private static global::System.Resources.ResourceManager? resourceMan;

        private static global::System.Globalization.CultureInfo? resourceCulture;

        internal Strings()
        {
        }

        /// <summary>The manager of these texts (a CustomResourceManager once the module initializer has run).</summary>
        [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager =>
            resourceMan ??= new global::System.Resources.ResourceManager("MelsaRa.SafeErase.Resources.Properties.Strings", typeof(Strings).Assembly);

        /// <summary>The culture the texts are looked up for; null for the current UI culture.</summary>
        [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo? Culture
        {
            get => resourceCulture;
            set => resourceCulture = value;
        }

        /// <summary>Drives are selected but not erased yet. Leave this page and discard the selection?</summary>
        public static string ApplyChangesWithoutDeletionListQuestion => ResourceManager.GetString("ApplyChangesWithoutDeletionListQuestion", resourceCulture) ?? "ApplyChangesWithoutDeletionListQuestion";

        /// <summary>Calculating remaining time…</summary>
        public static string CalculatingRemainingTime => ResourceManager.GetString("CalculatingRemainingTime", resourceCulture) ?? "CalculatingRemainingTime";

        /// <summary>Stopping the erasure…</summary>
        public static string CancellationPending => ResourceManager.GetString("CancellationPending", resourceCulture) ?? "CancellationPending";

        /// <summary>The complete log could not be saved: {0}</summary>
        public static string CompleteLogFailed => ResourceManager.GetString("CompleteLogFailed", resourceCulture) ?? "CompleteLogFailed";

        /// <summary>The complete log was saved to {0}.</summary>
        public static string CompleteLogSaved => ResourceManager.GetString("CompleteLogSaved", resourceCulture) ?? "CompleteLogSaved";

        /// <summary>Erase drives</summary>
        public static string Confirm_Button_Drives => ResourceManager.GetString("Confirm_Button_Drives", resourceCulture) ?? "Confirm_Button_Drives";

        /// <summary>disk {0}</summary>
        public static string Confirm_DiskNumber => ResourceManager.GetString("Confirm_DiskNumber", resourceCulture) ?? "Confirm_DiskNumber";

        /// <summary>The selected data will be overwritten and cannot be recovered. Start the erasure now?</summary>
        public static string Confirm_Erase => ResourceManager.GetString("Confirm_Erase", resourceCulture) ?? "Confirm_Erase";

        /// <summary>After the erasure each disk gets a new NTFS partition.</summary>
        public static string Confirm_FormatAfterErase => ResourceManager.GetString("Confirm_FormatAfterErase", resourceCulture) ?? "Confirm_FormatAfterErase";

        /// <summary>{0} holds a Windows installation. The computer may no longer start from it.</summary>
        public static string Confirm_HoldsWindows => ResourceManager.GetString("Confirm_HoldsWindows", resourceCulture) ?? "Confirm_HoldsWindows";

        /// <summary>Last warning: all data on {0} will be destroyed and cannot be recovered.</summary>
        public static string Confirm_LastWarning => ResourceManager.GetString("Confirm_LastWarning", resourceCulture) ?? "Confirm_LastWarning";

        /// <summary>Erase drives</summary>
        public static string Confirm_Title_Drives => ResourceManager.GetString("Confirm_Title_Drives", resourceCulture) ?? "Confirm_Title_Drives";

        /// <summary>Type the security code {0} to confirm:</summary>
        public static string Confirm_TypeCode => ResourceManager.GetString("Confirm_TypeCode", resourceCulture) ?? "Confirm_TypeCode";

        /// <summary>{0} also holds {1} partition(s) without a drive letter; they are erased too.</summary>
        public static string Confirm_UnlistedPartitions => ResourceManager.GetString("Confirm_UnlistedPartitions", resourceCulture) ?? "Confirm_UnlistedPartitions";

        /// <summary>Finish current item, then stop</summary>
        public static string ContinueStop => ResourceManager.GetString("ContinueStop", resourceCulture) ?? "ContinueStop";

        /// <summary>Erasing object</summary>
        public static string DeletingObject => ResourceManager.GetString("DeletingObject", resourceCulture) ?? "DeletingObject";

        /// <summary>Erasing objects</summary>
        public static string DeletingObjects => ResourceManager.GetString("DeletingObjects", resourceCulture) ?? "DeletingObjects";

        /// <summary>Don't stop</summary>
        public static string DontStop => ResourceManager.GetString("DontStop", resourceCulture) ?? "DontStop";

        /// <summary>Erase drives</summary>
        public static string Drives_Action_Drives => ResourceManager.GetString("Drives_Action_Drives", resourceCulture) ?? "Drives_Action_Drives";

        /// <summary>Erase free space</summary>
        public static string Drives_Action_FreeSpace => ResourceManager.GetString("Drives_Action_FreeSpace", resourceCulture) ?? "Drives_Action_FreeSpace";

        /// <summary>Erase whole drives or single partitions so that nothing on them can be recovered.</summary>
        public static string Drives_Explanation_Drives => ResourceManager.GetString("Drives_Explanation_Drives", resourceCulture) ?? "Drives_Explanation_Drives";

        /// <summary>Overwrite the free space of a drive, where deleted files can still be recovered. Your files stay untouched.</summary>
        public static string Drives_Explanation_FreeSpace => ResourceManager.GetString("Drives_Explanation_FreeSpace", resourceCulture) ?? "Drives_Explanation_FreeSpace";

        /// <summary>All data on {0} will be destroyed. Estimated duration: {1}.</summary>
        public static string Drives_Hint_DrivesWarning => ResourceManager.GetString("Drives_Hint_DrivesWarning", resourceCulture) ?? "Drives_Hint_DrivesWarning";

        /// <summary>Estimated duration: {0}.</summary>
        public static string Drives_Hint_Duration => ResourceManager.GetString("Drives_Hint_Duration", resourceCulture) ?? "Drives_Hint_Duration";

        /// <summary>off</summary>
        public static string Drives_Off => ResourceManager.GetString("Drives_Off", resourceCulture) ?? "Drives_Off";

        /// <summary>on</summary>
        public static string Drives_On => ResourceManager.GetString("Drives_On", resourceCulture) ?? "Drives_On";

        /// <summary>SSDs are erased with the SSD method.</summary>
        public static string Drives_Options_Ssd => ResourceManager.GetString("Drives_Options_Ssd", resourceCulture) ?? "Drives_Options_Ssd";

        /// <summary>SSDs are erased with the selected method.</summary>
        public static string Drives_Options_SsdOff => ResourceManager.GetString("Drives_Options_SsdOff", resourceCulture) ?? "Drives_Options_SsdOff";

        /// <summary>Method: {0} · First overwrite: {1} · Cluster tips: {2} · File records: {3}</summary>
        public static string Drives_Options_Summary => ResourceManager.GetString("Drives_Options_Summary", resourceCulture) ?? "Drives_Options_Summary";

        /// <summary>Method: {0} · First overwrite: {1}</summary>
        public static string Drives_Options_SummaryDrives => ResourceManager.GetString("Drives_Options_SummaryDrives", resourceCulture) ?? "Drives_Options_SummaryDrives";

        /// <summary>Format after erasure</summary>
        public static string Drives_Options_SummaryFormat => ResourceManager.GetString("Drives_Options_SummaryFormat", resourceCulture) ?? "Drives_Options_SummaryFormat";

        /// <summary>Options</summary>
        public static string Drives_Options_Title => ResourceManager.GetString("Drives_Options_Title", resourceCulture) ?? "Drives_Options_Title";

        /// <summary>Partition {0}</summary>
        public static string Drives_PartitionName => ResourceManager.GetString("Drives_PartitionName", resourceCulture) ?? "Drives_PartitionName";

        /// <summary>Nothing selected.</summary>
        public static string Drives_SummaryNone => ResourceManager.GetString("Drives_SummaryNone", resourceCulture) ?? "Drives_SummaryNone";

        /// <summary>Selected: {0} ({1})</summary>
        public static string Drives_Summary_Drives => ResourceManager.GetString("Drives_Summary_Drives", resourceCulture) ?? "Drives_Summary_Drives";

        /// <summary>Selected: {0} ({1} free space)</summary>
        public static string Drives_Summary_FreeSpace => ResourceManager.GetString("Drives_Summary_FreeSpace", resourceCulture) ?? "Drives_Summary_FreeSpace";

        /// <summary>Erase whole drives instead</summary>
        public static string Drives_SwitchToDrives => ResourceManager.GetString("Drives_SwitchToDrives", resourceCulture) ?? "Drives_SwitchToDrives";

        /// <summary>Erase only free space instead</summary>
        public static string Drives_SwitchToFreeSpace => ResourceManager.GetString("Drives_SwitchToFreeSpace", resourceCulture) ?? "Drives_SwitchToFreeSpace";

        /// <summary>Unpartitioned space</summary>
        public static string Drives_Unpartitioned => ResourceManager.GetString("Drives_Unpartitioned", resourceCulture) ?? "Drives_Unpartitioned";

        /// <summary>The erasure ended with errors.</summary>
        public static string EndsWithErrors => ResourceManager.GetString("EndsWithErrors", resourceCulture) ?? "EndsWithErrors";

        /// <summary>Stopped; partly overwritten</summary>
        public static string Engine_CancelledPartly => ResourceManager.GetString("Engine_CancelledPartly", resourceCulture) ?? "Engine_CancelledPartly";

        /// <summary>{0}: cloud file deleted, its content was not on this computer</summary>
        public static string Engine_CloudDeleted => ResourceManager.GetString("Engine_CloudDeleted", resourceCulture) ?? "Engine_CloudDeleted";

        /// <summary>{0} erased</summary>
        public static string Engine_DriveErased => ResourceManager.GetString("Engine_DriveErased", resourceCulture) ?? "Engine_DriveErased";

        /// <summary>{0} erased</summary>
        public static string Engine_Erased => ResourceManager.GetString("Engine_Erased", resourceCulture) ?? "Engine_Erased";

        /// <summary>The erasure record could not be saved: {0}</summary>
        public static string Engine_ErasureRecordFailed => ResourceManager.GetString("Engine_ErasureRecordFailed", resourceCulture) ?? "Engine_ErasureRecordFailed";

        /// <summary>{0} could not be erased: {1}</summary>
        public static string Engine_Failed => ResourceManager.GetString("Engine_Failed", resourceCulture) ?? "Engine_Failed";

        /// <summary>Folder {0} erased</summary>
        public static string Engine_FolderErased => ResourceManager.GetString("Engine_FolderErased", resourceCulture) ?? "Engine_FolderErased";

        /// <summary>{0} would be erased</summary>
        public static string Engine_Found => ResourceManager.GetString("Engine_Found", resourceCulture) ?? "Engine_Found";

        /// <summary>Free space of {0} erased ({1} file tails in use were skipped)</summary>
        public static string Engine_FreeSpaceErased => ResourceManager.GetString("Engine_FreeSpaceErased", resourceCulture) ?? "Engine_FreeSpaceErased";

        /// <summary>{0}: name removed; the data stays under the file's other names</summary>
        public static string Engine_HardLinkNameRemoved => ResourceManager.GetString("Engine_HardLinkNameRemoved", resourceCulture) ?? "Engine_HardLinkNameRemoved";

        /// <summary>{0} is in use and was skipped</summary>
        public static string Engine_InUse => ResourceManager.GetString("Engine_InUse", resourceCulture) ?? "Engine_InUse";

        /// <summary>{0}: link followed, target {1} erased</summary>
        public static string Engine_LinkFollowed => ResourceManager.GetString("Engine_LinkFollowed", resourceCulture) ?? "Engine_LinkFollowed";

        /// <summary>{0}: link removed, its target is kept</summary>
        public static string Engine_LinkRemoved => ResourceManager.GetString("Engine_LinkRemoved", resourceCulture) ?? "Engine_LinkRemoved";

        /// <summary>{0} erased; the file system may have kept older copies elsewhere</summary>
        public static string Engine_LocationNotGuaranteed => ResourceManager.GetString("Engine_LocationNotGuaranteed", resourceCulture) ?? "Engine_LocationNotGuaranteed";

        /// <summary>not erased</summary>
        public static string Engine_NotErased => ResourceManager.GetString("Engine_NotErased", resourceCulture) ?? "Engine_NotErased";

        /// <summary>{0} of {1}</summary>
        public static string Engine_PassXOfY => ResourceManager.GetString("Engine_PassXOfY", resourceCulture) ?? "Engine_PassXOfY";

        /// <summary>{0} no longer exists</summary>
        public static string Engine_Vanished => ResourceManager.GetString("Engine_Vanished", resourceCulture) ?? "Engine_Vanished";

        /// <summary>The erasure record was saved to {0}.</summary>
        public static string ErasureRecordSaved => ResourceManager.GetString("ErasureRecordSaved", resourceCulture) ?? "ErasureRecordSaved";

        /// <summary>The erasure is still running. Stop it now? Data that is partly overwritten may still be recoverable.</summary>
        public static string ExecutionAbortQuestion => ResourceManager.GetString("ExecutionAbortQuestion", resourceCulture) ?? "ExecutionAbortQuestion";

        /// <summary>Stop the erasure?</summary>
        public static string ExecutionAbortQuestionCaption => ResourceManager.GetString("ExecutionAbortQuestionCaption", resourceCulture) ?? "ExecutionAbortQuestionCaption";

        /// <summary>This function needs administrator rights.</summary>
        public static string FeatureLocked_Admin => ResourceManager.GetString("FeatureLocked_Admin", resourceCulture) ?? "FeatureLocked_Admin";

        /// <summary>The trial version does not erase drives or free space.</summary>
        public static string FeatureLocked_Trial => ResourceManager.GetString("FeatureLocked_Trial", resourceCulture) ?? "FeatureLocked_Trial";

        /// <summary>Erase files and folders</summary>
        public static string Files_Action => ResourceManager.GetString("Files_Action", resourceCulture) ?? "Files_Action";

        /// <summary>Add files…</summary>
        public static string Files_AddFiles => ResourceManager.GetString("Files_AddFiles", resourceCulture) ?? "Files_AddFiles";

        /// <summary>Add folder…</summary>
        public static string Files_AddFolder => ResourceManager.GetString("Files_AddFolder", resourceCulture) ?? "Files_AddFolder";

        /// <summary>Add the files and folders to erase. A folder is erased with everything it holds.</summary>
        public static string Files_Explanation => ResourceManager.GetString("Files_Explanation", resourceCulture) ?? "Files_Explanation";

        /// <summary>All files|*.*</summary>
        public static string Files_Filter => ResourceManager.GetString("Files_Filter", resourceCulture) ?? "Files_Filter";

        /// <summary>Remove</summary>
        public static string Files_Remove => ResourceManager.GetString("Files_Remove", resourceCulture) ?? "Files_Remove";

        /// <summary>Copying the logs to {0}…</summary>
        public static string FortressLogs_CopyingToShare => ResourceManager.GetString("FortressLogs_CopyingToShare", resourceCulture) ?? "FortressLogs_CopyingToShare";

        /// <summary>There were no logs to save.</summary>
        public static string FortressLogs_NothingToSave => ResourceManager.GetString("FortressLogs_NothingToSave", resourceCulture) ?? "FortressLogs_NothingToSave";

        /// <summary>The logs are in {0} and are lost when the computer shuts down.</summary>
        public static string FortressLogs_OnRamDisk => ResourceManager.GetString("FortressLogs_OnRamDisk", resourceCulture) ?? "FortressLogs_OnRamDisk";

        /// <summary>{0} log files were saved to {1}; these could not be saved:</summary>
        public static string FortressLogs_PartlySaved => ResourceManager.GetString("FortressLogs_PartlySaved", resourceCulture) ?? "FortressLogs_PartlySaved";

        /// <summary>Save logs</summary>
        public static string FortressLogs_Save => ResourceManager.GetString("FortressLogs_Save", resourceCulture) ?? "FortressLogs_Save";

        /// <summary>The logs could not be saved to {0}: {1}</summary>
        public static string FortressLogs_SaveFailed => ResourceManager.GetString("FortressLogs_SaveFailed", resourceCulture) ?? "FortressLogs_SaveFailed";

        /// <summary>{0} log files were saved to {1}.</summary>
        public static string FortressLogs_Saved => ResourceManager.GetString("FortressLogs_Saved", resourceCulture) ?? "FortressLogs_Saved";

        /// <summary>The logs were saved to {0}.</summary>
        public static string FortressLogs_SavedAt => ResourceManager.GetString("FortressLogs_SavedAt", resourceCulture) ?? "FortressLogs_SavedAt";

        /// <summary>BSI (6 passes)</summary>
        public static string Method_Bsi => ResourceManager.GetString("Method_Bsi", resourceCulture) ?? "Method_Bsi";

        /// <summary>Gutmann (35 passes)</summary>
        public static string Method_Gutmann => ResourceManager.GetString("Method_Gutmann", resourceCulture) ?? "Method_Gutmann";

        /// <summary>No erasure</summary>
        public static string Method_NoErasure => ResourceManager.GetString("Method_NoErasure", resourceCulture) ?? "Method_NoErasure";

        /// <summary>NSA (3 passes)</summary>
        public static string Method_Nsa3 => ResourceManager.GetString("Method_Nsa3", resourceCulture) ?? "Method_Nsa3";

        /// <summary>NSA (7 passes)</summary>
        public static string Method_Nsa7 => ResourceManager.GetString("Method_Nsa7", resourceCulture) ?? "Method_Nsa7";

        /// <summary>Random data (1 pass)</summary>
        public static string Method_Random => ResourceManager.GetString("Method_Random", resourceCulture) ?? "Method_Random";

        /// <summary>SSD method</summary>
        public static string Method_SolidErase => ResourceManager.GetString("Method_SolidErase", resourceCulture) ?? "Method_SolidErase";

        /// <summary>Zeros (1 pass)</summary>
        public static string Method_Zeros => ResourceManager.GetString("Method_Zeros", resourceCulture) ?? "Method_Zeros";

        /// <summary>Drives</summary>
        public static string Nav_Drives => ResourceManager.GetString("Nav_Drives", resourceCulture) ?? "Nav_Drives";

        /// <summary>Files and folders</summary>
        public static string Nav_FilesFolders => ResourceManager.GetString("Nav_FilesFolders", resourceCulture) ?? "Nav_FilesFolders";

        /// <summary>Free space</summary>
        public static string Nav_FreeSpace => ResourceManager.GetString("Nav_FreeSpace", resourceCulture) ?? "Nav_FreeSpace";

        /// <summary>Help</summary>
        public static string Nav_Help => ResourceManager.GetString("Nav_Help", resourceCulture) ?? "Nav_Help";

        /// <summary>Privacy</summary>
        public static string Nav_Privacy => ResourceManager.GetString("Nav_Privacy", resourceCulture) ?? "Nav_Privacy";

        /// <summary>Settings</summary>
        public static string Nav_Settings => ResourceManager.GetString("Nav_Settings", resourceCulture) ?? "Nav_Settings";

        /// <summary>Start</summary>
        public static string Nav_Start => ResourceManager.GetString("Nav_Start", resourceCulture) ?? "Nav_Start";

        /// <summary>Tools</summary>
        public static string Nav_Tools => ResourceManager.GetString("Nav_Tools", resourceCulture) ?? "Nav_Tools";

        /// <summary>The erasure was stopped. Items that were not finished may still be recoverable.</summary>
        public static string Op_CancelledHint => ResourceManager.GetString("Op_CancelledHint", resourceCulture) ?? "Op_CancelledHint";

        /// <summary>Some items could not be erased. The protocol below lists them.</summary>
        public static string Op_ErrorHint => ResourceManager.GetString("Op_ErrorHint", resourceCulture) ?? "Op_ErrorHint";

        /// <summary>Duration</summary>
        public static string Op_Fact_Duration => ResourceManager.GetString("Op_Fact_Duration", resourceCulture) ?? "Op_Fact_Duration";

        /// <summary>Elapsed</summary>
        public static string Op_Fact_Elapsed => ResourceManager.GetString("Op_Fact_Elapsed", resourceCulture) ?? "Op_Fact_Elapsed";

        /// <summary>Items</summary>
        public static string Op_Fact_Items => ResourceManager.GetString("Op_Fact_Items", resourceCulture) ?? "Op_Fact_Items";

        /// <summary>Pass</summary>
        public static string Op_Fact_Pass => ResourceManager.GetString("Op_Fact_Pass", resourceCulture) ?? "Op_Fact_Pass";

        /// <summary>Progress</summary>
        public static string Op_Fact_Progress => ResourceManager.GetString("Op_Fact_Progress", resourceCulture) ?? "Op_Fact_Progress";

        /// <summary>Remaining</summary>
        public static string Op_Fact_Remaining => ResourceManager.GetString("Op_Fact_Remaining", resourceCulture) ?? "Op_Fact_Remaining";

        /// <summary>Erasure stopped</summary>
        public static string Op_Headline_Cancelled => ResourceManager.GetString("Op_Headline_Cancelled", resourceCulture) ?? "Op_Headline_Cancelled";

        /// <summary>Erasure finished with {0} error(s)</summary>
        public static string Op_Headline_Errors => ResourceManager.GetString("Op_Headline_Errors", resourceCulture) ?? "Op_Headline_Errors";

        /// <summary>Free space erased</summary>
        public static string Op_Headline_FreeSpaceSuccess => ResourceManager.GetString("Op_Headline_FreeSpaceSuccess", resourceCulture) ?? "Op_Headline_FreeSpaceSuccess";

        /// <summary>Erasing…</summary>
        public static string Op_Headline_Running => ResourceManager.GetString("Op_Headline_Running", resourceCulture) ?? "Op_Headline_Running";

        /// <summary>{0} items erased</summary>
        public static string Op_Headline_Success => ResourceManager.GetString("Op_Headline_Success", resourceCulture) ?? "Op_Headline_Success";

        /// <summary>Erasure finished</summary>
        public static string Op_Headline_SuccessNoCount => ResourceManager.GetString("Op_Headline_SuccessNoCount", resourceCulture) ?? "Op_Headline_SuccessNoCount";

        /// <summary>Erasure finished with {0} warning(s)</summary>
        public static string Op_Headline_Warnings => ResourceManager.GetString("Op_Headline_Warnings", resourceCulture) ?? "Op_Headline_Warnings";

        /// <summary>Clean all</summary>
        public static string Op_Kind_CleanAll => ResourceManager.GetString("Op_Kind_CleanAll", resourceCulture) ?? "Op_Kind_CleanAll";

        /// <summary>Simulation</summary>
        public static string Op_Kind_Simulation => ResourceManager.GetString("Op_Kind_Simulation", resourceCulture) ?? "Op_Kind_Simulation";

        /// <summary>Total erase</summary>
        public static string Op_Kind_TotalErase => ResourceManager.GetString("Op_Kind_TotalErase", resourceCulture) ?? "Op_Kind_TotalErase";

        /// <summary>{0} · {1} · started {2}</summary>
        public static string Op_Meta => ResourceManager.GetString("Op_Meta", resourceCulture) ?? "Op_Meta";

        /// <summary>Report saved at {0}</summary>
        public static string Op_ReportSavedAt => ResourceManager.GetString("Op_ReportSavedAt", resourceCulture) ?? "Op_ReportSavedAt";

        /// <summary>Run in background</summary>
        public static string Op_RunInBackground => ResourceManager.GetString("Op_RunInBackground", resourceCulture) ?? "Op_RunInBackground";

        /// <summary>Another erasure is running. Wait until it has finished.</summary>
        public static string Op_RunningStartRefused => ResourceManager.GetString("Op_RunningStartRefused", resourceCulture) ?? "Op_RunningStartRefused";

        /// <summary>Show report</summary>
        public static string Op_ShowReport => ResourceManager.GetString("Op_ShowReport", resourceCulture) ?? "Op_ShowReport";

        /// <summary>Shut down the computer when finished</summary>
        public static string Op_ShutdownAfter => ResourceManager.GetString("Op_ShutdownAfter", resourceCulture) ?? "Op_ShutdownAfter";

        /// <summary>Clean all</summary>
        public static string Op_Title_CleanAll => ResourceManager.GetString("Op_Title_CleanAll", resourceCulture) ?? "Op_Title_CleanAll";

        /// <summary>Erasure finished</summary>
        public static string Op_Title_Done => ResourceManager.GetString("Op_Title_Done", resourceCulture) ?? "Op_Title_Done";

        /// <summary>Erasing drives</summary>
        public static string Op_Title_Drives => ResourceManager.GetString("Op_Title_Drives", resourceCulture) ?? "Op_Title_Drives";

        /// <summary>Erasing files and folders</summary>
        public static string Op_Title_Files => ResourceManager.GetString("Op_Title_Files", resourceCulture) ?? "Op_Title_Files";

        /// <summary>Erasing free space</summary>
        public static string Op_Title_FreeSpace => ResourceManager.GetString("Op_Title_FreeSpace", resourceCulture) ?? "Op_Title_FreeSpace";

        /// <summary>Erasing traces</summary>
        public static string Op_Title_Privacy => ResourceManager.GetString("Op_Title_Privacy", resourceCulture) ?? "Op_Title_Privacy";

        /// <summary>Simulation</summary>
        public static string Op_Title_Simulation => ResourceManager.GetString("Op_Title_Simulation", resourceCulture) ?? "Op_Title_Simulation";

        /// <summary>Total erase</summary>
        public static string Op_Title_TotalErase => ResourceManager.GetString("Op_Title_TotalErase", resourceCulture) ?? "Op_Title_TotalErase";

        /// <summary>Back to start</summary>
        public static string Op_ToStart => ResourceManager.GetString("Op_ToStart", resourceCulture) ?? "Op_ToStart";

        /// <summary>{0} of {1}</summary>
        public static string Op_XOfY => ResourceManager.GetString("Op_XOfY", resourceCulture) ?? "Op_XOfY";

        /// <summary>Erase drives</summary>
        public static string PageTitle_Drives => ResourceManager.GetString("PageTitle_Drives", resourceCulture) ?? "PageTitle_Drives";

        /// <summary>Erase files and folders</summary>
        public static string PageTitle_FilesFolders => ResourceManager.GetString("PageTitle_FilesFolders", resourceCulture) ?? "PageTitle_FilesFolders";

        /// <summary>Erase free space</summary>
        public static string PageTitle_FreeSpace => ResourceManager.GetString("PageTitle_FreeSpace", resourceCulture) ?? "PageTitle_FreeSpace";

        /// <summary>Erase traces</summary>
        public static string PageTitle_Privacy => ResourceManager.GetString("PageTitle_Privacy", resourceCulture) ?? "PageTitle_Privacy";

        /// <summary>Erase traces</summary>
        public static string Privacy_Action => ResourceManager.GetString("Privacy_Action", resourceCulture) ?? "Privacy_Action";

        /// <summary>These programs must be closed before their traces can be erased: {0}. Close them now? Unsaved data in them is lost.</summary>
        public static string Privacy_CloseBrowsers => ResourceManager.GetString("Privacy_CloseBrowsers", resourceCulture) ?? "Privacy_CloseBrowsers";

        /// <summary>Tick the traces to erase. Browsers that are open are closed first.</summary>
        public static string Privacy_Explanation => ResourceManager.GetString("Privacy_Explanation", resourceCulture) ?? "Privacy_Explanation";

        /// <summary>Nothing of this kind was found on this computer.</summary>
        public static string Privacy_NoneFound => ResourceManager.GetString("Privacy_NoneFound", resourceCulture) ?? "Privacy_NoneFound";

        /// <summary>{0} items ({1})</summary>
        public static string Quick_RecycleBin_Content => ResourceManager.GetString("Quick_RecycleBin_Content", resourceCulture) ?? "Quick_RecycleBin_Content";

        /// <summary>The recycle bin is empty.</summary>
        public static string Quick_RecycleBin_Empty => ResourceManager.GetString("Quick_RecycleBin_Empty", resourceCulture) ?? "Quick_RecycleBin_Empty";

        /// <summary>The report could not be saved.</summary>
        public static string ReportCouldnotBeSaved => ResourceManager.GetString("ReportCouldnotBeSaved", resourceCulture) ?? "ReportCouldnotBeSaved";

        /// <summary>The report was saved.</summary>
        public static string ReportWasSaved => ResourceManager.GetString("ReportWasSaved", resourceCulture) ?? "ReportWasSaved";

        /// <summary>Deleted files are not gone: until they are overwritten, recovery tools can bring them back.</summary>
        public static string RiskInfo_Tip1 => ResourceManager.GetString("RiskInfo_Tip1", resourceCulture) ?? "RiskInfo_Tip1";

        /// <summary>Erase confidential files and folders securely instead of deleting them.</summary>
        public static string RiskInfo_Tip2 => ResourceManager.GetString("RiskInfo_Tip2", resourceCulture) ?? "RiskInfo_Tip2";

        /// <summary>Browsers keep your history, cookies and cached pages; erase them regularly.</summary>
        public static string RiskInfo_Tip3 => ResourceManager.GetString("RiskInfo_Tip3", resourceCulture) ?? "RiskInfo_Tip3";

        /// <summary>Overwrite the free space of your drives to remove files deleted in the past.</summary>
        public static string RiskInfo_Tip4 => ResourceManager.GetString("RiskInfo_Tip4", resourceCulture) ?? "RiskInfo_Tip4";

        /// <summary>Before you sell or give away a computer, erase all of its drives.</summary>
        public static string RiskInfo_Tip5 => ResourceManager.GetString("RiskInfo_Tip5", resourceCulture) ?? "RiskInfo_Tip5";

        /// <summary>Running tasks:</summary>
        public static string RunningTasks => ResourceManager.GetString("RunningTasks", resourceCulture) ?? "RunningTasks";

        /// <summary>Close the program after a run it was started for</summary>
        public static string Settings_AutomaticClose => ResourceManager.GetString("Settings_AutomaticClose", resourceCulture) ?? "Settings_AutomaticClose";

        /// <summary>{0} days</summary>
        public static string Settings_Days => ResourceManager.GetString("Settings_Days", resourceCulture) ?? "Settings_Days";

        /// <summary>Erase cluster tips</summary>
        public static string Settings_EraseClusterTips => ResourceManager.GetString("Settings_EraseClusterTips", resourceCulture) ?? "Settings_EraseClusterTips";

        /// <summary>Erase free space</summary>
        public static string Settings_EraseFreeSpace => ResourceManager.GetString("Settings_EraseFreeSpace", resourceCulture) ?? "Settings_EraseFreeSpace";

        /// <summary>Erase MFT</summary>
        public static string Settings_EraseMft => ResourceManager.GetString("Settings_EraseMft", resourceCulture) ?? "Settings_EraseMft";

        /// <summary>Methods</summary>
        public static string Settings_Methods => ResourceManager.GetString("Settings_Methods", resourceCulture) ?? "Settings_Methods";

        /// <summary>Never</summary>
        public static string Settings_Never => ResourceManager.GetString("Settings_Never", resourceCulture) ?? "Settings_Never";

        /// <summary>Standard method</summary>
        public static string Settings_StandardMethod => ResourceManager.GetString("Settings_StandardMethod", resourceCulture) ?? "Settings_StandardMethod";

        /// <summary>Shut down when finished (unsaved logs are lost)</summary>
        public static string ShutDownNoSave => ResourceManager.GetString("ShutDownNoSave", resourceCulture) ?? "ShutDownNoSave";

        /// <summary>The computer is shut down as requested by {0}.</summary>
        public static string ShutdownRequestedByVelmeLio => ResourceManager.GetString("ShutdownRequestedByVelmeLio", resourceCulture) ?? "ShutdownRequestedByVelmeLio";

        /// <summary>(SSD)</summary>
        public static string Solid => ResourceManager.GetString("Solid", resourceCulture) ?? "Solid";

        /// <summary>Start</summary>
        public static string Start => ResourceManager.GetString("Start", resourceCulture) ?? "Start";

        /// <summary>Change reminder interval</summary>
        public static string Status_Action_ChangeInterval => ResourceManager.GetString("Status_Action_ChangeInterval", resourceCulture) ?? "Status_Action_ChangeInterval";

        /// <summary>Erase traces</summary>
        public static string Status_Action_EraseTraces => ResourceManager.GetString("Status_Action_EraseTraces", resourceCulture) ?? "Status_Action_EraseTraces";

        /// <summary>Learn why</summary>
        public static string Status_Action_LearnWhy => ResourceManager.GetString("Status_Action_LearnWhy", resourceCulture) ?? "Status_Action_LearnWhy";

        /// <summary>stopped</summary>
        public static string Status_Cleanup_Aborted => ResourceManager.GetString("Status_Cleanup_Aborted", resourceCulture) ?? "Status_Cleanup_Aborted";

        /// <summary>failed</summary>
        public static string Status_Cleanup_Failed => ResourceManager.GetString("Status_Cleanup_Failed", resourceCulture) ?? "Status_Cleanup_Failed";

        /// <summary>successful</summary>
        public static string Status_Cleanup_Success => ResourceManager.GetString("Status_Cleanup_Success", resourceCulture) ?? "Status_Cleanup_Success";

        /// <summary>with warnings</summary>
        public static string Status_Cleanup_Warnings => ResourceManager.GetString("Status_Cleanup_Warnings", resourceCulture) ?? "Status_Cleanup_Warnings";

        /// <summary>Last emptied on {0}</summary>
        public static string Status_Detail_BinLastOn => ResourceManager.GetString("Status_Detail_BinLastOn", resourceCulture) ?? "Status_Detail_BinLastOn";

        /// <summary>{0} on {1}</summary>
        public static string Status_Detail_DriveOn => ResourceManager.GetString("Status_Detail_DriveOn", resourceCulture) ?? "Status_Detail_DriveOn";

        /// <summary>Last erased on {0}</summary>
        public static string Status_Detail_LastOn => ResourceManager.GetString("Status_Detail_LastOn", resourceCulture) ?? "Status_Detail_LastOn";

        /// <summary>Erase your traces now.</summary>
        public static string Status_Hint_EraseTraces => ResourceManager.GetString("Status_Hint_EraseTraces", resourceCulture) ?? "Status_Hint_EraseTraces";

        /// <summary>Next recommendation in {0} days.</summary>
        public static string Status_Hint_NextRecommendation => ResourceManager.GetString("Status_Hint_NextRecommendation", resourceCulture) ?? "Status_Hint_NextRecommendation";

        /// <summary>Last cleanup: {0} ({1}) - {2}</summary>
        public static string Status_LastCleanup => ResourceManager.GetString("Status_LastCleanup", resourceCulture) ?? "Status_LastCleanup";

        /// <summary>{0} days ago</summary>
        public static string Status_Pill_DaysAgo => ResourceManager.GetString("Status_Pill_DaysAgo", resourceCulture) ?? "Status_Pill_DaysAgo";

        /// <summary>Empty</summary>
        public static string Status_Pill_Empty => ResourceManager.GetString("Status_Pill_Empty", resourceCulture) ?? "Status_Pill_Empty";

        /// <summary>Never erased</summary>
        public static string Status_Pill_NeverErased => ResourceManager.GetString("Status_Pill_NeverErased", resourceCulture) ?? "Status_Pill_NeverErased";

        /// <summary>Never overwritten</summary>
        public static string Status_Pill_NeverOverwritten => ResourceManager.GetString("Status_Pill_NeverOverwritten", resourceCulture) ?? "Status_Pill_NeverOverwritten";

        /// <summary>{0} - recommended</summary>
        public static string Status_Pill_Recommended => ResourceManager.GetString("Status_Pill_Recommended", resourceCulture) ?? "Status_Pill_Recommended";

        /// <summary>Today</summary>
        public static string Status_Pill_Today => ResourceManager.GetString("Status_Pill_Today", resourceCulture) ?? "Status_Pill_Today";

        /// <summary>Yesterday</summary>
        public static string Status_Pill_Yesterday => ResourceManager.GetString("Status_Pill_Yesterday", resourceCulture) ?? "Status_Pill_Yesterday";

        /// <summary>{0} days ago</summary>
        public static string Status_Relative_Days => ResourceManager.GetString("Status_Relative_Days", resourceCulture) ?? "Status_Relative_Days";

        /// <summary>today</summary>
        public static string Status_Relative_Today => ResourceManager.GetString("Status_Relative_Today", resourceCulture) ?? "Status_Relative_Today";

        /// <summary>yesterday</summary>
        public static string Status_Relative_Yesterday => ResourceManager.GetString("Status_Relative_Yesterday", resourceCulture) ?? "Status_Relative_Yesterday";

        /// <summary>Browser data</summary>
        public static string Status_Row_Browser => ResourceManager.GetString("Status_Row_Browser", resourceCulture) ?? "Status_Row_Browser";

        /// <summary>Free space</summary>
        public static string Status_Row_FreeSpace => ResourceManager.GetString("Status_Row_FreeSpace", resourceCulture) ?? "Status_Row_FreeSpace";

        /// <summary>Recycle bin</summary>
        public static string Status_Row_RecycleBin => ResourceManager.GetString("Status_Row_RecycleBin", resourceCulture) ?? "Status_Row_RecycleBin";

        /// <summary>Windows data</summary>
        public static string Status_Row_Windows => ResourceManager.GetString("Status_Row_Windows", resourceCulture) ?? "Status_Row_Windows";

        /// <summary>Traces collect again over time. We recommend erasing them every {0} days.</summary>
        public static string Status_Traces_Body_Due => ResourceManager.GetString("Status_Traces_Body_Due", resourceCulture) ?? "Status_Traces_Body_Due";

        /// <summary>Your computer keeps traces of what you do: browser data, recent documents and deleted files.</summary>
        public static string Status_Traces_Body_First => ResourceManager.GetString("Status_Traces_Body_First", resourceCulture) ?? "Status_Traces_Body_First";

        /// <summary>Your last erasure was {0} days ago</summary>
        public static string Status_Traces_Headline_Due => ResourceManager.GetString("Status_Traces_Headline_Due", resourceCulture) ?? "Status_Traces_Headline_Due";

        /// <summary>Traces have never been erased</summary>
        public static string Status_Traces_Headline_First => ResourceManager.GetString("Status_Traces_Headline_First", resourceCulture) ?? "Status_Traces_Headline_First";

        /// <summary>Traces erased {0}</summary>
        public static string Status_Traces_Headline_Recent => ResourceManager.GetString("Status_Traces_Headline_Recent", resourceCulture) ?? "Status_Traces_Headline_Recent";

        /// <summary>Erasing traces is recommended</summary>
        public static string Status_Traces_Headline_Recommended => ResourceManager.GetString("Status_Traces_Headline_Recommended", resourceCulture) ?? "Status_Traces_Headline_Recommended";

        /// <summary>Stop now</summary>
        public static string StopNow => ResourceManager.GetString("StopNow", resourceCulture) ?? "StopNow";

        /// <summary>{0}: cache</summary>
        public static string Task_BrowserCache => ResourceManager.GetString("Task_BrowserCache", resourceCulture) ?? "Task_BrowserCache";

        /// <summary>{0}: cookies</summary>
        public static string Task_BrowserCookies => ResourceManager.GetString("Task_BrowserCookies", resourceCulture) ?? "Task_BrowserCookies";

        /// <summary>{0}: history</summary>
        public static string Task_BrowserHistory => ResourceManager.GetString("Task_BrowserHistory", resourceCulture) ?? "Task_BrowserHistory";

        /// <summary>Erase drives</summary>
        public static string Task_DiskErase => ResourceManager.GetString("Task_DiskErase", resourceCulture) ?? "Task_DiskErase";

        /// <summary>Erase files and folders</summary>

        /// <summary>Erase free space</summary>
        public static string Task_FreeSpace => ResourceManager.GetString("Task_FreeSpace", resourceCulture) ?? "Task_FreeSpace";

        /// <summary>Browser data</summary>
        public static string Task_InternetFiles => ResourceManager.GetString("Task_InternetFiles", resourceCulture) ?? "Task_InternetFiles";

        /// <summary>Recent documents</summary>
        public static string Task_RecentDocuments => ResourceManager.GetString("Task_RecentDocuments", resourceCulture) ?? "Task_RecentDocuments";

        /// <summary>Recycle bin</summary>
        public static string Task_RecycleBin => ResourceManager.GetString("Task_RecycleBin", resourceCulture) ?? "Task_RecycleBin";

        /// <summary>Temporary files</summary>
        public static string Task_TempFiles => ResourceManager.GetString("Task_TempFiles", resourceCulture) ?? "Task_TempFiles";

        /// <summary>Thumbnail cache</summary>
        public static string Task_ThumbnailCache => ResourceManager.GetString("Task_ThumbnailCache", resourceCulture) ?? "Task_ThumbnailCache";

        /// <summary>Windows data</summary>
        public static string Task_WindowsFiles => ResourceManager.GetString("Task_WindowsFiles", resourceCulture) ?? "Task_WindowsFiles";

        /// <summary>Windows temporary files</summary>
        public static string Task_WindowsTemp => ResourceManager.GetString("Task_WindowsTemp", resourceCulture) ?? "Task_WindowsTemp";

        /// <summary>Browser data</summary>
        public static string Tile_BrowserData => ResourceManager.GetString("Tile_BrowserData", resourceCulture) ?? "Tile_BrowserData";

        /// <summary>Erase history, cookies and cache of your browsers.</summary>
        public static string Tile_BrowserData_Desc => ResourceManager.GetString("Tile_BrowserData_Desc", resourceCulture) ?? "Tile_BrowserData_Desc";

        /// <summary>Drives</summary>
        public static string Tile_Drives => ResourceManager.GetString("Tile_Drives", resourceCulture) ?? "Tile_Drives";

        /// <summary>Erase whole drives or partitions.</summary>
        public static string Tile_Drives_Desc => ResourceManager.GetString("Tile_Drives_Desc", resourceCulture) ?? "Tile_Drives_Desc";

        /// <summary>Files and folders</summary>
        public static string Tile_FilesFolders => ResourceManager.GetString("Tile_FilesFolders", resourceCulture) ?? "Tile_FilesFolders";

        /// <summary>Erase chosen files and folders securely.</summary>
        public static string Tile_FilesFolders_Desc => ResourceManager.GetString("Tile_FilesFolders_Desc", resourceCulture) ?? "Tile_FilesFolders_Desc";

        /// <summary>Free space</summary>
        public static string Tile_FreeSpace => ResourceManager.GetString("Tile_FreeSpace", resourceCulture) ?? "Tile_FreeSpace";

        /// <summary>Overwrite the remains of deleted files.</summary>
        public static string Tile_FreeSpace_Desc => ResourceManager.GetString("Tile_FreeSpace_Desc", resourceCulture) ?? "Tile_FreeSpace_Desc";

        /// <summary>Not available when started from the boot medium.</summary>
        public static string Tile_Locked_FortressMode => ResourceManager.GetString("Tile_Locked_FortressMode", resourceCulture) ?? "Tile_Locked_FortressMode";

        /// <summary>Total erase</summary>
        public static string Tile_TotalErase => ResourceManager.GetString("Tile_TotalErase", resourceCulture) ?? "Tile_TotalErase";

        /// <summary>Erase every drive of this computer.</summary>
        public static string Tile_TotalErase_Desc => ResourceManager.GetString("Tile_TotalErase_Desc", resourceCulture) ?? "Tile_TotalErase_Desc";

        /// <summary>Windows data</summary>
        public static string Tile_WindowsData => ResourceManager.GetString("Tile_WindowsData", resourceCulture) ?? "Tile_WindowsData";

        /// <summary>Erase temporary files, recent documents and the recycle bin.</summary>
        public static string Tile_WindowsData_Desc => ResourceManager.GetString("Tile_WindowsData_Desc", resourceCulture) ?? "Tile_WindowsData_Desc";

        /// <summary>Close</summary>
        public static string Tools_Close => ResourceManager.GetString("Tools_Close", resourceCulture) ?? "Tools_Close";

        /// <summary>Command line</summary>
        public static string Tools_CommandLine => ResourceManager.GetString("Tools_CommandLine", resourceCulture) ?? "Tools_CommandLine";

        /// <summary>Run erasures from scripts and scheduled tasks.</summary>
        public static string Tools_CommandLine_Desc => ResourceManager.GetString("Tools_CommandLine_Desc", resourceCulture) ?? "Tools_CommandLine_Desc";

        /// <summary>The help of the command-line tool could not be read.</summary>
        public static string Tools_CommandLine_Failed => ResourceManager.GetString("Tools_CommandLine_Failed", resourceCulture) ?? "Tools_CommandLine_Failed";

        /// <summary>Run {0} with these options:</summary>
        public static string Tools_CommandLine_Intro => ResourceManager.GetString("Tools_CommandLine_Intro", resourceCulture) ?? "Tools_CommandLine_Intro";

        /// <summary>Loading…</summary>
        public static string Tools_CommandLine_Loading => ResourceManager.GetString("Tools_CommandLine_Loading", resourceCulture) ?? "Tools_CommandLine_Loading";

        /// <summary>Copy</summary>
        public static string Tools_Copy => ResourceManager.GetString("Tools_Copy", resourceCulture) ?? "Tools_Copy";

        /// <summary>Empty recycle bin</summary>
        public static string Tools_RecycleBin_MenuText => ResourceManager.GetString("Tools_RecycleBin_MenuText", resourceCulture) ?? "Tools_RecycleBin_MenuText";

        /// <summary>{0} (Fortress mode)</summary>
        public static string Window_FortressTitle => ResourceManager.GetString("Window_FortressTitle", resourceCulture) ?? "Window_FortressTitle";
    }
}
