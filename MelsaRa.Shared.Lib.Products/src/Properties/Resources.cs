// Strongly typed access to Properties/Resources.resx (kept in step with the resx by hand).

using System.Globalization;
using System.Resources;
using MelsaRa.Shared.Lib.Base.Localization;

namespace MelsaRa.Shared.Lib.Products.Properties;

/// <summary>The texts of the products library, public so that the programs can reuse them.</summary>
public class Resources
{
    /// <summary>
    /// Created on first use without a lock; two threads starting at once may each create a manager,
    /// and the last one assigned is kept.
    /// </summary>
    private static ResourceManager? resourceMan;

    /// <summary>The manager of the texts (base name MelsaRa.Shared.Lib.Products.Properties.Resources), with the program's replacement texts.</summary>
    public static ResourceManager ResourceManager =>
        resourceMan ??= new CustomResourceManager("MelsaRa.Shared.Lib.Products.Properties.Resources", typeof(Resources).Assembly);

    /// <summary>Overrides the UI culture for the lookups; null uses the current UI culture.</summary>
    public static CultureInfo? Culture { get; set; }

    /// <summary>
    /// A text missing from the resources shows as its own name rather than null. Each property
    /// looks it up again on every read, so a change of Culture applies to the next read.
    /// </summary>
    private static string GetString(string name) => ResourceManager.GetString(name, Culture) ?? name;

    public static string ProductCards_Title => GetString("ProductCards_Title");

    public static string ProductCards_Description => GetString("ProductCards_Description");

    public static string ProductCards_Browse_Title => GetString("ProductCards_Browse_Title");

    public static string ProductCards_Browse_Description => GetString("ProductCards_Browse_Description");

    public static string ProductCards_LearnMore => GetString("ProductCards_LearnMore");

    public static string ProductCards_DoNotShowAgain => GetString("ProductCards_DoNotShowAgain");

    public static string ProductCards_Newsletter => GetString("ProductCards_Newsletter");

    public static string ProductCards_NewsletterSubscribed => GetString("ProductCards_NewsletterSubscribed");

    public static string ProductCards_Close => GetString("ProductCards_Close");

    public static string AppUpdate_Checking => GetString("AppUpdate_Checking");

    public static string AppUpdate_Downloading => GetString("AppUpdate_Downloading");

    public static string AppUpdate_Current => GetString("AppUpdate_Current");

    public static string AppUpdate_AvailableNotReady => GetString("AppUpdate_AvailableNotReady");

    public static string AppUpdate_ReadyToInstall => GetString("AppUpdate_ReadyToInstall");

    public static string AppUpdate_ManualUpdateRequired => GetString("AppUpdate_ManualUpdateRequired");

    public static string AppUpdate_CheckFailed => GetString("AppUpdate_CheckFailed");

    public static string AppUpdate_FeedInvalid => GetString("AppUpdate_FeedInvalid");

    public static string AppUpdate_UpdateFailed => GetString("AppUpdate_UpdateFailed");

    public static string AppUpdate_Superseded => GetString("AppUpdate_Superseded");

    public static string AppUpdate_InstallNow => GetString("AppUpdate_InstallNow");

    public static string AppUpdate_ConfirmInstall => GetString("AppUpdate_ConfirmInstall");

    public static string AppUpdate_Busy => GetString("AppUpdate_Busy");

    public static string ToolCards_Start => GetString("ToolCards_Start");

    public static string ToolCards_Install => GetString("ToolCards_Install");

    public static string ToolCards_NotAvailable => GetString("ToolCards_NotAvailable");

    /// <summary>
    /// This text and the three below are format strings; the callers fill {0} with the tool's
    /// product name.
    /// </summary>
    public static string Tool_ConfirmInstall => GetString("Tool_ConfirmInstall");

    public static string Tool_InstallFailed => GetString("Tool_InstallFailed");

    public static string Tool_NotAvailable => GetString("Tool_NotAvailable");

    public static string ToolError_LaunchFailed => GetString("ToolError_LaunchFailed");
}
