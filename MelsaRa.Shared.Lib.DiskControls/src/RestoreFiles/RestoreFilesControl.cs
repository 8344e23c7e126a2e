using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.UI;
using MelsaRa.Shared.Lib.UI.Controls;
using MelsaRa.Shared.Lib.UI.Converter;
using MelsaRa.Shared.Lib.UI.Support;
using MelsaRa.Shared.Lib.UI.Support.Icons;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace MelsaRa.Shared.Lib.DiskControls.RestoreFiles;

public partial class RestoreFilesControl : UserControl
{
    /// <summary>
    /// Null until Initialize; every member that reads it tolerates null so the control can sit
    /// empty or locked.
    /// </summary>
    private IRestoreFileSource? _source;

    /// <summary>
    /// Null while no source is bound; callers use ?. or null checks on it.
    /// </summary>
    private IRestoreFileNode Root => _source?.Root;

    /// <summary>
    /// Folder whose contents the Tree/List grid shows; null means the root. Refresh paths re-list
    /// it so the grid keeps its place.
    /// </summary>
    private IRestoreFileNode? CurrentFolder = null;
    /// <summary>
    /// Kept so the Build call and the UI share one reporter; it is created on the UI thread so its
    /// callback runs there.
    /// </summary>
    private IProgress<int>? _progress;
    /// <summary>
    /// Covers only the running Build; disposed and nulled whenever the loading panel is hidden.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>True after SelectAll selects every shown entry; cleared by any per-item selection change.</summary>
    private bool _allExplicitlySelected = false;
    /// <summary>True once the loaded contents have been rendered into the views; reset whenever
    /// content is (re)requested so <see cref="BeginLoad"/> can render after a deferred build.</summary>
    private bool _contentRendered = false;
    /// <summary>True while selecting a tab programmatically; keeps that from persisting a tab
    /// the user never actually chose.</summary>
    private bool _selectingTabInternally = false;
    /// <summary>
    /// Raised after every selection change, including clears and select-all, and after a load
    /// completes.
    /// </summary>
    public event EventHandler SelectionChanged;
    /// <summary>
    /// Raised after Cancel on the loading panel. The cancelled build's continuation leaves the UI
    /// alone, so the host decides what comes next.
    /// </summary>
    public event EventHandler LoadingCancelled;
    public event EventHandler UnlockRequested;
    public event EventHandler SecondaryActionRequested;
    /// <summary>Raised when the selected content-view tab changes.</summary>
    public event EventHandler SelectedTabChanged;

    /// <summary>
    /// False while no source is bound; the == true folds a null root into false.
    /// </summary>
    public bool AtLeastOneSelected => this.Root?.AtLeastOneChildSelected == true;
    #region All Files cache, paging and applied-filter state
    /// <summary>Page size of the All Files tab's flat backup-file list.</summary>
    private const int FlatViewPageSize = 500;
    /// <summary>All files collected from the backup, in view order.</summary>
    private List<RestoreFileRowViewModel>? _flatViewAllFiles;
    /// <summary>The current filtered subset; null when no filter is applied. Cached per filter so that
    /// paging does not filter the entire file list again.</summary>
    private List<RestoreFileRowViewModel>? _flatViewFilteredFiles;
    /// <summary>
    /// Count of rows from the current source list already added to the grid; zero means the next
    /// page starts a fresh collection.
    /// </summary>
    private int _flatViewLoadedCount;
    /// <summary>
    /// False makes the next switch to All Files re-collect the flat list; a new source or a
    /// re-render resets it.
    /// </summary>
    private bool _flatViewInitialized;
    /// <summary>
    /// Kept apart from _cts so cancelling a flat-view walk never cancels the backup build, and the
    /// other way round.
    /// </summary>
    private CancellationTokenSource? _flatViewCts;
    /// <summary>
    /// Same instance as FlatViewDataGrid's DataContext while paging, so appended pages show without
    /// rebinding.
    /// </summary>
    private ObservableCollection<RestoreFileRowViewModel>? _flatViewDisplayedItems;
    /// <summary>Filter text the Tree/List tab is currently showing results for.</summary>
    private string _treeFilterApplied = string.Empty;
    /// <summary>Filter text the All Files tab is currently showing results for.</summary>
    private string _flatFilterApplied = string.Empty;
    #endregion

    public RestoreFilesControl()
    {
        InitializeComponent();
        // The tree view is the default; a consumer-supplied Drives tab takes over once it is set.
        SelectTabInternally(TreeViewTab);
        // Deferred to Loaded because application-scoped resources are only found once the control
        // sits in the element tree.
        this.Loaded += (_, _) => UseHostSearchIcons();
    }
    /// <summary>
    /// The filter control's generic search icons are the fallback; hosts that ship their own
    /// Backup.Search* icons take precedence when present. Host DataTemplates are application-scoped,
    /// so they are not found on the filter control's own resources and are looked up via
    /// <see cref="FrameworkElement.TryFindResource"/>.
    /// </summary>
    private void UseHostSearchIcons()
    {
        MapHostIcon("CmdSearchPath", "Backup.Search");
        MapHostIcon("FilterResetPath", "Backup.SearchReset");
        MapHostIcon("FilterStopPath", "Backup.SearchStop");
    }
    /// <summary>Replaces this control's generic search icon with the host's dedicated one, if any.</summary>
    private void MapHostIcon(string genericKey, string backupKey)
    {
        // Icons already set on the filter control win, so a host icon only fills a gap and never
        // overwrites one set locally.
        if (!ContentFilterControl.Resources.Contains(genericKey)
            && TryFindResource(backupKey) is DataTemplate hostIcon)
        {
            ContentFilterControl.Resources[genericKey] = hostIcon;
        }
    }
    /// <summary>
    /// Loads at once; use the three-argument overload to defer the build to BeginLoad.
    /// </summary>
    public void Initialize(IRestoreFileSource source, string backupInfoText)
        => Initialize(source, backupInfoText, startLoading: true);

    /// <summary>
    /// Binds the control to a data source.
    /// </summary>
    /// <param name="startLoading">
    /// False when the consumer defers the (potentially long-running) build to a later
    /// <see cref="BeginLoad"/> call, e.g. so it can insert its own progress page first.
    /// </param>
    public void Initialize(IRestoreFileSource source, string backupInfoText, bool startLoading)
    {
        // Set before the state resets below, because InitFilesFromBackup reads _source.
        _source = source;
        BackupInfoName.Text = backupInfoText;
        // The flat file list belongs to the previous source.
        _flatViewInitialized = false;
        // "Select all" only ever refers to the content just built, so a new source resets it.
        _allExplicitlySelected = false;
        // Cleared so BeginLoad will render again for the new source.
        _contentRendered = false;
        // Drops the old source's tree, grids and flat list before the new source shows anything.
        ClearRenderedContent();

        // When startLoading is true, the build starts even if IsLocked is set; only BeginLoad
        // checks the lock.
        if (startLoading)
        {
            InitFilesFromBackup();
        }
        else
        {
            // Deferred: show the (still empty) content until BeginLoad() is called, so the
            // consumer can start the build later.
            ShowDataIsLoading(false, true);
        }
        // Refreshes the summary and raises SelectionChanged for the new root, which may already
        // carry a selection.
        UpdateButtons();
    }
    /// <summary>
    /// Starts building and rendering the contents of the source supplied to <see cref="Initialize"/>,
    /// for when it was initialized with <c>startLoading: false</c>. A no-op while locked, when there
    /// is no source, or when the contents are already loaded.
    /// </summary>
    public void BeginLoad()
    {
        // Skipped while locked, so the content is only built once the host unlocks and calls
        // again.
        if (_source == null || IsLocked || _contentRendered)
        {
            return;
        }
        InitFilesFromBackup();
    }
    /// <summary>Drops the currently rendered content so it is never shown while content is
    /// replaced, locked or missing. Cancels any running flat-view population.</summary>
    private void ClearRenderedContent()
    {
        // Cancelled first so a walk still running cannot hand its result to the grid after the
        // fields below are reset.
        _flatViewCts?.Cancel();

        FolderTreeView.Items.Clear();
        CurrentFolder = null;
        // Nulling the DataContext empties the grid, because its ItemsSource binds to {Binding}.
        BackupFileObjectsDataGrid.DataContext = null;

        _flatViewAllFiles = null;
        _flatViewFilteredFiles = null;
        _flatViewLoadedCount = 0;
        _flatViewDisplayedItems = null;
        FlatViewDataGrid.DataContext = null;
        FlatViewLoadingText.Visibility = Visibility.Collapsed;
        FlatViewLoadMoreButton.Visibility = Visibility.Collapsed;
        FlatViewFileCountText.Text = string.Empty;

        // New content gets a fresh filter.
        _treeFilterApplied = string.Empty;
        // Cleared along with the tree filter so ReapplyContentFilter sees the text as new and
        // filters the new content again.
        _flatFilterApplied = string.Empty;
    }
    /// <summary>Clears the selection of every content entry and refreshes the data grid, tree
    /// view and selection summary.</summary>
    public void ClearSelection()
    {
        // Returns without raising SelectionChanged when there is nothing to clear.
        if (Root?.Children == null) return;
        using (new WaitCursor())
        {
            // Deselecting the top level is enough; per the setter's use here, the selection state
            // is recursive. ToArray works on a snapshot of the children.
            foreach (var child in Root.Children.ToArray())
            {
                child.IsSelected = false;
            }
        }
        // Refresh every view to reflect the cleared selection.
        _allExplicitlySelected = false;
        // The tree checkboxes are plain controls without bindings, so they must be re-read from
        // their nodes.
        RefreshTreeViewCheckBoxes(FolderTreeView.Items);
        // Rebuilds the grid rows so their one-way checkbox bindings read the new state.
        ListFiles(CurrentFolder);
        RefreshFlatViewCheckedState();
        UpdateButtons();
    }
    #region Dependency Properties
    /// <summary>
    /// Header of the Drives tab, which hosts a consumer-supplied drive content view.
    /// </summary>
    public string DrivesTabHeader
    {
        get => (string)GetValue(DrivesTabHeaderProperty);
        set => SetValue(DrivesTabHeaderProperty, value);
    }
    public static readonly DependencyProperty DrivesTabHeaderProperty =
        DependencyProperty.Register(nameof(DrivesTabHeader),
            typeof(string),
            typeof(RestoreFilesControl),
            new PropertyMetadata(string.Empty, OnDrivesTabHeaderChanged));
    /// <summary>
    /// Content of the Drives tab, supplied by the consumer. When null, the Drives tab is collapsed
    /// so that only the file explorer is shown.
    /// </summary>
    public object DrivesTabContent
    {
        get => GetValue(DrivesTabContentProperty);
        set => SetValue(DrivesTabContentProperty, value);
    }
    public static readonly DependencyProperty DrivesTabContentProperty =
        DependencyProperty.Register(nameof(DrivesTabContent),
            typeof(object),
            typeof(RestoreFilesControl),
            new PropertyMetadata(null, OnDrivesTabContentChanged));
    /// <summary>
    /// When true, the explorer tabs are replaced by a locked placeholder, so the console can
    /// never display the file list without the password having been entered.
    /// </summary>
    public bool IsLocked
    {
        get => (bool)GetValue(IsLockedProperty);
        set => SetValue(IsLockedProperty, value);
    }
    public static readonly DependencyProperty IsLockedProperty =
        DependencyProperty.Register(nameof(IsLocked),
            typeof(bool),
            typeof(RestoreFilesControl),
            new PropertyMetadata(false, OnIsLockedChanged));
    /// <summary>Heading of the locked placeholder.</summary>
    public string LockedTitle
    {
        get => (string)GetValue(LockedTitleProperty);
        set => SetValue(LockedTitleProperty, value);
    }
    public static readonly DependencyProperty LockedTitleProperty =
        DependencyProperty.Register(nameof(LockedTitle),
            typeof(string),
            typeof(RestoreFilesControl),
            new PropertyMetadata(string.Empty, OnLockedTextChanged));
    /// <summary>Explanatory text of the locked placeholder.</summary>
    public string LockedDescription
    {
        get => (string)GetValue(LockedDescriptionProperty);
        set => SetValue(LockedDescriptionProperty, value);
    }
    public static readonly DependencyProperty LockedDescriptionProperty =
        DependencyProperty.Register(nameof(LockedDescription),
            typeof(string),
            typeof(RestoreFilesControl),
            new PropertyMetadata(string.Empty, OnLockedTextChanged));
    /// <summary>Caption of the unlock (password) button.</summary>
    public string UnlockButtonText
    {
        get => (string)GetValue(UnlockButtonTextProperty);
        set => SetValue(UnlockButtonTextProperty, value);
    }
    public static readonly DependencyProperty UnlockButtonTextProperty =
        DependencyProperty.Register(nameof(UnlockButtonText),
            typeof(string),
            typeof(RestoreFilesControl),
            new PropertyMetadata(string.Empty, OnLockedTextChanged));
    /// <summary>Caption of an optional second action in the locked placeholder. Empty hides it.</summary>
    public string SecondaryActionText
    {
        get => (string)GetValue(SecondaryActionTextProperty);
        set => SetValue(SecondaryActionTextProperty, value);
    }
    public static readonly DependencyProperty SecondaryActionTextProperty =
        DependencyProperty.Register(nameof(SecondaryActionText),
            typeof(string),
            typeof(RestoreFilesControl),
            new PropertyMetadata(string.Empty, OnLockedTextChanged));
    /// <summary>
    /// Renders the locked placeholder as an important alert (warning icon + red title) instead of
    /// the routine password hint. Meant for prerequisites the user must act on before continuing.
    /// </summary>
    public bool LockedIsError
    {
        get => (bool)GetValue(LockedIsErrorProperty);
        set => SetValue(LockedIsErrorProperty, value);
    }
    public static readonly DependencyProperty LockedIsErrorProperty =
        DependencyProperty.Register(nameof(LockedIsError),
            typeof(bool),
            typeof(RestoreFilesControl),
            new PropertyMetadata(false, OnLockedIsErrorChanged));
    /// <summary>
    /// When false, the info header above the content tabs is hidden - for consumers that show the
    /// restore point elsewhere.
    /// </summary>
    public bool ShowRestorePointHeader
    {
        get => (bool)GetValue(ShowRestorePointHeaderProperty);
        set => SetValue(ShowRestorePointHeaderProperty, value);
    }
    public static readonly DependencyProperty ShowRestorePointHeaderProperty =
        DependencyProperty.Register(nameof(ShowRestorePointHeader),
            typeof(bool),
            typeof(RestoreFilesControl),
            new PropertyMetadata(true, OnShowRestorePointHeaderChanged));
    #endregion
    #region Tab and lock handling
    /// <summary>Which content view is shown. Drives the host's persistence (last tab stays the
    /// default) and the visibility of the content filter.</summary>
    public RestoreFilesTab SelectedTab
    {
        get
        {
            // Checked in this order: Drives, then All Files; anything else counts as the tree
            // view.
            if (DrivesTab.IsSelected) return RestoreFilesTab.Drives;
            if (FlatViewTab.IsSelected) return RestoreFilesTab.AllFiles;
            return RestoreFilesTab.TreeView;
        }
        set
        {
            // The Drives tab is hidden when no consumer content is provided, so an explicit selection of
            // it is ignored then and the current tab stays selected.
            if (value == RestoreFilesTab.Drives && DrivesTab.Visibility != Visibility.Visible)
                return;
            TabItem tab = value switch
            {
                RestoreFilesTab.Drives => DrivesTab,
                RestoreFilesTab.AllFiles => FlatViewTab,
                _ => TreeViewTab
            };
            // Programmatic selection goes through the guard so it is not stored as the user's
            // choice.
            SelectTabInternally(tab);
        }
    }
    private void SelectTabInternally(TabItem tab)
    {
        // The old flag is restored rather than set to false, so nested calls keep the outer guard.
        bool wasSelecting = _selectingTabInternally;
        _selectingTabInternally = true;
        try
        {
            tab.IsSelected = true;
        }
        finally
        {
            _selectingTabInternally = wasSelecting;
        }
    }

    /// <summary>Last content-view tab the user selected in any instance, or null when none was.
    /// When set, the next <see cref="ApplyRememberedTab"/> selects it - this is what keeps the
    /// console on the tab last opened there.</summary>
    public static RestoreFilesTab? RememberedTab { get; private set; }
    /// <summary>Selects the remembered tab, if any was chosen in this session. Called by consumers
    /// once their tabs are in place (e.g. after the content has loaded). Only the view is
    /// changed - it is never persisted again from here.</summary>
    public void ApplyRememberedTab()
    {
        // Null until a user picks a tab in a loaded instance.
        if (RememberedTab is not { } tab)
            return;
        // The remembered Drives tab may not be available in this instance (consumer DrivesTabContent not
        // provided), so it is skipped instead of selecting a hidden tab.
        if (tab == RestoreFilesTab.Drives && DrivesTab.Visibility != Visibility.Visible)
            return;
        // SelectedTab's setter selects internally, so the remembered value is not written again.
        SelectedTab = tab;
    }
    private static void OnDrivesTabHeaderChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is RestoreFilesControl c) c.DrivesTab.Header = e.NewValue as string ?? string.Empty;
    }
    private static void OnDrivesTabContentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not RestoreFilesControl c) return;
        c.DrivesTabHost.Content = e.NewValue;
        // Null content collapses the tab, and SelectedTab's setter then refuses to select it.
        c.DrivesTab.Visibility = e.NewValue == null ? Visibility.Collapsed : Visibility.Visible;
        // A consumer providing a Drives tab has a better drive view than the
        // explorer, so prefer it while the user has not explicitly picked another tab.
        if (e.NewValue != null && !c.FlatViewTab.IsSelected)
        {
            c.SelectTabInternally(c.DrivesTab);
        }
    }
    private static void OnIsLockedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not RestoreFilesControl c) return;
        bool isLocked = (bool)e.NewValue;
        c.LockedPanel.Visibility = isLocked ? Visibility.Visible : Visibility.Collapsed;
        // Hidden rather than Collapsed keeps the tab area's layout slot, so the bottom bar does
        // not move while locked.
        c.ViewModeTabControl.Visibility = isLocked ? Visibility.Hidden : Visibility.Visible;
        if (isLocked)
        {
            // A lock shown during a scan replaces the progress panel, and the main grid must be
            // visible for the locked panel inside it to show.
            c.DataIsLoadingPanel.Visibility = Visibility.Collapsed;
            c.MainContentGrid.Visibility = Visibility.Visible;
        }
    }
    private static void OnLockedTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not RestoreFilesControl c) return;
        c.LockedTitleText.Text = c.LockedTitle;
        c.LockedText.Text = c.LockedDescription;
        c.UnlockButton.Content = c.UnlockButtonText;
        c.SecondaryActionButton.Content = c.SecondaryActionText;
        // An empty caption hides the button, so the host switches the second action off with "".
        c.SecondaryActionButton.Visibility = string.IsNullOrEmpty(c.SecondaryActionText)
            ? Visibility.Collapsed
            : Visibility.Visible;
    }
    /// <summary>Red/feedback variant of the locked placeholder - used when a prerequisite (e.g. an
    /// optional component) is missing, so the console points the user at what to install.</summary>
    private static void OnLockedIsErrorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not RestoreFilesControl c) return;
        bool isError = (bool)e.NewValue;
        // Lock glyph (E72E) for the routine password hint, warning sign (E7BA) for the red error.
        c.LockedGlyph.Content = isError ? "\uE7BA" : "\uE72E";
        // SetResourceReference keeps the template and brushes dynamic, so a theme change made
        // while locked is picked up.
        c.LockedGlyph.SetResourceReference(ContentControl.ContentTemplateProperty,
            isError ? "Backup.UnlockFailed28" : "Backup.Locked28");
        c.LockedGlyph.SetResourceReference(Control.ForegroundProperty,
            isError ? "StatusWarningBrush" : "TextMutedBrush");
        c.LockedTitleText.SetResourceReference(Control.ForegroundProperty,
            isError ? "StatusErrorDarkBrush" : "TextPrimaryBrush");
    }
    private static void OnShowRestorePointHeaderChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is RestoreFilesControl c)
        {
            c.RestorePointHeaderPanel.Visibility = (bool)e.NewValue ? Visibility.Visible : Visibility.Collapsed;
        }
    }
    private void UnlockButton_Click(object sender, RoutedEventArgs e)
    {
        this.UnlockRequested?.Invoke(this, EventArgs.Empty);
    }
    private void SecondaryActionButton_Click(object sender, RoutedEventArgs e)
    {
        this.SecondaryActionRequested?.Invoke(this, EventArgs.Empty);
    }
    #endregion
    private void InitFilesFromBackup()
    {
        // Retry can run after the source is gone; nothing is shown then.
        if (_source == null) return;
        // A build still running belongs to the previous request, so its continuation must skip.
        _cts?.Cancel();

        // A source that is already prepared in memory renders instantly, without the
        // extraction/progress panel.
        if (_source.IsAlreadyLoaded)
        {
            ShowDataIsLoading(false, true);
            RenderLoadedContent();
            return;
        }

        ShowDataIsLoading(true, false);

        // A new source for each build; ShowDataIsLoading disposes and nulls it when loading ends.
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        _progress = new Progress<int>(p =>
        {
            // The bar only moves forward: late or lower reports from the worker are dropped, and
            // negative values are ignored.
            if (p >= 0 && p > ProgressAll_Bar.Value)
            {
                ProgressAll_Percent_Text.Text = $"{p}%";
                ProgressAll_Bar.Value = p;
            }
        });

        // Copied to locals so the worker and the continuation keep this build's objects even if
        // the fields are replaced meanwhile.
        var progress = _progress;
        var source = _source;
        _ = Task.Run(() => source.Build(progress, token), token)
            .ContinueWith(task =>
            {
                // A superseded or cancelled load is replaced by the newer one, leave the UI alone
                if (task.IsCanceled || token.IsCancellationRequested) return;
                // GetBaseException unwraps the AggregateException, so the user sees the source's
                // own message.
                if (task.IsFaulted)
                {
                    ShowDataIsLoading(false, false);
                    // Loading is ended first, which hides the error panel, so the error must be
                    // shown after it.
                    ShowScanError(task.Exception?.GetBaseException());
                    return;
                }
                ShowDataIsLoading(false, true);
                RenderLoadedContent();
                // Only a successful build refreshes the summary; the root's selection may already
                // be set.
                UpdateButtons();
            }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.FromCurrentSynchronizationContext());
    }
    /// <summary>Shows the recoverable scan-error state: the exception message plus a Retry action
    /// that rebuilds the source. Logged in full.</summary>
    private void ShowScanError(Exception? exception)
    {
        Internals.Log?.Error($"{nameof(RestoreFilesControl)}: scanning the backup contents failed: {exception}");
        string? detail = exception?.Message;
        // Without a message only the generic heading is shown.
        ScanErrorDetailText.Text = detail ?? string.Empty;
        ScanErrorDetailText.Visibility = string.IsNullOrEmpty(detail) ? Visibility.Collapsed : Visibility.Visible;
        ScanErrorPanel.Visibility = Visibility.Visible;
    }
    private void ScanErrorRetryButton_Click(object sender, RoutedEventArgs e)
    {
        // Hidden before the retry; InitFilesFromBackup then shows the loading panel or the
        // content.
        ScanErrorPanel.Visibility = Visibility.Collapsed;
        InitFilesFromBackup();
    }
    /// <summary>
    /// Renders the contents of the loaded source into the data grid and the tree view. Called once
    /// the source has finished loading - either right away (already loaded) or after the extraction
    /// completes. Populates the tree lazily: only the top level is created up front, the rest is
    /// built when a node is expanded.
    /// </summary>
    private void RenderLoadedContent()
    {
        // Set first so a BeginLoad call during rendering is a no-op.
        _contentRendered = true;
        PopulateTreeView();
        ListFiles(Root);

        // Any filter typed while scanning is re-applied to the freshly rendered content right away.
        _treeFilterApplied = string.Empty;
        _flatViewInitialized = false;
        // All Files builds its flat list now, and that build applies the filter itself.
        if (FlatViewTab.IsSelected)
        {
            InitFlatView();
        }
        else
        {
            ReapplyContentFilter();
        }
    }
    private void DataIsLoadingCancelButton_Click(object sender, RoutedEventArgs e)
    {
        // Cancelling makes the continuation skip all UI work.
        _cts?.Cancel();
        // Both panels are hidden: a cancelled load shows neither the content nor an error.
        ShowDataIsLoading(false, false);
        this.LoadingCancelled?.Invoke(this, EventArgs.Empty);
    }
    /// <summary>
    /// Toggles between the "loading" state (progress panel shown) and the loaded state; the main
    /// content is shown when <paramref name="showContent"/> is true. Any scan error is hidden.
    /// </summary>
    private void ShowDataIsLoading(bool isLoading, bool showContent)
    {
        DataIsLoadingPanel.Visibility = isLoading ? Visibility.Visible : Visibility.Collapsed;
        MainContentGrid.Visibility = showContent ? Visibility.Visible : Visibility.Collapsed;
        ScanErrorPanel.Visibility = Visibility.Collapsed;

        // Cancelled and disposed once loading stops, so a build still running cannot render over
        // what is shown now; while still loading, the flat walk is cancelled as it works on old
        // content.
        if (!isLoading)
        {
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = null;
        }
        else
        {
            // A reload supersedes any flat-view population still running against the old content.
            _flatViewCts?.Cancel();
        }
    }
    private void PopulateTreeView()
    {
        FolderTreeView.Items.Clear();
        // Items are cleared first, so a missing root leaves an empty tree.
        if (Root?.Children == null) return;

        // The top level is just the backed-up volumes - expanding a node loads the next level on
        // demand (see TreeViewItem_Expanded).
        foreach (var volume in Root.Children.Where(c => c.IsFolder || c.IsVolume))
        {
            var volumeItem = AddTreeViewItem(FolderTreeView.Items, volume);
            // The volumes are expanded at once, which builds their first level through
            // TreeViewItem_Expanded.
            volumeItem.IsExpanded = true;
        }
    }
    /// <summary>
    /// Adds one node of the tree as a <see cref="TreeViewItem"/> with a check box, an icon and its
    /// name as header. Folders and volumes get a lazy placeholder child so that the expand button
    /// is shown and the children are only generated when the item is expanded.
    /// </summary>
    private TreeViewItem AddTreeViewItem(ItemCollection parent, IRestoreFileNode node)
    {
        // Tag holds the node so the expand, select and checkbox handlers find it without a lookup.
        var item = new TreeViewItem { Tag = node };
        parent.Add(item);

        var headerPanel = new StackPanel { Orientation = Orientation.Horizontal };

        // Read once here; later changes come through RefreshTreeViewCheckBoxes.
        var checkBox = new CheckBox
        {
            IsChecked = node.IsSelected,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 4, 0),
            Style = (Style)FindResource("SF_CheckBoxStyle"),
            Tag = node
        };
        checkBox.Click += TreeViewCheckBox_Click;
        headerPanel.Children.Add(checkBox);

        var icon = new Image
        {
            Width = 16,
            Height = 16,
            Margin = new Thickness(0, 0, 4, 0),
            Source = node.IsVolume ? IconHelper.GetDefaultDriveIcon() : IconHelper.GetDefaultFolderIcon()
        };
        headerPanel.Children.Add(icon);

        var textBlock = new TextBlock
        {
            Text = node.Name,
            FontWeight = node.IsVolume ? FontWeights.SemiBold : FontWeights.Normal
        };
        headerPanel.Children.Add(textBlock);

        item.Header = headerPanel;

        // Plain files never get an item: only folder and volume nodes are added to the tree.
        if (node.IsFolder || node.IsVolume)
        {
            // Lazy-loading marker: the real children are only built when the item gets
            // expanded (see TreeViewItem_Expanded).
            item.Items.Add(LazyChildPlaceholder);
            item.Expanded += TreeViewItem_Expanded;
        }

        return item;
    }
    /// <summary>
    /// Replaces the lazy placeholder of an expanded folder/volume item with real child items,
    /// but only once.
    /// </summary>
    private void TreeViewItem_Expanded(object sender, RoutedEventArgs e)
    {
        if (sender is not TreeViewItem item) return;
        if (item.Tag is not IRestoreFileNode node) return;

        // Only the untouched placeholder starts a build, so a second expand keeps the children
        // already made.
        if (item.Items.Count == 1 && ReferenceEquals(item.Items[0], LazyChildPlaceholder))
        {
            item.Items.Clear();
            if (node.Children != null)
            {
                foreach (var child in node.Children.Where(c => c.IsFolder || c.IsVolume))
                {
                    AddTreeViewItem(item.Items, child);
                }
            }
        }
    }
    /// <summary>
    /// Shows the register content (files) of the folder belonging to the tree item just selected.
    /// Lazily created children have already been loaded by expanding their parents, so only the
    /// node reference is still needed.
    /// </summary>
    private void FolderTreeView_SelectedItemChanged(object sender,
        RoutedPropertyChangedEventArgs<object> e)
    {
        // Deselection (NewValue null) keeps the grid on its current folder.
        if (e.NewValue is TreeViewItem item
            && item.Tag is IRestoreFileNode node)
        {
            ListFiles(node);
        }
    }
    /// <summary>
    /// Sets the recursive selection state of the backup content and refreshes the
    /// decoupled view, so the data grid and the tree view never show a stale state.
    /// </summary>
    private void TreeViewCheckBox_Click(object sender, RoutedEventArgs e)
    {
        _allExplicitlySelected = false;
        if (sender is CheckBox checkBox
            && checkBox.Tag is IRestoreFileNode node)
        {
            // Indeterminate counts as deselected.
            node.IsSelected = checkBox.IsChecked == true;
            // The whole tree is refreshed because a change here affects descendants' and
            // ancestors' checkboxes too.
            RefreshTreeViewCheckBoxes(FolderTreeView.Items);
        }
        UpdateButtons();
        // Re-listing the grid rebinds its rows so their one-way checkboxes show the new state.
        ListFiles(CurrentFolder);
        RefreshFlatViewCheckedState();
    }
    /// <summary>
    /// Syncs the CheckBoxes inside every tree view node with the shared
    /// <see cref="IRestoreFileNode.IsSelected"/> flag of its node - the tree view counterpart to
    /// the flat view's <see cref="RestoreFileRowViewModel.RaiseIsSelectedChanged"/>.
    /// </summary>
    private void RefreshTreeViewCheckBoxes(ItemCollection items)
    {
        foreach (var item in items)
        {
            if (item is TreeViewItem treeViewItem)
            {
                // The check box sits directly in the node's header panel.
                if (treeViewItem.Header is StackPanel headerPanel)
                {
                    foreach (var headerItem in headerPanel.Children)
                    {
                        if (headerItem is CheckBox cb
                            && cb.Tag is IRestoreFileNode cbNode)
                        {
                            cb.IsChecked = cbNode.IsSelected;
                        }
                    }
                }
                // The loop walks only items that exist; nodes not yet expanded read their state
                // when they are made.
                RefreshTreeViewCheckBoxes(treeViewItem.Items);
            }
        }
    }
    /// <summary>
    /// Filters the tree (visibility, recursively) and the folder contents of the data grid by the
    /// filter text. An empty filter rebuilds the tree from scratch.
    /// </summary>
    private void ApplyTreeListFilter()
    {
        string filter = ContentFilterControl.FilterText.Trim();
        _treeFilterApplied = filter;

        // Handle tree filter
        if (string.IsNullOrEmpty(filter))
        {
            PopulateTreeView();
        }
        else
        {
            // Filtering only reaches items already created; collapsed branches that were never
            // expanded are not searched.
            foreach (TreeViewItem item in FolderTreeView.Items)
            {
                FilterTreeViewItem(item, filter);
            }
        }
        
        // Handle folder contents filter
        ListFiles(CurrentFolder);
        // Narrow the listed folder contents to the matching names
        if (!string.IsNullOrEmpty(filter) && BackupFileObjectsDataGrid.DataContext is ObservableCollection<RestoreFileRowViewModel> currentFiles)
        {
            var filteredFiles = new ObservableCollection<RestoreFileRowViewModel>();

            foreach (var file in currentFiles)
            {
                if (file.Name?.Contains(filter, StringComparison.OrdinalIgnoreCase) == true)
                {
                    filteredFiles.Add(file);
                }
            }

            // A new collection replaces the old, so clearing the filter re-lists the full folder.
            BackupFileObjectsDataGrid.DataContext = filteredFiles;
        }
    }
    /// <summary>
    /// Applies the filter entered in the content filter to the visible (tab-specific) view.
    /// </summary>
    private void ContentFilter_ApplyFilter(object sender, RoutedEventArgs e) => ReapplyContentFilter();
    /// <summary>Applies the current filter text to whichever content view is visible, tolerating
    /// that no source is loaded, the Drives tab is shown, or the view is already up to date.</summary>
    private void ReapplyContentFilter()
    {
        // The Drives tab has no filter, so it needs no case here.
        switch (SelectedTab)
        {
            case RestoreFilesTab.TreeView:
                // Skip when the shown result already matches the filter text.
                if (ContentFilterControl.FilterText.Trim() != _treeFilterApplied)
                    ApplyTreeListFilter();
                break;
            case RestoreFilesTab.AllFiles:
                if (ContentFilterControl.FilterText.Trim() != _flatFilterApplied)
                    ApplyFlatViewFilter();
                break;
        }
    }
    /// <summary>
    /// Recursively shows a tree view node only when its own name OR any child node's name contains
    /// the filter.
    /// </summary>
    /// <returns>true when the node itself or any of its children matches the filter</returns>
    private bool FilterTreeViewItem(TreeViewItem item, string filter)
    {
        bool anyChildrenFound = false;
        foreach (var subItem in item.Items)
        {
            // Every child is visited even after a match, so each one gets its own visibility.
            if (subItem is TreeViewItem childItem && FilterTreeViewItem(childItem, filter))
            {
                anyChildrenFound = true;
            }
        }

        // Untagged items fall back to the tag's ToString, then to "", which matches no non-empty
        // filter.
        string name = (item.Tag as IRestoreFileNode)?.Name ?? item.Tag?.ToString() ?? "";
        bool match = name.Contains(filter, StringComparison.OrdinalIgnoreCase) || anyChildrenFound;
        item.Visibility = match ? Visibility.Visible : Visibility.Collapsed;
        return match;
    }
    /// <summary>
    /// Lists the folders and files contained in the given backup tree node (the root when null),
    /// creating one <see cref="RestoreFileRowViewModel"/> per node as the grid's data context.
    /// </summary>
    private void ListFiles(IRestoreFileNode currentFolder)
    {
        // Called with null, this lists the root's children and stores null as the current folder.
        this.CurrentFolder = currentFolder;
        var sourceNodes = currentFolder == null ? Root?.Children : currentFolder.Children;
        List<RestoreFileRowViewModel> backupRows = new List<RestoreFileRowViewModel>();
        if (sourceNodes != null)
        {
            // ToArray takes a snapshot of the children.
            foreach (IRestoreFileNode node in sourceNodes.ToArray())
            {
                backupRows.Add(new RestoreFileRowViewModel(node));
            }
        }
        // Rows are re-sorted by full path on every listing, whatever the grid's current sort.
        backupRows.Sort(new RestoreFileRowComparer(ListSortDirection.Ascending, nameof(RestoreFileRowViewModel.FullPath)));

        BackupFileObjectsDataGrid.DataContext = new ObservableCollection<RestoreFileRowViewModel>(backupRows);

    }
    private void BackupFileObjectsDataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Refresh the grid depending on the selected object
        if (BackupFileObjectsDataGrid.SelectedItem is RestoreFileRowViewModel row)
        {
            // Empty folders do not open, so double-clicking one keeps the current listing.
            if (row.IsFolder && row.ChildrenCount > 0)
            {
                ListFiles(row.Node);
            }
        }
    }
    /// <summary>
    /// Sets the recursive selection state of the backup content and refreshes decoupled views.
    /// </summary>
    private void DataGrid_SelectedCheckBox_Click(object sender, RoutedEventArgs e)
    {
        _allExplicitlySelected = false;
        if (sender is CheckBox checkBox
            && checkBox.DataContext is RestoreFileRowViewModel row)
        {
            // The one-way binding does not write back, so the click copies the checkbox state to
            // the row itself.
            row.IsSelected = checkBox.IsChecked == true;
            // Refresh the tree view based on the selected file
            RefreshTreeViewCheckBoxes(FolderTreeView.Items);
        }
        UpdateButtons();
        RefreshFlatViewCheckedState();
    }
    /// <summary>
    /// Toggles the backup source mode between the volume tree (Tree/List) and a flat list of all
    /// contained files (All Files), hiding the content filter in the drives tab.
    /// </summary>
    private void ViewModeTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // TabControl.SelectionChanged bubbles up the visual tree, so child
        // SelectionChanged events (e.g. ComboBox) would arrive here as well.
        if (e.Source != ViewModeTabControl)
            return;
        // Guards against the InitializeComponent() time SelectionChanged event before the tabs exist
        if (DrivesTab == null || TreeViewTab == null || FlatViewTab == null)
            return;
        // The text filter only applies to the two views that list the file tree.
        ContentFilterControl.Visibility = SelectedTab == RestoreFilesTab.Drives
                ? Visibility.Collapsed
                : Visibility.Visible;
        // The first visit to All Files builds the list, and that build applies the filter itself.
        if (FlatViewTab.IsSelected && !_flatViewInitialized)
        {
            InitFlatView();
        }
        else
        {
            // Carry any active filter onto the newly shown tab.
            ReapplyContentFilter();
        }

        // Remember a user-made tab choice for the host to persist (last tab stays the default).
        if (IsLoaded && !_selectingTabInternally)
        {
            RememberedTab = SelectedTab;
        }
        SelectedTabChanged?.Invoke(this, EventArgs.Empty);
    }
    #region All Files (flat view)
    /// <summary>
    /// Populates the flattened list off the UI thread (enumerating the whole backup contents can
    /// take a while) and then renders the first page into the data grid.
    /// </summary>
    private void InitFlatView()
    {
        // Returns with _flatViewInitialized still false, so a later tab switch tries again.
        if (Root == null) return;

        _flatViewInitialized = true;
        _flatViewAllFiles = new List<RestoreFileRowViewModel>();
        _flatViewLoadedCount = 0;
        _flatViewDisplayedItems = null;
        FlatViewLoadingText.Visibility = Visibility.Visible;
        FlatViewLoadMoreButton.Visibility = Visibility.Collapsed;
        FlatViewFileCountText.Text = "";

        // A walk still running is cancelled, so only the newest walk can set the list.
        _flatViewCts?.Cancel();
        _flatViewCts = new CancellationTokenSource();
        var token = _flatViewCts.Token;

        // Root is copied to a local so the worker keeps walking this tree even if the source
        // changes.
        var root = Root;
        _ = Task.Run(() =>
        {
            var result = new List<RestoreFileRowViewModel>();
            CollectAllFilesRecursive(root, result, token);
            return result;
        }, token).ContinueWith(task =>
        {
            if (task.IsCanceled || token.IsCancellationRequested) return;
            // Read on the UI thread. OnlyOnRanToCompletion together with the token means a faulted
            // or cancelled walk never gets here.
            _flatViewAllFiles = task.Result;
            _flatViewFilteredFiles = null;
            _flatViewLoadedCount = 0;
            _flatViewDisplayedItems = null;
            FlatViewLoadingText.Visibility = Visibility.Collapsed;
            ApplyFlatViewFilter();
        }, token, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.FromCurrentSynchronizationContext());
    }
    /// <summary>
    /// Collects all (selectable) files of the backup contents into a flat list by recursively
    /// walking the node tree, bypassing the one-level tree view.
    /// </summary>
    private static void CollectAllFilesRecursive(IRestoreFileNode parent, List<RestoreFileRowViewModel> result, CancellationToken token)
    {
        // A cancelled walk returns a partial list; the continuation throws it away.
        if (parent.Children == null) return;
        // A snapshot, so each level is walked as it stood when the walk reached it.
        foreach (var child in parent.Children.ToArray())
        {
            if (token.IsCancellationRequested) return;

            if (child.IsFile)
            {
                result.Add(new RestoreFileRowViewModel(child));
            }
            else if (child.IsFolder || child.IsVolume)
            {
                CollectAllFilesRecursive(child, result, token);
            }
        }
    }
    /// <summary>
    /// Appends the next page of the (filtered) file list to the displayed items.
    /// </summary>
    private void LoadNextFlatViewPage()
    {
        var source = _flatViewFilteredFiles ?? _flatViewAllFiles;
        if (source == null) return;

        // Example: 1,234 entries and 500 loaded gives end = min(1,000, 1,234) = 1,000; the next
        // page ends at 1,234.
        int end = Math.Min(_flatViewLoadedCount + FlatViewPageSize, source.Count);
        // A count of zero starts a new collection and rebinds it, so the previous result is
        // dropped instead of appended to.
        if (_flatViewDisplayedItems == null || _flatViewLoadedCount == 0)
        {
            _flatViewDisplayedItems = new ObservableCollection<RestoreFileRowViewModel>();
            FlatViewDataGrid.DataContext = _flatViewDisplayedItems;
        }

        for (int i = _flatViewLoadedCount; i < end; i++)
        {
            _flatViewDisplayedItems.Add(source[i]);
        }
        _flatViewLoadedCount = end;

        bool more = _flatViewLoadedCount < source.Count;
        FlatViewLoadMoreButton.Visibility = more ? Visibility.Visible : Visibility.Collapsed;
        // The count is of rows shown so far, not of all matches.
        FlatViewFileCountText.Text = string.Format(Properties.Resources.FileRestoreSelection_FlatViewFileCount, _flatViewLoadedCount);
    }
    private void FlatViewLoadMore_Click(object sender, RoutedEventArgs e)
    {
        LoadNextFlatViewPage();
    }
    /// <summary>
    /// Filters the flat view by the filter text, matching against the full path only so that
    /// contained files are also found when their parent folder name does not match.
    /// </summary>
    private void ApplyFlatViewFilter()
    {
        string filter = ContentFilterControl.FilterText.Trim();
        // Returns before the applied text is stored, so the filter is applied once the flat list
        // exists.
        if (_flatViewAllFiles == null) return;
        _flatFilterApplied = filter;

        if (string.IsNullOrEmpty(filter))
        {
            _flatViewFilteredFiles = null;
        }
        else
        {
            // The filtered list is cached per filter, so "Load more" pages through it without
            // filtering again.
            _flatViewFilteredFiles = _flatViewAllFiles.Where(f => f.FullPath.Contains(filter, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        // Paging restarts at the first page with every new filter.
        _flatViewLoadedCount = 0;
        _flatViewDisplayedItems = null;
        LoadNextFlatViewPage();
    }
    /// <summary>
    /// Sets the selection state of the clicked file in the flat view.
    /// </summary>
    private void FlatViewCheckBox_Click(object sender, RoutedEventArgs e)
    {
        _allExplicitlySelected = false;
        if (sender is CheckBox checkBox
            && checkBox.DataContext is RestoreFileRowViewModel row)
        {
            // The flat rows are files, so only this row changes and no other row on this page
            // needs a refresh.
            row.IsSelected = checkBox.IsChecked == true;
        }
        UpdateButtons();
        // The tree checkboxes have no bindings, so they are re-read from their shared nodes; the
        // grid rows are told in place, which keeps a filtered listing.
        RefreshTreeViewCheckBoxes(FolderTreeView.Items);
        if (BackupFileObjectsDataGrid.DataContext is ObservableCollection<RestoreFileRowViewModel> gridRows)
            foreach (var gridRow in gridRows) gridRow.RaiseIsSelectedChanged();
    }
    #endregion
    private void SelectAllButton_Click(object sender, RoutedEventArgs e) => SelectAll();
    /// <summary>Selects every top-level item of the full backup content (recursively),
    /// refreshing all views. Applies regardless of which view is active.</summary>
    public void SelectAll()
    {
        if (Root?.Children == null) return;
        using (new WaitCursor())
        {
            // Select the full backup tree, not just the scoped visible subset.
            foreach (var child in Root.Children.ToArray())
            {
                child.IsSelected = true;
            }
        }
        // Set after the loop; SelectAllButton stays disabled until any per-item change clears this
        // flag.
        _allExplicitlySelected = true;
        // Refresh the CheckBoxes of any loaded tree node and the data grid to reflect the new state.
        RefreshTreeViewCheckBoxes(FolderTreeView.Items);
        ListFiles(CurrentFolder);
        RefreshFlatViewCheckedState();
        UpdateButtons();
    }
    /// <summary>Re-raises the per-row IsSelected change so the All Files view's checkboxes refresh.</summary>
    private void RefreshFlatViewCheckedState()
    {
        // Null before All Files is first opened; rows made later read the state themselves.
        if (_flatViewDisplayedItems == null) return;
        foreach (var item in _flatViewDisplayedItems)
        {
            // Rows on pages not yet loaded are skipped; they show the current state when added.
            item.RaiseIsSelectedChanged();
        }
    }
    // Refresh the selection summary and notify the host that the selection changed.
    private void UpdateButtons()
    {
        UpdateSelectionSummary();
        // The host is notified after the summary, so it can read a summary that is already up to
        // date.
        this.SelectionChanged?.Invoke(this, EventArgs.Empty);
    }
    #region Summary overrides
    private string? _overrideSummary;
    private string? _overrideSummaryDetail;

    /// <summary>
    /// Replaces the inline selection summary (right side of the bottom bar) - e.g. to show the
    /// required restore-space vs. free-space indicator the host computes. Passing null restores
    /// the built-in item/size display.
    /// </summary>
    public void SetSelectionSummaryOverride(string? summary, string? detail = null)
    {
        _overrideSummary = summary;
        _overrideSummaryDetail = detail;
        // Applied at once; a summary set before any source is bound still shows.
        UpdateSelectionSummary();
    }
    /// <summary>
    /// Caption of the clear button; empty hides it. Host-controlled, e.g. to offer
    /// "add to existing" where the generic default is "clear selection".
    /// </summary>
    public string ClearSelectionText
    {
        get => (string)GetValue(ClearSelectionTextProperty);
        set => SetValue(ClearSelectionTextProperty, value);
    }
    public static readonly DependencyProperty ClearSelectionTextProperty =
        DependencyProperty.Register(nameof(ClearSelectionText), typeof(string), typeof(RestoreFilesControl),
            new PropertyMetadata(string.Empty));
    private void ClearSelectionButton_Click(object sender, RoutedEventArgs e)
    {
        ClearSelection();
    }
    #endregion
    private void UpdateSelectionSummary()
    {
        var selected = Root?.AllSelectedChildren ?? Array.Empty<IRestoreFileNode>();
        // This total comes from the root, not from the selected list, so it follows the source's
        // own rule for which lengths count.
        var totalSize = Root?.ChildrenFilesLengthEnabled ?? 0L;
        int count = selected.Count;

        UpdateSelectionButtons(count);

        string selectionText;
        string sizeText;
        // An override replaces the built-in text even when nothing is selected.
        if (_overrideSummary != null)
        {
            selectionText = _overrideSummary;
            sizeText = _overrideSummaryDetail ?? string.Empty;
        }
        else if (count > 0)
        {
            selectionText = string.Format(Properties.Resources.FileRestoreSelection_ItemsSelected, count);
            // The unsigned cast assumes the total is never negative.
            sizeText = Converter.ConvertBytes((ulong)totalSize, 2, false) ?? string.Empty;
        }
        else
        {
            selectionText = Properties.Resources.FileRestoreSelection_NoSelection;
            sizeText = string.Empty;
        }

        // With no size text, the size field and its separator are hidden.
        bool hasSize = !string.IsNullOrEmpty(sizeText);
        SelectionCountText.Text = selectionText;
        SelectionSizeText.Text = sizeText;
        SelectionSeparatorText.Visibility = hasSize ? Visibility.Visible : Visibility.Collapsed;
        SelectionSizeText.Visibility = hasSize ? Visibility.Visible : Visibility.Collapsed;
    }
    private void UpdateSelectionButtons(int selectedCount)
    {
        bool hasItems = Root?.Children?.Any() == true;
        // Select-all stays enabled after a manual select of every item; only SelectAll itself
        // turns it off.
        SelectAllButton.IsEnabled = hasItems && !_allExplicitlySelected;
        ClearSelectionButton.Content = ClearSelectionText;
        ClearSelectionButton.Visibility = string.IsNullOrEmpty(ClearSelectionText)
            ? Visibility.Collapsed
            : Visibility.Visible;
        // The caption is read on each update, because the property has no change callback.
        ClearSelectionButton.IsEnabled = selectedCount > 0;
    }
}
