/*
 * Main application window. The constructor sets up licensing, popup alignment, the help hook and
 * the theme, and Window_Loaded queues the heavier content setup at background priority, hiding the
 * init panel once it ends. Scans start in StartScan, which hands ScanUpdate to the folder as its
 * progress callback; ScanUpdate then refreshes the UI through the UpdateContent flags and, if
 * requested, runs a duplicate search when the scan finishes. Other methods load and unload
 * analysis files and disk images, save settings on close, and react to device-change and help
 * messages through window procedure hooks. Most state comes from DiskStatContent: its
 * SelectedFolder drives the status bar, cancel buttons and scan defaults.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

using MelsaRa.DiskStat.WinApp.Licensing;
using MelsaRa.DiskStat.WinApp.Logic.Navigation;
using MelsaRa.DiskStat.WinApp.UI.Controls;
using MelsaRa.DiskCommander.LibEngine;
using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.DiskCommander.LibUI.UI;
using MelsaRa.Shared.FileSystem;
using MelsaRa.License.SharedLib;
using RegWizardResources = MelsaRa.License.RegWizardLib.Properties.Resources;
using MelsaRa.Shared.Lib.Base.Config;
using MelsaRa.Shared.Lib.Base.Help;
using MelsaRa.Shared.Lib.Base.SystemInfo;
using MelsaRa.Shared.Lib.Base.Online;
using MelsaRa.Shared.Lib.Base.Support;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support;
using MelsaRa.Shared.Lib.Controls.MetroWindow.Extensions;
using MelsaRa.Shared.FileSystem.DiskImage;
using MelsaRa.Shared.FileSystem.Security;
using MelsaRa.DiskStat.WinApp.Dialogs;
using System.Security;

namespace MelsaRa.DiskStat.WinApp.Main
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set in the constructor once licensing exists. It stays null until a window is built, and
        /// a second window would overwrite it.
        /// </summary>
        public static MainWindow Instance = null;
        /// <summary>
        /// Created in the constructor with the trial bar from XAML, but its Init call waits until
        /// Window_Loaded. The About dialog and Window_Closing also use it.
        /// </summary>
        private AppLicensing _appLicensing;
        /// <summary>
        /// Non-null only while the modal About dialog is open, so OpenAboutDialog can tell a
        /// repeated request from a new one.
        /// </summary>
        private AboutDialog AboutDialog;

        /// <summary>
        /// Optional hook run after every status bar refresh. It may stay null.
        /// </summary>
        public Action AnalysisStatusCallback;

        /// <summary>
        /// Built on the first ToggleResourceSheme call and reused afterwards.
        /// </summary>
        private ResDictSwitch ResDictSwitch;

        /// <summary>
        /// Id of the registered help message. The value -1 means not registered yet, and being
        /// static it is registered once per process.
        /// </summary>
        private static int WindowsMessageShowHelp = -1;

        /// <summary>
        /// Win32 message a window receives when devices or volumes are added or removed. It
        /// triggers UpdateDrives.
        /// </summary>
        private const int WM_DEVICECHANGE = 0x0219;

        public NavigationControl DiskStatNavigation => DiskStatContent.DiskStatNavigation;

        /// <summary>
        /// The order matters: InitializeComponent must run first because AppLicensing needs
        /// TrialBarControl from the XAML. The reflection field must be looked up before
        /// EnsureStandardPopupAlignment reads it. Each StartupBenchmark milestone marks the end of
        /// the step before it, so the report can time each phase.
        /// </summary>
        public MainWindow()
        {
            StartupBenchmark.RecordMilestone(StartupBenchmark.Milestone.MainWindowBegin);

            InitializeComponent();

            StartupBenchmark.RecordMilestone(StartupBenchmark.Milestone.MainWindowInitializeComponent);

            _appLicensing = new AppLicensing(this, TrialBarControl);

            StartupBenchmark.RecordMilestone(StartupBenchmark.Milestone.MainWindowAppLicensing);

            Instance = this;

            Title = _appLicensing.ApplicationTitle;

            // Looks up a non-public static field of SystemParameters. If it is not found, GetField
            // returns null and the alignment fix simply does nothing.
            _menuDropAlignmentField = typeof(SystemParameters).GetField("_menuDropAlignment", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            EnsureStandardPopupAlignment();
            // Re-applies the alignment fix and the theme whenever any static system parameter
            // changes.
            SystemParameters.StaticPropertyChanged += SystemParameters_StaticPropertyChanged;

            // Here only the message id and the help callback take effect. The hook needs an
            // HwndSource, which does not exist yet in the constructor, so OnSourceInitialized
            // calls this again.
            HelpInitialize();

            // Applies the user's AppViewMode theme before the window is first shown.
            ToggleResourceSheme();

            StartupBenchmark.RecordMilestone(StartupBenchmark.Milestone.MainWindowEnd);
        }

        /// <summary>
        /// Refreshes only the category/file-type visibility after settings change. Other content is
        /// not touched.
        /// </summary>
        public void SettingsUpdatedCallback()
        {
            DiskStatContent.UpdateCategoryWithFileTypeVisibility();
        }

        /// <summary>
        /// Collapsed rather than Hidden, so a hidden toolbar gives its layout space back to the
        /// rest of the grid.
        /// </summary>
        public void ShowToolbar(bool show)
        {
            DiskStatNavigation.ToolbarGrid.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Not filtered by property name: every static SystemParameters change re-runs both the
        /// alignment fix and the theme switch.
        /// </summary>
        private void SystemParameters_StaticPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            EnsureStandardPopupAlignment();
            ToggleResourceSheme();
        }

        private static System.Reflection.FieldInfo _menuDropAlignmentField = null;
        /// <summary>
        /// When the system reports MenuDropAlignment as true, this writes false into its backing
        /// field, so menus and popups keep the standard alignment. If the field lookup failed,
        /// nothing is changed.
        /// </summary>
        private static void EnsureStandardPopupAlignment()
        {
            if (SystemParameters.MenuDropAlignment && _menuDropAlignmentField != null)
            {
                _menuDropAlignmentField.SetValue(null, false);
            }
        }

        /// <summary>
        /// The lock serializes calls from the device-change hook and from UpdateVirtualDrives. With
        /// no selected folder nothing is refreshed. Otherwise the selection moves to the parent
        /// captured before the refresh, but only when RefreshDrives returns true and that parent
        /// existed.
        /// </summary>
        public void UpdateDrives()
        {
            lock (UpdateDrivesLock)
            {
                if (SelectedFolder != null)
                {
                    // Captured before RefreshDrives, because the refresh may change the tree that
                    // SelectedFolder belongs to.
                    FileObject folderBefore = SelectedFolder.Parent;
                    if (FileObject.RefreshDrives(SelectedFolder) &&
                        folderBefore != null)
                    {
                        DiskStatContent.SelectFolder(folderBefore);
                    }
                }
            }
        }
        /// <summary>
        /// Per-window lock object used only by UpdateDrives.
        /// </summary>
        private readonly object UpdateDrivesLock = new object();

        /// <summary>
        /// Showing restores the window before Show and Activate, so a minimized window comes back
        /// in its normal state. Hiding minimizes first, then hides.
        /// </summary>
        private void ShowWindow(bool show)
        {
            if (show)
            {
                SystemCommands.RestoreWindow(this);
                Show();
                Activate();
            }
            else
            {
                WindowState = WindowState.Minimized;
                Hide();
            }
        }

        /// <summary>
        /// The setup is queued at Background priority, so the window first renders with
        /// InitEngineControl visible and runs the setup once higher-priority dispatcher work is
        /// done. Licensing is initialized before navigation, and the item source is filled before
        /// the tree view. If any step throws, the remaining steps are skipped, but the finally
        /// block still swaps the panels and logs the startup report.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            StartupBenchmark.RecordMilestone(StartupBenchmark.Milestone.MainWindowWindowLoadedBegin);

            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    _appLicensing.Init();

                    StartupBenchmark.RecordMilestone(StartupBenchmark.Milestone.MainWindowWindowLoadedAppLicensing);

                    DiskStatNavigation.Init();

                    StartupBenchmark.RecordMilestone("NavigationInitialized");

                    DiskStatContent.UpdateItemSource();
                    DiskStatContent.UpdateTreeView();

                    StartupBenchmark.RecordMilestone("ContentInitialized");

                    MainContentGrid.Visibility = Visibility.Visible;
                    InitEngineControl.Visibility = Visibility.Collapsed;

                    StartupBenchmark.RecordMilestone(StartupBenchmark.Milestone.MainWindowWindowLoadedEnd);
                }
                catch (Exception)
                {
                }
                finally
                {
                    MainContentGrid.Visibility = Visibility.Visible;
                    InitEngineControl.Visibility = Visibility.Collapsed;
                    StartupBenchmark.LogReport();
                }
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// Navigates the content view to the given volume by its Name.
        /// </summary>
        private void DriveSelectedCallback(AbstractVolume drive)
        {
            DiskStatContent.NavigateInSelectedVolume(drive.Name);
        }

        /// <summary>
        /// The mouse thumb buttons map to history: XButton1 goes back and XButton2 goes forward,
        /// the usual browser convention.
        /// </summary>
        private void Window_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ChangedButton == System.Windows.Input.MouseButton.XButton1)
            {
                DiskStatContent.FolderNavigation.Navigate(FolderNavigation.NavigationType.Back);
            }
            else if (e.ChangedButton == System.Windows.Input.MouseButton.XButton2)
            {
                DiskStatContent.FolderNavigation.Navigate(FolderNavigation.NavigationType.Forward);
            }
        }

        /// <summary>
        /// Settings are saved before the question is asked, so they are written even if the user
        /// then cancels. Unless DoNotShowCloseHint is set, any answer other than Yes cancels
        /// closing. The live-update check runs only when the window really closes.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            DiskStatContent.SaveSettings();
            SaveSettings();

            if (!SharedConfig.UserSettings.DoNotShowCloseHint
                && MessageBoxEx.Show(
                    Properties.Resources.MainWindow_CloseApp_Message_Short,
                    Properties.Resources.ApplicationName,
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                e.Cancel = true;
            }
            else
            {
                _appLicensing.CheckForLiveUpdateAfterExit();
            }
        }

        /// <summary>
        /// In fortress mode the window placement is not stored. Otherwise it is assigned only when
        /// it changed, and a null placement leaves the old value. Both settings files are saved in
        /// every case, without log settings.
        /// </summary>
        private void SaveSettings()
        {
            if (!SharedConfig.IsFortressMode)
            {
                string windowPosition = MainWindowEx.GetPlacement(this);
                if (windowPosition != null)
                {
                    if (SharedConfig.UserSettings.WindowPosition != windowPosition)
                    {
                        SharedConfig.UserSettings.WindowPosition = windowPosition;
                    }
                }
            }

            SharedConfig.UserSettings.Save(saveLogSettings: false);
            SharedConfig.GlobalSettings.Save(saveLogSettings: false);
        }

        /// <summary>
        /// ShowDialog blocks until the dialog closes, and afterwards the field goes back to null.
        /// The Activate branch therefore runs only if this method is called again while the dialog
        /// is still open. The registration wizard opens only after the About dialog has closed and
        /// only if the user asked for it there.
        /// </summary>
        public void OpenAboutDialog()
        {
            if (AboutDialog == null)
            {
                // AppUpdateAvailable needs both flags, and a missing UpdateCheck counts as false
                // for each. For example, IsUpdateAvailable true with IsProductCurrent null gives
                // true && !false, which is true.
                AboutDialog.Parameters AboutDialogParameters = new AboutDialog.Parameters(
                    SharedGlobals.ApplicationNameFull,
                    Product.VersionString)
                {
                    OpenHomePageCallback = SharedGlobals.OpenHomePage,
                    ApplicationIcon = SharedGlobals.ApplicationIcon,
                    RevokeLicenseCallback = _appLicensing.RevokeLicense,
                    AppUpdateAvailable =
                        (SharedConfig.GlobalSettings.UpdateCheck?.IsUpdateAvailable ?? false)
                        && !(SharedConfig.GlobalSettings.UpdateCheck?.IsProductCurrent ?? false),
                    NewVersionAvailable = SharedConfig.GlobalSettings.UpdateCheck?.NewVersionAvailable,
                    LicenseValidity = MapLicenseValidity(_appLicensing.GetLicenseValidity),
                    LicenseEndTimeLocal = _appLicensing.GetLicenseEndTimeUtc,
                    LicenseSerialNoWithDashes = _appLicensing.GetSerialNoWithDashes,
                    DoUpdateCheckCallback = (bool force) => { _appLicensing.DoUpdateCheck(force); },
                    GetSupportTextCallback = GetSupportText,
                    AppStatus = GetAppStatus(),
                    InstallPath = SharedConfig.InstallPath,
                    ShowEULALink = true,
                    AboutThirdPartyText = Properties.Resources.About_Copyright_3rdParty_OxyPlot
                };

                AboutDialog = new AboutDialog(AboutDialogParameters);
                AboutDialog.ShowDialog();
                if (AboutDialog.ShowRegWizard)
                {
                    _appLicensing.ShowRegWizardForced();
                }

                // Clearing the field lets the next call build fresh parameters from the current
                // license and update state.
                AboutDialog = null;
            }
            else
            {
                // We already have such an instance - bring it to top
                AboutDialog.Activate();
            }
        }

        /// <summary>
        /// Translates the licensing result enum to the dialog's enum one value at a time. Any value
        /// not listed falls back to Okay.
        /// </summary>
        private AboutDialog.Parameters.LicenseValidityEnum MapLicenseValidity(OOLicenseResult.LicenseValidityEnum validity)
        {
            switch (validity)
            {
                case OOLicenseResult.LicenseValidityEnum.Okay:
                    return AboutDialog.Parameters.LicenseValidityEnum.Okay;

                case OOLicenseResult.LicenseValidityEnum.Expired:
                    return AboutDialog.Parameters.LicenseValidityEnum.Expired;

                case OOLicenseResult.LicenseValidityEnum.Revoked:
                    return AboutDialog.Parameters.LicenseValidityEnum.Revoked;

                case OOLicenseResult.LicenseValidityEnum.UpdateNotAllowed:
                    return AboutDialog.Parameters.LicenseValidityEnum.UpdateNotAllowed;

                default:
                    return AboutDialog.Parameters.LicenseValidityEnum.Okay;
            }
        }

        /// <summary>
        /// Builds the support text in a fixed order: status, update and license lines from the
        /// dialog parameters, then the Windows version block, the startup path, the system data
        /// folders, the app data folders, and finally both settings files added through AddFile. A
        /// separator goes between groups but not after the last one.
        /// </summary>
        private string GetSupportText(AboutDialog.Parameters parameters)
        {
            SupportText supportText = new SupportText(SharedGlobals.ApplicationNameFull, Product.VersionString);

            supportText.AddText("Status", parameters.AppStatusText);
            supportText.AddText("Update", parameters.AppUpdateText);
            supportText.AddText("License", parameters.AppLicenseText);
            supportText.AddSeparator();

            supportText.AddText(RegWizardResources.About_WindowsVersion);
            supportText.AddText(RegWizardResources.WindowsVersion_Edition, SystemInfo.ProductName);
            supportText.AddText(RegWizardResources.WindowsVersion_Version, SystemInfo.ReleaseId);
            supportText.AddText(RegWizardResources.WindowsVersion_OSBuild, SystemInfo.OSBuildText);
            supportText.AddText(RegWizardResources.WindowsVersion_Codename, SystemInfo.Codename);
            supportText.AddText(RegWizardResources.WindowsVersion_SystemType, SystemInfo.SystemTypeText);
            supportText.AddSeparator();

            supportText.AddText("StartupPath", SharedConfig.StartupPath);
            supportText.AddSeparator();

            supportText.AddText("LocalApplicationData (System)", Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
            supportText.AddText("CommonApplicationData (System)", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
            supportText.AddSeparator();

            supportText.AddText("LocalApplicationData (App)", SharedConfig.LocalApplicationData);
            supportText.AddText("CommonApplicationData (App)", SharedConfig.CommonApplicationData);
            supportText.AddSeparator();

            supportText.AddFile("UserSettings", SharedConfig.UserSettings.GetConfigFilename());
            supportText.AddSeparator();

            supportText.AddFile("GlobalSettings", SharedConfig.GlobalSettings.GetConfigFilename());

            return supportText.Text;
        }

        private AboutDialog.Parameters.AppStatusEnum GetAppStatus()
        {
            // First match wins, so the order of these checks sets the precedence. IsValnoLio beats
            // fortress mode, which beats installed, which beats portable.
            if (SharedConfig.IsValnoLio)
            {
                return AboutDialog.Parameters.AppStatusEnum.Press;
            }

            if (SharedConfig.IsFortressMode)
            {
                return AboutDialog.Parameters.AppStatusEnum.Review;
            }

            if (SharedConfig.IsInstalled)
            {
                return AboutDialog.Parameters.AppStatusEnum.Installed;
            }

            if (SharedConfig.IsPortable)
            {
                return AboutDialog.Parameters.AppStatusEnum.Portable;
            }

            // Reached only when none of the four flags is set.
            return AboutDialog.Parameters.AppStatusEnum.Unknown;
        }

        /// <summary>
        /// The user flag is set before the refresh, so the UpdateDrives call inside
        /// UpdateVirtualDrives already sees it.
        /// </summary>
        public void LoadVirtualDrives()
        {
            SharedConfig.UserSettings.LoadVirtualDrivesByUser = true;
            UpdateVirtualDrives();
        }

        /// <summary>
        /// Same pattern as LoadVirtualDrives, but for the disk image flag.
        /// </summary>
        public void LoadDiskImageFiles()
        {
            SharedConfig.UserSettings.LoadDiskImageFilesByUser = true;
            UpdateVirtualDrives();
        }

        /// <summary>
        /// Drives are refreshed first, because the tree, the navigation and the navigation buttons
        /// are rebuilt from the drive list.
        /// </summary>
        private void UpdateVirtualDrives()
        {
            UpdateDrives();
            DiskStatContent.UpdateTreeView();
            DiskStatNavigation.Update();
            DiskStatContent.NavigationBar.UpdateNavigationButtons();
        }

        /// <summary>
        /// The file filter is formatted with the analysis extension. A cancelled dialog returns an
        /// empty or null path, and then nothing is registered. Otherwise the file is registered and
        /// loaded through LoadVirtualDrives.
        /// </summary>
        public void LoadAnalysisFile()
        {
            string projectDataFile = FileDialogs.BrowseForFileToOpen(
                    null,
                    Properties.Resources.MainWindow_LoadOneVirtualDrive_Title,
                    string.Format(
                        Properties.Resources.MainWindow_LoadOneVirtualDrive_Filter,
                        "oods"
                    ),
                    "oods"
                );
            if (!string.IsNullOrEmpty(projectDataFile) && projectDataFile != null)
            {
                SharedConfig.AddNewAnalysisFile(projectDataFile);
                LoadVirtualDrives();
            }
        }

        /// <summary>
        /// Does nothing while disk image support is off. A corrupted image shows an error and
        /// stops. For an encrypted image without a stored password, the user is asked for one, and
        /// cancelling the dialog stops the load. Every other integrity status goes straight to
        /// registering and loading.
        /// </summary>
        public void LoadDiskImageFile()
        {
            if (!SharedConfig.EnableDiskImageSupport)
            {
                return;
            }

            string diskImageFile = FileDialogs.BrowseForFileToOpen(
                    null,
                    Properties.Resources.MainWindow_LoadDiskImageFile_Title,
                    string.Format(
                        Properties.Resources.MainWindow_LoadDiskImageFile_Filter,
                        "omg", "obk"
                    ),
                    "omg"
                );
            if (!string.IsNullOrEmpty(diskImageFile))
            {
                var integrityCheck = DiskImageSupport.CheckDiskImageIntegrity(diskImageFile);
                
                if (integrityCheck == DiskImageSupport.IntegrityStatusEnum.Corrupted)
                {
                    MessageBoxEx.Show(
                        string.Format(Properties.Resources.MainWindow_LoadDiskImageFile_Corrupted_Msg_Text, diskImageFile),
                        Properties.Resources.MainWindow_LoadDiskImageFile_Corrupted_Msg_Title,
                        MessageBoxButton.OK, MessageBoxImage.Error
                    );
                    return;
                }
                else if (integrityCheck == DiskImageSupport.IntegrityStatusEnum.Encrypted)
                {
                    if (!DiskImagePasswordManager.Instance.HasPassword(diskImageFile))
                    {
                        var passwordDialog = new PasswordInputDialog(diskImageFile)
                        {
                            Owner = this
                        };
                        // If the dialog is accepted with an empty password, nothing is stored but
                        // the load still goes ahead.
                        if (passwordDialog.ShowDialog() == true)
                        {
                            SecureString securePassword = passwordDialog.Password;
                            if (securePassword != null && securePassword.Length > 0)
                            {
                                DiskImagePasswordManager.Instance.StorePassword(diskImageFile, securePassword);
                                // The SecureString is disposed here, right after StorePassword has
                                // been called with it.
                                securePassword.Dispose();
                            }
                        }
                        else
                        {
                            return;
                        }
                    }
                }

                SharedConfig.AddNewDiskImageFile(diskImageFile);
                LoadDiskImageFiles();
            }
        }

        /// <summary>
        /// Without an argument the selected folder is used. Saving happens only for an analyzed
        /// folder: a null folder makes the ?. check compare null with true, which is false. The
        /// dialog suggests the folder's default analysis file name and reuses the load dialog's
        /// filter text.
        /// </summary>
        public void SaveAnalyzedDrive(FileObject folder = null)
        {
            if (folder == null)
            {
                folder = SelectedFolder;
            }
            if (folder?.IsFolderAnalyzed == true)
            {
                string projectDataFile = FileDialogs.BrowseForFileToSave(
                        folder.DefaultFileNameForAnalysis,
                        null,
                        Properties.Resources.MainWindow_SaveOneVirtualDrive_Title,
                        string.Format(
                            Properties.Resources.MainWindow_LoadOneVirtualDrive_Filter,
                            "oods"
                        ),
                        "oods");
                // An empty or null result means the dialog was cancelled, so nothing is written.
                if (!string.IsNullOrEmpty(projectDataFile) && projectDataFile != null)
                {
                    folder.SaveAnalysisDataToDatabase(projectDataFile);
                }
            }
        }

        /// <summary>
        /// Only virtual root volumes can be removed. Disk images and backups (only while disk image
        /// support is on) are unloaded and lose their stored password. Other virtual volumes are
        /// unloaded as snapshots. Anything else returns before touching the volume. After removal,
        /// the sub-root matching the volume's kind is expanded and the navigation is refreshed.
        /// </summary>
        public void RemoveFile(FileObject folder)
        {
            if (folder == null || !folder.IsVirtualAndRootVolume)
            {
                return;
            }

            var rootFolder = folder.GetVolume;
            if (rootFolder == null) return;

            // May be null if the volume has no abstract root. The password is then not removed,
            // since that needs a non-empty path.
            var dataPath = rootFolder.AbstractRootVolume?.DatabasePath;

            if (SharedConfig.EnableDiskImageSupport 
                && (rootFolder.IsDiskImage || rootFolder.IsDiskBackup))
            {
                SharedConfig.UnloadDiskImageFile(dataPath);
                
                // Remove any stored password for this disk image
                if (!string.IsNullOrEmpty(dataPath))
                {
                    DiskImagePasswordManager.Instance.RemovePassword(dataPath);
                }
            }
            else if (rootFolder.IsVirtual)
            {
                SharedConfig.UnloadSnapshotFile(dataPath);
            }
            else
            {
                return;
            }

            folder.RemoveVolume();

            // The kind flags are read from rootFolder after RemoveVolume to choose which sub-root
            // to expand.
            if (rootFolder.IsDiskImage || rootFolder.IsDiskBackup)
            {
                DiskStatContent.DiskStatTree.ExpandSubRoot(FileObject.LoadedImages);
            }
            else if (rootFolder.IsVirtual)
            {
                DiskStatContent.DiskStatTree.ExpandSubRoot(FileObject.LoadedSnapshots);
            }

            DiskStatNavigation.Update();
            DiskStatContent.NavigationBar.UpdateNavigationButtons();
        }

        /// <summary>
        /// True if at least one drive is analyzed. An empty drive list gives false.
        /// </summary>
        public bool HasAnalyzedDrives => FileObject.AllDrives.Any(p => p.IsFolderAnalyzed);

        public void FindDuplicates()
        {
            DiskStatContent.FindDuplicates();
        }

        /// <summary>
        /// The -1 sentinel means the message is registered only once. RegisterWindowMessage gives
        /// the same id for the same string across the system. The hook is attached only if the
        /// window already has an HwndSource; in the constructor it has none, so the attach is
        /// skipped there.
        /// </summary>
        private void HelpInitialize()
        {
            if (WindowsMessageShowHelp == -1)
            {
                WindowsMessageShowHelp = NativeMethods.RegisterWindowMessage("WM_SHOWHELP");
            }

            BaseHelp.ShowOnlineHelpCallback = ShowOnlineHelpWithContext;
            (PresentationSource.FromVisual(this) as HwndSource)
                ?.AddHook(new HwndSourceHook(ShowHelp_WindowProc));
        }

        /// <summary>
        /// A positive id opens that help page directly. Zero or a negative id means "use the
        /// current tab".
        /// </summary>
        private void ShowOnlineHelpWithContext(int helpID)
        {
            if (helpID > 0)
            {
                // Use the specific help ID provided
                GoID.OpenHelpID(helpID);
            }
            else
            {
                // Determine help ID based on current selected tab
                int contextHelpId = GetContextSensitiveHelpId();
                GoID.OpenHelpID(contextHelpId);
            }
        }

        /// <summary>
        /// Maps the selected tab to a help id. It falls back to the default page when
        /// DiskStatContent is null or the mapping throws.
        /// </summary>
        private int GetContextSensitiveHelpId()
        {
            try
            {
                if (DiskStatContent != null)
                {
                    var selectedTab = DiskStatContent.SelectedTab;
                    var helpId = MelsaRa.DiskStat.WinApp.Help.HelpContextMapper.GetHelpId(selectedTab);
                    
                    return helpId;
                }
            }
            catch (Exception)
            {
                // This allows the app to continue working even if help context determination fails
            }

            // Default help page
            return 200;
        }

        /// <summary>
        /// Handles both the registered help message and an F1 key-down. Either one opens the help
        /// window for this hwnd and is marked handled, so no further hooks process it.
        /// </summary>
        private IntPtr ShowHelp_WindowProc(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam, ref bool handled)
        {
            if (msg == WindowsMessageShowHelp
                || (msg == NativeMethods.WM_KEYDOWN && wparam.ToInt32() == NativeMethods.VK_F1))
            {
                BaseHelp.ShowOnlineHelpWnd(hwnd);
                handled = true;
            }
            return IntPtr.Zero;
        }

        public FileObject SelectedTreeFileObject => DiskStatContent?.DiskStatTree?.SelectedItem;
        /// <summary>
        /// Set by every StartScan call and read by ScanUpdate when a scan finishes. The value from
        /// the most recent StartScan applies to any scan that finishes afterwards.
        /// </summary>
        public bool SearchForDuplicatesAfterwards { get; set; }

        /// <summary>
        /// The target folder is chosen in this order: the argument, then the tree selection, and if
        /// both are null the method returns. With useVolumeOrSubRoot, a folder that is not itself a
        /// volume or sub-root is widened to its enclosing one. ScanUpdate is passed as the progress
        /// callback, and the UI is refreshed right away so the scan state shows at once.
        /// </summary>
        public void StartScan(FileObject selectedFolder = null, bool forceAnalysis = false, bool searchForDuplicatesAfterwards = false, bool useVolumeOrSubRoot = false)
        {
                if (selectedFolder == null)
            {
                if (SelectedTreeFileObject == null)
                {
                    return;
                }
                else
                {
                    selectedFolder = SelectedTreeFileObject;
                }
            }

            if (useVolumeOrSubRoot && !selectedFolder.IsVolumeOrSubRoot)
            {
                selectedFolder = selectedFolder.GetVolumeOrSubRoot;
            }

            SearchForDuplicatesAfterwards = searchForDuplicatesAfterwards;
            // The null-conditional call turns a null result from the widening step into a no-op,
            // while the UI refresh below still runs.
            selectedFolder?.StartScan(ScanUpdate, forceAnalysis);
            
            UpdateContent();
            
            UpdateAllScanProgressControls();
        }

        private readonly object _scanUpdateLock = new object();
        /// <summary>
        /// The lock serializes progress callbacks. Start, Cancelled and Finished trigger a full
        /// refresh. InProgress refreshes only the status bar, because it can fire often. On
        /// Finished the duplicate search runs before the throttler is cleaned up. Every state ends
        /// by updating the progress controls.
        /// </summary>
        private void ScanUpdate(FileObject.ScanProgressState.StateType stateType)
        {
            lock (_scanUpdateLock)
            {
                if (stateType == FileObject.ScanProgressState.StateType.Start)
                {
                    UpdateContent();
                }
                else if (stateType == FileObject.ScanProgressState.StateType.InProgress)
                {
                    UpdateContent(UpdateContentFlags.StatusBar);
                }
                else if (stateType == FileObject.ScanProgressState.StateType.Cancelled)
                {
                    UpdateContent();
                    FileObject.CleanupProgressUpdateThrottler();
                }
                else if (stateType == FileObject.ScanProgressState.StateType.Finished)
                {
                    UpdateContent();
                    if (SearchForDuplicatesAfterwards)
                    {
                        FindDuplicates();
                    }
                    FileObject.CleanupProgressUpdateThrottler();
                }

                UpdateAllScanProgressControls();
            }
        }

        /// <summary>
        /// Pushes the same cancel and analyzed state to the header of each of the eleven content
        /// controls. A new control with a MainControlHeader needs its own line here to stay in
        /// sync.
        /// </summary>
        private void SetMainControlHeaderCancelButton(bool cancelVisible, bool isAnalyzed)
        {
            DiskStatContent.ContentControl.FileListControl
                .MainControlHeader.SetButtonState(cancelVisible, isAnalyzed);

            DiskStatContent.ContentControl.DiskStatistics
                .MainControlHeader.SetButtonState(cancelVisible, isAnalyzed);

            DiskStatContent.ContentControl.LargestFilesControl
                .MainControlHeader.SetButtonState(cancelVisible, isAnalyzed);

            DiskStatContent.ContentControl.LargestFoldersControl
                .MainControlHeader.SetButtonState(cancelVisible, isAnalyzed);

            DiskStatContent.ContentControl.FileTypesControl
                .MainControlHeader.SetButtonState(cancelVisible, isAnalyzed);

            DiskStatContent.ContentControl.FileTypeUsageMainControl
                .MainControlHeader.SetButtonState(cancelVisible, isAnalyzed);

            DiskStatContent.ContentControl.DiskStatFileCategoryStats
                .MainControlHeader.SetButtonState(cancelVisible, isAnalyzed);

            DiskStatContent.ContentControl.DiskStatUsedSpaceStats
                .MainControlHeader.SetButtonState(cancelVisible, isAnalyzed);

            DiskStatContent.ContentControl.FilteredListControl
                .MainControlHeader.SetButtonState(cancelVisible, isAnalyzed);

            DiskStatContent.ContentControl.TreeMapControl
                .MainControlHeader.SetButtonState(cancelVisible, isAnalyzed);

            DiskStatContent.ContentControl.DuplicatesListControl
                .MainControlHeader.SetButtonState(cancelVisible, isAnalyzed);
        }

        /// <summary>
        /// isNoneAnalyzed is true only when no scan is running or scheduled and the selected folder
        /// is missing or not analyzed. For example, with no scans and an unanalyzed folder it is
        /// true; with any scan queued it is false.
        /// </summary>
        private void UpdateAllScanProgressControls()
        {
            bool isNoneAnalyzed = !FileObject.IsAnyScanRunningOrScheduled ?
                !(SelectedFolder?.IsFolderAnalyzed ?? false) :
                false;
        }

        /// <summary>
        /// With more than one queued or running scan (for example three), a dialog asks whether to
        /// cancel all of them or only the current one, and dismissing it cancels nothing. With one
        /// scan or none, the selected folder's run is cancelled directly.
        /// </summary>
        public void CancelScan()
        {
            var count = FileObject.GetQueuedAndRunningCount();
            if (count > 1)
            {
                CancelAnalysisDialog cancelAnalysisDialog = new CancelAnalysisDialog(count);
                if (cancelAnalysisDialog.ShowDialog() == true)
                {
                    if (cancelAnalysisDialog.CancelForAll)
                    {
                        FileObject.CancelAllRuns();
                    }
                    else if (cancelAnalysisDialog.CancelForCurrent)
                    {
                        SelectedFolder?.CancelRun();
                    }
                }
            }
            else
            {
                SelectedFolder?.CancelRun();
            }
        }

        /// <summary>
        /// Each flag is checked on its own, so any combination can be refreshed. The header button
        /// update is queued at DataBind priority rather than run inline, so it reads
        /// SelectedFolder's scan state only when the dispatcher gets to it.
        /// </summary>
        public void UpdateContent(UpdateContentFlags flags = UpdateContentFlags.All)
        {
            if (flags.HasFlag(UpdateContentFlags.StatusBar))
            {
                UpdateStatusBar();
            }
            if (flags.HasFlag(UpdateContentFlags.Navigation))
            {
                DiskStatNavigation.Update();
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    SetMainControlHeaderCancelButton(SelectedFolder?.IsScanRunningOrScheduled ?? false,
                                                     SelectedFolder?.IsFolderAnalyzed ?? false);
                }), DispatcherPriority.DataBind);
            }
            if (flags.HasFlag(UpdateContentFlags.NavigationButtons))
            {
                DiskStatContent.NavigationBar.UpdateNavigationButtons();
            }
            if (flags.HasFlag(UpdateContentFlags.ItemSource))
            {
                DiskStatContent.UpdateItemSource();
            }
            if (flags.HasFlag(UpdateContentFlags.MarkAllHeaders))
            {
                DiskStatContent.UpdateDataGridMarkAllHeaders();
            }
        }

        /// <summary>
        /// Calls without an argument bind to this overload rather than to the optional-parameter
        /// one, and it forwards All.
        /// </summary>
        public void UpdateContent()
        {
            UpdateContent(UpdateContentFlags.All);
        }

        public FileObject SelectedFolder => DiskStatContent.SelectedFolder;

        /// <summary>
        /// On the UI thread the refresh runs inline. From another thread it is queued without
        /// waiting, so such callers return before the bar has changed.
        /// </summary>
        public void UpdateStatusBar()
        {
            if (Dispatcher.CheckAccess())
            {
                UpdateStatusBarInternal();
            }
            else
            {
                Dispatcher.BeginInvoke(new Action(() => { UpdateStatusBarInternal(); }));
            }
        }

        /// <summary>
        /// Counts are read first and then shown. AnalysisStatusCallback runs after the bar has
        /// updated.
        /// </summary>
        private void UpdateStatusBarInternal()
        {
            long? visibleItems = GetVisibleItemsOfCurrentDataGrid();
            long? selectedItems = GetSelectedItemsOfCurrentDataGrid();

            StatusBarControl.Show(visibleItems, selectedItems);
            AnalysisStatusCallback?.Invoke();
        }

        /// <summary>
        /// Gives a count only when the data grid is both present and the current selection source.
        /// Otherwise it returns null.
        /// </summary>
        private long? GetSelectedItemsOfCurrentDataGrid()
        {
            if (DiskStatContent.SelectedDataGrid != null
                && DiskStatContent.SelectedFolderSource == Main.Content.SelectedFolderSourceType.DataGrid)
            {
                return DiskStatContent.SelectedDataGrid?.SelectedItems?.Count;
            }

            return null;
        }

        /// <summary>
        /// Returns null whenever no folder is selected, even for tabs such as Volume or OpenFiles
        /// whose counts do not use the folder. Tabs without a case here also leave null.
        /// </summary>
        private long? GetVisibleItemsOfCurrentDataGrid()
        {
            if (SelectedFolder == null)
            {
                return null;
            }

            long? visibleItems = null;
            switch (DiskStatContent.SelectedTab)
            {
                case FolderNavigation.TabItemType.Files:
                    visibleItems = SelectedFolder.ChildrenWithoutSubRoots?.Count;
                    break;

                case FolderNavigation.TabItemType.FilteredFiles:
                    visibleItems = SelectedFolder.FilteredFilesCount;
                    break;

                case FolderNavigation.TabItemType.MarkedFiles:
                    visibleItems = FileObject.MarkedFileObjects?.Count;
                    break;

                case FolderNavigation.TabItemType.LargestFiles:
                    visibleItems = SelectedFolder.LargestFilesStatsCount;
                    break;

                case FolderNavigation.TabItemType.LargestFolders:
                    visibleItems = SelectedFolder.LargestFolderStatsCount;
                    break;

                case FolderNavigation.TabItemType.FileTypes:
                    visibleItems = SelectedFolder.FileTypeStatsCount;
                    break;

                case FolderNavigation.TabItemType.Volume:
                    visibleItems = DiskStatContent.VolumeListControl.DataGrid?.Items.Count;
                    break;

                case FolderNavigation.TabItemType.Duplicates:
                    visibleItems = SelectedFolder.DuplicatesCount;
                    break;

                case FolderNavigation.TabItemType.OpenFiles:
                    visibleItems = DiskStatContent.OpenFilesControl.DataGrid?.Items.Count;
                    break;

                case FolderNavigation.TabItemType.AnalysisComparison:
                    visibleItems = DiskStatContent.AnalysisComparisonControl.DataGrid?.Items.Count;
                    break;

                case FolderNavigation.TabItemType.FileChangeLog:
                    visibleItems = DiskStatContent.FileChangeLogControl.DataGrid?.Items.Count;
                    break;
            }

            return visibleItems;
        }

        /// <summary>
        /// Static, so registrations last for the whole process. Contains uses delegate equality, so
        /// registering the same method on the same target twice is ignored.
        /// </summary>
        private static List<Action> ToggleResourceShemeCallbackList = new List<Action>();
        public static void AddToggleResourceShemeCallback(Action func)
        {
            if (!ToggleResourceShemeCallbackList.Contains(func))
            {
                ToggleResourceShemeCallbackList.Add(func);
            }
        }

        /// <summary>
        /// Runs the callbacks in registration order. An exception from one stops the rest.
        /// </summary>
        private static void ExecuteToggleResourceShemeCallback()
        {
            foreach (var func in ToggleResourceShemeCallbackList)
            {
                func();
            }
        }

        /// <summary>
        /// The switch is created once with the resource dictionary base path, and each call applies
        /// the current AppViewMode. Any exception is caught, so a theme failure leaves the current
        /// resources in place and does not reach the constructor or the SystemParameters handler.
        /// </summary>
        public void ToggleResourceSheme()
        {
            try
            {
                // one-shot only
                if (ResDictSwitch == null)
                {
                    ResDictSwitch = new ResDictSwitch(this, "pack://application:,,,/MelsaRa.DiskCommander.LibUI;component/ResourceDictionaries/");
                }
                ResDictSwitch.ToggleResourceSheme(SharedConfig.UserSettings.AppViewMode);
            }
            catch { }
        }

        /// <summary>
        /// The window handle exists from here on, so the window-level extensions and both message
        /// hooks can attach. The saved placement is applied only when a non-empty one was stored.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            this.InitMaximizeWindow();
            this.InitSingleInstance();
            this.InitSnapLayout();
            InitializeUpdateDrives();

            if (!string.IsNullOrEmpty(SharedConfig.UserSettings.WindowPosition))
            {
                // The saved placement is applied after the handle exists, with
                // minimizeWindow set to false.
                MainWindowEx.SetPlacement(this, SharedConfig.UserSettings.WindowPosition, minimizeWindow: false);
            }

            // This will ensure the key F1 of the online help is always available
            HelpInitialize();
        }

        /// <summary>
        /// Precondition: the window must already have an HwndSource. Otherwise the cast yields null
        /// and AddHook throws, which is why it is called from OnSourceInitialized.
        /// </summary>
        public void InitializeUpdateDrives()
        {
            (PresentationSource.FromVisual(this) as HwndSource).AddHook(new HwndSourceHook(UpdateDrives_WndProc));
        }

        /// <summary>
        /// Every WM_DEVICECHANGE triggers a drive refresh, whatever the event kind in wParam, and
        /// is marked handled.
        /// </summary>
        private IntPtr UpdateDrives_WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_DEVICECHANGE)
            {
                UpdateDrives();
                handled = true;
            }
            return IntPtr.Zero;
        }
    }
}
