namespace MelsaRa.DiskCommander.WinApp.Properties {
    public partial class Resources {

        public static string FileAge_Bucket_Last3Months {
            get {
                return ResourceManager.GetString("FileAge_Bucket_Last3Months", resourceCulture);
            }
        }
        
        public static string FileAge_Bucket_Last7Days {
            get {
                return ResourceManager.GetString("FileAge_Bucket_Last7Days", resourceCulture);
            }
        }

        public static string FileAge_Bucket_Over5Years {
            get {
                return ResourceManager.GetString("FileAge_Bucket_Over5Years", resourceCulture);
            }
        }
        
        public static string FileAge_Subtitle {
            get {
                return ResourceManager.GetString("FileAge_Subtitle", resourceCulture);
            }
        }

        public static string FileCategories_CompilingStats_Text {
            get {
                return ResourceManager.GetString("FileCategories_CompilingStats_Text", resourceCulture);
            }
        }
        
        public static string FileCategories_CompilingStats_Title {
            get {
                return ResourceManager.GetString("FileCategories_CompilingStats_Title", resourceCulture);
            }
        }
        
        public static string FileCategories_NotYetAvailable_Text {
            get {
                return ResourceManager.GetString("FileCategories_NotYetAvailable_Text", resourceCulture);
            }
        }
        
        public static string FileCategories_NotYetAvailable_Title {
            get {
                return ResourceManager.GetString("FileCategories_NotYetAvailable_Title", resourceCulture);
            }
        }

        public static string FileChangeLog_ChangeType_Created {
            get {
                return ResourceManager.GetString("FileChangeLog_ChangeType_Created", resourceCulture);
            }
        }
        
        public static string FileChangeLog_ChangeType_Deleted {
            get {
                return ResourceManager.GetString("FileChangeLog_ChangeType_Deleted", resourceCulture);
            }
        }
        
        public static string FileChangeLog_ChangeType_Modified {
            get {
                return ResourceManager.GetString("FileChangeLog_ChangeType_Modified", resourceCulture);
            }
        }
        
        public static string FileChangeLog_ChangeType_Renamed {
            get {
                return ResourceManager.GetString("FileChangeLog_ChangeType_Renamed", resourceCulture);
            }
        }

        public static string FileChangeLog_ChangeTypeHeader {
            get {
                return ResourceManager.GetString("FileChangeLog_ChangeTypeHeader", resourceCulture);
            }
        }
        
        public static string FileChangeLog_ClearLog {
            get {
                return ResourceManager.GetString("FileChangeLog_ClearLog", resourceCulture);
            }
        }

        public static string FileChangeLog_ItemsCount {
            get {
                return ResourceManager.GetString("FileChangeLog_ItemsCount", resourceCulture);
            }
        }
        
        public static string FileChangeLog_Paused {
            get {
                return ResourceManager.GetString("FileChangeLog_Paused", resourceCulture);
            }
        }

        public static string FileChangeLog_PauseLogging {
            get {
                return ResourceManager.GetString("FileChangeLog_PauseLogging", resourceCulture);
            }
        }

        public static string FileChangeLog_ResumeLogging {
            get {
                return ResourceManager.GetString("FileChangeLog_ResumeLogging", resourceCulture);
            }
        }

        public static string FileChangeLog_SizeDeltaHeader {
            get {
                return ResourceManager.GetString("FileChangeLog_SizeDeltaHeader", resourceCulture);
            }
        }
        
        public static string FileChangeLog_TimestampHeader {
            get {
                return ResourceManager.GetString("FileChangeLog_TimestampHeader", resourceCulture);
            }
        }
        
        public static string FileCopy_Cancelled {
            get {
                return ResourceManager.GetString("FileCopy_Cancelled", resourceCulture);
            }
        }
        
        public static string FileCopy_Failed {
            get {
                return ResourceManager.GetString("FileCopy_Failed", resourceCulture);
            }
        }
        
        public static string FileCopy_Failed_Title {
            get {
                return ResourceManager.GetString("FileCopy_Failed_Title", resourceCulture);
            }
        }
        
        public static string FileCopy_Finished {
            get {
                return ResourceManager.GetString("FileCopy_Finished", resourceCulture);
            }
        }
        
        public static string FileCopy_NotCopied {
            get {
                return ResourceManager.GetString("FileCopy_NotCopied", resourceCulture);
            }
        }
        
        public static string FileCopy_ProgressTemplate {
            get {
                return ResourceManager.GetString("FileCopy_ProgressTemplate", resourceCulture);
            }
        }
        
        public static string FileCopy_Running {
            get {
                return ResourceManager.GetString("FileCopy_Running", resourceCulture);
            }
        }
        
        public static string FileCopy_Title {
            get {
                return ResourceManager.GetString("FileCopy_Title", resourceCulture);
            }
        }

        public static string FileGroupDialog_FileExtensions {
            get {
                return ResourceManager.GetString("FileGroupDialog_FileExtensions", resourceCulture);
            }
        }
        
        public static string FileGroupDialog_FileExtensions_Desc {
            get {
                return ResourceManager.GetString("FileGroupDialog_FileExtensions_Desc", resourceCulture);
            }
        }
        
        public static string FileGroupDialog_Files_Desc {
            get {
                return ResourceManager.GetString("FileGroupDialog_Files_Desc", resourceCulture);
            }
        }

        public static string FileGroupDialog_Header_Extensions {
            get {
                return ResourceManager.GetString("FileGroupDialog_Header_Extensions", resourceCulture);
            }
        }
        
        public static string FileGroupDialog_Header_Files {
            get {
                return ResourceManager.GetString("FileGroupDialog_Header_Files", resourceCulture);
            }
        }
        
        public static string FileGroupDialog_Header_Paths {
            get {
                return ResourceManager.GetString("FileGroupDialog_Header_Paths", resourceCulture);
            }
        }
        
        public static string FileGroupDialog_Name {
            get {
                return ResourceManager.GetString("FileGroupDialog_Name", resourceCulture);
            }
        }
        
        public static string FileGroupDialog_Name_ReadOnly {
            get {
                return ResourceManager.GetString("FileGroupDialog_Name_ReadOnly", resourceCulture);
            }
        }
        
        public static string FileGroupDialog_Paths_Desc {
            get {
                return ResourceManager.GetString("FileGroupDialog_Paths_Desc", resourceCulture);
            }
        }
        
        public static string FileGroupDialog_Title_Add {
            get {
                return ResourceManager.GetString("FileGroupDialog_Title_Add", resourceCulture);
            }
        }
        
        public static string FileGroupDialog_Title_Edit {
            get {
                return ResourceManager.GetString("FileGroupDialog_Title_Edit", resourceCulture);
            }
        }

        public static string FileGroupsControl_Add_ToolTip {
            get {
                return ResourceManager.GetString("FileGroupsControl_Add_ToolTip", resourceCulture);
            }
        }

        public static string FileGroupsControl_DataGrid_Header_Extensions {
            get {
                return ResourceManager.GetString("FileGroupsControl_DataGrid_Header_Extensions", resourceCulture);
            }
        }
        
        public static string FileGroupsControl_DataGrid_Header_Files {
            get {
                return ResourceManager.GetString("FileGroupsControl_DataGrid_Header_Files", resourceCulture);
            }
        }
        
        public static string FileGroupsControl_DataGrid_Header_Name {
            get {
                return ResourceManager.GetString("FileGroupsControl_DataGrid_Header_Name", resourceCulture);
            }
        }
        
        public static string FileGroupsControl_DataGrid_Header_Paths {
            get {
                return ResourceManager.GetString("FileGroupsControl_DataGrid_Header_Paths", resourceCulture);
            }
        }
        
        public static string FileGroupsControl_Edit_ToolTip {
            get {
                return ResourceManager.GetString("FileGroupsControl_Edit_ToolTip", resourceCulture);
            }
        }

        public static string FileGroupsControl_Info {
            get {
                return ResourceManager.GetString("FileGroupsControl_Info", resourceCulture);
            }
        }

        public static string FileGroupsControl_Remove_1Item_Msg {
            get {
                return ResourceManager.GetString("FileGroupsControl_Remove_1Item_Msg", resourceCulture);
            }
        }

        public static string FileGroupsControl_Remove_Items_Title {
            get {
                return ResourceManager.GetString("FileGroupsControl_Remove_Items_Title", resourceCulture);
            }
        }
        
        public static string FileGroupsControl_Remove_nItems_Msg {
            get {
                return ResourceManager.GetString("FileGroupsControl_Remove_nItems_Msg", resourceCulture);
            }
        }

        public static string FileGroupsControl_Remove_ToolTip {
            get {
                return ResourceManager.GetString("FileGroupsControl_Remove_ToolTip", resourceCulture);
            }
        }
        
        public static string FileGroupsControl_Reset {
            get {
                return ResourceManager.GetString("FileGroupsControl_Reset", resourceCulture);
            }
        }
        
        public static string FileGroupsControl_Reset_Msg {
            get {
                return ResourceManager.GetString("FileGroupsControl_Reset_Msg", resourceCulture);
            }
        }

        public static string FileGroupsControl_Reset_Title {
            get {
                return ResourceManager.GetString("FileGroupsControl_Reset_Title", resourceCulture);
            }
        }

        public static string FileList_CompilingStats_Text {
            get {
                return ResourceManager.GetString("FileList_CompilingStats_Text", resourceCulture);
            }
        }

        public static string FileList_CompilingStats_Title {
            get {
                return ResourceManager.GetString("FileList_CompilingStats_Title", resourceCulture);
            }
        }

        public static string FileList_NotYetAnalyzed_Text {
            get {
                return ResourceManager.GetString("FileList_NotYetAnalyzed_Text", resourceCulture);
            }
        }

        public static string FileList_NotYetAvailable_Title {
            get {
                return ResourceManager.GetString("FileList_NotYetAvailable_Title", resourceCulture);
            }
        }

        public static string FileOp_Error_AccessDenied {
            get {
                return ResourceManager.GetString("FileOp_Error_AccessDenied", resourceCulture);
            }
        }
        
        public static string FileOp_Error_CannotCreateDir {
            get {
                return ResourceManager.GetString("FileOp_Error_CannotCreateDir", resourceCulture);
            }
        }
        
        public static string FileOp_Error_CannotReadFile {
            get {
                return ResourceManager.GetString("FileOp_Error_CannotReadFile", resourceCulture);
            }
        }
        
        public static string FileOp_Error_FileLocked {
            get {
                return ResourceManager.GetString("FileOp_Error_FileLocked", resourceCulture);
            }
        }
        
        public static string FileOp_Error_FileNameCollision {
            get {
                return ResourceManager.GetString("FileOp_Error_FileNameCollision", resourceCulture);
            }
        }
        
        public static string FileOp_Error_InsufficientSpace {
            get {
                return ResourceManager.GetString("FileOp_Error_InsufficientSpace", resourceCulture);
            }
        }
        
        public static string FileOp_Error_NoWritePermission {
            get {
                return ResourceManager.GetString("FileOp_Error_NoWritePermission", resourceCulture);
            }
        }
        
        public static string FileOp_Error_PathTooLong {
            get {
                return ResourceManager.GetString("FileOp_Error_PathTooLong", resourceCulture);
            }
        }
        
        public static string FileOp_Error_SourceDirVanished {
            get {
                return ResourceManager.GetString("FileOp_Error_SourceDirVanished", resourceCulture);
            }
        }
        
        public static string FileOp_Error_SourceFileDefective {
            get {
                return ResourceManager.GetString("FileOp_Error_SourceFileDefective", resourceCulture);
            }
        }
        
        public static string FileOp_Error_TargetDirNotExist {
            get {
                return ResourceManager.GetString("FileOp_Error_TargetDirNotExist", resourceCulture);
            }
        }
        
        public static string FileOp_Info_FileIdentical {
            get {
                return ResourceManager.GetString("FileOp_Info_FileIdentical", resourceCulture);
            }
        }

        public static string FilesHeader {
            get {
                return ResourceManager.GetString("FilesHeader", resourceCulture);
            }
        }
        
        public static string FileSizeControl_NotDefined {
            get {
                return ResourceManager.GetString("FileSizeControl_NotDefined", resourceCulture);
            }
        }

        public static string FileTypeGroup_Apps {
            get {
                return ResourceManager.GetString("FileTypeGroup_Apps", resourceCulture);
            }
        }
        
        public static string FileTypeGroup_Audio {
            get {
                return ResourceManager.GetString("FileTypeGroup_Audio", resourceCulture);
            }
        }
        
        public static string FileTypeGroup_Documents {
            get {
                return ResourceManager.GetString("FileTypeGroup_Documents", resourceCulture);
            }
        }
        
        public static string FileTypeGroup_Images {
            get {
                return ResourceManager.GetString("FileTypeGroup_Images", resourceCulture);
            }
        }
        
        public static string FileTypeGroup_System {
            get {
                return ResourceManager.GetString("FileTypeGroup_System", resourceCulture);
            }
        }
        
        public static string FileTypeGroup_UserData {
            get {
                return ResourceManager.GetString("FileTypeGroup_UserData", resourceCulture);
            }
        }
        
        public static string FileTypeGroup_Videos {
            get {
                return ResourceManager.GetString("FileTypeGroup_Videos", resourceCulture);
            }
        }
        
        public static string FileTypeGroup_WastedSpace {
            get {
                return ResourceManager.GetString("FileTypeGroup_WastedSpace", resourceCulture);
            }
        }

        public static string FiletypeHeader {
            get {
                return ResourceManager.GetString("FiletypeHeader", resourceCulture);
            }
        }

        public static string FileTypes_CompilingStats_Text {
            get {
                return ResourceManager.GetString("FileTypes_CompilingStats_Text", resourceCulture);
            }
        }

        public static string FileTypes_CompilingStats_Title {
            get {
                return ResourceManager.GetString("FileTypes_CompilingStats_Title", resourceCulture);
            }
        }

        public static string FileTypes_NotYetAvailable_Text {
            get {
                return ResourceManager.GetString("FileTypes_NotYetAvailable_Text", resourceCulture);
            }
        }

        public static string FileTypes_NotYetAvailable_Title {
            get {
                return ResourceManager.GetString("FileTypes_NotYetAvailable_Title", resourceCulture);
            }
        }

        public static string FileTypeUsage_Column_Category {
            get {
                return ResourceManager.GetString("FileTypeUsage_Column_Category", resourceCulture);
            }
        }
        
        public static string FileTypeUsage_Column_FileCount {
            get {
                return ResourceManager.GetString("FileTypeUsage_Column_FileCount", resourceCulture);
            }
        }
        
        public static string FileTypeUsage_Column_Percentage {
            get {
                return ResourceManager.GetString("FileTypeUsage_Column_Percentage", resourceCulture);
            }
        }
        
        public static string FileTypeUsage_Column_Size {
            get {
                return ResourceManager.GetString("FileTypeUsage_Column_Size", resourceCulture);
            }
        }
        
        public static string FileTypeUsage_Description {
            get {
                return ResourceManager.GetString("FileTypeUsage_Description", resourceCulture);
            }
        }

        public static string FileTypeUsage_Legend_Calculating {
            get {
                return ResourceManager.GetString("FileTypeUsage_Legend_Calculating", resourceCulture);
            }
        }
        
        public static string FileTypeUsage_Legend_Tooltip {
            get {
                return ResourceManager.GetString("FileTypeUsage_Legend_Tooltip", resourceCulture);
            }
        }
        
        public static string FileTypeUsage_ProgressBar_Label {
            get {
                return ResourceManager.GetString("FileTypeUsage_ProgressBar_Label", resourceCulture);
            }
        }
        
        public static string FileTypeUsage_Title {
            get {
                return ResourceManager.GetString("FileTypeUsage_Title", resourceCulture);
            }
        }

        public static string FilterOptionsControl_DateModified {
            get {
                return ResourceManager.GetString("FilterOptionsControl_DateModified", resourceCulture);
            }
        }
        
        public static string FilterOptionsControl_DateModified_LastMonth {
            get {
                return ResourceManager.GetString("FilterOptionsControl_DateModified_LastMonth", resourceCulture);
            }
        }
        
        public static string FilterOptionsControl_DateModified_LastWeek {
            get {
                return ResourceManager.GetString("FilterOptionsControl_DateModified_LastWeek", resourceCulture);
            }
        }
        
        public static string FilterOptionsControl_DateModified_LastYear {
            get {
                return ResourceManager.GetString("FilterOptionsControl_DateModified_LastYear", resourceCulture);
            }
        }
        
        public static string FilterOptionsControl_DateModified_ThisMonth {
            get {
                return ResourceManager.GetString("FilterOptionsControl_DateModified_ThisMonth", resourceCulture);
            }
        }
        
        public static string FilterOptionsControl_DateModified_ThisWeek {
            get {
                return ResourceManager.GetString("FilterOptionsControl_DateModified_ThisWeek", resourceCulture);
            }
        }
        
        public static string FilterOptionsControl_DateModified_ThisYear {
            get {
                return ResourceManager.GetString("FilterOptionsControl_DateModified_ThisYear", resourceCulture);
            }
        }
        
        public static string FilterOptionsControl_DateModified_Today {
            get {
                return ResourceManager.GetString("FilterOptionsControl_DateModified_Today", resourceCulture);
            }
        }
        
        public static string FilterOptionsControl_DateModified_Yesterday {
            get {
                return ResourceManager.GetString("FilterOptionsControl_DateModified_Yesterday", resourceCulture);
            }
        }
        
        public static string FilterOptionsControl_Size {
            get {
                return ResourceManager.GetString("FilterOptionsControl_Size", resourceCulture);
            }
        }
        
        public static string FilterOptionsControl_Size_Empty {
            get {
                return ResourceManager.GetString("FilterOptionsControl_Size_Empty", resourceCulture);
            }
        }
        
        public static string FilterOptionsControl_Size_Large {
            get {
                return ResourceManager.GetString("FilterOptionsControl_Size_Large", resourceCulture);
            }
        }
        
        public static string FilterOptionsControl_Size_Medium {
            get {
                return ResourceManager.GetString("FilterOptionsControl_Size_Medium", resourceCulture);
            }
        }
        
        public static string FilterOptionsControl_Size_Small {
            get {
                return ResourceManager.GetString("FilterOptionsControl_Size_Small", resourceCulture);
            }
        }
        
        public static string FilterOptionsControl_Size_Tiny {
            get {
                return ResourceManager.GetString("FilterOptionsControl_Size_Tiny", resourceCulture);
            }
        }
        
        public static string FilterOptionsControl_Size_XLarge {
            get {
                return ResourceManager.GetString("FilterOptionsControl_Size_XLarge", resourceCulture);
            }
        }
        
        public static string FilterOptionsControl_Size_XXLarge {
            get {
                return ResourceManager.GetString("FilterOptionsControl_Size_XXLarge", resourceCulture);
            }
        }

        public static string Folder {
            get {
                return ResourceManager.GetString("Folder", resourceCulture);
            }
        }
        
        public static string FolderPicker_Prompt {
            get {
                return ResourceManager.GetString("FolderPicker_Prompt", resourceCulture);
            }
        }
        
        public static string FolderPicker_Title {
            get {
                return ResourceManager.GetString("FolderPicker_Title", resourceCulture);
            }
        }
        
        public static string FoldersHeader {
            get {
                return ResourceManager.GetString("FoldersHeader", resourceCulture);
            }
        }
        
        public static string FortressMode {
            get {
                return ResourceManager.GetString("FortressMode", resourceCulture);
            }
        }
        
        public static string FreeUpSpaceIntro_Analysis {
            get {
                return ResourceManager.GetString("FreeUpSpaceIntro_Analysis", resourceCulture);
            }
        }
        
        public static string FreeUpSpaceIntro_Note {
            get {
                return ResourceManager.GetString("FreeUpSpaceIntro_Note", resourceCulture);
            }
        }
        
        public static string FreeUpSpaceIntro_StartFormat_Folder {
            get {
                return ResourceManager.GetString("FreeUpSpaceIntro_StartFormat_Folder", resourceCulture);
            }
        }
        
        public static string FreeUpSpaceIntro_SystemCleaner {
            get {
                return ResourceManager.GetString("FreeUpSpaceIntro_SystemCleaner", resourceCulture);
            }
        }
        
        public static string FreeUpSpaceIntro_Title {
            get {
                return ResourceManager.GetString("FreeUpSpaceIntro_Title", resourceCulture);
            }
        }
        
        public static string FreeUpSpaceIntro_What_Title {
            get {
                return ResourceManager.GetString("FreeUpSpaceIntro_What_Title", resourceCulture);
            }
        }

        public static string Group_Dialog_OK {
            get {
                return ResourceManager.GetString("Group_Dialog_OK", resourceCulture);
            }
        }
        
        public static string Group_Dialog_Prompt {
            get {
                return ResourceManager.GetString("Group_Dialog_Prompt", resourceCulture);
            }
        }
        
        public static string Group_Dissolve {
            get {
                return ResourceManager.GetString("Group_Dissolve", resourceCulture);
            }
        }

        public static string Group_Leave {
            get {
                return ResourceManager.GetString("Group_Leave", resourceCulture);
            }
        }

        public static string Group_Menu {
            get {
                return ResourceManager.GetString("Group_Menu", resourceCulture);
            }
        }
        
        public static string Group_New {
            get {
                return ResourceManager.GetString("Group_New", resourceCulture);
            }
        }
        
        public static string Group_New_Title {
            get {
                return ResourceManager.GetString("Group_New_Title", resourceCulture);
            }
        }
        
        public static string Group_Rename {
            get {
                return ResourceManager.GetString("Group_Rename", resourceCulture);
            }
        }
        
        public static string Group_Rename_Title {
            get {
                return ResourceManager.GetString("Group_Rename_Title", resourceCulture);
            }
        }

        public static string Home_Open {
            get {
                return ResourceManager.GetString("Home_Open", resourceCulture);
            }
        }
        
        public static string Home_SearchEverywhere {
            get {
                return ResourceManager.GetString("Home_SearchEverywhere", resourceCulture);
            }
        }
        
        public static string Home_Tools_Info {
            get {
                return ResourceManager.GetString("Home_Tools_Info", resourceCulture);
            }
        }

        public static string InstallerOffer_Message {
            get {
                return ResourceManager.GetString("InstallerOffer_Message", resourceCulture);
            }
        }
        
        public static string InstallerOffer_Title {
            get {
                return ResourceManager.GetString("InstallerOffer_Title", resourceCulture);
            }
        }

        public static string Intro_Card_Cleanup {
            get {
                return ResourceManager.GetString("Intro_Card_Cleanup", resourceCulture);
            }
        }

        public static string Intro_Card_Duplicates {
            get {
                return ResourceManager.GetString("Intro_Card_Duplicates", resourceCulture);
            }
        }

        public static string Intro_Card_Duplicates_Info {
            get {
                return ResourceManager.GetString("Intro_Card_Duplicates_Info", resourceCulture);
            }
        }

        public static string Intro_Card_LargeFiles {
            get {
                return ResourceManager.GetString("Intro_Card_LargeFiles", resourceCulture);
            }
        }

        public static string Intro_Card_LargeFiles_Info {
            get {
                return ResourceManager.GetString("Intro_Card_LargeFiles_Info", resourceCulture);
            }
        }

        public static string Intro_Card_Search {
            get {
                return ResourceManager.GetString("Intro_Card_Search", resourceCulture);
            }
        }

        public static string Intro_Card_Search_Info {
            get {
                return ResourceManager.GetString("Intro_Card_Search_Info", resourceCulture);
            }
        }

        public static string Intro_Card_SystemCleaner_Info {
            get {
                return ResourceManager.GetString("Intro_Card_SystemCleaner_Info", resourceCulture);
            }
        }

        public static string Intro_Close_ToolTip {
            get {
                return ResourceManager.GetString("Intro_Close_ToolTip", resourceCulture);
            }
        }

        public static string Intro_Elevate_Hint {
            get {
                return ResourceManager.GetString("Intro_Elevate_Hint", resourceCulture);
            }
        }
        
        public static string Intro_SkipAtStartup {
            get {
                return ResourceManager.GetString("Intro_SkipAtStartup", resourceCulture);
            }
        }
        
        public static string Intro_SkipAtStartup_Info {
            get {
                return ResourceManager.GetString("Intro_SkipAtStartup_Info", resourceCulture);
            }
        }

        public static string Intro_Subtitle {
            get {
                return ResourceManager.GetString("Intro_Subtitle", resourceCulture);
            }
        }
        
        public static string Intro_Title {
            get {
                return ResourceManager.GetString("Intro_Title", resourceCulture);
            }
        }

        public static string Kept_Close_Question {
            get {
                return ResourceManager.GetString("Kept_Close_Question", resourceCulture);
            }
        }
        
        public static string Kept_Close_Title {
            get {
                return ResourceManager.GetString("Kept_Close_Title", resourceCulture);
            }
        }

        public static string Kept_Load {
            get {
                return ResourceManager.GetString("Kept_Load", resourceCulture);
            }
        }
        
        public static string Kept_NotLoaded_Text {
            get {
                return ResourceManager.GetString("Kept_NotLoaded_Text", resourceCulture);
            }
        }
        
        public static string Kept_NotLoaded_Title {
            get {
                return ResourceManager.GetString("Kept_NotLoaded_Title", resourceCulture);
            }
        }

        public static string Kept_Unload {
            get {
                return ResourceManager.GetString("Kept_Unload", resourceCulture);
            }
        }

        public static string KeyboardShortcuts_Files {
            get {
                return ResourceManager.GetString("KeyboardShortcuts_Files", resourceCulture);
            }
        }
        
        public static string KeyboardShortcuts_Navigation {
            get {
                return ResourceManager.GetString("KeyboardShortcuts_Navigation", resourceCulture);
            }
        }
        
        public static string KeyboardShortcuts_Or {
            get {
                return ResourceManager.GetString("KeyboardShortcuts_Or", resourceCulture);
            }
        }
        
        public static string KeyboardShortcuts_Results {
            get {
                return ResourceManager.GetString("KeyboardShortcuts_Results", resourceCulture);
            }
        }
        
        public static string KeyboardShortcuts_SearchAnalyze {
            get {
                return ResourceManager.GetString("KeyboardShortcuts_SearchAnalyze", resourceCulture);
            }
        }
        
        public static string KeyboardShortcuts_Title {
            get {
                return ResourceManager.GetString("KeyboardShortcuts_Title", resourceCulture);
            }
        }

        public static string LargestFiles_CompilingStats_Text {
            get {
                return ResourceManager.GetString("LargestFiles_CompilingStats_Text", resourceCulture);
            }
        }

        public static string LargestFiles_CompilingStats_Title {
            get {
                return ResourceManager.GetString("LargestFiles_CompilingStats_Title", resourceCulture);
            }
        }

        public static string LargestFiles_NotYetAvailable_Text {
            get {
                return ResourceManager.GetString("LargestFiles_NotYetAvailable_Text", resourceCulture);
            }
        }

        public static string LargestFiles_NotYetAvailable_Title {
            get {
                return ResourceManager.GetString("LargestFiles_NotYetAvailable_Title", resourceCulture);
            }
        }

        public static string LargestFiles_PageHint {
            get {
                return ResourceManager.GetString("LargestFiles_PageHint", resourceCulture);
            }
        }

        public static string LargestFolders_CompilingStats_Text {
            get {
                return ResourceManager.GetString("LargestFolders_CompilingStats_Text", resourceCulture);
            }
        }

        public static string LargestFolders_CompilingStats_Title {
            get {
                return ResourceManager.GetString("LargestFolders_CompilingStats_Title", resourceCulture);
            }
        }

        public static string LargestFolders_NotYetAvailable_Text {
            get {
                return ResourceManager.GetString("LargestFolders_NotYetAvailable_Text", resourceCulture);
            }
        }

        public static string LargestFolders_NotYetAvailable_Title {
            get {
                return ResourceManager.GetString("LargestFolders_NotYetAvailable_Title", resourceCulture);
            }
        }

        public static string LargestFolders_PageHint {
            get {
                return ResourceManager.GetString("LargestFolders_PageHint", resourceCulture);
            }
        }

        public static string Lens_Age {
            get {
                return ResourceManager.GetString("Lens_Age", resourceCulture);
            }
        }
        
        public static string Lens_Changed_Any {
            get {
                return ResourceManager.GetString("Lens_Changed_Any", resourceCulture);
            }
        }
        
        public static string Lens_Changed_Bucket {
            get {
                return ResourceManager.GetString("Lens_Changed_Bucket", resourceCulture);
            }
        }
        
        public static string Lens_Changed_Menu_Any {
            get {
                return ResourceManager.GetString("Lens_Changed_Menu_Any", resourceCulture);
            }
        }
        
        public static string Lens_Changed_Menu_TwoYears {
            get {
                return ResourceManager.GetString("Lens_Changed_Menu_TwoYears", resourceCulture);
            }
        }
        
        public static string Lens_Changed_TwoYears {
            get {
                return ResourceManager.GetString("Lens_Changed_TwoYears", resourceCulture);
            }
        }
        
        public static string Lens_Largest {
            get {
                return ResourceManager.GetString("Lens_Largest", resourceCulture);
            }
        }
        
        public static string Lens_Largest_Files {
            get {
                return ResourceManager.GetString("Lens_Largest_Files", resourceCulture);
            }
        }
        
        public static string Lens_Largest_Folders {
            get {
                return ResourceManager.GetString("Lens_Largest_Folders", resourceCulture);
            }
        }
        
        public static string Lens_Map {
            get {
                return ResourceManager.GetString("Lens_Map", resourceCulture);
            }
        }

        public static string Live_Folder_Done {
            get {
                return ResourceManager.GetString("Live_Folder_Done", resourceCulture);
            }
        }
        
        public static string Live_Folder_NotReadable {
            get {
                return ResourceManager.GetString("Live_Folder_NotReadable", resourceCulture);
            }
        }
        
        public static string Live_Folder_Reading {
            get {
                return ResourceManager.GetString("Live_Folder_Reading", resourceCulture);
            }
        }

        public static string Live_Folders_Header {
            get {
                return ResourceManager.GetString("Live_Folders_Header", resourceCulture);
            }
        }
        
        public static string Live_Folders_More {
            get {
                return ResourceManager.GetString("Live_Folders_More", resourceCulture);
            }
        }
        
        public static string Live_Folders_OwnFiles {
            get {
                return ResourceManager.GetString("Live_Folders_OwnFiles", resourceCulture);
            }
        }
        
        public static string Live_Folders_ShowAll {
            get {
                return ResourceManager.GetString("Live_Folders_ShowAll", resourceCulture);
            }
        }

        public static string Live_LargestFiles_Header {
            get {
                return ResourceManager.GetString("Live_LargestFiles_Header", resourceCulture);
            }
        }
        
        public static string Live_LargestFiles_HeaderDone {
            get {
                return ResourceManager.GetString("Live_LargestFiles_HeaderDone", resourceCulture);
            }
        }
        
        public static string Live_LargestFiles_None {
            get {
                return ResourceManager.GetString("Live_LargestFiles_None", resourceCulture);
            }
        }
        
        public static string Live_LargestFiles_ShowAll {
            get {
                return ResourceManager.GetString("Live_LargestFiles_ShowAll", resourceCulture);
            }
        }

        public static string LoadedDrives {
            get {
                return ResourceManager.GetString("LoadedDrives", resourceCulture);
            }
        }

        public static string LocalDrive {
            get {
                return ResourceManager.GetString("LocalDrive", resourceCulture);
            }
        }
        
        public static string LocalDrives {
            get {
                return ResourceManager.GetString("LocalDrives", resourceCulture);
            }
        }

        public static string Log_AppExits {
            get {
                return ResourceManager.GetString("Log_AppExits", resourceCulture);
            }
        }
        
        public static string Log_AppStart {
            get {
                return ResourceManager.GetString("Log_AppStart", resourceCulture);
            }
        }

        public static string Main_UnhandledException {
            get {
                return ResourceManager.GetString("Main_UnhandledException", resourceCulture);
            }
        }
        
        public static string Main_UnhandledException_Closing {
            get {
                return ResourceManager.GetString("Main_UnhandledException_Closing", resourceCulture);
            }
        }
        
        public static string Main_UnhandledException_Continue {
            get {
                return ResourceManager.GetString("Main_UnhandledException_Continue", resourceCulture);
            }
        }

        public static string MainControl_Age_Description {
            get {
                return ResourceManager.GetString("MainControl_Age_Description", resourceCulture);
            }
        }
        
        public static string MainControl_AnalysisComparison_Description {
            get {
                return ResourceManager.GetString("MainControl_AnalysisComparison_Description", resourceCulture);
            }
        }
    }
}
