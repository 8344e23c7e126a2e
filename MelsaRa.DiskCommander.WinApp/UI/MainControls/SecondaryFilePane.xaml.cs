using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using MelsaRa.DiskCommander.WinApp.Logic.Duplicates;
using MelsaRa.DiskCommander.WinApp.Logic.Navigation;
using MelsaRa.DiskCommander.WinApp.Logic.Results;
using MelsaRa.DiskCommander.WinApp.Main;
using MelsaRa.DiskCommander.WinApp.Properties;
using MelsaRa.DiskCommander.WinApp.UI.Charts;
using MelsaRa.DiskCommander.WinApp.UI.Controls;
using MelsaRa.Shared.Lib.UI.Converter;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.FileSystem.Abstraction.System;

namespace MelsaRa.DiskCommander.WinApp.UI.MainControls;

/// <summary>
/// The second file pane of the dual view: a navigation bar with history, a result header and a
/// <see cref="FileListControl"/>. It has its own selection, its own folder path and its own history.
/// </summary>
public partial class SecondaryFilePane
{
    /// <summary>
    /// When the page on screen was last read — to notice that it finished moving under a hold.
    /// </summary>
    DateTimeOffset? _readAt;
    // Result pages by kind, or by lens for an analysis; a root under a lens bar maps to its page.
    readonly Dictionary<object, FrameworkElement> _pages = [];
    readonly Dictionary<FrameworkElement, FrameworkElement> _pageOfRoot = [];
    readonly Dictionary<FrameworkElement, MainControlHeader> _headers = [];
    // What the files pane shows now, and which of its pages is on screen under which header.
    FrameworkElement? _shownPage;
    const string FigureGap = "  ·  ";
    // Counts network path lookups, so that only the latest one acts.
    int _networkPathLookup;
    // Where the pane is: a folder, a result, or nowhere yet.
    internal Destination Destination { get; private set; } = new NoDestination();
    internal FileObject Folder { get; private set; }
    // The frozen page, from a run of an analysis lens, or a found result.
    internal ResultPage ShownResult { get; private set; }
    // The folder listing's grid. The shown grid is that of the page on screen.
    internal SortKeepingDataGrid Grid => FileList.DataGrid;
    internal FileListControl FileListOf => FileList;
    internal SortKeepingDataGrid ShownGrid =>
        ShownFilesControl?.ListGrid ?? ShownOpenFiles?.DataGrid;
    /// <summary>
    /// On a folder, or with no destination yet, the folder list is the shown files control.
    /// </summary>
    internal BaseFilesControl ShownFilesControl =>
        Destination is LocationDestination or NoDestination ? FileList : _shownPage as BaseFilesControl;
    internal SearchControl ShownSearch => _shownPage as SearchControl;
    internal OpenFilesControl ShownOpenFiles =>
        Destination is ResultDestination ? _shownPage as OpenFilesControl : null;
    internal IRowFilterablePage ShownFilterablePage => ShownFilesControl ?? (IRowFilterablePage)ShownOpenFiles;
    // The header of the pane.
    internal ResultHeaderControl Header => ResultHeader;
    internal MainControlHeader ShownHeader => _shownPage == null ? null : _headers.FirstOrDefault(p => ReferenceEquals(PageOf(p.Key), _shownPage)).Value;
    // A click on a folder of a frozen page descends into its result — the one of the file
    // pane the click was in: both panes frozen on different searches each descend their own.
    internal Action<ResultDestination, FileObject> ResultEntryRequested { get; set; }
    // The pane left a result — navigated away from it or refreshed onto a folder.
    internal event Action ResultLeft;

    internal FolderNavigation History => _history;
    internal NavigationBar Address => AddressBar;
    readonly FolderNavigation _history = new();
    internal event Action FolderChanged;

    public SecondaryFilePane()
    {
        InitializeComponent();

        // The list's header is detached and its data context cleared. The list shows nothing until
        // the first navigation.
        FileList.MainControlHeader.DetachFromPage();
        FileList.DataContext = null;
        _history.UpdateNavigationButtonsCallback = AddressBar.UpdateNavigationButtons;
        // A back or forward step inside a frozen result stays in the result; elsewhere it navigates.
        _history.UpdatePathEventCallback = GoToEntry;
        // A path typed into the address bar navigates — or, typed as an address, opens there.
        _history.PathUpdatedCallback = OnPathTyped;
        AddressBar.FolderNavigation = _history;
        AddressBar.RefreshRequested = Refresh;

        // A changed selection updates the status bar.
        FileList.DataGrid.SelectionChanged += (_, _) => UpdateStatus();
        ResultHeader.Show(null);
    }

    // Shows a folder in the pane's own list and leaves any result.
    internal void NavigateTo(FileObject folder)
    {
        if (folder == null) return;
        var leftResult = ShownResult != null;
        Folder = folder;
        Destination = new LocationDestination(folder);
        ShownResult = null;
        // The search page gives its control back; its header goes with it.
        if (_pages.TryGetValue(ResultKind.Search, out var searchRoot)
            && searchRoot is System.Windows.Controls.ContentControl { Content: not null } host)
        {
            host.Content = null;
            _pageOfRoot.Remove(host);
            _headers.Remove(host);
        }
        (_shownPage as OpenFilesControl)?.Show(null, null);
        FileList.DataContext = folder;
        ShowPage(null);
        ResultHeader.Show(null);
        AddressBar.UpdatePath(folder);
        // The entry is added after Destination is set, so going back returns to a plain folder.
        _history.Add(new FolderNavigation.NavigationHistory { FileObject = folder, Destination = Destination });
        folder.ReadFolderAgainAsync();
        UpdateStatus();
        // ResultLeft fires only when a result was shown before this navigation.
        if (leftResult) ResultLeft?.Invoke();
        FolderChanged?.Invoke();
    }

    // Shows a result page at a folder; a search brings its own control along.
    internal void ShowResult(ResultDestination destination, FileObject folder, ResultPage page, SearchControl search = null)
    {
        // A search needs the control it brings along. Without one, nothing about the pane changes.
        if (!CanShow(destination) || destination.Kind == ResultKind.Search && search == null) return;
        Folder = folder;
        // The destination is copied with the folder as its target, so history entries and later
        // Equals checks see the exact folder.
        Destination = destination with { Target = folder };
        ShownResult = page;
        // This stores the finish time of the page now shown, so the first UpdatePageDataIfMoved
        // call does not read it again.
        _readAt = page?.Finished;
        var root = PageFor(destination);
        if (search != null && root is System.Windows.Controls.ContentControl host)
        {
            // A WPF element has only one logical parent. A search control still hosted elsewhere
            // must be taken off first, or setting it as content fails. Re-hosting the same control
            // skips both steps.
            if (!ReferenceEquals(host.Content, search))
            {
                Detach(search);
                host.Content = search;
            }
            // The host is both the root and the cache key, so its page and header are mapped to
            // the search control it now holds.
            _pageOfRoot[host] = search;
            search.MainControlHeader.DetachFromPage();
            _headers[host] = search.MainControlHeader;
        }
        ShowPage(root);
        // A search control keeps its own data context. The files-in-use page gets its data through
        // Show in UpdatePageData.
        if (search == null && PageOf(root) is not OpenFilesControl) PageOf(root).DataContext = folder;
        ResultHeader.Show(page);
        // With no folder, the address bar and history stay as they were.
        if (folder != null)
        {
            AddressBar.UpdatePath(folder);
            _history.Add(new FolderNavigation.NavigationHistory { FileObject = folder, Destination = Destination });
        }
        UpdatePageData();
        UpdateStatus();
        FolderChanged?.Invoke();
    }

    // A folder inside the shown result stays in it; elsewhere it is a plain navigation.
    internal void ShowFolderInResult(FileObject folder)
    {
        if (Destination is ResultDestination destination)
        {
            ShowResult(destination, folder, ShownResult, ShownSearch);
            return;
        }
        NavigateTo(folder);
    }

    // Which results the pane can render.
    internal static bool CanShow(Destination destination) => destination switch
    {
        ResultDestination { Kind: ResultKind.Search or ResultKind.FilesInUse or ResultKind.Marked } => true,
        ResultDestination { Kind: ResultKind.Analysis } analysis =>
            (int)analysis.Lens is >= 0 and <= 6 || analysis.Lens == AnalysisLens.Age,
        _ => false
    };

    // Reads the shown page's data again.
    internal void UpdatePageData()
    {
        switch (_shownPage)
        {
            case MarkedListControl marked: marked.UpdateDataContext(); break;
            case OpenFilesControl open: open.Show(ShownResult, Folder); break;
            case LargestFilesControl largest: largest.UpdateDataContext(); break;
            case LargestFoldersControl folders: folders.UpdateDataContext(); break;
            case FileTypesControl types: types.UpdateDataContext(); break;
            case CategoryBarChartControl bars: bars.UpdateData(); break;
            case FileAgeControl age: age.UpdateData(); break;
            case DiskStatisticsControl statistics: statistics.UpdateData(); break;
            case TreeMapChartControl tiles: tiles.UpdateData(); break;
            case SunburstChartControl rings: rings.UpdateData(); break;
        }
    }

    // Reads the shown page again only while its result runs or once it finished anew.
    internal void UpdatePageDataIfMoved()
    {
        // Nothing is read again when the result has stopped and its finish time matches the last
        // read. A running result is read on every call. A page that finished anew is read once and
        // its time stored.
        if (ShownResult is not { } result || !result.IsRunning && result.Finished == _readAt) return;
        _readAt = result.Finished;
        UpdatePageData();
    }

    internal T PageOfType<T>() where T : FrameworkElement =>
        _pages.Values.Select(PageOf).OfType<T>().FirstOrDefault();

    internal LargestFilesControl LargestFiles =>
        (LargestFilesControl)PageOf(PageFor(new ResultDestination(ResultKind.Analysis, null, AnalysisLens.LargestFiles)));

    internal void SetViewMode(ViewMode viewMode)
    {
        Grid.ViewMode = viewMode;
        // This sets the view mode on all cached pages, not only the one on screen.
        foreach (var root in _pages.Values)
            if (PageOf(root) is BaseFilesControl { ListGrid: { } listGrid }) listGrid.ViewMode = viewMode;
    }

    // The shown destination's page, or a fresh one of its kind. A search gets an empty host
    // for the search control it brings along.
    FrameworkElement PageFor(ResultDestination destination)
    {
        var key = KeyOf(destination);
        // Pages are cached per key, so one cached page is reused for each kind and each lens.
        if (_pages.TryGetValue(key, out var shown)) return shown;

        if (destination.Kind == ResultKind.Search)
        {
            var host = new System.Windows.Controls.ContentControl
            { Visibility = Visibility.Collapsed, Focusable = false };
            PageHost.Children.Add(host);
            _pages[key] = host;
            return host;
        }

        // File lists take the file tab's margin, charts the graph tab's.
        (FrameworkElement Element, string Margin) created = destination.Kind switch
        {
            ResultKind.Marked => (new MarkedListControl(), "FileTabItemMargin"),
            ResultKind.FilesInUse => (new OpenFilesControl(), "FileTabItemMargin"),
            _ => destination.Lens switch
            {
                AnalysisLens.LargestFiles => (new LargestFilesControl(), "FileTabItemMargin"),
                AnalysisLens.LargestFolders => (new LargestFoldersControl(), "FileTabItemMargin"),
                AnalysisLens.FileTypes => (new FileTypesControl(), "FileTabItemMargin"),
                AnalysisLens.Categories => (new CategoryBarChartControl(), "GraphTabItemMargin"),
                AnalysisLens.Age => (new FileAgeControl(), "FileTabItemMargin"),
                AnalysisLens.TreeMap => (new TreeMapChartControl(), "GraphTabItemMargin"),
                AnalysisLens.Sunburst => (new SunburstChartControl(), "GraphTabItemMargin"),
                _ => ((FrameworkElement Element, string Margin))(new DiskStatisticsControl(), "FileTabItemMargin")
            }
        };
        var element = created.Element;
        var margin = created.Margin;
        element.SetResourceReference(FrameworkElement.MarginProperty, margin);
        // The files-in-use page keeps its own data context. The others start empty until a result
        // is shown.
        if (element is not OpenFilesControl) element.DataContext = null;

        FrameworkElement root = element;
        if (destination.Kind == ResultKind.Analysis)
        {
            // The lens of an analysis is picked above its result.
            var column = new Grid();
            column.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            column.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            var bar = new AnalysisLensBar { ActiveLens = destination.Lens, Margin = new Thickness(10, 6, 10, 2) };
            column.Children.Add(bar);
            System.Windows.Controls.Grid.SetRow(element, 1);
            column.Children.Add(element);
            root = column;
            // The column is what gets shown and hidden, but PageOf must give the lens control
            // inside it.
            _pageOfRoot[root] = element;
        }
        root.Visibility = Visibility.Collapsed;
        PageHost.Children.Add(root);
        _pages[key] = root;
        // The header leaves its page and is keyed by the root, which is what ShownHeader looks up.
        if (HeaderOf(element) is { } header) { header.DetachFromPage(); _headers[root] = header; }
        if (element is BaseFilesControl control && control.ListGrid is { } listGrid)
        {
            // A new page takes the folder list's current view mode. SetViewMode covers pages
            // already cached.
            listGrid.ViewMode = Grid.ViewMode;
            listGrid.SelectionChanged += (_, _) => UpdateStatus();
        }
        if (element is OpenFilesControl openFiles)
        {
            // The table renders its rows late — the status bar counts them once they are there.
            openFiles.DataGrid.SelectionChanged += (_, _) => UpdateStatus();
            // A late render updates the status only if that page is still on screen.
            openFiles.Rendered += (_, _) => { if (ReferenceEquals(_shownPage, openFiles)) UpdateStatus(); };
        }
        return root;
    }

    // Which cached page renders a destination — each analysis lens has its own page.
    static object KeyOf(ResultDestination destination) =>
        destination.Kind == ResultKind.Analysis ? destination.Lens : destination.Kind;

    // The root a page's own element is hosted under — itself, unless hosted under a lens bar.
    FrameworkElement PageOf(FrameworkElement root) => _pageOfRoot.TryGetValue(root, out var page) ? page : root;

    // Takes an element off whatever parent holds it.
    internal static void Detach(FrameworkElement element)
    {
        switch (element.Parent)
        {
            // The content is cleared only when it really is this element.
            case System.Windows.Controls.ContentControl { Content: var c } content when ReferenceEquals(c, element):
                content.Content = null;
                break;
            case Panel panel:
                panel.Children.Remove(element);
                break;
            case Decorator { Child: var c } decorator when ReferenceEquals(c, element):
                decorator.Child = null;
                break;
        }
    }

    // A destination's header, whatever page renders it.
    static MainControlHeader HeaderOf(FrameworkElement page) => page switch
    {
        MarkedListControl marked => marked.MainControlHeader,
        OpenFilesControl open => open.MainControlHeader,
        LargestFilesControl largest => largest.MainControlHeader,
        LargestFoldersControl folders => folders.MainControlHeader,
        FileTypesControl types => types.MainControlHeader,
        CategoryBarChartControl bars => bars.MainControlHeader,
        FileAgeControl age => age.MainControlHeader,
        TreeMapChartControl tiles => tiles.MainControlHeader,
        SunburstChartControl rings => rings.MainControlHeader,
        DiskStatisticsControl statistics => statistics.MainControlHeader,
        _ => null
    };

    // Puts a page root on screen, or the folder list when there is none.
    void ShowPage(FrameworkElement root)
    {
        // The shown page is the inner control, not the lens column around it. Casts to control
        // types depend on this.
        _shownPage = root == null ? null : PageOf(root);
        FileList.Visibility = root == null ? Visibility.Visible : Visibility.Collapsed;
        foreach (var page in _pages.Values)
            page.Visibility = ReferenceEquals(page, root) ? Visibility.Visible : Visibility.Collapsed;
    }

    void GoToEntry(FolderNavigation.NavigationHistory entry)
    {
        // Without a handler, a result entry falls back to a plain navigation. NavigateTo ignores a
        // null folder.
        if (entry.Destination is ResultDestination destination && CanShow(destination) && ResultEntryRequested != null)
        {
            ResultEntryRequested(destination, entry.FileObject);
            return;
        }
        NavigateTo(entry.FileObject);
    }

    internal bool CanNavigateBack => AddressBar.Navigation_Back.IsEnabled;
    internal bool CanNavigateForward => AddressBar.Navigation_Forward.IsEnabled;
    internal void NavigateBack() => _history.Navigate(FolderNavigation.NavigationType.Back);
    internal void NavigateForward() => _history.Navigate(FolderNavigation.NavigationType.Forward);
    // The pane's own up button: a glimpsed folder's result climbs on in the result; else on disk.
    internal void NavigateUp()
    {
        // Going up stays in the result only while the result covers the parent folder. Otherwise
        // it goes up on disk.
        if (ShownResult != null) { var parent = Folder?.Parent; if (parent != null && ResultRegistry.Covers(ShownResult, parent)) { ShowFolderInResult(parent); return; } }
        AddressBar.NavigateUp();
    }
    /// <summary>
    /// A remote folder is reloaded and the drives are not updated. A local folder is read again and
    /// the drive list refreshed.
    /// </summary>
    internal void Refresh() { if (Folder is { IsRemote: true, IsFile: false }) { Folder.ReloadRemoteAsync(); return; } Folder?.ReadFolderAgainAsync(); MainWindow.Instance?.UpdateDrives(); }

    // Focuses the shown grid, selecting its first row if none is selected.
    internal void FocusList()
    {
        var grid = ShownGrid;
        if (grid == null)
        {
            // Pages without a grid, such as charts, take the focus themselves.
            _shownPage?.Focus();
            return;
        }
        // The first row is selected only when nothing is selected and rows exist.
        if (grid.SelectedIndex < 0 && grid.Items.Count > 0) grid.SelectedIndex = 0;
        grid.FocusShownView();
    }

    // Free space, item count and selection of the shown page.
    internal void UpdateStatus()
    {
        // Free space is shown even when there is no folder.
        FreeSpace.Show(Folder);
        if (Folder == null)
        {
            StatusText.Text = string.Empty;
            return;
        }
        var page = ShownFilterablePage;
        var grid = ShownGrid;
        // The count takes the first of these that applies: with a filter set, the filtered count;
        // on the folder list, the children's count, or none while they are read in the background;
        // on other pages, the grid's rows. With no count, the part is left out.
        int? items = page == null ? null
            : !string.IsNullOrEmpty(page.RowFilter) ? page.FilteredRowCount
            : ReferenceEquals(page, FileList) ? (Folder.ShouldReadChildrenInBackground ? null : Folder.ChildrenWithoutSubRoots?.Count)
            : grid?.Items.Count;
        var selected = grid?.SelectedItems.Count ?? 0;
        var parts = new List<string>();
        if (items is { } count)
            parts.Add(count == 1 ? Properties.Resources.StatusBar_Items_1 : string.Format(Properties.Resources.StatusBar_Items_N, Converter.PrettyNumberConverter(count)));
        if (selected > 0)
        {
            parts.Add(selected == 1 ? Properties.Resources.StatusBar_SelectedItems_1 : string.Format(Properties.Resources.StatusBar_SelectedItems_N, Converter.PrettyNumberConverter(selected)));
            // The size is left out when it gives null.
            var size = StatusBarControl.SelectionSizeText(grid.SelectedItems);
            if (size != null) parts.Add(size);
        }
        // For example, a count and a selection with a size give three parts with FigureGap between
        // them. With no parts, the text is empty.
        StatusText.Text = string.Join(FigureGap, parts);
    }

    bool OnPathTyped(string path)
    {
        if (NetworkFolders.IsNetworkAddress(path))
        {
            // The address is trimmed and looked up without waiting. The typed path is taken as
            // handled at once.
            _ = OpenNetworkPathAsync(path.Trim());
            return true;
        }
        if (File.Exists(path))
        {
            if (!Logic.LongPathLauncher.OpenFile(path))
                MessageBoxEx.Show(string.Format(Properties.Resources.Content_OpenFileOrFolderInList_Error_Message, path), Properties.Resources.Content_OpenFileOrFolderInList_Error_Title, MessageBoxButton.OK, MessageBoxImage.Error, false);
            return true;
        }
        // The folder must both exist on disk and be found in the tree under Computer.
        if (AbstractOperations.DirectoryExists(path) && FileObject.Computer?.Find(path) is { } folder)
        {
            NavigateTo(folder);
            FocusList();
            return true;
        }
        MessageBoxEx.Show(Properties.Resources.Msg_InvalidPath_Text, Properties.Resources.Msg_InvalidPath_Title, MessageBoxButton.OK, MessageBoxImage.Error, false);
        // False tells the history the typed path was not taken.
        return false;
    }

    internal async Task OpenNetworkPathAsync(string path)
    {
        // Each lookup takes a new number. When the await returns, a result whose number is no
        // longer the latest is dropped.
        var lookup = ++_networkPathLookup;
        var before = Destination;
        Mouse.OverrideCursor = Cursors.AppStarting;
        FileObject found;
        try
        {
            found = await NetworkFolders.FindAsync(path, HomeFolders.NetworkTimeout);
        }
        finally
        {
            // The cursor is reset in finally, so a lookup that throws does not leave the busy
            // cursor on.
            Mouse.OverrideCursor = null;
        }
        // A later lookup, or a navigation in the meantime, wins.
        if (lookup != _networkPathLookup || !Equals(before, Destination)) return;
        if (found == null)
        {
            MessageBoxEx.Show(Properties.Resources.Msg_InvalidPath_Text, Properties.Resources.Msg_InvalidPath_Title, MessageBoxButton.OK, MessageBoxImage.Error, false);
            return;
        }
        if (found.IsFile)
        {
            // The file is opened by the typed path, not by the found object.
            if (!Logic.LongPathLauncher.OpenFile(path))
                MessageBoxEx.Show(string.Format(Properties.Resources.Content_OpenFileOrFolderInList_Error_Message, path), Properties.Resources.Content_OpenFileOrFolderInList_Error_Title, MessageBoxButton.OK, MessageBoxImage.Error, false);
            return;
        }
        NavigateTo(found);
        FocusList();
    }
}
