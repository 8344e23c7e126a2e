/*
 * Drives the results side of the home pane. It handles right-click menus and pin buttons on home
 * folder rows, and binds the home tree to the result page list. It keeps the Marked result page in
 * step with MarkedSet, and watches result pages so the command bar and status counts refresh and
 * the taskbar flashes when an analysis finishes. It also sends requests to show, run or reopen
 * results to the primary or secondary pane. BindResultsSection builds the tree, subscriptions and
 * age timer, and WatchResultStates attaches collection handlers once, guarded by _watchingResults.
 * The handlers share _runningAnalyses, _navigatingTo and _treeLeftBehind.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MelsaRa.DiskCommander.LibEngine;
using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.DiskCommander.WinApp.Dialogs;
using MelsaRa.DiskCommander.WinApp.Logic.Marking;
using MelsaRa.DiskCommander.WinApp.Logic.Navigation;
using MelsaRa.DiskCommander.WinApp.Logic.Results;
using MelsaRa.DiskCommander.WinApp.Logic.Statistics;
using MelsaRa.DiskCommander.WinApp.ViewModels;
using MelsaRa.Shared.Lib.UI.Dialogs;
using WinAppLogic = MelsaRa.DiskCommander.WinApp.Logic;
using ALib = MelsaRa.Shared.Lib.Base;

namespace MelsaRa.DiskCommander.WinApp.Main
{
    public partial class Content : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// The menu depends on the row under the mouse. The recent heading gets only a settings
        /// item. A folder row gets Open, Explore for non-group paths, and either Unpin or Pin plus
        /// Remove. Rows with any other data context get no menu, and the event stays unhandled.
        /// </summary>
        private void Pane_HomeTree_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            var menu = new ContextMenu();
            // Walking up from the original source finds the row even when the click lands on text
            // or an icon inside it.
            var rowItem = AncestorOf<TreeViewItem>(e.OriginalSource as DependencyObject);
            if (rowItem != null && rowItem.DataContext is HomeRecentHeadingNode)
            {
                menu.Items.Add(PaneMenuItem(Properties.Resources.Pane_Home_Recent_Settings,
                    () => DiskCommanderNavigation?.OpenSettingsDialog()));
                menu.PlacementTarget = rowItem;
                menu.IsOpen = true;
                e.Handled = true;
                return;
            }
            var folderRow = AncestorOf<TreeViewItem>(e.OriginalSource as DependencyObject);
            if (folderRow?.DataContext is not HomeFolderNode folder) return;
            menu.Items.Add(PaneMenuItem(Properties.Resources.Menu_Open, () => OpenHomeFolderRow(folder)));
            if (!HomeFolders.IsGroup(folder.Path))
                menu.Items.Add(PaneMenuItem(Properties.Resources.Menu_Explore, () => ExploreHomeFolder(folder.Path)));
            menu.Items.Add(new Separator());
            // A pinned folder can only be unpinned, while an unpinned recent folder can be pinned
            // or removed from the recent list.
            if (folder.IsPinned)
                menu.Items.Add(PaneMenuItem(Properties.Resources.Menu_UnpinFromHome, () => HomeFolders.Unpin(folder.Path)));
            else
            {
                menu.Items.Add(PaneMenuItem(Properties.Resources.Menu_PinToHome, () => HomeFolders.Pin(folder.Path)));
                menu.Items.Add(PaneMenuItem(Properties.Resources.Menu_RemoveFromRecent, () => HomeFolders.Forget(folder.Path)));
            }
            // Anchoring the menu to the row places it there, and marking the event handled stops
            // it bubbling further up.
            menu.PlacementTarget = folderRow;
            menu.IsOpen = true;
            e.Handled = true;
        }

        /// <summary>
        /// Unpinning from the row button asks for a Yes/No confirmation first. Handled is set
        /// before the early return, so the click goes no further even when the row is not a pinned
        /// folder.
        /// </summary>
        private void Pane_HomePin_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if ((sender as FrameworkElement)?.DataContext is not HomeFolderNode folder || !folder.IsPinned) return;
            if (MessageBoxEx.Show(string.Format(Properties.Resources.Msg_UnpinFromHome_Text, folder.Name),
                    Properties.Resources.Menu_UnpinFromHome, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                HomeFolders.Unpin(folder.Path);
        }

        private void Pane_RecentPin_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            // Pinning from a recent row happens at once with no prompt, but only when the row
            // reports CanPinFromRow.
            if ((sender as FrameworkElement)?.DataContext is HomeFolderNode { CanPinFromRow: true } folder)
                HomeFolders.Pin(folder.Path);
        }

        /// <summary>
        /// Each item's closure captures the folder passed by the caller, so the item acts on the
        /// row it was built for.
        /// </summary>
        private static System.Windows.Controls.MenuItem PaneMenuItem(string header, Action action)
        {
            var item = new System.Windows.Controls.MenuItem { Header = header };
            item.Click += (_, _) => action();
            return item;
        }

        private static void ExploreHomeFolder(string path)
        {
            // A path that no longer exists does nothing. UseShellExecute hands the directory path
            // to the shell to open.
            if (Directory.Exists(path))
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }

        private static T? AncestorOf<T>(DependencyObject? from) where T : DependencyObject
            => MelsaRa.Shared.Lib.UI.Support.TreeSearch.FindAncestor<T>(from);

        /// <summary>
        /// Safe to call more than once. The tree and timer are created only on the first call that
        /// finds MainWindow.Instance, and the MarkedSet handler is removed before being added so at
        /// most one subscription remains.
        /// </summary>
        internal void BindResultsSection()
        {
            if (HomeTree == null && MainWindow.Instance != null)
            {
                // When Edition.IsValnoLio holds, the tree gets a filter that tests each page's
                // tab, looked up by its destination, with IsValnoLioPage; otherwise the filter is
                // null.
                HomeTree = new HomeTreeVM(MainWindow.Instance.Results.Results,
                    Edition.IsValnoLio ? page => IsValnoLioPage(GetTabItem(page.Destination)) : null,
                    Edition.IsValnoLio);
                Pane_HomeTree.ItemsSource = HomeTree.HomeRows;
                HomeFolders.Changed += HomeFolders_Changed;
                UpdatePaneSelection(CurrentDestination);
            }
            MarkedSet.Instance.Changed -= OnMarkedSetChanged;
            MarkedSet.Instance.Changed += OnMarkedSetChanged;
            UpdateMarkedCount();
            if (_resultAgeTimer == null)
            {
                _resultAgeTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
                { Interval = TimeSpan.FromSeconds(30) };
                // Every 30 seconds at background priority, each page refreshes its age. The host
                // is read before DropPageIfCold, and that captured host is released when the call
                // reports the page was dropped.
                _resultAgeTimer.Tick += (_, _) =>
                {
                    var results = MainWindow.Instance?.Results;
                    if (results == null) return;
                    foreach (var page in results.Results)
                    {
                        page.RefreshAge();
                        var host = page.Host;
                        if (page.DropPageIfCold()) ReleaseSearchHost(host);
                    }
                };
                _resultAgeTimer.Start();
            }
            WatchResultStates();
        }

        /// <summary>
        /// Returns before setting the flag when there is no results collection, so a later
        /// BindResultsSection call can still attach the handlers.
        /// </summary>
        private void WatchResultStates()
        {
            var results = MainWindow.Instance?.Results;
            if (results == null || _watchingResults) return;
            _watchingResults = true;
            WatchResultEvictions(results);
            // Existing pages are observed here, and pages added later go through the Added
            // handler.
            foreach (var page in results.Results) ObserveResult(page);
            results.Added += (_, page) => ObserveResult(page);
            // A removed page is unhooked and forgotten as a running analysis so it cannot flash
            // later. Its host is detached and released, and any open-files work on it is
            // cancelled. If the secondary pane shows it, the pane moves to the page location, or
            // its own folder, after the SecondaryFolderStillThere check.
            results.Removed += (_, page) =>
            {
                page.PropertyChanged -= ResultStateChanged;
                _runningAnalyses.Remove(page);
                var backing = page.Host;
                page.Host = null;
                ReleaseSearchHost(backing);
                MelsaRa.DiskCommander.WinApp.UI.MainControls.OpenFilesResult.Of(page)?.Cancel();
                if (_secondaryPane?.ShownResult == page)
                    _secondaryPane.NavigateTo(SecondaryFolderStillThere(page.Location ?? _secondaryPane.Folder));
                OnResultStateChanged();
            };
        }

        /// <summary>
        /// Only State, IsSaved and IsWaiting refresh the command bar and counts. State changes also
        /// queue the flash check on the dispatcher so it runs on the UI thread.
        /// </summary>
        private void ResultStateChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName is nameof(ResultPage.State) or nameof(ResultPage.IsSaved) or nameof(ResultPage.IsWaiting))
                OnResultStateChanged();
            if (e.PropertyName == nameof(ResultPage.State) && sender is ResultPage page)
                Dispatcher.BeginInvoke(() => FlashWhenAnalysisEnds(page));
        }

        /// <summary>
        /// Flash trace: an analysis page reaching a running state is added to _runningAnalyses.
        /// When it later reports Finished, Remove succeeds and the taskbar flashes until the window
        /// is activated. Non-analysis pages are ignored.
        /// </summary>
        private void FlashWhenAnalysisEnds(ResultPage page)
        {
            if (page.Kind != ResultKind.Analysis) return;
            if (page.IsRunning) { _runningAnalyses.Add(page); return; }
            // Remove returns false for a page never recorded as running, and that stops the flash.
            // A running page that is cancelled or fails is dropped from the set here, but it does
            // not flash because its state is not Finished.
            if (!_runningAnalyses.Remove(page) || page.State is not
                ResultState.Finished) return;
            Helpers.TaskbarFlash.UntilActive(MainWindow.Instance);
        }

        private void OnResultStateChanged()
        {
            // Re-posts itself to the UI thread when raised from another thread, since it touches
            // the command bar and status counts.
            if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(OnResultStateChanged); return; }
            DiskCommanderNavigation?.RefreshCommandBar();
            UpdateResultStatusCounts();
        }

        private void OnMarkedSetChanged(object? sender, EventArgs e)
        {
            if (Dispatcher.CheckAccess()) UpdateMarkedCount();
            else Dispatcher.BeginInvoke(UpdateMarkedCount);
        }

        /// <summary>
        /// The Marked page mirrors MarkedSet. With zero marks the page is closed, and if it was on
        /// screen the view returns to the selected folder. Otherwise the page is found or started,
        /// flagged saved, finished with an empty string, and given a count. Example: three marked
        /// folders covering 120 files give ItemCount 120, but if covered files is 0 the raw count
        /// of 3 is used.
        /// </summary>
        private void UpdateMarkedCount()
        {
            var results = MainWindow.Instance?.Results;
            if (results == null) return;
            long count = MarkedSet.Instance.Count;
            var page = results.Find(ResultKind.Marked, null, ResultParameters.None);
            if (count == 0)
            {
                if (page != null)
                {
                    results.Close(page);
                    if (CurrentDestination is ResultDestination { Kind: ResultKind.Marked })
                        Navigate(new LocationDestination(SelectedFolder));
                }
                return;
            }
            page ??= results.Start(ResultKind.Marked, null, ResultParameters.None);
            page.IsSaved = true;
            page.Finish(string.Empty);
            var covered = MarkedSet.Instance.GetStatistics().CoveredFiles;
            page.ItemCount = covered > 0 ? covered : count;
        }

        /// <summary>
        /// Refreshes the Marked page first so it exists and is current. With nothing marked no page
        /// is found and nothing is shown.
        /// </summary>
        internal void ShowMarkedItems()
        {
            UpdateMarkedCount();
            var page = MainWindow.Instance?.Results?.Find(ResultKind.Marked, null, ResultParameters.None);
            if (page != null) ShowResult(page);
        }

        /// <summary>
        /// A clicked element may carry either a result leaf row or a page directly; anything else
        /// yields null.
        /// </summary>
        private static ResultPage? ResultOf(object? sender) => (sender as FrameworkElement)?.DataContext switch
        {
            ResultLeafNode leaf => leaf.Page,
            ResultPage page => page,
            _ => null,
        };

        public void ShowResult(ResultPage page) => ShowResult(page, inLastLens: true);
        /// <summary>
        /// With inLastLens, an analysis page reopens at its last lens. Duplicates is excluded
        /// because that lens opens a separate window, and so are lenses whose kind is not Analysis.
        /// Non-primary targets with a result destination go to the secondary pane. Otherwise the
        /// primary moves to the page location and navigates, with _navigatingTo set only for the
        /// duration of Navigate and cleared even if it throws.
        /// </summary>
        private void ShowResult(ResultPage page, bool inLastLens)
        {
            if (page == null) return;
            var destination = page.Destination;
            if (inLastLens && page.Kind == ResultKind.Analysis && page.LastLens is { } last
                && last != AnalysisLens.Duplicates && FreeUpSpace.KindOf(last) == ResultKind.Analysis)
                destination = new ResultDestination(ResultKind.Analysis, page.Location, last);
            if (!TargetPaneFor(page, destination).IsPrimary && destination is ResultDestination showLens)
                ShowInSecondary(page, showLens, page.Location);
            else
            {
                MoveToResultLocation(page.Location);
                _navigatingTo = page;
                try { Navigate(destination); }
                finally { _navigatingTo = null; }
            }
        }

        /// <summary>
        /// The lens comes from the page, or else from the first page in the leaf that has one. If
        /// that lens belongs to a different kind of pass, the leaf's page of that kind is opened
        /// instead, when one exists. LastLens is only filled in, never overwritten.
        /// </summary>
        internal void OpenResultRow(ResultLeafNode leaf)
        {
            var page = leaf.Page;
            var last = page.LastLens ?? leaf.Pages.Select(pass => pass.LastLens).FirstOrDefault(a => a != null);
            if (last != null && FreeUpSpace.KindOf(last.Value) != page.Kind)
                if (leaf.Pages.FirstOrDefault(pass => pass.Kind == FreeUpSpace.KindOf(last.Value)) is { } pass) page = pass;
            page.LastLens ??= last;
            ShowResult(page);
        }

        /// <summary>
        /// Records the current pass lens on the primary pane's marked baseline and on every page
        /// SameResult treats as the same, so reopening any of them returns to this lens. Silently
        /// does nothing unless every condition holds.
        /// </summary>
        private void RememberLens()
        {
            if (CurrentDestination is not ResultDestination { Kind: var kind } destination || !FreeUpSpace.IsPass(kind)
                || MainWindow.Instance?.Results is not { } results
                || PaneOf(FilePane.Primary).MarkedResult is not ResultPage baseline) return;
            var lens = FreeUpSpace.LensOf(destination);
            foreach (var page in results.Results)
                if (page == baseline || FreeUpSpace.SameResult(page, baseline)) page.LastLens = lens;
        }

        /// <summary>
        /// Shows the folder without moving the tree and records in _treeLeftBehind that the tree
        /// was not moved along. A null location or the folder already selected leaves everything as
        /// is.
        /// </summary>
        private void MoveToResultLocation(FileObject? location)
        {
            if (location == null || location == SelectedFolder) return;
            ShowFolderWithoutTree(location, SelectedFolderSourceType.TreeView);
            _treeLeftBehind = true;
        }

        /// <summary>
        /// The active secondary pane takes ordinary folders, volumes and sub-roots, but not roots
        /// or the computer node. Everything else selects the folder in the primary pane, navigates
        /// there, and activates the primary pane.
        /// </summary>
        public void BrowseTo(FileObject folder)
        {
            if (IsSecondaryActive && folder is { } && (folder.IsFolder || folder.IsVolumeOrSubRoot) && !folder.IsRoot && !folder.IsComputer)
                _secondaryPane.NavigateTo(folder);
            else
            {
                SelectFolder(folder, SelectedFolderSourceType.TreeView);
                Navigate(new LocationDestination(folder));
                ActivatePane(FilePane.Primary);
            }
        }

        public void FindDuplicates()
        {
            if (SelectedFolder is { }) DuplicatesWindow.ShowFor(SelectedFolder);
        }

        /// <summary>
        /// Routing is decided first, and the folder is selected in the primary pane only when the
        /// result will not open in the secondary. hadAnswer is read before Start, so it reflects
        /// the page as it was before this call. Pages that already had an answer, and Security
        /// pages not yet run, are only shown; others are run.
        /// </summary>
        internal void RunVerbOn(FileObject? location, ResultKind kind)
        {
            bool routesSecondary = OpensInSecondary(new ResultDestination(kind, location, AnalysisLens.Overview));
            if (location != null && !routesSecondary)
                SelectFolder(location, SelectedFolderSourceType.TreeView);
            var folder = location;
            if (MainWindow.Instance?.Results is not { } results) { Navigate(new ResultDestination(kind, folder)); return; }
            bool hadAnswer = results.Find(kind, folder, ResultParameters.None)?.HasAnswer == true;
            var page = results.Start(kind, folder, ResultParameters.None);
            if (hadAnswer || (kind == ResultKind.Security && !FreeUpSpace.HasRun(page)))
                { if (routesSecondary) ShowResult(page, inLastLens: false); else Navigate(page.Destination); }
            else
                RunResult(page);
        }

        /// <summary>
        /// Same flow as RunVerbOn for an Analysis page, except that WaitsForStart decides whether
        /// the page is shown without running.
        /// </summary>
        internal void OpenFreeUpSpace(FileObject? location)
        {
            bool routesSecondary = OpensInSecondary(new ResultDestination(ResultKind.Analysis, location, AnalysisLens.Overview));
            if (location != null && !routesSecondary)
                SelectFolder(location, SelectedFolderSourceType.TreeView);
            if (MainWindow.Instance?.Results is not { } results) { Navigate(new ResultDestination(ResultKind.Analysis, location)); return; }
            bool hadAnswer = results.Find(ResultKind.Analysis, location, ResultParameters.None)?.HasAnswer == true;
            var page = results.Start(ResultKind.Analysis, location, ResultParameters.None);
            if (hadAnswer || FreeUpSpace.WaitsForStart(page, location))
                { if (routesSecondary) ShowResult(page, inLastLens: false); else Navigate(page.Destination); }
            else
                RunResult(page);
        }

        /// <summary>
        /// Files, or a missing results collection, fall back to MainWindow.StartScan. Folders start
        /// an Analysis page and run it right away, whether or not an earlier answer exists.
        /// </summary>
        internal void AnalyzeFromMenu(FileObject location)
        {
            if (location.IsFile || MainWindow.Instance?.Results is not { } results) { MainWindow.Instance?.StartScan(location); return; }
            RunResult(results.Start(ResultKind.Analysis, location, ResultParameters.None));
        }

        internal void FindDuplicatesFromMenu(FileObject? location)
        {
            if (location is { } && CanFindDuplicatesIn(location)) DuplicatesWindow.ShowFor(location);
        }

        /// <summary>
        /// Duplicates are only offered for real, local folders outside archives and remote storage.
        /// </summary>
        internal static bool CanFindDuplicatesIn(FileObject? location)
            => location is { } && !location.IsFile && !location.IsVirtual && !location.IsRemoteStorages && !location.IsArchiveOrArchiveEntry;

        /// <summary>
        /// Duplicates opens its own window for the location of the pass around the folder, or the
        /// folder itself. Other lenses map to a pass kind and location. Without a results
        /// collection the primary navigates directly, and only Analysis destinations carry the
        /// lens. Otherwise an existing page is reused or a new one started. An analysis page
        /// covering the selected folder shows the lens at that folder rather than at its root.
        /// </summary>
        internal void ShowLens(AnalysisLens lens)
        {
            MelsaRa.DiskCommander.WinApp.Helpers.BusyCursor.UntilIdle();
            var folder = SelectedFolder;
            if (lens == AnalysisLens.Duplicates) { DuplicatesWindow.ShowFor(ShownPassAround(folder)?.Location ?? folder); return; }
            var passAround = ShownPassAround(folder);
            var kind = FreeUpSpace.KindOf(lens);
            var location = FreeUpSpace.LocationOf(kind, passAround?.Location ?? folder);
            if (MainWindow.Instance?.Results is not { } results) { if (location != null && location != SelectedFolder) SelectFolder(location, SelectedFolderSourceType.TreeView); Navigate(kind == ResultKind.Analysis ? new ResultDestination(kind, location, lens) : new ResultDestination(kind, location)); return; }
            var page = results.FindAbout(kind, location) ?? results.Start(kind, location, ResultParameters.None);
            var lensLocation = page.Kind == ResultKind.Analysis && folder is { } && ResultRegistry.Covers(page, folder) ? folder : page.Location;
            ShowPass(page, lens, lensLocation);
        }

        /// <summary>
        /// The filters are set on LargestFilesControl before ShowLens so the lens opens already
        /// filtered. This variant clears the age bucket.
        /// </summary>
        internal void ShowLargestFiles(bool onlyUnchanged)
        {
            LargestFilesControl.ChangedBucket = null;
            LargestFilesControl.OnlyUnchanged = onlyUnchanged;
            ShowLens(AnalysisLens.LargestFiles);
        }

        /// <summary>
        /// Sets only the age bucket and leaves OnlyUnchanged as it was.
        /// </summary>
        internal void ShowLargestFiles(FileAgeBucket changed)
        {
            LargestFilesControl.ChangedBucket = changed;
            ShowLens(AnalysisLens.LargestFiles);
        }

        /// <summary>
        /// The pass runs at the location FreeUpSpace maps the selected folder to for this kind,
        /// which may differ from the folder itself.
        /// </summary>
        internal void StartPass(ResultKind kind)
        {
            var location = FreeUpSpace.LocationOf(kind, SelectedFolder);
            RunVerbOn(location, kind);
        }
    }
}
