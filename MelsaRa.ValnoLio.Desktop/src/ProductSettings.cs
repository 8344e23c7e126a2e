using System.Globalization;
using MelsaRa.ValnoLio.Desktop.Registry;

namespace MelsaRa.ValnoLio.Desktop;

/// <summary>
/// Settings the medium's product writes into the registry of the boot image.
/// </summary>
public static class ProductSettings
{
    public const string SubProductKey = @"SOFTWARE\ALRITRA\ALRITRA ValnoLio\SubProduct";
    public const string LanguageValue = "Language";

    /// <summary>
    /// The UI culture the medium was made for, or null when the value is absent or names no
    /// culture this UI can use.
    /// </summary>
    public static CultureInfo? MediumCulture(IRegistryValues registry)
    {
        // Null, empty or whitespace-only gives no culture.
        string? name = registry.GetString(SubProductKey, LanguageValue)?.Trim();
        if (string.IsNullOrEmpty(name))
        {
            return null;
        }

        try
        {
            // predefinedOnly: an unknown name throws instead of making up a custom culture.
            CultureInfo culture = CultureInfo.GetCultureInfo(name, predefinedOnly: true);
            // The invariant culture is no culture at all.
            return culture.Equals(CultureInfo.InvariantCulture) ? null : culture;
        }
        catch (CultureNotFoundException)
        {
            return null;
        }
    }
}
