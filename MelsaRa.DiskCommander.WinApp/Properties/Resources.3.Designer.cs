namespace MelsaRa.DiskCommander.WinApp.Properties {
    public partial class Resources {

        public static string Dup_Places_OnlineFiles_Tip { get => ResourceManager.GetString("Dup_Places_OnlineFiles_Tip", resourceCulture); }

        public static string Dup_Places_Reference { get => ResourceManager.GetString("Dup_Places_Reference", resourceCulture); }

        public static string Dup_Places_Reference_Tip { get => ResourceManager.GetString("Dup_Places_Reference_Tip", resourceCulture); }

        public static string Dup_Places_Remove { get => ResourceManager.GetString("Dup_Places_Remove", resourceCulture); }

        public static string Dup_Places_State_Again { get => ResourceManager.GetString("Dup_Places_State_Again", resourceCulture); }

        public static string Dup_Places_State_Collect { get => ResourceManager.GetString("Dup_Places_State_Collect", resourceCulture); }

        public static string Dup_Places_State_Excluded { get => ResourceManager.GetString("Dup_Places_State_Excluded", resourceCulture); }

        public static string Dup_Places_State_PartOf { get => ResourceManager.GetString("Dup_Places_State_PartOf", resourceCulture); }

        public static string Dup_Places_State_Premium { get => ResourceManager.GetString("Dup_Places_State_Premium", resourceCulture); }

        public static string Dup_Places_State_Reused { get => ResourceManager.GetString("Dup_Places_State_Reused", resourceCulture); }

        public static string Dup_Places_State_Running { get => ResourceManager.GetString("Dup_Places_State_Running", resourceCulture); }

        public static string Dup_Places_Summary { get => ResourceManager.GetString("Dup_Places_Summary", resourceCulture); }

        public static string Dup_Probable_Tag { get => ResourceManager.GetString("Dup_Probable_Tag", resourceCulture); }

        public static string Dup_Probable_Tip { get => ResourceManager.GetString("Dup_Probable_Tip", resourceCulture); }

        public static string Dup_Remote_Checksums { get => ResourceManager.GetString("Dup_Remote_Checksums", resourceCulture); }

        public static string Dup_Remote_Download { get => ResourceManager.GetString("Dup_Remote_Download", resourceCulture); }

        public static string Dup_Remote_SizeAndName { get => ResourceManager.GetString("Dup_Remote_SizeAndName", resourceCulture); }

        public static string Dup_Remote_Tip { get => ResourceManager.GetString("Dup_Remote_Tip", resourceCulture); }

        public static string Dup_Report_KeepReason { get => ResourceManager.GetString("Dup_Report_KeepReason", resourceCulture); }

        public static string Dup_Result_Places { get => ResourceManager.GetString("Dup_Result_Places", resourceCulture); }

        public static string Dup_Result_Report { get => ResourceManager.GetString("Dup_Result_Report", resourceCulture); }

        public static string Dup_Result_SearchedAt { get => ResourceManager.GetString("Dup_Result_SearchedAt", resourceCulture); }

        public static string Dup_Result_Summary { get => ResourceManager.GetString("Dup_Result_Summary", resourceCulture); }

        public static string Dup_Saved_Banner { get => ResourceManager.GetString("Dup_Saved_Banner", resourceCulture); }

        public static string Dup_Saved_ChangedTag { get => ResourceManager.GetString("Dup_Saved_ChangedTag", resourceCulture); }

        public static string Dup_Saved_Missing { get => ResourceManager.GetString("Dup_Saved_Missing", resourceCulture); }

        public static string Dup_Saved_UncheckedTag { get => ResourceManager.GetString("Dup_Saved_UncheckedTag", resourceCulture); }

        public static string Dup_Scan_Place { get => ResourceManager.GetString("Dup_Scan_Place", resourceCulture); }

        public static string Dup_Settings_Title { get => ResourceManager.GetString("Dup_Settings_Title", resourceCulture); }

        public static string Dup_Step_CleanUp { get => ResourceManager.GetString("Dup_Step_CleanUp", resourceCulture); }

        public static string Dup_Step_Groups { get => ResourceManager.GetString("Dup_Step_Groups", resourceCulture); }

        public static string Dup_Step_Places { get => ResourceManager.GetString("Dup_Step_Places", resourceCulture); }

        public static string Dup_Step_Review { get => ResourceManager.GetString("Dup_Step_Review", resourceCulture); }

        public static string Dup_Step_Search { get => ResourceManager.GetString("Dup_Step_Search", resourceCulture); }

        public static string Dup_Step_Selection { get => ResourceManager.GetString("Dup_Step_Selection", resourceCulture); }

        public static string Dup_Step_Selection_Detail { get => ResourceManager.GetString("Dup_Step_Selection_Detail", resourceCulture); }

        public static string Dup_Stopped_Cancelled_Title { get => ResourceManager.GetString("Dup_Stopped_Cancelled_Title", resourceCulture); }

        public static string Dup_Stopped_Failed_Title { get => ResourceManager.GetString("Dup_Stopped_Failed_Title", resourceCulture); }

        public static string Dup_Stopped_Hint { get => ResourceManager.GetString("Dup_Stopped_Hint", resourceCulture); }

        public static string Dup_Terms_Back { get => ResourceManager.GetString("Dup_Terms_Back", resourceCulture); }

        public static string Dup_Terms_Change { get => ResourceManager.GetString("Dup_Terms_Change", resourceCulture); }

        public static string Dup_Terms_Label { get => ResourceManager.GetString("Dup_Terms_Label", resourceCulture); }

        public static string Dup_View_Groups { get => ResourceManager.GetString("Dup_View_Groups", resourceCulture); }

        public static string Dup_View_Selection { get => ResourceManager.GetString("Dup_View_Selection", resourceCulture); }

        public static string Dup_Waiting_Hint { get => ResourceManager.GetString("Dup_Waiting_Hint", resourceCulture); }

        public static string Dup_Where_Kept { get => ResourceManager.GetString("Dup_Where_Kept", resourceCulture); }

        public static string Dup_Where_Label { get => ResourceManager.GetString("Dup_Where_Label", resourceCulture); }

        public static string Dup_Where_Nothing { get => ResourceManager.GetString("Dup_Where_Nothing", resourceCulture); }

        public static string Dup_Window_Title { get => ResourceManager.GetString("Dup_Window_Title", resourceCulture); }

        public static string Duplicates_CancelButton { get => ResourceManager.GetString("Duplicates_CancelButton", resourceCulture); }

        public static string Duplicates_CompilingStats_Text { get => ResourceManager.GetString("Duplicates_CompilingStats_Text", resourceCulture); }

        public static string Duplicates_CompilingStats_Title { get => ResourceManager.GetString("Duplicates_CompilingStats_Title", resourceCulture); }

        public static string Duplicates_NotYetAvailable_Text { get => ResourceManager.GetString("Duplicates_NotYetAvailable_Text", resourceCulture); }

        public static string Duplicates_NotYetAvailable_Title { get => ResourceManager.GetString("Duplicates_NotYetAvailable_Title", resourceCulture); }

        public static string DuplicatesControl_Header { get => ResourceManager.GetString("DuplicatesControl_Header", resourceCulture); }

        public static string DuplicatesHeader { get => ResourceManager.GetString("DuplicatesHeader", resourceCulture); }

        public static string DuplicatesSizeHeader { get => ResourceManager.GetString("DuplicatesSizeHeader", resourceCulture); }

        public static string DuplicatesWizard_Action_Hardlink { get => ResourceManager.GetString("DuplicatesWizard_Action_Hardlink", resourceCulture); }

        public static string DuplicatesWizard_Action_Hardlink_Desc { get => ResourceManager.GetString("DuplicatesWizard_Action_Hardlink_Desc", resourceCulture); }

        public static string DuplicatesWizard_Action_Move { get => ResourceManager.GetString("DuplicatesWizard_Action_Move", resourceCulture); }

        public static string DuplicatesWizard_Action_Move_Desc { get => ResourceManager.GetString("DuplicatesWizard_Action_Move_Desc", resourceCulture); }

        public static string DuplicatesWizard_Action_Permanent { get => ResourceManager.GetString("DuplicatesWizard_Action_Permanent", resourceCulture); }

        public static string DuplicatesWizard_Action_Permanent_Desc { get => ResourceManager.GetString("DuplicatesWizard_Action_Permanent_Desc", resourceCulture); }

        public static string DuplicatesWizard_Action_Recycle { get => ResourceManager.GetString("DuplicatesWizard_Action_Recycle", resourceCulture); }

        public static string DuplicatesWizard_Action_Recycle_Desc { get => ResourceManager.GetString("DuplicatesWizard_Action_Recycle_Desc", resourceCulture); }

        public static string DuplicatesWizard_CleanUp { get => ResourceManager.GetString("DuplicatesWizard_CleanUp", resourceCulture); }

        public static string DuplicatesWizard_CleanUp_Changed { get => ResourceManager.GetString("DuplicatesWizard_CleanUp_Changed", resourceCulture); }

        public static string DuplicatesWizard_CleanUp_Failed { get => ResourceManager.GetString("DuplicatesWizard_CleanUp_Failed", resourceCulture); }

        public static string DuplicatesWizard_CleanUp_NotRemoved { get => ResourceManager.GetString("DuplicatesWizard_CleanUp_NotRemoved", resourceCulture); }

        public static string DuplicatesWizard_CleanUp_Title { get => ResourceManager.GetString("DuplicatesWizard_CleanUp_Title", resourceCulture); }

        public static string DuplicatesWizard_CleanUpButton { get => ResourceManager.GetString("DuplicatesWizard_CleanUpButton", resourceCulture); }

        public static string DuplicatesWizard_ClearSelection { get => ResourceManager.GetString("DuplicatesWizard_ClearSelection", resourceCulture); }

        public static string DuplicatesWizard_Commit_Hardlink { get => ResourceManager.GetString("DuplicatesWizard_Commit_Hardlink", resourceCulture); }

        public static string DuplicatesWizard_Commit_Move { get => ResourceManager.GetString("DuplicatesWizard_Commit_Move", resourceCulture); }

        public static string DuplicatesWizard_Commit_Permanent { get => ResourceManager.GetString("DuplicatesWizard_Commit_Permanent", resourceCulture); }

        public static string DuplicatesWizard_Done { get => ResourceManager.GetString("DuplicatesWizard_Done", resourceCulture); }

        public static string DuplicatesWizard_Explainer { get => ResourceManager.GetString("DuplicatesWizard_Explainer", resourceCulture); }

        public static string DuplicatesWizard_Group_Info { get => ResourceManager.GetString("DuplicatesWizard_Group_Info", resourceCulture); }

        public static string DuplicatesWizard_Group_Wasted { get => ResourceManager.GetString("DuplicatesWizard_Group_Wasted", resourceCulture); }

        public static string DuplicatesWizard_Hardlink_DifferentVolume { get => ResourceManager.GetString("DuplicatesWizard_Hardlink_DifferentVolume", resourceCulture); }

        public static string DuplicatesWizard_Hardlink_Failed { get => ResourceManager.GetString("DuplicatesWizard_Hardlink_Failed", resourceCulture); }

        public static string DuplicatesWizard_Keep { get => ResourceManager.GetString("DuplicatesWizard_Keep", resourceCulture); }

        public static string DuplicatesWizard_NewScan { get => ResourceManager.GetString("DuplicatesWizard_NewScan", resourceCulture); }

        public static string DuplicatesWizard_OpenFile { get => ResourceManager.GetString("DuplicatesWizard_OpenFile", resourceCulture); }

        public static string DuplicatesWizard_OpenFile_Failed { get => ResourceManager.GetString("DuplicatesWizard_OpenFile_Failed", resourceCulture); }

        public static string DuplicatesWizard_OpenFile_Tip { get => ResourceManager.GetString("DuplicatesWizard_OpenFile_Tip", resourceCulture); }

        public static string DuplicatesWizard_OpenInExplorer { get => ResourceManager.GetString("DuplicatesWizard_OpenInExplorer", resourceCulture); }

        public static string DuplicatesWizard_OpenProgram_Confirm { get => ResourceManager.GetString("DuplicatesWizard_OpenProgram_Confirm", resourceCulture); }

        public static string DuplicatesWizard_OpenRecycleBin { get => ResourceManager.GetString("DuplicatesWizard_OpenRecycleBin", resourceCulture); }

        public static string DuplicatesWizard_Phase_Collect { get => ResourceManager.GetString("DuplicatesWizard_Phase_Collect", resourceCulture); }

        public static string DuplicatesWizard_Phase_Collect_Detail { get => ResourceManager.GetString("DuplicatesWizard_Phase_Collect_Detail", resourceCulture); }

        public static string DuplicatesWizard_Phase_Compare { get => ResourceManager.GetString("DuplicatesWizard_Phase_Compare", resourceCulture); }

        public static string DuplicatesWizard_Phase_Compare_Detail { get => ResourceManager.GetString("DuplicatesWizard_Phase_Compare_Detail", resourceCulture); }

        public static string DuplicatesWizard_Phase_FolderAnalysis { get => ResourceManager.GetString("DuplicatesWizard_Phase_FolderAnalysis", resourceCulture); }

        public static string DuplicatesWizard_Phase_Groups { get => ResourceManager.GetString("DuplicatesWizard_Phase_Groups", resourceCulture); }

        public static string DuplicatesWizard_PremiumSuffix { get => ResourceManager.GetString("DuplicatesWizard_PremiumSuffix", resourceCulture); }

        public static string DuplicatesWizard_Remove { get => ResourceManager.GetString("DuplicatesWizard_Remove", resourceCulture); }

        public static string DuplicatesWizard_Result_Deleted { get => ResourceManager.GetString("DuplicatesWizard_Result_Deleted", resourceCulture); }

        public static string DuplicatesWizard_Result_Failures { get => ResourceManager.GetString("DuplicatesWizard_Result_Failures", resourceCulture); }

        public static string DuplicatesWizard_Result_Hardlinked { get => ResourceManager.GetString("DuplicatesWizard_Result_Hardlinked", resourceCulture); }

        public static string DuplicatesWizard_Result_Moved { get => ResourceManager.GetString("DuplicatesWizard_Result_Moved", resourceCulture); }

        public static string DuplicatesWizard_Result_Recycled { get => ResourceManager.GetString("DuplicatesWizard_Result_Recycled", resourceCulture); }

        public static string DuplicatesWizard_Result_Scope { get => ResourceManager.GetString("DuplicatesWizard_Result_Scope", resourceCulture); }

        public static string DuplicatesWizard_Review_Summary { get => ResourceManager.GetString("DuplicatesWizard_Review_Summary", resourceCulture); }

        public static string DuplicatesWizard_Rule_KeepNewest { get => ResourceManager.GetString("DuplicatesWizard_Rule_KeepNewest", resourceCulture); }

        public static string DuplicatesWizard_Rule_KeepOldest { get => ResourceManager.GetString("DuplicatesWizard_Rule_KeepOldest", resourceCulture); }

        public static string DuplicatesWizard_Rule_KeepOriginalLocation { get => ResourceManager.GetString("DuplicatesWizard_Rule_KeepOriginalLocation", resourceCulture); }

        public static string DuplicatesWizard_Rule_Manual { get => ResourceManager.GetString("DuplicatesWizard_Rule_Manual", resourceCulture); }

        public static string DuplicatesWizard_Rules_ExcludedFolders { get => ResourceManager.GetString("DuplicatesWizard_Rules_ExcludedFolders", resourceCulture); }

        public static string DuplicatesWizard_Rules_MinSize { get => ResourceManager.GetString("DuplicatesWizard_Rules_MinSize", resourceCulture); }

        public static string DuplicatesWizard_Rules_MinSize_Hint { get => ResourceManager.GetString("DuplicatesWizard_Rules_MinSize_Hint", resourceCulture); }

        public static string DuplicatesWizard_Rules_MinSize_NoLimit { get => ResourceManager.GetString("DuplicatesWizard_Rules_MinSize_NoLimit", resourceCulture); }

        public static string DuplicatesWizard_Scan_BytesRead { get => ResourceManager.GetString("DuplicatesWizard_Scan_BytesRead", resourceCulture); }

        public static string DuplicatesWizard_Scan_HardLinkProgress { get => ResourceManager.GetString("DuplicatesWizard_Scan_HardLinkProgress", resourceCulture); }

        public static string DuplicatesWizard_Scan_Note { get => ResourceManager.GetString("DuplicatesWizard_Scan_Note", resourceCulture); }

        public static string DuplicatesWizard_Scan_RoundProgress { get => ResourceManager.GetString("DuplicatesWizard_Scan_RoundProgress", resourceCulture); }

        public static string DuplicatesWizard_Scan_Title { get => ResourceManager.GetString("DuplicatesWizard_Scan_Title", resourceCulture); }

        public static string DuplicatesWizard_Scope_NoTarget { get => ResourceManager.GetString("DuplicatesWizard_Scope_NoTarget", resourceCulture); }

        public static string DuplicatesWizard_Scope_TargetAnalyzed { get => ResourceManager.GetString("DuplicatesWizard_Scope_TargetAnalyzed", resourceCulture); }

        public static string DuplicatesWizard_Scope_TargetAnalyzing { get => ResourceManager.GetString("DuplicatesWizard_Scope_TargetAnalyzing", resourceCulture); }

        public static string DuplicatesWizard_Scope_TargetHint { get => ResourceManager.GetString("DuplicatesWizard_Scope_TargetHint", resourceCulture); }

        public static string DuplicatesWizard_Scope_TargetNotAnalyzed { get => ResourceManager.GetString("DuplicatesWizard_Scope_TargetNotAnalyzed", resourceCulture); }

        public static string DuplicatesWizard_Scope_TargetRemote { get => ResourceManager.GetString("DuplicatesWizard_Scope_TargetRemote", resourceCulture); }

        public static string DuplicatesWizard_Scope_TargetTitle { get => ResourceManager.GetString("DuplicatesWizard_Scope_TargetTitle", resourceCulture); }

        public static string DuplicatesWizard_Sort_Copies { get => ResourceManager.GetString("DuplicatesWizard_Sort_Copies", resourceCulture); }

        public static string DuplicatesWizard_Sort_Name { get => ResourceManager.GetString("DuplicatesWizard_Sort_Name", resourceCulture); }

        public static string DuplicatesWizard_Sort_Wasted { get => ResourceManager.GetString("DuplicatesWizard_Sort_Wasted", resourceCulture); }

        public static string DuplicatesWizard_Step_CleanUp { get => ResourceManager.GetString("DuplicatesWizard_Step_CleanUp", resourceCulture); }

        public static string DuplicatesWizard_Step_Scan { get => ResourceManager.GetString("DuplicatesWizard_Step_Scan", resourceCulture); }

        public static string DuplicatesWizard_Step_Scope { get => ResourceManager.GetString("DuplicatesWizard_Step_Scope", resourceCulture); }

        public static string DuplicatesWizard_Summary_LargestWins { get => ResourceManager.GetString("DuplicatesWizard_Summary_LargestWins", resourceCulture); }

        public static string DuplicatesWizard_Summary_TopGroup { get => ResourceManager.GetString("DuplicatesWizard_Summary_TopGroup", resourceCulture); }

        public static string DuplicatesWizard_Summary_TopGroups_More { get => ResourceManager.GetString("DuplicatesWizard_Summary_TopGroups_More", resourceCulture); }

        public static string Elevate_Offer { get => ResourceManager.GetString("Elevate_Offer", resourceCulture); }

        public static string Elevate_Offer_Dismiss { get => ResourceManager.GetString("Elevate_Offer_Dismiss", resourceCulture); }

        public static string Elevate_Offer_ToolTip { get => ResourceManager.GetString("Elevate_Offer_ToolTip", resourceCulture); }

        public static string Elevation_Restart_Title { get => ResourceManager.GetString("Elevation_Restart_Title", resourceCulture); }

        public static string ElevationHint_Message { get => ResourceManager.GetString("ElevationHint_Message", resourceCulture); }

        public static string ElevationOffer_Con1 { get => ResourceManager.GetString("ElevationOffer_Con1", resourceCulture); }

        public static string ElevationOffer_Con2 { get => ResourceManager.GetString("ElevationOffer_Con2", resourceCulture); }

        public static string ElevationOffer_ConsHeader { get => ResourceManager.GetString("ElevationOffer_ConsHeader", resourceCulture); }

        public static string ElevationOffer_Message { get => ResourceManager.GetString("ElevationOffer_Message", resourceCulture); }

        public static string ElevationOffer_Pro1 { get => ResourceManager.GetString("ElevationOffer_Pro1", resourceCulture); }

        public static string ElevationOffer_Pro2 { get => ResourceManager.GetString("ElevationOffer_Pro2", resourceCulture); }

        public static string ElevationOffer_ProsHeader { get => ResourceManager.GetString("ElevationOffer_ProsHeader", resourceCulture); }

        public static string ElevationOffer_Restart { get => ResourceManager.GetString("ElevationOffer_Restart", resourceCulture); }

        public static string EmbeddedPreview_CloseButton { get => ResourceManager.GetString("EmbeddedPreview_CloseButton", resourceCulture); }

        public static string EmbeddedPreview_CloseButton_ToolTip { get => ResourceManager.GetString("EmbeddedPreview_CloseButton_ToolTip", resourceCulture); }

        public static string EmbeddedPreview_ErrorLoading_Message { get => ResourceManager.GetString("EmbeddedPreview_ErrorLoading_Message", resourceCulture); }

        public static string EmbeddedPreview_ErrorLoading_Title { get => ResourceManager.GetString("EmbeddedPreview_ErrorLoading_Title", resourceCulture); }

        public static string EmbeddedPreview_FilePosition { get => ResourceManager.GetString("EmbeddedPreview_FilePosition", resourceCulture); }

        public static string EmbeddedPreview_FileType { get => ResourceManager.GetString("EmbeddedPreview_FileType", resourceCulture); }

        public static string EmbeddedPreview_NextButton { get => ResourceManager.GetString("EmbeddedPreview_NextButton", resourceCulture); }

        public static string EmbeddedPreview_NextButton_ToolTip { get => ResourceManager.GetString("EmbeddedPreview_NextButton_ToolTip", resourceCulture); }

        public static string EmbeddedPreview_NoFiles_Message { get => ResourceManager.GetString("EmbeddedPreview_NoFiles_Message", resourceCulture); }

        public static string EmbeddedPreview_NoFiles_Title { get => ResourceManager.GetString("EmbeddedPreview_NoFiles_Title", resourceCulture); }

        public static string EmbeddedPreview_PreviewNotAvailable_Title { get => ResourceManager.GetString("EmbeddedPreview_PreviewNotAvailable_Title", resourceCulture); }

        public static string EmbeddedPreview_PreviousButton { get => ResourceManager.GetString("EmbeddedPreview_PreviousButton", resourceCulture); }

        public static string EmbeddedPreview_PreviousButton_ToolTip { get => ResourceManager.GetString("EmbeddedPreview_PreviousButton_ToolTip", resourceCulture); }

        public static string EmbeddedPreview_Size { get => ResourceManager.GetString("EmbeddedPreview_Size", resourceCulture); }

        public static string Error_ConfigurationCouldNotBeLoaded_Msg { get => ResourceManager.GetString("Error_ConfigurationCouldNotBeLoaded_Msg", resourceCulture); }

        public static string EULA_Accept_Text { get => ResourceManager.GetString("EULA_Accept_Text", resourceCulture); }

        public static string EULA_Button_Accept { get => ResourceManager.GetString("EULA_Button_Accept", resourceCulture); }

        public static string EULA_Button_Deny { get => ResourceManager.GetString("EULA_Button_Deny", resourceCulture); }

        public static string EULA_File { get => ResourceManager.GetString("EULA_File", resourceCulture); }

        public static string EULA_Info { get => ResourceManager.GetString("EULA_Info", resourceCulture); }

        public static string EULA_Title { get => ResourceManager.GetString("EULA_Title", resourceCulture); }

        public static string ExcludedFoldersControl_AddFolder_ToolTip { get => ResourceManager.GetString("ExcludedFoldersControl_AddFolder_ToolTip", resourceCulture); }

        public static string ExcludedFoldersControl_DataGrid_Header_Folder { get => ResourceManager.GetString("ExcludedFoldersControl_DataGrid_Header_Folder", resourceCulture); }

        public static string ExcludedFoldersControl_Edit_ToolTip { get => ResourceManager.GetString("ExcludedFoldersControl_Edit_ToolTip", resourceCulture); }

        public static string ExcludedFoldersControl_Info { get => ResourceManager.GetString("ExcludedFoldersControl_Info", resourceCulture); }

        public static string ExcludedFoldersControl_Msg_AddFolder_AlreadyExists { get => ResourceManager.GetString("ExcludedFoldersControl_Msg_AddFolder_AlreadyExists", resourceCulture); }

        public static string ExcludedFoldersControl_Msg_AddFolder_AlreadyExists_Title { get => ResourceManager.GetString("ExcludedFoldersControl_Msg_AddFolder_AlreadyExists_Title", resourceCulture); }

        public static string ExcludedFoldersControl_Remove_1Item_Msg { get => ResourceManager.GetString("ExcludedFoldersControl_Remove_1Item_Msg", resourceCulture); }

        public static string ExcludedFoldersControl_Remove_Items_Title { get => ResourceManager.GetString("ExcludedFoldersControl_Remove_Items_Title", resourceCulture); }

        public static string ExcludedFoldersControl_Remove_nItems_Msg { get => ResourceManager.GetString("ExcludedFoldersControl_Remove_nItems_Msg", resourceCulture); }

        public static string ExcludedFoldersControl_Remove_ToolTip { get => ResourceManager.GetString("ExcludedFoldersControl_Remove_ToolTip", resourceCulture); }

        public static string ExcludedFoldersControl_Reset { get => ResourceManager.GetString("ExcludedFoldersControl_Reset", resourceCulture); }

        public static string ExcludedFoldersControl_Reset_Msg { get => ResourceManager.GetString("ExcludedFoldersControl_Reset_Msg", resourceCulture); }

        public static string ExcludedFoldersControl_Reset_Title { get => ResourceManager.GetString("ExcludedFoldersControl_Reset_Title", resourceCulture); }

        public static string ExplorerIntegration_MenuText { get => ResourceManager.GetString("ExplorerIntegration_MenuText", resourceCulture); }

        public static string Export_Csv { get => ResourceManager.GetString("Export_Csv", resourceCulture); }

        public static string Export_HtmlReport { get => ResourceManager.GetString("Export_HtmlReport", resourceCulture); }

        public static string Export_PdfReport { get => ResourceManager.GetString("Export_PdfReport", resourceCulture); }

        public static string Export_Png { get => ResourceManager.GetString("Export_Png", resourceCulture); }

        public static string Extension_None { get => ResourceManager.GetString("Extension_None", resourceCulture); }

        public static string ExtensionHeader { get => ResourceManager.GetString("ExtensionHeader", resourceCulture); }

        public static string FileAge_Bucket_1To2Years { get => ResourceManager.GetString("FileAge_Bucket_1To2Years", resourceCulture); }

        public static string FileAge_Bucket_2To5Years { get => ResourceManager.GetString("FileAge_Bucket_2To5Years", resourceCulture); }

        public static string FileAge_Bucket_Last12Months { get => ResourceManager.GetString("FileAge_Bucket_Last12Months", resourceCulture); }

        public static string FileAge_Bucket_Last30Days { get => ResourceManager.GetString("FileAge_Bucket_Last30Days", resourceCulture); }
    }
}
