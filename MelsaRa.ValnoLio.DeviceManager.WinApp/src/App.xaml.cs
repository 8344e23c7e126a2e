using System;
using System.Collections.Generic;
using System.Windows;

namespace MelsaRa.ValnoLio.DeviceManager.WinApp;

/// <summary>
/// Interaktionslogik für "App.xaml"
/// </summary>
public partial class App : System.Windows.Application
{
    /// <summary>
    /// For in-process tests: when set, <see cref="Application_Startup"/> does nothing.
    /// </summary>
    internal static bool SkipStartup { get; set; }

    private void Application_Startup(object sender, StartupEventArgs e)
    {
        if (SkipStartup)
            return;

        var target = (string?)null;
        var view = Listing.All;
        // Later switches override earlier ones; unrecognized arguments are ignored silently.
        foreach (var arg in e.Args)
        {
            if (arg.StartsWith("/TARGET:", StringComparison.OrdinalIgnoreCase))
                target = arg["/TARGET:".Length..].Trim('"');
            else if (arg.StartsWith("/LANG:", StringComparison.OrdinalIgnoreCase))
                SetLanguage(arg["/LANG:".Length..]);
            else if (arg.Equals("/SERVICES", StringComparison.OrdinalIgnoreCase))
                view = Listing.Services;
            else if (arg.Equals("/DRIVERS", StringComparison.OrdinalIgnoreCase) ||
                     arg.Equals("/DEVICES", StringComparison.OrdinalIgnoreCase))
                view = Listing.Drivers;
        }

        // Priority order: command line, then the published target, then the only installation
        // found; with two or more found, the user has to pick.
        if (target is null)
            target = Offline.Target.TargetRoot.ReadPublished();
        if (target is null)
        {
            IReadOnlyList<string>? all = Offline.Target.TargetRoot.FindInstallations();
            if (all != null && all.Count == 1)
                target = all[0];
        }

        // A target that cannot be read is reported, and another one is picked.
        while (true)
        {
            if (target is null)
            {
                target = TargetDialog.Pick();
                if (target is null)
                {
                    Shutdown();
                    return;
                }
            }
            try
            {
                // Languages() runs after the /LANG switch has been applied, so the database reads
                // names in the chosen culture.
                MainWindow = new MainWindow(target, ServiceDatabase.Read(target, Languages()), view, true);
                MainWindow.Show();
                // Until now the target dialog may have been the only window; closing it must not end the program.
                ShutdownMode = ShutdownMode.OnMainWindowClose;
            }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or
                System.IO.InvalidDataException or InvalidOperationException)
            {
                MessageBox.Show(Loc.Format("Target.Invalid", target, ex.Message),
                    Loc.Title(view), MessageBoxButton.OK, MessageBoxImage.Error);
                // Clearing the target makes the next pass open the picker rather than retry the
                // same path.
                target = null;
                continue;
            }
            break;
        }
    }

    /// <summary>
    /// Use the specified culture for everything localized, overriding
    /// the OS language. Applied before any window exists, so no
    /// translated string is read under the wrong culture.
    /// </summary>
    internal static void SetLanguage(string name)
    {
        try
        {
            var culture = System.Globalization.CultureInfo.GetCultureInfo(name);
            Loc.Culture = culture;
            System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = culture;
            // The current thread is set too, because DefaultThreadCurrentUICulture does not change
            // a thread that already exists.
            System.Threading.Thread.CurrentThread.CurrentUICulture = culture;
        }
        catch (System.Globalization.CultureNotFoundException)
        {
            // An unknown/invalid culture name: fall back to the OS language.
        }
    }

    /// <summary>
    /// Cultures to try for identity names, in order of preference. A
    /// neutral culture is widened to its specific one ("de" to "de-DE");
    /// any language falls back to US English, which is the canonical name.
    /// </summary>
    internal static IReadOnlyList<string> Languages()
    {
        var culture = Loc.Culture ?? System.Globalization.CultureInfo.CurrentUICulture;
        // For example, "de" becomes "de-DE"; the invariant culture has an empty name.
        var language = culture.IsNeutralCulture
            ? System.Globalization.CultureInfo.CreateSpecificCulture(culture.Name).Name
            : culture.Name;
        // With an en-US culture the list names "en-US" twice.
        return [language, "en-US"];
    }
}
