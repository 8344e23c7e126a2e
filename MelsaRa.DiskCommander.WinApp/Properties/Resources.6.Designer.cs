namespace MelsaRa.DiskCommander.WinApp.Properties {
    public partial class Resources {
        
        public static string RemoteEdit_Preview_Title {
            get {
                return ResourceManager.GetString("RemoteEdit_Preview_Title", resourceCulture);
            }
        }
        
        public static string RemoteEdit_Preview_TooLarge {
            get {
                return ResourceManager.GetString("RemoteEdit_Preview_TooLarge", resourceCulture);
            }
        }
        
        public static string RemoteEdit_Uploaded {
            get {
                return ResourceManager.GetString("RemoteEdit_Uploaded", resourceCulture);
            }
        }
        
        public static string RemoteEdit_UploadFailed {
            get {
                return ResourceManager.GetString("RemoteEdit_UploadFailed", resourceCulture);
            }
        }
        
        public static string RemoteEdit_UploadFailed_Title {
            get {
                return ResourceManager.GetString("RemoteEdit_UploadFailed_Title", resourceCulture);
            }
        }
        
        public static string RemoteEdit_Uploading {
            get {
                return ResourceManager.GetString("RemoteEdit_Uploading", resourceCulture);
            }
        }
        
        public static string RemoteOps_Cancelled {
            get {
                return ResourceManager.GetString("RemoteOps_Cancelled", resourceCulture);
            }
        }
        
        public static string RemoteOps_Delete_Many {
            get {
                return ResourceManager.GetString("RemoteOps_Delete_Many", resourceCulture);
            }
        }
        
        public static string RemoteOps_Delete_MinimumDuration {
            get {
                return ResourceManager.GetString("RemoteOps_Delete_MinimumDuration", resourceCulture);
            }
        }
        
        public static string RemoteOps_Delete_One {
            get {
                return ResourceManager.GetString("RemoteOps_Delete_One", resourceCulture);
            }
        }
        
        public static string RemoteOps_Exists {
            get {
                return ResourceManager.GetString("RemoteOps_Exists", resourceCulture);
            }
        }
        
        public static string RemoteOps_Failed {
            get {
                return ResourceManager.GetString("RemoteOps_Failed", resourceCulture);
            }
        }
        
        public static string RemotePasswordDialog_Info_S3 {
            get {
                return ResourceManager.GetString("RemotePasswordDialog_Info_S3", resourceCulture);
            }
        }
        
        public static string RemotePasswordDialog_Info_WebDav {
            get {
                return ResourceManager.GetString("RemotePasswordDialog_Info_WebDav", resourceCulture);
            }
        }
        
        public static string RemotePasswordDialog_Save {
            get {
                return ResourceManager.GetString("RemotePasswordDialog_Save", resourceCulture);
            }
        }
        
        public static string RemotePasswordDialog_Title {
            get {
                return ResourceManager.GetString("RemotePasswordDialog_Title", resourceCulture);
            }
        }
        
        public static string RemoteRestore_AlreadyRestored {
            get {
                return ResourceManager.GetString("RemoteRestore_AlreadyRestored", resourceCulture);
            }
        }
        
        public static string RemoteRestore_AlreadyRunning {
            get {
                return ResourceManager.GetString("RemoteRestore_AlreadyRunning", resourceCulture);
            }
        }
        
        public static string RemoteRestore_Failed {
            get {
                return ResourceManager.GetString("RemoteRestore_Failed", resourceCulture);
            }
        }
        
        public static string RemoteRestore_HowToSee {
            get {
                return ResourceManager.GetString("RemoteRestore_HowToSee", resourceCulture);
            }
        }
        
        public static string RemoteRestore_NothingArchived {
            get {
                return ResourceManager.GetString("RemoteRestore_NothingArchived", resourceCulture);
            }
        }
        
        public static string RemoteRestore_RunningMany {
            get {
                return ResourceManager.GetString("RemoteRestore_RunningMany", resourceCulture);
            }
        }
        
        public static string RemoteRestore_RunningOne {
            get {
                return ResourceManager.GetString("RemoteRestore_RunningOne", resourceCulture);
            }
        }
        
        public static string RemoteRestore_Started {
            get {
                return ResourceManager.GetString("RemoteRestore_Started", resourceCulture);
            }
        }
        
        public static string RemoteRestoreDialog_Cost {
            get {
                return ResourceManager.GetString("RemoteRestoreDialog_Cost", resourceCulture);
            }
        }
        
        public static string RemoteRestoreDialog_Days {
            get {
                return ResourceManager.GetString("RemoteRestoreDialog_Days", resourceCulture);
            }
        }
        
        public static string RemoteRestoreDialog_InfoMany {
            get {
                return ResourceManager.GetString("RemoteRestoreDialog_InfoMany", resourceCulture);
            }
        }
        
        public static string RemoteRestoreDialog_InfoOne {
            get {
                return ResourceManager.GetString("RemoteRestoreDialog_InfoOne", resourceCulture);
            }
        }
        
        public static string RemoteRestoreDialog_Request {
            get {
                return ResourceManager.GetString("RemoteRestoreDialog_Request", resourceCulture);
            }
        }
        
        public static string RemoteRestoreDialog_Tier {
            get {
                return ResourceManager.GetString("RemoteRestoreDialog_Tier", resourceCulture);
            }
        }
        
        public static string RemoteRestoreDialog_TierBulk {
            get {
                return ResourceManager.GetString("RemoteRestoreDialog_TierBulk", resourceCulture);
            }
        }
        
        public static string RemoteRestoreDialog_TierExpedited {
            get {
                return ResourceManager.GetString("RemoteRestoreDialog_TierExpedited", resourceCulture);
            }
        }
        
        public static string RemoteRestoreDialog_TierStandard {
            get {
                return ResourceManager.GetString("RemoteRestoreDialog_TierStandard", resourceCulture);
            }
        }
        
        public static string RemoteRestoreDialog_Title {
            get {
                return ResourceManager.GetString("RemoteRestoreDialog_Title", resourceCulture);
            }
        }
        
        public static string RemoteSearch_ContentUnsupported {
            get {
                return ResourceManager.GetString("RemoteSearch_ContentUnsupported", resourceCulture);
            }
        }
        
        public static string RemoteSearch_Gone {
            get {
                return ResourceManager.GetString("RemoteSearch_Gone", resourceCulture);
            }
        }
        
        public static string RemoteSearch_Title {
            get {
                return ResourceManager.GetString("RemoteSearch_Title", resourceCulture);
            }
        }
        
        public static string RemoteStorage_Connect {
            get {
                return ResourceManager.GetString("RemoteStorage_Connect", resourceCulture);
            }
        }
        
        public static string RemoteStorage_Connect_ToolTip {
            get {
                return ResourceManager.GetString("RemoteStorage_Connect_ToolTip", resourceCulture);
            }
        }
        
        public static string RemoteStorage_EnterPassword {
            get {
                return ResourceManager.GetString("RemoteStorage_EnterPassword", resourceCulture);
            }
        }
        
        public static string RemoteStorage_Error_Bucket {
            get {
                return ResourceManager.GetString("RemoteStorage_Error_Bucket", resourceCulture);
            }
        }
        
        public static string RemoteStorage_Error_NoSecret {
            get {
                return ResourceManager.GetString("RemoteStorage_Error_NoSecret", resourceCulture);
            }
        }
        
        public static string RemoteStorage_Error_Premium {
            get {
                return ResourceManager.GetString("RemoteStorage_Error_Premium", resourceCulture);
            }
        }
        
        public static string RemoteStorage_Error_Title {
            get {
                return ResourceManager.GetString("RemoteStorage_Error_Title", resourceCulture);
            }
        }
        
        public static string RemoteStorage_Menu_Add {
            get {
                return ResourceManager.GetString("RemoteStorage_Menu_Add", resourceCulture);
            }
        }
        
        public static string RemoteStorage_Menu_Disconnect {
            get {
                return ResourceManager.GetString("RemoteStorage_Menu_Disconnect", resourceCulture);
            }
        }
        
        public static string RemoteStorage_Menu_Edit {
            get {
                return ResourceManager.GetString("RemoteStorage_Menu_Edit", resourceCulture);
            }
        }
        
        public static string RemoteStorage_Menu_Refresh {
            get {
                return ResourceManager.GetString("RemoteStorage_Menu_Refresh", resourceCulture);
            }
        }
        
        public static string RemoteStorage_Menu_Remove {
            get {
                return ResourceManager.GetString("RemoteStorage_Menu_Remove", resourceCulture);
            }
        }
        
        public static string RemoteStorage_TryAgain {
            get {
                return ResourceManager.GetString("RemoteStorage_TryAgain", resourceCulture);
            }
        }
        
        public static string RemoteStoragesControl_Add_ToolTip {
            get {
                return ResourceManager.GetString("RemoteStoragesControl_Add_ToolTip", resourceCulture);
            }
        }
        
        public static string RemoteStoragesControl_Edit_ToolTip {
            get {
                return ResourceManager.GetString("RemoteStoragesControl_Edit_ToolTip", resourceCulture);
            }
        }
        
        public static string RemoteStoragesControl_Empty {
            get {
                return ResourceManager.GetString("RemoteStoragesControl_Empty", resourceCulture);
            }
        }
        
        public static string RemoteStoragesControl_Header_Address {
            get {
                return ResourceManager.GetString("RemoteStoragesControl_Header_Address", resourceCulture);
            }
        }
        
        public static string RemoteStoragesControl_Header_Kind {
            get {
                return ResourceManager.GetString("RemoteStoragesControl_Header_Kind", resourceCulture);
            }
        }
        
        public static string RemoteStoragesControl_Header_Name {
            get {
                return ResourceManager.GetString("RemoteStoragesControl_Header_Name", resourceCulture);
            }
        }
        
        public static string RemoteStoragesControl_Remove_Msg {
            get {
                return ResourceManager.GetString("RemoteStoragesControl_Remove_Msg", resourceCulture);
            }
        }
        
        public static string RemoteStoragesControl_Remove_Title {
            get {
                return ResourceManager.GetString("RemoteStoragesControl_Remove_Title", resourceCulture);
            }
        }
        
        public static string RemoteStoragesControl_Remove_ToolTip {
            get {
                return ResourceManager.GetString("RemoteStoragesControl_Remove_ToolTip", resourceCulture);
            }
        }
        
        public static string RemoteStoragesControl_SecretNotStored {
            get {
                return ResourceManager.GetString("RemoteStoragesControl_SecretNotStored", resourceCulture);
            }
        }
        
        public static string RemoteTransfer_ApplyToAll {
            get {
                return ResourceManager.GetString("RemoteTransfer_ApplyToAll", resourceCulture);
            }
        }
        
        public static string RemoteTransfer_Archived {
            get {
                return ResourceManager.GetString("RemoteTransfer_Archived", resourceCulture);
            }
        }
        
        public static string RemoteTransfer_Copied {
            get {
                return ResourceManager.GetString("RemoteTransfer_Copied", resourceCulture);
            }
        }
        
        public static string RemoteTransfer_Copying {
            get {
                return ResourceManager.GetString("RemoteTransfer_Copying", resourceCulture);
            }
        }
        
        public static string RemoteTransfer_Exists {
            get {
                return ResourceManager.GetString("RemoteTransfer_Exists", resourceCulture);
            }
        }
        
        public static string RemoteTransfer_FileFailed {
            get {
                return ResourceManager.GetString("RemoteTransfer_FileFailed", resourceCulture);
            }
        }
        
        public static string RemoteTransfer_IntoItself {
            get {
                return ResourceManager.GetString("RemoteTransfer_IntoItself", resourceCulture);
            }
        }
        
        public static string RemoteTransfer_Moved {
            get {
                return ResourceManager.GetString("RemoteTransfer_Moved", resourceCulture);
            }
        }
        
        public static string RemoteTransfer_Moving {
            get {
                return ResourceManager.GetString("RemoteTransfer_Moving", resourceCulture);
            }
        }
        
        public static string RemoteTransfer_Retry {
            get {
                return ResourceManager.GetString("RemoteTransfer_Retry", resourceCulture);
            }
        }
        
        public static string RemoteTransfer_Title {
            get {
                return ResourceManager.GetString("RemoteTransfer_Title", resourceCulture);
            }
        }
        
        public static string RemoteTransfer_UnsupportedSource {
            get {
                return ResourceManager.GetString("RemoteTransfer_UnsupportedSource", resourceCulture);
            }
        }
        
        public static string RenameDialog_Error_Msg {
            get {
                return ResourceManager.GetString("RenameDialog_Error_Msg", resourceCulture);
            }
        }
        
        public static string RenameDialog_Error_Title {
            get {
                return ResourceManager.GetString("RenameDialog_Error_Title", resourceCulture);
            }
        }
        
        public static string RenameDialog_ExtensionChanged_Text {
            get {
                return ResourceManager.GetString("RenameDialog_ExtensionChanged_Text", resourceCulture);
            }
        }
        
        public static string RenameDialog_ExtensionChanged_Title {
            get {
                return ResourceManager.GetString("RenameDialog_ExtensionChanged_Title", resourceCulture);
            }
        }
        
        public static string RenameDialog_File_Info {
            get {
                return ResourceManager.GetString("RenameDialog_File_Info", resourceCulture);
            }
        }
        
        public static string RenameDialog_File_Title {
            get {
                return ResourceManager.GetString("RenameDialog_File_Title", resourceCulture);
            }
        }
        
        public static string RenameDialog_Folder_Info {
            get {
                return ResourceManager.GetString("RenameDialog_Folder_Info", resourceCulture);
            }
        }
        
        public static string RenameDialog_Folder_Title {
            get {
                return ResourceManager.GetString("RenameDialog_Folder_Title", resourceCulture);
            }
        }
        
        public static string Report_Facts_Analyzed {
            get {
                return ResourceManager.GetString("Report_Facts_Analyzed", resourceCulture);
            }
        }
        
        public static string Report_Facts_Drive {
            get {
                return ResourceManager.GetString("Report_Facts_Drive", resourceCulture);
            }
        }
        
        public static string Report_Facts_DriveValue {
            get {
                return ResourceManager.GetString("Report_Facts_DriveValue", resourceCulture);
            }
        }
        
        public static string Report_Facts_Finished {
            get {
                return ResourceManager.GetString("Report_Facts_Finished", resourceCulture);
            }
        }
        
        public static string Report_FileDialog_Filter {
            get {
                return ResourceManager.GetString("Report_FileDialog_Filter", resourceCulture);
            }
        }
        
        public static string Report_FileDialog_Title {
            get {
                return ResourceManager.GetString("Report_FileDialog_Title", resourceCulture);
            }
        }
        
        public static string Report_NotWritten_Cancelled {
            get {
                return ResourceManager.GetString("Report_NotWritten_Cancelled", resourceCulture);
            }
        }
        
        public static string Report_Pdf_FileDialog_Filter {
            get {
                return ResourceManager.GetString("Report_Pdf_FileDialog_Filter", resourceCulture);
            }
        }
        
        public static string Report_Pdf_Page {
            get {
                return ResourceManager.GetString("Report_Pdf_Page", resourceCulture);
            }
        }
        
        public static string Report_Scope {
            get {
                return ResourceManager.GetString("Report_Scope", resourceCulture);
            }
        }
        
        public static string Report_Share {
            get {
                return ResourceManager.GetString("Report_Share", resourceCulture);
            }
        }
        
        public static string Report_Space_Title {
            get {
                return ResourceManager.GetString("Report_Space_Title", resourceCulture);
            }
        }
        
        public static string Report_Terms {
            get {
                return ResourceManager.GetString("Report_Terms", resourceCulture);
            }
        }
        
        public static string Report_Truncated {
            get {
                return ResourceManager.GetString("Report_Truncated", resourceCulture);
            }
        }
        
        public static string Report_WaitingForAnalysis {
            get {
                return ResourceManager.GetString("Report_WaitingForAnalysis", resourceCulture);
            }
        }
        
        public static string Report_Written {
            get {
                return ResourceManager.GetString("Report_Written", resourceCulture);
            }
        }
        
        public static string Restore_Conflict_Cancel {
            get {
                return ResourceManager.GetString("Restore_Conflict_Cancel", resourceCulture);
            }
        }
        
        public static string Restore_Conflict_KeepBoth {
            get {
                return ResourceManager.GetString("Restore_Conflict_KeepBoth", resourceCulture);
            }
        }
        
        public static string Restore_Conflict_Replace {
            get {
                return ResourceManager.GetString("Restore_Conflict_Replace", resourceCulture);
            }
        }
        
        public static string Restore_Conflict_Skip {
            get {
                return ResourceManager.GetString("Restore_Conflict_Skip", resourceCulture);
            }
        }
        
        public static string Restore_Conflict_Text {
            get {
                return ResourceManager.GetString("Restore_Conflict_Text", resourceCulture);
            }
        }
        
        public static string Restore_Conflict_Title {
            get {
                return ResourceManager.GetString("Restore_Conflict_Title", resourceCulture);
            }
        }
        
        public static string Restore_CopyFailed {
            get {
                return ResourceManager.GetString("Restore_CopyFailed", resourceCulture);
            }
        }
        
        public static string Restore_FolderDialog_Title {
            get {
                return ResourceManager.GetString("Restore_FolderDialog_Title", resourceCulture);
            }
        }
        
        public static string Result_Archive {
            get {
                return ResourceManager.GetString("Result_Archive", resourceCulture);
            }
        }
        
        public static string Result_Cancel {
            get {
                return ResourceManager.GetString("Result_Cancel", resourceCulture);
            }
        }
        
        public static string Result_Cancel_ToolTip {
            get {
                return ResourceManager.GetString("Result_Cancel_ToolTip", resourceCulture);
            }
        }
        
        public static string Result_Cancelled {
            get {
                return ResourceManager.GetString("Result_Cancelled", resourceCulture);
            }
        }
        
        public static string Result_Close {
            get {
                return ResourceManager.GetString("Result_Close", resourceCulture);
            }
        }
        
        public static string Result_Close_Question {
            get {
                return ResourceManager.GetString("Result_Close_Question", resourceCulture);
            }
        }
        
        public static string Result_Close_Question_Running {
            get {
                return ResourceManager.GetString("Result_Close_Question_Running", resourceCulture);
            }
        }
        
        public static string Result_Close_Question_Saved {
            get {
                return ResourceManager.GetString("Result_Close_Question_Saved", resourceCulture);
            }
        }
        
        public static string Result_Close_Title {
            get {
                return ResourceManager.GetString("Result_Close_Title", resourceCulture);
            }
        }
        
        public static string Result_Close_ToolTip {
            get {
                return ResourceManager.GetString("Result_Close_ToolTip", resourceCulture);
            }
        }
        
        public static string Result_CloseResult {
            get {
                return ResourceManager.GetString("Result_CloseResult", resourceCulture);
            }
        }
        
        public static string Result_Compare {
            get {
                return ResourceManager.GetString("Result_Compare", resourceCulture);
            }
        }
        
        public static string Result_Compare_None {
            get {
                return ResourceManager.GetString("Result_Compare_None", resourceCulture);
            }
        }
        
        public static string Result_Compare_ToolTip {
            get {
                return ResourceManager.GetString("Result_Compare_ToolTip", resourceCulture);
            }
        }
        
        public static string Result_Duplicates_Found {
            get {
                return ResourceManager.GetString("Result_Duplicates_Found", resourceCulture);
            }
        }
        
        public static string Result_Duplicates_None {
            get {
                return ResourceManager.GetString("Result_Duplicates_None", resourceCulture);
            }
        }
        
        public static string Result_Duplicates_Owned {
            get {
                return ResourceManager.GetString("Result_Duplicates_Owned", resourceCulture);
            }
        }
        
        public static string Result_Failed {
            get {
                return ResourceManager.GetString("Result_Failed", resourceCulture);
            }
        }
        
        public static string Result_Head_Analysis {
            get {
                return ResourceManager.GetString("Result_Head_Analysis", resourceCulture);
            }
        }
        
        public static string Result_Head_FinishedAt {
            get {
                return ResourceManager.GetString("Result_Head_FinishedAt", resourceCulture);
            }
        }
        
        public static string Result_Head_FinishedOn {
            get {
                return ResourceManager.GetString("Result_Head_FinishedOn", resourceCulture);
            }
        }
        
        public static string Result_Head_Reading {
            get {
                return ResourceManager.GetString("Result_Head_Reading", resourceCulture);
            }
        }
        
        public static string Result_Head_ReportWritten {
            get {
                return ResourceManager.GetString("Result_Head_ReportWritten", resourceCulture);
            }
        }
        
        public static string Result_Head_RunningPercent {
            get {
                return ResourceManager.GetString("Result_Head_RunningPercent", resourceCulture);
            }
        }
        
        public static string Result_Head_Waiting {
            get {
                return ResourceManager.GetString("Result_Head_Waiting", resourceCulture);
            }
        }
        
        public static string Result_HoursAgo {
            get {
                return ResourceManager.GetString("Result_HoursAgo", resourceCulture);
            }
        }
        
        public static string Result_JustNow {
            get {
                return ResourceManager.GetString("Result_JustNow", resourceCulture);
            }
        }
        
        public static string Result_Keep {
            get {
                return ResourceManager.GetString("Result_Keep", resourceCulture);
            }
        }
        
        public static string Result_Keep_ToolTip {
            get {
                return ResourceManager.GetString("Result_Keep_ToolTip", resourceCulture);
            }
        }
        
        public static string Result_Marked {
            get {
                return ResourceManager.GetString("Result_Marked", resourceCulture);
            }
        }
        
        public static string Result_MinutesAgo {
            get {
                return ResourceManager.GetString("Result_MinutesAgo", resourceCulture);
            }
        }
        
        public static string Result_OpenFilesFound {
            get {
                return ResourceManager.GetString("Result_OpenFilesFound", resourceCulture);
            }
        }
        
        public static string Result_OpenFilesFoundOne {
            get {
                return ResourceManager.GetString("Result_OpenFilesFoundOne", resourceCulture);
            }
        }
        
        public static string Result_Reading {
            get {
                return ResourceManager.GetString("Result_Reading", resourceCulture);
            }
        }
        
        public static string Result_Report {
            get {
                return ResourceManager.GetString("Result_Report", resourceCulture);
            }
        }
        
        public static string Result_Report_ToolTip {
            get {
                return ResourceManager.GetString("Result_Report_ToolTip", resourceCulture);
            }
        }
        
        public static string Result_RunAgain {
            get {
                return ResourceManager.GetString("Result_RunAgain", resourceCulture);
            }
        }
        
        public static string Result_RunAgain_ToolTip {
            get {
                return ResourceManager.GetString("Result_RunAgain_ToolTip", resourceCulture);
            }
        }
        
        public static string Result_Running {
            get {
                return ResourceManager.GetString("Result_Running", resourceCulture);
            }
        }
        
        public static string Result_SaveAs {
            get {
                return ResourceManager.GetString("Result_SaveAs", resourceCulture);
            }
        }
        
        public static string Result_SaveAs_Title {
            get {
                return ResourceManager.GetString("Result_SaveAs_Title", resourceCulture);
            }
        }
        
        public static string Result_SavedIn {
            get {
                return ResourceManager.GetString("Result_SavedIn", resourceCulture);
            }
        }
        
        public static string Result_SavedNoFile {
            get {
                return ResourceManager.GetString("Result_SavedNoFile", resourceCulture);
            }
        }
        
        public static string Result_SavedOn {
            get {
                return ResourceManager.GetString("Result_SavedOn", resourceCulture);
            }
        }
        
        public static string Result_Search {
            get {
                return ResourceManager.GetString("Result_Search", resourceCulture);
            }
        }
        
        public static string Result_Security {
            get {
                return ResourceManager.GetString("Result_Security", resourceCulture);
            }
        }
        
        public static string Result_SpaceAnalysis {
            get {
                return ResourceManager.GetString("Result_SpaceAnalysis", resourceCulture);
            }
        }
        
        public static string Result_Stale {
            get {
                return ResourceManager.GetString("Result_Stale", resourceCulture);
            }
        }
        
        public static string Result_Start {
            get {
                return ResourceManager.GetString("Result_Start", resourceCulture);
            }
        }
        
        public static string Result_Start_ToolTip {
            get {
                return ResourceManager.GetString("Result_Start_ToolTip", resourceCulture);
            }
        }
        
        public static string Result_Waiting {
            get {
                return ResourceManager.GetString("Result_Waiting", resourceCulture);
            }
        }
        
        public static string ResultCap_Evicted {
            get {
                return ResourceManager.GetString("ResultCap_Evicted", resourceCulture);
            }
        }
        
        public static string ResultCap_Evicted_Dismiss {
            get {
                return ResourceManager.GetString("ResultCap_Evicted_Dismiss", resourceCulture);
            }
        }
        
        public static string ResultSearch_Description {
            get {
                return ResourceManager.GetString("ResultSearch_Description", resourceCulture);
            }
        }
        
        public static string ResultSearch_DetailHeader {
            get {
                return ResourceManager.GetString("ResultSearch_DetailHeader", resourceCulture);
            }
        }
        
        public static string ResultSearch_Empty_Text {
            get {
                return ResourceManager.GetString("ResultSearch_Empty_Text", resourceCulture);
            }
        }
        
        public static string ResultSearch_Empty_Title {
            get {
                return ResourceManager.GetString("ResultSearch_Empty_Title", resourceCulture);
            }
        }
        
        public static string ResultSearch_NoResults_Text {
            get {
                return ResourceManager.GetString("ResultSearch_NoResults_Text", resourceCulture);
            }
        }
        
        public static string ResultSearch_NoResults_Title {
            get {
                return ResourceManager.GetString("ResultSearch_NoResults_Title", resourceCulture);
            }
        }
        
        public static string ResultSearch_Ready_Text {
            get {
                return ResourceManager.GetString("ResultSearch_Ready_Text", resourceCulture);
            }
        }
        
        public static string ResultSearch_Ready_Title {
            get {
                return ResourceManager.GetString("ResultSearch_Ready_Title", resourceCulture);
            }
        }
        
        public static string ResultSearch_ResultHeader {
            get {
                return ResourceManager.GetString("ResultSearch_ResultHeader", resourceCulture);
            }
        }
        
        public static string ResultSearch_Summary {
            get {
                return ResourceManager.GetString("ResultSearch_Summary", resourceCulture);
            }
        }
        
        public static string ResultSearch_Summary_Truncated {
            get {
                return ResourceManager.GetString("ResultSearch_Summary_Truncated", resourceCulture);
            }
        }
        
        public static string ResultSearch_Title {
            get {
                return ResourceManager.GetString("ResultSearch_Title", resourceCulture);
            }
        }
        
        public static string RiskLevel_High {
            get {
                return ResourceManager.GetString("RiskLevel_High", resourceCulture);
            }
        }
        
        public static string RiskLevel_Low {
            get {
                return ResourceManager.GetString("RiskLevel_Low", resourceCulture);
            }
        }
        
        public static string RiskLevel_Medium {
            get {
                return ResourceManager.GetString("RiskLevel_Medium", resourceCulture);
            }
        }
        
        public static string RiskLevel_Safe {
            get {
                return ResourceManager.GetString("RiskLevel_Safe", resourceCulture);
            }
        }
        
        public static string Runs_Earlier {
            get {
                return ResourceManager.GetString("Runs_Earlier", resourceCulture);
            }
        }
        
        public static string Runs_Later {
            get {
                return ResourceManager.GetString("Runs_Later", resourceCulture);
            }
        }
        
        public static string Runs_None {
            get {
                return ResourceManager.GetString("Runs_None", resourceCulture);
            }
        }
        
        public static string Runs_Running {
            get {
                return ResourceManager.GetString("Runs_Running", resourceCulture);
            }
        }
        
        public static string Runs_Show {
            get {
                return ResourceManager.GetString("Runs_Show", resourceCulture);
            }
        }
        
        public static string Runs_ToolTip {
            get {
                return ResourceManager.GetString("Runs_ToolTip", resourceCulture);
            }
        }
        
        public static string Save_Saved {
            get {
                return ResourceManager.GetString("Save_Saved", resourceCulture);
            }
        }
        
        public static string ScanProgress_Skeleton_Caption {
            get {
                return ResourceManager.GetString("ScanProgress_Skeleton_Caption", resourceCulture);
            }
        }
        
        public static string ScanProgressControl_DataNotAccessible {
            get {
                return ResourceManager.GetString("ScanProgressControl_DataNotAccessible", resourceCulture);
            }
        }
        
        public static string ScanProgressControl_EmptyFolder {
            get {
                return ResourceManager.GetString("ScanProgressControl_EmptyFolder", resourceCulture);
            }
        }
        
        public static string ScanProgressControl_NoData {
            get {
                return ResourceManager.GetString("ScanProgressControl_NoData", resourceCulture);
            }
        }
        
        public static string ScrExport_File_Header {
            get {
                return ResourceManager.GetString("ScrExport_File_Header", resourceCulture);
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
        
        public static string ScrExportDialog_Explanation {
            get {
                return ResourceManager.GetString("ScrExportDialog_Explanation", resourceCulture);
            }
        }
        
        public static string ScrExportDialog_Title {
            get {
                return ResourceManager.GetString("ScrExportDialog_Title", resourceCulture);
            }
        }
        
        public static string Search_Age_Hours {
            get {
                return ResourceManager.GetString("Search_Age_Hours", resourceCulture);
            }
        }
        
        public static string Search_Age_Minutes {
            get {
                return ResourceManager.GetString("Search_Age_Minutes", resourceCulture);
            }
        }
        
        public static string Search_Age_Seconds {
            get {
                return ResourceManager.GetString("Search_Age_Seconds", resourceCulture);
            }
        }
        
        public static string Search_Any {
            get {
                return ResourceManager.GetString("Search_Any", resourceCulture);
            }
        }
        
        public static string Search_Attr_Archive {
            get {
                return ResourceManager.GetString("Search_Attr_Archive", resourceCulture);
            }
        }
        
        public static string Search_Attr_Compressed {
            get {
                return ResourceManager.GetString("Search_Attr_Compressed", resourceCulture);
            }
        }
        
        public static string Search_Attr_Encrypted {
            get {
                return ResourceManager.GetString("Search_Attr_Encrypted", resourceCulture);
            }
        }
        
        public static string Search_Attr_Hidden {
            get {
                return ResourceManager.GetString("Search_Attr_Hidden", resourceCulture);
            }
        }
        
        public static string Search_Attr_ReadOnly {
            get {
                return ResourceManager.GetString("Search_Attr_ReadOnly", resourceCulture);
            }
        }
        
        public static string Search_Attr_System {
            get {
                return ResourceManager.GetString("Search_Attr_System", resourceCulture);
            }
        }
        
        public static string Search_Cancel {
            get {
                return ResourceManager.GetString("Search_Cancel", resourceCulture);
            }
        }
        
        public static string Search_CaseSensitive {
            get {
                return ResourceManager.GetString("Search_CaseSensitive", resourceCulture);
            }
        }
        
        public static string Search_Chip_Contents {
            get {
                return ResourceManager.GetString("Search_Chip_Contents", resourceCulture);
            }
        }
        
        public static string Search_Clear {
            get {
                return ResourceManager.GetString("Search_Clear", resourceCulture);
            }
        }
        
        public static string Search_ContentField {
            get {
                return ResourceManager.GetString("Search_ContentField", resourceCulture);
            }
        }
        
        public static string Search_ContentMetricsFormat {
            get {
                return ResourceManager.GetString("Search_ContentMetricsFormat", resourceCulture);
            }
        }
        
        public static string Search_Contents_Enable {
            get {
                return ResourceManager.GetString("Search_Contents_Enable", resourceCulture);
            }
        }
        
        public static string Search_Contents_Group {
            get {
                return ResourceManager.GetString("Search_Contents_Group", resourceCulture);
            }
        }
        
        public static string Search_Contents_Hint {
            get {
                return ResourceManager.GetString("Search_Contents_Hint", resourceCulture);
            }
        }
        
        public static string Search_Contents_Placeholder {
            get {
                return ResourceManager.GetString("Search_Contents_Placeholder", resourceCulture);
            }
        }
        
        public static string Search_CopyPath {
            get {
                return ResourceManager.GetString("Search_CopyPath", resourceCulture);
            }
        }
    }
}
