/*
 * Lets the user maintain the file categories held in the shared UserSettings, which the host must
 * assign before calling Update. Add and Edit open a FileGroupDialog whose callback,
 * ProcessFileGroupResult, writes the result into UserSettings.FileCategories; Remove and Reset
 * change that list directly. Every change ends in Update, which refills the grid from the list and
 * re-evaluates the buttons. Categories that are not of the Custom type can be edited but not
 * removed.
 */
using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.DiskCommander.LibEngine.DataStructures;
using MelsaRa.DiskCommander.WinApp.Dialogs;
using MelsaRa.DiskCommander.WinApp.ViewModels;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.UI.Dialogs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MelsaRa.DiskCommander.WinApp.UI.Controls
{
    /// <summary>
    /// Interaction logic for FileCategoryControl.xaml
    /// </summary>
    public partial class FileCategoryControl : UserControl
    {
        public UserSettings UserSettings { get; set; }

        /// <summary>
        /// One collection instance is cleared and refilled on each Update rather than replaced.
        /// </summary>
        private readonly FileCategoryVMCollection FileGroupListVM = new FileCategoryVMCollection();

        public FileCategoryControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Called by the dialog with the category it was opened on and the result. A null original
        /// means an add; a non-null original means an edit, done as remove plus add. A null result
        /// changes nothing, yet the grid is still refreshed.
        /// </summary>
        private void ProcessFileGroupResult(FileCategory originalFileGroup, FileCategory newFileGroup)
        {
            if (originalFileGroup == null && newFileGroup != null)
            {
                Internals.Log?.Debug("Add user FileGroup to FileGroup set");
                UserSettings?.FileCategories?.Add(newFileGroup);
            }
            else if (originalFileGroup != null && newFileGroup != null)
            {
                Internals.Log?.Debug("Edit user FileGroup in FileGroup set");
                UserSettings?.FileCategories?.Remove(originalFileGroup);
                UserSettings?.FileCategories?.Add(newFileGroup);
            }
            Update();
        }

        private void AddFolder_Click(object sender, RoutedEventArgs e)
        {
            // Passing null opens the dialog for a new category, so the callback later receives a
            // null original.
            FileGroupDialog dialog = new FileGroupDialog(null) { UpdateFuncCallback = ProcessFileGroupResult };
            dialog.ShowDialog();
        }

        private void Edit_Click(object sender, RoutedEventArgs e)
        {
            ShowEditDialog();
        }

        private void ShowEditDialog()
        {
            if (DataGrid.SelectedItem != null)
            {
                // The selected category is passed as the original, so the callback can remove it
                // when the edited one is added.
                FileGroupDialog dialog = new FileGroupDialog(((FileCategoryVM)DataGrid.SelectedItem).FileCategory) { UpdateFuncCallback = ProcessFileGroupResult };
                dialog.ShowDialog();
            }
        }

        private void Remove_Click(object sender, RoutedEventArgs e)
        {
            string removeItemMsg = DataGrid.SelectedItems.Count == 1
               ? Shared.Lib.Base.Localization.Translator.GetText(Logic.DiskCommanderCultureInfo.GetUICulture(), "FileGroupsControl_Remove_1Item_Msg", MelsaRa.DiskCommander.WinApp.Properties.Resources.FileGroupsControl_Remove_1Item_Msg)
               : string.Format(Shared.Lib.Base.Localization.Translator.GetText(Logic.DiskCommanderCultureInfo.GetUICulture(), "FileGroupsControl_Remove_nItems_Msg", MelsaRa.DiskCommander.WinApp.Properties.Resources.FileGroupsControl_Remove_nItems_Msg), DataGrid.SelectedItems.Count);
            MessageBoxResult result = MessageBoxEx.Show(removeItemMsg,
                              Shared.Lib.Base.Localization.Translator.GetText(Logic.DiskCommanderCultureInfo.GetUICulture(), "FileGroupsControl_Remove_Items_Title", MelsaRa.DiskCommander.WinApp.Properties.Resources.FileGroupsControl_Remove_Items_Title),
                              MessageBoxButton.YesNo,
                              MessageBoxImage.Warning);
            if (result == MessageBoxResult.Yes)
            {
                // Rows without an underlying category are skipped; Remove is only enabled when no
                // predefined category is among the selected rows.
                foreach (FileCategoryVM FileCategory in DataGrid.SelectedItems)
                {
                    if (FileCategory.FileCategory != null)
                        UserSettings?.FileCategories?.Remove(FileCategory.FileCategory);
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
            FileGroupListVM.Clear();
            if (UserSettings?.FileCategories != null)
                FileGroupListVM.AddRange(UserSettings.FileCategories);
            // Assigning ItemsSource each time makes the grid pick up the refilled collection.
            DataGrid.ItemsSource = FileGroupListVM;

            UpdateFoldersButtons();
        }

        private void UpdateFoldersButtons()
        {
            long rowsSelected = DataGrid.SelectedItems.Count;
            // One selected row whose type is not Custom is enough to block Remove; e.g. two Custom
            // rows and one predefined row leave Edit enabled and Remove disabled.
            bool predefinedSelected = false;
            foreach (var value in DataGrid.SelectedItems)
            {
                if (((FileCategoryVM)value).FileType != FileCategory.CategoryType.Custom)
                {
                    predefinedSelected = true;
                    break;
                }
            }
            Edit.IsEnabled = rowsSelected >= 1;
            Remove.IsEnabled = rowsSelected >= 1 && !predefinedSelected;
            AddFolder.IsEnabled = true;
        }

        private void Reset_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBoxEx.Show(MelsaRa.DiskCommander.WinApp.Properties.Resources.FileGroupsControl_Reset_Msg,
                                  MelsaRa.DiskCommander.WinApp.Properties.Resources.FileGroupsControl_Reset_Title,
                                  MessageBoxButton.YesNo,
                                  MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                if (UserSettings != null)
                {
                    // Replaces the whole list with the defaults, dropping user-added categories;
                    // with no UserSettings the confirmation has no effect.
                    UserSettings.FileCategories = SharedConfig.GetDefaultFileCategories();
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
