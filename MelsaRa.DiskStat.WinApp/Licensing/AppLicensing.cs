using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.DiskStat.WinApp.UI.Controls;
using MelsaRa.License.LiveUpdateLib.Logic;
using MelsaRa.License.RegWizardLib.Logic;
using MelsaRa.Shared.Lib.Base.Config;
using MelsaRa.Shared.Lib.Base.Support;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support;
using System.Windows;
using System.Windows.Threading;
using Logging = MelsaRa.Shared.Lib.Base.Logging;


namespace MelsaRa.DiskStat.WinApp.Licensing;

/// <summary>
/// Coordinates license validation, the registration wizard, the trial bar and the window title
/// for the main window. Validation runs on a pool thread; every change to the UI is posted back
/// through the window's dispatcher. Joined from DiskCommander's AppLicensing, without the Free
/// edition and its Premium gates, which DiskStat does not have.
/// </summary>
internal class AppLicensing
{
    #region Fields

    private TrialBarControl TrialBarControl;
    private Window MainWindow;
    // Lazy initialization to defer the construction of the license objects
    private readonly Lazy<AppClientLicense> _license;
    private readonly Lazy<AppLiveUpdate> _liveUpdate;

    private AppClientLicense License => _license.Value;
    private AppLiveUpdate LiveUpdate => _liveUpdate.Value;

    #endregion

    #region Initialization

    internal AppLicensing(Window mainWindow, TrialBarControl trialBarControl)
    {
        this.MainWindow = mainWindow;
        this.TrialBarControl = trialBarControl;

        // Initialize lazy instances - objects are NOT created here
        _license = new Lazy<AppClientLicense>(() => new AppClientLicense());
        _liveUpdate = new Lazy<AppLiveUpdate>(() => new AppLiveUpdate(License));
    }

    internal void Init()
    {
        // The trial bar reopens the wizard without shutting down on failure, so a user who cancels
        // there keeps the app running.
        TrialBarControl.LaunchRegWizardCallback = () => LicenseUpdate(true, false, false);

        // Initially assume no trial is being shown. This will be updated on license validation.
        TrialBarControl.Visibility = Visibility.Collapsed;

        if (!string.IsNullOrEmpty(SharedConfig.GlobalSettings.License))
        {
            // A stored license is validated first; the wizard appears only if validation or the UI
            // update fails.
            MainWindow.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    LicenseUpdateAsync(true);

                    // Check for updates after license validation
                    if (!App.RunInBackground)
                    {
                        DoUpdateCheck(false);
                    }
                }));
        }
        else
        {
            // The window is disabled before validation so nothing can be used while the wizard is
            // pending.
            MainWindow.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    // No license - must show registration wizard
                    EnableMainWindow(false);
                    LicenseUpdateAsync(true);

                    if (!App.RunInBackground)
                    {
                        DoUpdateCheck(false);
                    }
                }));
        }
    }

    /// <summary>
    /// Validates license asynchronously on background thread, then updates UI thread.
    /// </summary>
    private void LicenseUpdateAsync(bool shutDownApp)
    {
        Task.Run(() =>
        {
            // Defaults mean "show the wizard", so an exception leaves the safe path in place.
            bool isValidAndNotTrial = false;
            bool shouldShowRegWizard = true;

            try
            {
                License.ValidateLicense();

                isValidAndNotTrial = License.IsLicenseValid && !License.IsTrial;
                // Only skip registration wizard if we have a VALID (non-expired) license and not on trial
                shouldShowRegWizard = !License.IsLicenseValid || License.IsTrial || !License.HasLicense;
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Debug("Async license validation failed", ex);
                isValidAndNotTrial = false;
                shouldShowRegWizard = true;
            }

            MainWindow.Dispatcher.BeginInvoke(() =>
                {
                    if (isValidAndNotTrial)
                    {
                        // Valid license - update UI without showing registration wizard
                        if (!_UpdateLicenseInMainWindow())
                        {
                            LicenseUpdate(true, shutDownApp, false);
                        }
                    }
                    else
                    {
                        // Invalid license or no license - show registration wizard if needed
                        LicenseUpdate(shouldShowRegWizard, shutDownApp, true);
                    }
                });
        });
    }

    // Check the online service if there's an update available to download
    public void DoUpdateCheck(bool force)
    {
        if (SharedConfig.IsValnoLio)
        {
            return;
        }

        // ApplicationIdle runs the update check after the license dialogs posted at Background
        // priority, so it never competes with the wizard.
        MainWindow.Dispatcher.BeginInvoke(() =>
        {
            LiveUpdate.DoUpdateCheck(force);
        }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    public bool CheckForLiveUpdateAfterExit() => LiveUpdate.CheckForLiveUpdateAfterExit();

    #endregion

    #region User License Management

    // This should be called by the user from the main menu
    public void ShowRegWizardForced()
    {
        // A menu-triggered wizard also shuts the app down if no license comes out of it.
        LicenseUpdate(true, true, false);
    }

    public void RevokeLicense() => License.RevokeLicense();

    public MelsaRa.License.SharedLib.OOLicenseResult.LicenseValidityEnum GetLicenseValidity => License.GetLicenseValidity();

    public DateTime? GetLicenseEndTimeUtc => License.GetLicenseEndTimeUtc();

    public string GetSerialNoWithDashes => License.GetSerialNoWithDashes();

    #endregion

    #region Helper Methods

    private void LicenseUpdate(bool forceShowRegWizard, bool shutDownApp, bool alreadyValidated = false)
    {
        bool isValid = _LicenseUpdate(forceShowRegWizard, alreadyValidated);

        if (!isValid && shutDownApp)
        {
            ((App)App.Current).ShutdownApp();
        }
    }

    /// <summary>
    /// Returns true only when a usable license is established and the main window reflects it. Any
    /// exception counts as failure.
    /// </summary>
    private bool _LicenseUpdate(bool forceShowRegWizard, bool alreadyValidated = false)
    {
        try
        {
            if (!alreadyValidated)
            {
                using (new WaitCursor())
                {
                    License.ValidateLicense();
                }
            }

            // Determine if we should show registration wizard
            forceShowRegWizard = forceShowRegWizard || !License.IsLicenseValid || License.IsTrial;

            if (forceShowRegWizard)
            {
                // Disable main window before showing wizard
                EnableMainWindow(false);
            }

            if (!App.RunInBackground && forceShowRegWizard)
            {
                // In Fortress Mode or ValnoLio the license cannot be registered without internet
                if (SharedConfig.IsFortressMode || SharedConfig.IsValnoLio)
                {
                    if (!InternetConnection.IsConnected)
                    {
                        MessageBoxEx.Show(
                            Properties.Resources.MainWindow_InvalidLicenseNoInternet_Text,
                            Properties.Resources.MainWindow_InvalidLicenseNoInternet_Title,
                            MessageBoxButton.OK, MessageBoxImage.Error);

                        return false;
                    }
                }
            }

            if (forceShowRegWizard && !App.RunInBackground)
            {
                ShowRegWizard();
                using (new WaitCursor())
                {
                    // Validated again because the wizard may have stored or removed a license.
                    License.ValidateLicense();
                }
            }

            // No license at all?
            if (!License.HasLicense)
            {
                // There is no valid license so there can never be a valid license - trial is over
                SharedConfig.IsTrialExpired = SharedConfig.IsTrial = true;

                return false;
            }
            else if (License.IsTrial)
            {
                SharedConfig.IsTrial = true;
                // Zero or negative days left counts as expired.
                SharedConfig.IsTrialExpired = License.GetTrialDaysLeft() <= 0;
            }
            else
            {
                SharedConfig.IsTrial = false;
                SharedConfig.IsTrialExpired = false;
            }

            // The license is invalid and no trial days are left
            if (!License.IsLicenseValid && License.GetTrialDaysLeft() <= 0)
            {
                return false;
            }
        }
        catch (Exception ex)
        {
            Logging.Internals.Log?.Debug(ex);

            return false;
        }

        // Update license in main window
        try
        {
            return _UpdateLicenseInMainWindow();
        }
        catch (Exception ex)
        {
            Logging.Internals.Log?.Debug(ex);

            return false;
        }
    }

    private void ShowRegWizard()
    {
        // The wizard refreshes the window through the method that validates first, not the raw
        // _UpdateLicenseInMainWindow.
        var wizard = new AppRegWizard(UpdateLicenseInMainWindow, License);
        wizard.ShowDialog(false);
    }

    private bool UpdateLicenseInMainWindow()
    {
        try
        {
            using (new WaitCursor())
            {
                License.ValidateLicense();
            }

            return _UpdateLicenseInMainWindow();
        }
        catch (Exception ex)
        {
            Logging.Internals.Log?.Debug(ex);

            return false;
        }
    }

    /// <summary>
    /// Applies the current license state to the trial bar, title and window enablement. It does
    /// not validate, so callers must validate first.
    /// </summary>
    private bool _UpdateLicenseInMainWindow()
    {
        if (!License.HasLicense)
        {
            return false;
        }

        if (License.IsTrial)
        {
            TrialBarControl.Visibility = Visibility.Visible;

            // Below one day left the trial counts as expired and the window stays disabled with
            // the expired bar showing; trial with 1 day left stays usable.
            if (License.GetTrialDaysLeft() < 1)
            {
                TrialBarControl.HasExpired = true;
                EnableMainWindow(false);
            }
            else
            {
                EnableMainWindow(true);
                TrialBarControl.SetDaysLeft(License.GetTrialDaysLeft());
            }
            MainWindow.Title = string.Format(Properties.Resources.App_Title_UnregisteredTrial, ApplicationTitle);
        }
        else
        {
            EnableMainWindow(true);
            TrialBarControl.Visibility = Visibility.Collapsed;
            MainWindow.Title = ApplicationTitle;
        }

        return true;
    }

    /// <summary>
    /// The Fortress suffix is appended only in Fortress Mode.
    /// </summary>
    public string ApplicationTitle => SharedGlobals.ApplicationNameFull + (SharedConfig.IsFortressMode ? Properties.Resources.FortressMode : string.Empty);

    /// <summary>
    /// Skips the assignment when the value is unchanged, so repeated calls do not raise needless
    /// change notifications.
    /// </summary>
    private void EnableMainWindow(bool value)
    {
        if (MainWindow is not null && MainWindow.IsEnabled != value)
        {
            MainWindow.IsEnabled = value;
        }
    }

    #endregion
}

internal class AppLiveUpdate(AppClientLicense license) : LiveUpdate(license)
{
    // Check the online service if there's an update available to download
    internal bool DoUpdateCheck(bool force)
    {
        // ValnoLio and Fortress Mode never contact the update service; false tells the caller no
        // check ran.
        if (SharedConfig.IsFortressMode || SharedConfig.IsValnoLio)
        {
            return (false);
        }

        base.DoUpdateCheck(force);

        return true;
    }

    // This is called after the app exits. We also check for available updates here
    internal bool CheckForLiveUpdateAfterExit()
    {
        // Portable copies are also excluded here, unlike DoUpdateCheck.
        if (SharedConfig.IsFortressMode || SharedConfig.IsRunningPortable || SharedConfig.IsValnoLio)
        {
            return (false);
        }

        base.CheckForLiveUpdateAfterExit();

        return true;
    }
}

internal class AppRegWizard(
	Func<bool> updateLicenseInMainWindow,
	AppClientLicense license)
	: RegWizard(new RegWizardInfo(license)
        {
            BuyNowCallback = SharedGlobals.OpenBuyNow,
            OpenHomePageCallback = SharedGlobals.OpenHomePage,
            ProductIcon = SharedGlobals.ApplicationIcon,
            ProductName = SharedGlobals.ApplicationNameFull,
            ProductVersion = Product.VersionWithoutRevision,
            NoTrial = true,
        },
        // Main Window Refresh Callback
        () =>
        {
            updateLicenseInMainWindow?.Invoke();
        })
{
}
