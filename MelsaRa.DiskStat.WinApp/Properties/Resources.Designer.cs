namespace MelsaRa.DiskStat.WinApp.Properties {
    
    
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "18.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        internal Resources() {
        }
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if ((resourceMan == null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("MelsaRa.DiskStat.WinApp.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Overrides the current thread's CurrentUICulture property for all
        ///   resource lookups using this strongly typed resource class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }

        public static string About_Copyright_3rdParty_OxyPlot {
            get {
                return ResourceManager.GetString("About_Copyright_3rdParty_OxyPlot", resourceCulture);
            }
        }

        public static string AccessRightsHeader {
            get {
                return ResourceManager.GetString("AccessRightsHeader", resourceCulture);
            }
        }

        public static string AccessRights_Error {
            get {
                return ResourceManager.GetString("AccessRights_Error", resourceCulture);
            }
        }

        public static string AccessRights_None {
            get {
                return ResourceManager.GetString("AccessRights_None", resourceCulture);
            }
        }

        public static string AccessRights_NotAvailable {
            get {
                return ResourceManager.GetString("AccessRights_NotAvailable", resourceCulture);
            }
        }

        public static string AccessRights_Unknown {
            get {
                return ResourceManager.GetString("AccessRights_Unknown", resourceCulture);
            }
        }

        public static string App_Title_UnregisteredTrial {
            get {
                return ResourceManager.GetString("App_Title_UnregisteredTrial", resourceCulture);
            }
        }

        public static string ApplicationName {
            get {
                return ResourceManager.GetString("ApplicationName", resourceCulture);
            }
        }

        public static string BatchProcessing_MixedSelection_Move_Warning {
            get {
                return ResourceManager.GetString("BatchProcessing_MixedSelection_Move_Warning", resourceCulture);
            }
        }

        public static string BatchProcessing_MixedSelection_Warning_Title {
            get {
                return ResourceManager.GetString("BatchProcessing_MixedSelection_Warning_Title", resourceCulture);
            }
        }

        public static string CancelAnalysisDialog_Message_MultipleScans {
            get {
                return ResourceManager.GetString("CancelAnalysisDialog_Message_MultipleScans", resourceCulture);
            }
        }

        public static string CancelAnalysisDialog_Message_SingleScan {
            get {
                return ResourceManager.GetString("CancelAnalysisDialog_Message_SingleScan", resourceCulture);
            }
        }

        public static string CategoryBarChartControl_YAxis {
            get {
                return ResourceManager.GetString("CategoryBarChartControl_YAxis", resourceCulture);
            }
        }

        public static string Category_AllFiles {
            get {
                return ResourceManager.GetString("Category_AllFiles", resourceCulture);
            }
        }

        public static string Category_Application {
            get {
                return ResourceManager.GetString("Category_Application", resourceCulture);
            }
        }

        public static string Category_CloudTemplate {
            get {
                return ResourceManager.GetString("Category_CloudTemplate", resourceCulture);
            }
        }

        public static string Category_Custom {
            get {
                return ResourceManager.GetString("Category_Custom", resourceCulture);
            }
        }

        public static string Category_Document {
            get {
                return ResourceManager.GetString("Category_Document", resourceCulture);
            }
        }

        public static string Category_File {
            get {
                return ResourceManager.GetString("Category_File", resourceCulture);
            }
        }

        public static string Category_Music {
            get {
                return ResourceManager.GetString("Category_Music", resourceCulture);
            }
        }

        public static string Category_None {
            get {
                return ResourceManager.GetString("Category_None", resourceCulture);
            }
        }

        public static string Category_Photo {
            get {
                return ResourceManager.GetString("Category_Photo", resourceCulture);
            }
        }

        public static string Category_PhotoRaw {
            get {
                return ResourceManager.GetString("Category_PhotoRaw", resourceCulture);
            }
        }

        public static string Category_Picture {
            get {
                return ResourceManager.GetString("Category_Picture", resourceCulture);
            }
        }

        public static string Category_StoreApp {
            get {
                return ResourceManager.GetString("Category_StoreApp", resourceCulture);
            }
        }

        public static string Category_System {
            get {
                return ResourceManager.GetString("Category_System", resourceCulture);
            }
        }

        public static string Category_Video {
            get {
                return ResourceManager.GetString("Category_Video", resourceCulture);
            }
        }

        public static string CleanupCategory_BrowserCache_Description {
            get {
                return ResourceManager.GetString("CleanupCategory_BrowserCache_Description", resourceCulture);
            }
        }

        public static string CleanupCategory_DeliveryOptimization_Description {
            get {
                return ResourceManager.GetString("CleanupCategory_DeliveryOptimization_Description", resourceCulture);
            }
        }

        public static string CleanupCategory_DownloadedProgramFiles_Description {
            get {
                return ResourceManager.GetString("CleanupCategory_DownloadedProgramFiles_Description", resourceCulture);
            }
        }

        public static string CleanupCategory_ErrorReports_Description {
            get {
                return ResourceManager.GetString("CleanupCategory_ErrorReports_Description", resourceCulture);
            }
        }

        public static string CleanupCategory_LogFiles_Description {
            get {
                return ResourceManager.GetString("CleanupCategory_LogFiles_Description", resourceCulture);
            }
        }

        public static string CleanupCategory_MemoryDumps_Description {
            get {
                return ResourceManager.GetString("CleanupCategory_MemoryDumps_Description", resourceCulture);
            }
        }

        public static string CleanupCategory_OldDownloads_Description {
            get {
                return ResourceManager.GetString("CleanupCategory_OldDownloads_Description", resourceCulture);
            }
        }

        public static string CleanupCategory_PackageCache_Description {
            get {
                return ResourceManager.GetString("CleanupCategory_PackageCache_Description", resourceCulture);
            }
        }

        public static string CleanupCategory_PrefetchFiles_Description {
            get {
                return ResourceManager.GetString("CleanupCategory_PrefetchFiles_Description", resourceCulture);
            }
        }

        public static string CleanupCategory_RecycleBin_Description {
            get {
                return ResourceManager.GetString("CleanupCategory_RecycleBin_Description", resourceCulture);
            }
        }

        public static string CleanupCategory_TemporaryFiles_Description {
            get {
                return ResourceManager.GetString("CleanupCategory_TemporaryFiles_Description", resourceCulture);
            }
        }

        public static string CleanupCategory_ThumbnailCache_Description {
            get {
                return ResourceManager.GetString("CleanupCategory_ThumbnailCache_Description", resourceCulture);
            }
        }

        public static string CleanupCategory_WindowsUpdateFiles_Description {
            get {
                return ResourceManager.GetString("CleanupCategory_WindowsUpdateFiles_Description", resourceCulture);
            }
        }

        public static string CleanupScan_Complete {
            get {
                return ResourceManager.GetString("CleanupScan_Complete", resourceCulture);
            }
        }

        public static string Command_CancelAnalysis {
            get {
                return ResourceManager.GetString("Command_CancelAnalysis", resourceCulture);
            }
        }

        public static string Command_Search {
            get {
                return ResourceManager.GetString("Command_Search", resourceCulture);
            }
        }

        public static string ComparisonDialog_Error_SameAnalysis {
            get {
                return ResourceManager.GetString("ComparisonDialog_Error_SameAnalysis", resourceCulture);
            }
        }

        public static string ComparisonDialog_Error_SelectBoth {
            get {
                return ResourceManager.GetString("ComparisonDialog_Error_SelectBoth", resourceCulture);
            }
        }

        public static string ComparisonDialog_Title {
            get {
                return ResourceManager.GetString("ComparisonDialog_Title", resourceCulture);
            }
        }

        public static string Comparison_Status_Added {
            get {
                return ResourceManager.GetString("Comparison_Status_Added", resourceCulture);
            }
        }

        public static string Comparison_Status_Deleted {
            get {
                return ResourceManager.GetString("Comparison_Status_Deleted", resourceCulture);
            }
        }

        public static string Comparison_Status_Modified {
            get {
                return ResourceManager.GetString("Comparison_Status_Modified", resourceCulture);
            }
        }

        public static string Comparison_Status_Unchanged {
            get {
                return ResourceManager.GetString("Comparison_Status_Unchanged", resourceCulture);
            }
        }

        public static string Computer {
            get {
                return ResourceManager.GetString("Computer", resourceCulture);
            }
        }

        public static string Content_Delete_Confirm_Message {
            get {
                return ResourceManager.GetString("Content_Delete_Confirm_Message", resourceCulture);
            }
        }

        public static string Content_NewFolderName {
            get {
                return ResourceManager.GetString("Content_NewFolderName", resourceCulture);
            }
        }

        public static string Database_DumpToFile_Failed {
            get {
                return ResourceManager.GetString("Database_DumpToFile_Failed", resourceCulture);
            }
        }

        public static string Database_DumpToFile_Finished {
            get {
                return ResourceManager.GetString("Database_DumpToFile_Finished", resourceCulture);
            }
        }

        public static string Database_DumpToFile_Finished_Cancelled {
            get {
                return ResourceManager.GetString("Database_DumpToFile_Finished_Cancelled", resourceCulture);
            }
        }

        public static string Database_DumpToFile_Template {
            get {
                return ResourceManager.GetString("Database_DumpToFile_Template", resourceCulture);
            }
        }

        public static string Database_DumpToFile_Title {
            get {
                return ResourceManager.GetString("Database_DumpToFile_Title", resourceCulture);
            }
        }

        public static string DigitalSignatureHeader {
            get {
                return ResourceManager.GetString("DigitalSignatureHeader", resourceCulture);
            }
        }

        public static string DigitalSignature_AccessDenied {
            get {
                return ResourceManager.GetString("DigitalSignature_AccessDenied", resourceCulture);
            }
        }

        public static string DigitalSignature_Checking {
            get {
                return ResourceManager.GetString("DigitalSignature_Checking", resourceCulture);
            }
        }

        public static string DigitalSignature_Error {
            get {
                return ResourceManager.GetString("DigitalSignature_Error", resourceCulture);
            }
        }

        public static string DigitalSignature_None {
            get {
                return ResourceManager.GetString("DigitalSignature_None", resourceCulture);
            }
        }

        public static string DigitalSignature_NotApplicable {
            get {
                return ResourceManager.GetString("DigitalSignature_NotApplicable", resourceCulture);
            }
        }

        public static string DigitalSignature_NotAvailable {
            get {
                return ResourceManager.GetString("DigitalSignature_NotAvailable", resourceCulture);
            }
        }

        public static string DiskCleaner_CleanupComplete_Message {
            get {
                return ResourceManager.GetString("DiskCleaner_CleanupComplete_Message", resourceCulture);
            }
        }

        public static string DiskCleaner_CleanupComplete_Title {
            get {
                return ResourceManager.GetString("DiskCleaner_CleanupComplete_Title", resourceCulture);
            }
        }

        public static string DiskCleaner_CleanupError_Message {
            get {
                return ResourceManager.GetString("DiskCleaner_CleanupError_Message", resourceCulture);
            }
        }

        public static string DiskCleaner_CleanupError_Title {
            get {
                return ResourceManager.GetString("DiskCleaner_CleanupError_Title", resourceCulture);
            }
        }

        public static string DiskCleaner_ConfirmCleanup_Message {
            get {
                return ResourceManager.GetString("DiskCleaner_ConfirmCleanup_Message", resourceCulture);
            }
        }

        public static string DiskCleaner_ConfirmCleanup_Title {
            get {
                return ResourceManager.GetString("DiskCleaner_ConfirmCleanup_Title", resourceCulture);
            }
        }

        public static string DiskCleaner_NoItemsFound {
            get {
                return ResourceManager.GetString("DiskCleaner_NoItemsFound", resourceCulture);
            }
        }

        public static string DiskCleaner_NoItemsSelected {
            get {
                return ResourceManager.GetString("DiskCleaner_NoItemsSelected", resourceCulture);
            }
        }

        public static string DiskCleaner_ScanButton {
            get {
                return ResourceManager.GetString("DiskCleaner_ScanButton", resourceCulture);
            }
        }

        public static string DiskCleaner_Scanning {
            get {
                return ResourceManager.GetString("DiskCleaner_Scanning", resourceCulture);
            }
        }

        public static string DiskCleaner_Title {
            get {
                return ResourceManager.GetString("DiskCleaner_Title", resourceCulture);
            }
        }

        public static string DiskInfo_DetailHeader {
            get {
                return ResourceManager.GetString("DiskInfo_DetailHeader", resourceCulture);
            }
        }

        public static string DiskInfo_FreeShort {
            get {
                return ResourceManager.GetString("DiskInfo_FreeShort", resourceCulture);
            }
        }

        public static string DiskInfo_HDD {
            get {
                return ResourceManager.GetString("DiskInfo_HDD", resourceCulture);
            }
        }

        public static string DiskInfo_HardwareHeader {
            get {
                return ResourceManager.GetString("DiskInfo_HardwareHeader", resourceCulture);
            }
        }

        public static string DiskInfo_NoLabel {
            get {
                return ResourceManager.GetString("DiskInfo_NoLabel", resourceCulture);
            }
        }

        public static string DiskInfo_NotAnalyzed {
            get {
                return ResourceManager.GetString("DiskInfo_NotAnalyzed", resourceCulture);
            }
        }

        public static string DiskInfo_NotAvailable {
            get {
                return ResourceManager.GetString("DiskInfo_NotAvailable", resourceCulture);
            }
        }

        public static string DiskInfo_NotAvailable_AdminRequired {
            get {
                return ResourceManager.GetString("DiskInfo_NotAvailable_AdminRequired", resourceCulture);
            }
        }

        public static string DiskInfo_NotSupported {
            get {
                return ResourceManager.GetString("DiskInfo_NotSupported", resourceCulture);
            }
        }

        public static string DiskInfo_SCM {
            get {
                return ResourceManager.GetString("DiskInfo_SCM", resourceCulture);
            }
        }

        public static string DiskInfo_SSD {
            get {
                return ResourceManager.GetString("DiskInfo_SSD", resourceCulture);
            }
        }

        public static string DiskInfo_StatusHeader {
            get {
                return ResourceManager.GetString("DiskInfo_StatusHeader", resourceCulture);
            }
        }

        public static string DiskInfo_Supported {
            get {
                return ResourceManager.GetString("DiskInfo_Supported", resourceCulture);
            }
        }

        public static string DiskInfo_Unknown {
            get {
                return ResourceManager.GetString("DiskInfo_Unknown", resourceCulture);
            }
        }

        public static string DiskInfo_Unspecified {
            get {
                return ResourceManager.GetString("DiskInfo_Unspecified", resourceCulture);
            }
        }

        public static string DiskInfo_Used {
            get {
                return ResourceManager.GetString("DiskInfo_Used", resourceCulture);
            }
        }

        public static string DragDrop_Error_NoTargetFolder {
            get {
                return ResourceManager.GetString("DragDrop_Error_NoTargetFolder", resourceCulture);
            }
        }

        public static string DragDrop_Error_OperationFailed {
            get {
                return ResourceManager.GetString("DragDrop_Error_OperationFailed", resourceCulture);
            }
        }

        public static string Drive {
            get {
                return ResourceManager.GetString("Drive", resourceCulture);
            }
        }

        public static string Duplicates_CancelButton {
            get {
                return ResourceManager.GetString("Duplicates_CancelButton", resourceCulture);
            }
        }

        public static string Duplicates_ScanButton {
            get {
                return ResourceManager.GetString("Duplicates_ScanButton", resourceCulture);
            }
        }

        public static string EmbeddedPreview_ErrorLoading_Message {
            get {
                return ResourceManager.GetString("EmbeddedPreview_ErrorLoading_Message", resourceCulture);
            }
        }

        public static string EmbeddedPreview_ErrorLoading_Title {
            get {
                return ResourceManager.GetString("EmbeddedPreview_ErrorLoading_Title", resourceCulture);
            }
        }

        public static string EmbeddedPreview_FilePosition {
            get {
                return ResourceManager.GetString("EmbeddedPreview_FilePosition", resourceCulture);
            }
        }

        public static string EmbeddedPreview_FileType {
            get {
                return ResourceManager.GetString("EmbeddedPreview_FileType", resourceCulture);
            }
        }

        public static string EmbeddedPreview_NoFiles_Message {
            get {
                return ResourceManager.GetString("EmbeddedPreview_NoFiles_Message", resourceCulture);
            }
        }

        public static string EmbeddedPreview_NoFiles_Title {
            get {
                return ResourceManager.GetString("EmbeddedPreview_NoFiles_Title", resourceCulture);
            }
        }

        public static string Error_ConfigurationCouldNotBeLoaded_Msg {
            get {
                return ResourceManager.GetString("Error_ConfigurationCouldNotBeLoaded_Msg", resourceCulture);
            }
        }

        public static string ExcludedFoldersControl_Msg_AddFolder_AlreadyExists {
            get {
                return ResourceManager.GetString("ExcludedFoldersControl_Msg_AddFolder_AlreadyExists", resourceCulture);
            }
        }

        public static string ExcludedFoldersControl_Msg_AddFolder_AlreadyExists_Title {
            get {
                return ResourceManager.GetString("ExcludedFoldersControl_Msg_AddFolder_AlreadyExists_Title", resourceCulture);
            }
        }

        public static string ExcludedFoldersControl_Remove_1Item_Msg {
            get {
                return ResourceManager.GetString("ExcludedFoldersControl_Remove_1Item_Msg", resourceCulture);
            }
        }

        public static string ExcludedFoldersControl_Remove_Items_Title {
            get {
                return ResourceManager.GetString("ExcludedFoldersControl_Remove_Items_Title", resourceCulture);
            }
        }

        public static string ExcludedFoldersControl_Remove_nItems_Msg {
            get {
                return ResourceManager.GetString("ExcludedFoldersControl_Remove_nItems_Msg", resourceCulture);
            }
        }

        public static string ExcludedFoldersControl_Reset_Msg {
            get {
                return ResourceManager.GetString("ExcludedFoldersControl_Reset_Msg", resourceCulture);
            }
        }

        public static string ExcludedFoldersControl_Reset_Title {
            get {
                return ResourceManager.GetString("ExcludedFoldersControl_Reset_Title", resourceCulture);
            }
        }

        public static string Extension_None {
            get {
                return ResourceManager.GetString("Extension_None", resourceCulture);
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

        public static string FileCopy_Finished {
            get {
                return ResourceManager.GetString("FileCopy_Finished", resourceCulture);
            }
        }

        public static string FileCopy_ProgressTemplate {
            get {
                return ResourceManager.GetString("FileCopy_ProgressTemplate", resourceCulture);
            }
        }

        public static string FileCopy_Title {
            get {
                return ResourceManager.GetString("FileCopy_Title", resourceCulture);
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

        public static string FileOp_Error_TargetDirNotExist {
            get {
                return ResourceManager.GetString("FileOp_Error_TargetDirNotExist", resourceCulture);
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

        public static string FilesHeader {
            get {
                return ResourceManager.GetString("FilesHeader", resourceCulture);
            }
        }

        public static string FiletypeHeader {
            get {
                return ResourceManager.GetString("FiletypeHeader", resourceCulture);
            }
        }

        public static string FilterOptionsControl_Category_All {
            get {
                return ResourceManager.GetString("FilterOptionsControl_Category_All", resourceCulture);
            }
        }

        public static string FilterVM_Filter_HasData {
            get {
                return ResourceManager.GetString("FilterVM_Filter_HasData", resourceCulture);
            }
        }

        public static string FilterVM_Filter_HasDateModified {
            get {
                return ResourceManager.GetString("FilterVM_Filter_HasDateModified", resourceCulture);
            }
        }

        public static string FilterVM_Filter_HasFileCategory {
            get {
                return ResourceManager.GetString("FilterVM_Filter_HasFileCategory", resourceCulture);
            }
        }

        public static string FilterVM_Filter_HasPathLength {
            get {
                return ResourceManager.GetString("FilterVM_Filter_HasPathLength", resourceCulture);
            }
        }

        public static string FilterVM_Filter_HasSize {
            get {
                return ResourceManager.GetString("FilterVM_Filter_HasSize", resourceCulture);
            }
        }

        public static string FilterVM_Filter_NoPattern {
            get {
                return ResourceManager.GetString("FilterVM_Filter_NoPattern", resourceCulture);
            }
        }

        public static string FilterVM_Filter_ScopeAllSubFolders {
            get {
                return ResourceManager.GetString("FilterVM_Filter_ScopeAllSubFolders", resourceCulture);
            }
        }

        public static string Folder {
            get {
                return ResourceManager.GetString("Folder", resourceCulture);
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

        public static string FullPreview_ErrorLoading_Message {
            get {
                return ResourceManager.GetString("FullPreview_ErrorLoading_Message", resourceCulture);
            }
        }

        public static string FullPreview_ErrorLoading_Title {
            get {
                return ResourceManager.GetString("FullPreview_ErrorLoading_Title", resourceCulture);
            }
        }

        public static string FullPreview_FilePosition {
            get {
                return ResourceManager.GetString("FullPreview_FilePosition", resourceCulture);
            }
        }

        public static string FullPreview_NoFiles_Message {
            get {
                return ResourceManager.GetString("FullPreview_NoFiles_Message", resourceCulture);
            }
        }

        public static string FullPreview_NoFiles_Title {
            get {
                return ResourceManager.GetString("FullPreview_NoFiles_Title", resourceCulture);
            }
        }

        public static string LoadedDrives {
            get {
                return ResourceManager.GetString("LoadedDrives", resourceCulture);
            }
        }

        public static string LoadedImages {
            get {
                return ResourceManager.GetString("LoadedImages", resourceCulture);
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

        public static string MainWindow_CloseApp_Message_Short {
            get {
                return ResourceManager.GetString("MainWindow_CloseApp_Message_Short", resourceCulture);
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

        public static string MainWindow_LoadDiskImageFile_Corrupted_Msg_Text {
            get {
                return ResourceManager.GetString("MainWindow_LoadDiskImageFile_Corrupted_Msg_Text", resourceCulture);
            }
        }

        public static string MainWindow_LoadDiskImageFile_Corrupted_Msg_Title {
            get {
                return ResourceManager.GetString("MainWindow_LoadDiskImageFile_Corrupted_Msg_Title", resourceCulture);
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

        public static string Main_UnhandledException {
            get {
                return ResourceManager.GetString("Main_UnhandledException", resourceCulture);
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

        public static string Menu_Edit_Delete {
            get {
                return ResourceManager.GetString("Menu_Edit_Delete", resourceCulture);
            }
        }

        public static string Menu_Edit_NewFolder {
            get {
                return ResourceManager.GetString("Menu_Edit_NewFolder", resourceCulture);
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

        public static string Menu_Mark {
            get {
                return ResourceManager.GetString("Menu_Mark", resourceCulture);
            }
        }

        public static string Menu_Open {
            get {
                return ResourceManager.GetString("Menu_Open", resourceCulture);
            }
        }

        public static string Menu_Paste {
            get {
                return ResourceManager.GetString("Menu_Paste", resourceCulture);
            }
        }

        public static string Menu_Unmark {
            get {
                return ResourceManager.GetString("Menu_Unmark", resourceCulture);
            }
        }

        public static string ModifiedHeader {
            get {
                return ResourceManager.GetString("ModifiedHeader", resourceCulture);
            }
        }

        public static string NameHeader {
            get {
                return ResourceManager.GetString("NameHeader", resourceCulture);
            }
        }

        public static string Navigation_Filter {
            get {
                return ResourceManager.GetString("Navigation_Filter", resourceCulture);
            }
        }

        public static string NetworkDrives {
            get {
                return ResourceManager.GetString("NetworkDrives", resourceCulture);
            }
        }

        public static string No {
            get {
                return ResourceManager.GetString("No", resourceCulture);
            }
        }

        public static string OpenFilesControl_KillProcess_Msg {
            get {
                return ResourceManager.GetString("OpenFilesControl_KillProcess_Msg", resourceCulture);
            }
        }

        public static string OpenFilesControl_KillProcess_Title {
            get {
                return ResourceManager.GetString("OpenFilesControl_KillProcess_Title", resourceCulture);
            }
        }

        public static string OpenFilesControl_ProcessAccessDenied_Msg {
            get {
                return ResourceManager.GetString("OpenFilesControl_ProcessAccessDenied_Msg", resourceCulture);
            }
        }

        public static string OpenFilesControl_ProcessAccessDenied_Title {
            get {
                return ResourceManager.GetString("OpenFilesControl_ProcessAccessDenied_Title", resourceCulture);
            }
        }

        public static string OpenFilesControl_ProcessKillFailed_Msg {
            get {
                return ResourceManager.GetString("OpenFilesControl_ProcessKillFailed_Msg", resourceCulture);
            }
        }

        public static string OpenFilesControl_ProcessKillFailed_Title {
            get {
                return ResourceManager.GetString("OpenFilesControl_ProcessKillFailed_Title", resourceCulture);
            }
        }

        public static string OpenFilesControl_ProcessKilled_Msg {
            get {
                return ResourceManager.GetString("OpenFilesControl_ProcessKilled_Msg", resourceCulture);
            }
        }

        public static string OpenFilesControl_ProcessKilled_Title {
            get {
                return ResourceManager.GetString("OpenFilesControl_ProcessKilled_Title", resourceCulture);
            }
        }

        public static string OpenFilesControl_ProcessNotFound_Msg {
            get {
                return ResourceManager.GetString("OpenFilesControl_ProcessNotFound_Msg", resourceCulture);
            }
        }

        public static string OpenFilesControl_ProcessNotFound_Title {
            get {
                return ResourceManager.GetString("OpenFilesControl_ProcessNotFound_Title", resourceCulture);
            }
        }

        public static string OpenFiles_CopyPath {
            get {
                return ResourceManager.GetString("OpenFiles_CopyPath", resourceCulture);
            }
        }

        public static string OpenFiles_KillProcess {
            get {
                return ResourceManager.GetString("OpenFiles_KillProcess", resourceCulture);
            }
        }

        public static string OpenFiles_OpenContainingFolder {
            get {
                return ResourceManager.GetString("OpenFiles_OpenContainingFolder", resourceCulture);
            }
        }

        public static string OpenFiles_Refresh {
            get {
                return ResourceManager.GetString("OpenFiles_Refresh", resourceCulture);
            }
        }

        public static string OpenFiles_ScanButton {
            get {
                return ResourceManager.GetString("OpenFiles_ScanButton", resourceCulture);
            }
        }

        public static string OwnerHeader {
            get {
                return ResourceManager.GetString("OwnerHeader", resourceCulture);
            }
        }

        public static string Owner_AccessDenied {
            get {
                return ResourceManager.GetString("Owner_AccessDenied", resourceCulture);
            }
        }

        public static string Owner_Error {
            get {
                return ResourceManager.GetString("Owner_Error", resourceCulture);
            }
        }

        public static string Owner_Locked {
            get {
                return ResourceManager.GetString("Owner_Locked", resourceCulture);
            }
        }

        public static string Owner_NotAvailable {
            get {
                return ResourceManager.GetString("Owner_NotAvailable", resourceCulture);
            }
        }

        public static string Owner_PrivilegeNotHeld {
            get {
                return ResourceManager.GetString("Owner_PrivilegeNotHeld", resourceCulture);
            }
        }

        public static string Owner_Unknown {
            get {
                return ResourceManager.GetString("Owner_Unknown", resourceCulture);
            }
        }

        public static string SHA256Header {
            get {
                return ResourceManager.GetString("SHA256Header", resourceCulture);
            }
        }

        public static string SHA256_AccessDenied {
            get {
                return ResourceManager.GetString("SHA256_AccessDenied", resourceCulture);
            }
        }

        public static string SHA256_Computing {
            get {
                return ResourceManager.GetString("SHA256_Computing", resourceCulture);
            }
        }

        public static string SHA256_Error {
            get {
                return ResourceManager.GetString("SHA256_Error", resourceCulture);
            }
        }

        public static string SHA256_NotApplicable {
            get {
                return ResourceManager.GetString("SHA256_NotApplicable", resourceCulture);
            }
        }

        public static string SHA256_NotAvailable {
            get {
                return ResourceManager.GetString("SHA256_NotAvailable", resourceCulture);
            }
        }

        public static string ScrExport_FileDialog_DefaultExtension {
            get {
                return ResourceManager.GetString("ScrExport_FileDialog_DefaultExtension", resourceCulture);
            }
        }

        public static string ScrExport_FileDialog_DefaultFilename {
            get {
                return ResourceManager.GetString("ScrExport_FileDialog_DefaultFilename", resourceCulture);
            }
        }

        public static string ScrExport_FileDialog_Error {
            get {
                return ResourceManager.GetString("ScrExport_FileDialog_Error", resourceCulture);
            }
        }

        public static string ScrExport_FileDialog_Filter {
            get {
                return ResourceManager.GetString("ScrExport_FileDialog_Filter", resourceCulture);
            }
        }

        public static string ScrExport_FileDialog_Success {
            get {
                return ResourceManager.GetString("ScrExport_FileDialog_Success", resourceCulture);
            }
        }

        public static string ScrExport_FileDialog_Title {
            get {
                return ResourceManager.GetString("ScrExport_FileDialog_Title", resourceCulture);
            }
        }

        public static string SizeHeader {
            get {
                return ResourceManager.GetString("SizeHeader", resourceCulture);
            }
        }

        public static string SizeOnDiskHeader {
            get {
                return ResourceManager.GetString("SizeOnDiskHeader", resourceCulture);
            }
        }

        public static string SplashScreen_Initializing {
            get {
                return ResourceManager.GetString("SplashScreen_Initializing", resourceCulture);
            }
        }

        public static string StatusBar_AnalysisCancelled {
            get {
                return ResourceManager.GetString("StatusBar_AnalysisCancelled", resourceCulture);
            }
        }

        public static string StatusBar_AnalysisCompleted {
            get {
                return ResourceManager.GetString("StatusBar_AnalysisCompleted", resourceCulture);
            }
        }

        public static string StatusBar_AnalysisFinished {
            get {
                return ResourceManager.GetString("StatusBar_AnalysisFinished", resourceCulture);
            }
        }

        public static string StatusBar_AnalysisFinishedWithDrives {
            get {
                return ResourceManager.GetString("StatusBar_AnalysisFinishedWithDrives", resourceCulture);
            }
        }

        public static string StatusBar_AnalysisInProgress {
            get {
                return ResourceManager.GetString("StatusBar_AnalysisInProgress", resourceCulture);
            }
        }

        public static string StatusBar_AnalysisInProgressWithQueue {
            get {
                return ResourceManager.GetString("StatusBar_AnalysisInProgressWithQueue", resourceCulture);
            }
        }

        public static string StatusBar_Analyzing {
            get {
                return ResourceManager.GetString("StatusBar_Analyzing", resourceCulture);
            }
        }

        public static string StatusBar_AnalyzingWithQueue {
            get {
                return ResourceManager.GetString("StatusBar_AnalyzingWithQueue", resourceCulture);
            }
        }

        public static string StatusBar_DuplicateSearchCancelled {
            get {
                return ResourceManager.GetString("StatusBar_DuplicateSearchCancelled", resourceCulture);
            }
        }

        public static string StatusBar_DuplicateSearchCompleted {
            get {
                return ResourceManager.GetString("StatusBar_DuplicateSearchCompleted", resourceCulture);
            }
        }

        public static string StatusBar_DuplicateSearchInProgress {
            get {
                return ResourceManager.GetString("StatusBar_DuplicateSearchInProgress", resourceCulture);
            }
        }

        public static string StatusBar_FileOperation {
            get {
                return ResourceManager.GetString("StatusBar_FileOperation", resourceCulture);
            }
        }

        public static string StatusBar_FilesMarked_1 {
            get {
                return ResourceManager.GetString("StatusBar_FilesMarked_1", resourceCulture);
            }
        }

        public static string StatusBar_FilesMarked_N {
            get {
                return ResourceManager.GetString("StatusBar_FilesMarked_N", resourceCulture);
            }
        }

        public static string StatusBar_FoldersMarked_1 {
            get {
                return ResourceManager.GetString("StatusBar_FoldersMarked_1", resourceCulture);
            }
        }

        public static string StatusBar_FoldersMarked_N {
            get {
                return ResourceManager.GetString("StatusBar_FoldersMarked_N", resourceCulture);
            }
        }

        public static string StatusBar_ItemsMarked {
            get {
                return ResourceManager.GetString("StatusBar_ItemsMarked", resourceCulture);
            }
        }

        public static string StatusBar_ItemsMarked_Separator {
            get {
                return ResourceManager.GetString("StatusBar_ItemsMarked_Separator", resourceCulture);
            }
        }

        public static string StatusBar_Items_1 {
            get {
                return ResourceManager.GetString("StatusBar_Items_1", resourceCulture);
            }
        }

        public static string StatusBar_Items_N {
            get {
                return ResourceManager.GetString("StatusBar_Items_N", resourceCulture);
            }
        }

        public static string StatusBar_MinSelected {
            get {
                return ResourceManager.GetString("StatusBar_MinSelected", resourceCulture);
            }
        }

        public static string StatusBar_Ready {
            get {
                return ResourceManager.GetString("StatusBar_Ready", resourceCulture);
            }
        }

        public static string StatusBar_Scanning {
            get {
                return ResourceManager.GetString("StatusBar_Scanning", resourceCulture);
            }
        }

        public static string StatusBar_ScanningWithQueue {
            get {
                return ResourceManager.GetString("StatusBar_ScanningWithQueue", resourceCulture);
            }
        }

        public static string StatusBar_SearchScope_CurrentFolder {
            get {
                return ResourceManager.GetString("StatusBar_SearchScope_CurrentFolder", resourceCulture);
            }
        }

        public static string StatusBar_Searching {
            get {
                return ResourceManager.GetString("StatusBar_Searching", resourceCulture);
            }
        }

        public static string StatusBar_SearchingDuplicates {
            get {
                return ResourceManager.GetString("StatusBar_SearchingDuplicates", resourceCulture);
            }
        }

        public static string StatusBar_SelectedItems_1 {
            get {
                return ResourceManager.GetString("StatusBar_SelectedItems_1", resourceCulture);
            }
        }

        public static string StatusBar_SelectedItems_N {
            get {
                return ResourceManager.GetString("StatusBar_SelectedItems_N", resourceCulture);
            }
        }

        public static string StatusBar_VolumesMarked_1 {
            get {
                return ResourceManager.GetString("StatusBar_VolumesMarked_1", resourceCulture);
            }
        }

        public static string StatusBar_VolumesMarked_N {
            get {
                return ResourceManager.GetString("StatusBar_VolumesMarked_N", resourceCulture);
            }
        }

        public static string TabClose_CancelAnalysis_Message {
            get {
                return ResourceManager.GetString("TabClose_CancelAnalysis_Message", resourceCulture);
            }
        }

        public static string TabClose_CancelAnalysis_Title {
            get {
                return ResourceManager.GetString("TabClose_CancelAnalysis_Title", resourceCulture);
            }
        }

        public static string TimeAgo_Hours {
            get {
                return ResourceManager.GetString("TimeAgo_Hours", resourceCulture);
            }
        }

        public static string TimeAgo_JustNow {
            get {
                return ResourceManager.GetString("TimeAgo_JustNow", resourceCulture);
            }
        }

        public static string TimeAgo_Minutes {
            get {
                return ResourceManager.GetString("TimeAgo_Minutes", resourceCulture);
            }
        }

        public static string TimeAgo_OnDate {
            get {
                return ResourceManager.GetString("TimeAgo_OnDate", resourceCulture);
            }
        }

        public static string TimeAgo_OneHour {
            get {
                return ResourceManager.GetString("TimeAgo_OneHour", resourceCulture);
            }
        }

        public static string TimeAgo_OneMinute {
            get {
                return ResourceManager.GetString("TimeAgo_OneMinute", resourceCulture);
            }
        }

        public static string ToolbarPausePath {
            get {
                return ResourceManager.GetString("ToolbarPausePath", resourceCulture);
            }
        }

        public static string ToolbarPlayPath {
            get {
                return ResourceManager.GetString("ToolbarPlayPath", resourceCulture);
            }
        }

        public static string TrialBarControl_Notification_1Day {
            get {
                return ResourceManager.GetString("TrialBarControl_Notification_1Day", resourceCulture);
            }
        }

        public static string TrialBarControl_Notification_Expired {
            get {
                return ResourceManager.GetString("TrialBarControl_Notification_Expired", resourceCulture);
            }
        }

        public static string TrialBarControl_Notification_nDays {
            get {
                return ResourceManager.GetString("TrialBarControl_Notification_nDays", resourceCulture);
            }
        }

        public static string UsedSpaceChartControl_CapacityLimitInTheFuture_Text {
            get {
                return ResourceManager.GetString("UsedSpaceChartControl_CapacityLimitInTheFuture_Text", resourceCulture);
            }
        }

        public static string UsedSpaceChartControl_CapacityReached_Text {
            get {
                return ResourceManager.GetString("UsedSpaceChartControl_CapacityReached_Text", resourceCulture);
            }
        }

        public static string UsedSpaceChartControl_DriveTotalSize {
            get {
                return ResourceManager.GetString("UsedSpaceChartControl_DriveTotalSize", resourceCulture);
            }
        }

        public static string UsedSpaceChartControl_DriveUsedSize {
            get {
                return ResourceManager.GetString("UsedSpaceChartControl_DriveUsedSize", resourceCulture);
            }
        }

        public static string UsedSpaceChartControl_YAxis {
            get {
                return ResourceManager.GetString("UsedSpaceChartControl_YAxis", resourceCulture);
            }
        }

        public static string TabItem_FileList {
            get {
                return ResourceManager.GetString("TabItem_FileList", resourceCulture);
            }
        }

        public static string TabItem_Volume {
            get {
                return ResourceManager.GetString("TabItem_Volume", resourceCulture);
            }
        }

        public static string TabItem_FilteredFiles {
            get {
                return ResourceManager.GetString("TabItem_FilteredFiles", resourceCulture);
            }
        }

        public static string TabItem_MarkedFiles {
            get {
                return ResourceManager.GetString("TabItem_MarkedFiles", resourceCulture);
            }
        }

        public static string TabItem_DiskStatistics {
            get {
                return ResourceManager.GetString("TabItem_DiskStatistics", resourceCulture);
            }
        }

        public static string TabItem_LargestFiles {
            get {
                return ResourceManager.GetString("TabItem_LargestFiles", resourceCulture);
            }
        }

        public static string TabItem_LargestFolders {
            get {
                return ResourceManager.GetString("TabItem_LargestFolders", resourceCulture);
            }
        }

        public static string TabItem_FileTypes {
            get {
                return ResourceManager.GetString("TabItem_FileTypes", resourceCulture);
            }
        }

        public static string TabItem_FileTypeUsage {
            get {
                return ResourceManager.GetString("TabItem_FileTypeUsage", resourceCulture);
            }
        }

        public static string TabItem_FileCategories {
            get {
                return ResourceManager.GetString("TabItem_FileCategories", resourceCulture);
            }
        }

        public static string TabItem_UsedSpace {
            get {
                return ResourceManager.GetString("TabItem_UsedSpace", resourceCulture);
            }
        }

        public static string TabItem_TreeMap {
            get {
                return ResourceManager.GetString("TabItem_TreeMap", resourceCulture);
            }
        }

        public static string TabItem_Duplicates {
            get {
                return ResourceManager.GetString("TabItem_Duplicates", resourceCulture);
            }
        }

        public static string TabItem_DiskInformation {
            get {
                return ResourceManager.GetString("TabItem_DiskInformation", resourceCulture);
            }
        }

        public static string TabItem_OpenFiles {
            get {
                return ResourceManager.GetString("TabItem_OpenFiles", resourceCulture);
            }
        }

        public static string TabItem_AnalysisComparison {
            get {
                return ResourceManager.GetString("TabItem_AnalysisComparison", resourceCulture);
            }
        }

        public static string TabItem_FileChangeLog {
            get {
                return ResourceManager.GetString("TabItem_FileChangeLog", resourceCulture);
            }
        }

        public static string Yes {
            get {
                return ResourceManager.GetString("Yes", resourceCulture);
            }
        }
    }
}
