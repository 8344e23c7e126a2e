/*
 * Runs a file search page. A SearchVM's results feed a DataGrid, and the shared quick-filter field
 * serves both as the query input and as the stop button. The selected folder decides which extra
 * catalogs the search walks: remembered drives, mounted backups, archives, remote connections or
 * snapshots. Changes to view-model properties flow into the metrics, the empty and no-match
 * panels, the status bar and an attached ResultPage, and criteria changes rerun the search and
 * refresh the options flyout. Row actions first resolve each hit to a live node, a catalog ghost
 * node or a fetched remote node, while mark state follows the shared MarkedSet and is refreshed
 * late while the control is hidden.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using MelsaRa.Shared.Lib.Base.Support;
using MelsaRa.Shared.Lib.UI.Controls;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.DiskCommander.LibEngine.Search;
using MelsaRa.DiskCommander.WinApp.Logic;
using MelsaRa.DiskCommander.WinApp.Logic.Marking;
using MelsaRa.DiskCommander.WinApp.Logic.RemoteStorage;
using MelsaRa.DiskCommander.WinApp.Logic.Results;
using MelsaRa.DiskCommander.WinApp.Main;
using MelsaRa.DiskCommander.WinApp.Properties;
using MelsaRa.DiskCommander.WinApp.UI.Controls;
using MelsaRa.DiskCommander.WinApp.ViewModels;
using static MelsaRa.Shared.Lib.Base.Logging.Internals;

namespace MelsaRa.DiskCommander.WinApp.UI.MainControls;

public partial class SearchControl : UserControl
{
    // === C1 Criteria panel ===
    public SearchCriteriaVM Criteria { get; } = new();
    /// <summary>
    /// The filter control this instance currently listens to. It is null until AttachQueryField
    /// runs and becomes null again after DetachQueryField.
    /// </summary>
    private FilterControl? QueryField;
    /// <summary>
    /// Static, so it is shared by every SearchControl. It names the instance that last attached the
    /// field, and attaching from another instance unhooks this one first so one field never drives
    /// two controls.
    /// </summary>
    private static SearchControl? FieldOwner;

    /// <summary>
    /// Cached status pieces, so that PushStatus can resend the same texts to the status bar
    /// whenever visibility changes, without recomputing them.
    /// </summary>
    private string ScopeStatusText = string.Empty;
    private string CoverageStatusText = string.Empty;
    private bool CoverageDegraded;
    private string MetricsStatusText = string.Empty;


    /// <summary>
    /// The last option chips handed in by the flyout. ApplyCatalogScope reuses them to rebuild the
    /// chip panel whenever the sources chip has to change.
    /// </summary>
    private IReadOnlyList<ActiveChip> _optionChips = [];
    /// <summary>
    /// Toggled by the links on the sources chip. These flags are only read when the scope is the
    /// Computer node or a root (IsEverywhere); a narrower scope ignores them.
    /// </summary>
    private bool _includeRemembered = true;
    private bool _includeCloud = true;

    /// <summary>
    /// Backing field for ResultPage, whose setter also pushes the current term summary to the new
    /// page.
    /// </summary>
    private ResultPage? ResultPageValue;

    public SearchControl()
    {
        // Must run before anything below, because the named XAML elements (DataGrid, panels,
        // header) are null until the component is initialised.
        InitializeComponent();

        ViewModel = new SearchVM(Dispatcher);
        // XAML bindings resolve against the view model, while the code here also reads it directly
        // through ViewModel.
        DataContext = ViewModel;
        ViewModel.PropertyChanged += OnViewModelPropertyChanged;

        // The grid shows the view model's own Results collection. Results_CollectionChanged, wired
        // below, gives each new row its mark state and mark handler.
        DataGrid.ItemsSource = ViewModel.Results;
        OptionsFlyout = new SearchOptionsFlyout(this);

        // === C2 criteria wiring ===
        Criteria.Changed += OnCriteriaChanged;
        // A source added or removed changes the per-drive coverage text, so it is rebuilt and
        // pushed right away.
        ViewModel.Sources.CollectionChanged += (_, _) => UpdateCoverage();

        // === C3 marking wiring ===
        ViewModel.Results.CollectionChanged += Results_CollectionChanged;
        // MarkedSet is a singleton, and its event holds a reference to this control until Release
        // unsubscribes.
        MarkedSet.Instance.Changed += MarkedSet_Changed;

        // These calls run once before any search, so the metrics, the empty state and the toolbar
        // reflect an empty view model. UpdateMetrics touches ToolbarCommands while that list is
        // still empty, which does nothing.
        UpdateMetrics();
        UpdateEmptyState();
        AttachToolbarCommands();
    }

    public SearchOptionsFlyout OptionsFlyout { get; }

    /// <summary>
    /// Takes over the shared filter field. Labels, hints and the 250 ms auto-fire value are set
    /// again on every attach, and the three handlers are hooked here and removed in
    /// DetachQueryField.
    /// </summary>
    public void AttachQueryField(FilterControl queryField)
    {
        // Unhooks the previous owner first. When this instance is already the owner, its own
        // handlers are removed first, so the += below never subscribes twice.
        FieldOwner?.DetachQueryField();
        FieldOwner = this;
        QueryField = queryField;
        QueryField.AutoFireMilliseconds = 250;
        QueryField.LabelText = Properties.Resources.QuickFilter_Placeholder;
        QueryField.ShortcutHintText = Properties.Resources.QuickFilter_ShortcutHint;
        QueryField.IsShortcutHintVisible = true;
        QueryField.StopToolTipText = Properties.Resources.Search_Cancel;
        QueryField.ApplyFilter += QueryField_ApplyFilter;
        QueryField.StopRequested += QueryField_StopRequested;
        QueryField.PreviewKeyDown += QueryField_PreviewKeyDown;
    }

    private void DetachQueryField()
    {
        // No field attached means there is nothing to unhook.
        if (QueryField is not { } field)
        {
            return;
        }
        field.ApplyFilter -= QueryField_ApplyFilter;
        field.StopRequested -= QueryField_StopRequested;
        field.PreviewKeyDown -= QueryField_PreviewKeyDown;
        QueryField = null;
    }

    /// <summary>
    /// With the main content present, the term goes through its ApplySearchTerm instead of straight
    /// into this view model. Only without that content is the query applied here directly.
    /// </summary>
    private void QueryField_ApplyFilter(object sender, RoutedEventArgs e)
    {
        var query = QueryField?.FilterText ?? string.Empty;
        if (MainWindow.Instance?.DiskCommanderContent is { } content)
        {
            content.ApplySearchTerm(query);
        }
        else
        {
            ApplyQuery(query);
        }
    }

    private void QueryField_StopRequested(object sender, RoutedEventArgs e)
    {
        ViewModel.Cancel();
    }

    /// <summary>
    /// Escape works in stages. When the main content targets something other than Disk, it only
    /// clears the term there. Otherwise it cancels a running search, or clears a non-empty query,
    /// or lastly resets the flyout options. So three presses on a running search with text cancel,
    /// then clear, then reset.
    /// </summary>
    private void QueryField_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            var content = MainWindow.Instance?.DiskCommanderContent;
            if (content is not null && content.CurrentSearchTarget != MelsaRa.DiskCommander.WinApp.Main.Content.SearchTarget.Disk)
            {
                // Clears both the field and the content's term only when there is text. Escape on
                // an empty field is still swallowed below.
                if (QueryField?.FilterText?.Length > 0)
                {
                    QueryField.FilterText = string.Empty;
                    content.ApplySearchTerm(string.Empty);
                }
                e.Handled = true;
                return;
            }

            if (ViewModel.IsRunning)
            {
                ViewModel.Cancel();
            }
            else if (QueryField?.FilterText is { Length: > 0 })
            {
                SetQuery(string.Empty);
            }
            else
            {
                OptionsFlyout.ResetOptions();
            }
            // Marked handled in every branch, so Escape never travels on to parent elements.
            e.Handled = true;
        }
    }

    /// <summary>
    /// Header buttons hooked up by tag. UpdateToolbarCommands enables them only while there are
    /// results.
    /// </summary>
    private readonly List<MelsaRa.Shared.Lib.UI.Controls.Toolbar.ToolbarButton> ToolbarCommands = new(1);

    private void AttachToolbarCommands()
    {
        // A tag the header does not know, or an element that is not a ToolbarButton, is skipped
        // without error and simply never enabled.
        void Attach(string tag, RoutedEventHandler handler)
        {
            if (MainControlHeader.TryGetContextualElement(tag, out var element)
                && element is MelsaRa.Shared.Lib.UI.Controls.Toolbar.ToolbarButton button)
            {
                button.Click += handler;
                ToolbarCommands.Add(button);
            }
        }

        Attach("OpenLocationButton", OpenLocation_Click);
    }

    /// <summary>
    /// Every hooked button shares one rule: it is enabled exactly when Results holds at least one
    /// hit.
    /// </summary>
    private void UpdateToolbarCommands()
    {
        var haveResults = ViewModel.Results.Count > 0;
        foreach (var button in ToolbarCommands)
        {
            button.IsEnabled = haveResults;
        }
    }

    public SearchVM ViewModel { get; }

    /// <summary>What the field currently says – one Ctrl+F word and the panel must follow.</summary>
    public string QueryText => ViewModel.NameQuery;

    /// <summary>Stops a run mid-stream – waiting until "complete" would wait on a huge volume.</summary>
    public void CancelSearch() => ViewModel.Cancel();

    /// <summary>
    /// Order matters. The view model's scope is set first, ApplyCatalogScope then picks catalogs
    /// and rebuilds the chips, and only then is the status text built, because
    /// UpdateScopeFolderText reads ScopeKind and ScopeFolder back from the view model.
    /// </summary>
    public void SetScopeFolder(FileObject? folder)
    {
        ViewModel.SetScope(ScopeFolderText(folder), folder?.ScopeRoots);
        ApplyCatalogScope(folder);
        UpdateScopeFolderText();
    }

    /// <summary>
    /// A null folder yields a null scope text. A node whose FullPath is empty is named by its
    /// FullName instead.
    /// </summary>
    private static string? ScopeFolderText(FileObject? folder)
    {
        if (folder == null)
        {
            return null;
        }
        var path = folder.FullPath;
        return path.Length > 0 ? path : folder.FullName;
    }

    public void FocusQuery()
    {
        // Queued at Input priority rather than run at once, so the focus lands after the current
        // event has finished. Nothing happens when no field is attached.
        Dispatcher.BeginInvoke(() => QueryField?.FocusFilterTextBox(),
            System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>The same text the quick filter still shows – never a second opinion.</summary>
    public void SetQuery(string text)
    {
        // A null argument is treated as the empty query.
        var query = text ?? string.Empty;
        if (QueryField is { } field)
        {
            // The field text is set first, so the field and NameQuery show the same query once
            // ApplyQuery has run.
            field.FilterText = query;
        }
        ApplyQuery(query);
    }

    /// <summary>
    /// Applies a query without writing it into the field.
    /// </summary>
    internal void RunQuery(string query) => ApplyQuery(query);

    private void ApplyQuery(string query)
    {
        ViewModel.NameQuery = query;
        // The empty and no-match panels depend on NameQuery, so they are refreshed right after it
        // changes.
        UpdateEmptyState();
    }

    private void TryChip_Click(object sender, RoutedEventArgs e)
    {
        // A try-chip button's own string content is the query it runs, and focus then returns to
        // the field.
        if (sender is Button { Content: string query })
        {
            SetQuery(query);
            FocusQuery();
        }
    }

    private void UpdateScopeFolderText()
    {
        // A null scope folder is treated as empty.
        var folder = ViewModel.ScopeFolder ?? string.Empty;
        // Drive-wide kinds show only their label. Otherwise an empty folder also shows the label,
        // FolderTree wraps the folder in the subfolders format, and any other kind shows the bare
        // path. FolderTree with "C:\Data" becomes the subfolders text around "C:\Data", while
        // Folder with "C:\Data" is just "C:\Data". Computer has no own case in ScopeLabel and
        // falls back to the folder label.
        ScopeStatusText = ViewModel.ScopeKind switch
        {
            // A broad scope says so itself – a mountpoint path is noise, not information.
            SearchScopeKind.Drive or SearchScopeKind.AllLocalDrives or SearchScopeKind.AllDrives or SearchScopeKind.Computer
                => ScopeLabel(),
            _ => string.IsNullOrEmpty(folder)
                ? ScopeLabel()
                : ViewModel.ScopeKind == SearchScopeKind.FolderTree
                    ? string.Format(Properties.Resources.Search_Scope_Subfolders, folder)
                    : folder,
        };
        // Scope and coverage are pushed together, since UpdateCoverage ends in PushStatus.
        UpdateCoverage();
    }

    /// <summary>Per-drive coverage, with the volume named once there is more than one to name.</summary>
    private void UpdateCoverage()
    {
        // Sources with empty StateText are skipped without a separator. With two sources whose
        // roots are C:\ and D:\ and texts "x" and "y", the result is "C:\ x · D:\ y". With a
        // single source it is just "x".
        var parts = new StringBuilder();
        var degraded = false;
        // Counts every source, including those skipped for empty text. So two sources where only
        // one has text still show that one's volume root.
        var multi = ViewModel.Sources.Count > 1;
        foreach (var source in ViewModel.Sources)
        {
            if (source.StateText.Length == 0)
            {
                continue;
            }
            if (parts.Length > 0)
            {
                parts.Append(" · ");
            }
            if (multi)
            {
                parts.Append(source.VolumeRoot).Append(' ');
            }
            parts.Append(source.StateText);
            // Any source still indexing marks the coverage as degraded, which is passed on to the
            // status bar.
            if (source.IsIndexing)
            {
                degraded = true;
            }
        }
        CoverageStatusText = parts.ToString();
        CoverageDegraded = degraded;
        PushStatus();
    }

    /// <summary>The status bar only represents this control while it is the visible page.</summary>
    private void PushStatus()
    {
        // Without a main window, content or status bar there is nothing to update.
        if (MainWindow.Instance?.DiskCommanderContent?.StatusBarControl is not { } bar)
        {
            return;
        }
        if (IsVisible)
        {
            bar.ShowSearchStatus(ScopeStatusText, CoverageStatusText, CoverageDegraded, MetricsStatusText);
        }
        else
        {
            // A hidden search page clears its fields in the shared status bar, so another page
            // does not show stale search status.
            bar.ShowSearchStatus(null, null, false, null);
        }
    }

    private void OnCriteriaChanged(object? sender, EventArgs e)
    {
        // Every criteria change rebuilds CriteriaQuery and starts a new search at once.
        ViewModel.CriteriaQuery = Criteria.ToQuery();
        ViewModel.Search();

        // The flyout and the result must never disagree about what is in effect.
        OptionsFlyout.Refresh();
    }

    /// <summary>
    /// Rebuilds the chip panel from scratch: first the option chips, then the sources chip when it
    /// applies. The panel collapses only when both are absent.
    /// </summary>
    public void ShowActiveChips(IReadOnlyList<ActiveChip> chips)
    {
        _optionChips = chips;
        ActiveChipsPanel.Children.Clear();
        foreach (var chip in chips)
        {
            AddChip(chip);
        }
        var sourcesActive = AddSourcesChip();
        ActiveChipsPanel.Visibility = chips.Count > 0 || sourcesActive ? Visibility.Visible : Visibility.Collapsed;
        // The result page's term line follows the chips, so it is refreshed each time they change.
        PushTerms();
    }

    /// <summary>
    /// Assigning a page pushes the current summary at once, so a newly attached page never shows
    /// old terms.
    /// </summary>
    internal ResultPage? ResultPage { get => ResultPageValue; set { ResultPageValue = value; PushTerms(); } }

    private void PushTerms()
    {
        if (ResultPage is { } page)
        {
            page.Terms = OptionsFlyout.SummaryLine();
        }
    }

    /// <summary>One word instead of a title that contradicts the field.</summary>
    internal void ShowQueryInField(string query)
    {
        // Sets the field text only; unlike SetQuery, it does not apply the query to the view
        // model.
        if (QueryField is { } field)
        {
            field.FilterText = query;
        }
    }

    /// <summary>Search whatever the selected folder leads into – indexed drive, past backup, or the live tree.</summary>
    private void ApplyCatalogScope(FileObject? folder)
    {
        // Stored first, because UpdateSourceColumn and AddSourcesChip (through ShowActiveChips)
        // read _scopeFolder later in this method.
        _scopeFolder = folder;

        // === 9th: drives that are in the machine or were dropped off it, as themselves. ===
        var roleA = RememberedDriveStore.GhostVolumeOf(folder);
        // Both the ghost volume's DatabasePath and a remembered drive registered under that path
        // must exist; otherwise the checks move on to the mounted-image branch.
        if (roleA is { AbstractRootVolume.DatabasePath: var path }
            && RememberedDriveStore.FindByCatalog(path) is { } drive)
        {
            ViewModel.SetCatalogs(new[] { new CatalogSearch(drive, true) }, true);
        }
        // What is open already but never indexed – a mounted backup.
        else if (folder?.MountedImageVolume != null)
        {
            ViewModel.SetCatalogs(new[] { TreeSearch.OfBackup(folder) }, true);
        }
        // Inside an archive the tree is one fetch, the same composition as a remote.
        else if (folder is { IsBrowsableArchive: true } or { IsArchiveEntry: true, IsFolder: true })
        {
            ViewModel.SetCatalogs(new[] { TreeSearch.OfArchive(folder) }, true);
        }
        // The grouping itself walks the connections; under one it is that one.
        else if (folder is { IsRemoteStorages: true })
        {
            ViewModel.SetCatalogs(RemoteSearch.OfAllConnections(), true);
        }
        else if (folder is { IsRemote: true })
        {
            // A remote folder with no catalog gives an empty catalog list instead of a null entry.
            ViewModel.SetCatalogs(RemoteSearch.Of(folder) is { } catalog ? new[] { catalog } : Array.Empty<ISearchCatalog>(), true);
        }
        else if (folder?.LoadedSnapshotVolume is { } snapshotNode)
        {
            ViewModel.SetCatalogs(new[] { TreeSearch.OfSnapshot(folder, snapshotNode) }, true);
        }
        else if (IsEverywhere(folder))
        {
            // At the Computer node: the opened backups, and on request the remote connections and the unplugged drives.
            var catalogs = new List<ISearchCatalog>();
            // Opened backups are always included at this scope. Remote connections and unplugged
            // drives are added only while their toggles are on, and both start on.
            catalogs.AddRange(TreeSearch.OfOpenedBackups());
            if (_includeCloud)
            {
                catalogs.AddRange(RemoteSearch.OfAllConnections());
            }
            if (_includeRemembered)
            {
                catalogs.AddRange(CatalogSearch.OfUnpluggedDrives());
            }
            ViewModel.SetCatalogs(catalogs, false);
        }
        else
        {
            // Any other folder adds no extra catalogs.
            ViewModel.SetCatalogs(Array.Empty<ISearchCatalog>(), false);
        }
        // The Source column appears only at the Computer or root scope, where hits can come from
        // several kinds of catalog.
        UpdateSourceColumn();

        // Rebuilt with the stored option chips, so the sources chip reflects the scope and toggles
        // just applied.
        ShowActiveChips(_optionChips);
    }

    private FileObject? _scopeFolder;

    /// <summary>
    /// Cap on RecentSearches; RememberSearch drops the oldest entries beyond it.
    /// </summary>
    private const int RecentLimit = 5;
    /// <summary>
    /// Static, so every SearchControl shares one list of recent searches.
    /// </summary>
    internal static ObservableCollection<RecentSearch> RecentSearches { get; } = new();

    /// <summary>
    /// Set when MarkedSet changes while this control is hidden. SearchControl_IsVisibleChanged then
    /// refreshes the marks once it becomes visible again.
    /// </summary>
    private bool MarkStateStale;

    /// <summary>
    /// The Computer node or any root counts as searching everywhere. A null folder does not.
    /// </summary>
    private static bool IsEverywhere(FileObject? folder)
        => folder is { IsComputer: true } or { IsRoot: true };

    private void UpdateSourceColumn()
    {
        SourceColumn.Visibility = IsEverywhere(_scopeFolder) ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>The live node a hit resolves to – none for a remote hit.</summary>
    private static FileObject? FileObjectOf(SearchHitVM hit)
        => hit.IsFromRemote ? null
            : hit.IsFromCatalog ? InCatalog(hit, hit.FullPath)
            : FileObject.Computer?.Find(hit.FullPath);

    /// <summary>The remote folder of a hit, and the hit's own node under it.</summary>
    private static async System.Threading.Tasks.Task<(FileObject? Node, FileObject? Sibling)> RemoteNodeOf(SearchHitVM hit)
    {
        // A folder hit looks up its own path and a file hit looks up its containing folder, so the
        // fetched node is always a folder.
        var parentPath = hit.IsDirectory ? hit.FullPath : hit.Folder;
        var node = await FileObject.FindRemoteAsync(parentPath);
        // Not found, or a folder hit: the node is returned twice, so callers can use either slot.
        if (node is null || hit.IsDirectory)
        {
            return (node, node);
        }
        // For a file hit, the folder's children are loaded and the file is matched by exact,
        // case-sensitive name. It is null when the file is no longer there.
        await node.LoadRemoteChildrenAsync();
        return (node, node.Children?.FirstOrDefault(child => child.IsFile && string.Equals(child.Name, hit.Name, StringComparison.Ordinal)));
    }

    private static FileObject? FolderInCatalog(SearchHitVM hit)
    {
        // Resolves the folder to open: a folder hit's own path, or a file hit's containing folder.
        return InCatalog(hit, hit.IsDirectory ? hit.FullPath : hit.Folder);
    }

    private static FileObject? InCatalog(SearchHitVM hit, string path)
    {
        // === Δ3c-1 follow-up: a live remote or mounted-backup hit carries its node; an archive one its entry. ===
        if (TreeSearch.NodeOf(hit.RawHit) is { } node)
        {
            // A hit that carries its tree node returns that node when the path is the hit's own
            // path (ignoring case). Otherwise it returns the node's parent, or the node itself
            // when it has no parent.
            return string.Equals(path, hit.FullPath, StringComparison.OrdinalIgnoreCase) || node.Parent == null ? node : node.Parent;
        }

        // The row carries its own drive.
        if (CatalogSearch.DriveOf(hit.RawHit) is not { } drive
            || RememberedDriveStore.GhostDriveOf(drive) is not { } root)
        {
            // Without a drive on the row or a ghost root for it, nothing can be resolved.
            return null;
        }
        FileObject? folder = root;
        // Walks down from the ghost root, one path segment at a time, skipping the first segment,
        // which is the drive. For "D:\Photos\Trip" it walks Photos, then Trip. A segment that is
        // missing returns the drive root, not null, and names are compared without regard to case.
        foreach (var part in path.Split('\\', StringSplitOptions.RemoveEmptyEntries).Skip(1))
        {
            folder = folder.Children?.FirstOrDefault(child => string.Equals(child.Name, part, StringComparison.OrdinalIgnoreCase));
            if (folder == null)
            {
                return root;
            }
        }
        return folder;
    }

    private bool AddSourcesChip()
    {
        // All three source lists are queried on every rebuild, only to learn whether each one is
        // non-empty.
        var hasCatalogs = TreeSearch.OfOpenedBackups().Count > 0;
        var hasRemembered = CatalogSearch.OfUnpluggedDrives().Count > 0;
        var hasCloud = RemoteSearch.OfAllConnections().Count > 0;
        // The chip appears only at the Computer or root scope, and only when at least one extra
        // source exists.
        if (!IsEverywhere(_scopeFolder) || (!hasCatalogs && !hasRemembered && !hasCloud))
        {
            return false;
        }
        var plate = TryFindResource(SystemColors.WindowBrushKey) as Brush ?? SystemColors.WindowBrush;
        var textBrush = TryFindResource(SystemColors.WindowTextBrushKey) as Brush ?? SystemColors.WindowTextBrush;
        var keyBrush = TryFindResource(SystemColors.GrayTextBrushKey) as Brush ?? SystemColors.GrayTextBrush;
        // Drives are always listed. Remote storage and remembered drives are listed when present
        // and switched on, and backups whenever present.
        var includes = new List<string> { Properties.Resources.Search_Sources_Drives };
        if (hasCloud && _includeCloud)
        {
            includes.Add(Properties.Resources.Tree_RemoteStorages);
        }
        if (hasCatalogs)
        {
            includes.Add(Properties.Resources.Search_Sources_Backups);
        }
        if (hasRemembered && _includeRemembered)
        {
            includes.Add(Properties.Resources.Search_Sources_Remembered);
        }
        var content = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        content.Inlines.Add(new Run($"{Properties.Resources.Search_Sources_Key} ") { Foreground = keyBrush });
        content.Inlines.Add(new Run(string.Join(" · ", includes)) { Foreground = textBrush });
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(content);
        // The toggle links appear whenever their source exists, even when it is switched off.
        // Their text flips between leaving out and adding.
        if (hasCloud)
        {
            panel.Children.Add(SourcesToggle(
                _includeCloud ? Properties.Resources.Search_Sources_LeaveOutCloud : Properties.Resources.Search_Sources_AddCloud,
                () => _includeCloud = !_includeCloud));
        }
        if (hasRemembered)
        {
            panel.Children.Add(SourcesToggle(
                _includeRemembered ? Properties.Resources.Search_Sources_LeaveOut : Properties.Resources.Search_Sources_Add,
                () => _includeRemembered = !_includeRemembered));
        }
        ActiveChipsPanel.Children.Add(SourcesChipBorder(panel, plate));
        return true;
    }

    private Button SourcesToggle(string text, Action toggle)
    {
        // A click flips the flag and reapplies the catalog scope. That rebuilds the chips, so the
        // link's new label comes from the rebuilt chip, not from this button.
        var onlyOthers = new Button
        {
            Content = text,
            Margin = new Thickness(9, 0, 0, 0),
            Padding = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
            Style = (Style)FindResource("ButtonLinkStyle"),
        };
        onlyOthers.Click += (_, _) =>
        {
            toggle();
            ApplyCatalogScope(_scopeFolder);
        };
        return onlyOthers;
    }

    private Border SourcesChipBorder(UIElement content, Brush plate)
    {
        // Same look as the chips built in AddChip, but with no close button and equal side
        // padding.
        return new Border
        {
            Padding = new Thickness(10, 2, 10, 2),
            Margin = new Thickness(0, 0, 6, 5),
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1),
            BorderBrush = (Brush)FindResource("Win11AccentBrush"),
            Background = plate,
            Child = content,
        };
    }

    private void AddChip(ActiveChip chip)
    {
        // === S3: the same accent chip the filter result bar uses – one visual form for active scope. ===
        var plate = TryFindResource(SystemColors.WindowBrushKey) as Brush ?? SystemColors.WindowBrush;
        var textBrush = TryFindResource(SystemColors.WindowTextBrushKey) as Brush ?? SystemColors.WindowTextBrush;
        var keyBrush = TryFindResource(SystemColors.GrayTextBrushKey) as Brush ?? SystemColors.GrayTextBrush;

        var content = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        content.Inlines.Add(new Run($"{chip.Key} ") { Foreground = keyBrush });
        content.Inlines.Add(new Run(chip.Value) { Foreground = textBrush });

        // The close button only calls the chip's Remove action, so the code that built the chip
        // decides what removing it undoes.
        var close = new Button
        {
            Content = "✕",
            Margin = new Thickness(7, 0, 0, 0),
            Padding = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
            Style = (Style)FindResource("ButtonLinkStyle"),
            ToolTip = Properties.Resources.Search_Clear,
        };
        close.Click += (_, _) => chip.Remove();

        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(content);
        panel.Children.Add(close);

        var border = new Border
        {
            Padding = new Thickness(10, 2, 8, 2),
            Margin = new Thickness(0, 0, 6, 5),
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1),
            BorderBrush = (Brush)FindResource("Win11AccentBrush"),
            Background = plate,
            Child = panel,
        };

        ActiveChipsPanel.Children.Add(border);
    }

    /// <summary>A finished, non-empty query joins the remembered ones – never an empty field.</summary>
    private void RememberSearch()
    {
        // A query that is empty after trimming is not remembered.
        var query = ViewModel.NameQuery.Trim();
        if (query.Length == 0)
        {
            return;
        }

        // Walks backwards so RemoveAt does not shift entries still to be checked. Every entry
        // equal ignoring case is removed. With [a, b, c], remembering "B" leaves [a, c], and "B"
        // is then inserted at the front.
        for (var index = RecentSearches.Count - 1; index >= 0; index--)
        {
            if (string.Equals(RecentSearches[index].Query, query, StringComparison.OrdinalIgnoreCase))
            {
                RecentSearches.RemoveAt(index);
            }
        }
        // The summary is the scope label and the match count joined by " · ".
        var summary = $"{ScopeLabel()} · {string.Format(Properties.Resources.Search_Criteria_Matches, ViewModel.MatchCount)}";
        RecentSearches.Insert(0, new RecentSearch(query, summary));
        // Trims from the end, so the five newest remain. A sixth query drops the oldest.
        while (RecentSearches.Count > RecentLimit)
        {
            RecentSearches.RemoveAt(RecentSearches.Count - 1);
        }
    }

    /// <summary>What the search covers.</summary>
    private string ScopeLabel() => ViewModel.ScopeKind switch
    {
        SearchScopeKind.Drive => Properties.Resources.Search_Scope_Drive,
        SearchScopeKind.AllLocalDrives => Properties.Resources.Search_Scope_AllLocalDrives,
        SearchScopeKind.AllDrives => Properties.Resources.Search_Scope_AllDrives,
        _ => Properties.Resources.Search_Scope_Folder,
    };

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only the properties listed here affect this control; any other change is ignored.
        switch (e.PropertyName)
        {
            case nameof(SearchVM.MatchCount):
            case nameof(SearchVM.IsComplete):
            case nameof(SearchVM.ExaminedCount):
            case nameof(SearchVM.Elapsed):
            case nameof(SearchVM.IsRunning):
                // The field shows the run and becomes the stop button.
                if (QueryField is { } field)
                {
                    // The field shows it is busy while a search runs; together with StopRequested,
                    // it then acts as the stop control.
                    field.IsBusy = ViewModel.IsRunning;
                }
                // The WasRunning latch: a query is remembered only after a run was seen and
                // IsRunning is false with IsComplete true. The latch is then cleared, so one run
                // is remembered once.
                if (ViewModel.IsRunning)
                {
                    WasRunning = true;
                }
                else if (WasRunning && ViewModel.IsComplete)
                {
                    WasRunning = false;
                    RememberSearch();
                }
                UpdateMetrics();
                UpdateEmptyState();
                // The result page follows only changes of IsRunning, not the frequent count and
                // time updates.
                if (e.PropertyName == nameof(SearchVM.IsRunning))
                {
                    FollowRun();
                }
                break;

            case nameof(SearchVM.IsTruncated):
                // Shows the truncation notice with the match count, or clears it when the results
                // are not truncated.
                TruncatedText.Text = ViewModel.IsTruncated
                    ? string.Format(Properties.Resources.Search_TruncatedFormat, 20000, ViewModel.MatchCount)
                    : string.Empty;
                // Truncation alone can make the result status bar visible.
                UpdateResultStatusBar();
                break;

            case nameof(SearchVM.QueryError):
                // The query error text, or empty when there is none.
                QueryErrorText.Text = ViewModel.QueryError ?? string.Empty;
                break;
        }
    }

    /// <summary>
    /// True from the moment a run is seen until a completed result has been remembered.
    /// </summary>
    private bool WasRunning;

    /// <summary>=== C12: the result becomes one Row of Results – it goes with the search, stays when done. ===</summary>
    private void FollowRun()
    {
        // Without an attached result page there is nothing to follow.
        var page = ResultPage;
        if (page is null)
        {
            return;
        }
        if (ViewModel.IsRunning)
        {
            // Begin is called only on the transition into running, never twice for one run.
            if (!page.IsRunning)
            {
                page.Begin();
            }
        }
        else if (page.IsRunning)
        {
            // The page is finished with the summary and the final match count when the run stops.
            page.Finish(ResultSummary());
            page.ItemCount = ViewModel.MatchCount;
        }
    }

    /// <summary>
    /// A content run reports files with matches, total matches, files read and candidates. A name
    /// run reports the match count and the number of items examined.
    /// </summary>
    private string ResultSummary() => ViewModel.HasContentProgress
        ? string.Format(Properties.Resources.Search_ResultContentSummaryFormat,
            ViewModel.ContentProgress.FilesWithMatches, ViewModel.ContentProgress.TotalMatches,
            ViewModel.ContentProgress.Read, ViewModel.ContentProgress.Candidates)
        : string.Format(Properties.Resources.Search_ResultSummaryFormat, ViewModel.MatchCount, ViewModel.ExaminedCount);

    private void UpdateMetrics()
    {
        // === C5/C6: a content run reports reads, not names. ===
        if (ViewModel.HasContentProgress)
        {
            // A content run's metrics count reads and matches instead of examined names.
            var progress = ViewModel.ContentProgress;
            MetricsStatusText = string.Format(Properties.Resources.Search_ContentMetricsFormat,
                progress.FilesWithMatches, progress.TotalMatches, progress.Read, progress.Candidates,
                ViewModel.Elapsed.TotalMilliseconds);
        }
        else
        {
            // While the run is incomplete, the partial format is used for the same three values.
            MetricsStatusText = string.Format(ViewModel.IsComplete ? Properties.Resources.Search_MetricsFormat : Properties.Resources.Search_MetricsPartialFormat,
                ViewModel.MatchCount, ViewModel.ExaminedCount, ViewModel.Elapsed.TotalMilliseconds);
        }
        // UpdateSkipped and SelectionText must be set before UpdateResultStatusBar, which decides
        // the bar's visibility from their text.
        UpdateSkipped();

        UpdateCoverage();
        // Shown only for a multi-selection: one selected row gives an empty text.
        SelectionText.Text = DataGrid.SelectedItems.Count > 1
            ? string.Format(Properties.Resources.Search_SelectionFormat, DataGrid.SelectedItems.Count)
            : string.Empty;
        UpdateToolbarCommands();
        UpdateResultStatusBar();
    }

    private void UpdateResultStatusBar()
    {
        // The bar shows when there is a selection count, a skipped notice or truncation; otherwise
        // it collapses.
        var active = SelectionText.Text.Length > 0 || SkippedText.Text.Length > 0 || ViewModel.IsTruncated;
        ResultStatusBar.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// There are three states. Results show the grid. No query shows the empty-state panel. A query
    /// with no results shows the no-match panel, but only once the run has finished complete and
    /// without a query error, so a running or failed query shows neither panel.
    /// </summary>
    private void UpdateEmptyState()
    {
        var hasResults = ViewModel.Results.Count > 0;
        var hasQuery = ViewModel.NameQuery.Trim().Length > 0;
        DataGrid.Visibility = hasResults ? Visibility.Visible : Visibility.Collapsed;

        if (hasResults)
        {
            EmptyState.Visibility = Visibility.Collapsed;
            NoMatchState.Visibility = Visibility.Collapsed;
        }
        else if (!hasQuery)
        {
            EmptyState.Visibility = Visibility.Visible;
            NoMatchState.Visibility = Visibility.Collapsed;
        }
        else
        {
            EmptyState.Visibility = Visibility.Collapsed;
            var showNoMatch = !ViewModel.IsRunning && ViewModel.IsComplete && !ViewModel.HasQueryError;
            NoMatchState.Visibility = showNoMatch ? Visibility.Visible : Visibility.Collapsed;
            if (showNoMatch)
            {
                NoMatchTitle.Text = string.Format(Properties.Resources.Search_NoMatch_Title, ViewModel.NameQuery.Trim());
                // Uses the cached scope text, so the message names the same scope as the status
                // bar.
                NoMatchText.Text = string.Format(Properties.Resources.Search_NoMatch_Text, ScopeStatusText);
            }
        }
    }

    private void DataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Both the preview and the selection count depend on the selected rows.
        UpdatePreview();
        UpdateMetrics();

        // The menu band's navigation buttons follow the selection.
        MainWindow.Instance?.UpdateContent(UpdateContentFlags.Navigation);
    }

    private void Results_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        // Reset carries no item lists, so every row's mark state is recomputed.
        if (e.Action == NotifyCollectionChangedAction.Reset)
        {
            RefreshMarkState();
            return;
        }
        if (e.NewItems == null)
        {
            return;
        }
        var paths = MarkedSet.Instance.GetMarkedPaths();
        foreach (var item in e.NewItems)
        {
            if (item is not SearchHitVM hit)
            {
                continue;
            }
            // Removed before being added, so a hit that comes back into the collection is never
            // subscribed twice.
            hit.MarkRequested -= Hit_MarkRequested;
            hit.MarkRequested += Hit_MarkRequested;
            // New rows take their mark state from the current marked paths by exact full path.
            hit.SetMarked(paths.Count > 0 && paths.Contains(hit.FullPath));
        }
    }

    private void MarkedSet_Changed(object? sender, MarkedSetChangedEventArgs e)
    {
        // While hidden, the work is skipped and only flagged, so many mark changes cost a single
        // refresh later.
        if (!IsVisible)
        {
            MarkStateStale = true;
            return;
        }
        RefreshMarkState();
    }

    private void RefreshMarkState()
    {
        // The stale flag is cleared even when there are no results, since there is nothing left to
        // refresh.
        MarkStateStale = false;
        if (ViewModel.Results.Count == 0)
        {
            return;
        }
        var paths = MarkedSet.Instance.GetMarkedPaths();
        // Iterates over a copy, so the loop is not tied to the live Results collection while it
        // runs.
        foreach (var hit in ViewModel.Results.ToList())
        {
            hit.SetMarked(paths.Count > 0 && paths.Contains(hit.FullPath));
        }
    }

    // The hit's node, marked through the same flag everything else shows.
    private void Hit_MarkRequested(SearchHitVM hit, bool marked)
    {
        // Remote hits, and paths the local tree cannot find, cannot be marked. Their checkbox
        // binding is refreshed instead, so it shows the hit's current state again rather than the
        // requested one.
        if (hit.IsFromRemote || FileObject.Computer?.Find(hit.FullPath) is not { } file)
        {
            // === Δ3c-3c02: a remote hit carries no local node, and the local tree may not carry the path. ===
            hit.RefreshMarkedBinding();
            return;
        }
        // The tree node's flag is set first, then the row follows the same value.
        file.Marked = marked;
        hit.SetMarked(marked);
    }

    /// <summary>=== C2: one notification window, so a selection of thousands does not flood the set. ===</summary>
    private void SetMarkedForSelection(bool marked)
    {
        // Every change inside the using block happens in one suspended notification window. The
        // hits are then re-read from the set once the window closes.
        using (MarkedSet.Instance.SuspendNotifications())
        {
            foreach (var file in GetSelectedFileObjects())
            {
                file.Marked = marked;
            }
        }
        RefreshMarkState();
    }

    /// <summary>=== C10: the row's own file – what Copy/Delete/Properties act on, not the row itself. ===</summary>
    public FileObjectCollection GetSelectedFileObjects()
    {
        // Hits that resolve to no node, such as remote hits, are left out, so a mixed selection
        // can yield fewer files than rows.
        var files = new FileObjectCollection();
        foreach (var item in DataGrid.SelectedItems)
        {
            if (item is SearchHitVM hit && FileObjectOf(hit) is { } file)
            {
                files.Add(file);
            }
        }
        return files;
    }

    /// <summary>The selected hits' count, and whether every one of them is writable.</summary>
    public (int Count, bool AllWritable) GetSelectedHitSummary()
    {
        // An empty selection returns (0, true). A single read-only or archive hit makes
        // AllWritable false.
        var count = 0;
        var allWritable = true;
        foreach (var item in DataGrid.SelectedItems)
        {
            if (item is not SearchHitVM hit)
            {
                continue;
            }
            count++;
            allWritable &= (hit.Attributes & FileAttributes.ReadOnly) == 0 && !hit.IsFromArchive;
        }
        return (count, allWritable);
    }

    public bool IsAnyArchiveHitSelected => DataGrid.SelectedItems.OfType<SearchHitVM>().Any(hit => hit.IsFromArchive);

    /// <summary>=== C3: a right-click first selects the row, as Explorer does. ===</summary>
    private void DataGrid_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        // A right-click that does not land on a row cancels the menu.
        var row = ItemsControl.ContainerFromElement(DataGrid, e.OriginalSource as DependencyObject) as DataGridRow;
        if (row == null)
        {
            e.Handled = true;
            return;
        }
        // A right-click on an unselected row replaces the selection; one on a selected row keeps
        // the whole multi-selection.
        if (!DataGrid.SelectedItems.Contains(row.Item))
        {
            DataGrid.SelectedItems.Clear();
            DataGrid.SelectedItem = row.Item;
        }

        var (count, allWritable) = GetSelectedHitSummary();

        // One catalog hit that is not from an archive hides Open and Copy. An archive or remote
        // hit hides Cut, Delete and Properties. A remote hit also hides Copy, Mark and Unmark.
        var fileOnly = DataGrid.SelectedItems.OfType<SearchHitVM>().Any(hit => hit.IsFromCatalog && !hit.IsFromArchive);
        var fileVisibility = fileOnly ? Visibility.Collapsed : Visibility.Visible;
        // No FileObject for an archive entry or a remote hit – the tree's own verbs do not apply.
        var notInTree = DataGrid.SelectedItems.OfType<SearchHitVM>().Any(hit => hit.IsFromArchive || hit.IsFromRemote);
        var fromRemote = DataGrid.SelectedItems.OfType<SearchHitVM>().Any(hit => hit.IsFromRemote);
        var actionVisibility = fileOnly || notInTree ? Visibility.Collapsed : Visibility.Visible;
        RowMenu_Open.Visibility = fileVisibility;
        RowMenu_Copy.Visibility = fromRemote ? Visibility.Collapsed : fileVisibility;
        RowMenu_Cut.Visibility = actionVisibility;
        RowMenu_Delete.Visibility = actionVisibility;
        // Properties stays hidden when the file list reports it cannot show properties. Without
        // main content it follows the other action items.
        RowMenu_Properties.Visibility = MainWindow.Instance?.DiskCommanderContent?.Files.CanShowProperties == false
            ? Visibility.Collapsed : actionVisibility;
        var markedVisibility = fromRemote ? Visibility.Collapsed : Visibility.Visible;
        RowMenu_Mark.Visibility = markedVisibility;
        RowMenu_Unmark.Visibility = markedVisibility;

        // Open needs exactly one hit. Cut and Delete also need every selected hit to be writable.
        RowMenu_Open.IsEnabled = count == 1;
        RowMenu_OpenLocation.IsEnabled = count > 0;
        RowMenu_CopyPath.IsEnabled = count > 0;
        RowMenu_Copy.IsEnabled = count > 0;
        RowMenu_Cut.IsEnabled = count > 0 && allWritable;
        RowMenu_Delete.IsEnabled = count > 0 && allWritable;
        RowMenu_Mark.IsEnabled = count > 0;
        RowMenu_Unmark.IsEnabled = count > 0;
        RowMenu_Properties.IsEnabled = count > 0;
    }

    private void RowMenu_Open_Click(object sender, RoutedEventArgs e)
    {
        // Acts on the first selected hit only.
        var hit = SelectedHit;
        if (hit == null)
        {
            return;
        }

        if (hit.IsFromArchive)
        {
            if (FileObjectOf(hit) is { } file)
            {
                // An archive hit opens inside the app's own list, through its resolved node.
                MainWindow.Instance?.DiskCommanderContent?.OpenFileOrFolderInList(file, Main.Content.SelectedFolderSourceType.DataGrid);
            }
        }
        else if (hit.IsFromRemote)
        {
            OpenRemoteHit(hit, openFile: true);
        }
        else
        {
            try
            {
                // Open the file with its own program.
                Process.Start(new ProcessStartInfo(hit.FullPath) { UseShellExecute = true });
            }
            catch (Exception exception)
            {
                Log?.Error("SearchControl.Open", exception);
            }
        }
    }

    /// <summary>
    /// Same action as the toolbar button and a double-click.
    /// </summary>
    private void RowMenu_OpenLocation_Click(object sender, RoutedEventArgs e) => OpenLocation_Click(sender, e);

    private void RowMenu_CopyPath_Click(object sender, RoutedEventArgs e) => CopySelectedHitPaths();

    /// <summary>
    /// Copy, Cut, Delete and Properties act on the resolved nodes, so hits without a node are
    /// dropped.
    /// </summary>
    private void RowMenu_Copy_Click(object sender, RoutedEventArgs e)
        => MainWindow.Instance?.DiskCommanderContent?.Files.Copy(GetSelectedFileObjects());

    private void RowMenu_Cut_Click(object sender, RoutedEventArgs e)
        => MainWindow.Instance?.DiskCommanderContent?.Files.Cut(GetSelectedFileObjects());

    private void RowMenu_Delete_Click(object sender, RoutedEventArgs e)
        => MainWindow.Instance?.DiskCommanderContent?.Files.Delete(GetSelectedFileObjects());

    private void RowMenu_Mark_Click(object sender, RoutedEventArgs e) => SetMarkedForSelection(true);

    private void RowMenu_Unmark_Click(object sender, RoutedEventArgs e) => SetMarkedForSelection(false);

    private void RowMenu_Properties_Click(object sender, RoutedEventArgs e)
        => MainWindow.Instance?.DiskCommanderContent?.Files.ShowProperties(GetSelectedFileObjects());

    /// <summary>The content matches of the selected hit; hidden where there are none.</summary>
    private void UpdatePreview()
    {
        // The preview shows only for a selected hit with content matches; otherwise it collapses
        // and unbinds its list.
        var content = SelectedHit?.ContentMatches;
        if (content is not { HasMatch: true } result)
        {
            PreviewPanel.Visibility = Visibility.Collapsed;
            PreviewMatches.ItemsSource = null;
            return;
        }

        var hit = SelectedHit!; // HasMatch implies a selection and a hit
        PreviewTitle.Text = string.Format(Properties.Resources.Search_Preview_TitleFormat, hit.Name, result.TotalMatches);
        PreviewPath.Text = hit.Folder;
        PreviewMatches.ItemsSource = result.Matches;
        // When there are more matches than the list holds, the footer says so. Otherwise it shows
        // the encoding and the bytes read in whole KiB, so 5000 bytes shows as 4.
        PreviewFooter.Text = result.TotalMatches > result.Matches.Count
            ? string.Format(Properties.Resources.Search_Preview_MoreFormat, result.Matches.Count, result.TotalMatches, result.EncodingName)
            : string.Format(Properties.Resources.Search_Preview_FooterFormat, result.EncodingName, result.BytesRead / 1024);
        PreviewPanel.Visibility = Visibility.Visible;
    }

    private void UpdateSkipped()
    {
        var progress = ViewModel.ContentProgress;
        // Nothing was skipped, so there is no notice.
        if (progress.Skipped == 0)
        {
            SkippedText.Text = string.Empty;
            return;
        }
        // Only non-zero reasons are listed, in the order binary, too large, unreadable. For
        // example, 3 binary and 1 unreadable give two entries joined by a comma.
        var reasons = new List<string>(3);
        if (progress.SkippedBinary > 0)
        {
            reasons.Add(string.Format(Properties.Resources.Search_Skipped_Binary, progress.SkippedBinary));
        }
        if (progress.SkippedTooLarge > 0)
        {
            reasons.Add(string.Format(Properties.Resources.Search_Skipped_TooLarge, progress.SkippedTooLarge));
        }
        if (progress.SkippedUnreadable > 0)
        {
            reasons.Add(string.Format(Properties.Resources.Search_Skipped_Unreadable, progress.SkippedUnreadable));
        }
        SkippedText.Text = string.Format(Properties.Resources.Search_Skipped_Format, string.Join(", ", reasons));
    }

    /// <summary>
    /// The grid's primary selected item, when it is a hit.
    /// </summary>
    private SearchHitVM? SelectedHit => DataGrid.SelectedItem as SearchHitVM;

    private void DataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // A double-click opens the location, not the file.
        OpenLocation_Click(sender, e);
    }

    private void OpenLocation_Click(object sender, RoutedEventArgs e)
    {
        var hit = SelectedHit;
        if (hit == null)
        {
            return;
        }

        // === C4: on an unmounted backup the folder column is a ghost path – the drive's own tree instead. ===
        if (hit.IsFromCatalog)
        {
            if (FolderInCatalog(hit) is { } folder)
            {
                MainWindow.Instance?.DiskCommanderContent?.OpenLocation(folder);
            }
            return;
        }

        if (hit.IsFromRemote)
        {
            // A remote hit fetches its folder asynchronously and opens it in the tree.
            OpenRemoteHit(hit, openFile: false);
            return;
        }

        if (hit.IsFromArchive)
        {
            if (FileObjectOf(hit) is { } file)
            {
                // A folder hit reaches its own node, not the container above it.
                var target = hit.IsDirectory ? file : file.Parent;
                // An archive file hit with no parent node opens nothing.
                if (target != null)
                {
                    MainWindow.Instance?.DiskCommanderContent?.OpenLocation(target);
                }
            }
        }
        else if (RecoveryEnvironment.AmIRecoveryEnvironment)
        {
            // In the recovery environment the location opens in the own tree instead of Explorer.
            if (FileObject.Computer?.Find(hit.IsDirectory ? hit.FullPath : hit.Folder) is { } container)
            {
                MainWindow.Instance?.DiskCommanderContent?.OpenLocation(container);
            }
        }
        else
        {
            // Explorer selects the item where it still exists, else opens its folder.
            try
            {
                // The flag is true when the item still exists: as a folder for a folder hit, as a
                // file for a file hit.
                var isDirectory = hit.IsDirectory ? Directory.Exists(hit.FullPath) : File.Exists(hit.FullPath);
                // When the item exists, Explorer is started with /select on the full path, for
                // example /select,"C:\Docs\a.txt". Otherwise it just opens "C:\Docs". Failures are
                // logged.
                Process.Start(new ProcessStartInfo("explorer.exe")
                {
                    Arguments = isDirectory ? "/select,\"" + hit.FullPath + "\"" : "\"" + hit.Folder + "\"",
                    UseShellExecute = true,
                });
            }
            catch (Exception exception)
            {
                Log?.Error("SearchControl.OpenLocation", exception);
            }
        }
    }

    /// <summary>The remote tree, fetched; the row's own hit is what then opens.</summary>
    private static async void OpenRemoteHit(SearchHitVM hit, bool openFile)
    {
        // Everything is caught here, because an async void method has no task a caller could
        // observe.
        try
        {
            var (node, sibling) = await RemoteNodeOf(hit);
            // When the folder or the hit's own node is gone, an informational message names the
            // hit instead of opening anything.
            if (node == null || sibling == null)
            {
                MessageBoxEx.Show(string.Format(System.Globalization.CultureInfo.CurrentCulture, Properties.Resources.RemoteSearch_Gone, hit.Name),
                    Properties.Resources.RemoteSearch_Title, MessageBoxButton.OK, MessageBoxImage.Information, false);
                return;
            }
            // Open on a file launches it through RemoteFileOpener, and Open on a folder shows it
            // in the list. Open location shows the folder hit itself, or a file's parent folder.
            if (openFile && sibling.IsFile)
            {
                RemoteFileOpener.Open(sibling, false);
            }
            else if (openFile)
            {
                MainWindow.Instance?.DiskCommanderContent?.OpenFileOrFolderInList(sibling, Main.Content.SelectedFolderSourceType.DataGrid);
            }
            else
            {
                MainWindow.Instance?.DiskCommanderContent?.OpenLocation(hit.IsDirectory ? sibling : node);
            }
        }
        catch (Exception exception)
        {
            Log?.Error("SearchControl.OpenRemoteHit", exception);
        }
    }

    /// <summary>Plain paths, one per line.</summary>
    internal void CopySelectedHitPaths()
    {
        var paths = new System.Text.StringBuilder();
        // Every selected hit adds its full path followed by a line break.
        foreach (var item in DataGrid.SelectedItems)
        {
            if (item is SearchHitVM hit)
            {
                paths.AppendLine(hit.FullPath);
            }
        }
        // With no hits selected, the clipboard is left untouched.
        if (paths.Length == 0)
        {
            return;
        }
        try
        {
            Clipboard.SetText(paths.ToString());
        }
        catch (Exception exception)
        {
            // A clipboard failure is only logged at debug level.
            Log?.Debug("SearchControl.CopyPath failed: {0}", exception.Message);
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.Cancel();
    }

    private void SearchControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // The status bar is claimed or released on every visibility change.
        PushStatus();
        if (IsVisible && MarkStateStale)
        {
            // Mark changes deferred while hidden are applied on return.
            RefreshMarkState();
        }
        // Focus moves to the field only when the control becomes visible and focus is not already
        // inside it.
        if (!IsVisible || IsKeyboardFocusWithin)
        {
            return;
        }
        FocusQuery();
    }

    public void Release()
    {
        // Only the owner unhooks the shared field, so releasing another instance leaves the active
        // owner untouched.
        if (FieldOwner == this)
        {
            DetachQueryField();
            FieldOwner = null;
        }
        MarkedSet.Instance.Changed -= MarkedSet_Changed;

        // The view model is disposed last, after the handlers that could call into it are gone.
        ViewModel.Dispose();
    }

    public void EnsureQueryField(FilterControl queryField)
    {
        // Attaches only when another instance, or none, owns the field, so repeated calls do not
        // rehook handlers.
        if (FieldOwner != this)
        {
            AttachQueryField(queryField);
        }
    }

    private void SearchControl_Unloaded(object sender, RoutedEventArgs e)
    {
        // Unloading cancels any run in progress.
        ViewModel.Cancel();
    }

    /// <summary>
    /// One chip in the active-options panel: the gray key text, the value text, and the action its
    /// close button runs.
    /// </summary>
    public sealed class ActiveChip
    {
        public ActiveChip(string key, string value, Action remove)
        {
            Key = key;
            Value = value;
            Remove = remove;
        }

        public string Key { get; }

        public string Value { get; }

        public Action Remove { get; }
    }

    /// <summary>
    /// One entry of RecentSearches: the trimmed query, and a summary of its scope label and match
    /// count.
    /// </summary>
    public sealed class RecentSearch
    {
        public RecentSearch(string query, string summary)
        {
            Query = query;
            Summary = summary;
        }

        public string Query { get; }

        public string Summary { get; }
    }
}
