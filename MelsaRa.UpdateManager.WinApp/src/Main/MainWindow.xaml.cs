/*
 * Hosts the embedded View, the update status bar and an optional AppUpdater in one window, and
 * handles the window-level work around them. A close first goes through View.PrepareClose, which
 * may cancel it or defer it until the View is idle. It may then show product cards once per
 * session, and finally stops background work and unhooks the theme and session-end handlers. While
 * the View reports servicing, a shutdown block reason is registered and session-end requests are
 * cancelled; BusyChanged keeps that block in step. Once the native window exists, hooks for help
 * messages and file drops are added, and dropped paths go to the View.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Interop;
using Microsoft.Win32;
using MelsaRa.Shared.Lib.Base.Config;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Base.Online;
using MelsaRa.Shared.Lib.Base.Settings;
using MelsaRa.Shared.Lib.Base.Support;
using MelsaRa.Shared.Lib.Base.SystemInfo;
using MelsaRa.Shared.Lib.Controls.MetroWindow.Extensions;
using MelsaRa.Shared.Lib.Install;
using MelsaRa.Shared.Lib.Products.Catalog;
using MelsaRa.Shared.Lib.Products.Controls.AppUpdate;
using MelsaRa.Shared.Lib.Products.Controls.ProductCards;
using MelsaRa.Shared.Lib.Products.Properties;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Settings;
using MelsaRa.Shared.Lib.UI.Support;
using MelsaRa.Shared.Lib.UI.Support.Help;
using MelsaRa.Shared.UpdateManager.Library.Support;
using MelsaRa.UpdateManager.WinApp.Configuration;
using MelsaRa.UpdateManager.WinApp.UI.Controls;
using MelsaRa.UpdateManager.WinApp.UI.Models;
using MelsaRa.UpdateManager.WinApp.UI.Support;

namespace MelsaRa.UpdateManager.WinApp.UI.Main
{
    public partial class MainWindow : Window
    {
        #region Fields
        /// <summary>
        /// Shared with the View, the dialogs and the theme code; changes made from settings,
        /// product cards or the newsletter callback are written with Save(true).
        /// </summary>
        private readonly AppUserSettings _settings;
        /// <summary>
        /// Lets a close pass without asking the View again; set by the idle callback of a deferred
        /// close and by an exit requested from the update bar.
        /// </summary>
        private bool _closeApproved;
        /// <summary>
        /// Set once a close has been postponed until the View is idle; it keeps the product cards
        /// out of the later, approved close.
        /// </summary>
        private bool _closeDeferred;
        /// <summary>
        /// Reflected private static field of SystemParameters; if it is not found it stays null and
        /// EnsureStandardPopupAlignment does nothing. Static because the alignment is process-wide.
        /// </summary>
        private static FieldInfo _menuDropAlignmentField;
        /// <summary>
        /// Largest number of bytes taken from the end of each log for the support text (64 KiB).
        /// </summary>
        private const int SupportLogTailBytes = 65536;
        /// <summary>
        /// Holds the dialog only while ShowDialog is blocking; non-null means a second request just
        /// activates it.
        /// </summary>
        private AboutDialog AboutDialog;
        /// <summary>
        /// These three messages are let through the UIPI filter in InitDropFiles, but the hook
        /// itself acts on WM_DROPFILES alone.
        /// </summary>
        private const int WM_DROPFILES = 0x0233;
        private const int WM_COPYDATA = 0x004A;
        private const int WM_COPYGLOBALDATA = 0x0049;
        private bool _productCardsShownThisSession;
        /// <summary>
        /// Set by an exit requested from the update bar, so that close skips the product cards.
        /// </summary>
        private bool _closingForUpdate;
        /// <summary>
        /// Mirrors whether a shutdown block reason is registered, so the native create and destroy
        /// calls are made only on a change.
        /// </summary>
        private bool _shutdownBlockActive;
        /// <summary>
        /// Set when the OS session ends while no servicing runs; OnClosing then skips the View's
        /// close prompt and the product cards.
        /// </summary>
        private bool _sessionEnding;
        /// <summary>
        /// Created by the first ApplyTheme and reused for every later switch.
        /// </summary>
        private ResDictSwitch _resDictSwitch;
        /// <summary>
        /// Null until AttachUpdater; every read goes through a null check and falls back to "-" or
        /// a default.
        /// </summary>
        private AppUpdater _updater;
        #endregion

        #region Constructors
        public MainWindow(AppUserSettings settings)
        {
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));

            // Must run first, because InitStatusBar, View and UpdateBar below use controls created
            // here.
            InitializeComponent();
            InitStatusBar();

            Icon = SafeIconLoader.LoadIconSafely("pack://application:,,,/Resources/appicon.ico");

            // Force the standard left-aligned menu drop alignment, also after
            // system parameter changes.
            _menuDropAlignmentField = typeof(SystemParameters).GetField("_menuDropAlignment", BindingFlags.NonPublic | BindingFlags.Static);
            // Applied once now, and again on each static SystemParameters change, because the
            // system value can flip back at runtime.
            EnsureStandardPopupAlignment();
            SystemParameters.StaticPropertyChanged += SystemParameters_StaticPropertyChanged;

            View.Initialize(_settings);
            // The bar and the shutdown block follow the View's busy state: a block is registered
            // while servicing runs and removed when it stops.
            View.BusyChanged += (_, _) =>
                                {
                                    UpdateBar.Refresh();
                                    UpdateShutdownBlock();
                                };

            // Both handlers subscribed here are removed again in OnClosing through
            // DeInitShutdownHandling and DeInitTheme.
            InitShutdownHandling();
            InitTheme();
        }

        #endregion

        #region Methods
        protected override void OnClosing(CancelEventArgs e)
        {
            // The View is asked only on an unapproved close; during a session end it is skipped so
            // that close prompts do not hold up the OS.
            if (!_closeApproved && !_sessionEnding)
            {
                // Proceed continues. Any other decision cancels this attempt. With CloseWhenIdle
                // the View later runs the callback, which sets _closeApproved and calls Close
                // again, so the second pass skips this block.
                CloseDecision decision = View.PrepareClose();
                if (decision != CloseDecision.Proceed)
                {
                    e.Cancel = true;
                    if (decision == CloseDecision.CloseWhenIdle)
                    {
                        _closeDeferred = true;
                        View.CloseWhenIdle(() =>
                                           {
                                               _closeApproved = true;
                                               Close();
                                           });
                    }

                    return;
                }
            }

            // Product cards before final teardown, but only once per session.
            // Hidden during the close so the dialog reads as the continuation
            // of the same window.
            if (!_closingForUpdate &&
                !_closeDeferred &&
                !_sessionEnding &&
                !RecoveryEnvironment.AmIRecoveryEnvironment &&
                AppGlobals.Hosting.PromotionsAllowed &&
                !_settings.DoNotShowProductCards &&
                !_productCardsShownThisSession)
            {
                // Hidden first so the main window is gone while the modal card dialog shows.
                // ShowProductCardsDialog sets the session flag, so a later close will not repeat
                // this.
                Hide();
                ShowProductCardsDialog(ProductCardsPresentation.ConditionalNag);
            }

            // Reached only when the close was not cancelled above; a cancelled attempt returns
            // earlier and keeps its handlers and background work.
            View.StopBackgroundWork();
            DeInitTheme();
            DeInitShutdownHandling();

            base.OnClosing(e);
        }

        private void Toolbar_Settings_Click(object sender, RoutedEventArgs e) => OpenSettingsDialog();

        private void Toolbar_About_Click(object sender, RoutedEventArgs e) => OpenAboutDialog();

        private static void SystemParameters_StaticPropertyChanged(object sender, PropertyChangedEventArgs e) => EnsureStandardPopupAlignment();

        /// <summary>
        /// When the public value reports right-aligned drops, false is written straight into the
        /// private backing field; with no reflected field nothing changes.
        /// </summary>
        private static void EnsureStandardPopupAlignment()
        {
            if (SystemParameters.MenuDropAlignment && _menuDropAlignmentField is not null)
            {
                _menuDropAlignmentField.SetValue(null, false);
            }
        }

        public void OpenAboutDialog()
        {
            // The field is non-null only while ShowDialog below is blocking, because it is cleared
            // once the dialog returns.
            if (AboutDialog is null)
            {
                var aboutParameters = new AboutDialog.Parameters("ALRITRA UpdateManager", Product.VersionString)
                                      {
                                          OpenHomePageCallback = AppGlobals.OpenHomePage,

                                          ApplicationIcon = "pack://application:,,,/Resources/appicon.ico",

                                          HelpID = 101,

                                          GetSupportTextCallback = GetSupportText,

                                          LicenseValidity = AboutDialog.Parameters.LicenseValidityEnum.ExpirationHiddenIfValid,// No expiration date

                                          AppBaseName = "GalteVia",

                                          UpdateStatusProvider = GetAboutUpdateStatus,
                                          NewVersionAvailableProvider = () => _updater?.AvailableVersion,
                                          DoUpdateCheckCallback = (_) => UpdateBar.UpdateStatus.ViewModel?.CheckNowAsync(),
                                      };

                aboutParameters.PresentAsComponentOf(AppGlobals.Hosting);

                AboutDialog = new AboutDialog(aboutParameters);
                _ = AboutDialog.ShowDialog();
                AboutDialog = null;
            }
            else
            {// A second invocation while the modal dialog is open: bring it forward.
                AboutDialog.Activate();
            }
        }

        /// <summary>
        /// Builds a plain-text report in sections: app, Windows version, target and data, system
        /// folders, update state, files and log tails. AddSeparator divides the sections, and
        /// values that are absent show as "-".
        /// </summary>
        private string GetSupportText(AboutDialog.Parameters parameters)
        {
            var supportText = new SupportText("ALRITRA UpdateManager", Product.VersionString);

            supportText.AddText("Status", parameters.AppStatusText);
            supportText.AddText("License", parameters.AppLicenseText);
            supportText.AddText("Hosts", AppGlobals.Hosting.SupportText);
            supportText.AddSeparator();

            supportText.AddText(MelsaRa.Shared.Lib.UI.Properties.Resources.About_WindowsVersion);
            supportText.AddText(MelsaRa.Shared.Lib.UI.Properties.Resources.WindowsVersion_Edition, SystemInfo.ProductName);
            supportText.AddText(MelsaRa.Shared.Lib.UI.Properties.Resources.WindowsVersion_Version, SystemInfo.ReleaseId);
            supportText.AddText(MelsaRa.Shared.Lib.UI.Properties.Resources.WindowsVersion_OSBuild, SystemInfo.OSBuildText);
            supportText.AddText(MelsaRa.Shared.Lib.UI.Properties.Resources.WindowsVersion_Codename, SystemInfo.Codename);
            supportText.AddText(MelsaRa.Shared.Lib.UI.Properties.Resources.WindowsVersion_SystemType, SystemInfo.SystemTypeText);
            supportText.AddSeparator();

            SupportInfo support = View.SupportInfo;
            // Example: TargetText "D:\" with IsReadOnly true gives "D:\ (read-only)"; a null
            // TargetText gives "-" whatever IsReadOnly says.
            supportText.AddText("Target", support.TargetText is null ? "-" : (support.IsReadOnly ? support.TargetText + " (read-only)" : support.TargetText));
            supportText.AddText("Session mount", support.SessionMountPath ?? "-");
            supportText.AddText("Data directory", string.IsNullOrEmpty(support.DataDirectory) ? "-" : (support.DataDirectoryTrusted ? support.DataDirectory : support.DataDirectory + " (untrusted)"));
            // The history path is derived from the data directory, so it is "-" whenever the data
            // directory is empty.
            supportText.AddText("History", string.IsNullOrEmpty(support.DataDirectory) ? "-" : DataDirectories.History(support.DataDirectory));
            supportText.AddText("Windows Update source", support.WuSource);
            supportText.AddSeparator();

            supportText.AddText("LocalApplicationData (System)", Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
            supportText.AddText("CommonApplicationData (System)", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
            supportText.AddSeparator();

            supportText.AddText("Update feed", _updater?.FeedBaseUri.ToString() ?? "-");
            // One line with the state, the last outcome, the available version or "-", and whether
            // self-update is possible.
            supportText.AddText("Update state", _updater is null ? "-" : $"{_updater.State}, last outcome {_updater.LastOutcome}, available {_updater.AvailableVersion?.ToString() ?? "-"}, self-update {(_updater.CanSelfUpdate ? "possible" : "not possible")}");
            // The last check is written in the "u" sortable format, or as "never" when no time is
            // stored.
            supportText.AddText("Update check", (_settings.UpdateCheckEnabled ? "enabled" : "disabled") + ", last check " + (_settings.LastUpdateCheckUtc?.ToString("u") ?? "never"));
            supportText.AddText("Update staging", AppGlobals.GetUpdateStagingDirectory());
            supportText.AddSeparator();

            supportText.AddFile("UserSettings", AppGlobals.GetUserSettingsFilename());
            supportText.AddFile("Log", AppGlobals.GetLogFilename());
            supportText.AddSeparator();

            // When the View reports no DISM path, the fallback is dism.log under the Windows
            // folder's Logs\DISM; DoNotVerify builds the path even if the folder is absent. The
            // CBS log has no fallback, so a null path prints "-".
            AddLogTail(supportText, "DISM log", support.DismLog ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows, Environment.SpecialFolderOption.DoNotVerify), "Logs", "DISM", "dism.log"));
            AddLogTail(supportText, "CBS log", support.CbsLog);

            return supportText.Text;
        }

        /// <summary>
        /// Appends the label, the filename and up to the last SupportLogTailBytes of the file,
        /// framed by dashed lines. A blank name, a missing file or a read error produces a single
        /// line instead of content.
        /// </summary>
        private static void AddLogTail(SupportText supportText, string label, string filename)
        {
            if (string.IsNullOrWhiteSpace(filename))
            {
                supportText.AddText(label, "-");
                return;
            }

            if (!File.Exists(filename))
            {
                supportText.AddText("File not found: " + filename);
                return;
            }

            string tail;
            long length;
            try
            {
                // ReadWrite and Delete sharing let the file be read while another process still
                // writes, rotates or deletes it.
                using var stream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                length = stream.Length;
                // Example: a 100,000-byte log gives start 34,464, so the last 65,536 bytes are
                // read; a 20,000-byte log gives start 0 and is read whole.
                var start = Math.Max(0, length - SupportLogTailBytes);
                _ = stream.Seek(start, SeekOrigin.Begin);
                // Byte-order-mark detection is enabled only when reading from the start of the
                // file; from an offset, the bytes are decoded as UTF-8 from wherever the seek
                // landed.
                using var reader = new StreamReader(stream, Encoding.UTF8, start == 0);
                tail = reader.ReadToEnd();
                if (start > 0)
                {
                    // The read may have started mid-way through a multi-byte character,
                    // which renders the chunk's first (partial) line as replacement
                    // characters. Cut at the first line break.
                    var firstLineBreak = tail.IndexOf('\n');
                    // A chunk with no line break at all is kept whole, partial first character
                    // included.
                    tail = firstLineBreak >= 0 ? tail[(firstLineBreak + 1)..] : tail;
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Internals.Log?.Debug("Support text: {0} could not be read: {1}", filename, ex.Message);
                supportText.AddText(label, filename + " (not readable: " + ex.Message + ")");
                return;
            }

            tail = tail.TrimEnd();
            // Byte counts are shown only when the file was cut, for example "dism.log (last 65,536
            // of 100,000 bytes)".
            supportText.AddText(label, length > SupportLogTailBytes ? string.Format(CultureInfo.InvariantCulture, "{0} (last {1:N0} of {2:N0} bytes)", filename, SupportLogTailBytes, length) : filename);
            // The dashed rule is as wide as the longest line. An empty tail splits into one empty
            // string, which gives 0, so no rules are drawn.
            var maxLineLength = tail.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None).Max(line => line.Length);
            if (maxLineLength > 0)
            {
                supportText.AddText(new string('-', maxLineLength));
            }
            supportText.AddText(tail);
            if (maxLineLength > 0)
            {
                supportText.AddText(new string('-', maxLineLength));
            }
        }

        /// <summary>
        /// Needs the HwndSource, so it is called from OnSourceInitialized; if the source is still
        /// null, nothing is set up.
        /// </summary>
        private void InitDropFiles()
        {
            var target = PresentationSource.FromVisual(this) as HwndSource;
            if (target is null)
            {
                return;
            }

            IntPtr hWnd = target.Handle;

            // Replace the OLE drop target with WM_DROPFILES.
            _ = ShellInterop.RevokeDragDrop(hWnd);

            // Let the drop messages from lower-integrity processes pass UIPI,
            // for this window only.
            foreach (uint msg in new uint[] { WM_DROPFILES, WM_COPYDATA, WM_COPYGLOBALDATA })
            {
                // A failure is logged with the Win32 error code, and the loop goes on with the
                // next message.
                if (!MelsaRa.Shared.Lib.Native.NativeMethods.ChangeWindowMessageFilterEx(hWnd, msg, 1u /* MSGFLT_ALLOW */, IntPtr.Zero))
                {
                    Internals.Log?.Warning("ChangeWindowMessageFilterEx(0x{0:X4}) failed: {1}", msg, Marshal.GetLastWin32Error());
                }
            }

            // The shell sends WM_DROPFILES to this window only after DragAcceptFiles; the hook
            // added below receives them.
            _ = ShellInterop.DragAcceptFiles(hWnd, true);
            target.AddHook(DropFiles_WindowProc);
        }

        /// <summary>
        /// Acts only on WM_DROPFILES; every other message is passed on with handled left false.
        /// </summary>
        private nint DropFiles_WindowProc(nint hwnd, int msg, nint wparam, nint lparam, ref bool handled)
        {
            if (msg != WM_DROPFILES)
            {
                return IntPtr.Zero;
            }

            handled = true;
            var paths = new List<string>();
            try
            {
                // The index 0xFFFFFFFF asks for the number of dropped files rather than a name.
                var count = ShellInterop.DragQueryFileW(wparam, 0xFFFFFFFF, null, 0);
                for (uint i = 0; i < count; i++)
                {
                    // With a null buffer the call returns the name's length in characters without
                    // the terminator, hence the +1 capacity.
                    var length = ShellInterop.DragQueryFileW(wparam, i, null, 0);
                    var sb = new StringBuilder((int)length + 1);
                    // A zero return means the name could not be read, and that file is left out.
                    if (ShellInterop.DragQueryFileW(wparam, i, sb, (uint)sb.Capacity) > 0)
                    {
                        paths.Add(sb.ToString());
                    }
                }
            }
            finally
            {
                // Releases the drop handle even if reading a name throws.
                ShellInterop.DragFinish(wparam);
            }


            // An empty list, meaning no readable names, is not passed to the View.
            if (paths.Count > 0)
            {
                Internals.Log?.Info("{0} path(s) dropped onto the main window.", paths.Count);
                View.AcceptDroppedPaths(paths);
            }

            return IntPtr.Zero;
        }

        private void Toolbar_ExploreMoreProducts_Loaded(object sender, RoutedEventArgs e)
        {
            // In the recovery environment the button is collapsed, matching OnClosing, which shows
            // no cards there.
            if (RecoveryEnvironment.AmIRecoveryEnvironment)
            {
                ((UIElement)sender).Visibility = Visibility.Collapsed;
            }
        }

        private void Toolbar_ExploreMoreProducts_Click(object sender, RoutedEventArgs e) => ShowProductCardsDialog(ProductCardsPresentation.OpenedByUser);

        private void ShowProductCardsDialog(ProductCardsPresentation presentation)
        {
            // Set for user-opened presentations too, so a close after the user has browsed the
            // cards does not show them again.
            _productCardsShownThisSession = true;

            bool isConditionalNag = presentation == ProductCardsPresentation.ConditionalNag;

            // Entries with a non-positive GoID are dropped. The first remaining entry is passed to
            // Cards apart from the rest, and FirstOrDefault yields null if none remain.
            var allProducts = new[] { ProductCatalog.CheckAndRepair,
                                      ProductCatalog.DiskImage,
                                      ProductCatalog.ShutUp10,
                                      ProductCatalog.Defrag,
                                      ProductCatalog.AppBuster,
                                      ProductCatalog.SafeErase,
                                      ProductCatalog.Syspectr }
                                    .Where(entry => entry.GoID > 0)
                                    .ToArray();

            var cardsData = new ProductCardsControl.ProductCardsData("ooum")
            {
                Presentation = presentation,
                Title = isConditionalNag
                            ? MelsaRa.Shared.Lib.Products.Properties.Resources.ProductCards_Title
                            : MelsaRa.Shared.Lib.Products.Properties.Resources.ProductCards_Browse_Title,
                Text = isConditionalNag
                            ? MelsaRa.Shared.Lib.Products.Properties.Resources.ProductCards_Description
                            : MelsaRa.Shared.Lib.Products.Properties.Resources.ProductCards_Browse_Description,
                AppEntry = null,
                IsNewsletterSubscribed = _settings.NewsletterSubscribed,
                OnNewsletterSubscribed = OnNewsletterSubscribed,
                Cards = ProductCardCatalog.Cards(allProducts.FirstOrDefault(), allProducts.Skip(1).ToArray()),
            };

            var productCardsDialog = new ProductCardsDialog(cardsData);

            // Saved only when the dialog returns true, offered the do-not-show option and the
            // choice differs from the stored value; a cancelled dialog changes nothing.
            if ((productCardsDialog.ShowDialog() ?? false) &&
                productCardsDialog.DoNotShowAgainOffered && // Best practice: We did offer entering our permanent promotions free area
                _settings.DoNotShowProductCards != productCardsDialog.DoNotShowAgain)
            {
                _settings.DoNotShowProductCards = productCardsDialog.DoNotShowAgain;
                _settings.Save(true);
            }
        }

        /// <summary>
        /// Card dialog callback; it saves the subscription at once rather than when the dialog
        /// closes.
        /// </summary>
        private void OnNewsletterSubscribed()
        {
            _settings.NewsletterSubscribed = true;
            _settings.Save(true);
        }

        #region Settings
        public void OpenSettingsDialog()
        {
            // Snapshot so a cancel restores the running configuration.
            var snapLanguage = _settings.Language;
            var snapViewMode = _settings.AppViewMode;
            var snapUpdateCheck = _settings.UpdateCheckEnabled;
            var snapLog = _settings.LogEnabled;

            var model = new SettingsModel { HelpID = 102 };

            // Language is locked while the View is busy or has a session mount, and the hint names
            // the reason, with busy taking precedence.
            var generalOptions = new GeneralSettingsPageOptions
                                 {
                                     Hosting = AppGlobals.Hosting,
                                     LanguageEnabledWhen = () => !View.IsBusy && !View.HasSessionMount,
                                     LanguageHint = () => View.IsBusy ? MelsaRa.UpdateManager.WinApp.Properties.Resources.Settings_LanguageLocked_Busy
                                                                      : View.HasSessionMount ? MelsaRa.UpdateManager.WinApp.Properties.Resources.Settings_LanguageLocked_Mount
                                                                                             : null,
                                 };
            GeneralSettingsPage generalPage = model.AddGeneralPage((IGeneralSettings)_settings, AppGlobals.Localizations, generalOptions);

            var updateOptions = new UpdateSettingsPageOptions
                                {
                                    Header = MelsaRa.UpdateManager.WinApp.Properties.Resources.Settings_ProgramUpdates,
                                };
            updateOptions.CheckNow = RunUpdateCheck;
            // The text comes from the update bar's view model; with no view model attached the
            // delegate yields null.
            updateOptions.DescribeStatus = () => UpdateBar.UpdateStatus.ViewModel?.DescribeStatus(() => UpdateSettingsPage.DescribeLastCheck(updateOptions));
            _ = model.AddUpdatePage(_settings, updateOptions);

            _ = model.AddLogPage(_settings);

            if (SettingsDialog.Show(model, this))
            {
                // On OK the settings are saved, the theme is reapplied only if the view mode
                // changed, and logging is reinitialized.
                _settings.Save(true);

                if (generalPage.ViewModeChanged)
                {
                    ApplyTheme();
                }

                // Recompute LogCritical, maybe the checkbox option has changed
                App.InitializeLogging(null);
            }
            else
            {// Changes made in general page or update settings or log settings are cancelled.
                // The pages edit _settings directly, so these four values are put back from the
                // snapshot.
                _settings.Language = snapLanguage;
                _settings.AppViewMode = snapViewMode;
                _settings.UpdateCheckEnabled = snapUpdateCheck;
                _settings.LogEnabled = snapLog;

                if(File.Exists(AppGlobals.GetUserSettingsFilename()))// Meaning it had been saved before the cancelable settings
                {
                    _settings.Save(true);
                }
            }
        }
        /// <summary>
        /// async void because it serves as a page callback, so exceptions are caught here. It
        /// prefers the bar's view model and otherwise the updater; with neither, no check runs but
        /// the page is still refreshed.
        /// </summary>
        private async void RunUpdateCheck(ISettingsDialogHost host)
        {
            try
            {
                if (UpdateBar.UpdateStatus.ViewModel is AppUpdateViewModel viewModel)
                {
                    await viewModel.CheckNowAsync();
                }
                else if (_updater is AppUpdater updater)
                {
                    await updater.CheckNowAsync();
                }
            }
            catch (Exception)
            {// The update manager records its own outcome; the page's "last check" text shows the result.
            }

            // Runs after the check completes or fails, so the page can show the new outcome.
            host.Refresh();
        }
        #endregion Settings
        #region Running state
        private void InitShutdownHandling()
        {
            // A running servicing job cancels the session end here.
            Application.Current.SessionEnding += App_SessionEnding;
        }

        /// <summary>
        /// Also removes a block reason that is still registered, so it does not outlive the
        /// window's teardown.
        /// </summary>
        private void DeInitShutdownHandling()
        {
            Application.Current.SessionEnding -= App_SessionEnding;
            if (_shutdownBlockActive)
            {
                SetShutdownBlock(false);
            }
        }

        /// <summary>
        /// Setting Cancel asks the OS to stop the logoff or shutdown while servicing runs;
        /// otherwise the flag is set and the close goes ahead without prompts.
        /// </summary>
        private void App_SessionEnding(object sender, SessionEndingCancelEventArgs e)
        {
            if (View.IsServicing)
            {
                Internals.Log?.Info("Session end requested while servicing - cancel requested");
                e.Cancel = true;
                return;
            }

            Internals.Log?.Info("Session ending ({0}) - closing without questions.", e.ReasonSessionEnding);
            _sessionEnding = true; // no cards, no close prompts; the OS is going down
        }

        /// <summary>
        /// Called on each BusyChanged; comparing with the current flag keeps create and destroy
        /// calls paired.
        /// </summary>
        private void UpdateShutdownBlock()
        {
            var shouldBlock = View.IsServicing;
            if (shouldBlock != _shutdownBlockActive)
            {
                SetShutdownBlock(shouldBlock);
            }
        }

        private void SetShutdownBlock(bool block)
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            // Without a native handle the flag stays as it was, so the next BusyChanged tries
            // again.
            if (hwnd == IntPtr.Zero)
            {
                return;
            }

            if (block)
            {
                if (ShellInterop.ShutdownBlockReasonCreate(hwnd, MelsaRa.UpdateManager.WinApp.Properties.Resources.ShutdownBlockReason))
                {
                    // The flag is set only on success, so a failed create is retried on the next
                    // change.
                    _shutdownBlockActive = true;
                }
                else
                {
                    Internals.Log?.Warning("ShutdownBlockReasonCreate failed: {0}", Marshal.GetLastWin32Error());
                }
            }
            else
            {
                if (!ShellInterop.ShutdownBlockReasonDestroy(hwnd))
                {
                    Internals.Log?.Warning("ShutdownBlockReasonDestroy failed: {0}", Marshal.GetLastWin32Error());
                }
                // Cleared even if destroy fails, so no second destroy is attempted.
                _shutdownBlockActive = false;
            }
        }
        #endregion
        #region Theme
        private void InitTheme()
        {
            ApplyTheme();
            SystemEvents.UserPreferenceChanged += SystemEvents_UserPreferenceChanged;
        }

        private void DeInitTheme()
        {
            SystemEvents.UserPreferenceChanged -= SystemEvents_UserPreferenceChanged;
        }

        /// <summary>
        /// Other preference categories are ignored. For these two, the theme is reapplied through
        /// the window's dispatcher, because SystemEvents can raise the event on another thread.
        /// </summary>
        private void SystemEvents_UserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
        {
            if (e.Category != UserPreferenceCategory.General &&
                e.Category != UserPreferenceCategory.VisualStyle)
            {
                return;
            }

            Dispatcher.BeginInvoke(new Action(ApplyTheme));
        }

        public void ApplyTheme()
        {
            try
            {
                // The resource dictionaries under this pack folder are what ResDictSwitch swaps.
                _resDictSwitch ??= new ResDictSwitch(this, "pack://application:,,,/MelsaRa.Shared.Lib.UI;component/ResDict/_Full/");

                // The hosting context resolves the stored view mode to the scheme that is actually
                // applied.
                _resDictSwitch.ToggleResourceSheme(AppGlobals.Hosting.ResolveViewMode(_settings.AppViewMode));
            }
            catch (Exception)
            {
                // A failed switch asserts in debug builds and is otherwise ignored, which leaves
                // the previous scheme in place.
                Debug.Assert(false);
            }
        }
        #endregion Theme

        #region UpdateManager
        private void InitStatusBar()
        {
            // The header is the name and version, with the host names appended after " · " when
            // hosted.
            var header = "ALRITRA UpdateManager " + Product.VersionString;

            if (AppGlobals.Hosting.IsHosted)
            {
                header += " · " + AppGlobals.Hosting.HostDisplayNames;
            }

            UpdateBar.Text = header;
        }

        /// <summary>
        /// Until this is called, the bar has no updater, and About and the support text show their
        /// defaults.
        /// </summary>
        public void AttachUpdater(AppUpdater updater)
        {
            _updater = updater ?? throw new ArgumentNullException(nameof(updater));

            UpdateBar.ProductName = () => "ALRITRA UpdateManager";
            // Installing an update is allowed only when the View is idle and has no session mount.
            UpdateBar.CanInstallNow = () => !View.IsBusy && !View.HasSessionMount;
            UpdateBar.ExitRequested += UpdateStatus_ExitRequested;
            UpdateBar.Updater = updater;
        }

        /// <summary>
        /// Setting both flags before Close makes the close skip View.PrepareClose and the product
        /// cards.
        /// </summary>
        private void UpdateStatus_ExitRequested(object sender, EventArgs e)
        {
            _closingForUpdate = true;
            _closeApproved = true;
            Close();
        }

        /// <summary>
        /// A null updater counts as NotVerified. UpToDate, UpdateFailed and FeedInvalid map by
        /// name, Superseded shows as Disabled, and everything else, NotVerified included, shows as
        /// NotCheckedYet.
        /// </summary>
        private AboutDialog.Parameters.UpdateStatusEnum GetAboutUpdateStatus()
        {
            var outcome = _updater?.LastOutcome ?? AppUpdateOutcome.NotVerified;

            return outcome switch
            {
                AppUpdateOutcome.UpToDate     => AboutDialog.Parameters.UpdateStatusEnum.UpToDate,
                AppUpdateOutcome.UpdateFailed => AboutDialog.Parameters.UpdateStatusEnum.UpdateFailed,
                AppUpdateOutcome.FeedInvalid  => AboutDialog.Parameters.UpdateStatusEnum.FeedInvalid,
                AppUpdateOutcome.Superseded   => AboutDialog.Parameters.UpdateStatusEnum.Disabled,
                _                             => AboutDialog.Parameters.UpdateStatusEnum.NotCheckedYet,
            };
        }
        #endregion UpdateManager
        #region Help
        /// <summary>
        /// -1 means the message is not registered yet; HelpInitialize registers it once per
        /// process.
        /// </summary>
        private static int WindowsMessageShowHelp = -1;

        internal class NativeMethods
        {
            [DllImport("user32", EntryPoint = "RegisterWindowMessage", CharSet = CharSet.Unicode)]
            public static extern int RegisterWindowMessage(string message);
        }

        private void HelpInitialize()
        {
            if (WindowsMessageShowHelp == -1)
            {
                // RegisterWindowMessage returns the same number for the same string in every
                // process, so other windows can send this message to request help.
                WindowsMessageShowHelp = NativeMethods.RegisterWindowMessage("WM_SHOWHELP");
            }

            HelpProviderBase.ShowOnlineHelpCallback = ShowOnlineHelp;

            if (PresentationSource.FromVisual(this) is HwndSource hwndSource)
            {
                hwndSource.AddHook(ShowHelp_WindowProc);
            }
        }

        /// <summary>
        /// A negative ID falls back to 100. Without a Go-ID base, the home page opens instead of
        /// the help link.
        /// </summary>
        public static void ShowOnlineHelp(int helpID = -1)
        {
            if (helpID < 0)
            {
                helpID = 100;
            }

            if (!AppGlobals.HasGoIdBase)
            {
                Internals.Log?.Info("Online help {0} requested, but no Go-ID base is assigned yet - opening the home page.", helpID);
                AppGlobals.OpenHomePage();
                return;
            }

            GoID.OpenHelpID(helpID);
        }

        private static nint ShowHelp_WindowProc(nint hwnd, int msg, nint wparam, nint lparam, ref bool handled)
        {
            // Reacts to the registered help message or to an F1 key-down and passes this window's
            // handle to ShowOnlineHelpWnd.
            if (msg == WindowsMessageShowHelp || (msg == 0x0100 /* WM_KEYDOWN */ && wparam.ToInt32() == 0x70 /* VK_F1 */))
            {
                HelpProviderBase.ShowOnlineHelpWnd(hwnd);
                handled = true;
            }

            return IntPtr.Zero;
        }
        #endregion Help

        #endregion
        #region Event Handlers
        /// <summary>
        /// Runs once the native window exists, which the hooks, the drop registration and the
        /// single-instance setup below depend on.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            _ = this.InitMaximizeWindow();
            _ = this.InitSnapLayout();
            HelpInitialize();
            _ = this.InitSingleInstance();
            InitDropFiles();
        }
        #endregion
    }
}
