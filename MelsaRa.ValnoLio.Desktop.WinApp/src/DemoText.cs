using System.Globalization;
using System.Resources;

namespace MelsaRa.ValnoLio.Desktop.WinApp;

/// <summary>
/// The OODesktop demonstration's own text (VALNOLIO-CORE-OODESKTOP-227): the sentences the
/// demonstration speaks for itself.
/// </summary>
internal static class DemoText
{
    private static readonly ResourceManager Manager =
        new("MelsaRa.ValnoLio.Desktop.WinApp.Properties.Demo", typeof(DemoText).Assembly);

    /// <summary>
    /// A missing resource yields the key itself, so a gap in the text shows up as the key rather
    /// than as an empty label.
    /// </summary>
    public static string Text(string key) => Manager.GetString(key, Loc.Culture) ?? key;

    /// <summary>
    /// Falls back to the current UI culture while Loc.Culture is still null.
    /// </summary>
    public static string Format(string key, params object[] args) =>
        string.Format(Loc.Culture ?? CultureInfo.CurrentUICulture, Text(key), args);
}
