/*
 * Drives a pane's command bar and menus: it sets which file, clipboard, mark, view, page and
 * result commands are shown and enabled for the current page and selection, builds the See more
 * menu and the main window's menus from those same buttons, and fits the toolbar into the row's
 * width. SetPageContext, UpdateResultLifecycle and UpdateEditMenu set each button's own state.
 * UpdateOverflow then measures the bar, repeats Decide until the demotions settle, and lets Apply
 * collapse whatever does not fit. Menus built later read this shared overflow state, so
 * BuildSeeMoreMenu and FillMainMenu refresh it first. Size and visibility changes funnel through
 * QueueOverflow into one Background update.
 */
using Microsoft.Win32;
using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.DiskCommander.LibEngine.DataStructures;
using MelsaRa.DiskCommander.LibUI.UI.Controls;
using MelsaRa.DiskCommander.LibUI.UI.Navigation;
using MelsaRa.DiskCommander.WinApp.Dialogs;
using MelsaRa.DiskCommander.WinApp.Helpers;
using MelsaRa.DiskCommander.WinApp.Licensing;
using MelsaRa.DiskCommander.WinApp.Logic;
using MelsaRa.DiskCommander.WinApp.Logic.Export;
using MelsaRa.DiskCommander.WinApp.Logic.Marking;
using MelsaRa.DiskCommander.WinApp.Logic.Navigation;
using MelsaRa.DiskCommander.WinApp.Logic.RemoteStorage;
using MelsaRa.DiskCommander.WinApp.Logic.Results;
using MelsaRa.DiskCommander.WinApp.Logic.Tools;
using MelsaRa.DiskCommander.WinApp.Main;
using MelsaRa.DiskCommander.WinApp.UI.MainControls;
using MelsaRa.Shared.Lib.Base.Online;
using MelsaRa.Shared.Lib.UI.Controls;
using MelsaRa.Shared.Lib.UI.Controls.Toolbar;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using MelsaRa.Shared.Lib.UI.Support;
using WpfCM = System.Windows.Controls.ContextMenu;

namespace MelsaRa.DiskCommander.WinApp.UI.Controls {
    /// <summary>
    /// Interaktionslogik für NavigationControl.xaml
    /// </summary>
    public partial class NavigationControl : UserControl {
        /// <summary>
        /// Read through MainWindow.Instance on every access, so it is null until the main window
        /// and its content exist; nearly every handler below uses ?. on it, and a click then does
        /// nothing.
        /// </summary>
        private Content? DiskCommanderContent {
            get {
                return MainWindow.Instance?.DiskCommanderContent;
            }
        }

        /// <summary>
        /// Null whenever the content is null; used as the fallback focus when no local drives
        /// object is available.
        /// </summary>
        private FileObject? SelectedFolder {
            get {
                return DiskCommanderContent?.SelectedFolder;
            }
        }

        /// The toolbar buttons that defer to the See more menu.
        private readonly List<ToolbarButton> _seeMoreCommands = new List<ToolbarButton>();

        /// Buttons whose command only the main menu offers, mapped to whether the command is visible.
        private readonly Dictionary<UIElement, bool> _menuOffered = new Dictionary<UIElement, bool>();

        /// The width each entry demoted to the See more menu had when it was demoted.
        private readonly Dictionary<UIElement, double> _overflowWidths = new Dictionary<UIElement, double>();

        /// Containers collapsed because nothing in them is shown on the bar.
        private readonly HashSet<UIElement> _overflowContainers = new HashSet<UIElement>();

        /// <summary>
        /// Filled by Apply with every entry that did not fit, in toolbar order and paired with its
        /// group. OverflowRuns turns it into one menu run per group, and OverflowCount and
        /// OverflowEntries read it.
        /// </summary>
        private readonly List<(ToolbarGroup Group, UIElement Entry)> _overflowOrder = new List<(ToolbarGroup Group, UIElement Entry)>();

        /// <summary>
        /// Set by SetPageContext: true only when the hosted page has commands and they go before
        /// the file commands. ApplyPageContext shows PageCommandsGroup from it.
        /// </summary>
        private bool _pageHasLeadingCommands;

        /// <summary>
        /// The trailing counterpart: true only when the page has commands and asks to be placed
        /// after the file commands.
        /// </summary>
        private bool _pageHasTrailingCommands;

        /// <summary>
        /// Set by ApplyPageContext. When false, UpdateViewModeMenu shows the font size icon on the
        /// View button, because no layout mode applies.
        /// </summary>
        private bool _hasFileList;

        /// <summary>
        /// True when every selected item is already covered by the marked set. MarkButton_Click
        /// passes its negation to MarkSelection, so the button unmarks exactly when it reads
        /// Unmark.
        /// </summary>
        private bool _markButtonUnmarks;

        /// <summary>
        /// Mirrors whether the clipboard and item groups are shown. UpdateOtherPaneCommands
        /// requires it along with a split view.
        /// </summary>
        private bool _otherPaneCommandsEditing;

        /// <summary>
        /// Has no button of its own. UpdateEditMenu computes it, and the Properties entries in the
        /// See more and File menus use it for their enablement.
        /// </summary>
        private bool _canShowProperties;

        /// <summary>
        /// True while the item command group is visible: the page lists items and its location is
        /// neither a mounted image nor a ghost drive.
        /// </summary>
        private bool _itemCommandsShown;

        /// <summary>
        /// True for the Search, Result, Analysis, Compare and Marked pages. It gates the file
        /// command groups and the selection entries of the menus.
        /// </summary>
        private bool _pageListsItems;

        /// <summary>
        /// A fallback until MeasureSeparator finds a measured separator. Decide charges it before
        /// every group after the first one that shows, and AvailableRowWidth reserves one for the
        /// See more separator.
        /// </summary>
        private double _separatorWidth = 9;

        /// <summary>
        /// The last measured width of the See more button. It is kept while the button is collapsed
        /// and its DesiredSize is 0, so its room stays reserved in AvailableRowWidth.
        /// </summary>
        private double _seeMoreWidth = 32;

        /// <summary>
        /// True while a Background update is pending. QueueOverflow returns early then, so any
        /// number of triggers within one dispatcher pass cause a single UpdateOverflow.
        /// </summary>
        private bool _overflowQueued;

        /// Controls that lose their room before the rest.
        private readonly HashSet<UIElement> _overflowFirst = new HashSet<UIElement>();

        /// Elements already watched for their visibility.
        private readonly HashSet<UIElement> _visibilityWatched = new HashSet<UIElement>();

        /// The last measured overhead of each container beyond the widths of its parts.
        private readonly Dictionary<object, double> _containerOverheads = new Dictionary<object, double>();

        /// <summary>
        /// The overflow hooks are attached before anything can queue an update. A change to the
        /// marked set posts UpdateEditMenu through BeginInvoke, so the Mark/Unmark label and the
        /// enablement are recomputed on the dispatcher after the change is complete.
        /// </summary>
        public NavigationControl() {
            InitializeComponent();
            InitializeOverflow();
            MarkedSet.Instance.Changed += (_, _) =>
                Dispatcher.BeginInvoke(UpdateEditMenu);
            InitFontSizeIcons();
        }

        /// <summary>
        /// Gives each font size entry a letter drawn at 15, 12 and 9 points, so the three entries
        /// preview their relative sizes.
        /// </summary>
        private void InitFontSizeIcons() {
            Menu_View_FontLarge.Icon = CreateFontSizeIcon(15);
            Menu_View_FontRegular.Icon = CreateFontSizeIcon(12);
            Menu_View_FontSmall.Icon = CreateFontSizeIcon(9);
        }

        private static TextBlock CreateFontSizeIcon(double size) {
            return new TextBlock {
                Text = "A",
                FontSize = size,
                FontWeight = FontWeights.SemiBold,
                Width = 16,
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        /// <summary>
        /// Returns null when the template key is not found in this control's resources, which
        /// leaves the menu item without an icon.
        /// </summary>
        private ContentControl? CreateViewIcon(string templateKey) {
            if (TryFindResource(templateKey) is not DataTemplate tmpl) return null;
            return new ContentControl {
                Width = 16,
                Height = 16,
                ContentTemplate = tmpl
            };
        }

        /// The commands of the page currently shown in the pane. Null when the page has none.
        internal MainControlHeader? HostedPageCommands { get; private set; }

        /// <summary>
        /// Hosts the page's commands in exactly one of two places: the trailing host when
        /// PlaceAfterFileCommands is true, otherwise the leading host. A null header clears both.
        /// The overflow is updated at once and again after layout, because newly hosted content has
        /// no measured size until the next layout pass.
        /// </summary>
        public void SetPageContext(NavigationId navId, MainControlHeader? pageCommands) {
            bool trailing = pageCommands?.PlaceAfterFileCommands == true;

            HostedPageCommands = pageCommands;
            var leading = trailing ? null : pageCommands;
            var after = trailing ? pageCommands : null;
            // Each host's content is written only when it actually changes.
            if (!ReferenceEquals(PageCommandHost.Content, leading)) {
                PageCommandHost.Content = leading;
            }

            if (!ReferenceEquals(PageTrailingCommandHost.Content, after)) {
                PageTrailingCommandHost.Content = after;
            }

            // A header without commands is still hosted, but neither group is shown. Example:
            // PlaceAfterFileCommands true with HasCommands false leaves both flags false, so both
            // groups collapse.
            bool has = pageCommands?.HasCommands == true;
            _pageHasLeadingCommands = has && !trailing;
            _pageHasTrailingCommands = has && trailing;
            ApplyPageContext(navId);
            UpdateOverflow();
            QueueOverflow();
        }

        /// <summary>
        /// Derives every page-dependent flag from the navigation id. Example: on Tools, listsItems
        /// is false but the file list flag is true, so the layout modes show while the clipboard
        /// and item groups stay hidden. On StartHome the whole View group collapses.
        /// </summary>
        private void ApplyPageContext(NavigationId navId) {
            bool listsItems =
                navId == NavigationId.Search ||
                navId == NavigationId.Result ||
                navId == NavigationId.Analysis ||
                navId == NavigationId.Compare ||
                navId == NavigationId.Marked;
            _pageListsItems = listsItems;
            // This must follow the assignment above, because UpdateFileCommandGroups reads
            // _pageListsItems.
            UpdateFileCommandGroups();
            bool showFileMenu = listsItems
                || navId == NavigationId.AnalyzeDisk
                || navId == NavigationId.Tools;
            bool showViewGroup = navId != NavigationId.StartHome;
            bool menuVisibility = showFileMenu
                && navId != NavigationId.Duplicates
                && navId != NavigationId.Change;
            _hasFileList = menuVisibility;

            Menu_View.Visibility = showViewGroup ? Visibility.Visible : Visibility.Collapsed;

            // The layout mode entries and their separator share one visibility. ViewModesMenu
            // later uses that separator as the boundary between layout and font size entries.
            var modeVisibility = menuVisibility ? Visibility.Visible : Visibility.Collapsed;
            Menu_View_Details.Visibility = modeVisibility;
            Menu_View_SmallTiles.Visibility = modeVisibility;
            Menu_View_MediumTiles.Visibility = modeVisibility;
            Menu_View_LargeTiles.Visibility = modeVisibility;
            Menu_View_Icons.Visibility = modeVisibility;
            Menu_View_LargePreview.Visibility = modeVisibility;
            Menu_View_EmbeddedFullPreview.Visibility = modeVisibility;
            Menu_View_ModeSeparator.Visibility = modeVisibility;

            PageCommandsGroup.Visibility = _pageHasLeadingCommands ? Visibility.Visible : Visibility.Collapsed;
            PageTrailingCommandsGroup.Visibility = _pageHasTrailingCommands ? Visibility.Visible : Visibility.Collapsed;

            // This runs last because UpdateViewModeIcons, called inside it, collapses the
            // non-Details modes for the ValnoLio edition after the visibilities set above.
            UpdateViewModeMenu();
        }

        internal void RefreshViewModeMenu() => UpdateViewModeMenu();

        /// <summary>
        /// The mode comes from the command pane when content exists. Otherwise the stored setting
        /// is parsed, and an empty or unknown value falls back to Details. The check marks, the
        /// View button icon and the font checks all follow from this one value.
        /// </summary>
        private void UpdateViewModeMenu() {
            var content = DiskCommanderContent;
            ViewMode viewMode;
            if (content == null) {
                viewMode = Enum.TryParse(SharedConfig.UserSettings.LastSelectedViewMode, out ViewMode mode)
                    ? mode
                    : ViewMode.Details;
            } else {
                viewMode = content.CommandPane.ViewMode;
            }

            Menu_View_Details.IsChecked = viewMode == ViewMode.Details;
            Menu_View_SmallTiles.IsChecked = viewMode == ViewMode.SmallTiles;
            Menu_View_MediumTiles.IsChecked = viewMode == ViewMode.MediumTiles;
            Menu_View_LargeTiles.IsChecked = viewMode == ViewMode.LargeTiles;
            Menu_View_Icons.IsChecked = viewMode == ViewMode.Icons;
            Menu_View_LargePreview.IsChecked = viewMode == ViewMode.LargePreview;
            Menu_View_EmbeddedFullPreview.IsChecked = viewMode == ViewMode.EmbeddedFullPreview;

            // Without a file list the menu offers only font sizes, so the button shows the font
            // size icon whatever the stored mode is.
            string icon;
            if (!_hasFileList) {
                icon = "ViewFontSizePath";
            } else {
                icon = viewMode switch {
                    ViewMode.SmallTiles => "ViewSmallIconsPath",
                    ViewMode.MediumTiles => "ViewMediumIconsPath",
                    ViewMode.LargeTiles => "ViewLargeIconsPath",
                    ViewMode.Icons => "ViewTilesPath",
                    ViewMode.LargePreview => "ViewExtraLargeIconsPath",
                    ViewMode.EmbeddedFullPreview => "ViewPreviewPanePath",
                    _ => "ViewDetailsPath",
                };
            }

            // If the template is missing, the button keeps its previous icon.
            if (TryFindResource(icon) is DataTemplate tmpl) {
                Menu_View_Icon.ContentTemplate = tmpl;
            }

            UpdateViewModeIcons();
            UpdateContentFontScaleMenu();
        }

        /// <summary>
        /// Exactly one font entry is checked when Current is one of the three scales, and none
        /// otherwise.
        /// </summary>
        private void UpdateContentFontScaleMenu() {
            var scale = ContentFontScaleManager.Current;
            Menu_View_FontSmall.IsChecked = scale == ContentFontScale.Small;
            Menu_View_FontRegular.IsChecked = scale == ContentFontScale.Regular;
            Menu_View_FontLarge.IsChecked = scale == ContentFontScale.Large;
        }

        /// <summary>
        /// Applies and persists the scale, then refreshes the check marks from
        /// ContentFontScaleManager.Current instead of assuming the click succeeded.
        /// </summary>
        private void SetContentFontScale(ContentFontScale scale) {
            ContentFontScaleManager.Apply(scale, persist: true);
            UpdateContentFontScaleMenu();
        }

        /// <summary>
        /// Details is never gated. Any other mode goes through FeatureGate, and when it is blocked
        /// the menu is still refreshed, so the check marks return to the mode that stays in effect.
        /// </summary>
        private void SetViewMode(ViewMode viewMode) {
            if (viewMode != ViewMode.Details &&
                FeatureGate.BlockedInFreeEdition(PremiumFeature.ViewModes)) {
                UpdateViewModeMenu();
                return;
            }

            DiskCommanderContent?.SetViewMode(viewMode);
            UpdateViewModeMenu();
        }

        /// <summary>
        /// Static, so it looks the template up in the application's resources rather than this
        /// control's. It returns null when the template is absent, and the item then has no icon.
        /// </summary>
        private static object? CreateMenuLockIcon() {
            if (Application.Current?.TryFindResource("PremiumLockPath") is not DataTemplate tmpl) {
                return null;
            }

            return new ContentControl {
                Width = 12,
                Height = 12,
                ContentTemplate = tmpl,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        private void UpdateViewModeIcons() {
            // Locked mode icons show the lock. The ValnoLio edition is never locked, but it has
            // those modes hidden below.
            bool locked = !Edition.HasPremiumFeatures && !Edition.IsValnoLio;

            // Details always gets its own icon, because SetViewMode never gates it.
            Menu_View_Details.Icon = CreateViewIcon("ViewDetailsPath");
            Menu_View_SmallTiles.Icon = locked ? CreateMenuLockIcon() : CreateViewIcon("ViewSmallIconsPath");
            Menu_View_MediumTiles.Icon = locked ? CreateMenuLockIcon() : CreateViewIcon("ViewMediumIconsPath");
            Menu_View_LargeTiles.Icon = locked ? CreateMenuLockIcon() : CreateViewIcon("ViewLargeIconsPath");
            Menu_View_Icons.Icon = locked ? CreateMenuLockIcon() : CreateViewIcon("ViewTilesPath");
            Menu_View_LargePreview.Icon = locked ? CreateMenuLockIcon() : CreateViewIcon("ViewExtraLargeIconsPath");
            Menu_View_EmbeddedFullPreview.Icon = locked ? CreateMenuLockIcon() : CreateViewIcon("ViewPreviewPanePath");

            // This runs after ApplyPageContext, so it hides the non-Details modes in the ValnoLio
            // edition even on pages with a file list.
            if (Edition.IsValnoLio) {
                Menu_View_SmallTiles.Visibility = Visibility.Collapsed;
                Menu_View_MediumTiles.Visibility = Visibility.Collapsed;
                Menu_View_LargeTiles.Visibility = Visibility.Collapsed;
                Menu_View_Icons.Visibility = Visibility.Collapsed;
                Menu_View_LargePreview.Visibility = Visibility.Collapsed;
                Menu_View_EmbeddedFullPreview.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Only reflects the state. The toggle's click asks the content to change it, and the
        /// content reports back through this method.
        /// </summary>
        internal void ShowNavigationPaneState(bool shown) {
            NavigationPaneToggle.IsChecked = shown;
        }

        private void NavigationPaneToggle_Click(object sender, RoutedEventArgs e) {
            DiskCommanderContent?.ToggleNavigationPane();
        }

        /// <summary>
        /// Besides reflecting the state, this refreshes the other-pane commands, whose visibility
        /// depends on the split view.
        /// </summary>
        internal void ShowSplitViewState(bool split) {
            SplitViewToggle.IsChecked = split;
            SplitViewToggle.Visibility = Edition.IsValnoLio
                ? Visibility.Collapsed
                : Visibility.Visible;
            UpdateOtherPaneCommands();
        }

        private void SplitViewToggle_Click(object sender, RoutedEventArgs e) {
            DiskCommanderContent?.ToggleSplitView();
        }

        /// <summary>
        /// Runs a full refresh and then lets the navigation bar update its back, forward and up
        /// buttons.
        /// </summary>
        public void Init() {
            Update();
            DiskCommanderContent?.NavigationBar.UpdateNavigationButtons();
        }

        private void UpdateViewMenu() => UpdateViewModeMenu();

        /// <summary>
        /// Follows one of two paths. On the Search page, enablement comes from the selected hits:
        /// with 3 hits selected and allowed false, Copy and Mark are enabled while Cut and Delete
        /// are not. Commands that need a folder are disabled, and the mark button always reads
        /// Mark.
        /// </summary>
        private void UpdateEditMenu() {
            var content = DiskCommanderContent;

            // On the Search page, actions apply to matching files rather than to folders
            if (content?.CommandDestination is ResultDestination { Kind: ResultKind.Search }) {
                var (count, allowed) = content.SearchControl.GetSelectedHitSummary();
                CopyButton.IsEnabled = count > 0;
                CutButton.IsEnabled = count > 0 && allowed;
                DeleteButton.IsEnabled = count > 0 && allowed;
                _canShowProperties = count > 0 && !content.SearchControl.IsAnyArchiveHitSelected;
                MarkButton.IsEnabled = count > 0;
                PasteButton.IsEnabled = false;
                NewFolderButton.IsEnabled = false;
                RenameButton.IsEnabled = false;
                CopyToOtherPaneButton.IsEnabled = false;
                MoveToOtherPaneButton.IsEnabled = false;
                SetMarkButtonMode(unmark: false);
                return;
            }

            // On every other page, each command needs a non-empty selection, every item must allow
            // it, and Files must allow it. A null selection makes the lifted comparison Count > 0
            // false.
            var selectedItems = SelectedItems;

            // Paste and New folder depend on the command folder, not on the selection.
            PasteButton.IsEnabled = content?.Files.CanPaste == true
                                    && (content.CommandFolder?.IsPasteAllowed ?? false);
            NewFolderButton.IsEnabled = content?.Files.CanCreateFolder == true
                                        && content.CommandFolder?.IsFolder == true
                                        && (content.CommandFolder?.IsNewFolderAllowed ?? false);
            CopyButton.IsEnabled = selectedItems?.Count > 0
                                   && selectedItems.All(p => p.IsCopyAllowed)
                                   && (content?.Files.CanCopy ?? false);
            CutButton.IsEnabled = selectedItems?.Count > 0
                                  && selectedItems.All(p => p.IsCutAllowed)
                                  && (content?.Files.CanCut ?? false);
            DeleteButton.IsEnabled = selectedItems?.Count > 0
                                     && selectedItems.All(p => p.IsDeleteAllowed)
                                     && (content?.Files.CanDelete ?? false);
            CopyToOtherPaneButton.IsEnabled = content?.Files.CanCopyToOtherPane(selectedItems) ?? false;
            MoveToOtherPaneButton.IsEnabled = content?.Files.CanMoveToOtherPane(selectedItems) ?? false;
            // Refreshes the labels and tooltips of the other-pane buttons whose enablement was
            // just set.
            UpdateOtherPaneCommands();
            _canShowProperties = selectedItems?.Count > 0
                                 && selectedItems.All(p => p.IsPropertiesAllowed)
                                 && (content?.Files.CanShowProperties ?? false);
            // Rename needs exactly one item and an active files control, because
            // RenameButton_Click starts an in-place edit in that control.
            RenameButton.IsEnabled = selectedItems?.Count == 1
                                     && selectedItems.All(p => p.IsRenameAllowed)
                                     && content?.Files.CanRename == true
                                     && content?.GetActiveFilesControl() != null;

            // The button unmarks only when the selection is non-empty and every item is already
            // covered. Example: with two items selected and one marked, it reads Mark.
            bool hasSelectedItems = selectedItems?.Count > 0;
            MarkButton.IsEnabled = hasSelectedItems;
            SetMarkButtonMode(hasSelectedItems
                              && selectedItems!.All(p => MarkedSet.Instance.Covers(p)));
        }

        /// <summary>
        /// Sets the flag, label and icon together. The icon is left unchanged when the template is
        /// missing.
        /// </summary>
        private void SetMarkButtonMode(bool unmark) {
            _markButtonUnmarks = unmark;
            MarkButton.Text = unmark ? Properties.Resources.Menu_Unmark : Properties.Resources.Menu_Mark;
            if (TryFindResource(unmark ? "CmdRemoveSelectionPath" : "SelectPath") is DataTemplate tmpl) {
                MarkButton.Icon = tmpl;
            }
        }

        private void UpdateDuplicatesMenu() {
        }

        private void UpdateBatchProcessingMenu() {
        }

        /// <summary>
        /// Refreshes the view menu, the optional navigation items and the edit commands, in that
        /// order.
        /// </summary>
        public void Update() {
            UpdateViewMenu();
            DiskCommanderContent?.UpdateOptionalNavigationItems();
            UpdateEditMenu();
            UpdateDuplicatesMenu();
            UpdateBatchProcessingMenu();
        }

        /// <summary>
        /// Opens the button's own context menu below it, but only when at least one MenuItem in it
        /// is visible and it is not already open. Separators and other children do not count as
        /// visible items.
        /// </summary>
        private void MenuButton_Click(object sender, RoutedEventArgs e) {
            if (sender is not Button button) return;

            bool hasVisibleItems = false;
            foreach (var item in button.ContextMenu.Items) {
                if (item != null && item is MenuItem menuItem && menuItem.Visibility == Visibility.Visible) {
                    hasVisibleItems = true;
                    break;
                }
            }

            if (hasVisibleItems && !button.ContextMenu.IsOpen) {
                button.ContextMenu.IsEnabled = true;
                button.ContextMenu.PlacementTarget = sender as Button;
                button.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                button.ContextMenu.IsOpen = true;
            }
        }

        /// <summary>
        /// Closing the main window ends the session. Nothing happens before the window exists.
        /// </summary>
        private void Menu_File_Exit_Click(object sender, RoutedEventArgs e) {
            MainWindow.Instance?.Close();
        }

        /// <summary>
        /// Responsible for get all selected items in the control
        /// </summary>
        private FileObjectCollection? SelectedItems {
            // On the Search page the selection is the hit file objects. Elsewhere it comes from
            // the grid, and only when it reports selected items. Null stands for nothing selected,
            // and callers treat it that way.
            get {
                if (DiskCommanderContent?.CommandDestination is ResultDestination { Kind: ResultKind.Search }) {
                    return DiskCommanderContent.SearchControl.GetSelectedFileObjects();
                }

                if (DiskCommanderContent?.HasSelectedGridItems == true) {
                    return DiskCommanderContent?.SelectedDataGrid?.SelectedItemsClean;
                }

                return null;
            }
        }

        /// <summary>
        /// Shows the copy and move buttons only in a split view while the file commands are shown,
        /// and never in the ValnoLio edition. Their labels point toward the other pane, and their
        /// tooltips name its folder.
        /// </summary>
        internal void UpdateOtherPaneCommands() {
            var content = DiskCommanderContent;
            // The other-pane commands need a split view and file commands shown, and never appear
            // in the ValnoLio edition.
            bool visible = content?.IsSplitView == true && _otherPaneCommandsEditing
                           && !Edition.IsValnoLio;
            OtherPaneCommands.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            if (!visible) {
                return;
            }

            // Content is non-null here because visible required IsSplitView on it. An active
            // secondary pane gets a left arrow, the primary a right arrow.
            string prefix = content!.ActivePane == FilePane.Secondary ? "← " : "→ ";
            CopyToOtherPaneButton.Text = prefix + Properties.Resources.Toolbar_OtherPane_Copy;
            MoveToOtherPaneButton.Text = prefix + Properties.Resources.Toolbar_OtherPane_Move;
            // When the other pane has no folder, both tooltips switch to the no-target text
            // instead of formatting a path.
            string? otherFolder = content.OtherPaneFolder?.FullPath;
            CopyToOtherPaneButton.ToolTip = otherFolder == null
                ? Properties.Resources.Toolbar_OtherPane_NoTarget_Tip
                : string.Format(System.Globalization.CultureInfo.CurrentCulture,
                                Properties.Resources.Toolbar_OtherPane_Copy_Tip, otherFolder);
            MoveToOtherPaneButton.ToolTip = otherFolder == null
                ? Properties.Resources.Toolbar_OtherPane_NoTarget_Tip
                : string.Format(System.Globalization.CultureInfo.CurrentCulture,
                                Properties.Resources.Toolbar_OtherPane_Move_Tip, otherFolder);
        }

        private void CopyToOtherPaneButton_Click(object sender, RoutedEventArgs e) => ToOtherPane(move: false);
        private void MoveToOtherPaneButton_Click(object sender, RoutedEventArgs e) => ToOtherPane(move: true);

        /// <summary>
        /// Passes the current selection, which may be null. Enablement was already decided in
        /// UpdateEditMenu through CanCopyToOtherPane and CanMoveToOtherPane.
        /// </summary>
        internal void ToOtherPane(bool move) {
            if (move) {
                DiskCommanderContent?.Files.MoveToOtherPane(SelectedItems);
            } else {
                DiskCommanderContent?.Files.CopyToOtherPane(SelectedItems);
            }
        }

        private void CutButton_Click(object sender, RoutedEventArgs e) {
            DiskCommanderContent?.Files.Cut(SelectedItems);
        }

        private void CopyButton_Click(object sender, RoutedEventArgs e) {
            DiskCommanderContent?.Files.Copy(SelectedItems);
        }

        private void PasteButton_Click(object sender, RoutedEventArgs e) {
            DiskCommanderContent?.Files.Paste();
        }

        /// <summary>
        /// Opening the Edit submenu runs a full Update, so its entries reflect the selection at
        /// that moment.
        /// </summary>
        private void Menu_Edit_SubmenuOpened(object sender, RoutedEventArgs e) {
            Update();
        }

        public void OpenSettingsDialog() => OpenSettingsDialog(null);

        /// <summary>
        /// Does nothing without a main window. When the dialog is confirmed, the new settings
        /// replace the old ones and are saved before any follow-up runs, so each follow-up reads
        /// the saved values. Each follow-up runs only for the change the dialog reports.
        /// </summary>
        public void OpenSettingsDialog(string? initialPage) {
            if (MainWindow.Instance == null) {
                return;
            }

            var result = AppSettingsDialog.Show(MainWindow.Instance, SharedConfig.UserSettings, initialPage);
            if (result.Confirmed) {
                SharedConfig.UserSettings = result.NewUserSettings;
                SharedConfig.UserSettings.Save(true);

                MainWindow.Instance.SettingsUpdatedCallback();
                if (result.HomeFoldersChanged) {
                    HomeFolders.Refresh();
                }

                // A language change refreshes the tool cards and restarts the app. The app view
                // mode switch runs only when the language did not change.
                if (result.LanguageChanged) {
                    UICulture.SetCurrentCulture(SharedConfig.UserSettings.LanguageCulture);
                    DiskCommanderContent?.ToolsPageIfBuilt?.RefreshCards();
                    ((App)Application.Current).RestartApp();
                } else if (result.AppViewModeChanged) {
                    MainWindow.Instance?.ToggleResourceSheme();
                }

                if (result.RefreshOfDrivesRequired) {
                    MainWindow.Instance?.UpdateDrives();
                }

                if (result.RemoteStoragesChanged) {
                    MainWindow.Instance?.UpdateRemoteStorages();
                }

                // A view refresh redraws the file objects, applies the stored pane and home page
                // settings, and then recomputes the commands.
                if (result.RefreshOfViewRequired) {
                    FileObject.RefreshView();
                    DiskCommanderContent?.ShowNavigationPane(SharedConfig.UserSettings.ShowNavigationPane);
                    DiskCommanderContent?.ApplyHomePageVisibility();
                    Update();
                }

                if (result.TreeSyncRequired) {
                    DiskCommanderContent?.SyncTreeWithSelectedFolder();
                }

                // These two run after every confirmed dialog, whatever changed.
                DiskCommanderContent?.DuplicatesWizardControlIfBuilt?.RefreshFromSettings();
                DiskCommanderContent?.ApplyElevationHintSetting();
            }
        }

        private void HelpButton_Click(object sender, RoutedEventArgs e) {
            GoID.OpenHelpID();
        }

        private void DeleteButton_Click(object sender, RoutedEventArgs e) {
            DiskCommanderContent?.Files.Delete(SelectedItems);
        }

        private void RenameButton_Click(object sender, RoutedEventArgs e) {
            DiskCommanderContent?.GetActiveFilesControl()?.StartInplaceRenameForSelectedItem();
        }

        private void NewFolderButton_Click(object sender, RoutedEventArgs e) {
            DiskCommanderContent?.Files.NewFolder();
        }

        private void ShowProperties() {
            DiskCommanderContent?.Files.ShowProperties(SelectedItems);
        }

        /// <summary>
        /// Passes true to mark while the button reads Mark, and false to unmark while it reads
        /// Unmark.
        /// </summary>
        private void MarkButton_Click(object sender, RoutedEventArgs e) {
            DiskCommanderContent?.MarkSelection(!_markButtonUnmarks);
        }

        private void FindDuplicatesButton_Click(object sender, RoutedEventArgs e) {
            DiskCommanderContent?.FindDuplicatesFromKeyboard();
        }

        private void FindOwnDuplicatesButton_Click(object sender, RoutedEventArgs e) {
            DiskCommanderContent?.FindOwnFilesDuplicates();
        }

        /// <summary>
        /// Goes through NavigateToVerb, which sends Analysis to its own Free Up Space screen
        /// instead of the result registry.
        /// </summary>
        private void FreeUpSpaceVerbButton_Click(object sender, RoutedEventArgs e) {
            NavigateToVerb(ResultKind.Analysis);
        }

        /// <summary>
        /// The menu is built fresh on each click. Its entries depend on the disk image setting and
        /// the edition. The lock icon only marks an entry in the free edition; the entry stays
        /// enabled. The menu opens only when it has at least one entry.
        /// </summary>
        private void OpenButton_Click(object sender, RoutedEventArgs e) {
            var content = DiskCommanderContent;
            if (content == null) return;

            var menu = new ContextMenu();
            PlaceUnder(menu, OpenButton);

            bool locked = !Edition.HasPremiumFeatures && !Edition.IsValnoLio;

            if (SharedConfig.EnableDiskImageSupport) {
                var open = new MenuItem {
                    Header = Properties.Resources.Pane_OpenBackup,
                    ToolTip = Properties.Resources.Pane_OpenBackup_ToolTip,
                    Icon = locked ? CreateMenuLockIcon() : null
                };
                open.Click += (_, _) => content.OpenBackup();
                menu.Items.Add(open);
            }

            if (!Edition.IsValnoLio) {
                var openKept = new MenuItem {
                    Header = Properties.Resources.Pane_OpenKept,
                    ToolTip = Properties.Resources.Pane_OpenKept_ToolTip,
                    Icon = locked ? CreateMenuLockIcon() : null
                };
                openKept.Click += (_, _) => content.OpenKeptResult();
                menu.Items.Add(openKept);
            }

            if (menu.Items.Count > 0) menu.IsOpen = true;
        }

        /// <summary>
        /// The network drive entry is always added, so this menu always has something to open. The
        /// drive list is refreshed only when the dialog reports success.
        /// </summary>
        private void ConnectButton_Click(object sender, RoutedEventArgs e) {
            var menu = new ContextMenu();
            PlaceUnder(menu, ConnectButton);

            bool locked = !Edition.HasPremiumFeatures && !Edition.IsValnoLio;

            if (!Edition.IsValnoLio) {
                var connectStorage = new MenuItem {
                    Header = Properties.Resources.RemoteStorage_Connect,
                    ToolTip = Properties.Resources.RemoteStorage_Connect_ToolTip,
                    Icon = locked ? CreateMenuLockIcon() : null
                };
                connectStorage.Click += (_, _) => RemoteStorageCommands.Add();
                menu.Items.Add(connectStorage);
            }

            var mapped = new MenuItem {
                Header = Properties.Resources.Toolbar_ConnectNetworkDrive,
                ToolTip = Properties.Resources.Toolbar_ConnectNetworkDrive_ToolTip
            };
            mapped.Click += (_, _) => {
                if (NetworkDriveDialog.Show(Window.GetWindow(this))) {
                    MainWindow.Instance?.UpdateDrives();
                }
            };
            menu.Items.Add(mapped);

            menu.IsOpen = true;
        }

        /// <summary>
        /// Iterates a snapshot of the archived results, giving one entry per descriptor that
        /// restores it. With none, the submenu is disabled and explains why; SetShowOnDisabled lets
        /// that tooltip appear on the disabled item.
        /// </summary>
        private MenuItem BuildRecentlySavedMenu(Content? content) {
            var recently = new MenuItem {
                Name = "SeeMore_RecentlySaved",
                Header = Properties.Resources.SeeMore_RecentlySaved
            };
            foreach (var descriptor in SavedResultStore.Archived.ToList()) {
                var item = Main.Content.SubmenuItem(SavedResultStore.LabelOf(descriptor));
                item.Click += (_, _) => content?.RestoreArchived(descriptor);
                recently.Items.Add(item);
            }

            recently.IsEnabled = recently.Items.Count > 0;
            recently.ToolTip = recently.IsEnabled
                ? null
                : Properties.Resources.SeeMore_RecentlySaved_None;
            ToolTipService.SetShowOnDisabled(recently, true);
            return recently;
        }

        /// <summary>
        /// The menu is built on every click, so it always reflects the overflow at that moment. It
        /// opens only when it has entries.
        /// </summary>
        private void SeeMoreButton_Click(object sender, RoutedEventArgs e) {
            var menu = BuildSeeMoreMenu();
            if (menu.Items.Count > 0) menu.IsOpen = true;
        }

        /// <summary>The button's menu, with every currently overflowing entry and the permanent menus.</summary>
        internal WpfCM BuildSeeMoreMenu() {
            UpdateOverflow();
            var menu = new WpfCM { PlacementTarget = SeeMoreButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
            var content = DiskCommanderContent;
            bool locked = !Edition.HasPremiumFeatures && !Edition.IsValnoLio;

            // One group's entries live in one run; the group's separator marks the run
            var runs = OverflowRuns();
            // OfType drops the nulls ProxyFor returns for entries that are neither buttons nor
            // menu items.
            var commands = _seeMoreCommands
                .Select(ProxyFor)
                .OfType<MenuItem>()
                .ToList();
            if (commands.Count > 0) runs.Insert(0, commands);

            // Headers of the entries already in the menu, so the fixed entries below do not repeat them
            var overflowed = runs
                .SelectMany(run => run)
                .Select(item => NameOf(item))
                .ToHashSet();

            // Compares headers with the mnemonic underscore removed on both sides, as NameOf does.
            // Example: a demoted "Sel_ect" and a resource "Sel_ect" both become "Select", so the
            // fixed entry is skipped.
            bool NotOffered(string header) => !overflowed.Contains(header.Replace("_", string.Empty));

            // With a main menu, the fixed entries below live there instead
            if (HasMainMenu) {
                AddRuns(menu, runs);
                return menu;
            }

            // Sorting is a permanent entry of its own run when there is no main menu.
            runs.Add(new List<MenuItem> { BuildSortMenu() });

            var filesRun = new List<MenuItem>();
            if (!Edition.IsValnoLio) {
                // Where the location cannot have files in use, the entry stays but is disabled,
                // and its tooltip switches to the not-here text.
                bool canRun = CanRunFilesInUseOn(FilesInUseLocation());
                var filesInUse = SeeMoreItem("SeeMore_FilesInUse", Properties.Resources.TabItem_OpenFiles,
                    RunFilesInUse, canRun,
                    locked ? CreateMenuLockIcon()
                           : ArtworkIcon("system"),
                    canRun
                        ? Properties.Resources.Toolbar_FilesInUse_ToolTip
                        : Properties.Resources.Toolbar_FilesInUse_NotHere_ToolTip);
                ToolTipService.SetShowOnDisabled(filesInUse, true);
                filesRun.Add(filesInUse);
                if (SharedConfig.UserSettings.EnableFileChangeLog) {
                    filesRun.Add(SeeMoreItem("SeeMore_ChangeLog", Properties.Resources.TabItem_FileChangeLog,
                        () => content?.Navigate(new ToolDestination(ToolKind.FileChangeLog)),
                        icon: locked ? CreateMenuLockIcon()
                                     : ArtworkIcon("tasks")));
                }

                filesRun.Add(BuildRecentlySavedMenu(content));
            }

            runs.Add(filesRun);

            var selectionRun = new List<MenuItem>();
            // Selection entries appear only on pages that list items. When the grid is null,
            // hasItems is false and Select all and Invert are disabled.
            if (_pageListsItems && content != null) {
                bool hasItems = content.SelectableGrid?.Items.Count > 0;
                if (NotOffered(Properties.Resources.Toolbar_CopyPath)) selectionRun.Add(
                    SeeMoreItem("SeeMore_CopyPath", Properties.Resources.Toolbar_CopyPath, content.CopySelectedPaths, icon: ResourceIcon("CmdCopyPath")));
                if (NotOffered(Properties.Resources.Menu_SelectAll)) selectionRun.Add(
                    SeeMoreItem("SeeMore_SelectAll", Properties.Resources.Menu_SelectAll, content.SelectAllRows, hasItems, gesture: "Ctrl+A"));
                if (NotOffered(Properties.Resources.Menu_InvertSelection)) selectionRun.Add(
                    SeeMoreItem("SeeMore_InvertSelection", Properties.Resources.Menu_InvertSelection, content.InvertRowSelection, hasItems));
                // Properties appears only while the item commands are shown and Files allows it at
                // all. Its enablement then comes from the selection check in UpdateEditMenu.
                if (_itemCommandsShown) {
                    if (content?.Files.CanShowProperties ?? false) {
                        if (NotOffered(Properties.Resources.Menu_Edit_Properties)) selectionRun.Add(
                            SeeMoreItem("SeeMore_Properties", Properties.Resources.Menu_Edit_Properties, ShowProperties, _canShowProperties, ResourceIcon("PropertiesPath")));
                    }
                }
            }

            runs.Add(selectionRun);

            // Settings and About are always present. Upgrade is added only for the free edition
            // outside ValnoLio.
            var appRun = new List<MenuItem> {
                SeeMoreItem("SeeMore_Settings", Shared.Lib.UI.Properties.Resources.VerticalTabControl_Settings,
                    () => OpenSettingsDialog(), icon: ArtworkIcon("settings")),
                SeeMoreItem("SeeMore_About", Shared.Lib.UI.Properties.Resources.VerticalTabControl_About,
                    () => MainWindow.Instance?.OpenAboutDialog(), icon: ArtworkIcon("info"))
            };
            if (!Edition.HasPremiumFeatures && !Edition.IsValnoLio) {
                appRun.Add(SeeMoreItem("SeeMore_Upgrade", Properties.Resources.Pane_Upgrade,
                    () => PremiumDialog.Create().ShowDialog()));
            }

            runs.Add(appRun);
            AddRuns(menu, runs);
            return menu;
        }

        /// Adds the non-empty runs with a separator between them.
        private static void AddRuns(ItemsControl menu, List<List<MenuItem>> runs) {
            foreach (var run in runs.Where(r => r.Count > 0)) {
                if (menu.Items.Count > 0) menu.Items.Add(new Separator());
                foreach (var item in run) menu.Items.Add(item);
            }
        }

        /// <summary>
        /// A null gesture becomes an empty string. The item's Name is set so it can be found by
        /// name.
        /// </summary>
        private static MenuItem SeeMoreItem(string name, string header, Action run, bool isEnabled = true,
                                            object? icon = null, string? toolTip = null,
                                            string? gesture = null) {
            var item = new MenuItem {
                Name = name,
                Header = header,
                InputGestureText = gesture ?? string.Empty,
                ToolTip = toolTip,
                IsEnabled = isEnabled,
                Icon = icon
            };
            item.Click += (_, _) => run();
            return item;
        }

        /// The menu key of an entry, the header with its mnemonic underscore removed.
        private static string NameOf(MenuItem item) {
            return item.Header?.ToString()?.Replace("_", string.Empty) ?? string.Empty;
        }

        /// A menu icon from the navigation artwork folder.
        private static System.Windows.Controls.Image ArtworkIcon(string name) {
            return new System.Windows.Controls.Image {
                Width = 16,
                Height = 16,
                Source = new System.Windows.Media.Imaging.BitmapImage(
                    new System.Uri("pack://application:,,,/Resources/artwork/navigation/" + name + ".png"))
            };
        }

        /// <summary>
        /// Returns null when the template is missing. The icon host is not focusable, so keyboard
        /// focus stays on the menu item.
        /// </summary>
        private object? ResourceIcon(string key) {
            if (TryFindResource(key) is not DataTemplate template) return null;
            return new ContentControl { ContentTemplate = template, Width = 16, Height = 16, Focusable = false };
        }

        /// <summary>
        /// Removes the mounted image volume of the current folder. The value may be null when the
        /// folder is not on a mounted image.
        /// </summary>
        private void CloseBackupButton_Click(object sender, RoutedEventArgs e) {
            MainWindow.Instance?.RemoveFile(DiskCommanderContent?.CommandFolder?.MountedImageVolume);
        }

        private void RestoreToButton_Click(object sender, RoutedEventArgs e) {
            DiskCommanderContent?.RestoreTo();
        }

        private void RestoreToOriginalButton_Click(object sender, RoutedEventArgs e) {
            DiskCommanderContent?.RestoreToOriginal();
        }

        private void RememberDriveButton_Click(object sender, RoutedEventArgs e) {
            DiskCommanderContent?.RememberDrive();
        }

        private void UpdateWhenConnectedButton_Click(object sender, RoutedEventArgs e) {
            DiskCommanderContent?.ToggleUpdateWhenConnected();
        }

        private void ForgetDriveButton_Click(object sender, RoutedEventArgs e) {
            DiskCommanderContent?.ForgetDrive();
        }

        /// <summary>
        /// Picks the place like NavigateToVerb does. Secondary pane active or any page but home:
        /// the command folder. Home in the primary pane: all local drives, or the selected folder
        /// when those are unavailable. CSV is always enabled here.
        /// </summary>
        private void ReportVerbButton_Click(object sender, RoutedEventArgs e) {
            var content = DiskCommanderContent;
            if (content == null) return;

            // The active location, or all local drives on the home page
            FileObject? place = content.IsSecondaryActive || content.CurrentDestination is not HomeDestination
                ? content.CommandFolder
                : FileObject.LocalDrives ?? SelectedFolder;
            OpenReportMenu(ReportVerbButton, content, format => content.Exports.WriteSpaceReport(place, format),
                           csvEnabled: true);
        }

        /// Opens the report format menu under a button: HTML, PDF, CSV and, with a visual, PNG. `more`
        /// adds further entries after a separator.
        internal static void OpenReportMenu(
            FrameworkElement target,
            Content content,
            Action<ReportFormat> write,
            bool csvEnabled,
            bool reportEnabled = true,
            Action? csvInstead = null,
            FrameworkElement? visual = null,
            string? visualTitle = null,
            IReadOnlyList<MenuItem>? more = null) {
            // Adds entries in a fixed order: HTML, PDF, CSV, PNG only when a visual is given, then
            // a separator and the extra entries. reportEnabled disables HTML and PDF but not CSV.
            // The menu opens under the target, or at the mouse when the target is not visible.
            var menu = new ContextMenu();
            PlaceUnder(menu, target);

            var html = new MenuItem {
                Header = Properties.Resources.Export_HtmlReport,
                IsEnabled = reportEnabled
            };
            html.Click += (_, _) => write(ReportFormat.Html);
            menu.Items.Add(html);

            var pdf = new MenuItem {
                Header = Properties.Resources.Export_PdfReport,
                IsEnabled = reportEnabled
            };
            // In the free edition, PDF carries a badge icon with the premium tooltip. The entry
            // itself stays enabled.
            if (!Edition.HasPremiumFeatures && !Edition.IsValnoLio) {
                pdf.Icon = new TextBlock {
                    Text = "\uE72E",
                    FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
                    FontSize = 11,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    ToolTip = Shared.Lib.UI.Properties.Resources.PremiumDialog_Badge
                };
            }

            pdf.Click += (_, _) => write(ReportFormat.Pdf);
            menu.Items.Add(pdf);

            var csv = new MenuItem {
                Header = Properties.Resources.Export_Csv,
                IsEnabled = csvEnabled
            };
            // A csvInstead action replaces the CSV write entirely; otherwise the same writer is
            // called with the CSV format.
            csv.Click += (_, _) => {
                if (csvInstead != null) {
                    csvInstead();
                } else {
                    write(ReportFormat.Csv);
                }
            };
            menu.Items.Add(csv);

            if (visual != null) {
                var png = new MenuItem { Header = Properties.Resources.Export_Png };
                png.Click += (_, _) => content.Exports.ExportVisualAsPng(visual, visualTitle);
                menu.Items.Add(png);
            }

            // The separator is added only together with at least one extra entry.
            if (more is not null && more.Count > 0) {
                menu.Items.Add(new Separator());
                foreach (var item in more) {
                    menu.Items.Add(item);
                }
            }

            menu.IsOpen = true;
        }

        /// <summary>
        /// Returns without a prompt where the location cannot have files in use. Otherwise the
        /// feature gate either runs the navigation or prompts for an upgrade.
        /// </summary>
        internal void RunFilesInUse() {
            if (!CanRunFilesInUseOn(FilesInUseLocation())) return;

            FeatureGate.RunOrPromptUpgrade(PremiumFeature.OpenFiles,
                                          () => NavigateToVerb(ResultKind.FilesInUse));
        }

        /// <summary>
        /// Home page: all local drives, or the command folder when those are unavailable. Every
        /// other destination: the command folder.
        /// </summary>
        private FileObject? FilesInUseLocation() {
            // On the home page, all local drives
            return DiskCommanderContent?.CommandDestination is HomeDestination
                ? (FileObject.LocalDrives ?? DiskCommanderContent.CommandFolder)
                : DiskCommanderContent?.CommandFolder;
        }

        /// <summary>
        /// A null location counts as allowed, so the command stays available when there is no
        /// folder.
        /// </summary>
        internal static bool CanRunFilesInUseOn(FileObject? location) {
            return location == null || location.CanHaveFilesInUse;
        }

        /// <summary>
        /// Shows the result lifecycle group and its close group only on result destinations, then
        /// reapplies the command bar for that destination.
        /// </summary>
        internal void UpdateResultLifecycle(Destination? destination) {
            bool isResult = destination is ResultDestination;
            ResultLifecycle.Visibility = isResult
                ? Visibility.Visible
                : Visibility.Collapsed;
            ResultCloseGroup.Visibility = ResultLifecycle.Visibility;
            ApplyCommandBar();
        }

        /// <summary>
        /// For each command state with a button, one of three cases applies. A menu-only command,
        /// when a main menu exists, is collapsed and recorded in _menuOffered with its wanted
        /// visibility. A command that stays in See more is collapsed and listed. Any other command
        /// shows as its state says. Example: visible and menu-only leads to collapsed, _menuOffered
        /// true, main menu entry enabled.
        /// </summary>
        private void ApplyCommandBar() {
            // Rebuilt on each call, so a command that no longer stays in See more disappears from
            // that menu.
            _seeMoreCommands.Clear();
            foreach (var state in CommandBarModel.For(DiskCommanderContent?.CommandDestination, CurrentResult())) {
                var button = ButtonFor(state.Command);
                if (button == null) continue;

                button.Text = state.Text;
                button.IsEnabled = state.IsEnabled;
                bool verbOffered = state.IsInMenuOnly && HasMainMenu;
                if (verbOffered) {
                    _menuOffered[button] = state.IsVisible;
                } else {
                    _menuOffered.Remove(button);
                }

                bool seeMore = !verbOffered && state.IsVisible && state.StaysInSeeMore;
                if (seeMore) _seeMoreCommands.Add(button);
                button.Visibility = state.IsVisible && !seeMore && !verbOffered ? Visibility.Visible : Visibility.Collapsed;
                // A command that may go to See more but does not stay there is only flagged to
                // lose its room first when the bar is short.
                SetOverflowFirst(button, !verbOffered && state.IsVisible && state.IsInSeeMore && !seeMore);

                // Destructive wins over primary, so a command that is both gets the critical
                // emphasis.
                button.Emphasis =
                    state.IsDestructive ? ToolbarButtonEmphasis.Critical :
                    state.IsPrimary ? ToolbarButtonEmphasis.Primary :
                    ToolbarButtonEmphasis.Neutral;

                // The icon changes only when the state names a key and the template is found.
                // Otherwise the button keeps its current icon.
                if (state.IconKey is not null) {
                    if (TryFindResource(state.IconKey) is DataTemplate icon) {
                        button.Icon = icon;
                    }
                }
            }

            // Updating the overflow now and again after layout picks up both the current sizes and
            // the sizes the changed buttons get once measured.
            UpdateFileCommandGroups();
            UpdateOverflow();
            QueueOverflow();
        }

        /// <summary>
        /// Reads the location from the command destination. On a mounted image or a ghost drive the
        /// clipboard and item groups are hidden even on pages that list items, while the mark group
        /// depends only on the page. Example: Search on a mounted image hides the clipboard group
        /// but keeps Mark.
        /// </summary>
        private void UpdateFileCommandGroups() {
            var menuDestination = DiskCommanderContent?.CommandDestination;
            var location = menuDestination switch {
                LocationDestination locationDestination => locationDestination.Target,
                ResultDestination result => result.Target,
                _ => null
            };
            bool isMountedImage = location?.MountedImageVolume != null;
            bool isGhostDrive = RememberedDriveStore.GhostVolumeOf(location) != null;
            var visible = _pageListsItems && !isMountedImage && !isGhostDrive ? Visibility.Visible : Visibility.Collapsed;
            _itemCommandsShown = visible == Visibility.Visible;
            ClipboardCommands.Visibility = visible;
            ItemCommands.Visibility = visible;
            _otherPaneCommandsEditing = visible == Visibility.Visible;
            UpdateOtherPaneCommands();
            MarkCommands.Visibility = _pageListsItems ? Visibility.Visible : Visibility.Collapsed;

            // A search and an analysis chart have no folder to create in or paste into
            var resultDestination = DiskCommanderContent?.CommandDestination as ResultDestination;
            // Search hides New folder, Paste and Rename. A tree map or sunburst analysis hides New
            // folder and Paste, keeps Rename, and flags it to lose its room first.
            bool isSearch = resultDestination is { Kind: ResultKind.Search };
            bool isChart = resultDestination is { Kind: ResultKind.Analysis } and
                           { Lens: AnalysisLens.TreeMap or AnalysisLens.Sunburst };
            bool placementFixed = isSearch || isChart;
            var nameVisibility = placementFixed ? Visibility.Collapsed : Visibility.Visible;
            NewFolderButton.Visibility = nameVisibility;
            PasteButton.Visibility = nameVisibility;
            RenameButton.Visibility = isSearch
                ? Visibility.Collapsed
                : Visibility.Visible;
            SetOverflowFirst(RenameButton, isChart);
        }

        /// <summary>
        /// Commands without a button here return null, and ApplyCommandBar skips them.
        /// </summary>
        private ToolbarButton? ButtonFor(ShellCommand command) => command switch {
            ShellCommand.FreeUpSpace => FreeUpSpaceVerbButton,
            ShellCommand.FindDuplicates => FindDuplicatesButton,
            ShellCommand.FindOwnDuplicates => FindOwnDuplicatesButton,
            ShellCommand.Report => ReportVerbButton,
            ShellCommand.CloseBackup => CloseBackupButton,
            ShellCommand.RestoreTo => RestoreToButton,
            ShellCommand.RestoreToOriginal => RestoreToOriginalButton,
            ShellCommand.RememberDrive => RememberDriveButton,
            ShellCommand.UpdateWhenConnected => UpdateWhenConnectedButton,
            ShellCommand.ForgetDrive => ForgetDriveButton,
            ShellCommand.Open => OpenButton,
            ShellCommand.Connect => ConnectButton,
            ShellCommand.SeeMore => SeeMoreButton,
            ShellCommand.ResultRun => ResultRunButton,
            ShellCommand.ResultKeep => ResultKeepButton,
            ShellCommand.ResultSaveAs => ResultSaveAsButton,
            ShellCommand.ResultUnload => ResultUnloadButton,
            ShellCommand.ResultReport => ResultReportButton,
            ShellCommand.ResultCompare => ResultCompareButton,
            ShellCommand.ResultClose => ResultCloseButton,
            _ => null
        };

        /// <summary>
        /// Lets callers reapply the command bar after a result's state changes.
        /// </summary>
        internal void RefreshCommandBar() {
            ApplyCommandBar();
        }

        /// <summary>
        /// Null when the pane shows no result page. Every result handler below then returns without
        /// acting.
        /// </summary>
        private ResultPage? CurrentResult() => DiskCommanderContent?.CommandPane.ShownResult;

        /// <summary>
        /// One button both runs and cancels. Cancelling refreshes the bar right away so its state
        /// follows the stopped page; starting a run does not refresh it here.
        /// </summary>
        private void ResultRunButton_Click(object sender, RoutedEventArgs e) {
            if (CurrentResult() is not { } page) return;
            if (page.IsRunning) {
                DiskCommanderContent?.CancelResult(page);
                RefreshCommandBar();
            } else {
                DiskCommanderContent?.RunResult(page);
            }
        }

        /// <summary>
        /// An unsaved page is saved. An already saved page opens a menu about its file instead.
        /// </summary>
        private void ResultKeepButton_Click(object sender, RoutedEventArgs e) {
            if (CurrentResult() is not { } page) return;
            if (page.IsSaved) {
                OpenSavedMenu(page);
            } else {
                DiskCommanderContent?.SaveResult(page);
            }
        }

        private void ResultUnloadButton_Click(object sender, RoutedEventArgs e) {
            if (CurrentResult() is { } page) DiskCommanderContent?.UnloadKeptSnapshot(page);
        }

        private void ResultSaveAsButton_Click(object sender, RoutedEventArgs e) {
            if (CurrentResult() is { } page) DiskCommanderContent?.SaveResultAs(page);
        }

        /// <summary>
        /// The first entry is a disabled line naming the file, or saying there is none. Reveal is
        /// offered only with a file, and Save as only while the command model shows it visible and
        /// enabled for this page.
        /// </summary>
        private void OpenSavedMenu(ResultPage page) {
            var menu = new ContextMenu();
            PlaceUnder(menu, ResultKeepButton);

            var file = SavedResultStore.FileOf(page);
            menu.Items.Add(new MenuItem {
                Header = file is null
                    ? Properties.Resources.Result_SavedNoFile
                    : string.Format(Properties.Resources.Result_SavedIn, file),
                IsEnabled = false
            });
            if (file is not null) {
                var reveal = new MenuItem { Header = Properties.Resources.DuplicatesWizard_OpenInExplorer };
                reveal.Click += (_, _) => Main.Content.ShowFileInExplorer(file);
                menu.Items.Add(reveal);
            }

            if (CommandBarModel.For(DiskCommanderContent?.CommandDestination, page)
                    .Any(state => state.Command == ShellCommand.ResultSaveAs && state.IsVisible && state.IsEnabled)) {
                var resave = new MenuItem { Header = Properties.Resources.Result_SaveAs };
                resave.Click += (_, _) => DiskCommanderContent?.SaveResultAs(page);
                menu.Items.Add(resave);
            }

            menu.IsOpen = true;
        }

        /// <summary>
        /// A keyboard entry point that reuses the button handler, and only while the model shows
        /// Compare visible and enabled, so the shortcut cannot do what the bar would refuse.
        /// </summary>
        internal void OpenCompareMenu() {
            bool compareVisible = CommandBarModel.For(DiskCommanderContent?.CommandDestination, CurrentResult())
                .Any(state => state.Command == ShellCommand.ResultCompare && state.IsVisible && state.IsEnabled);
            if (compareVisible) ResultCompareButton_Click(ResultCompareButton, new RoutedEventArgs());
        }

        /// <summary>
        /// The same pattern for the result report: the handler runs only when the model shows the
        /// report command visible and enabled.
        /// </summary>
        internal void OpenReportMenu() {
            bool reportVisible = CommandBarModel.For(DiskCommanderContent?.CommandDestination, CurrentResult())
                .Any(state => state.Command == ShellCommand.ResultReport && state.IsVisible && state.IsEnabled);
            if (reportVisible) {
                ResultReportButton_Click(ResultReportButton, new RoutedEventArgs());
            }
        }

        /// <summary>
        /// Offers one entry per comparison candidate. With none, a single disabled entry is shown,
        /// so the menu never opens empty.
        /// </summary>
        private void ResultCompareButton_Click(object sender, RoutedEventArgs e) {
            if (CurrentResult() is not { } page || DiskCommanderContent is not { } content) return;

            var menu = new ContextMenu();
            PlaceUnder(menu, ResultCompareButton);
            foreach (var (other, label) in content.CompareCandidates(page)) {
                var item = new MenuItem { Header = label };
                item.Click += (_, _) => content.CompareKept(page, other);
                menu.Items.Add(item);
            }

            if (menu.Items.Count == 0) {
                menu.Items.Add(new MenuItem { Header = Properties.Resources.Result_Compare_None, IsEnabled = false });
            }

            menu.IsOpen = true;
        }

        /// <summary>
        /// Handles three cases. A comparison shows its own report. An analysis writes a space
        /// report of the page's location, or the command folder. Any other result reports its grid,
        /// with CSV only when the grid has rows. The Marked result also gets the two path exports.
        /// </summary>
        private void ResultReportButton_Click(object sender, RoutedEventArgs e) {
            if (DiskCommanderContent is not { } content) return;
            var page = CurrentResult();
            var grid = content.SelectedDataGrid;
            bool hasRows = grid?.Items.Count > 0;

            // Comparison results keep their dedicated report where the comparison itself is on show
            if (content.CommandDestination is ResultDestination { Kind: ResultKind.Comparison }) {
                content.SnapshotsControl.ShowReport();
                return;
            }

            // Here CSV is always enabled. With rows it exports the table; without rows it falls
            // back to the space report writer in CSV format.
            if (content.CommandDestination is ResultDestination { Kind: ResultKind.Analysis }) {
                // The analysis's own place, and the table's rows as CSV
                var place = page?.Location ?? content.CommandFolder;
                OpenReportMenu(ResultReportButton, content, format => content.Exports.WriteSpaceReport(place, format),
                               csvEnabled: true,
                               csvInstead: hasRows ? () => content.Exports.ExportDataGridAsCsv(grid!) : null,
                               visual: content.Exports.ExportableVisual,
                               visualTitle: page?.Title);
                return;
            }

            OpenReportMenu(ResultReportButton, content,
                format => content.Exports.ExportResultAsReport(grid!, page, format),
                csvEnabled: hasRows,
                csvInstead: hasRows ? () => content.Exports.ExportDataGridAsCsv(grid!) : null,
                visual: content.Exports.ExportableVisual,
                visualTitle: page?.Title,
                more: content.CommandDestination is ResultDestination { Kind: ResultKind.Marked }
                    ? MarkedListReportItems()
                    : null);
        }

        /// The marked set's two path export actions, for the `more` entries of `OpenReportMenu` and the
        /// Marked menu.
        internal IReadOnlyList<MenuItem> MarkedListReportItems() {
            // Both entries share one enablement, from whether the marked set can be acted on.
            // Their handlers are async lambdas awaited inside the click handler.
            bool filled = MarkedListControl.CanActOnMarkedSet;
            var list = new MenuItem {
                Name = "Report_MarkedPathsToClipboard",
                Header = Properties.Resources.Menu_Export_CopyPathsToClipboard,
                Icon = ResourceIcon("FilePathToClipboardPath"),
                IsEnabled = filled
            };
            list.Click += async (_, _) => await MarkedListControl.CopyMarkedPathsToClipboardAsync();
            var file = new MenuItem {
                Name = "Report_MarkedPathsToFile",
                Header = Properties.Resources.Menu_Export_ExportPathsToFile,
                Icon = ResourceIcon("CmdExportPath"),
                IsEnabled = filled
            };
            file.Click += async (_, _) => await MarkedListControl.ExportMarkedPathsAsync();
            return new[] { list, file };
        }

        /// <summary>
        /// Asks the content to close the page, which may still decline.
        /// </summary>
        private void ResultCloseButton_Click(object sender, RoutedEventArgs e) {
            if (CurrentResult() is { } page) DiskCommanderContent?.CloseResultAsked(page);
        }

        /// <summary>
        /// Sends Analysis to the Free Up Space screen. For the other kinds, a kept answer for this
        /// place is shown, in the secondary pane when it can show the destination, or navigated to
        /// otherwise; without one a new run starts. Find runs before Start, so keptAnswer reflects
        /// the registry before this request.
        /// </summary>
        private void NavigateToVerb(ResultKind kind) {
            if (DiskCommanderContent is not { } content) return;

            FileObject? focusObject;
            if (content.IsSecondaryActive || content.CurrentDestination is not HomeDestination) {
                focusObject = content.CommandFolder;
            } else {
                focusObject = FileObject.LocalDrives ?? SelectedFolder;
            }

            // Free Up Space opens on its own analysis screen
            if (kind == ResultKind.Analysis) {
                content.OpenFreeUpSpace(focusObject);
                return;
            }

            // A result that already has an answer for this place is shown; otherwise a new run starts
            var registry = MainWindow.Instance?.Results;
            // Without a registry there is nothing to look up, so the destination is opened
            // directly with the Overview lens.
            if (registry == null) {
                content.Navigate(new ResultDestination(kind, focusObject, AnalysisLens.Overview));
                return;
            }

            bool keptAnswer = registry.Find(kind, focusObject, ResultParameters.None) is { HasAnswer: true };
            var page = registry.Start(kind, focusObject, ResultParameters.None);
            if (keptAnswer && SecondaryFilePane.CanShow(page.Destination)) {
                content.ShowResult(page);
            } else if (keptAnswer) {
                content.Navigate(page.Destination);
            } else {
                content.RunResult(page);
            }
        }

        private void CheckForUpdatedVersionButton_Click(object sender, RoutedEventArgs e) {

        }

        /// <summary>
        /// Opening the View menu refreshes the check marks and visibilities before they show.
        /// </summary>
        private void Menu_View_DropDownOpening(object sender, RoutedEventArgs e) {
            UpdateViewMenu();
        }

        /// <summary>
        /// Offers three criteria, a separator, and two directions, each checked from the settings.
        /// Each choice changes only its own half of the sort and leaves the other half as it is.
        /// </summary>
        private MenuItem BuildSortMenu() {
            MenuItem Choice(string header, bool active, Action choose) {
                var item = new MenuItem { Header = header, IsChecked = active };
                item.Click += (_, _) => choose();
                return item;
            }

            var settings = SharedConfig.UserSettings;
            var sort = new MenuItem {
                Name = "SeeMore_Sort",
                Header = Properties.Resources.Menu_Sort,
                Icon = ResourceIcon("SortTreePath")
            };
            sort.Items.Add(Choice(Properties.Resources.NameHeader,
                                  settings.TreeSortCriterion == TreeSortCriterionEnum.Name,
                                  () => SetTreeSort(TreeSortCriterionEnum.Name, null)));
            sort.Items.Add(Choice(Properties.Resources.SizeHeader,
                                  settings.TreeSortCriterion == TreeSortCriterionEnum.Size,
                                  () => SetTreeSort(TreeSortCriterionEnum.Size, null)));
            sort.Items.Add(Choice(Properties.Resources.ModifiedHeader,
                                  settings.TreeSortCriterion == TreeSortCriterionEnum.Modified,
                                  () => SetTreeSort(TreeSortCriterionEnum.Modified, null)));
            sort.Items.Add(new Separator());
            sort.Items.Add(Choice(Properties.Resources.Menu_Sort_Ascending, !settings.TreeSortDescending,
                                  () => SetTreeSort(null, false)));
            sort.Items.Add(Choice(Properties.Resources.Menu_Sort_Descending, settings.TreeSortDescending,
                                  () => SetTreeSort(null, true)));
            return sort;
        }

        /// <summary>
        /// A null argument keeps the stored value. Example: (null, true) keeps the criterion and
        /// switches to descending. ApplyTreeSort then re-sorts using the stored settings.
        /// </summary>
        private void SetTreeSort(TreeSortCriterionEnum? criterion, bool? descending) {
            if (criterion != null) SharedConfig.UserSettings.TreeSortCriterion = criterion.Value;
            if (descending != null) SharedConfig.UserSettings.TreeSortDescending = descending.Value;
            FileObject.ApplyTreeSort();
        }

        private void Menu_Edit_DropDownOpening(object sender, RoutedEventArgs e) {
            UpdateEditMenu();
        }

        private void Menu_Duplicates_DropDownOpening(object sender, RoutedEventArgs e) {
            UpdateDuplicatesMenu();
        }

        private void Menu_BatchProcessing_DropDownOpening(object sender, RoutedEventArgs e) {
            UpdateBatchProcessingMenu();
        }

        // Ansichts-Menü
        private void Menu_View_Details_Click(object sender, RoutedEventArgs e) {
            SetViewMode(ViewMode.Details);
        }

        private void Menu_View_SmallTiles_Click(object sender, RoutedEventArgs e) {
            SetViewMode(ViewMode.SmallTiles);
        }

        private void Menu_View_MediumTiles_Click(object sender, RoutedEventArgs e) {
            SetViewMode(ViewMode.MediumTiles);
        }

        private void Menu_View_LargeTiles_Click(object sender, RoutedEventArgs e) {
            SetViewMode(ViewMode.LargeTiles);
        }

        private void Menu_View_Icons_Click(object sender, RoutedEventArgs e) {
            SetViewMode(ViewMode.Icons);
        }

        private void Menu_View_LargePreview_Click(object sender, RoutedEventArgs e) {
            SetViewMode(ViewMode.LargePreview);
        }

        private void Menu_View_EmbeddedFullPreview_Click(object sender, RoutedEventArgs e) {
            SetViewMode(ViewMode.EmbeddedFullPreview);
        }

        /// <summary>
        /// The font choices persist through SetContentFontScale, unlike a plain refresh.
        /// </summary>
        private void Menu_View_FontSmall_Click(object sender, RoutedEventArgs e) {
            SetContentFontScale(ContentFontScale.Small);
        }

        private void Menu_View_FontRegular_Click(object sender, RoutedEventArgs e) {
            SetContentFontScale(ContentFontScale.Regular);
        }

        private void Menu_View_FontLarge_Click(object sender, RoutedEventArgs e) {
            SetContentFontScale(ContentFontScale.Large);
        }

        private void Menu_OODiskImage_DropDownOpening(object sender, ContextMenuEventArgs e) {

        }

        /// <summary>Refills one of the main window's menu groups from this page's commands.</summary>
        internal void FillMainMenu(MenuItem menu, MainMenuKind kind) {
            // Does nothing without content. The overflow is refreshed first, so Shows and the
            // button states are current. Any kind not listed falls to the Help menu.
            if (DiskCommanderContent is not { } content) return;

            UpdateOverflow();

            var runs = kind switch {
                MainMenuKind.File => FileMenu(content),
                MainMenuKind.Edit => EditMenu(content),
                MainMenuKind.View => ViewMenu(content),
                MainMenuKind.Space => SpaceMenu(content),
                MainMenuKind.Result => ResultMenu(),
                MainMenuKind.Marked => MarkedMenu(),
                MainMenuKind.Tools => ToolsMenu(content),
                _ => HelpMenu()
            };

            // The menu is emptied and refilled, with a separator only between two non-empty runs.
            menu.Items.Clear();
            foreach (var group in runs.Where(run => run.Count > 0)) {
                if (menu.Items.Count > 0) menu.Items.Add(new Separator());
                foreach (var item in group) {
                    // A top-level group is a submenu; its contents align to the left like every other submenu
                    AlignContent(item);
                    menu.Items.Add(item);
                }
            }
        }

        /// <summary>
        /// Recurses through every nested MenuItem, so submenus at any depth align left and centre
        /// vertically.
        /// </summary>
        private static void AlignContent(MenuItem item) {
            item.HorizontalContentAlignment = HorizontalAlignment.Left;
            item.VerticalContentAlignment = VerticalAlignment.Center;
            foreach (var child in item.Items.OfType<MenuItem>()) AlignContent(child);
        }

        /// <summary>
        /// New folder comes through Command, so it is enabled only while the bar shows and enables
        /// that button. Properties needs an item page, shown item commands, and a selection that
        /// allows it.
        /// </summary>
        private List<List<MenuItem>> FileMenu(Content content) {
            bool locked = !Edition.HasPremiumFeatures && !Edition.IsValnoLio;
            var open = new List<MenuItem>();
            if (SharedConfig.EnableDiskImageSupport) {
                open.Add(Entry("MainMenu_OpenBackup", Properties.Resources.Pane_OpenBackup, content.OpenBackup,
                               icon: locked ? CreateMenuLockIcon() : null));
            }

            if (!Edition.IsValnoLio) {
                open.Add(Entry("MainMenu_OpenKept", Properties.Resources.Pane_OpenKept, content.OpenKeptResult,
                               icon: locked ? CreateMenuLockIcon() : null));
                open.Add(BuildRecentlySavedMenu(content));
            }

            var connect = new List<MenuItem>();
            if (!Edition.IsValnoLio) {
                connect.Add(Entry("MainMenu_ConnectCloud", Properties.Resources.RemoteStorage_Connect,
                                  RemoteStorageCommands.Add, icon: locked ? CreateMenuLockIcon() : null));
            }

            connect.Add(Entry("MainMenu_MapNetworkDrive", Properties.Resources.Toolbar_ConnectNetworkDrive, () => {
                if (NetworkDriveDialog.Show(Window.GetWindow(this))) {
                    MainWindow.Instance?.UpdateDrives();
                }
            }));

            return new List<List<MenuItem>> {
                new() { Command(NewFolderButton, Properties.Resources.Menu_Edit_NewFolder, "F7") },
                open,
                connect,
                new() { Entry("MainMenu_Properties", Properties.Resources.Menu_Edit_Properties, ShowProperties,
                              isEnabled: _pageListsItems && _itemCommandsShown && _canShowProperties, icon: ResourceIcon("PropertiesPath")) },
                new() { Entry("MainMenu_Exit", Properties.Resources.Menu_File_Exit,
                              () => Window.GetWindow(this)?.Close(), gesture: Gesture("Alt+F4")) }
            };
        }

        /// <summary>
        /// Copy, cut, paste, rename and delete mirror their bar buttons. Delete lists two keys, the
        /// translated Del and F8.
        /// </summary>
        private List<List<MenuItem>> EditMenu(Content content) {
            bool hasSelectableItems = _pageListsItems && (content.SelectableGrid?.Items.Count > 0);
            var delete = Command(DeleteButton, Properties.Resources.Menu_Edit_Delete, Gesture("Del") + ", F8");
            var copy = Command(CopyButton, Properties.Resources.Menu_Edit_Copy, Gesture("Ctrl+C"));
            var cut = Command(CutButton, Properties.Resources.Menu_Edit_Cut, Gesture("Ctrl+X"));

            var clipboard = new List<MenuItem> { cut, copy, Command(PasteButton, Properties.Resources.Menu_Edit_Paste, Gesture("Ctrl+V")) };
            // Other-pane entries exist only in a split view. They copy the enablement of the Copy
            // and Cut entries and also need a folder in the other pane.
            if (content.IsSplitView) {
                bool otherPaneExists = content.OtherPaneFolder != null;
                clipboard.Add(Entry("MainMenu_CopyToOtherPane", Properties.Resources.MainMenu_CopyToOtherPane,
                                    () => ToOtherPane(move: false), isEnabled: otherPaneExists && copy.IsEnabled,
                                    gesture: "F5", icon: ResourceIcon("CmdCopyPath")));
                clipboard.Add(Entry("MainMenu_MoveToOtherPane", Properties.Resources.MainMenu_MoveToOtherPane,
                                    () => ToOtherPane(move: true), isEnabled: otherPaneExists && cut.IsEnabled,
                                    gesture: "F6", icon: ResourceIcon("CmdCutPath")));
            }

            // Delete permanently has no button of its own and takes its enablement from the Delete
            // entry.
            return new List<List<MenuItem>> {
                clipboard,
                new() {
                    Command(RenameButton, Properties.Resources.Toolbar_Rename, "F2"), delete,
                    Entry("MainMenu_DeletePermanently", Properties.Resources.Menu_Edit_DeletePermanently,
                          () => content.Files.DeletePermanently(SelectedItems),
                          isEnabled: delete.IsEnabled, gesture: Gesture("Shift+Del"), icon: ResourceIcon("CmdDeletePath"))
                },
                new() {
                    Entry("MainMenu_CopyPath", Properties.Resources.Toolbar_CopyPath, content.CopySelectedPaths,
                          isEnabled: _pageListsItems, icon: ResourceIcon("CmdCopyPath"))
                },
                new() {
                    Entry("MainMenu_SelectAll", Properties.Resources.Menu_SelectAll, content.SelectAllRows,
                          isEnabled: hasSelectableItems, gesture: Gesture("Ctrl+A")),
                    Entry("MainMenu_InvertSelection", Properties.Resources.Menu_InvertSelection, content.InvertRowSelection,
                          isEnabled: hasSelectableItems)
                },
                new() {
                    Entry("MainMenu_Search", Properties.Resources.MainMenu_Search, content.FocusQuickFilter,
                          gesture: Gesture("Ctrl+F"))
                }
            };
        }

        /// <summary>
        /// The pane toggles are checkable and show their current state. Back, Forward and Up are
        /// taken from the active pane's address bar, so they act on that pane. ValnoLio gets only
        /// the navigation pane toggle.
        /// </summary>
        private List<List<MenuItem>> ViewMenu(Content content) {
            var navigationPane = Entry("MainMenu_NavigationPane", Properties.Resources.Menu_View_NavigationPane,
                                       content.ToggleNavigationPane, gesture: Gesture("Ctrl+Shift+E"));
            navigationPane.IsCheckable = true;
            navigationPane.IsChecked = SharedConfig.UserSettings.ShowNavigationPane;

            var bar = content.IsSecondaryActive ? content.SecondaryPane.Address : content.NavigationBar;
            var splitMenuItem = Entry("MainMenu_SplitView", Properties.Resources.MainMenu_SplitView,
                                       content.ToggleSplitView, gesture: Gesture("Ctrl+Shift+T"));
            splitMenuItem.IsCheckable = true;
            splitMenuItem.IsChecked = content.IsSplitView;

            var panes = new List<MenuItem> { navigationPane };
            if (!Edition.IsValnoLio) {
                panes.Add(splitMenuItem);
                panes.Add(Entry("MainMenu_SwitchPane", Properties.Resources.MainMenu_SwitchPane,
                                content.SwitchPane, isEnabled: content.IsSplitView, gesture: Gesture("Tab")));
                panes.Add(Entry("MainMenu_SwapPanes", Properties.Resources.MainMenu_SwapPanes,
                                content.SwapPanes, isEnabled: content.CanSwapPanes,
                                icon: ResourceIcon("SplitViewPath")));
            }

            return new List<List<MenuItem>> {
                panes,
                new() { ViewModesMenu(layout: true), ViewModesMenu(layout: false), BuildSortMenu() },
                new() {
                    Command(bar.Navigation_Back, Properties.Resources.MainMenu_Back, Gesture("Alt+Left")),
                    Command(bar.Navigation_Forward, Properties.Resources.MainMenu_Forward, Gesture("Alt+Right")),
                    Command(bar.Navigation_Up, Properties.Resources.MainMenu_Up, Gesture("Alt+Up")),
                    Entry("MainMenu_EditAddress", Properties.Resources.MainMenu_EditAddress,
                          content.EditAddress, gesture: Gesture("Ctrl+L")),
                    Entry("MainMenu_Refresh", Properties.Resources.MainMenu_Refresh,
                          () => {
                              // Refreshes the secondary pane when it is active, and the main
                              // location otherwise.
                              if (content.IsSecondaryActive) {
                                  content.SecondaryPane.Refresh();
                              } else {
                                  MainWindow.Instance?.RefreshCurrentLocation();
                              }
                          },
                          gesture: Gesture("Ctrl+R"))
                },
                new() {
                    Entry("MainMenu_Home", Properties.Resources.MainMenu_Home, content.GoHome,
                          isEnabled: content.CanGoHome, gesture: Gesture("Alt+Home"), icon: ArtworkIcon("home"))
                }
            };
        }

        /// <summary>The View menu's layout modes or its content font size, copied into a submenu of the top-level bar.</summary>
        private MenuItem ViewModesMenu(bool layout) {
            // Refreshes the View menu's visibility and check marks before they are copied
            Menu_View.RaiseEvent(new RoutedEventArgs(MenuItem.SubmenuOpenedEvent, Menu_View));

            // Copies visible View entries into one submenu. Since < binds tighter than ==, the
            // test is (index before the separator) equal to layout, so layout takes the entries
            // above the mode separator and font size those below. A group with nothing visible is
            // disabled.
            var group = new MenuItem {
                Name = layout ? "MainMenu_Layout" : "MainMenu_FontSize",
                Header = layout ? Properties.Resources.MainMenu_Layout : Properties.Resources.MainMenu_FontSize
            };
            int boundary = Menu_View.Items.IndexOf(Menu_View_ModeSeparator);
            foreach (var item in Menu_View.Items.OfType<MenuItem>().Where(item => item.Visibility == Visibility.Visible)) {
                if (Menu_View.Items.IndexOf(item) < boundary == layout) group.Items.Add(CopyOf(item));
            }

            group.IsEnabled = group.Items.Count > 0;
            return group;
        }

        /// <summary>
        /// Analysis and duplicate finding are always listed. Own duplicates are hidden in ValnoLio,
        /// and the cleaner appears only when the tool host can clean up.
        /// </summary>
        private List<List<MenuItem>> SpaceMenu(Content content) {
            var finding = new List<MenuItem> {
                Entry("MainMenu_FindDuplicates", Properties.Resources.MainMenu_FindDuplicates,
                      () => content.FindDuplicatesFromKeyboard(), gesture: Gesture("Ctrl+3"))
            };
            if (!Edition.IsValnoLio) {
                finding.Add(Command(FindOwnDuplicatesButton));
            }

            var tool = new List<MenuItem>();
            if (ToolHost.CanCleanUp) {
                tool.Add(Entry("MainMenu_SystemCleaner", Properties.Resources.MainMenu_SystemCleaner,
                               ToolHost.CleanUp, gesture: Gesture("Ctrl+4"), icon: ArtworkIcon("tools")));
            }

            return new List<List<MenuItem>> {
                new() {
                    Entry("MainMenu_AnalyzeSpace", Properties.Resources.Menu_Analyze,
                          () => content.RunVerbFromKeyboard(ResultKind.Analysis), gesture: Gesture("Ctrl+2"),
                          icon: ResourceIcon("AnalyzeDiskPath"))
                },
                finding,
                tool
            };
        }

        /// <summary>
        /// The report entry mirrors the result report button while it shows, and the report verb
        /// button otherwise. Show runs is anchored to the main window's menu and is enabled only
        /// while there is at least one run.
        /// </summary>
        private List<List<MenuItem>> ResultMenu() {
            var state = Shows(ResultReportButton) ? ResultReportButton : ReportVerbButton;
            var run = new List<MenuItem> {
                Command(ResultRunButton), Command(ResultKeepButton), Command(ResultSaveAsButton),
                Command(ResultCompareButton), Command(state)
            };
            var unload = new List<MenuItem> { Command(ResultUnloadButton), Command(ResultCloseButton, gesture: Gesture("Ctrl+W")) };
            var switcher = new List<MenuItem> {
                Entry("MainMenu_ShowRuns", Properties.Resources.MainMenu_ShowRuns,
                      () => {
                          if (MainWindow.Instance?.MainMenu is { } anchor) DiskCommanderContent?.ShowRuns(anchor);
                      },
                      isEnabled: (DiskCommanderContent?.RunsInOrder().Count ?? 0) > 0)
            };
            return new List<List<MenuItem>> { run, unload, switcher };
        }

        /// The commands on the marked set.
        private List<List<MenuItem>> MarkedMenu() {
            // The current folder's path is passed as the suggested target for copying and moving
            // the marked set.
            var content = DiskCommanderContent;
            var owner = Window.GetWindow(this);
            string? offered = content?.CommandFolder?.FullPath;
            // Show marked and Unmark all are enabled only while something is marked.
            bool filled = FileObject.MarkedCount > 0;
            var copyOut = new List<MenuItem> {
                Entry("MainMenu_CopyMarkedTo", Properties.Resources.MainMenu_CopyMarkedTo,
                      () => MarkedListControl.CopyMarkedTo(owner, offered), isEnabled: MarkedListControl.CanCopyMarkedSet,
                      icon: ResourceIcon("CmdCopyPath")),
                Entry("MainMenu_MoveMarkedTo", Properties.Resources.MainMenu_MoveMarkedTo,
                      () => MarkedListControl.MoveMarkedTo(owner, offered), isEnabled: MarkedListControl.CanMoveMarkedSet,
                      icon: ResourceIcon("CmdCutPath"))
            };
            // The other-pane entries for the marked set appear only in a split view and also need
            // a folder in the other pane.
            if (content?.IsSplitView == true) {
                bool otherPaneExists = content.OtherPaneFolder != null;
                copyOut.Add(Entry("MainMenu_CopyMarkedToOtherPane", Properties.Resources.MainMenu_CopyMarkedToOtherPane,
                                  () => content.Files.CopyToOtherPane(FileObjectCollection.GetMarkedFiles(true)),
                                  isEnabled: otherPaneExists && MarkedListControl.CanCopyMarkedSet,
                                  icon: ResourceIcon("CmdCopyPath")));
                copyOut.Add(Entry("MainMenu_MoveMarkedToOtherPane", Properties.Resources.MainMenu_MoveMarkedToOtherPane,
                                  () => content.Files.MoveToOtherPane(FileObjectCollection.GetMarkedFiles(true)),
                                  isEnabled: otherPaneExists && MarkedListControl.CanMoveMarkedSet,
                                  icon: ResourceIcon("CmdCutPath")));
            }

            copyOut.Add(Entry("MainMenu_DeleteMarked", Properties.Resources.MainMenu_DeleteMarked,
                              () => content?.Files.Delete(FileObjectCollection.GetMarkedFiles(true)),
                              isEnabled: MarkedListControl.CanDeleteMarkedSet, icon: ResourceIcon("CmdDeletePath")));

            return new List<List<MenuItem>> {
                new() {
                    Command(MarkButton, gesture: Gesture("Space")),
                    Entry("MainMenu_ShowMarked", Properties.Resources.MainMenu_ShowMarked,
                          () => content?.ShowMarkedItems(), isEnabled: filled)
                },
                copyOut,
                new(MarkedListReportItems()),
                new() {
                    Entry("MainMenu_UnmarkAll", Properties.Resources.Toolbar_MarkedFiles_UnmarkAll,
                          () => content?.UnmarkEverything(), isEnabled: filled)
                }
            };
        }

        /// <summary>
        /// Drive and backup commands come through Command, so they are enabled only while the bar
        /// shows them. Files in use and the change log follow the same rules as in the See more
        /// menu.
        /// </summary>
        private List<List<MenuItem>> ToolsMenu(Content content) {
            bool locked = !Edition.HasPremiumFeatures && !Edition.IsValnoLio;
            var tools = new List<MenuItem>();
            if (!Edition.IsValnoLio) {
                tools.Add(Entry("MainMenu_FilesInUse", Properties.Resources.TabItem_OpenFiles,
                                RunFilesInUse,
                                isEnabled: CanRunFilesInUseOn(FilesInUseLocation()),
                                icon: locked
                                      ? CreateMenuLockIcon()
                                      : ArtworkIcon("system")));
                if (SharedConfig.UserSettings.EnableFileChangeLog) {
                    tools.Add(Entry("MainMenu_ChangeLog", Properties.Resources.TabItem_FileChangeLog,
                                    () => content.Navigate(new ToolDestination(ToolKind.FileChangeLog)),
                                    icon: locked
                                          ? CreateMenuLockIcon()
                                          : ArtworkIcon("tasks")));
                }
            }

            return new List<List<MenuItem>> {
                new() { Command(RememberDriveButton), Command(UpdateWhenConnectedButton), Command(ForgetDriveButton) },
                new() { Command(RestoreToButton), Command(RestoreToOriginalButton), Command(CloseBackupButton) },
                tools,
                new() {
                    Entry("MainMenu_OOTools", Properties.Resources.MainMenu_OOTools,
                          () => DiskCommanderContent?.Navigate(new ToolDestination(ToolKind.Tools)),
                          icon: ArtworkIcon("tools"))
                },
                new() {
                    Entry("MainMenu_Settings", Shared.Lib.UI.Properties.Resources.VerticalTabControl_Settings,
                          () => OpenSettingsDialog(), icon: ArtworkIcon("settings"))
                }
            };
        }

        /// <summary>
        /// Online help and keyboard shortcuts come first. The upgrade entry is added only for the
        /// free edition outside ValnoLio, before About.
        /// </summary>
        private List<List<MenuItem>> HelpMenu() {
            var help = new List<MenuItem>();
            if (!Edition.HasPremiumFeatures && !Edition.IsValnoLio) {
                help.Add(Entry("MainMenu_Upgrade", Properties.Resources.Pane_Upgrade,
                               () => PremiumDialog.Create().ShowDialog()));
            }

            help.Add(Entry("MainMenu_About", Shared.Lib.UI.Properties.Resources.VerticalTabControl_About,
                           () => MainWindow.Instance?.OpenAboutDialog(), icon: ArtworkIcon("info")));
            return new List<List<MenuItem>> {
                new() {
                    Entry("MainMenu_OnlineHelp", Properties.Resources.Menu_Help_OnlineHelp,
                          () => GoID.OpenHelpID()),
                    Entry("MainMenu_KeyboardShortcuts", Properties.Resources.MainMenu_KeyboardShortcuts,
                          () => new KeyboardShortcutsDialog {
                              Owner = Window.GetWindow(this)
                          }.ShowDialog())
                },
                help
            };
        }

        /// <summary>A main-menu entry that runs an action.</summary>
        private static MenuItem Entry(string name, string header, Action run, bool isEnabled = true,
                                      string? gesture = null, object? icon = null) =>
            SeeMoreItem(name, header, run, isEnabled, icon, gesture: gesture);

        /// <summary>
        /// The main menu's entry for a command already on the bar — its click and stated enablement come
        /// from that button, so the menu can never promise what the bar refuses.
        /// </summary>
        private MenuItem Command(ButtonBase button, string? header = null, string? gesture = null) {
            // The menu entry mirrors its bar button. Its header falls back from the given text to
            // the button's text, its tooltip, and finally its name. It is enabled only when Shows
            // and the button agree, and a click raises the button's own Click. Example: a drive
            // command collapsed by its state gives a disabled entry.
            var item = new MenuItem {
                Name = "MainMenu_" + button.Name,
                Header = header
                    ?? (button as ToolbarButton)?.Text
                    ?? button.ToolTip?.ToString()
                    ?? button.Name,
                InputGestureText = gesture ?? string.Empty,
                IsEnabled = Shows(button) && button.IsEnabled,
                Icon = IconOf((button as ToolbarButton)?.Icon)
            };
            item.Click += (_, _) => button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, button));
            return item;
        }

        /// <summary>Whether the main window has a menu; the ValnoLio edition has none.</summary>
        internal static bool HasMainMenu => !Edition.IsValnoLio;

        /// <summary>Runs the new folder or the delete command from a keyboard shortcut. False when the
        /// command is hidden or disabled at the moment.</summary>
        internal bool RunFromKeyboard(bool newFolder) {
            // Reports false, without acting, when the command is hidden or disabled, so the caller
            // knows nothing ran.
            var button = newFolder ? NewFolderButton : DeleteButton;
            if (!Shows(button) || !button.IsEnabled) return false;

            // Goes through the button's own click handler
            button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, button));
            return true;
        }

        /// <summary>Whether a command is on screen right now: its own flag and each container's, because a
        /// Visibility sweep hides parts whose own flag stays Visible. A command only the main menu offers
        /// reports the visibility its command state asked for.</summary>
        private bool Shows(UIElement button) {
            // A menu-only command reports the visibility its state asked for. Otherwise its own
            // wanted visibility is checked, then each ToolbarGroup or ToolbarMenu up to the
            // Toolbar. Because WantsVisible treats overflow collapsing as wanted, a demoted
            // command still counts as shown, and its main menu entry stays enabled.
            if (_menuOffered.TryGetValue(button, out bool shown)) return shown;

            if (!WantsVisible(button)) return false;

            var ancestor = LogicalTreeHelper.GetParent(button);
            while (ancestor is UIElement parent) {
                if ((parent is ToolbarGroup or ToolbarMenu) && !WantsVisible(parent)) return false;
                if (parent is Toolbar) break;
                ancestor = LogicalTreeHelper.GetParent(ancestor);
            }

            return true;
        }

        /// <summary>A gesture text with the named keys translated.</summary>
        internal static string Gesture(string keys) =>
            string.Join("+", keys.Split('+').Select(part => part switch {
                "Ctrl" => Properties.Resources.MainMenu_Key_Ctrl,
                "Shift" => Properties.Resources.MainMenu_Key_Shift,
                "Alt" => Properties.Resources.MainMenu_Key_Alt,
                "Del" => Properties.Resources.MainMenu_Key_Del,
                "Space" => Properties.Resources.MainMenu_Key_Space,
                "Up" => Properties.Resources.MainMenu_Key_Up,
                "Left" => Properties.Resources.MainMenu_Key_Left,
                "Right" => Properties.Resources.MainMenu_Key_Right,
                "Home" => Properties.Resources.MainMenu_Key_Home,
                _ => part
            }));

        /// <summary>How many entries did not fit, for a check on the demotion.</summary>
        internal int OverflowCount {
            get {
                // Counts the entries that did not fit in the last Apply, including those kept in
                // See more by their page.
                return _overflowOrder.Count;
            }
        }

        /// <summary>
        /// What the layout demoted, in bar order, each standing for its button or menu entry.
        /// </summary>
        internal IReadOnlyList<UIElement> OverflowEntries {
            get {
                // Returns a new list on every read, so callers get a snapshot that later updates
                // do not change.
                return _overflowOrder.Select(entry => entry.Entry).ToList();
            }
        }

        /// <summary>
        /// Size changes only queue an update, so a resize that raises both events still causes one
        /// overflow pass.
        /// </summary>
        private void InitializeOverflow() {
            // The bar is laid out again when the control or the toolbar changes size
            SizeChanged += (_, _) => QueueOverflow();
            Toolbar.SizeChanged += (_, _) => QueueOverflow();
        }

        /// <summary>
        /// Queues one update after the current pass, at Background priority.
        /// </summary>
        private void QueueOverflow() {
            // Background priority runs after layout and rendering, so DesiredSize values are
            // current when UpdateOverflow reads them.
            if (_overflowQueued) return;

            _overflowQueued = true;
            Dispatcher.BeginInvoke((Action)(() => {
                _overflowQueued = false;
                UpdateOverflow();
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        internal void UpdateOverflow() {
            // Before loading, or without width, there is nothing to measure, and the bar is left
            // as it is.
            if (!IsLoaded || ActualWidth <= 0) return;

            MeasureSeparator();
            double available = AvailableRowWidth();

            var demoted = new HashSet<UIElement>();
            var decided = Decide(available, demoted);

            // While an entry does not fit, the last fitting entry that asked to lose its room first is
            // demoted and the bar decided again. Terminates: every pass adds a demotion.
            while (decided.Any(d => !d.Fits && !demoted.Contains(d.Entry) && !MainControlHeader.GetInSeeMore(d.Entry))) {
                var flagged = decided.LastOrDefault(d => d.Fits && _overflowFirst.Contains(d.Entry));
                if (flagged == null) break;

                demoted.Add(flagged.Entry);
                decided = Decide(available, demoted);
            }

            Apply(decided);

            // Checked after Apply, so groups and children collapsed by the overflow count as
            // hidden here.
            bool anyVisible = Toolbar.Groups.Any(group =>
                group.Visibility == Visibility.Visible &&
                group.Children.OfType<UIElement>().Any(child => child.Visibility == Visibility.Visible));
            SeeMoreSeparator.Visibility = anyVisible ? Visibility.Visible : Visibility.Collapsed;

            // Without a main menu the button always carries the fixed entries
            bool showSeeMore = !HasMainMenu || _overflowOrder.Count > 0 || _seeMoreCommands.Count > 0;
            SeeMoreHost.Visibility = showSeeMore ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Marks an entry to lose its room before the bar's other entries, or clears that mark.
        /// </summary>
        private void SetOverflowFirst(UIElement entry, bool last) {
            // HashSet Add and Remove return true only on a real change, so an update is queued
            // only when the flag actually flips. The parameter named last sets the flag when true.
            if (last ? _overflowFirst.Add(entry) : _overflowFirst.Remove(entry)) {
                QueueOverflow();
            }
        }

        internal bool IsOverflowFirst(UIElement entry) => _overflowFirst.Contains(entry);

        /// <summary>
        /// What each group and entry gets this round; <see cref="Apply"/> writes it. The gap before a group
        /// counts only once an entry of the group fits, and an entry asking to lose its room first never
        /// stops the entries after it.
        /// </summary>
        private List<Decision> Decide(double available, HashSet<UIElement> demoted) {
            // Walks the groups in bar order, accumulating width. A group's gap and margins are
            // charged only if one of its entries fits, because used advances only then. Example:
            // second group, used 300, separator 9, margins 0, available 400: reserve 309, an 80
            // entry fits (389), and a 20 entry fails (409).
            var decided = new List<Decision>();
            double used = 0;
            bool anySurfaced = false;
            bool stop = false;
            foreach (var group in Toolbar.Groups) {
                if (!WantsVisible(group)) continue;

                var entries = EntriesOf(group).Where(
                    entry => WantsVisible(entry.Entry) && WantsVisible(entry.Container)).ToList();
                if (entries.Count == 0) continue;

                // The gap before this group is claimed as soon as its first part fits
                double reserve = used + (anySurfaced ? _separatorWidth : 0) + group.Margin.Left + group.Margin.Right;
                bool surfaces = false;
                // Each container counts its overhead once per group
                var added = new HashSet<UIElement>();
                foreach (var (container, entry) in entries) {
                    double width = WidthOf(entry);
                    // Entries kept in See more by their page, or demoted by the loop, are recorded
                    // as not fitting with their width and cost nothing.
                    if (MainControlHeader.GetInSeeMore(entry) || demoted.Contains(entry)) {
                        decided.Add(new Decision(group, container, entry, Fits: false, width));
                        continue;
                    }

                    double claimed = width;
                    // A container's overhead is charged once per group, together with its first
                    // entry that is neither kept in See more nor demoted. It covers only such
                    // entries.
                    if (!ReferenceEquals(container, entry) && added.Add(container)) {
                        claimed += OverheadOf(container, entries
                            .Where(e => ReferenceEquals(e.Container, container)
                                        && !MainControlHeader.GetInSeeMore(e.Entry)
                                        && !demoted.Contains(e.Entry))
                            .Select(e => e.Entry));
                    }

                    // Once an entry gives up, no later entry fits
                    bool fits = !stop && reserve + claimed <= available;
                    if (fits) {
                        reserve += claimed;
                        surfaces = true;
                    } else if (!_overflowFirst.Contains(entry)) {
                        stop = true;
                    }

                    decided.Add(new Decision(group, container, entry, fits, width));
                }

                if (surfaces) {
                    used = reserve;
                    anySurfaced = true;
                }
            }

            return decided;
        }

        /// <summary>
        /// Collapses each entry that does not fit with SetCurrentValue, which keeps its own value
        /// or binding underneath. The width at first demotion is remembered so WidthOf keeps room
        /// for it. Entries that fit again get InvalidateProperty, which restores their own
        /// visibility.
        /// </summary>
        private void Apply(List<Decision> decided) {
            var hidden = new HashSet<UIElement>();
            _overflowOrder.Clear();

            foreach (var decision in decided.Where(d => !d.Fits)) {
                hidden.Add(decision.Entry);
                _overflowOrder.Add((decision.Group, decision.Entry));
                if (!_overflowWidths.ContainsKey(decision.Entry)) _overflowWidths[decision.Entry] = decision.Width;

                if (decision.Entry.Visibility == Visibility.Visible) {
                    decision.Entry.SetCurrentValue(UIElement.VisibilityProperty, Visibility.Collapsed);
                }
            }

            // ToList takes a snapshot first, because the loop removes keys from the dictionary it
            // reads.
            foreach (var entry in _overflowWidths.Keys.Where(entry => !hidden.Contains(entry)).ToList()) {
                _overflowWidths.Remove(entry);
                entry.InvalidateProperty(UIElement.VisibilityProperty);
            }

            // Idle parts, containers whose parts are all demoted and groups with nothing left have nothing
            // of their own to draw
            var emptied = new HashSet<UIElement>(IdleParts());
            // Collapses a container other than the entry itself when none of its entries fit, a
            // group when none of its entries fit, and the idle parts that show no command.
            foreach (var container in decided.GroupBy(d => d.Container)) {
                if (!ReferenceEquals(container.Key, container.First().Entry) &&
                    container.All(d => !d.Fits)) {
                    emptied.Add(container.Key);
                }
            }

            foreach (var group in decided.GroupBy(d => d.Group)) {
                if (group.All(d => !d.Fits)) emptied.Add(group.Key);
            }

            foreach (var container in emptied) {
                _overflowContainers.Add(container);
                if (container.Visibility == Visibility.Visible) {
                    container.SetCurrentValue(UIElement.VisibilityProperty, Visibility.Collapsed);
                }
            }

            // Containers no longer emptied are invalidated, so they return to their own
            // visibility.
            foreach (var container in _overflowContainers.Where(container => !emptied.Contains(container)).ToList()) {
                _overflowContainers.Remove(container);
                container.InvalidateProperty(UIElement.VisibilityProperty);
            }
        }

        /// <summary>Content hosts of the bar's groups, and groups or menus within them, that show no
        /// command.</summary>
        private List<UIElement> IdleParts() {
            // Looks at content hosts the bar wants shown. Their content is watched for visibility
            // changes, and a host is idle when nothing in it shows a command. Otherwise nested
            // groups and menus inside it are checked.
            var idle = new List<UIElement>();
            foreach (var group in Toolbar.Groups) {
                foreach (var child in group.Children) {
                    if (child is ContentControl { Content: DependencyObject content } host && WantsVisible(host)) {
                        WatchVisibility(content);
                        if (!ShowsCommand(content)) idle.Add(host);
                        else CollectIdleWithin(content, idle);
                    }
                }
            }

            return idle;
        }

        /// <summary>
        /// Commands and parts not wanted visible are skipped. A nested group or menu showing no
        /// command is idle; any other part is searched further.
        /// </summary>
        private void CollectIdleWithin(DependencyObject root, List<UIElement> idle) {
            foreach (var element in PartsOf(root).OfType<UIElement>()) {
                // A command's own visibility is left to the command
                bool isCommand = element is ButtonBase or MenuItem;
                if (isCommand || !WantsVisible(element)) continue;
                if (element is ToolbarGroup or ToolbarMenu && !ShowsCommand(element)) idle.Add(element);
                else CollectIdleWithin(element, idle);
            }
        }

        /// <summary>Watches the parts' own visibility, so a change queues an update.</summary>
        private void WatchVisibility(DependencyObject root) {
            // Each element gets one handler, tracked in _visibilityWatched, which queues an update
            // when its visibility changes. Recursion continues into elements already watched, so
            // children added later are watched too.
            foreach (var element in PartsOf(root).OfType<UIElement>()) {
                if (_visibilityWatched.Add(element)) {
                    System.ComponentModel.DependencyPropertyDescriptor
                        .FromProperty(UIElement.VisibilityProperty, element.GetType())
                        .AddValueChanged(element, (_, _) => QueueOverflow());
                }

                WatchVisibility(element);
            }
        }

        /// <summary>Whether any command inside is shown.</summary>
        private bool ShowsCommand(DependencyObject root) {
            // Commands count by their actual visibility, so a command the overflow collapsed does
            // not count. Any other part must be wanted visible and contain a shown command.
            foreach (var element in PartsOf(root).OfType<UIElement>()) {
                bool isCommand = element is ButtonBase or MenuItem;
                if (isCommand ? element.Visibility == Visibility.Visible : WantsVisible(element) &&
                    ShowsCommand(element)) return true;
            }

            return false;
        }

        /// <summary>
        /// The toolbar's groups, or an element's logical children.
        /// </summary>
        private static IEnumerable<UIElement> PartsOf(DependencyObject root) =>
            (root as Toolbar)?.Groups ?? LogicalTreeHelper.GetChildren(root).OfType<UIElement>();

        /// <summary>
        /// A part takes room only while the bar is asking it to show: a part collapsed by the overflow
        /// still counts as wanting to show.
        /// </summary>
        private bool WantsVisible(UIElement element) {
            // A part collapsed by the overflow is still wanted when its current visibility came
            // from SetCurrentValue. Once something else sets its visibility, the source is no
            // longer current, and its real visibility decides.
            if ((_overflowWidths.ContainsKey(element) || _overflowContainers.Contains(element)) &&
                DependencyPropertyHelper.GetValueSource(element, UIElement.VisibilityProperty).IsCurrent) {
                return true;
            }

            return element.Visibility == Visibility.Visible;
        }

        /// <summary>The entry's width now, at least what it had when it was demoted.</summary>
        private double WidthOf(UIElement entry) {
            // An entry not measured yet is measured here
            double width = entry.DesiredSize.Width;
            // A collapsed entry measures 0, so the width remembered at demotion is used. Example:
            // demoted at 120 and now measuring 0, WidthOf gives max(120, 0) = 120. A visible entry
            // not yet measured is measured here with unlimited space.
            if (width <= 0 && entry.Visibility == Visibility.Visible) {
                entry.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                width = entry.DesiredSize.Width;
            }

            return _overflowWidths.TryGetValue(entry, out double last) ? Math.Max(last, width) : width;
        }

        /// <summary>
        /// The part of a container's width its parts do not account for, measured while the container is
        /// shown and remembered for when it is not.
        /// </summary>
        private double OverheadOf(UIElement container, IEnumerable<UIElement> entries) {
            // The overhead is remembered per hosted content, or per container when it hosts
            // nothing. It is re-measured only while the container shows, its visible parts have
            // width, and it is wider than them. Example: 140 wide over parts summing 100 stores
            // 40. Otherwise the remembered value, or 0, is used.
            object measured = container is ContentControl { Content: { } content } ? content : container;
            double partSum = entries.Where(entry => entry.Visibility == Visibility.Visible).Sum(entry => entry.DesiredSize.Width);
            if (container.Visibility == Visibility.Visible && partSum > 0 && container.DesiredSize.Width > partSum) {
                return _containerOverheads[measured] = container.DesiredSize.Width - partSum;
            }

            return _containerOverheads.TryGetValue(measured, out double overhead) ? overhead : 0;
        }

        /// <summary>
        /// The width left for the toolbar: the control's width minus its border, the leading host, the
        /// See more button with its separator, and the search column's minimum width.
        /// </summary>
        private double AvailableRowWidth() {
            // Example: 900 wide, border 2, leading host 100, See more 32, separator 9, search
            // floor 200 plus margins 8 leaves 549. The See more room and its separator are always
            // subtracted, even while the button is hidden.
            double floor = SearchColumn.MinWidth;

            double border = Content is Border frame
                ? frame.Padding.Left + frame.Padding.Right + frame.BorderThickness.Left + frame.BorderThickness.Right
                : 0;
            double search = TrailingHost.Visibility == Visibility.Collapsed
                ? 0 : floor + TrailingHost.Margin.Left + TrailingHost.Margin.Right;

            if (SeeMoreButton.DesiredSize.Width > 0) {
                _seeMoreWidth = SeeMoreButton.DesiredSize.Width;
            }

            return ActualWidth - border - LeadingHost.DesiredSize.Width - _seeMoreWidth - _separatorWidth - search;
        }

        /// <summary>
        /// Takes the separator width from the See more separator or, while that is not measured, from the
        /// first separator in the toolbar.
        /// </summary>
        private void MeasureSeparator() {
            // Keeps the previous width when neither separator has been measured yet.
            var separator = SeeMoreSeparator.DesiredSize.Width > 0
                ? SeeMoreSeparator
                : FindVisual<ToolbarSeparator>(Toolbar);
            if (separator != null && separator.DesiredSize.Width > 0) {
                _separatorWidth = separator.DesiredSize.Width;
            }
        }

        /// <summary>
        /// A group's commands, each paired with the container whose width it asks for: the button itself,
        /// the menu holding an item, or the content host of a page's commands.
        /// </summary>
        private IEnumerable<(UIElement Container, UIElement Entry)> EntriesOf(ToolbarGroup group) {
            // A button is its own container. A menu's items share the menu as container, a content
            // host lends itself to every entry inside, and any other child counts as one whole
            // entry.
            foreach (var child in group.Children.OfType<UIElement>()) {
                if (child is ToolbarButton outer) {
                    yield return (outer, outer);
                } else if (child is ToolbarMenu menu) {
                    foreach (var sub in menu.Items.OfType<MenuItem>()) yield return (menu, sub);
                } else if (child is ContentControl { Content: DependencyObject content } host) {
                    foreach (var entry in EntriesIn(content)) yield return (host, entry);
                } else {
                    yield return (child, child);
                }
            }
        }

        /// <summary>
        /// Buttons are yielded whatever their visibility, and the caller filters them. Other parts
        /// are entered only while wanted visible, so a hidden subgroup adds no entries.
        /// </summary>
        private IEnumerable<UIElement> EntriesIn(DependencyObject root) {
            foreach (var child in PartsOf(root).OfType<UIElement>()) {
                // A button is always an entry; its own visibility is checked by the caller
                if (child is ToolbarButton direct) yield return direct;
                else if (WantsVisible(child)) {
                    if (child is ToolbarMenu menu) {
                        foreach (var sub in menu.Items.OfType<MenuItem>()) yield return sub;
                    } else {
                        foreach (var entry in EntriesIn(child)) yield return entry;
                    }
                }
            }
        }

        private static T? FindVisual<T>(DependencyObject root) where T : DependencyObject {
            // Searches depth-first through the visual tree and returns the first match, or null.
            int count = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++) {
                var child = VisualTreeHelper.GetChild(root, i);
                if (child is T visual) return visual;
                if (FindVisual<T>(child) is { } found) return found;
            }

            return null;
        }

        /// <summary>
        /// The demoted commands grouped by the toolbar group they come from, one run per group.
        /// </summary>
        private List<List<MenuItem>> OverflowRuns() {
            // A new run starts whenever the group changes. A group whose demoted entries are not
            // adjacent therefore gets more than one run. Entries without a proxy are skipped.
            var runs = new List<List<MenuItem>>();
            ToolbarGroup? run = null;
            foreach (var (group, entry) in _overflowOrder) {
                var proxy = ProxyFor(entry);
                if (proxy == null) continue;
                if (!ReferenceEquals(group, run) || runs.Count == 0) {
                    runs.Add(new List<MenuItem>());
                    run = group;
                }

                runs[^1].Add(proxy);
            }

            return runs;
        }

        /// <summary>One overflowing entry as a menu item: a button becomes an item that clicks it; a menu
        /// item is copied as it currently stands.</summary>
        private static MenuItem? ProxyFor(UIElement entry) {
            // A button becomes an item that mirrors its text, enablement, tooltip and icon, and
            // raises the button's Click when chosen. A menu item first raises SubmenuOpened so it
            // can refresh its items, and is then copied. Anything else has no proxy.
            if (entry is ToolbarButton button) {
                var item = new MenuItem {
                    Header = button.Text,
                    IsEnabled = button.IsEnabled,
                    ToolTip = button.ToolTip,
                    Icon = IconOf(button.Icon)
                };
                item.Click += (_, _) => button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, button));
                return item;
            }

            if (entry is MenuItem menu) {
                // Lets the submenu update its items before they are copied
                menu.RaiseEvent(new RoutedEventArgs(MenuItem.SubmenuOpenedEvent, menu));
                return CopyOf(menu);
            }

            return null;
        }

        /// <summary>
        /// Copies recursively, skipping hidden children. A separator is held back and added only
        /// before the next copied entry. Example: separator, A, separator, separator, hidden B
        /// gives just A. The icon is copied only from a ContentControl host. Only a leaf copy
        /// forwards its click to the original.
        /// </summary>
        private static MenuItem CopyOf(MenuItem original) {
            var copy = new MenuItem {
                Header = original.Header,
                IsEnabled = original.IsEnabled,
                IsCheckable = original.IsCheckable,
                IsChecked = original.IsChecked,
                FontWeight = original.FontWeight,
                InputGestureText = original.InputGestureText,
                ToolTip = original.ToolTip,
                Icon = IconOf(original.Icon is ContentControl host ? host.ContentTemplate : null)
            };
            bool pendingSeparator = false;
            foreach (var child in original.Items) {
                if (child is UIElement { Visibility: not Visibility.Visible }) continue;
                if (child is MenuItem sub) {
                    if (pendingSeparator) {
                        copy.Items.Add(new Separator());
                        pendingSeparator = false;
                    }

                    copy.Items.Add(CopyOf(sub));
                } else if (child is Separator) {
                    // A separator is copied only between two copied entries
                    pendingSeparator = copy.Items.Count > 0;
                }
            }

            if (!original.HasItems) copy.Click += (_, _) => original.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent, original));
            return copy;
        }

        /// <summary>
        /// Wraps a template in a 16 by 16 icon host that takes no focus, or returns null when there
        /// is no template.
        /// </summary>
        private static ContentControl? IconOf(DataTemplate? icon) =>
            icon == null ? null : new ContentControl {
                ContentTemplate = icon,
                Width = 16,
                Height = 16,
                Focusable = false
            };

        /// <summary>
        /// Places the context menu under its button, or at the mouse when the button is not shown.
        /// </summary>
        internal static void PlaceUnder(ContextMenu menu, UIElement target) {
            // A target that is not visible, such as a demoted button opened from a menu or a key,
            // has nowhere to anchor, so the menu opens at the mouse.
            if (target.IsVisible) {
                menu.PlacementTarget = target;
                menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            } else {
                menu.PlacementTarget = null;
                menu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
            }
        }

        /// <summary>
        /// Width is kept even for entries that do not fit, so Apply can remember it for the next
        /// round.
        /// </summary>
        private sealed record Decision(ToolbarGroup Group, UIElement Container, UIElement Entry, bool Fits, double Width);
    }
}
