using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.Shared.Lib.UI.Support;

namespace MelsaRa.SafeErase.WinApp;

/// <summary>
/// Applies the application's resource dictionaries to a window.
/// The shared UI theme is the base; the product-local dictionaries are merged
/// on top so they override the shared styles where needed.
/// </summary>
internal static class AppTheme
{
    // Pack URI prefix shared by the product-local style dictionaries.
    private const string ProductDictionariesPath =
        "pack://application:,,,/;component/Dictionaries/";

    // Shared theme first, product dictionaries last so they override the base.
    private static readonly List<string> StyleDictionaries =
    [
        "pack://application:,,,/MelsaRa.Shared.Lib.UI;component/ResDict/_Full/",
        ProductDictionariesPath,
    ];

    /// <summary>
    /// Created once for the first window passed to Apply; later windows reuse that same switch, so
    /// only the first window is bound to it.
    /// </summary>
    private static ResDictSwitch? _switch;

    public static void Apply(System.Windows.Window window)
    {
        try
        {
            if (_switch == null)
            {
                _switch = new ResDictSwitch(window, StyleDictionaries);
            }

            // Reapplied on every call so a changed view mode from user settings takes effect; any
            // failure here leaves the window's current styles in place.
            _switch.ToggleResourceSheme(SharedConfig.UserSettings.AppViewMode);
        }
        catch
        {
            // Non-fatal: continue with the window's existing styles.
        }
    }
}
