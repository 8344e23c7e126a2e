using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Interop;
using MelsaRa.Shared.Lib.UI.Support.Help;
using Microsoft.Win32;
using MelsaRa.CheckAndRepair.WinApp.Configuration;
using MelsaRa.Shared.Lib.Base.Support;
using MelsaRa.Shared.Lib.Base.SystemInfo;
using MelsaRa.Shared.Lib.Controls.MetroWindow.Extensions;
using MelsaRa.Shared.Lib.Products.Controls.AppUpdate;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Settings;
using MelsaRa.Shared.Lib.UI.Support;
using ProductCards = MelsaRa.Shared.Lib.Products.Controls.ProductCards;

namespace MelsaRa.CheckAndRepair.WinApp.UI.Main;

/// <summary>
/// The application's main window. It hosts the <see cref="Controls.CheckAndRepairView"/>
/// and carries the toolbar actions (Settings, About, other products), light/dark theming,
/// the online help and the application update status bar.
/// Closing while an operation runs asks for confirmation and requests a cancel.
/// </summary>
public partial class MainWindow : Window
{
    #region Construction and dependency properties

    private readonly AppUserSettings _settings;

    /// <summary>
    /// Reflection target: the <b>internal</b> backing field of
    /// <see cref="SystemParameters.MenuDropAlignment"/>. It has no public setter, so this
    /// is the only way to reset the value.
    /// </summary>
    private static FieldInfo? _MenuDropAlignmentField;

    private AboutDialog? AboutDialog;

    /// <summary>
    /// Set once the other-products cards were shown within this session, so the close
    /// path never shows them a second time.
    /// </summary>
    private bool _productCardsShownThisSession;

    /// <summary>
    /// True once the application update has been accepted from this window, so closing
    /// does not show the other-products cards.
    /// </summary>
    private bool _closingForUpdate;

    private MelsaRa.Shared.Lib.Install.AppUpdater? _updater;

    #endregion

    #region Init/De-Init

    public MainWindow(AppUserSettings settings)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        InitializeComponent();

        InitStatusBar();
        Icon = SafeIconLoader.LoadIconSafely("pack://application:,,,/Resources/appicon.ico");

        // Reads the internal static field through reflection. If WPF renames it, the result is
        // null and EnsureStandardPopupAlignment does nothing, with no exception.
        _MenuDropAlignmentField = typeof(SystemParameters).GetField("_menuDropAlignment",
                                                                    BindingFlags.NonPublic | BindingFlags.Static);
        EnsureStandardPopupAlignment();
        // This is a static event with an instance-free handler. It is never unsubscribed, so it
        // stays attached for the life of the process.
        SystemParameters.StaticPropertyChanged += SystemParameters_StaticPropertyChanged;

        View.CloseRequested += (_, _) => Close();
        View.BusyChanged += (_, _) => UpdateBar.Refresh();
        InitTheme();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Exiting while an operation runs is accepted: confirm, request a cancel, then
        // continue closing. A declined confirmation keeps the window open.
        if (View.IsBusy)
        {
            // The confirmation must come before anything else in the close path. Returning with
            // e.Cancel set skips the product cards and leaves the theme subscription in place for
            // the window that stays open.
            if (!View.ConfirmCancelRunningOperation())
            {
                e.Cancel = true;
                return;
            }

            // This only requests a cancel and does not wait for it. Closing continues while the
            // operation may still be winding down.
            View.RequestCancel();
        }

        // Show the "explore more products" dialog once, when the user closes the program,
        // unless the user ticked "do not show again", already got the dialog this session,
        // promotions are not allowed, or the window closes for an update.
        if (!_closingForUpdate &&
            !RecoveryEnvironment.AmIRecoveryEnvironment &&
            AppGlobals.Hosting.PromotionsAllowed &&
            !_settings.DoNotShowProductCards &&
            !_productCardsShownThisSession)
        {
            // Hide briefly so the dialog to come doesn't flash on screen just before
            // vanishing again.
            Hide();
            // ShowDialog blocks here, so the window stays hidden but not yet closed until the
            // cards dialog returns. Closing then always continues, whatever the user chose.
            ShowProductCardsDialog(ProductCards.ProductCardsPresentation.AtWindowClosing);
        }

        // Unsubscribes from SystemEvents, which is a static event. Otherwise it would keep this
        // window alive and call ApplyTheme after close. It runs only when closing is not
        // cancelled.
        DeInitTheme();
        base.OnClosing(e);
    }

    #endregion

    #region Menu events

    private void Toolbar_Settings_Click(object sender, RoutedEventArgs e)
    {
        OpenSettingsDialog();
    }

    private void Toolbar_About_Click(object sender, RoutedEventArgs e)
    {
        OpenAboutDialog();
    }

    #endregion

    #region Popup alignment control

    private static void SystemParameters_StaticPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        EnsureStandardPopupAlignment();
    }

    /// <summary>
    /// Windows may switch <see cref="SystemParameters.MenuDropAlignment"/> to right-aligned;
    /// this resets it to the standard alignment.
    /// </summary>
    private static void EnsureStandardPopupAlignment()
    {
        // Writes only when the value is right-aligned, so a change raised by the write itself
        // finds false and does not write again.
        if (SystemParameters.MenuDropAlignment && _MenuDropAlignmentField != null)
        {
            _MenuDropAlignmentField.SetValue(null, false);
        }
    }

    #endregion

    #region About

    /// <summary>
    /// Shows the About dialog, or activates it when it is already open.
    /// </summary>
    public void OpenAboutDialog()
    {
        // AboutDialog is set only while ShowDialog blocks. A second call can reach the Activate
        // branch only through re-entry during that modal loop, for example from a callback.
        if (AboutDialog == null)
        {
            AboutDialog.Parameters aParameters = new("Fabrikam CheckAndRepair", MelsaRa.Shared.Lib.Base.Config.Product.VersionString);
            aParameters.OpenHomePageCallback = AppGlobals.OpenHomePage;
            aParameters.ApplicationIcon = "pack://application:,,,/Resources/appicon.ico";
            aParameters.HelpID = 101;
            aParameters.GetSupportTextCallback = GetSupportText;
            aParameters.LicenseValidity = AboutDialog.Parameters.LicenseValidityEnum.NoEditionMatch;
            aParameters.AppBaseName = "AlveRo";
            aParameters.UpdateStatusProvider = () => GetAboutUpdateStatus();
            aParameters.NewVersionAvailableProvider = () => _updater?.AvailableVersion;
            // The result is ignored, so a missing view model makes this a no-op, and a returned
            // task is not awaited.
            aParameters.DoUpdateCheckCallback = interactive => UpdateBar.UpdateStatus.ViewModel?.CheckNowAsync();
            aParameters.PresentAsComponentOf(AppGlobals.Hosting);

            AboutDialog = new AboutDialog(aParameters);
            AboutDialog.ShowDialog();
            AboutDialog = null;
        }
        else
        {
            AboutDialog.Activate();
        }
    }

    private string GetSupportText(AboutDialog.Parameters parameters)
    {
        SupportText aSB = new("Fabrikam CheckAndRepair", MelsaRa.Shared.Lib.Base.Config.Product.VersionString);
        aSB.AddText("Status", parameters.AppStatusText);
        aSB.AddText("License", parameters.AppLicenseText);
        aSB.AddText("Hosts", AppGlobals.Hosting.SupportText);
        aSB.AddSeparator();
        aSB.AddText(MelsaRa.Shared.Lib.UI.Properties.Resources.About_WindowsVersion);
        aSB.AddText(MelsaRa.Shared.Lib.UI.Properties.Resources.WindowsVersion_Edition, SystemInfo.ProductName);
        aSB.AddText(MelsaRa.Shared.Lib.UI.Properties.Resources.WindowsVersion_Version, SystemInfo.ReleaseId);
        aSB.AddText(MelsaRa.Shared.Lib.UI.Properties.Resources.WindowsVersion_OSBuild, SystemInfo.OSBuildText);
        aSB.AddText(MelsaRa.Shared.Lib.UI.Properties.Resources.WindowsVersion_Codename, SystemInfo.Codename);
        aSB.AddText(MelsaRa.Shared.Lib.UI.Properties.Resources.WindowsVersion_SystemType, SystemInfo.SystemTypeText);
        aSB.AddSeparator();
        aSB.AddText("LocalApplicationData (System)" , Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
        aSB.AddText("CommonApplicationData (System)" , Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
        aSB.AddSeparator();
        aSB.AddText("Update feed", _updater?.FeedBaseUri.ToString() ?? "-");
        aSB.AddText("Update state", _updater is null
                                    ? "-"
                                    : $"{_updater.State}, last outcome {_updater.LastOutcome}, " +
                                      $"available {_updater.AvailableVersion?.ToString() ?? "-"}, " +
                                      $"self-update {(_updater.CanSelfUpdate ? "possible" : "not possible")}");
        aSB.AddText("Update check", (_settings.UpdateCheckEnabled ? "enabled" : "disabled") +
                                    ", last check " + (_settings.LastUpdateCheckUtc?.ToString("u") ?? "never"));
        aSB.AddText("Update staging", AppGlobals.GetUpdateStagingDirectory());
        aSB.AddSeparator();
        aSB.AddFile("UserSettings", AppGlobals.GetUserSettingsFilename());
        aSB.AddFile("Log", AppGlobals.GetLogFilename());

        return aSB.Text;
    }
    #endregion

    #region Other Products

    private void Toolbar_ExploreMoreProducts_Loaded(object sender, RoutedEventArgs e)
    {
        // Hidden within the recovery environment, where interaction is impossible.
        if (RecoveryEnvironment.AmIRecoveryEnvironment)
        {
            ((UIElement)sender).Visibility = Visibility.Collapsed;
        }
    }

    private void Toolbar_ExploreMoreProducts_Click(object sender, RoutedEventArgs e)
    {
        ShowProductCardsDialog(ProductCards.ProductCardsPresentation.OnToolbarClick);
    }

    /// <summary>
    /// Opens the shared "other products" catalog: at window close with the closing texts,
    /// on demand with the browse texts. A changed "do not show again" choice and a
    /// newsletter signup are saved to the settings.
    /// </summary>
    private void ShowProductCardsDialog(ProductCards.ProductCardsPresentation presentation)
    {
        // Set before showing, so a toolbar visit also suppresses the offer at close for the rest
        // of the session.
        _productCardsShownThisSession = true;

        bool aAtClose = presentation == ProductCards.ProductCardsPresentation.AtWindowClosing;

        ProductCards.ProductCardsControl.ProductCardsData aData = new("oocar");
        aData.Presentation = presentation;
        aData.Title = aAtClose
            ? MelsaRa.Shared.Lib.Products.Properties.Resources.ProductCards_Title
            : MelsaRa.Shared.Lib.Products.Properties.Resources.ProductCards_Browse_Title;
        aData.Text = aAtClose
            ? MelsaRa.Shared.Lib.Products.Properties.Resources.ProductCards_Description
            : MelsaRa.Shared.Lib.Products.Properties.Resources.ProductCards_Browse_Description;
        aData.AppEntry = MelsaRa.Shared.Lib.Products.Catalog.ProductCatalog.CheckAndRepair;
        aData.IsNewsletterSubscribed = _settings.NewsletterSubscribed;
        aData.OnNewsletterSubscribed = OnNewsletterSubscribed;

        // The catalog leads with the disk image, then the rest in display order.
        aData.Cards = ProductCards.ProductCardCatalog.Cards(
            MelsaRa.Shared.Lib.Products.Catalog.ProductCatalog.DiskImage,
            MelsaRa.Shared.Lib.Products.Catalog.ProductCatalog.DiskRecovery,
            MelsaRa.Shared.Lib.Products.Catalog.ProductCatalog.Defrag,
            MelsaRa.Shared.Lib.Products.Catalog.ProductCatalog.SafeErase,
            MelsaRa.Shared.Lib.Products.Catalog.ProductCatalog.AppBuster,
            MelsaRa.Shared.Lib.Products.Catalog.ProductCatalog.Syspectr);

        ProductCards.ProductCardsDialog aDialog = new(aData);

        // The choice is saved only when the dialog was accepted, offered the checkbox, and the
        // value actually changed. This avoids a settings write on every close.
        if (aDialog.ShowDialog() == true &&
            aDialog.DoNotShowAgainOffered &&
            _settings.DoNotShowProductCards != aDialog.DoNotShowAgain)
        {
            _settings.DoNotShowProductCards = aDialog.DoNotShowAgain;
            _settings.Save(true);
        }
    }

    private void OnNewsletterSubscribed()
    {
        _settings.NewsletterSubscribed = true;
        _settings.Save(true);
    }

    #endregion

    #region Settings

    /// <summary>
    /// Opens the shared settings dialog with the General, Update and Log pages. On cancel
    /// the previous values are restored.
    /// </summary>
    public void OpenSettingsDialog()
    {
        // These four values are snapshotted because the pages edit _settings directly. Only these
        // are restored on cancel, and other edited values are kept.
        string oldLanguage = _settings.Language;
        AppUserSettings.AppViewModeEnum oldAppViewMode = _settings.AppViewMode;
        bool oldUpdateCheckEnabled = _settings.UpdateCheckEnabled;
        bool oldLogEnabled = _settings.LogEnabled;

        SettingsModel model = new() { HelpID = 102 };
        GeneralSettingsPage generalPage = model.AddGeneralPage(
            _settings,
            AppGlobals.Localizations,
            new GeneralSettingsPageOptions { Hosting = AppGlobals.Hosting });

        UpdateSettingsPageOptions updateOptions = new() { CheckNow = RunUpdateCheck };
        updateOptions.DescribeStatus = () =>
            UpdateBar.UpdateStatus.ViewModel?.DescribeStatus(() => UpdateSettingsPage.DescribeLastCheck(updateOptions));

        model.AddUpdatePage(_settings, updateOptions);
        model.AddLogPage(_settings);

        if (SettingsDialog.Show(model, this))
        {
            _settings.Save(true);

            // Only a changed view mode re-applies the theme. Logging is reinitialised on every
            // accepted dialog, so LogEnabled takes effect at once.
            if (generalPage.ViewModeChanged)
            {
                ApplyTheme();
            }

            App.InitializeLogging(null);
        }
        else
        {
            _settings.Language = oldLanguage;
            _settings.AppViewMode = oldAppViewMode;
            _settings.UpdateCheckEnabled = oldUpdateCheckEnabled;
            _settings.LogEnabled = oldLogEnabled;

            // Saves the restored values only when a settings file already exists, so cancelling
            // never creates one.
            if (File.Exists(AppGlobals.GetUserSettingsFilename()))
            {
                _settings.Save(true);
            }
        }
    }

    /// <summary>
    /// The Update page's "check now", run from <see cref="SettingsDialog"/>. Runs the check
    /// through the status bar's view model, or through the updater directly when no view
    /// model is attached, then refreshes the dialog.
    /// </summary>
    private async void RunUpdateCheck(ISettingsDialogHost host)
    {
        try
        {
            AppUpdateViewModel? aViewModel = UpdateBar.UpdateStatus.ViewModel;

            // The view model path is preferred so the status bar reflects the check. The updater
            // is called directly only when no view model is attached.
            if (aViewModel != null)
            {
                await aViewModel.CheckNowAsync();
            }
            else if (_updater is { } aUpdater)
            {
                await aUpdater.CheckNowAsync();
            }
        }
        catch (Exception)
        {
        }

        host.Refresh();
    }
    #endregion

    #region Theme: checkbox - toggle light/dark

    private void InitTheme()
    {
        ApplyTheme();

        SystemEvents.UserPreferenceChanged += SystemEvents_UserPreferenceChanged;
    }

    private void DeInitTheme()
    {
        SystemEvents.UserPreferenceChanged -= SystemEvents_UserPreferenceChanged;
    }

    private void SystemEvents_UserPreferenceChanged(object? sender, UserPreferenceChangedEventArgs e)
    {
        // Only General and VisualStyle changes are relevant for the theme.
        if (e.Category != UserPreferenceCategory.General && e.Category != UserPreferenceCategory.VisualStyle)
        {
            return;
        }

        // UserPreferenceChanged can arrive on a thread other than the UI thread, so the theme
        // switch is marshalled to the dispatcher asynchronously.
        Dispatcher.BeginInvoke(ApplyTheme);
    }

    private ResDictSwitch? _resDictSwitch;

    /// <summary>
    /// Applies the theme pair resolved from the single persisted mode.
    /// </summary>
    public void ApplyTheme()
    {
        try
        {
            // Created lazily on the first apply and reused afterwards. Exceptions are swallowed,
            // so a failed switch leaves the current theme in place.
            _resDictSwitch ??= new ResDictSwitch(
                this,
                "pack://application:,,,/MelsaRa.Shared.Lib.UI;component/ResDict/_Full/");
            _resDictSwitch.ToggleResourceSheme(AppGlobals.Hosting.ResolveViewMode(_settings.AppViewMode));
        }
        catch (Exception)
        {
        }
    }
    #endregion

    #region Members - StatusBar

    /// <summary>Product name, version and host context, set once at construction.</summary>
    private void InitStatusBar()
    {
        // Fixed at construction. For example, when hosted the text reads "<name> <version> · <host
        // names>".
        string aText = "Fabrikam CheckAndRepair " + MelsaRa.Shared.Lib.Base.Config.Product.VersionString;

        if (AppGlobals.Hosting.IsHosted)
        {
            aText += " · " + AppGlobals.Hosting.HostDisplayNames;
        }

        UpdateBar.Text = aText;
    }

    #endregion

    #region Members - Application update

    /// <summary>
    /// Attaches the application updater to the status bar. Installing is only allowed
    /// while no operation runs; an accepted install closes the window.
    /// </summary>
    public void AttachUpdater(MelsaRa.Shared.Lib.Install.AppUpdater updater)
    {
        _updater = updater ?? throw new ArgumentNullException(nameof(updater));

        UpdateBar.ProductName = () => "Fabrikam CheckAndRepair";
        // Evaluated on each install attempt, so an operation starting later still blocks the
        // install.
        UpdateBar.CanInstallNow = () => !View.IsBusy;
        // AttachUpdater is expected to run once. A second call adds a second ExitRequested
        // handler.
        UpdateBar.ExitRequested += UpdateStatus_ExitRequested;
        UpdateBar.Updater = updater;
    }

    /// <summary>
    /// The status bar accepted the install: leave through the ordinary close path
    /// (<see cref="OnClosing"/>), without showing the other-products cards.
    /// </summary>
    private void UpdateStatus_ExitRequested(object? sender, EventArgs e)
    {
        // Must be set before Close, because OnClosing reads it to skip the product cards. The busy
        // confirmation still applies.
        _closingForUpdate = true;
        Close();
    }

    /// <summary>
    /// Maps the updater's last outcome onto the About dialog's update status.
    /// </summary>
    private AboutDialog.Parameters.UpdateStatusEnum GetAboutUpdateStatus()
    {
        // A null updater or any unlisted outcome maps to NotStarted.
        return _updater?.LastOutcome switch
        {
            Shared.Lib.Install.AppUpdateOutcome.AlreadyCurrent => AboutDialog.Parameters.UpdateStatusEnum.Current,
            Shared.Lib.Install.AppUpdateOutcome.AvailableNotReady => AboutDialog.Parameters.UpdateStatusEnum.UpdateAvailable,
            Shared.Lib.Install.AppUpdateOutcome.CheckFailed => AboutDialog.Parameters.UpdateStatusEnum.CheckFailed,
            Shared.Lib.Install.AppUpdateOutcome.ManualUpdateRequired => AboutDialog.Parameters.UpdateStatusEnum.ManualUpdateRequired,
            _ => AboutDialog.Parameters.UpdateStatusEnum.NotStarted
        };
    }

    #endregion

    #region Help integration

    private static int WindowsMessageShowHelp = -1;

    /// <summary>
    /// Registers the online-help target (the shared
    /// <see cref="MelsaRa.Shared.Lib.UI.Dialogs.AboutDialog"/> delegates there via
    /// <see cref="HelpProviderBase.ShowOnlineHelpCallback"/>) and the hook that routes
    /// F1 and the registered help message to the online help.
    /// </summary>
    private void HelpInitialize()
    {
        // RegisterWindowMessage returns the same id for the same string within a session, so
        // registering once per process is enough. The field is static and shared by all instances.
        if (WindowsMessageShowHelp == -1)
        {
            WindowsMessageShowHelp = NativeMethods.RegisterWindowMessage("WM_SHOWHELP");
        }

        HelpProviderBase.ShowOnlineHelpCallback = ShowOnlineHelp;

        // The hook needs the window handle, which is why this runs from OnSourceInitialized and
        // not from the constructor.
        if (PresentationSource.FromVisual(this) is HwndSource aHwndSource)
        {
            aHwndSource.AddHook(ShowHelp_WindowProc);
        }
    }

    public static void ShowOnlineHelp(int helpID = -1)
    {
        // Any negative id, including the default -1, falls back to help id 100.
        if (helpID < 0)
        {
            helpID = 100;
        }

        MelsaRa.Shared.Lib.Base.Online.GoID.OpenHelpID(helpID);
    }

    /// <summary>
    /// Intercepts F1 (VK_F1) and the registered help message and routes them to the
    /// online help.
    /// </summary>
    private static nint ShowHelp_WindowProc(nint hwnd, int msg, nint wparam, nint lparam, ref bool handled)
    {
        // 0x0100 is WM_KEYDOWN and 0x70 is VK_F1. The registered help message is compared first,
        // so while it is still -1 (hook not yet set up) nothing can match it. Returning zero with
        // handled set stops the key from reaching the window.
        if ((msg == WindowsMessageShowHelp) ||
            ((msg == 0x0100) && ((int)wparam == 0x70)))
        {
            HelpProviderBase.ShowOnlineHelpWnd(hwnd);
            handled = true;
        }

        return IntPtr.Zero;
    }

    #endregion

    #region Window configuration

    /// <summary>
    /// Sets up the maximize handling, the snap layout and the help integration once the
    /// window handle exists.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        // Base is called first so the handle and HwndSource exist before the maximize, snap and
        // help setup that need them.
        base.OnSourceInitialized(e);
        this.InitMaximizeWindow();
        this.InitSnapLayout();
        HelpInitialize();
    }

    /// <summary>
    /// Helper class containing unsafe P/Invoke methods
    /// </summary>
    internal class NativeMethods
    {
        [System.Runtime.InteropServices.DllImport("user32", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        public static extern int RegisterWindowMessage(string message);
    }
    #endregion
}
