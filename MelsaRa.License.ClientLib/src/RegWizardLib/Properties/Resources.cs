// Strongly typed access to Properties/Resources.resx (kept in step with the resx by hand).

using System.Globalization;
using System.Resources;
using MelsaRa.Shared.Lib.Base.Localization;

namespace MelsaRa.License.RegWizardLib.Properties;

/// <summary>The texts of the registration wizard, public so that the programs can reuse them.</summary>
public class Resources
{
    private static ResourceManager? resourceMan;

    /// <summary>The manager of the texts (base name MelsaRa.License.RegWizardLib.Properties.Resources), with the program's replacement texts.</summary>
    public static ResourceManager ResourceManager =>
        resourceMan ??= new CustomResourceManager("MelsaRa.License.RegWizardLib.Properties.Resources", typeof(Resources).Assembly);

    /// <summary>Overrides the UI culture for the lookups; null uses the current UI culture.</summary>
    public static CultureInfo? Culture { get; set; }

    private static string GetString(string name) => ResourceManager.GetString(name, Culture) ?? name;

    public static string About_WindowsVersion => GetString("About_WindowsVersion");

    public static string WindowsVersion_Edition => GetString("WindowsVersion_Edition");

    public static string WindowsVersion_Version => GetString("WindowsVersion_Version");

    public static string WindowsVersion_OSBuild => GetString("WindowsVersion_OSBuild");

    public static string WindowsVersion_Codename => GetString("WindowsVersion_Codename");

    public static string WindowsVersion_SystemType => GetString("WindowsVersion_SystemType");

    public static string RegWizard_Title => GetString("RegWizard_Title");

    public static string RegWizard_Intro => GetString("RegWizard_Intro");

    public static string RegWizard_SerialNo => GetString("RegWizard_SerialNo");

    public static string RegWizard_Email => GetString("RegWizard_Email");

    public static string RegWizard_Activate => GetString("RegWizard_Activate");

    public static string RegWizard_StartTrial => GetString("RegWizard_StartTrial");

    public static string RegWizard_BuyNow => GetString("RegWizard_BuyNow");

    public static string RegWizard_HomePage => GetString("RegWizard_HomePage");

    public static string RegWizard_Close => GetString("RegWizard_Close");

    public static string RegWizard_SerialNoMissing => GetString("RegWizard_SerialNoMissing");

    public static string RegWizard_Status_None => GetString("RegWizard_Status_None");

    public static string RegWizard_Status_Trial => GetString("RegWizard_Status_Trial");

    public static string RegWizard_Status_Valid => GetString("RegWizard_Status_Valid");

    public static string RegWizard_Status_Expired => GetString("RegWizard_Status_Expired");

    public static string RegWizard_Status_Revoked => GetString("RegWizard_Status_Revoked");
}
