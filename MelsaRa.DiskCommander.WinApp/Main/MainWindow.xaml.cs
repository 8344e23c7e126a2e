/*
 * Hosts the application's main window and routes startup, keyboard shortcuts, drive changes, scans
 * and closing between the content control, the file object model and the settings. The constructor
 * starts the drive enumeration and applies the theme before the XAML is built. Window_Loaded then
 * runs the licensing check, awaits the drives and fills navigation and content at background
 * priority. OnSourceInitialized hooks the window procedure for device changes, close requests and
 * help. Scans start through StartScan and report back to ScanUpdate, which refreshes the status
 * bar and navigation through UpdateContent. Snapshot and disk image files go through the settings
 * lists and then UpdateDrives, and closing saves settings before it asks whether running work may
 * be discarded.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.DiskCommander.LibEngine.DataStructures;
using MelsaRa.DiskCommander.LibUI.UI;
using MelsaRa.DiskCommander.WinApp.Dialogs;
using MelsaRa.DiskCommander.WinApp.Licensing;
using MelsaRa.DiskCommander.WinApp.Logic;
using MelsaRa.DiskCommander.WinApp.Logic.Integration;
using MelsaRa.DiskCommander.WinApp.Logic.Marking;
using MelsaRa.DiskCommander.WinApp.Logic.Navigation;
using MelsaRa.DiskCommander.WinApp.Logic.RemoteStorage;
using MelsaRa.DiskCommander.WinApp.Logic.Results;
using MelsaRa.DiskCommander.WinApp.Logic.Scan;
using MelsaRa.DiskCommander.WinApp.Logic.Tools;
using MelsaRa.DiskCommander.WinApp.Properties;
using MelsaRa.DiskCommander.WinApp.UI.Controls;
using MelsaRa.DiskCommander.WinApp.UI.MainControls;
using MelsaRa.License.SharedLib;
using MelsaRa.Shared.FileSystem;
using MelsaRa.Shared.Lib.Base.Config;
using static MelsaRa.Shared.Lib.Base.Logging.Internals;
using MelsaRa.Shared.Lib.Base.Support;
using MelsaRa.Shared.Lib.Base.SystemInfo;
using MelsaRa.Shared.Lib.Controls.MetroWindow.Extensions;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support;
using MelsaRa.Shared.Lib.UI.Support.Help;

namespace MelsaRa.DiskCommander.WinApp.Main
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set in the constructor to the window being built and stays null before that.
        /// </summary>
        public static MainWindow Instance = null;

        /// <summary>
        /// Reflected handle to the private static field behind SystemParameters.MenuDropAlignment.
        /// It stays null when the lookup finds no such field, and EnsureStandardPopupAlignment then
        /// changes nothing.
        /// </summary>
        static FieldInfo _menuDropAlignmentField = null;

        /// <summary>
        /// Created on the first startup pass in Window_Loaded that gets this far, over the Results
        /// registry, and kept from then on.
        /// </summary>
        private ResultProgressBridge _resultProgress;

        /// <summary>
        /// Licensing helper tied to this window and its trial bar. It supplies the window title,
        /// the About dialog's license fields and the checks run at startup and after exit.
        /// </summary>
        private AppLicensing _appLicensing;

        /// <summary>
        /// True from the start of Window_Closing until the close is either confirmed or declined.
        /// While it is set, any further closing request is cancelled.
        /// </summary>
        private bool _closeInProgress;

        /// <summary>
        /// Non-null only while the About dialog runs modally, so a request arriving during that
        /// time activates the open dialog instead of building a second one.
        /// </summary>
        private AboutDialog AboutDialog;

        /// <summary>
        /// Shortcut into the content control's navigation. Like the two properties below, it
        /// dereferences DiskCommanderContent, which exists only after InitializeComponent.
        /// </summary>
        public NavigationControl DiskCommanderNavigation => DiskCommanderContent.DiskCommanderNavigation;

        public StatusBarControl StatusBarControl => DiskCommanderContent.StatusBarControl;

        public Content ShellContent => DiskCommanderContent;

        /// <summary>
        /// The open results of the current session. Models, marked files and
        /// settings do not hold a reference to the UI.
        /// </summary>
        public ResultRegistry Results { get; } = new ResultRegistry(8);

        /// <summary>
        /// Serializes UpdateDrives, which is reached from refreshes, device change messages and the
        /// virtual drive commands.
        /// </summary>
        readonly object UpdateDrivesLock = new();
        /// <summary>
        /// Serializes ScanUpdate, so the progress notifications of several scans update the content
        /// one at a time.
        /// </summary>
        readonly object _scanUpdateLock = new();

        public MainWindow()
        {
            StartupBenchmark.RecordMilestone(StartupBenchmark.Milestone.PreLicensingCheckEnded);

            // Started before the XAML is built and awaited in Window_Loaded through
            // CompleteDriveEnumerationAsync, so the enumeration overlaps InitializeComponent and
            // the licensing init.
            FileObject.BeginDriveEnumeration();

            // The theme dictionaries are put in place before InitializeComponent, so the controls
            // find their resources when they are created. This first call also creates
            // ResDictSwitch.
            ToggleResourceSheme();

            StartupBenchmark.RecordMilestone(StartupBenchmark.Milestone.PreInitializeComponentEnded);

            InitializeComponent();

            StartupBenchmark.RecordMilestone(StartupBenchmark.Milestone.InitializeComponentEnded);

            // The licensing helper needs TrialBarControl, which exists only after
            // InitializeComponent.
            _appLicensing = new AppLicensing(this, TrialBarControl);

            StartupBenchmark.RecordMilestone(StartupBenchmark.Milestone.ConstructorEnded);

            // Until this line the static Instance does not refer to this window.
            Instance = this;

            // Every change of the marked set refreshes the status bar. UpdateStatusBar moves the
            // work to the UI thread when the event is raised on another thread.
            MarkedSet.Instance.Changed += (_, _) => UpdateStatusBar();

            Title = _appLicensing.ApplicationTitle;

            // Popups keep their own alignment mode, no menu drop mode anywhere.
            _menuDropAlignmentField = typeof(SystemParameters).GetField("_menuDropAlignment", BindingFlags.NonPublic | BindingFlags.Static);
            // Applied once here and again on every static property change of SystemParameters,
            // through the handler subscribed below.
            EnsureStandardPopupAlignment();
            SystemParameters.StaticPropertyChanged += SystemParameters_StaticPropertyChanged;
        }

        /// <summary>
        /// Reapplies only the content's category-with-file-type visibility after a settings change.
        /// Nothing else is refreshed here.
        /// </summary>
        public void SettingsUpdatedCallback()
        {
            DiskCommanderContent.UpdateCategoryWithFileTypeVisibility();
        }

        /// <summary>
        /// Runs for every SystemParameters change, whichever property changed, so both the
        /// alignment override and the theme are reapplied each time.
        /// </summary>
        private void SystemParameters_StaticPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            EnsureStandardPopupAlignment();

            ToggleResourceSheme();
        }

        /// <summary>
        /// When the system asks for right-aligned menu drops, the private field is written back to
        /// false, so menus and popups open in the standard left-aligned way. When the field lookup
        /// failed, the system value stays in effect.
        /// </summary>
        private static void EnsureStandardPopupAlignment()
        {
            if (SystemParameters.MenuDropAlignment && _menuDropAlignmentField != null)
            {
                _menuDropAlignmentField.SetValue(null, false);
            }
        }

        /// <summary>
        /// Chooses between a remote reload and a local refresh. Example: a file inside a remote
        /// connection, selected on a location page, reloads only its parent remotely. The same file
        /// on a local drive re-reads its folder and then refreshes the drives.
        /// </summary>
        public void RefreshCurrentLocation()
        {
            var destination = DiskCommanderContent?.CurrentDestination;
            // A selected file is refreshed through its containing folder, and a folder through
            // itself.
            var target = SelectedFolder is { IsFile: true } file ? file.Parent : SelectedFolder;

            // A remote location outside the Home page reloads only its own
            // contents, everything around it stays unchanged.
            if (target != null && target.IsRemote && destination is not HomeDestination)
            {
                _ = target.ReloadRemoteAsync();
            }
            else
            {
                // Only a location page re-reads the folder, but every page outside the remote case
                // still gets the drive refresh.
                if (destination is LocationDestination)
                {
                    target?.ReadFolderAgainAsync();
                }
                UpdateDrives();
            }

            // The Home page keeps its data between visits, the refresh button
            // still has to rebuild it.
            if (destination is HomeDestination)
            {
                DiskCommanderContent?.HomePage.Refresh();
            }
        }

        /// <summary>
        /// Home and location pages are the only ones that count as refreshable.
        /// RefreshCurrentLocation itself does not check this, so the method only tells callers when
        /// to offer refreshing.
        /// </summary>
        public static bool CanRefresh(Destination destination) =>
            destination is HomeDestination or LocationDestination;

        /// <summary>
        /// Re-reads the drive list. When FileObject.RefreshDrives returns true, the view moves to a
        /// node that still exists: first the live drive of a remembered drive, then the old parent,
        /// and last the computer. The parent and the remembered drive are captured before the
        /// refresh, because the refresh may change the nodes they are derived from.
        /// </summary>
        public void UpdateDrives()
        {
            lock (UpdateDrivesLock)
            {
                if (SelectedFolder != null)
                {
                    var selectedFolderParent = SelectedFolder.Parent;

                    // A remembered drive that is not connected is resolved to
                    // its live drive once it shows up again.
                    var rememberedDrive = RememberedDriveStore.GhostVolumeOf(SelectedFolder) != null
                        ? RememberedDriveStore.Of(SelectedFolder)
                        : null;

                    var wasInRememberedDrives = selectedFolderParent?.IsRememberedDrivesGroup == true;

                    var rescannedRemembered = new List<FileObject>();
                    // Collects the remembered drives that were scanned again. The list is handed
                    // to the content below even when it stays empty or the refresh returns false.
                    if (FileObject.RefreshDrives(SelectedFolder, rescannedRemembered))
                    {
                        // Example: a remembered drive is selected while disconnected and is then
                        // plugged in. Here it resolves to its live volume, which opens in place of
                        // the remembered entry.
                        var volume = rememberedDrive != null
                            ? RememberedDriveStore.LiveDriveOf(rememberedDrive)
                            : null;

                        // The remembered drives group may be gone after the
                        // refresh, its former children then have no parent to
                        // go back to.
                        var rememberedGroupGone = wasInRememberedDrives && FileObject.RememberedDrivesGroup == null;

                        if (volume != null)
                        {
                            DiskCommanderContent.OpenLocation(volume);
                        }
                        else if (selectedFolderParent != null && !rememberedGroupGone)
                        {
                            DiskCommanderContent.SelectFolder(selectedFolderParent, null);
                        }
                        else if (FileObject.Computer != null)
                        {
                            // Otherwise the view falls back to the computer
                            // location.
                            DiskCommanderContent.OpenLocation(FileObject.Computer);
                        }
                    }

                    DiskCommanderContent.RememberedDrivesConnected(rescannedRemembered);
                }

                // Runs whether or not anything was selected, so entries below unplugged drives are
                // dropped on every drive refresh.
                ForgetRemovedDrives();
            }
        }

        /// <summary>
        /// Items in the histories and the last selected folder below a removed
        /// drive are dropped instead of standing around as a dead item. A
        /// folder under a volume that stays is kept.
        /// </summary>
        internal void ForgetRemovedDrives()
        {
            // A node counts as gone only when it has a volume and that volume is missing from
            // AllDrives. Nodes without a volume, such as group nodes, are kept.
            static bool isGone(FileObject node)
            {
                var volume = node.GetVolume;
                return volume != null && !FileObject.AllDrives.Contains(volume);
            }

            DiskCommanderContent?.ForgetInHistories(isGone);
            DiskCommanderContent?.ForgetLastSelectedFolder(isGone);
            // The snapshots view refreshes its entries only when it has already been built.
            DiskCommanderContent?.SnapshotsControlIfBuilt?.ViewModel.RefreshEntries();
        }

        /// <summary>
        /// Showing restores the window from minimized before it shows and activates it. Hiding
        /// minimizes the window first and then hides it.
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
        /// Brings down the splash screen and makes the application's content
        /// visible instead of the initialization control.
        /// </summary>
        private void ShowShell()
        {
            // A repeated call, such as the one in Window_Loaded's finally block after a successful
            // pass, only closes the splash screen again and leaves the layout untouched.
            if (MainContentGrid.Visibility == Visibility.Visible)
            {
                (Application.Current as App)?.CloseSplashScreen();
                return;
            }

            MainContentGrid.Visibility = Visibility.Visible;
            InitEngineControl.Visibility = Visibility.Collapsed;

            (Application.Current as App)?.CloseSplashScreen();
        }

        /// <summary>
        /// Runs in two stages. The title bar filter and the main menu need the applied template, so
        /// they are set up at once. Everything else waits for a background-priority dispatcher
        /// turn, so the first frame can render. Within that turn the order is fixed: licensing
        /// first, then the awaited drives, then navigation, which needs the drives, and then
        /// content, which needs navigation.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            StartupBenchmark.RecordMilestone(StartupBenchmark.Milestone.RenderingReady);

            HideTitleBarFilter();
            InstallMainMenu();

            // The remaining init runs once the window is up, at background
            // priority.
            Dispatcher.BeginInvoke((Action)(async () =>
            {
                try
                {
                    _appLicensing.Init();

                    StartupBenchmark.RecordMilestone(StartupBenchmark.Milestone.PostLicensingCheckEnded);

                    // The drives came in the background while the heavy init
                    // above ran, the next lines need them.
                    await FileObject.CompleteDriveEnumerationAsync();

                    StartupBenchmark.RecordMilestone("DrivesInTree");

                    DiskCommanderNavigation.Init();

                    StartupBenchmark.RecordMilestone("NavigationInitialized");

                    DiskCommanderContent.UpdateItemSource();
                    DiskCommanderContent.UpdateTreeView();
                    DiskCommanderContent.OpenSecondaryPaneOnceDrivesAreIn();
                    DiskCommanderContent.BindResultsSection();

                    // The bridge is created only once, even if this handler runs again.
                    if (_resultProgress == null)
                    {
                        _resultProgress = new ResultProgressBridge(Results);
                    }

                    // Saved results are restored after the results section is bound and after the
                    // progress bridge exists.
                    DiskCommanderContent.RestoreSavedResults();

                    StartupBenchmark.RecordMilestone("ContentInitialized");

                    ShowShell();

                    StartupBenchmark.RecordMilestone(StartupBenchmark.Milestone.ContentInitializeEnded);
                }
                catch (Exception)
                {
                    // The shell is shown below in any case.
                }
                finally
                {
                    // Runs on success and failure alike. When the grid is already visible,
                    // ShowShell only closes the splash screen.
                    ShowShell();

                    StartupBenchmark.LogReport();

                    // Explorer integration and the elevation resume run last, after the shell is
                    // visible and the content is set up as far as it got.
                    InitExplorerIntegration();
                    ResumeScanAfterElevation();
                }
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        private void InitExplorerIntegration()
        {
            // Registers the integration and subscribes ScanPathFromExplorer to later handoffs. It
            // then serves at most one path that is already waiting. The startup path has priority,
            // and the pending handoff is read only when there is no startup path. Any exception is
            // logged, and the window keeps running without the integration.
            try
            {
                ExplorerIntegration.EnsureRegistered();

                ExplorerHandoff.StartWatching(ScanPathFromExplorer);

                // A path handed over at startup is scanned here.
                var startupPath = App.TakeStartupScanPath();
                if (!string.IsNullOrEmpty(startupPath))
                {
                    ScanPathFromExplorer(startupPath);
                }
                else
                {
                    // The request may have come while no window was up, then
                    // it waits in the handoff.
                    var pendingPath = ExplorerHandoff.TakePendingPath();
                    if (pendingPath != null)
                    {
                        ScanPathFromExplorer(pendingPath);
                    }
                }
            }
            catch (Exception ex)
            {
                MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Error(nameof(InitExplorerIntegration), ex);
            }
        }

        private async void ScanPathFromExplorer(string path)
        {
            // Brings the window to the front, navigates to the path and starts a forced analysis
            // of the folder that ends up selected. The analysis starts only when the navigation
            // reports arrival. Being async void, the method can surface errors only through its
            // own catch, which logs them.
            try
            {
                Log?.Info("Analyzing '{0}' requested from the Explorer context menu", path);

                this.RestoreToForeground();

                var arrived = await DiskCommanderContent.NavigateToPathAsync(path);
                if (arrived)
                {
                    StartScan(DiskCommanderContent.SelectedFolder, forceAnalysis: true);
                }
            }
            catch (Exception ex)
            {
                Log?.Error(nameof(ScanPathFromExplorer), ex);
            }
        }

        /// <summary>
        /// Navigates to the selected drive by its name.
        /// </summary>
        /// <param name="drive"></param>
        private void DriveSelectedCallback(AbstractVolume drive)
        {
            // The volume is found again by its name within the selected volume's context, not by
            // the object passed in.
            DiskCommanderContent.NavigateInSelectedVolume(drive.Name);
        }

        /// <summary>
        /// Shortcut keys which act on the whole window instead of one of its
        /// controls. The window sees them no matter which part has the focus.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Keys that map to no shortcut, and shortcuts whose condition fails, return before
            // e.Handled is set, so the key goes on to the focused control. Example: F8 pressed
            // outside a file list reaches that control unchanged.
            var c = DiskCommanderContent;
            if (c == null)
            {
                return;
            }

            // With Alt held, WPF reports Key.System and puts the real key into SystemKey. Reading
            // SystemKey lets Alt+Left match Back.
            var shortcut = ShortcutFor(e.Key == Key.System ? e.SystemKey : e.Key, e.KeyboardDevice.Modifiers);

            switch (shortcut)
            {
                case ShellShortcut.None:
                    return;

                case ShellShortcut.FocusSearch:
                    c.FocusQuickFilter();
                    break;

                case ShellShortcut.CloseResult:
                    // Ctrl+W counts only while a result page is shown. Otherwise the key is passed
                    // on.
                    if (c.CommandPane.ShownResult is { } page)
                    {
                        c.CloseResultAsked(page);
                    }
                    else
                    {
                        return;
                    }
                    break;

                case ShellShortcut.Up:
                    c.CommandPane.GoUp();
                    break;

                case ShellShortcut.Refresh:
                    c.CommandPane.Refresh();
                    break;

                case ShellShortcut.ToggleNavigationPane:
                    c.ToggleNavigationPane();
                    break;

                case ShellShortcut.ToggleSplitView:
                    c.ToggleSplitView();
                    break;

                case ShellShortcut.SwitchPane:
                    // Tab is taken only in split view with the focus inside a file list, so it
                    // keeps moving the focus everywhere else.
                    if (!c.IsSplitView || !IsFocusInFileList())
                    {
                        return;
                    }
                    c.SwitchPane();
                    break;

                case ShellShortcut.CopyToOtherPane:
                case ShellShortcut.MoveToOtherPane:
                    // Outside split view there is no other pane, and F5 and F6 pass through.
                    if (!c.IsSplitView)
                    {
                        return;
                    }
                    c.DiskCommanderNavigation.ToOtherPane(shortcut == ShellShortcut.MoveToOtherPane);
                    break;

                case ShellShortcut.NewFolder:
                case ShellShortcut.Delete:
                    // The bool selects new folder (true) or delete (false). When RunFromKeyboard
                    // returns false, the key stays unhandled.
                    if (!IsFocusInFileList() || !c.DiskCommanderNavigation.RunFromKeyboard(shortcut == ShellShortcut.NewFolder))
                    {
                        return;
                    }
                    break;

                case ShellShortcut.Back:
                    c.CommandPane.GoBack();
                    break;

                case ShellShortcut.Forward:
                    c.CommandPane.GoForward();
                    break;

                case ShellShortcut.EditAddress:
                    c.EditAddress();
                    break;

                case ShellShortcut.Home:
                    // Alt+Home passes through when the content reports that it cannot go home.
                    if (!c.CanGoHome)
                    {
                        return;
                    }
                    c.GoHome();
                    break;

                case ShellShortcut.FindDuplicates:
                    c.FindDuplicatesFromKeyboard();
                    break;

                case ShellShortcut.Search:
                case ShellShortcut.Analyze:
                    // Ctrl+1 and Ctrl+2 share one call, and VerbOf turns the shortcut into the
                    // matching result kind.
                    c.RunVerbFromKeyboard(VerbOf(shortcut));
                    break;

                case ShellShortcut.CleanUp:
                    // Ctrl+4 is marked handled even when no cleanup is possible, unlike the
                    // guarded cases above, which return.
                    if (ToolHost.CanCleanUp)
                    {
                        ToolHost.CleanUp();
                    }
                    break;
            }

            // Reached by every matched shortcut that did not return early, including the cleanup
            // case.
            e.Handled = true;
        }

        /// <summary>
        /// Which of the window shortcuts a key combination is - kept apart from
        /// the event handling so the combinations stay readable.
        /// </summary>
        internal static ShellShortcut ShortcutFor(Key key, ModifierKeys modifiers)
        {
            // Modifiers must match exactly. Example: Ctrl+E gives FocusSearch, Ctrl+Shift+E gives
            // ToggleNavigationPane, and Ctrl+Alt+E matches none of the branches and returns None.
            if (modifiers == ModifierKeys.Control)
            {
                return key switch
                {
                    Key.E or Key.F    => ShellShortcut.FocusSearch,
                    Key.W             => ShellShortcut.CloseResult,
                    Key.D1            => ShellShortcut.Search,
                    Key.D2            => ShellShortcut.Analyze,
                    Key.D3            => ShellShortcut.FindDuplicates,
                    Key.D4            => ShellShortcut.CleanUp,
                    Key.L             => ShellShortcut.EditAddress,
                    Key.R             => ShellShortcut.Refresh,
                    _                 => ShellShortcut.None,
                };
            }

            if (modifiers == ModifierKeys.Alt)
            {
                return key switch
                {
                    Key.Left          => ShellShortcut.Back,
                    Key.Right         => ShellShortcut.Forward,
                    Key.Home          => ShellShortcut.Home,
                    Key.Up            => ShellShortcut.Up,
                    _                 => ShellShortcut.None,
                };
            }

            if (modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
            {
                return key switch
                {
                    Key.E             => ShellShortcut.ToggleNavigationPane,
                    Key.T             => ShellShortcut.ToggleSplitView,
                    _                 => ShellShortcut.None,
                };
            }

            // Function keys and Tab map only when no modifier is held, so Shift+Tab and Ctrl+F5,
            // for example, return None.
            if (modifiers == ModifierKeys.None)
            {
                return key switch
                {
                    Key.F5            => ShellShortcut.CopyToOtherPane,
                    Key.F6            => ShellShortcut.MoveToOtherPane,
                    Key.F7            => ShellShortcut.NewFolder,
                    Key.F8            => ShellShortcut.Delete,
                    Key.Tab           => ShellShortcut.SwitchPane,
                    _                 => ShellShortcut.None,
                };
            }

            return ShellShortcut.None;
        }

        /// <summary>
        /// The results Search and Analyze verbs answer with.
        /// </summary>
        private static ResultKind VerbOf(ShellShortcut shortcut) =>
            shortcut == ShellShortcut.Analyze ? ResultKind.Analysis : ResultKind.Search;

        /// <summary>
        /// Wether the keyboard focus is inside the pane's file list, where a
        /// copy, move, new folder and delete shortcut act on the listed items.
        /// Any other control keeps its own keys.
        /// </summary>
        private static bool IsFocusInFileList()
        {
            // Walks up from the focused element. The visual parent is preferred. The logical
            // parent is used for non-visual elements, and where the visual chain ends, as at a
            // popup's root. No focused element gives false.
            DependencyObject element = Keyboard.FocusedElement as DependencyObject;
            while (element != null)
            {
                if (element is FileListControl)
                {
                    return true;
                }

                element = (element is Visual ? VisualTreeHelper.GetParent(element) : null)
                    ?? LogicalTreeHelper.GetParent(element);
            }

            return false;
        }

        /// <summary>
        /// The possible clients of the window shortcuts. One per shortcut, and
        /// one none for the keys that pass through to the application.
        /// </summary>
        internal enum ShellShortcut
        {
            /// <summary>
            /// Returned for every combination that is not listed, and it makes the key handler
            /// return without marking the event handled.
            /// </summary>
            None,
            FocusSearch,
            CloseResult,
            Up,
            Refresh,
            Search,
            Analyze,
            FindDuplicates,
            CleanUp,
            ToggleNavigationPane,
            Back,
            Forward,
            EditAddress,
            Home,
            ToggleSplitView,
            SwitchPane,
            CopyToOtherPane,
            MoveToOtherPane,
            NewFolder,
            Delete,
        }

        private void HideTitleBarFilter()
        {
            // The template part is looked up by name. A template without it leaves nothing to
            // hide.
            if (Template?.FindName("PART_FILTER", this) is UIElement filter)
            {
                filter.Visibility = Visibility.Collapsed;
            }
        }

        private void Window_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // XButton1 and XButton2 are the mouse side buttons, mapped to back and forward in the
            // history.
            if (e.ChangedButton == MouseButton.XButton1)
            {
                // Back Button clicked
                DiskCommanderContent.CommandPane.GoBack();
            }
            else if (e.ChangedButton == MouseButton.XButton2)
            {
                // Forward Button clicked
                DiskCommanderContent.CommandPane.GoForward();
            }
        }

        /// <summary>
        /// Asks for confirmation when closing the window would throw away work
        /// in progress - a running analysis, a duplicate detection or a busy
        /// application state.
        ///
        /// Wether to ask at all is a user setting. Turning it off lets the
        /// window close without the dialog.
        /// </summary>
        internal bool ConfirmDiscardWorkInProgress(string logContext)
        {
            // The remote file check comes first and can stop the close by itself, before any other
            // work is looked at.
            if (!RemoteFileOpener.ConfirmExit())
            {
                return false;
            }

            var state = ApplicationStateManager.Instance.CurrentState.State;
            var scanning = FileObject.IsAnyScanRunningOrScheduled;
            var duplicatesSearching = DuplicatesWindow.IsBusy;

            // Work counts as in progress when the application state is not Idle, any scan is
            // running or scheduled, or the duplicates window is busy. Example: an idle state with
            // one scheduled scan still counts.
            var workInProgress = state != ApplicationState.Idle || scanning || duplicatesSearching;

            Log?.Info("{0}: state {1}, scan running {2}, duplicates busy {3}, close hint off {4}",
                logContext, state, scanning, duplicatesSearching, SharedConfig.UserSettings.DoNotShowCloseHint);

            // Without work in progress, or with the close hint switched off, the window closes
            // with no question asked.
            if (!workInProgress || SharedConfig.UserSettings.DoNotShowCloseHint)
            {
                return true;
            }

            // Only an explicit Yes confirms. A dialog that throws is logged and returns false, so
            // the window stays open.
            try
            {
                return MessageBoxEx.Show(
                    Properties.Resources.MainWindow_CloseApp_Message_Short,
                    Properties.Resources.ApplicationName,
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question,
                    false) == MessageBoxResult.Yes;
            }
            catch (Exception ex)
            {
                Log?.Error(logContext, ex);
                return false;
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (_closeInProgress)
            {
                // The window was already told to close and its close flow
                // runs, a second run would interrupt the save - for example
                // opening a second confirmation dialog.
                e.Cancel = true;
                return;
            }

            _closeInProgress = true;

            Log?.Info("Window_Closing{0}", Dispatcher.HasShutdownStarted ? " (application shutdown)" : string.Empty);

            Log?.Debug("Window_Closing called from:{0}{1}", System.Environment.NewLine, System.Environment.StackTrace);

            // Both sets of settings are saved before the confirmation, so even a close that the
            // user declines stores the current layout and window placement.
            DiskCommanderContent.SaveSettings();

            SaveSettings();

            if (!ConfirmDiscardWorkInProgress(nameof(Window_Closing)))
            {
                // Clearing the flag lets a later close request run the whole flow again.
                _closeInProgress = false;
                e.Cancel = true;
                return;
            }

            // The steps from here on run only once the close is confirmed.
            UpgradeOffer.ShowIfEarned(this);

            DuplicatesWindow.CloseForGood();

            _appLicensing.CheckForLiveUpdateAfterExit();
        }

        private void SaveSettings()
        {
            // Window placement is not stored in fortress mode. Otherwise it is written only when
            // it differs from the saved value. Both setting sets are saved in every case.
            if (!SharedConfig.IsFortressMode)
            {
                var wpString = MainWindowEx.GetPlacement(this);
                if (wpString != null)
                {
                    if (SharedConfig.UserSettings.WindowPosition != wpString)
                    {
                        SharedConfig.UserSettings.WindowPosition = wpString;
                    }
                }
            }

            SharedConfig.UserSettings.Save(false);
            SharedConfig.GlobalSettings.Save(false);
        }

        public void OpenAboutDialog()
        {
            // A null field means no dialog is open. A non-null field can only be seen by a call
            // that arrives while the modal dialog runs its own message loop.
            if (AboutDialog == null)
            {
                var aboutDialogParameters = new AboutDialog.Parameters(SharedGlobals.ApplicationNameFull, Product.VersionString)
                {
                    OpenHomePageCallback = SharedGlobals.OpenHomePage,
                    ApplicationIcon = SharedGlobals.ApplicationIcon,
                    RevokeLicenseCallback = _appLicensing.RevokeLicense,
                    AppUpdateAvailable = (SharedConfig.GlobalSettings.UpdateCheck?.IsUpdateAvailable ?? false)
                                         && !(SharedConfig.GlobalSettings.UpdateCheck?.IsProductCurrent ?? false),
                    NewVersionAvailable = SharedConfig.GlobalSettings.UpdateCheck?.NewVersionAvailable,
                    LicenseValidity = MapLicenseValidity(_appLicensing.GetLicenseValidity),
                    LicenseEndTimeLocal = _appLicensing.GetLicenseEndTimeUtc,
                    LicenseSerialNoWithDashes = _appLicensing.GetSerialNoWithDashes,
                    DoUpdateCheckCallback = (force) => _appLicensing.DoUpdateCheck(force),
                    GetSupportTextCallback = GetSupportText,
                    AppStatus = GetAppStatus(),
                    InstallPath = SharedConfig.InstallPath,
                    ShowEULALink = true
                };

                // ValnoLio overrides the licence and update fields only after all of them are set,
                // so the changes made there are the ones the dialog sees.
                if (Edition.IsValnoLio)
                {
                    PresentAsPartOfValnoLio(aboutDialogParameters);
                }

                AboutDialog = new AboutDialog(aboutDialogParameters);

                AboutDialog.ShowDialog();

                // The registration wizard opens only after the About dialog has closed, and only
                // when the dialog asked for it.
                if (AboutDialog.ShowRegWizard)
                {
                    _appLicensing.ShowRegWizardForced();
                }

                // Cleared once ShowDialog returns, so the next call builds a new dialog with the
                // current license and update values.
                AboutDialog = null;
            }
            else
            {
                AboutDialog.Activate();
            }
        }

        /// <summary>
        /// Within the ValnoLio suite the application is no product of its own -
        /// license, update check and revoke belong to the suite and have no
        /// entry point here.
        /// </summary>
        private static void PresentAsPartOfValnoLio(AboutDialog.Parameters parameters)
        {
            parameters.LicenseValidity = AboutDialog.Parameters.LicenseValidityEnum.LicenseValid;
            parameters.CopyrightText = string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    Properties.Resources.About_License_ValnoLio, "ALRITRA DiskCommander", "ALRITRA ValnoLio") +
                System.Environment.NewLine + System.Environment.NewLine +
                Shared.Lib.UI.Properties.Resources.About_Copyright_Proprietary;
            parameters.RevokeLicenseCallback = null;
            parameters.DoUpdateCheckCallback = null;
            parameters.AppUpdateAvailable = false;
            parameters.NewVersionAvailable = null;
        }

        private AboutDialog.Parameters.LicenseValidityEnum MapLicenseValidity(OOLicenseResult.LicenseValidityEnum validity)
        {
            // FeatureAvailable is shown as Demo and FeatureNotAvailable as NotSupported. Any value
            // not listed falls back to LicenseValid.
            return validity switch
            {
                OOLicenseResult.LicenseValidityEnum.LicenseOk => AboutDialog.Parameters.LicenseValidityEnum.LicenseValid,
                OOLicenseResult.LicenseValidityEnum.LicenseAboutToExpire => AboutDialog.Parameters.LicenseValidityEnum
                    .LicenseAboutToExpire,
                OOLicenseResult.LicenseValidityEnum.FeatureNotAvailable =>
                AboutDialog.Parameters.LicenseValidityEnum.NotSupported,
                OOLicenseResult.LicenseValidityEnum.FeatureAvailable =>
                AboutDialog.Parameters.LicenseValidityEnum.Demo,
                _ => AboutDialog.Parameters.LicenseValidityEnum.LicenseValid,
            };
        }

        private string GetSupportText(AboutDialog.Parameters parameters)
        {
            // Builds the support text from the dialog's own status, update and license texts, then
            // the Windows version details, the startup path, the system and application data
            // folders, and the two settings files, with a separator between the groups.
            var supportText = new SupportText(SharedGlobals.ApplicationNameFull, Product.VersionString);

            supportText.AddText("Status", parameters.AppStatusText);
            supportText.AddText("Update", parameters.AppUpdateText);
            supportText.AddText("License", parameters.AppLicenseText);
            supportText.AddSeparator();
            supportText.AddText(License.RegWizardLib.Properties.Resources.About_WindowsVersion);
            supportText.AddText(License.RegWizardLib.Properties.Resources.WindowsVersion_Edition, SystemInfo.ProductName);
            supportText.AddText(License.RegWizardLib.Properties.Resources.WindowsVersion_Version, SystemInfo.ReleaseId);
            supportText.AddText(License.RegWizardLib.Properties.Resources.WindowsVersion_OSBuild, SystemInfo.OSBuildText);
            supportText.AddText(License.RegWizardLib.Properties.Resources.WindowsVersion_Codename, SystemInfo.Codename);
            supportText.AddText(License.RegWizardLib.Properties.Resources.WindowsVersion_SystemType, SystemInfo.SystemTypeText);
            supportText.AddSeparator();
            supportText.AddText("StartupPath", SharedConfig.StartupPath);
            supportText.AddSeparator();
            supportText.AddText("LocalApplicationData (System)",
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData));
            supportText.AddText("CommonApplicationData (System)",
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData));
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
            // The checks are made in order and the first match wins. ValnoLio beats fortress mode,
            // and both beat installed or portable.
            if (SharedConfig.IsValnoLio)
            {
                return AboutDialog.Parameters.AppStatusEnum.SideBySide;
            }
            if (SharedConfig.IsFortressMode)
            {
                return AboutDialog.Parameters.AppStatusEnum.FortressMode;
            }
            if (SharedConfig.IsInstalled)
            {
                return AboutDialog.Parameters.AppStatusEnum.Installed;
            }
            if (SharedConfig.IsRunningPortable)
            {
                return AboutDialog.Parameters.AppStatusEnum.RunningPortable;
            }
            // Unknown results only when none of the four configuration flags is set.
            return AboutDialog.Parameters.AppStatusEnum.Unknown;
        }

        public void LoadVirtualDrives()
        {
            // LoadVirtualDrivesByUser is set before the refresh, so UpdateVirtualDrives runs with
            // the flag already in place.
            SharedConfig.UserSettings.LoadVirtualDrivesByUser = true;
            UpdateVirtualDrives();
        }

        public void LoadDiskImageFiles()
        {
            // When the free edition blocks the feature, the flag stays as it was and nothing is
            // refreshed.
            if (FeatureGate.BlockedInFreeEdition(PremiumFeature.DiskImageAnalysis))
            {
                return;
            }

            SharedConfig.UserSettings.LoadDiskImageFilesByUser = true;
            UpdateVirtualDrives();
        }

        private void UpdateVirtualDrives()
        {
            // The drives are refreshed first, because the tree, the navigation and the buttons
            // below all read the refreshed drive list.
            UpdateDrives();
            DiskCommanderContent.UpdateTreeView();
            DiskCommanderNavigation.Update();
            DiskCommanderContent.NavigationBar.UpdateNavigationButtons();
        }

        public void LoadAnalysisFile()
        {
            if (FeatureGate.BlockedInFreeEdition(PremiumFeature.Snapshots))
            {
                return;
            }

            // The dialog starts in SavedResultsFolder, or in its own default when that is null. It
            // filters on the database extensions, and oodc is the default extension.
            string file = FileDialogs.BrowseForFileToOpen(SavedResultsFolder(), Properties.Resources.MainWindow_LoadOneVirtualDrive_Title,
                string.Format(Properties.Resources.MainWindow_LoadOneVirtualDrive_Filter, Config.DatabaseFilterExtensions), "oodc");
            if (!string.IsNullOrEmpty(file))
            {
                // The chosen file is added to the settings list and loaded through the same path
                // as the load-all command. A cancelled dialog returns an empty result and nothing
                // happens.
                SharedConfig.AddNewAnalysisFile(file);
                LoadVirtualDrives();
            }
        }

        /// <summary>
        /// The most recently used folder of an own results file, or the folder
        /// kept results are written to. The dialog then offers those files
        /// instead of falling back to the last folder worked with.
        /// </summary>
        private static string SavedResultsFolder()
        {
            // Later entries are tried first. Example: with entries A then B, where B's folder no
            // longer exists, A's folder is returned. When no entry's folder exists, the kept
            // folder is used if it exists, and otherwise null.
            foreach (var file in Enumerable.Reverse(SharedConfig.UserSettings.AnalysisFiles))
            {
                var folder = System.IO.Path.GetDirectoryName(file);
                if (folder != null && System.IO.Directory.Exists(folder))
                {
                    return folder;
                }
            }

            var kept = Logic.Results.SavedResultStore.KeptFolder;
            return System.IO.Directory.Exists(kept) ? kept : null;
        }

        public void LoadDiskImageFile()
        {
            // There are two gates, the disk image switch in the settings and then the free edition
            // check. Either one ends the command before the dialog opens.
            if (!SharedConfig.EnableDiskImageSupport)
            {
                return;
            }

            if (FeatureGate.BlockedInFreeEdition(PremiumFeature.DiskImageAnalysis))
            {
                return;
            }

            // The extensions are stripped of their dot before they are formatted into the filter
            // resource.
            string file = FileDialogs.BrowseForFileToOpen(null, Properties.Resources.MainWindow_LoadDiskImageFile_Title,
                string.Format(Properties.Resources.MainWindow_LoadDiskImageFile_Filter, ".omg".Replace(".", ""), ".obk".Replace(".", "")), null);
            if (!string.IsNullOrEmpty(file))
            {
                SharedConfig.AddNewDiskImageFile(file);
                LoadDiskImageFiles();
            }
        }

        /// <summary>
        /// Wether a path given to the application is a file it opens itself -
        /// a snapshot or a disk image - instead of a folder to scan.
        /// </summary>
        public static bool IsOpenableInApp(string path)
        {
            // A null or empty path is never openable, so the checks below never see one.
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }

            // && binds tighter than ||: a snapshot file is enough by itself, while a disk image
            // also needs CanOpenDiskImagesInApp.
            return IsSnapshotOpenableInApp(path) || CanOpenDiskImagesInApp && IsDiskImageFile(path);
        }

        /// <summary>
        /// Under the IsValnoLio edition no snapshot counts as openable in the app.
        /// </summary>
        private static bool IsSnapshotOpenableInApp(string path) =>
            !Edition.IsValnoLio &&
            Config.IsDatabaseFile(path);

        private static bool CanOpenDiskImagesInApp =>
            SharedConfig.EnableDiskImageSupport && FeatureGate.IsUnlocked(PremiumFeature.DiskImageAnalysis);

        public static bool IsDiskImageFile(string path)
        {
            var extension = System.IO.Path.GetExtension(path);
            // Matching uses only the extension and ignores case, so a name ending in .VHDX counts.
            // A path without an extension yields an empty string and matches none of the entries.
            return new[] { ".omg", ".obk", ".vhd", ".vhdx", ".avhd", ".avhdx" }
                .Any(candidate => extension.Equals(candidate, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The application's own open flow for a file - the same as the Load
        /// Snapshot and Load Disk Image commands, idempotent for a file that is
        /// already loaded.
        ///
        /// When this returns false the caller leaves the file to the shell.
        /// </summary>
        public bool OpenFileInApp(string path)
        {
            // Snapshots are tried before disk images. Anything that is neither returns false and
            // is left to the shell.
            if (IsSnapshotOpenableInApp(path))
            {
                OpenSnapshotFile(path);
                return true;
            }

            if (IsDiskImageFile(path))
            {
                if (!CanOpenDiskImagesInApp)
                {
                    // A disk image the app cannot open goes to whatever app
                    // the machine defines for it.
                    return LongPathLauncher.OpenWithShell(path);
                }

                // Disk images that the app can open skip the shell, and the method reports true.
                OpenDiskImageFile(path);
                return true;
            }

            return false;
        }

        private void OpenSnapshotFile(string path)
        {
            if (FeatureGate.BlockedInFreeEdition(PremiumFeature.Snapshots))
            {
                return;
            }

            // The volume is looked up, loaded when missing, and looked up again. A second miss
            // means loading produced no volume, and the method ends. Example: opening a snapshot
            // that is already loaded finds it on the first lookup and skips the reload.
            if (LoadedVolumeOf(path, p => p.IsVirtualAndRootVolume) == null)
            {
                SharedConfig.AddNewAnalysisFile(path);
                LoadVirtualDrives();
                DiskCommanderContent.RefreshPaneSnapshots();
            }

            var snapshot = LoadedVolumeOf(path, p => p.IsVirtualAndRootVolume);
            if (snapshot == null)
            {
                return;
            }

            // A result page is shown only when the registry already holds an analysis about this
            // snapshot. Otherwise the snapshot is just loaded.
            if (Results.FindAbout(ResultKind.Analysis, snapshot) is { } result)
            {
                DiskCommanderContent.ShowResult(result);

                Main.Content.LoadKeptSnapshot(snapshot);
            }
        }

        private void OpenDiskImageFile(string path)
        {
            // Same pattern as for snapshots, with mounted image volumes: load only when missing,
            // then navigate to the image once it is found.
            if (LoadedVolumeOf(path, p => p.IsMountedImageVolume) == null)
            {
                SharedConfig.AddNewDiskImageFile(path);
                LoadDiskImageFiles();
            }

            var image = LoadedVolumeOf(path, p => p.IsMountedImageVolume);
            if (image != null)
            {
                DiskCommanderContent.Navigate(new LocationDestination(image));
            }
        }

        /// <summary>
        /// Searches all drives for the first one of the given kind whose database path equals the
        /// path, compared case-insensitively.
        /// </summary>
        private static FileObject LoadedVolumeOf(string path, Func<FileObject, bool> kind) =>
            FileObject.AllDrives.FirstOrDefault(p => kind(p) && string.Equals(p.AbstractRootVolume?.DatabasePath, path, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Save current Analysis to db file
        /// </summary>
        public void SaveAnalyzedDrive(FileObject folder = null)
        {
            if (FeatureGate.BlockedInFreeEdition(PremiumFeature.Snapshots))
            {
                return;
            }

            folder ??= SelectedFolder;

            // A missing or unanalyzed folder ends here without a dialog. The suggested file name
            // comes from the folder.
            if (folder?.IsFolderAnalyzed == true)
            {
                string file = FileDialogs.BrowseForFileToSave(folder.DefaultFileNameForAnalysis, null, Properties.Resources.MainWindow_SaveOneVirtualDrive_Title,
                    string.Format(Properties.Resources.MainWindow_LoadOneVirtualDrive_Filter, "oodc"), "oodc");

                if (!string.IsNullOrEmpty(file))
                {
                    folder.SaveAnalysisDataToDatabase(file);
                }
            }
        }

        /// <summary>
        /// Removes a drive, a mounted volume or disk image file from this app again.
        /// </summary>
        /// <param name="folder"></param>
        public void RemoveFile(FileObject folder)
        {
            // Only loaded snapshots and mounted images qualify. A placeholder of a remembered
            // drive is never removed here.
            if (folder == null || (!folder.IsVirtualAndRootVolume && !folder.IsMountedImageVolume) || RememberedDriveStore.GhostVolumeOf(folder) != null)
            {
                return;
            }

            var volume = folder.GetVolume;
            if (volume == null)
            {
                return;
            }

            var databasePath = volume.AbstractRootVolume?.DatabasePath;
            // Starts with the one volume. For a disk image it is widened below.
            var volumes = new[] { volume }.ToList();

            if (SharedConfig.EnableDiskImageSupport)
            {
                if (volume.IsDiskImage || volume.IsDiskBackup)
                {
                    // A disk image or backup is unloaded from the settings, and every mounted
                    // image volume loaded from the same database path is collected, so all volumes
                    // of one image file are removed together.
                    SharedConfig.UnloadDiskImageFile(databasePath);

                    if (!string.IsNullOrEmpty(databasePath))
                    {
                        volumes = FileObject.AllDrives.Where(p => p.IsMountedImageVolume && string.Equals(p.AbstractRootVolume?.DatabasePath, databasePath, StringComparison.OrdinalIgnoreCase)).ToList();
                    }
                }
                else if (volume.IsVirtual)
                {
                    SharedConfig.UnloadSnapshotFile(databasePath);
                }
                else
                {
                    // With disk image support on, a volume that is neither image, backup nor
                    // virtual ends the method with nothing changed. The branch below does the same
                    // for non-virtual volumes when support is off.
                    return;
                }
            }
            else
            {
                if (volume.IsVirtual)
                {
                    SharedConfig.UnloadSnapshotFile(databasePath);
                }
                else
                {
                    return;
                }
            }

            var selected = DiskCommanderContent.SelectedFolder;
            // Computed before the volumes are removed, while the selection can still be compared
            // against them.
            var removedLocationSelected = selected != null &&
                              volumes.Any(p => ReferenceEquals(selected, p) || selected.IsChildOf(p));

            // ToList takes a copy, so closing pages does not change the sequence being enumerated.
            foreach (var page in Results.Results.Where(page => page.Location != null &&
                          volumes.Any(p => ReferenceEquals(page.Location, p) || page.Location.IsChildOf(p))).ToList())
            {
                Results.Close(page);
            }

            foreach (var fileObject in volumes)
            {
                fileObject.RemoveVolume();
            }

            // The removed volumes are gone, items in the histories below them
            // must not stand around as dead entries.
            ForgetRemovedDrives();
            DiskCommanderContent.RefreshPaneSnapshots();

            // The tree expands the group that the removed volume belonged to, mounted drives or
            // loaded snapshots.
            if (volume.IsDiskImage || volume.IsDiskBackup)
            {
                DiskCommanderContent.DiskCommanderTree.ExpandSubRoot(FileObject.MountedDrives);
            }
            else if (volume.IsVirtual)
            {
                DiskCommanderContent.DiskCommanderTree.ExpandSubRoot(FileObject.LoadedSnapshots);
            }
            // The view falls back to the computer only when the selection was on or below a
            // removed volume.
            if (removedLocationSelected && FileObject.Computer != null)
            {
                DiskCommanderContent.OpenLocation(FileObject.Computer);
            }

            DiskCommanderNavigation.Update();
            DiskCommanderContent.NavigationBar.UpdateNavigationButtons();
        }

        // Wether at least one analyzed drive is available.
        public bool HasAnalyzedDrives => FileObject.AllDrives.Any(p => p.IsFolderAnalyzed);

        public void FindDuplicates()
        {
            // Hands the command on to the content control unchanged.
            DiskCommanderContent.FindDuplicates();
        }

        #region Help functions

        /// <summary>
        /// -1 marks the message as not yet registered. The first HelpInitialize replaces it with
        /// the registered ID.
        /// </summary>
        private static int WindowsMessageShowHelp = -1;

        private void HelpInitialize()
        {
            // RegisterWindowMessage returns the same ID for the same string everywhere in the
            // system, so one registration per process is enough.
            if (WindowsMessageShowHelp == -1)
            {
                WindowsMessageShowHelp = NativeMethods.RegisterWindowMessage("WM_SHOWHELP");
            }

            HelpProviderBase.ShowOnlineHelpCallback = ShowOnlineHelp;

            // Needs the window handle, so HelpInitialize is called from OnSourceInitialized.
            // Without an HwndSource no hook is added.
            var hwndSource = PresentationSource.FromVisual(this) as HwndSource;
            hwndSource?.AddHook(ShowHelp_WindowProc);
        }

        private static void ShowOnlineHelp(int helpID)
        {
            // Negative help IDs are clamped to 0 before the help opens.
            if (helpID < 0)
            {
                helpID = 0;
            }

            MelsaRa.Shared.Lib.Base.Online.GoID.OpenHelpID(helpID, null);
        }

        private static IntPtr ShowHelp_WindowProc(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam,
            ref bool handled)
        {
            // Click on (?) button in caption bar or press key 'F1' by user
            if ((msg == WindowsMessageShowHelp) || ((msg == 0x0100) && (wparam.ToInt32() == 0x0070)))
            {
                // The message is marked handled, so it goes no further. The return value is zero
                // in either case.
                HelpProviderBase.ShowOnlineHelpWnd(hwnd);
                handled = true;
            }

            return IntPtr.Zero;
        }

        #endregion

        #region Command methods

        /// <summary>
        /// The main menu bar, null while the edition has no menu bar - ValnoLio.
        /// </summary>
        internal MainMenuBar MainMenu { get; private set; }

        /// <summary>
        /// Puts the main menu bar into the custom title bar, in front of the
        /// window title.
        /// </summary>
        private void InstallMainMenu()
        {
            // A second call returns at once. The IsValnoLio edition gets no menu bar, and MainMenu
            // stays null.
            if (MainMenu != null || Edition.IsValnoLio)
            {
                return;
            }

            // The title element must sit directly inside a DockPanel. With any other template the
            // menu bar is not installed.
            if (Template?.FindName("PART_TITLE", this) is not FrameworkElement titleElement ||
                titleElement.Parent is not DockPanel titleBar)
            {
                return;
            }

            var menuBar = new MainMenuBar();
            DockPanel.SetDock(menuBar, Dock.Left);
            // Inserted at the title's index, so it docks left ahead of the title.
            titleBar.Children.Insert(titleBar.Children.IndexOf(titleElement), menuBar);
            MainMenu = menuBar;

            // The title is recentered whenever the bar, the menu bar or the
            // title text changes.
            if (titleElement is TextBlock titleText)
            {
                titleBar.SizeChanged += (_, _) => CenterTitle(titleBar, titleText);
                menuBar.SizeChanged += (_, _) => CenterTitle(titleBar, titleText);
                DependencyPropertyDescriptor.FromProperty(TextBlock.TextProperty, typeof(TextBlock))
                    .AddValueChanged(titleText, (_, _) => CenterTitle(titleBar, titleText));
            }
        }

        /// <summary>
        /// Centers the title in the bar while there is room for it, else it
        /// slips right next to the menu bar it would otherwise cover.
        /// </summary>
        private static void CenterTitle(DockPanel bar, TextBlock title)
        {
            // Adds up the desired widths of the visible children placed before the title in the
            // bar; these are the elements docked to its left.
            var docked = 0.0;

            foreach (UIElement child in bar.Children)
            {
                if (child.Visibility != Visibility.Collapsed && !ReferenceEquals(child, title) &&
                    bar.Children.IndexOf(child) < bar.Children.IndexOf(title))
                {
                    docked += child.DesiredSize.Width;
                }
            }

            // The full width comes from the bar's parent when that is a FrameworkElement, so the
            // title centers over the whole window rather than over the bar alone.
            var windowWidth = bar.Parent is FrameworkElement parent ? parent.ActualWidth : bar.ActualWidth;

            // The width of the title text as it is rendered.
            var formatted = new FormattedText(
                title.Text ?? string.Empty,
                System.Globalization.CultureInfo.CurrentUICulture,
                title.FlowDirection,
                new Typeface(title.FontFamily, title.FontStyle, title.FontWeight, title.FontStretch),
                title.FontSize,
                title.Foreground,
                VisualTreeHelper.GetDpi(title).PixelsPerDip);
            // Measured with the title's own font, culture and DPI, and rounded up to whole units.
            var titleWidth = Math.Ceiling(formatted.WidthIncludingTrailingWhitespace);

            var available = bar.ActualWidth - docked;
            var centered = (windowWidth - titleWidth) / 2 - docked;
            // Example: window 1000, title 200, docked 300, bar 900. That gives available 600,
            // centered 100 and limit 400, so the margin is 100. With 500 docked, centered is -100
            // and the margin clamps to 0, right next to the menu bar.
            var margin = Math.Max(0, Math.Min(centered, available - titleWidth));

            // Differences below half a unit are ignored, so repeated size events leave the margin
            // alone.
            if (Math.Abs(title.Margin.Left - margin) >= 0.5)
            {
                title.Margin = new Thickness(margin, 0, 0, 0);
            }
        }

        #endregion

        #region Property processing

        public void UpdateRemoteStorages()
        {
            // Nothing is reopened when UpdateRemoteStorages returns false.
            if (!FileObject.UpdateRemoteStorages(SelectedFolder))
            {
                return;
            }

            // The remote storages location, or the computer, is opened again
            // so a storage added afterwards shows up.
            var location = FileObject.RemoteStoragesGroup ?? FileObject.Computer;
            if (location != null)
            {
                DiskCommanderContent.OpenLocation(location);
            }
        }

        public FileObject SelectedTreeFileObject => DiskCommanderContent?.DiskCommanderTree?.SelectedItem;

        public bool StartScan(FileObject selectedFolder = null, bool forceAnalysis = false, bool useVolumeOrSubRoot = false, bool offerElevation = true)
        {
            // Returns true once the scan was handed to the folder, and false at any guard. The
            // IsValnoLio edition never starts a scan here.
            if (Edition.IsValnoLio)
            {
                return false;
            }

            if (selectedFolder == null)
            {
                // Without an explicit folder, the content's selection is used, then the tree
                // selection. When both are null, nothing starts.
                selectedFolder = DiskCommanderContent?.SelectedFolder ?? SelectedTreeFileObject;
                if (selectedFolder == null)
                {
                    return false;
                }
            }

            // Network drive analysis is checked against the folder and every ancestor, so a folder
            // deep inside a network share is gated as well.
            if (IsUnderNetworkDrives(selectedFolder) && FeatureGate.BlockedInFreeEdition(PremiumFeature.NetworkDriveAnalysis))
            {
                return false;
            }

            if (useVolumeOrSubRoot && selectedFolder.IsRemote && !selectedFolder.IsRemoteConnection)
            {
                // An object inside a remote file system is analyzed through its
                // whole connection.
                selectedFolder = selectedFolder.RemoteConnectionNode ?? selectedFolder;
            }

            // Example: a folder deep inside a drive, with useVolumeOrSubRoot, starts the scan at
            // the drive or sub-root. When no such node is found, the folder itself is kept.
            if (useVolumeOrSubRoot && !selectedFolder.IsVolumeOrSubRoot)
            {
                selectedFolder = selectedFolder.GetVolumeOrSubRoot ?? selectedFolder;
            }

            // A folder already being scanned, or with a scan running or scheduled below it, is not
            // started again.
            if (selectedFolder.IsScanRunningOrScheduled || selectedFolder.IsScanRunningOrScheduledBelow)
            {
                return false;
            }

            // Archives, archive entries and the remote storages group are never scanned.
            if (selectedFolder.IsArchiveOrArchiveEntry || selectedFolder.IsRemoteStorages)
            {
                return false;
            }

            if (selectedFolder.IsRemote && RemoteStorageAccess.BlockedInFreeEdition())
            {
                return false;
            }

            // Remote folders may still be declined at the cost question, after the free edition
            // check.
            if (selectedFolder.IsRemote && !ConfirmRemoteAnalysisCost(selectedFolder))
            {
                return false;
            }

            // ScanUpdate receives the progress callbacks of this scan.
            selectedFolder?.StartScan(ScanUpdate, forceAnalysis);

            if (offerElevation)
            {
                // Qualifies the entire analysis, because other locations may be
                // running too - 'SelectedFolder' could be a completely different one.

                DiskCommanderContent?.ShowElevationHintFor(selectedFolder);
            }

            // Content and progress are refreshed right away, without waiting for the first
            // callback.
            UpdateContent(UpdateContentFlags.All);

            UpdateAllScanProgressControls();

            return true;
        }

        /// <summary>
        /// An Amazon S3 listing is billed per request - walking a bucket with
        /// a couple of million objects turns into a real cost. Confirmed once
        /// per session and connection, kept in memory only.
        /// </summary>
        private static readonly HashSet<Guid> RemoteAnalysisCostConfirmed = new();

        private static bool ConfirmRemoteAnalysisCost(FileObject folder)
        {
            // Only S3 connections that are not yet confirmed are asked. A null connection and
            // every other kind pass.
            var connection = folder.RemoteStorageConnection;
            if (connection == null || !connection.IsS3 || RemoteAnalysisCostConfirmed.Contains(connection.Id))
            {
                return true;
            }

            if (MessageBoxEx.Show(
                    Properties.Resources.RemoteAnalysis_CostHint,
                    Properties.Resources.RemoteAnalysis_Title,
                    MessageBoxButton.OKCancel,
                    MessageBoxImage.Information,
                    false) != MessageBoxResult.OK)
            {
                // Cancelling stores nothing, so the next attempt on this connection asks again.
                return false;
            }

            // Keyed by connection Id for the rest of the process, and not written anywhere.
            RemoteAnalysisCostConfirmed.Add(connection.Id);
            return true;
        }

        /// <summary>
        /// After a restart with administrator privileges the analysis that was
        /// running is resumed: its target is selected again, the analysis is
        /// started, the tab that was open is shown again and a pending search
        /// is run.
        /// </summary>
        public void ResumeScanAfterElevation()
        {
            try
            {
                // The folder comes from the stored target. When it no longer resolves, nothing is
                // selected and no analysis starts, but the stored tab and search query are still
                // restored below.
                var target = App.TakeResumeScanTarget();
                var tab = App.TakeResumeScanTab();

                var folder = ScanResumeTarget.Resolve(target);
                if (folder != null)
                {
                    Log?.Info("Resuming the analysis at '{0}' after the restart with administrator privileges", target);

                    DiskCommanderContent.SelectFolder(folder, Main.Content.SelectedFolderSourceType.TreeView);
                }
                else if (!string.IsNullOrEmpty(target))
                {
                    Log?.Info("Resuming the analysis at '{0}' is not possible: the item no longer exists", target);
                }

                // The page is resolved against the selection as it stands after the step above,
                // which may be the resumed folder.
                var resultPage = ScanResumeTarget.ResolvePage(tab, DiskCommanderContent.SelectedFolder);

                // ValnoLio has no result pages.
                var analysis = folder != null && !Edition.IsValnoLio
                    ? Results.Start(ResumedResultKind(resultPage), folder, ResultParameters.None)
                    : null;
                if (analysis != null)
                {
                    DiskCommanderContent.RunResult(analysis);
                }

                // The view navigates only when the resolved page is not the one the started
                // analysis already shows.
                if (resultPage != null && !Equals(resultPage, analysis?.Destination))
                {
                    DiskCommanderContent.Navigate(resultPage);
                }

                var query = App.TakeResumeSearchQuery();
                // A stored query opens the search after the page handling, with the query filled
                // in.
                if (!string.IsNullOrEmpty(query))
                {
                    Log?.Info("Resuming the search for '{0}' after the restart with administrator privileges", query);

                    DiskCommanderContent.ShowSearch(query, true);
                }
            }
            catch (Exception ex)
            {
                MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Error(nameof(ResumeScanAfterElevation), ex);
            }
        }

        /// <summary>
        /// The result kind a resumed tab reopens as - always an analysis, which
        /// is what was running when the restart happened.
        /// </summary>
        private static ResultKind ResumedResultKind(Destination destination) =>
            ResultKind.Analysis;

        private static bool IsUnderNetworkDrives(FileObject fileObject)
        {
            // The folder itself counts as well as every ancestor up to the root.
            for (var current = fileObject; current != null; current = current.Parent)
            {
                if (current.IsNetworkDrives)
                {
                    return true;
                }
            }

            return false;
        }

        private void ScanUpdate(FileObject.ScanProgressState.StateType stateType)
        {
            lock (_scanUpdateLock)
            {
                // Start, Cancelled and Finished refresh everything, while InProgress refreshes
                // only the status bar, so frequent progress ticks stay cheap. Cancelled and
                // Finished also clean up the progress throttler.
                if (stateType == FileObject.ScanProgressState.StateType.Start)
                {
                    UpdateContent(UpdateContentFlags.All);
                }
                else if (stateType == FileObject.ScanProgressState.StateType.InProgress)
                {
                    UpdateContent(UpdateContentFlags.StatusBar);
                }
                else if (stateType == FileObject.ScanProgressState.StateType.Cancelled)
                {
                    UpdateContent(UpdateContentFlags.All);
                    FileObject.CleanupProgressUpdateThrottler();
                }
                else if (stateType == FileObject.ScanProgressState.StateType.Finished)
                {
                    UpdateContent(UpdateContentFlags.All);
                    FileObject.CleanupProgressUpdateThrottler();
                }

                UpdateAllScanProgressControls();

                // Once all analyses have finished or were cancelled, the
                // elevation hint goes away.
                if (stateType == FileObject.ScanProgressState.StateType.Finished ||
                    stateType == FileObject.ScanProgressState.StateType.Cancelled)
                {
                    if (!FileObject.IsAnyScanRunningOrScheduled)
                    {
                        Dispatcher.BeginInvoke(() =>
                        {
                            // Checked again inside the dispatcher turn, since another scan may
                            // have started between queuing and running. In that case the hint
                            // stays.
                            if (!FileObject.IsAnyScanRunningOrScheduled)
                            {
                                DiskCommanderContent?.HideElevationHint();
                            }
                        });
                    }
                }

                // Only controls that have already been built are notified. Unbuilt ones are
                // skipped.
                DiskCommanderContent?.DuplicatesWizardControlIfBuilt?.NotifyScanStateChanged();

                DiskCommanderContent?.SnapshotsControlIfBuilt?.NotifyScanStateChanged();

            }
        }

        private void UpdateAllScanProgressControls()
        {
        }

        /// <summary>
        /// Cancels all running or scheduled jobs.
        /// Asks which ones when there is more than the selected one.
        /// </summary>
        public void CancelRunningScans()
        {
            var queuedAndRunning = FileObject.GetQueuedAndRunningCount();
            var selectedIsRunning = SelectedFolder?.IsScanRunningOrScheduled ?? false;

            // With more than one job, the dialog decides. Example: three jobs, the user picks
            // current, but the selected folder is idle, so all three are cancelled. With one job
            // or none, all runs are cancelled without a dialog.
            if (queuedAndRunning > 1)
            {
                var signaler = new CancelAnalysisDialog(queuedAndRunning);
                // A dismissed dialog cancels nothing.
                if (!signaler.ShowDialog().GetValueOrDefault())
                {
                    return;
                }

                if (signaler.CancelForCurrent && selectedIsRunning)
                {
                    SelectedFolder?.CancelRun();
                }
                else
                {
                    FileObject.CancelAllRuns();
                }

                return;
            }

            FileObject.CancelAllRuns();
        }

        public void CancelScan()
        {
            var queuedAndRunning = FileObject.GetQueuedAndRunningCount();

            // With more than one job, all runs or only the current one are cancelled, as chosen in
            // the dialog. Nothing is cancelled when the dialog is dismissed or neither choice is
            // set. With one job or none, only the selected folder's run is cancelled.
            if (queuedAndRunning > 1)
            {
                var signaler = new CancelAnalysisDialog(queuedAndRunning);
                if (signaler.ShowDialog().GetValueOrDefault())
                {
                    if (signaler.CancelForAll)
                    {
                        FileObject.CancelAllRuns();
                    }
                    else if (signaler.CancelForCurrent)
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

        public void UpdateContent(UpdateContentFlags flags = UpdateContentFlags.All)
        {
            // Each flag is tested separately, so callers can combine them. The status bar is
            // always updated first.
            if (flags.HasFlag(UpdateContentFlags.StatusBar))
            {
                UpdateStatusBar();
            }

            if (flags.HasFlag(UpdateContentFlags.Navigation))
            {
                DiskCommanderNavigation.Update();
            }

            if (flags.HasFlag(UpdateContentFlags.NavigationButtons))
            {
                DiskCommanderContent.NavigationBar.UpdateNavigationButtons();
            }

            if (flags.HasFlag(UpdateContentFlags.ItemSource))
            {
                DiskCommanderContent.UpdateItemSource();
            }
        }

        public void UpdateContent()
        {
            UpdateContent(UpdateContentFlags.All);
        }

        public FileObject SelectedFolder => DiskCommanderContent.SelectedFolder;

        public void UpdateStatusBar()
        {
            // On the UI thread the update runs at once. From any other thread it is queued on the
            // dispatcher.
            if (Dispatcher.CheckAccess())
            {
                UpdateStatusBarInternal();
            }
            else
            {
                Dispatcher.BeginInvoke(UpdateStatusBarInternal);
            }
        }

        private void UpdateStatusBarInternal()
        {
            var visibleItems = GetVisibleItemsOfCurrentDataGrid();
            var selectedItemsCount = GetSelectedItemsOfCurrentDataGrid();

            // Both counts may be null, meaning no count is shown for this page or selection.
            StatusBarControl.Show(visibleItems, selectedItemsCount);

            // The selected size is computed only when the data grid reports a selection. Otherwise
            // null is passed.
            StatusBarControl.ShowSelectedSize(selectedItemsCount > 0
                ? DiskCommanderContent.PrimarySelectedDataGrid?.SelectedItems
                : null);

            StatusBarControl.ShowDriveSpace(DriveShownByPage());

            DiskCommanderContent.SecondaryPane?.UpdateStatus();

            // The search scope mirrors the pane the control bar acts for.
            DiskCommanderContent.UpdateSearchScope();

            // The analysis page's callback, when set, runs after all shared status fields have
            // been filled.
            AnalysisStatusCallback?.Invoke();
        }

        /// <summary>
        /// Called from <see cref="UpdateStatusBarInternal"/> so the analysis
        /// page can push an analysis of its own into the same status bar.
        /// </summary>
        public Action AnalysisStatusCallback;

        /// <summary>
        /// The drive space of the page on display: a location page and an
        /// analysis show the selected folder's drive, all other pages none.
        /// </summary>
        private FileObject DriveShownByPage()
        {
            // Location pages and analysis results show the selected folder's drive. Home, other
            // results and every other page return null.
            var destination = DiskCommanderContent.CurrentDestination;

            if (destination is LocationDestination)
            {
                return SelectedFolder;
            }

            if (destination is ResultDestination { Kind: ResultKind.Analysis })
            {
                return SelectedFolder;
            }

            return null;
        }

        /// <summary>
        /// Gets the marked or selected items of the current datagrid.
        /// </summary>
        /// <returns></returns>
        private long? GetSelectedItemsOfCurrentDataGrid()
        {
            // A count exists only when the selection came from the data grid. A tree selection
            // gives null.
            if (DiskCommanderContent.PrimarySelectedDataGrid != null && DiskCommanderContent.SelectedFolderSource == Main.Content.SelectedFolderSourceType.DataGrid)
            {
                return DiskCommanderContent.PrimarySelectedDataGrid.SelectedItems?.Count;
            }

            return null;
        }

        /// <summary>
        /// How many items of the shown page are visible - a folder's location
        /// list, the files in use, the marked files, a comparison or one of the
        /// analysis lists. Other pages have no count.
        /// </summary>
        private long? GetVisibleItemsOfCurrentDataGrid()
        {
            // With no folder selected, no page gets a count.
            if (SelectedFolder == null)
            {
                return null;
            }

            // The status bar counts the rows the quick filter leaves on display,
            // not the full list below it.
            if (DiskCommanderContent.ActiveQuickFilterVisibleCount is { } filtered)
            {
                return filtered;
            }

            switch (DiskCommanderContent.CurrentDestination)
            {
                case LocationDestination:
                    // The count is null while children are read in the background. Otherwise it
                    // counts the children without sub-roots.
                    return SelectedFolder.ShouldReadChildrenInBackground
                        ? null
                        : SelectedFolder.ChildrenWithoutSubRoots?.Count;

                case ResultDestination { Kind: ResultKind.FilesInUse }:
                    return DiskCommanderContent.OpenFilesControl.DataGrid?.Items.Count;

                case ResultDestination { Kind: ResultKind.Marked }:
                    return FileObject.MarkedFileObjects?.Count;

                case ResultDestination { Kind: ResultKind.Comparison }:
                    return DiskCommanderContent.SnapshotsControl.DataGrid?.Items.Count;

                case ResultDestination { Kind: ResultKind.Analysis, Lens: AnalysisLens.LargestFiles }:
                    return SelectedFolder.LargestFilesStatsCount;

                case ResultDestination { Kind: ResultKind.Analysis, Lens: AnalysisLens.LargestFolders }:
                    return SelectedFolder.LargestFolderStatsCount;

                case ResultDestination { Kind: ResultKind.Analysis, Lens: AnalysisLens.FileTypes }:
                    return SelectedFolder.FileTypeStatsCount;

                default:
                    return null;
            }
        }

        /// <summary>
        /// Static callback method list for update the visual resources.
        /// </summary>
        private static List<Action> ToggleResourceShemeCallbackList = [];

        /// <summary>
        /// Adds static callback method into list cause of toggle windows resource scheme.
        /// </summary>
        /// <param name="func"></param>
        public static void AddToggleResourceShemeCallback(Action func)
        {
            // A delegate already in the list is not added again. Delegate equality compares target
            // and method, so the same method of the same object registers once.
            if (!ToggleResourceShemeCallbackList.Contains(func))
            {
                ToggleResourceShemeCallbackList.Add(func);
            }
        }

        /// <summary>
        /// Executes all registered static callback functions in list.
        /// </summary>
        private static void ExecuteToggleResourceShemeCallback()
        {
            // Callbacks run in registration order on the calling thread.
            foreach (var func in ToggleResourceShemeCallbackList)
            {
                func.Invoke();
            }
        }

        /// <summary>
        /// Created on the first theme switch, which happens in the constructor, and reused from
        /// then on.
        /// </summary>
        ResDictSwitch ResDictSwitch = null;

        /// <summary>
        /// Show right visual resources.
        /// </summary>
        public void ToggleResourceSheme()
        {
            // Use try to avoid exceptions if the visuals did not get ready
            try
            {
                // Resource dictionaries of the UI library and the registration wizard
                List<string> ResDictFolders = [
                        "pack://application:,,,/MelsaRa.DiskCommander.LibUI;component/ResourceDictionaries/",
                        "pack://application:,,,/MelsaRa.License.RegWizardLib;component/UIElements/ResourceDictionaries/"
                    ];

                // Both dictionary folders are handed over when the switch is created. Later calls
                // reuse the same switch and its folder list.
                ResDictSwitch ??= new ResDictSwitch(this, ResDictFolders);

                // Toggle resource, apply dark or light theme
                if (ResDictSwitch.ToggleResourceSheme(SharedConfig.UserSettings.AppViewMode))
                {
                    // The registered callbacks run only when the switch returns true for the
                    // configured view mode.
                    ExecuteToggleResourceShemeCallback();
                }
            }
            catch
            {
                // ignored
            }
        }
        #endregion

        protected override void OnSourceInitialized(EventArgs e)
        {
            // The window handle exists from here on, so the message hooks, the saved placement and
            // the help hook are set up in this method.
            base.OnSourceInitialized(e);

            this.InitMaximizeWindow();
            this.InitSingleInstance();
            this.InitSnapLayout();

            InitializeUpdateDrives();

            // The saved placement is applied only when a non-empty string was stored.
            if (!string.IsNullOrEmpty(SharedConfig.UserSettings.WindowPosition))
            {
                MainWindowEx.SetPlacement(this, SharedConfig.UserSettings.WindowPosition, false);
            }

            HelpInitialize();
        }

        public void InitializeUpdateDrives()
        {
            // Without an HwndSource no hooks are added, and neither device changes nor close
            // requests are seen.
            if (PresentationSource.FromVisual(this) is HwndSource hwndSource)
            {
                hwndSource.AddHook(UpdateDrives_WndProc);
                hwndSource.AddHook(CloseRequests_WndProc);
            }
        }

        const int WM_DEVICECHANGE = 0x0219;

        IntPtr UpdateDrives_WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_DEVICECHANGE)
            {
                // Every device change message triggers a full drive refresh, and the message is
                // marked handled.
                UpdateDrives();

                handled = true;
            }

            return IntPtr.Zero;
        }

        // Requests to close the application are logged here before the
        // window's own closing handler runs.
        const int WM_CLOSE = 0x0010;
        const int WM_QUERYENDSESSION = 0x0011;
        const int WM_ENDSESSION = 0x0016;
        const int WM_SYSCOMMAND = 0x0112;
        const int SC_CLOSE = 0xF060;

        private static IntPtr CloseRequests_WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam,
            ref bool handled)
        {
            switch (msg)
            {
                case WM_CLOSE:
                    Log?.Info("Main window: WM_CLOSE received");
                    break;

                // System command values carry internal flags in their low four bits, so wParam is
                // masked before it is compared with SC_CLOSE.
                case WM_SYSCOMMAND when (wParam.ToInt64() & 0xFFF0) == SC_CLOSE:
                    Log?.Info("Main window: SC_CLOSE received (title bar, system menu or Alt+F4)");
                    break;

                case WM_QUERYENDSESSION:
                case WM_ENDSESSION:
                    Log?.Info("Main window: {0} received (lParam 0x{1:X})", msg == WM_QUERYENDSESSION ? "WM_QUERYENDSESSION" : "WM_ENDSESSION", lParam.ToInt64());
                    break;
            }

            // Never marks a message handled, so the normal close processing, including
            // Window_Closing, continues after the log line.
            return IntPtr.Zero;
        }
    }
}
