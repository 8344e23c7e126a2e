using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.DiskCommander.LibEngine.DataStructures;
using MelsaRa.DiskCommander.WinApp.Logic.Results;
using MelsaRa.DiskCommander.WinApp.UI.Controls;
using MelsaRa.DiskCommander.WinApp.UI.MainControls;
using MelsaRa.Shared.Lib.UI.Controls;
using MelsaRa.Shared.Lib.UI.Dialogs;

namespace MelsaRa.DiskCommander.WinApp.Main;

public partial class Content : UserControl, INotifyPropertyChanged
{
    internal bool ShowInFolder(string path)
    {
        // A UNC or mapped-drive address is no path at all as far as the
        // file system is concerned — the stat behind File.Exists blocks
        // for seconds on an unreachable server. NetworkFolders does the
        // one network enumeration, and waits on another thread so the UI
        // keeps painting.
        if (Logic.Duplicates.NetworkFolders.IsNetworkAddress(path))
        {
            // The call returns true before the lookup finishes, so true here only means the
            // request was taken, not that the path exists.
            _ = ShowInNetworkFolderAsync(path.Trim());
            return true;
        }

        // Empty input and anything that is not an existing file are tried as a folder; an empty
        // path is turned down without navigating.
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            // A non-empty path that is not a file goes straight to NavigateToPath, whose answer
            // decides the return value.
            return !string.IsNullOrEmpty(path) && NavigateToPath(path);
        }

        string directory = Path.GetDirectoryName(path);
        // A root such as a drive has no directory name; that, or a folder that cannot be shown,
        // returns false.
        if (directory == null || !NavigateToPath(directory))
        {
            return false;
        }
        // The file may not be in the tree; the folder is still shown, just without a selection,
        // and the call still returns true.
        FileObject file = FileObject.Computer?.Find(path);
        if (file != null)
        {
            FileListControl.SelectWhenShown(file);
        }
        return true;
    }

    // Like ShowInFolder, but NavigateToPath is synchronous and needs the
    // folder — the network is not.
    internal async Task ShowInNetworkFolderAsync(string path)
    {
        var (outdated, result) = await FindNetworkPathAsync(path);
        if (outdated)
        {
            return;
        }

        // A file found on the network is shown in its parent folder and selected there; a folder
        // is shown as itself. Null here means nothing was found, or a file had no parent.
        FileObject folder = result is { IsFile: true } file ? file.Parent : result;
        if (folder == null)
        {
            MessageBoxEx.Show(
                MelsaRa.DiskCommander.WinApp.Properties.Resources.Msg_InvalidPath_Text,
                MelsaRa.DiskCommander.WinApp.Properties.Resources.Msg_InvalidPath_Title,
                MessageBoxButton.OK, MessageBoxImage.Error, false);
            return;
        }

        NavigationBar_UpdatePathEventCallback(new()
        {
            FileObject = folder
        });

        // Navigates to the folder just selected, so a result tab on screen gives way to the folder
        // list before the file is selected in it.
        Navigate(new MelsaRa.DiskCommander.WinApp.Logic.Navigation.LocationDestination(SelectedFolder));
        if (result is { IsFile: true })
        {
            FileListControl.SelectWhenShown(result);
        }
    }

    // Found off the UI thread. Returns true when a newer request has
    // overtaken this one or the destination has changed, so the answer
    // is no longer about what's on screen.
    private async Task<(bool outdated, FileObject result)> FindNetworkPathAsync(string path)
    {
        // Each call takes a new ticket; a lookup whose ticket is no longer the latest when it
        // finishes reports itself outdated, so only the last of several quick requests acts on its
        // answer.
        var lookup = ++_networkPathLookup;
        // The destination is taken before the await so that a tab switch made while the network
        // lookup runs also marks the answer as outdated.
        var before = CurrentDestination;

        // The wait cursor stays up for as long as the lookup runs.
        Mouse.OverrideCursor = Cursors.AppStarting;

        FileObject found;
        try
        {
            found = await Logic.Duplicates.NetworkFolders.FindAsync(
                path, Logic.Navigation.HomeFolders.NetworkTimeout);
        }
        finally
        {
            // Cleared in finally so a lookup that throws or times out does not leave the wait
            // cursor up.
            Mouse.OverrideCursor = null;
        }
        // An outdated answer still carries what was found, but callers drop it without showing an
        // error, since the screen has moved on.
        return (lookup != _networkPathLookup || !Equals(before, CurrentDestination), found);
    }

    // A location with a scheme of its own, looked up off the UI thread.
    private async Task NavigateToRemoteAsync(string path)
    {
        FileObject folder = await FileObject.FindRemoteAsync(path);
        if (folder == null)
        {
            MessageBoxEx.Show(
                MelsaRa.DiskCommander.WinApp.Properties.Resources.Msg_InvalidPath_Text,
                MelsaRa.DiskCommander.WinApp.Properties.Resources.Msg_InvalidPath_Title,
                MessageBoxButton.OK, MessageBoxImage.Error, false);
            return;
        }

        NavigationBar_UpdatePathEventCallback(new()
        {
            FileObject = folder
        });

        FocusManager.SetFocusedElement(FocusManager.GetFocusScope(DiskCommanderTree), DiskCommanderTree);
    }

    private async Task<FileObject> OpenNetworkPathAsync(string path)
    {
        var (outdated, result) = await FindNetworkPathAsync(path);
        if (outdated)
        {
            return null;
        }

        if (result == null)
        {
            MessageBoxEx.Show(
                MelsaRa.DiskCommander.WinApp.Properties.Resources.Msg_InvalidPath_Text,
                MelsaRa.DiskCommander.WinApp.Properties.Resources.Msg_InvalidPath_Title,
                MessageBoxButton.OK, MessageBoxImage.Error, false);
            return null;
        }

        if (result.IsFile)
        {
            // Opened by the typed path, not by the found object, so the file opens as the user
            // named it.
            if (!Logic.LongPathLauncher.OpenFile(path))
            {
                MessageBoxEx.Show(string.Format(
                        MelsaRa.DiskCommander.WinApp.Properties.Resources.Content_OpenFileOrFolderInList_Error_Message,
                        path),
                    MelsaRa.DiskCommander.WinApp.Properties.Resources.Content_OpenFileOrFolderInList_Error_Title,
                    MessageBoxButton.OK, MessageBoxImage.Error, false);
            }
        }
        else
        {
            NavigationBar_UpdatePathEventCallback(new()
            {
                FileObject = result
            });
        }

        FocusManager.SetFocusedElement(FocusManager.GetFocusScope(DiskCommanderTree), DiskCommanderTree);
        return result;
    }

    private bool NavigationBar_PathEnteredByUserEventCallback(string path)
    {
        // A web address, an ftp one, anything with its own scheme: the
        // rest is the object's path *on* that scheme. File.Exists would be
        // the stat behind it, NetworkFolders' machine listing is for the
        // other shape entirely.
        if (path.Contains("://", StringComparison.Ordinal))
        {
            // Fire and forget: failures are reported by a message box inside
            // NavigateToRemoteAsync, and true only means the request was taken.
            _ = NavigateToRemoteAsync(path.Trim());
            return true;
        }

        if (Logic.Duplicates.NetworkFolders.IsNetworkAddress(path))
        {
            _ = OpenNetworkPathAsync(path.Trim());
            return true;
        }

        // An existing file is opened rather than navigated to, and true is returned even when
        // opening fails, since the message box has already told the user.
        if (File.Exists(path))
        {
            if (!Logic.LongPathLauncher.OpenFile(path))
            {
                MessageBoxEx.Show(string.Format(
                        MelsaRa.DiskCommander.WinApp.Properties.Resources.
                            Content_OpenFileOrFolderInList_Error_Message, path),
                    MelsaRa.DiskCommander.WinApp.Properties.Resources.
                        Content_OpenFileOrFolderInList_Error_Title,
                    MessageBoxButton.OK, MessageBoxImage.Error, false);
            }

            FocusManager.SetFocusedElement(FocusManager.GetFocusScope(DiskCommanderTree), DiskCommanderTree);
            return true;
        }

        // Checked before Find so that a missing folder gets the invalid-path message instead of a
        // silent false.
        if (!MelsaRa.Shared.FileSystem.Abstraction.System.AbstractOperations.DirectoryExists(path))
        {
            MessageBoxEx.Show(
                MelsaRa.DiskCommander.WinApp.Properties.Resources.Msg_InvalidPath_Text,
                MelsaRa.DiskCommander.WinApp.Properties.Resources.Msg_InvalidPath_Title,
                MessageBoxButton.OK, MessageBoxImage.Error, false);
            return false;
        }

        var folder = FileObject.Computer?.Find(path);
        if (folder != null)
        {
            NavigationBar_UpdatePathEventCallback(new()
            {
                FileObject = folder
            });

            FocusManager.SetFocusedElement(FocusManager.GetFocusScope(DiskCommanderTree), DiskCommanderTree);
            return true;
        }

        // The folder exists on disk but is not in the tree, or no computer root is loaded; no
        // message is shown for this case.
        return false;
    }

    #region Event Handlers

    private void DiskCommanderListStats_Empty_AddClick(object sender, RoutedEventArgs e)
    {
        MainWindow.Instance?.StartScan(null, false, false, true);
    }

    private void TabControl_Content_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The flyout content is a tab control of its own, and its
        // selections bubble through the content pane.
        if (e.Source is not TabControl || e.Source != TabControl_Content)
        {
            return;
        }

        // A gated tab handles the selection itself, so none of the page updates or history below
        // run for it.
        if (HandleGatedTabSelection(e))
        {
            return;
        }

        EnsurePageFor(TabControl_Content.SelectedItem);

        // The analysis reports stay blank until the selected folder has
        // been analysed. Settings decides whether that analysis starts by
        // itself when such a tab is opened.
        if (SelectedFolder is { IsFolderAnalyzed: false, IsArchiveOrArchiveEntry: false }
            && NeedsAnalysisData(CurrentDestination))
        {
            if (SharedConfig.UserSettings.AutoStartAnalysis.GetValueOrDefault())
            {
                MainWindow.Instance?.StartScan(null, false, false, true);
            }
        }

        UpdateItemSource();
        UpdatePageToolbar();
        ApplyHomePageOverlay();
        NavigationBar.UpdatePageSegment();

        // Deferred to DataBind priority so the status bar and navigation update after the new
        // tab's bindings have taken effect.
        Dispatcher.BeginInvoke(DispatcherPriority.DataBind, () =>
        {
            MainWindow.Instance?.UpdateContent(UpdateContentFlags.StatusBar | UpdateContentFlags.Navigation);
        });

        // Every accepted tab change is recorded, so going back returns both to the folder and to
        // the report tab.
        FolderNavigation.Add(new MelsaRa.DiskCommander.WinApp.Logic.Navigation.FolderNavigation.
            NavigationHistory()
        {
            FileObject = SelectedFolder,
            Destination = CurrentDestination
        });

        e.Handled = true;
    }

    /// <summary>
    /// True for the report kinds whose content is analysis models.
    /// Marked holds live paths; comparisons carry their own statistics.
    /// </summary>
    private static bool NeedsAnalysisData(MelsaRa.DiskCommander.WinApp.Logic.Navigation.Destination destination)
    {
        return destination is MelsaRa.DiskCommander.WinApp.Logic.Navigation.ResultDestination
        {
            Kind: MelsaRa.DiskCommander.WinApp.Logic.Navigation.ResultKind.Analysis
        };
    }

    private void StopAnalysis_Click(object sender, RoutedEventArgs e)
    {
        MainWindow.Instance?.CancelScan();
    }

    #endregion

    public void SaveSettings()
    {
        SharedConfig.UserSettings.DiskCommanderTreeColumnWidth = TabControl_Content.NavigationPaneWidth;

        SaveSplitView();
    }

    public void SetViewMode(ViewMode viewMode)
    {
        SetViewMode(CommandPane.Id, viewMode);
    }

    // The view mode only counts in the pane it is set in: a pinned
    // folder's list does not follow the primary one.
    internal void SetViewMode(Logic.Navigation.FilePane pane, ViewMode viewMode)
    {
        if (pane == Logic.Navigation.FilePane.Secondary)
        {
            _secondaryPane?.SetViewMode(viewMode);
            SharedConfig.UserSettings.SplitViewSecondaryViewMode = viewMode.ToString();
            DiskCommanderNavigation?.RefreshViewModeMenu();
            return;
        }

        FileListControl.DataGrid.ViewMode = viewMode;
        _viewMode = viewMode;

        // Only those already built: a tab is not built just to set its mode.
        if (MarkedListControlIfBuilt is { } markedList)
        {
            markedList.DataGrid.ViewMode = viewMode;
        }
        if (LargestFilesControlIfBuilt is { } filesList)
        {
            filesList.DataGrid.ViewMode = viewMode;
        }
        if (LargestFoldersControlIfBuilt is { } foldersList)
        {
            foldersList.DataGrid.ViewMode = viewMode;
        }
        if (DuplicatesListControlIfBuilt is { } duplicatesList)
        {
            duplicatesList.DataGrid.ViewMode = viewMode;
        }

        SharedConfig.UserSettings.LastSelectedViewMode = viewMode.ToString();

        DiskCommanderNavigation?.RefreshViewModeMenu();
    }

    public BaseFilesControl GetActiveFilesControl()
    {
        if (IsSecondaryActive)
        {
            return _secondaryPane.ShownFilesControl;
        }

        return PrimaryFilesControl();
    }

    // The control the primary paths work on, whichever result has it.
    // Null for Home and what has no list of its own.
    internal BaseFilesControl PrimaryFilesControl()
    {
        return CurrentDestination switch
        {
            MelsaRa.DiskCommander.WinApp.Logic.Navigation.LocationDestination => FileListControl,
            MelsaRa.DiskCommander.WinApp.Logic.Navigation.ResultDestination { Kind: MelsaRa.DiskCommander.WinApp.Logic.Navigation.ResultKind.Marked } =>
                MarkedListControlIfBuilt,
            MelsaRa.DiskCommander.WinApp.Logic.Navigation.ResultDestination { Kind: MelsaRa.DiskCommander.WinApp.Logic.Navigation.ResultKind.Analysis, Lens: MelsaRa.DiskCommander.WinApp.Logic.Navigation.AnalysisLens.LargestFiles } =>
                LargestFilesControlIfBuilt,
            MelsaRa.DiskCommander.WinApp.Logic.Navigation.ResultDestination { Kind: MelsaRa.DiskCommander.WinApp.Logic.Navigation.ResultKind.Analysis, Lens: MelsaRa.DiskCommander.WinApp.Logic.Navigation.AnalysisLens.LargestFolders } =>
                LargestFoldersControlIfBuilt,
            _ => null
        };
    }

    internal void ArchiveResult(MelsaRa.DiskCommander.WinApp.Logic.Results.ResultPage page)
    {
        // Only saved pages other than Marked can be archived; any other page, or no main window,
        // is left as it is.
        if (page is not { IsSaved: true, Kind: not MelsaRa.DiskCommander.WinApp.Logic.Navigation.ResultKind.Marked } ||
            MainWindow.Instance is not { } window)
        {
            return;
        }

        // A kept snapshot is archived together with its analysis file,
        // and is found again by that path when it comes back.
        if (page.IsKeptSnapshot &&
            page.Location?.GetVolume is { } source &&
            source.AbstractRootVolume?.DatabasePath is { } database)
        {
            // The kept snapshot is stored with its database path so RestoreArchived can find and
            // reload its drive by that file.
            SavedResultStore.Archive([SavedResultStore.Take(page, database)]);

            // The snapshot's drive goes, and its in-memory database with it.
            window.RemoveFile(source);
            // The volume is read again after RemoveFile and is only released if it is still there.
            if (source.AbstractRootVolume is { } volume)
            {
                MelsaRa.Shared.FileSystem.VirtualFiles.ReleaseMemoryDatabase(volume);
            }
            return;
        }

        // The pass group this tab belongs to, so that one tab of it going
        // takes its siblings with it.
        List<MelsaRa.DiskCommander.WinApp.Logic.Results.ResultPage> group = [page];

        // Only pass results are grouped; any other page is archived on its own.
        if (MelsaRa.DiskCommander.WinApp.Logic.Navigation.FreeUpSpace.IsPass(page.Kind))
        {
            group.AddRange(window.Results.Results.Where(
                other => !ReferenceEquals(other, page) &&
                         MelsaRa.DiskCommander.WinApp.Logic.Navigation.FreeUpSpace.SameResult(other, page)));
        }

        var descriptors = new List<SavedResult>();
        foreach (var groupPage in group)
        {
            // Unsaved siblings are closed too, but only saved ones are stored in the archive.
            if (groupPage.IsSaved)
            {
                var descriptor = SavedResultStore.Take(groupPage, null);
                descriptors.Add(descriptor);

                // An empty SnapshotPath means the result has no snapshot file, so there is nothing
                // to unload.
                if (descriptor.SnapshotPath.Length > 0)
                {
                    SharedConfig.UnloadSnapshotFile(descriptor.SnapshotPath);
                }
            }

            if (groupPage.IsRunning)
            {
                // A running sibling is cancelled before its page is closed.
                CancelResult(groupPage);
            }
            window.Results.Close(groupPage);
        }

        // Runs once after the loop, so the whole group is archived together.
        SavedResultStore.Archive(descriptors);
    }

    internal void RestoreArchived(SavedResult descriptor)
    {
        if (MainWindow.Instance is not { } window)
        {
            return;
        }

        // Taken out of the archive first, so the restore below sees the descriptor as live again.
        SavedResultStore.Unarchive(descriptor);

        MelsaRa.DiskCommander.WinApp.Logic.Results.ResultPage show = null;

        // A snapshot file that has gone from disk is restored like an ordinary result instead.
        if (descriptor.SnapshotPath.Length > 0 && File.Exists(descriptor.SnapshotPath))
        {
            // Its drive is loaded again when it was archived away.
            if (SavedResultStore.SnapshotDriveOf(descriptor.SnapshotPath) == null)
            {
                SharedConfig.AddNewAnalysisFile(descriptor.SnapshotPath);

                window.LoadVirtualDrives();
                RefreshPaneSnapshots();
            }

            if (SavedResultStore.SnapshotDriveOf(descriptor.SnapshotPath) is { } drive &&
                window.Results.FindAbout(MelsaRa.DiskCommander.WinApp.Logic.Navigation.ResultKind.Analysis, drive) is { } page)
            {
                page.RestoreAsKept(
                    descriptor.Summary,
                    new DateTimeOffset(descriptor.FinishedUtc, TimeSpan.Zero));
                show = page;
            }
        }
        else
        {
            SavedResultStore.RestoreInto(window.Results);

            // A kind name that no longer parses restores the result but shows nothing.
            if (Enum.TryParse<MelsaRa.DiskCommander.WinApp.Logic.Navigation.ResultKind>(descriptor.Kind, out var kind))
            {
                show = window.Results.Results.FirstOrDefault(page =>
                    page.IsSaved &&
                    page.Kind == kind &&
                    string.Equals(page.LocationPath, descriptor.LocationPath, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(page.Parameters.Key, descriptor.Parameters, StringComparison.Ordinal));
            }
        }

        UpdateResultStatusCounts();

        if (show != null)
        {
            ShowResult(show);
        }
    }

    #region Methods

    // Answered on the UI thread, whichever thread asks.
    public MelsaRa.DiskCommander.WinApp.Logic.Navigation.Destination CurrentDestination =>
        Dispatcher.CheckAccess() ? GetCurrentDestinationInternal()
            : Dispatcher.Invoke(GetCurrentDestinationInternal);

    private MelsaRa.DiskCommander.WinApp.Logic.Navigation.Destination GetCurrentDestinationInternal()
    {
        return DestinationOfSelectedTab();
    }

    public void Navigate(MelsaRa.DiskCommander.WinApp.Logic.Navigation.Destination destination)
    {
        if (destination == null)
        {
            return;
        }

        // Called before the duplicate branch, so the busy cursor is set for every destination.
        MelsaRa.DiskCommander.WinApp.Helpers.BusyCursor.UntilIdle();

        // Duplicates are found by a pass of their own rather than by
        // NavigateCore.
        if (destination is MelsaRa.DiskCommander.WinApp.Logic.Navigation.ResultDestination duplicates &&
            duplicates.Lens == MelsaRa.DiskCommander.WinApp.Logic.Navigation.AnalysisLens.Duplicates)
        {
            if (Dispatcher.CheckAccess())
            {
                FindDuplicates();
            }
            else
            {
                Dispatcher.Invoke(FindDuplicates);
            }
            return;
        }

        if (Dispatcher.CheckAccess())
        {
            NavigateCore(destination);
        }
        else
        {
            Dispatcher.Invoke(() => NavigateCore(destination));
        }
    }

    // The search shown in the active pane, the current result's search,
    // or the default one.
    public SearchControl SearchControl
    {
        get
        {
            if (IsSecondaryActive && _secondaryPane.ShownSearch is { } shown)
            {
                return shown;
            }

            return _activeSearch ?? SearchControlDefault;
        }
    }

    // The default host is never released; the one on screen is released
    // once it has been replaced.
    private void ReleaseSearchHost(FrameworkElement host)
    {
        // The default host is kept for the life of the control; a host that is not a search is
        // ignored.
        if (host is not SearchControl search || search == SearchControlDefault)
        {
            return;
        }

        if (search == _activeSearch)
        {
            // The host on screen is only marked here and released by ShowSearchHost once another
            // host replaces it.
            _releaseWhenReplaced = search;
            return;
        }

        search.Release();
    }

    private SearchControl SearchHostOf(MelsaRa.DiskCommander.WinApp.Logic.Results.ResultPage page)
    {
        // One host per page, made on first use; a page with a query runs
        // it again.
        if (page.Host is not SearchControl host)
        {
            host = new SearchControl();
            host.AttachQueryField(DiskCommanderNavigation.SearchField);
            host.ResultPage = page;
            page.Host = host;

            // An empty key means the page has no query, so nothing is run.
            if (page.Parameters.Key.Length > 0)
            {
                host.RunQuery(page.Parameters.Key);
            }
        }

        // There is exactly one query field: it follows the host shown,
        // and shows that page's query.
        host.EnsureQueryField(DiskCommanderNavigation.SearchField);
        host.ShowQueryInField(page.Parameters.Key);

        return host;
    }

    private void ShowSearchHost()
    {
        // Navigating to a search: its page is what is being opened.
        var page = _navigatingTo
            ?? MainWindow.Instance?.Results.Results.LastOrDefault(r => r.Kind == MelsaRa.DiskCommander.WinApp.Logic.Navigation.ResultKind.Search);
        if (page == null || page.Kind != MelsaRa.DiskCommander.WinApp.Logic.Navigation.ResultKind.Search)
        {
            return;
        }

        var host = SearchHostOf(page);

        if (Tab_FilteredFileList.Content != host)
        {
            // A pinned folder showing this very result cannot take it back;
            // it shows the folder, and the result is reachable where it is.
            if (_secondaryPane?.ShownSearch == host)
            {
                // The secondary pane moves back to its folder first, so the host is not shown in
                // two places.
                _secondaryPane.NavigateTo(_secondaryPane.Folder);
            }

            // Pulled off wherever it was last shown — even a tab that is
            // not this one's own.
            SecondaryFilePane.Detach(host);
            Tab_FilteredFileList.Content = host;
        }

        _activeSearch = host;
        // The host marked for release is only released once a different host is shown, never the
        // one just put on screen.
        if (_releaseWhenReplaced is { } replaced && replaced != host)
        {
            replaced.Release();
            _releaseWhenReplaced = null;
        }

        // The host's own command row.
        UsePageCommands(Tab_FilteredFileList, host.MainControlHeader);
    }

    private void NavigateCore(MelsaRa.DiskCommander.WinApp.Logic.Navigation.Destination destination)
    {
        // A scan, a sum or a match replaces what the primary pane shows,
        // whatever pane asked for it. Paths stay where they are.
        if (destination is not MelsaRa.DiskCommander.WinApp.Logic.Navigation.LocationDestination)
        {
            // Done before ShowDestination so the result opens in the primary pane even when the
            // secondary pane asked for it.
            ActivatePane(MelsaRa.DiskCommander.WinApp.Logic.Navigation.FilePane.Primary);
        }

        // The search tab shows only the current result.
        if (destination is MelsaRa.DiskCommander.WinApp.Logic.Navigation.ResultDestination { Kind: MelsaRa.DiskCommander.WinApp.Logic.Navigation.ResultKind.Search })
        {
            ShowSearchHost();
        }

        // A comparison shows its diff, not the usual report tabs.
        if (destination is MelsaRa.DiskCommander.WinApp.Logic.Navigation.ResultDestination { Kind: MelsaRa.DiskCommander.WinApp.Logic.Navigation.ResultKind.Comparison } &&
            _navigatingTo is { } comparison)
        {
            SnapshotsControl.Show(comparison);
        }

        ShowDestination(destination);

        if (destination is MelsaRa.DiskCommander.WinApp.Logic.Navigation.HomeDestination)
        {
            HomePage.Refresh();
        }

        if (destination is not MelsaRa.DiskCommander.WinApp.Logic.Navigation.GroupSearchDestination)
        {
            SelectResultsSearch(false);
        }

        // Back onto the tree: the path field follows the tree again.
        if (destination is MelsaRa.DiskCommander.WinApp.Logic.Navigation.LocationDestination &&
            _treeLeftBehind)
        {
            _treeLeftBehind = false;

            // The tree selection is only replayed when no home folder path is set.
            if (_homeFolderPath == null)
            {
                NavigateInSelectedFolder(SelectedFolder, null);
            }
        }

        // The path and bookmark fields follow the destination, result page or not.
        UpdatePaneSelection(destination);

        // The result actions follow the destination.
        DiskCommanderNavigation?.UpdateResultLifecycle(destination);

        RememberLens();
        UpdateBackupBanner(destination);
        ReadSnapshotOf(destination);
        UpdateSearchScope();
    }

    #endregion
}
