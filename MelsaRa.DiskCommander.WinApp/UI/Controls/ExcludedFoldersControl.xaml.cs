/*
 * Lets the user maintain the list of excluded folders held in the shared UserSettings, which the
 * host must assign before calling Update. Add and Edit both go through BrowseFolder, Remove
 * deletes the selected rows and Reset restores the defaults, all writing straight into
 * UserSettings.ExcludedFileObjects. After each change Update rebuilds the grid from that list and
 * re-evaluates which buttons are enabled. If UserSettings is null, every edit is skipped but the
 * grid is still refreshed.
 */
using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.DiskCommander.LibEngine.DataStructures;
using MelsaRa.DiskCommander.LibUI.UI;
using MelsaRa.DiskCommander.WinApp.Dialogs;
using MelsaRa.DiskCommander.WinApp.ViewModels;
using MelsaRa.Shared.Lib.UI.Dialogs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;

namespace MelsaRa.DiskCommander.WinApp.UI.Controls
{
    /// <summary>
    /// Interaction logic for ExcludedFoldersControl.xaml
    /// </summary>
    public partial class ExcludedFoldersControl : UserControl
    {
        public UserSettings UserSettings { get; set; }

        /// <summary>
        /// Fills the DataGrid from the settings list on each Update; it holds no state of its own
        /// between refreshes.
        /// </summary>
        private readonly ExcludedFolderViewModelCollection ExcludedFolderList_ViewModel = new ExcludedFolderViewModelCollection();

        public ExcludedFoldersControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Shared by Add (oldFolder is "") and Edit (oldFolder is the selected entry); an edit is a
        /// removal of the old entry followed by an add of the new one.
        /// </summary>
        private void BrowseFolder(string oldFolder)
        {
            var rootFolder = FileDialogs.BrowseForFolder(oldFolder);
            // An empty or null result from the folder dialog stops here and leaves the list
            // unchanged.
            if (string.IsNullOrEmpty(rootFolder))
                return;
            // Picking the same folder again while editing changes nothing, so the entry is neither
            // removed nor re-added.
            if (oldFolder == rootFolder)
                return;

            // A null UserSettings or null list counts as "not present", so the warning is shown
            // only when a real list reports the folder.
            if (UserSettings?.ExcludedFileObjects?.Exists(rootFolder) ?? false)
            {
                MessageBoxEx.Show(string.Format(Shared.Lib.Base.Localization.Translator.GetText(Logic.DiskCommanderCultureInfo.GetUICulture(), "ExcludedFoldersControl_AddFolder_AlreadyExists", MelsaRa.DiskCommander.WinApp.Properties.Resources.ExcludedFoldersControl_Msg_AddFolder_AlreadyExists), rootFolder),
                                  Shared.Lib.Base.Localization.Translator.GetText(Logic.DiskCommanderCultureInfo.GetUICulture(), "ExcludedFoldersControl_AddFolder_AlreadyExists_Title", MelsaRa.DiskCommander.WinApp.Properties.Resources.ExcludedFoldersControl_Msg_AddFolder_AlreadyExists_Title),
                                  MessageBoxButton.OK,
                                  MessageBoxImage.Warning);
                return;
            }

            // Only an edit has an old entry to drop; for a new folder oldFolder is empty and
            // nothing is removed.
            if (!string.IsNullOrEmpty(oldFolder))
                UserSettings?.ExcludedFileObjects?.Remove(oldFolder);

            // The stored entry is a wildcard pattern under the chosen folder, e.g. choosing
            // C:\Temp stores C:\Temp\*.
            UserSettings?.ExcludedFileObjects?.Add(System.IO.Path.Combine(rootFolder, "*"));

            Update();
        }
        private void AddFolder_Click(object sender, RoutedEventArgs e)
        {
            BrowseFolder("");
        }

        private void Edit_Click(object sender, RoutedEventArgs e)
        {
            ShowEditDialog();
        }

        private void ShowEditDialog()
        {
            if (DataGrid.SelectedItem != null)
                BrowseFolder(((ExcludedFolderViewModel)DataGrid.SelectedItem).ExcludedFolder);
        }

        private void Remove_Click(object sender, RoutedEventArgs e)
        {
            // With one row selected the message takes no count; otherwise the count is formatted
            // into the plural message.
            var removeItemMsg = DataGrid.SelectedItems.Count == 1
                ? Shared.Lib.Base.Localization.Translator.GetText(Logic.DiskCommanderCultureInfo.GetUICulture(), "ExcludedFoldersControl_Remove_1Item_Msg", MelsaRa.DiskCommander.WinApp.Properties.Resources.ExcludedFoldersControl_Remove_1Item_Msg)
                : string.Format(Shared.Lib.Base.Localization.Translator.GetText(Logic.DiskCommanderCultureInfo.GetUICulture(), "ExcludedFoldersControl_Remove_nItems_Msg", MelsaRa.DiskCommander.WinApp.Properties.Resources.ExcludedFoldersControl_Remove_nItems_Msg), DataGrid.SelectedItems.Count);

            var result = MessageBoxEx.Show(removeItemMsg,
                              Shared.Lib.Base.Localization.Translator.GetText(Logic.DiskCommanderCultureInfo.GetUICulture(), "ExcludedFoldersControl_Remove_Items_Title", MelsaRa.DiskCommander.WinApp.Properties.Resources.ExcludedFoldersControl_Remove_Items_Title),
                              MessageBoxButton.YesNo,
                              MessageBoxImage.Warning);
            if (result == MessageBoxResult.Yes)
            {
                foreach (ExcludedFolderViewModel excludeFolderItem in DataGrid.SelectedItems)
                {
                    UserSettings?.ExcludedFileObjects?.Remove(excludeFolderItem.ExcludedFolder);
                }

                Update();
            }
        }

        private void DataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateFoldersButtons();
        }

        public void Update()
        {
            ExcludedFolderList_ViewModel.InitListView(DataGrid, UserSettings?.ExcludedFileObjects);
            UpdateFoldersButtons();
        }

        private void UpdateFoldersButtons()
        {
            // Edit acts on DataGrid.SelectedItem, so with several rows selected it edits just that
            // one, while Remove handles them all.
            long rowsSelected = DataGrid.SelectedItems.Count;
            Edit.IsEnabled = rowsSelected >= 1;
            Remove.IsEnabled = rowsSelected >= 1;
            AddFolder.IsEnabled = true;
        }

        private void Reset_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBoxEx.Show(MelsaRa.DiskCommander.WinApp.Properties.Resources.ExcludedFoldersControl_Reset_Msg,
                                  MelsaRa.DiskCommander.WinApp.Properties.Resources.ExcludedFoldersControl_Reset_Title,
                                  MessageBoxButton.YesNo,
                                  MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                if (UserSettings != null)
                {
                    // Replaces the whole list, custom entries included; with no UserSettings the
                    // confirmation has no effect.
                    UserSettings.ExcludedFileObjects = SharedConfig.GetDefaultExcludedFolders();
                    Update();
                }
            }
        }

        private void DataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ShowEditDialog();
        }
    }
}
