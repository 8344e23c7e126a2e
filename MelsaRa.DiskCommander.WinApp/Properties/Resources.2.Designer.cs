namespace MelsaRa.DiskCommander.WinApp.Properties {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    public partial class Resources {

        public static string DiskInfo_HDD {
            get {
                return ResourceManager.GetString("DiskInfo_HDD", resourceCulture);
            }
        }
        
        public static string DiskInfo_HW_BusType {
            get {
                return ResourceManager.GetString("DiskInfo_HW_BusType", resourceCulture);
            }
        }
        
        public static string DiskInfo_HW_Compressed {
            get {
                return ResourceManager.GetString("DiskInfo_HW_Compressed", resourceCulture);
            }
        }
        
        public static string DiskInfo_HW_ControllerInfo {
            get {
                return ResourceManager.GetString("DiskInfo_HW_ControllerInfo", resourceCulture);
            }
        }
        
        public static string DiskInfo_HW_DeviceID {
            get {
                return ResourceManager.GetString("DiskInfo_HW_DeviceID", resourceCulture);
            }
        }
        
        public static string DiskInfo_HW_FirmwareVersion {
            get {
                return ResourceManager.GetString("DiskInfo_HW_FirmwareVersion", resourceCulture);
            }
        }
        
        public static string DiskInfo_HW_InterfaceType {
            get {
                return ResourceManager.GetString("DiskInfo_HW_InterfaceType", resourceCulture);
            }
        }
        
        public static string DiskInfo_HW_LogicalBlockSize {
            get {
                return ResourceManager.GetString("DiskInfo_HW_LogicalBlockSize", resourceCulture);
            }
        }
        
        public static string DiskInfo_HW_Manufacturer {
            get {
                return ResourceManager.GetString("DiskInfo_HW_Manufacturer", resourceCulture);
            }
        }
        
        public static string DiskInfo_HW_MediaType {
            get {
                return ResourceManager.GetString("DiskInfo_HW_MediaType", resourceCulture);
            }
        }
        
        public static string DiskInfo_HW_Model {
            get {
                return ResourceManager.GetString("DiskInfo_HW_Model", resourceCulture);
            }
        }
        
        public static string DiskInfo_HW_NotAvailable {
            get {
                return ResourceManager.GetString("DiskInfo_HW_NotAvailable", resourceCulture);
            }
        }
        
        public static string DiskInfo_HW_PartitionCount {
            get {
                return ResourceManager.GetString("DiskInfo_HW_PartitionCount", resourceCulture);
            }
        }
        
        public static string DiskInfo_HW_PartitionStyle {
            get {
                return ResourceManager.GetString("DiskInfo_HW_PartitionStyle", resourceCulture);
            }
        }
        
        public static string DiskInfo_HW_PhysicalBlockSize {
            get {
                return ResourceManager.GetString("DiskInfo_HW_PhysicalBlockSize", resourceCulture);
            }
        }
        
        public static string DiskInfo_HW_PNPDeviceID {
            get {
                return ResourceManager.GetString("DiskInfo_HW_PNPDeviceID", resourceCulture);
            }
        }
        
        public static string DiskInfo_HW_PowerOnHours {
            get {
                return ResourceManager.GetString("DiskInfo_HW_PowerOnHours", resourceCulture);
            }
        }
        
        public static string DiskInfo_HW_SerialNumber {
            get {
                return ResourceManager.GetString("DiskInfo_HW_SerialNumber", resourceCulture);
            }
        }
        
        public static string DiskInfo_HW_SmartStatus {
            get {
                return ResourceManager.GetString("DiskInfo_HW_SmartStatus", resourceCulture);
            }
        }
        
        public static string DiskInfo_HW_Status {
            get {
                return ResourceManager.GetString("DiskInfo_HW_Status", resourceCulture);
            }
        }
        
        public static string DiskInfo_HW_SupportedFeatures {
            get {
                return ResourceManager.GetString("DiskInfo_HW_SupportedFeatures", resourceCulture);
            }
        }
        
        public static string DiskInfo_HW_SupportsCompression {
            get {
                return ResourceManager.GetString("DiskInfo_HW_SupportsCompression", resourceCulture);
            }
        }
        
        public static string DiskInfo_HW_Temperature {
            get {
                return ResourceManager.GetString("DiskInfo_HW_Temperature", resourceCulture);
            }
        }
        
        public static string DiskInfo_HW_TotalSectors {
            get {
                return ResourceManager.GetString("DiskInfo_HW_TotalSectors", resourceCulture);
            }
        }
        
        public static string DiskInfo_HW_VolumeSerialNumber {
            get {
                return ResourceManager.GetString("DiskInfo_HW_VolumeSerialNumber", resourceCulture);
            }
        }
        
        public static string DiskInfo_Loading_Text {
            get {
                return ResourceManager.GetString("DiskInfo_Loading_Text", resourceCulture);
            }
        }
        
        public static string DiskInfo_Loading_Title {
            get {
                return ResourceManager.GetString("DiskInfo_Loading_Title", resourceCulture);
            }
        }
        
        public static string DiskInfo_MFTSize {
            get {
                return ResourceManager.GetString("DiskInfo_MFTSize", resourceCulture);
            }
        }
        
        public static string DiskInfo_MovedFiles {
            get {
                return ResourceManager.GetString("DiskInfo_MovedFiles", resourceCulture);
            }
        }
        
        public static string DiskInfo_Name {
            get {
                return ResourceManager.GetString("DiskInfo_Name", resourceCulture);
            }
        }
        
        public static string DiskInfo_NameColumn {
            get {
                return ResourceManager.GetString("DiskInfo_NameColumn", resourceCulture);
            }
        }
        
        public static string DiskInfo_NoLabel {
            get {
                return ResourceManager.GetString("DiskInfo_NoLabel", resourceCulture);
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
        
        public static string DiskInfo_NotYetAvailable_Text {
            get {
                return ResourceManager.GetString("DiskInfo_NotYetAvailable_Text", resourceCulture);
            }
        }
        
        public static string DiskInfo_NotYetAvailable_Title {
            get {
                return ResourceManager.GetString("DiskInfo_NotYetAvailable_Title", resourceCulture);
            }
        }
        
        public static string DiskInfo_Run {
            get {
                return ResourceManager.GetString("DiskInfo_Run", resourceCulture);
            }
        }
        
        public static string DiskInfo_Run_Running {
            get {
                return ResourceManager.GetString("DiskInfo_Run_Running", resourceCulture);
            }
        }
        
        public static string DiskInfo_Run_Took {
            get {
                return ResourceManager.GetString("DiskInfo_Run_Took", resourceCulture);
            }
        }
        
        public static string DiskInfo_SCM {
            get {
                return ResourceManager.GetString("DiskInfo_SCM", resourceCulture);
            }
        }
        
        public static string DiskInfo_SectorsPerCluster {
            get {
                return ResourceManager.GetString("DiskInfo_SectorsPerCluster", resourceCulture);
            }
        }
        
        public static string DiskInfo_SerialNumber {
            get {
                return ResourceManager.GetString("DiskInfo_SerialNumber", resourceCulture);
            }
        }
        
        public static string DiskInfo_Size {
            get {
                return ResourceManager.GetString("DiskInfo_Size", resourceCulture);
            }
        }
        
        public static string DiskInfo_SizeColumn {
            get {
                return ResourceManager.GetString("DiskInfo_SizeColumn", resourceCulture);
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
        
        public static string DiskInfo_UsedColumn {
            get {
                return ResourceManager.GetString("DiskInfo_UsedColumn", resourceCulture);
            }
        }
        
        public static string DiskInfo_UsedSpace {
            get {
                return ResourceManager.GetString("DiskInfo_UsedSpace", resourceCulture);
            }
        }
        
        public static string DiskStatistics_Categories_Header {
            get {
                return ResourceManager.GetString("DiskStatistics_Categories_Header", resourceCulture);
            }
        }
        
        public static string DiskStatistics_CompilingStats_Text {
            get {
                return ResourceManager.GetString("DiskStatistics_CompilingStats_Text", resourceCulture);
            }
        }
        
        public static string DiskStatistics_CompilingStats_Title {
            get {
                return ResourceManager.GetString("DiskStatistics_CompilingStats_Title", resourceCulture);
            }
        }
        
        public static string DiskStatistics_FileAge_Header {
            get {
                return ResourceManager.GetString("DiskStatistics_FileAge_Header", resourceCulture);
            }
        }
        
        public static string DiskStatistics_FileTypeUsage_Header {
            get {
                return ResourceManager.GetString("DiskStatistics_FileTypeUsage_Header", resourceCulture);
            }
        }
        
        public static string DiskStatistics_NotYetAvailable_Text {
            get {
                return ResourceManager.GetString("DiskStatistics_NotYetAvailable_Text", resourceCulture);
            }
        }
        
        public static string DiskStatistics_NotYetAvailable_Title {
            get {
                return ResourceManager.GetString("DiskStatistics_NotYetAvailable_Title", resourceCulture);
            }
        }
        
        public static string DiskStatistics_TopFiles_Header {
            get {
                return ResourceManager.GetString("DiskStatistics_TopFiles_Header", resourceCulture);
            }
        }
        
        public static string DiskStatistics_TopFolders_Header {
            get {
                return ResourceManager.GetString("DiskStatistics_TopFolders_Header", resourceCulture);
            }
        }
        
        public static string DiskStatistics_UsedSpace_Header {
            get {
                return ResourceManager.GetString("DiskStatistics_UsedSpace_Header", resourceCulture);
            }
        }
        
        public static string DiskUsageControl_PercentUsed {
            get {
                return ResourceManager.GetString("DiskUsageControl_PercentUsed", resourceCulture);
            }
        }
        
        public static string DiskUsageControl_PercentUsed_Less1 {
            get {
                return ResourceManager.GetString("DiskUsageControl_PercentUsed_Less1", resourceCulture);
            }
        }
        
        public static string DragDrop_CopyingFiles {
            get {
                return ResourceManager.GetString("DragDrop_CopyingFiles", resourceCulture);
            }
        }
        
        public static string DragDrop_Error_InvalidContent {
            get {
                return ResourceManager.GetString("DragDrop_Error_InvalidContent", resourceCulture);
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
        
        public static string DragDrop_Menu_Cancel {
            get {
                return ResourceManager.GetString("DragDrop_Menu_Cancel", resourceCulture);
            }
        }
        
        public static string DragDrop_Menu_CopyHere {
            get {
                return ResourceManager.GetString("DragDrop_Menu_CopyHere", resourceCulture);
            }
        }
        
        public static string DragDrop_Menu_LinkHere {
            get {
                return ResourceManager.GetString("DragDrop_Menu_LinkHere", resourceCulture);
            }
        }
        
        public static string DragDrop_Menu_MoveHere {
            get {
                return ResourceManager.GetString("DragDrop_Menu_MoveHere", resourceCulture);
            }
        }
        
        public static string DragDrop_MovingFiles {
            get {
                return ResourceManager.GetString("DragDrop_MovingFiles", resourceCulture);
            }
        }
        
        public static string DragDrop_ShortcutName {
            get {
                return ResourceManager.GetString("DragDrop_ShortcutName", resourceCulture);
            }
        }
        
        public static string Drive {
            get {
                return ResourceManager.GetString("Drive", resourceCulture);
            }
        }
        
        public static string DriveSpaceFreeOf {
            get {
                return ResourceManager.GetString("DriveSpaceFreeOf", resourceCulture);
            }
        }
        
        public static string Dup_Action_Mark {
            get {
                return ResourceManager.GetString("Dup_Action_Mark", resourceCulture);
            }
        }
        
        public static string Dup_Chip_CloudFiles {
            get {
                return ResourceManager.GetString("Dup_Chip_CloudFiles", resourceCulture);
            }
        }
        
        public static string Dup_Chip_CloudFiles_Include {
            get {
                return ResourceManager.GetString("Dup_Chip_CloudFiles_Include", resourceCulture);
            }
        }
        
        public static string Dup_Chip_CloudFiles_Skip {
            get {
                return ResourceManager.GetString("Dup_Chip_CloudFiles_Skip", resourceCulture);
            }
        }
        
        public static string Dup_Chip_Compare {
            get {
                return ResourceManager.GetString("Dup_Chip_Compare", resourceCulture);
            }
        }
        
        public static string Dup_Chip_Compare_Clear {
            get {
                return ResourceManager.GetString("Dup_Chip_Compare_Clear", resourceCulture);
            }
        }
        
        public static string Dup_Chip_Compare_None {
            get {
                return ResourceManager.GetString("Dup_Chip_Compare_None", resourceCulture);
            }
        }
        
        public static string Dup_Chip_Compare_Pick {
            get {
                return ResourceManager.GetString("Dup_Chip_Compare_Pick", resourceCulture);
            }
        }
        
        public static string Dup_Chip_Compare_Tip {
            get {
                return ResourceManager.GetString("Dup_Chip_Compare_Tip", resourceCulture);
            }
        }
        
        public static string Dup_Chip_Compare_Value {
            get {
                return ResourceManager.GetString("Dup_Chip_Compare_Value", resourceCulture);
            }
        }
        
        public static string Dup_Chip_Exclusions {
            get {
                return ResourceManager.GetString("Dup_Chip_Exclusions", resourceCulture);
            }
        }
        
        public static string Dup_Chip_Exclusions_Count {
            get {
                return ResourceManager.GetString("Dup_Chip_Exclusions_Count", resourceCulture);
            }
        }
        
        public static string Dup_Chip_Exclusions_None {
            get {
                return ResourceManager.GetString("Dup_Chip_Exclusions_None", resourceCulture);
            }
        }
        
        public static string Dup_Chip_Exclusions_One {
            get {
                return ResourceManager.GetString("Dup_Chip_Exclusions_One", resourceCulture);
            }
        }
        
        public static string Dup_Chip_Keep {
            get {
                return ResourceManager.GetString("Dup_Chip_Keep", resourceCulture);
            }
        }
        
        public static string Dup_Chip_MinSize {
            get {
                return ResourceManager.GetString("Dup_Chip_MinSize", resourceCulture);
            }
        }
        
        public static string Dup_Chip_Places {
            get {
                return ResourceManager.GetString("Dup_Chip_Places", resourceCulture);
            }
        }
        
        public static string Dup_Chip_Sort {
            get {
                return ResourceManager.GetString("Dup_Chip_Sort", resourceCulture);
            }
        }
        
        public static string Dup_Chip_Types {
            get {
                return ResourceManager.GetString("Dup_Chip_Types", resourceCulture);
            }
        }
        
        public static string Dup_Chip_Types_All {
            get {
                return ResourceManager.GetString("Dup_Chip_Types_All", resourceCulture);
            }
        }
        
        public static string Dup_Chip_Types_Own {
            get {
                return ResourceManager.GetString("Dup_Chip_Types_Own", resourceCulture);
            }
        }
        
        public static string Dup_CleanUp_Back {
            get {
                return ResourceManager.GetString("Dup_CleanUp_Back", resourceCulture);
            }
        }
        
        public static string Dup_CleanUp_Choose_Hint {
            get {
                return ResourceManager.GetString("Dup_CleanUp_Choose_Hint", resourceCulture);
            }
        }
        
        public static string Dup_CleanUp_Hardlink_Con {
            get {
                return ResourceManager.GetString("Dup_CleanUp_Hardlink_Con", resourceCulture);
            }
        }
        
        public static string Dup_CleanUp_Hardlink_Pro {
            get {
                return ResourceManager.GetString("Dup_CleanUp_Hardlink_Pro", resourceCulture);
            }
        }
        
        public static string Dup_CleanUp_Mark_Con {
            get {
                return ResourceManager.GetString("Dup_CleanUp_Mark_Con", resourceCulture);
            }
        }
        
        public static string Dup_CleanUp_Mark_Pro {
            get {
                return ResourceManager.GetString("Dup_CleanUp_Mark_Pro", resourceCulture);
            }
        }
        
        public static string Dup_CleanUp_Move_Con {
            get {
                return ResourceManager.GetString("Dup_CleanUp_Move_Con", resourceCulture);
            }
        }
        
        public static string Dup_CleanUp_Move_Pro {
            get {
                return ResourceManager.GetString("Dup_CleanUp_Move_Pro", resourceCulture);
            }
        }
        
        public static string Dup_CleanUp_Permanent_Con {
            get {
                return ResourceManager.GetString("Dup_CleanUp_Permanent_Con", resourceCulture);
            }
        }
        
        public static string Dup_CleanUp_Permanent_Pro {
            get {
                return ResourceManager.GetString("Dup_CleanUp_Permanent_Pro", resourceCulture);
            }
        }
        
        public static string Dup_CleanUp_Recommended {
            get {
                return ResourceManager.GetString("Dup_CleanUp_Recommended", resourceCulture);
            }
        }
        
        public static string Dup_CleanUp_Recycle_Con {
            get {
                return ResourceManager.GetString("Dup_CleanUp_Recycle_Con", resourceCulture);
            }
        }
        
        public static string Dup_CleanUp_Recycle_Pro {
            get {
                return ResourceManager.GetString("Dup_CleanUp_Recycle_Pro", resourceCulture);
            }
        }
        
        public static string Dup_CleanUp_Running {
            get {
                return ResourceManager.GetString("Dup_CleanUp_Running", resourceCulture);
            }
        }
        
        public static string Dup_Cloud_Tag {
            get {
                return ResourceManager.GetString("Dup_Cloud_Tag", resourceCulture);
            }
        }
        
        public static string Dup_Cloud_Tip {
            get {
                return ResourceManager.GetString("Dup_Cloud_Tip", resourceCulture);
            }
        }
        
        public static string Dup_Collect_Collecting {
            get {
                return ResourceManager.GetString("Dup_Collect_Collecting", resourceCulture);
            }
        }
        
        public static string Dup_Collect_Ready {
            get {
                return ResourceManager.GetString("Dup_Collect_Ready", resourceCulture);
            }
        }
        
        public static string Dup_Collect_Reused {
            get {
                return ResourceManager.GetString("Dup_Collect_Reused", resourceCulture);
            }
        }
        
        public static string Dup_Collect_Unavailable {
            get {
                return ResourceManager.GetString("Dup_Collect_Unavailable", resourceCulture);
            }
        }
        
        public static string Dup_Collect_Waiting {
            get {
                return ResourceManager.GetString("Dup_Collect_Waiting", resourceCulture);
            }
        }
        
        public static string Dup_Commit_Mark {
            get {
                return ResourceManager.GetString("Dup_Commit_Mark", resourceCulture);
            }
        }
        
        public static string Dup_Confirm_Cloud {
            get {
                return ResourceManager.GetString("Dup_Confirm_Cloud", resourceCulture);
            }
        }
        
        public static string Dup_Confirm_Head {
            get {
                return ResourceManager.GetString("Dup_Confirm_Head", resourceCulture);
            }
        }
        
        public static string Dup_Confirm_ProgramFiles {
            get {
                return ResourceManager.GetString("Dup_Confirm_ProgramFiles", resourceCulture);
            }
        }
        
        public static string Dup_Cost_AfterAnalysis {
            get {
                return ResourceManager.GetString("Dup_Cost_AfterAnalysis", resourceCulture);
            }
        }
        
        public static string Dup_Cost_Download {
            get {
                return ResourceManager.GetString("Dup_Cost_Download", resourceCulture);
            }
        }
        
        public static string Dup_Cost_Estimating {
            get {
                return ResourceManager.GetString("Dup_Cost_Estimating", resourceCulture);
            }
        }
        
        public static string Dup_Cost_Network {
            get {
                return ResourceManager.GetString("Dup_Cost_Network", resourceCulture);
            }
        }
        
        public static string Dup_Cost_NoDownload {
            get {
                return ResourceManager.GetString("Dup_Cost_NoDownload", resourceCulture);
            }
        }
        
        public static string Dup_Cost_RemoteAfterListing {
            get {
                return ResourceManager.GetString("Dup_Cost_RemoteAfterListing", resourceCulture);
            }
        }
        
        public static string Dup_Cost_RemoteChecksums {
            get {
                return ResourceManager.GetString("Dup_Cost_RemoteChecksums", resourceCulture);
            }
        }
        
        public static string Dup_Cost_RemoteDownload {
            get {
                return ResourceManager.GetString("Dup_Cost_RemoteDownload", resourceCulture);
            }
        }
        
        public static string Dup_Cost_RemoteNothing {
            get {
                return ResourceManager.GetString("Dup_Cost_RemoteNothing", resourceCulture);
            }
        }
        
        public static string Dup_Cost_Usd {
            get {
                return ResourceManager.GetString("Dup_Cost_Usd", resourceCulture);
            }
        }
        
        public static string Dup_Edit_Hint {
            get {
                return ResourceManager.GetString("Dup_Edit_Hint", resourceCulture);
            }
        }
        
        public static string Dup_Edit_Title {
            get {
                return ResourceManager.GetString("Dup_Edit_Title", resourceCulture);
            }
        }
        
        public static string Dup_Footer_Note {
            get {
                return ResourceManager.GetString("Dup_Footer_Note", resourceCulture);
            }
        }
        
        public static string Dup_Footer_Selected {
            get {
                return ResourceManager.GetString("Dup_Footer_Selected", resourceCulture);
            }
        }
        
        public static string Dup_Group_NotOffered {
            get {
                return ResourceManager.GetString("Dup_Group_NotOffered", resourceCulture);
            }
        }
        
        public static string Dup_Hardlink_OtherVolume {
            get {
                return ResourceManager.GetString("Dup_Hardlink_OtherVolume", resourceCulture);
            }
        }
        
        public static string Dup_Idle_Hint {
            get {
                return ResourceManager.GetString("Dup_Idle_Hint", resourceCulture);
            }
        }
        
        public static string Dup_Idle_Title {
            get {
                return ResourceManager.GetString("Dup_Idle_Title", resourceCulture);
            }
        }
        
        public static string Dup_Keep_Short_Manual {
            get {
                return ResourceManager.GetString("Dup_Keep_Short_Manual", resourceCulture);
            }
        }
        
        public static string Dup_Keep_Short_Newest {
            get {
                return ResourceManager.GetString("Dup_Keep_Short_Newest", resourceCulture);
            }
        }
        
        public static string Dup_Keep_Short_Oldest {
            get {
                return ResourceManager.GetString("Dup_Keep_Short_Oldest", resourceCulture);
            }
        }
        
        public static string Dup_Keep_Short_Original {
            get {
                return ResourceManager.GetString("Dup_Keep_Short_Original", resourceCulture);
            }
        }
        
        public static string Dup_KeepReason_ByHand {
            get {
                return ResourceManager.GetString("Dup_KeepReason_ByHand", resourceCulture);
            }
        }
        
        public static string Dup_KeepReason_Newest {
            get {
                return ResourceManager.GetString("Dup_KeepReason_Newest", resourceCulture);
            }
        }
        
        public static string Dup_KeepReason_NotBackup {
            get {
                return ResourceManager.GetString("Dup_KeepReason_NotBackup", resourceCulture);
            }
        }
        
        public static string Dup_KeepReason_NotDownloadsOrBackup {
            get {
                return ResourceManager.GetString("Dup_KeepReason_NotDownloadsOrBackup", resourceCulture);
            }
        }
        
        public static string Dup_KeepReason_Oldest {
            get {
                return ResourceManager.GetString("Dup_KeepReason_Oldest", resourceCulture);
            }
        }
        
        public static string Dup_KeepReason_OutsideCompared {
            get {
                return ResourceManager.GetString("Dup_KeepReason_OutsideCompared", resourceCulture);
            }
        }
        
        public static string Dup_KeepReason_Owned {
            get {
                return ResourceManager.GetString("Dup_KeepReason_Owned", resourceCulture);
            }
        }
        
        public static string Dup_KeepReason_OwnFolders {
            get {
                return ResourceManager.GetString("Dup_KeepReason_OwnFolders", resourceCulture);
            }
        }
        
        public static string Dup_KeepReason_ShortestPath {
            get {
                return ResourceManager.GetString("Dup_KeepReason_ShortestPath", resourceCulture);
            }
        }
        
        public static string Dup_KeepReason_Tag {
            get {
                return ResourceManager.GetString("Dup_KeepReason_Tag", resourceCulture);
            }
        }
        
        public static string Dup_KeepReason_UsersCopy {
            get {
                return ResourceManager.GetString("Dup_KeepReason_UsersCopy", resourceCulture);
            }
        }
        
        public static string Dup_None_Hint {
            get {
                return ResourceManager.GetString("Dup_None_Hint", resourceCulture);
            }
        }
        
        public static string Dup_None_SearchAgain {
            get {
                return ResourceManager.GetString("Dup_None_SearchAgain", resourceCulture);
            }
        }
        
        public static string Dup_None_Text {
            get {
                return ResourceManager.GetString("Dup_None_Text", resourceCulture);
            }
        }
        
        public static string Dup_None_Title {
            get {
                return ResourceManager.GetString("Dup_None_Title", resourceCulture);
            }
        }
        
        public static string Dup_OtherSearch_Hint {
            get {
                return ResourceManager.GetString("Dup_OtherSearch_Hint", resourceCulture);
            }
        }
        
        public static string Dup_Owned_Cache {
            get {
                return ResourceManager.GetString("Dup_Owned_Cache", resourceCulture);
            }
        }
        
        public static string Dup_Owned_Program {
            get {
                return ResourceManager.GetString("Dup_Owned_Program", resourceCulture);
            }
        }
        
        public static string Dup_Owned_Program_Tip {
            get {
                return ResourceManager.GetString("Dup_Owned_Program_Tip", resourceCulture);
            }
        }
        
        public static string Dup_Owned_ProgramFile {
            get {
                return ResourceManager.GetString("Dup_Owned_ProgramFile", resourceCulture);
            }
        }
        
        public static string Dup_Owned_ProgramFile_Tip {
            get {
                return ResourceManager.GetString("Dup_Owned_ProgramFile_Tip", resourceCulture);
            }
        }
        
        public static string Dup_Owned_Project {
            get {
                return ResourceManager.GetString("Dup_Owned_Project", resourceCulture);
            }
        }
        
        public static string Dup_Owned_Project_Tip {
            get {
                return ResourceManager.GetString("Dup_Owned_Project_Tip", resourceCulture);
            }
        }
        
        public static string Dup_Owned_Reference {
            get {
                return ResourceManager.GetString("Dup_Owned_Reference", resourceCulture);
            }
        }
        
        public static string Dup_Owned_Reference_Tip {
            get {
                return ResourceManager.GetString("Dup_Owned_Reference_Tip", resourceCulture);
            }
        }
        
        public static string Dup_Owned_Tag {
            get {
                return ResourceManager.GetString("Dup_Owned_Tag", resourceCulture);
            }
        }
        
        public static string Dup_Owned_Temp {
            get {
                return ResourceManager.GetString("Dup_Owned_Temp", resourceCulture);
            }
        }
        
        public static string Dup_Owned_Temp_Tip {
            get {
                return ResourceManager.GetString("Dup_Owned_Temp_Tip", resourceCulture);
            }
        }
        
        public static string Dup_Places_Add {
            get {
                return ResourceManager.GetString("Dup_Places_Add", resourceCulture);
            }
        }
        
        public static string Dup_Places_AddFolder {
            get {
                return ResourceManager.GetString("Dup_Places_AddFolder", resourceCulture);
            }
        }
        
        public static string Dup_Places_AddNetworkFolder {
            get {
                return ResourceManager.GetString("Dup_Places_AddNetworkFolder", resourceCulture);
            }
        }
        
        public static string Dup_Places_AnalyseAgain {
            get {
                return ResourceManager.GetString("Dup_Places_AnalyseAgain", resourceCulture);
            }
        }
        
        public static string Dup_Places_AnalyseAgain_Tip {
            get {
                return ResourceManager.GetString("Dup_Places_AnalyseAgain_Tip", resourceCulture);
            }
        }
        
        public static string Dup_Places_Empty {
            get {
                return ResourceManager.GetString("Dup_Places_Empty", resourceCulture);
            }
        }
        
        public static string Dup_Places_Filter_Across {
            get {
                return ResourceManager.GetString("Dup_Places_Filter_Across", resourceCulture);
            }
        }
        
        public static string Dup_Places_Filter_AcrossShort {
            get {
                return ResourceManager.GetString("Dup_Places_Filter_AcrossShort", resourceCulture);
            }
        }
        
        public static string Dup_Places_Filter_All {
            get {
                return ResourceManager.GetString("Dup_Places_Filter_All", resourceCulture);
            }
        }
        
        public static string Dup_Places_Filter_AllCount {
            get {
                return ResourceManager.GetString("Dup_Places_Filter_AllCount", resourceCulture);
            }
        }
        
        public static string Dup_Places_Group_Cloud {
            get {
                return ResourceManager.GetString("Dup_Places_Group_Cloud", resourceCulture);
            }
        }
        
        public static string Dup_Places_Group_Drives {
            get {
                return ResourceManager.GetString("Dup_Places_Group_Drives", resourceCulture);
            }
        }
        
        public static string Dup_Places_Group_Folders {
            get {
                return ResourceManager.GetString("Dup_Places_Group_Folders", resourceCulture);
            }
        }
        
        public static string Dup_Places_Group_Network {
            get {
                return ResourceManager.GetString("Dup_Places_Group_Network", resourceCulture);
            }
        }
        
        public static string Dup_Places_Group_Remote {
            get {
                return ResourceManager.GetString("Dup_Places_Group_Remote", resourceCulture);
            }
        }
        
        public static string Dup_Places_Heading {
            get {
                return ResourceManager.GetString("Dup_Places_Heading", resourceCulture);
            }
        }
        
        public static string Dup_Places_IntroAdd {
            get {
                return ResourceManager.GetString("Dup_Places_IntroAdd", resourceCulture);
            }
        }
        
        public static string Dup_Places_Locked_Tip {
            get {
                return ResourceManager.GetString("Dup_Places_Locked_Tip", resourceCulture);
            }
        }
        
        public static string Dup_Places_Name {
            get {
                return ResourceManager.GetString("Dup_Places_Name", resourceCulture);
            }
        }
        
        public static string Dup_Places_NetworkFolder_Add {
            get {
                return ResourceManager.GetString("Dup_Places_NetworkFolder_Add", resourceCulture);
            }
        }
        
        public static string Dup_Places_NetworkFolder_Checking {
            get {
                return ResourceManager.GetString("Dup_Places_NetworkFolder_Checking", resourceCulture);
            }
        }
        
        public static string Dup_Places_NetworkFolder_Invalid {
            get {
                return ResourceManager.GetString("Dup_Places_NetworkFolder_Invalid", resourceCulture);
            }
        }
        
        public static string Dup_Places_NetworkFolder_Label {
            get {
                return ResourceManager.GetString("Dup_Places_NetworkFolder_Label", resourceCulture);
            }
        }
        
        public static string Dup_Places_NetworkFolder_Unreachable {
            get {
                return ResourceManager.GetString("Dup_Places_NetworkFolder_Unreachable", resourceCulture);
            }
        }
        
        public static string Dup_Places_NoneAdded {
            get {
                return ResourceManager.GetString("Dup_Places_NoneAdded", resourceCulture);
            }
        }
        
        public static string Dup_Places_OnlineFiles {
            get {
                return ResourceManager.GetString("Dup_Places_OnlineFiles", resourceCulture);
            }
        }
    }
}
