namespace MelsaRa.DiskCommander.WinApp.Properties;

public partial class Resources
{
    public static string Search_Criteria => ResourceManager.GetString("Search_Criteria", resourceCulture);

    public static string Search_Criteria_Attributes => ResourceManager.GetString("Search_Criteria_Attributes", resourceCulture);

    public static string Search_Criteria_AttributesHint => ResourceManager.GetString("Search_Criteria_AttributesHint", resourceCulture);

    public static string Search_Criteria_Extensions => ResourceManager.GetString("Search_Criteria_Extensions", resourceCulture);

    public static string Search_Criteria_ExtensionsHint => ResourceManager.GetString("Search_Criteria_ExtensionsHint", resourceCulture);

    public static string Search_Criteria_Kind => ResourceManager.GetString("Search_Criteria_Kind", resourceCulture);

    public static string Search_Criteria_Kind_Any => ResourceManager.GetString("Search_Criteria_Kind_Any", resourceCulture);

    public static string Search_Criteria_Kind_Files => ResourceManager.GetString("Search_Criteria_Kind_Files", resourceCulture);

    public static string Search_Criteria_Kind_Folders => ResourceManager.GetString("Search_Criteria_Kind_Folders", resourceCulture);

    public static string Search_Criteria_LongPaths => ResourceManager.GetString("Search_Criteria_LongPaths", resourceCulture);

    public static string Search_Criteria_Matches => ResourceManager.GetString("Search_Criteria_Matches", resourceCulture);

    public static string Search_Criteria_Modified => ResourceManager.GetString("Search_Criteria_Modified", resourceCulture);

    public static string Search_Criteria_Modified_Any => ResourceManager.GetString("Search_Criteria_Modified_Any", resourceCulture);

    public static string Search_Criteria_Modified_Last30 => ResourceManager.GetString("Search_Criteria_Modified_Last30", resourceCulture);

    public static string Search_Criteria_Modified_Last7 => ResourceManager.GetString("Search_Criteria_Modified_Last7", resourceCulture);

    public static string Search_Criteria_Modified_Older2y => ResourceManager.GetString("Search_Criteria_Modified_Older2y", resourceCulture);

    public static string Search_Criteria_Modified_ThisYear => ResourceManager.GetString("Search_Criteria_Modified_ThisYear", resourceCulture);

    public static string Search_Criteria_Modified_Today => ResourceManager.GetString("Search_Criteria_Modified_Today", resourceCulture);

    public static string Search_Criteria_Path => ResourceManager.GetString("Search_Criteria_Path", resourceCulture);

    public static string Search_Criteria_PathHint => ResourceManager.GetString("Search_Criteria_PathHint", resourceCulture);

    public static string Search_Criteria_Reset => ResourceManager.GetString("Search_Criteria_Reset", resourceCulture);

    public static string Search_Criteria_Size => ResourceManager.GetString("Search_Criteria_Size", resourceCulture);

    public static string Search_Criteria_SizeFrom => ResourceManager.GetString("Search_Criteria_SizeFrom", resourceCulture);

    public static string Search_Criteria_SizeTo => ResourceManager.GetString("Search_Criteria_SizeTo", resourceCulture);

    public static string Search_Custom => ResourceManager.GetString("Search_Custom", resourceCulture);

    public static string Search_Description => ResourceManager.GetString("Search_Description", resourceCulture);

    public static string Search_EditInTitleBar => ResourceManager.GetString("Search_EditInTitleBar", resourceCulture);

    public static string Search_Elevate => ResourceManager.GetString("Search_Elevate", resourceCulture);

    public static string Search_Elevate_Dismiss => ResourceManager.GetString("Search_Elevate_Dismiss", resourceCulture);

    public static string Search_Elevate_Hint => ResourceManager.GetString("Search_Elevate_Hint", resourceCulture);

    public static string Search_Empty_Text => ResourceManager.GetString("Search_Empty_Text", resourceCulture);

    public static string Search_Empty_Title => ResourceManager.GetString("Search_Empty_Title", resourceCulture);

    public static string Search_Export => ResourceManager.GetString("Search_Export", resourceCulture);

    public static string Search_ExportFilter => ResourceManager.GetString("Search_ExportFilter", resourceCulture);

    public static string Search_Head_Change => ResourceManager.GetString("Search_Head_Change", resourceCulture);

    public static string Search_HitsHeader => ResourceManager.GetString("Search_HitsHeader", resourceCulture);

    public static string Search_MatchFullPath => ResourceManager.GetString("Search_MatchFullPath", resourceCulture);

    public static string Search_MetricsFormat => ResourceManager.GetString("Search_MetricsFormat", resourceCulture);

    public static string Search_MetricsPartialFormat => ResourceManager.GetString("Search_MetricsPartialFormat", resourceCulture);

    public static string Search_MoreOptions => ResourceManager.GetString("Search_MoreOptions", resourceCulture);

    public static string Search_NameField => ResourceManager.GetString("Search_NameField", resourceCulture);

    public static string Search_NoMatch_Text => ResourceManager.GetString("Search_NoMatch_Text", resourceCulture);

    public static string Search_NoMatch_Title => ResourceManager.GetString("Search_NoMatch_Title", resourceCulture);

    public static string Search_OpenLocation => ResourceManager.GetString("Search_OpenLocation", resourceCulture);

    public static string Search_OpenLocation_Tip => ResourceManager.GetString("Search_OpenLocation_Tip", resourceCulture);

    public static string Search_Option_MatchCase => ResourceManager.GetString("Search_Option_MatchCase", resourceCulture);

    public static string Search_Option_Regex => ResourceManager.GetString("Search_Option_Regex", resourceCulture);

    public static string Search_Option_SkipArchives => ResourceManager.GetString("Search_Option_SkipArchives", resourceCulture);

    public static string Search_Option_SkipArchives_Tooltip => ResourceManager.GetString("Search_Option_SkipArchives_Tooltip", resourceCulture);

    public static string Search_Option_WholePath => ResourceManager.GetString("Search_Option_WholePath", resourceCulture);

    public static string Search_Options_EdgeGroup => ResourceManager.GetString("Search_Options_EdgeGroup", resourceCulture);

    public static string Search_Options_NameGroup => ResourceManager.GetString("Search_Options_NameGroup", resourceCulture);

    public static string Search_Options_NarrowGroup => ResourceManager.GetString("Search_Options_NarrowGroup", resourceCulture);

    public static string Search_Options_Type => ResourceManager.GetString("Search_Options_Type", resourceCulture);

    public static string Search_Placeholder => ResourceManager.GetString("Search_Placeholder", resourceCulture);

    public static string Search_Preview_FooterFormat => ResourceManager.GetString("Search_Preview_FooterFormat", resourceCulture);

    public static string Search_Preview_MoreFormat => ResourceManager.GetString("Search_Preview_MoreFormat", resourceCulture);

    public static string Search_Preview_TitleFormat => ResourceManager.GetString("Search_Preview_TitleFormat", resourceCulture);

    public static string Search_Recent => ResourceManager.GetString("Search_Recent", resourceCulture);

    public static string Search_ResultContentSummaryFormat => ResourceManager.GetString("Search_ResultContentSummaryFormat", resourceCulture);

    public static string Search_ResultSummaryFormat => ResourceManager.GetString("Search_ResultSummaryFormat", resourceCulture);

    public static string Search_Scope_AllDrives => ResourceManager.GetString("Search_Scope_AllDrives", resourceCulture);

    public static string Search_Scope_AllLocalDrives => ResourceManager.GetString("Search_Scope_AllLocalDrives", resourceCulture);

    public static string Search_Scope_Drive => ResourceManager.GetString("Search_Scope_Drive", resourceCulture);

    public static string Search_Scope_Folder => ResourceManager.GetString("Search_Scope_Folder", resourceCulture);

    public static string Search_Scope_Group => ResourceManager.GetString("Search_Scope_Group", resourceCulture);

    public static string Search_Scope_In => ResourceManager.GetString("Search_Scope_In", resourceCulture);

    public static string Search_Scope_Subfolders => ResourceManager.GetString("Search_Scope_Subfolders", resourceCulture);

    public static string Search_Searching => ResourceManager.GetString("Search_Searching", resourceCulture);

    public static string Search_SelectionFormat => ResourceManager.GetString("Search_SelectionFormat", resourceCulture);

    public static string Search_Skipped_Binary => ResourceManager.GetString("Search_Skipped_Binary", resourceCulture);

    public static string Search_Skipped_Format => ResourceManager.GetString("Search_Skipped_Format", resourceCulture);

    public static string Search_Skipped_TooLarge => ResourceManager.GetString("Search_Skipped_TooLarge", resourceCulture);

    public static string Search_Skipped_Unreadable => ResourceManager.GetString("Search_Skipped_Unreadable", resourceCulture);

    public static string Search_Source_AsOf => ResourceManager.GetString("Search_Source_AsOf", resourceCulture);

    public static string Search_Source_Indexed => ResourceManager.GetString("Search_Source_Indexed", resourceCulture);

    public static string Search_Source_Indexing => ResourceManager.GetString("Search_Source_Indexing", resourceCulture);

    public static string Search_Source_NameOnly => ResourceManager.GetString("Search_Source_NameOnly", resourceCulture);

    public static string Search_Source_NotStarted => ResourceManager.GetString("Search_Source_NotStarted", resourceCulture);

    public static string Search_Source_Remembered => ResourceManager.GetString("Search_Source_Remembered", resourceCulture);

    public static string Search_Source_Walking => ResourceManager.GetString("Search_Source_Walking", resourceCulture);

    public static string Search_SourceHeader => ResourceManager.GetString("Search_SourceHeader", resourceCulture);

    public static string Search_Sources_Add => ResourceManager.GetString("Search_Sources_Add", resourceCulture);

    public static string Search_Sources_AddCloud => ResourceManager.GetString("Search_Sources_AddCloud", resourceCulture);

    public static string Search_Sources_Backups => ResourceManager.GetString("Search_Sources_Backups", resourceCulture);

    public static string Search_Sources_Drives => ResourceManager.GetString("Search_Sources_Drives", resourceCulture);

    public static string Search_Sources_Key => ResourceManager.GetString("Search_Sources_Key", resourceCulture);

    public static string Search_Sources_LeaveOut => ResourceManager.GetString("Search_Sources_LeaveOut", resourceCulture);

    public static string Search_Sources_LeaveOutCloud => ResourceManager.GetString("Search_Sources_LeaveOutCloud", resourceCulture);

    public static string Search_Sources_Remembered => ResourceManager.GetString("Search_Sources_Remembered", resourceCulture);

    public static string Search_TruncatedFormat => ResourceManager.GetString("Search_TruncatedFormat", resourceCulture);

    public static string Search_Try => ResourceManager.GetString("Search_Try", resourceCulture);

    public static string Search_Type_Archives => ResourceManager.GetString("Search_Type_Archives", resourceCulture);

    public static string Search_Type_Code => ResourceManager.GetString("Search_Type_Code", resourceCulture);

    public static string Search_Type_Documents => ResourceManager.GetString("Search_Type_Documents", resourceCulture);

    public static string Search_Type_Music => ResourceManager.GetString("Search_Type_Music", resourceCulture);

    public static string Search_Type_Pictures => ResourceManager.GetString("Search_Type_Pictures", resourceCulture);

    public static string Search_Type_Video => ResourceManager.GetString("Search_Type_Video", resourceCulture);

    public static string Search_UseRegex => ResourceManager.GetString("Search_UseRegex", resourceCulture);

    public static string Search_Where => ResourceManager.GetString("Search_Where", resourceCulture);

    public static string SeeMore_RecentlySaved => ResourceManager.GetString("SeeMore_RecentlySaved", resourceCulture);

    public static string SeeMore_RecentlySaved_None => ResourceManager.GetString("SeeMore_RecentlySaved_None", resourceCulture);

    public static string Settings_Advanced_EnablePreviewFeature => ResourceManager.GetString("Settings_Advanced_EnablePreviewFeature", resourceCulture);

    public static string Settings_Advanced_EnablePreviewFeature_Info => ResourceManager.GetString("Settings_Advanced_EnablePreviewFeature_Info", resourceCulture);

    public static string Settings_Advanced_FillLevelCritical => ResourceManager.GetString("Settings_Advanced_FillLevelCritical", resourceCulture);

    public static string Settings_Advanced_FillLevelCritical_Info => ResourceManager.GetString("Settings_Advanced_FillLevelCritical_Info", resourceCulture);

    public static string Settings_Advanced_FillLevelWarning => ResourceManager.GetString("Settings_Advanced_FillLevelWarning", resourceCulture);

    public static string Settings_Advanced_FillLevelWarning_Info => ResourceManager.GetString("Settings_Advanced_FillLevelWarning_Info", resourceCulture);

    public static string Settings_Advanced_MaxDaysToExtrapolate => ResourceManager.GetString("Settings_Advanced_MaxDaysToExtrapolate", resourceCulture);

    public static string Settings_Advanced_MaxDaysToExtrapolate_Info => ResourceManager.GetString("Settings_Advanced_MaxDaysToExtrapolate_Info", resourceCulture);

    public static string Settings_Advanced_MaxLargestItems => ResourceManager.GetString("Settings_Advanced_MaxLargestItems", resourceCulture);

    public static string Settings_Advanced_MaxLargestItems_Info => ResourceManager.GetString("Settings_Advanced_MaxLargestItems_Info", resourceCulture);

    public static string Settings_Advanced_MaxLargestItems_Unlimited => ResourceManager.GetString("Settings_Advanced_MaxLargestItems_Unlimited", resourceCulture);

    public static string Settings_Analysis_AutoStartAnalysis => ResourceManager.GetString("Settings_Analysis_AutoStartAnalysis", resourceCulture);

    public static string Settings_Analysis_AutoStartAnalysis_Info => ResourceManager.GetString("Settings_Analysis_AutoStartAnalysis_Info", resourceCulture);

    public static string Settings_Analysis_OfferFastScan => ResourceManager.GetString("Settings_Analysis_OfferFastScan", resourceCulture);

    public static string Settings_Analysis_OfferFastScan_Info => ResourceManager.GetString("Settings_Analysis_OfferFastScan_Info", resourceCulture);

    public static string Settings_AppViewMode => ResourceManager.GetString("Settings_AppViewMode", resourceCulture);

    public static string Settings_AppViewMode_Dark => ResourceManager.GetString("Settings_AppViewMode_Dark", resourceCulture);

    public static string Settings_AppViewMode_Info => ResourceManager.GetString("Settings_AppViewMode_Info", resourceCulture);

    public static string Settings_AppViewMode_Light => ResourceManager.GetString("Settings_AppViewMode_Light", resourceCulture);

    public static string Settings_AppViewMode_System => ResourceManager.GetString("Settings_AppViewMode_System", resourceCulture);

    public static string Settings_Drives_HideDrivesNotReady => ResourceManager.GetString("Settings_Drives_HideDrivesNotReady", resourceCulture);

    public static string Settings_Drives_HideDrivesNotReady_Info => ResourceManager.GetString("Settings_Drives_HideDrivesNotReady_Info", resourceCulture);

    public static string Settings_Drives_ShowRemovableDrives => ResourceManager.GetString("Settings_Drives_ShowRemovableDrives", resourceCulture);

    public static string Settings_Drives_ShowRemovableDrives_Info => ResourceManager.GetString("Settings_Drives_ShowRemovableDrives_Info", resourceCulture);

    public static string Settings_Duplicates_ExcludedFolders_Title => ResourceManager.GetString("Settings_Duplicates_ExcludedFolders_Title", resourceCulture);

    public static string Settings_EnableAutomaticSaveOfAnalysisData => ResourceManager.GetString("Settings_EnableAutomaticSaveOfAnalysisData", resourceCulture);

    public static string Settings_EnableAutomaticSaveOfAnalysisData_Info => ResourceManager.GetString("Settings_EnableAutomaticSaveOfAnalysisData_Info", resourceCulture);

    public static string Settings_EnabledAutomaticLoadAnalysisData => ResourceManager.GetString("Settings_EnabledAutomaticLoadAnalysisData", resourceCulture);

    public static string Settings_EnabledAutomaticLoadAnalysisData_Info => ResourceManager.GetString("Settings_EnabledAutomaticLoadAnalysisData_Info", resourceCulture);

    public static string Settings_EnableLoadedDrives => ResourceManager.GetString("Settings_EnableLoadedDrives", resourceCulture);

    public static string Settings_EnableLoadedDrives_Info => ResourceManager.GetString("Settings_EnableLoadedDrives_Info", resourceCulture);

    public static string Settings_EnableLogging => ResourceManager.GetString("Settings_EnableLogging", resourceCulture);

    public static string Settings_EnableLogging_Info => ResourceManager.GetString("Settings_EnableLogging_Info", resourceCulture);

    public static string Settings_EnableOneDriveCloudFolders => ResourceManager.GetString("Settings_EnableOneDriveCloudFolders", resourceCulture);

    public static string Settings_EnableOneDriveCloudFolders_Info => ResourceManager.GetString("Settings_EnableOneDriveCloudFolders_Info", resourceCulture);

    public static string Settings_FileGroups_Title => ResourceManager.GetString("Settings_FileGroups_Title", resourceCulture);

    public static string Settings_FileOperation_AskBeforeDeletion => ResourceManager.GetString("Settings_FileOperation_AskBeforeDeletion", resourceCulture);

    public static string Settings_FileOperation_AskBeforeDeletion_Info => ResourceManager.GetString("Settings_FileOperation_AskBeforeDeletion_Info", resourceCulture);

    public static string Settings_Hide => ResourceManager.GetString("Settings_Hide", resourceCulture);

    public static string Settings_KeepAnalysisFiles => ResourceManager.GetString("Settings_KeepAnalysisFiles", resourceCulture);

    public static string Settings_KeepAnalysisFiles_Info => ResourceManager.GetString("Settings_KeepAnalysisFiles_Info", resourceCulture);

    public static string Settings_KeepOnlyLatestAnalysisData => ResourceManager.GetString("Settings_KeepOnlyLatestAnalysisData", resourceCulture);

    public static string Settings_KeepOnlyLatestAnalysisData_Info => ResourceManager.GetString("Settings_KeepOnlyLatestAnalysisData_Info", resourceCulture);

    public static string Settings_Language => ResourceManager.GetString("Settings_Language", resourceCulture);

    public static string Settings_Language_Info => ResourceManager.GetString("Settings_Language_Info", resourceCulture);

    public static string Settings_MinimumFileSizeForDuplicateCheck => ResourceManager.GetString("Settings_MinimumFileSizeForDuplicateCheck", resourceCulture);

    public static string Settings_MinimumFileSizeForDuplicateCheck_Info => ResourceManager.GetString("Settings_MinimumFileSizeForDuplicateCheck_Info", resourceCulture);

    public static string Settings_Off => ResourceManager.GetString("Settings_Off", resourceCulture);

    public static string Settings_On => ResourceManager.GetString("Settings_On", resourceCulture);

    public static string Settings_RememberedThumbnails => ResourceManager.GetString("Settings_RememberedThumbnails", resourceCulture);

    public static string Settings_RememberedThumbnails_None => ResourceManager.GetString("Settings_RememberedThumbnails_None", resourceCulture);

    public static string Settings_RememberedThumbnails_Usage => ResourceManager.GetString("Settings_RememberedThumbnails_Usage", resourceCulture);

    public static string Settings_RemoteStorages_Title => ResourceManager.GetString("Settings_RemoteStorages_Title", resourceCulture);

    public static string Settings_RemoveAllThumbnails => ResourceManager.GetString("Settings_RemoveAllThumbnails", resourceCulture);

    public static string Settings_RemoveAllThumbnails_Question => ResourceManager.GetString("Settings_RemoveAllThumbnails_Question", resourceCulture);

    public static string Settings_Show => ResourceManager.GetString("Settings_Show", resourceCulture);

    public static string Settings_ShowCategoriesWithFileTypes => ResourceManager.GetString("Settings_ShowCategoriesWithFileTypes", resourceCulture);

    public static string Settings_ShowCategoriesWithFileTypes_Info => ResourceManager.GetString("Settings_ShowCategoriesWithFileTypes_Info", resourceCulture);

    public static string Settings_Tab_Advanced => ResourceManager.GetString("Settings_Tab_Advanced", resourceCulture);

    public static string Settings_Tab_Advanced_Info => ResourceManager.GetString("Settings_Tab_Advanced_Info", resourceCulture);

    public static string Settings_Tab_Analysis => ResourceManager.GetString("Settings_Tab_Analysis", resourceCulture);

    public static string Settings_Tab_Analysis_Info => ResourceManager.GetString("Settings_Tab_Analysis_Info", resourceCulture);

    public static string Settings_Tab_CloudFolders => ResourceManager.GetString("Settings_Tab_CloudFolders", resourceCulture);

    public static string Settings_Tab_CloudFolders_Info => ResourceManager.GetString("Settings_Tab_CloudFolders_Info", resourceCulture);

    public static string Settings_Tab_Drives => ResourceManager.GetString("Settings_Tab_Drives", resourceCulture);

    public static string Settings_Tab_Drives_Info => ResourceManager.GetString("Settings_Tab_Drives_Info", resourceCulture);

    public static string Settings_Tab_Duplicates => ResourceManager.GetString("Settings_Tab_Duplicates", resourceCulture);

    public static string Settings_Tab_Duplicates_Info => ResourceManager.GetString("Settings_Tab_Duplicates_Info", resourceCulture);

    public static string Settings_Tab_FileGroups => ResourceManager.GetString("Settings_Tab_FileGroups", resourceCulture);

    public static string Settings_Tab_FileOperations => ResourceManager.GetString("Settings_Tab_FileOperations", resourceCulture);

    public static string Settings_Tab_FileOperations_Info => ResourceManager.GetString("Settings_Tab_FileOperations_Info", resourceCulture);

    public static string Settings_Tab_General => ResourceManager.GetString("Settings_Tab_General", resourceCulture);

    public static string Settings_Tab_General_Info => ResourceManager.GetString("Settings_Tab_General_Info", resourceCulture);

    public static string Settings_Tab_LoadedDrives => ResourceManager.GetString("Settings_Tab_LoadedDrives", resourceCulture);

    public static string Settings_Tab_LoadedDrives_Info => ResourceManager.GetString("Settings_Tab_LoadedDrives_Info", resourceCulture);

    public static string Settings_Tab_Log => ResourceManager.GetString("Settings_Tab_Log", resourceCulture);

    public static string Settings_Tab_Log_Info => ResourceManager.GetString("Settings_Tab_Log_Info", resourceCulture);

    public static string Settings_Tab_RemoteStorages => ResourceManager.GetString("Settings_Tab_RemoteStorages", resourceCulture);

    public static string Settings_Tab_RemoteStorages_Info => ResourceManager.GetString("Settings_Tab_RemoteStorages_Info", resourceCulture);

    public static string Settings_Tab_View => ResourceManager.GetString("Settings_Tab_View", resourceCulture);

    public static string Settings_Tab_View_Info => ResourceManager.GetString("Settings_Tab_View_Info", resourceCulture);

    public static string Settings_View_ExpandTreeToCurrentFolder => ResourceManager.GetString("Settings_View_ExpandTreeToCurrentFolder", resourceCulture);

    public static string Settings_View_ExpandTreeToCurrentFolder_Info => ResourceManager.GetString("Settings_View_ExpandTreeToCurrentFolder_Info", resourceCulture);

    public static string Settings_View_MaxHomeFolders => ResourceManager.GetString("Settings_View_MaxHomeFolders", resourceCulture);

    public static string Settings_View_MaxHomeFolders_Info => ResourceManager.GetString("Settings_View_MaxHomeFolders_Info", resourceCulture);

    public static string Settings_View_ShowHomePage => ResourceManager.GetString("Settings_View_ShowHomePage", resourceCulture);

    public static string Settings_View_ShowHomePage_Info => ResourceManager.GetString("Settings_View_ShowHomePage_Info", resourceCulture);

    public static string Settings_View_ShowNavigationPane => ResourceManager.GetString("Settings_View_ShowNavigationPane", resourceCulture);

    public static string Settings_View_ShowNavigationPane_Info => ResourceManager.GetString("Settings_View_ShowNavigationPane_Info", resourceCulture);

    public static string Settings_View_ShowPercentageOfUsedSpaceRelativeToParent => ResourceManager.GetString("Settings_View_ShowPercentageOfUsedSpaceRelativeToParent", resourceCulture);

    public static string Settings_View_ShowPercentageOfUsedSpaceRelativeToParent_Info => ResourceManager.GetString("Settings_View_ShowPercentageOfUsedSpaceRelativeToParent_Info", resourceCulture);

    public static string Settings_View_ShowThumbnailPreviews => ResourceManager.GetString("Settings_View_ShowThumbnailPreviews", resourceCulture);

    public static string Settings_View_ShowThumbnailPreviews_Info => ResourceManager.GetString("Settings_View_ShowThumbnailPreviews_Info", resourceCulture);

    public static string SettingsDialog_Title => ResourceManager.GetString("SettingsDialog_Title", resourceCulture);

    public static string SHA256_AccessDenied => ResourceManager.GetString("SHA256_AccessDenied", resourceCulture);

    public static string SHA256_Computing => ResourceManager.GetString("SHA256_Computing", resourceCulture);

    public static string SHA256_Error => ResourceManager.GetString("SHA256_Error", resourceCulture);

    public static string SHA256_NotApplicable => ResourceManager.GetString("SHA256_NotApplicable", resourceCulture);

    public static string SHA256_NotAvailable => ResourceManager.GetString("SHA256_NotAvailable", resourceCulture);

    public static string SHA256_OnlineOnly => ResourceManager.GetString("SHA256_OnlineOnly", resourceCulture);
}
