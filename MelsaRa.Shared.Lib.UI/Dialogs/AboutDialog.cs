using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MelsaRa.Shared.Lib.Base.Help;
using MelsaRa.Shared.Lib.Base.Support;
using MelsaRa.Shared.Lib.UI.Support;
using R = MelsaRa.Shared.Lib.UI.Properties.Resources;

namespace MelsaRa.Shared.Lib.UI.Dialogs;

/// <summary>
/// The About dialog: product, version, installation status, licence and update state, the
/// support information to copy, and the links to the home page and the licence agreement.
/// </summary>
public class AboutDialog : BaseHelpWindow
{
    /// <summary>What the dialog shows and the actions it offers (an action without callback is not offered).</summary>
    public class Parameters
    {
        public enum LicenseValidityEnum
        {
            LicenseValid,
            LicenseAboutToExpire,
            Expired,
            Revoked,
            UpdateNotAllowed,
            NotSupported,
            Demo,
            /// <summary>Licensed, and the end date is not shown.</summary>
            ExpirationHiddenIfValid,
            /// <summary>The program needs no licence of its own (a free tool of a product family).</summary>
            NoEditionMatch,
            Okay = LicenseValid
        }

        public enum AppStatusEnum
        {
            Unknown,
            Installed,
            RunningPortable,
            SideBySide,
            FortressMode,
            Portable = RunningPortable,
            Press = SideBySide,
            Review = FortressMode
        }

        public enum UpdateStatusEnum
        {
            NotStarted,
            Current,
            UpdateAvailable,
            CheckFailed,
            ManualUpdateRequired,
            UpdateFailed,
            FeedInvalid,
            Disabled,
            NotCheckedYet = NotStarted,
            UpToDate = Current
        }

        public Parameters(string appName, string version)
        {
            AppName = appName;
            Version = version;
        }

        public string AppName { get; }

        public string Version { get; }

        /// <summary>The product family the program belongs to.</summary>
        public string? AppBaseName { get; set; }

        /// <summary>Pack URI of the icon shown beside the name.</summary>
        public string? ApplicationIcon { get; set; }

        /// <summary>The help page of the dialog.</summary>
        public int HelpID { get; set; }

        public AppStatusEnum AppStatus { get; set; }

        public string? InstallPath { get; set; }

        public LicenseValidityEnum LicenseValidity { get; set; }

        public DateTime? LicenseEndTimeLocal { get; set; }

        public string? LicenseSerialNoWithDashes { get; set; }

        /// <summary>Whether an update is known to be available (without <see cref="UpdateStatusProvider"/>).</summary>
        public bool AppUpdateAvailable { get; set; }

        /// <summary>The version of that update.</summary>
        public object? NewVersionAvailable { get; set; }

        /// <summary>The state of the update check, asked each time the dialog shows it.</summary>
        public Func<UpdateStatusEnum>? UpdateStatusProvider { get; set; }

        /// <summary>The version an available update has, asked with <see cref="UpdateStatusProvider"/>.</summary>
        public Func<object?>? NewVersionAvailableProvider { get; set; }

        public bool ShowEULALink { get; set; }

        public string? CopyrightText { get; set; }

        public string? AboutThirdPartyText { get; set; }

        public Action? OpenHomePageCallback { get; set; }

        /// <summary>Builds the text that "Copy support information" puts on the clipboard.</summary>
        public Func<Parameters, string>? GetSupportTextCallback { get; set; }

        public Action? RevokeLicenseCallback { get; set; }

        /// <summary>Runs the update check; the argument tells that the user asked for it.</summary>
        public Action<bool>? DoUpdateCheckCallback { get; set; }

        /// <summary>The products the program is part of; null when it runs on its own.</summary>
        public string? HostedBy { get; private set; }

        /// <summary>Presents the program as a component of the products that host it.</summary>
        public void PresentAsComponentOf(SharedToolHosting hosting)
        {
            ArgumentNullException.ThrowIfNull(hosting);
            HostedBy = hosting.IsHosted ? hosting.HostDisplayNames : null;
        }

        /// <summary>The installation status as a sentence.</summary>
        public string AppStatusText
        {
            get
            {
                if (!string.IsNullOrEmpty(HostedBy))
                {
                    return string.Format(CultureInfo.CurrentCulture, R.About_Status_Hosted, HostedBy);
                }

                return AppStatus switch
                {
                    AppStatusEnum.Installed => string.IsNullOrEmpty(InstallPath)
                        ? R.About_Status_Installed
                        : string.Format(CultureInfo.CurrentCulture, R.About_Status_InstalledIn, InstallPath),
                    AppStatusEnum.RunningPortable => R.About_Status_Portable,
                    AppStatusEnum.SideBySide => R.About_Status_SideBySide,
                    AppStatusEnum.FortressMode => R.About_Status_FortressMode,
                    _ => string.Empty
                };
            }
        }

        /// <summary>The licence state as a sentence, with serial number and end date where they apply.</summary>
        public string AppLicenseText
        {
            get
            {
                string? end = LicenseEndTimeLocal?.ToString("d", CultureInfo.CurrentCulture);
                string text = LicenseValidity switch
                {
                    LicenseValidityEnum.LicenseValid => end == null
                        ? R.About_License_Valid
                        : string.Format(CultureInfo.CurrentCulture, R.About_License_ValidUntil, end),
                    LicenseValidityEnum.ExpirationHiddenIfValid => R.About_License_Valid,
                    LicenseValidityEnum.LicenseAboutToExpire => string.Format(CultureInfo.CurrentCulture, R.About_License_AboutToExpire, end ?? "-"),
                    LicenseValidityEnum.Expired => R.About_License_Expired,
                    LicenseValidityEnum.Revoked => R.About_License_Revoked,
                    LicenseValidityEnum.UpdateNotAllowed => R.About_License_UpdateNotAllowed,
                    LicenseValidityEnum.NotSupported => R.About_License_NotSupported,
                    LicenseValidityEnum.Demo => end == null
                        ? R.About_License_Demo
                        : string.Format(CultureInfo.CurrentCulture, R.About_License_DemoUntil, end),
                    _ => string.IsNullOrEmpty(AppBaseName)
                        ? R.About_License_NotRequired
                        : string.Format(CultureInfo.CurrentCulture, R.About_License_PartOf, AppBaseName)
                };
                return string.IsNullOrEmpty(LicenseSerialNoWithDashes)
                    ? text
                    : text + " " + string.Format(CultureInfo.CurrentCulture, R.About_License_Serial, LicenseSerialNoWithDashes);
            }
        }

        /// <summary>The update state as a sentence; empty when the program has no update check.</summary>
        public string AppUpdateText
        {
            get
            {
                if (UpdateStatusProvider != null)
                {
                    UpdateStatusEnum status = UpdateStatusProvider();
                    object? version = NewVersionAvailableProvider?.Invoke();
                    return status switch
                    {
                        UpdateStatusEnum.Current => R.About_Update_Current,
                        UpdateStatusEnum.UpdateAvailable => string.Format(CultureInfo.CurrentCulture, R.About_Update_Available, version?.ToString() ?? "-"),
                        UpdateStatusEnum.CheckFailed => R.About_Update_CheckFailed,
                        UpdateStatusEnum.ManualUpdateRequired => string.Format(CultureInfo.CurrentCulture, R.About_Update_Manual, version?.ToString() ?? "-"),
                        UpdateStatusEnum.UpdateFailed => R.About_Update_Failed,
                        UpdateStatusEnum.FeedInvalid => R.About_Update_FeedInvalid,
                        UpdateStatusEnum.Disabled => R.About_Update_Disabled,
                        _ => R.About_Update_NotChecked
                    };
                }

                if (AppUpdateAvailable)
                {
                    return string.Format(CultureInfo.CurrentCulture, R.About_Update_Available, NewVersionAvailable?.ToString() ?? "-");
                }

                return DoUpdateCheckCallback != null ? R.About_Update_Current : string.Empty;
            }
        }

        /// <summary>Whether the licence state invites entering a (new) licence key.</summary>
        internal bool OffersRegistration => LicenseValidity is LicenseValidityEnum.Demo or LicenseValidityEnum.Expired
            or LicenseValidityEnum.Revoked or LicenseValidityEnum.UpdateNotAllowed or LicenseValidityEnum.NotSupported
            or LicenseValidityEnum.LicenseAboutToExpire;
    }

    private readonly Parameters _parameters;
    private readonly TextBlock _licenseText;
    private readonly TextBlock _updateText;

    public AboutDialog(Parameters parameters)
    {
        _parameters = parameters ?? throw new ArgumentNullException(nameof(parameters));
        HelpID = parameters.HelpID;
        DialogParts.Setup(this, string.Format(CultureInfo.CurrentCulture, R.About_Title, parameters.AppName));
        SizeToContent = SizeToContent.WidthAndHeight;
        MaxWidth = 640;

        var body = new StackPanel { Margin = new Thickness(20), MinWidth = 420 };

        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        if (SafeIconLoader.LoadIconSafely(parameters.ApplicationIcon ?? string.Empty) is { } icon)
        {
            var image = new Image { Source = icon, Width = 48, Height = 48, Margin = new Thickness(0, 0, 16, 0) };
            DockPanel.SetDock(image, Dock.Left);
            header.Children.Add(image);
        }

        var names = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        names.Children.Add(DialogParts.Text(parameters.AppName, 20, FontWeights.SemiBold));
        names.Children.Add(DialogParts.Text(string.Format(CultureInfo.CurrentCulture, R.About_Version, parameters.Version), muted: true));
        header.Children.Add(names);
        body.Children.Add(header);

        if (parameters.AppStatusText is { Length: > 0 } status)
        {
            body.Children.Add(DialogParts.Text(status));
        }

        _licenseText = DialogParts.Text(parameters.AppLicenseText);
        body.Children.Add(_licenseText);
        _updateText = DialogParts.Text(parameters.AppUpdateText);
        body.Children.Add(_updateText);

        var actions = new WrapPanel { Margin = new Thickness(0, 6, 0, 6) };
        if (parameters.DoUpdateCheckCallback != null)
        {
            actions.Children.Add(DialogParts.Link(R.About_CheckForUpdates, CheckForUpdates));
        }

        if (parameters.OffersRegistration)
        {
            actions.Children.Add(DialogParts.Link(R.About_EnterLicenseKey, () =>
            {
                ShowRegWizard = true;
                Close();
            }));
        }

        if (parameters.RevokeLicenseCallback != null)
        {
            actions.Children.Add(DialogParts.Link(R.About_RevokeLicense, RevokeLicense));
        }

        if (parameters.OpenHomePageCallback != null)
        {
            actions.Children.Add(DialogParts.Link(R.About_HomePage, parameters.OpenHomePageCallback));
        }

        if (parameters.ShowEULALink)
        {
            actions.Children.Add(DialogParts.Link(R.About_EULA, () => EULADialog.ShowReadOnly(this, parameters.AppName)));
        }

        if (parameters.GetSupportTextCallback != null)
        {
            actions.Children.Add(DialogParts.Link(R.About_CopySupportInfo, CopySupportText));
        }

        if (parameters.HelpID != 0)
        {
            actions.Children.Add(DialogParts.Link(R.Settings_Help, () => BaseHelp.ShowOnlineHelp(parameters.HelpID)));
        }

        body.Children.Add(actions);

        string notices = string.Join(Environment.NewLine + Environment.NewLine,
            new[] { parameters.CopyrightText, parameters.AboutThirdPartyText }.Where(t => !string.IsNullOrWhiteSpace(t)));
        if (notices.Length > 0)
        {
            body.Children.Add(new TextBox
            {
                Text = notices,
                IsReadOnly = true,
                TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                MaxHeight = 160,
                Margin = new Thickness(0, 6, 0, 0),
                Background = Brushes.Transparent
            });
        }

        Content = DialogParts.Frame(body, DialogParts.ButtonRow(DialogParts.Button(R.Button_Close, (_, _) => Close(), true, true)));
    }

    /// <summary>Whether the user asked to enter a licence key; the application then opens its registration wizard.</summary>
    public bool ShowRegWizard { get; private set; }

    private void CheckForUpdates()
    {
        using (new WaitCursor())
        {
            _parameters.DoUpdateCheckCallback?.Invoke(true);
        }

        _updateText.Text = _parameters.AppUpdateText;
    }

    private void RevokeLicense()
    {
        if (MessageBoxEx.Show(R.About_RevokeLicense_Question, Title, MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        _parameters.RevokeLicenseCallback?.Invoke();
        _parameters.LicenseValidity = Parameters.LicenseValidityEnum.Revoked;
        _parameters.LicenseSerialNoWithDashes = null;
        _licenseText.Text = _parameters.AppLicenseText;
    }

    private void CopySupportText()
    {
        string text = _parameters.GetSupportTextCallback?.Invoke(_parameters) ?? string.Empty;
        _ = ClipboardEx.CopyTo(text, false);
        MessageBoxEx.Show(R.About_SupportInfoCopied, Title, MessageBoxButton.OK, MessageBoxImage.Information, false);
    }
}
