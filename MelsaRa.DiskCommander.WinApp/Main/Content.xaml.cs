using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Threading;
using Microsoft.Win32;
using MelsaRa.DiskCommander.LibEngine;
using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.DiskCommander.LibEngine.DataStructures;
using MelsaRa.DiskCommander.WinApp.Dialogs;
using MelsaRa.DiskCommander.WinApp.Licensing;
using MelsaRa.DiskCommander.WinApp.Logic.Duplicates;
using MelsaRa.DiskCommander.WinApp.Logic.Navigation;
using MelsaRa.DiskCommander.WinApp.Logic.Results;
using MelsaRa.DiskCommander.WinApp.Properties;
using MelsaRa.DiskCommander.WinApp.UI;
using MelsaRa.DiskCommander.WinApp.UI.Controls;
using MelsaRa.DiskCommander.WinApp.UI.MainControls;
using MelsaRa.DiskCommander.WinApp.ViewModels;
using MelsaRa.Shared.Lib.UI.Dialogs;
using static MelsaRa.Shared.Lib.Base.Logging.Internals;

namespace MelsaRa.DiskCommander.WinApp.Main;

/// <summary>
///     Interaktionslogik für Content.xaml
/// </summary>
public partial class Content : UserControl, INotifyPropertyChanged, IComponentConnector, IStyleConnector
{
    /// <summary>
    /// Re-draws the marks of the pane tree and which result the primary pane shows for the
    /// destination, then refreshes the result header and the status counts.
    /// </summary>
    private void UpdatePaneSelection(Destination destination)
    {
        var atResult = destination is LocationDestination;
        if (HomeTree != null)
        {
            HomeTree.Home.IsSelected = destination is HomeDestination;
            HomeTree.Results.IsSelected = SearchesAllResults;
        }
        UpdateHomeFolderSelection();
        DiskCommanderTree.IsSelectionActive = atResult;

        ResultPage shown = null;
        var results = MainWindow.Instance?.Results;
        if (results != null)
        {
            var kind = (destination as ResultDestination)?.Kind;
            // Captured before the primary pane's mark is redrawn below, so the search around
            // passes starts from what was searched last, not from the new mark.
            var fromSearched = _navigatingTo ?? PaneOf(FilePane.Primary).MarkedResult;
            var page = kind switch
            {
                ResultKind.Search => _navigatingTo is { Kind: ResultKind.Search } jumped
                    ? jumped
                    : _activeSearch?.ResultPage,
                ResultKind.Comparison => _navigatingTo is { Kind: ResultKind.Comparison } compared
                    ? compared
                    : SnapshotsControlIfBuilt?.ResultPage,
                _ => null
            };

            // Going back to the folder the pane was last showing restores the result and
            // the folder it was showing it from, not just that folder with the result lost.
            var secondary = _secondaryPane?.ShownResult;
            // With no explicit page, the secondary pane is sent back only when it shows the same
            // kind for this folder or for no folder; with one, only when it shows that very page.
            if (secondary != null && (page == null
                ? kind == secondary.Kind && (secondary.Location == null ||
                                             secondary.Location == SelectedFolder)
                : secondary == page))
                _secondaryPane.NavigateTo(SecondaryFolderStillThere(_secondaryPane.Folder));

            // Which result is shown where is decided in one place, the primary pane first.
            shown = MarkShown(results.Results, FilePane.Primary, kind, SelectedFolder, page);

            // A pass from another folder is still found - the one the user was last at,
            // not whatever is newest.
            if (shown == null && kind is { } pass && FreeUpSpace.IsPass(pass))
            {
                // Falls back only for passes, and only when no page matched this folder; the page
                // found is marked on the primary pane directly, without clearing any other mark.
                var found = results.FindAround(pass, SelectedFolder, fromSearched);
                if (found != null)
                {
                    found.ShownIn = FilePane.Primary;
                    shown = found;
                }
            }
            // Runs after all marks are placed, since the current flag is derived from them.
            UpdateCurrentMarks();
        }

        ResultHeader?.Show(shown);
        UpdateResultStatusCounts();
    }

    /// <summary>
    /// Shows in the status bar how many rows and folders the results hold, and how many
    /// results are waiting without running.
    /// </summary>
    internal void UpdateResultStatusCounts()
    {
        var results = MainWindow.Instance?.Results;
        if (results == null)
            return;

        // The tree counts its own rows when it exists; otherwise the registry is counted.
        var (matches, folders) = HomeTree?.CountRows()
                                 ?? HomeTreeVM.CountRows(results.Results);

        StatusBarControl?.ShowResultCounts(
            folders,
            matches,
            results.Results.Count(page => page.IsWaiting && !page.IsRunning));
    }

    /// <summary>
    /// Saves a result: a pass goes with the other passes that belong to the same result,
    /// the analysis first. Stops at the first one that cannot be kept.
    /// </summary>
    internal async Task SaveResult(ResultPage page)
    {
        if (page == null)
            return;

        var toSave = new List<ResultPage> { page };
        // Only passes pull in their siblings; any other kind is saved alone.
        if (FreeUpSpace.IsPass(page.Kind))
        {
            // The pass made from another subfolder goes with this one's, so neither is
            // left orphaned from what made it.
            var results = MainWindow.Instance?.Results;
            if (results != null)
                toSave.AddRange(results.Results
                    .Where(other => other != page && FreeUpSpace.SameResult(other, page)));
        }

        // The analysis is saved before its passes, so a pass is never kept when its analysis could
        // not be; a page already saved is skipped, and the first failure stops the rest.
        foreach (var each in toSave.OrderBy(pass => pass.Kind == ResultKind.Analysis ? 0 : 1))
            if (!each.IsSaved && !await KeepOne(each))
                return;
    }

    /// <summary>
    /// Saves one result under an unused name in the results folder and keeps it; when it
    /// cannot be stored, it is not remembered, so the next close asks afresh.
    /// </summary>
    private async Task<bool> KeepOne(ResultPage page)
    {
        string? snapshotPath = null;
        if (page.Kind == ResultKind.Analysis)
        {
            // An opened snapshot is checked first, so it is never written again even when it also
            // counts as analysed.
            if (page.Location?.IsVirtualAndRootVolume == true)
            {
                // An opened snapshot already has its file.
                snapshotPath = page.Location.AbstractRootVolume?.DatabasePath;
            }
            else if (page.Location?.IsFolderAnalyzed == true)
            {
                // A folder analysed on the PC is kept too - otherwise the snapshots of two
                // different dates of it could not be told apart.
                if (FeatureGate.BlockedInFreeEdition(PremiumFeature.Snapshots))
                    return false;

                snapshotPath = KeptPathFor(page.Location);
                if (!await page.Location.SaveAnalysisDataToDatabaseAsync(snapshotPath))
                    return false;
            }
        }
        // Kinds other than analysis are remembered with no file path.
        page.IsSaved = true;
        SavedResultStore.Remember(page, snapshotPath);
        return true;
    }

    /// <summary>
    /// Saves the analysis of a folder as a snapshot file at a place the user chooses, and keeps
    /// that file as the one the result was saved under.
    /// </summary>
    internal async Task SaveResultAs(ResultPage page)
    {
        // Only a folder analysed on the PC qualifies; opened snapshots and pages without a folder
        // return with nothing written.
        if (page is not { Kind: ResultKind.Analysis, Location: { } analysed }
            || analysed.IsVirtualAndRootVolume || !analysed.IsFolderAnalyzed)
            return;

        if (FeatureGate.BlockedInFreeEdition(PremiumFeature.Snapshots))
            return;

        var extension = "oodc";
        var kept = SavedResultStore.FileOf(page);
        // Starts in the folder of the file it was last kept under, otherwise in the results
        // folder, which is created if missing so the dialog can open there.
        var folder = (kept != null ? Path.GetDirectoryName(kept) : null)
            ?? SavedResultStore.KeptFolder;
        Directory.CreateDirectory(folder);

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = Properties.Resources.Result_SaveAs_Title,
            InitialDirectory = folder,
            FileName = analysed.DefaultFileNameForAnalysis + "." + extension,
            DefaultExt = extension,
            Filter = string.Format(Properties.Resources.MainWindow_LoadOneVirtualDrive_Filter, extension),
            AddExtension = true,
            OverwritePrompt = true
        };
        if (dialog.ShowDialog(MainWindow.Instance) != true)
            return;

        // The file it was written to is what the kept list keeps for it.
        if (!await analysed.SaveAnalysisDataToDatabaseAsync(dialog.FileName))
            return;

        // Marked saved before the call below, so the page itself is skipped there and only its
        // sibling passes are saved.
        page.IsSaved = true;
        SavedResultStore.Remember(page, dialog.FileName);
        await SaveResult(page);
    }

    /// <summary>
    /// Opens Explorer on the folder of the file, with the file selected.
    /// </summary>
    internal static void ShowFileInExplorer(string file)
    {
        try
        {
            Process.Start(new ProcessStartInfo("explorer.exe")
            {
                Arguments = "/select,\"" + file + "\"",
                UseShellExecute = true
            });
        }
        catch (Exception e)
        {
            Log?.Error(nameof(ShowFileInExplorer), e);
        }
    }

    /// <summary>
    /// The name the result is saved under, free among those already in the results folder: one
    /// volume can be kept twice.
    /// </summary>
    private static string KeptPathFor(FileObject location)
    {
        var folder = SavedResultStore.KeptFolder;
        Directory.CreateDirectory(folder);

        var extension = ".oodc";
        var path = Path.Combine(folder, location.DefaultFileNameForAnalysis + extension);
        // Tries the suffixes 2 to 100; if all are taken, the name with suffix 100 is returned even
        // though that file exists. For example "Data.oodc" taken gives "Data_2.oodc".
        for (var n = 2; n <= 100 && File.Exists(path); n++)
            path = Path.Combine(folder, $"{location.DefaultFileNameForAnalysis}_{n}{extension}");
        return path;
    }

    /// <summary>
    /// The results that were kept come back, together with the snapshots already loaded.
    /// </summary>
    internal void RestoreSavedResults()
    {
        var results = MainWindow.Instance?.Results;
        if (results == null)
            return;

        // Kept results come back first, so a snapshot that already has one is not given a second
        // row.
        SavedResultStore.RestoreInto(results);
        SyncKeptSnapshots();
        UpdateResultStatusCounts();
    }

    /// <summary>
    /// The result the current destination shows in the primary pane.
    /// </summary>
    internal ResultPage CurrentResult =>
        CurrentResultOf(MainWindow.Instance?.Results?.Results, CurrentDestination);

    /// <summary>
    /// Which of these pages the destination is showing in the primary pane.
    /// </summary>
    internal static ResultPage? CurrentResultOf(IEnumerable<ResultPage>? results, Destination destination)
        => CurrentResultOf(results, destination, FilePane.Primary);

    internal static ResultPage? CurrentResultOf(IEnumerable<ResultPage>? results,
        Destination destination, FilePane pane)
    {
        if (destination is not ResultDestination shown || results == null)
            return null;

        // A page already marked for this pane outranks everything, even one of a different kind
        // than the destination.
        var marked = results.FirstOrDefault(r => r.ShownIn == pane);
        if (marked != null)
            return marked;

        // Not marked yet: any unsaved page of the right kind is tried as a fallback.
        return results.LastOrDefault(r => r.Kind == shown.Kind && !r.IsSaved);
    }

    /// <summary>
    /// Decides which result the primary pane shows right now and marks that one as current.
    /// </summary>
    /// <param name="selectedFolder">the folder the table is covering; only pages started from the
    /// same one count.</param>
    /// <param name="onPage">Asked for explicitly, outranks the kind-plus-folder rule, but only if
    /// it actually is of the <paramref name="shown"/> kind.</param>
    /// <returns>the page of <paramref name="shown"/> kind, or null when none is</returns>
    internal static ResultPage? MarkCurrent(IEnumerable<ResultPage> results,
        ResultKind? shown, FileObject selectedFolder, ResultPage? onPage)
    {
        // Materialised once so the same pages are marked and then flagged current, even when the
        // source is a lazy query.
        var list = results.ToList();
        var currentInPrimary = MarkShown(list, FilePane.Primary, shown, selectedFolder, onPage);
        // The current flag follows the primary pane only, including pages marked there before this
        // call.
        foreach (var r in list)
            r.IsCurrent = r.ShownIn == FilePane.Primary;
        return currentInPrimary;
    }

    /// <summary>
    /// Puts one result down on a pane and moves that pane's earlier one off it - a pane shows one
    /// result at a time. A result the other pane is showing stays there.
    /// </summary>
    internal static ResultPage? MarkShown(IEnumerable<ResultPage> results,
        FilePane pane, ResultKind? shown, FileObject? folder, ResultPage? onPage)
    {
        // Several pages can match the rule; the last one claimed in list order is returned, while
        // all of them are marked.
        ResultPage? currentInPrimary = null;
        var list = results.ToList();

        // A handle to a page of another kind, or one that no longer exists, is useless.
        if (onPage != null && (onPage.Kind != shown || !list.Contains(onPage)))
            onPage = null;

        foreach (var r in list)
        {
            // An explicit page matches by reference alone, so it wins even when its folder
            // differs; without one, a page with no folder counts for every folder.
            var forHere = onPage != null
                ? ReferenceEquals(r, onPage)
                : r.Kind == shown && (r.Location == null || r.Location == folder);

            if (forHere)
            {
                // A result already on the other pane is left there and not claimed, so one result
                // never sits on both panes; such a page is also not returned as this pane's
                // current one.
                if (r.ShownIn != Other(pane))
                {
                    r.ShownIn = pane;
                    currentInPrimary = r;
                }
            }
            else if (r.ShownIn == pane)
                r.ShownIn = null;
        }

        return currentInPrimary;
    }

    private static FilePane Other(FilePane pane) => pane == FilePane.Primary ? FilePane.Secondary : FilePane.Primary;

    /// <summary>
    /// Re-draws the "this is what we currently show" mark on every result page: the result of the
    /// pane commands go to, or of the other pane when that one is visible and the first shows none.
    /// </summary>
    internal void UpdateCurrentMarks()
    {
        var results = MainWindow.Instance?.Results;
        if (results == null)
            return;

        var pane = CommandPane;
        FilePane? shownIn = pane.MarkedResult != null
            ? pane.Id
            : pane.Other.IsVisible && pane.Other.MarkedResult != null ? pane.Other.Id : null;
        foreach (var page in results.Results)
            page.IsCurrent = shownIn.HasValue && page.ShownIn == shownIn;
    }

    internal void NavigateUp() => NavigationBar?.NavigateUp();

    /// <summary>Opens the Duplicates window for the folder commands go to, when duplicates can be
    /// found there.</summary>
    internal void FindDuplicatesFromKeyboard()
    {
        var folder = CommandFolder;
        if (CanFindDuplicatesIn(folder))
            DuplicatesWindow.ShowFor(folder);
    }

    // A key runs a pass on the folder commands go to; the search key focuses the quick filter.
    internal void RunVerbFromKeyboard(ResultKind kind)
    {
        if (kind == ResultKind.Search)
        {
            FocusQuickFilter();
            return;
        }

        // In the ValnoLio edition keys run no pass; only the search key still works.
        if (Edition.IsValnoLio)
            return;

        // Analysis opens the free-up-space view of the folder; every other kind runs its own pass.
        if (kind == ResultKind.Analysis)
            OpenFreeUpSpace(CommandFolder);
        else
            RunVerbOn(CommandFolder, kind);
    }

    /// <summary>Opens what a row of the Home pane stands for: Home itself, a result, the search
    /// over all results, or a folder.</summary>
    private void OpenPaneNode(TreeViewItem container)
    {
        switch (container.DataContext)
        {
            case HomeRootNode:
                Navigate(new HomeDestination());
                break;
            case ResultLeafNode leaf:
                OpenResultRow(leaf);
                break;
            case ResultsHeadingNode when !Edition.IsValnoLio:
                // All results has no result to show; it selects the search instead.
                SelectResultsSearch(true);
                UpdatePaneSelection(CurrentDestination);
                break;
            case HomeFolderNode folder:
                OpenHomeFolderRow(folder);
                break;
        }
    }

    /// <summary>Brings the loaded snapshots into the results again and, when the Home tree is
    /// there, re-draws the pane selection.</summary>
    internal void RefreshPaneSnapshots()
    {
        SyncKeptSnapshots();
        if (HomeTree != null)
            UpdatePaneSelection(CurrentDestination);
    }

    /// <summary>
    /// Every loaded snapshot gets a saved analysis result of its own, unless it already has one,
    /// with the summary and end time kept for it, or else the time its analysis was created.
    /// </summary>
    private void SyncKeptSnapshots()
    {
        var results = MainWindow.Instance?.Results;
        if (results == null)
            return;

        foreach (var drive in FileObject.LoadedSnapshots?.Children
                     .Where(drive => drive.IsVirtualAndRootVolume).ToList() ?? [])
        {
            // A snapshot that already has an analysis result is left as it is, so running this
            // again adds no duplicate rows.
            if (results.FindAbout(ResultKind.Analysis, drive) == null)
            {
                // A row of its own, without opening the snapshot; saved from the start.
                var page = results.Start(ResultKind.Analysis, drive, ResultParameters.None);
                page.IsSaved = true;

                // What the pass gathered is remembered: the row keeps the summary and the end
                // time. Without a kept descriptor the time the analysis was created is used.
                var kept = SavedResultStore.DescriptorOf(drive.AbstractRootVolume?.DatabasePath);
                if (kept != null)
                    page.RestoreAsKept(kept.Summary, new DateTimeOffset(kept.FinishedUtc, TimeSpan.Zero));
                else
                    page.RestoreAsKept(string.Empty, drive.AnalysisCreated ?? DateTimeOffset.Now);
            }
        }
    }

    private void Pane_HomeTree_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Chevron / checkbox are their own buttons - toggling those must not navigate.
        if (AncestorOf<ButtonBase>(e.OriginalSource as DependencyObject) is { } button &&
            AncestorOf<TreeViewItem>(button) is not null)
            return;

        if (AncestorOf<TreeViewItem>(e.OriginalSource as DependencyObject) is { } container)
            OpenPaneNode(container);
    }

    private void Pane_HomeTree_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key is not Key.Enter and not Key.Space) return;
        if (Keyboard.FocusedElement is not TreeViewItem item) return;
        // Only rows of the Home tree itself open, not rows of a tree nested inside it.
        if (AncestorOf<TreeView>(item) is not { } tv || tv != Pane_HomeTree) return;
        OpenPaneNode(item);
        e.Handled = true;
    }

    private void HomeFolders_Changed(object? sender, EventArgs e)
    {
        // The list just relaid out - do not lay out inside that handler.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
        {
            // Fires only when the folder was opened while pinned and is no longer pinned, while a
            // folder is still shown.
            if (_homeFolderPath is not null && _homeFolderWasPinned &&
                !HomeFolders.IsPinned(_homeFolderPath) && CurrentDestination is LocationDestination)
            {
                var folder = SelectedFolder;
                if (folder is not null)
                {
                    // Pinning only moved the record - the folder shown is still the page's.
                    _homeFolderPath = null;
                    NavigateInSelectedFolder(folder, true);
                }
            }

            UpdatePaneSelection(CurrentDestination);
        }));
    }

    private async void OpenHomeFolderRow(HomeFolderNode folder) => await OpenHomeFolder(folder);

    /// <summary>
    /// Navigates to the folder behind a Home folder row.
    /// </summary>
    /// <remarks>
    /// For a network path the cursor shows work going on while <see cref="HomeFolders.FindAsync"/>
    /// looks the folder up.
    /// </remarks>
    internal async Task OpenHomeFolder(HomeFolderNode folder)
    {
        // Only the click that is still standing navigates; one overtaken by a later click or
        // by another destination is dropped.
        var opening = ++_homeFolderOpening;
        var before = CurrentDestination;
        var network = NetworkFolders.IsUncPath(folder.Path);
        if (network)
            Mouse.OverrideCursor = Cursors.AppStarting;
        FileObject? findings;
        try
        {
            findings = await HomeFolders.FindAsync(folder.Path);
        }
        finally
        {
            if (network)
                Mouse.OverrideCursor = null;
        }

        // The destination is compared too, so navigating elsewhere during a slow network lookup is
        // not undone.
        if (opening != _homeFolderOpening || !Equals(before, CurrentDestination))
            return;

        if (findings == null)
        {
            // Only a Recent row is forgotten on failure; a pinned row stays listed.
            if (folder.Kind == HomeFolderKind.Recent)
                HomeFolders.Forget(folder.Path);

            MessageBoxEx.Show(Properties.Resources.Msg_InvalidPath_Text, Properties.Resources.Msg_InvalidPath_Title,
                MessageBoxButton.OK, MessageBoxImage.Error, false);
            UpdatePaneSelection(CurrentDestination);
            return;
        }

        ShowFolderWithoutTree(findings, SelectedFolderSourceType.None);
        DiskCommanderTree.ClearSelection();
        // Set after the navigation's folder is shown, so that the row selection can follow it by
        // path.
        _homeFolderPath = folder.Path;
        _homeFolderWasPinned = folder.IsPinned;
        Navigate(new LocationDestination(findings));
    }

    /// <summary>Keeps the row for the open folder marked as long as the page shows that folder -
    /// by its path, since the volume object it opens is a new one.</summary>
    private void UpdateHomeFolderSelection()
    {
        if (_homeFolderPath is not null &&
            (CurrentDestination is not LocationDestination ||
             !HomeFolders.SamePath(HomeFolders.KeyOf(SelectedFolder) ?? SelectedFolder?.FullPath,
                 _homeFolderPath)))
            _homeFolderPath = null;

        HomeTree?.SelectFolder(_homeFolderPath);
    }
}
