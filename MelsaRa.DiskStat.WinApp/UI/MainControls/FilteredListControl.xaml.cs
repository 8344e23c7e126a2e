using System.Collections;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.DiskCommander.LibEngine.DataStructures;
using MelsaRa.DiskStat.WinApp.Main;
using static MelsaRa.DiskStat.WinApp.Main.Content;
using MelsaRa.DiskStat.WinApp.UI.Controls;
using MelsaRa.DiskStat.WinApp.ViewModels;
using FileCategory = MelsaRa.DiskCommander.LibEngine.DataStructures.FileCategory;

namespace MelsaRa.DiskStat.WinApp.UI.MainControls
{
    /// <summary>
    /// Interaction logic for FilteredListControl.xaml.
    /// </summary>
    public partial class FilteredListControl : BaseFilesControl
    {
        /// <summary>
        /// Gets the item source from the specified file object collection.
        /// </summary>
        /// <param name="fileObjectCollection">The file object collection.</param>
        /// <returns>The collection of elements directly available for display.</returns>
        protected override IEnumerable GetFileObjectCollection(IEnumerable fileObjectCollection)
        {
            // The filtered files are already a flat list of displayable items, so they are passed
            // through unchanged.
            return fileObjectCollection;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FilteredListControl"/> class.
        /// </summary>
        public FilteredListControl()
        {
            InitializeComponent();

            // The named elements exist only after InitializeComponent, so the base-class
            // references to the grid and the mark-all check box are set afterwards.
            SortKeepingDataGrid = DataGrid;
            MarkAllCheckBox = DataGrid_MarkAllCheckBox;
        }

        /// <summary>
        /// Handles the MouseRightButtonUp event of the DataGridRow.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="MouseButtonEventArgs"/> instance containing the event data.</param>
        private void DataGridRow_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Row context menus are built by the shared content, which is told that this menu
            // belongs to the filtered-files list. Nothing happens when there is no main window.
            MainWindow.Instance?.DiskStatContent.DataGridRow_MouseRightButtonUp(SortKeepingDataGrid, ContextMenuType.DataGridRow_FilteredFiles, sender, e);
        }

        /// <summary>
        /// Updates the control's data context.
        /// </summary>
        public override void UpdateDataContext()
        {
            if ((DataContext == null) ||
                !(DataContext is FileObject fileObject))
            {
                // Without a FileObject there is nothing to list. The header check box is refreshed
                // here so it does not stay checked for rows that are no longer shown.
                SetItemSource(null);

                // Also update the MarkAll CheckBox state.
                UpdateMarkAllCheckBox();
            }
            else
            {
                // The grid shows the filtered file list of the current object directly, without
                // the reshaping that GetFileObjectCollection allows.
                SetItemSource(fileObject.FilteredFiles);
            }
        }

        /// <summary>
        /// The event handler to call when one of FileObject's properties has changed.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The event data.</param>
        protected override void OnFileObjectPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            base.OnFileObjectPropertyChanged(sender, e);

            // Only a change to FilteredFiles rebinds the list; other property changes are left to
            // the base class.
            if (e.PropertyName == nameof(FileObject.FilteredFiles))
            {
                // A hidden control skips the refresh. Its rows stay as they were until
                // UpdateDataContext runs again.
                if (!IsControlVisibleForUpdate())
                {
                    return;
                }

                // The refresh is queued rather than run inline, so it runs on this control's
                // dispatcher after higher-priority work such as input and rendering. Each
                // FilteredFiles change queues its own refresh.
                Dispatcher.BeginInvoke(UpdateDataContext, DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// Handles the Unloaded event of the FilteredListControl.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void FilteredListControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // The current data context can be null if the process is cancelled right after the start of the scan,
            // so we specifically check if it is null.
            if (DataContext is FileObject rootObject &&
                rootObject.IsFilteredFilesProcessing)
            {
                // Leaving the view while the filter scan is still running cancels that scan. A
                // finished or absent scan is left alone.
                MainWindow.Instance?.CancelScan();
            }
        }

        /// <summary>
        /// Handles the SubmenuOpened event of the FilterOptionsMenu.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void FilterOptionsMenu_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            // Check marks are recomputed from the settings each time the menu opens. IsCheckable
            // lets a click toggle an item's own check state, so clicking an already-checked item
            // would otherwise show it unchecked while the filter still uses it.
            MainControlHeader.SetChecked("Menu_FilterOptions_ScopeMenu_AllSubfolders", UserSettings.CurrentFilter.Scope == FilterScopeEnum.AllSubFolders);
            MainControlHeader.SetChecked("Menu_FilterOptions_ScopeMenu_CurrentFolder", UserSettings.CurrentFilter.Scope == FilterScopeEnum.CurrentFolder);
        }

        /// <summary>
        /// Handles the Click event of the Menu_FilterOptions_ScopeMenu_AllSubfolders.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void Menu_FilterOptions_ScopeMenu_AllSubfolders_Click(object sender, RoutedEventArgs e)
        {
            // The settings are updated first because ApplyCurrentFilter reads the filter from
            // them.
            UserSettings.CurrentFilter.Scope = FilterScopeEnum.AllSubFolders;

            ApplyCurrentFilter();
        }

        /// <summary>
        /// Handles the Click event of the Menu_FilterOptions_ScopeMenu_CurrentFolder.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void Menu_FilterOptions_ScopeMenu_CurrentFolder_Click(object sender, RoutedEventArgs e)
        {
            UserSettings.CurrentFilter.Scope = FilterScopeEnum.CurrentFolder;

            ApplyCurrentFilter();
        }

        /// <summary>
        /// Handles the SubmenuOpened event of the Menu_FilterOptions_DateModified.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void Menu_FilterOptions_DateModified_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem menuItem)
            {
                foreach (object childItem in menuItem.Items)
                {
                    if (childItem is MenuItem childMenuItem &&
                        childMenuItem.Tag is string tag)
                    {
                        // An unrecognised tag parses to None, so such an item would show as
                        // checked whenever no date filter is set.
                        var tagEnum = ParseFilterDateModifiedEnum(tag);

                        childMenuItem.IsChecked = UserSettings.CurrentFilter.DateModified == tagEnum;
                    }
                }
            }
        }

        /// <summary>
        /// Handles the Click event of the Menu_FilterOptions_DateModified_*.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void Menu_FilterOptions_DateModified_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem tagMenuItem &&
                tagMenuItem.Tag is string tag)
            {
                var tagEnum = ParseFilterDateModifiedEnum(tag);

                // Stored before applying, since ApplyCurrentFilter passes on the filter held in
                // the settings.
                UserSettings.CurrentFilter.DateModified = tagEnum;

                ApplyCurrentFilter();
            }
        }

        /// <summary>
        /// Handles the SubmenuOpened event of the Menu_FilterOptions_Size.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void Menu_FilterOptions_Size_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem menuItem)
            {
                foreach (object childItem in menuItem.Items)
                {
                    if (childItem is MenuItem childMenuItem &&
                        childMenuItem.Tag is string tag)
                    {
                        var tagEnum = ParseFilterSizeEnum(tag);

                        childMenuItem.IsChecked = UserSettings.CurrentFilter.Size == tagEnum;
                    }
                }
            }
        }

        /// <summary>
        /// Handles the Click event of the Menu_FilterOptions_Size_*.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void Menu_FilterOptions_Size_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem tagMenuItem &&
                tagMenuItem.Tag is string tag)
            {
                var tagEnum = ParseFilterSizeEnum(tag);

                UserSettings.CurrentFilter.Size = tagEnum;

                ApplyCurrentFilter();
            }
        }

        /// <summary>
        /// Handles the SubmenuOpened event of the Menu_FilterOptions_PathLength.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void Menu_FilterOptions_PathLength_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem menuItem)
            {
                foreach (object childItem in menuItem.Items)
                {
                    if (childItem is MenuItem childMenuItem &&
                        childMenuItem.Tag is string tag)
                    {
                        var tagEnum = ParseFilterPathLengthEnum(tag);

                        childMenuItem.IsChecked = UserSettings.CurrentFilter.PathLength == tagEnum;
                    }
                }
            }
        }

        /// <summary>
        /// Handles the Click event of the Menu_FilterOptions_PathLength_*.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void Menu_FilterOptions_PathLength_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem tagMenuItem &&
                tagMenuItem.Tag is string tag)
            {
                var tagEnum = ParseFilterPathLengthEnum(tag);

                UserSettings.CurrentFilter.PathLength = tagEnum;

                ApplyCurrentFilter();
            }
        }

        /// <summary>
        /// Handles the SubmenuOpened event of the Menu_FilterOptions_Category.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void Menu_FilterOptions_Category_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem menuItem)
            {
                // The category submenu is rebuilt on every open from the user's current
                // categories. This replaces the "All" item declared in XAML, so the replacement
                // must keep the same tag and attach the same click handler.
                menuItem.Items.Clear();

                // "All"
                var allMenuItem = new MenuItem
                {
                    Header = Properties.Resources.FilterOptionsControl_Category_All,
                    Tag = "Category_All",
                    IsCheckable = true,
                    IsChecked = UserSettings.CurrentFilter.FileCategory == null // All
                };
                allMenuItem.Click += Menu_FilterOptions_Category_Click;
                menuItem.Items.Add(allMenuItem);

                // Add a new submenu for each file category.
                if (SharedConfig.UserSettings.FileCategories != null)
                {
                    for (int i = 0; i < SharedConfig.UserSettings.FileCategories.Count; i++)
                    {
                        FileCategory fileCategory = SharedConfig.UserSettings.FileCategories.GetItem(i);

                        var fileCategoryVM = new FileCategoryVM(fileCategory);

                        // Prevent blank menu items from being displayed
                        if (!string.IsNullOrEmpty(fileCategoryVM.Name))
                        {
                            // The tag holds the loop index i, not the item's position in the menu.
                            // Skipping blank names therefore does not shift the indices the click
                            // handler resolves.
                            var fileCategoryMenuItem = new MenuItem
                            {
                                Header = fileCategoryVM.Name,
                                Tag = $"Category_{i}",
                                IsCheckable = true,
                                IsChecked = UserSettings.CurrentFilter.FileCategory == fileCategory
                            };
                            fileCategoryMenuItem.Click += Menu_FilterOptions_Category_Click;
                            menuItem.Items.Add(fileCategoryMenuItem);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handles the Click event of the Menu_FilterOptions_Category_*.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void Menu_FilterOptions_Category_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem tagMenuItem &&
                tagMenuItem.Tag is string tag)
            {
                // Test the exact "Category_All" tag before the prefix branch, because that tag
                // also starts with "Category_" and its suffix does not parse as an index, so it
                // would otherwise leave the category unchanged instead of clearing it.
                if (tag == "Category_All")
                {
                    UserSettings.CurrentFilter.FileCategory = null; // All
                }
                else if (tag.StartsWith("Category_"))
                {
                    // The suffix is the position in FileCategories recorded when the menu was
                    // built. A non-numeric or out-of-range index leaves the current category as it
                    // is, but the filter is still reapplied below.
                    string indexStr = tag.Substring("Category_".Length);

                    if (int.TryParse(indexStr, out int index))
                    {
                        if (SharedConfig.UserSettings.FileCategories != null && index >= 0 && index < SharedConfig.UserSettings.FileCategories.Count)
                        {
                            FileCategory fileCategory = SharedConfig.UserSettings.FileCategories.GetItem(index);

                            UserSettings.CurrentFilter.FileCategory = fileCategory;
                        }
                    }
                }

                ApplyCurrentFilter();
            }
        }

        /// <summary>
        /// Applies the current filter to the item source and updates the visual.
        /// </summary>
        private void ApplyCurrentFilter()
        {
            // Without a main window or its content, the filter is only stored in the settings and
            // the list is not refreshed.
            if (MainWindow.Instance?.DiskStatContent != null)
            {
                // Every filter menu change sends the whole current filter, not only the option
                // that changed.
                MainWindow.Instance.DiskStatContent.SetFilter(UserSettings.CurrentFilter);
            }
        }

        /// <summary>
        /// Parses the filter date modified enum.
        /// </summary>
        /// <param name="tag">The tag.</param>
        /// <returns>FilterDateModifiedEnum.</returns>
        private static FilterDateModifiedEnum ParseFilterDateModifiedEnum(string tag)
        {
            // Each string must match a Tag in the XAML exactly. Any other value falls back to
            // None, which means no date filter.
            return tag switch
            {
                "FilterDateModifiedEnum_None" => FilterDateModifiedEnum.None,
                "FilterDateModifiedEnum_Today" => FilterDateModifiedEnum.Today,
                "FilterDateModifiedEnum_Yesterday" => FilterDateModifiedEnum.Yesterday,
                "FilterDateModifiedEnum_ThisWeek" => FilterDateModifiedEnum.ThisWeek,
                "FilterDateModifiedEnum_LastWeek" => FilterDateModifiedEnum.LastWeek,
                "FilterDateModifiedEnum_ThisMonth" => FilterDateModifiedEnum.ThisMonth,
                "FilterDateModifiedEnum_LastMonth" => FilterDateModifiedEnum.LastMonth,
                "FilterDateModifiedEnum_ThisYear" => FilterDateModifiedEnum.ThisYear,
                "FilterDateModifiedEnum_LastYear" => FilterDateModifiedEnum.LastYear,
                _ => FilterDateModifiedEnum.None,
            };
        }

        /// <summary>
        /// Parses the filter size enum.
        /// </summary>
        /// <param name="tag">The tag.</param>
        /// <returns>FilterSizeEnum.</returns>
        private static FilterSizeEnum ParseFilterSizeEnum(string tag)
        {
            // Each string must match a Tag in the XAML exactly. Any other value falls back to
            // None, which means no size filter.
            return tag switch
            {
                "FilterSizeEnum_None" => FilterSizeEnum.None,
                "FilterSizeEnum_Empty" => FilterSizeEnum.Empty,
                "FilterSizeEnum_Tiny" => FilterSizeEnum.Tiny,
                "FilterSizeEnum_Small" => FilterSizeEnum.Small,
                "FilterSizeEnum_Medium" => FilterSizeEnum.Medium,
                "FilterSizeEnum_Large" => FilterSizeEnum.Large,
                "FilterSizeEnum_XLarge" => FilterSizeEnum.XLarge,
                "FilterSizeEnum_XXLarge" => FilterSizeEnum.XXLarge,
                _ => FilterSizeEnum.None,
            };
        }

        /// <summary>
        /// Parses the filter path length enum.
        /// </summary>
        /// <param name="tag">The tag.</param>
        /// <returns>FilterPathLengthEnum.</returns>
        private static FilterPathLengthEnum ParseFilterPathLengthEnum(string tag)
        {
            // Each string must match a Tag in the XAML exactly. Any other value falls back to
            // None, which means no path-length filter.
            return tag switch
            {
                "FilterPathLengthEnum_None" => FilterPathLengthEnum.None,
                "FilterPathLengthEnum_Short" => FilterPathLengthEnum.Short,
                "FilterPathLengthEnum_Medium" => FilterPathLengthEnum.Medium,
                "FilterPathLengthEnum_Long" => FilterPathLengthEnum.Long,
                "FilterPathLengthEnum_VeryLong" => FilterPathLengthEnum.VeryLong,
                "FilterPathLengthEnum_ExtraLong" => FilterPathLengthEnum.ExtraLong,
                _ => FilterPathLengthEnum.None
            };
        }

        /// <summary>
        /// Determines whether [should clear visual data on data context change].
        /// </summary>
        /// <param name="newFileObject">The new file object.</param>
        /// <returns><see langword="true" /> if [should clear visual data on data context change]; otherwise, <see langword="false" />.</returns>
        protected override bool ShouldClearVisualDataOnDataContextChange(FileObject newFileObject)
        {
            // If the top level container does not have already-filtered file objects,
            // we should clear the visual data to make the control to reflect new data context.
            return !newFileObject.HasFilteredFiles;
        }

        /// <summary>
        /// Handles the Click event of the Menu_FilterOptions_Reset.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void Menu_FilterOptions_Reset_Click(object sender, RoutedEventArgs e)
        {
            // Reset clears every option in one step, and the list is then refreshed once with the
            // cleared filter.
            UserSettings.CurrentFilter.ResetOptions();

            ApplyCurrentFilter();
        }
    }
}
