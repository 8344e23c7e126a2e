using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.DiskStat.WinApp.Logic;
using MelsaRa.DiskStat.WinApp.Logic.Navigation;
using MelsaRa.DiskStat.WinApp.Properties;
using MelsaRa.DiskStat.WinApp.UI.Controls;
using MelsaRa.Shared.FileSystem.Support;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support;
using System.Collections;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using static MelsaRa.Shared.Lib.Base.Logging.Internals;

namespace MelsaRa.DiskStat.WinApp.Main
{
    /// <summary>
    /// The file commands of the content: clipboard copy, cut and paste, delete, rename, new folder
    /// and properties, the marks, the duplicate search and the context menus of the pages.
    /// </summary>
    public partial class Content
    {
        /// <summary>
        /// Context menu types with their different behaviors. Joined from DiskCommander.
        /// </summary>
        public enum ContextMenuType
        {
            /// <summary>
            /// DataGrid is 0, the default, so an unset type gives the empty-area menu rather than a
            /// row menu.
            /// </summary>
            DataGrid,                    // Right-click on empty DataGrid area
            DataGridRow,                 // Full context menu (Scan, File operations, etc.)
            DataGridRow_FilteredFiles,   // Limited context menu (Open) for filtered files
            DataGridRow_FileTypeStats,   // Limited context menu (Mark) for FileTypeStatistics
            DataGridRow_Duplicates,      // Context menu (Mark duplicates, Mark originals) for Duplicates tab
            TreeView,                    // Tree menu
            TreeMap,                     // Tree map chart menu
        }

        /// <summary>The clipboard format in which Explorer tells copy (1) from cut (2).</summary>
        private const string PreferredDropEffect = "Preferred DropEffect";

        #region Allowed

        /// <summary>True if the items the commands act on come from the grid or the tree and
        /// something is selected there.</summary>
        private bool IsAnyFileObjectSelected => SelectedFolderSource == SelectedFolderSourceType.DataGrid
            ? HasSelectedTabItemsSelected
            : HasTreeViewItemsSelected;

        /// <summary>
        /// Copy and properties leave the items in place, so unlike cut and delete they are not
        /// blocked by a scan.
        /// </summary>
        public bool IsCopyAllowed => IsAnyFileObjectSelected;

        /// <summary>
        /// Cut and delete are blocked while any scan is running or scheduled.
        /// </summary>
        public bool IsCutAllowed => IsAnyFileObjectSelected && !FileObject.IsAnyScanRunningOrScheduled;

        public bool IsDeleteAllowed => IsAnyFileObjectSelected && !FileObject.IsAnyScanRunningOrScheduled;

        public bool IsPropertiesAllowed => IsAnyFileObjectSelected;

        /// <summary>Rename edits the name in place, which only the grid rows can.</summary>
        public bool IsRenameAllowed => SelectedFolderSource == SelectedFolderSourceType.DataGrid && HasSelectedTabItemsSelected;

        /// <summary>
        /// Shell_Paste checks both conditions again, because the clipboard can change after the
        /// menu is built.
        /// </summary>
        public bool IsPasteAllowed => SelectedFolder?.IsPasteAllowed == true && Clipboard.ContainsFileDropList();

        public bool IsNewFolderAllowed => SelectedFolder?.IsNewFolderAllowed == true;

        #endregion

        #region Shell commands

        /// <summary>
        /// Copy and cut differ only in the drop effect stored with the paths.
        /// </summary>
        public void Shell_Copy(FileObjectCollection fileObjects) => PutOnClipboard(fileObjects, DragDropEffects.Copy);

        public void Shell_Cut(FileObjectCollection fileObjects) => PutOnClipboard(fileObjects, DragDropEffects.Move);

        /// <summary>
        /// Puts the paths on the clipboard the way Explorer does, so they can be pasted here or
        /// in Explorer.
        /// </summary>
        private static void PutOnClipboard(FileObjectCollection fileObjects, DragDropEffects effect)
        {
            var paths = FileObjectCollection.GetPaths(fileObjects, pathEnclosed: false);
            // With nothing to put there, the clipboard keeps its previous content.
            if (paths.Count == 0)
            {
                return;
            }

            var files = new StringCollection();
            files.AddRange(paths.ToArray());
            var data = new DataObject();
            data.SetFileDropList(files);
            // The effect is stored as a 4-byte int in machine byte order: Copy is 1, Move is 2.
            data.SetData(PreferredDropEffect, new MemoryStream(BitConverter.GetBytes((int)effect)));
            // True keeps the data on the clipboard after the application exits.
            Clipboard.SetDataObject(data, true);
        }

        /// <summary>
        /// Copies, or moves after a cut, the files on the clipboard into the folder shown.
        /// </summary>
        public void Shell_Paste()
        {
            var target = SelectedFolder;
            if (target?.IsPasteAllowed != true || !Clipboard.ContainsFileDropList())
            {
                return;
            }

            var paths = Clipboard.GetFileDropList().Cast<string>().ToList();
            // Any value with the Move bit counts as a cut, so 2 and 3 both move. A missing or
            // shorter stream means copy.
            bool isCut = Clipboard.GetData(PreferredDropEffect) is MemoryStream stream
                && stream.Length >= 4
                && (BitConverter.ToInt32(stream.ToArray(), 0) & (int)DragDropEffects.Move) != 0;

            try
            {
                if (isCut)
                {
                    ShellFileOperation.Move(paths, target.FullPath, true);
                    // Moved files are gone from their place, so they cannot be pasted again.
                    Clipboard.Clear();
                }
                else
                {
                    ShellFileOperation.Copy(paths, target.FullPath, true);
                }
            }
            catch (Exception ex)
            {
                FileOperationErrorHandler.HandleException(ex, isCut ? "Move" : "Copy", target.FullPath);
            }
        }

        /// <summary>
        /// Moves the items to the recycle bin, after a question when the settings ask for one.
        /// </summary>
        public void Shell_Delete(FileObjectCollection fileObjects)
        {
            // One item that may not be deleted cancels the whole delete; null or empty input does
            // nothing.
            if (fileObjects == null || fileObjects.Count == 0 || !fileObjects.All(p => p.IsDeleteAllowed))
            {
                return;
            }

            // The count is formatted into the question, and any answer but Yes cancels.
            if (SharedConfig.UserSettings.AskBeforeDeletion
                && MessageBoxEx.Show(
                    string.Format(Properties.Resources.Content_Delete_Confirm_Message, fileObjects.Count),
                    Properties.Resources.ApplicationName,
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                // Failures here are only logged; the user sees no message.
                FileOperations.Delete(fileObjects);
            }
            catch (Exception ex)
            {
                Log?.Error("Content.Shell_Delete", ex);
            }
        }

        /// <summary>
        /// Creates a new folder in the folder shown, named like Explorer names new folders.
        /// </summary>
        public void Shell_NewFolder()
        {
            var target = SelectedFolder;
            if (target?.IsNewFolderAllowed != true)
            {
                return;
            }

            try
            {
                string path = NewFolderPath(target.FullPath, Properties.Resources.Content_NewFolderName);
                // The folder is selected once the file watcher has added it to the tree.
                FileObject.RegisterFolderForSelectionWhenCreated(path, folder => SelectFolder(folder, SelectedFolderSourceType.DataGrid));
                // Registered before creation, so a watcher event that arrives at once still finds
                // the registration.
                Directory.CreateDirectory(path);
            }
            catch (Exception ex)
            {
                FileOperationErrorHandler.HandleException(ex, "NewFolder", target.FullPath);
            }
        }

        /// <summary>
        /// The path of a new folder in parentPath that does not exist yet: "name", then
        /// "name (2)", "name (3)", and so on.
        /// </summary>
        internal static string NewFolderPath(string parentPath, string name)
        {
            string path = Path.Combine(parentPath, name);
            // Names taken by files count too. Example: with "name" and "name (2)" present, the
            // result is "name (3)"; "(1)" is never used.
            for (int number = 2; Directory.Exists(path) || File.Exists(path); number++)
            {
                path = Path.Combine(parentPath, $"{name} ({number})");
            }

            return path;
        }

        /// <summary>Shows the Windows properties dialog of each item.</summary>
        public void Shell_Properties(FileObjectCollection fileObjects)
        {
            if (fileObjects == null)
            {
                return;
            }

            // Items that may not show properties are skipped silently; each allowed item opens its
            // own dialog.
            foreach (var fileObject in fileObjects.Where(p => p.IsPropertiesAllowed))
            {
                try
                {
                    // The "properties" verb works only through shell execution.
                    Process.Start(new ProcessStartInfo(fileObject.FullPath) { UseShellExecute = true, Verb = "properties" });
                }
                catch (Exception ex)
                {
                    // A failure is logged and the loop moves on to the next item.
                    Log?.Error("Content.Shell_Properties", ex);
                }
            }
        }

        /// <summary>
        /// Renames a file or folder in its folder; a name that is empty, unchanged or holds
        /// characters a file name cannot have changes nothing.
        /// </summary>
        public void RenameTo(FileObject fileObject, string newName)
        {
            if (fileObject?.IsRenameAllowed != true)
            {
                return;
            }

            // Surrounding spaces are dropped before the checks; null stays null and is rejected
            // below.
            newName = newName?.Trim();
            // The comparison with Name is case-sensitive, so a change of case alone is attempted.
            if (string.IsNullOrEmpty(newName) || newName == fileObject.Name || newName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                return;
            }

            string source = fileObject.FullPath;
            // The trim lets a path ending in a separator still yield its parent; without a parent
            // the rename ends here.
            string parent = Path.GetDirectoryName(source.TrimEnd(Path.DirectorySeparatorChar));
            if (parent == null)
            {
                return;
            }

            string target = Path.Combine(parent, newName);
            try
            {
                // Files and folders need different move calls.
                if (fileObject.IsFolder)
                {
                    Directory.Move(source, target);
                }
                else
                {
                    File.Move(source, target);
                }
            }
            catch (Exception ex)
            {
                FileOperationErrorHandler.HandleException(ex, "Rename", source);
            }
        }

        /// <summary>
        /// Keyboard routing for the current selection: Space or Ctrl+M marks, Del deletes, F2
        /// renames, Ctrl+C/X/V copy/cut/paste, Enter opens.
        /// </summary>
        public void HandlePreviewKeyDown(FileObjectCollection fileObjects, KeyEventArgs e)
        {
            // Space counts with any modifiers, M only with Ctrl alone.
            if (e.Key == Key.Space || (e.Key == Key.M && e.KeyboardDevice.Modifiers == ModifierKeys.Control))
            {
                // Marks when any item is unmarked, otherwise unmarks all.
                MarkRows(fileObjects, fileObjects?.Any(p => p.Marked != true) ?? false);
                e.Handled = true;
            }
            else if (e.Key == Key.Delete)
            {
                Shell_Delete(fileObjects);
                e.Handled = true;
            }
            else if (e.Key == Key.F2)
            {
                // Renames the active list's selected item, not fileObjects.
                GetActiveFilesControl()?.StartInplaceRenameForSelectedItem();
                e.Handled = true;
            }
            else if (e.Key == Key.C && e.KeyboardDevice.Modifiers == ModifierKeys.Control)
            {
                Shell_Copy(fileObjects);
                e.Handled = true;
            }
            else if (e.Key == Key.X && e.KeyboardDevice.Modifiers == ModifierKeys.Control)
            {
                Shell_Cut(fileObjects);
                e.Handled = true;
            }
            else if (e.Key == Key.V && e.KeyboardDevice.Modifiers == ModifierKeys.Control)
            {
                // Paste ignores fileObjects and targets the folder shown.
                Shell_Paste();
                e.Handled = true;
            }
        }

        #endregion

        #region Marks and duplicates

        public void MarkAllRows(SortKeepingDataGrid dataGrid, bool mark)
        {
            // A null grid gives null rows, which MarkRows ignores.
            MarkRows(dataGrid?.Items, mark);
        }

        /// <summary>
        /// Marks -- or, <paramref name="mark"/> false, unmarks -- the given rows: files and
        /// folders, and file type rows with every file of their type.
        /// </summary>
        public void MarkRows(IEnumerable rows, bool mark)
        {
            if (rows == null)
            {
                return;
            }

            using (new WaitCursor())
            {
                // The rows are copied to a list first, so the loop does not enumerate the live
                // collection while rows are marked.
                foreach (object row in rows.Cast<object>().ToList())
                {
                    // Rows of any other type are skipped.
                    if (row is FileObject file)
                    {
                        file.Marked = mark;
                    }
                    else if (row is FileObjectType type)
                    {
                        type.Marked = mark;
                    }
                }
            }

            // The status bar and headers are updated once after all rows, not per row.
            MainWindow.Instance?.UpdateContent(UpdateContentFlags.StatusBar | UpdateContentFlags.MarkAllHeaders);
        }

        /// <summary>
        /// Shows the duplicates page and starts the search in the folder shown; its scan must have
        /// finished.
        /// </summary>
        public void FindDuplicates()
        {
            var folder = SelectedFolder;
            // The tab switches even when no folder is shown.
            SelectedTab = FolderNavigation.TabItemType.Duplicates;
            if (folder == null)
            {
                return;
            }

            folder.AnalyzeDuplicates = true;
            // Reading the duplicates of an analysed folder starts the search.
            _ = folder.Duplicates;
            DuplicatesListControl.UpdateDataContext();
        }

        public void Menu_MarkAllDuplicates_Click(object sender, RoutedEventArgs e)
        {
            SelectedFolder?.MarkAllDuplicates(null, true);
            MainWindow.Instance?.UpdateContent(UpdateContentFlags.StatusBar | UpdateContentFlags.MarkAllHeaders);
        }

        public void Menu_MarkAllOriginals_Click(object sender, RoutedEventArgs e)
        {
            SelectedFolder?.MarkAllDuplicates(true, null);
            MainWindow.Instance?.UpdateContent(UpdateContentFlags.StatusBar | UpdateContentFlags.MarkAllHeaders);
        }

        public void Menu_BatchProcessing_Delete_OnClick(object sender, RoutedEventArgs e)
        {
            Shell_Delete(FileObject.GetMarkedDeletableFiles());
        }

        #endregion

        #region Context menus

        /// <summary>
        /// The row is selected before the menu is built, so the commands act on it.
        /// </summary>
        public void DataGridRow_MouseRightButtonUp(SortKeepingDataGrid dataGrid, ContextMenuType contextMenuType, object sender, MouseButtonEventArgs e)
        {
            if (dataGrid is null || sender is not DataGridRow row)
            {
                return;
            }

            // Selection and source are set first so that GridSelection and the Allowed checks see
            // this row.
            row.IsSelected = true;
            SelectedFolderSource = SelectedFolderSourceType.DataGrid;

            // File type rows get only the mark items.
            if (contextMenuType == ContextMenuType.DataGridRow_FileTypeStats)
            {
                if (row.DataContext is FileObjectType fileObjectType)
                {
                    row.ContextMenu = GetContextMenuForMarks(fileObjectType);
                }
            }
            else if (row.DataContext is FileObject fileObject)
            {
                row.ContextMenu = GetContextMenu(contextMenuType, new FileObjectCollection { fileObject });
            }
        }

        /// <summary>
        /// A DataGrid menu works on the folder shown. Every other type needs a collection whose
        /// first element drives the menu.
        /// </summary>
        public ContextMenu GetContextMenu(ContextMenuType contextMenuType, FileObjectCollection fileObjects)
        {
            // Here fileObjects is not used and may be null.
            if (contextMenuType == ContextMenuType.DataGrid)
            {
                return GetContextMenuForDataGrid(SelectedFolder);
            }

            // Only the first item decides which items are shown and enabled; the grid commands
            // then act on the whole selection.
            FileObject first = fileObjects?.FirstOrDefault();
            if (first == null)
            {
                return null;
            }

            return contextMenuType switch
            {
                ContextMenuType.DataGridRow_FileTypeStats => GetContextMenuForMarks(first),
                ContextMenuType.DataGridRow => GetContextMenuForFile(first, withPaste: true),
                ContextMenuType.DataGridRow_FilteredFiles => GetContextMenuForFile(first, withPaste: false),
                ContextMenuType.DataGridRow_Duplicates => GetContextMenuForDuplicate(first),
                ContextMenuType.TreeView => GetContextMenuForTreeViewItem(first),
                ContextMenuType.TreeMap => GetContextMenuForTreeMapItem(first),
                _ => null
            };
        }

        private static MenuItem CreateMenuItem(string header, RoutedEventHandler click, bool enabled = true)
        {
            var menuItem = new MenuItem { Header = header, IsEnabled = enabled };
            menuItem.Click += click;
            return menuItem;
        }

        /// <summary>
        /// Null gives an empty collection, so the commands find nothing to act on instead of null.
        /// </summary>
        private static FileObjectCollection Single(FileObject fileObject) => fileObject == null ? new FileObjectCollection() : new FileObjectCollection { fileObject };

        /// <summary>
        /// Without a grid there is no selection, so the result is empty rather than null.
        /// </summary>
        private FileObjectCollection GridSelection => SelectedDataGrid?.SelectedItemsClean ?? new FileObjectCollection();

        private ContextMenu GetContextMenuForDataGrid(FileObject selectedFolder)
        {
            var contextMenu = new ContextMenu();
            contextMenu.Items.Add(CreateMenuItem(Properties.Resources.Menu_Explore, (_, _) => Explore(selectedFolder), selectedFolder != null));
            contextMenu.Items.Add(new Separator());
            contextMenu.Items.Add(CreateMenuItem(Properties.Resources.Menu_Paste, (_, _) => Shell_Paste(), IsPasteAllowed));
            contextMenu.Items.Add(CreateMenuItem(Properties.Resources.Menu_Edit_NewFolder, (_, _) => Shell_NewFolder(), IsNewFolderAllowed));
            return contextMenu;
        }

        /// <summary>
        /// True shows only Unmark, false only Mark, and null shows both. The rows are read when the
        /// item is clicked, not when the menu is built.
        /// </summary>
        private void AddMarkItems(ContextMenu contextMenu, bool? marked, Func<IEnumerable> rows)
        {
            if (marked != true)
            {
                contextMenu.Items.Add(CreateMenuItem(Properties.Resources.Menu_Mark, (_, _) => MarkRows(rows(), true)));
            }

            if (marked != false)
            {
                contextMenu.Items.Add(CreateMenuItem(Properties.Resources.Menu_Unmark, (_, _) => MarkRows(rows(), false)));
            }
        }

        private ContextMenu GetContextMenuForMarks(object row)
        {
            var contextMenu = new ContextMenu();
            bool? marked = row is FileObjectType type ? type.Marked : (row as FileObject)?.Marked;
            // Falls back to the clicked row alone when no grid is selected.
            AddMarkItems(contextMenu, marked, () => SelectedDataGrid?.SelectedItems ?? new[] { row });
            return contextMenu;
        }

        private ContextMenu GetContextMenuForFile(FileObject fileObject, bool withPaste)
        {
            var contextMenu = new ContextMenu();
            contextMenu.Items.Add(CreateMenuItem(Properties.Resources.Menu_Open, (_, _) => OpenFileOrFolderInList(fileObject, SelectedFolderSourceType.DataGrid), fileObject != null));
            // Explore is enabled only when IsReadOnly is false; a null object disables it.
            contextMenu.Items.Add(CreateMenuItem(Properties.Resources.Menu_Explore, (_, _) => Explore(fileObject), fileObject?.IsReadOnly == false));

            // The "or" belongs to the pattern, so withPaste applies to folders and volumes alike:
            // only the full row menu offers Analyze.
            if (withPaste && fileObject is { IsFolder: true } or { IsVolume: true })
            {
                contextMenu.Items.Add(new Separator());
                contextMenu.Items.Add(CreateMenuItem(Properties.Resources.Menu_Analyze, (_, _) => MainWindow.Instance?.StartScan(fileObject, true)));
            }

            contextMenu.Items.Add(new Separator());
            // The mark state comes from the clicked row, but the command acts on the whole grid
            // selection.
            AddMarkItems(contextMenu, fileObject?.Marked, () => GridSelection);

            contextMenu.Items.Add(new Separator());
            contextMenu.Items.Add(CreateMenuItem(Properties.Resources.Menu_Copy, (_, _) => Shell_Copy(GridSelection), fileObject?.IsCopyAllowed == true));
            contextMenu.Items.Add(CreateMenuItem(Properties.Resources.Menu_Cut, (_, _) => Shell_Cut(GridSelection), fileObject?.IsCutAllowed == true));
            if (withPaste)
            {
                contextMenu.Items.Add(CreateMenuItem(Properties.Resources.Menu_Paste, (_, _) => Shell_Paste(), IsPasteAllowed));
            }

            // Rename is left out rather than shown disabled.
            if (fileObject?.IsRenameAllowed == true)
            {
                contextMenu.Items.Add(CreateMenuItem(Properties.Resources.Menu_Edit_Rename, (_, _) => GetActiveFilesControl()?.StartInplaceRenameForSelectedItem()));
            }

            contextMenu.Items.Add(new Separator());
            contextMenu.Items.Add(CreateMenuItem(Properties.Resources.Menu_Edit_Delete, (_, _) => Shell_Delete(GridSelection), fileObject?.IsDeleteAllowed == true));

            if (withPaste && fileObject?.IsNewFolderAllowed == true)
            {
                // Whether it appears depends on the clicked row; whether it is enabled depends on
                // the folder shown.
                contextMenu.Items.Add(CreateMenuItem(Properties.Resources.Menu_Edit_NewFolder, (_, _) => Shell_NewFolder(), IsNewFolderAllowed));
            }

            if (fileObject?.IsPropertiesAllowed == true)
            {
                contextMenu.Items.Add(new Separator());
                contextMenu.Items.Add(CreateMenuItem(Properties.Resources.Menu_Edit_Properties, (_, _) => Shell_Properties(GridSelection)));
            }

            return contextMenu;
        }

        private ContextMenu GetContextMenuForDuplicate(FileObject fileObject)
        {
            var contextMenu = new ContextMenu();
            // Unlike the file menu, Open is disabled here for read-only objects.
            contextMenu.Items.Add(CreateMenuItem(Properties.Resources.Menu_Open, (_, _) => OpenFileOrFolderInList(fileObject, SelectedFolderSourceType.DataGrid), fileObject?.IsReadOnly == false));
            contextMenu.Items.Add(CreateMenuItem(Properties.Resources.Menu_Explore, (_, _) => Explore(fileObject), fileObject?.IsReadOnly == false));

            contextMenu.Items.Add(new Separator());
            AddMarkItems(contextMenu, fileObject?.Marked, () => GridSelection);

            contextMenu.Items.Add(new Separator());
            contextMenu.Items.Add(CreateMenuItem(Properties.Resources.Menu_BatchProcessing_MarkAllDuplicateFiles, Menu_MarkAllDuplicates_Click));
            contextMenu.Items.Add(CreateMenuItem(Properties.Resources.Menu_BatchProcessing_MarkAllOriginalFiles, Menu_MarkAllOriginals_Click));
            // Batch delete appears only when marked deletable files exist.
            if (FileObject.MarkedDeletableCount > 0)
            {
                contextMenu.Items.Add(new Separator());
                contextMenu.Items.Add(CreateMenuItem(Properties.Resources.Menu_BatchProcessing_Delete, Menu_BatchProcessing_Delete_OnClick));
            }

            if (fileObject?.IsPropertiesAllowed == true)
            {
                contextMenu.Items.Add(new Separator());
                contextMenu.Items.Add(CreateMenuItem(Properties.Resources.Menu_Edit_Properties, (_, _) => Shell_Properties(Single(fileObject))));
            }

            return contextMenu;
        }

        private ContextMenu GetContextMenuForTreeViewItem(FileObject fileObject)
        {
            var contextMenu = new ContextMenu();
            // The state is read when the menu is built, and the click toggles from that value.
            bool isExpanded = DiskStatTree.IsSelectedItemExpanded == true;
            contextMenu.Items.Add(CreateMenuItem(isExpanded ? Properties.Resources.Menu_Collapse : Properties.Resources.Menu_Expand,
                (_, _) => DiskStatTree.IsSelectedItemExpanded = !isExpanded, fileObject?.HasSubFolders == true));
            contextMenu.Items.Add(CreateMenuItem(Properties.Resources.Menu_Explore, (_, _) => Explore(fileObject), fileObject is { IsReadOnly: false } && (fileObject.IsFolder || fileObject.IsVolume)));

            // Sub roots get Analyze too, even when they are neither folder nor volume.
            if (fileObject is { IsFolder: true } or { IsVolume: true } || fileObject?.IsSubRoot == true)
            {
                contextMenu.Items.Add(new Separator());
                contextMenu.Items.Add(CreateMenuItem(Properties.Resources.Menu_Analyze, (_, _) => MainWindow.Instance?.StartScan(fileObject, true)));
            }

            contextMenu.Items.Add(new Separator());
            // Tree menu commands act on the clicked item alone, not on a selection.
            AddMarkItems(contextMenu, fileObject?.Marked, () => Single(fileObject));

            contextMenu.Items.Add(new Separator());
            contextMenu.Items.Add(CreateMenuItem(Properties.Resources.Menu_Copy, (_, _) => Shell_Copy(Single(fileObject)), fileObject?.IsCopyAllowed == true));
            contextMenu.Items.Add(CreateMenuItem(Properties.Resources.Menu_Cut, (_, _) => Shell_Cut(Single(fileObject)), fileObject?.IsCutAllowed == true));
            // Paste and new folder target the folder shown, not the clicked tree item.
            contextMenu.Items.Add(CreateMenuItem(Properties.Resources.Menu_Paste, (_, _) => Shell_Paste(), IsPasteAllowed));
            contextMenu.Items.Add(new Separator());
            contextMenu.Items.Add(CreateMenuItem(Properties.Resources.Menu_Edit_Delete, (_, _) => Shell_Delete(Single(fileObject)), fileObject?.IsDeleteAllowed == true));
            contextMenu.Items.Add(CreateMenuItem(Properties.Resources.Menu_Edit_NewFolder, (_, _) => Shell_NewFolder(), IsNewFolderAllowed));

            if (fileObject?.IsPropertiesAllowed == true)
            {
                contextMenu.Items.Add(new Separator());
                contextMenu.Items.Add(CreateMenuItem(Properties.Resources.Menu_Edit_Properties, (_, _) => Shell_Properties(Single(fileObject))));
            }

            return contextMenu;
        }

        private ContextMenu GetContextMenuForTreeMapItem(FileObject fileObject)
        {
            var contextMenu = new ContextMenu();
            contextMenu.Items.Add(CreateMenuItem(Properties.Resources.Menu_Open, (_, _) => OpenFileOrFolderInList(fileObject, SelectedFolderSourceType.TreeMap), fileObject != null));
            contextMenu.Items.Add(CreateMenuItem(Properties.Resources.Menu_Explore, (_, _) => Explore(fileObject), fileObject?.IsReadOnly == false));
            contextMenu.Items.Add(new Separator());
            AddMarkItems(contextMenu, fileObject?.Marked, () => Single(fileObject));
            contextMenu.Items.Add(new Separator());
            contextMenu.Items.Add(CreateMenuItem(Properties.Resources.Menu_Copy, (_, _) => Shell_Copy(Single(fileObject)), fileObject?.IsCopyAllowed == true));
            contextMenu.Items.Add(CreateMenuItem(Properties.Resources.Menu_Cut, (_, _) => Shell_Cut(Single(fileObject)), fileObject?.IsCutAllowed == true));
            // The tree map menu offers no paste, rename or new folder.
            contextMenu.Items.Add(CreateMenuItem(Properties.Resources.Menu_Edit_Delete, (_, _) => Shell_Delete(Single(fileObject)), fileObject?.IsDeleteAllowed == true));
            if (fileObject?.IsPropertiesAllowed == true)
            {
                contextMenu.Items.Add(new Separator());
                contextMenu.Items.Add(CreateMenuItem(Properties.Resources.Menu_Edit_Properties, (_, _) => Shell_Properties(Single(fileObject))));
            }

            return contextMenu;
        }

        /// <summary>
        /// Opens the folder, or the folder of a file, in Explorer.
        /// </summary>
        private static void Explore(FileObject fileObject)
        {
            if (fileObject?.FullPath == null)
            {
                return;
            }

            // For a file, its folder opens; the file itself is not selected there.
            var directory = fileObject.IsFile ? Path.GetDirectoryName(fileObject.FullPath) : fileObject.FullPath;
            // A folder removed since the scan makes this do nothing.
            if (directory is not null && Directory.Exists(directory))
            {
                try
                {
                    Process.Start(new ProcessStartInfo(directory) { UseShellExecute = true });
                }
                catch (Exception exception)
                {
                    // A failure to start the shell is logged and swallowed so that a menu click
                    // never throws.
                    Log?.Error("Content.Explore", exception);
                }
            }
        }

        #endregion
    }
}
