/*
 * Routes keyboard shortcuts on a file selection to file operations, builds the content pages the
 * first time they are read, marks and unmarks rows, and keeps the per-tab command headers that the
 * navigation shows as the page toolbar. Page accessors go through Page<T>, which caches the
 * control in its backing field, adds it to its host panel, may bind its DataContext to a path on
 * this Content, and then calls OnPageBuilt. A page built after InitPageCommandBars has created the
 * header dictionary joins it from OnPageBuilt. UpdatePageToolbar and RunActivePageAction both call
 * InitPageCommandBars first, so the dictionary exists before they look a tab up.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using MelsaRa.DiskCommander.LibUI.UI.Navigation;
using MelsaRa.DiskCommander.WinApp.Dialogs;
using MelsaRa.DiskCommander.WinApp.Logic;
using MelsaRa.DiskCommander.WinApp.Logic.Marking;
using MelsaRa.DiskCommander.WinApp.Logic.Navigation;
using MelsaRa.DiskCommander.WinApp.UI.Charts;
using MelsaRa.DiskCommander.WinApp.UI.Controls;
using MelsaRa.DiskCommander.WinApp.UI.MainControls;
using MelsaRa.Shared.Lib.UI.Support;


namespace MelsaRa.DiskCommander.WinApp.Main
{
  /// <summary>
  /// The application's navigable pages. Pages build on demand
  /// (<see cref="Page{T}"/>), so a page that is never shown is never built.
  /// </summary>
  public partial class Content : UserControl, INotifyPropertyChanged
  {
    #region key handling

    /// <summary>
    /// Keyboard routing for the current selection:
    /// Space or Ctrl+M marks, Shift+Del deletes permanently, Del deletes,
    /// F2 renames, Ctrl+C/X/V copy/cut/paste.
    /// </summary>
    public void HandlePreviewKeyDown(FileObjectCollection fileObjects, KeyEventArgs e)
    {
      // Space matches with any modifiers, while M needs Control alone: the equality test means
      // Ctrl+Shift+M does not match.
      if (e.Key == Key.Space || (e.Key == Key.M && e.KeyboardDevice.Modifiers == ModifierKeys.Control))
      {
        Files.Mark(fileObjects);
        // Only a matched shortcut sets Handled, which stops this preview event from routing
        // further; every other key passes through untouched.
        e.Handled = true;
      }
      else if (e.Key == Key.Delete && e.KeyboardDevice.Modifiers == ModifierKeys.Shift) // Shift + Del
      {
        // This branch has to stay ahead of the plain Delete branch below, which ignores modifiers
        // and would otherwise catch Shift+Del as a normal delete.
        Files.DeletePermanently(fileObjects);
        e.Handled = true;
      }
      else if (e.Key == Key.Delete) // Del
      {
        Files.Delete(fileObjects);
        e.Handled = true;
      }
      else if (e.Key == Key.F2)
      {
        // Only the first item of the selection is renamed; a null collection makes Rename receive
        // null.
        Files.Rename(fileObjects?[0]);
        e.Handled = true;
      }
      else if (e.Key == Key.C && e.KeyboardDevice.Modifiers == ModifierKeys.Control) // Ctrl + C
      {
        Files.Copy(fileObjects);
        e.Handled = true;
      }
      else if (e.Key == Key.X && e.KeyboardDevice.Modifiers == ModifierKeys.Control) // Ctrl + X
      {
        Files.Cut(fileObjects);
        e.Handled = true;
      }
      else if (e.Key == Key.V && e.KeyboardDevice.Modifiers == ModifierKeys.Control) // Ctrl + V
      {
        // Paste takes no selection argument.
        Files.Paste();
        e.Handled = true;
      }
    }

    #endregion

    #region page accessors

    /// <summary>
    /// Each accessor builds its page on the first read and returns the cached one afterwards; the
    /// margin resource key is FileMargin for list pages and GraphMargin for charts, and
    /// "SelectedFolder" makes the page's DataContext follow this control's SelectedFolder.
    /// </summary>
    internal DiskStatisticsControl DiskStatistics
      => Page(ref _diskStatistics, () => new DiskStatisticsControl(), Host_DiskStatistics, Tab_DiskStatistics, FileMargin, "SelectedFolder");

    internal LargestFilesControl LargestFilesControl
      => Page(ref _largestFiles, () => new LargestFilesControl(), Host_LargestFiles, Tab_FileListStats, FileMargin, "SelectedFolder");

    internal LargestFoldersControl LargestFoldersControl
      => Page(ref _largestFolders, () => new LargestFoldersControl(), Host_LargestFolders, Tab_FolderListStats, FileMargin, "SelectedFolder");

    internal FileTypesControl FileTypesControl
      => Page(ref _fileTypes, () => new FileTypesControl(), Host_FileTypes, Tab_FileTypeStats, FileMargin, "SelectedFolder");

    internal CategoryBarChartControl DiskCommanderFileCategoryStats
      => Page(ref _fileCategoryStats, () => new CategoryBarChartControl(), Host_FileCategoryStats, Tab_FileCategoryStats, GraphMargin, "SelectedFolder");

    internal FileAgeControl FileAgeControl
      => Page(ref _fileAge, () => new FileAgeControl(), Host_FileAge, Tab_FileAgeStats, FileMargin, "SelectedFolder");

    internal TreeMapChartControl TreeMapControl
      => Page(ref _treeMap, () => new TreeMapChartControl(), Host_TreeMap, Tab_TreeMap, GraphMargin, "SelectedFolder");

    internal SunburstChartControl SunburstControl
      => Page(ref _sunburst, () => new SunburstChartControl(), Host_Sunburst, Tab_Sunburst, GraphMargin, "SelectedFolder");

    /// <summary>
    /// Unlike the other charts, this one binds to the GetVolumeOrSubRoot member of SelectedFolder
    /// rather than to SelectedFolder itself.
    /// </summary>
    internal UsedSpaceChartControl DiskCommanderUsedSpaceStats
      => Page(ref _usedSpaceStats, () => new UsedSpaceChartControl(), Host_UsedSpaceStats, Tab_UsedSpaceStats, GraphMargin, "SelectedFolder.GetVolumeOrSubRoot");

    /// <summary>
    /// Not hosted in this control: reading it goes through DuplicatesWindow.Instance instead of
    /// Page.
    /// </summary>
    internal DuplicatesWizardControl DuplicatesWizardControl => DuplicatesWindow.Instance.Control;

    /// <summary>
    /// A null path leaves DataContext unbound, so this page does not follow SelectedFolder.
    /// </summary>
    internal SnapshotsControl SnapshotsControl
      => Page(ref _snapshots, () => new SnapshotsControl(), Host_Snapshots, Tab_Snapshots, FileMargin, null);

    internal OpenFilesControl OpenFilesControl
      => Page(ref _openFiles, () => new OpenFilesControl(), Host_OpenFiles, Tab_OpenFiles, FileMargin, null);

    internal MarkedListControl MarkedListControl
      => Page(ref _markedList, () => new MarkedListControl(), Host_MarkedList, Tab_MarkedFileList, FileMargin, "SelectedFolder");

    internal ResultSearchControl ResultSearchControl
      => Page(ref _resultSearch, () => new ResultSearchControl(), Host_ResultSearch, Tab_ResultSearch, FileMargin, null);

    internal ToolsPage ToolsPage
      => Page(ref _tools, () => new ToolsPage(), Host_Tools, Tab_Tools, FileMargin, null);

    /// <summary>
    /// The IfBuilt accessors return the backing field without building, so they yield null for a
    /// page never shown.
    /// </summary>
    internal DiskStatisticsControl DiskStatisticsIfBuilt => _diskStatistics;

    internal LargestFilesControl LargestFilesControlIfBuilt => _largestFiles;

    internal LargestFoldersControl LargestFoldersControlIfBuilt => _largestFolders;

    /// <summary>
    /// Null when either the duplicates window or its control has not been built.
    /// </summary>
    internal DuplicatesWizardControl DuplicatesWizardControlIfBuilt => DuplicatesWindow.InstanceIfBuilt?.ControlIfBuilt;

    internal SnapshotsControl SnapshotsControlIfBuilt => _snapshots;

    internal OpenFilesControl OpenFilesControlIfBuilt => _openFiles;

    internal MarkedListControl MarkedListControlIfBuilt => _markedList;

    internal ToolsPage ToolsPageIfBuilt => _tools;

    internal DuplicatesListControl DuplicatesListControlIfBuilt => DuplicatesWizardControlIfBuilt?.ResultsListControl;

    #endregion

    #region page construction

    /// <summary>
    /// The uniform build tail behind every lazy page accessor:
    /// margins, the DataContext binding for pages that follow
    /// <see cref="SelectedFolder"/>, and the header bookkeeping.
    /// </summary>
    private T Page<T>(ref T field, Func<T> create, Panel host, MelsaRa.Shared.Lib.UI.Controls.SideNavigationTabItem tab, string marginKey, string dataContextPath) where T : FrameworkElement
    {
      // Building happens once; later reads return the cached page without adding it to the host
      // again.
      if (field != null) return field;
      T page = create();
      // The backing field is set before OnPageBuilt runs, because BuiltHeaderOf and the ViewMode
      // code read the same fields; set later, the header would be missed and the DataGrid access
      // would hit null.
      field = page;
      // A resource reference, so the margin follows later changes to the resource named by
      // marginKey.
      page.SetResourceReference(FrameworkElement.MarginProperty, marginKey);
      host.Children.Add(page);
      // The binding uses this Content as Source and is OneWay, so the page's DataContext tracks
      // the path here and never writes back.
      if (dataContextPath != null)
        page.SetBinding(FrameworkElement.DataContextProperty, new Binding(dataContextPath) { Source = this, Mode = BindingMode.OneWay });
      // Runs last, once the page sits in its host panel.
      OnPageBuilt(tab);
      return page;
    }

    /// <summary>Builds the page behind the given tab, once pages may be built.</summary>
    private void EnsurePageFor(object tab)
    {
      // Until _pagesReady is true, requests are ignored and no page is built.
      if (!_pagesReady) return;

      // Reading the accessor into a discard forces the build; tabs without a case here, such as
      // the file list, are left alone.
      if (tab == Tab_DiskStatistics) _ = DiskStatistics;
      else if (tab == Tab_FileListStats) _ = LargestFilesControl;
      else if (tab == Tab_FolderListStats) _ = LargestFoldersControl;
      else if (tab == Tab_FileTypeStats) _ = FileTypesControl;
      else if (tab == Tab_FileCategoryStats) _ = DiskCommanderFileCategoryStats;
      else if (tab == Tab_FileAgeStats) _ = FileAgeControl;
      else if (tab == Tab_TreeMap) _ = TreeMapControl;
      else if (tab == Tab_Sunburst) _ = SunburstControl;
      else if (tab == Tab_UsedSpaceStats) _ = DiskCommanderUsedSpaceStats;
      else if (tab == Tab_Snapshots) _ = SnapshotsControl;
      else if (tab == Tab_OpenFiles) _ = OpenFilesControl;
      else if (tab == Tab_MarkedFileList) _ = MarkedListControl;
      else if (tab == Tab_ResultSearch) _ = ResultSearchControl;
      else if (tab == Tab_Tools) _ = ToolsPage;
    }

    /// <summary>
    /// The header of the page behind the given tab, or null while that
    /// page is not built.
    /// </summary>
    private WinApp.UI.Controls.MainControlHeader BuiltHeaderOf(MelsaRa.Shared.Lib.UI.Controls.SideNavigationTabItem tab)
    {
      // These three headers are read without a null check, unlike the lazy pages below, whose
      // unbuilt field makes the result null.
      if (tab == Tab_FileList) return FileListControl.MainControlHeader;
      if (tab == Tab_FilteredFileList) return SearchControl.MainControlHeader;
      if (tab == Tab_FileChangeLog) return FileChangeLogControl.MainControlHeader;
      if (tab == Tab_DiskStatistics) return _diskStatistics?.MainControlHeader;
      if (tab == Tab_FileListStats) return _largestFiles?.MainControlHeader;
      if (tab == Tab_FolderListStats) return _largestFolders?.MainControlHeader;
      if (tab == Tab_FileTypeStats) return _fileTypes?.MainControlHeader;
      if (tab == Tab_FileCategoryStats) return _fileCategoryStats?.MainControlHeader;
      if (tab == Tab_FileAgeStats) return _fileAge?.MainControlHeader;
      if (tab == Tab_TreeMap) return _treeMap?.MainControlHeader;
      if (tab == Tab_Sunburst) return _sunburst?.MainControlHeader;
      if (tab == Tab_UsedSpaceStats) return _usedSpaceStats?.MainControlHeader;
      if (tab == Tab_Snapshots) return _snapshots?.MainControlHeader;
      if (tab == Tab_OpenFiles) return _openFiles?.MainControlHeader;
      if (tab == Tab_MarkedFileList) return _markedList?.MainControlHeader;
      if (tab == Tab_ResultSearch) return _resultSearch?.MainControlHeader;
      // Tab_Tools has no case, so its header also ends up here as null.
      return null;
    }

    /// <summary>
    /// A page finished building: its header joins the page-command set,
    /// and the current ViewMode is applied to its grid.
    /// </summary>
    private void OnPageBuilt(MelsaRa.Shared.Lib.UI.Controls.SideNavigationTabItem tab)
    {
      // Before InitPageCommandBars has created the dictionary nothing is recorded here; the
      // capture there picks up every page built up to that point.
      if (_pageCommandBars != null && BuiltHeaderOf(tab) is { } header)
      {
        header.DetachFromPage();
        _pageCommandBars[tab] = header;
      }
      // Only the three list pages take the ViewMode, so a grid built after the mode was set starts
      // with the current mode instead of its default.
      if (_viewMode is { } mode)
      {
        if (tab == Tab_FileListStats) _largestFiles.DataGrid.ViewMode = mode;
        else if (tab == Tab_FolderListStats) _largestFolders.DataGrid.ViewMode = mode;
        else if (tab == Tab_MarkedFileList) _markedList.DataGrid.ViewMode = mode;
      }
    }

    #endregion

    #region public surface

    public void MarkSelection(bool mark)
    {
      // A search result destination takes its selection from the search control instead of the
      // selected grid.
      if (CommandDestination is ResultDestination { Kind: ResultKind.Search })
      {
        MarkRows(SearchControl.GetSelectedFileObjects(), mark);
        return;
      }
      // With no selected grid, MarkRows receives null and returns at once.
      MarkRows(SelectedDataGrid?.SelectedItems, mark);
    }

    public void MarkAllRows(SortKeepingDataGrid dataGrid, bool mark)
    {
      MarkRows(dataGrid?.Items, mark);
    }

    /// <summary>
    /// Marks -- or, <paramref name="mark"/> false, unmarks -- the given rows:
    /// FileObjects through the marked set, directory rows by their tri-state
    /// flag.
    /// </summary>
    public void MarkRows(IEnumerable rows, bool mark)
    {
      if (rows == null)
        return;

      // The wait cursor lasts for the using block and is disposed even if marking throws.
      using (new WaitCursor())
      {
        var files = new List<FileObject>();
        var folders = new List<FileObjectType>();
        // Rows that are neither FileObject nor FileObjectType are skipped.
        foreach (object row in rows)
        {
          if (row is FileObject file)
            files.Add(file);
          else if (row is FileObjectType folder)
            folders.Add(folder);
        }

        // File rows go to the marked set in one Add or Remove call, and an empty list makes no
        // call at all.
        if (files.Count > 0)
        {
          if (mark)
            MarkedSet.Instance.Add(files);
          else
            MarkedSet.Instance.Remove(files);
        }

        // Directory rows are not in the marked set; each one's own Marked flag is set.
        foreach (FileObjectType folder in folders)
          folder.Marked = mark;
      }
    }

    /// <summary>
    /// Unmarks the items the marked set already covers
    /// (<see cref="MarkedSet.Covers(FileObject)"/>) and marks the rest.
    /// </summary>
    public void ToggleRows(IEnumerable<FileObject> fileObjects)
    {
      if (fileObjects == null)
        return;

      var toMark = new List<FileObject>();
      var toUnmark = new List<FileObject>();
      // The split happens before any change, so Covers judges against the set as it was: with A
      // covered and B not, A is unmarked and B marked, not both flipped twice.
      foreach (FileObject item in fileObjects)
        (MarkedSet.Instance.Covers(item) ? toUnmark : toMark).Add(item);

      // The wait cursor only covers the mutation, not the Covers checks above.
      using (new WaitCursor())
      {
        if (toUnmark.Count > 0)
          MarkedSet.Instance.Remove(toUnmark);
        if (toMark.Count > 0)
          MarkedSet.Instance.Add(toMark);
      }
    }

    public void UnmarkEverything()
    {
      MarkedSet.Instance.Clear();
    }

    /// <summary>
    /// Back and forward availability come from the navigation bar buttons' IsEnabled state.
    /// </summary>
    internal bool CanNavigateBack { get => NavigationBar.Navigation_Back.IsEnabled; }

    internal bool CanNavigateForward { get => NavigationBar.Navigation_Forward.IsEnabled; }

    internal void NavigateForward()
    {
      // A no-op while the forward button is disabled.
      if (CanNavigateForward)
        FolderNavigation.Navigate(FolderNavigation.NavigationType.Forward);
    }

    internal void EditAddress()
    {
      // In the secondary layout, the secondary pane's address box is edited instead of the main
      // bar.
      if (IsSecondaryActive)
      {
        _secondaryPane.Address.BeginEdit();
      }
      else if (CurrentDestination is HomeDestination)
      {
        // Home has no address to edit, so the view first moves to SelectedFolder's location;
        // BeginEdit is queued at Loaded priority so it runs after pending binding and render work
        // from that navigation.
        Navigate(new LocationDestination(SelectedFolder));
        Dispatcher.BeginInvoke(new Action(NavigationBar.BeginEdit), System.Windows.Threading.DispatcherPriority.Loaded);
      }
      else
      {
        NavigationBar.BeginEdit();
      }
    }

    /// <summary>
    /// Home is reachable only while its tab is visible.
    /// </summary>
    internal bool CanGoHome { get => Tab_Home.Visibility == Visibility.Visible; }

    internal void GoHome()
    {
      if (CanGoHome)
        Navigate(new HomeDestination());
    }

    /// <summary>
    /// Goes through DuplicatesWizardControl, so reading it builds the duplicates window's control.
    /// </summary>
    public DuplicatesListControl DuplicatesListControl { get => DuplicatesWizardControl.ResultsListControl; }

    private void Footer_SettingsClicked(object sender, System.EventArgs e) => DiskCommanderNavigation?.OpenSettingsDialog();

    private void Footer_AboutClicked(object sender, System.EventArgs e) => MainWindow.Instance?.OpenAboutDialog();

    public void FocusQuickFilter() => SearchControl.FocusQuery();

    public void CancelSearch() => SearchControl.CancelSearch();

    public string SearchText => SearchControl.QueryText;

    /// <summary>
    /// A kept snapshot that is still unread is loaded; otherwise the active
    /// page's primary action runs. A page without a command header does nothing.
    /// </summary>
    public void RunActivePageAction()
    {
      // An unread kept snapshot for the current destination takes precedence over the page action.
      if (UnreadSnapshotOf(CurrentDestination) is { } snapshot)
      {
        LoadKeptSnapshot(snapshot);
      }
      else
      {
        // Creates the header dictionary if needed; a selected tab without a recorded header runs
        // nothing.
        InitPageCommandBars();
        if (TabControl_Content.SelectedItem is MelsaRa.Shared.Lib.UI.Controls.SideNavigationTabItem tab
          && _pageCommandBars is not null
          && _pageCommandBars.TryGetValue(tab, out var header))
          header.RunPrimaryAction();
      }
    }

    /// <summary>
    /// The primary page's visible-row count while its quick filter is
    /// narrowing it; otherwise null.
    /// </summary>
    public int? ActiveQuickFilterVisibleCount
    {
      get
      {
        IRowFilterablePage page = GetFilterablePage(FilePane.Primary);
        // A null or empty filter gives null, and so does a missing page, since IsNullOrEmpty(null)
        // is true and the count is never read.
        return string.IsNullOrEmpty(page?.RowFilter) ? null : page.FilteredRowCount;
      }
    }

    /// <summary>
    /// (Re)applies the Change Log's visibility in the navigation.
    /// </summary>
    internal void UpdateOptionalNavigationItems()
    {
      // The setting is read again on each call, and UpdateChildVisibility reapplies visibility to
      // the tab items.
      Tab_FileChangeLog.ShowInNavigation = MelsaRa.DiskCommander.LibEngine.Configuration.SharedConfig.UserSettings.EnableFileChangeLog;
      TabControl_Content.UpdateChildVisibility();
    }

    #endregion



    #region page-command bookkeeping

    /// <summary>
    /// Captures the header of every page built so far, keyed by tab, and
    /// detaches each from its page. Pages building later join through
    /// <see cref="OnPageBuilt"/>.
    /// </summary>
    private void InitPageCommandBars()
    {
      // The capture runs once; later calls return here, and new pages are added by OnPageBuilt.
      if (_pageCommandBars is not null)
        return;

      _pageCommandBars = new Dictionary<MelsaRa.Shared.Lib.UI.Controls.SideNavigationTabItem, WinApp.UI.Controls.MainControlHeader>();
      foreach (var child in TabControl_Content.Items)
      {
        // Items that are not side-navigation tabs are skipped.
        if (child is not MelsaRa.Shared.Lib.UI.Controls.SideNavigationTabItem tab) continue;
        if (BuiltHeaderOf(tab) is { } header)
        {
          header.DetachFromPage();
          _pageCommandBars[tab] = header;
        }
      }
    }

    /// <summary>
    /// Takes a page's header into the page-command set after the capture
    /// and refreshes the page toolbar.
    /// </summary>
    private void UsePageCommands(MelsaRa.Shared.Lib.UI.Controls.SideNavigationTabItem tab, WinApp.UI.Controls.MainControlHeader header)
    {
      header.DetachFromPage();
      // The entry is written only when missing or different; before the capture nothing is stored,
      // but the header is still detached and the toolbar still refreshed.
      if (_pageCommandBars != null && _pageCommandBars.GetValueOrDefault(tab) != header)
        _pageCommandBars[tab] = header;
      UpdatePageToolbar();
    }

    #endregion

    /// <summary>
    /// Hands the active page and its command header to the navigation as the
    /// page context. In the secondary layout the shown pane's header is used
    /// instead.
    /// </summary>
    internal void UpdatePageToolbar()
    {
      // Nothing is handed over before the control has loaded.
      if (!IsLoaded) return;
      InitPageCommandBars();

      if (IsSecondaryActive)
      {
        // A secondary destination that is not a result destination gives no tab, and the page
        // context falls back to NavigationId.Snapshots.
        var destination = _secondaryPane.Destination as ResultDestination;
        var secondaryTab = destination != null ? GetTabItem(destination) : null;
        DiskCommanderNavigation.SetPageContext(secondaryTab?.NavId() ?? NavigationId.Snapshots, _secondaryPane.ShownHeader);
        return;
      }
      // With no side-navigation tab selected, the navigation gets NavigationId.None and no header.
      if (TabControl_Content.SelectedItem is not MelsaRa.Shared.Lib.UI.Controls.SideNavigationTabItem tabItem)
      {
        DiskCommanderNavigation.SetPageContext(NavigationId.None, null);
        return;
      }

      // A tab with no recorded header is handed over with a null header.
      var shown = _pageCommandBars is not null && _pageCommandBars.TryGetValue(tabItem, out var header)
        ? header
        : null;
      DiskCommanderNavigation.SetPageContext(tabItem.NavId(), shown);
    }
  }
}
