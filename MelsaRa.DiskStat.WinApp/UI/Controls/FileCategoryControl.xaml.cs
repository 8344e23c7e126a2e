/*
 * Lets the user view and manage the file categories held in UserSettings through a data grid. The
 * add, edit, remove and reset actions change UserSettings.FileCategories directly. Each action
 * then calls Update, which rebuilds the view-model list from that collection and rebinds the grid,
 * so the grid reflects the settings only after Update runs. Add and edit open FileGroupDialog with
 * ProcessFileGroupResult as its callback, and every selection change recomputes which buttons are
 * enabled. UserSettings must be assigned before Update is called, or the grid stays empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.DiskCommander.LibEngine.DataStructures;
using MelsaRa.DiskStat.WinApp.Dialogs;
using MelsaRa.DiskStat.WinApp.ViewModels;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.UI.Dialogs;

namespace MelsaRa.DiskStat.WinApp.UI.Controls;

/// <summary>
/// Interaction logic for FileCategoryControl.xaml
/// </summary>
public partial class FileCategoryControl : UserControl
{
    /********************************************************/

    #region Local variables

    private readonly FileCategoryVMCollection FileGroupListVM = [];

    /// <summary>
    /// Holds the FileCategories collection that every action reads and changes; while it is null,
    /// all changes are skipped and Update shows an empty grid.
    /// </summary>
    public UserSettings? UserSettings { get; set; }

    #endregion

    /********************************************************/

    #region Construction

    public FileCategoryControl()
    {
        InitializeComponent();
    }

    #endregion

    /********************************************************/

    #region Public methods

    private void ProcessFileGroupResult(FileCategory? originalFileGroup, FileCategory? newFileGroup)
    {
        // A null original with a non-null result means the dialog was opened from the add button,
        // so the result is a new category.
        if (originalFileGroup == null && newFileGroup != null)
        {
            Internals.Log?.Debug("Add user FileGroup to FileGroup set");
            UserSettings?.FileCategories?.Add(newFileGroup);
        }
        else if (originalFileGroup != null && newFileGroup != null)
        {
            // An edit replaces the category by removing the old instance by reference and then
            // adding the returned one.
            Internals.Log?.Debug("Edit user FileGroup in FileGroup set");
            UserSettings?.FileCategories?.Remove(originalFileGroup);
            UserSettings?.FileCategories?.Add(newFileGroup);
        }

        // Runs even when newFileGroup is null, so a dialog returning nothing changes no settings
        // but still refreshes the grid.
        Update();
    }

    #endregion

    #region GUI events

    private void AddFolder_Click(object sender, RoutedEventArgs e)
    {
        FileGroupDialog wnd = new(null)
        {
            UpdateFuncCallback = ProcessFileGroupResult
        };

        wnd.ShowDialog();
    }

    private void Edit_Click(object sender, RoutedEventArgs e)
    {
        ShowEditDialog();
    }

    private void ShowEditDialog()
    {
        // With no row selected, for example after a double-click on an empty area, no dialog
        // opens.
        if (DataGrid.SelectedItem != null)
        {
            // Passing the row's FileCategory makes the dialog hand it back as originalFileGroup,
            // so ProcessFileGroupResult takes the edit branch.
            FileGroupDialog wnd = new(((FileCategoryVM)DataGrid.SelectedItem).FileCategory)
            {
                UpdateFuncCallback = ProcessFileGroupResult
            };

            wnd.ShowDialog();
            
        }
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        // One selected row uses the singular text; otherwise the count is formatted into the
        // plural text, e.g. 3 selected rows puts 3 into the message.
        string content = DataGrid.SelectedItems.Count == 1 ? Properties.Resources.FileGroupsControl_Remove_1Item_Msg : string.Format(Properties.Resources.FileGroupsControl_Remove_nItems_Msg, DataGrid.SelectedItems.Count);

        MessageBoxResult res = MessageBoxEx.Show(content, Properties.Resources.FileGroupsControl_Remove_Items_Title, MessageBoxButton.YesNo, MessageBoxImage.Question);
        
        if (res == MessageBoxResult.Yes)
        {
            // Remove the selection
            foreach (FileCategoryVM selectedItem in DataGrid.SelectedItems)
            {
                // Remove from config
                if (selectedItem.FileCategory != null)
                {
                    // Only the settings collection is changed while looping over the selection;
                    // the grid's items stay untouched until Update rebuilds them after the loop.
                    UserSettings?.FileCategories?.Remove(selectedItem.FileCategory);
                }
            }

            Update();
        }
    }

    private void DataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateFoldersButtons();
    }

    #endregion

    /********************************************************/

    #region Private methods

    public void Update()
    {
        // Clearing first means every call fully rebuilds the list from the settings instead of
        // merging into it.
        FileGroupListVM.Clear();

        if (UserSettings?.FileCategories != null)
        {
            FileGroupListVM.AddRange(UserSettings.FileCategories);
        }
        
        DataGrid.ItemsSource = FileGroupListVM;
        
        UpdateFoldersButtons();
    }

    private void UpdateFoldersButtons()
    {
        long selCount = DataGrid.SelectedItems.Count;
        
        bool isBigGroupPresent = false;

        // A single selected row whose type is not Custom blocks removal; a null type is compared
        // as the enum's default value.
        foreach (object? obj in DataGrid.SelectedItems)
        {
            FileCategoryVM vm = (FileCategoryVM)obj;
                
            if (vm.FileType.GetValueOrDefault() != FileCategory.CategoryType.Custom)
            {
                isBigGroupPresent = true;
                break;
            }
        }

        // Editing stays enabled for any selection, including non-Custom categories.
        Edit.IsEnabled = selCount >= 1 ? true : false;
        Remove.IsEnabled = selCount >= 1 && !isBigGroupPresent ? true : false;
        AddFolder.IsEnabled = true;
    }

    #endregion

    /********************************************************/

    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        MessageBoxResult res = MessageBoxEx.Show(Properties.Resources.FileGroupsControl_Reset_Msg, Properties.Resources.FileGroupsControl_Reset_Title, MessageBoxButton.YesNo, MessageBoxImage.Question);

        if (res == MessageBoxResult.Yes)
        {
            if (UserSettings != null)
            {
                // Reset replaces the whole collection with the defaults; without UserSettings
                // nothing changes and no refresh happens.
                UserSettings.FileCategories = SharedConfig.GetDefaultFileCategories();

                Update();
            }
        }
    }

    /// <summary>
    /// A double-click behaves like the Edit button on the selected row.
    /// </summary>
    private void DataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        ShowEditDialog();
    }
}
