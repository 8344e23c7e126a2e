/*
 * Backs the navigation toolbar and its drop-down menus. It reads the main window's shared content
 * object and the static FileObject state to decide which menu items are enabled, visible or
 * checked. It forwards clicks to the main window, the content object or file-operation helpers.
 * Update runs all the per-menu refresh methods, while each drop-down opening event reruns only its
 * own menu's refresh, so item states match the selection and scan state when the menu opens. Most
 * lookups go through MainWindow.Instance with null-conditional access, so calls made before the
 * main window and its content exist mostly do nothing. Handlers that change marks defer their work
 * through Dispatcher.BeginInvoke and then ask the main window to redraw the status bar and mark
 * headers.
 */
using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.DiskStat.WinApp.Dialogs;
using MelsaRa.DiskStat.WinApp.Logic;
using MelsaRa.DiskStat.WinApp.Logic.Navigation;
using MelsaRa.DiskStat.WinApp.Logic.ScrExport;
using MelsaRa.DiskStat.WinApp.Main;
using MelsaRa.DiskStat.WinApp.Properties;

using MelsaRa.Shared.Lib.Base.Online;
using MelsaRa.Shared.Lib.Base.Settings;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.DiskStat.WinApp.UI.Controls
{
    /// <summary>
    /// Interaction logic for NavigationControl.xaml
    /// </summary>
    public partial class NavigationControl : UserControl
    {
        #region Variables

        /// <summary>
        /// Re-read from the main window on every access rather than cached, so it always follows
        /// the current instance. It is null while there is no main window or no content.
        /// </summary>
        private Main.Content DiskStatContent => Main.MainWindow.Instance?.DiskStatContent;

        /// <summary>
        /// Evaluated anew on each access, so a handler queued with BeginInvoke sees the folder
        /// selected when it runs, not when it was clicked. It is null if either the content or its
        /// selection is missing.
        /// </summary>
        private FileObject SelectedFolder => DiskStatContent?.SelectedFolder;

        #endregion


        #region Init & Callback

        public NavigationControl()
        {
            // Must run before any named menu element is touched, because every refresh method
            // reads fields generated from the XAML.
            InitializeComponent();
        }

        public void Init()
        {
            // Menu states are refreshed first, then the content's navigation bar updates its own
            // buttons. That second step is skipped when no content exists yet.
            Update();

            DiskStatContent?.NavigationBar.UpdateNavigationButtons();
        }

        #endregion


        #region Screen update

        /// <summary>
        /// Refresh the Menu to disable menu-items that are not allowed
        /// </summary>
        private void UpdateAnalysisMenu()
        {
            // Start and Stop are driven by this one flag, so exactly one of them is enabled at any
            // time.
            var drivesAreAnalyzed = FileObject.IsAnyScanRunningOrScheduled;

            Menu_Actions_ResetAnalysises.IsEnabled = FileObject.AtLeastOneFolderIsAnalyzed;

            Menu_StartButton.IsEnabled = !drivesAreAnalyzed;
            Menu_StopButton.IsEnabled = drivesAreAnalyzed;

            //Action Part - Drive Analysises Save

            if (SharedConfig.UserSettings.LoadedDrivesEnabled)
            {
                // These items are set only when loaded drives are enabled; otherwise they keep
                // whatever state they had. Manual save is hidden while automatic saving is on,
                // because there is then nothing to trigger by hand.
                Menu_Snapshot_Save.Visibility = SharedConfig.UserSettings.LoadedDrivesAutomaticSaveEnabled ? Visibility.Collapsed : Visibility.Visible;

                // Requires a selected folder that is not a sub-root and has finished analysis.
                // With no selection the null test fails and the item is disabled.
                Menu_Snapshot_Save.IsEnabled = (SelectedFolder is not null and { IsSubRoot: false, IsFolderAnalyzed: true });
                // A null selection falls through to false via the null-coalescing operator.
                Menu_Snapshot_Unload.IsEnabled = SelectedFolder?.IsVirtualAndRootVolume ?? false;
            }
        }

        /// <summary>
        /// Refresh the Menu to disable menu-items that are not allowed
        /// </summary>
        private void UpdateViewMenu()
        {
            // Both the menu item and the file list must exist. The checkmark then mirrors the
            // column's real visibility, so the next toggle starts from the true state.
            if (Menu_Information_ShowOwner is not null && DiskStatContent?.FileListControl is not null)
            {
                Menu_Information_ShowOwner.IsChecked = DiskStatContent.FileListControl.IsOwnerColumnVisible();
            }

            if (Menu_Information_ShowDigitalSignature is not null && DiskStatContent?.FileListControl is not null)
            {
                Menu_Information_ShowDigitalSignature.IsChecked = DiskStatContent.FileListControl.IsDigitalSignatureColumnVisible();
            }

            // Hide file change log when feature is disabled
            if (!SharedConfig.UserSettings.EnableFileChangeLog)
            {
                // Both disabled and collapsed, so the item can be neither seen nor reached by
                // keyboard.
                Menu_InformationView_FileChangeLog.IsEnabled = false;
                Menu_InformationView_FileChangeLog.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Refresh the Menu to disable menu-items that are not allowed
        /// </summary>
        private void UpdateEditMenu()
        {
            // The getter builds or fetches a collection on every call, so it is read once and the
            // same collection feeds all seven checks.
            var selectedItems = SelectedItems;

            // Each button needs three things: a count rule, every selected item allowing the
            // action, and the content allowing it. Paste, Rename and New Folder need exactly one
            // item; the others need at least one. A null collection yields null for Count, and
            // both null == 1 and null > 0 evaluate to false. For example, with two items selected
            // Paste is off, while Copy can be on.
            PasteButton.IsEnabled = selectedItems?.Count == 1 && selectedItems.All(p => p.IsPasteAllowed) && (DiskStatContent?.IsPasteAllowed ?? false);
            CopyButton.IsEnabled = selectedItems?.Count > 0 && selectedItems.All(p => p.IsCopyAllowed) && (DiskStatContent?.IsCopyAllowed ?? false);
            CutButton.IsEnabled = selectedItems?.Count > 0 && selectedItems.All(p => p.IsCutAllowed) && (DiskStatContent?.IsCutAllowed ?? false);
            DeleteButton.IsEnabled = selectedItems?.Count > 0 && selectedItems.All(p => p.IsDeleteAllowed) && (DiskStatContent?.IsDeleteAllowed ?? false);
            RenameButton.IsEnabled = selectedItems?.Count == 1 && selectedItems.All(p => p.IsRenameAllowed) && (DiskStatContent?.IsRenameAllowed ?? false);
            NewFolderButton.IsEnabled = selectedItems?.Count == 1 && selectedItems.All(p => p.IsNewFolderAllowed) && (DiskStatContent?.IsNewFolderAllowed ?? false);
            PropertiesButton.IsEnabled = selectedItems?.Count > 0 && selectedItems.All(p => p.IsPropertiesAllowed) && (DiskStatContent?.IsPropertiesAllowed ?? false);
        }

        private void UpdateDuplicatesMenu()
        {
        }

        /// <summary>
        /// Refresh the Menu to disable menu-items that are not allowed
        /// </summary>
        private void UpdateBatchProcessingMenu()
        {
            // Every batch item is disabled while a scan is running or scheduled, whatever is
            // marked.
            var drivesAreAnalyzed = FileObject.IsAnyScanRunningOrScheduled;

            //BatchProcessing
            Menu_BatchProcessing_UnMarkAllButton.IsEnabled = !drivesAreAnalyzed && FileObject.MarkedCount > 0;
            // Move and Delete use their own narrower counts. With 5 files marked and 0 deletable,
            // Delete stays off while Copy, Export and the path items stay on.
            Menu_BatchProcessing_CopyButton.IsEnabled = !drivesAreAnalyzed && FileObject.MarkedCount > 0;
            Menu_BatchProcessing_MoveButton.IsEnabled = !drivesAreAnalyzed && FileObject.MarkedMoveableCount > 0;
            Menu_BatchProcessing_DeleteButton.IsEnabled = !drivesAreAnalyzed && FileObject.MarkedDeletableCount > 0;
            Menu_BatchProcessing_UnselectGloballyButton.IsEnabled = !drivesAreAnalyzed && FileObject.MarkedCount > 0;
            Menu_BatchProcessing_ExportButton.IsEnabled = !drivesAreAnalyzed && FileObject.MarkedCount > 0;
            Menu_BatchProcessing_CopyPathsToClipboardButton.IsEnabled = !drivesAreAnalyzed && FileObject.MarkedCount > 0;
            Menu_BatchProcessing_CopyPathsToNotepadButton.IsEnabled = !drivesAreAnalyzed && FileObject.MarkedCount > 0;
        }

        private void UpdateToolsMenu()
        {
            // One flag drives the item, its separator and the enabled state, so the separator
            // never shows around a hidden item.
            var diskImageActive = SharedConfig.EnableDiskImageSupport;

            Menu_Tools_LoadDiskImageFile.Visibility          = diskImageActive ? Visibility.Visible : Visibility.Collapsed;
            Menu_Tools_LoadDiskImageFile_Separator.Visibility = diskImageActive ? Visibility.Visible : Visibility.Collapsed;

            Menu_StorageUsage_DiskCleaner.Visibility = SharedConfig.EnableDiskCleaner ? Visibility.Visible : Visibility.Collapsed;

            // Disabled as well as collapsed, so keyboard access cannot reach it when the feature
            // is off.
            Menu_Tools_LoadDiskImageFile.IsEnabled = diskImageActive;
        }

        /// <summary>
        /// Refresh the Menu to disable menu-items that are not allowed
        /// </summary>
        public void Update()
        {
            // Runs every menu refresh in one pass. It is used at Init and when the Edit submenu
            // opens, whereas each drop-down handler below refreshes only its own menu.
            UpdateAnalysisMenu();

            UpdateViewMenu();

            UpdateToolsMenu();

            UpdateEditMenu();

            UpdateDuplicatesMenu();
            UpdateBatchProcessingMenu();
        }

        #endregion


        #region Eventhandler: Navigation Button Events

        //Refresh Button

        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            // Rebuilds the drive list through the main window; this does nothing while no main
            // window exists.
            MelsaRa.DiskStat.WinApp.Main.MainWindow.Instance?.UpdateDrives();
        }


        //Batch

        private void Menu_BatchProcessing_ExportButton_Click(object sender, RoutedEventArgs e)
        {
            ScrExport.ExportMarkedFiles();
        }

        private void Menu_BatchProcessing_MarkAllButton_Click(object sender, RoutedEventArgs e)
        {
            // Queued on the dispatcher so the click handler returns first; the selected folder is
            // read when the queued action runs. After the mark, only the status bar and the
            // mark-all headers are asked to redraw.
            Dispatcher.BeginInvoke(() =>
            {
                if (SelectedFolder is not null)
                {
                    SelectedFolder.Marked = true;
                    Main.MainWindow.Instance?.UpdateContent(UpdateContentFlags.StatusBar | UpdateContentFlags.MarkAllHeaders);
                }
            });
        }

        private void Menu_BatchProcessing_UnMarkAllButton_Click(object sender, RoutedEventArgs e)
        {
            // Mirrors the mark-all handler with Marked set to false, acting on the selected folder
            // only, not on marks elsewhere.
            Dispatcher.BeginInvoke(() =>
            {
                if (SelectedFolder is not null)
                {
                    SelectedFolder.Marked = false;
                    Main.MainWindow.Instance?.UpdateContent(UpdateContentFlags.StatusBar | UpdateContentFlags.MarkAllHeaders);
                }
            });
        }

        private void Menu_BatchProcessing_CopyButton_Click(object sender, RoutedEventArgs e)
        {
            // The selected folder is passed as is and may be null when nothing is selected.
            FileOperations.CopyMarked(SelectedFolder);
        }

        private void Menu_BatchProcessing_MoveButton_Click(object sender, RoutedEventArgs e)
        {
            // Warns only for a mixed selection. With 3 movable of 10 marked, the dialog shows 3
            // and 10, and Yes moves only those 3. When none or all are movable, no dialog appears
            // and the move call runs directly.
            var moveableCount = FileObject.MarkedMoveableCount;
            var totalCount = FileObject.MarkedCount;

            if (moveableCount > 0 && moveableCount < totalCount)
            {
                var result = MessageBoxEx.Show(
                    string.Format(MelsaRa.DiskStat.WinApp.Properties.Resources.BatchProcessing_MixedSelection_Move_Warning, moveableCount, totalCount),
                    MelsaRa.DiskStat.WinApp.Properties.Resources.BatchProcessing_MixedSelection_Warning_Title,
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning,
                    false
                );

                // Any answer other than Yes, including closing the dialog, cancels the move.
                if (result != MessageBoxResult.Yes)
                {
                    return;
                }
            }

            // The selected folder's full path is passed as the second argument; it is null when
            // nothing is selected.
            FileOperations.Move(FileObject.GetMarkedMoveableFiles(), SelectedFolder?.FullPath);
        }

        private void Menu_BatchProcessing_DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            // Delegates to the content's own batch-delete handler with the same sender and
            // arguments, so both entry points share one code path.
            MainWindow.Instance?.DiskStatContent?.Menu_BatchProcessing_Delete_OnClick(sender, e);
        }

        //Actions

        private void Menu_Snapshot_Load_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.Instance?.LoadAnalysisFile();
        }

        private void Menu_Snapshot_Save_Click(object sender, RoutedEventArgs e)
        {
            // Passes null instead of a specific drive.
            MelsaRa.DiskStat.WinApp.Main.MainWindow.Instance?.SaveAnalyzedDrive(null);
        }

        private void RefreshDrivesButton_Click(object sender, RoutedEventArgs e)
        {
            MelsaRa.DiskStat.WinApp.Main.MainWindow.Instance?.UpdateDrives();
        }

        private void MenuButton_Click(object sender, RoutedEventArgs e)
        {
            // Shared by toolbar buttons that carry a context menu. Senders that are not buttons
            // are ignored.
            if (sender is not Button button)
            {
                return;
            }

            var itemsExist = false;

            // Looks for at least one visible MenuItem. Separators and collapsed items do not
            // count, so a menu whose items are all hidden never opens. The button's ContextMenu is
            // dereferenced without a null check.
            foreach (var itemEx in (IEnumerable)button.ContextMenu.Items)
            {
                if (itemEx != null && itemEx is MenuItem && ((MenuItem)itemEx).Visibility == Visibility.Visible)
                {
                    itemsExist = true;
                    break;
                }
            }

            // Opens only if something is visible and the menu is not already open. It is anchored
            // below the button that was clicked.
            if (itemsExist && button.ContextMenu.IsOpen is false)
            {
                button.ContextMenu.IsEnabled = true;
                button.ContextMenu.PlacementTarget = sender as Button;
                button.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                button.ContextMenu.IsOpen = true;
            }
        }

        private void Menu_File_Exit_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.Instance?.Close();
        }

        private void Menu_BatchProcessing_CopyPathsToClipboardButton_Click(object sender, RoutedEventArgs e)
        {
            // Marked paths are joined with CRLF, one path per line, before being copied.
            ClipboardEx.CopyTo(string.Join("\r\n", FileObjectCollection.GetPathsOfMarkedFiles(false)), true);
        }

        private void Menu_BatchProcessing_CopyPathsToNotepadButton_Click(object sender, RoutedEventArgs e)
        {
            // Same joined text as the clipboard handler, sent to Notepad instead.
            ClipboardEx.SendTextToNotepad(string.Join("\r\n", FileObjectCollection.GetPathsOfMarkedFiles(false)), true);
        }

        private void Menu_BatchProcessing_UnselectGloballyButton_Click(object sender, RoutedEventArgs e)
        {
            // Clears marks from the root rather than from the selected folder. The status bar and
            // headers are refreshed even when no root exists.
            Dispatcher.BeginInvoke(() =>
            {
                if (FileObject.Root is not null)
                {
                    FileObject.Root.Marked = false;
                }

                Main.MainWindow.Instance?.UpdateContent(UpdateContentFlags.StatusBar | UpdateContentFlags.MarkAllHeaders);
            });
        }

        private void Menu_Actions_ResetAnalysises_Click(object sender, RoutedEventArgs e)
        {
            // Deferred to the dispatcher. The using block restores the cursor when the reset
            // finishes, even if it throws.
            Dispatcher.BeginInvoke((Action)(() =>
            {
                using (new WaitCursor())
                {
                    FileObject.Computer?.ResetAll();
                }
            }));
        }

        private void Menu_Snapshot_Unload_Click(object sender, RoutedEventArgs e)
        {
            // Passes the selected folder, which may be null, to the main window for removal.
            Main.MainWindow.Instance?.RemoveFile(SelectedFolder);
        }

        private void Menu_StorageUsage_FileList_Click(object sender, RoutedEventArgs e)
        {
            if (DiskStatContent is not null)
            {
                // Like the other tab handlers, this only switches the visible tab and leaves the
                // selected folder unchanged. It does nothing when there is no content.
                DiskStatContent.SelectedTab = FolderNavigation.TabItemType.Files;
            }
        }

        private void Menu_BatchProcessing_ShowMarkedFiles_Click(object sender, RoutedEventArgs e)
        {
            if (DiskStatContent is not null)
            {
                DiskStatContent.SelectedTab = FolderNavigation.TabItemType.MarkedFiles;
            }
        }

        private void Menu_View_FilteredFiles_Click(object sender, RoutedEventArgs e)
        {
            if (DiskStatContent is not null)
            {
                DiskStatContent.SelectedTab = FolderNavigation.TabItemType.FilteredFiles;
            }
        }

        private void Menu_StorageUsage_VolumeList_Click(object sender, RoutedEventArgs e)
        {
            if (DiskStatContent is not null)
            {
                DiskStatContent.SelectedTab = FolderNavigation.TabItemType.Volume;
            }
        }

        private void Menu_StorageUsage_DiskStatistics_Click(object sender, RoutedEventArgs e)
        {
            if (DiskStatContent is not null)
            {
                DiskStatContent.SelectedTab = FolderNavigation.TabItemType.DiskStatistics;
            }
        }

        private void Menu_StorageUsage_FileListStats_Click(object sender, RoutedEventArgs e)
        {
            if (DiskStatContent is not null)
            {
                DiskStatContent.SelectedTab = FolderNavigation.TabItemType.LargestFiles;
            }
        }

        private void Menu_StorageUsage_FolderListStats_Click(object sender, RoutedEventArgs e)
        {
            if (DiskStatContent is not null)
            {
                DiskStatContent.SelectedTab = FolderNavigation.TabItemType.LargestFolders;
            }
        }

        private void Menu_StorageUsage_FileTypeStats_Click(object sender, RoutedEventArgs e)
        {
            if (DiskStatContent is not null)
            {
                DiskStatContent.SelectedTab = FolderNavigation.TabItemType.FileTypes;
            }
        }

        private void Menu_StorageUsage_FileTypeUsage_Click(object sender, RoutedEventArgs e)
        {
            if (DiskStatContent is not null)
            {
                DiskStatContent.SelectedTab = FolderNavigation.TabItemType.FileTypeUsage;
            }
        }

        private void Menu_StorageUsage_FileCategoryStats_Click(object sender, RoutedEventArgs e)
        {
            if (DiskStatContent is not null)
            {
                DiskStatContent.SelectedTab = FolderNavigation.TabItemType.FileCategories;
            }
        }

        private void Menu_StorageUsage_UsedSpaceStats_Click(object sender, RoutedEventArgs e)
        {
            if (DiskStatContent is not null)
            {
                DiskStatContent.SelectedTab = FolderNavigation.TabItemType.UsedSpace;
            }
        }

        private void Menu_StorageUsage_Duplicates_Click(object sender, RoutedEventArgs e)
        {
            if (DiskStatContent is not null)
            {
                DiskStatContent.SelectedTab = FolderNavigation.TabItemType.Duplicates;
            }
        }

        private void Menu_StorageUsage_Computer_Click(object sender, RoutedEventArgs e)
        {
            if (DiskStatContent is not null)
            {
                // Selects the node first, tagged as coming from a data grid, and only then
                // switches to the Volume tab.
                DiskStatContent.SelectFolder(FileObject.Computer, Main.Content.SelectedFolderSourceType.DataGrid);
                DiskStatContent.SelectedTab = FolderNavigation.TabItemType.Volume;
            }
        }

        private void Menu_StorageUsage_VolumeList_LocalDrives_Click(object sender, RoutedEventArgs e)
        {
            if (DiskStatContent is not null)
            {
                // Same pattern as the computer entry, but for the local-drives node.
                DiskStatContent.SelectFolder(FileObject.LocalDrives, Main.Content.SelectedFolderSourceType.DataGrid);
                DiskStatContent.SelectedTab = FolderNavigation.TabItemType.Volume;
            }
        }

        private void Menu_StorageUsage_VolumeList_NetworkDrives_Click(object sender, RoutedEventArgs e)
        {
            if (DiskStatContent is not null)
            {
                // Same pattern, for the network-drives node.
                DiskStatContent.SelectFolder(FileObject.NetworkDrives, Main.Content.SelectedFolderSourceType.DataGrid);
                DiskStatContent.SelectedTab = FolderNavigation.TabItemType.Volume;
            }
        }

        private void Menu_StorageUsage_VolumeList_LoadedDrives_Click(object sender, RoutedEventArgs e)
        {
            if (DiskStatContent is not null)
            {
                // Same pattern, for the node that holds loaded snapshots.
                DiskStatContent.SelectFolder(FileObject.LoadedSnapshots, Main.Content.SelectedFolderSourceType.DataGrid);
                DiskStatContent.SelectedTab = FolderNavigation.TabItemType.Volume;
            }
        }

        #endregion



        #region Eventhandler: Edit-Commands

        /// <summary>
        /// Get a collection with clean pathVariants (no folders on both sides)
        /// </summary>
        private FileObjectCollection SelectedItems
        {
            get
            {
                // A selection in the active tab's data grid takes priority over the tree view.
                // Null is returned when neither has a selection, and the edit checks treat that as
                // zero items.
                if (DiskStatContent?.HasSelectedTabItemsSelected ?? false)
                {
                    if (DiskStatContent?.SelectedDataGrid is not null)
                    {
                        // Returns the grid's cleaned selection, which the summary describes as
                        // having no folder on both sides.
                        return DiskStatContent.SelectedDataGrid.SelectedItemsClean;
                    }
                }

                if (DiskStatContent?.HasTreeViewItemsSelected ?? false)
                {
                    // The tree path yields at most one item. It is an empty collection if the tree
                    // reports a selection but has no SelectedItem.
                    var items = new FileObjectCollection();
                    if (DiskStatContent?.DiskStatTree?.SelectedItem is not null)
                    {
                        items.Add(DiskStatContent.DiskStatTree.SelectedItem);
                    }
                    return items;
                }

                return null;
            }
        }


        private void CutButton_Click(object sender, RoutedEventArgs e)
        {
            // The same SelectedItems used to enable the button is re-evaluated here, so the
            // selection at click time is what gets cut.
            DiskStatContent?.Shell_Cut(SelectedItems);

            return;
        }

        private void CopyButton_Click(object sender, RoutedEventArgs e)
        {
            DiskStatContent?.Shell_Copy(SelectedItems);

            return;
        }

        private void PasteButton_Click(object sender, RoutedEventArgs e)
        {
            // Paste takes no items; the content decides the target itself.
            DiskStatContent?.Shell_Paste();

            return;
        }

        private void Menu_Edit_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            // Opening the Edit submenu refreshes every menu, not just Edit.
            Update();
        }

        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            if (MainWindow.Instance is null)
            {
                return;
            }

            // The main window's callback lets the dialog report settings changes while it is still
            // open.
            var dialog = new SettingsDialog(MainWindow.Instance.SettingsUpdatedCallback);

            // Only a confirmed dialog that returns settings changes anything; a cancelled dialog
            // leaves the current settings untouched.
            if (dialog.ShowDialog() is true && dialog.UserSettings != null)
            {
                // Replaces the global settings object before saving, so later reads of
                // SharedConfig see the new values.
                SharedConfig.UserSettings = dialog.UserSettings;
                SharedConfig.UserSettings.Save(true);

                if (dialog.LanguageChanged is true)
                {
                    // A language change sets the culture and restarts the app. Because of the
                    // else-if, the view-mode toggle is skipped in that case. The drive and view
                    // refresh checks below still run independently.
                    UICulture.SetCurrentCulture(SharedConfig.UserSettings.LanguageCulture);
                    (Application.Current as App)?.RestartApp();
                }
                else if (dialog.AppViewModeChanged is true)
                {
                    MainWindow.Instance?.ToggleResourceSheme();
                }

                if (dialog.RefreshOfDrivesRequired is true)
                {
                    MainWindow.Instance?.UpdateDrives();
                }

                if (dialog.RefreshOfViewRequired is true)
                {
                    FileObject.RefreshView();
                }
            }
        }

        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            GoID.OpenHelpID(0);
        }

        private void AboutButton_Click(object sender, RoutedEventArgs e)
        {
            MelsaRa.DiskStat.WinApp.Main.MainWindow.Instance?.OpenAboutDialog();
        }

        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            DiskStatContent?.Shell_Delete(SelectedItems);

            return;
        }

        private void RenameButton_Click(object sender, RoutedEventArgs e)
        {
            // Rename works in place on the active files control; it does nothing when no such
            // control is active.
            var control = DiskStatContent?.GetActiveFilesControl();
            if (control is not null)
            {
                control.StartInplaceRenameForSelectedItem();
            }

            return;
        }

        private void NewFolderButton_Click(object sender, RoutedEventArgs e)
        {
            DiskStatContent?.Shell_NewFolder();

            return;
        }

        private void PropertiesButton_Click(object sender, RoutedEventArgs e)
        {
            DiskStatContent?.Shell_Properties(SelectedItems);

            return;
        }

        private void CheckForUpdatedVersionButton_Click(object sender, RoutedEventArgs e)
        {
        }

        private void Menu_StorageUsage_TreeMap_Click(object sender, RoutedEventArgs e)
        {
            if (DiskStatContent is not null)
            {
                DiskStatContent.SelectedTab = FolderNavigation.TabItemType.TreeMap;
            }
        }

        private void Menu_StorageUsage_DiskCleaner_Click(object sender, RoutedEventArgs e)
        {
            if (DiskStatContent is not null)
            {
                DiskStatContent.SelectedTab = FolderNavigation.TabItemType.DiskCleaner;
            }
        }

        #endregion

        private void Menu_Tools_LoadDiskImageFile_Click(object sender, RoutedEventArgs e)
        {
            if (SharedConfig.EnableDiskImageSupport is false)
            {
                return;     // Menu-Item should be hidden, additional check!
            }

            // Loading is left entirely to the main window.
            MainWindow.Instance?.LoadDiskImageFile();
        }
        #region Eventhandlers hover over

        private void Menu_Snapshot_DropDownOpening(object sender, RoutedEventArgs e)
        {
            // Each drop-down handler refreshes only its own menu, so opening one menu does not
            // recompute the others.
            UpdateAnalysisMenu();
        }

        private void Menu_View_DropDownOpening(object sender, RoutedEventArgs e)
        {
            UpdateViewMenu();
        }

        private void Menu_Tools_DropDownOpening(object sender, RoutedEventArgs e)
        {
            UpdateToolsMenu();
        }

        private void Menu_Edit_DropDownOpening(object sender, RoutedEventArgs e)
        {
            UpdateEditMenu();
        }

        private void Menu_Duplicates_DropDownOpening(object sender, RoutedEventArgs e)
        {
            UpdateDuplicatesMenu();
        }

        private void Menu_BatchProcessing_DropDownOpening(object sender, RoutedEventArgs e)
        {
            UpdateBatchProcessingMenu();
        }

        #endregion

        //##################################################################
        //##################################################################
        // Show/Hide Views - ON/OFF (Submenu)
        //##################################################################

        private void Menu_View_Details_Click(object sender, RoutedEventArgs e)
        {
            // Each view-mode item passes one ViewMode value to the content and does nothing
            // without content.
            DiskStatContent?.SetViewMode(ViewMode.Details);
        }

        private void Menu_View_SmallTiles_Click(object sender, RoutedEventArgs e)
        {
            DiskStatContent?.SetViewMode(ViewMode.SmallTiles);
        }

        private void Menu_View_MediumTiles_Click(object sender, RoutedEventArgs e)
        {
            DiskStatContent?.SetViewMode(ViewMode.MediumTiles);
        }

        private void Menu_View_LargeTiles_Click(object sender, RoutedEventArgs e)
        {
            DiskStatContent?.SetViewMode(ViewMode.LargeTiles);
        }

        private void Menu_View_Icons_Click(object sender, RoutedEventArgs e)
        {
            DiskStatContent?.SetViewMode(ViewMode.Icons);
        }

        private void CompareAnalysesButton_Click(object sender, RoutedEventArgs e)
        {
            // Opens the comparison tab through the content's own method rather than by setting
            // SelectedTab.
            DiskStatContent?.ShowComparisonTab();
        }

        private void Menu_InformationView_DiskInformation_Click(object sender, RoutedEventArgs e)
        {
            if (DiskStatContent is not null)
            {
                DiskStatContent.SelectedTab = FolderNavigation.TabItemType.DiskInformation;
            }
        }

        private void Menu_InformationView_OpenFiles_Click(object sender, RoutedEventArgs e)
        {
            if (DiskStatContent is not null)
            {
                DiskStatContent.SelectedTab = FolderNavigation.TabItemType.OpenFiles;
            }
        }

        private void Menu_View_AnalysisComparison_Click(object sender, RoutedEventArgs e)
        {
            if (DiskStatContent is not null)
            {
                DiskStatContent.SelectedTab = FolderNavigation.TabItemType.AnalysisComparison;
            }
        }

        private void Menu_Information_ShowOwner_Click(object sender, RoutedEventArgs e)
        {
            if (Menu_Information_ShowOwner is null || DiskStatContent?.FileListControl is null)
            {
                return;
            }

            // The checkmark is read after the click has been applied and is passed straight to the
            // file list as the new column visibility.
            var isChecked = Menu_Information_ShowOwner.IsChecked;
            DiskStatContent.FileListControl.SetOwnerColumnVisibility(isChecked);
        }

        private void Menu_Information_ShowDigitalSignature_Click(object sender, RoutedEventArgs e)
        {
            if (Menu_Information_ShowDigitalSignature is null || DiskStatContent?.FileListControl is null)
            {
                return;
            }

            var isChecked = Menu_Information_ShowDigitalSignature.IsChecked;
            // Same flow as the owner column, for the digital-signature column.
            DiskStatContent.FileListControl.SetDigitalSignatureColumnVisibility(isChecked);
        }

        private void Menu_Information_ShowSHA256_Click(object sender, RoutedEventArgs e)
        {
            if (Menu_Information_ShowSHA256 is null || DiskStatContent?.FileListControl is null)
            {
                return;
            }

            var isChecked = Menu_Information_ShowSHA256.IsChecked;
            // Same flow, for the SHA-256 column.
            DiskStatContent.FileListControl.SetSHA256ColumnVisibility(isChecked);
        }

        private void Menu_StartButton_Click(object sender, RoutedEventArgs e)
        {
            // Disabled at once so a second click cannot start another scan before the next menu
            // refresh re-evaluates the scan state. Passes a null target, whereas the analyze-all
            // handler passes FileObject.Computer.
            Menu_StartButton.IsEnabled = false;
            MelsaRa.DiskStat.WinApp.Main.MainWindow.Instance?.StartScan(null, false, false, false);
        }

        private void Menu_StopButton_Click(object sender, RoutedEventArgs e)
        {
            Menu_StopButton.IsEnabled = false;
            // Stop is disabled before the cancel request for the same reason Start is disabled
            // before a scan starts.
            MelsaRa.DiskStat.WinApp.Main.MainWindow.Instance?.CancelScan();
        }

        private void Menu_Actions_AnalyzeAllDrives_Click(object sender, RoutedEventArgs e)
        {
            // Starts a scan rooted at the computer node, with the same three false flags as the
            // Start button.
            MelsaRa.DiskStat.WinApp.Main.MainWindow.Instance?.StartScan(FileObject.Computer, false, false, false);
        }

        private void Menu_RalleTor_DropDownOpening(object sender, ContextMenuEventArgs e)
        {
        }

        private void Menu_InformationView_FileChangeLog_Click(object sender, RoutedEventArgs e)
        {
            if (DiskStatContent is not null)
            {
                // Shows the change-log tab. Its menu item is collapsed by UpdateViewMenu when the
                // feature setting is off.
                DiskStatContent.SelectedTab = FolderNavigation.TabItemType.FileChangeLog;
            }
        }
    }
}
