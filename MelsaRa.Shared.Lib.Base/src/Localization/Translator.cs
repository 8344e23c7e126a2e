using System.Globalization;

namespace MelsaRa.Shared.Lib.Base.Localization;

/// <summary>
/// Looks up a text by its key for a culture. The caller passes the text its own resources give for
/// the culture; the application's replacement texts are applied to it, and the key stands in when
/// there is no text at all.
/// </summary>
public static class Translator
{
    public static string GetText(CultureInfo culture, string key, string? text) =>
        AppResourceManager.ApplyReplacements(text) ?? key;
}
