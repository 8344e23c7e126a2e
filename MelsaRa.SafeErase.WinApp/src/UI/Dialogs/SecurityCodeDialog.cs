using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using MelsaRa.SafeErase.Resources.Properties;
using UiStrings = MelsaRa.Shared.Lib.UI.Properties.Resources;

namespace MelsaRa.SafeErase.WinApp.UI.Dialogs;

/// <summary>
/// The last confirmation before data is destroyed: the warning, a random security code that the
/// user types to enable the confirm button, and optional details (see <see cref="ShowDetails"/>).
/// </summary>
public class SecurityCodeDialog : Window
{
    private readonly string _code = SecurityCode.Create();
    private readonly TextBox _input = new() { MinWidth = 120, Margin = new Thickness(0, 0, 0, 8) };
    private readonly ContentControl _details = new();
    private readonly Button _confirm;

    public SecurityCodeDialog(string title, string message, string buttonText, bool defaultButtonDanger)
    {
        DialogLayout.Setup(this, title);
        var body = new StackPanel { Margin = new Thickness(20), MinWidth = 400, MaxWidth = 560 };
        body.Children.Add(DialogLayout.Text(message));
        body.Children.Add(DialogLayout.Text(string.Format(Strings.Confirm_TypeCode, _code), true));
        body.Children.Add(_input);
        body.Children.Add(_details);

        _confirm = DialogLayout.Button(buttonText, (_, _) => DialogResult = true, !defaultButtonDanger);
        _confirm.IsEnabled = false;
        _confirm.SetResourceReference(StyleProperty, defaultButtonDanger ? "DangerButtonStyle" : "AccentButtonStyle");
        // With a danger the cancel button is the default one, so Enter never confirms by accident.
        var cancel = DialogLayout.Button(UiStrings.Button_Cancel, (_, _) => DialogResult = false, defaultButtonDanger, true);
        _input.TextChanged += (_, _) => _confirm.IsEnabled = SecurityCode.Matches(_input.Text, _code);
        Content = DialogLayout.Frame(body, _confirm, cancel);
        Loaded += (_, _) => _input.Focus();
    }

    /// <summary>Shows a panel of details (such as <see cref="ErasureDetailsPanel"/>) under the code.</summary>
    public void ShowDetails(UIElement details) => _details.Content = details;
}

/// <summary>The security code of a destructive confirmation.</summary>
public static class SecurityCode
{
    /// <summary>A random four-digit code ("0427").</summary>
    public static string Create() => RandomNumberGenerator.GetInt32(0, 10_000).ToString("0000", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>True when the typed text is the code; spaces around and inside are ignored.</summary>
    public static bool Matches(string? typed, string code) =>
        code.Length > 0 && string.Equals(string.Concat((typed ?? string.Empty).Where(c => !char.IsWhiteSpace(c))), code, StringComparison.Ordinal);
}
