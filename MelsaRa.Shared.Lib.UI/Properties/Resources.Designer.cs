//------------------------------------------------------------------------------
// Strongly typed access to Properties/Resources.resx (kept in step with the resx by hand).
//------------------------------------------------------------------------------

#nullable enable

using System.Globalization;
using System.Resources;

namespace MelsaRa.Shared.Lib.UI.Properties;

/// <summary>The texts of the shared UI library, public so that the applications can reuse them.</summary>
public class Resources
{
    private static ResourceManager? resourceMan;

    /// <summary>The manager of the texts (base name MelsaRa.Shared.Lib.UI.Properties.Resources).</summary>
    public static ResourceManager ResourceManager =>
        resourceMan ??= new ResourceManager("MelsaRa.Shared.Lib.UI.Properties.Resources", typeof(Resources).Assembly);

    /// <summary>Overrides the UI culture for the lookups; null uses the current UI culture.</summary>
    public static CultureInfo? Culture { get; set; }

    private static string GetString(string name) => ResourceManager.GetString(name, Culture) ?? name;

    public static string About_CheckForUpdates => GetString("About_CheckForUpdates");

    public static string About_CopySupportInfo => GetString("About_CopySupportInfo");

    public static string About_Copyright_Proprietary => GetString("About_Copyright_Proprietary");

    public static string About_EULA => GetString("About_EULA");

    public static string About_EnterLicenseKey => GetString("About_EnterLicenseKey");

    public static string About_HomePage => GetString("About_HomePage");

    public static string About_License_AboutToExpire => GetString("About_License_AboutToExpire");

    public static string About_License_Demo => GetString("About_License_Demo");

    public static string About_License_DemoUntil => GetString("About_License_DemoUntil");

    public static string About_License_Expired => GetString("About_License_Expired");

    public static string About_License_NotRequired => GetString("About_License_NotRequired");

    public static string About_License_NotSupported => GetString("About_License_NotSupported");

    public static string About_License_PartOf => GetString("About_License_PartOf");

    public static string About_License_Revoked => GetString("About_License_Revoked");

    public static string About_License_Serial => GetString("About_License_Serial");

    public static string About_License_UpdateNotAllowed => GetString("About_License_UpdateNotAllowed");

    public static string About_License_Valid => GetString("About_License_Valid");

    public static string About_License_ValidUntil => GetString("About_License_ValidUntil");

    public static string About_RevokeLicense => GetString("About_RevokeLicense");

    public static string About_RevokeLicense_Question => GetString("About_RevokeLicense_Question");

    public static string About_Status_FortressMode => GetString("About_Status_FortressMode");

    public static string About_Status_Hosted => GetString("About_Status_Hosted");

    public static string About_Status_Installed => GetString("About_Status_Installed");

    public static string About_Status_InstalledIn => GetString("About_Status_InstalledIn");

    public static string About_Status_Portable => GetString("About_Status_Portable");

    public static string About_Status_SideBySide => GetString("About_Status_SideBySide");

    public static string About_SupportInfoCopied => GetString("About_SupportInfoCopied");

    public static string About_Title => GetString("About_Title");

    public static string About_Update_Available => GetString("About_Update_Available");

    public static string About_Update_CheckFailed => GetString("About_Update_CheckFailed");

    public static string About_Update_Current => GetString("About_Update_Current");

    public static string About_Update_Disabled => GetString("About_Update_Disabled");

    public static string About_Update_Failed => GetString("About_Update_Failed");

    public static string About_Update_FeedInvalid => GetString("About_Update_FeedInvalid");

    public static string About_Update_Manual => GetString("About_Update_Manual");

    public static string About_Update_NotChecked => GetString("About_Update_NotChecked");

    public static string About_Version => GetString("About_Version");

    public static string About_WindowsVersion => GetString("About_WindowsVersion");

    public static string BackupDestination_FreeSpace => GetString("BackupDestination_FreeSpace");

    public static string BackupDestination_NotConfigured => GetString("BackupDestination_NotConfigured");

    public static string BackupDestination_TotalSpace => GetString("BackupDestination_TotalSpace");

    public static string BackupDestinations_Detail_UsedByBackups => GetString("BackupDestinations_Detail_UsedByBackups");

    public static string BackupDestinations_OtherData => GetString("BackupDestinations_OtherData");

    public static string Button_BrowseForFolder => GetString("Button_BrowseForFolder");

    public static string Button_Cancel => GetString("Button_Cancel");

    public static string Button_Close => GetString("Button_Close");

    public static string Button_No => GetString("Button_No");

    public static string Button_OK => GetString("Button_OK");

    public static string Button_Yes => GetString("Button_Yes");

    public static string ColumnCustomization_Reset => GetString("ColumnCustomization_Reset");

    public static string ColumnCustomization_Title => GetString("ColumnCustomization_Title");

    public static string Date_Today => GetString("Date_Today");

    public static string Date_Yesterday => GetString("Date_Yesterday");

    public static string EULA_Accept => GetString("EULA_Accept");

    public static string EULA_Decline => GetString("EULA_Decline");

    public static string EULA_NotAvailable => GetString("EULA_NotAvailable");

    public static string EULA_Title => GetString("EULA_Title");

    public static string Filter_Placeholder => GetString("Filter_Placeholder");

    public static string Filter_Reset => GetString("Filter_Reset");

    public static string Filter_Search => GetString("Filter_Search");

    public static string Filter_Stop => GetString("Filter_Stop");

    public static string LanguageUsed_Default => GetString("LanguageUsed_Default");

    public static string MessageBox_DoNotAskAgain => GetString("MessageBox_DoNotAskAgain");

    public static string PremiumDialog_Badge => GetString("PremiumDialog_Badge");

    public static string Premium_BuyNow => GetString("Premium_BuyNow");

    public static string Premium_NotNow => GetString("Premium_NotNow");

    public static string Premium_Title => GetString("Premium_Title");

    public static string Settings_CheckNow => GetString("Settings_CheckNow");

    public static string Settings_DiagnosticLog => GetString("Settings_DiagnosticLog");

    public static string Settings_DiagnosticLog_Info => GetString("Settings_DiagnosticLog_Info");

    public static string Settings_General => GetString("Settings_General");

    public static string Settings_Help => GetString("Settings_Help");

    public static string Settings_Language => GetString("Settings_Language");

    public static string Settings_Language_Info => GetString("Settings_Language_Info");

    public static string Settings_Language_InfoHosted => GetString("Settings_Language_InfoHosted");

    public static string Settings_LastCheck => GetString("Settings_LastCheck");

    public static string Settings_Log => GetString("Settings_Log");

    public static string Settings_LogEnabled => GetString("Settings_LogEnabled");

    public static string Settings_LogEnabled_Info => GetString("Settings_LogEnabled_Info");

    public static string Settings_NeverChecked => GetString("Settings_NeverChecked");

    public static string Settings_Title => GetString("Settings_Title");

    public static string Settings_UpdateCheck => GetString("Settings_UpdateCheck");

    public static string Settings_UpdateCheck_Info => GetString("Settings_UpdateCheck_Info");

    public static string Settings_UpdateStatus => GetString("Settings_UpdateStatus");

    public static string Settings_Updates => GetString("Settings_Updates");

    public static string Settings_ViewMode => GetString("Settings_ViewMode");

    public static string Settings_ViewMode_Dark => GetString("Settings_ViewMode_Dark");

    public static string Settings_ViewMode_Info => GetString("Settings_ViewMode_Info");

    public static string Settings_ViewMode_InfoHosted => GetString("Settings_ViewMode_InfoHosted");

    public static string Settings_ViewMode_Light => GetString("Settings_ViewMode_Light");

    public static string Settings_ViewMode_System => GetString("Settings_ViewMode_System");

    public static string VerticalTabControl_About => GetString("VerticalTabControl_About");

    public static string VerticalTabControl_Settings => GetString("VerticalTabControl_Settings");

    public static string WindowsVersion_Codename => GetString("WindowsVersion_Codename");

    public static string WindowsVersion_Edition => GetString("WindowsVersion_Edition");

    public static string WindowsVersion_OSBuild => GetString("WindowsVersion_OSBuild");

    public static string WindowsVersion_SystemType => GetString("WindowsVersion_SystemType");

    public static string WindowsVersion_Version => GetString("WindowsVersion_Version");

    public static string Wizard_Back => GetString("Wizard_Back");

    public static string Wizard_Next => GetString("Wizard_Next");
}
