using Logging = MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.DiskCommander.WinApp.Main;
using MelsaRa.DiskCommander.WinApp.UI.Controls;
using MelsaRa.License.ClientLib;
using MelsaRa.License.LiveUpdateLib.Logic;
using MelsaRa.License.RegWizardLib.Logic;
using MelsaRa.Shared.Lib.Base.Config;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Base.Support;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support;
using System.Windows;
using System.Windows.Threading;
using static MelsaRa.Shared.Lib.UI.Dialogs.MessageBoxEx;


namespace MelsaRa.DiskCommander.WinApp.Licensing;

/// <summary>
/// Coordinates license validation, the registration wizard, the trial bar, the window title and the
/// Premium gates for one main window. Validation runs on a pool thread; every change to the UI is
/// posted back through the main window's dispatcher.
/// </summary>
internal class AppLicensing
{
    #region Fields

    private TrialBarControl TrialBarControl;
    private MainWindow MainWindow;
    // Lazy initialization to defer the construction of the license objects
    private readonly Lazy<AppClientLicense> _license;
    private readonly Lazy<AppLiveUpdate> _liveUpdate;

    private AppClientLicense License => _license.Value;
    private AppLiveUpdate LiveUpdate => _liveUpdate.Value;

    #endregion

    #region Initialization

    internal AppLicensing(MainWindow mainWindow, TrialBarControl trialBarControl)
    {
        StartupBenchmark.RecordMilestone("AppLicensing.ConstructorStart");

        this.MainWindow = mainWindow;
        this.TrialBarControl = trialBarControl;

        // Initialize lazy instances - objects are NOT created here
        _license = new Lazy<AppClientLicense>(() =>
        {
            // Built on first access to License, which may come from a pool thread inside
            // LicenseUpdateAsync, so the first validation can also pay the construction cost.
            return new AppClientLicense();
        });
        _liveUpdate = new Lazy<AppLiveUpdate>(() =>
        {
            // Touches License, so creating LiveUpdate also creates the license object if that has
            // not happened yet.
            return new AppLiveUpdate(License);
        });

        StartupBenchmark.RecordMilestone("AppLicensing.ConstructorEnd");
    }

    internal void Init()
    {
        // The trial bar reopens the wizard without shutting down on failure, so a user who cancels
        // there keeps the app running.
        TrialBarControl.LaunchRegWizardCallback = () => LicenseUpdate(true, false, false);

        // Initially assume no trial is being shown. This will be updated on license validation.
        TrialBarControl.Visibility = Visibility.Collapsed;

        // A shell harness must get an interactive, repeatable dialog flow - never a blocking
        // registration wizard, an update check or the installer offer dialog.
        if (App.SuppressInteractiveLicensing)
        {
            MainWindow.Title = ApplicationTitle;
            return;
        }

        if (Edition.IsValnoLio)
        {
            MainWindow.Title = ApplicationTitle;
        }
        else if (Edition.IsFree)
        {
            // Free edition carries no license of its own: it is unlocked exactly when it
            // runs on a machine that also carries a valid paid license. Validation stays off
            // the UI thread like in every other branch.
            MainWindow.Title = ApplicationTitle;
            // Background priority lets the window render before validation starts; the validation
            // itself then moves to a pool thread.
            MainWindow.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    UpdatePremiumUnlockAsync();
                    if (!App.RunInBackground)
                    {
                        DoUpdateCheck(false);
                    }
                }));
        }
        else if (!string.IsNullOrEmpty(SharedConfig.GlobalSettings.License))
        {
            // A stored license is validated first; the wizard appears only if validation or the UI
            // update fails.
            MainWindow.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    LicenseUpdateAsync(false, true);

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
                    // Disable main window before showing wizard
                    EnableMainWindow(false);
                    LicenseUpdateAsync(false, true);

                    // Check for updates after license validation
                    if (!App.RunInBackground)
                    {
                        DoUpdateCheck(false);
                    }
                }));
        }
    }

    /// <summary>
    /// Validates license asynchronously on background thread, then updates UI thread.
    /// This prevents UI thread blocking while still happening before user sees the window.
    /// </summary>
    private void LicenseUpdateAsync(bool forceShowRegWizard, bool shutDownApp)
    {
        // Run license validation on background thread
        Task.Run(() =>
        {
            // Defaults mean "show the wizard", so an exception leaves the safe path in place.
            bool isValidAndNotTrial = false;
            bool shouldShowRegWizard = true;

            try
            {
                // Validate license on background thread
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

            // Update UI on UI thread
            try
            {
                // Only the UI work is posted back; the wizard, the title and the trial bar must be
                // touched on the dispatcher thread.
                MainWindow.Dispatcher.BeginInvoke(() =>
                    {
                        if (isValidAndNotTrial)
                        {
                            // Valid license - update UI without showing registration wizard
                            if (!_UpdateLicenseInMainWindow())
                            {
                                // License is invalid or update failed - show registration wizard
                                LicenseUpdate(true, shutDownApp, false);
                            }
                        }
                        else
                        {
                            // Invalid license or no license - show registration wizard if needed
                            LicenseUpdate(shouldShowRegWizard, shutDownApp, true);
                        }
                    });
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Error($"Failed to invoke UI update after async license validation", ex);
                // Fallback: try to trigger UI update with registration wizard if showing
                try
                {
                    MainWindow.Dispatcher.BeginInvoke(() =>
                        {
                            LicenseUpdate(true, shutDownApp, false);
                        });
                }
                catch (Exception dispatcherEx)
                {
                    Logging.Internals.Log?.Error($"Critical failure: Unable to show registration wizard after dispatcher error", dispatcherEx);
                }
            }
        });
    }

    // Check the online service if there's an update available to download
    public void DoUpdateCheck(bool force)
    {
        if (Edition.IsValnoLio)
        {
            return;
        }

        // ApplicationIdle runs the update check after the license dialogs posted at Background
        // priority, so it never competes with the wizard.
        MainWindow.Dispatcher.BeginInvoke(() =>
        {
            LiveUpdate.DoUpdateCheck(force);

            // Run the persisted startup tools once per version after an update (shown after the late dialogs)
            Logic.Tools.ToolHost.RunStartupPassOnce();
        }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    public bool CheckForLiveUpdateAfterExit() => LiveUpdate.CheckForLiveUpdateAfterExit();

    #endregion

    #region User License Management

    // This should be called by the user from the main menu
    public void ShowRegWizardForced()
    {
        if (Edition.IsValnoLio)
        {
            // ValnoLio ships a pre-configured license; there is nothing to register or unlock
            return;
        }

        if (Edition.IsFree)
        {
            // Free edition: show the wizard, then re-check whether a valid license on this
            // machine unlocks the paid features.
            ShowRegWizard();
            // Runs after the modal wizard returns, so a license entered there is picked up in the
            // same session.
            UpdatePremiumUnlockAsync();
            return;
        }

        // A menu-triggered wizard also shuts the app down if no license comes out of it.
        LicenseUpdate(true, true, false);
    }

    /// <summary>
    /// Re-validates the license on a background thread and switches the Premium gates.
    /// Only used by the Free edition: a valid paid license on this machine unlocks the
    /// features, its absence keeps the Free gating.
    /// </summary>
    private void UpdatePremiumUnlockAsync()
    {
        Task.Run(() =>
        {
            bool unlocked = false;

            try
            {
                License.ValidateLicense();

                // Same rule as _UpdateLicenseInMainWindow: an expired or trial license keeps Free
                // gating.
                unlocked = License.HasLicense && License.IsLicenseValid && !License.IsTrial;
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Debug("Free edition license validation failed", ex);
            }

            MainWindow.Dispatcher.BeginInvoke(() =>
                {
                    // Assigned on the dispatcher thread, because gate and title readers run there.
                    Edition.IsPremiumUnlocked = unlocked;
                    ForgetUpsellHitsIfUnlocked();
                    MainWindow.DiskCommanderContent?.ApplyEdition();
                    MainWindow.Title = ApplicationTitle;

                    // Called after the title update; it checks the unlock flag itself, so calling
                    // it when still locked shows nothing.
                    InstallerOffer.ShowOnceAfterUnlock(MainWindow);
                });
        });
    }

    /// <summary>
    /// Storing a license is the moment the upsell should go quiet: it must not fire
    /// again for the next feature within the same session.
    /// </summary>
    private static void ForgetUpsellHitsIfUnlocked()
    {
        if (Edition.HasPremiumFeatures)
        {
            UpsellTracker.Reset();
        }
    }

    public void RevokeLicense() => License.RevokeLicense();

    public MelsaRa.License.SharedLib.DraroRio.LicenseValidityEnum GetLicenseValidity => License.GetLicenseValidity();

    public DateTime? GetLicenseEndTimeUtc => License.GetLicenseEndTimeUtc();

    public string GetSerialNoWithDashes => License.GetSerialNoWithDashes();

    #endregion

    #region Helper Methods

    private void LicenseUpdate(bool forceShowRegWizard, bool shutDownApp, bool alreadyValidated = false)
    {
        bool isValid = _LicenseUpdate(forceShowRegWizard, alreadyValidated);

        // Under the shell harness a failed license never shuts the app down; it is only logged.
        if (!isValid && shutDownApp && App.SuppressInteractiveLicensing)
        {
            Logging.Internals.Log?.Debug("License shutdown suppressed: running under the shell harness");
        }
        else if (!isValid && shutDownApp)
        {
            // The license could not be established: on an interactive start confirm the
            // shutdown while work is still outstanding.
            if (!App.RunInBackground &&
                !MainWindow.ConfirmDiscardWorkInProgress(nameof(LicenseUpdate)))
            {
                Logging.Internals.Log?.Info("License shutdown declined by the user while work was still running");
            }
            else
            {
                ((App)App.Current).ShutdownApp();
            }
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
                    // Without internet in these modes the wizard could not register anything, so
                    // the error is shown and the wizard skipped.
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
        if (App.SuppressInteractiveLicensing)
        {
            // A shell harness must never be blocked by a modal registration wizard
            Logging.Internals.Log?.Debug("Registration wizard suppressed: running under the shell harness");

            return;
        }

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
    /// Applies the current license state to the gates, trial bar, title and window enablement. It
    /// does not validate, so callers must validate first.
    /// </summary>
    private bool _UpdateLicenseInMainWindow()
    {
        // Premium is unlocked exactly by a license that is still VALID and not a trial.
        // An expired or missing license falls back to Free gating.
        Edition.IsPremiumUnlocked = License.HasLicense && License.IsLicenseValid && !License.IsTrial;
        ForgetUpsellHitsIfUnlocked();
        MainWindow.DiskCommanderContent?.ApplyEdition();

        if (Edition.IsFree)
        {
            // Free edition carries no license UI: just make sure the trial bar stays hidden,
            // the window stays enabled and the license state is reported back.
            EnableMainWindow(true);
            TrialBarControl.Visibility = Visibility.Collapsed;
            MainWindow.Title = ApplicationTitle;

            // The Free edition reports whether any license exists, even if it is expired, while
            // the gates above still require a valid one.
            return License.HasLicense;
        }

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
    public string ApplicationTitle => SharedGlobals.ApplicationNameFull + (SharedConfig.IsFortressMode ? $"{Properties.Resources.ApplicationName_FortressMode}" : $"{string.Empty}");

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
    #region Methods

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

    #region External Callbacks

    private static void DownloadRequestCallback(LiveUpdateInfo.DownloadRequestEnum downloadRequest)
    {
        switch (downloadRequest)
        {
            case LiveUpdateInfo.DownloadRequestEnum.HideWindow:
                App.Current.MainWindow.Hide();
                break;
            case LiveUpdateInfo.DownloadRequestEnum.ShowWindow:
                App.Current.MainWindow.Show();
                break;
            case LiveUpdateInfo.DownloadRequestEnum.ShutdownApp:
                ((App)App.Current).ShutdownApp();
                break;
            default:
                break;
        }
    }

    #endregion

    #endregion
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
            // The bool result is dropped; the wizard only needs the refresh.
            updateLicenseInMainWindow?.Invoke();
        })
{
}
