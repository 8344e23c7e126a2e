using Microsoft.Data.Sqlite;
using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.DiskCommander.LibEngine.Search;
using MelsaRa.DiskCommander.WinApp.Dialogs;
using MelsaRa.DiskCommander.WinApp.Logic;
using MelsaRa.DiskCommander.WinApp.Logic.Duplicates;
using MelsaRa.DiskCommander.WinApp.Logic.Navigation;
using MelsaRa.DiskCommander.WinApp.Logic.Results;
using MelsaRa.DiskCommander.WinApp.UI;
using MelsaRa.DiskCommander.WinApp.UI.Controls;
using MelsaRa.DiskCommander.WinApp.UI.MainControls;
using MelsaRa.DiskCommander.WinApp.ViewModels;
using MelsaRa.Shared.FileSystem;
using static MelsaRa.Shared.Lib.Base.Logging.Internals;
using MelsaRa.Shared.Lib.Base.Settings;
using MelsaRa.Shared.Lib.UI.Converter;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Windows;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace MelsaRa.DiskCommander.WinApp.Main
{
    public partial class Content : UserControl, INotifyPropertyChanged
    {
        /// <summary>Navigate to <paramref name="page"/> for <paramref name="lens"/> at the place
        /// it was made for, not where the last result left the pane. A result is an answer
        /// to a question about a place, and showing it at another one puts the table that
        /// sorts it at a place it is not about.</summary>
        private void ShowPass(ResultPage page,
                              AnalysisLens lens,
                              FileObject folder)
        {
            // The pane is moved first, so the table is built for the place the result is about.
            MoveToResultLocation(folder);

            // An analysis is rebuilt for the lens that was asked for. Other kinds keep the
            // destination they were made with.
            var destination = page.Kind == ResultKind.Analysis
                ? new ResultDestination(ResultKind.Analysis, folder, lens)
                : page.Destination;

            // The page is set only for the length of the navigation and is cleared even when
            // Navigate throws.
            _navigatingTo = page;

            try
            {
                Navigate(destination);
            }
            finally
            {
                _navigatingTo = null;
            }
        }

        /// <summary>The result <see cref="ShowPass"/> is showing, if it is showing it - so
        /// that proposing <paramref name="folder"/> as the place to free space in does not
        /// take it away from the analysis in front of it.</summary>
        private ResultPage? ShownPassAround(FileObject folder)
        {
            if (CurrentDestination is not ResultDestination shown ||
                !FreeUpSpace.IsPass(shown.Kind) ||
                MainWindow.Instance?.Results is not { } results)
            {
                return null;
            }

            // The marked result of the primary pane decides which pass is meant when several are
            // around the folder.
            return results.FindAround(shown.Kind, folder, PaneOf(FilePane.Primary).MarkedResult);
        }

        /// <summary>The place the free-space buttons open: where the result being shown is,
        /// when it is one - else where the pane is.</summary>
        internal FileObject? FreeUpSpacePlace =>
            ShownPassAround(SelectedFolder)?.Location ?? SelectedFolder;

        /// <summary>Select <paramref name="location"/> in the tree and show it as an ordinary
        /// folder listing.</summary>
        internal void OpenLocation(FileObject? location)
        {
            if (location is not null)
            {
                SelectFolder(location, SelectedFolderSourceType.TreeView);
            }

            // Navigate also runs for a null location.
            Navigate(new LocationDestination(location));
        }

        internal void CloseResultAsked(ResultPage? page)
        {
            if (page is null)
            {
                return;
            }

            var question = QuestionBeforeClosing(page);

            if (question is not null &&
                MessageBoxEx.Show(question,
                                  Properties.Resources.Result_Close_Title,
                                  MessageBoxButton.YesNo,
                                  MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            CloseResult(page);
        }

        /// <summary>Whether closing <paramref name="page"/> should be asked about first,
        /// and if so, about what: a running search is stopped, a saved file dies with the
        /// result - and the free-space passes count as one result between them: closing
        /// one closes its siblings, so their combined state is what this asks about.</summary>
        private static string? QuestionBeforeClosing(ResultPage page)
        {
            // A kept snapshot row asks its own question in CloseKeptSnapshot, so asking here as
            // well would ask twice.
            if (IsKeptSnapshotRow(page))
            {
                return null;
            }

            var passes = new List<ResultPage> { page };

            if (FreeUpSpace.IsPass(page.Kind) &&
                MainWindow.Instance?.Results is { } results)
            {
                passes.AddRange(results.Results.Where(other => other != page &&
                                                              FreeUpSpace.SameResult(other, page)));
            }

            // Only the strongest reason is asked about, in this order: running or waiting, then
            // saved, then passes that have run. An empty text means nothing is asked, and that is
            // turned into null below.
            var question = passes.Any(pass => pass.IsRunning || pass.IsWaiting)
                ? Properties.Resources.Result_Close_Question_Running
                : passes.Any(pass => pass.IsSaved) ? Properties.Resources.Result_Close_Question_Saved
                : passes.Any(FreeUpSpace.HasRun) ? Properties.Resources.Result_Close_Question
                : string.Empty;

            // The title of the clicked page fills the question even when a sibling pass is the
            // reason for asking.
            return question.Length == 0
                ? null
                : string.Format(CultureInfo.CurrentCulture, question, page.Title);
        }

        /// <summary>Whether this result is a kept analysis of a virtual root volume that is
        /// no remembered ghost volume - one that is closed by <see cref="CloseKeptSnapshot"/>.</summary>
        private static bool IsKeptSnapshotRow(ResultPage page) =>
            page.Kind == ResultKind.Analysis &&
            page.IsSaved &&
            page.Location is { IsVirtualAndRootVolume: true } location &&
            RememberedDriveStore.GhostVolumeOf(location) is null;

        internal void CloseResult(ResultPage? page)
        {
            if (page is null)
            {
                return;
            }

            // A free-space pass counts as showing when any pass is showing, because all the passes
            // of a folder are one result and are closed together below.
            var showingResult = CurrentDestination is ResultDestination shown &&
                (shown.Kind == page.Kind ||
                 FreeUpSpace.IsPass(shown.Kind) && FreeUpSpace.IsPass(page.Kind));

            // Only when this is the result that is showing in the secondary pane, or a pass
            // of the same result.
            var markedShowing = _secondaryPane?.ShownResult is { } markedPage &&
                (markedPage == page ||
                 FreeUpSpace.IsPass(page.Kind) && FreeUpSpace.SameResult(markedPage, page));

            // When the secondary pane shows it but the primary pane's marked result is
            // another one, the primary pane is not showing this result.
            if (markedShowing &&
                (PaneOf(FilePane.Primary).MarkedResult is not { } current ||
                 current != page &&
                 (!FreeUpSpace.IsPass(page.Kind) ||
                  !FreeUpSpace.SameResult(current, page))))
            {
                showingResult = false;
            }

            // A kept snapshot is closed by its own rules.
            if (IsKeptSnapshotRow(page) &&
                page.Location is { } snapshot)
            {
                CloseKeptSnapshot(page, snapshot);

                return;
            }

            // A comparison goes back to the result it was made from, if that is still open.
            if (page.Kind == ResultKind.Comparison)
            {
                var origin = SnapshotsControlIfBuilt?.OriginOf(page);

                // Forget the comparison before closing it, but only after reading its origin: the
                // origin is looked up through the same record that Forget drops.
                SnapshotsControlIfBuilt?.Forget(page);
                MainWindow.Instance?.Results.Close(page);

                if (showingResult)
                {
                    if (origin is not null &&
                        (MainWindow.Instance?.Results.Results.Contains(origin) ?? false))
                    {
                        ShowResult(origin);
                    }
                    else
                    {
                        Navigate(new HomeDestination());
                    }
                }

                return;
            }

            // The free-space results of a folder are passes over one result,
            // and the interface shows them that way: closing one closes them all.
            var related = new List<ResultPage> { page };

            if (FreeUpSpace.IsPass(page.Kind) &&
                MainWindow.Instance?.Results is { } results)
            {
                related.AddRange(results.Results.Where(other => other != page &&
                                                                FreeUpSpace.SameResult(other, page)));
            }

            // Each pass is handled on its own. A saved pass loses its kept file, a running pass is
            // cancelled before its page is closed, and a pass that is only waiting is closed
            // without a cancel.
            foreach (var other in related)
            {
                if (other.IsSaved)
                {
                    var file = SavedResultStore.Forget(other);

                    if (file is not null)
                    {
                        DeleteKeptFile(file);
                    }
                }

                if (other.IsRunning)
                {
                    CancelResult(other);
                }

                MainWindow.Instance?.Results.Close(other);
            }

            if (markedShowing)
            {
                // The result is gone: the secondary pane shows the place again.
                _secondaryPane!.NavigateTo(
                    SecondaryFolderStillThere(page.Location ?? _secondaryPane.Folder));
            }
            if (showingResult)
            {
                // Falls back to the selected folder when the result has no location, so the
                // primary pane is never sent to an empty place.
                Navigate(new LocationDestination(page.Location ?? SelectedFolder));
            }
        }

        /// <summary>The duplicates search over the folders <see cref="OwnFilesSearch"/> names;
        /// when there are none, this is said instead.</summary>
        internal void FindOwnFilesDuplicates()
        {
            // Without roots a message is shown, and the duplicates window is not opened empty.
            var roots = OwnFilesSearch.Roots();

            if (roots.Count == 0)
            {
                MessageBoxEx.Show(Properties.Resources.OwnFiles_NoFolders,
                                  Properties.Resources.OwnFiles_Name,
                                  MessageBoxButton.OK,
                                  MessageBoxImage.Information);

                return;
            }

            DuplicatesWindow.ShowFor(roots);
        }

        /// <summary>Remove a kept snapshot - after asking, when its file is a kept one: the
        /// snapshot is forgotten, unloaded and its file deleted.</summary>
        private void CloseKeptSnapshot(ResultPage page,
                                       FileObject snapshot)
        {
            var file = snapshot.AbstractRootVolume?.DatabasePath;
            var isFile = SavedResultStore.IsKeptFile(file);

            // Only a kept file is asked about. A snapshot that was loaded from elsewhere is
            // removed without a question, and its file is kept.
            if (isFile &&
                MessageBoxEx.Show(
                        string.Format(CultureInfo.CurrentCulture, Properties.Resources.Kept_Close_Question, page.Title),
                        Properties.Resources.Kept_Close_Title,
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            // The order matters. The snapshot is forgotten and unloaded, and its memory database
            // released, before the file is deleted, so nothing still holds the file open.
            if (file is not null)
                SavedResultStore.ForgetSnapshot(file);

            MainWindow.Instance?.RemoveFile(snapshot);

            if (snapshot.AbstractRootVolume is { } volume)
                VirtualFiles.ReleaseMemoryDatabase(volume);

            if (isFile && file is not null)
                DeleteKeptFile(file);
        }

        /// <summary>Delete a kept analysis file, when it is one.</summary>
        private static void DeleteKeptFile(string path)
        {
            if (!SavedResultStore.IsKeptFile(path)) return;

            // The settings are saved and the Sqlite connection pools cleared before the delete. A
            // pooled connection can keep the database file locked, and then File.Delete would
            // fail.
            SharedConfig.UnloadSnapshotFile(path);
            SharedConfig.UserSettings.Save(false);
            SqliteConnection.ClearAllPools();

            try
            {
                // A failed delete is logged and not rethrown, so closing the result still finishes
                // when the file stays behind.
                if (File.Exists(path)) File.Delete(path);
            }
            catch (Exception ex)
            {
                Log?.Error($"Deleting the kept analysis '{path}' failed", ex);
            }
        }

        /// <summary>Stop a result that is running or waiting for its turn, by what runs it:
        /// the files-in-use search, the snapshot comparison or the scan.</summary>
        internal void CancelResult(ResultPage? page)
        {
            // A result that is only waiting for its turn is taken out of the queue, and nothing
            // needs stopping.
            if (StopWaiting(page))
                return;

            // Only a running result reaches the runner for its kind. For a result that is neither
            // waiting nor running, this method does nothing.
            if (page is not { IsRunning: true })
                return;

            switch (page.Kind)
            {
                case ResultKind.FilesInUse:
                    OpenFilesResult.Of(page)?.Cancel();
                    break;

                case ResultKind.Comparison:
                    SnapshotsControlIfBuilt?.ViewModel.CancelCompare();
                    break;

                default:
                    // Any other kind is run by the one scan, so cancelling it stops the scan of
                    // the main window.
                    MainWindow.Instance?.CancelScan();
                    break;
            }

            // The page is marked cancelled after its runner is told to stop, whichever kind it is.
            page.Cancel();
        }

        /// <summary>Fill a result row's right-click menu when it opens, from
        /// <see cref="ResultRowMenuItems"/>, because whether a result can be run or has been
        /// saved is known only then.</summary>
        private void PaneResultContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            if (sender is not ContextMenu menu ||
                ResultOf(menu.PlacementTarget) is not { } page)
            {
                return;
            }

            // The items are rebuilt on every opening, so states such as whether the result can run
            // or is saved are read when the menu opens.
            menu.Items.Clear();

            foreach (var item in ResultRowMenuItems(page))
            {
                menu.Items.Add(item);
            }
        }

        /// <summary>The right-click items of a result row in the pane: the result commands
        /// <see cref="CommandBarModel.For"/> shows, the folder of the saved file, loading a
        /// kept analysis, then grouping and archiving for a saved result, and closing.</summary>
        internal IReadOnlyList<Control> ResultRowMenuItems(ResultPage page)
        {
            var items = new List<Control>();
            // The command states are read for the Overview lens. Only which commands exist and
            // whether they are enabled are used from them, not the view.
            var states = CommandBarModel.For(new ResultDestination(page.Kind,
                                                                   page.Location,
                                                                   AnalysisLens.Overview),
                                             page)
                .Where(state => state.IsVisible)
                .ToDictionary(state => state.Command);

            void AddResultCommand(string header,
                                  bool isEnabled,
                                  Action execute)
            {
                var menuItem = new MenuItem
                {
                    Header = header,
                    IsEnabled = isEnabled,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    VerticalContentAlignment = VerticalAlignment.Center,
                };

                menuItem.Click += (_, _) => execute();

                items.Add(menuItem);
            }

            if (states.GetValueOrDefault(ShellCommand.ResultRun) is { } run)
            {
                AddResultCommand(run.Text, run.IsEnabled, () => RunResult(page));
            }

            // Keep is left out for a result that is already saved, whatever state the command bar
            // gives it.
            if (states.GetValueOrDefault(ShellCommand.ResultKeep) is { } keep && !page.IsSaved)
            {
                AddResultCommand(keep.Text, keep.IsEnabled, () => KeepResult(page));
            }

            if (states.GetValueOrDefault(ShellCommand.ResultSaveAs) is { } saveAs)
            {
                AddResultCommand(saveAs.Text, saveAs.IsEnabled, () => SaveResultAsk(page));
            }

            if (states.GetValueOrDefault(ShellCommand.ResultReport) is { } report)
            {
                // The ellipsis marks commands that open a dialog before they act.
                AddResultCommand(report.Text + "…", report.IsEnabled, () => ExportResultAsk(page));
            }

            if (states.GetValueOrDefault(ShellCommand.ResultCompare) is { } compare)
            {
                AddResultCommand(compare.Text + "…", compare.IsEnabled, () => CompareResult(page));
            }

            // Open the folder of the file the result was saved to.
            var file = SavedResultStore.FileOf(page);

            if (file is not null)
            {
                AddResultCommand(Properties.Resources.DuplicatesWizard_OpenInExplorer,
                                 true,
                                 () =>
                                 {
                                     try { _ = ExternalApplication.ShowInExplorer(file); }
                                     catch (Exception ex) { Log?.Error(ex); }
                                 });
            }

            if (page.IsKeptSnapshot &&
                UnreadSnapshotOf(new ResultDestination(page.Kind,
                                                       page.Location,
                                                       AnalysisLens.Overview)) is { } unread)
            {
                AddResultCommand(Properties.Resources.Kept_Load, true, () => LoadKeptAnalysis(unread));
            }

            if (states.GetValueOrDefault(ShellCommand.ResultUnload) is { } unload)
            {
                AddResultCommand(unload.Text, unload.IsEnabled, () => UnloadResult(page));
            }

            // The separator is added only when commands come before it, so the menu never starts
            // with a divider.
            if (items.Count > 0)
            {
                items.Add(new Separator());
            }

            // Only saved results can be grouped or archived. Marked results are left out even when
            // saved.
            if (page.IsSaved && page.Kind != ResultKind.Marked)
            {
                items.Add(GroupMenuFor(page));
                AddResultCommand(Properties.Resources.Result_Archive, true, () => ArchiveResult(page));
            }

            AddResultCommand(Properties.Resources.Result_Close, true, () => CloseResultAsked(page));

            return items;
        }

        /// <summary>The Move to group submenu of a result's menu - the groups that exist, a new
        /// one, and the group of its own among them for taking it back out.</summary>
        private MenuItem GroupMenuFor(ResultPage page)
        {
            var groups = new MenuItem { Header = Properties.Resources.Group_Menu };
            var current = SavedResultStore.GroupOf(page);

            foreach (var group in SavedResultStore.Groups)
            {
                var item = new MenuItem
                {
                    Header = group,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    IsCheckable = true,
                    IsChecked = string.Equals(group, current, StringComparison.CurrentCultureIgnoreCase),
                };

                item.Click += (_, _) => SavedResultStore.SetGroup(page, group);

                groups.Items.Add(item);
            }

            if (groups.Items.Count > 0)
            {
                groups.Items.Add(new Separator());
            }

            var add = SubmenuItem(Properties.Resources.Group_New);
            add.Click += (_, _) =>
                    {
                        var name = ResultGroupNameDialog.Ask(MainWindow.Instance,
                                                             Properties.Resources.Group_New_Title,
                                                             string.Empty);

                        if (name is not null)
                        {
                            SavedResultStore.SetGroup(page, name);
                        }
                    };
            groups.Items.Add(add);

            // Leave is offered only when the result is in a group. An empty group name stands for
            // no group, and setting it is how a result leaves.
            if (current.Length > 0)
            {
                var leave = SubmenuItem(Properties.Resources.Group_Leave);
                leave.Click += (_, _) => SavedResultStore.SetGroup(page, string.Empty);
                groups.Items.Add(leave);
            }

            return groups;
        }

        /// <summary>A submenu item with its header aligned left and centred vertically.</summary>
        internal static MenuItem SubmenuItem(object header) => new()
        {
            Header = header,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            VerticalContentAlignment = VerticalAlignment.Center,
        };

        /// <summary>Opens on a group's header - the menu of the whole group, which is the place
        /// there is to rename one and the only place to dissolve one.</summary>
        private void PaneGroupContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            if (sender is not ContextMenu menu ||
                (menu.PlacementTarget as FrameworkElement)?.DataContext is not ResultGroupNode group)
            {
                return;
            }

            menu.Items.Clear();

            var rename = new MenuItem { Header = Properties.Resources.Group_Rename };
            rename.Click += (_, _) =>
                    {
                        var name = ResultGroupNameDialog.Ask(MainWindow.Instance,
                                                             Properties.Resources.Group_Rename_Title,
                                                             group.GroupName);

                        if (name is not null)
                        {
                            SavedResultStore.RenameGroup(group.GroupName, name);
                        }
                    };
            menu.Items.Add(rename);

            var dissolve = new MenuItem { Header = Properties.Resources.Group_Dissolve };
            dissolve.Click += (_, _) => SavedResultStore.DissolveGroup(group.GroupName);
            menu.Items.Add(dissolve);
        }

        /// <summary>Show a result, then let <paramref name="open"/> act on the navigation
        /// control once the layout has settled.</summary>
        private void ShowThenOpen(ResultPage page,
                                  Action<NavigationControl> open)
        {
            ShowResult(page);

            // The callback waits until the Loaded priority, so the navigation control exists and
            // has laid out the shown result. It is read again inside in case it is not there yet.
            _ = Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                var navigation = DiskCommanderNavigation;

                if (navigation is not null)
                {
                    open(navigation);
                }
            }));
        }

        /// <summary>Show <paramref name="page"/> and run it again.</summary>
        internal void RunResult(ResultPage? page)
        {
            if (page is null || MainWindow.Instance is not { } main)
            {
                return;
            }

            // The result is shown first and is made non-transient, so the rerun shows in a page
            // that stays open.
            ShowResult(page);

            switch (page.Kind)
            {
                case ResultKind.Analysis:
                    // An analysis waits when a duplicate search is still using the data, and in
                    // that case it starts later.
                    if (WaitForDuplicateSearch(page))
                        break;

                    // The time is read before the scan starts, so that an end of an earlier
                    // scan is not taken for this one's.
                    var scanStarted = DateTimeOffset.Now;

                    // The page is begun only when the scan actually started.
                    if (main.StartScan(page.Location, true, false, true))
                        page.BeginUnlessEndedSince(scanStarted);

                    break;

                case ResultKind.FilesInUse:
                    OpenFilesResult.For(page).Run();
                    break;

                case ResultKind.Comparison:
                    SnapshotsControl.RunAgain(page);
                    break;

                case ResultKind.Search:
                    // A search with an empty key is not rerun and is not begun.
                    if (page.Parameters.Key.Length > 0)
                    {
                        page.Begin();
                        SearchControl.RunQuery(page.Parameters.Key);
                    }

                    break;
            }
        }

        public void OpenBackup() => MainWindow.Instance?.LoadDiskImageFile();

        /// <summary>Keep the backup banner to what it is for: a backup, the file it is in and
        /// its size.</summary>
        private void UpdateBackupBanner(Destination? destination)
        {
            // A remembered drive banner takes the place of the backup banner.
            if (UpdateRememberedBanner(destination))
            {
                return;
            }

            // Only a view of the open image banners it.
            var mount = (destination as LocationDestination)?.Target?.MountedImageVolume;

            if (mount is null)
            {
                BackupBanner.Visibility = Visibility.Collapsed;

                return;
            }

            var culture = CultureInfo.CurrentCulture;
            var file = mount.AbstractRootVolume?.DatabasePath ?? string.Empty;
            // The volumes are counted by the image file they share, compared without case, so one
            // banner describes the whole image.
            var volumes = FileObject.AllDrives.Count(drive =>
                    drive.IsMountedImageVolume &&
                    string.Equals(drive.AbstractRootVolume?.DatabasePath, file, StringComparison.OrdinalIgnoreCase));

            var made = string.Empty;
            var size = string.Empty;

            try
            {
                var info = new FileInfo(file);

                if (info.Exists)
                {
                    made = info.LastWriteTime.ToString("g", culture);
                    size = Converter.ConvertBytes(info.Length, 2, true) ?? string.Empty;
                }
            }
            catch (Exception ex)
            {
                // The banner then shows no date or size.
                Log?.Debug($"Backup banner: cannot read {file}", ex);
            }

            // A count of zero is shown as one, because this view is itself of a mounted volume.
            // For example, two volumes use the plural text.
            var description = volumes == 1
                ? string.Format(culture, Properties.Resources.Backup_Banner_OneVolume, size)
                : string.Format(culture, Properties.Resources.Backup_Banner_Volumes, Math.Max(volumes, 1), size);

            var sentence = made.Length > 0
                ? string.Format(culture, Properties.Resources.Backup_Banner_From, made)
                : Properties.Resources.Backup_Banner_Plain;

            // Empty parts are dropped, so a missing date or size leaves no stray " · ". The
            // description is trimmed so a missing size leaves no trailing comma.
            BackupBannerText.Text = string.Join(" · ", new[]
                {
                    sentence,
                    file,
                    description.TrimEnd(' ', ','),
                }.Where(part => part.Length > 0)) +
                ". " +
                Properties.Resources.Backup_Banner_Restore;

            BackupBanner.Visibility = Visibility.Visible;
        }

        /// <summary>Load an analysis file and refresh the pane's snapshots.</summary>
        public void OpenKeptResult()
        {
            MainWindow.Instance?.LoadAnalysisFile();
            RefreshPaneSnapshots();
        }

        public void NavigateBack()
        {
            // The call is marshalled to the UI thread when needed, because the navigation bar is a
            // WPF control.
            if (Dispatcher.CheckAccess())
            {
                NavigationBar?.FolderNavigation?.Navigate(FolderNavigation.NavigationType.Back);
            }
            else
            {
                Dispatcher.Invoke(() =>
                        NavigationBar?.FolderNavigation?.Navigate(FolderNavigation.NavigationType.Back));
            }
        }

        internal IReadOnlyList<ResultPage> QueuedDuplicateSearches => _queuedDuplicateSearches;

        internal bool HasQueuedDuplicateSearch => _queuedDuplicateSearches.Count > 0;
    }
}
