using System.Globalization;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using R = MelsaRa.Shared.Lib.UI.Properties.Resources;

namespace MelsaRa.Shared.Lib.UI.Dialogs;

/// <summary>
/// Shows the end-user licence agreement for acceptance: <see cref="Window.ShowDialog"/> returns
/// true when the user accepts. The text is the calling assembly's embedded resource whose name
/// contains "EULA" (a .txt; a culture-specific one such as "EULA.de.txt" is preferred).
/// </summary>
public class EULADialog : Window
{
    public class EULAOptions
    {
        /// <summary>The product name for the title.</summary>
        public string? AppName { get; set; }

        /// <summary>The assembly that holds the licence text.</summary>
        public Assembly? CallingAssembly { get; set; }
    }

    public EULADialog(EULAOptions options)
        : this(options, false)
    {
    }

    private EULADialog(EULAOptions options, bool readOnly)
    {
        ArgumentNullException.ThrowIfNull(options);
        DialogParts.Setup(this, string.Format(CultureInfo.CurrentCulture, R.EULA_Title, options.AppName));
        ResizeMode = ResizeMode.CanResizeWithGrip;
        Width = 640;
        Height = 520;

        var text = new TextBox
        {
            Text = ReadLicenseText(options.CallingAssembly ?? Assembly.GetEntryAssembly(), CultureInfo.CurrentUICulture) ?? R.EULA_NotAvailable,
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = new Thickness(12)
        };

        Border buttons = readOnly
            ? DialogParts.ButtonRow(DialogParts.Button(R.Button_Close, (_, _) => Close(), true, true))
            : DialogParts.ButtonRow(
                DialogParts.Button(R.EULA_Accept, (_, _) => DialogResult = true, true),
                DialogParts.Button(R.EULA_Decline, (_, _) => DialogResult = false, false, true));
        Content = DialogParts.Frame(text, buttons);
    }

    /// <summary>Shows the agreement for reading only (from the About dialog).</summary>
    internal static void ShowReadOnly(Window owner, string appName)
    {
        var dialog = new EULADialog(new EULAOptions { AppName = appName, CallingAssembly = Assembly.GetEntryAssembly() }, true)
        {
            Owner = owner
        };
        dialog.ShowDialog();
    }

    /// <summary>The licence text of the assembly in the culture (or its parent, or the neutral text); null when it has none.</summary>
    internal static string? ReadLicenseText(Assembly? assembly, CultureInfo culture)
    {
        if (assembly == null)
        {
            return null;
        }

        string[] names = assembly.GetManifestResourceNames()
            .Where(n => n.Contains("EULA", StringComparison.OrdinalIgnoreCase) && n.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
            .ToArray();
        string? name = PickResource(names, culture);
        if (name == null)
        {
            return null;
        }

        using Stream? stream = assembly.GetManifestResourceStream(name);
        if (stream == null)
        {
            return null;
        }

        using var reader = new StreamReader(stream, System.Text.Encoding.UTF8, true);
        return reader.ReadToEnd();
    }

    /// <summary>Prefers "...EULA.de-DE.txt", then "...EULA.de.txt", then the name without culture.</summary>
    internal static string? PickResource(IReadOnlyCollection<string> names, CultureInfo culture)
    {
        foreach (string tag in new[] { culture.Name, culture.TwoLetterISOLanguageName })
        {
            if (tag.Length > 0 && names.FirstOrDefault(n => n.EndsWith("." + tag + ".txt", StringComparison.OrdinalIgnoreCase)) is { } match)
            {
                return match;
            }
        }

        return names.FirstOrDefault(n => n.EndsWith("EULA.txt", StringComparison.OrdinalIgnoreCase)) ?? names.FirstOrDefault();
    }
}
