/*
 * Settings panel that edits the excluded-folder list held in the UserSettings property. That
 * property must be assigned, and Update called, before the grid shows anything. Each add, edit,
 * remove or reset changes UserSettings.ExcludedFileObjects directly and then calls Update. Update
 * rebuilds the grid from that list through the view-model collection and refreshes the button
 * states. Every access to the settings is null-conditional, so with no UserSettings assigned the
 * actions do nothing to any list.
 */
using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.DiskCommander.LibUI.UI;
using MelsaRa.DiskStat.WinApp.Properties;
using MelsaRa.DiskStat.WinApp.ViewModels;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Windows;
using System.IO;
using System.Windows;
using System.Windows.Input;

namespace MelsaRa.DiskStat.WinApp.UI.Controls;

/// <summary>
/// Interaktionslogik für ExcludedFoldersControl.xaml
/// </summary>
public partial class ExcludedFoldersControl : System.Windows.Controls.UserControl
{
    private readonly ExcludedFolderViewModelCollection ExcludedFolderList_ViewModel = new();

    public UserSettings UserSettings { get; set; }

    public ExcludedFoldersControl()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Shared by add (empty oldFolder) and edit (the selected entry). The steps stop early on a
    /// cancelled dialog, an unchanged choice or a folder that already exists. The duplicate check
    /// runs before the old entry is removed, so a rejected edit leaves the list as it was.
    /// </summary>
    private void BrowseFolder(string oldFolder)
    {
        string selectedFolder = FileDialogs.BrowseForFolder(oldFolder);
        if (string.IsNullOrEmpty(selectedFolder))
            return;

        if (oldFolder == selectedFolder)
            return;

        if (UserSettings?.ExcludedFileObjects?.Exists(selectedFolder) ?? false)
        {
            MessageBoxEx.Show(
                string.Format(Properties.Resources.ExcludedFoldersControl_Msg_AddFolder_AlreadyExists, selectedFolder),
                Properties.Resources.ExcludedFoldersControl_Msg_AddFolder_AlreadyExists_Title,
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        if (!string.IsNullOrEmpty(oldFolder))
            UserSettings?.ExcludedFileObjects?.Remove(oldFolder);

        // Stores the folder with a trailing wildcard segment; for example, C:\Temp is stored as
        // C:\Temp\*.
        UserSettings?.ExcludedFileObjects?.Add(Path.Combine(selectedFolder, "*"));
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
        // Only the first selected row is edited, even when several rows are selected.
        if (DataGrid.SelectedItem is not null)
        {
            var excludedFolderViewModel = (ExcludedFolderViewModel)DataGrid.SelectedItem;
            BrowseFolder(excludedFolderViewModel.ExcludedFolder);
        }
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        // The prompt text uses the single-item resource for one selected row and the formatted
        // count otherwise.
        if (MessageBoxEx.Show(
            DataGrid.SelectedItems.Count == 1 
                ? Properties.Resources.ExcludedFoldersControl_Remove_1Item_Msg 
                : string.Format(Properties.Resources.ExcludedFoldersControl_Remove_nItems_Msg, DataGrid.SelectedItems.Count),
            Properties.Resources.ExcludedFoldersControl_Remove_Items_Title,
            MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
        {
            // Remove items from list
            foreach (ExcludedFolderViewModel selectedListItem in DataGrid.SelectedItems)
                UserSettings?.ExcludedFileObjects?.Remove(selectedListItem.ExcludedFolder);

            Update();
        }
    }

    private void DataGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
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
        // Edit and Remove need at least one selected row; Add is always enabled.
        long itemsSelected = DataGrid.SelectedItems.Count;

        Edit.IsEnabled = itemsSelected >= 1;
        Remove.IsEnabled = itemsSelected >= 1;

        AddFolder.IsEnabled = true;
    }

    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBoxEx.Show(
            Properties.Resources.ExcludedFoldersControl_Reset_Msg,
            Properties.Resources.ExcludedFoldersControl_Reset_Title,
            MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes && UserSettings is not null)
        {
            // Replaces the whole list with the defaults, but only after a Yes and only when
            // UserSettings is set.
            UserSettings.ExcludedFileObjects = MelsaRa.DiskCommander.LibEngine.Configuration.SharedConfig.GetDefaultExcludedFolders();
            Update();
        }
    }

    private void DataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        ShowEditDialog();
    }
}
