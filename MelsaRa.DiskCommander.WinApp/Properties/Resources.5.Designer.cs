namespace MelsaRa.DiskCommander.WinApp.Properties {
    public partial class Resources {
        
        public static string MainControl_CompactLargestFiles_Description {
            get {
                return ResourceManager.GetString("MainControl_CompactLargestFiles_Description", resourceCulture);
            }
        }
        
        public static string MainControl_CompactLargestFolders_Description {
            get {
                return ResourceManager.GetString("MainControl_CompactLargestFolders_Description", resourceCulture);
            }
        }
        
        public static string MainControl_DiskInformation_Description {
            get {
                return ResourceManager.GetString("MainControl_DiskInformation_Description", resourceCulture);
            }
        }
        
        public static string MainControl_DiskStatistics_Description {
            get {
                return ResourceManager.GetString("MainControl_DiskStatistics_Description", resourceCulture);
            }
        }
        
        public static string MainControl_Duplicates_Description {
            get {
                return ResourceManager.GetString("MainControl_Duplicates_Description", resourceCulture);
            }
        }
        
        public static string MainControl_DuplicatesList_Description {
            get {
                return ResourceManager.GetString("MainControl_DuplicatesList_Description", resourceCulture);
            }
        }
        
        public static string MainControl_FileCategoryStats_Description {
            get {
                return ResourceManager.GetString("MainControl_FileCategoryStats_Description", resourceCulture);
            }
        }
        
        public static string MainControl_FileChangeLog_Description {
            get {
                return ResourceManager.GetString("MainControl_FileChangeLog_Description", resourceCulture);
            }
        }
        
        public static string MainControl_FileList_Description {
            get {
                return ResourceManager.GetString("MainControl_FileList_Description", resourceCulture);
            }
        }
        
        public static string MainControl_FileTypes_Description {
            get {
                return ResourceManager.GetString("MainControl_FileTypes_Description", resourceCulture);
            }
        }
        
        public static string MainControl_FilteredList_Description {
            get {
                return ResourceManager.GetString("MainControl_FilteredList_Description", resourceCulture);
            }
        }
        
        public static string MainControl_LargestFiles_Description {
            get {
                return ResourceManager.GetString("MainControl_LargestFiles_Description", resourceCulture);
            }
        }
        
        public static string MainControl_LargestFolders_Description {
            get {
                return ResourceManager.GetString("MainControl_LargestFolders_Description", resourceCulture);
            }
        }
        
        public static string MainControl_MarkedList_Description {
            get {
                return ResourceManager.GetString("MainControl_MarkedList_Description", resourceCulture);
            }
        }
        
        public static string MainControl_OpenFiles_Description {
            get {
                return ResourceManager.GetString("MainControl_OpenFiles_Description", resourceCulture);
            }
        }
        
        public static string MainControl_TreeMap_Description {
            get {
                return ResourceManager.GetString("MainControl_TreeMap_Description", resourceCulture);
            }
        }
        
        public static string MainControl_UsedSpaceStats_Description {
            get {
                return ResourceManager.GetString("MainControl_UsedSpaceStats_Description", resourceCulture);
            }
        }
        
        public static string MainControl_VolumeList_Description {
            get {
                return ResourceManager.GetString("MainControl_VolumeList_Description", resourceCulture);
            }
        }
        
        public static string MainMenu_Back {
            get {
                return ResourceManager.GetString("MainMenu_Back", resourceCulture);
            }
        }
        
        public static string MainMenu_CopyMarkedTo {
            get {
                return ResourceManager.GetString("MainMenu_CopyMarkedTo", resourceCulture);
            }
        }
        
        public static string MainMenu_CopyMarkedToOtherPane {
            get {
                return ResourceManager.GetString("MainMenu_CopyMarkedToOtherPane", resourceCulture);
            }
        }
        
        public static string MainMenu_CopyToOtherPane {
            get {
                return ResourceManager.GetString("MainMenu_CopyToOtherPane", resourceCulture);
            }
        }
        
        public static string MainMenu_DeleteMarked {
            get {
                return ResourceManager.GetString("MainMenu_DeleteMarked", resourceCulture);
            }
        }
        
        public static string MainMenu_Edit {
            get {
                return ResourceManager.GetString("MainMenu_Edit", resourceCulture);
            }
        }
        
        public static string MainMenu_EditAddress {
            get {
                return ResourceManager.GetString("MainMenu_EditAddress", resourceCulture);
            }
        }
        
        public static string MainMenu_File {
            get {
                return ResourceManager.GetString("MainMenu_File", resourceCulture);
            }
        }
        
        public static string MainMenu_FindDuplicates {
            get {
                return ResourceManager.GetString("MainMenu_FindDuplicates", resourceCulture);
            }
        }
        
        public static string MainMenu_FontSize {
            get {
                return ResourceManager.GetString("MainMenu_FontSize", resourceCulture);
            }
        }
        
        public static string MainMenu_Forward {
            get {
                return ResourceManager.GetString("MainMenu_Forward", resourceCulture);
            }
        }
        
        public static string MainMenu_Help {
            get {
                return ResourceManager.GetString("MainMenu_Help", resourceCulture);
            }
        }
        
        public static string MainMenu_Home {
            get {
                return ResourceManager.GetString("MainMenu_Home", resourceCulture);
            }
        }
        
        public static string MainMenu_Key_Alt {
            get {
                return ResourceManager.GetString("MainMenu_Key_Alt", resourceCulture);
            }
        }
        
        public static string MainMenu_Key_Ctrl {
            get {
                return ResourceManager.GetString("MainMenu_Key_Ctrl", resourceCulture);
            }
        }
        
        public static string MainMenu_Key_Del {
            get {
                return ResourceManager.GetString("MainMenu_Key_Del", resourceCulture);
            }
        }
        
        public static string MainMenu_Key_Home {
            get {
                return ResourceManager.GetString("MainMenu_Key_Home", resourceCulture);
            }
        }
        
        public static string MainMenu_Key_Left {
            get {
                return ResourceManager.GetString("MainMenu_Key_Left", resourceCulture);
            }
        }
        
        public static string MainMenu_Key_Right {
            get {
                return ResourceManager.GetString("MainMenu_Key_Right", resourceCulture);
            }
        }
        
        public static string MainMenu_Key_Shift {
            get {
                return ResourceManager.GetString("MainMenu_Key_Shift", resourceCulture);
            }
        }
        
        public static string MainMenu_Key_Space {
            get {
                return ResourceManager.GetString("MainMenu_Key_Space", resourceCulture);
            }
        }
        
        public static string MainMenu_Key_Up {
            get {
                return ResourceManager.GetString("MainMenu_Key_Up", resourceCulture);
            }
        }
        
        public static string MainMenu_KeyboardShortcuts {
            get {
                return ResourceManager.GetString("MainMenu_KeyboardShortcuts", resourceCulture);
            }
        }
        
        public static string MainMenu_Layout {
            get {
                return ResourceManager.GetString("MainMenu_Layout", resourceCulture);
            }
        }
        
        public static string MainMenu_Marked {
            get {
                return ResourceManager.GetString("MainMenu_Marked", resourceCulture);
            }
        }
        
        public static string MainMenu_MoveMarkedTo {
            get {
                return ResourceManager.GetString("MainMenu_MoveMarkedTo", resourceCulture);
            }
        }
        
        public static string MainMenu_MoveMarkedToOtherPane {
            get {
                return ResourceManager.GetString("MainMenu_MoveMarkedToOtherPane", resourceCulture);
            }
        }
        
        public static string MainMenu_MoveToOtherPane {
            get {
                return ResourceManager.GetString("MainMenu_MoveToOtherPane", resourceCulture);
            }
        }
        
        public static string MainMenu_Name {
            get {
                return ResourceManager.GetString("MainMenu_Name", resourceCulture);
            }
        }
        
        public static string MainMenu_OOTools {
            get {
                return ResourceManager.GetString("MainMenu_OOTools", resourceCulture);
            }
        }
        
        public static string MainMenu_Refresh {
            get {
                return ResourceManager.GetString("MainMenu_Refresh", resourceCulture);
            }
        }
        
        public static string MainMenu_Result {
            get {
                return ResourceManager.GetString("MainMenu_Result", resourceCulture);
            }
        }
        
        public static string MainMenu_Search {
            get {
                return ResourceManager.GetString("MainMenu_Search", resourceCulture);
            }
        }
        
        public static string MainMenu_ShowMarked {
            get {
                return ResourceManager.GetString("MainMenu_ShowMarked", resourceCulture);
            }
        }
        
        public static string MainMenu_ShowRuns {
            get {
                return ResourceManager.GetString("MainMenu_ShowRuns", resourceCulture);
            }
        }
        
        public static string MainMenu_Space {
            get {
                return ResourceManager.GetString("MainMenu_Space", resourceCulture);
            }
        }
        
        public static string MainMenu_SplitView {
            get {
                return ResourceManager.GetString("MainMenu_SplitView", resourceCulture);
            }
        }
        
        public static string MainMenu_SwapPanes {
            get {
                return ResourceManager.GetString("MainMenu_SwapPanes", resourceCulture);
            }
        }
        
        public static string MainMenu_SwitchPane {
            get {
                return ResourceManager.GetString("MainMenu_SwitchPane", resourceCulture);
            }
        }
        
        public static string MainMenu_SystemCleaner {
            get {
                return ResourceManager.GetString("MainMenu_SystemCleaner", resourceCulture);
            }
        }
        
        public static string MainMenu_Tools {
            get {
                return ResourceManager.GetString("MainMenu_Tools", resourceCulture);
            }
        }
        
        public static string MainMenu_Up {
            get {
                return ResourceManager.GetString("MainMenu_Up", resourceCulture);
            }
        }
        
        public static string MainMenu_View {
            get {
                return ResourceManager.GetString("MainMenu_View", resourceCulture);
            }
        }
        
        public static string MainWindow_CloseApp_Message_Short {
            get {
                return ResourceManager.GetString("MainWindow_CloseApp_Message_Short", resourceCulture);
            }
        }
        
        public static string MainWindow_Initializing_Title {
            get {
                return ResourceManager.GetString("MainWindow_Initializing_Title", resourceCulture);
            }
        }
        
        public static string MainWindow_InvalidLicenseNoInternet_Text {
            get {
                return ResourceManager.GetString("MainWindow_InvalidLicenseNoInternet_Text", resourceCulture);
            }
        }
        
        public static string MainWindow_InvalidLicenseNoInternet_Title {
            get {
                return ResourceManager.GetString("MainWindow_InvalidLicenseNoInternet_Title", resourceCulture);
            }
        }
        
        public static string MainWindow_LoadDiskImageFile_Filter {
            get {
                return ResourceManager.GetString("MainWindow_LoadDiskImageFile_Filter", resourceCulture);
            }
        }
        
        public static string MainWindow_LoadDiskImageFile_Title {
            get {
                return ResourceManager.GetString("MainWindow_LoadDiskImageFile_Title", resourceCulture);
            }
        }
        
        public static string MainWindow_LoadOneVirtualDrive_Filter {
            get {
                return ResourceManager.GetString("MainWindow_LoadOneVirtualDrive_Filter", resourceCulture);
            }
        }
        
        public static string MainWindow_LoadOneVirtualDrive_Title {
            get {
                return ResourceManager.GetString("MainWindow_LoadOneVirtualDrive_Title", resourceCulture);
            }
        }
        
        public static string MainWindow_SaveOneVirtualDrive_Title {
            get {
                return ResourceManager.GetString("MainWindow_SaveOneVirtualDrive_Title", resourceCulture);
            }
        }
        
        public static string MainWindow_StatusBar_UpdateAvailable {
            get {
                return ResourceManager.GetString("MainWindow_StatusBar_UpdateAvailable", resourceCulture);
            }
        }
        
        public static string MainWindow_StatusBar_UpdateAvailable_Click {
            get {
                return ResourceManager.GetString("MainWindow_StatusBar_UpdateAvailable_Click", resourceCulture);
            }
        }
        
        public static string Map_ByCategory {
            get {
                return ResourceManager.GetString("Map_ByCategory", resourceCulture);
            }
        }
        
        public static string Map_ByLastChange {
            get {
                return ResourceManager.GetString("Map_ByLastChange", resourceCulture);
            }
        }
        
        public static string Map_ByStorageClass {
            get {
                return ResourceManager.GetString("Map_ByStorageClass", resourceCulture);
            }
        }
        
        public static string Map_Done {
            get {
                return ResourceManager.GetString("Map_Done", resourceCulture);
            }
        }
        
        public static string Map_Header {
            get {
                return ResourceManager.GetString("Map_Header", resourceCulture);
            }
        }
        
        public static string Map_LargestFiles_Count {
            get {
                return ResourceManager.GetString("Map_LargestFiles_Count", resourceCulture);
            }
        }
        
        public static string Map_LargestFiles_Text {
            get {
                return ResourceManager.GetString("Map_LargestFiles_Text", resourceCulture);
            }
        }
        
        public static string Map_NotSearched {
            get {
                return ResourceManager.GetString("Map_NotSearched", resourceCulture);
            }
        }
        
        public static string Map_OldFiles_Text {
            get {
                return ResourceManager.GetString("Map_OldFiles_Text", resourceCulture);
            }
        }
        
        public static string Map_OldFiles_Title {
            get {
                return ResourceManager.GetString("Map_OldFiles_Title", resourceCulture);
            }
        }
        
        public static string Map_Row_LargestFiles {
            get {
                return ResourceManager.GetString("Map_Row_LargestFiles", resourceCulture);
            }
        }
        
        public static string Map_Row_SystemCleaner {
            get {
                return ResourceManager.GetString("Map_Row_SystemCleaner", resourceCulture);
            }
        }
        
        public static string Map_Row_Unchanged {
            get {
                return ResourceManager.GetString("Map_Row_Unchanged", resourceCulture);
            }
        }
        
        public static string Map_Scale {
            get {
                return ResourceManager.GetString("Map_Scale", resourceCulture);
            }
        }
        
        public static string Map_Search {
            get {
                return ResourceManager.GetString("Map_Search", resourceCulture);
            }
        }
        
        public static string Map_Show {
            get {
                return ResourceManager.GetString("Map_Show", resourceCulture);
            }
        }
        
        public static string Map_StorageClass_Archived {
            get {
                return ResourceManager.GetString("Map_StorageClass_Archived", resourceCulture);
            }
        }
        
        public static string Map_StorageClass_Files {
            get {
                return ResourceManager.GetString("Map_StorageClass_Files", resourceCulture);
            }
        }
        
        public static string Map_SystemCleaner_Button {
            get {
                return ResourceManager.GetString("Map_SystemCleaner_Button", resourceCulture);
            }
        }
        
        public static string Map_SystemCleaner_Tag {
            get {
                return ResourceManager.GetString("Map_SystemCleaner_Tag", resourceCulture);
            }
        }
        
        public static string Map_SystemCleaner_Text {
            get {
                return ResourceManager.GetString("Map_SystemCleaner_Text", resourceCulture);
            }
        }
        
        public static string Map_Unchanged_ToolTip {
            get {
                return ResourceManager.GetString("Map_Unchanged_ToolTip", resourceCulture);
            }
        }
        
        public static string MarkedFiles_AsFiles_Many {
            get {
                return ResourceManager.GetString("MarkedFiles_AsFiles_Many", resourceCulture);
            }
        }
        
        public static string MarkedFiles_AsFiles_NotAnalyzed {
            get {
                return ResourceManager.GetString("MarkedFiles_AsFiles_NotAnalyzed", resourceCulture);
            }
        }
        
        public static string MarkedFiles_NotYetAvailable_Text {
            get {
                return ResourceManager.GetString("MarkedFiles_NotYetAvailable_Text", resourceCulture);
            }
        }
        
        public static string MarkedFiles_NotYetAvailable_Title {
            get {
                return ResourceManager.GetString("MarkedFiles_NotYetAvailable_Title", resourceCulture);
            }
        }
        
        public static string Menu_Actions {
            get {
                return ResourceManager.GetString("Menu_Actions", resourceCulture);
            }
        }
        
        public static string Menu_Actions_AnalyzeAllDrives {
            get {
                return ResourceManager.GetString("Menu_Actions_AnalyzeAllDrives", resourceCulture);
            }
        }
        
        public static string Menu_Actions_AnalyzeObject {
            get {
                return ResourceManager.GetString("Menu_Actions_AnalyzeObject", resourceCulture);
            }
        }
        
        public static string Menu_Actions_CancelAnalysis {
            get {
                return ResourceManager.GetString("Menu_Actions_CancelAnalysis", resourceCulture);
            }
        }
        
        public static string Menu_Actions_Duplicates {
            get {
                return ResourceManager.GetString("Menu_Actions_Duplicates", resourceCulture);
            }
        }
        
        public static string Menu_Actions_ResetAnalysises {
            get {
                return ResourceManager.GetString("Menu_Actions_ResetAnalysises", resourceCulture);
            }
        }
        
        public static string Menu_Analyze {
            get {
                return ResourceManager.GetString("Menu_Analyze", resourceCulture);
            }
        }
        
        public static string Menu_BatchProcessing_Delete {
            get {
                return ResourceManager.GetString("Menu_BatchProcessing_Delete", resourceCulture);
            }
        }
        
        public static string Menu_BatchProcessing_MarkAllDuplicateFiles {
            get {
                return ResourceManager.GetString("Menu_BatchProcessing_MarkAllDuplicateFiles", resourceCulture);
            }
        }
        
        public static string Menu_BatchProcessing_MarkAllOriginalFiles {
            get {
                return ResourceManager.GetString("Menu_BatchProcessing_MarkAllOriginalFiles", resourceCulture);
            }
        }
        
        public static string Menu_Collapse {
            get {
                return ResourceManager.GetString("Menu_Collapse", resourceCulture);
            }
        }
        
        public static string Menu_Copy {
            get {
                return ResourceManager.GetString("Menu_Copy", resourceCulture);
            }
        }
        
        public static string Menu_CustomizeColumns {
            get {
                return ResourceManager.GetString("Menu_CustomizeColumns", resourceCulture);
            }
        }
        
        public static string Menu_Cut {
            get {
                return ResourceManager.GetString("Menu_Cut", resourceCulture);
            }
        }
        
        public static string Menu_Duplicates {
            get {
                return ResourceManager.GetString("Menu_Duplicates", resourceCulture);
            }
        }
        
        public static string Menu_Edit {
            get {
                return ResourceManager.GetString("Menu_Edit", resourceCulture);
            }
        }
        
        public static string Menu_Edit_Copy {
            get {
                return ResourceManager.GetString("Menu_Edit_Copy", resourceCulture);
            }
        }
        
        public static string Menu_Edit_Copy_InputGestureText {
            get {
                return ResourceManager.GetString("Menu_Edit_Copy_InputGestureText", resourceCulture);
            }
        }
        
        public static string Menu_Edit_Cut {
            get {
                return ResourceManager.GetString("Menu_Edit_Cut", resourceCulture);
            }
        }
        
        public static string Menu_Edit_Cut_InputGestureText {
            get {
                return ResourceManager.GetString("Menu_Edit_Cut_InputGestureText", resourceCulture);
            }
        }
        
        public static string Menu_Edit_Delete {
            get {
                return ResourceManager.GetString("Menu_Edit_Delete", resourceCulture);
            }
        }
        
        public static string Menu_Edit_Delete_InputGestureText {
            get {
                return ResourceManager.GetString("Menu_Edit_Delete_InputGestureText", resourceCulture);
            }
        }
        
        public static string Menu_Edit_DeletePermanently {
            get {
                return ResourceManager.GetString("Menu_Edit_DeletePermanently", resourceCulture);
            }
        }
        
        public static string Menu_Edit_NewFolder {
            get {
                return ResourceManager.GetString("Menu_Edit_NewFolder", resourceCulture);
            }
        }
        
        public static string Menu_Edit_Paste {
            get {
                return ResourceManager.GetString("Menu_Edit_Paste", resourceCulture);
            }
        }
        
        public static string Menu_Edit_Paste_InputGestureText {
            get {
                return ResourceManager.GetString("Menu_Edit_Paste_InputGestureText", resourceCulture);
            }
        }
        
        public static string Menu_Edit_Properties {
            get {
                return ResourceManager.GetString("Menu_Edit_Properties", resourceCulture);
            }
        }
        
        public static string Menu_Edit_Rename {
            get {
                return ResourceManager.GetString("Menu_Edit_Rename", resourceCulture);
            }
        }
        
        public static string Menu_Edit_Rename_InputGestureText {
            get {
                return ResourceManager.GetString("Menu_Edit_Rename_InputGestureText", resourceCulture);
            }
        }
        
        public static string Menu_Expand {
            get {
                return ResourceManager.GetString("Menu_Expand", resourceCulture);
            }
        }
        
        public static string Menu_Explore {
            get {
                return ResourceManager.GetString("Menu_Explore", resourceCulture);
            }
        }
        
        public static string Menu_Export_CopyPathsToClipboard {
            get {
                return ResourceManager.GetString("Menu_Export_CopyPathsToClipboard", resourceCulture);
            }
        }
        
        public static string Menu_Export_CopyPathsToEditor {
            get {
                return ResourceManager.GetString("Menu_Export_CopyPathsToEditor", resourceCulture);
            }
        }
        
        public static string Menu_Export_ExportPathsToFile {
            get {
                return ResourceManager.GetString("Menu_Export_ExportPathsToFile", resourceCulture);
            }
        }
        
        public static string Menu_ExportCsv {
            get {
                return ResourceManager.GetString("Menu_ExportCsv", resourceCulture);
            }
        }
        
        public static string Menu_File {
            get {
                return ResourceManager.GetString("Menu_File", resourceCulture);
            }
        }
        
        public static string Menu_File_Exit {
            get {
                return ResourceManager.GetString("Menu_File_Exit", resourceCulture);
            }
        }
        
        public static string Menu_File_RefreshDrives {
            get {
                return ResourceManager.GetString("Menu_File_RefreshDrives", resourceCulture);
            }
        }
        
        public static string Menu_File_RefreshDrives_InputGestureText {
            get {
                return ResourceManager.GetString("Menu_File_RefreshDrives_InputGestureText", resourceCulture);
            }
        }
        
        public static string Menu_File_Settings {
            get {
                return ResourceManager.GetString("Menu_File_Settings", resourceCulture);
            }
        }
        
        public static string Menu_FileChangeLog {
            get {
                return ResourceManager.GetString("Menu_FileChangeLog", resourceCulture);
            }
        }
        
        public static string Menu_Help {
            get {
                return ResourceManager.GetString("Menu_Help", resourceCulture);
            }
        }
        
        public static string Menu_Help_About {
            get {
                return ResourceManager.GetString("Menu_Help_About", resourceCulture);
            }
        }
        
        public static string Menu_Help_CheckForUpdatedVersion {
            get {
                return ResourceManager.GetString("Menu_Help_CheckForUpdatedVersion", resourceCulture);
            }
        }
        
        public static string Menu_Help_OnlineHelp {
            get {
                return ResourceManager.GetString("Menu_Help_OnlineHelp", resourceCulture);
            }
        }
        
        public static string Menu_Information_ShowDigitalSignature {
            get {
                return ResourceManager.GetString("Menu_Information_ShowDigitalSignature", resourceCulture);
            }
        }
        
        public static string Menu_Information_ShowOwner {
            get {
                return ResourceManager.GetString("Menu_Information_ShowOwner", resourceCulture);
            }
        }
        
        public static string Menu_Information_ShowSHA256 {
            get {
                return ResourceManager.GetString("Menu_Information_ShowSHA256", resourceCulture);
            }
        }
        
        public static string Menu_InformationView {
            get {
                return ResourceManager.GetString("Menu_InformationView", resourceCulture);
            }
        }
        
        public static string Menu_InformationView_FileChangeLog {
            get {
                return ResourceManager.GetString("Menu_InformationView_FileChangeLog", resourceCulture);
            }
        }
        
        public static string Menu_InvertSelection {
            get {
                return ResourceManager.GetString("Menu_InvertSelection", resourceCulture);
            }
        }
        
        public static string Menu_Mark {
            get {
                return ResourceManager.GetString("Menu_Mark", resourceCulture);
            }
        }
        
        public static string Menu_OODiskImage {
            get {
                return ResourceManager.GetString("Menu_OODiskImage", resourceCulture);
            }
        }
        
        public static string Menu_OODiskImage_ToolTip {
            get {
                return ResourceManager.GetString("Menu_OODiskImage_ToolTip", resourceCulture);
            }
        }
        
        public static string Menu_Open {
            get {
                return ResourceManager.GetString("Menu_Open", resourceCulture);
            }
        }
        
        public static string Menu_OpenBackup {
            get {
                return ResourceManager.GetString("Menu_OpenBackup", resourceCulture);
            }
        }
        
        public static string Menu_OpenSnapshot {
            get {
                return ResourceManager.GetString("Menu_OpenSnapshot", resourceCulture);
            }
        }
        
        public static string Menu_OpenWithWindows {
            get {
                return ResourceManager.GetString("Menu_OpenWithWindows", resourceCulture);
            }
        }
        
        public static string Menu_Paste {
            get {
                return ResourceManager.GetString("Menu_Paste", resourceCulture);
            }
        }
        
        public static string Menu_PinToHome {
            get {
                return ResourceManager.GetString("Menu_PinToHome", resourceCulture);
            }
        }
        
        public static string Menu_RemoveFromRecent {
            get {
                return ResourceManager.GetString("Menu_RemoveFromRecent", resourceCulture);
            }
        }
        
        public static string Menu_SelectAll {
            get {
                return ResourceManager.GetString("Menu_SelectAll", resourceCulture);
            }
        }
        
        public static string Menu_Snapshot_Load {
            get {
                return ResourceManager.GetString("Menu_Snapshot_Load", resourceCulture);
            }
        }
        
        public static string Menu_Snapshot_Save {
            get {
                return ResourceManager.GetString("Menu_Snapshot_Save", resourceCulture);
            }
        }
        
        public static string Menu_Snapshot_Unload {
            get {
                return ResourceManager.GetString("Menu_Snapshot_Unload", resourceCulture);
            }
        }
        
        public static string Menu_SnapshotComparison {
            get {
                return ResourceManager.GetString("Menu_SnapshotComparison", resourceCulture);
            }
        }
        
        public static string Menu_Sort {
            get {
                return ResourceManager.GetString("Menu_Sort", resourceCulture);
            }
        }
        
        public static string Menu_Sort_Ascending {
            get {
                return ResourceManager.GetString("Menu_Sort_Ascending", resourceCulture);
            }
        }
        
        public static string Menu_Sort_Descending {
            get {
                return ResourceManager.GetString("Menu_Sort_Descending", resourceCulture);
            }
        }
        
        public static string Menu_StorageUsage {
            get {
                return ResourceManager.GetString("Menu_StorageUsage", resourceCulture);
            }
        }
        
        public static string Menu_StorageUsage_Computer {
            get {
                return ResourceManager.GetString("Menu_StorageUsage_Computer", resourceCulture);
            }
        }
        
        public static string Menu_StorageUsage_DiskStatistics {
            get {
                return ResourceManager.GetString("Menu_StorageUsage_DiskStatistics", resourceCulture);
            }
        }
        
        public static string Menu_StorageUsage_Duplicates {
            get {
                return ResourceManager.GetString("Menu_StorageUsage_Duplicates", resourceCulture);
            }
        }
        
        public static string Menu_StorageUsage_FileCategoryStats {
            get {
                return ResourceManager.GetString("Menu_StorageUsage_FileCategoryStats", resourceCulture);
            }
        }
        
        public static string Menu_StorageUsage_FileList {
            get {
                return ResourceManager.GetString("Menu_StorageUsage_FileList", resourceCulture);
            }
        }
        
        public static string Menu_StorageUsage_FileListStats {
            get {
                return ResourceManager.GetString("Menu_StorageUsage_FileListStats", resourceCulture);
            }
        }
        
        public static string Menu_StorageUsage_FileTypeStats {
            get {
                return ResourceManager.GetString("Menu_StorageUsage_FileTypeStats", resourceCulture);
            }
        }
        
        public static string Menu_StorageUsage_FolderListStats {
            get {
                return ResourceManager.GetString("Menu_StorageUsage_FolderListStats", resourceCulture);
            }
        }
        
        public static string Menu_StorageUsage_LocalDrives {
            get {
                return ResourceManager.GetString("Menu_StorageUsage_LocalDrives", resourceCulture);
            }
        }
        
        public static string Menu_StorageUsage_MarkedFiles {
            get {
                return ResourceManager.GetString("Menu_StorageUsage_MarkedFiles", resourceCulture);
            }
        }
        
        public static string Menu_StorageUsage_NetworkDrives {
            get {
                return ResourceManager.GetString("Menu_StorageUsage_NetworkDrives", resourceCulture);
            }
        }
        
        public static string Menu_StorageUsage_TreeMap {
            get {
                return ResourceManager.GetString("Menu_StorageUsage_TreeMap", resourceCulture);
            }
        }
        
        public static string Menu_StorageUsage_UsedSpaceStats {
            get {
                return ResourceManager.GetString("Menu_StorageUsage_UsedSpaceStats", resourceCulture);
            }
        }
        
        public static string Menu_Tools {
            get {
                return ResourceManager.GetString("Menu_Tools", resourceCulture);
            }
        }
        
        public static string Menu_Unmark {
            get {
                return ResourceManager.GetString("Menu_Unmark", resourceCulture);
            }
        }
        
        public static string Menu_UnpinFromHome {
            get {
                return ResourceManager.GetString("Menu_UnpinFromHome", resourceCulture);
            }
        }
        
        public static string Menu_View {
            get {
                return ResourceManager.GetString("Menu_View", resourceCulture);
            }
        }
        
        public static string Menu_View_CompareAnalyses {
            get {
                return ResourceManager.GetString("Menu_View_CompareAnalyses", resourceCulture);
            }
        }
        
        public static string Menu_View_Details {
            get {
                return ResourceManager.GetString("Menu_View_Details", resourceCulture);
            }
        }
        
        public static string Menu_View_EmbeddedFullPreview {
            get {
                return ResourceManager.GetString("Menu_View_EmbeddedFullPreview", resourceCulture);
            }
        }
        
        public static string Menu_View_FilteredFiles {
            get {
                return ResourceManager.GetString("Menu_View_FilteredFiles", resourceCulture);
            }
        }
        
        public static string Menu_View_FontSize_Large {
            get {
                return ResourceManager.GetString("Menu_View_FontSize_Large", resourceCulture);
            }
        }
        
        public static string Menu_View_FontSize_Regular {
            get {
                return ResourceManager.GetString("Menu_View_FontSize_Regular", resourceCulture);
            }
        }
        
        public static string Menu_View_FontSize_Small {
            get {
                return ResourceManager.GetString("Menu_View_FontSize_Small", resourceCulture);
            }
        }
        
        public static string Menu_View_FullPreview {
            get {
                return ResourceManager.GetString("Menu_View_FullPreview", resourceCulture);
            }
        }
        
        public static string Menu_View_Icons {
            get {
                return ResourceManager.GetString("Menu_View_Icons", resourceCulture);
            }
        }
        
        public static string Menu_View_LargePreview {
            get {
                return ResourceManager.GetString("Menu_View_LargePreview", resourceCulture);
            }
        }
        
        public static string Menu_View_LargeTiles {
            get {
                return ResourceManager.GetString("Menu_View_LargeTiles", resourceCulture);
            }
        }
        
        public static string Menu_View_MediumTiles {
            get {
                return ResourceManager.GetString("Menu_View_MediumTiles", resourceCulture);
            }
        }
        
        public static string Menu_View_NavigationPane {
            get {
                return ResourceManager.GetString("Menu_View_NavigationPane", resourceCulture);
            }
        }
        
        public static string Menu_View_SmallTiles {
            get {
                return ResourceManager.GetString("Menu_View_SmallTiles", resourceCulture);
            }
        }
        
        public static string Menu_View_Toolbar {
            get {
                return ResourceManager.GetString("Menu_View_Toolbar", resourceCulture);
            }
        }
        
        public static string ModifiedHeader {
            get {
                return ResourceManager.GetString("ModifiedHeader", resourceCulture);
            }
        }
        
        public static string Msg_InvalidPath_Text {
            get {
                return ResourceManager.GetString("Msg_InvalidPath_Text", resourceCulture);
            }
        }
        
        public static string Msg_InvalidPath_Title {
            get {
                return ResourceManager.GetString("Msg_InvalidPath_Title", resourceCulture);
            }
        }
        
        public static string Msg_UnpinFromHome_Text {
            get {
                return ResourceManager.GetString("Msg_UnpinFromHome_Text", resourceCulture);
            }
        }
        
        public static string NameHeader {
            get {
                return ResourceManager.GetString("NameHeader", resourceCulture);
            }
        }
        
        public static string Nav_Analyze {
            get {
                return ResourceManager.GetString("Nav_Analyze", resourceCulture);
            }
        }
        
        public static string Nav_Explorer {
            get {
                return ResourceManager.GetString("Nav_Explorer", resourceCulture);
            }
        }
    }
}
