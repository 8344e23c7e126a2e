namespace MelsaRa.DiskCommander.WinApp.Properties {
    /// <summary>
    ///   Eine stark typisierte Ressourcenklasse zum Suchen von lokalisierten Zeichenfolgen usw.
    /// </summary>
    // Diese Klasse wurde von der StronglyTypedResourceBuilder automatisch generiert
    // -Klasse über ein Tool wie ResGen oder Visual Studio automatisch generiert.
    // Um einen Member hinzuzufügen oder zu entfernen, bearbeiten Sie die .ResX-Datei und führen Sie dann ResGen
    // mit der /str-Option erneut aus, oder Sie erstellen Ihr VS-Projekt neu.
    public partial class Resources {
        
        public static string SHA256Header {
            get {
                return ResourceManager.GetString("SHA256Header", resourceCulture);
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
        
        public static string Snapshots_PageDescription {
            get {
                return ResourceManager.GetString("Snapshots_PageDescription", resourceCulture);
            }
        }
        
        public static string Snapshots_Retention_Automatic {
            get {
                return ResourceManager.GetString("Snapshots_Retention_Automatic", resourceCulture);
            }
        }
        
        public static string Snapshots_Retention_Manual {
            get {
                return ResourceManager.GetString("Snapshots_Retention_Manual", resourceCulture);
            }
        }
        
        public static string Snapshots_State_NotSaved {
            get {
                return ResourceManager.GetString("Snapshots_State_NotSaved", resourceCulture);
            }
        }
        
        public static string Snapshots_State_Saved {
            get {
                return ResourceManager.GetString("Snapshots_State_Saved", resourceCulture);
            }
        }
        
        public static string Snapshots_State_SavedAutomatically {
            get {
                return ResourceManager.GetString("Snapshots_State_SavedAutomatically", resourceCulture);
            }
        }
        
        public static string Snapshots_Status_Count {
            get {
                return ResourceManager.GetString("Snapshots_Status_Count", resourceCulture);
            }
        }
        
        public static string Snapshots_Status_CountOne {
            get {
                return ResourceManager.GetString("Snapshots_Status_CountOne", resourceCulture);
            }
        }
        
        public static string Snapshots_Status_One {
            get {
                return ResourceManager.GetString("Snapshots_Status_One", resourceCulture);
            }
        }
        
        public static string Snapshots_Status_Pair {
            get {
                return ResourceManager.GetString("Snapshots_Status_Pair", resourceCulture);
            }
        }
        
        public static string SnapshotsReport_Generated {
            get {
                return ResourceManager.GetString("SnapshotsReport_Generated", resourceCulture);
            }
        }
        
        public static string SnapshotsReport_Heading {
            get {
                return ResourceManager.GetString("SnapshotsReport_Heading", resourceCulture);
            }
        }
        
        public static string SnapshotsReport_Newer {
            get {
                return ResourceManager.GetString("SnapshotsReport_Newer", resourceCulture);
            }
        }
        
        public static string SnapshotsReport_Older {
            get {
                return ResourceManager.GetString("SnapshotsReport_Older", resourceCulture);
            }
        }
        
        public static string SnapshotsReport_Truncated {
            get {
                return ResourceManager.GetString("SnapshotsReport_Truncated", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_AbortAnalysis {
            get {
                return ResourceManager.GetString("SnapshotsWizard_AbortAnalysis", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_BackToSummary {
            get {
                return ResourceManager.GetString("SnapshotsWizard_BackToSummary", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Compare_Note {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Compare_Note", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Compare_Progress {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Compare_Progress", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Compare_Title {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Compare_Title", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Compare_Unavailable {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Compare_Unavailable", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_CompareButton {
            get {
                return ResourceManager.GetString("SnapshotsWizard_CompareButton", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_CreateReport {
            get {
                return ResourceManager.GetString("SnapshotsWizard_CreateReport", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Details_Count {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Details_Count", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Details_Empty {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Details_Empty", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Details_Title {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Details_Title", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Filter_Added {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Filter_Added", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Filter_All {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Filter_All", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Filter_Deleted {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Filter_Deleted", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Filter_Modified {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Filter_Modified", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Filter_Search {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Filter_Search", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Filter_Unchanged {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Filter_Unchanged", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Growth_None {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Growth_None", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Growth_Sub {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Growth_Sub", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Growth_Title {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Growth_Title", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_NewComparison {
            get {
                return ResourceManager.GetString("SnapshotsWizard_NewComparison", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_NewComparison_Tip {
            get {
                return ResourceManager.GetString("SnapshotsWizard_NewComparison_Tip", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_NoComparison {
            get {
                return ResourceManager.GetString("SnapshotsWizard_NoComparison", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Phase_Analyze {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Phase_Analyze", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Phase_Build {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Phase_Build", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Phase_CompareItems {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Phase_CompareItems", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Phase_Load {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Phase_Load", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Phase_LoadNewer {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Phase_LoadNewer", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Phase_LoadOlder {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Phase_LoadOlder", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Report_AllChanges {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Report_AllChanges", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Report_AllChanges_Desc {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Report_AllChanges_Desc", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Report_BackToReview {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Report_BackToReview", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Report_Contents {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Report_Contents", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Report_Csv {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Report_Csv", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Report_Csv_Desc {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Report_Csv_Desc", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Report_CsvFilter {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Report_CsvFilter", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Report_DefaultName {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Report_DefaultName", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Report_Failed {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Report_Failed", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Report_FileDialog_Title {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Report_FileDialog_Title", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Report_Filtered {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Report_Filtered", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Report_Filtered_Desc {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Report_Filtered_Desc", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Report_Format {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Report_Format", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Report_Html {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Report_Html", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Report_Html_Desc {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Report_Html_Desc", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Report_HtmlFilter {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Report_HtmlFilter", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Report_Open {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Report_Open", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Report_Save {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Report_Save", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Report_Saved {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Report_Saved", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Report_Sub {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Report_Sub", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Report_Title {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Report_Title", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Scope_DriveStatus {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Scope_DriveStatus", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Scope_NoDriveStatus {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Scope_NoDriveStatus", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Scope_TargetTitle {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Scope_TargetTitle", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Select_AnalyzeHint {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Select_AnalyzeHint", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Select_AnalyzeNow {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Select_AnalyzeNow", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Select_AnalyzeNowAndCompare {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Select_AnalyzeNowAndCompare", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Select_AnalyzeRunningHint {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Select_AnalyzeRunningHint", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Select_CrossDriveHint {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Select_CrossDriveHint", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Select_Empty_Text {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Select_Empty_Text", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Select_Empty_Tip {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Select_Empty_Tip", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Select_Empty_Title {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Select_Empty_Title", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Select_Explainer {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Select_Explainer", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Select_Facts {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Select_Facts", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Select_FromBackup {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Select_FromBackup", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Select_FromFile {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Select_FromFile", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Select_Live {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Select_Live", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Select_LoadBackup {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Select_LoadBackup", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Select_LoadFile {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Select_LoadFile", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Select_NeedMore {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Select_NeedMore", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Select_One_LiveText {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Select_One_LiveText", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Select_One_Text {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Select_One_Text", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Select_One_Title {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Select_One_Title", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Select_PairSub {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Select_PairSub", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Select_PairTitle {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Select_PairTitle", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Select_SaveHint {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Select_SaveHint", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Select_SaveSnapshot {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Select_SaveSnapshot", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Select_SlotEmptyA {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Select_SlotEmptyA", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Select_SlotEmptyB {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Select_SlotEmptyB", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Select_SlotNewer {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Select_SlotNewer", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Select_SlotOlder {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Select_SlotOlder", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Select_Title {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Select_Title", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Stat_Added {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Stat_Added", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Stat_Deleted {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Stat_Deleted", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Stat_Modified {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Stat_Modified", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Step_Compare {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Step_Compare", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Step_Report {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Step_Report", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Step_Review {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Step_Review", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Step_Select {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Step_Select", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Summary_Grew {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Summary_Grew", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Summary_NoChanges {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Summary_NoChanges", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Summary_SameSize {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Summary_SameSize", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Summary_Shrank {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Summary_Shrank", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_Summary_Sub {
            get {
                return ResourceManager.GetString("SnapshotsWizard_Summary_Sub", resourceCulture);
            }
        }
        
        public static string SnapshotsWizard_ViewAllChanges {
            get {
                return ResourceManager.GetString("SnapshotsWizard_ViewAllChanges", resourceCulture);
            }
        }
        
        public static string SplashScreen_Initializing {
            get {
                return ResourceManager.GetString("SplashScreen_Initializing", resourceCulture);
            }
        }
        
        public static string Statistics_CompilingStats_Text {
            get {
                return ResourceManager.GetString("Statistics_CompilingStats_Text", resourceCulture);
            }
        }
        
        public static string Statistics_CompilingStats_Title {
            get {
                return ResourceManager.GetString("Statistics_CompilingStats_Title", resourceCulture);
            }
        }
        
        public static string Statistics_NotYetAvailable_Text {
            get {
                return ResourceManager.GetString("Statistics_NotYetAvailable_Text", resourceCulture);
            }
        }
        
        public static string Statistics_NotYetAvailable_Title {
            get {
                return ResourceManager.GetString("Statistics_NotYetAvailable_Title", resourceCulture);
            }
        }
        
        public static string Status_DuplicatesSearching_Many {
            get {
                return ResourceManager.GetString("Status_DuplicatesSearching_Many", resourceCulture);
            }
        }
        
        public static string Status_DuplicatesSearching_One {
            get {
                return ResourceManager.GetString("Status_DuplicatesSearching_One", resourceCulture);
            }
        }
        
        public static string Status_DuplicatesSearching_Tip {
            get {
                return ResourceManager.GetString("Status_DuplicatesSearching_Tip", resourceCulture);
            }
        }
        
        public static string Status_Results {
            get {
                return ResourceManager.GetString("Status_Results", resourceCulture);
            }
        }
        
        public static string Status_ResultsRunning {
            get {
                return ResourceManager.GetString("Status_ResultsRunning", resourceCulture);
            }
        }
        
        public static string Status_ResultsWaiting {
            get {
                return ResourceManager.GetString("Status_ResultsWaiting", resourceCulture);
            }
        }
        
        public static string StatusBar_AnalysisCancelled {
            get {
                return ResourceManager.GetString("StatusBar_AnalysisCancelled", resourceCulture);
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
        
        public static string StatusBar_ClassicScan {
            get {
                return ResourceManager.GetString("StatusBar_ClassicScan", resourceCulture);
            }
        }
        
        public static string StatusBar_Details_Duration {
            get {
                return ResourceManager.GetString("StatusBar_Details_Duration", resourceCulture);
            }
        }
        
        public static string StatusBar_Details_Elapsed {
            get {
                return ResourceManager.GetString("StatusBar_Details_Elapsed", resourceCulture);
            }
        }
        
        public static string StatusBar_Details_Files {
            get {
                return ResourceManager.GetString("StatusBar_Details_Files", resourceCulture);
            }
        }
        
        public static string StatusBar_Details_Folders {
            get {
                return ResourceManager.GetString("StatusBar_Details_Folders", resourceCulture);
            }
        }
        
        public static string StatusBar_Details_Progress {
            get {
                return ResourceManager.GetString("StatusBar_Details_Progress", resourceCulture);
            }
        }
        
        public static string StatusBar_Details_Separator {
            get {
                return ResourceManager.GetString("StatusBar_Details_Separator", resourceCulture);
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
        
        public static string StatusBar_MftFastScan {
            get {
                return ResourceManager.GetString("StatusBar_MftFastScan", resourceCulture);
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
        
        public static string StatusBar_SearchScope_AllFolders {
            get {
                return ResourceManager.GetString("StatusBar_SearchScope_AllFolders", resourceCulture);
            }
        }
        
        public static string StatusBar_SearchScope_CurrentFolder {
            get {
                return ResourceManager.GetString("StatusBar_SearchScope_CurrentFolder", resourceCulture);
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
        
        public static string StatusBar_Tooltip_Completed {
            get {
                return ResourceManager.GetString("StatusBar_Tooltip_Completed", resourceCulture);
            }
        }
        
        public static string StatusBar_Tooltip_Drives {
            get {
                return ResourceManager.GetString("StatusBar_Tooltip_Drives", resourceCulture);
            }
        }
        
        public static string StatusBar_Tooltip_Duration {
            get {
                return ResourceManager.GetString("StatusBar_Tooltip_Duration", resourceCulture);
            }
        }
        
        public static string StatusBar_Tooltip_Files {
            get {
                return ResourceManager.GetString("StatusBar_Tooltip_Files", resourceCulture);
            }
        }
        
        public static string StatusBar_Tooltip_Folders {
            get {
                return ResourceManager.GetString("StatusBar_Tooltip_Folders", resourceCulture);
            }
        }
        
        public static string StatusBar_Tooltip_Progress {
            get {
                return ResourceManager.GetString("StatusBar_Tooltip_Progress", resourceCulture);
            }
        }
        
        public static string StatusBar_Tooltip_ScanEngine {
            get {
                return ResourceManager.GetString("StatusBar_Tooltip_ScanEngine", resourceCulture);
            }
        }
        
        public static string StatusBar_Tooltip_Size {
            get {
                return ResourceManager.GetString("StatusBar_Tooltip_Size", resourceCulture);
            }
        }
        
        public static string StatusBar_Tooltip_Started {
            get {
                return ResourceManager.GetString("StatusBar_Tooltip_Started", resourceCulture);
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
        
        public static string StorageClassHeader {
            get {
                return ResourceManager.GetString("StorageClassHeader", resourceCulture);
            }
        }
        
        public static string Sunburst_NotYetAvailable_Title {
            get {
                return ResourceManager.GetString("Sunburst_NotYetAvailable_Title", resourceCulture);
            }
        }
        
        public static string SysInfo_WindowsVersion {
            get {
                return ResourceManager.GetString("SysInfo_WindowsVersion", resourceCulture);
            }
        }
        
        public static string SystemCleaner_Start {
            get {
                return ResourceManager.GetString("SystemCleaner_Start", resourceCulture);
            }
        }
        
        public static string SystemInfo_OS_32bit {
            get {
                return ResourceManager.GetString("SystemInfo_OS_32bit", resourceCulture);
            }
        }
        
        public static string SystemInfo_OS_64bit {
            get {
                return ResourceManager.GetString("SystemInfo_OS_64bit", resourceCulture);
            }
        }
        
        public static string SystemInfo_PROC_x64 {
            get {
                return ResourceManager.GetString("SystemInfo_PROC_x64", resourceCulture);
            }
        }
        
        public static string SystemInfo_PROC_x86 {
            get {
                return ResourceManager.GetString("SystemInfo_PROC_x86", resourceCulture);
            }
        }
        
        public static string Tab_Main_Overview {
            get {
                return ResourceManager.GetString("Tab_Main_Overview", resourceCulture);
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
        
        public static string TabItem_AnalysisComparison {
            get {
                return ResourceManager.GetString("TabItem_AnalysisComparison", resourceCulture);
            }
        }
        
        public static string TabItem_DiskInformation {
            get {
                return ResourceManager.GetString("TabItem_DiskInformation", resourceCulture);
            }
        }
        
        public static string TabItem_DiskStatistics {
            get {
                return ResourceManager.GetString("TabItem_DiskStatistics", resourceCulture);
            }
        }
        
        public static string TabItem_Duplicates {
            get {
                return ResourceManager.GetString("TabItem_Duplicates", resourceCulture);
            }
        }
        
        public static string TabItem_FileCategoryStats {
            get {
                return ResourceManager.GetString("TabItem_FileCategoryStats", resourceCulture);
            }
        }
        
        public static string TabItem_FileChangeLog {
            get {
                return ResourceManager.GetString("TabItem_FileChangeLog", resourceCulture);
            }
        }
        
        public static string TabItem_FileList {
            get {
                return ResourceManager.GetString("TabItem_FileList", resourceCulture);
            }
        }
        
        public static string TabItem_FileListStats {
            get {
                return ResourceManager.GetString("TabItem_FileListStats", resourceCulture);
            }
        }
        
        public static string TabItem_FileTypeStats {
            get {
                return ResourceManager.GetString("TabItem_FileTypeStats", resourceCulture);
            }
        }
        
        public static string TabItem_FilteredFiles {
            get {
                return ResourceManager.GetString("TabItem_FilteredFiles", resourceCulture);
            }
        }
        
        public static string TabItem_FolderListStats {
            get {
                return ResourceManager.GetString("TabItem_FolderListStats", resourceCulture);
            }
        }
    }
}
