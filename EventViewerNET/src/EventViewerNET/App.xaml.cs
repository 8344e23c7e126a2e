/*
 * Sets up the WPF application: at construction it picks German when the installed UI language is
 * German and English otherwise, and shows any unhandled exception in an error box. At startup,
 * unless SkipStartup is set, it applies each /LANG: argument through SetLanguage and then opens
 * the main window. SetLanguage changes only the UI culture and the Strings resource culture, and
 * it ignores unknown culture names.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Windows;

namespace EventViewerNET {
    public partial class App : Application {
        /// <summary>Überspringt beim Start das Öffnen des Hauptfensters.</summary>
        internal static bool SkipStartup { get; set; }
        App() {
            // Any exception left unhandled on any thread of the domain is shown with its full text
            // in an error box.
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
            // Deutsch bei deutscher Systemsprache, sonst Englisch.
            CultureInfo culture = CultureInfo.InstalledUICulture.TwoLetterISOLanguageName.Equals("DE", StringComparison.OrdinalIgnoreCase)
                ? new CultureInfo("de-DE") : new CultureInfo("en-US");
            // Setting both the current thread and the defaults for later threads gives background
            // workers the same formatting as the UI thread.
            Thread.CurrentThread.CurrentCulture = culture;
            Thread.CurrentThread.CurrentUICulture = culture;
            CultureInfo.DefaultThreadCurrentCulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            // Without this override, WPF elements format bound values such as dates as en-US
            // whatever the thread culture is.
            FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement),
                new FrameworkPropertyMetadata(System.Windows.Markup.XmlLanguage.GetLanguage(culture.Name)));
        }

        void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e) {
            MessageBox.Show(e.ExceptionObject?.ToString() ?? "", "", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        void Application_Startup(object sender, StartupEventArgs e) {
            // When SkipStartup is set, no window opens and /LANG: arguments are not read.
            if (SkipStartup) return;
            foreach (var arg in e.Args) {
                // The match ignores case, so "/lang:de-DE" passes "de-DE". With several such
                // arguments, each is applied in order and the last valid one wins.
                if (arg.StartsWith("/LANG:", StringComparison.OrdinalIgnoreCase)) {
                    SetLanguage(arg.Substring("/LANG:".Length));
                }
            }
            // The window is created after the language arguments, so its Strings lookups already
            // use the chosen culture.
            MainWindow = new MainWindow();
            MainWindow.Show();
        }

        /// <summary>
        ///   Stellt die Oberflächensprache ein. Ungültige Kennungen lassen die
        ///   Einstellung unverändert.
        /// </summary>
        internal static void SetLanguage(string name) {
            try {
                // An unknown name throws here and is caught below, so none of the three
                // assignments happen. CurrentCulture is left as the constructor set it.
                var culture = CultureInfo.GetCultureInfo(name);
                Strings.Culture = culture;
                CultureInfo.DefaultThreadCurrentUICulture = culture;
                Thread.CurrentThread.CurrentUICulture = culture;
            } catch (CultureNotFoundException) {
            }
        }
    }
}
