/*
 * Lists the files that processes hold open under the selected disk, volume or folder, and caches
 * each result per path. UpdateDataContext runs whenever the selection changes: it clears and hides
 * the scan controls for virtual disks, images and backups, restores a cached result, or starts
 * RefreshOpenFiles when the auto-start setting is on. RefreshOpenFiles cancels any earlier scan
 * through a token source shared under a lock. It then enumerates handles on a worker thread and
 * groups them by path and process. Finally it fills the view model on the UI thread, dropping the
 * result if the selection changed meanwhile. StartScan forces a rescan, and the row context menu
 * can copy a path, navigate, kill the owning process or refresh.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MelsaRa.DiskStat.WinApp.Helpers;
using MelsaRa.DiskStat.WinApp.Main;
using static MelsaRa.DiskStat.WinApp.Main.Content;
using MelsaRa.DiskStat.WinApp.ViewModels;
using MelsaRa.Shared.Lib.UI.Dialogs;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace MelsaRa.DiskStat.WinApp.UI.MainControls
{
    /// <summary>
    /// Interaction logic for OpenFilesControl.xaml
    /// </summary>
    public partial class OpenFilesControl : UserControl
    {
        /// <summary>
        /// Set as the DataContext; its OpenFiles collection is shared by scan results, cache
        /// restores and ClearOpenFilesData, so all three replace contents rather than rebinding.
        /// </summary>
        private OpenFilesViewModel _viewModel;
        /// <summary>
        /// Written by UpdateDataContext and read twice by RefreshOpenFiles: once to build the scan,
        /// and again on the UI thread to check the selection is still the one scanned.
        /// </summary>
        private FileObject _currentFileObject;

        public OpenFilesControl()
        {
            InitializeComponent();

            _viewModel = new OpenFilesViewModel();
            this.DataContext = _viewModel;
        }

        private void OpenFilesControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Data is loaded on demand via UpdateDataContext when FileObject changes
        }

        /// <summary>
        /// Guards every read and replacement of _cancellationTokenSource, which both
        /// CancelCurrentOperation and RefreshOpenFiles touch.
        /// </summary>
        private readonly object _cancellationLock = new object();
        private System.Threading.CancellationTokenSource? _cancellationTokenSource;
        /// <summary>
        /// Set from the worker thread when a cancellation check trips, and read on the UI thread
        /// when caching, so a partial result is stored marked as aborted.
        /// </summary>
        private bool _wasScanAborted = false;

        // Cache open files per path - Key: (Path, IsScanAborted)
        private readonly Dictionary<string, (List<OpenFileVM> Files, bool IsScanAborted)> _scanCache = new Dictionary<string, (List<OpenFileVM>, bool)>();

        /// <summary>
        /// Cancels the currently running async operation (if any).
        /// </summary>
        private void CancelCurrentOperation()
        {
            // Cancel comes before Dispose so a running worker sees its token as cancelled; nulling
            // the field makes a second call a no-op.
            lock (_cancellationLock)
            {
                if (_cancellationTokenSource != null)
                {
                    _cancellationTokenSource.Cancel();
                    _cancellationTokenSource.Dispose();
                    _cancellationTokenSource = null;
                }
            }
        }

        /// <summary>
        /// Runs one scan for the current selection and returns when the list and buttons are
        /// updated; does nothing for no selection or a virtual disk. Because the awaited work is
        /// wrapped in try/finally, an exception from enumeration still resets the buttons before
        /// reaching the caller.
        /// </summary>
        public async Task RefreshOpenFiles()
        {
            if (_currentFileObject == null)
                return;

            // Refresh only available for real disks/volumes
            if (IsVirtualDisk(_currentFileObject))
            {
                return;
            }

            // Cancel any ongoing operation
            CancelCurrentOperation();

            // The token is copied inside the lock, so the worker keeps checking its own scan's
            // token even after a later call swaps in a new source.
            System.Threading.CancellationToken cancellationToken;
            lock (_cancellationLock)
            {
                _cancellationTokenSource = new System.Threading.CancellationTokenSource();
                cancellationToken = _cancellationTokenSource.Token;
            }

            _viewModel.IsProcessing = true;
            _wasScanAborted = false; // Reset abort flag for new scan
            MainControlHeader.SetButtonState(true, false); // Refresh enabled, others disabled

            // Both values are taken on the UI thread before the worker starts; scanKey is compared
            // later to detect that the user moved to another item.
            string filterPath = GetFilterPath(_currentFileObject);
            string scanKey = GetCacheKey(_currentFileObject);

            try
            {
                await Task.Run(() =>
                {
                    // Check cancellation before starting
                    if (cancellationToken.IsCancellationRequested)
                    {
                        _wasScanAborted = true;
                        return;
                    }

                    // The enumeration is not filtered by path; filtering to the selection happens
                    // in the loop below.
                    var openFiles = OpenFileEnumerator.EnumerateOpenFiles();

                    // Group by file path + process to consolidate handles
                    // Key: (FilePath, ProcessId) -> (OpenFileInfo, HandleCount)
                    var grouped = new Dictionary<(string FilePath, int ProcessId), (OpenFileInfo Info, int Count)>();

                    // On cancellation the loop breaks instead of returning, so the handles
                    // gathered so far are still grouped, shown and cached with the aborted flag
                    // set.
                    foreach (var file in openFiles)
                    {
                        // Check cancellation periodically
                        if (cancellationToken.IsCancellationRequested)
                        {
                            _wasScanAborted = true;
                            break;
                        }

                        // Apply path filter if set
                        if (!string.IsNullOrEmpty(filterPath))
                        {
                            // Both sides are lower-cased with backslashes, and the filter gets a
                            // trailing backslash. Example: filter "C:\Data" becomes "c:\data\",
                            // which matches "C:\Data\a.txt" but not "C:\Database\a.txt"; volume
                            // filter "D:\" matches everything on D.
                            string normalizedFilePath = file.FilePath.Replace('/', '\\').ToLowerInvariant();
                            string normalizedFilterPath = filterPath.Replace('/', '\\').ToLowerInvariant();

                            // Ensure filter path ends with backslash
                            if (!normalizedFilterPath.EndsWith("\\"))
                            {
                                normalizedFilterPath += "\\";
                            }

                            // Check if file is within the filter path
                            if (!normalizedFilePath.StartsWith(normalizedFilterPath))
                            {
                                continue;
                            }
                        }

                        // One row per path and process: three handles that process 1234 holds on
                        // the same file end up as a single entry with count 3.
                        var key = (file.FilePath, file.ProcessId);

                        if (grouped.TryGetValue(key, out var existing))
                        {
                            // Increment handle count for existing entry
                            grouped[key] = (existing.Info, existing.Count + 1);
                        }
                        else
                        {
                            // New entry
                            grouped[key] = (file, 1);
                        }
                    }

                    var resultList = grouped.Select(kvp =>
                    {
                        var (info, handleCount) = kvp.Value;
                        return OpenFileVM.FromOpenFileInfo(info, handleCount);
                    }).ToList();

                    // Invoke blocks the worker until the UI update finishes, so the task is not
                    // complete before the grid is filled.
                    Dispatcher.Invoke(() =>
                    {
                        // If the selection changed during the scan, the result is discarded and
                        // not cached, leaving the newer selection's data untouched.
                        if (_currentFileObject == null || GetCacheKey(_currentFileObject) != scanKey)
                            return;

                        _viewModel.OpenFiles.Clear();
                        foreach (var fileVm in resultList)
                        {
                            _viewModel.OpenFiles.Add(fileVm);
                        }

                        DataGrid.ItemsSource = _viewModel.OpenFiles;
                        _viewModel.IsProcessing = false;
                        _viewModel.HasData = _viewModel.OpenFiles.Count > 0;
                        _viewModel.DataCount = _viewModel.OpenFiles.Count;

                        // Cache the results with abort status
                        if (_currentFileObject != null)
                        {
                            // The guard above ensures this key equals scanKey, so the result is
                            // stored under the path that was actually scanned.
                            string cacheKey = GetCacheKey(_currentFileObject);
                            _scanCache[cacheKey] = (new List<OpenFileVM>(resultList), _wasScanAborted);
                        }

                        // Update button state: Refresh enabled if has data, others depend on data
                        bool hasData = _viewModel.OpenFiles.Count > 0;
                        MainControlHeader.SetButtonState(false, hasData);

                        // Update status bar to sync header with status text
                        MainWindow.Instance?.UpdateStatusBar();
                    });
                });
            }
            finally
            {
                // Reset button state when done
                Dispatcher.Invoke(() =>
                {
                    // Runs after success, a dropped result or an exception, so IsProcessing never
                    // stays set; button state follows whatever OpenFiles now holds.
                    _viewModel.IsProcessing = false;
                    bool hasData = _viewModel.OpenFiles.Count > 0;
                    MainControlHeader.SetButtonState(false, hasData);
                });
            }
        }

        /// <summary>
        /// Asynchronously aborts the currently running scan operation.
        /// This method is non-blocking and returns immediately.
        /// </summary>
        public void CancelScan()
        {
            // Only signals the token; the worker notices at its next check, and RefreshOpenFiles
            // then finishes with the partial list.
            CancelCurrentOperation();
        }

        /// <summary>
        /// Declared async void for callers that cannot await; the virtual-disk check here mirrors
        /// the one inside RefreshOpenFiles.
        /// </summary>
        public async void StartScan()
        {
            // Refresh is not available for virtual disks
            if (_currentFileObject != null && IsVirtualDisk(_currentFileObject))
            {
                return;
            }

            // Clear cache to force rescan
            if (_currentFileObject != null)
            {
                string cacheKey = GetCacheKey(_currentFileObject);
                // Removing the entry first means that if the rescan is dropped or throws,
                // UpdateDataContext will not bring back the old list for this path.
                _scanCache.Remove(cacheKey);
            }

            await RefreshOpenFiles();
        }

        /// <summary>
        /// An empty result means no filter, which is used for no object, the computer and the root;
        /// volumes, sub-roots and folders all filter by their FullPath.
        /// </summary>
        private string GetFilterPath(FileObject fileObject)
        {
            if (fileObject == null)
                return string.Empty;

            // Don't filter for computer or root - show all open files
            if (fileObject.IsComputer || fileObject.IsRoot)
                return string.Empty;

            // For volumes, filter by volume
            if (fileObject.IsVolume)
            {
                return fileObject.FullPath; // e.g., "D:\"
            }
            else if (fileObject.IsSubRoot)
            {
                return fileObject.FullPath;
            }
            else
            {
                // For folders, filter by folder path
                return fileObject.FullPath;
            }
        }

        /// <summary>
        /// An empty filter admits every entry; otherwise the match is left to
        /// OpenFileVM.MatchesPath.
        /// </summary>
        private bool ShouldIncludeFile(OpenFileVM fileVm, string filterPath)
        {
            if (string.IsNullOrEmpty(filterPath))
                return true;

            return fileVm.MatchesPath(filterPath);
        }

        /// <summary>
        /// Objects of these three kinds are never scanned and get no scan buttons; null counts as a
        /// real disk.
        /// </summary>
        private bool IsVirtualDisk(FileObject fileObject)
        {
            if (fileObject == null)
                return false;

            return fileObject.IsVirtual || fileObject.IsDiskImage || fileObject.IsDiskBackup;
        }

        /// <summary>
        /// Clears the open files data and related UI state.
        /// </summary>
        private void ClearOpenFilesData()
        {
            // Leaves the cache and _wasScanAborted untouched, so a later cache hit can still
            // restore this path.
            _viewModel.OpenFiles.Clear();
            _viewModel.HasData = false;
            _viewModel.DataCount = 0;
        }

        /// <summary>
        /// Entry point when the selection changes; async void, so the auto-started refresh runs
        /// without the caller waiting for it.
        /// </summary>
        public async void UpdateDataContext(FileObject fileObject)
        {
            _currentFileObject = fileObject;

            // Clear data if no valid file object
            if (_currentFileObject == null)
            {
                ClearOpenFilesData();
                // With no selection the control returns to its real-disk look, with scan buttons
                // shown.
                ScanProgressControl.IsVirtualDisk = false;
                MainControlHeader.IsButtonControlVisible = true;
                return;
            }

            // Check if this is a virtual disk
            bool isVirtual = IsVirtualDisk(_currentFileObject);
            ScanProgressControl.IsVirtualDisk = isVirtual;

            if (isVirtual)
            {
                // Clear open files data
                ClearOpenFilesData();

                // Disable button area (no scan controls for virtual disks)
                MainControlHeader.IsButtonControlVisible = false;
                return;
            }

            // Real disks/folders - show button area
            MainControlHeader.IsButtonControlVisible = true;

            // Check cache first
            string cacheKey = GetCacheKey(_currentFileObject);
            // A cache hit restores the list without rescanning, even one from an aborted scan, and
            // brings back its abort flag.
            if (_scanCache.TryGetValue(cacheKey, out var cachedData))
            {
                // Items are copied into the bound collection; the cached list itself is never
                // bound, so clearing the grid later does not empty the cache.
                _viewModel.OpenFiles.Clear();
                foreach (var fileVm in cachedData.Files)
                {
                    _viewModel.OpenFiles.Add(fileVm);
                }
                _viewModel.HasData = cachedData.Files.Count > 0;
                _viewModel.DataCount = cachedData.Files.Count;
                _wasScanAborted = cachedData.IsScanAborted;

                // Re-apply button state from cache (refresh enabled if has data)
                bool hasData = cachedData.Files.Count > 0;
                MainControlHeader.SetButtonState(false, hasData);
            }
            else
            {
                // Clear old data first
                ClearOpenFilesData();

                // Check if AutoStartAnalysis is enabled
                if (MelsaRa.DiskCommander.LibEngine.Configuration.SharedConfig.UserSettings.AutoStartAnalysis == true)
                {
                    await RefreshOpenFiles();
                }
            }
        }

        private string GetCacheKey(FileObject fileObject)
        {
            // Keys are lower-cased, so "D:\Data" and "d:\data" share one cache entry; a null
            // FullPath maps to the empty string.
            return fileObject.FullPath?.ToLowerInvariant() ?? string.Empty;
        }

        private void DataGrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The selection source is switched to the grid only when one is already set.
            if (MainWindow.Instance?.DiskStatContent.SelectedFolderSource != null)
            {
                MainWindow.Instance.DiskStatContent.SelectedFolderSource = SelectedFolderSourceType.DataGrid;
            }

            //Update the content panel for proper highlighting  
            MainWindow.Instance?.UpdateContent(UpdateContentFlags.StatusBar | UpdateContentFlags.Navigation);
        }

        /// <summary>
        /// Selecting the row first matters because every menu action reads DataGrid.SelectedItem; a
        /// fresh menu is built and attached on each right-button release.
        /// </summary>
        private void DataGridRow_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is DataGridRow row)
            {
                row.IsSelected = true;

                // Create context menu for OpenFiles
                var contextMenu = CreateOpenFilesContextMenu();

                // Show the context menu
                row.ContextMenu = contextMenu;
            }
        }

        /// <summary>
        /// Handlers look up DataGrid.SelectedItem when clicked, not when the menu is built, and do
        /// nothing if it is not an OpenFileVM.
        /// </summary>
        private System.Windows.Controls.ContextMenu CreateOpenFilesContextMenu()
        {
            var contextMenu = new System.Windows.Controls.ContextMenu();

            // Copy file path
            var copyPathItem = new MenuItem();
            copyPathItem.Header = Properties.Resources.OpenFiles_CopyPath;
            copyPathItem.Click += (s, e) =>
            {
                if (DataGrid.SelectedItem is OpenFileVM fileVm)
                {
                    Clipboard.SetText(fileVm.FilePath);
                }
            };
            contextMenu.Items.Add(copyPathItem);

            // Open containing folder
            var openFolderItem = new MenuItem();
            openFolderItem.Header = Properties.Resources.OpenFiles_OpenContainingFolder;
            openFolderItem.Click += (s, e) =>
            {
                if (DataGrid.SelectedItem is OpenFileVM fileVm)
                {
                    // Navigation is given the file's own path, not a parent folder computed here.
                    MainWindow.Instance?.DiskStatContent.NavigateToPath(fileVm.FilePath);
                }
            };
            contextMenu.Items.Add(openFolderItem);

            contextMenu.Items.Add(new Separator());

            // Kill process using the file
            var killProcessItem = new MenuItem();
            killProcessItem.Header = Properties.Resources.OpenFiles_KillProcess;
            killProcessItem.Click += (s, e) =>
            {
                if (DataGrid.SelectedItem is OpenFileVM fileVm)
                {
                    KillProcess(fileVm.ProcessId, fileVm.ProcessName);
                }
            };
            contextMenu.Items.Add(killProcessItem);

            contextMenu.Items.Add(new Separator());

            // Refresh
            var refreshItem = new MenuItem();
            refreshItem.Header = Properties.Resources.OpenFiles_Refresh;
            // The refresh runs through the same path as StartScan but keeps the cache entry until
            // the new result overwrites it.
            refreshItem.Click += async (s, e) =>
            {
                await RefreshOpenFiles();
            };
            contextMenu.Items.Add(refreshItem);

            return contextMenu;
        }

        /// <summary>
        /// Asks for confirmation, kills the process, reports success and queues a refresh. Each
        /// failure type gets its own message: a missing process, a Win32 error such as denied
        /// access, or anything else.
        /// </summary>
        private void KillProcess(int processId, string processName)
        {
            try
            {
                // Show confirmation dialog
                var result = MessageBoxEx.Show(
                    string.Format(Properties.Resources.OpenFilesControl_KillProcess_Msg, processName, processId),
                    Properties.Resources.OpenFilesControl_KillProcess_Title,
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning
                );

                if (result == MessageBoxResult.Yes)
                {
                    // GetProcessById throws ArgumentException when no process with this id is
                    // running, handled below.
                    var process = Process.GetProcessById(processId);
                    process.Kill();

                    // Show success message
                    MessageBoxEx.Show(
                        string.Format(Properties.Resources.OpenFilesControl_ProcessKilled_Msg, processName, processId),
                        Properties.Resources.OpenFilesControl_ProcessKilled_Title,
                        MessageBoxButton.OK,
                        MessageBoxImage.Information
                    );

                    // Refresh the list after killing the process
                    Dispatcher.InvokeAsync(async () =>
                    {
                        // The refresh is queued with InvokeAsync so it runs after the message box
                        // handling; its errors are swallowed because nothing awaits this call.
                        try
                        {
                            await RefreshOpenFiles();
                        }
                        catch
                        {
                            // Ignore refresh errors
                        }
                    });
                }
            }
            catch (ArgumentException)
            {
                // The process was not found, so the list is refreshed anyway to drop entries that
                // no longer exist.
                MessageBoxEx.Show(
                    string.Format(Properties.Resources.OpenFilesControl_ProcessNotFound_Msg, processName, processId),
                    Properties.Resources.OpenFilesControl_ProcessNotFound_Title,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information
                );

                // Refresh anyway since process might have already closed
                Dispatcher.InvokeAsync(async () =>
                {
                    try
                    {
                        await RefreshOpenFiles();
                    }
                    catch
                    {
                        // Ignore refresh errors
                    }
                });
            }
            catch (System.ComponentModel.Win32Exception win32ex)
            {
                // The Win32 error text is passed into the message; no refresh follows because the
                // process is presumably still running.
                MessageBoxEx.Show(
                    string.Format(Properties.Resources.OpenFilesControl_ProcessAccessDenied_Msg, processName, processId, win32ex.Message),
                    Properties.Resources.OpenFilesControl_ProcessAccessDenied_Title,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
            }
            catch (Exception ex)
            {
                // Any other failure is shown with its exception message and likewise triggers no
                // refresh.
                MessageBoxEx.Show(
                    string.Format(Properties.Resources.OpenFilesControl_ProcessKillFailed_Msg, processName, processId, ex.Message),
                    Properties.Resources.OpenFilesControl_ProcessKillFailed_Title,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
            }
        }

        /// <summary>
        /// Recursively walks up the visual tree to find a parent of the specified type.
        /// </summary>
        private static T? FindVisualParent<T>(DependencyObject child) where T : DependencyObject
        {
            // Checking starts at the parent, so the child itself is never returned; the result is
            // the nearest ancestor of type T, or null once the tree's root is passed.
            DependencyObject parent = VisualTreeHelper.GetParent(child);

            if (parent == null)
                return null;

            if (parent is T typedParent)
                return typedParent;

            return FindVisualParent<T>(parent);
        }
    }
}
