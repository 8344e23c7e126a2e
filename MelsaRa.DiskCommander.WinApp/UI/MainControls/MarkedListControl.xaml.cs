/*
 * Lists the marked set in a grid, either as the marked entries themselves or, with AsFiles on, as
 * the files those entries cover among the loaded descendants. The constructor finds toolbar
 * buttons in the header by tag, wires their click handlers and collects them in _commands.
 * UpdateToolbarCommands then enables each one from static checks on the marked set and on scan
 * state, and it reruns whenever the data context or the mark-all box updates. Batch copy and move
 * ask for a target folder and run the operation through FileOperationErrorHandler. The static
 * members can be called without an instance of the control.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MelsaRa.DiskCommander.WinApp.Logic;
using MelsaRa.DiskCommander.WinApp.Logic.Marking;
using MelsaRa.DiskCommander.WinApp.Main;
using Microsoft.Win32;
using MelsaRa.DiskCommander.WinApp.Properties;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Base.Support;
using MelsaRa.Shared.Lib.UI.Controls.Toolbar;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support;

namespace MelsaRa.DiskCommander.WinApp.UI.MainControls
{
    public partial class MarkedListControl : BaseFilesControl
    {
        #region "Members"

        // The toolbar commands kept for enable/disable updates (Tag + Control).
        private readonly List<Control> _commands = new List<Control>();

        // Checkable "as files" toggle.
        private ToolbarToggleButton _asFilesToggle;

        // Confirm before materializing an "as files" set larger than this.
        internal const long AsFilesAskAbove = 100000;

        #endregion

        protected override IEnumerable GetFileObjectCollection(IEnumerable fileObjectCollection)
        {
            // No trimming, so every entry given to the grid is shown.
            return fileObjectCollection;
        }

        public MarkedListControl()
        {
            InitializeComponent();
            SortKeepingDataGrid = DataGrid;
            MarkAllCheckBox = DataGrid_MarkAllCheckBox;

            // The list can hold thousands of rows: recycle containers
            // instead of realizing one per entry.
            SortKeepingDataGrid.ReusesRows = true;

            InitializeInplaceRenameSupport();

            // Attaching comes before the first update so that every button found gets an initial
            // enabled state. A button missing from the header is never wired or toggled.
            AttachToolbarCommands();
            UpdateToolbarCommands();
        }

        private void AttachToolbarCommands()
        {
            // Only an element that is found under the tag and is a ToolbarButton gets the handler
            // and is added to _commands; anything else is skipped silently.
            void Attach(string tag, RoutedEventHandler handler)
            {
                if (MainControlHeader.TryGetContextualElement(tag, out FrameworkElement element)
                    && element is ToolbarButton button)
                {
                    button.Click += handler;
                    _commands.Add(button);
                }
            }

            Attach("BatchCopyButton", BatchCopyButton_Click);
            Attach("BatchMoveButton", BatchMoveButton_Click);
            Attach("BatchDeleteButton", BatchDeleteButton_Click);
            Attach("UnmarkAllButton", UnmarkAllButton_Click);

            // The toggle is wired separately and kept in _asFilesToggle so that ShowAsFiles can
            // set its checked state.
            if (MainControlHeader.TryGetContextualElement("AsFilesToggle", out FrameworkElement asFilesElement)
                && asFilesElement is ToolbarToggleButton toggle)
            {
                _asFilesToggle = toggle;
                toggle.Click += AsFilesToggle_Click;
                _commands.Add(toggle);
            }
        }

        private void DataGridRow_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            MainWindow.Instance?.DiskCommanderContent.Menus.DataGridRow_MouseRightButtonUp(
                SortKeepingDataGrid,
                UI.ContextMenus.ContextMenuType.DataGridRow_FilteredFiles,
                sender,
                e);
        }

        public override void UpdateDataContext()
        {
            // "As files": the set's files, however many folders they cover. Off (or nothing marked):
            // the entries themselves.
            SetItemSource(AsFiles && FileObject.MarkedCount > 0L
                    ? MarkedFiles()
                    : FileObject.MarkedFileObjects,
                0,
                ListSortDirection.Ascending,
                -1,
                ListSortDirection.Ascending);
            // Passes true when the marked count is zero or below.
            ScanProgressControl.UpdateVisibility(FileObject.MarkedCount <= 0L);
            UpdateToolbarCommands();
        }

        #region "Files view"

        // Off by default: the list shows entries. On: the files those entries cover.
        internal bool AsFiles { get; private set; }

        // The marked set as the files it covers: only the files among the loaded descendants.
        private static FileObjectCollection MarkedFiles()
        {
            // A new collection is built on each call. Folders whose descendants aren't loaded
            // contribute no files, and folder entries are dropped by the IsFile filter.
            return new FileObjectCollection(
                MarkedSet.Instance.ExpandToLoadedDescendantsList().Where(f => f.IsFile));
        }

        private void AsFilesToggle_Click(object sender, RoutedEventArgs e)
        {
            ShowAsFiles(!AsFiles, true);
        }

        internal void ShowAsFiles(bool asFiles, bool ask)
        {
            // The confirmation runs only when switching on with ask set, so a call with ask false
            // switches on without any prompt.
            if (asFiles && ask)
            {
                // Ask before listing very many files.
                MarkedSetStatistics stats = MarkedSet.Instance.GetStatistics();
                // The limit is strict: 100000 covered files don't prompt, while 150000 do. Any
                // answer other than Yes keeps the entries view.
                if (stats.CoveredFiles > AsFilesAskAbove
                    && MessageBoxEx.Show(
                           string.Format(System.Globalization.CultureInfo.CurrentCulture,
                               Properties.Resources.MarkedFiles_AsFiles_Many,
                               stats.CoveredFiles),
                           Properties.Resources.ApplicationName,
                           MessageBoxButton.YesNo,
                           MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    asFiles = false;
                }
                else if (stats.SizeIsMinimum)
                {
                    // Not fully analyzed yet.
                    MessageBoxEx.Show(
                        Properties.Resources.MarkedFiles_AsFiles_NotAnalyzed,
                        Properties.Resources.ApplicationName,
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
            }

            // The state is set after the dialogs so a refused prompt wins. The toggle's IsChecked
            // is then resynced, which unchecks it again when the user declined.
            AsFiles = asFiles;
            if (_asFilesToggle != null)
            {
                _asFilesToggle.IsChecked = asFiles;
            }
            UpdateDataContext();
        }

        public override void UpdateMarkAllCheckBox()
        {
            // Refreshing the toolbar after the base update keeps the commands in step with mark
            // changes.
            base.UpdateMarkAllCheckBox();
            UpdateToolbarCommands();
        }

        #endregion

        #region "Batch actions"

        // The main window's Content hub, once the window exists.
        private Content DiskCommanderContent
        {
            get { return MainWindow.Instance?.DiskCommanderContent; }
        }

        private void UpdateToolbarCommands()
        {
            // Computed once for the buttons that share the general check.
            bool actable = CanActOnMarkedSet;
            foreach (Control c in _commands)
            {
                bool enabled;
                // Dispatches on the control's Tag string. Any tag not listed here, such as
                // UnmarkAllButton or AsFilesToggle, falls to the general CanActOnMarkedSet check.
                switch (c.Tag as string)
                {
                    case "BatchCopyButton":
                        enabled = CanCopyMarkedSet;
                        break;
                    case "BatchMoveButton":
                        enabled = CanMoveMarkedSet;
                        break;
                    case "BatchDeleteButton":
                        enabled = CanDeleteMarkedSet;
                        break;
                    default:
                        enabled = actable;
                        break;
                }
                c.IsEnabled = enabled;
            }
        }

        // Acting needs marked entries and no scan running or scheduled.
        internal static bool CanActOnMarkedSet
            => !FileObject.IsAnyScanRunningOrScheduled && FileObject.MarkedCount > 0L;

        internal static async Task ExportMarkedPathsAsync()
            => await Logic.ScrExport.ScrExport.ExportMarkedFilesAsync();

        private void BatchCopyButton_Click(object sender, RoutedEventArgs e)
        {
            // Offers the current pane's folder as the starting point. That path is null when there
            // is no pane or folder.
            CopyMarkedTo(Window.GetWindow(this), ContentPane.Of(this)?.Folder?.FullPath);
        }

        private void BatchMoveButton_Click(object sender, RoutedEventArgs e)
        {
            MoveMarkedTo(Window.GetWindow(this), ContentPane.Of(this)?.Folder?.FullPath);
        }

        internal static void CopyMarkedTo(Window owner, string offered)
        {
            // A null result means the user cancelled, and nothing runs.
            string targetPath = AskForTargetFolder(owner, offered);
            if (targetPath == null)
            {
                return;
            }
            FileOperationErrorHandler.Run(
                () => FileOperations.CopyMarked(targetPath),
                targetPath);
        }

        internal static void MoveMarkedTo(Window owner, string offered)
        {
            string targetPath = AskForTargetFolder(owner, offered);
            if (targetPath == null)
            {
                return;
            }
            FileOperationErrorHandler.Run(
                () => FileOperations.MoveMarked(targetPath),
                targetPath);
        }

        /// <summary>
        /// Move and delete build on this check, which adds the read-only test on top of
        /// CanActOnMarkedSet. Copy uses only CanActOnMarkedSet.
        /// </summary>
        internal static bool CanChangeMarkedSet
            => CanActOnMarkedSet && !FileObject.IsAnyItemReadOnly;

        // Volumes, subroots and roots are not copied.
        internal static bool CanCopyMarkedSet
            => CanActOnMarkedSet
                && MarkedEntriesAll(f => !f.IsVolume && !f.IsSubRoot && !f.IsRoot);

        internal static bool CanMoveMarkedSet
            => CanChangeMarkedSet && MarkedEntriesAll(f => f.IsCutAllowed);

        internal static bool CanDeleteMarkedSet
            => CanChangeMarkedSet && MarkedEntriesAll(f => f.IsDeleteAllowed);

        private static bool MarkedEntriesAll(Func<FileObject, bool> allowed)
        {
            // All is true for an empty set, but each caller puts CanActOnMarkedSet first. That
            // check needs MarkedCount above zero, and the && skips this walk when it fails.
            return MarkedSet.Instance.Items.All(allowed);
        }

        // Recovery environment: our own folder picker. Otherwise the shell folder dialog,
        // falling back to the picker if it fails.
        private static string AskForTargetFolder(Window owner, string current)
        {
            // In the recovery environment the own picker is used outright, and the shell dialog is
            // never tried.
            if (RecoveryEnvironment.AmIRecoveryEnvironment)
            {
                return Dialogs.FolderPickerDialog.Ask(owner, current);
            }
            var dialog = new OpenFolderDialog();
            // A null or empty path leaves the dialog's start folder at its default.
            if (!string.IsNullOrEmpty(current))
            {
                try
                {
                    // An exception from setting the start folder is swallowed, and the dialog
                    // still opens.
                    dialog.InitialDirectory = current;
                }
                catch
                {
                    // Stale path: the dialog opens where it pleases.
                }
            }
            try
            {
                // ShowDialog returns a nullable bool, and only true yields a folder. Cancel or
                // close returns null.
                return dialog.ShowDialog(owner) == true ? dialog.FolderName : null;
            }
            catch (System.Exception ex)
            {
                // A failing shell dialog is logged and replaced by the own picker, so callers
                // still get a path or null.
                Internals.Log?.Error("MarkedListControl: shell folder dialog failed: " + ex.Message);
                return Dialogs.FolderPickerDialog.Ask(owner, current);
            }
        }

        private void BatchDeleteButton_Click(object sender, RoutedEventArgs e)

        {
            // Nothing happens while the main window's Content isn't available.
            DiskCommanderContent?.Files.Delete(FileObjectCollection.GetMarkedFiles(true));
        }

        private static Task<string> BuildMarkedPathsTextAsync()
        {
            // The text is built on the thread pool, one path per line joined with
            // Environment.NewLine, so a large marked set doesn't hold up the caller.
            return Task.Run(() => string.Join(
                Environment.NewLine,
                FileObjectCollection.GetPathsOfMarkedFiles(false)));
        }

        internal static async Task CopyMarkedPathsToClipboardAsync()
        {
            // Waits for the text first and then copies it to the clipboard.
            await MelsaRa.Shared.Lib.UI.Support.ClipboardEx.CopyTo(await BuildMarkedPathsTextAsync(), true);
        }

        private void UnmarkAllButton_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing until the main window exists.
            DiskCommanderContent?.UnmarkEverything();

        }

        protected override bool ShouldClearVisualDataOnDataContextChange(FileObject newFileObject)
        {
            // The visuals are cleared when the new object has no marked files, and newFileObject
            // is dereferenced, so it must not be null.
            return !newFileObject.HasMarkedFiles;
        }

        #endregion
    }
}
