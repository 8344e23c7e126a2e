/*
 * A WPF header control that shows a title, a description, an analyze/reload button and a cancel
 * button, and hosts an optional contextual menu as its XAML content. Button clicks are routed by
 * MainControlType to scan start or cancel calls on MainWindow.Instance and its DiskStatContent
 * child controls. The contextual menu's MenuItems are indexed by Tag into a dictionary, which is
 * built when the menu is assigned and loaded, or lazily on the first tag lookup. Public helpers
 * then change an item's enabled or checked state, its header or its icon by tag. SetButtonState
 * and SetButtonText queue their UI changes on the dispatcher at Background priority rather than
 * applying them at once.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using MelsaRa.DiskStat.WinApp.Main;
using MelsaRa.DiskStat.WinApp.Properties;
using MelsaRa.Shared.Lib.UI.Controls;

namespace MelsaRa.DiskStat.WinApp.UI.Controls
{
    /// <summary>
    /// Interaction logic for MainControlHeader.xaml
    /// </summary>
    [System.Windows.Markup.ContentProperty(nameof(ContextualMenu))]
    public partial class MainControlHeader : UserControl
    {
        #region Fields ********************************************************

        public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(
            "Title",
            typeof(string),
            typeof(MainControlHeader),
            new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty DescriptionProperty =
        DependencyProperty.Register(
            "Description",
            typeof(string),
            typeof(MainControlHeader),
            new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty IsButtonControlVisibleProperty =
        DependencyProperty.Register(
            "IsButtonControlVisible",
            typeof(bool),
            typeof(MainControlHeader),
            new PropertyMetadata(true));

        /// <summary>
        /// Passed as the last argument of MainWindow.StartScan in RunAnalysis, in both the
        /// duplicates and the generic branch; it defaults to false.
        /// </summary>
        public static readonly DependencyProperty UseVolumeOrSubRootProperty =
        DependencyProperty.Register(
            "UseVolumeOrSubRoot",
            typeof(bool),
            typeof(MainControlHeader),
            new PropertyMetadata(false));

        /// <summary>
        /// Chooses the button text in Init and the target of the analyze and cancel actions;
        /// Default, and any type without its own branch, falls to the generic MainWindow scan
        /// calls.
        /// </summary>
        public static readonly DependencyProperty MainControlTypeProperty =
            DependencyProperty.Register(
                "MainControlType",
                typeof(MainControlType),
                typeof(MainControlHeader),
                new PropertyMetadata(MainControlType.Default));

        /// <summary>
        /// Because this is the content property, an element placed inside the header's XAML tag is
        /// stored here. Only a Menu or a DropDownMenuButton with a ContextMenu gets indexed; any
        /// other object is kept but yields no items.
        /// </summary>
        public static readonly DependencyProperty ContextualMenuProperty =
            DependencyProperty.Register(
                "ContextualMenu",
                typeof(object),
                typeof(MainControlHeader),
                new PropertyMetadata(null, OnContextualMenuChanged));

        /// <summary>
        /// Tag string to MenuItem. The default string comparer makes keys case-sensitive, and when
        /// two items share a tag, the one collected last wins.
        /// </summary>
        private Dictionary<string, MenuItem> _contextualMenuItems = new Dictionary<string, MenuItem>();
        /// <summary>
        /// Set only when an index pass actually found a menu to walk; while it is false, each
        /// lookup through EnsureMenuItemsInitialized rebuilds the index.
        /// </summary>
        private bool _menuItemsInitialized = false;

        #endregion

        #region Properties

        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }

        public string Description
        {
            get { return (string)GetValue(DescriptionProperty); }
            set { SetValue(DescriptionProperty, value); }
        }

        public bool IsButtonControlVisible
        {
            get { return (bool)GetValue(IsButtonControlVisibleProperty); }
            set { SetValue(IsButtonControlVisibleProperty, value); }
        }

        public bool UseVolumeOrSubRoot
        {
            get { return (bool)GetValue(UseVolumeOrSubRootProperty); }
            set { SetValue(UseVolumeOrSubRootProperty, value); }
        }

        public MainControlType MainControlType
        {
            get { return (MainControlType)GetValue(MainControlTypeProperty); }
            set { SetValue(MainControlTypeProperty, value); }
        }

        public object ContextualMenu
        {
            get { return GetValue(ContextualMenuProperty); }
            set { SetValue(ContextualMenuProperty, value); }
        }

        private static void OnContextualMenuChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var headerControl = d as MainControlHeader;
            if (headerControl == null)
                return;
            
            // Clear old menu items and cancel initialization
            if (e.OldValue is DropDownMenuButton oldMenu)
            {
                // Detaching the old drop-down stops a later Loaded event on it from rebuilding the
                // index from a menu that is no longer assigned.
                oldMenu.Loaded -= headerControl.OnContextualMenuLoaded;
            }
            
            // The index is cleared for any new value, including null. For a plain Menu nothing is
            // rebuilt here; the first tag lookup builds it lazily.
            headerControl._contextualMenuItems.Clear();
            headerControl._menuItemsInitialized = false;
            
            // Initialize menu items when menu is set and loaded
            if (e.NewValue is DropDownMenuButton dropDownMenu)
            {
                dropDownMenu.Loaded += headerControl.OnContextualMenuLoaded;
                
                // A drop-down already in the visual tree has passed its Loaded event, so the index
                // is built right away instead of waiting for that event.
                if (dropDownMenu.IsLoaded)
                {
                    headerControl.InitializeContextualMenuItems();
                }
            }
        }

        private void OnContextualMenuLoaded(object? sender, RoutedEventArgs e)
        {
            InitializeContextualMenuItems();
        }

        /// <summary>
        /// Rebuilds the whole index from scratch. A drop-down whose ContextMenu is null matches
        /// neither branch, so the flag stays false and later lookups try again.
        /// </summary>
        private void InitializeContextualMenuItems()
        {
            // Clear existing items
            _contextualMenuItems.Clear();
            _menuItemsInitialized = false;
            
            Menu? menu = null;
            
            if (ContextualMenu is Menu directMenu)
            {
                menu = directMenu;
            }
            else if (ContextualMenu is DropDownMenuButton { ContextMenu: { } dropDownItems })
            {
                // A drop-down button carries its items in its context menu.
                CollectMenuItems(dropDownItems.Items);
                // Set after collecting, so a drop-down whose context menu holds no tagged items
                // still counts as initialized and is not rescanned.
                _menuItemsInitialized = true;
            }
            
            if (menu != null)
            {
                // Recursively collect all MenuItems
                CollectMenuItems(menu.Items);
                _menuItemsInitialized = true;
            }
        }

        private void EnsureMenuItemsInitialized()
        {
            // With ContextualMenu set but the index not yet built, for example a Menu that was
            // just assigned, the index is built on demand at this point.
            if (!_menuItemsInitialized && ContextualMenu != null)
            {
                // Try to initialize even if Loaded event hasn't fired
                InitializeContextualMenuItems();
            }
        }

        /// <summary>
        /// Walks depth-first and looks only at MenuItem instances, so separators and other elements
        /// are skipped along with anything under them. A tagged item nested two submenus deep is
        /// found the same way as a top-level item.
        /// </summary>
        private void CollectMenuItems(System.Collections.IEnumerable items)
        {
            if (items == null)
                return;

            foreach (var item in items)
            {
                if (item is MenuItem menuItem)
                {
                    // Store by Tag (if available)
                    if (menuItem.Tag != null)
                    {
                        // Tags that are not strings are keyed by their ToString text. Tags that
                        // produce an empty string are left out of the index.
                        string key = menuItem.Tag.ToString() ?? string.Empty;
                        if (!string.IsNullOrEmpty(key))
                        {
                            _contextualMenuItems[key] = menuItem;
                        }
                    }
                    
                    // Recursively collect from submenus
                    if (menuItem.HasItems)
                    {
                        CollectMenuItems(menuItem.Items);
                    }
                }
            }
        }

        /// <summary>
        /// Gets a MenuItem from the contextual menu by Tag
        /// </summary>
        public MenuItem? GetContextualMenuItem(string tag)
        {
            // An empty or null tag is rejected before the index is touched, so no lazy build is
            // triggered.
            if (string.IsNullOrEmpty(tag))
                return null;

            EnsureMenuItemsInitialized();
            
            _contextualMenuItems.TryGetValue(tag, out MenuItem? item);
            return item;
        }

        /// <summary>
        /// Sets the enabled state of a contextual menu item by Tag
        /// </summary>
        public void SetEnabled(string tag, bool isEnabled)
        {
            EnsureMenuItemsInitialized();
            
            // TryGetContextualMenuItem repeats the ensure step; that second call does nothing once
            // the flag is true. An unknown tag changes nothing and raises no error.
            if (TryGetContextualMenuItem(tag, out MenuItem? menuItem) && menuItem != null)
            {
                menuItem.IsEnabled = isEnabled;
            }
        }

        /// <summary>
        /// Sets the checked state of a contextual menu item by Tag
        /// </summary>
        public void SetChecked(string tag, bool isChecked)
        {
            EnsureMenuItemsInitialized();
            
            if (TryGetContextualMenuItem(tag, out MenuItem? menuItem) && menuItem != null)
            {
                menuItem.IsChecked = isChecked;
            }
        }

        /// <summary>
        /// Gets the checked state of a contextual menu item by Tag
        /// </summary>
        public bool? IsChecked(string tag)
        {
            EnsureMenuItemsInitialized();
            
            if (TryGetContextualMenuItem(tag, out MenuItem? menuItem))
            {
                // Returns null for an unknown tag, so callers can tell a missing item apart from
                // one that is unchecked.
                return menuItem?.IsChecked;
            }
            return null;
        }

        /// <summary>
        /// Tries to get a contextual menu item by Tag
        /// </summary>
        public bool TryGetContextualMenuItem(string tag, out MenuItem? menuItem)
        {
            menuItem = null;
            if (string.IsNullOrEmpty(tag))
                return false;

            EnsureMenuItemsInitialized();
            
            // Only non-null MenuItems are ever stored, so a true result always comes with a usable
            // item.
            return _contextualMenuItems.TryGetValue(tag, out menuItem);
        }

        /// <summary>
        /// Sets the header text of a contextual menu item by Tag
        /// </summary>
        public void SetMenuItemText(string tag, string text)
        {
            EnsureMenuItemsInitialized();
            
            if (TryGetContextualMenuItem(tag, out MenuItem? menuItem) && menuItem != null)
            {
                menuItem.Header = text;
            }
        }

        /// <summary>
        /// Sets the icon of a contextual menu item by Tag using a resource key
        /// </summary>
        public void SetMenuItemIcon(string tag, string iconResourceKey)
        {
            EnsureMenuItemsInitialized();
            
            if (TryGetContextualMenuItem(tag, out MenuItem? menuItem) && menuItem != null)
            {
                // Load icon from resource
                if (Application.Current != null)
                {
                    var dataTemplate = Application.Current.TryFindResource(iconResourceKey) as DataTemplate;
                    if (dataTemplate != null)
                    {
                        // The template is shown in a fixed 16 by 16 box, so its content is laid
                        // out within the menu icon area.
                        var contentControl = new ContentControl
                        {
                            Width = 16,
                            Height = 16,
                            ContentTemplate = dataTemplate
                        };
                        menuItem.Icon = contentControl;
                    }
                }
            }
        }

        #endregion

        #region Constructor ***************************************************

        public MainControlHeader()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Only OpenFiles, DiskCleaner, DuplicatesList and FilteredList get their button text set
        /// here; every other type keeps the text defined in the markup.
        /// </summary>
        private void Init()
        {
            if (MainControlType == MainControlType.OpenFiles)
            {
                SetButtonText(Properties.Resources.OpenFiles_ScanButton);
            }
            else if (MainControlType == MainControlType.DiskCleaner)
            {
                SetButtonText(Properties.Resources.DiskCleaner_ScanButton);
            }
            else if (MainControlType == MainControlType.DuplicatesList)
            {
                SetButtonText(Properties.Resources.Duplicates_ScanButton);
            }
            else if (MainControlType == MainControlType.FilteredList)
            {
                SetButtonText(Properties.Resources.Command_Search);
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // OpenFiles and DiskCleaner cancel their own control's scan, and DuplicatesList
            // cancels through the duplicates scan progress control. Every other type cancels the
            // main window scan.
            if (MainControlType == MainControlType.OpenFiles)
            {
                MainWindow.Instance?.DiskStatContent.OpenFilesControl.CancelScan();
            }
            else if (MainControlType == MainControlType.DiskCleaner)
            {
                MainWindow.Instance?.DiskStatContent.DiskCleanerControl.CancelScan();
            }
            else if (MainControlType == MainControlType.DuplicatesList)
            {
                // Cancel duplicate search in DuplicatesListControl
                CancelDuplicateSearch();
            }
            else
            {
                MainWindow.Instance?.CancelScan();
            }
        }

        private void CancelDuplicateSearch()
        {
            // Cancel duplicate search via the DuplicatesListControl scan progress
            var scanProgressControl = MainWindow.Instance?.DiskStatContent.DuplicatesListControl.ScanProgressControl;
            // If there is no main window, the call is a no-op.
            if (scanProgressControl != null)
            {
                scanProgressControl.Cancel();
            }
        }

        /// <summary>
        /// The visibility decision runs on the dispatcher. Example: with cancelVisible false and
        /// isAnalyzed true, and no duplicate search running, showCancel is false, so the analyze
        /// button is shown and enabled as a reload and the cancel button is collapsed.
        /// </summary>
        public void SetButtonState(bool cancelVisible, bool isAnalyzed)
        {
            // Jeśli MainControlType == DuplicatesList, sprawdź stan wyszukiwania duplikatów
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Sprawdź stan wyszukiwania duplikatów jeśli MainControlType == DuplicatesList
                bool isDuplicateSearchInProgress = false;
                if (MainControlType == MainControlType.DuplicatesList)
                {
                    // For DuplicatesList, a duplicate search in progress on the selected folder
                    // forces the cancel state even when the caller passed cancelVisible false.
                    isDuplicateSearchInProgress = MainWindow.Instance?.DiskStatContent?.SelectedFolder?.IsDuplicatesProcessing == true;
                }
                
                bool showCancel = cancelVisible || isDuplicateSearchInProgress;
                bool showScanButton = !showCancel && !isAnalyzed;
                bool showReloadButton = !showCancel && isAnalyzed;
                
                // Scan and reload share the analyze button, and at most one of the two flags is
                // ever true, so the button is visible exactly when cancel is hidden.
                AnalyzeButton.Visibility = (showScanButton || showReloadButton) ? Visibility.Visible : Visibility.Collapsed;
                
                AnalyzeButton.IsEnabled = showScanButton || showReloadButton;

                CancelButton.Visibility = showCancel ? Visibility.Visible : Visibility.Collapsed;
                CancelButton.IsEnabled = showCancel;
                
                // Update button text for DuplicatesList
                if (MainControlType == MainControlType.DuplicatesList && isDuplicateSearchInProgress != _lastDuplicateSearchState)
                {
                    // Texts change only when the search state differs from the last one seen.
                    // Because that state starts false, a first call with no search running leaves
                    // the texts as Init set them.
                    if (isDuplicateSearchInProgress)
                    {
                        // Set text immediately if search already started
                        CancelButton.Text = Properties.Resources.Duplicates_CancelButton;
                    }
                    else
                    {
                        // When search is finished, set appropriate texts
                        AnalyzeButton.Text = Properties.Resources.Duplicates_ScanButton;
                        CancelButton.Text = Properties.Resources.Command_CancelAnalysis;
                    }
                    _lastDuplicateSearchState = isDuplicateSearchInProgress;
                }
            }), DispatcherPriority.Background);
        }

        #endregion

        /// <summary>
        /// The duplicate search state from the previous SetButtonState run, compared against the
        /// current one to detect when a search starts or ends.
        /// </summary>
        private bool _lastDuplicateSearchState = false;

        private void SetButtonText(string text)
        {
            // Queued at Background priority, so the text is applied after the higher-priority work
            // already waiting on the dispatcher.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                AnalyzeButton.Text = text;
            }), DispatcherPriority.Background);
        }

        private void AnalyzeButton_Click(object sender, RoutedEventArgs e)
        {
            RunAnalysis(false);
        }

        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            RunAnalysis(true);
        }

        /// <summary>
        /// forceAnalysis is true only when the refresh button is clicked. Each branch disables the
        /// analyze button first, and it stays disabled until SetButtonState enables it again. The
        /// OpenFiles and DiskCleaner branches ignore forceAnalysis.
        /// </summary>
        private void RunAnalysis(bool forceAnalysis)
        {
            if (MainControlType == MainControlType.OpenFiles)
            {
                AnalyzeButton.IsEnabled = false;
                MainWindow.Instance?.DiskStatContent.OpenFilesControl.StartScan();
            }
            else if (MainControlType == MainControlType.DiskCleaner)
            {
                AnalyzeButton.IsEnabled = false;
                MainWindow.Instance?.DiskStatContent.DiskCleanerControl.StartScan();
            }
            else if (MainControlType == MainControlType.DuplicatesList)
            {
                AnalyzeButton.IsEnabled = false;
                
                var selectedFolder = MainWindow.Instance?.DiskStatContent?.SelectedFolder;
                // An already analyzed folder goes straight to duplicate finding. Otherwise a scan
                // is started with its third argument set to true, the same flag the generic branch
                // passes as startDuplicateSearch.
                if (selectedFolder?.IsFolderAnalyzed == true)
                {
                    // Volume already analyzed, just find duplicates
                    MainWindow.Instance?.DiskStatContent.FindDuplicates();
                }
                else
                {
                    // Volume not yet analyzed, need to scan it first
                    MainWindow.Instance?.StartScan(null, forceAnalysis, true, UseVolumeOrSubRoot);
                }
            }
            else
            {
                AnalyzeButton.IsEnabled = false;
                // DuplicatesList is handled by the branch above, so in this branch the flag is
                // true only for Duplicates.
                bool startDuplicateSearch = MainControlType == MainControlType.Duplicates || MainControlType == MainControlType.DuplicatesList;
                MainWindow.Instance?.StartScan(null, forceAnalysis, startDuplicateSearch, UseVolumeOrSubRoot);
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again when the control is re-attached, which simply queues the same
            // button text again.
            Init();
        }
    }
}
