/*
 * Finds cleanable files and folders under a drive root, lists them for selection, and deletes the
 * selected ones. A scan runs CleanableItemClassifier on a worker thread and passes each status
 * text and found item back through the Dispatcher into CleanableItems. The collection's change
 * handler then raises the derived size and flag properties and hooks each new item's IsSelected
 * changes. A single CancellationTokenSource, guarded by a lock, belongs to the latest scan, and
 * both a new scan and CancelScan cancel and dispose the previous one. Cleaning deletes on a worker
 * thread and removes only the rows whose files were actually deleted.
 */
using MelsaRa.DiskStat.WinApp.Logic.Cleanup;
using MelsaRa.DiskStat.WinApp.Properties;
using MelsaRa.Shared.Lib.UI.Converter;
using MelsaRa.Shared.Lib.UI.Dialogs;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using MelsaRa.DiskStat.WinApp.Logic;
using System.IO;
using System.Globalization;

namespace MelsaRa.DiskStat.WinApp.UI.MainControls
{
    public partial class DiskCleanerControl : BaseControl, INotifyPropertyChanged
    {
        #region - Private Fields -

        private ObservableCollection<CleanableItem> _cleanableItems = new ObservableCollection<CleanableItem>();
        private bool _isScanning = false;
        private string _scanProgress = string.Empty;
        /// <summary>
        /// Owned by the most recent scan and null when none is active or after a cancel. It is read
        /// and replaced only under _cancellationLock, because CancelScan and a newly started scan
        /// can both touch it.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        private readonly object _cancellationLock = new object();

        #endregion

        #region - Properties -

        public ObservableCollection<CleanableItem> CleanableItems
        {
            get => _cleanableItems;
            set
            {
                _cleanableItems = value;
                OnPropertyChanged(nameof(CleanableItems));
            }
        }

        public bool IsScanning
        {
            get => _isScanning;
            set
            {
                _isScanning = value;
                OnPropertyChanged(nameof(IsScanning));
            }
        }

        public string ScanProgress
        {
            get => _scanProgress;
            set
            {
                _scanProgress = value;
                OnPropertyChanged(nameof(ScanProgress));
            }
        }

        /// <summary>
        /// Sums SizeOnDisk over every listed item, selected or not; an empty list gives 0.
        /// </summary>
        public long TotalReclaimableSize => _cleanableItems?.Sum(item => item.SizeOnDisk) ?? 0;

        /// <summary>
        /// Only selected items count. For example, items of 100 and 300 bytes with only the second
        /// one selected give 300.
        /// </summary>
        public long SelectedSize => _cleanableItems?.Where(item => item.IsSelected).Sum(item => item.SizeOnDisk) ?? 0;

        public bool HasSelectedItems => _cleanableItems?.Any(item => item.IsSelected) ?? false;

        /// <summary>
        /// The null-conditional comparison makes a null collection read as false.
        /// </summary>
        public bool HasCleanableItems => _cleanableItems?.Count > 0;

        #endregion

        #region - Constructor -

        public DiskCleanerControl()
        {
            InitializeComponent();

            // Update when collection items change
            _cleanableItems.CollectionChanged += (s, e) =>
            {
                OnPropertyChanged(nameof(TotalReclaimableSize));
                OnPropertyChanged(nameof(SelectedSize));
                OnPropertyChanged(nameof(HasSelectedItems));
                OnPropertyChanged(nameof(HasCleanableItems));

                // Subscribe to item property changes
                if (e.NewItems != null)
                {
                    foreach (CleanableItem item in e.NewItems)
                    {
                        item.PropertyChanged += Item_PropertyChanged;
                    }
                }

                // Items removed one at a time, as CleanSelectedItems removes them, are unhooked
                // here.
                if (e.OldItems != null)
                {
                    foreach (CleanableItem item in e.OldItems)
                    {
                        item.PropertyChanged -= Item_PropertyChanged;
                    }
                }
            };
        }



        private void Item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only IsSelected affects the selection-based properties. The totals over all items
            // don't change when an item is ticked.
            if (e.PropertyName == nameof(CleanableItem.IsSelected))
            {
                OnPropertyChanged(nameof(SelectedSize));
                OnPropertyChanged(nameof(HasSelectedItems));
            }
        }

        #endregion

        #region - Event Handlers -

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void BaseControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Clear cleanable items when changing context (different drive/folder)
            CleanableItems.Clear();
            base.BaseControl_DataContextChanged(sender, e);
        }

        // Cancellation mechanism
        private void CancelCurrentOperation()
        {
            lock (_cancellationLock)
            {
                // Cancel, Dispose and setting the field to null all happen inside the lock. A
                // scan's finally block therefore sees either a live source or null, never a
                // disposed one.
                if (_cancellationTokenSource != null)
                {
                    _cancellationTokenSource.Cancel();
                    _cancellationTokenSource.Dispose();
                    _cancellationTokenSource = null;
                }
            }
        }

        // Public method to cancel scan from UI
        public void CancelScan()
        {
            CancelCurrentOperation();
        }

        private async void ScanButton_Click(object sender, RoutedEventArgs e)
        {
            await ScanForCleanableItems();
        }

        // Public method to start scanning
        public void StartScan()
        {
            // Need to use Dispatcher to ensure UI thread is ready
            Dispatcher.BeginInvoke(new System.Action(async () => await ScanForCleanableItems()));
        }

        // Public method to update data context based on current tree selection
        public void UpdateDataContext(FileObject fileObject)
        {
            // Only the stored object changes here. The scan root is picked from it the next time a
            // scan starts.
            _currentFileObject = fileObject;
            CleanableItems.Clear();
        }

        private async void CleanButton_Click(object sender, RoutedEventArgs e)
        {
            await CleanSelectedItems();
        }

        private void SelectAllButton_Click(object sender, RoutedEventArgs e)
        {
            SelectAll();
        }

        private void DeselectAllButton_Click(object sender, RoutedEventArgs e)
        {
            DeselectAll();
        }

        private void SelectAllCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            SelectAll();
        }

        private void SelectAllCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            DeselectAll();
        }

        #endregion

        #region - Methods -

        private async Task ScanForCleanableItems()
        {
            // Declared before the try so the finally block can compare it even when setting up the
            // source fails.
            CancellationToken cancellationToken = CancellationToken.None;
            try
            {
                // Cancel any previous operation
                CancelCurrentOperation();

                // Create new cancellation token
                lock (_cancellationLock)
                {
                    // Both assignments happen under one lock, so the captured token always belongs
                    // to the source stored in the field.
                    _cancellationTokenSource = new CancellationTokenSource();
                    cancellationToken = _cancellationTokenSource.Token;
                }

                IsScanning = true;
                ScanProgress = Properties.Resources.DiskCleaner_Scanning;
                CleanableItems.Clear();

                // Enable cancel button
                MainControlHeader.SetButtonState(cancelVisible: true, isAnalyzed: false);

                // Determine scan root - default to C:\ if no current folder selected
                string rootPath = @"C:\";
                // For a selected folder C:\Users, GetPathRoot returns C:\, which differs from the
                // full name, so the scan stays at C:\. Selecting D:\ itself makes D:\ the root. A
                // null or empty FullName also keeps C:\.
                if (_currentFileObject != null && !string.IsNullOrEmpty(_currentFileObject.FullName))
                {
                    // Only use current folder if it's a drive root (like C:\)
                    if (Path.GetPathRoot(_currentFileObject.FullName) == _currentFileObject.FullName)
                    {
                        rootPath = _currentFileObject.FullName;
                    }
                }

                // Perform scan in background
                var classifier = new CleanableItemClassifier();
                // Passing the token to Task.Run means that a cancel before the task starts makes
                // the await throw TaskCanceledException, which the OperationCanceledException
                // catch handles.
                await Task.Run(() =>
                {
                    if (cancellationToken.IsCancellationRequested)
                        return;

                    // Pass cancellation token to scan method
                    classifier.ScanForCleanableItems(rootPath, (progress, status) =>
                    {
                        // The checks in both callbacks drop status updates and items reported
                        // after a cancel. A cancelled scan therefore stops writing into the list
                        // that a newer scan may already be filling.
                        if (cancellationToken.IsCancellationRequested)
                            return;

                        // Update UI on main thread
                        Dispatcher.Invoke(() => ScanProgress = status);
                    }, (newItem) =>
                    {
                        if (cancellationToken.IsCancellationRequested)
                            return;

                        // Add item to collection immediately (each on its own UI thread call)
                        Dispatcher.Invoke(() => CleanableItems.Add(newItem));
                    }, cancellationToken);
                }, cancellationToken);

                // Show completion message
                if (CleanableItems.Count == 0 && !cancellationToken.IsCancellationRequested)
                {
                    MessageBoxEx.Show(Properties.Resources.DiskCleaner_NoItemsFound,
                        Properties.Resources.DiskCleaner_Title,
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
            }
            catch (System.OperationCanceledException)
            {
                // Scan was cancelled by user - no dialog needed, UI already returned to default state
                return;
            }
            catch (System.Exception ex)
            {
                // Scan failures reuse the cleanup error strings for their dialog.
                MessageBoxEx.Show(string.Format(Properties.Resources.DiskCleaner_CleanupError_Message, ex.Message),
                    Properties.Resources.DiskCleaner_CleanupError_Title,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                // A scan replaced by a newer one leaves the UI to that newer scan.
                bool isCurrentScan;
                lock (_cancellationLock)
                {
                    // A scan is still current when the field is null (cancelled, with no newer
                    // scan) or still holds its own source. If a newer scan replaced the source,
                    // this older one leaves IsScanning and the header buttons to it.
                    isCurrentScan = _cancellationTokenSource == null || _cancellationTokenSource.Token == cancellationToken;
                }

                if (isCurrentScan)
                {
                    IsScanning = false;
                    ScanProgress = string.Empty;

                    // Return UI buttons to default state
                    bool hasItems = CleanableItems.Count > 0;
                    // The header counts the result as analyzed only when at least one item was
                    // found.
                    MainControlHeader.SetButtonState(cancelVisible: false, isAnalyzed: hasItems);
                }
            }
        }

        private async Task CleanSelectedItems()
        {
            // A snapshot list, so the worker thread never enumerates the observable collection
            // that the UI thread may change.
            var selectedItems = CleanableItems.Where(item => item.IsSelected).ToList();
            if (selectedItems.Count == 0)
            {
                MessageBoxEx.Show(Properties.Resources.DiskCleaner_NoItemsSelected,
                    Properties.Resources.DiskCleaner_Title,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // Confirm deletion
            var totalSize = selectedItems.Sum(item => item.SizeOnDisk);
            var sizeConverter = new BytesConverter();
            // The converter result is cast with as, so a result that isn't a string falls back to
            // an empty size text.
            var sizeString = sizeConverter.Convert(totalSize, typeof(string), null, System.Globalization.CultureInfo.CurrentCulture) as string ?? string.Empty;

            var result = MessageBoxEx.Show(
                string.Format(Properties.Resources.DiskCleaner_ConfirmCleanup_Message, sizeString),
                Properties.Resources.DiskCleaner_ConfirmCleanup_Title,
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            // Any result other than Yes returns before anything is deleted.
            if (result != MessageBoxResult.Yes)
                return;

            try
            {
                // IsScanning is reused to signal that the control is busy while deleting. No
                // cancellation token is used here, so a cleanup runs to the end once it starts.
                IsScanning = true;
                ScanProgress = "Cleaning...";

                // Track items that were successfully deleted
                long freedSpace = 0;
                List<CleanableItem> itemsToRemove = new List<CleanableItem>();

                // Perform cleanup in background
                await Task.Run(() =>
                {
                    foreach (var item in selectedItems)
                    {
                        try
                        {
                            // Directories are deleted recursively. A path that no longer exists is
                            // neither counted nor removed, so it stays in the list.
                            if (item.IsDirectory)
                            {
                                if (Directory.Exists(item.FullPath))
                                {
                                    Directory.Delete(item.FullPath, true);
                                    freedSpace += item.SizeOnDisk;
                                    itemsToRemove.Add(item); // Mark for removal after UI update
                                }
                            }
                            else
                            {
                                if (File.Exists(item.FullPath))
                                {
                                    File.Delete(item.FullPath);
                                    freedSpace += item.SizeOnDisk;
                                    itemsToRemove.Add(item); // Mark for removal after UI update
                                }
                            }
                        }
                        catch (System.Exception)
                        {
                            // Skip items that can't be deleted
                            continue;
                        }
                    }
                });

                // Remove items from list ONLY if they were successfully deleted
                // Keep selected items that failed to delete
                foreach (var item in itemsToRemove)
                {
                    // This runs after the await, back on the calling UI thread, which is where the
                    // bound collection is changed.
                    CleanableItems.Remove(item);
                }

                // Show success message
                var sizeConverter2 = new BytesConverter();
                var sizeString2 = sizeConverter2.Convert(freedSpace, typeof(string), null, System.Globalization.CultureInfo.CurrentCulture) as string ?? string.Empty;
                // The message reports freedSpace, the sum for items that were actually deleted,
                // not the total shown in the confirmation.
                MessageBoxEx.Show(string.Format(Properties.Resources.DiskCleaner_CleanupComplete_Message, sizeString2),
                    Properties.Resources.DiskCleaner_CleanupComplete_Title,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (System.Exception ex)
            {
                MessageBoxEx.Show(string.Format(Properties.Resources.DiskCleaner_CleanupError_Message, ex.Message),
                    Properties.Resources.DiskCleaner_CleanupError_Title,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                // The busy state is reset after success, after partial failures and after an
                // error.
                IsScanning = false;
                ScanProgress = string.Empty;
            }
        }

        public void SelectAll()
        {
            // Each IsSelected change that the item reports through PropertyChanged reaches
            // Item_PropertyChanged, so the selection totals update once per item.
            foreach (var item in CleanableItems)
            {
                item.IsSelected = true;
            }
        }

        public void DeselectAll()
        {
            foreach (var item in CleanableItems)
            {
                item.IsSelected = false;
            }
        }

        /// <summary>
        /// Left empty; this control takes its folder through UpdateDataContext(FileObject) instead.
        /// </summary>
        public override void UpdateDataContext()
        {
        }

        private void Menu_DiskCleaner_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            // With 5 items of which 5 are selected, Select All is disabled while Deselect All and
            // Clean are enabled. With an empty list, 0 < 0 is false, so all three are disabled.
            var countOfSelectedItems = CleanableItems.Count(item => item.IsSelected);

            // Enable Select All only if there are unselected items
            MainControlHeader.SetEnabled("SelectAllButton", countOfSelectedItems < CleanableItems.Count);
            
            // Enable Deselect All only if there are selected items
            MainControlHeader.SetEnabled("DeselectAllButton", countOfSelectedItems > 0);
            
            // Enable Clean only if there are selected items
            MainControlHeader.SetEnabled("CleanButton", countOfSelectedItems > 0);
        }

        #endregion
    }
}
