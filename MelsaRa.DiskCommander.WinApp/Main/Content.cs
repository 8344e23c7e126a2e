using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.DiskCommander.LibEngine.DataStructures;
using MelsaRa.DiskCommander.WinApp.Logic;
using MelsaRa.DiskCommander.WinApp.Logic.Duplicates;
using MelsaRa.DiskCommander.WinApp.Logic.Results;
using MelsaRa.DiskCommander.WinApp.Logic.Navigation;
using MelsaRa.DiskCommander.WinApp.Logic.RemoteStorage;
using MelsaRa.DiskCommander.WinApp.Properties;
using MelsaRa.DiskCommander.WinApp.UI.Controls;
using MelsaRa.DiskCommander.WinApp.UI.ContextMenus;
using MelsaRa.DiskCommander.WinApp.UI.MainControls;
using MelsaRa.DiskCommander.WinApp.ViewModels;
using MelsaRa.Shared.FileSystem.Abstraction.System;
using MelsaRa.Shared.Lib.UI.Controls;
using MelsaRa.Shared.Lib.UI.Dialogs;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace MelsaRa.DiskCommander.WinApp.Main
{
    public partial class Content : UserControl, INotifyPropertyChanged
    {
        private FileCommands _files;
        private ExportCommands _exports;
        private FileContextMenus _menus;
        private bool _navigationRailInitialized;
        private bool IsNavigatingTree;
        private FileObject LastSelectedFolder;
        private int _networkPathLookup;
        private SearchControl _activeSearch, _releaseWhenReplaced;
        private HomeTreeVM HomeTree;
        private string _homeFolderPath;
        private bool _homeFolderWasPinned;
        private int _homeFolderOpening;
        private DispatcherTimer _resultAgeTimer;
        private bool _watchingResults;
        private bool _treeLeftBehind;
        private ResultPage _navigatingTo;
        private bool _revertingGatedSelection;
        private FileObject _elevationHintTarget;
        private bool _homePageInitialized;
        private HomeControl _homeControl;

        internal const int MaxLoadedKept = 2;

        private DiskStatisticsControl _diskStatistics;
        private LargestFilesControl _largestFiles;
        private LargestFoldersControl _largestFolders;
        private FileTypesControl _fileTypes;
        private UI.Charts.CategoryBarChartControl _fileCategoryStats;
        private FileAgeControl _fileAge;
        private UI.Charts.TreeMapChartControl _treeMap;
        private UI.Charts.SunburstChartControl _sunburst;
        private UI.Charts.UsedSpaceChartControl _usedSpaceStats;
        private SnapshotsControl _snapshots;
        private OpenFilesControl _openFiles;
        private MarkedListControl _markedList;
        private ResultSearchControl _resultSearch;
        private ToolsPage _tools;

        private bool _pagesReady;
        private const string FileMargin = "FileTabItemMargin";
        private const string GraphMargin = "GraphTabItemMargin";
        private ViewMode? _viewMode;
        private Dictionary<SideNavigationTabItem, MainControlHeader> _pageCommandBars;

        private bool _rememberedDrivesHooked;
        private readonly HashSet<RememberedDrive> _thumbnailsAsked = new HashSet<RememberedDrive>();
        private bool _thumbnailNoteShown;

        private readonly HashSet<ResultPage> _runningAnalyses = new HashSet<ResultPage>();
        private RunsPopup _runsPopup;
        private bool _searchResults;
        private const double SearchOptionsExpandedWidth = 720;
        private const double SearchOptionsExpandedGutter = 16;
        private const double SearchOptionsChrome = 180;
        private const double SearchOptionsShadow = 8;
        private SearchOptionsFlyout ShownSearchOptions;
        private bool SearchOptionsAttached;
        private SecondaryFilePane _secondaryPane;
        private ContentPane _primaryPaneState;
        private ContentPane _secondaryPaneState;
        private FileObject _secondaryFolderBefore;
        private const double MinimumTreeWidth = 120;
        private readonly List<ResultPage> _queuedDuplicateSearches = new List<ResultPage>();

        private void MovePaneRowsIntoTree()
        {
            if (Pane_Head.Parent is Panel panel) panel.Children.Remove(Pane_Head);
            DiskCommanderTree.SetPaneRows(Pane_Head);
        }

        internal static ViewMode SavedViewMode(string saved)
        {
            // An unknown or empty saved value falls back to Details; any mode other than Details
            // is kept only when the edition has premium features.
            if (!Enum.TryParse(saved, out ViewMode mode)) return ViewMode.Details;
            return mode == ViewMode.Details || Edition.HasPremiumFeatures ? mode : ViewMode.Details;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        // SelectedFolderSourceType stands in Content.PaneTypes.cs with the members the code uses.
#if false
        public enum SelectedFolderSourceType
        {
            None,
            TreeView,
            ComboBox,
            DataGrid,
            CommandStrip
        }
#endif

        public SelectedFolderSourceType SelectedFolderSource { get; set; }

        public bool IsAccessible => SelectedFolder?.IsAccessible ?? true;

        public void SelectFolder(FileObject fileObject, SelectedFolderSourceType? selectedFolderSource = null)
        {
            if (selectedFolderSource != null)
            {
                SelectedFolderSource = selectedFolderSource.Value;
            }

            SelectedFolder = fileObject;
        }

        public FileObject SelectedFolder
        {
            get
            {
                // Reads from another thread are marshalled to the UI thread because dependency
                // properties may only be read on the dispatcher thread that owns them.
                if (Dispatcher.CheckAccess())
                {
                    return (FileObject)GetValue(SelectedFolderProperty);
                }
                else
                {
                    return (FileObject)Dispatcher.Invoke(() =>
                    {
                        return GetValue(SelectedFolderProperty);
                    });
                }
            }
            private set
            {
                if (Dispatcher.CheckAccess())
                {
                    // The value is written only when it differs, so setting the same folder again
                    // raises no change callback and triggers no re-read or history entry.
                    if ((FileObject)GetValue(SelectedFolderProperty) != value)
                    {
                        SetValue(SelectedFolderProperty, value);
                    }
                }
                else
                {
                    Dispatcher.Invoke(() =>
                    {
                        if ((FileObject)GetValue(SelectedFolderProperty) != value)
                        {
                            SetValue(SelectedFolderProperty, value);
                        }
                    });
                }
            }
        }

        private static void OnSelectedFolderChangedCallBack(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender is Content content)
            {
                if (e.OldValue is FileObject oldFileObject)
                {
                    // The handler is detached from the old folder so that its later IsAccessible
                    // changes no longer reach this control's IsAccessible binding.
                    oldFileObject.PropertyChanged -= content.SelectedFolder_PropertyChanged;
                    // A remote load of the old folder is cancelled only when the new selection
                    // lies outside it; moving into one of its children lets the load continue,
                    // since the child depends on it.
                    if (oldFileObject.IsRemoteLoading && !((e.NewValue as FileObject)?.IsSameOrChildOf(oldFileObject) ?? false))
                    {
                        oldFileObject.CancelRemoteLoad();
                    }

                    // A kept analysis of the volume being left is released unless the move is
                    // within it.
                    var volume = oldFileObject.GetVolume;
                    if (volume is { IsUnreadKeptAnalysis: true }
                        && !((e.NewValue as FileObject)?.IsSameOrChildOf(volume) ?? false))
                    {
                        volume.ReleaseReadAside();
                    }
                }
                if (e.NewValue is FileObject newFileObject)
                {
                    newFileObject.PropertyChanged += content.SelectedFolder_PropertyChanged;
                }
                // WatchSelectedFolder is called even when the new value is null, so the previous
                // watch is replaced rather than left running.
                FileObject.WatchSelectedFolder(e.NewValue as FileObject);
                content.WatchSecondaryFolder();

                (e.NewValue as FileObject)?.ReadFolderAgainAsync();

                // SelectedFolderChanged runs last, after the watches are moved and the re-read is
                // started, so the tree, history and toolbar see the new folder already being
                // watched.
                content.SelectedFolderChanged();
            }
        }

        private void SelectedFolder_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(FileObject.IsAccessible))
            {
                OnPropertyChanged(nameof(IsAccessible));
            }
        }


        public FolderNavigation FolderNavigation = new FolderNavigation();

        public Content()
        {
            InitializeComponent();
            _pagesReady = true;
            MovePaneRowsIntoTree();

            FolderNavigation.UpdateNavigationButtonsCallback = NavigationBar.UpdateNavigationButtons;
            FolderNavigation.UpdatePathEventCallback = NavigationBar_UpdatePathEventCallback;
            FolderNavigation.PathUpdatedCallback = NavigationBar_PathEnteredByUserEventCallback;
            NavigationBar.FolderNavigation = FolderNavigation;
            AttachSearchOptions();
            SearchControl.AttachQueryField(DiskCommanderNavigation.SearchField);
        }

        private void SelectedFolderChanged()
        {
            NavigateInSelectedFolder(SelectedFolder);

            UpdateSelectedFolder();

            MainWindow.Instance?.UpdateContent(UpdateContentFlags.Navigation);
            MainWindow.Instance?.DiskCommanderContent.NavigationBar.UpdateNavigationButtons();

            OnPropertyChanged(nameof(IsAccessible));

            //Set focus in the right part of the current view
            var focus = Keyboard.FocusedElement as DependencyObject;
            var dataGrid = GetParent<UI.Controls.SortKeepingDataGrid>(focus);
            dataGrid?.Focus();
        }

        public FileCommands Files
        {
            get { return _files ?? (_files = new FileCommands(this)); }
        }

        public ExportCommands Exports
        {
            get { return _exports ?? (_exports = new ExportCommands(this)); }
        }

        public FileContextMenus Menus
        {
            get { return _menus ?? (_menus = new FileContextMenus(this)); }
        }

        public void ContentControl_Loaded(object sender, RoutedEventArgs e)
        {
            Init();
        }

        private void Init()
        {
            Init_ShowNavigationPane();
            Init_SplitView();
            Init_NavigationRail();
            Init_ViewMode();
            ApplyEdition();
            UpdatePageToolbar();
            HookRememberedDrives();
            Init_HomePage();
            UpdateSearchScope();
        }

        private void Init_NavigationRail()
        {
            if (_navigationRailInitialized) return;
            _navigationRailInitialized = true;
            TabControl_Content.IsCollapsed = SharedConfig.UserSettings.NavigationRailCollapsed;
            TabControl_Content.IsCollapsedChanged += (_, _) =>
            {
                SharedConfig.UserSettings.NavigationRailCollapsed = TabControl_Content.IsCollapsed;
                SharedConfig.UserSettings.Save(false);
            };
        }

        private void Init_ViewMode()
        {
            SetViewMode(FilePane.Primary, SavedViewMode(SharedConfig.UserSettings.LastSelectedViewMode));
        }

        internal ViewMode ViewModeOf(FilePane pane) =>
            pane == FilePane.Secondary && _secondaryPane != null
                ? _secondaryPane.Grid.ViewMode
                : FileListControl.DataGrid.ViewMode;

        public void OpenFileOrFolderInList(FileObject selectedItem, SelectedFolderSourceType selectedFolderSource)
        {
            try
            {
                if (selectedItem != null)
                {
                    // Sub-roots, browsable archives, archive folders, non-file remote items and
                    // existing directories are all treated as folders and navigated into rather
                    // than opened.
                    if (selectedItem.IsSubRoot || selectedItem.IsBrowsableArchive || (selectedItem.IsArchiveEntry && selectedItem.IsFolder)
                        || (selectedItem.IsRemote && !selectedItem.IsFile) || LongPathLauncher.DirectoryExists(selectedItem))
                    {
                        // A double-click in the grid of an active secondary pane keeps the
                        // navigation in that pane; an analysis result shows the folder inside the
                        // result instead of leaving it.
                        if (selectedFolderSource == SelectedFolderSourceType.DataGrid && IsSecondaryActive)
                        {
                            if (_secondaryPane.Destination is ResultDestination { Kind: ResultKind.Analysis })
                            {
                                _secondaryPane.ShowFolderInResult(selectedItem);
                            }
                            else
                            {
                                _secondaryPane.NavigateTo(selectedItem);
                            }
                        }
                        else
                        {
                            SelectFolder(selectedItem, selectedFolderSource);
                        }
                    }
                    else if (selectedItem.IsRemote)
                    {
                        if (selectedItem.IsFile)
                        {
                            RemoteFileOpener.Open(selectedItem);
                        }
                    }
                    else if (selectedItem.IsArchiveEntry)
                    {
                        ArchiveExtraction.Open(selectedItem);
                    }
                    else if (!(selectedItem.IsFile && selectedItem.IsNativeNode && (MainWindow.Instance?.OpenFileInApp(selectedItem.FullPath) ?? false))
                        && !LongPathLauncher.OpenFile(selectedItem))
                    {
                        AbstractOperations.OpenFile(selectedItem.FullPath);
                    }
                }
            }
            catch
            {
                var path = selectedItem?.FullPath ?? string.Empty;
                MessageBoxEx.Show(
                    string.Format(MelsaRa.DiskCommander.WinApp.Properties.Resources.Content_OpenFileOrFolderInList_Error_Message, path),
                    MelsaRa.DiskCommander.WinApp.Properties.Resources.Content_OpenFileOrFolderInList_Error_Title,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error,
                    false);
            }
        }

        public void NavigateInSelectedVolume(string name)
        {
            foreach (FileObject fileobject in FileObject.AllDrives)
            {
                // Drive names are compared case-insensitively, so "c:\" matches "C:\"; only the
                // first match is navigated to.
                if (string.Compare(fileobject.FullName, name, true) == 0)
                {
                    NavigateInSelectedFolder(fileobject);
                    return;
                }
            }
        }

        public void SyncTreeWithSelectedFolder() => NavigateInSelectedFolder(SelectedFolder);

        private void NavigateInSelectedFolder(FileObject fileObject, bool? expandOnTheWay = null)
        {
            // IsNavigatingTree guards against re-entry: selecting a path in the tree raises a tree
            // selection change that would otherwise select the folder again and loop back here.
            if (fileObject == null || IsNavigatingTree) return;

            _treeLeftBehind = false;
            IsNavigatingTree = true;
            try
            {
                // When the folder cannot be found in the tree, the selection is cleared so that
                // the tree never highlights a folder other than the one shown.
                if (!DiskCommanderTree.SelectPath(fileObject, expandOnTheWay ?? SharedConfig.UserSettings.ExpandTreeToCurrentFolder))
                {
                    DiskCommanderTree.ClearSelection();
                }
            }
            finally
            {
                IsNavigatingTree = false;
            }
        }

        // Selects a folder without moving the tree's selection along with it.
        private void ShowFolderWithoutTree(FileObject folder, SelectedFolderSourceType source = SelectedFolderSourceType.None)
        {
            // The previous flag value is restored, not simply cleared, so a call made while a tree
            // navigation is already in progress does not end that navigation's guard.
            bool wasNavigating = IsNavigatingTree;
            IsNavigatingTree = true;
            try { SelectFolder(folder, source); }
            finally { IsNavigatingTree = wasNavigating; }
        }

        public void UpdateCategoryWithFileTypeVisibility() =>
            SelectedFolder?.UpdateCategoryWithFileTypeVisibility();

        internal void ForgetLastSelectedFolder(Func<FileObject, bool> isGone)
        {
            if (LastSelectedFolder != null && isGone(LastSelectedFolder))
            {
                LastSelectedFolder = null;
            }
        }

        public void UpdateSelectedFolder()
        {
            // With no selection, Computer is selected as the fallback; if Computer does not exist
            // either, nothing is updated.
            if (SelectedFolder == null)
            {
                if (FileObject.Computer != null)
                {
                    // This call re-enters through the property callback, which runs this method
                    // again with a non-null folder.
                    SelectFolder(FileObject.Computer, SelectedFolderSourceType.TreeView);
                }
                else
                {
                    return;
                }
            }

            // Repeated calls for the same folder stop here, so history, home visits and the search
            // scope are updated once per folder change.
            if (LastSelectedFolder == SelectedFolder) return;

            LastSelectedFolder = SelectedFolder;
            MainWindow.Instance?.UpdateContent(UpdateContentFlags.StatusBar | UpdateContentFlags.NavigationButtons | UpdateContentFlags.ItemSource);
            SearchControl?.SetScopeFolder(SearchScopeFolder);
            UpdateSearchScope();
            NavigationBar.UpdatePath(SelectedFolder);

            // Each history entry stores the destination as well as the folder, so going back can
            // restore a result page and not just a location.
            FolderNavigation.Add(new FolderNavigation.NavigationHistory()
            {
                FileObject = SelectedFolder,
                Destination = CurrentDestination,
            });
            HomeFolders.NoteVisit(SelectedFolder);
            UpdateHomeFolderSelection();
        }

        public bool IsFilteredFileListVisible => Tab_FilteredFileList.IsVisible;

        // A result located at Computer keeps Computer as the search scope;
        // otherwise the scope is the selected folder.
        private FileObject SearchScopeFolder
        {
            get
            {
                var result = SearchControl?.ResultPage?.Location;
                return result is { IsComputer: true } ? result : SelectedFolder;
            }
        }

        public void ShowSearch(string pattern = null, bool takeFocus = true)
        {
            // From the home page the search covers Computer rather than whichever folder happens
            // to be selected.
            var scope = CurrentDestination is HomeDestination && FileObject.Computer != null
                ? FileObject.Computer
                : SelectedFolder;
            // An empty pattern starts no search.
            var result = pattern is { Length: > 0 }
                ? MainWindow.Instance?.Results.Start(ResultKind.Search, scope, new ResultParameters(pattern))
                : null;
            // Without a started search, the search page is still opened with the scope, so the
            // query field can be filled and focused.
            if (result != null) ShowResult(result);
            else Navigate(new ResultDestination(ResultKind.Search, scope, AnalysisLens.Overview));
            SearchControl.SetScopeFolder(SearchScopeFolder);
            if (pattern != null) SearchControl.SetQuery(pattern);
            if (takeFocus) SearchControl.FocusQuery();
        }

        public void RefreshFilter()
        {
            // Controls that are not built yet are null in this array and are skipped.
            foreach (var control in new BaseFilesControl[] { FileListControl, _secondaryPane?.FileListOf, LargestFilesControlIfBuilt, LargestFoldersControlIfBuilt, DuplicatesListControlIfBuilt })
                control?.RefreshFilter();
        }

        public void UpdateItemSource()
        {
            if (SelectedFolder != null)
            {
                if (CurrentDestination is ResultDestination { Kind: ResultKind.Search })
                {
                    SearchControl.SetScopeFolder(SearchScopeFolder);
                }
                else if (CurrentDestination is ResultDestination { Kind: ResultKind.Marked })
                {
                    MarkedListControl.UpdateDataContext();
                }
                else if (CurrentDestination is ResultDestination { Kind: ResultKind.Comparison })
                {
                    SnapshotsControl.RefreshFromModel();
                }
                else if (CurrentDestination is ResultDestination { Kind: ResultKind.FilesInUse })
                {
                    OpenFilesControl.UpdateDataContext(SelectedFolder);
                }
                else if (CurrentDestination is ResultDestination result && result.Kind == ResultKind.Analysis)
                {
                    switch (result.Lens)
                    {
                        case AnalysisLens.LargestFiles:
                            LargestFilesControl.UpdateDataContext();
                            break;
                        case AnalysisLens.LargestFolders:
                            LargestFoldersControl.UpdateDataContext();
                            break;
                        case AnalysisLens.FileTypes:
                            FileTypesControl.UpdateDataContext();
                            break;
                        case AnalysisLens.Categories:
                            DiskCommanderFileCategoryStats.UpdateData();
                            break;
                        case AnalysisLens.Age:
                            FileAgeControl.UpdateData();
                            break;
                        case AnalysisLens.UsedSpace:
                            DiskCommanderUsedSpaceStats.UpdateData();
                            break;
                        case AnalysisLens.Overview:
                            DiskStatistics.UpdateData();
                            break;
                        case AnalysisLens.TreeMap:
                            TreeMapControl.UpdateData();
                            break;
                        case AnalysisLens.Sunburst:
                            SunburstControl.UpdateData();
                            break;
                    }
                }
            }

            // The secondary pane is refreshed separately because the switch above only covers the
            // primary destination.
            if (IsSplitView)
            {
                _secondaryPane?.UpdatePageDataIfMoved();
            }
        }

        private void NavigationBar_UpdatePathEventCallback(FolderNavigation.NavigationHistory navigationHistory)
        {
            // A history step restores the whole destination; for a result page the
            // location it belongs to is restored first.
            if (navigationHistory.Destination is ResultDestination && navigationHistory.FileObject is { } location)
            {
                MoveToResultLocation(location);
            }
            else
            {
                SelectFolder(navigationHistory.FileObject, SelectedFolderSourceType.TreeView);
            }
            // The destination is navigated to after the folder is set, so the page opens against
            // the restored location.
            Navigate(navigationHistory.Destination);
        }

        // A path entered by the user; returns whether it was navigated to.
        public bool NavigateToPath(string path)
        {
            // Network addresses return true at once; whether they really open is known only after
            // the asynchronous lookup, and its outcome is not awaited here.
            if (NetworkFolders.IsNetworkAddress(path))
            {
                NavigateToPathAsync(path);
                return true;
            }

            if (NavigationBar_PathEnteredByUserEventCallback(path))
            {
                Navigate(new LocationDestination(SelectedFolder));
                return true;
            }

            return false;
        }

        // A network address is opened asynchronously before it is navigated to.
        internal async Task<bool> NavigateToPathAsync(string path)
        {
            // Anything that is not a network address goes through the synchronous path, so both
            // methods accept any text.
            if (!NetworkFolders.IsNetworkAddress(path)) return NavigateToPath(path);

            var folder = await OpenNetworkPathAsync(path.Trim());
            if (folder == null) return false;
            // A network path that resolves to a file counts as success without navigating to a
            // folder page.
            if (!folder.IsFile)
            {
                Navigate(new LocationDestination(SelectedFolder));
            }
            return true;
        }

    }
}
