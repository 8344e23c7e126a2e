using System.Diagnostics;
using System.Globalization;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.Shared.Lib.Base.Online;

/// <summary>
/// Opens online pages by Go-ID: a product sets its base id once, and each help page is the
/// base id plus the page's help id, opened in the default browser in the UI language.
/// </summary>
public static class GoID
{
    internal const string GoUrl = "https://www.melsara.com/go/";

    /// <summary>The product's base id; 0 until set.</summary>
    public static int BaseID { get; private set; }

    public static void SetBaseID(int baseID)
    {
        BaseID = baseID;
    }

    /// <summary>The address of a help page; the language defaults to the current UI language.</summary>
    internal static string GetHelpUrl(int helpID = 0, string? language = null)
    {
        language = string.IsNullOrWhiteSpace(language) ? CultureInfo.CurrentUICulture.TwoLetterISOLanguageName : language.Trim();
        return string.Format(CultureInfo.InvariantCulture, "{0}{1}?lang={2}", GoUrl, BaseID + Math.Max(helpID, 0), Uri.EscapeDataString(language));
    }

    /// <summary>Opens the help page (0: the product's start page of the help) in the default browser.</summary>
    public static void OpenHelpID(int helpID = 0, string? language = null)
    {
        var url = GetHelpUrl(helpID, language);
        try
        {
            using var _ = Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or PlatformNotSupportedException)
        {
            Internals.Log?.Warning(ex, "The help page {0} could not be opened", url);
        }
    }
}
