/*
 * Hosts a snapshot-compare wizard for result pages and drives a SnapshotsVM through its Library,
 * Comparing, Review and Report steps. Showing a page records its pair of snapshots and the page it
 * came from, cancels any other page that is still running, then waits for any earlier compare to
 * stop before selecting the two entries and starting a new one. Every PropertyChanged on the view
 * model redraws all the panels, and a change to CurrentStep is also passed on to the active result
 * page as begin, finish or cancel. While redraws set control values, the _updatingControls flag
 * keeps the controls' own events from writing back into the view model, and a 250 ms timer holds
 * back search typing.
 */
using MelsaRa.DiskCommander.LibEngine;
using MelsaRa.DiskCommander.LibUI.UI;
using MelsaRa.DiskCommander.WinApp.Licensing;
using MelsaRa.DiskCommander.WinApp.Logic.Navigation;
using MelsaRa.DiskCommander.WinApp.Logic.Results;
using MelsaRa.DiskCommander.WinApp.Main;
using MelsaRa.DiskCommander.WinApp.UI.Controls;
using MelsaRa.DiskCommander.WinApp.ViewModels;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.UI;
using MelsaRa.Shared.Lib.UI.Controls.Toolbar;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Strings = MelsaRa.DiskCommander.WinApp.Properties.Resources;

namespace MelsaRa.DiskCommander.WinApp.UI.MainControls;

public partial class SnapshotsControl : UserControl
{
    public SortKeepingDataGrid DataGrid => ChangesGrid;

    public SnapshotsVM ViewModel { get; } = new();

    /// <summary>
    /// The page currently on screen. Only SwitchTo sets it and only Forget clears it, and Compare
    /// and FollowCompare read it to decide which page gets progress, results or failures.
    /// </summary>
    internal ResultPage? ResultPage { get; private set; }

    /// <summary>
    /// True while UpdateReviewVisuals and UpdateReportVisuals set chips, radios and the search box,
    /// so the Checked and TextChanged handlers ignore changes made by code and do not feed them
    /// back into the view model.
    /// </summary>
    private bool _updatingControls;
    /// <summary>
    /// Restarted on every keystroke, so SearchText changes only after typing pauses. For example,
    /// typing three letters 100 ms apart gives a single update 250 ms after the last letter.
    /// </summary>
    private readonly DispatcherTimer _searchTimer = new() { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// Entries stay until Forget removes them. This lets Show(page) and RunAgain compare the same
    /// pair again and lets OriginOf and OfferAnotherComparison find the page the pair was started
    /// from.
    /// </summary>
    private readonly Dictionary<ResultPage, (FileObject Older, FileObject Newer, ResultPage From)> _pairs = [];

    public SnapshotsControl()
    {
        InitializeComponent();

        // Any property change redraws all four sections, so the view model never has to say which
        // control depends on which property.
        ViewModel.PropertyChanged += (_, _) => UpdateVisuals();
        // When the header has no matching button, AttachToolbarCommand returns null and no handler
        // is attached.
        AttachToolbarCommand("Snapshots_NewComparison", (_, _) => OfferAnotherComparison());

        // A second handler that reacts only to CurrentStep and mirrors the wizard's step onto the
        // active result page.
        ViewModel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(SnapshotsVM.CurrentStep))
                FollowCompare();
        };

        // Each time the control becomes visible, the library list is synced with the snapshots
        // that are currently loaded.
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible)
                RefreshFromModel();
        };

        _searchTimer.Tick += (_, _) =>
        {
            // Stopping first makes the timer fire once per pause. It also clears IsEnabled, which
            // lets UpdateReviewVisuals write to the search box again.
            _searchTimer.Stop();
            ViewModel.SearchText = SearchBox.Text;
        };

        // Redrawn again once loaded, so that GetBrush can resolve theme brushes from resources
        // that are reachable only once the control is in the visual tree.
        Loaded += (_, _) => UpdateVisuals();
        UpdateVisuals();
    }

    #region ------------- Comparing a pair of snapshots --------------------------------

    /// <summary>
    /// Shows two snapshots as page <paramref name="page"/> and compares them straight away. <paramref name="from"/>
    /// is the page the pair was started from, so the breadcrumb knows how to get back to it.
    /// </summary>
    internal void Show(ResultPage page, FileObject older, FileObject newer, ResultPage from)
    {
        // Overwrites any pair already recorded for the same page.
        _pairs[page] = (older, newer, from);
        SwitchTo(page);
        Compare(older, newer);
    }

    /// <summary>
    /// Shows a pair that has been compared before.
    /// </summary>
    internal void Show(ResultPage page)
    {
        // Does nothing when the page is already shown, so a compare running on it is not
        // restarted, and also does nothing for a page with no recorded pair.
        if (ReferenceEquals(ResultPage, page) || !_pairs.TryGetValue(page, out var pair)) return;

        SwitchTo(page);
        Compare(pair.Older, pair.Newer);
    }

    /// <summary>
    /// Compares a pair afresh.
    /// </summary>
    internal void RunAgain(ResultPage page)
    {
        // Unlike Show(page), this also runs when the page is already current, which is what lets
        // RunPrimaryAction restart a compare.
        if (_pairs.TryGetValue(page, out var pair))
        {
            SwitchTo(page);
            Compare(pair.Older, pair.Newer);
        }
    }

    /// <summary>
    /// Returns null for a page that has no recorded pair.
    /// </summary>
    internal ResultPage? OriginOf(ResultPage page) => _pairs.TryGetValue(page, out var pair) ? pair.From : null;

    internal void Forget(ResultPage page)
    {
        _pairs.Remove(page);

        // When the forgotten page is on screen, its compare is cancelled and the wizard goes back
        // to Library. For any other page only the pair is dropped.
        if (ReferenceEquals(ResultPage, page))
        {
            ViewModel.CancelCompare();
            ResultPage = null;
            ViewModel.GoToLibrary();
        }
    }

    /// <summary>
    /// Opens the report step, as the Create report buttons do.
    /// </summary>
    internal void ShowReport()
    {
        // CreateReportButton_Click does not use its sender, so this goes through the same
        // free-edition check as the buttons do.
        CreateReportButton_Click(this, new RoutedEventArgs());
    }

    private void SwitchTo(ResultPage page)
    {
        // Must run before ResultPage is replaced, because EndPrevious needs the old page to cancel
        // it if it is still running.
        EndPrevious(ResultPage, page);
        ResultPage = page;
    }

    /// <summary>
    /// Cancels the previous page when it is still running and another page takes its place.
    /// </summary>
    internal static void EndPrevious(ResultPage? previous, ResultPage next)
    {
        // Does nothing when there is no previous page, when the same page is shown again, or when
        // the previous page has already finished.
        if (previous is not null && !ReferenceEquals(previous, next) && previous.IsRunning)
            previous.Cancel();
    }

    /// <summary>
    /// The page is captured before the await. If SwitchTo runs again while StopCompareAsync is
    /// pending, ResultPage changes and this call gives up, so only the most recent request starts a
    /// compare.
    /// </summary>
    private async void Compare(FileObject older, FileObject newer)
    {
        var page = ResultPage;
        await ViewModel.StopCompareAsync();
        if (!ReferenceEquals(ResultPage, page)) return; // a new pair has already been chosen

        // Syncing first makes Entries reflect the snapshots loaded now before the two sources are
        // looked up.
        RefreshFromModel();

        // Entries are matched by reference to the FileObject instances. If either snapshot is no
        // longer in the list, the page fails instead of comparing.
        var olderEntry = ViewModel.Entries.FirstOrDefault(entry => ReferenceEquals(entry.Source, older));
        var newerEntry = ViewModel.Entries.FirstOrDefault(entry => ReferenceEquals(entry.Source, newer));
        if (olderEntry is null || newerEntry is null)
        {
            ResultPage?.Fail(Strings.SnapshotsWizard_Compare_Unavailable);
            return;
        }

        // The order is older first, then newer.
        ViewModel.SetSelection([olderEntry, newerEntry]);
        ViewModel.StartCompare();
    }

    private void CancelCompareButton_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.CancelCompare();
    }

    /// <summary>
    /// The compare wizard's own steps show on the page, which is what tells it a compare is running.
    /// </summary>
    private void FollowCompare()
    {
        var page = ResultPage;
        if (page == null) return;

        // The IsRunning guards make each transition happen once. A repeated Comparing does not
        // Begin twice, and Review or Library only affect a page that is still running.
        switch (ViewModel.CurrentStep)
        {
            case SnapshotCompareStep.Comparing when !page.IsRunning:
                page.Begin();
                break;
            case SnapshotCompareStep.Review when page.IsRunning:
                // Finish comes before ItemCount, so the page receives both the headline and the
                // number of changed items.
                page.Finish(ViewModel.HeadlineText);
                page.ItemCount = ViewModel.ChangedCount;
                break;
            // Going back to Library while the page still runs means the compare was abandoned, so
            // the page is cancelled.
            case SnapshotCompareStep.Library when page.IsRunning:
                page.Cancel();
                break;
        }
    }

    /// <summary>
    /// Goes back to the page the pair was started from and opens the compare menu there, or to Home when that
    /// page is gone.
    /// </summary>
    private void OfferAnotherComparison()
    {
        var content = MainWindow.Instance?.DiskCommanderContent;
        if (content is null)
            return;

        // Goes back only when the origin page is still in the results list. Otherwise, including
        // when no page or pair is recorded, the user goes Home.
        if (ResultPage is not null && _pairs.TryGetValue(ResultPage, out var pair) && MainWindow.Instance?.Results?.Results.Contains(pair.From) is true)
        {
            content.ShowResult(pair.From); // back to the page the pair was started from
            // Queued at Loaded priority so the compare menu opens after the dispatcher has handled
            // the layout and render work queued by ShowResult.
            Dispatcher.BeginInvoke(new Action(() => content.DiskCommanderNavigation.OpenCompareMenu()), DispatcherPriority.Loaded);
        }
        else
            content.Navigate(new HomeDestination());
    }

    #endregion ------------- Comparing a pair of snapshots --------------------------------

    private ToolbarButton? AttachToolbarCommand(string tag, RoutedEventHandler handler)
    {
        // The toolbar button is found by its tag among the header's contextual elements. An
        // element that is not a ToolbarButton counts as absent.
        if (MainControlHeader.TryGetContextualElement(tag, out var control) && control is ToolbarButton button)
        {
            button.Click += handler;
            return button;
        }

        return null;
    }

    #region ------------- Reflect the view model on the screen -------------------------

    /// <summary>
    /// Pulls the data from the file tree in again. Called when this page is shown, so Library mode always reflects
    /// the loaded snapshots.
    /// </summary>
    public void RefreshFromModel() => ViewModel.SyncStepWithData();

    public void RunPrimaryAction()
    {
        if (ResultPage is not null)
            RunAgain(ResultPage);
    }

    /// <summary>
    /// Tells the view model that the scan state changed.
    /// </summary>
    public void NotifyScanStateChanged() => ViewModel.NotifyScanStateChanged();

    private void UpdateVisuals()
    {
        UpdatePanels();
        UpdateCompareVisuals();
        UpdateReviewVisuals();
        UpdateReportVisuals();
    }

    private void UpdatePanels()
    {
        // One step panel is visible for each CurrentStep value. A step outside these four hides
        // all of them.
        LibraryPanel.Visibility = ViewModel.CurrentStep == SnapshotCompareStep.Library ? Visibility.Visible : Visibility.Collapsed;
        ComparePanel.Visibility = ViewModel.CurrentStep == SnapshotCompareStep.Comparing ? Visibility.Visible : Visibility.Collapsed;
        ReviewPanel.Visibility = ViewModel.CurrentStep == SnapshotCompareStep.Review ? Visibility.Visible : Visibility.Collapsed;
        ReportPanel.Visibility = ViewModel.CurrentStep == SnapshotCompareStep.Report ? Visibility.Visible : Visibility.Collapsed;

        // Any ReviewMode other than Summary shows the details panel.
        var isSummary = ViewModel.ReviewMode == SnapshotCompareReviewMode.Summary;
        SummaryPanel.Visibility = isSummary ? Visibility.Visible : Visibility.Collapsed;
        DetailsPanel.Visibility = isSummary ? Visibility.Collapsed : Visibility.Visible;
    }

    private void UpdateCompareVisuals()
    {
        var viewModel = ViewModel;
        var culture = System.Globalization.CultureInfo.CurrentCulture;

        CompareTitle.Text = string.Format(culture, Strings.SnapshotsWizard_Compare_Title, viewModel.OlderDisplayName, viewModel.NewerDisplayName);
        LoadOlderLabel.Text = string.Format(culture, Strings.SnapshotsWizard_Phase_Load, viewModel.OlderWhen);
        LoadNewerLabel.Text = string.Format(culture, Strings.SnapshotsWizard_Phase_Load, viewModel.NewerWhen);
        CompareLabel.Text = Strings.SnapshotsWizard_Phase_CompareItems;
        CancelCompareButton.Content = Strings.Dialog_Cancel;

        // Each phase compares Stage by its enum order: equal means running, earlier means pending,
        // later means done. For example, with Stage at LoadNewer, LoadOlder shows ✓, LoadNewer
        // shows ●, and Compare and Build show ○.
        SetPhaseVisual(LoadOlderGlyph, LoadOlderLabel, viewModel.Stage == SnapshotCompareStage.LoadOlder, viewModel.Stage < SnapshotCompareStage.LoadOlder);
        SetPhaseVisual(LoadNewerGlyph, LoadNewerLabel, viewModel.Stage == SnapshotCompareStage.LoadNewer, viewModel.Stage < SnapshotCompareStage.LoadNewer);
        SetPhaseVisual(CompareGlyph, CompareLabel, viewModel.Stage == SnapshotCompareStage.Compare, viewModel.Stage < SnapshotCompareStage.Compare);
        SetPhaseVisual(BuildGlyph, BuildLabel, viewModel.Stage == SnapshotCompareStage.Build, viewModel.Stage < SnapshotCompareStage.Build);

        CompareProgressBar.IsIndeterminate = viewModel.IsProgressIndeterminate;
        CompareProgressBar.Value = viewModel.ProgressPercent;
        ProgressDetailText.Text = viewModel.ProgressText;
    }

    private void SetPhaseVisual(TextBlock glyph, TextBlock label, bool running, bool pending)
    {
        // Brushes are looked up on every call, and a fixed brush is used whenever a theme key is
        // missing.
        var accentBrush = GetBrush("AccentBrush", Brushes.SteelBlue);
        var successBrush = GetBrush("StatusSuccessBrush", Brushes.Green);
        var hintBrush = GetBrush("TextHintBrush", Brushes.Gray);
        var primaryBrush = GetBrush("TextPrimaryBrush", Brushes.Black);
        var mutedBrush = GetBrush("TextMutedBrush", Brushes.Gray);

        // Running takes priority over pending, and when neither flag is set the phase is shown as
        // done.
        if (running)
        {
            glyph.Text = "●";
            glyph.Foreground = accentBrush;
            label.Foreground = primaryBrush;
            label.FontWeight = FontWeights.SemiBold;
        }
        else if (pending)
        {
            glyph.Text = "○";
            glyph.Foreground = hintBrush;
            label.Foreground = mutedBrush;
            label.FontWeight = FontWeights.Normal;
        }
        else
        {
            glyph.Text = "✓";
            glyph.Foreground = successBrush;
            label.Foreground = primaryBrush;
            label.FontWeight = FontWeights.Normal;
        }
    }

    private void UpdateReviewVisuals()
    {
        var viewModel = ViewModel;
        var culture = System.Globalization.CultureInfo.CurrentCulture;

        HeadlineText.Text = viewModel.HeadlineText;
        SublineText.Text = viewModel.SublineText;
        AddedCountText.Text = viewModel.AddedCountText;
        AddedLabelText.Text = viewModel.AddedLabelText;
        DeletedCountText.Text = viewModel.DeletedCountText;
        DeletedLabelText.Text = viewModel.DeletedLabelText;
        ModifiedCountText.Text = viewModel.ModifiedCountText;
        ModifiedLabelText.Text = viewModel.ModifiedLabelText;

        // ItemsSource is assigned only when the collection instance changes, so redraws on every
        // property change do not rebind the list.
        if (!ReferenceEquals(GrowthList.ItemsSource, viewModel.TopFolders))
            GrowthList.ItemsSource = viewModel.TopFolders;
        GrowthEmptyText.Visibility = viewModel.TopFolders.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // N0 adds group separators and drops decimals, so in en-US 12345 becomes "12,345".
        var changedText = viewModel.ChangedCount.ToString("N0", culture);
        ViewAllButton.Content = string.Format(culture, Strings.SnapshotsWizard_ViewAllChanges, changedText);
        ViewAllButton.IsEnabled = viewModel.ChangedCount > 0;
        var reportLabel = Strings.SnapshotsWizard_CreateReport;
        SummaryReportButton.Content = reportLabel;
        DetailsReportButton.Content = reportLabel;

        DetailsTitle.Text = string.Format(culture, Strings.SnapshotsWizard_Details_Title, viewModel.OlderWhen, viewModel.NewerWhen);
        // The flag covers only the chip and search box updates, and it is reset in finally so a
        // throwing formatter cannot leave the handlers muted.
        _updatingControls = true;
        try
        {
            FilterAllChip.Content = viewModel.FilterText(SnapshotChangeFilter.All);
            FilterAddedChip.Content = viewModel.FilterText(SnapshotChangeFilter.Added);
            FilterDeletedChip.Content = viewModel.FilterText(SnapshotChangeFilter.Deleted);
            FilterModifiedChip.Content = viewModel.FilterText(SnapshotChangeFilter.Modified);
            FilterUnchangedChip.Content = viewModel.FilterText(SnapshotChangeFilter.Unchanged);

            var activeChip = viewModel.Filter switch
            {
                SnapshotChangeFilter.Added => FilterAddedChip,
                SnapshotChangeFilter.Deleted => FilterDeletedChip,
                SnapshotChangeFilter.Modified => FilterModifiedChip,
                SnapshotChangeFilter.Unchanged => FilterUnchangedChip,
                _ => FilterAllChip
            };
            // Checking a chip raises its Checked event, which the flag above makes
            // FilterChip_Checked ignore.
            if (activeChip.IsChecked != true)
                activeChip.IsChecked = true;

            // The search box is not overwritten while a search update is still pending, because
            // that would replace what the user has just typed.
            if (!_searchTimer.IsEnabled && SearchBox.Text != viewModel.SearchText)
                SearchBox.Text = viewModel.SearchText;
        }
        finally
        {
            _updatingControls = false;
        }

        // As with the growth list, the grid is rebound only when the view model hands over a
        // different collection.
        if (!ReferenceEquals(ChangesGrid.ItemsSource, viewModel.FilteredItems))
            ChangesGrid.ItemsSource = viewModel.FilteredItems;
        DetailsEmptyText.Visibility = viewModel.FilteredCount == 0 ? Visibility.Visible : Visibility.Collapsed;
        DetailsCountText.Text = string.Format(culture, Strings.SnapshotsWizard_Details_Count, viewModel.FilteredCount.ToString("N0", culture));
    }

    private void UpdateReportVisuals()
    {
        var viewModel = ViewModel;
        var culture = System.Globalization.CultureInfo.CurrentCulture;

        _updatingControls = true;
        try
        {
            // Each pair of radios is set from a single value, so their Checked handlers must be
            // muted while this runs.
            HtmlRadio.IsChecked = viewModel.ReportFormat == SnapshotReportFormat.Html;
            CsvRadio.IsChecked = viewModel.ReportFormat == SnapshotReportFormat.Csv;
            AllChangesRadio.IsChecked = viewModel.ReportScope == SnapshotReportScope.AllChanges;
            FilteredRadio.IsChecked = viewModel.ReportScope == SnapshotReportScope.CurrentFilter;
        }
        finally
        {
            _updatingControls = false;
        }

        AllChangesRadio.Content = string.Format(culture, Strings.SnapshotsWizard_Report_AllChanges, viewModel.ReportItemCount(SnapshotReportScope.AllChanges).ToString("N0", culture));
        FilteredRadio.Content = string.Format(culture, Strings.SnapshotsWizard_Report_Filtered, viewModel.ReportItemCount(SnapshotReportScope.CurrentFilter).ToString("N0", culture));

        // The banner and its text appear only when a report path has been recorded. The error line
        // below follows the same pattern.
        ReportResultBanner.Visibility = string.IsNullOrEmpty(viewModel.LastReportPath) ? Visibility.Collapsed : Visibility.Visible;
        if (!string.IsNullOrEmpty(viewModel.LastReportPath))
            ReportResultText.Text = string.Format(culture, Strings.SnapshotsWizard_Report_Saved, viewModel.LastReportPath);

        ReportErrorText.Visibility = string.IsNullOrEmpty(viewModel.ReportError) ? Visibility.Collapsed : Visibility.Visible;
        if (!string.IsNullOrEmpty(viewModel.ReportError))
            ReportErrorText.Text = string.Format(culture, Strings.SnapshotsWizard_Report_Failed, viewModel.ReportError);

        // Saving is disabled while a save is running and when the chosen scope contains no items.
        SaveReportButton.IsEnabled = !viewModel.IsReportSaving && viewModel.ReportItemCount(viewModel.ReportScope) > 0;
        BackToReviewButton.IsEnabled = !viewModel.IsReportSaving;
    }

    #endregion ------------- Reflect the view model on the screen -------------------------

    #region ------------- The Review buttons and controls ------------------------------

    private void NewComparisonButton_Click(object sender, RoutedEventArgs e)
    {
        OfferAnotherComparison();
    }

    private void ViewAllButton_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.ReviewMode = SnapshotCompareReviewMode.Details;
    }

    private void BackToSummaryButton_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.ReviewMode = SnapshotCompareReviewMode.Summary;
    }

    private void FilterChip_Checked(object sender, RoutedEventArgs e)
    {
        if (_updatingControls) return;
        // The chip's Tag carries the filter. A sender without such a Tag leaves the filter
        // unchanged.
        if (sender is RadioButton { Tag: SnapshotChangeFilter filter })
            ViewModel.Filter = filter;
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_updatingControls) return;

        // Stop followed by Start restarts the full 250 ms interval.
        _searchTimer.Stop();
        _searchTimer.Start();
    }

    private void CreateReportButton_Click(object sender, RoutedEventArgs e)
    {
        // When the free edition blocks the feature, the wizard stays on its current step.
        if (FeatureGate.BlockedInFreeEdition(PremiumFeature.Snapshots))
            return;

        ViewModel.GoToReport();
    }

    private void ReportFormatRadio_Checked(object sender, RoutedEventArgs e)
    {
        if (_updatingControls) return;
        // Any sender other than CsvRadio selects HTML.
        ViewModel.ReportFormat = sender == CsvRadio ? SnapshotReportFormat.Csv : SnapshotReportFormat.Html;
    }

    private void ReportScopeRadio_Checked(object sender, RoutedEventArgs e)
    {
        if (_updatingControls) return;
        ViewModel.ReportScope = sender == FilteredRadio ? SnapshotReportScope.CurrentFilter : SnapshotReportScope.AllChanges;
    }

    private void BackToReviewButton_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.BackToReview();
    }

    private async void SaveReportButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var isCsv = ViewModel.ReportFormat == SnapshotReportFormat.Csv;
            // The dialog's filter and default extension follow the chosen report format.
            var destination = FileDialogs.BrowseForFileToSave(
                ViewModel.SuggestedReportFileName,
                null,
                Strings.SnapshotsWizard_Report_FileDialog_Title,
                isCsv ? Strings.SnapshotsWizard_Report_CsvFilter : Strings.SnapshotsWizard_Report_HtmlFilter,
                isCsv ? ".csv" : ".html");
            // A null or empty path ends without saving.
            if (string.IsNullOrEmpty(destination)) return;

            await ViewModel.SaveReportAsync(destination); // the view model reports what goes wrong
        }
        catch (Exception ex)
        {
            // The handler is async void, so an exception that escaped it would be rethrown on the
            // dispatcher. It is logged here instead.
            Internals.Log?.Error(nameof(SaveReportButton_Click), ex);
        }
    }

    private void OpenReportButton_Click(object sender, RoutedEventArgs e)
    {
        var path = ViewModel.LastReportPath;
        if (string.IsNullOrEmpty(path)) return;

        try
        {
            // UseShellExecute opens the report in whatever application the shell associates with
            // its extension.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch
        {
            // Nothing should break when the file cannot be opened - the banner still tells where it was saved.
        }
    }

    /// <summary>
    /// Returns the fallback when the key is not found or the resource is not a Brush.
    /// </summary>
    private Brush GetBrush(string key, Brush fallback) => TryFindResource(key) as Brush ?? fallback;

    #endregion ------------- The Review buttons and controls ------------------------------
}
