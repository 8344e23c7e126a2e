using System.Globalization;
using System.Windows;
using System.Windows.Markup;

namespace MelsaRa.Shared.Lib.UI.Support;

/// <summary>Sets the language the application shows its texts in.</summary>
public static class UICulture
{
    private static bool _languageMetadataSet;

    /// <summary>
    /// Makes <paramref name="cultureName"/> ("de-DE"; empty for the system's language) the UI culture
    /// of this thread and of all new threads. Number and date formats follow
    /// <paramref name="formatCultureName"/> when one is given; otherwise they keep the user's
    /// regional settings, unless <paramref name="keepFormatCulture"/> is false, which makes them
    /// follow the UI language as well. The WPF elements take the language too.
    /// </summary>
    public static void SetCurrentCulture(string? cultureName, string? formatCultureName = null, bool keepFormatCulture = true)
    {
        CultureInfo uiCulture = Resolve(cultureName) ?? CultureInfo.InstalledUICulture;
        CultureInfo.CurrentUICulture = uiCulture;
        CultureInfo.DefaultThreadCurrentUICulture = uiCulture;

        CultureInfo? formatCulture = Resolve(formatCultureName) ?? (keepFormatCulture ? null : uiCulture);
        if (formatCulture != null)
        {
            CultureInfo.CurrentCulture = formatCulture;
            CultureInfo.DefaultThreadCurrentCulture = formatCulture;
        }

        // The default language of the elements can be set once per process; later changes of
        // language need a restart, as the applications do.
        if (!_languageMetadataSet)
        {
            _languageMetadataSet = true;
            FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement),
                new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag)));
        }
    }

    /// <summary>The culture of the name; null for an empty or unknown one.</summary>
    internal static CultureInfo? Resolve(string? cultureName)
    {
        if (string.IsNullOrWhiteSpace(cultureName))
        {
            return null;
        }

        try
        {
            return CultureInfo.GetCultureInfo(cultureName.Trim(), predefinedOnly: true);
        }
        catch (CultureNotFoundException)
        {
            return null;
        }
    }
}
