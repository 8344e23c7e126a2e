using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.DiskCommander.LibUI.UI;
using MelsaRa.DiskCommander.WinApp.Dialogs;
using MelsaRa.DiskCommander.WinApp.Helpers;
using MelsaRa.DiskCommander.WinApp.Licensing;
using MelsaRa.DiskCommander.WinApp.Logic;
using MelsaRa.DiskCommander.WinApp.Logic.Duplicates;
using MelsaRa.DiskCommander.WinApp.Main;
using MelsaRa.DiskCommander.WinApp.UI.Controls;
using MelsaRa.DiskCommander.WinApp.ViewModels;
using MelsaRa.DiskCommander.WinApp.UI.MainControls;
using MelsaRa.Shared.FileSystem;
using MelsaRa.Shared.Lib.UI.Dialogs;

namespace MelsaRa.DiskCommander.WinApp.UI.MainControls;

/// <summary>
/// The duplicate finder as one page: you pick the places, search, review
/// the groups, and clean up the chosen copies — all in the control, with a
/// step bar and the search terms as chips. The scans themselves live in
/// <see cref="DuplicatesWizardVM"/>; this control only draws and routes.
/// </summary>
public partial class DuplicatesWizardControl : BaseControl
{
    private const int StepPlaces = 0;
    private const int StepSearch = 1;
    private const int StepReview = 2;
    private const int StepCleanUp = 3;

    /// <summary>The backing view model.</summary>
    public DuplicatesWizardVM ViewModel { get; } = new();

    /// <summary>The list that shows single files.</summary>
    public DuplicatesListControl ResultsListControl => ResultsList;

    /// <summary>
    /// Set while the terms are changed from the review: the scope panel
    /// shows instead of the results.
    /// </summary>
    private bool _editingTerms;

    private DuplicatePlace _placeFilter;
    private bool _onlyAcrossPlaces;
    private DuplicateSearchScope _filterScope;

    public DuplicatesWizardControl()
    {
        InitializeComponent();

        // Every view model change redraws the whole page. UpdateVisuals must therefore stay cheap
        // and safe to run in any state.
        ViewModel.PropertyChanged += (_, _) => UpdateVisuals();
        ViewModel.ScanFinished += (_, _) =>
        {
            // The single-file list is refreshed on every finished scan, even when the review is
            // not shown.
            ResultsList.UpdateDataContext();
            // The taskbar flashes on this control's window first. The main window is used only
            // when that call returned false and this window is not visible, so a hidden or closed
            // host still tells the user the search ended.
            if (!TaskbarFlash.UntilActive(Window.GetWindow(this))
                && Window.GetWindow(this) is not { IsVisible: true })
                TaskbarFlash.UntilActive(MelsaRa.DiskCommander.WinApp.Main.MainWindow.Instance);
        };
        Loaded += (_, _) => UpdateVisuals();
        PlacesCard.DataContext = ViewModel.Places;
        // Only HasChecked is of interest here. The search buttons follow it at once, without a
        // full redraw.
        ViewModel.Places.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(ViewModel.Places.HasChecked)) return;
            StartSearchButton.IsEnabled = ViewModel.Places.HasChecked;
            StoppedSearchAgainButton.IsEnabled = ViewModel.Places.HasChecked;
        };
        // The view model can retarget the page. Setting DataContext here lets the host's data
        // context flow back into UpdateDataContext.
        ViewModel.RetargetRequested += place => DataContext = place;
        StepBar.SetSteps(
        [
            Properties.Resources.Dup_Step_Places,
            Properties.Resources.Dup_Step_Search,
            Properties.Resources.Dup_Step_Review,
            Properties.Resources.Dup_Step_CleanUp
        ]);
        UpdateVisuals();
    }

    /// <summary>
    /// Points the view model at the current folder and, when the control is
    /// visible, syncs the step with the data and redraws.
    /// </summary>
    public override void UpdateDataContext()
    {
        // The target is set even while hidden, so the view model never works on a stale folder.
        // The step sync and redraw wait until the control is visible.
        ViewModel.TargetFolder = DataContext as FileObject;
        if (!IsControlVisibleForUpdate())
            return;

        ViewModel.SyncStepWithData();
        UpdateVisuals();
    }

    /// <summary>
    /// Starts the search, optionally for a given place.
    /// </summary>
    public void StartDuplicateScan(FileObject place = null)
    {
        ViewModel.StartScan(place);
    }

    /// <summary>Cancels a search in progress.</summary>
    public void CancelScan()
    {
        ViewModel.CancelScan();
    }

    /// <summary>
    /// Syncs the step with the data when the page is shown again.
    /// </summary>
    public void OnNavigatedTo()
    {
        ViewModel.SyncStepWithData();
        UpdateVisuals();
    }
    /// <summary>
    /// Redraws after the settings changed.
    /// </summary>
    public void RefreshFromSettings()
    {
        UpdateVisuals();
    }

    /// <summary>Forwards the app-wide scan flag from the navigation.</summary>
    public void NotifyScanStateChanged()
    {
        ViewModel.NotifyScanStateChanged();
    }

    private void StartScanButton_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.StartScan(null);
    }

    private void CancelScanButton_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.CancelScan();
    }

private void SearchAgainButton_Click(object sender, RoutedEventArgs e)
    {
        _editingTerms = false;
        StartTickedPlaces();
    }

    /// <summary>
    /// Searches the places ticked on the page.
    /// </summary>
    private void StartTickedPlaces()
    {
        ViewModel.StartPlacesSearch(null);
    }

    /// <summary>
    /// Marks the row's place to be analysed again.
    /// </summary>
    private void AnalyseAgainLink_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is DuplicatePlaceRowVM row)
            row.AnalyseAgain = true;
    }

    private void AddPlaceButton_Click(object sender, RoutedEventArgs e)
    {
        // The candidate places, grouped by kind, then the folder picker and
        // the network folder entry at the foot of the menu.
        var menu = ChipMenu(AddPlaceButton);
        DuplicatePlaceKind? groupKind = null;
        foreach (var candidate in ViewModel.Places.Candidates)
        {
            // A separator goes between runs of different kinds. This assumes Candidates comes
            // grouped by kind; an interleaved order would give extra separators.
            if (groupKind is { } previous && previous != candidate.Kind)
                menu.Items.Add(new Separator());
            groupKind = candidate.Kind;
            var header = new TextBlock();
            header.Inlines.Add(new Run(candidate.Name));
            if (candidate.Detail.Length > 0)
            {
                var detail = new Run("  " + candidate.Detail);
                detail.SetResourceReference(TextElement.ForegroundProperty, "TextMutedBrush");
                header.Inlines.Add(detail);
            }
            var item = new MenuItem
            {
                Header = header,
                IsEnabled = !candidate.IsLocked, ToolTip = candidate.IsLocked ? Properties.Resources.Dup_Places_Locked_Tip : null
            };
            ToolTipService.SetShowOnDisabled(item, true);
            // Copied to a local so each item's handler adds its own candidate.
            var place = candidate.Root;
            item.Click += (_, _) => ViewModel.Places.AddPlace(place);
            menu.Items.Add(item);
        }
        // With no candidates the menu starts straight at the folder entries, with no leading
        // separator.
        if (menu.Items.Count > 0)
            menu.Items.Add(new Separator());
        var folder = new MenuItem { Header = Properties.Resources.Dup_Places_AddFolder };
        folder.Click += (_, _) => AddFolderFromDialog();
        menu.Items.Add(folder);
        var network = new MenuItem { Header = Properties.Resources.Dup_Places_AddNetworkFolder };
        network.Click += (_, _) => ShowNetworkFolderEntry();
        menu.Items.Add(network);
        menu.IsOpen = true;
    }

    private void RemovePlaceButton_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is DuplicatePlaceRowVM row)
            ViewModel.Places.Remove(row);
    }

    /// <summary>
    /// Browses for a folder and adds it as a place; a network path is
    /// added as a network folder.
    /// </summary>
    private void AddFolderFromDialog()
    {
        var path = FileDialogs.BrowseForFolder("");
        // A network path is tested before the empty check. The network helper must therefore cope
        // with an empty or null path from a cancelled dialog.
        if (NetworkFolders.IsUncPath(path))
        {
            ViewModel.Places.AddNetworkFolder(path);
            return;
        }
        if (string.IsNullOrEmpty(path))
            return;
        // A path that the file system model cannot find adds nothing, and no message is shown.
        var root = FileObject.Computer?.Find(path);
        if (root != null)
            ViewModel.Places.AddFolder(root);
    }

    /// <summary>Shows the network folder field.</summary>
    private void ShowNetworkFolderEntry()
    {
        NetworkFolderMessage.Visibility = Visibility.Collapsed;
        NetworkFolderEntry.Visibility = Visibility.Visible;
        NetworkFolderPath.Focus();
        NetworkFolderPath.SelectAll();
    }

    /// <summary>
    /// Hides the network folder field.
    /// </summary>
    private void NetworkFolderCancelButton_Click(object sender, RoutedEventArgs e)
    {
        NetworkFolderEntry.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Enter adds the place; Escape just closes the field.
    /// </summary>
    private void NetworkFolderPath_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            // Fire and forget; the method catches nothing beyond its finally, and all its messages
            // go to the field below.
            _ = AddNetworkFolderAsync();
        }
        else if (e.Key == Key.Escape)
        {
            e.Handled = true;
            NetworkFolderEntry.Visibility = Visibility.Collapsed;
        }
    }

    private void NetworkFolderAddButton_Click(object sender, RoutedEventArgs e)
    {
        _ = AddNetworkFolderAsync();
    }

    /// <summary>
    /// Checks the typed path and, only when it answers, adds it as a place
    /// and closes the field — a bad path or an unanswering share stays on
    /// screen with a message instead of becoming a place the search would
    /// later find empty.
    /// </summary>
    private async Task AddNetworkFolderAsync()
    {
        var normalized = NetworkFolders.Normalize(NetworkFolderPath.Text);
        // Normalize returns null for input it cannot read as a network path. That is reported at
        // once, with no reach check.
        if (normalized is null)
        {
            ShowNetworkFolderMessage(Properties.Resources.Dup_Places_NetworkFolder_Invalid);
            return;
        }
        // Disabled while the check runs, so a second Enter or click cannot start a parallel check.
        // Enter in the text box is not blocked by this.
        NetworkFolderAddButton.IsEnabled = false;
        ShowNetworkFolderMessage(Properties.Resources.Dup_Places_NetworkFolder_Checking);
        try
        {
            // The share must answer within 10 seconds. A share that answers later is treated as
            // unreachable.
            if (!await NetworkFolders.IsReachableAsync(normalized, TimeSpan.FromSeconds(10)))
            {
                ShowNetworkFolderMessage(string.Format(CultureInfo.CurrentCulture,
                    Properties.Resources.Dup_Places_NetworkFolder_Unreachable, normalized));
                return;
            }
        }
        finally
        {
            // Re-enabled on every exit, including the unreachable return and any exception from
            // the check.
            NetworkFolderAddButton.IsEnabled = true;
        }
        // Reached only after a successful check. The field is cleared and closed only here, so a
        // failed path stays in place for editing.
        ViewModel.Places.AddNetworkFolder(normalized);
        NetworkFolderPath.Clear();
        NetworkFolderMessage.Visibility = Visibility.Collapsed;
        NetworkFolderEntry.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Shows a message under the network folder field.
    /// </summary>
    private void ShowNetworkFolderMessage(string text)
    {
        NetworkFolderMessage.Text = text;
        NetworkFolderMessage.Visibility = Visibility.Visible;
    }

    private void ReportButton_Click(object sender, RoutedEventArgs e)
    {
        var menu = ChipMenu(ReportButton);
        // The export is offered disabled when there are no groups, rather than producing an empty
        // file.
        var csv = new MenuItem { Header = Properties.Resources.Export_Csv, IsEnabled = ViewModel.Groups.Count > 0 };
        // The export takes the single-files grid, so it writes whatever that list last showed.
        csv.Click += (_, _) => MainWindow.Instance?.DiskCommanderContent?.Exports.ExportDataGridAsCsv(ResultsList.DataGrid);
        menu.Items.Add(csv);
        menu.IsOpen = true;
    }

    /// <summary>
    /// Opens the scope panel so the terms can be changed.
    /// </summary>
    private void ChangeTermsLink_Click(object sender, RoutedEventArgs e)
    {
        _editingTerms = true;
        UpdateVisuals();
    }

    /// <summary>
    /// Leaves the term editor again and returns to the results.
    /// </summary>
    private void BackToAnswerButton_Click(object sender, RoutedEventArgs e)
    {
        _editingTerms = false;
        UpdateVisuals();
    }

    /// <summary>
    /// Refreshes the rule chips' text from the settings.
    /// </summary>
    private void UpdateRuleChips()
    {
        UpdateTermsText();
        // A rule with no listed option shows as Manual.
        KeepChipValue.Text = RuleOptions().FirstOrDefault(p => p.Rule == ViewModel.SelectionRule)?.ShortText
                             ?? Properties.Resources.Dup_Keep_Short_Manual;
        SortChipValue.Text = SortOptions().FirstOrDefault(p => p.Value == ViewModel.GroupSort)?.Text ?? Properties.Resources.DuplicatesWizard_Sort_Wasted;
        // The chip reads the saved setting, while the menu below also lists the view model's size;
        // the two are set together in MinSizeChip_Click.
        MinSizeChipValue.Text = MinSizeText(SharedConfig.UserSettings.MinimumFileSizeForDuplicateCheckInBytes);
        CompareChipValue.Text = ViewModel.ComparedFolder is { } compared
            ? string.Format(CultureInfo.CurrentCulture, Properties.Resources.Dup_Chip_Compare_Value,
                compared.Name, ViewModel.ComparedCopiesElsewhere)
            : Properties.Resources.Dup_Chip_Compare_None;
        TypesChipValue.Text = TypesText();
        ExclusionsChipValue.Text = ExclusionsText();
    }

    /// <summary>
    /// Joins the terms into one line: the label, then the minimum size,
    /// the file types and the exclusions.
    /// </summary>
    private void UpdateTermsText()
    {
        TermsText.Text = Properties.Resources.Dup_Terms_Label + " " + string.Join(
            " · ",
            $"{Properties.Resources.Dup_Chip_MinSize} {MinSizeText(SharedConfig.UserSettings.MinimumFileSizeForDuplicateCheckInBytes)}",
            $"{Properties.Resources.Dup_Chip_Types} {TypesText()}",
            $"{Properties.Resources.Dup_Chip_Exclusions} {ExclusionsText()}");
    }

    /// <summary>
    /// The search-types chip's value.
    /// </summary>
    private static string TypesText() => SharedConfig.UserSettings.DuplicatesOwnFilesOnly
        ? Properties.Resources.Dup_Chip_Types_Own
        : Properties.Resources.Dup_Chip_Types_All;

    /// <summary>
    /// The exclusions chip's value.
    /// </summary>
    private static string ExclusionsText()
    {
        // A null exclusions list counts as none.
        var count = SharedConfig.UserSettings.ExcludedFileObjects?.Count ?? 0;
        return count switch
        {
            0 => Properties.Resources.Dup_Chip_Exclusions_None,
            1 => Properties.Resources.Dup_Chip_Exclusions_One,
            _ => string.Format(CultureInfo.CurrentCulture, Properties.Resources.Dup_Chip_Exclusions_Count, count)
        };
    }

    /// <summary>
    /// A chip's popup menu, opening below the chip, its items in the
    /// content font size.
    /// </summary>
    private static ContextMenu ChipMenu(Button chip)
    {
        var menu = new ContextMenu { PlacementTarget = chip, Placement = PlacementMode.Bottom };
        // The new style is based on the app's MenuItem style, so only the font size changes.
        // Without BasedOn the items would lose the theme.
        var itemStyle = new Style(typeof(MenuItem), chip.TryFindResource(typeof(MenuItem)) as Style);
        itemStyle.Setters.Add(new Setter(FontSizeProperty, new DynamicResourceExtension("ContentTextFontSize")));
        // Keyed by type, so every MenuItem added to this menu picks the style up implicitly.
        menu.Resources[typeof(MenuItem)] = itemStyle;
        return menu;
    }

    /// <summary>
    /// One check item — checked shows the live choice in the menu too.
    /// </summary>
    private static void AddChipItem(ContextMenu menu, string header, bool isChecked, Action chosen)
    {
        // IsCheckable lets WPF toggle the check on click. The menu is rebuilt on every open, so
        // the check always reflects the live value, not the toggle.
        var item = new MenuItem { Header = header, IsCheckable = true, IsChecked = isChecked };
        item.Click += (_, _) => chosen();
        menu.Items.Add(item);
    }

    private void KeepChip_Click(object sender, RoutedEventArgs e)
    {
        var menu = ChipMenu(KeepChip);
        foreach (var option in RuleOptions())
        {
            // Copied per loop pass so each item's handler applies its own option.
            var captured = option;
            AddChipItem(menu, option.Text, option.Rule == ViewModel.SelectionRule, () => ApplyKeepRule(captured));
        }
        menu.IsOpen = true;
    }

    /// <summary>
    /// Applies the chosen keep rule through the view model.
    /// </summary>
    private void ApplyKeepRule(RuleOption option)
    {
        // Choosing the current rule does nothing, so the selection is not recomputed and manual
        // picks are not lost.
        if (option.Rule == ViewModel.SelectionRule)
            return;
        // Premium rules are refused in the free edition before anything changes. The chip then
        // keeps the old rule.
        if (option.IsPremium && FeatureGate.BlockedInFreeEdition(PremiumFeature.DuplicateAutomation))
            return;
        ViewModel.SelectionRule = option.Rule;
        // Changing the rule re-applies it to all groups. Picks made by hand are replaced.
        ViewModel.ApplySelectionRule();
        UpdateRuleChips();
    }

    private void SortChip_Click(object sender, RoutedEventArgs e)
    {
        var menu = ChipMenu(SortChip);
        foreach (var option in SortOptions())
        {
            var value = option.Value;
            AddChipItem(menu, option.Text, value == ViewModel.GroupSort, () =>
            {
                ViewModel.GroupSort = value;
                UpdateRuleChips();
            });
        }
        menu.IsOpen = true;
    }

    private void MinSizeChip_Click(object sender, RoutedEventArgs e)
    {
        var menu = ChipMenu(MinSizeChip);
        foreach (var option in MinSizeOptions())
        {
            var bytes = option.Bytes;
            // The option's size is compared with the saved setting to tick it.
            AddChipItem(menu, option.Text, bytes == SharedConfig.UserSettings.MinimumFileSizeForDuplicateCheckInBytes, () => ApplyRuleChange(() =>
            {
                // Both the saved setting and the view model get the size. The view model's value
                // decides which extra option MinSizeOptions adds.
                SharedConfig.UserSettings.MinimumFileSizeForDuplicateCheckInBytes = bytes;
                ViewModel.MinimumFileSizeInBytes = bytes;
            }));
        }
        menu.IsOpen = true;
    }

    /// <summary>
    /// Edits the exclusions in the settings dialog, then takes a changed
    /// count as a rule change.
    /// </summary>
    private void ExclusionsChip_Click(object sender, RoutedEventArgs e)
    {
        // The dialog is modal, so the count after it returns is the edited one. Only a change in
        // count counts as a change, so an edit that keeps the count is not saved here.
        var before = SharedConfig.UserSettings.ExcludedFileObjects?.Count ?? 0;
        MainWindow.Instance?.DiskCommanderContent?.DiskCommanderNavigation?.OpenSettingsDialog("duplicates");
        if ((SharedConfig.UserSettings.ExcludedFileObjects?.Count ?? 0) == before)
        {
            UpdateRuleChips();
            return;
        }
        // The settings dialog already changed the list; the empty change just saves and refreshes
        // the chips.
        ApplyRuleChange(() => { });
    }

    private void CompareChip_Click(object sender, RoutedEventArgs e)
    {
        var menu = ChipMenu(CompareChip);
        // This item is never shown ticked. A cancelled or unknown folder leaves the comparison as
        // it was.
        AddChipItem(menu, Properties.Resources.Dup_Chip_Compare_Pick, false, () =>
        {
            var path = FileDialogs.BrowseForFolder("");
            if (string.IsNullOrEmpty(path))
                return;
            var root = FileObject.Computer?.Find(path);
            if (root != null)
                CompareWith(root);
        });
        AddChipItem(menu, Properties.Resources.Dup_Chip_Compare_Clear, ViewModel.ComparedFolder == null, () => CompareWith(null));
        menu.IsOpen = true;
    }

    /// <summary>
    /// Applies the compare folder. Choosing one moves a Manual keep rule
    /// onto Keep original location, which is what comparing means.
    /// </summary>
    internal void CompareWith(FileObject folder)
    {
        // Comparing needs a keep rule that prefers one location. A Manual rule is moved to Keep
        // original location before the folder is set, while any other rule is left alone.
        if (folder != null && ViewModel.SelectionRule == DuplicateSelectionRule.Manual)
            ViewModel.SelectionRule = DuplicateSelectionRule.KeepOriginalLocation;
        ViewModel.ComparedFolder = folder;
        UpdateRuleChips();
    }

    private void TypesChip_Click(object sender, RoutedEventArgs e)
    {
        var menu = ChipMenu(TypesChip);
        var current = SharedConfig.UserSettings.DuplicatesOwnFilesOnly;
        // Two fixed choices; the tuple is deconstructed so each lambda captures its own flag.
        foreach (var (text, own) in new (string Text, bool Own)[]
                 {
                     (Properties.Resources.Dup_Chip_Types_All, false), (Properties.Resources.Dup_Chip_Types_Own, true)
                 })
            AddChipItem(menu, text, own == current, () => ApplyRuleChange(() => SharedConfig.UserSettings.DuplicatesOwnFilesOnly = own));
        menu.IsOpen = true;
    }

    /// <summary>
    /// Applies a rule change, saves the settings and refreshes the chips.
    /// </summary>
    private void ApplyRuleChange(Action change)
    {
        change();
        // Every rule change is saved at once; a crash after a pick keeps it.
        SharedConfig.UserSettings.Save(false);
        UpdateRuleChips();
    }

    private void StepBar_StepPicked(object sender, int index)
    {
        switch (index)
        {
            case StepPlaces:
            {
                // From review or clean up this means editing the terms.
                var current = ViewModel.CurrentStep;
                // From review or clean-up, Places returns to the review state with term editing
                // on, so the results stay behind the editor. Earlier states go to the plain scope.
                if (current is DuplicatesPageState.Review or DuplicatesPageState.CleanUp)
                {
                    ViewModel.BackToReview();
                    _editingTerms = true;
                    UpdateVisuals();
                }
                else
                    ViewModel.GoToScope();
                break;
            }
            case StepReview: // Review — back from a running clean up too
                _editingTerms = false;
                ViewModel.BackToReview();
                // Picking Review always returns to the groups view, even if the selection list was
                // open.
                ViewModel.DetailsView = DuplicatesDetailsView.Groups;
                UpdateVisuals();
                break;
            case StepSearch:
                // Search is never a destination; the bar enables it only while the scan runs.
                break; // Search is shown only while it runs
            case StepCleanUp: // Clean up, when the copies are chosen
                _editingTerms = false;
                // This goes through the same check as the button, so it does nothing when no copy
                // is chosen.
                CleanUpButton_Click(sender, new RoutedEventArgs());
                UpdateVisuals();
                break;
        }
    }

    /// <summary>
    /// Shows or hides the selected copies' own list, remembering it so a
    /// return to results keeps the same view.
    /// </summary>
    internal void ShowSelectionList(bool show)
    {
        // Returning to review first, so this works from clean-up too.
        ViewModel.BackToReview();
        ViewModel.DetailsView = show ? DuplicatesDetailsView.AllFiles : DuplicatesDetailsView.Groups;
        if (show)
            ShowSelectedFiles();
    }

    private void SelectionListButton_Click(object sender, RoutedEventArgs e)
    {
        // The button toggles between the two views.
        ShowSelectionList(ViewModel.DetailsView != DuplicatesDetailsView.AllFiles);
    }

    /// <summary>
    /// Loads the copies marked for removal into the results list.
    /// </summary>
    private void ShowSelectedFiles()
    {
        // The list is rebuilt from the groups each time, so it follows the current marks.
        var files = ViewModel.Groups.SelectMany(g => g.Files)
            .Where(f => f.IsMarkedForRemoval).Select(f => f.FileObject).ToList();
        ResultsList.ShowFiles(files);
    }

    private void ClearSelectionButton_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.ClearSelection();
    }

    /// <summary>
    /// Makes one copy the group's kept one, from its own button.
    /// </summary>
    private void KeepButton_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is DuplicateFileVM file)
            file.KeepThis();
    }

    /// <summary>
    /// Shows the link's file in its folder in the main window.
    /// </summary>
    private void PathLink_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not DuplicateFileVM file)
            return;

        MainWindow.Instance?.DiskCommanderContent?.ShowInFolder(file.FileObject.FullPath);
        MainWindow.Instance?.Activate();
    }

    /// <summary>
    /// Opens one copy with its default app, asking first if it is a program.
    /// </summary>
    private void OpenFileButton_Click(object sender, RoutedEventArgs e)
    {
        // A missing path is silently ignored.
        if ((sender as FrameworkElement)?.DataContext is not DuplicateFileVM file
            || file.FileObject.FullPath is not { } path)
        {
            return;
        }

        var name = file.FileObject.Name ?? path;
        // Files that would run when opened are confirmed first. Anything other than Yes cancels.
        if (IsProgram(path)
            && MessageBoxEx.Show(
                string.Format(CultureInfo.CurrentCulture, Properties.Resources.DuplicatesWizard_OpenProgram_Confirm, name),
                Properties.Resources.ApplicationName, MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        // A false result means the shell could not open the file; the user gets a message, not an
        // exception.
        if (!LongPathLauncher.OpenWithShell(path))
        {
            MessageBoxEx.Show(string.Format(CultureInfo.CurrentCulture, Properties.Resources.DuplicatesWizard_OpenFile_Failed, name),
                Properties.Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// Extensions of files that opening would run rather than display.
    /// </summary>
    private static readonly HashSet<string> _programExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".com", ".scr", ".pif", ".cpl", ".msi", ".msp", ".msc",
        ".bat", ".cmd", ".ps1", ".vbs", ".vbe", ".js", ".jse", ".wsf", ".wsh", ".hta",
        ".jar", ".reg", ".lnk", ".url", ".appref-ms"
    };

    /// <summary>True when the file is one opening would run rather than display.</summary>
    internal static bool IsProgram(string path) =>
        _programExtensions.Contains(Path.GetExtension(path));

    /// <summary>
    /// Shows one copy in an Explorer window, file selected.
    /// </summary>
    private void OpenInExplorerButton_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not DuplicateFileVM file)
            return;

        try
        {
            // The path is quoted so spaces keep it in one argument.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                "explorer.exe", "/select,\"" + file.FileObject.FullPath + "\"") { UseShellExecute = true });
        }
        catch
        {
            // Explorer not launchable: nothing worth showing.
        }
    }

    private void CleanUpButton_Click(object sender, RoutedEventArgs e)
    {
        // Without chosen copies there is nothing to clean up, so the step does not change.
        if (ViewModel.SelectedCopyCount == 0)
            return;

        ViewModel.GoToCleanUp();
    }

    /// <summary>
    /// The radio button for each action.
    /// </summary>
    private RadioButton RadioFor(DuplicatesCleanUpAction action) => action switch
    {
        DuplicatesCleanUpAction.ReplaceWithHardlinks => HardlinkRadio,
        DuplicatesCleanUpAction.MoveToFolder => MoveRadio,
        DuplicatesCleanUpAction.DeletePermanently => PermanentRadio,
        DuplicatesCleanUpAction.Mark => MarkRadio,
        _ => RecycleRadio
    };

    /// <summary>
    /// Keeps the view model's action in step with the picked radio.
    /// </summary>
    private void CleanUpActionRadio_Checked(object sender, RoutedEventArgs e)
    {
        // The radio that raised the event is mapped back to its action. Every action maps to one
        // radio, so the loop finds exactly one.
        foreach (var action in Enum.GetValues<DuplicatesCleanUpAction>())
        {
            if (sender == RadioFor(action))
            {
                ViewModel.CleanUpAction = action;
                return;
            }
        }
    }

    private void CleanUpBackButton_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.BackToReview();
    }

    private void CleanUpCommitButton_Click(object sender, RoutedEventArgs e)
    {
        // Marking removes nothing, so it skips the confirmation and the premium check. The main
        // window is brought forward only when at least one copy was marked.
        if (ViewModel.CleanUpAction == DuplicatesCleanUpAction.Mark)
        {
            // Nothing is removed: the picked copies are only marked.
            if (ViewModel.MarkCleanUpPlan() > 0)
            {
                MainWindow.Instance?.DiskCommanderContent?.ShowMarkedItems();
                MainWindow.Instance?.Activate();
            }
            return;
        }

        // The premium check is done again at commit time, because the radio itself stays pickable
        // in the free edition and only its text carries the premium suffix.
        if (ViewModel.CleanUpAction == DuplicatesCleanUpAction.ReplaceWithHardlinks
            && FeatureGate.BlockedInFreeEdition(PremiumFeature.DuplicateAutomation))
            return;

        // The confirmation and the run use this plan. For hard links it is narrowed first, so the
        // dialog's counts match what will actually be linked.
        var plan = ViewModel.CleanUpPlan;
        // Hard links cannot cross disk volumes, so this action only runs on
        // the copies on the same volume as the kept one.
        if (ViewModel.CleanUpAction == DuplicatesCleanUpAction.ReplaceWithHardlinks)
            plan = plan?.SameVolumeOnly();
        // This catches both a missing plan and a hard-link plan whose copies all sit on other
        // volumes (SameVolumeOnly left nothing).
        if (plan is null || plan.FileCount == 0)
            return;

        var confirmed = new CleanUpConfirmDialog(plan, ViewModel.CleanUpAction) { Owner = Window.GetWindow(this) }.ShowDialog();
        if (confirmed is not (true))
            return;

        // The folder is asked for only after the confirmation. Cancelling the picker then aborts
        // without running anything.
        string destination = null;
        if (ViewModel.CleanUpAction == DuplicatesCleanUpAction.MoveToFolder)
        {
            destination = FileDialogs.BrowseForFolder("");
            if (string.IsNullOrEmpty(destination))
                return;
        }

        ViewModel.ExecuteCleanUp(destination);
    }

    /// <summary>
    /// Finish: back to the results. Another clean up can follow.
    /// </summary>
    private void CleanUpDoneButton_Click(object sender, RoutedEventArgs e)
    {
        // The view model leaves the done state; the single-file list is refreshed because copies
        // may have gone.
        ViewModel.CompleteCleanUp();
        ResultsList.UpdateDataContext();
    }

    private void OpenRecycleBinButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "shell:RecycleBinFolder")
            {
                UseShellExecute = true
            });
        }
        catch
        {
            // Explorer not launchable: nothing worth showing.
        }
    }

    private List<MinSizeOption> MinSizeOptions()
    {
        // Sizes are in binary units: 1L << 20 is 1,048,576 bytes, shown as "1 MB", and 1L << 30 is
        // 1,073,741,824 bytes.
        var options = new List<MinSizeOption>
        {
            new(0, Properties.Resources.DuplicatesWizard_Rules_MinSize_NoLimit),
            new(1L << 20, "1 MB"),
            new(10L << 20, "10 MB"),
            new(100L << 20, "100 MB"),
            new(1L << 30, "1 GB")
        };
        var current = ViewModel.MinimumFileSizeInBytes;
        // A size not in the list, for instance a restored 5 MB, is added and the list re-sorted,
        // so the menu can tick it.
        if (options.All(p => p.Bytes != current))
        {
            options.Add(new MinSizeOption(current, DuplicatesWizardVM.FormatBytesText(current)));
            options.Sort((a, b) => a.Bytes.CompareTo(b.Bytes));
        }
        return options;
    }

    /// <summary>
    /// Falls back to the plain byte text if no option matches the given size.
    /// </summary>
    private string MinSizeText(long bytes) =>
        MinSizeOptions().FirstOrDefault(o => o.Bytes == bytes)?.Text ?? DuplicatesWizardVM.FormatBytesText(bytes);

    private static List<RuleOption> RuleOptions() =>
    [
        new RuleOption(DuplicateSelectionRule.KeepOriginalLocation, Properties.Resources.DuplicatesWizard_Rule_KeepOriginalLocation, Properties.Resources.Dup_Keep_Short_Original, false),
        new RuleOption(DuplicateSelectionRule.KeepNewest, RuleText(Properties.Resources.DuplicatesWizard_Rule_KeepNewest), Properties.Resources.Dup_Keep_Short_Newest, true),
        new RuleOption(DuplicateSelectionRule.KeepOldest, RuleText(Properties.Resources.DuplicatesWizard_Rule_KeepOldest), Properties.Resources.Dup_Keep_Short_Oldest, true),
        new RuleOption(DuplicateSelectionRule.Manual, Properties.Resources.DuplicatesWizard_Rule_Manual, Properties.Resources.Dup_Keep_Short_Manual, false)
    ];

    private static List<ComboOption<DuplicatesGroupSort>> SortOptions() =>
    [
        new ComboOption<DuplicatesGroupSort>(DuplicatesGroupSort.WastedSpace, Properties.Resources.DuplicatesWizard_Sort_Wasted),
        new ComboOption<DuplicatesGroupSort>(DuplicatesGroupSort.Name, Properties.Resources.DuplicatesWizard_Sort_Name),
        new ComboOption<DuplicatesGroupSort>(DuplicatesGroupSort.Copies, Properties.Resources.DuplicatesWizard_Sort_Copies)
    ];

    /// <summary>
    /// Without premium features the text gets a suffix, but the option stays in the menu. The block
    /// happens when it is applied.
    /// </summary>
    private static string RuleText(string text) =>
        MelsaRa.DiskCommander.LibEngine.Configuration.Edition.HasPremiumFeatures ? text : text + Properties.Resources.DuplicatesWizard_PremiumSuffix;

    /// <summary>
    /// A rule option, as its menu row and its chip value.
    /// </summary>
    private sealed class RuleOption
    {
        public RuleOption(DuplicateSelectionRule rule, string text, string shortText, bool isPremium)
        {
            Rule = rule; Text = text; ShortText = shortText; IsPremium = isPremium;
        }

        public DuplicateSelectionRule Rule { get; }
        public string Text { get; }
        /// <summary>The chip's compact name for it.</summary>
        public string ShortText { get; }
        public bool IsPremium { get; }
        public override string ToString() => Text;
    }

    /// <summary>
    /// A minimum size option, as its menu row and its chip value.
    /// </summary>
    private sealed class MinSizeOption(long bytes, string text)
    {
        public long Bytes { get; } = bytes;
        public string Text { get; } = text;
        public override string ToString() => Text;
    }

    /// <summary>
    /// A value with its menu text.
    /// </summary>
    private sealed class ComboOption<T>(T value, string text)
    {
        public T Value { get; } = value;
        public string Text { get; } = text;
        public override string ToString() => Text;
    }

    private Brush GetBrush(string key, Brush fallback) => TryFindResource(key) as Brush ?? fallback;

    /// <summary>
    /// Refreshes every panel and control from the current state.
    /// </summary>
    private void UpdateVisuals()
    {
        UpdateRuleChips();
        UpdateStepBar();
        UpdatePanels();
        UpdateScopeVisuals();
        UpdateScanVisuals();
    }

    /// <summary>
    /// The step bar: the step shown, the places and groups it names, and
    /// the copies chosen. The search is not a destination, so it is
    /// enabled only while it runs.
    /// </summary>
    private void UpdateStepBar()
    {
        var running = ViewModel.IsUnderWay;
        // Results come from the target folder's own flag, not from the group count.
        var hasResults = ViewModel.TargetFolder?.HasDuplicates ?? false;
        var hasSelection = ViewModel.SelectedCopyCount > 0;

        // Term editing overrides the page state, so the bar shows Places while the view model is
        // still in Review.
        StepBar.CurrentIndex = _editingTerms ? 0 : ViewModel.CurrentStep switch
        {
            DuplicatesPageState.Scanning => 1,
            DuplicatesPageState.Review => 2,
            DuplicatesPageState.CleanUp => 3,
            _ => 0
        };

        var placesChecked = ViewModel.Places.CheckedRows.Count;
        // The Places step shows the number of ticked places, formatted with group separators, or
        // nothing when none are ticked.
        StepBar.SetDetail(0, placesChecked > 0 ? placesChecked.ToString("N0", CultureInfo.CurrentCulture) : string.Empty);
        StepBar.SetDetail(1, string.Empty);
        StepBar.SetDetail(2, hasResults && !running
            ? ViewModel.TotalGroupCount.ToString("N0", CultureInfo.CurrentCulture) : string.Empty);
        StepBar.SetDetail(3, hasSelection && !running
            ? string.Format(CultureInfo.CurrentCulture, Properties.Resources.Dup_Step_Selection_Detail,
                ViewModel.SelectedCopyCount.ToString("N0", CultureInfo.CurrentCulture),
                DuplicatesWizardVM.FormatBytesText(ViewModel.SelectedBytes))
            : string.Empty);

        // While a scan runs, only the Search step is enabled; Review and Clean up also need
        // results and a selection.
        StepBar.SetEnabled(0, !running);
        StepBar.SetEnabled(1, running);
        StepBar.SetEnabled(2, hasResults && !running);
        StepBar.SetEnabled(3, hasSelection && !running);

        SelectionListButton.Content = ViewModel.DetailsView == DuplicatesDetailsView.AllFiles
            ? Properties.Resources.Dup_View_Groups
            : Properties.Resources.Dup_View_Selection;
    }

    /// <summary>
    /// Shows the panel of the current step, and the results' own panels
    /// inside review.
    /// </summary>
    private void UpdatePanels()
    {
        // Term editing only makes sense over a finished review, so the flag is dropped as soon as
        // the page is in any other step; otherwise a later scan or clean-up would still open on
        // the scope panel.
        _editingTerms &= ViewModel.CurrentStep == DuplicatesPageState.Review;
        var editingAnswered = _editingTerms;
        var step = editingAnswered ? DuplicatesPageState.Scope : ViewModel.CurrentStep;
        ScopePanel.Visibility = step == DuplicatesPageState.Scope ? Visibility.Visible : Visibility.Collapsed;
        ScanPanel.Visibility = step == DuplicatesPageState.Scanning ? Visibility.Visible : Visibility.Collapsed;
        CleanUpPanel.Visibility = step == DuplicatesPageState.CleanUp ? Visibility.Visible : Visibility.Collapsed;
        // Only the shown step's panel is refreshed in detail.
        if (step == DuplicatesPageState.Scope)
            UpdateEmptyState();
        else if (step == DuplicatesPageState.Scanning)
            UpdateScanPlace();

        // A finished search that found nothing gets its own panel instead
        // of an empty results list.
        var reviewedEmpty = step == DuplicatesPageState.Review && ViewModel.TotalGroupCount == 0;
        ReviewPanel.Visibility = step == DuplicatesPageState.Review && !reviewedEmpty
            ? Visibility.Visible : Visibility.Collapsed;
        NoneFoundPanel.Visibility = reviewedEmpty ? Visibility.Visible : Visibility.Collapsed;

        // The terms summary with its chips and Change, shown outside the
        // scope panel.
        StepBar.Visibility = Visibility.Visible;
        TermsArea.Visibility = step == DuplicatesPageState.Scope ? Visibility.Collapsed : Visibility.Visible;
        SelectionChipsRow.Visibility = step == DuplicatesPageState.Review && !reviewedEmpty
            ? Visibility.Visible : Visibility.Collapsed;
        ChangeTermsLink.Visibility = step == DuplicatesPageState.Review ? Visibility.Visible : Visibility.Collapsed;
        if (reviewedEmpty)
        {
            // The searched scope's name is preferred, falling back to the folder's name or
            // nothing.
            NoneFoundText.Text = string.Format(CultureInfo.CurrentCulture, Properties.Resources.Dup_None_Text,
                ViewModel.SearchedScopeName.Length > 0 ? ViewModel.SearchedScopeName : ViewModel.TargetFolder?.Name ?? string.Empty);
            return;
        }

        // This tests the real step, not the shown one, yet term editing is only kept in Review, so
        // editing still refreshes the hidden review.
        if (ViewModel.CurrentStep == DuplicatesPageState.Review)
        {
            var list = ViewModel.DetailsView == DuplicatesDetailsView.Groups;
            GroupsList.Visibility = list ? Visibility.Visible : Visibility.Collapsed;
            ResultsList.Visibility = list ? Visibility.Collapsed : Visibility.Visible;
            UpdateReviewVisuals();
        }
        else if (ViewModel.CurrentStep == DuplicatesPageState.CleanUp)
        {
            UpdateCleanUpVisuals();
        }
    }

    /// <summary>
    /// The scope panel: editing the terms from the review, idle, or after
    /// a stopped or failed search.
    /// </summary>
    private void UpdateEmptyState()
    {
        // Place states are refreshed before the buttons read HasChecked.
        ViewModel.Places.RefreshStates();
        StoppedSearchAgainButton.IsEnabled = ViewModel.Places.HasChecked;
        BackToAnswerButton.Visibility = _editingTerms ? Visibility.Visible : Visibility.Collapsed;
        if (_editingTerms)
        {
            IdleTitle.Text = Properties.Resources.Dup_Edit_Title;
            IdleHint.Text = Properties.Resources.Dup_Edit_Hint;
            IdleHint.Visibility = Visibility.Visible;
            StartSearchButton.Visibility = Visibility.Collapsed;
            StoppedSearchAgainButton.Visibility = Visibility.Visible;
            return;
        }
        IdleHint.Visibility = Visibility.Visible;
        var outcome = ViewModel.LastOutcome;
        // Any outcome other than None means a search was stopped, cancelled or failed. The Search
        // again button then replaces Search.
        var stopped = outcome != DuplicatesSearchOutcome.None;
        IdleTitle.Text = outcome switch
        {
            DuplicatesSearchOutcome.Cancelled => Properties.Resources.Dup_Stopped_Cancelled_Title,
            DuplicatesSearchOutcome.Failed => Properties.Resources.Dup_Stopped_Failed_Title,
            _ => Properties.Resources.Dup_Idle_Title
        };
        IdleHint.Text = stopped ? Properties.Resources.Dup_Stopped_Hint : Properties.Resources.Dup_Idle_Hint;
        StoppedSearchAgainButton.Visibility = stopped ? Visibility.Visible : Visibility.Collapsed;
        StartSearchButton.Visibility = stopped ? Visibility.Collapsed : Visibility.Visible;
        StartSearchButton.IsEnabled = ViewModel.Places.HasChecked;
    }

    /// <summary>
    /// The place the search is at, with every place the search named and
    /// its own progress line.
    /// </summary>
    private void UpdateScanPlace()
    {
        var run = ViewModel.PlacesRun;
        // A places run lists all its places. Without one, the searched scope's name is shown only
        // while a scan runs.
        var place = run != null
            ? string.Join(", ", run.Places.Select(p => p.Name))
            : ViewModel.IsScanRunning ? ViewModel.SearchedScopeName : string.Empty;
        ScanPlaceText.Text = place.Length > 0
            ? string.Format(CultureInfo.CurrentCulture, Properties.Resources.Dup_Scan_Place, place)
            : string.Empty;
        ScanPlaceText.Visibility = ScanPlaceText.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // The source is reassigned only when the run changes, so the list is not rebuilt on every
        // progress tick.
        if (!ReferenceEquals(PlaceProgressList.ItemsSource, run?.Places))
            PlaceProgressList.ItemsSource = run?.Places;
        PlaceProgressCard.Visibility = run != null ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The clean up panel's three states: choosing, running, and done.
    /// </summary>
    private void UpdateCleanUpVisuals()
    {
        var plan = ViewModel.CleanUpPlan;
        // Without a plan there is nothing to count, so the panel keeps whatever it last showed.
        if (plan is null)
            return;

        var fileText = plan.FileCount.ToString("N0", CultureInfo.CurrentCulture);
        var byteText = DuplicatesWizardVM.FormatBytesText(plan.TotalBytes);
        // The title always uses the whole plan, even while hard links count fewer.
        CleanUpTitle.Text = string.Format(Properties.Resources.DuplicatesWizard_CleanUp_Title, fileText, byteText);

        var state = ViewModel.CleanUpState;
        CleanUpChoosePanel.Visibility = state == DuplicatesCleanUpState.Choose ? Visibility.Visible : Visibility.Collapsed;
        CleanUpRunningPanel.Visibility = state == DuplicatesCleanUpState.Running ? Visibility.Visible : Visibility.Collapsed;
        CleanUpDonePanel.Visibility = state == DuplicatesCleanUpState.Completed ? Visibility.Visible : Visibility.Collapsed;

        if (state == DuplicatesCleanUpState.Choose)
        {
            // Hard links cannot cross disk volumes, so the choice — and its
            // tooltip — says how many copies it would skip.
            HardlinkRadio.Content = RuleText(Properties.Resources.DuplicatesWizard_Action_Hardlink);
            // The same narrowing the commit uses. For example, 10 copies with 7 on the kept copy's
            // volume give 3 skipped, shown in the tooltip.
            var sameVolume = plan.SameVolumeOnly();
            var otherVolume = plan.FileCount - sameVolume.FileCount;
            // With no copy on a shared volume the action cannot do anything, so the radio is
            // disabled, and a saved hard-link choice falls back to the Recycle Bin below.
            HardlinkRadio.IsEnabled = sameVolume.FileCount > 0;
            HardlinkRadio.ToolTip = otherVolume > 0
                ? string.Format(CultureInfo.CurrentCulture, Properties.Resources.Dup_Hardlink_OtherVolume,
                    otherVolume.ToString("N0", CultureInfo.CurrentCulture))
                : null;
            // Without this, a disabled radio would hide the tooltip that explains why it is
            // disabled.
            ToolTipService.SetShowOnDisabled(HardlinkRadio, true);
            if (!HardlinkRadio.IsEnabled && ViewModel.CleanUpAction == DuplicatesCleanUpAction.ReplaceWithHardlinks)
                ViewModel.CleanUpAction = DuplicatesCleanUpAction.RecycleBin;
            // Checking the radio raises CleanUpActionRadio_Checked, which writes the same action
            // back. The guard avoids re-checking a radio that is already on.
            var picked = RadioFor(ViewModel.CleanUpAction);
            if (picked.IsChecked != true)
                picked.IsChecked = true;

            // Hard links count only the copies on the same volume.
            if (ViewModel.CleanUpAction == DuplicatesCleanUpAction.ReplaceWithHardlinks)
            {
                fileText = sameVolume.FileCount.ToString("N0", CultureInfo.CurrentCulture);
                byteText = DuplicatesWizardVM.FormatBytesText(sameVolume.TotalBytes);
            }
            CleanUpCommitButton.Content = CleanUpConfirmDialog.CommitText(ViewModel.CleanUpAction, fileText, byteText);
        }
        else if (state == DuplicatesCleanUpState.Running)
        {
            CleanUpRunningText.Text = string.Format(CultureInfo.CurrentCulture,
                Properties.Resources.Dup_CleanUp_Running,
                CleanUpConfirmDialog.ActionName(ViewModel.CleanUpAction), fileText, byteText);
        }
        else if (ViewModel.CleanUpResult is { } result)
        {
            var processed = result.ProcessedCount.ToString("N0", CultureInfo.CurrentCulture);
            var freed = DuplicatesWizardVM.FormatBytesText(result.FreedBytes);
            // Mark has no case of its own and falls to the recycled text; Mark is handled in the
            // commit handler without reaching a completed state there.
            CleanUpResultText.Text = ViewModel.CleanUpAction switch
            {
                DuplicatesCleanUpAction.ReplaceWithHardlinks => string.Format(Properties.Resources.DuplicatesWizard_Result_Hardlinked, processed, freed),
                DuplicatesCleanUpAction.MoveToFolder => string.Format(Properties.Resources.DuplicatesWizard_Result_Moved, processed, freed),
                DuplicatesCleanUpAction.DeletePermanently => string.Format(Properties.Resources.DuplicatesWizard_Result_Deleted, processed, freed),
                _ => string.Format(Properties.Resources.DuplicatesWizard_Result_Recycled, processed, freed)
            };
            var failed = result.Failures.Count > 0;
            CleanUpFailuresText.Visibility = failed ? Visibility.Visible : Visibility.Collapsed;
            if (failed)
            {
                CleanUpFailuresText.Text = string.Format(
                    Properties.Resources.DuplicatesWizard_Result_Failures,
                    result.Failures.Count.ToString("N0", CultureInfo.CurrentCulture));
                // The tooltip lists every failure, one per line, while the text gives only the
                // count.
                CleanUpFailuresText.ToolTip = string.Join(Environment.NewLine, result.Failures);
            }

            // The Recycle Bin link only makes sense when something was actually recycled.
            OpenRecycleBinButton.Visibility = ViewModel.CleanUpAction == DuplicatesCleanUpAction.RecycleBin
                                              && result.ProcessedCount > 0
                ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private void UpdateScopeVisuals()
    {
    }

    /// <summary>
    /// The places chip — a menu with every place of the shown scope.
    /// Choosing one filters the groups to those that hold it; a different
    /// scope resets the filter.
    /// </summary>
    private void PlacesChip_Click(object sender, RoutedEventArgs e)
    {
        var scope = ShownScope;
        if (scope is null)
            return;
        var menu = ChipMenu(PlacesChip);
        AddChipItem(menu, Properties.Resources.Dup_Places_Filter_All, _placeFilter is null,
            () => SetPlaceFilter(null, _onlyAcrossPlaces));
        foreach (var place in scope.Places)
        {
            var captured = place;
            AddChipItem(menu, place.Root.Name ?? place.Root.FullPath ?? string.Empty, ReferenceEquals(_placeFilter, place),
                () => SetPlaceFilter(captured, _onlyAcrossPlaces));
        }
        menu.Items.Add(new Separator());
        // The across switch toggles while keeping the chosen place.
        AddChipItem(menu, Properties.Resources.Dup_Places_Filter_Across, _onlyAcrossPlaces,
            () => SetPlaceFilter(_placeFilter, !_onlyAcrossPlaces));
        menu.IsOpen = true;
    }

    /// <summary>
    /// Sets both, then refreshes.
    /// </summary>
    private void SetPlaceFilter(DuplicatePlace place, bool onlyAcross)
    {
        _placeFilter = place;
        _onlyAcrossPlaces = onlyAcross;
        ApplyPlaceFilter();
        UpdatePlacesChip();
    }

    /// <summary>
    /// Filters the groups to the chosen place, and to groups spanning two
    /// places when the across switch is on. Resets the filter when the
    /// scope changed — a different search's places mean nothing here.
    /// </summary>
    private void ApplyPlaceFilter()
    {
        var scope = ShownScope;
        // The filter belongs to the scope it was chosen in. When the shown scope is a different
        // object, the chosen place and the across switch are cleared before any filter is built,
        // because that place cannot be in the new scope's groups.
        if (!ReferenceEquals(scope, _filterScope))
        {
            _filterScope = scope;
            _placeFilter = null;
            _onlyAcrossPlaces = false;
        }
        // Before the first review there is no group list yet, so only the scope bookkeeping and
        // the reset above take effect.
        if (GroupsList.ItemsSource is null)
            return;
        var view = CollectionViewSource.GetDefaultView(GroupsList.ItemsSource);
        // The filter lambda captures copies of the fields. Changing the fields later has no effect
        // on the view until this method runs again and sets a new predicate.
        var place = _placeFilter;
        var across = _onlyAcrossPlaces;
        // With no scope, or with no place and no across switch, the filter is removed (null)
        // rather than set to an always-true predicate, so the view does not test every group.
        view.Filter = scope is null || (place is null && !across)
            ? null
            : item => item is DuplicateGroupVM group
                      && (place is null || group.Places.Contains(place))
                      && (!across || group.SpansPlaces);
        UpdatePlacesChip();
    }

    /// <summary>
    /// Shows the chip only when there is a scope, and names the filter.
    /// </summary>
    private void UpdatePlacesChip()
    {
        var scope = ShownScope;
        PlacesChip.Visibility = scope is null ? Visibility.Collapsed : Visibility.Visible;
        if (scope is null)
            return;
        // With no place chosen the chip shows all places with their count.
        var filed = _placeFilter?.Root.Name ?? string.Format(CultureInfo.CurrentCulture,
            Properties.Resources.Dup_Places_Filter_AllCount, scope.Places.Count);
        PlacesChipValue.Text = _onlyAcrossPlaces
            ? filed + " · " + Properties.Resources.Dup_Places_Filter_AcrossShort
            : filed;
    }

    /// <summary>
    /// Where the marked copies are: their bytes per place, largest first,
    /// with the reference places named as kept.
    /// </summary>
    private void UpdateWherePlaces()
    {
        var scope = ShownScope;
        if (scope is null)
        {
            WherePlacesText.Visibility = Visibility.Collapsed;
            return;
        }
        // Keyed by reference, so two places that compare equal still keep their own totals.
        var bytes = new Dictionary<DuplicatePlace, long>(ReferenceEqualityComparer.Instance);
        foreach (var group in ViewModel.Groups)
        foreach (var file in group.Files)
            if (file.IsMarkedForRemoval && file.Place is { } place)
                bytes[place] = bytes.GetValueOrDefault(place) + file.FileObject.Size;
        // Reference places are left out of the byte totals and listed after them as kept. Places
        // with no marked bytes are dropped. For example, 3 GB in A and 500 MB in B give "A 3 GB ·
        // B 500 MB", then the kept places.
        var head = scope.Places.Where(p => !p.IsReference && bytes.GetValueOrDefault(p) > 0)
            .OrderByDescending(p => bytes[p])
            .Select(p => $"{p.Root.Name} {DuplicatesWizardVM.FormatBytesText(bytes[p])}")
            .ToList();
        // When no marked copy lies in a non-reference place, the line still shows, with a
        // "nothing" text, rather than a bare label.
        if (head.Count == 0)
            head = [Properties.Resources.Dup_Where_Nothing];
        var kept = scope.Places.Where(p => p.IsReference)
            .Select(p => string.Format(CultureInfo.CurrentCulture, Properties.Resources.Dup_Where_Kept, p.Root.Name));
        WherePlacesText.Text = Properties.Resources.Dup_Where_Label + " " + string.Join(" · ", head.Concat(kept));
        WherePlacesText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// The banner for a restored result: when it was searched, what
    /// changed since, and any place that no longer answers.
    /// </summary>
    private void UpdateSavedResultBanner()
    {
        var report = ViewModel.RestoreReport;
        if (report is null)
        {
            SavedResultBanner.Visibility = Visibility.Collapsed;
            return;
        }
        var text = string.Format(CultureInfo.CurrentCulture, Properties.Resources.Dup_Saved_Banner,
            report.SearchedAt.ToString("g", CultureInfo.CurrentCulture), report.GroupsDone, report.FilesChanged);
        // Missing places are added only when there are any.
        if (report.PlacesMissing.Count > 0)
            text += " " + string.Format(CultureInfo.CurrentCulture, Properties.Resources.Dup_Saved_Missing,
                string.Join(", ", report.PlacesMissing));
        SavedResultText.Text = text;
        SavedResultBanner.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// The search scope of the current folder.
    /// </summary>
    private DuplicateSearchScope ShownScope => DuplicateSearchScope.Of(ViewModel.TargetFolder);

    /// <summary>
    /// The review panel: when and where the search ran, the counts, the
    /// selection and the groups.
    /// </summary>
    private void UpdateReviewVisuals()
    {
        var searchedAt = ViewModel.TargetFolder?.DuplicateSearchCompletedTime;
        SearchedScopeText.Text = ViewModel.HasSearchedScope
            ? (searchedAt is { } when
                ? string.Format(CultureInfo.CurrentCulture, Properties.Resources.Dup_Result_SearchedAt,
                    ViewModel.SearchedScopeName, TimeFormatter.FormatPointInTime(new DateTimeOffset(when)))
                : string.Format(Properties.Resources.DuplicatesWizard_Result_Scope, ViewModel.SearchedScopeName))
            : string.Empty;
        SearchedScopeText.Visibility = ViewModel.HasSearchedScope ? Visibility.Visible : Visibility.Collapsed;

        ResultSummaryText.Text = string.Format(CultureInfo.CurrentCulture, Properties.Resources.Dup_Result_Summary,
            ViewModel.TotalGroupCount.ToString("N0", CultureInfo.CurrentCulture),
            ViewModel.TotalCopyCount.ToString("N0", CultureInfo.CurrentCulture),
            DuplicatesWizardVM.FormatBytesText(ViewModel.TotalWastedBytes));

        DetailsCleanUpButton.Content = string.Format(Properties.Resources.DuplicatesWizard_CleanUp,
            ViewModel.SelectedCopyCount.ToString("N0", CultureInfo.CurrentCulture),
            DuplicatesWizardVM.FormatBytesText(ViewModel.SelectedBytes));
        DetailsCleanUpButton.IsEnabled = ViewModel.SelectedCopyCount > 0;

        DetailsSelectionText.Text = string.Format(CultureInfo.CurrentCulture, Properties.Resources.Dup_Footer_Selected,
            ViewModel.SelectedCopyCount.ToString("N0", CultureInfo.CurrentCulture),
            DuplicatesWizardVM.FormatBytesText(ViewModel.SelectedBytes));

        // A new group list gets the place filter applied again.
        if (!ReferenceEquals(GroupsList.ItemsSource, ViewModel.Groups))
        {
            GroupsList.ItemsSource = ViewModel.Groups;
            ApplyPlaceFilter();
        }
        UpdateWherePlaces();
        UpdateSavedResultBanner();
        if (ViewModel.DetailsView == DuplicatesDetailsView.AllFiles)
            ShowSelectedFiles();
    }

    /// <summary>
    /// The scanning step's own visuals: its phases, the progress bar and
    /// the progress line.
    /// </summary>
    private void UpdateScanVisuals()
    {
        var folderAnalysis = ViewModel.Stage == DuplicatesScanStage.FolderAnalysis;
        FolderPhaseRow.Visibility = folderAnalysis ? Visibility.Visible : Visibility.Collapsed;
        SetPhaseVisual(FolderPhaseGlyph, FolderPhaseLabel, folderAnalysis, false);
        SetPhaseVisual(CollectPhaseGlyph, CollectPhaseLabel, ViewModel.Stage == DuplicatesScanStage.CollectingCandidates, folderAnalysis);
        // The enum order is taken as the phase order. Stages before Comparing show it as pending,
        // later ones as done.
        SetPhaseVisual(ComparePhaseGlyph, ComparePhaseLabel, ViewModel.Stage == DuplicatesScanStage.ComparingContents, ViewModel.Stage < DuplicatesScanStage.ComparingContents);
        SetPhaseVisual(GroupsPhaseGlyph, GroupsPhaseLabel, ViewModel.Stage == DuplicatesScanStage.Completed, ViewModel.Stage < DuplicatesScanStage.Completed);

        ScanProgressBar.Value = ViewModel.ProgressPercent;
        // The first two stages have no known total, so the bar spins instead of showing a percent.
        ScanProgressBar.IsIndeterminate = folderAnalysis || ViewModel.Stage == DuplicatesScanStage.CollectingCandidates;
        ProgressDetailText.Text = ViewModel.ScanProgressText;
    }

    /// <summary>
    /// A phase's own check: a filled dot for the running one, a hollow one
    /// for those still to come, a tick for those done.
    /// </summary>
    private void SetPhaseVisual(TextBlock glyph, TextBlock label, bool running, bool pending)
    {
        // Each brush comes from the theme, with a fixed colour if the key is missing.
        var accent = GetBrush("AccentBrush", Brushes.SteelBlue);
        var success = GetBrush("StatusSuccessBrush", Brushes.Green);
        var softText = GetBrush("TextHintBrush", Brushes.Gray);
        var text = GetBrush("TextPrimaryBrush", Brushes.Black);
        var doneText = GetBrush("TextMutedBrush", Brushes.Gray);
        if (running)
        {
            glyph.Text = "●";
            glyph.Foreground = accent;
            label.Foreground = text;
            label.FontWeight = FontWeights.SemiBold;
        }
        else if (pending)
        {
            glyph.Text = "○";
            glyph.Foreground = softText;
            label.Foreground = doneText;
            label.FontWeight = FontWeights.Normal;
        }
        else
        {
            glyph.Text = "✓";
            glyph.Foreground = success;
            label.Foreground = text;
            label.FontWeight = FontWeights.Normal;
        }
    }
}
