using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using MelsaRa.License.RegWizardLib.Logic;
using MelsaRa.License.SharedLib;
using R = MelsaRa.License.RegWizardLib.Properties.Resources;

namespace MelsaRa.License.RegWizardLib.UIElements;

/// <summary>The window of the registration wizard: licence state, key and e-mail entry, and the actions.</summary>
public class RegWizardWindow : Window
{
    private readonly RegWizardInfo _info;
    private readonly Action? _refreshMainWindow;
    /// <summary>
    /// Filled by ShowState, which runs again after every activation or trial attempt.
    /// </summary>
    private readonly TextBlock _state = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) };
    private readonly TextBox _serialNo = new() { Margin = new Thickness(0, 2, 0, 8) };
    private readonly TextBox _email = new() { Margin = new Thickness(0, 2, 0, 8) };
    private readonly TextBlock _message = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 8) };

    public RegWizardWindow(RegWizardInfo info, Action? refreshMainWindow)
    {
        _info = info ?? throw new ArgumentNullException(nameof(info));
        _refreshMainWindow = refreshMainWindow;

        Title = R.RegWizard_Title;
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // The wizard may be shown before any main window, so it needs its own taskbar entry.
        ShowInTaskbar = true;

        // The fixed width makes the wrapping texts wrap; SizeToContent then sets the height.
        var body = new StackPanel { Margin = new Thickness(20), Width = 420 };

        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        // A missing or unreadable icon only drops the image; the window still opens.
        if (LoadIcon(info.ProductIcon) is { } icon)
        {
            var image = new Image { Source = icon, Width = 48, Height = 48, Margin = new Thickness(0, 0, 16, 0) };
            DockPanel.SetDock(image, Dock.Left);
            header.Children.Add(image);
        }
        string name = info.ProductName ?? string.Empty;
        header.Children.Add(new TextBlock
        {
            Text = info.ProductVersion is { } version ? $"{name} {version}" : name,
            FontSize = 18,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        });
        body.Children.Add(header);

        body.Children.Add(_state);
        // The intro text is a format string whose {0} is the product name.
        body.Children.Add(new TextBlock
        {
            Text = string.Format(CultureInfo.CurrentCulture, R.RegWizard_Intro, name),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8)
        });
        body.Children.Add(new TextBlock { Text = R.RegWizard_SerialNo });
        body.Children.Add(_serialNo);
        body.Children.Add(new TextBlock { Text = R.RegWizard_Email });
        body.Children.Add(_email);
        body.Children.Add(_message);

        var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        // IsDefault makes Enter activate, and IsCancel on Close below makes Esc close.
        buttons.Children.Add(MakeButton(R.RegWizard_Activate, ActivateLicense, isDefault: true));
        if (!info.NoTrial)
        {
            buttons.Children.Add(MakeButton(R.RegWizard_StartTrial, StartTrial));
        }
        if (info.BuyNowCallback is { } buyNow)
        {
            buttons.Children.Add(MakeButton(R.RegWizard_BuyNow, buyNow));
        }
        if (info.OpenHomePageCallback is { } homePage)
        {
            buttons.Children.Add(MakeButton(R.RegWizard_HomePage, homePage));
        }
        buttons.Children.Add(MakeButton(R.RegWizard_Close, Close, isCancel: true));
        body.Children.Add(buttons);

        Content = body;
        ShowState();
    }

    private static Button MakeButton(string text, Action action, bool isDefault = false, bool isCancel = false)
    {
        var button = new Button
        {
            Content = text,
            MinWidth = 88,
            Padding = new Thickness(10, 3, 10, 3),
            Margin = new Thickness(6, 0, 0, 0),
            IsDefault = isDefault,
            IsCancel = isCancel
        };
        // Callbacks such as the shop run as given; their exceptions are not caught here.
        button.Click += (_, _) => action();
        return button;
    }

    private static BitmapImage? LoadIcon(string? uri)
    {
        if (string.IsNullOrEmpty(uri))
        {
            return null;
        }

        try
        {
            // Pack URIs and file paths both pass as RelativeOrAbsolute.
            return new BitmapImage(new Uri(uri, UriKind.RelativeOrAbsolute));
        }
        catch (Exception ex) when (ex is IOException or UriFormatException or NotSupportedException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>The licence state as a sentence.</summary>
    private void ShowState()
    {
        var license = _info.License;
        // Trial days and the serial number are read fresh from the licence each time.
        _state.Text = license.GetLicenseValidity() switch
        {
            OOLicenseResult.LicenseValidityEnum.FeatureAvailable => string.Format(CultureInfo.CurrentCulture, R.RegWizard_Status_Trial, license.GetTrialDaysLeft()),
            OOLicenseResult.LicenseValidityEnum.Okay or OOLicenseResult.LicenseValidityEnum.LicenseAboutToExpire
                => string.Format(CultureInfo.CurrentCulture, R.RegWizard_Status_Valid, license.GetSerialNoWithDashes()),
            OOLicenseResult.LicenseValidityEnum.Expired => R.RegWizard_Status_Expired,
            OOLicenseResult.LicenseValidityEnum.Revoked => R.RegWizard_Status_Revoked,
            _ => R.RegWizard_Status_None
        };
    }

    private void ActivateLicense()
    {
        // An empty key is refused here, before the licence is asked to activate anything.
        if (string.IsNullOrWhiteSpace(_serialNo.Text))
        {
            _message.Text = R.RegWizard_SerialNoMissing;
            return;
        }

        Done(_info.License.ActivateLicense(_serialNo.Text, NullIfEmpty(_email.Text)));
    }

    private void StartTrial() => Done(_info.License.StartTrial(NullIfEmpty(_email.Text)));

    /// <summary>
    /// The state line is refreshed even on refusal, so it always shows what is stored now.
    /// </summary>
    private void Done((bool Accepted, string Message) result)
    {
        _message.Text = result.Message;
        ShowState();
        if (result.Accepted)
        {
            // The main window is refreshed before Close, while the new licence is already stored.
            _refreshMainWindow?.Invoke();
            Close();
        }
    }

    /// <summary>
    /// An e-mail of only spaces is passed as null, and any other e-mail is trimmed.
    /// </summary>
    private static string? NullIfEmpty(string text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();
}
