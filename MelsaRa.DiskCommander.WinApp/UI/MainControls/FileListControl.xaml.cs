/*
 * Shows one folder's children in a sorting data grid and keeps that list in step with the folder
 * given as DataContext. Folders that need a background read are shown directly if the read ends
 * within QuickReadMilliseconds; otherwise the list is cleared and a progress state is shown until
 * the read ends. _folderBeingRead is the token tying a read to its folder: ShowWhenRead checks it
 * after awaiting, StopWaitingForRead clears it, and SelectPendingEntry waits while it is set.
 * Column visibility lives in one dictionary of nullable flags, where null means automatic. Drag
 * and drop is also handled here, with static fields shared by every list so that a drop can tell
 * which list started the drag.
 */
using MelsaRa.DiskCommander.WinApp.Helpers;
using MelsaRa.DiskCommander.WinApp.Main;
using MelsaRa.DiskCommander.WinApp.Logic;
using MelsaRa.DiskCommander.WinApp.UI.Controls;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.UI.Dialogs;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Data;
using System.ComponentModel;
using System.Linq;
using System.Collections.Generic;
using System.Collections;

namespace MelsaRa.DiskCommander.WinApp.UI.MainControls
{
    public partial class FileListControl : BaseFilesControl
    {
        /// <summary>
        /// Column name to visibility: true shows the column, false hides it, null leaves it to the
        /// control. The dialog replaces the whole dictionary. ApplyColumnVisibility reads Owner,
        /// AccessRights, DigitalSignature and SHA256 through the indexer, so those four keys must
        /// be present.
        /// </summary>
        private Dictionary<string, bool?> _columnVisibility;
        /// <summary>
        /// The automatic answer for the OriginalPath column. It is true only while the current
        /// folder is loaded snapshots or loaded images, and it is used only when the stored setting
        /// is null or missing.
        /// </summary>
        private bool _originalPathFitsList;

        // One section per drive, in the order the drives take in the tree.
        private static readonly PropertyGroupDescription DriveGroups =
            new PropertyGroupDescription("DriveGroupName") { CustomSort = new DriveGroupsInTreeOrder() };

        /// <summary>
        /// Hands the collection back unchanged, so the grid shows exactly what SetItemSource
        /// receives, with no extra wrapping or filtering here.
        /// </summary>
        protected override IEnumerable GetFileObjectCollection(IEnumerable fileObjectCollection)
        {
            return fileObjectCollection;
        }

        public FileListControl()
        {
            // Must run first: the named elements (DataGrid, DataGrid_MarkAllCheckBox, the
            // FileList_ columns) exist only after it.
            InitializeComponent();
            SortKeepingDataGrid = DataGrid;
            MarkAllCheckBox = DataGrid_MarkAllCheckBox;
            SortKeepingDataGrid.FilterItemCallback = FilterItem;
            SortKeepingDataGrid.ReusesRows = true;
            InitializeInplaceRenameSupport();

            // Must be filled before ApplyColumnVisibility below, which reads it through the
            // indexer.
            _columnVisibility = new Dictionary<string, bool?>
                {
                    { "OriginalPath", null },   // automatic: shown while snapshots or images are listed
                    { "Modified", true },
                    { "Filetype", true },
                    { "Size", true },
                    { "SizeOnDisk", true },
                    { "Files", true },
                    { "Folders", true },
                    { "Owner", false },
                    { "AccessRights", false },
                    { "DigitalSignature", false },
                    { "SHA256", false }
                };
            // With these defaults the four optional columns are collapsed, and OriginalPath is
            // collapsed too, because _originalPathFitsList stays false until a folder arrives.
            ApplyColumnVisibility();
            InitializeDragAndDrop();
        }

        /// <summary>
        /// Swallows a right-button release that comes less than 500 ms after a right-button drag
        /// ended, so the release that finishes a drag does not also open the row menu. TickCount64
        /// counts milliseconds. Example: a drag ends at tick 10,000 and the release comes at
        /// 10,300; the difference is 300, below 500, so the event is marked handled.
        /// _rightDragEndedAt is static, so a drag that ended in another list suppresses the menu
        /// here as well.
        /// </summary>
        private void DataGridRow_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (System.Environment.TickCount64 - _rightDragEndedAt < 500)
            {
                e.Handled = true;
                return;
            }
            MainWindow.Instance?.DiskCommanderContent.Menus.DataGridRow_MouseRightButtonUp(SortKeepingDataGrid,
                UI.ContextMenus.ContextMenuType.DataGridRow, sender, e);
        }

        /// <summary>
        /// Right-click on the grid itself: takes the general grid menu, appends a separator and a
        /// column customization entry, and sets the result as the grid's context menu. If no menu
        /// comes back, the grid's menu is left as it was.
        /// </summary>
        private void FileListControl_DataGrid_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            var dataGrid = sender as DataGrid;
            if (dataGrid == null) { return; }

            var normalMenu = MainWindow.Instance?.DiskCommanderContent.Menus.GetContextMenu(UI.ContextMenus.ContextMenuType.DataGrid, null);
            if (normalMenu != null)
            {
                normalMenu.Items.Add(new Separator());

                var customizeColumnsItem = new MenuItem { Header = Properties.Resources.Menu_CustomizeColumns };
                customizeColumnsItem.Click += (s, args) => ShowColumnCustomizationDialog();
                normalMenu.Items.Add(customizeColumnsItem);

                dataGrid.ContextMenu = normalMenu;
            }
        }

        /// <summary>
        /// Retries a failed remote load of the shown folder. The retry is skipped only when the
        /// error is the premium-required exception and the edition blocks it. Otherwise the reload
        /// is started without awaiting it.
        /// </summary>
        private void ListState_RemoteRetryRequested(object sender, System.EventArgs e)
        {
            if (DataContext is FileObject fileObject)
            {
                if (fileObject.RemoteLoadError is Logic.RemoteStorage.RemotePremiumRequiredException &&
                    Logic.RemoteStorage.RemoteStorageAccess.BlockedInFreeEdition())
                {
                    return;
                }
                fileObject.ReloadRemoteAsync();
            }
        }

        private void ListState_RemotePasswordRequested(object sender, System.EventArgs e)
        {
            if (DataContext is FileObject fileObject)
            {
                // The dialog receives the shown folder itself, so the reload it triggers concerns
                // that folder.
                Dialogs.RemotePasswordDialog.AskAndReload(fileObject);
            }
        }

        /// <summary>
        /// Decides what the grid shows for the current DataContext. If it is not a FileObject,
        /// grouping, rows and the mark-all box are cleared. If the control is not visible for
        /// updates, nothing changes. Otherwise the automatic columns and grouping are updated, and
        /// the children are shown either at once or through ShowWhenRead.
        /// </summary>
        public override void UpdateDataContext()
        {
            if ((DataContext == null) || !((DataContext as FileObject) != null))
            {
                DataGrid.OverlayGroupDescription = null;
                SetItemSource(null);
                UpdateMarkAllCheckBox();
                return;
            }

            var fileObject = (DataContext as FileObject);
            if (!IsControlVisibleForUpdate())
            {
                return;
            }
            UpdateOriginalPathColumnVisibility(fileObject);
            UpdateStorageClassColumnVisibility(fileObject);

            // "This PC" and the like keep one section per drive; every other folder stays flat.
            DataGrid.OverlayGroupDescription = fileObject.IsComputer ? DriveGroups : null;

            // Folders read in the background go through ShowWhenRead. All other folders are shown
            // synchronously.
            if (fileObject.ShouldReadChildrenInBackground)
            {
                // Small folders appear within 30 ms; only after that the progress display may take over.
                ShowWhenRead(fileObject);
            }
            else
            {
                // Clearing the token first means a read still running for an earlier folder finds
                // _folderBeingRead changed and returns, so it cannot later overwrite this list.
                StopWaitingForRead();
                SetItemSource(fileObject.ChildrenWithoutSubRoots);
                SelectPendingEntry();
            }
        }

        /// <summary>
        /// Holds one pending selection request. A newer request replaces an older one, and the slot
        /// is cleared once the entry is selected.
        /// </summary>
        private FileObject _selectWhenShown;

        // Called while the folder is still being read (paste, new folder, inplace rename).
        internal void SelectWhenShown(FileObject entry)
        {
            _selectWhenShown = entry;
            SelectPendingEntry();
        }

        /// <summary>
        /// Selects _selectWhenShown only when that entry belongs to the shown folder and no
        /// background read is pending. ShowWhenRead and UpdateDataContext call it again once the
        /// children are set. The dispatch at ContextIdle runs after layout, so the rows exist. The
        /// check is repeated inside because DataContext or the request may change before the
        /// callback runs.
        /// </summary>
        private void SelectPendingEntry()
        {
            var entry = _selectWhenShown;
            if (entry == null || DataContext != entry.Parent || _folderBeingRead != null)
            {
                return;
            }
            // Once per request, and only in this control. Waits until the children are built.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, (System.Action)(() =>
            {
                if (_selectWhenShown != entry || DataContext != entry.Parent)
                {
                    return;
                }
                _selectWhenShown = null;
                // The grid may not accept an entry that is not among its items. The selection then
                // stays empty and the code below does not scroll.
                DataGrid.SelectedItem = entry;
                if (DataGrid.SelectedItem != null)
                {
                    DataGrid.ScrollIntoView(entry);
                }
            }));
        }

        // Thirty milliseconds, from WPF-General-Design-Decisions.md. Only then is "Reading folders..." shown.
        private const int QuickReadMilliseconds = 30;

        /// <summary>
        /// Set for the duration of one background read and compared by reference after the await.
        /// Any other folder taking over, or StopWaitingForRead, makes the earlier read's
        /// continuation return.
        /// </summary>
        private FileObject _folderBeingRead;

        /// <summary>
        /// Shows a background-read folder. A second call for the folder already being read returns
        /// at once. Wait blocks the UI thread for up to QuickReadMilliseconds. Example: a read that
        /// ends in 12 ms is shown directly with no progress state, while a 200 ms read leaves an
        /// empty list in the processing state for about 200 ms. If the read faults within the wait,
        /// Wait throws AggregateException; that counts as quick and the children present are shown.
        /// A failure during the await is logged at debug level, and the list is still filled.
        /// </summary>
        private async void ShowWhenRead(FileObject folder)
        {
            if (_folderBeingRead == folder)
            {
                return;
            }
            _folderBeingRead = folder;

            var reading = folder.ReadChildrenInBackground();
            bool quick;
            try
            {
                quick = reading.Wait(QuickReadMilliseconds);
            }
            catch (System.AggregateException)
            {
                quick = true;
            }
            if (!quick)
            {
                // Empties the grid so the previous folder's rows are not shown under the progress
                // display.
                SetItemSource(null);
                ListState.IsProcessing = true;

                try
                {
                    await reading;
                }
                catch (System.Exception exception)
                {
                    Internals.Log?.Debug("Reading {0} for the file list failed: {1}", folder.Name, exception.Message);
                }
            }

            // Another folder or a synchronous update took over during the await, and that path now
            // owns the list and the processing state.
            if (_folderBeingRead != folder)
            {
                return;
            }
            // The waiting state is cleared even when the DataContext has moved elsewhere, because
            // a non-folder DataContext does not reset _folderBeingRead.
            StopWaitingForRead();
            if (DataContext == folder)
            {
                SetItemSource(folder.ChildrenWithoutSubRoots);
                UpdateMarkAllCheckBox();
                SelectPendingEntry();
                MainWindow.Instance?.UpdateContent(UpdateContentFlags.StatusBar);
            }
        }

        private void StopWaitingForRead()
        {
            _folderBeingRead = null;
            ListState.IsProcessing = false;
        }

        /// <summary>
        /// The storage class column is not in the user's column dictionary. It appears only for
        /// remote folders whose connection reports S3, and a missing connection counts as not S3.
        /// </summary>
        private void UpdateStorageClassColumnVisibility(FileObject fileObject)
        {
            if (FileList_StorageClass != null)
            {
                FileList_StorageClass.Visibility = fileObject.IsRemote && (fileObject.RemoteStorageConnection?.IsS3 ?? false)
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
        }

        private void UpdateOriginalPathColumnVisibility(FileObject fileObject)
        {
            _originalPathFitsList = fileObject.IsLoadedSnapshots || fileObject.IsLoadedImages;
            ApplyOriginalPathColumnVisibility();
        }

        /// <summary>
        /// A stored true or false wins, and a null or missing entry falls back to
        /// _originalPathFitsList. Example: with the setting null and a loaded snapshot folder the
        /// column is shown; with the setting false it stays collapsed even for snapshots.
        /// </summary>
        private void ApplyOriginalPathColumnVisibility()
        {
            if (FileList_OriginalPath == null)
            {
                return;
            }
            FileList_OriginalPath.Visibility =
                ((_columnVisibility.TryGetValue("OriginalPath", out var userSetting) ? userSetting : null)
                    ?? _originalPathFitsList)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        /// <summary>
        /// Accepts every item, so the grid's filter callback keeps all rows.
        /// </summary>
        protected bool FilterItem(object e)
        {
            return (true);
        }

        /// <summary>
        /// Applies the five optional columns. Owner, AccessRights, DigitalSignature and SHA256 are
        /// shown only for a stored true, so false and null both collapse them. Each column is
        /// checked for null before it is set.
        /// </summary>
        private void ApplyColumnVisibility()
        {
            ApplyOriginalPathColumnVisibility();
            if (FileList_Owner != null)
            {
                FileList_Owner.Visibility = (_columnVisibility["Owner"] == true)
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }

            if (FileList_AccessRights != null)
            {
                FileList_AccessRights.Visibility = (_columnVisibility["AccessRights"] == true)
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }

            if (FileList_DigitalSignature != null)
            {
                FileList_DigitalSignature.Visibility = (_columnVisibility["DigitalSignature"] == true)
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }

            if (FileList_SHA256 != null)
            {
                FileList_SHA256.Visibility = (_columnVisibility["SHA256"] == true)
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// The dialog starts from the current settings. Only when it returns true is the whole
        /// dictionary replaced by the dialog's own and reapplied; cancelling leaves every setting
        /// as it was.
        /// </summary>
        public void ShowColumnCustomizationDialog()
        {
            var dialog = new MelsaRa.Shared.Lib.UI.Dialogs.ColumnCustomizationDialog(
                BuildColumnItems(),
                Properties.Resources.ColumnCustomization_Description,
                Properties.Resources.ColumnCustomization_AutomaticNote);

            if (dialog.ShowDialog() == true)
            {
                _columnVisibility = dialog.ColumnVisibility;
                ApplyColumnVisibility();
            }
        }

        /// <summary>
        /// Lists the columns in display order, Name first. Each current value comes from
        /// GetColumnVisibility, with the same fallback as the constructor's defaults, and
        /// OriginalPath passes null so its automatic state survives a round trip.
        /// </summary>
        private IEnumerable<MelsaRa.Shared.Lib.UI.Dialogs.ColumnItem> BuildColumnItems()
        {
            return new[]
            {
                new MelsaRa.Shared.Lib.UI.Dialogs.ColumnItem("Name", Properties.Resources.NameHeader, true, true, true, false),
                new MelsaRa.Shared.Lib.UI.Dialogs.ColumnItem("OriginalPath", Properties.Resources.OriginalPathHeader,
                    GetColumnVisibility("OriginalPath", null), null, false, true),
                new MelsaRa.Shared.Lib.UI.Dialogs.ColumnItem("Modified", Properties.Resources.ModifiedHeader, GetColumnVisibility("Modified", true), true),
                new MelsaRa.Shared.Lib.UI.Dialogs.ColumnItem("Filetype", Properties.Resources.FiletypeHeader, GetColumnVisibility("Filetype", true), true),
                new MelsaRa.Shared.Lib.UI.Dialogs.ColumnItem("Size", Properties.Resources.SizeHeader, GetColumnVisibility("Size", true), true),
                new MelsaRa.Shared.Lib.UI.Dialogs.ColumnItem("SizeOnDisk", Properties.Resources.SizeOnDiskHeader, GetColumnVisibility("SizeOnDisk", true), true),
                new MelsaRa.Shared.Lib.UI.Dialogs.ColumnItem("Files", Properties.Resources.FilesHeader, GetColumnVisibility("Files", true), true),
                new MelsaRa.Shared.Lib.UI.Dialogs.ColumnItem("Folders", Properties.Resources.FoldersHeader, GetColumnVisibility("Folders", true), true),
                new MelsaRa.Shared.Lib.UI.Dialogs.ColumnItem("Owner", Properties.Resources.OwnerHeader, GetColumnVisibility("Owner", false), false),
                new MelsaRa.Shared.Lib.UI.Dialogs.ColumnItem("AccessRights", Properties.Resources.AccessRightsHeader, GetColumnVisibility("AccessRights", false), false),
                new MelsaRa.Shared.Lib.UI.Dialogs.ColumnItem("DigitalSignature", Properties.Resources.DigitalSignatureHeader, GetColumnVisibility("DigitalSignature", false), false),
                new MelsaRa.Shared.Lib.UI.Dialogs.ColumnItem("SHA256", Properties.Resources.SHA256Header, GetColumnVisibility("SHA256", false), false)
            };
        }

        /// <summary>
        /// A stored null is returned as null. The default applies only when the key is absent.
        /// </summary>
        private bool? GetColumnVisibility(string key, bool? defaultValue)
        {
            return _columnVisibility.TryGetValue(key, out var value) ? value : defaultValue;
        }

        /// <summary>
        /// Updates the stored flag, adding the key if missing, and sets the column directly instead
        /// of going through ApplyColumnVisibility. The same pattern is used by the two setters
        /// below.
        /// </summary>
        public void SetOwnerColumnVisibility(bool isVisible)
        {
            _columnVisibility["Owner"] = isVisible;

            if (FileList_Owner != null)
            {
                FileList_Owner.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public void SetDigitalSignatureColumnVisibility(bool isVisible)
        {
            _columnVisibility["DigitalSignature"] = isVisible;

            if (FileList_DigitalSignature != null)
            {
                FileList_DigitalSignature.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public void SetSHA256ColumnVisibility(bool isVisible)
        {
            _columnVisibility["SHA256"] = isVisible;

            if (FileList_SHA256 != null)
            {
                FileList_SHA256.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// True only for a stored true. False, null and a missing key all give false, and
        /// ContainsKey keeps the indexer from throwing on a missing key. The two methods below
        /// follow the same rule.
        /// </summary>
        public bool IsOwnerColumnVisible()
        {
            return _columnVisibility.ContainsKey("Owner") && _columnVisibility["Owner"] == true;
        }

        public bool IsDigitalSignatureColumnVisible()
        {
            return _columnVisibility.ContainsKey("DigitalSignature") && _columnVisibility["DigitalSignature"] == true;
        }

        public bool IsSHA256ColumnVisible()
        {
            return _columnVisibility.ContainsKey("SHA256") && _columnVisibility["SHA256"] == true;
        }

        /// <summary>
        /// Wires the drag gestures. Right-button down records the start point so MouseMove can
        /// detect a right-button drag, and resets _isDragging like the left-button handler does.
        /// </summary>
        private void InitializeDragAndDrop()
        {
            DataGrid.AllowDrop = true;
            
            DataGrid.PreviewMouseLeftButtonDown += DataGrid_PreviewMouseLeftButtonDown;
            DataGrid.PreviewMouseLeftButtonUp += DataGrid_PreviewMouseLeftButtonUp;
            DataGrid.PreviewMouseRightButtonDown += (_, e) => { _dragStartPoint = e.GetPosition(null); _isDragging = false; };
            DataGrid.MouseMove += DataGrid_MouseMove;
            DataGrid.DragOver += DataGrid_DragOver;
            DataGrid.Drop += DataGrid_Drop;
        }

        /// <summary>
        /// Start position relative to the root, as given by GetPosition(null). MouseMove measures
        /// the distance moved from here.
        /// </summary>
        private Point _dragStartPoint;
        /// <summary>
        /// True from the moment a drag starts until StartDragOperation's finally block, so
        /// MouseMove does not start a second drag while one is running.
        /// </summary>
        private bool _isDragging = false;
        // Left button over an already selected entry: keep the whole selection for the drag.
        private bool _preservedSelectionForDrag = false;
        /// <summary>
        /// Static: set when a right-button drag from any list ends, and read by every list's row
        /// menu handler.
        /// </summary>
        private static long _rightDragEndedAt;
        /// <summary>
        /// Static: the list whose DoDragDrop is running, or null. DropEffect compares it with the
        /// target list.
        /// </summary>
        private static FileListControl _dragSource;

        /// <summary>
        /// A plain left press on an already selected row, while more than one row is selected, is
        /// marked handled. The grid then does not reduce the selection to the clicked row before a
        /// drag can start. Ctrl or Shift lets the grid handle the click as usual.
        /// </summary>
        private void DataGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _dragStartPoint = e.GetPosition(null);
            _isDragging = false;
            _preservedSelectionForDrag = false;
            if ((e.OriginalSource is DependencyObject source) &&
                (BaseControl.FindVisualParent<DataGridRow>(source) is { IsSelected: true } selectedRow) &&
                (DataGrid.SelectedItems.Count > 1) &&
                ((Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) == 0))
            {
                _preservedSelectionForDrag = true;
                e.Handled = true;
            }
        }

        private void DataGrid_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // When the press was held back and no drag followed, the release is swallowed as well,
            // so the selection stays unchanged.
            if (_preservedSelectionForDrag && !_isDragging)
            {
                e.Handled = true;
            }
            _preservedSelectionForDrag = false;
        }

        private void DataGrid_MouseMove(object sender, MouseEventArgs e)
        {
            // A right-button drag requires the right button without the left one. With both
            // buttons pressed the left-button path applies.
            bool isRightDrag = e.RightButton == MouseButtonState.Pressed && e.LeftButton != MouseButtonState.Pressed;
            if ((e.LeftButton == MouseButtonState.Pressed || isRightDrag) && !_isDragging)
            {
                var currentPosition = e.GetPosition(null);
                var diff = _dragStartPoint - currentPosition;

                // Starts a drag only past the system's minimum drag distance on either axis. For
                // example, if that minimum were 4 pixels, a move of 5 pixels sideways would start
                // the drag while 3 pixels on both axes would not.
                if (System.Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance ||
                    System.Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
                {
                    var selectedItems = DataGrid.SelectedItems
                        .Cast<FileObject>()
                        .ToList();

                    if (selectedItems.Count > 0)
                    {
                        _isDragging = true;
                        // The flag tells the drop side and the finally block that this drag
                        // started with the right button.
                        DragDropHelper.IsRightButtonDrag = isRightDrag;
                        StartDragOperation(selectedItems);
                    }
                }
            }
        }

        /// <summary>
        /// Builds the drag data from the selection and runs the drag. It returns without dragging
        /// when nothing is selected, when no effect is allowed, or when archive extraction yields
        /// nothing. DoDragDrop blocks until the drop finishes, so the finally block runs only after
        /// the drop handlers have returned.
        /// </summary>
        private void StartDragOperation(List<FileObject> selectedItems)
        {
            try
            {
                var fileObjects = new FileObjectCollection();

                foreach (var item in selectedItems)
                {
                    fileObjects.Add(item);
                }

                if (fileObjects.Count == 0)
                {
                    return;
                }

                var dragData = DragDropHelper.CreateInternalDragData(fileObjects);
                var effects = DragDropHelper.AllowedEffects(fileObjects);

                if (effects == DragDropEffects.None)
                {
                    return;
                }

                // Archive entries only exist inside their archive; hand Explorer an extracted copy.
                if (selectedItems.Any(p => p.IsArchiveEntry))
                {
                    var extraction = Logic.ArchiveExtraction.ExtractForDrag(selectedItems);
                    if (extraction == null)
                    {
                        return;
                    }
                    // The extracted paths are offered as FileDrop next to the internal data, and
                    // the effect is narrowed to Copy.
                    dragData.SetData(DataFormats.FileDrop, extraction.ToArray());
                    effects = DragDropEffects.Copy;
                }

                Internals.Log?.Info($"Starting drag operation with {fileObjects.Count} item(s)");
                // Set just before the drag and cleared in finally, so it is non-null only while
                // this list's drag is in progress.
                _dragSource = this;
                var result = DragDrop.DoDragDrop(DataGrid, dragData, effects);
                Internals.Log?.Debug($"Drag operation completed with effect: {result}");
            }
            catch (System.Exception ex)
            {
                Internals.Log?.Error("Error starting drag operation", ex);
            }
            finally
            {
                _isDragging = false;
                _dragSource = null;
                if (DragDropHelper.IsRightButtonDrag)
                {
                    DragDropHelper.IsRightButtonDrag = false;
                    // Marks the end time so the row menu of any list stays closed for the next 500
                    // ms.
                    _rightDragEndedAt = System.Environment.TickCount64;
                }
            }
        }

        // Between two of our own lists a drop copies; Shift without Ctrl moves.
        private DragDropEffects DropEffect(DragEventArgs e, bool isInternal)
        {
            // Example: dragging from the left list onto the right one with Shift held, when Move
            // is allowed, gives Move. Ctrl+Shift gives Copy, and without Copy among the allowed
            // effects the result is None. Drags within the same list, and drags from outside,
            // follow DragDropHelper.GetDragEffect.
            if (isInternal && _dragSource != null && _dragSource != this)
            {
                bool shift = (e.KeyStates & DragDropKeyStates.ShiftKey) != 0;
                bool control = (e.KeyStates & DragDropKeyStates.ControlKey) != 0;
                if (shift && !control && (e.AllowedEffects & DragDropEffects.Move) != 0)
                {
                    return DragDropEffects.Move;
                }
                return ((e.AllowedEffects & DragDropEffects.Copy) != 0) ? DragDropEffects.Copy : DragDropEffects.None;
            }

            return DragDropHelper.GetDragEffect(e.AllowedEffects, e.KeyStates, isInternal);
        }

        /// <summary>
        /// The drop target is always the folder this list shows, not the row under the mouse. An
        /// invalid target, external data that fails IsValidDragData, or any exception gives None.
        /// Every path marks the event handled.
        /// </summary>
        private void DataGrid_DragOver(object sender, DragEventArgs e)
        {
            try
            {
                var dropTarget = GetDropTargetFromDataContext();
                bool isInternalDrag = DragDropHelper.IsInternalDrag(e.Data);

                if (!DragDropHelper.IsValidDropTarget(dropTarget))
                {
                    e.Effects = DragDropEffects.None;
                    e.Handled = true;
                    return;
                }

                var valid = isInternalDrag || DragDropHelper.IsValidDragData(e.Data);

                if (!valid)
                {
                    e.Effects = DragDropEffects.None;
                    e.Handled = true;
                    return;
                }

                e.Effects = DropEffect(e, isInternalDrag);
                e.Handled = true;
            }
            catch (System.Exception ex)
            {
                Internals.Log?.Error("Error during drag over", ex);
                e.Effects = DragDropEffects.None;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Checks the target, then hands the real work to DragDropHelper.AfterDrag with an error
        /// text. Internal data goes to PerformInternalDrop, after a drop menu if the right button
        /// was used. External file paths go to PerformExternalDrop. Exceptions in this handler show
        /// an error box, and the event is marked handled on every path.
        /// </summary>
        private void DataGrid_Drop(object sender, DragEventArgs e)
        {
            try
            {
                var dropTarget = GetDropTargetFromDataContext();
                if (!DragDropHelper.IsValidDropTarget(dropTarget))
                {
                    MessageBoxEx.Show(Properties.Resources.DragDrop_Error_NoTargetFolder, "ALRITRA DiskCommander",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    e.Handled = true;
                    return;
                }

                if (DragDropHelper.IsInternalDrag(e.Data))
                {
                    var fileObjects = DragDropHelper.GetInternalDragData(e.Data);
                    if (fileObjects != null && fileObjects.Count > 0)
                    {
                        // The effect is recomputed from the keys held at drop time, following
                        // DropEffect as DragOver does; the drop's own Effects hold only the
                        // allowed set.
                        var effect = DropEffect(e, true);
                        // The lambdas use these locals, so the deferred work keeps the objects as
                        // they were at drop time.
                        var dropped = fileObjects;
                        var target = dropTarget;
                        if (DragDropHelper.IsRightButtonDrag)
                        {
                            // With a right-button drag the computed effect is not used: the menu
                            // offers the allowed effects, and the choice is passed to
                            // PerformInternalDrop.
                            var allowed = e.AllowedEffects;
                            DragDropHelper.AfterDrag(() =>
                                DragDropHelper.DropMenu(dropped, target, allowed,
                                    chosen => PerformInternalDrop(dropped, target, chosen)).IsOpen = true,
                                "Error showing the drop menu");
                        }
                        else
                        {
                            DragDropHelper.AfterDrag(() => PerformInternalDrop(dropped, target, effect), "Error performing internal drop");
                        }
                    }
                }
                else
                {
                    var filePaths = DragDropHelper.GetFilePathsFromDragData(e.Data);
                    if (filePaths != null && filePaths.Count > 0)
                    {
                        var dropped = filePaths;
                        var target = dropTarget;
                        DragDropHelper.AfterDrag(() => PerformExternalDrop(dropped, target), "Error performing external drop");
                    }
                }

                e.Handled = true;
            }
            catch (System.Exception ex)
            {
                Internals.Log?.Error("Error during drop operation", ex);
                MessageBoxEx.Show(Properties.Resources.DragDrop_Error_OperationFailed, "ALRITRA DiskCommander",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                e.Handled = true;
            }
        }

        private FileObject GetDropTargetFromDataContext()
        {
            return DataContext as FileObject;
        }

        /// <summary>
        /// Remote transfers are handled first and return early. For local drops the paths are
        /// validated, then Move or Copy runs; any other effect does nothing. Exceptions are logged
        /// and rethrown, so the code that called this method sees them as well.
        /// </summary>
        private void PerformInternalDrop(FileObjectCollection fileObjects, FileObject targetFolder, DragDropEffects effect)
        {
            try
            {
                if (Logic.RemoteStorage.RemoteTransferCommands.Concerns(fileObjects, targetFolder))
                {
                    Logic.RemoteStorage.RemoteTransferCommands.Transfer(fileObjects.ToList(), targetFolder,
                        effect == DragDropEffects.Move);
                    return;
                }

                var sourcePaths = FileObjectCollection.GetPaths(fileObjects);
                // A null FullPath becomes an empty string, so the validation still receives a
                // string.
                var targetPath = targetFolder.FullPath ?? "";

                if (!DragDropHelper.ValidateSourceAndTarget(sourcePaths, targetPath))
                {
                    return;
                }

                Internals.Log?.Info($"Internal drop: {fileObjects.Count} item(s) to {targetFolder.FullPath} with effect {effect}");

                if (effect == DragDropEffects.Move)
                {
                    Logic.FileOperations.Move(fileObjects, targetFolder.FullPath);
                }
                else if (effect == DragDropEffects.Copy)
                {
                    Logic.FileOperations.Copy(fileObjects, targetFolder.FullPath);
                }
            }
            catch (System.Exception ex)
            {
                Internals.Log?.Error("Error performing internal drop", ex);
                throw;
            }
        }

        /// <summary>
        /// An external drop always copies and never moves. Remote targets get an upload instead of
        /// path validation.
        /// </summary>
        private void PerformExternalDrop(List<string> filePaths, FileObject targetFolder)
        {
            try
            {
                if (targetFolder.IsRemote)
                {
                    Logic.RemoteStorage.RemoteTransferCommands.Upload(filePaths, targetFolder);
                    return;
                }

                if (!DragDropHelper.ValidateSourceAndTarget(filePaths, targetFolder.FullPath))
                {
                    return;
                }

                Internals.Log?.Info($"External drop: {filePaths.Count} item(s) to {targetFolder.FullPath}");

                string externalTarget = targetFolder.FullPath;
                // New name on a clash.
                ShellOperationRunner.Run("Copy", () => MelsaRa.Shared.FileSystem.Support.ShellFileOperation.Copy(
                    filePaths, externalTarget,
                    FileOperations.RenameOnCollision(filePaths, externalTarget)));
            }
            catch (System.Exception ex)
            {
                Internals.Log?.Error("Error performing external drop", ex);
                throw;
            }
        }

        /// <summary>
        /// The old rows are cleared only when the new folder has no children.
        /// </summary>
        protected override bool ShouldClearVisualDataOnDataContextChange(FileObject newFileObject)
        {
            return !newFileObject.HasChildren;
        }

        /// <summary>
        /// When the shown folder's children change to none on the UI thread while the control is
        /// not visible for updates, the grid drops its rows. This keeps the hidden grid from
        /// holding rows the folder no longer has. Notifications from other threads are skipped by
        /// CheckAccess.
        /// </summary>
        protected override void OnFileObjectPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            base.OnFileObjectPropertyChanged(sender, e);
            if ((e.PropertyName == "ChildrenWithoutSubRoots") && Dispatcher.CheckAccess() && (sender is FileObject changedFolder) && (DataContext == changedFolder) && !changedFolder.HasChildren && !IsControlVisibleForUpdate())
            {
                SortKeepingDataGrid?.DropRows();
            }
        }

        /// <summary>
        /// Sorts the drive groups by where the first item's parent sits among its own parent's
        /// children. Example: if the parents of two groups sit at positions 0 and 2 in that list,
        /// the group at 0 comes first. Empty groups, entries without such a parent, and parents not
        /// found in the list all get int.MaxValue and sort last, comparing equal among themselves.
        /// </summary>
        private sealed class DriveGroupsInTreeOrder : IComparer
        {
            public int Compare(object x, object y)
            {
                return Rank(x).CompareTo(Rank(y));
            }

            // Position of the group's parent among its siblings in the tree; unknown groups go last.
            private static int Rank(object group)
            {
                if ((group is CollectionViewGroup viewGroup) && (viewGroup.ItemCount > 0) &&
                    (viewGroup.Items[0] is FileObject first) && (first.Parent is FileObject parent))
                {
                    var siblings = parent.Parent?.Children;
                    if (siblings != null)
                    {
                        int index = siblings.IndexOf(parent);
                        return (index >= 0) ? index : int.MaxValue;
                    }
                }
                return int.MaxValue;
            }
        }
    }
}
