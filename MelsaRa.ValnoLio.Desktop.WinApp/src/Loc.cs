using System.Globalization;
using System.Resources;

namespace MelsaRa.ValnoLio.Desktop.WinApp;

/// <summary>
/// The desktop's own localized strings, in the culture of the medium when it names one.
/// </summary>
public static class Loc
{
    private static readonly ResourceManager Manager = new(
        "MelsaRa.ValnoLio.Desktop.WinApp.Properties.Resources", typeof(Loc).Assembly);

    /// <summary>
    /// The culture to localize to, <c>null</c> for the OS culture; set once at startup, before
    /// any string is read.
    /// </summary>
    public static CultureInfo? Culture { get; set; }

    /// <summary>The localized string for <paramref name="key"/>, key itself if missing.</summary>
    public static string Text(string key) => Manager.GetString(key, Culture) ?? key;

    /// <summary>The localized string for <paramref name="key"/>, formatted with <paramref name="args"/>.</summary>
    public static string Format(string key, params object?[] args) =>
        string.Format(Culture ?? CultureInfo.CurrentUICulture, Text(key), args);
}
