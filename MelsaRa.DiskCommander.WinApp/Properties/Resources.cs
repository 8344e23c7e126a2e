/*
 * Exposes localized UI strings as static, read-only properties on the Resources class, one
 * property per resource key. Each getter passes its key and the class's resourceCulture to
 * ResourceManager.GetString and returns the result unchanged. No value is cached, so every read is
 * a fresh lookup against whatever culture is set at that moment. The getters share no state except
 * the ResourceManager and resourceCulture members. They need no call order, and they can be read
 * at any time once those members are usable.
 */
namespace MelsaRa.DiskCommander.WinApp.Properties {
    public partial class Resources {

        /// <summary>
        /// Each getter resolves its key by walking cultures in order. It tries the culture in
        /// resourceCulture first, then that culture's parent chain, and finally the neutral
        /// resources. If resourceCulture is null, GetString uses the thread's current UI culture as
        /// the starting point instead.
        /// </summary>
        public static string Nav_Snapshots {
            get {
                // If no culture along the fallback chain holds this key, GetString returns null
                // and this getter passes that null on. A missing or misspelled resource entry
                // therefore shows up as a null or blank label at the point of use, not as an
                // exception here.
                return ResourceManager.GetString("Nav_Snapshots", resourceCulture);
            }
        }

        /// <summary>
        /// Only the string literal passed to GetString decides which entry is read; the property
        /// name plays no part in the lookup. You can rename a property and keep its key, and
        /// lookups still work. Changing the literal without changing the resource entry to match
        /// makes the getter return null.
        /// </summary>
        public static string Nav_Start {
            get {
                return ResourceManager.GetString("Nav_Start", resourceCulture);
            }
        }

        /// <summary>
        /// Key matching is case-sensitive unless IgnoreCase is set on the ResourceManager. For
        /// example, "Nav_system" would not find the entry stored as "Nav_System" under the default
        /// setting.
        /// </summary>
        public static string Nav_System {
            get {
                return ResourceManager.GetString("Nav_System", resourceCulture);
            }
        }

        /// <summary>
        /// Each read queries the manager again, so a change to resourceCulture or to the current UI
        /// culture takes effect on the very next access. Text that a caller has already copied into
        /// a control keeps the old language until the caller reads the property again.
        /// </summary>
        public static string Navigation_Filter {
            get {
                return ResourceManager.GetString("Navigation_Filter", resourceCulture);
            }
        }

        /// <summary>
        /// The getter does no formatting or trimming. If the stored text contains string.Format
        /// placeholders such as {0}, they come back unchanged, and the caller must supply the
        /// arguments.
        /// </summary>
        public static string NavigationBar_ClearInput_ToolTip {
            get {
                return ResourceManager.GetString("NavigationBar_ClearInput_ToolTip", resourceCulture);
            }
        }

        /// <summary>
        /// The Back, Forward, Refresh and Up tooltips are four separate lookups. A missing
        /// translation for one of them falls back to a parent or neutral culture by itself, without
        /// affecting the other three.
        /// </summary>
        public static string NavigationBar_Navigation_Back_ToolTip {
            get {
                return ResourceManager.GetString("NavigationBar_Navigation_Back_ToolTip", resourceCulture);
            }
        }

        public static string NavigationBar_Navigation_Forward_ToolTip {
            get {
                return ResourceManager.GetString("NavigationBar_Navigation_Forward_ToolTip", resourceCulture);
            }
        }

        public static string NavigationBar_Navigation_Refresh_ToolTip {
            get {
                return ResourceManager.GetString("NavigationBar_Navigation_Refresh_ToolTip", resourceCulture);
            }
        }

        public static string NavigationBar_Navigation_Up_ToolTip {
            get {
                return ResourceManager.GetString("NavigationBar_Navigation_Up_ToolTip", resourceCulture);
            }
        }

        /// <summary>
        /// NavigationBarItem_Button_ToolTip and NavigationBarItem_ComboBox_ToolTip are separate
        /// entries. Each can be translated on its own, and each can be missing on its own.
        /// </summary>
        public static string NavigationBarItem_Button_ToolTip {
            get {
                return ResourceManager.GetString("NavigationBarItem_Button_ToolTip", resourceCulture);
            }
        }

        public static string NavigationBarItem_ComboBox_ToolTip {
            get {
                return ResourceManager.GetString("NavigationBarItem_ComboBox_ToolTip", resourceCulture);
            }
        }

        /// <summary>
        /// NetVersion_Message and NetVersion_Title are resolved independently. If only one of them
        /// has a translation for the active culture, a caller that shows both can display text in
        /// two languages, with one resolved to the culture and the other falling back to the
        /// neutral resources.
        /// </summary>
        public static string NetVersion_Message {
            get {
                return ResourceManager.GetString("NetVersion_Message", resourceCulture);
            }
        }

        public static string NetVersion_Title {
            get {
                return ResourceManager.GetString("NetVersion_Title", resourceCulture);
            }
        }

        /// <summary>
        /// NetworkDrive and NetworkDrives are distinct keys. These getters take no count, so
        /// choosing between the two forms is left to the caller.
        /// </summary>
        public static string NetworkDrive {
            get {
                return ResourceManager.GetString("NetworkDrive", resourceCulture);
            }
        }

        public static string NetworkDrives {
            get {
                return ResourceManager.GetString("NetworkDrives", resourceCulture);
            }
        }

        /// <summary>
        /// GetString throws InvalidOperationException if the entry under a key holds a non-string
        /// object, such as an image. A resource of the wrong type under one of these names
        /// therefore fails when read, not when the application starts.
        /// </summary>
        public static string NewFolderDialog_ChangeIntoCreatedFolder {
            get {
                return ResourceManager.GetString("NewFolderDialog_ChangeIntoCreatedFolder", resourceCulture);
            }
        }

        /// <summary>
        /// NewFolderDialog_Error_Msg and NewFolderDialog_Error_Title are read separately. A caller
        /// that formats or combines them does so outside these getters.
        /// </summary>
        public static string NewFolderDialog_Error_Msg {
            get {
                return ResourceManager.GetString("NewFolderDialog_Error_Msg", resourceCulture);
            }
        }

        public static string NewFolderDialog_Error_Title {
            get {
                return ResourceManager.GetString("NewFolderDialog_Error_Title", resourceCulture);
            }
        }

        public static string NewFolderDialog_Info {
            get {
                return ResourceManager.GetString("NewFolderDialog_Info", resourceCulture);
            }
        }

        public static string NewFolderDialog_Title {
            get {
                return ResourceManager.GetString("NewFolderDialog_Title", resourceCulture);
            }
        }

        /// <summary>
        /// No is an ordinary resource key. The getter returns whatever text is stored under it, and
        /// that text has no link to any dialog result value.
        /// </summary>
        public static string No {
            get {
                return ResourceManager.GetString("No", resourceCulture);
            }
        }

        /// <summary>
        /// NotAvailable is a separate entry from Owner_NotAvailable. The two can hold different
        /// wording, and editing one leaves the other unchanged.
        /// </summary>
        public static string NotAvailable {
            get {
                return ResourceManager.GetString("NotAvailable", resourceCulture);
            }
        }

        /// <summary>
        /// If neither the culture-specific resources nor the neutral resources can be found at all,
        /// GetString throws MissingManifestResourceException rather than returning null. That
        /// failure surfaces on the first property read, whichever property it is.
        /// </summary>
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

        /// <summary>
        /// OpenFiles_Loading_Text and OpenFiles_Loading_Title, like the NoData and VirtualDisk
        /// pairs below, are independent entries, so each part of a pair can fall back separately.
        /// </summary>
        public static string OpenFiles_Loading_Text {
            get {
                return ResourceManager.GetString("OpenFiles_Loading_Text", resourceCulture);
            }
        }

        public static string OpenFiles_Loading_Title {
            get {
                return ResourceManager.GetString("OpenFiles_Loading_Title", resourceCulture);
            }
        }

        public static string OpenFiles_NoData_Text {
            get {
                return ResourceManager.GetString("OpenFiles_NoData_Text", resourceCulture);
            }
        }

        public static string OpenFiles_NoData_Title {
            get {
                return ResourceManager.GetString("OpenFiles_NoData_Title", resourceCulture);
            }
        }

        public static string OpenFiles_OpenContainingFolder {
            get {
                return ResourceManager.GetString("OpenFiles_OpenContainingFolder", resourceCulture);
            }
        }

        public static string OpenFiles_ProcessHeader {
            get {
                return ResourceManager.GetString("OpenFiles_ProcessHeader", resourceCulture);
            }
        }

        /// <summary>
        /// OpenFiles_Refresh, OpenFiles_RescanButton and OpenFiles_ScanButton are three distinct
        /// keys. Changing the text of one leaves the other two as they are.
        /// </summary>
        public static string OpenFiles_Refresh {
            get {
                return ResourceManager.GetString("OpenFiles_Refresh", resourceCulture);
            }
        }

        public static string OpenFiles_RescanButton {
            get {
                return ResourceManager.GetString("OpenFiles_RescanButton", resourceCulture);
            }
        }

        public static string OpenFiles_ScanButton {
            get {
                return ResourceManager.GetString("OpenFiles_ScanButton", resourceCulture);
            }
        }

        /// <summary>
        /// OpenFiles_Uninspected_Many and OpenFiles_Uninspected_One are separate strings. No count
        /// is taken here, so choosing between them and inserting any number is up to the caller.
        /// </summary>
        public static string OpenFiles_Uninspected_Many {
            get {
                return ResourceManager.GetString("OpenFiles_Uninspected_Many", resourceCulture);
            }
        }

        public static string OpenFiles_Uninspected_One {
            get {
                return ResourceManager.GetString("OpenFiles_Uninspected_One", resourceCulture);
            }
        }

        /// <summary>
        /// OpenFiles_Uninspected_RestartConfirm is returned as stored. The getter adds nothing,
        /// such as a question mark or line break, around the text.
        /// </summary>
        public static string OpenFiles_Uninspected_RestartConfirm {
            get {
                return ResourceManager.GetString("OpenFiles_Uninspected_RestartConfirm", resourceCulture);
            }
        }

        public static string OpenFiles_VirtualDisk_Text {
            get {
                return ResourceManager.GetString("OpenFiles_VirtualDisk_Text", resourceCulture);
            }
        }

        public static string OpenFiles_VirtualDisk_Title {
            get {
                return ResourceManager.GetString("OpenFiles_VirtualDisk_Title", resourceCulture);
            }
        }

        /// <summary>
        /// The OpenFilesControl keys come in Msg/Title pairs for KillProcess, ProcessAccessDenied,
        /// ProcessKilled, ProcessKillFailed and ProcessNotFound. Each member of a pair is looked up
        /// on its own. Adding a new message means adding both the resource entries and a matching
        /// getter.
        /// </summary>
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

        /// <summary>
        /// An entry whose value is an empty string comes back as an empty string, not null. A
        /// caller that checks only for null will show a blank message or title for such an entry.
        /// </summary>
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

        /// <summary>
        /// The OpenFilesWizard keys are read through the same single-line pattern as every other
        /// key here, so the wizard's strings follow the same culture fallback rules.
        /// </summary>
        public static string OpenFilesWizard_Explainer {
            get {
                return ResourceManager.GetString("OpenFilesWizard_Explainer", resourceCulture);
            }
        }

        public static string OpenFilesWizard_Phase_Enumerate {
            get {
                return ResourceManager.GetString("OpenFilesWizard_Phase_Enumerate", resourceCulture);
            }
        }

        public static string OpenFilesWizard_Phase_Filter {
            get {
                return ResourceManager.GetString("OpenFilesWizard_Phase_Filter", resourceCulture);
            }
        }

        public static string OpenFilesWizard_Rescan {
            get {
                return ResourceManager.GetString("OpenFilesWizard_Rescan", resourceCulture);
            }
        }

        /// <summary>
        /// OpenFilesWizard_Result_Aborted, Result_Empty_Text and Result_Empty_Title are separate
        /// entries. A caller can show any one of them without loading the others.
        /// </summary>
        public static string OpenFilesWizard_Result_Aborted {
            get {
                return ResourceManager.GetString("OpenFilesWizard_Result_Aborted", resourceCulture);
            }
        }

        public static string OpenFilesWizard_Result_Empty_Text {
            get {
                return ResourceManager.GetString("OpenFilesWizard_Result_Empty_Text", resourceCulture);
            }
        }

        public static string OpenFilesWizard_Result_Empty_Title {
            get {
                return ResourceManager.GetString("OpenFilesWizard_Result_Empty_Title", resourceCulture);
            }
        }

        public static string OpenFilesWizard_Result_Sub {
            get {
                return ResourceManager.GetString("OpenFilesWizard_Result_Sub", resourceCulture);
            }
        }

        /// <summary>
        /// OpenFilesWizard_Result_Title and OpenFilesWizard_Result_TitleOne are separate keys.
        /// Selecting between them is done outside this class, as with the other paired forms.
        /// </summary>
        public static string OpenFilesWizard_Result_Title {
            get {
                return ResourceManager.GetString("OpenFilesWizard_Result_Title", resourceCulture);
            }
        }

        public static string OpenFilesWizard_Result_TitleOne {
            get {
                return ResourceManager.GetString("OpenFilesWizard_Result_TitleOne", resourceCulture);
            }
        }

        public static string OpenFilesWizard_Scan_Note {
            get {
                return ResourceManager.GetString("OpenFilesWizard_Scan_Note", resourceCulture);
            }
        }

        public static string OpenFilesWizard_Scan_Title {
            get {
                return ResourceManager.GetString("OpenFilesWizard_Scan_Title", resourceCulture);
            }
        }

        public static string OpenFilesWizard_Scope_Hint {
            get {
                return ResourceManager.GetString("OpenFilesWizard_Scope_Hint", resourceCulture);
            }
        }

        public static string OpenFilesWizard_Scope_Title {
            get {
                return ResourceManager.GetString("OpenFilesWizard_Scope_Title", resourceCulture);
            }
        }

        public static string OpenFilesWizard_Step_Results {
            get {
                return ResourceManager.GetString("OpenFilesWizard_Step_Results", resourceCulture);
            }
        }

        public static string OpenFilesWizard_What_Text {
            get {
                return ResourceManager.GetString("OpenFilesWizard_What_Text", resourceCulture);
            }
        }

        public static string OpenFilesWizard_What_Title {
            get {
                return ResourceManager.GetString("OpenFilesWizard_What_Title", resourceCulture);
            }
        }

        /// <summary>
        /// OriginalPathHeader, OwnerHeader and PathHeader are separate entries. Each header's text
        /// can change without touching the other two.
        /// </summary>
        public static string OriginalPathHeader {
            get {
                return ResourceManager.GetString("OriginalPathHeader", resourceCulture);
            }
        }

        /// <summary>
        /// Owner_Error, Owner_NotAvailable and Owner_Unknown are three independent strings. The
        /// getters do not decide which of them applies.
        /// </summary>
        public static string Owner_Error {
            get {
                return ResourceManager.GetString("Owner_Error", resourceCulture);
            }
        }

        public static string Owner_NotAvailable {
            get {
                return ResourceManager.GetString("Owner_NotAvailable", resourceCulture);
            }
        }

        public static string Owner_Unknown {
            get {
                return ResourceManager.GetString("Owner_Unknown", resourceCulture);
            }
        }

        public static string OwnerHeader {
            get {
                return ResourceManager.GetString("OwnerHeader", resourceCulture);
            }
        }

        public static string OwnFiles_Name {
            get {
                return ResourceManager.GetString("OwnFiles_Name", resourceCulture);
            }
        }

        public static string OwnFiles_NoFolders {
            get {
                return ResourceManager.GetString("OwnFiles_NoFolders", resourceCulture);
            }
        }

        public static string OwnFiles_OnlyDuplicates {
            get {
                return ResourceManager.GetString("OwnFiles_OnlyDuplicates", resourceCulture);
            }
        }

        /// <summary>
        /// Pane_Home and its Favorites, Recent and Tip variants each map to their own entry. A
        /// translation can supply some of these and leave the rest to fall back.
        /// </summary>
        public static string Pane_Home {
            get {
                return ResourceManager.GetString("Pane_Home", resourceCulture);
            }
        }

        public static string Pane_Home_Favorites {
            get {
                return ResourceManager.GetString("Pane_Home_Favorites", resourceCulture);
            }
        }

        public static string Pane_Home_Favorites_Tip {
            get {
                return ResourceManager.GetString("Pane_Home_Favorites_Tip", resourceCulture);
            }
        }

        public static string Pane_Home_Recent {
            get {
                return ResourceManager.GetString("Pane_Home_Recent", resourceCulture);
            }
        }

        public static string Pane_Home_Recent_Settings {
            get {
                return ResourceManager.GetString("Pane_Home_Recent_Settings", resourceCulture);
            }
        }

        public static string Pane_Home_Recent_Tip {
            get {
                return ResourceManager.GetString("Pane_Home_Recent_Tip", resourceCulture);
            }
        }

        public static string Pane_Marked_ToolTip {
            get {
                return ResourceManager.GetString("Pane_Marked_ToolTip", resourceCulture);
            }
        }

        /// <summary>
        /// Pane_OpenBackup and Pane_OpenKept each have their own tooltip key. The label and its
        /// tooltip can therefore resolve to different cultures if only one of them is translated.
        /// </summary>
        public static string Pane_OpenBackup {
            get {
                return ResourceManager.GetString("Pane_OpenBackup", resourceCulture);
            }
        }

        public static string Pane_OpenBackup_ToolTip {
            get {
                return ResourceManager.GetString("Pane_OpenBackup_ToolTip", resourceCulture);
            }
        }

        public static string Pane_OpenKept {
            get {
                return ResourceManager.GetString("Pane_OpenKept", resourceCulture);
            }
        }

        public static string Pane_OpenKept_ToolTip {
            get {
                return ResourceManager.GetString("Pane_OpenKept_ToolTip", resourceCulture);
            }
        }

        public static string Pane_Pinned {
            get {
                return ResourceManager.GetString("Pane_Pinned", resourceCulture);
            }
        }

        public static string Pane_Results {
            get {
                return ResourceManager.GetString("Pane_Results", resourceCulture);
            }
        }

        /// <summary>
        /// Pane_Results_Saved and Pane_Results_Saved_Tip are looked up separately from
        /// Pane_Results, so the saved-results text can differ from the base pane label.
        /// </summary>
        public static string Pane_Results_Saved {
            get {
                return ResourceManager.GetString("Pane_Results_Saved", resourceCulture);
            }
        }

        public static string Pane_Results_Saved_Tip {
            get {
                return ResourceManager.GetString("Pane_Results_Saved_Tip", resourceCulture);
            }
        }

        public static string Pane_Tools {
            get {
                return ResourceManager.GetString("Pane_Tools", resourceCulture);
            }
        }

        public static string Pane_Upgrade {
            get {
                return ResourceManager.GetString("Pane_Upgrade", resourceCulture);
            }
        }

        /// <summary>
        /// PassData_LiveOnly and PassData_OpenLive are plain lookups. These getters apply no
        /// conditional logic, and they return the same text regardless of application state.
        /// </summary>
        public static string PassData_LiveOnly {
            get {
                return ResourceManager.GetString("PassData_LiveOnly", resourceCulture);
            }
        }

        public static string PassData_OpenLive {
            get {
                return ResourceManager.GetString("PassData_OpenLive", resourceCulture);
            }
        }

        /// <summary>
        /// PasteToReadOnlyFolder_Error_Msg and PasteToReadOnlyFolder_Error_Title follow the same
        /// Msg/Title pairing as the other error strings, with no shared lookup between them.
        /// </summary>
        public static string PasteToReadOnlyFolder_Error_Msg {
            get {
                return ResourceManager.GetString("PasteToReadOnlyFolder_Error_Msg", resourceCulture);
            }
        }

        public static string PasteToReadOnlyFolder_Error_Title {
            get {
                return ResourceManager.GetString("PasteToReadOnlyFolder_Error_Title", resourceCulture);
            }
        }

        public static string PathHeader {
            get {
                return ResourceManager.GetString("PathHeader", resourceCulture);
            }
        }

        /// <summary>
        /// If this value is assigned to a file dialog's Filter property, it must keep the
        /// "description|pattern" pairs joined by '|'. A translation that drops or adds a '|' makes
        /// that setter throw ArgumentException.
        /// </summary>
        public static string Png_FileDialog_Filter {
            get {
                return ResourceManager.GetString("Png_FileDialog_Filter", resourceCulture);
            }
        }

        /// <summary>
        /// Png_FileDialog_Title is independent of the filter string above. A missing title
        /// translation does not affect the filter, and a missing filter translation does not affect
        /// the title.
        /// </summary>
        public static string Png_FileDialog_Title {
            get {
                return ResourceManager.GetString("Png_FileDialog_Title", resourceCulture);
            }
        }

        /// <summary>
        /// The PremiumFeature keys are plain text lookups. Nothing in these getters checks any
        /// feature state, so reading one has no effect beyond returning its string.
        /// </summary>
        public static string PremiumFeature_DiskImageAnalysis {
            get {
                return ResourceManager.GetString("PremiumFeature_DiskImageAnalysis", resourceCulture);
            }
        }

        public static string PremiumFeature_DuplicateAutomation {
            get {
                return ResourceManager.GetString("PremiumFeature_DuplicateAutomation", resourceCulture);
            }
        }

        public static string PremiumFeature_NetworkDriveAnalysis {
            get {
                return ResourceManager.GetString("PremiumFeature_NetworkDriveAnalysis", resourceCulture);
            }
        }

        public static string PremiumFeature_PdfReports {
            get {
                return ResourceManager.GetString("PremiumFeature_PdfReports", resourceCulture);
            }
        }

        public static string PremiumFeature_RememberDrives {
            get {
                return ResourceManager.GetString("PremiumFeature_RememberDrives", resourceCulture);
            }
        }

        public static string PremiumFeature_RemoteStorage {
            get {
                return ResourceManager.GetString("PremiumFeature_RemoteStorage", resourceCulture);
            }
        }

        public static string PremiumFeature_ViewModes {
            get {
                return ResourceManager.GetString("PremiumFeature_ViewModes", resourceCulture);
            }
        }

        /// <summary>
        /// PremiumUpsell_Feature1 and PremiumUpsell_Feature2 each have an Info and a Title entry,
        /// read separately. Adding a third feature needs new entries and new getters.
        /// </summary>
        public static string PremiumUpsell_Feature1_Info {
            get {
                return ResourceManager.GetString("PremiumUpsell_Feature1_Info", resourceCulture);
            }
        }

        public static string PremiumUpsell_Feature1_Title {
            get {
                return ResourceManager.GetString("PremiumUpsell_Feature1_Title", resourceCulture);
            }
        }

        public static string PremiumUpsell_Feature2_Info {
            get {
                return ResourceManager.GetString("PremiumUpsell_Feature2_Info", resourceCulture);
            }
        }

        public static string PremiumUpsell_Feature2_Title {
            get {
                return ResourceManager.GetString("PremiumUpsell_Feature2_Title", resourceCulture);
            }
        }

        public static string PremiumUpsell_Headline {
            get {
                return ResourceManager.GetString("PremiumUpsell_Headline", resourceCulture);
            }
        }

        public static string PremiumUpsell_Insights_Info {
            get {
                return ResourceManager.GetString("PremiumUpsell_Insights_Info", resourceCulture);
            }
        }

        public static string PremiumUpsell_Insights_Title {
            get {
                return ResourceManager.GetString("PremiumUpsell_Insights_Title", resourceCulture);
            }
        }

        public static string PremiumUpsell_Lead {
            get {
                return ResourceManager.GetString("PremiumUpsell_Lead", resourceCulture);
            }
        }

        public static string PremiumUpsell_UpgradeButton {
            get {
                return ResourceManager.GetString("PremiumUpsell_UpgradeButton", resourceCulture);
            }
        }

        public static string ProgressDialog_Cancelling {
            get {
                return ResourceManager.GetString("ProgressDialog_Cancelling", resourceCulture);
            }
        }

        /// <summary>
        /// ProgressDialog_FailedSuffix is returned as stored. Any joining to other text, and any
        /// separator that joining needs, happens in the caller.
        /// </summary>
        public static string ProgressDialog_FailedSuffix {
            get {
                return ResourceManager.GetString("ProgressDialog_FailedSuffix", resourceCulture);
            }
        }

        /// <summary>
        /// The ProgressDialog_Label keys for Duration, Entries, File, Files, Folder and Size are
        /// six independent entries. File and Files are separate, so selecting one of them is done
        /// outside these getters.
        /// </summary>
        public static string ProgressDialog_Label_Duration {
            get {
                return ResourceManager.GetString("ProgressDialog_Label_Duration", resourceCulture);
            }
        }

        public static string ProgressDialog_Label_Entries {
            get {
                return ResourceManager.GetString("ProgressDialog_Label_Entries", resourceCulture);
            }
        }

        public static string ProgressDialog_Label_File {
            get {
                return ResourceManager.GetString("ProgressDialog_Label_File", resourceCulture);
            }
        }

        public static string ProgressDialog_Label_Files {
            get {
                return ResourceManager.GetString("ProgressDialog_Label_Files", resourceCulture);
            }
        }

        public static string ProgressDialog_Label_Folder {
            get {
                return ResourceManager.GetString("ProgressDialog_Label_Folder", resourceCulture);
            }
        }

        public static string ProgressDialog_Label_Size {
            get {
                return ResourceManager.GetString("ProgressDialog_Label_Size", resourceCulture);
            }
        }

        /// <summary>
        /// ProgressDialog_Percent is returned unformatted. Any placeholder it contains must be
        /// filled by the caller.
        /// </summary>
        public static string ProgressDialog_Percent {
            get {
                return ResourceManager.GetString("ProgressDialog_Percent", resourceCulture);
            }
        }

        public static string ProgressDialog_ShowInFolder {
            get {
                return ResourceManager.GetString("ProgressDialog_ShowInFolder", resourceCulture);
            }
        }

        /// <summary>
        /// QuickFilter_Placeholder, QuickFilter_SearchEverywhere_ToolTip and
        /// QuickFilter_ShortcutHint are three separate lookups, so each can be retranslated on its
        /// own.
        /// </summary>
        public static string QuickFilter_Placeholder {
            get {
                return ResourceManager.GetString("QuickFilter_Placeholder", resourceCulture);
            }
        }

        public static string QuickFilter_SearchEverywhere_ToolTip {
            get {
                return ResourceManager.GetString("QuickFilter_SearchEverywhere_ToolTip", resourceCulture);
            }
        }

        public static string QuickFilter_ShortcutHint {
            get {
                return ResourceManager.GetString("QuickFilter_ShortcutHint", resourceCulture);
            }
        }

        public static string Remembered_Banner {
            get {
                return ResourceManager.GetString("Remembered_Banner", resourceCulture);
            }
        }

        /// <summary>
        /// Remembered_DateLong is fetched as a plain string. Nothing here parses it or applies it
        /// to a date, so its use as a format or as display text is decided by the caller.
        /// </summary>
        public static string Remembered_DateLong {
            get {
                return ResourceManager.GetString("Remembered_DateLong", resourceCulture);
            }
        }

        public static string Remembered_Forget {
            get {
                return ResourceManager.GetString("Remembered_Forget", resourceCulture);
            }
        }

        /// <summary>
        /// Remembered_Forget_Question and Remembered_Forget_Title are separate entries, so a
        /// confirmation built from them may mix a translated title with fallback question text.
        /// </summary>
        public static string Remembered_Forget_Question {
            get {
                return ResourceManager.GetString("Remembered_Forget_Question", resourceCulture);
            }
        }

        public static string Remembered_Forget_Title {
            get {
                return ResourceManager.GetString("Remembered_Forget_Title", resourceCulture);
            }
        }

        public static string Remembered_LastSeen {
            get {
                return ResourceManager.GetString("Remembered_LastSeen", resourceCulture);
            }
        }

        public static string Remembered_UnnamedDrive {
            get {
                return ResourceManager.GetString("Remembered_UnnamedDrive", resourceCulture);
            }
        }

        /// <summary>
        /// RemoteAnalysis_CostHint and RemoteAnalysis_Title resolve independently of each other and
        /// of the RemoteArchive keys that follow.
        /// </summary>
        public static string RemoteAnalysis_CostHint {
            get {
                return ResourceManager.GetString("RemoteAnalysis_CostHint", resourceCulture);
            }
        }

        public static string RemoteAnalysis_Title {
            get {
                return ResourceManager.GetString("RemoteAnalysis_Title", resourceCulture);
            }
        }

        public static string RemoteArchive_Archived {
            get {
                return ResourceManager.GetString("RemoteArchive_Archived", resourceCulture);
            }
        }

        public static string RemoteArchive_Error {
            get {
                return ResourceManager.GetString("RemoteArchive_Error", resourceCulture);
            }
        }

        /// <summary>
        /// RemoteArchive_Menu_RequestRestore and RemoteArchive_RequestRestore are distinct keys.
        /// Menu text and other text for the same action can therefore differ per culture.
        /// </summary>
        public static string RemoteArchive_Menu_RequestRestore {
            get {
                return ResourceManager.GetString("RemoteArchive_Menu_RequestRestore", resourceCulture);
            }
        }

        public static string RemoteArchive_Preview {
            get {
                return ResourceManager.GetString("RemoteArchive_Preview", resourceCulture);
            }
        }

        public static string RemoteArchive_RequestRestore {
            get {
                return ResourceManager.GetString("RemoteArchive_RequestRestore", resourceCulture);
            }
        }

        public static string RemoteArchive_RestoredUntil {
            get {
                return ResourceManager.GetString("RemoteArchive_RestoredUntil", resourceCulture);
            }
        }

        public static string RemoteArchive_Restoring {
            get {
                return ResourceManager.GetString("RemoteArchive_Restoring", resourceCulture);
            }
        }

        /// <summary>
        /// The RemoteConflict keys for Discard, Overwrite and SaveAsCopy are three separate
        /// entries, read the same way as RemoteConflict_Message and RemoteConflict_Title.
        /// </summary>
        public static string RemoteConflict_Discard {
            get {
                return ResourceManager.GetString("RemoteConflict_Discard", resourceCulture);
            }
        }

        public static string RemoteConflict_Message {
            get {
                return ResourceManager.GetString("RemoteConflict_Message", resourceCulture);
            }
        }

        public static string RemoteConflict_Overwrite {
            get {
                return ResourceManager.GetString("RemoteConflict_Overwrite", resourceCulture);
            }
        }

        public static string RemoteConflict_SaveAsCopy {
            get {
                return ResourceManager.GetString("RemoteConflict_SaveAsCopy", resourceCulture);
            }
        }

        public static string RemoteConflict_Title {
            get {
                return ResourceManager.GetString("RemoteConflict_Title", resourceCulture);
            }
        }

        /// <summary>
        /// The RemoteConnectionDialog keys are field labels and status text. The getters return
        /// only the stored text and never touch any value a user enters into the dialog.
        /// </summary>
        public static string RemoteConnectionDialog_AccessKey {
            get {
                return ResourceManager.GetString("RemoteConnectionDialog_AccessKey", resourceCulture);
            }
        }

        public static string RemoteConnectionDialog_Bucket {
            get {
                return ResourceManager.GetString("RemoteConnectionDialog_Bucket", resourceCulture);
            }
        }

        public static string RemoteConnectionDialog_Certificate_Message {
            get {
                return ResourceManager.GetString("RemoteConnectionDialog_Certificate_Message", resourceCulture);
            }
        }

        public static string RemoteConnectionDialog_Certificate_Title {
            get {
                return ResourceManager.GetString("RemoteConnectionDialog_Certificate_Title", resourceCulture);
            }
        }

        public static string RemoteConnectionDialog_Endpoint {
            get {
                return ResourceManager.GetString("RemoteConnectionDialog_Endpoint", resourceCulture);
            }
        }

        public static string RemoteConnectionDialog_Info {
            get {
                return ResourceManager.GetString("RemoteConnectionDialog_Info", resourceCulture);
            }
        }

        public static string RemoteConnectionDialog_Kind {
            get {
                return ResourceManager.GetString("RemoteConnectionDialog_Kind", resourceCulture);
            }
        }

        public static string RemoteConnectionDialog_KindS3 {
            get {
                return ResourceManager.GetString("RemoteConnectionDialog_KindS3", resourceCulture);
            }
        }

        public static string RemoteConnectionDialog_KindWebDav {
            get {
                return ResourceManager.GetString("RemoteConnectionDialog_KindWebDav", resourceCulture);
            }
        }

        public static string RemoteConnectionDialog_Name {
            get {
                return ResourceManager.GetString("RemoteConnectionDialog_Name", resourceCulture);
            }
        }

        public static string RemoteConnectionDialog_Password {
            get {
                return ResourceManager.GetString("RemoteConnectionDialog_Password", resourceCulture);
            }
        }

        public static string RemoteConnectionDialog_Prefix {
            get {
                return ResourceManager.GetString("RemoteConnectionDialog_Prefix", resourceCulture);
            }
        }

        public static string RemoteConnectionDialog_Region {
            get {
                return ResourceManager.GetString("RemoteConnectionDialog_Region", resourceCulture);
            }
        }

        public static string RemoteConnectionDialog_RemoveTrust {
            get {
                return ResourceManager.GetString("RemoteConnectionDialog_RemoveTrust", resourceCulture);
            }
        }

        /// <summary>
        /// The RemoteConnectionDialog_Result keys are one entry per outcome: Authentication,
        /// BucketNotFound, Certificate, FolderNotFound, InvalidSettings, Success, SuccessRegion,
        /// Timeout, Unknown and Unreachable. Mapping an outcome to its key is done by the caller.
        /// </summary>
        public static string RemoteConnectionDialog_Result_Authentication {
            get {
                return ResourceManager.GetString("RemoteConnectionDialog_Result_Authentication", resourceCulture);
            }
        }

        public static string RemoteConnectionDialog_Result_BucketNotFound {
            get {
                return ResourceManager.GetString("RemoteConnectionDialog_Result_BucketNotFound", resourceCulture);
            }
        }

        public static string RemoteConnectionDialog_Result_Certificate {
            get {
                return ResourceManager.GetString("RemoteConnectionDialog_Result_Certificate", resourceCulture);
            }
        }

        public static string RemoteConnectionDialog_Result_FolderNotFound {
            get {
                return ResourceManager.GetString("RemoteConnectionDialog_Result_FolderNotFound", resourceCulture);
            }
        }

        public static string RemoteConnectionDialog_Result_InvalidSettings {
            get {
                return ResourceManager.GetString("RemoteConnectionDialog_Result_InvalidSettings", resourceCulture);
            }
        }

        public static string RemoteConnectionDialog_Result_Success {
            get {
                return ResourceManager.GetString("RemoteConnectionDialog_Result_Success", resourceCulture);
            }
        }

        public static string RemoteConnectionDialog_Result_SuccessRegion {
            get {
                return ResourceManager.GetString("RemoteConnectionDialog_Result_SuccessRegion", resourceCulture);
            }
        }

        public static string RemoteConnectionDialog_Result_Timeout {
            get {
                return ResourceManager.GetString("RemoteConnectionDialog_Result_Timeout", resourceCulture);
            }
        }

        public static string RemoteConnectionDialog_Result_Unknown {
            get {
                return ResourceManager.GetString("RemoteConnectionDialog_Result_Unknown", resourceCulture);
            }
        }

        public static string RemoteConnectionDialog_Result_Unreachable {
            get {
                return ResourceManager.GetString("RemoteConnectionDialog_Result_Unreachable", resourceCulture);
            }
        }

        public static string RemoteConnectionDialog_SecretKey {
            get {
                return ResourceManager.GetString("RemoteConnectionDialog_SecretKey", resourceCulture);
            }
        }

        /// <summary>
        /// RemoteConnectionDialog_SecretUnchanged is text only. It holds no secret value and reads
        /// none.
        /// </summary>
        public static string RemoteConnectionDialog_SecretUnchanged {
            get {
                return ResourceManager.GetString("RemoteConnectionDialog_SecretUnchanged", resourceCulture);
            }
        }

        public static string RemoteConnectionDialog_StorageClass {
            get {
                return ResourceManager.GetString("RemoteConnectionDialog_StorageClass", resourceCulture);
            }
        }

        public static string RemoteConnectionDialog_TestConnection {
            get {
                return ResourceManager.GetString("RemoteConnectionDialog_TestConnection", resourceCulture);
            }
        }

        public static string RemoteConnectionDialog_Testing {
            get {
                return ResourceManager.GetString("RemoteConnectionDialog_Testing", resourceCulture);
            }
        }

        /// <summary>
        /// RemoteConnectionDialog_Title_Add and RemoteConnectionDialog_Title_Edit are separate
        /// titles. Choosing which one to show is left to the caller.
        /// </summary>
        public static string RemoteConnectionDialog_Title_Add {
            get {
                return ResourceManager.GetString("RemoteConnectionDialog_Title_Add", resourceCulture);
            }
        }

        public static string RemoteConnectionDialog_Title_Edit {
            get {
                return ResourceManager.GetString("RemoteConnectionDialog_Title_Edit", resourceCulture);
            }
        }

        public static string RemoteConnectionDialog_TrustedCertificate {
            get {
                return ResourceManager.GetString("RemoteConnectionDialog_TrustedCertificate", resourceCulture);
            }
        }

        public static string RemoteConnectionDialog_Url {
            get {
                return ResourceManager.GetString("RemoteConnectionDialog_Url", resourceCulture);
            }
        }

        public static string RemoteConnectionDialog_UserName {
            get {
                return ResourceManager.GetString("RemoteConnectionDialog_UserName", resourceCulture);
            }
        }

        public static string RemoteConnectionDialog_UseSsl {
            get {
                return ResourceManager.GetString("RemoteConnectionDialog_UseSsl", resourceCulture);
            }
        }

        public static string RemoteConnectionDialog_VirtualHosted {
            get {
                return ResourceManager.GetString("RemoteConnectionDialog_VirtualHosted", resourceCulture);
            }
        }

        /// <summary>
        /// The RemoteEdit keys cover download, open and preview text. Each is a single uncached
        /// lookup, like every other getter here.
        /// </summary>
        public static string RemoteEdit_Cancelled_Title {
            get {
                return ResourceManager.GetString("RemoteEdit_Cancelled_Title", resourceCulture);
            }
        }

        /// <summary>
        /// RemoteEdit_ConflictCopyName comes back raw. If a caller builds a file name from it, any
        /// placeholders have to be filled and any characters invalid in file names handled there,
        /// since this getter does neither.
        /// </summary>
        public static string RemoteEdit_ConflictCopyName {
            get {
                return ResourceManager.GetString("RemoteEdit_ConflictCopyName", resourceCulture);
            }
        }

        public static string RemoteEdit_Downloaded {
            get {
                return ResourceManager.GetString("RemoteEdit_Downloaded", resourceCulture);
            }
        }

        public static string RemoteEdit_Downloaded_Title {
            get {
                return ResourceManager.GetString("RemoteEdit_Downloaded_Title", resourceCulture);
            }
        }

        public static string RemoteEdit_DownloadFailed {
            get {
                return ResourceManager.GetString("RemoteEdit_DownloadFailed", resourceCulture);
            }
        }

        public static string RemoteEdit_Downloading_Title {
            get {
                return ResourceManager.GetString("RemoteEdit_Downloading_Title", resourceCulture);
            }
        }

        public static string RemoteEdit_DownloadTo_Title {
            get {
                return ResourceManager.GetString("RemoteEdit_DownloadTo_Title", resourceCulture);
            }
        }

        public static string RemoteEdit_Exit_Message {
            get {
                return ResourceManager.GetString("RemoteEdit_Exit_Message", resourceCulture);
            }
        }

        public static string RemoteEdit_FileGone {
            get {
                return ResourceManager.GetString("RemoteEdit_FileGone", resourceCulture);
            }
        }

        public static string RemoteEdit_Menu_DownloadTo {
            get {
                return ResourceManager.GetString("RemoteEdit_Menu_DownloadTo", resourceCulture);
            }
        }

        public static string RemoteEdit_Menu_OpenWith {
            get {
                return ResourceManager.GetString("RemoteEdit_Menu_OpenWith", resourceCulture);
            }
        }

        public static string RemoteEdit_Opened {
            get {
                return ResourceManager.GetString("RemoteEdit_Opened", resourceCulture);
            }
        }

        /// <summary>
        /// RemoteEdit_Preview_Loading is the last property in the class. Its getter follows the
        /// same pattern as all the others, and a missing key here also returns null.
        /// </summary>
        public static string RemoteEdit_Preview_Loading {
            get {
                return ResourceManager.GetString("RemoteEdit_Preview_Loading", resourceCulture);
            }
        }
    }
}
