namespace MelsaRa.DiskCommander.WinApp.Properties {
    public partial class Resources {
        
        public static string TabItem_MarkedFiles {
            get {
                return ResourceManager.GetString("TabItem_MarkedFiles", resourceCulture);
            }
        }
        
        public static string TabItem_OpenFiles {
            get {
                return ResourceManager.GetString("TabItem_OpenFiles", resourceCulture);
            }
        }
        
        public static string TabItem_Preview {
            get {
                return ResourceManager.GetString("TabItem_Preview", resourceCulture);
            }
        }
        
        public static string TabItem_Sunburst {
            get {
                return ResourceManager.GetString("TabItem_Sunburst", resourceCulture);
            }
        }
        
        public static string TabItem_TreeMap {
            get {
                return ResourceManager.GetString("TabItem_TreeMap", resourceCulture);
            }
        }
        
        public static string TabItem_UsedSpaceStats {
            get {
                return ResourceManager.GetString("TabItem_UsedSpaceStats", resourceCulture);
            }
        }
        
        public static string Thumbnails_Cancelled {
            get {
                return ResourceManager.GetString("Thumbnails_Cancelled", resourceCulture);
            }
        }
        
        public static string Thumbnails_Explanation {
            get {
                return ResourceManager.GetString("Thumbnails_Explanation", resourceCulture);
            }
        }
        
        public static string Thumbnails_Finished {
            get {
                return ResourceManager.GetString("Thumbnails_Finished", resourceCulture);
            }
        }
        
        public static string Thumbnails_Keep {
            get {
                return ResourceManager.GetString("Thumbnails_Keep", resourceCulture);
            }
        }
        
        public static string Thumbnails_KeepVerb {
            get {
                return ResourceManager.GetString("Thumbnails_KeepVerb", resourceCulture);
            }
        }
        
        public static string Thumbnails_NoPictures {
            get {
                return ResourceManager.GetString("Thumbnails_NoPictures", resourceCulture);
            }
        }
        
        public static string Thumbnails_Question {
            get {
                return ResourceManager.GetString("Thumbnails_Question", resourceCulture);
            }
        }
        
        public static string Thumbnails_Remove_Question {
            get {
                return ResourceManager.GetString("Thumbnails_Remove_Question", resourceCulture);
            }
        }
        
        public static string Thumbnails_RemoveVerb {
            get {
                return ResourceManager.GetString("Thumbnails_RemoveVerb", resourceCulture);
            }
        }
        
        public static string Thumbnails_Running {
            get {
                return ResourceManager.GetString("Thumbnails_Running", resourceCulture);
            }
        }
        
        public static string Thumbnails_StatusNote {
            get {
                return ResourceManager.GetString("Thumbnails_StatusNote", resourceCulture);
            }
        }
        
        public static string Thumbnails_Title {
            get {
                return ResourceManager.GetString("Thumbnails_Title", resourceCulture);
            }
        }
        
        public static string TimeFormatter_AtTime {
            get {
                return ResourceManager.GetString("TimeFormatter_AtTime", resourceCulture);
            }
        }
        
        public static string TimeFormatter_AtTimeWithRelative {
            get {
                return ResourceManager.GetString("TimeFormatter_AtTimeWithRelative", resourceCulture);
            }
        }
        
        public static string TimeFormatter_DateFormat {
            get {
                return ResourceManager.GetString("TimeFormatter_DateFormat", resourceCulture);
            }
        }
        
        public static string TimeFormatter_DayAgo {
            get {
                return ResourceManager.GetString("TimeFormatter_DayAgo", resourceCulture);
            }
        }
        
        public static string TimeFormatter_DaysAgo {
            get {
                return ResourceManager.GetString("TimeFormatter_DaysAgo", resourceCulture);
            }
        }
        
        public static string TimeFormatter_DurationHours {
            get {
                return ResourceManager.GetString("TimeFormatter_DurationHours", resourceCulture);
            }
        }
        
        public static string TimeFormatter_DurationMilliseconds {
            get {
                return ResourceManager.GetString("TimeFormatter_DurationMilliseconds", resourceCulture);
            }
        }
        
        public static string TimeFormatter_DurationMinutes {
            get {
                return ResourceManager.GetString("TimeFormatter_DurationMinutes", resourceCulture);
            }
        }
        
        public static string TimeFormatter_DurationSeconds {
            get {
                return ResourceManager.GetString("TimeFormatter_DurationSeconds", resourceCulture);
            }
        }
        
        public static string TimeFormatter_HourAgo {
            get {
                return ResourceManager.GetString("TimeFormatter_HourAgo", resourceCulture);
            }
        }
        
        public static string TimeFormatter_HoursAgo {
            get {
                return ResourceManager.GetString("TimeFormatter_HoursAgo", resourceCulture);
            }
        }
        
        public static string TimeFormatter_JustNow {
            get {
                return ResourceManager.GetString("TimeFormatter_JustNow", resourceCulture);
            }
        }
        
        public static string TimeFormatter_MinuteAgo {
            get {
                return ResourceManager.GetString("TimeFormatter_MinuteAgo", resourceCulture);
            }
        }
        
        public static string TimeFormatter_MinutesAgo {
            get {
                return ResourceManager.GetString("TimeFormatter_MinutesAgo", resourceCulture);
            }
        }
        
        public static string TimeFormatter_MonthAgo {
            get {
                return ResourceManager.GetString("TimeFormatter_MonthAgo", resourceCulture);
            }
        }
        
        public static string TimeFormatter_MonthsAgo {
            get {
                return ResourceManager.GetString("TimeFormatter_MonthsAgo", resourceCulture);
            }
        }
        
        public static string TimeFormatter_OnDate {
            get {
                return ResourceManager.GetString("TimeFormatter_OnDate", resourceCulture);
            }
        }
        
        public static string TimeFormatter_PointInTime {
            get {
                return ResourceManager.GetString("TimeFormatter_PointInTime", resourceCulture);
            }
        }
        
        public static string TimeFormatter_TimeFormat {
            get {
                return ResourceManager.GetString("TimeFormatter_TimeFormat", resourceCulture);
            }
        }
        
        public static string TimeFormatter_YearAgo {
            get {
                return ResourceManager.GetString("TimeFormatter_YearAgo", resourceCulture);
            }
        }
        
        public static string TimeFormatter_YearsAgo {
            get {
                return ResourceManager.GetString("TimeFormatter_YearsAgo", resourceCulture);
            }
        }
        
        public static string Toolbar_Analyze_ToolTip {
            get {
                return ResourceManager.GetString("Toolbar_Analyze_ToolTip", resourceCulture);
            }
        }
        
        public static string Toolbar_AnalyzeAllDrives {
            get {
                return ResourceManager.GetString("Toolbar_AnalyzeAllDrives", resourceCulture);
            }
        }
        
        public static string Toolbar_CloseBackup {
            get {
                return ResourceManager.GetString("Toolbar_CloseBackup", resourceCulture);
            }
        }
        
        public static string Toolbar_CloseBackup_ToolTip {
            get {
                return ResourceManager.GetString("Toolbar_CloseBackup_ToolTip", resourceCulture);
            }
        }
        
        public static string Toolbar_Connect {
            get {
                return ResourceManager.GetString("Toolbar_Connect", resourceCulture);
            }
        }
        
        public static string Toolbar_Connect_ToolTip {
            get {
                return ResourceManager.GetString("Toolbar_Connect_ToolTip", resourceCulture);
            }
        }
        
        public static string Toolbar_ConnectNetworkDrive {
            get {
                return ResourceManager.GetString("Toolbar_ConnectNetworkDrive", resourceCulture);
            }
        }
        
        public static string Toolbar_ConnectNetworkDrive_ToolTip {
            get {
                return ResourceManager.GetString("Toolbar_ConnectNetworkDrive_ToolTip", resourceCulture);
            }
        }
        
        public static string Toolbar_CopyPath {
            get {
                return ResourceManager.GetString("Toolbar_CopyPath", resourceCulture);
            }
        }
        
        public static string Toolbar_Delete {
            get {
                return ResourceManager.GetString("Toolbar_Delete", resourceCulture);
            }
        }
        
        public static string Toolbar_DiskStatistics {
            get {
                return ResourceManager.GetString("Toolbar_DiskStatistics", resourceCulture);
            }
        }
        
        public static string Toolbar_DoNotUpdateWhenConnected {
            get {
                return ResourceManager.GetString("Toolbar_DoNotUpdateWhenConnected", resourceCulture);
            }
        }
        
        public static string Toolbar_Duplicates {
            get {
                return ResourceManager.GetString("Toolbar_Duplicates", resourceCulture);
            }
        }
        
        public static string Toolbar_FileList {
            get {
                return ResourceManager.GetString("Toolbar_FileList", resourceCulture);
            }
        }
        
        public static string Toolbar_FileListStats {
            get {
                return ResourceManager.GetString("Toolbar_FileListStats", resourceCulture);
            }
        }
        
        public static string Toolbar_FilesInUse_NotHere_ToolTip {
            get {
                return ResourceManager.GetString("Toolbar_FilesInUse_NotHere_ToolTip", resourceCulture);
            }
        }
        
        public static string Toolbar_FilesInUse_ToolTip {
            get {
                return ResourceManager.GetString("Toolbar_FilesInUse_ToolTip", resourceCulture);
            }
        }
        
        public static string Toolbar_FindDuplicates {
            get {
                return ResourceManager.GetString("Toolbar_FindDuplicates", resourceCulture);
            }
        }
        
        public static string Toolbar_FindDuplicates_ToolTip {
            get {
                return ResourceManager.GetString("Toolbar_FindDuplicates_ToolTip", resourceCulture);
            }
        }
        
        public static string Toolbar_FindOwnDuplicates {
            get {
                return ResourceManager.GetString("Toolbar_FindOwnDuplicates", resourceCulture);
            }
        }
        
        public static string Toolbar_FindOwnDuplicates_ToolTip {
            get {
                return ResourceManager.GetString("Toolbar_FindOwnDuplicates_ToolTip", resourceCulture);
            }
        }
        
        public static string Toolbar_FolderListStats {
            get {
                return ResourceManager.GetString("Toolbar_FolderListStats", resourceCulture);
            }
        }
        
        public static string Toolbar_ForgetDrive {
            get {
                return ResourceManager.GetString("Toolbar_ForgetDrive", resourceCulture);
            }
        }
        
        public static string Toolbar_ForgetDrive_ToolTip {
            get {
                return ResourceManager.GetString("Toolbar_ForgetDrive_ToolTip", resourceCulture);
            }
        }
        
        public static string Toolbar_Load_ToolTip {
            get {
                return ResourceManager.GetString("Toolbar_Load_ToolTip", resourceCulture);
            }
        }
        
        public static string Toolbar_MarkedFiles {
            get {
                return ResourceManager.GetString("Toolbar_MarkedFiles", resourceCulture);
            }
        }
        
        public static string Toolbar_MarkedFiles_AsFiles {
            get {
                return ResourceManager.GetString("Toolbar_MarkedFiles_AsFiles", resourceCulture);
            }
        }
        
        public static string Toolbar_MarkedFiles_AsFiles_Tip {
            get {
                return ResourceManager.GetString("Toolbar_MarkedFiles_AsFiles_Tip", resourceCulture);
            }
        }
        
        public static string Toolbar_MarkedFiles_CopyTo {
            get {
                return ResourceManager.GetString("Toolbar_MarkedFiles_CopyTo", resourceCulture);
            }
        }
        
        public static string Toolbar_MarkedFiles_CopyTo_Tip {
            get {
                return ResourceManager.GetString("Toolbar_MarkedFiles_CopyTo_Tip", resourceCulture);
            }
        }
        
        public static string Toolbar_MarkedFiles_Delete_Tip {
            get {
                return ResourceManager.GetString("Toolbar_MarkedFiles_Delete_Tip", resourceCulture);
            }
        }
        
        public static string Toolbar_MarkedFiles_MoveTo {
            get {
                return ResourceManager.GetString("Toolbar_MarkedFiles_MoveTo", resourceCulture);
            }
        }
        
        public static string Toolbar_MarkedFiles_MoveTo_Tip {
            get {
                return ResourceManager.GetString("Toolbar_MarkedFiles_MoveTo_Tip", resourceCulture);
            }
        }
        
        public static string Toolbar_MarkedFiles_UnmarkAll {
            get {
                return ResourceManager.GetString("Toolbar_MarkedFiles_UnmarkAll", resourceCulture);
            }
        }
        
        public static string Toolbar_MarkedFiles_UnmarkAll_Tip {
            get {
                return ResourceManager.GetString("Toolbar_MarkedFiles_UnmarkAll_Tip", resourceCulture);
            }
        }
        
        public static string Toolbar_NavigationPane_ToolTip {
            get {
                return ResourceManager.GetString("Toolbar_NavigationPane_ToolTip", resourceCulture);
            }
        }
        
        public static string Toolbar_NewFolder {
            get {
                return ResourceManager.GetString("Toolbar_NewFolder", resourceCulture);
            }
        }
        
        public static string Toolbar_OtherPane_Copy {
            get {
                return ResourceManager.GetString("Toolbar_OtherPane_Copy", resourceCulture);
            }
        }
        
        public static string Toolbar_OtherPane_Copy_Tip {
            get {
                return ResourceManager.GetString("Toolbar_OtherPane_Copy_Tip", resourceCulture);
            }
        }
        
        public static string Toolbar_OtherPane_Move {
            get {
                return ResourceManager.GetString("Toolbar_OtherPane_Move", resourceCulture);
            }
        }
        
        public static string Toolbar_OtherPane_Move_Tip {
            get {
                return ResourceManager.GetString("Toolbar_OtherPane_Move_Tip", resourceCulture);
            }
        }
        
        public static string Toolbar_OtherPane_NoTarget_Tip {
            get {
                return ResourceManager.GetString("Toolbar_OtherPane_NoTarget_Tip", resourceCulture);
            }
        }
        
        public static string Toolbar_RememberDrive {
            get {
                return ResourceManager.GetString("Toolbar_RememberDrive", resourceCulture);
            }
        }
        
        public static string Toolbar_RememberDrive_ToolTip {
            get {
                return ResourceManager.GetString("Toolbar_RememberDrive_ToolTip", resourceCulture);
            }
        }
        
        public static string Toolbar_Remembering {
            get {
                return ResourceManager.GetString("Toolbar_Remembering", resourceCulture);
            }
        }
        
        public static string Toolbar_Rename {
            get {
                return ResourceManager.GetString("Toolbar_Rename", resourceCulture);
            }
        }
        
        public static string Toolbar_Report_ToolTip {
            get {
                return ResourceManager.GetString("Toolbar_Report_ToolTip", resourceCulture);
            }
        }
        
        public static string Toolbar_RestoreTo {
            get {
                return ResourceManager.GetString("Toolbar_RestoreTo", resourceCulture);
            }
        }
        
        public static string Toolbar_RestoreTo_ToolTip {
            get {
                return ResourceManager.GetString("Toolbar_RestoreTo_ToolTip", resourceCulture);
            }
        }
        
        public static string Toolbar_RestoreToOriginal {
            get {
                return ResourceManager.GetString("Toolbar_RestoreToOriginal", resourceCulture);
            }
        }
        
        public static string Toolbar_RestoreToOriginal_ToolTip {
            get {
                return ResourceManager.GetString("Toolbar_RestoreToOriginal_ToolTip", resourceCulture);
            }
        }
        
        public static string Toolbar_SeeMore {
            get {
                return ResourceManager.GetString("Toolbar_SeeMore", resourceCulture);
            }
        }
        
        public static string Toolbar_Snapshot_Close {
            get {
                return ResourceManager.GetString("Toolbar_Snapshot_Close", resourceCulture);
            }
        }
        
        public static string Toolbar_Snapshot_Load {
            get {
                return ResourceManager.GetString("Toolbar_Snapshot_Load", resourceCulture);
            }
        }
        
        public static string Toolbar_Snapshot_LoadBackup {
            get {
                return ResourceManager.GetString("Toolbar_Snapshot_LoadBackup", resourceCulture);
            }
        }
        
        public static string Toolbar_Snapshot_Save {
            get {
                return ResourceManager.GetString("Toolbar_Snapshot_Save", resourceCulture);
            }
        }
        
        public static string Toolbar_SplitView_ToolTip {
            get {
                return ResourceManager.GetString("Toolbar_SplitView_ToolTip", resourceCulture);
            }
        }
        
        public static string Toolbar_TreeMap {
            get {
                return ResourceManager.GetString("Toolbar_TreeMap", resourceCulture);
            }
        }
        
        public static string Toolbar_UpdateWhenConnected {
            get {
                return ResourceManager.GetString("Toolbar_UpdateWhenConnected", resourceCulture);
            }
        }
        
        public static string Toolbar_UpdateWhenConnected_ToolTip {
            get {
                return ResourceManager.GetString("Toolbar_UpdateWhenConnected_ToolTip", resourceCulture);
            }
        }
        
        public static string ToolsPage_Description {
            get {
                return ResourceManager.GetString("ToolsPage_Description", resourceCulture);
            }
        }
        
        public static string ToolsPage_Title {
            get {
                return ResourceManager.GetString("ToolsPage_Title", resourceCulture);
            }
        }
        
        public static string Tree_Backups {
            get {
                return ResourceManager.GetString("Tree_Backups", resourceCulture);
            }
        }
        
        public static string Tree_DuplicateResultReady {
            get {
                return ResourceManager.GetString("Tree_DuplicateResultReady", resourceCulture);
            }
        }
        
        public static string Tree_DuplicateSearchRunning {
            get {
                return ResourceManager.GetString("Tree_DuplicateSearchRunning", resourceCulture);
            }
        }
        
        public static string Tree_RememberedDrives {
            get {
                return ResourceManager.GetString("Tree_RememberedDrives", resourceCulture);
            }
        }
        
        public static string Tree_RemoteStorages {
            get {
                return ResourceManager.GetString("Tree_RemoteStorages", resourceCulture);
            }
        }
        
        public static string Tree_ScanScheduled {
            get {
                return ResourceManager.GetString("Tree_ScanScheduled", resourceCulture);
            }
        }
        
        public static string TreeMap_CompilingStats_Text {
            get {
                return ResourceManager.GetString("TreeMap_CompilingStats_Text", resourceCulture);
            }
        }
        
        public static string TreeMap_CompilingStats_Title {
            get {
                return ResourceManager.GetString("TreeMap_CompilingStats_Title", resourceCulture);
            }
        }
        
        public static string TreeMap_NotYetAvailable_Text {
            get {
                return ResourceManager.GetString("TreeMap_NotYetAvailable_Text", resourceCulture);
            }
        }
        
        public static string TreeMap_NotYetAvailable_Title {
            get {
                return ResourceManager.GetString("TreeMap_NotYetAvailable_Title", resourceCulture);
            }
        }
        
        public static string TreeMapNodeControl_Elements {
            get {
                return ResourceManager.GetString("TreeMapNodeControl_Elements", resourceCulture);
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
        
        public static string TrialBarControl_RegisterNow {
            get {
                return ResourceManager.GetString("TrialBarControl_RegisterNow", resourceCulture);
            }
        }
        
        public static string UpgradeOffer_DoNotShowAgain {
            get {
                return ResourceManager.GetString("UpgradeOffer_DoNotShowAgain", resourceCulture);
            }
        }
        
        public static string UpgradeOffer_Headline {
            get {
                return ResourceManager.GetString("UpgradeOffer_Headline", resourceCulture);
            }
        }
        
        public static string UsedSpace_CompilingStats_Text {
            get {
                return ResourceManager.GetString("UsedSpace_CompilingStats_Text", resourceCulture);
            }
        }
        
        public static string UsedSpace_CompilingStats_Title {
            get {
                return ResourceManager.GetString("UsedSpace_CompilingStats_Title", resourceCulture);
            }
        }
        
        public static string UsedSpace_NotYetAvailable_Text {
            get {
                return ResourceManager.GetString("UsedSpace_NotYetAvailable_Text", resourceCulture);
            }
        }
        
        public static string UsedSpace_NotYetAvailable_Title {
            get {
                return ResourceManager.GetString("UsedSpace_NotYetAvailable_Title", resourceCulture);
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
        
        public static string VolumeControl_Free {
            get {
                return ResourceManager.GetString("VolumeControl_Free", resourceCulture);
            }
        }
        
        public static string VolumeControl_Total {
            get {
                return ResourceManager.GetString("VolumeControl_Total", resourceCulture);
            }
        }
        
        public static string VolumeControl_Used {
            get {
                return ResourceManager.GetString("VolumeControl_Used", resourceCulture);
            }
        }
        
        public static string WindowsVersion_Codename {
            get {
                return ResourceManager.GetString("WindowsVersion_Codename", resourceCulture);
            }
        }
        
        public static string WindowsVersion_Edition {
            get {
                return ResourceManager.GetString("WindowsVersion_Edition", resourceCulture);
            }
        }
        
        public static string WindowsVersion_OSBuild {
            get {
                return ResourceManager.GetString("WindowsVersion_OSBuild", resourceCulture);
            }
        }
        
        public static string WindowsVersion_SystemType {
            get {
                return ResourceManager.GetString("WindowsVersion_SystemType", resourceCulture);
            }
        }
        
        public static string WindowsVersion_Version {
            get {
                return ResourceManager.GetString("WindowsVersion_Version", resourceCulture);
            }
        }
        
        public static string Yes {
            get {
                return ResourceManager.GetString("Yes", resourceCulture);
            }
        }
    }
}
