using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using MelsaRa.DiskCommander.LibEngine.DataStructures;
using MelsaRa.DiskCommander.WinApp.Licensing;
using MelsaRa.DiskCommander.WinApp.Logic;
using MelsaRa.DiskCommander.WinApp.Logic.Navigation;
using MelsaRa.Shared.FileSystem;
using MelsaRa.Shared.Lib.UI.Controls;
using MelsaRa.Shared.Lib.UI.Converter;
using MelsaRa.Shared.Lib.UI.Dialogs;
using Resources = MelsaRa.DiskCommander.WinApp.Properties.Resources;
using ProgressDialog = MelsaRa.DiskCommander.WinApp.Dialogs.ProgressDialog;

namespace MelsaRa.DiskCommander.WinApp.Main
{
    public partial class Content
    {
        /// <summary>
        /// The tab a destination is shown in; <see cref="DestinationOfSelectedTab"/> answers the reverse question.
        /// </summary>
        internal SideNavigationTabItem GetTabItem(Destination destination) => destination switch
        {
            HomeDestination => Tab_Home,
            LocationDestination => Tab_FileList,
            ResultDestination { Kind: ResultKind.Search } => Tab_FilteredFileList,
            ResultDestination { Kind: ResultKind.Analysis } result => result.Lens switch
            {
                AnalysisLens.Overview => Tab_DiskStatistics,
                AnalysisLens.LargestFiles => Tab_FileListStats,
                AnalysisLens.LargestFolders => Tab_FolderListStats,
                AnalysisLens.Sunburst => Tab_Sunburst,
                AnalysisLens.TreeMap => Tab_TreeMap,
                AnalysisLens.FileTypes => Tab_FileTypeStats,
                AnalysisLens.Categories => Tab_FileCategoryStats,
                AnalysisLens.Age => Tab_FileAgeStats,
                AnalysisLens.UsedSpace => Tab_UsedSpaceStats,
                _ => Tab_DiskStatistics
            },
            ResultDestination { Kind: ResultKind.FilesInUse } => Tab_OpenFiles,
            ResultDestination { Kind: ResultKind.Marked } => Tab_MarkedFileList,
            ResultDestination { Kind: ResultKind.Comparison } => Tab_Snapshots,
            ToolDestination { Tool: ToolKind.FileChangeLog } => Tab_FileChangeLog,
            ToolDestination { Tool: ToolKind.Tools } => Tab_Tools,
            GroupSearchDestination => Tab_ResultSearch,
            _ => null
        };

        /// <summary>The destination the selected tab shows now. <see cref="NoDestination"/> if none.</summary>
        private Destination DestinationOfSelectedTab()
        {
            // Every analysis tab is an analysis of the selected folder with its own lens.
            ResultDestination Analysis(AnalysisLens lens) => new ResultDestination(ResultKind.Analysis, SelectedFolder, lens);
            // Tabs are matched by reference in this order. Marked files belong to no folder, and
            // Comparison takes the open snapshot page's location, which may be null.
            return TabControl_Content.SelectedItem switch
            {
                _ when ReferenceEquals(TabControl_Content.SelectedItem, Tab_Home) => new HomeDestination(),
                _ when ReferenceEquals(TabControl_Content.SelectedItem, Tab_FileList) => new LocationDestination(SelectedFolder),
                _ when ReferenceEquals(TabControl_Content.SelectedItem, Tab_FilteredFileList) => new ResultDestination(ResultKind.Search, SelectedFolder, AnalysisLens.Overview),
                _ when ReferenceEquals(TabControl_Content.SelectedItem, Tab_OpenFiles) => new ResultDestination(ResultKind.FilesInUse, SelectedFolder, AnalysisLens.Overview),
                _ when ReferenceEquals(TabControl_Content.SelectedItem, Tab_MarkedFileList) => new ResultDestination(ResultKind.Marked, (FileObject)null, AnalysisLens.Overview),
                _ when ReferenceEquals(TabControl_Content.SelectedItem, Tab_DiskStatistics) => Analysis(AnalysisLens.Overview),
                _ when ReferenceEquals(TabControl_Content.SelectedItem, Tab_FileListStats) => Analysis(AnalysisLens.LargestFiles),
                _ when ReferenceEquals(TabControl_Content.SelectedItem, Tab_FolderListStats) => Analysis(AnalysisLens.LargestFolders),
                _ when ReferenceEquals(TabControl_Content.SelectedItem, Tab_Sunburst) => Analysis(AnalysisLens.Sunburst),
                _ when ReferenceEquals(TabControl_Content.SelectedItem, Tab_TreeMap) => Analysis(AnalysisLens.TreeMap),
                _ when ReferenceEquals(TabControl_Content.SelectedItem, Tab_FileTypeStats) => Analysis(AnalysisLens.FileTypes),
                _ when ReferenceEquals(TabControl_Content.SelectedItem, Tab_FileCategoryStats) => Analysis(AnalysisLens.Categories),
                _ when ReferenceEquals(TabControl_Content.SelectedItem, Tab_FileAgeStats) => Analysis(AnalysisLens.Age),
                _ when ReferenceEquals(TabControl_Content.SelectedItem, Tab_UsedSpaceStats) => Analysis(AnalysisLens.UsedSpace),
                _ when ReferenceEquals(TabControl_Content.SelectedItem, Tab_Snapshots) => new ResultDestination(ResultKind.Comparison, SnapshotsControl.ResultPage?.Location, AnalysisLens.Overview),
                _ when ReferenceEquals(TabControl_Content.SelectedItem, Tab_FileChangeLog) => new ToolDestination(ToolKind.FileChangeLog),
                _ when ReferenceEquals(TabControl_Content.SelectedItem, Tab_Tools) => new ToolDestination(ToolKind.Tools),
                _ when ReferenceEquals(TabControl_Content.SelectedItem, Tab_ResultSearch) => new GroupSearchDestination(),
                _ => new NoDestination()
            };
        }

        /// <summary>Makes the tab a destination names appear and selects it. Leaves the current tab alone if it already shows that destination.</summary>
        private void ShowDestination(Destination destination)
        {
            SideNavigationTabItem tab = GetTabItem(destination);
            // An unknown destination, or one already on screen, changes nothing, so the selection
            // is not set again.
            if (tab == null || ReferenceEquals(TabControl_Content.SelectedItem, tab))
            {
                return;
            }
            // Home is only selected while its tab is visible.
            if (destination is HomeDestination)
            {
                // Unlike the other tabs, Home is never made visible here. If it is hidden, the
                // request is ignored.
                if (Tab_Home.Visibility == Visibility.Visible)
                {
                    Tab_Home.IsSelected = true;
                }
                return;
            }
            ShowAndSelectTab(tab);
        }

        /// <summary>Makes a tab visible and selects it through <see cref="MelsaRa.DiskCommander.WinApp.Behaviors.TabItemVisibilityBehavior.ShowTabItem"/>.</summary>
        private void ShowAndSelectTab(System.Windows.Controls.TabItem tabItem)
        {
            // A null tab does nothing.
            if (tabItem == null)
            {
                return;
            }
            MelsaRa.DiskCommander.WinApp.Behaviors.TabItemVisibilityBehavior.ShowTabItem(TabControl_Content, tabItem);
        }

    }

    // Remembered drives: remembering and forgetting them, their thumbnails, their update on connect and their banner.
    public partial class Content
    {
        /// <summary>Hooks the store once: any change to the remembered drives repaints the commands, the banner and the Home page.</summary>
        private void HookRememberedDrives()
        {
            // The flag keeps the handler from being attached twice. A second attachment would
            // repaint everything twice on each change.
            if (_rememberedDrivesHooked) return;
            _rememberedDrivesHooked = true;
            RememberedDriveStore.Changed += (_, _) =>
            {
                DiskCommanderNavigation?.RefreshCommandBar();
                AskPendingThumbnails();
                // With no destination yet, the banner is updated as for Home.
                UpdateBackupBanner(CurrentDestination ?? new HomeDestination());
                // Home lists the remembered drives, so it repaints.
                if (CurrentDestination is HomeDestination)
                {
                    HomePage.Refresh();
                }
            };
        }

        #region remember / forget this drive / keep thumbnails

        /// <summary>Remembers the drive of a node, by default the one shown.</summary>
        internal void RememberDrive(FileObject place = null)
        {
            FileObject volume = (place ?? CommandFolder)?.GetVolume;
            // Drives the store refuses, and nodes with no volume, are ignored without a prompt.
            if (volume == null || !RememberedDriveStore.CanRemember(volume))
            {
                return;
            }
            // An analyzed drive gets its catalog written right away; otherwise the analysis runs first.
            FeatureGate.RunOrPromptUpgrade(PremiumFeature.RememberDrives, () =>
            {
                // The drive is marked pending before its catalog exists. If writing the catalog
                // fails, the mark is cleared again so the drive is not left half remembered.
                RememberedDriveStore.MarkPending(volume);
                // A drive with a scan running or scheduled goes through a fresh analysis instead
                // of writing a catalog from an incomplete tree.
                if (volume.IsFolderAnalyzed && !volume.IsScanRunningOrScheduled)
                {
                    // The catalog is written on a worker thread, so the UI does not wait for it.
                    Task.Run(() =>
                    {
                        if (!RememberedDriveStore.WriteCatalog(volume))
                        {
                            RememberedDriveStore.ClearPending(volume);
                        }
                    });
                }
                else
                {
                    RunVerbOn(volume, ResultKind.Analysis);
                }
            });
        }

        /// <summary>Forgets a remembered drive, by default the one shown, after asking: its open results, history entries and last selected folder go with it.</summary>
        internal void ForgetDrive(RememberedDrive drive = null)
        {
            // With no argument, the drive is the one behind CommandFolder. A folder that is not
            // remembered does nothing.
            drive ??= RememberedDriveStore.Of(CommandFolder);
            if (drive == null)
            {
                return;
            }
            // Cannot be undone, so the default button is Cancel.
            MessageBoxEx.MessageBoxButtonOverride buttons = new()
            {
                Button1 = Properties.Resources.Remembered_Forget,
                Button2 = Properties.Resources.Restore_Conflict_Cancel,
                DefaultButton = MessageBoxEx.MessageBoxButtonOverride.Button.Button2,
                CancelButton = MessageBoxEx.MessageBoxButtonOverride.Button.Button2
            };
            MessageBoxEx.MessageBoxButtonOverride.Button? answer = MessageBoxEx.TranslateMessageBoxResult(MessageBoxEx.Show(
                string.Format(CultureInfo.CurrentCulture, Properties.Resources.Remembered_Forget_Question, RememberedDriveStore.DisplayName(drive)),
                Properties.Resources.Remembered_Forget_Title, buttons, MessageBoxImage.Question, false).Item1);
            // Any answer other than Forget, including closing the box, cancels the action.
            if (answer != MessageBoxEx.MessageBoxButtonOverride.Button.Button1)
            {
                return;
            }
            // Whether the window shows the drive is decided before anything is removed. After
            // RemoveVolume the ghost may no longer be an ancestor of the selected folder.
            FileObject ghost = RememberedDriveStore.GhostDriveOf(drive);
            // A window showing the drive moves to This PC.
            bool wasShowing = ghost != null && SelectedFolder != null && (ReferenceEquals(SelectedFolder, ghost) || SelectedFolder.IsChildOf(ghost));
            if (ghost != null)
            {
                // Results on the drive are closed.
                if (MainWindow.Instance?.Results is Logic.Results.ResultRegistry registry)
                {
                    // The matching pages are copied to a list first, because Close changes
                    // registry.Results.
                    foreach (Logic.Results.ResultPage page in registry.Results.Where(page => page.Location != null && (ReferenceEquals(page.Location, ghost) || page.Location.IsChildOf(ghost))).ToList())
                    {
                        registry.Close(page);
                    }
                }
                // The window only moves when This PC exists. Otherwise the selected folder is left
                // as it is.
                if (wasShowing && FileObject.Computer != null)
                {
                    OpenLocation(FileObject.Computer);
                }
                // Histories and the last selected folder drop the ghost and everything below it,
                // so Back and Forward never lead into a forgotten drive.
                ForgetInHistories(node => IsInCatalog(node, ghost));
                ForgetLastSelectedFolder(node => IsInCatalog(node, ghost));
                ghost.RemoveVolume();
                // Releases the drive's in-memory database.
                if (ghost.AbstractRootVolume is { } rootVolume)
                {
                    VirtualFiles.ReleaseMemoryDatabase(rootVolume);
                }
            }
            // The store entry is removed even when no ghost exists, so a drive with no catalog
            // loaded can still be forgotten.
            RememberedDriveStore.Forget(drive);
            // The remembered drives group is removed from the root only once its last child is
            // gone. A null Children list counts as empty.
            if (FileObject.RememberedDrivesGroup is { } group && (group.Children?.Count ?? 0) == 0)
            {
                FileObject.Root?.RemoveChild(group);
                FileObject.RememberedDrivesGroup = null;
            }
            DiskCommanderNavigation?.Update();
            NavigationBar.UpdateNavigationButtons();
        }

        /// <summary>Forgets every entry of a navigation history that is the <paramref name="ghost"/> drive or below it.</summary>
        internal static void ForgetCatalogHistory(FolderNavigation navigation, FileObject ghost)
        {
            navigation.Forget(node => IsInCatalog(node, ghost));
        }

        /// <summary>Whether a node is the <paramref name="ghost"/> drive or below it.</summary>
        private static bool IsInCatalog(FileObject node, FileObject ghost)
        {
            return ReferenceEquals(node, ghost) || node.IsChildOf(ghost);
        }

        /// <summary>Keeps thumbnails of the drive's pictures. A drive that is not analyzed yet is analyzed first and asked about afterwards.</summary>
        internal void KeepThumbnails(RememberedDrive drive)
        {
            FileObject live = RememberedDriveStore.LiveDriveOf(drive);
            if (live == null)
            {
                return;
            }
            if (!live.IsFolderAnalyzed || live.IsScanRunningOrScheduled)
            {
                // Asked once the analysis is through, see <see cref="AskPendingThumbnails"/>.
                _thumbnailsAsked.Add(drive);
                RunVerbOn(live, ResultKind.Analysis);
                return;
            }
            AskAndStoreThumbnails(drive, live);
        }

        /// <summary>Asks about thumbnails for every waiting drive whose analysis has finished.</summary>
        private void AskPendingThumbnails()
        {
            // The loop walks a copy because it removes drives from _thumbnailsAsked while
            // iterating. A drive whose analysis is still running stays in the set for a later
            // Changed event.
            foreach (RememberedDrive drive in _thumbnailsAsked.ToList())
            {
                FileObject live = RememberedDriveStore.LiveDriveOf(drive);
                if (live != null && live.IsFolderAnalyzed && !live.IsScanRunningOrScheduled)
                {
                    _thumbnailsAsked.Remove(drive);
                    AskAndStoreThumbnails(drive, live);
                }
            }
        }

        /// <summary>Asks, then builds thumbnails of the drive's pictures (<see cref="RememberedThumbnails.BuildAsync"/>) with progress and cancel. A cancelled or failed build deletes what it wrote.</summary>
        private async void AskAndStoreThumbnails(RememberedDrive drive, FileObject live)
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            string name = RememberedDriveStore.DisplayName(drive);
            // Counting the pictures walks the analyzed tree, so it runs off the UI thread. The
            // method then resumes on the UI thread to show the dialogs.
            int pictures = (await Task.Run(() => RememberedThumbnails.PicturesOf(live))).Count;
            // The size shown in the question assumes 30720 bytes (30 KiB) per thumbnail. For
            // example, 1,000 pictures give 30,720,000 bytes, about 29.3 MB. Zero pictures gets a
            // plain notice and builds nothing.
            if (pictures == 0)
            {
                MessageBoxEx.Show(string.Format(culture, Properties.Resources.Thumbnails_NoPictures, name), Properties.Resources.Thumbnails_Title, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else if (MessageBoxEx.TranslateMessageBoxResult(MessageBoxEx.Show(
                         string.Format(culture, Properties.Resources.Thumbnails_Question, pictures.ToString("N0", culture), name, Converter.ConvertBytes(pictures * 30720L, 2, true)),
                         Properties.Resources.Thumbnails_Title, new MessageBoxEx.MessageBoxButtonOverride
                         {
                             Button1 = Properties.Resources.Thumbnails_Keep, Button2 = Properties.Resources.Restore_Conflict_Cancel, DefaultButton = MessageBoxEx.MessageBoxButtonOverride.Button.Button1, CancelButton = MessageBoxEx.MessageBoxButtonOverride.Button.Button2
                         }, MessageBoxImage.Question).Item1) == MessageBoxEx.MessageBoxButtonOverride.Button.Button1)
            {
                CancellationTokenSource cancel = new();
                ProgressDialog dialog = new(Properties.Resources.Thumbnails_Title, cancel) { Owner = System.Windows.Application.Current.MainWindow };
                dialog.UseHeadlines(Properties.Resources.Thumbnails_Running, Properties.Resources.Thumbnails_Finished, Properties.Resources.Thumbnails_Cancelled);
                dialog.SetText(string.Format(culture, Properties.Resources.Thumbnails_Explanation, name));
                dialog.SetTarget(RememberedThumbnails.StorePathOf(drive),false);
                dialog.Show();
                Progress<(int Done, int Total, string Name)> progress = new(step => dialog.UpdateProgress(new()
                {
                    MaxValue = step.Total,
                    CurrentValue = step.Done,
                    CurrentFileName = step.Name
                }));
                // The flag is set before the build starts. A cancelled or failed build deletes the
                // files through RememberedThumbnails.Delete, and ThumbnailCount is only updated on
                // success.
                drive.KeepThumbnails = true;
                int written = await RememberedThumbnails.BuildAsync(live, drive, progress, cancel.Token);
                // Cancellation is checked first. A build that finished after cancel was requested
                // is still treated as cancelled and its output is deleted. A negative count means
                // the build failed.
                if (cancel.IsCancellationRequested || written < 0)
                {
                    RememberedThumbnails.Delete(drive);
                }
                else
                {
                    drive.ThumbnailCount = written;
                }
                // The final state follows the same order as the check above: Cancelled, then
                // Failed, then Finished. The bar is filled to the picture count in every case.
                dialog.UpdateProgress(new()
                {
                    State = cancel.IsCancellationRequested ? ProgressDialog.ProgressState.StateType.Cancelled : written < 0 ? ProgressDialog.ProgressState.StateType.Failed : ProgressDialog.ProgressState.StateType.Finished,
                    MaxValue = pictures,
                    CurrentValue = pictures
                });
                // Raising Changed repaints the banner, the thumbnail note and Home, and it also
                // re-asks any drives still waiting for thumbnails.
                RememberedDriveStore.RaiseChanged();
            }
        }

        /// <summary>Removes a drive's thumbnails after asking.</summary>
        internal void RemoveThumbnails(RememberedDrive drive)
        {
            if (MessageBoxEx.Show(string.Format(CultureInfo.CurrentCulture, Properties.Resources.Thumbnails_Remove_Question, RememberedDriveStore.DisplayName(drive)),
                    Properties.Resources.Thumbnails_Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }
            RememberedThumbnails.Delete(drive);
            RememberedDriveStore.RaiseChanged();
        }

        /// <summary>Toggles whether the shown remembered drive is updated when it is connected.</summary>
        internal void ToggleUpdateWhenConnected()
        {
            RememberedDrive drive = RememberedDriveStore.Of(CommandFolder);
            if (drive != null)
            {
                RememberedDriveStore.SetRefreshOnConnect(drive, !drive.RefreshOnConnect);
            }
        }

        /// <summary>Opens a remembered drive: the live drive while connected, the ghost otherwise.</summary>
        internal void OpenRememberedDrive(RememberedDrive drive)
        {
            // The connected drive is preferred. The ghost is opened only while the drive is away.
            OpenLocation(RememberedDriveStore.LiveDriveOf(drive) ?? RememberedDriveStore.GhostDriveOf(drive));
        }

        /// <summary>Starts an analysis of each connected drive that is remembered with update-on-connect, is accessible and is not being scanned already.</summary>
        internal void RememberedDrivesConnected(IEnumerable<FileObject> connected)
        {
            // The IsValnoLio edition, and a missing main window, start no refreshes on connect.
            if (LibEngine.Configuration.Edition.IsValnoLio || MainWindow.Instance is not { } main)
            {
                return;
            }
            foreach (FileObject volume in connected)
            {
                // The drive is looked up by its root volume. Only drives with RefreshOnConnect
                // set, no scan pending and access granted are analyzed.
                if (RememberedDriveStore.Find(volume.AbstractRootVolume) is { RefreshOnConnect: true } && !volume.IsScanRunningOrScheduled && volume.IsAccessible)
                {
                    // The result page begins only if it was not ended since the scan was asked for.
                    Logic.Results.ResultPage page = main.Results?.Start(ResultKind.Analysis, volume, Logic.Results.ResultParameters.None);
                    // The time is taken before the scan starts. If the result page is ended while
                    // StartScan runs, BeginUnlessEndedSince sees an end later than this moment and
                    // leaves the page closed.
                    DateTimeOffset asked = DateTimeOffset.Now;
                    if (main.StartScan(volume, true))
                    {
                        // A page is started even when StartScan returns false. In that case it is
                        // never begun, and the null-conditional covers a missing Results.
                        page?.BeginUnlessEndedSince(asked);
                    }
                }
            }
        }

        /// <summary>Shows or hides the status bar note about the thumbnails.</summary>
        private void ShowThumbnailNote(string note)
        {
            // Hiding is skipped when no note is shown, so the status bar is not touched without
            // need.
            if (note == null && !_thumbnailNoteShown)
            {
                return;
            }
            _thumbnailNoteShown = note != null;
            StatusBarControl?.ShowNote(note);
        }

        /// <summary>Fills the banner above a remembered drive with what it remembers and shows it.</summary>
        private bool UpdateRememberedBanner(Destination destination)
        {
            // Only location destinations can show the banner. Any other destination gives a null
            // target, which hides the note and returns false.
            FileObject target = RememberedDriveStore.GhostVolumeOf((destination as LocationDestination)?.Target);
            // The remembered drive is matched by the catalog path of the ghost's root volume.
            RememberedDrive drive = target is not null ? RememberedDriveStore.FindByCatalog(target.AbstractRootVolume?.DatabasePath) : null;
            if (drive is null)
            {
                ShowThumbnailNote(null);
                return false;
            }
            CultureInfo culture = CultureInfo.CurrentCulture;
            BackupBannerText.Text = string.Format(culture, Properties.Resources.Remembered_Banner, RememberedDriveStore.DisplayName(drive), RememberedDriveStore.LastSeenLong(drive), drive.LastLetter, drive.FileCount.ToString("N0", culture), Converter.ConvertBytes(drive.UsedBytes, 2, true));
            // The note only appears when thumbnails are kept and there are some.
            ShowThumbnailNote(drive.KeepThumbnails && drive.ThumbnailCount > 0 ? string.Format(culture, Properties.Resources.Thumbnails_StatusNote, drive.ThumbnailCount.ToString("N0", culture)) : null);
            BackupBanner.Visibility = Visibility.Visible;
            // Not analyzed and no scan running → analyze.
            if (!target.IsFolderAnalyzed && !target.IsScanRunningOrScheduled)
            {
                MainWindow.Instance?.StartScan(target, false);
            }
            return true;
        }
        #endregion

        #region Restore
        internal void RestoreTo()
        {
            List<FileObject> items = BackupItemsToRestore(true);
            if (items.Count == 0)
            {
                return;
            }
            string target = AskRestoreTarget();
            if (target == null)
            {
                return;
            }
            // Every item is restored into the one chosen folder. A cancelled conflict question,
            // like a cancelled folder choice, stops the restore.
            RestoreConflict? resolution = AskRestoreConflict(items, _ => target);
            if (resolution is not { } conflict)
            {
                return;
            }
            RunRestore(items, _ => target, conflict);
        }

        #endregion
    }
}
