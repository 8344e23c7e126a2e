using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.DiskCommander.LibEngine.DataStructures;
using MelsaRa.DiskStat.WinApp.Behaviors;
using MelsaRa.DiskStat.WinApp.Logic;
using MelsaRa.DiskStat.WinApp.Logic.Navigation;
using MelsaRa.DiskStat.WinApp.UI.Controls;
using MelsaRa.DiskStat.WinApp.UI.MainControls;
using MelsaRa.DiskStat.WinApp.ViewModels;
using MelsaRa.Shared.FileSystem;
using MelsaRa.Shared.Lib.UI.Dialogs;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MelsaRa.DiskStat.WinApp.Main
{
    /// <summary>
    /// The main content of the window: the folder tree, the navigation toolbar and bar, and the
    /// pages (tabs) that show the selected folder. Joined from DiskCommander's Content and cut
    /// down to DiskStat's tabbed pages: the selected folder, the tree, the folder history, the
    /// page switching and the page updates.
    /// </summary>
    public partial class Content : UserControl
    {
        /// <summary>
        /// Where the current folder selection came from.
        /// </summary>
        public enum SelectedFolderSourceType
        {
            None,
            TreeView,
            DataGrid,
            TreeMap
        }

        public static readonly DependencyProperty SelectedFolderProperty = DependencyProperty.Register("SelectedFolder", typeof(FileObject), typeof(Content), new PropertyMetadata(OnSelectedFolderChangedCallBack));

        public FolderNavigation FolderNavigation = new FolderNavigation();

        private bool IsNavigatingTree;
        private FileObject LastSelectedFolder;

        public Content()
        {
            InitializeComponent();

            // The root object builds the computer, its drive groups and the drives; its children
            // are the top of the tree.
            DiskStatTree.DataContext = FileObject.Root ?? new FileObject(new AbstractFile(AbstractObjectType.Root, null), null);

            FolderNavigation.UpdateNavigationButtonsCallback = NavigationBar.UpdateNavigationButtons;
            FolderNavigation.UpdatePathEventCallback = NavigationBar_UpdatePathEventCallback;
            FolderNavigation.PathUpdatedCallback = NavigateToPath;
            NavigationBar.FolderNavigation = FolderNavigation;
        }

        /// <summary>The content itself; the window reaches the pages through it.</summary>
        public Content ContentControl => this;

        public SelectedFolderSourceType SelectedFolderSource { get; set; }

        public void SelectFolder(FileObject fileObject, SelectedFolderSourceType? selectedFolderSource = null)
        {
            if (selectedFolderSource != null)
            {
                SelectedFolderSource = selectedFolderSource.Value;
            }

            SelectedFolder = fileObject;
        }

        public FileObject SelectedFolder
        {
            get
            {
                // Reads from another thread are marshalled to the UI thread because dependency
                // properties may only be read on the dispatcher thread that owns them.
                if (Dispatcher.CheckAccess())
                {
                    return (FileObject)GetValue(SelectedFolderProperty);
                }
                else
                {
                    return (FileObject)Dispatcher.Invoke(() => GetValue(SelectedFolderProperty));
                }
            }
            private set
            {
                if (Dispatcher.CheckAccess())
                {
                    // The value is written only when it differs, so setting the same folder again
                    // raises no change callback and triggers no history entry.
                    if ((FileObject)GetValue(SelectedFolderProperty) != value)
                    {
                        SetValue(SelectedFolderProperty, value);
                    }
                }
                else
                {
                    Dispatcher.Invoke(() =>
                    {
                        if ((FileObject)GetValue(SelectedFolderProperty) != value)
                        {
                            SetValue(SelectedFolderProperty, value);
                        }
                    });
                }
            }
        }

        private static void OnSelectedFolderChangedCallBack(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender is Content content)
            {
                content.SelectedFolderChanged();
            }
        }

        private void SelectedFolderChanged()
        {
            NavigateInSelectedFolder(SelectedFolder);

            UpdateSelectedFolder();

            MainWindow.Instance?.UpdateContent(UpdateContentFlags.Navigation);
            NavigationBar.UpdateNavigationButtons();
        }

        public void ContentControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (SharedConfig.UserSettings.DiskCommanderTreeColumnWidth >= TreeColumn.MinWidth)
            {
                TreeColumn.Width = new GridLength(SharedConfig.UserSettings.DiskCommanderTreeColumnWidth);
            }
            ShowNavigationPane(SharedConfig.UserSettings.ShowNavigationPane);
            SetViewMode(Enum.TryParse(SharedConfig.UserSettings.LastSelectedViewMode, out ViewMode mode) ? mode : ViewMode.Details);
        }

        public void SaveSettings()
        {
            if (TreeColumn.ActualWidth > 0)
            {
                SharedConfig.UserSettings.DiskCommanderTreeColumnWidth = TreeColumn.ActualWidth;
            }
        }

        public void ShowNavigationPane(bool show)
        {
            DiskStatTree.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            TreeSplitter.Visibility = DiskStatTree.Visibility;
            TreeColumn.MinWidth = show ? 120 : 0;
            if (!show)
            {
                TreeColumn.Width = new GridLength(0);
            }
            else if (TreeColumn.Width.Value == 0)
            {
                TreeColumn.Width = new GridLength(260);
            }
        }

        #region Pages

        /// <summary>
        /// The page shown. Setting it shows the page's tab (a closed tab opens again) and selects
        /// it.
        /// </summary>
        public FolderNavigation.TabItemType SelectedTab
        {
            get => TabTypeOf(TabControl_Content.SelectedItem as TabItem);
            set => TabItemVisibilityBehavior.ShowTabItem(TabControl_Content, TabOf(value));
        }

        private TabItem TabOf(FolderNavigation.TabItemType tabItemType) => tabItemType switch
        {
            FolderNavigation.TabItemType.Files => Tab_Files,
            FolderNavigation.TabItemType.FilteredFiles => Tab_FilteredFiles,
            FolderNavigation.TabItemType.MarkedFiles => Tab_MarkedFiles,
            FolderNavigation.TabItemType.Volume => Tab_Volume,
            FolderNavigation.TabItemType.DiskStatistics => Tab_DiskStatistics,
            FolderNavigation.TabItemType.LargestFiles => Tab_LargestFiles,
            FolderNavigation.TabItemType.LargestFolders => Tab_LargestFolders,
            FolderNavigation.TabItemType.FileTypes => Tab_FileTypes,
            FolderNavigation.TabItemType.FileTypeUsage => Tab_FileTypeUsage,
            FolderNavigation.TabItemType.FileCategories => Tab_FileCategories,
            FolderNavigation.TabItemType.UsedSpace => Tab_UsedSpace,
            FolderNavigation.TabItemType.Duplicates => Tab_Duplicates,
            FolderNavigation.TabItemType.TreeMap => Tab_TreeMap,
            FolderNavigation.TabItemType.DiskCleaner => Tab_DiskCleaner,
            FolderNavigation.TabItemType.DiskInformation => Tab_DiskInformation,
            FolderNavigation.TabItemType.OpenFiles => Tab_OpenFiles,
            FolderNavigation.TabItemType.AnalysisComparison => Tab_AnalysisComparison,
            FolderNavigation.TabItemType.FileChangeLog => Tab_FileChangeLog,
            _ => Tab_Files
        };

        private FolderNavigation.TabItemType TabTypeOf(TabItem tabItem)
        {
            foreach (FolderNavigation.TabItemType tabItemType in Enum.GetValues(typeof(FolderNavigation.TabItemType)))
            {
                if (ReferenceEquals(TabOf(tabItemType), tabItem))
                {
                    return tabItemType;
                }
            }

            return FolderNavigation.TabItemType.Files;
        }

        private void TabControl_Content_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection changes bubble up from the grids inside the pages too.
            if (!ReferenceEquals(e.OriginalSource, TabControl_Content))
            {
                return;
            }

            UpdateItemSource();
            MainWindow.Instance?.UpdateContent(UpdateContentFlags.StatusBar | UpdateContentFlags.Navigation);
        }

        public void ShowComparisonTab()
        {
            SelectedTab = FolderNavigation.TabItemType.AnalysisComparison;
        }

        /// <summary>
        /// The list page shown, if the page shown is a list of files.
        /// </summary>
        public BaseFilesControl GetActiveFilesControl()
        {
            return SelectedTab switch
            {
                FolderNavigation.TabItemType.Files => FileListControl,
                FolderNavigation.TabItemType.FilteredFiles => FilteredListControl,
                FolderNavigation.TabItemType.MarkedFiles => MarkedListControl,
                FolderNavigation.TabItemType.Volume => VolumeListControl,
                FolderNavigation.TabItemType.LargestFiles => LargestFilesControl,
                FolderNavigation.TabItemType.LargestFolders => LargestFoldersControl,
                FolderNavigation.TabItemType.FileTypes => FileTypesControl,
                FolderNavigation.TabItemType.Duplicates => DuplicatesListControl,
                _ => null
            };
        }

        /// <summary>The grid of the list page shown; null for the other pages.</summary>
        public SortKeepingDataGrid SelectedDataGrid => GetActiveFilesControl()?.ListGrid;

        /// <summary>True if rows of the list page shown are selected.</summary>
        public bool HasSelectedTabItemsSelected => SelectedDataGrid is { SelectedItems.Count: > 0 } dataGrid && dataGrid.IsSelectedItemFileObject;

        /// <summary>True if tree view control has any rows selected.</summary>
        public bool HasTreeViewItemsSelected => DiskStatTree.SelectedItem != null;

        /// <summary>
        /// Brings the page shown up to date with the selected folder.
        /// </summary>
        public void UpdateItemSource()
        {
            if (SelectedFolder == null)
            {
                return;
            }

            switch (SelectedTab)
            {
                case FolderNavigation.TabItemType.Files:
                    FileListControl.UpdateDataContext();
                    break;
                case FolderNavigation.TabItemType.FilteredFiles:
                    FilteredListControl.UpdateDataContext();
                    break;
                case FolderNavigation.TabItemType.MarkedFiles:
                    MarkedListControl.UpdateDataContext();
                    break;
                case FolderNavigation.TabItemType.Volume:
                    VolumeListControl.UpdateDataContext();
                    break;
                case FolderNavigation.TabItemType.DiskStatistics:
                    DiskStatistics.UpdateData();
                    break;
                case FolderNavigation.TabItemType.LargestFiles:
                    LargestFilesControl.UpdateDataContext();
                    break;
                case FolderNavigation.TabItemType.LargestFolders:
                    LargestFoldersControl.UpdateDataContext();
                    break;
                case FolderNavigation.TabItemType.FileTypes:
                    FileTypesControl.UpdateDataContext();
                    break;
                case FolderNavigation.TabItemType.FileTypeUsage:
                    FileTypeUsageMainControl.UpdateData();
                    break;
                case FolderNavigation.TabItemType.FileCategories:
                    DiskStatFileCategoryStats.UpdateData();
                    break;
                case FolderNavigation.TabItemType.UsedSpace:
                    DiskStatUsedSpaceStats.UpdateData();
                    break;
                case FolderNavigation.TabItemType.TreeMap:
                    TreeMapControl.UpdateData();
                    break;
                case FolderNavigation.TabItemType.Duplicates:
                    DuplicatesListControl.UpdateDataContext();
                    break;
                case FolderNavigation.TabItemType.DiskCleaner:
                    DiskCleanerControl.UpdateDataContext(SelectedFolder);
                    break;
                case FolderNavigation.TabItemType.DiskInformation:
                    DiskInformationControl.UpdateData();
                    break;
                case FolderNavigation.TabItemType.OpenFiles:
                    OpenFilesControl.UpdateDataContext(SelectedFolder);
                    break;
            }
        }

        public void UpdateDataGridMarkAllHeaders()
        {
            foreach (var control in new BaseFilesControl[] { FileListControl, FilteredListControl, MarkedListControl, VolumeListControl, LargestFilesControl, LargestFoldersControl, FileTypesControl, DuplicatesListControl })
            {
                control.UpdateMarkAllCheckBox();
            }
            DiskStatistics.UpdateMarkAllCheckBox();
        }

        public void UpdateCategoryWithFileTypeVisibility()
        {
            FileTypesControl.UpdateDataContext();
        }

        public void SetViewMode(ViewMode viewMode)
        {
            FileListControl.DataGrid.ViewMode = viewMode;
            SharedConfig.UserSettings.LastSelectedViewMode = viewMode.ToString();
        }

        #endregion

        #region Filter

        /// <summary>
        /// Applies a filter to the folder shown and shows the filtered files.
        /// </summary>
        public void SetFilter(Filter filter)
        {
            FileObject.Filter = filter;
            if (SelectedFolder != null)
            {
                // A cleared result is computed again for the new filter when the page reads it.
                SelectedFolder.FilteredFiles = null;
            }
            RefreshFilter();
            if (filter?.HasData == true)
            {
                SelectedTab = FolderNavigation.TabItemType.FilteredFiles;
            }
            UpdateItemSource();
            MainWindow.Instance?.UpdateContent(UpdateContentFlags.StatusBar);
        }

        public void RefreshFilter()
        {
            foreach (var control in new BaseFilesControl[] { FileListControl, FilteredListControl, LargestFilesControl, LargestFoldersControl, DuplicatesListControl })
            {
                control.RefreshFilter();
            }
        }

        public bool IsFilterOptionsControlVisible => FilterOptionsPopup.IsOpen;

        /// <summary>
        /// Opens the list of the filters used before under the navigation bar; picking one applies
        /// it, the button opens the filter options.
        /// </summary>
        public void ShowFilterOptionsControl(bool show)
        {
            if (show)
            {
                FilterHistory.Items.Clear();
                foreach (var filter in SharedConfig.UserSettings.FilterList)
                {
                    FilterHistory.Items.Add(new FilterItemControl
                    {
                        DataContext = new FilterVM(filter),
                        SelectFilterCallback = SelectFilterFromHistory,
                        DeleteFilterCallback = DeleteFilterFromHistory,
                    });
                }
            }

            FilterOptionsPopup.IsOpen = show;
        }

        private void SelectFilterFromHistory(FilterVM filterVM)
        {
            if (filterVM == null)
            {
                return;
            }

            FilterOptionsPopup.IsOpen = false;
            UserSettings.CurrentFilter = (Filter)filterVM.Filter.Clone();
            SetFilter(UserSettings.CurrentFilter);
        }

        private void DeleteFilterFromHistory(FilterVM filterVM)
        {
            if (filterVM == null)
            {
                return;
            }

            SharedConfig.UserSettings.FilterList.DeleteFilter(filterVM.Filter);
            ShowFilterOptionsControl(true);
        }

        private void FilterOptionsButton_Click(object sender, RoutedEventArgs e)
        {
            FilterOptionsPopup.IsOpen = false;
            var filterVM = new FilterVM((Filter)UserSettings.CurrentFilter.Clone());
            var dialog = new FilterDialog(filterVM) { Owner = Window.GetWindow(this) };
            if (dialog.ShowDialog() == true)
            {
                UserSettings.CurrentFilter = filterVM.Filter;
                if (UserSettings.CurrentFilter.HasData)
                {
                    SharedConfig.UserSettings.FilterList.AddFilter((Filter)UserSettings.CurrentFilter.Clone());
                }
                SetFilter(UserSettings.CurrentFilter);
            }
        }

        #endregion

        #region Navigation

        public void UpdateTreeView()
        {
            DiskStatTree.ExpandRoot();
        }

        public void OpenFileOrFolderInList(FileObject selectedItem, SelectedFolderSourceType selectedFolderSource)
        {
            try
            {
                if (selectedItem != null)
                {
                    // Sub-roots and existing directories are navigated into rather than opened.
                    if (selectedItem.IsSubRoot || selectedItem.IsVolume || Directory.Exists(selectedItem.FullPath))
                    {
                        SelectFolder(selectedItem, selectedFolderSource);
                    }
                    else if (selectedItem.IsFile && !selectedItem.IsReadOnly)
                    {
                        MelsaRa.Shared.FileSystem.Support.ShellFileOperation.OpenFile(selectedItem.FullPath);
                    }
                }
            }
            catch (Exception ex)
            {
                FileOperationErrorHandler.HandleException(ex, "Open", selectedItem?.FullPath);
            }
        }

        public void NavigateInSelectedVolume(string name)
        {
            foreach (FileObject fileobject in FileObject.AllDrives)
            {
                // Drive names are compared case-insensitively, so "c:\" matches "C:\"; only the
                // first match is navigated to.
                if (string.Compare(fileobject.FullName, name, true) == 0)
                {
                    NavigateInSelectedFolder(fileobject);
                    return;
                }
            }
        }

        /// <summary>
        /// Selects the folder in the tree, opening the tree along its path.
        /// </summary>
        private void NavigateInSelectedFolder(FileObject fileObject)
        {
            // IsNavigatingTree guards against re-entry: selecting a path in the tree raises a tree
            // selection change that would otherwise select the folder again and loop back here.
            if (fileObject == null || IsNavigatingTree) return;

            IsNavigatingTree = true;
            try
            {
                SelectInTree(fileObject);
            }
            finally
            {
                IsNavigatingTree = false;
            }
        }

        /// <summary>
        /// Opens the tree along the folder's ancestors and selects the folder's item; a folder
        /// whose item cannot be made leaves the selection as it is.
        /// </summary>
        private void SelectInTree(FileObject fileObject)
        {
            var path = new List<FileObject>();
            for (var node = fileObject; node != null && !node.IsRoot; node = node.Parent)
            {
                path.Insert(0, node);
            }

            ItemsControl parent = DiskStatTree.TreeViewControl;
            TreeViewItem container = null;
            foreach (var node in path)
            {
                container = parent.ItemContainerGenerator.ContainerFromItem(node) as TreeViewItem;
                if (container == null)
                {
                    parent.UpdateLayout();
                    container = parent.ItemContainerGenerator.ContainerFromItem(node) as TreeViewItem;
                }
                if (container == null)
                {
                    return;
                }

                if (!ReferenceEquals(node, fileObject))
                {
                    container.IsExpanded = true;
                }
                parent = container;
            }

            if (container != null && !container.IsSelected)
            {
                container.IsSelected = true;
                container.BringIntoView();
            }
        }

        public void UpdateSelectedFolder()
        {
            // With no selection, Computer is selected as the fallback; if Computer does not exist
            // either, nothing is updated.
            if (SelectedFolder == null)
            {
                if (FileObject.Computer != null)
                {
                    SelectFolder(FileObject.Computer, SelectedFolderSourceType.TreeView);
                }
                return;
            }

            // Repeated calls for the same folder stop here, so history is updated once per
            // folder change.
            if (LastSelectedFolder == SelectedFolder) return;

            LastSelectedFolder = SelectedFolder;
            MainWindow.Instance?.UpdateContent(UpdateContentFlags.StatusBar | UpdateContentFlags.NavigationButtons | UpdateContentFlags.ItemSource);
            NavigationBar.UpdatePath(SelectedFolder);

            FolderNavigation.Add(new FolderNavigation.NavigationHistory()
            {
                FileObject = SelectedFolder,
                TabItemType = SelectedTab,
            });
        }

        private void NavigationBar_UpdatePathEventCallback(FolderNavigation.NavigationHistory navigationHistory)
        {
            SelectFolder(navigationHistory.FileObject, SelectedFolderSourceType.TreeView);
            if (navigationHistory.TabItemType is { } tabItemType)
            {
                SelectedTab = tabItemType;
            }
        }

        /// <summary>
        /// A path entered by the user; returns whether it was navigated to. The drive of the path
        /// is looked up among the drives, then each folder below it.
        /// </summary>
        public bool NavigateToPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            var fileObject = FindFileObject(path.Trim());
            if (fileObject == null)
            {
                return false;
            }

            if (fileObject.IsFile)
            {
                SelectFolder(fileObject.Parent, SelectedFolderSourceType.TreeView);
                SelectedTab = FolderNavigation.TabItemType.Files;
                FileListControl.DataGrid.SelectedItem = fileObject;
                FileListControl.DataGrid.ScrollIntoView(fileObject);
            }
            else
            {
                SelectFolder(fileObject, SelectedFolderSourceType.TreeView);
            }

            return true;
        }

        /// <summary>
        /// The object for a path among the drives shown, walking the folders from the drive down;
        /// null if the drive or a part of the path is not there.
        /// </summary>
        private static FileObject FindFileObject(string path)
        {
            string wanted = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            FileObject current = null;
            foreach (FileObject drive in FileObject.AllDrives)
            {
                string driveName = drive.FullName?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                if (string.IsNullOrEmpty(driveName))
                {
                    continue;
                }

                if (string.Equals(wanted, driveName, StringComparison.OrdinalIgnoreCase)
                    || wanted.StartsWith(driveName + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    current = drive;
                    break;
                }
            }

            while (current != null)
            {
                string currentPath = current.FullName?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                if (string.Equals(currentPath, wanted, StringComparison.OrdinalIgnoreCase))
                {
                    return current;
                }

                current = current.Children?.FirstOrDefault(child =>
                {
                    string childPath = child.FullName?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    return childPath != null
                        && (string.Equals(childPath, wanted, StringComparison.OrdinalIgnoreCase)
                            || wanted.StartsWith(childPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
                });
            }

            return null;
        }

        #endregion
    }

    public static class TreeViewEx
    {
        public static TreeViewItem? ContainerFromItemRecursive(this ItemContainerGenerator root, object item)
        {
            // A null item has no container, so the search stops at once.
            if (item == null)
            {
                return null;
            }

            var treeViewItem = root.ContainerFromItem(item) as TreeViewItem;
            if (treeViewItem != null)
            {
                return treeViewItem;
            }

            // The search is depth-first and returns the first match. Children that have no realized
            // TreeViewItem are skipped.
            foreach (var child in root.Items)
            {
                treeViewItem = root.ContainerFromItem(child) as TreeViewItem;
                var result = treeViewItem?.ItemContainerGenerator.ContainerFromItemRecursive(item);
                if (result != null)
                {
                    return result;
                }
            }

            return null;
        }
    }
}
