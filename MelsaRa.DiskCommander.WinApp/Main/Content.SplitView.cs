/*
 * Runs the second file pane beside the primary content in split view. It creates that pane on
 * first use, picks and restores its starting folder, and tracks which pane is active. It also
 * keeps result pages' ShownIn marks, the tree, toolbars and status bar in step with that pane.
 * Mouse presses and keyboard focus inside the tab control pick the active pane by walking up the
 * element trees, and every change of active pane ends in AfterActivePaneChanged. SwapPanes trades
 * folders or result pages between the panes, and OtherPaneFolder gives commands a target in the
 * inactive pane. The same part also shows and sizes the navigation tree and saves split view and
 * tree settings to SharedConfig.UserSettings.
 */
using MelsaRa.DiskCommander.WinApp.Helpers;
using MelsaRa.DiskCommander.WinApp.Logic.Duplicates;
using MelsaRa.DiskCommander.WinApp.Logic.Navigation;
using MelsaRa.DiskCommander.WinApp.Logic.Results;
using MelsaRa.DiskCommander.WinApp.UI;
using MelsaRa.DiskCommander.WinApp.UI.MainControls;
using MelsaRa.Shared.Lib.UI.Controls;
using MelsaRa.DiskCommander.LibEngine.Configuration;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MelsaRa.DiskCommander.WinApp.Main;

public partial class Content : UserControl, INotifyPropertyChanged
{
    #region Secondary Pane

    /// <summary>
    /// Marked results are looked up by kind alone, with no parameters. Other kinds first try
    /// FindAround with the page the pane already shows, then FindAbout the folder. With no page the
    /// pane just browses the folder, and a page already shown in the primary pane activates that
    /// pane instead of opening the page a second time.
    /// </summary>
    private void ShowSecondaryEntry(ResultDestination destination, FileObject folder)
    {
        ResultRegistry registry = MainWindow.Instance?.Results;
        ResultPage page = destination.Kind == ResultKind.Marked
            ? registry?.Find(ResultKind.Marked, null, ResultParameters.None)
            : registry?.FindAround(destination.Kind, folder, _secondaryPane?.ShownResult) ?? registry?.FindAbout(destination.Kind, folder);
        if (page == null)
        {
            _secondaryPane?.NavigateTo(folder);
            return;
        }
        if (page.ShownIn == FilePane.Primary)
        {
            ActivatePane(FilePane.Primary);
            return;
        }
        ShowInSecondary(page, destination, folder);
    }

    private void SyncSecondaryMarks()
    {
        if (_secondaryPane == null || MainWindow.Instance?.Results is not ResultRegistry registry) return;
        // Secondary marks go through MarkShown with no kind, folder or page first, so the pane's
        // own page is claimed again below only if it still qualifies.
        MarkShown(registry.Results, FilePane.Secondary, null, null, null);
        if (IsSplitView)
        {
            ResultPage page = _secondaryPane.ShownResult;
            if (page != null)
            {
                // The page keeps its claim only while the registry still holds it and no pane has
                // marked it. Otherwise the pane goes back to the page's location, or to its own
                // folder when the page has none, after SecondaryFolderStillThere has checked that
                // folder.
                if (registry.Results.Contains(page) && page.ShownIn is null)
                    page.ShownIn = FilePane.Secondary;
                else
                    _secondaryPane.NavigateTo(SecondaryFolderStillThere(page.Location ?? _secondaryPane.Folder));
            }
        }
        // Runs even when split view is off, so hiding the pane also refreshes the marks.
        UpdateCurrentMarks();
    }

    // The folder the secondary pane was kept to, or one still on the tree - the secondary
    // pane is never left showing a folder that does not exist.
    internal FileObject SecondaryFolderStillThere(FileObject wanted)
    {
        // Example: a wanted folder on a drive that is no longer in AllDrives gives the first local
        // drive instead. If LocalDrives has no subfolders, the result is null.
        FileObject volume = wanted?.GetVolume;
        if (volume != null && FileObject.AllDrives.Contains(volume))
            return wanted;
        return FileObject.LocalDrives?.SubFolders?.Count > 0
            ? FileObject.LocalDrives.SubFolders[0]
            : null;
    }

    internal void MoveSecondaryOutOf(FileObject root)
    {
        // Callers may be off the UI thread, so the call is re-entered on the dispatcher and waits
        // for it.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(() => MoveSecondaryOutOf(root));
            return;
        }
        // Only a pane whose folder is a child of root is moved; the pane then shows root inside
        // its result view.
        if (_secondaryPane?.Folder is { } shown && shown.IsChildOf(root))
            _secondaryPane.ShowFolderInResult(root);
    }

    /// <summary>
    /// _secondaryFolderBefore holds the previous folder and is replaced by the current one on each
    /// call. A volume holding an unread kept analysis gets ReleaseReadAside only once the pane
    /// shows neither that volume nor anything under it. Example: D:\a to D:\b keeps D, and D:\a to
    /// C:\ releases D.
    /// </summary>
    private void ReleaseKeptLeftBySecondary()
    {
        FileObject keptLeft = _secondaryFolderBefore;
        FileObject shown = _secondaryPane?.Folder;
        _secondaryFolderBefore = shown;
        FileObject volume = keptLeft?.GetVolume;
        if (volume != null && volume.IsUnreadKeptAnalysis && (shown == null || !shown.IsSameOrChildOf(volume)))
            volume.ReleaseReadAside();
    }

    /// <summary>
    /// Clears the secondary pane's marks when it leaves a result view, then resyncs the UI for the
    /// active pane.
    /// </summary>
    private void SecondaryLeftResult()
    {
        if (MainWindow.Instance?.Results is { } registry)
            MarkShown(registry.Results, FilePane.Secondary, null, null, null);
        AfterActivePaneChanged();
    }

    #endregion

    #region Split View

    private void Init_SplitView()
    {
        TabControl_Content.SecondaryPaneShare = SharedConfig.UserSettings.SplitViewSecondaryShare;
        // Preview (tunneling) events reach FollowPane before the inner controls handle the click
        // or focus change.
        TabControl_Content.PreviewMouseDown += SplitView_PreviewMouseDown;
        TabControl_Content.PreviewGotKeyboardFocus += SplitView_PreviewGotKeyboardFocus;
        // Split view comes back only when it was saved as shown and Edition.IsValnoLio is false;
        // otherwise only the navigation state is set to off.
        if (SharedConfig.UserSettings.ShowSplitView && !Edition.IsValnoLio)
            ShowSplitView(true);
        else
            DiskCommanderNavigation.ShowSplitViewState(false);
    }

    internal void ShowSplitView(bool show)
    {
        if (Edition.IsValnoLio)
            show = false;
        // The pane is created on first show and kept while hidden, so showing it again keeps its
        // folder.
        if (show && _secondaryPane == null)
            CreateSecondaryPane();
        TabControl_Content.IsSecondaryPaneVisible = show;
        SharedConfig.UserSettings.ShowSplitView = show;
        // A hidden secondary pane can't stay active, so Primary takes over.
        if (!show)
            ActivePane = FilePane.Primary;
        // With split view off, this passes null to WatchSecondaryFolder.
        WatchSecondaryFolder();
        SyncSecondaryMarks();
        DiskCommanderNavigation.ShowSplitViewState(show);
        AfterActivePaneChanged();
    }

    internal void ToggleSplitView() => ShowSplitView(!IsSplitView);

    private void CreateSecondaryPane()
    {
        _secondaryPane = new SecondaryFilePane();
        string savedMode = SharedConfig.UserSettings.SplitViewSecondaryViewMode;
        // An empty saved secondary view mode falls back to the last view mode chosen in the
        // primary pane.
        _secondaryPane.Grid.ViewMode = SavedViewMode(string.IsNullOrEmpty(savedMode) ? SharedConfig.UserSettings.LastSelectedViewMode : savedMode);
        _secondaryPane.ResultEntryRequested = ShowSecondaryEntry;
        _secondaryPane.ResultLeft += SecondaryLeftResult;
        _secondaryPane.Header.ChangeRequested += ResultHeader_ChangeRequested;
        // Handlers are wired before the first NavigateTo, so that first navigation already runs
        // this folder-change path.
        _secondaryPane.FolderChanged += () =>
        {
            WatchSecondaryFolder();
            ReleaseKeptLeftBySecondary();
            SecondaryFolderChanged?.Invoke(this, System.EventArgs.Empty);
            // The tree and chrome are resynced only when the secondary pane is active.
            if (IsSecondaryActive)
                AfterActivePaneChanged();
        };
        TabControl_Content.SecondaryPaneContent = _secondaryPane;
        _secondaryPane.NavigateTo(InitialSecondaryFolder());
    }

    /// <summary>
    /// Covers a pane created before any drive existed, when the fallback was null. It acts only
    /// while split view is on and the pane still has no folder.
    /// </summary>
    internal void OpenSecondaryPaneOnceDrivesAreIn()
    {
        if (IsSplitView && _secondaryPane.Folder == null)
            _secondaryPane.NavigateTo(InitialSecondaryFolder());
    }

    // Saved path first; a network home waits for NetworkFolders.FindAsync every restart, so
    // fallback sits in, and a find that comes back after the user has steered the pane away
    // is dropped.
    private FileObject InitialSecondaryFolder()
    {
        string home = SharedConfig.UserSettings.SplitViewSecondaryPath;
        bool isNetworkHome = NetworkFolders.IsNetworkAddress(home);
        // A local saved path is used only when it exists on disk and the Computer tree can find
        // it. Network paths skip this check and go to the async restore.
        if (!string.IsNullOrEmpty(home) && !isNetworkHome
            && MelsaRa.Shared.FileSystem.Abstraction.System.AbstractOperations.DirectoryExists(home))
        {
            FileObject stored = FileObject.Computer?.Find(home);
            if (stored != null)
                return stored;
        }
        FileObject fallback = FallbackSecondaryFolder();
        // The task is not awaited; the pane starts on the fallback and may be moved when the find
        // returns.
        if (isNetworkHome)
            RestoreSecondaryNetworkFolderAsync(home, fallback);
        return fallback;
    }

    private async Task RestoreSecondaryNetworkFolderAsync(string path, FileObject fallback)
    {
        FileObject folder = await NetworkFolders.FindAsync(path, HomeFolders.NetworkTimeout);
        // The pane moves only if the found item is a folder, split view is still on, and the pane
        // is still on the fallback showing a location or nothing.
        if (folder != null && !folder.IsFile && IsSplitView && _secondaryPane.Folder == fallback && _secondaryPane.Destination is LocationDestination or NoDestination)
            _secondaryPane.NavigateTo(folder);
    }

    // The folder the primary pane is showing, else the first local drive; null when there is
    // no drive yet - OpenSecondaryPaneOnceDrivesAreIn opens the pane once there is one.
    private FileObject FallbackSecondaryFolder()
    {
        FileObject selected = SelectedFolder;
        // Drive roots and files are skipped.
        if (selected is { IsFolder: true, IsRoot: false })
            return selected;
        return FileObject.LocalDrives?.SubFolders?.Count > 0
            ? FileObject.LocalDrives.SubFolders[0]
            : null;
    }

    internal void WatchSecondaryFolder()
    {
        // The secondary folder is watched only in split view, and the primary folder is watched
        // again on every call.
        FileObject.WatchSecondaryFolder(IsSplitView ? _secondaryPane.Folder : null);
        FileObject.WatchSelectedFolder(SelectedFolder);
    }

    internal void ActivatePane(FilePane pane)
    {
        // Outside split view every request becomes Primary; the early return skips a resync when
        // nothing changes.
        if (!IsSplitView)
            pane = FilePane.Primary;
        if (ActivePane == pane)
            return;
        ActivePane = pane;
        AfterActivePaneChanged();
    }

    internal void SwitchPane()
    {
        if (!IsSplitView)
            return;
        if (ActivePane == FilePane.Primary)
        {
            ActivatePane(FilePane.Secondary);
            // Focus moves after ActivePane is set, so the FollowPane call raised by that focus
            // change finds the pane already active and does nothing.
            _secondaryPane.FocusList();
        }
        else
        {
            ActivatePane(FilePane.Primary);
            PrimarySelectedDataGrid?.FocusShownView();
        }
    }

    // Synchronizes chrome and navigation with the pane that just took over.
    private void AfterActivePaneChanged()
    {
        UpdateCurrentMarks();
        SyncTreeWithActivePane();
        ShowActivePaneStrips();
        UpdatePageToolbar();
        // When commands target a search result, the search field shows that page's query key.
        if (CommandDestination is ResultDestination { Kind: ResultKind.Search } && SearchControl.ResultPage is { } searchPage)
        {
            SearchControl.EnsureQueryField(DiskCommanderNavigation.SearchField);
            SearchControl.ShowQueryInField(searchPage.Parameters.Key);
        }
        DiskCommanderNavigation.UpdateResultLifecycle(CommandDestination);
        UpdateSearchScope();
        // Status bar and navigation refresh last, after marks, tree and toolbar have settled.
        MainWindow.Instance?.UpdateContent(UpdateContentFlags.StatusBar | UpdateContentFlags.Navigation);
    }

    private void SyncTreeWithActivePane()
    {
        if (!IsSplitView)
            return;
        // Only location views move the tree; a pane showing a result leaves the tree as it is.
        FileObject folder = IsSecondaryActive
            ? (_secondaryPane.Destination is LocationDestination ? _secondaryPane.Folder : null)
            : (CurrentDestination is LocationDestination ? SelectedFolder : null);
        if (folder == null)
            return;
        NavigateInSelectedFolder(folder);
    }

    private void ShowActivePaneStrips()
    {
        bool split = IsSplitView;
        NavigationBar.ShowActivePane(split, ActivePane == FilePane.Primary);
        _secondaryPane?.Address.ShowActivePane(split, ActivePane == FilePane.Secondary);
    }

    private void SplitView_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        => FollowPane(e.OriginalSource as DependencyObject);

    private void SplitView_PreviewGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        => FollowPane(e.NewFocus as DependencyObject);

    private void FollowPane(DependencyObject element)
    {
        if (!IsSplitView || element == null)
            return;
        // The secondary pane is checked first. The primary pane is taken as the parent of the
        // template's PART_SelectedContentHost, and elements under neither leave the active pane
        // unchanged.
        if (_secondaryPane != null && IsInPane(element, _secondaryPane))
        {
            ActivatePane(FilePane.Secondary);
            return;
        }
        FrameworkElement host = TabControl_Content.Template?.FindName("PART_SelectedContentHost", TabControl_Content) as FrameworkElement;
        if (host?.Parent is FrameworkElement consumer && IsInPane(element, consumer))
            ActivatePane(FilePane.Primary);
    }

    private static bool IsInPane(DependencyObject node, DependencyObject pane)
    {
        while (node != null)
        {
            if (node == pane)
                return true;
            // Visual and Visual3D nodes climb the visual tree; other nodes, or a visual with no
            // visual parent, fall back to the logical parent until null.
            DependencyObject parent = (node is System.Windows.Media.Visual || node is System.Windows.Media.Media3D.Visual3D)
                ? System.Windows.Media.VisualTreeHelper.GetParent(node)
                : null;
            node = parent ?? LogicalTreeHelper.GetParent(node);
        }
        return false;
    }

    internal void OpenInOtherPane(FileObject folder)
    {
        if (!IsSplitView)
            return;
        // The folder opens in whichever pane is not active, and the active pane stays the same.
        if (ActivePane == FilePane.Secondary)
        {
            SelectFolder(folder, SelectedFolderSourceType.DataGrid);
            Navigate(new LocationDestination(folder));
        }
        else
        {
            _secondaryPane.NavigateTo(folder);
        }
        AfterActivePaneChanged();
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so the primary pane qualifies either with a location or
    /// with a destination the secondary pane can show plus a marked result.
    /// </summary>
    internal bool CanSwapPanes => IsSplitView
        && _secondaryPane.Folder != null
        && SelectedFolder != null
        && (CurrentDestination is LocationDestination
            || SecondaryFilePane.CanShow(CurrentDestination) && PaneOf(FilePane.Primary).MarkedResult != null);

    internal void SwapPanes()
    {
        if (!CanSwapPanes || MainWindow.Instance?.Results is not { } registry)
            return;
        // Both sides are captured first, because navigating the primary pane changes
        // SelectedFolder and CurrentDestination.
        FilePane previous = ActivePane;
        SecondaryFilePane secondary = _secondaryPane;
        FileObject primaryFolder = SelectedFolder;
        Destination primaryDestination = CurrentDestination;
        ResultPage primaryResult = primaryDestination is ResultDestination ? PaneOf(FilePane.Primary).MarkedResult : null;
        FileObject secondaryFolder = secondary.Folder;
        Destination secondaryDestination = secondary.Destination;
        ResultPage secondaryResult = secondary.ShownResult;

        // All ShownIn marks are cleared, so neither page counts as shown in the other pane during
        // the moves.
        foreach (ResultPage page in registry.Results.Where(page => page.ShownIn.HasValue))
            page.ShownIn = null;
        if (secondaryDestination is ResultDestination secondaryResultDestination && secondaryResult != null)
        {
            MoveToResultLocation(secondaryFolder);
            // _navigatingTo holds the page only while Navigate runs and is reset in finally even
            // if navigation throws.
            _navigatingTo = secondaryResult;
            try
            {
                Navigate(secondaryResultDestination with { Target = secondaryFolder });
            }
            finally
            {
                _navigatingTo = null;
            }
        }
        else
        {
            SelectFolder(secondaryFolder, SelectedFolderSourceType.DataGrid);
            Navigate(new LocationDestination(secondaryFolder));
        }
        if (primaryDestination is ResultDestination primaryResultDestination && primaryResult != null)
        {
            // The page is marked for the secondary pane before ShowResult displays it there.
            MarkShown(registry.Results, FilePane.Secondary, primaryResultDestination.Kind, primaryFolder, primaryResult);
            secondary.ShowResult(primaryResultDestination, primaryFolder, primaryResult);
        }
        else
            secondary.NavigateTo(primaryFolder);
        // The previous active pane is restored. AfterActivePaneChanged runs again because
        // ActivatePane returns early when the pane is unchanged.
        ActivatePane(previous);
        AfterActivePaneChanged();
    }

    internal FileObject OtherPaneFolder
    {
        get
        {
            // Null outside split view, when the secondary pane has no folder, when the other pane
            // is not on a location, or when IsValidDropTarget returns false.
            if (!IsSplitView || _secondaryPane.Folder == null)
                return null;
            ContentPane other = ActivePane == FilePane.Secondary ? PaneOf(FilePane.Primary) : PaneOf(FilePane.Secondary);
            FileObject folder = other.Destination is LocationDestination ? other.Folder : null;
            if (DragDropHelper.IsValidDropTarget(folder) == false)
                return null;
            // The folder the active pane is showing is not a send-to target
            return CommandDestination is LocationDestination && string.Equals(folder.FullPath, CommandFolder?.FullPath, System.StringComparison.OrdinalIgnoreCase)
                ? null
                : folder;
        }
    }

    private void SaveSplitView()
    {
        string secondaryPath = _secondaryPane?.Folder?.FullPath;
        // With no folder, the earlier saved path stays as it was; the pane share is always saved.
        if (secondaryPath != null)
            SharedConfig.UserSettings.SplitViewSecondaryPath = secondaryPath;
        SharedConfig.UserSettings.SplitViewSecondaryShare = TabControl_Content.SecondaryPaneShare;
    }

    #endregion

    #region Navigation

    public void UpdateTreeView()
    {
        DiskCommanderTree.ExpandRoot();
        RefreshPaneSnapshots();
    }

    private void Init_ShowNavigationPane()
    {
        TabControl_Content.NavigationPaneMinWidth = MinimumTreeWidth;
        double savedWidth = SharedConfig.UserSettings.DiskCommanderTreeColumnWidth;
        // A saved width below MinimumTreeWidth is ignored and the control keeps its current width.
        if (savedWidth >= MinimumTreeWidth)
            TabControl_Content.NavigationPaneWidth = savedWidth;
        ShowNavigationPane(SharedConfig.UserSettings.ShowNavigationPane);
    }

    /// <summary>
    /// Does not write the setting; ToggleNavigationPane saves it before calling this.
    /// </summary>
    public void ShowNavigationPane(bool show)
    {
        TabControl_Content.IsNavigationPaneVisible = show;
        DiskCommanderNavigation.ShowNavigationPaneState(show);
    }

    public void ToggleNavigationPane()
    {
        bool show = !SharedConfig.UserSettings.ShowNavigationPane;
        SharedConfig.UserSettings.ShowNavigationPane = show;
        ShowNavigationPane(show);
    }

    #endregion

    #region Fields

    /// <summary>
    /// Every change of SelectedFolder goes through OnSelectedFolderChangedCallBack.
    /// </summary>
    public static readonly DependencyProperty SelectedFolderProperty = DependencyProperty.Register("SelectedFolder", typeof(FileObject), typeof(Content), new PropertyMetadata(OnSelectedFolderChangedCallBack));

    #endregion
}
