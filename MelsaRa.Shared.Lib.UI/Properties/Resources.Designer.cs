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

    public static string About_Copyright_Proprietary => GetString("About_Copyright_Proprietary");

    public static string About_WindowsVersion => GetString("About_WindowsVersion");

    public static string BackupDestination_FreeSpace => GetString("BackupDestination_FreeSpace");

    public static string BackupDestination_NotConfigured => GetString("BackupDestination_NotConfigured");

    public static string BackupDestination_TotalSpace => GetString("BackupDestination_TotalSpace");

    public static string BackupDestinations_Detail_UsedByBackups => GetString("BackupDestinations_Detail_UsedByBackups");

    public static string BackupDestinations_OtherData => GetString("BackupDestinations_OtherData");

    public static string Button_BrowseForFolder => GetString("Button_BrowseForFolder");

    public static string Button_Cancel => GetString("Button_Cancel");

    public static string Button_No => GetString("Button_No");

    public static string Button_OK => GetString("Button_OK");

    public static string Button_Yes => GetString("Button_Yes");

    public static string Date_Today => GetString("Date_Today");

    public static string Date_Yesterday => GetString("Date_Yesterday");

    public static string LanguageUsed_Default => GetString("LanguageUsed_Default");

    public static string MessageBox_DoNotAskAgain => GetString("MessageBox_DoNotAskAgain");

    public static string PremiumDialog_Badge => GetString("PremiumDialog_Badge");

    public static string VerticalTabControl_About => GetString("VerticalTabControl_About");

    public static string VerticalTabControl_Settings => GetString("VerticalTabControl_Settings");

    public static string WindowsVersion_Codename => GetString("WindowsVersion_Codename");

    public static string WindowsVersion_Edition => GetString("WindowsVersion_Edition");

    public static string WindowsVersion_OSBuild => GetString("WindowsVersion_OSBuild");

    public static string WindowsVersion_SystemType => GetString("WindowsVersion_SystemType");

    public static string WindowsVersion_Version => GetString("WindowsVersion_Version");
}
