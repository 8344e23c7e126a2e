using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.DiskCommander.WinApp.Helpers;
using MelsaRa.DiskCommander.WinApp.Logic.Navigation;
using MelsaRa.DiskCommander.WinApp.Logic.Results;
using MelsaRa.DiskCommander.WinApp.Logic.Scan;
using MelsaRa.DiskCommander.WinApp.Main;
using static MelsaRa.DiskCommander.WinApp.Main.Content;
using MelsaRa.DiskCommander.WinApp.UI.Controls;
using MelsaRa.DiskCommander.WinApp.ViewModels;

namespace MelsaRa.DiskCommander.WinApp.UI.MainControls
{
    /// <summary>
    /// The "Open Files" wizard page: which processes hold the scoped folder.
    /// </summary>
    public partial class OpenFilesControl : UserControl, IRowFilterablePage
    {
        private const int MaxListedUninspectedNames = 5;

        private readonly OpenFilesViewModel _viewModel;
        private OpenFilesResult _result;
        private FileObject _currentFileObject;
        private bool _wasScanAborted;
        private bool _hasResult;
        private IReadOnlyList<OpenFileVM> _shownRows;

        /// <summary>Processes whose handles couldn't be inspected — listed in a note above the grid.</summary>
        private IReadOnlyList<UninspectedProcess> _uninspected = Array.Empty<UninspectedProcess>();

        /// <summary>Raised after the view has been rendered from the current result.</summary>
        internal event EventHandler Rendered;

        #region Result lifecycle

        // NOTE: The Open Files page is ONE shared view that rebinds per scope — the main window keeps
        // a single instance and points it at another location when the user switches folders. The
        // per-scope OpenFilesResults are cached in Results, so one location's submit never cancels a
        // sibling's scan or gets handed that sibling's rows.

        /// <summary>The store's result for the scope this view is currently showing, or <c>null</c>.</summary>
        internal OpenFilesResult Result => _result;

        public OpenFilesViewModel ViewModel => _viewModel;

        private void Result_Changed(object sender, EventArgs e)
        {
            // Only the bound result may re-render this view; a notification from a result this
            // view was rebound away from is ignored, so it can never paint another scope's rows.
            if (!ReferenceEquals(sender, _result))
            {
                return;
            }

            Render();
        }

        /// <summary>
        /// Shows the scope at <paramref name="fileObject"/> — its cached outcome if its scan has been
        /// scheduled (rebinding with no scan), otherwise <c>null</c>.
        /// </summary>
        public void UpdateDataContext(FileObject? fileObject)
        {
            ResultPage page = fileObject == null
                ? null
                : MainWindow.Instance?.Results.Find(ResultKind.FilesInUse, fileObject, ResultParameters.None);

            Show(page, fileObject);
        }

        /// <summary>Rebinds to the scope at <paramref name="location"/> with <paramref name="page"/>'s outcome, or unbinds when <paramref name="page"/> is <c>null</c>.</summary>
        internal void Show(ResultPage? page, FileObject? location)
        {
            OpenFilesResult result = page == null ? null : OpenFilesResult.For(page);

            // The handler moves only when the result instance changes, so calling Show again with
            // the same page never subscribes twice and never fires Render twice per change.
            if (!ReferenceEquals(result, _result))
            {
                if (_result != null)
                {
                    _result.Changed -= Result_Changed;
                }

                _result = result;

                if (_result != null)
                {
                    _result.Changed += Result_Changed;
                }
            }

            // The page's own location wins over the passed one, so the view describes the scope
            // that the cached result actually belongs to.
            _currentFileObject = page?.Location ?? location;
            Render();
        }

        #endregion

        /// <summary>
        /// Submits the "files in use" scan for the page's location. Only meaningful for regular
        /// files or a directory; a no-op for virtual-disk containers (those carry the
        /// "not applicable here" note from <see cref="UpdateVisuals"/>).
        /// </summary>
        public void StartScan()
        {
            if (_currentFileObject is not null && IsVirtualDisk(_currentFileObject))
            {
                return;
            }

            // Borrow the cached ResultPage when there is one (switch-back); otherwise submit it.
            ResultPage page = _result?.Page ?? MainWindow.Instance?.Results.Start(
                ResultKind.FilesInUse,
                _currentFileObject,
                ResultParameters.None);

            // No main window, or a start that yields no page, leaves the view as it was; nothing
            // is bound and no scan runs.
            if (page is null)
            {
                return;
            }

            // Binding happens before Run, so the Changed notifications raised by the scan already
            // reach Result_Changed.
            Show(page, _currentFileObject);
            OpenFilesResult.For(page).Run();
        }

        /// <summary>
        /// Silently reruns the scan — the toolbar and context-menu Refresh. The previous rows
        /// stay on screen until the new outcome notifies (no blank-and-rebuild); an unchanged
        /// outcome updates nothing.
        /// </summary>
        public Task RefreshOpenFiles() => _result?.RunAsync() ?? Task.CompletedTask;

        #region Menu

        internal sealed record OpenFilesMenuVerbs(
            Action<OpenFileVM> CopyPath,
            Action<OpenFileVM> OpenFolder,
            Action<OpenFileVM> KillProcess,
            Func<Task> Refresh);

        // Selection moves onto a right-clicked row when it isn't part of the current selection —
        // so the menu (and its single-row commands) always act on the row you clicked, never a
        // stale selection elsewhere. A right-click inside an existing selection keeps it.
        internal static void SelectForMenu(DataGrid grid, object item)
        {
            // Checking membership first keeps a multi-row selection when the click lands inside
            // it.
            if (!grid.SelectedItems.Contains(item))
            {
                grid.SelectedItems.Clear();
                grid.SelectedItem = item;
            }
        }

        // Context menu for one "files in use" row: copy the full path, reveal the containing
        // folder, refresh, or kill the blocking process. Single-row actions act on the acted-on
        // row — DataGridRow_MouseRightButtonUp moves the selection onto it (SelectForMenu) before
        // assigning this menu, so last-row-wins matches the row you right-clicked.
        internal static ContextMenu CreateOpenFilesContextMenu(OpenFileVM file, OpenFilesMenuVerbs verbs)
        {
            var menu = new ContextMenu();

            var copyPathItem = new MenuItem { Header = Properties.Resources.OpenFiles_CopyPath };
            copyPathItem.Click += (s, e) => verbs.CopyPath(file);
            menu.Items.Add(copyPathItem);

            var openFolderItem = new MenuItem { Header = Properties.Resources.OpenFiles_OpenContainingFolder };
            openFolderItem.Click += (s, e) => verbs.OpenFolder(file);
            menu.Items.Add(openFolderItem);

            menu.Items.Add(new Separator());

            var killProcessItem = new MenuItem { Header = Properties.Resources.OpenFiles_KillProcess };
            killProcessItem.Click += (s, e) => verbs.KillProcess(file);
            menu.Items.Add(killProcessItem);

            menu.Items.Add(new Separator());

            var refreshItem = new MenuItem { Header = Properties.Resources.OpenFiles_Refresh };
            // Refresh is awaited inside the handler, so a fault from the rescan surfaces on the UI
            // thread rather than being lost.
            refreshItem.Click += async (s, e) => await verbs.Refresh();
            menu.Items.Add(refreshItem);

            return menu;
        }

        // Fire-and-forget refresh after a process kill — the list is immediately stale, so
        // re-scan. Any failure is surfaced by the scan itself, not reported here.
        private async void RefreshQuietly()
        {
            try
            {
                await RefreshOpenFiles();
            }
            catch
            {
                // Re-scan is best-effort after an action.
            }
        }

        private void KillProcess(int processId, string processName)
        {
            try
            {
                MessageBoxResult result = MessageBoxEx.Show(
                    string.Format(Properties.Resources.OpenFilesControl_KillProcess_Msg, processName, processId),
                    Properties.Resources.OpenFilesControl_KillProcess_Title,
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                if (result == MessageBoxResult.Yes)
                {
                    // GetProcessById throws ArgumentException when the PID no longer exists; that
                    // lands in the "not found" branch below, which still rescans since the list is
                    // stale.
                    Process.GetProcessById(processId).Kill();

                    // The confirmation is shown before the rescan, so the stale row stays visible
                    // until the user dismisses it.
                    MessageBoxEx.Show(
                        string.Format(Properties.Resources.OpenFilesControl_ProcessKilled_Msg, processName, processId),
                        Properties.Resources.OpenFilesControl_ProcessKilled_Title,
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    // Re-scan silently — the list was immediately stale.
                    RefreshQuietly();
                }
            }
            catch (ArgumentException)
            {
                MessageBoxEx.Show(
                    string.Format(Properties.Resources.OpenFilesControl_ProcessNotFound_Msg, processName, processId),
                    Properties.Resources.OpenFilesControl_ProcessNotFound_Title,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                RefreshQuietly();
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                MessageBoxEx.Show(
                    string.Format(Properties.Resources.OpenFilesControl_ProcessAccessDenied_Msg, processName, processId, ex.Message),
                    Properties.Resources.OpenFilesControl_ProcessAccessDenied_Title,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            catch (Exception ex)
            {
                MessageBoxEx.Show(
                    string.Format(Properties.Resources.OpenFilesControl_ProcessKillFailed_Msg, processName, processId, ex.Message),
                    Properties.Resources.OpenFilesControl_ProcessKillFailed_Title,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        #endregion

        #region Rendering

        public OpenFilesControl()
        {
            InitializeComponent();
            // The view model is created after InitializeComponent, so UpdateVisuals, which reads
            // it, is only called once both exist.
            _viewModel = new OpenFilesViewModel();
            DataContext = _viewModel;

            _viewModel.PropertyChanged += OnViewModelPropertyChanged;
            // Visuals are recomputed on load as well, because the main window and its content may
            // not have been reachable when the constructor ran.
            Loaded += (_, _) => UpdateVisuals();

            UpdateVisuals();
        }

        private void Render()
        {
            _wasScanAborted = _result?.WasAborted == true;
            _hasResult = _result?.HasResult == true;
            _uninspected = _result?.Uninspected ?? Array.Empty<UninspectedProcess>();

            // Row identity, not a count: a rescan can return the same number of CHANGED files, so
            // count equality would silently keep stale rows. Reference equality tells "nothing
            // changed" from "a new outcome". Rows come from the store-owned OpenFilesResult, so
            // switching result sets swaps the whole set.
            IReadOnlyList<OpenFileVM> rows = _result?.Rows ?? Array.Empty<OpenFileVM>();

            // Row lists are compared by reference, so a rescan yielding a new list replaces the
            // rows even when the count is unchanged, while re-rendering the same list leaves the
            // grid and any selection alone.
            if (!ReferenceEquals(rows, _shownRows))
            {
                ReplaceOpenFiles(rows);
                _shownRows = rows;

                // New rows start unfiltered; the shared search field is cleared next so the old
                // term does not come back.
                ApplyRowFilter(null);

                // Rebinding restores the whole set, so a filter left over from the previous
                // per-page search term (every page shares the top-bar field) would reappear. Drop
                // the shared term and let the central sync clear anything it left behind.
                MainWindow.Instance?.DiskCommanderContent?.ClearSearchFieldForPage(this);
            }

            // These come from the store's rows, not the grid, so they ignore the quick filter;
            // FilteredRowCount reports the filtered figure.
            _viewModel.HasData = rows.Count > 0;
            _viewModel.DataCount = rows.Count;
            _viewModel.IsProcessing = _result?.IsProcessing ?? false;

            UpdateVisuals();
            Rendered?.Invoke(this, EventArgs.Empty);
        }

        private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            UpdateVisuals();
        }

        #region IRowFilterablePage

        /// <summary>
        ///     Applies the page-wide search term as the grid's quick filter. Null/empty shows all rows.
        /// </summary>
        public void ApplyRowFilter(string term)
        {
            if (DataGrid != null)
            {
                DataGrid.QuickFilter = term;
            }
        }

        /// <summary>The term currently applied via <see cref="ApplyRowFilter"/> (null = none).</summary>
        public string RowFilter => DataGrid?.QuickFilter;

        /// <summary>
        /// Items reflects the quick filter, while TotalItemCount counts every row in the source.
        /// </summary>
        public int FilteredRowCount => DataGrid?.Items.Count ?? 0;

        public int TotalRowCount => DataGrid?.TotalItemCount ?? 0;

        /// <summary>
        /// Filtering is offered only while there are rows to filter, regardless of the current
        /// term.
        /// </summary>
        public bool CanFilterRows => TotalRowCount > 0;

        #endregion

        // True when the displayed object is a virtual-disk container, which can't have files in use.
        // Read-only inspection panels show a "doesn't apply here" note for these.
        private static bool IsVirtualDisk(FileObject fileObject)
        {
            // A null location is not treated as a virtual disk, so the unbound view falls through
            // to the scope prompt.
            if (fileObject == null)
            {
                return false;
            }

            return !fileObject.CanHaveFilesInUse;
        }

        // Scope name for the wizard-scope text.
        private static string DescribeScope(FileObject fileObject)
        {
            return WizardScopeCard.DescribeTarget(fileObject);
        }

        private void ReplaceOpenFiles(IReadOnlyList<OpenFileVM> files)
        {
            // Take the grid off its items source before refilling the observable collection, so
            // the per-row CollectionChanged events don't each re-run the view's filter while the
            // set is about to be replaced wholesale.
            DataGrid.ItemsSource = null;

            // The collection is refilled in place rather than replaced, so bindings held on
            // OpenFiles stay valid.
            _viewModel.OpenFiles.Clear();
            foreach (OpenFileVM file in files)
            {
                _viewModel.OpenFiles.Add(file);
            }

            // Reattaching the source after the refill makes the view rebuild once for the whole
            // set.
            DataGrid.ItemsSource = _viewModel.OpenFiles;
        }

        private void UpdateVisuals()
        {
            // UpdateVisuals can run before the XAML parts exist; a null StatePanel means there is
            // nothing to update yet.
            if (StatePanel == null)
            {
                return;
            }
            CultureInfo culture = CultureInfo.CurrentCulture;

            // Virtual-disk containers have no open FileStream of their own, so the question
            // ("which process keeps this file open?") doesn't apply to them.
            bool isVirtualDisk = IsVirtualDisk(_currentFileObject);
            bool isRunning = _viewModel.IsProcessing;
            int count = _viewModel.OpenFiles.Count;
            string scope = DescribeScope(_currentFileObject);

            // The aborted note is hidden while a scan runs, because a new run may yet complete the
            // list.
            AbortedNote.Visibility = _wasScanAborted && !isRunning ? Visibility.Visible : Visibility.Collapsed;

            // Processes whose handles couldn't be inspected. Absent during a scan and on clean runs.
            string? uninspectedNote = isRunning ? null : UninspectedNoteText(_uninspected, culture);
            UninspectedNote.Visibility = uninspectedNote != null ? Visibility.Visible : Visibility.Collapsed;
            UninspectedText.Text = uninspectedNote ?? string.Empty;

            // Rescue action — elevation only reveals more handles, and once the process already
            // runs elevated there is nothing left to be gained (the button would be a no-op).
            UninspectedRestartButton.Visibility = MftScanIntegration.IsElevated
                ? Visibility.Collapsed
                : Visibility.Visible;

            DataGrid.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;

            // State card shown in place of the grid while there's nothing to list.
            (string title, string text) stateCard = StateCardFor(isVirtualDisk, isRunning, count, scope, culture);
            // An empty title means no card, so the grid area shows either rows or nothing at all.
            StatePanel.Visibility = stateCard.title.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            StateTitle.Text = stateCard.title;
            StateText.Text = stateCard.text;
            StateText.Visibility = stateCard.text.Length > 0
                ? Visibility.Visible
                : Visibility.Collapsed;

            // The page is re-bound per scope, so the search scope can change without the filter
            // term changing; re-pull it into the top bar.
            MainWindow.Instance?.DiskCommanderContent?.UpdateSearchScopeForPage(this);
        }

        // State card shown instead of the grid while there's nothing to list, in priority order:
        // virtual-disk unsupported, then running/results/aborted (no card), then empty result or scope prompt.
        private (string Title, string Text) StateCardFor(bool virtualDisk, bool running, int count, string scope, CultureInfo culture)
        {
            if (virtualDisk)
            {
                return (Properties.Resources.OpenFiles_VirtualDisk_Title, Properties.Resources.OpenFiles_VirtualDisk_Text);
            }

            // An aborted scan with no rows shows no card, since the aborted note already explains
            // the empty list and "nothing found" would be misleading.
            if (running || count > 0 || _wasScanAborted)
            {
                return (string.Empty, string.Empty);
            }

            // A finished scan with no rows gets the empty-result text naming the scope; before any
            // scan only the scope prompt title is shown.
            return _hasResult
                ? (Properties.Resources.OpenFilesWizard_Result_Empty_Title, string.Format(culture, Properties.Resources.OpenFilesWizard_Result_Empty_Text, scope))
                : (Properties.Resources.OpenFilesWizard_Scope_Title, string.Empty);
        }

        // Note naming the processes whose handles couldn't be inspected, or null when there are none.
        // Names are de-duplicated and sorted; beyond the first few only a count is shown.
        internal static string? UninspectedNoteText(IReadOnlyList<UninspectedProcess> uninspected, CultureInfo culture)
        {
            // Names differing only in case count as one, and nameless entries are dropped, so a
            // list of only unnamed processes yields no note.
            List<string> names = uninspected
                .Select(process => process.ProcessName)
                .Where(name => !string.IsNullOrEmpty(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            if (names.Count == 0)
            {
                return null;
            }

            // With 7 distinct names and a cap of 5, this gives the first five sorted names
            // followed by " (+2)", and the total passed to the message is 7.
            string list = string.Join(", ", names.Take(MaxListedUninspectedNames))
                + (names.Count > MaxListedUninspectedNames
                    ? string.Format(culture, " (+{0})", names.Count - MaxListedUninspectedNames)
                    : string.Empty);

            // The singular message takes only the list; the plural one also gets the total,
            // formatted with group separators for the current culture.
            return names.Count == 1
                ? string.Format(culture, Properties.Resources.OpenFiles_Uninspected_One, list)
                : string.Format(culture, Properties.Resources.OpenFiles_Uninspected_Many, names.Count.ToString("N0", culture), list);
        }

        // The in-place rescue for "listed less than possible": pointless when already elevated
        // (an elevated process inspects every process), and a deliberate user action.
        private void UninspectedRestart_Click(object sender, RoutedEventArgs e)
        {
            // Restarting ends this session, so it happens only after an explicit Yes.
            if (MessageBoxEx.Show(
                    Properties.Resources.OpenFiles_Uninspected_RestartConfirm,
                    Properties.Resources.Elevation_Restart_Title,
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                ElevationOffer.RestartAsAdministrator();
            }
        }

        #endregion

        private void DataGrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The content is told the grid is the selection source before the status bar and
            // navigation update, which read that source.
            if (MainWindow.Instance != null)
            {
                MainWindow.Instance.DiskCommanderContent.SelectedFolderSource = SelectedFolderSourceType.DataGrid;
            }

            MainWindow.Instance?.UpdateContent(UpdateContentFlags.StatusBar | UpdateContentFlags.Navigation);
        }

        private void DataGridRow_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The row's Item is the whole OpenFileVM, not a string.
            if (sender is not DataGridRow currentRow || currentRow.Item is not OpenFileVM file)
            {
                return;
            }

            // Selection is moved before the menu is built, so commands acting on the selection
            // match the clicked row.
            SelectForMenu(DataGrid, file);

            currentRow.ContextMenu = CreateOpenFilesContextMenu(file, new OpenFilesMenuVerbs(
                CopyPath: f => Clipboard.SetText(f.FilePath),
                OpenFolder: f => MainWindow.Instance?.DiskCommanderContent.ShowInFolder(f.FilePath),
                KillProcess: f => KillProcess(f.ProcessId, f.ProcessName),
                Refresh: RefreshOpenFiles));
        }
    }
}
