namespace MelsaRa.CheckAndRepair.WinApp.Properties {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "18.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public class Resources {
        
        private static global::MelsaRa.Shared.Lib.Base.Localization.CustomResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::MelsaRa.Shared.Lib.Base.Localization.CustomResourceManager ResourceManager {
            get {
                if ((resourceMan == null)) {
                    resourceMan = new global::MelsaRa.Shared.Lib.Base.Localization.CustomResourceManager("MelsaRa.CheckAndRepair.WinApp.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        public static string ApplicationName {
            get {
                return ResourceManager.GetString("ApplicationName", resourceCulture);
            }
        }
        
        public static string CancelCheck {
            get {
                return ResourceManager.GetString("CancelCheck", resourceCulture);
            }
        }
        
        public static string CheckAgain {
            get {
                return ResourceManager.GetString("CheckAgain", resourceCulture);
            }
        }
        
        public static string CheckAndRepair_Description {
            get {
                return ResourceManager.GetString("CheckAndRepair_Description", resourceCulture);
            }
        }
        
        public static string CheckAndRepair_Description2 {
            get {
                return ResourceManager.GetString("CheckAndRepair_Description2", resourceCulture);
            }
        }
        
        public static string CheckComponentStoreDescription {
            get {
                return ResourceManager.GetString("CheckComponentStoreDescription", resourceCulture);
            }
        }
        
        public static string CheckComponentStoreTitle {
            get {
                return ResourceManager.GetString("CheckComponentStoreTitle", resourceCulture);
            }
        }
        
        public static string CheckDiskDesciption {
            get {
                return ResourceManager.GetString("CheckDiskDesciption", resourceCulture);
            }
        }
        
        public static string CheckDiskTitle {
            get {
                return ResourceManager.GetString("CheckDiskTitle", resourceCulture);
            }
        }
        
        public static string CheckingComponentStore {
            get {
                return ResourceManager.GetString("CheckingComponentStore", resourceCulture);
            }
        }
        
        public static string CheckingDisk {
            get {
                return ResourceManager.GetString("CheckingDisk", resourceCulture);
            }
        }
        
        public static string CheckingRecoveryEnvironment {
            get {
                return ResourceManager.GetString("CheckingRecoveryEnvironment", resourceCulture);
            }
        }
        
        public static string CheckingSystemFiles {
            get {
                return ResourceManager.GetString("CheckingSystemFiles", resourceCulture);
            }
        }
        
        public static string CheckRecoveryDescription {
            get {
                return ResourceManager.GetString("CheckRecoveryDescription", resourceCulture);
            }
        }
        
        public static string CheckRecoveryTitle {
            get {
                return ResourceManager.GetString("CheckRecoveryTitle", resourceCulture);
            }
        }
        
        public static string ChecksNeedAttention_Title {
            get {
                return ResourceManager.GetString("ChecksNeedAttention_Title", resourceCulture);
            }
        }
        
        public static string CheckSystemFilesDesciption {
            get {
                return ResourceManager.GetString("CheckSystemFilesDesciption", resourceCulture);
            }
        }
        
        public static string CheckSystemFilesTitle {
            get {
                return ResourceManager.GetString("CheckSystemFilesTitle", resourceCulture);
            }
        }
        
        public static string Checkup {
            get {
                return ResourceManager.GetString("Checkup", resourceCulture);
            }
        }
        
        public static string Error_Title {
            get {
                return ResourceManager.GetString("Error_Title", resourceCulture);
            }
        }
        
        public static string Finish {
            get {
                return ResourceManager.GetString("Finish", resourceCulture);
            }
        }
        
        public static string InconsistencesFound {
            get {
                return ResourceManager.GetString("InconsistencesFound", resourceCulture);
            }
        }
        
        public static string InconsistencesFoundDescription {
            get {
                return ResourceManager.GetString("InconsistencesFoundDescription", resourceCulture);
            }
        }
        
        public static string Information_Title {
            get {
                return ResourceManager.GetString("Information_Title", resourceCulture);
            }
        }
        
        public static string LogFileUnavailable {
            get {
                return ResourceManager.GetString("LogFileUnavailable", resourceCulture);
            }
        }
        
        public static string NoInconsistences {
            get {
                return ResourceManager.GetString("NoInconsistences", resourceCulture);
            }
        }
        
        public static string NoInconsistences_Text {
            get {
                return ResourceManager.GetString("NoInconsistences_Text", resourceCulture);
            }
        }
        
        public static string OfflineNotSupported {
            get {
                return ResourceManager.GetString("OfflineNotSupported", resourceCulture);
            }
        }
        
        public static string OfflineTarget_Hint {
            get {
                return ResourceManager.GetString("OfflineTarget_Hint", resourceCulture);
            }
        }
        
        public static string OfflineTarget_Label {
            get {
                return ResourceManager.GetString("OfflineTarget_Label", resourceCulture);
            }
        }
        
        public static string OfflineTarget_None {
            get {
                return ResourceManager.GetString("OfflineTarget_None", resourceCulture);
            }
        }
        
        public static string OfflineTarget_UnknownVersion {
            get {
                return ResourceManager.GetString("OfflineTarget_UnknownVersion", resourceCulture);
            }
        }
        
        public static string OperationFailed {
            get {
                return ResourceManager.GetString("OperationFailed", resourceCulture);
            }
        }
        
        public static string ProgressStep {
            get {
                return ResourceManager.GetString("ProgressStep", resourceCulture);
            }
        }
        
        public static string RecoveryDownloadPrompt {
            get {
                return ResourceManager.GetString("RecoveryDownloadPrompt", resourceCulture);
            }
        }
        
        public static string RecoveryDownloadUnavailable {
            get {
                return ResourceManager.GetString("RecoveryDownloadUnavailable", resourceCulture);
            }
        }
        
        public static string RecoveryEnableFailed {
            get {
                return ResourceManager.GetString("RecoveryEnableFailed", resourceCulture);
            }
        }
        
        public static string RecoveryIsoPrompt {
            get {
                return ResourceManager.GetString("RecoveryIsoPrompt", resourceCulture);
            }
        }
        
        public static string RecoveryNotFound {
            get {
                return ResourceManager.GetString("RecoveryNotFound", resourceCulture);
            }
        }
        
        public static string RecoveryPartitionReplacePrompt {
            get {
                return ResourceManager.GetString("RecoveryPartitionReplacePrompt", resourceCulture);
            }
        }
        
        public static string RecoveryPartitionTooSmallPrompt {
            get {
                return ResourceManager.GetString("RecoveryPartitionTooSmallPrompt", resourceCulture);
            }
        }
        
        public static string RecoverySetupFailed {
            get {
                return ResourceManager.GetString("RecoverySetupFailed", resourceCulture);
            }
        }
        
        public static string RecoverySetupPrompt {
            get {
                return ResourceManager.GetString("RecoverySetupPrompt", resourceCulture);
            }
        }
        
        public static string RecoveryVersionMismatch {
            get {
                return ResourceManager.GetString("RecoveryVersionMismatch", resourceCulture);
            }
        }
        
        public static string Repair {
            get {
                return ResourceManager.GetString("Repair", resourceCulture);
            }
        }
        
        public static string Repair_Explanation {
            get {
                return ResourceManager.GetString("Repair_Explanation", resourceCulture);
            }
        }
        
        public static string RepairFinished_Text {
            get {
                return ResourceManager.GetString("RepairFinished_Text", resourceCulture);
            }
        }
        
        public static string RepairFinished_Title {
            get {
                return ResourceManager.GetString("RepairFinished_Title", resourceCulture);
            }
        }
        
        public static string RepairIncomplete_Title {
            get {
                return ResourceManager.GetString("RepairIncomplete_Title", resourceCulture);
            }
        }
        
        public static string RepairingComponentStore {
            get {
                return ResourceManager.GetString("RepairingComponentStore", resourceCulture);
            }
        }
        
        public static string RepairingDisk {
            get {
                return ResourceManager.GetString("RepairingDisk", resourceCulture);
            }
        }
        
        public static string RepairingRecoveryEnvironment {
            get {
                return ResourceManager.GetString("RepairingRecoveryEnvironment", resourceCulture);
            }
        }
        
        public static string RepairingSystemFiles {
            get {
                return ResourceManager.GetString("RepairingSystemFiles", resourceCulture);
            }
        }
        
        public static string RepairInProgress {
            get {
                return ResourceManager.GetString("RepairInProgress", resourceCulture);
            }
        }
        
        public static string ShowLogFile {
            get {
                return ResourceManager.GetString("ShowLogFile", resourceCulture);
            }
        }
        
        public static string State_Error {
            get {
                return ResourceManager.GetString("State_Error", resourceCulture);
            }
        }
        
        public static string State_Failed {
            get {
                return ResourceManager.GetString("State_Failed", resourceCulture);
            }
        }
        
        public static string State_NotRepaired {
            get {
                return ResourceManager.GetString("State_NotRepaired", resourceCulture);
            }
        }
        
        public static string State_Passed {
            get {
                return ResourceManager.GetString("State_Passed", resourceCulture);
            }
        }
        
        public static string State_Repaired {
            get {
                return ResourceManager.GetString("State_Repaired", resourceCulture);
            }
        }
        
        public static string State_Running {
            get {
                return ResourceManager.GetString("State_Running", resourceCulture);
            }
        }
        
        public static string WindowsIsoFilter {
            get {
                return ResourceManager.GetString("WindowsIsoFilter", resourceCulture);
            }
        }
        
        public static string WindowsIsoTitle {
            get {
                return ResourceManager.GetString("WindowsIsoTitle", resourceCulture);
            }
        }
    }
}
