using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MelsaRa.Shared.FileSystem.Support;
using MelsaRa.DiskStat.WinApp.Dialogs;
using MelsaRa.DiskStat.WinApp.Helpers;
using MelsaRa.DiskStat.WinApp.Logic;
using MelsaRa.DiskStat.WinApp.Main;
using static MelsaRa.DiskStat.WinApp.Main.Content;
using MelsaRa.DiskStat.WinApp.Properties;
using MelsaRa.DiskStat.WinApp.UI.Controls;
using MelsaRa.Shared.Lib.Base;
using MelsaRa.Shared.Lib.UI.Dialogs;
using Logging = MelsaRa.Shared.Lib.Base.Logging;
using ColumnCustomizationDialog = MelsaRa.DiskStat.WinApp.Dialogs.ColumnCustomizationDialog;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using TreeView = System.Windows.Controls.TreeView;

namespace MelsaRa.DiskStat.WinApp.UI.MainControls;

public partial class FileListControl : BaseFilesControl
{
    // Track column visibility state and settings
	private Dictionary<string, bool> _columnVisibility;

    // Add fields for drag and drop
    private Point _dragStartPoint;
    private bool _isDragging;
    private bool _preservedSelectionForDrag;

    /// <summary>
    /// The collection is passed through unchanged.
    /// </summary>
    protected override IEnumerable GetFileObjectCollection(IEnumerable fileObjectCollection) => fileObjectCollection;

    #region Public Methods

    public FileListControl() : base()
    {
        InitializeComponent();
        // Must follow InitializeComponent, which creates the named DataGrid.
        SortKeepingDataGrid = DataGrid;
        SortKeepingDataGrid.FilterItemCallback = FilterItem;

        // Initialize the inplace rename functionality from the base control
        InitializeInplaceRenameSupport();

		// Initialize column visibility settings
		_columnVisibility = new Dictionary<string, bool>
		{
			{"Drive", false},
			{"Modified", true},
			{"Filetype", true},
			{"Size", true},
			{"SizeOnDisk", true},
			{"Files", true},
			{"Folders", true},
			{"Owner", false},           // Owner hidden by default
			{"AccessRights", false},    // AccessRights hidden by default
			{"DigitalSignature", false}, // DigitalSignature hidden by default for performance
			{"SHA256", false}           // SHA256 hidden by default for performance
		};

        // Apply column visibility
        ApplyColumnVisibility();

        // Initialize drag and drop
        InitializeDragAndDrop();
    }

    #endregion

    #region Control Events

    private void DataGridRow_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Does nothing when there is no main window instance.
        MainWindow.Instance?.DiskStatContent.DataGridRow_MouseRightButtonUp(SortKeepingDataGrid,
            ContextMenuType.DataGridRow, sender, e);
    }

    #endregion

    #region Private Methods

    private void FileListControl_DataGrid_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        DataGrid senderDataGrid = sender as DataGrid;

        if (senderDataGrid == null)
            return;

        ContextMenu contextMenu = MainWindow.Instance?.DiskStatContent.GetContextMenu(ContextMenuType.DataGrid, null);

        if (contextMenu != null)
        {
            // Add separator and "Customize columns" option
            contextMenu.Items.Add(new Separator());

            MenuItem customizeColumnsItem = new MenuItem
            {
                Header = Properties.Resources.Menu_CustomizeColumns
            };

            customizeColumnsItem.Click += (s, args) => ShowColumnCustomizationDialog();

            contextMenu.Items.Add(customizeColumnsItem);

            senderDataGrid.ContextMenu = contextMenu;
        }
    }

    public override void UpdateDataContext()
    {
        if (DataContext == null || !(DataContext is FileObject))
        {
            // Anything other than a FileObject clears the grid and resets the mark-all checkbox.
            SetItemSource(null, 0, ListSortDirection.Ascending, -1, ListSortDirection.Ascending);
            UpdateMarkAllCheckBox();

            return;
        }
        else
        {
            SetItemSource(((FileObject)DataContext).ChildrenWithoutSubRoots, 0, ListSortDirection.Ascending, -1,
                ListSortDirection.Ascending);
            // The mark-all header checkbox takes the shown folder as its DataContext.
            DataGrid_MarkAllCheckBox.DataContext = DataContext;
        }
    }

    protected bool FilterItem(object e)
    {
        // Every row passes; the grid shows all children unfiltered.
        return true;
    }

    /// <summary>
	/// Applies current column visibility settings to the DataGrid
	/// </summary>
	private void ApplyColumnVisibility()
	{
		// The dictionary must hold all five of these keys, including after the dialog replaces it,
		// because the indexer throws on a missing key.
		if (FileList_Drive != null)
			FileList_Drive.Visibility = _columnVisibility["Drive"] ? Visibility.Visible : Visibility.Collapsed;

		if (FileList_Owner != null)
			FileList_Owner.Visibility = _columnVisibility["Owner"] ? Visibility.Visible : Visibility.Collapsed;

		if (FileList_AccessRights != null)
			FileList_AccessRights.Visibility = _columnVisibility["AccessRights"] ? Visibility.Visible : Visibility.Collapsed;

		if (FileList_DigitalSignature != null)
			FileList_DigitalSignature.Visibility = _columnVisibility["DigitalSignature"] ? Visibility.Visible : Visibility.Collapsed;

		if (FileList_SHA256 != null)
			FileList_SHA256.Visibility = _columnVisibility["SHA256"] ? Visibility.Visible : Visibility.Collapsed;
	}

	/// <summary>
	/// Shows the column customization dialog
	/// </summary>
	public void ShowColumnCustomizationDialog()
	{
		ColumnCustomizationDialog dialog = new ColumnCustomizationDialog(_columnVisibility);

		if (dialog.ShowDialog() == true)
		{
			// The dictionary is replaced only when the dialog is confirmed; on cancel the current
			// settings stay.
			_columnVisibility = dialog.ColumnVisibility;
			ApplyColumnVisibility();
		}
	}

	/// <summary>
	/// Sets the visibility of the Owner column
	/// </summary>
	public void SetOwnerColumnVisibility(bool isVisible)
	{
		// The dictionary is updated as well as the column, so a later ApplyColumnVisibility keeps
		// this choice. The indexer adds the key if it is missing.
		_columnVisibility["Owner"] = isVisible;
		if (FileList_Owner != null)
			FileList_Owner.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
	}

	/// <summary>
	/// Sets the visibility of the Digital Signature column
	/// </summary>
	public void SetDigitalSignatureColumnVisibility(bool isVisible)
	{
		_columnVisibility["DigitalSignature"] = isVisible;
		if (FileList_DigitalSignature != null)
			FileList_DigitalSignature.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
	}

	/// <summary>
	/// Sets the visibility of the SHA256 column
	/// </summary>
	public void SetSHA256ColumnVisibility(bool isVisible)
	{
		_columnVisibility["SHA256"] = isVisible;
		if (FileList_SHA256 != null)
			FileList_SHA256.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
	}

	/// <summary>
	/// Checks if the Owner column is currently visible
	/// </summary>
	public bool IsOwnerColumnVisible()
	{
		// A missing key reads as hidden instead of throwing.
		return _columnVisibility.ContainsKey("Owner") && _columnVisibility["Owner"];
	}

	/// <summary>
	/// Checks if the Digital Signature column is currently visible
	/// </summary>
	public bool IsDigitalSignatureColumnVisible()
	{
		return _columnVisibility.ContainsKey("DigitalSignature") && _columnVisibility["DigitalSignature"];
	}

	/// <summary>
	/// Checks if the SHA256 column is currently visible
	/// </summary>
	public bool IsSHA256ColumnVisible()
	{
		return _columnVisibility.ContainsKey("SHA256") && _columnVisibility["SHA256"];
	}

    #endregion

    #region Drag and Drop Methods

    private void InitializeDragAndDrop()
    {
        // Enable drop on the DataGrid
        DataGrid.AllowDrop = true;

        // Add event handlers - MouseLeftButtonDown now supports both drag and drag selection
        DataGrid.PreviewMouseLeftButtonDown += DataGrid_PreviewMouseLeftButtonDown;
        DataGrid.PreviewMouseLeftButtonUp += DataGrid_PreviewMouseLeftButtonUp;
        DataGrid.MouseMove += DataGrid_MouseMove;
        DataGrid.DragOver += DataGrid_DragOver;
        DataGrid.Drop += DataGrid_Drop;
    }

    private void DataGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Position is taken relative to the window, the same reference MouseMove uses, so the drag
        // vector compares like coordinates.
        _dragStartPoint = e.GetPosition(null);
        _isDragging = false;
        _preservedSelectionForDrag = false;

        // Check if we're clicking on an already selected row AND we have multiple selected items
        // If so, preserve selection to enable drag operation (same behavior as Copy/Move/Delete buttons)
        if (e.OriginalSource is DependencyObject hitTest)
        {
            DataGridRow row = FindVisualParent<DataGridRow>(hitTest);
            if (row != null && row.IsSelected && DataGrid.SelectedItems.Count > 1)
            {
                // Check if Ctrl/Shift are not pressed (no modifier keys for selection change)
                ModifierKeys mods = Keyboard.Modifiers;
                if ((mods & (ModifierKeys.Control | ModifierKeys.Shift)) == 0)
                {
                    // Preserve the current selection - don't let DataGrid change it
                    // This allows drag to work with multiple selected items
                    _preservedSelectionForDrag = true;
                    // Handling the preview event stops the DataGrid from collapsing a
                    // multi-selection to the clicked row, so a drag started here carries every
                    // selected item. This happens only when the clicked row is already selected,
                    // more than one row is selected, and neither Ctrl nor Shift is held.
                    e.Handled = true; // Prevent DataGrid from changing selection
                }
            }
        }
    }

    private void DataGrid_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // If we preserved selection for a potential drag that did not happen,
        // keep the event handled so the preserved selection stays
        if (_preservedSelectionForDrag && !_isDragging)
        {
            // If the press preserved the selection and no drag followed, the release is swallowed
            // too, so a plain click on an already selected row keeps the whole multi-selection.
            e.Handled = true;
        }

        // The flag is cleared on every release so the next press starts from a clean state.
        _preservedSelectionForDrag = false;
    }

    private void DataGrid_MouseMove(object sender, MouseEventArgs e)
    {
        // The guard keeps a second drag from starting while one is already running.
        if (e.LeftButton == MouseButtonState.Pressed && !_isDragging)
        {
            Point currentPosition = e.GetPosition(null);
            Vector dragVector = _dragStartPoint - currentPosition;

            // Check if the mouse has moved enough to start a drag operation
            if (Math.Abs(dragVector.X) > SystemParameters.MinimumHorizontalDragDistance ||
                Math.Abs(dragVector.Y) > SystemParameters.MinimumVerticalDragDistance)
            {
                // Get selected items
                List<FileObject> selectedItems = DataGrid.SelectedItems.Cast<FileObject>().ToList();

                // With nothing selected no drag starts and _isDragging stays false, so a later
                // move can try again.
                if (selectedItems.Count > 0)
                {
                    _isDragging = true;
                    StartDragOperation(selectedItems);
                }
            }
        }
    }

    private void StartDragOperation(List<FileObject> selectedItems)
    {
        try
        {
            FileObjectCollection fileObjects = new FileObjectCollection();

            foreach (FileObject item in selectedItems)
            {
                fileObjects.Add(item);
            }

            // An empty collection starts no drag.
            if (fileObjects.Count == 0)
                return;

            // Create data object with the internal drag format
            DataObject dataObject = DragDropHelper.CreateInternalDragData(fileObjects);

            // Log the drag operation
            Logging.Internals.Log?.Info($"Starting drag operation with {fileObjects.Count} item(s)");

            // Start the drag operation
            DragDropEffects effect = DragDrop.DoDragDrop(DataGrid, dataObject, DragDropEffects.Copy | DragDropEffects.Move);

            Logging.Internals.Log?.Debug($"Drag operation completed with effect: {effect}");
        }
        catch (Exception ex)
        {
            Logging.Internals.Log?.Error("Error starting drag operation", ex);
        }
        finally
        {
            // DoDragDrop returns only when the drag ends, so clearing the flag here, even after a
            // failure, lets the next mouse move start a new drag.
            _isDragging = false;
        }
    }

    private void DataGrid_DragOver(object sender, DragEventArgs e)
    {
        try
        {
            FileObject targetFolder = GetDropTargetFromDataContext();
            bool isInternalDrag = DragDropHelper.IsInternalDrag(e.Data);

            if (!DragDropHelper.IsValidDropTarget(targetFolder))
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            // Validate drag data
            if (!isInternalDrag && !DragDropHelper.IsValidDragData(e.Data))
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            // Determine drop effect based on operation type and modifier keys
            e.Effects = DragDropHelper.GetDragEffect(e.AllowedEffects, e.KeyStates, isInternalDrag);
            // Marking the event handled keeps the grid from overriding the chosen effect.
            e.Handled = true;
        }
        catch (Exception ex)
        {
            Logging.Internals.Log?.Error("Error during drag over", ex);
            e.Effects = DragDropEffects.None;
            e.Handled = true;
        }
    }

    private void DataGrid_Drop(object sender, DragEventArgs e)
    {
        try
        {
            FileObject targetFolder = GetDropTargetFromDataContext();
            if (!DragDropHelper.IsValidDropTarget(targetFolder))
            {
                // A drop with no valid target folder shows a warning instead of copying or moving
                // anything.
                MessageBoxEx.Show(
                    Properties.Resources.DragDrop_Error_NoTargetFolder,
                    "O&O DiskCommander", MessageBoxButton.OK, MessageBoxImage.Warning);
                e.Handled = true;
                return;
            }

            // Handle drop
            if (DragDropHelper.IsInternalDrag(e.Data))
            {
                // Internal drag & drop within the application
                FileObjectCollection fileObjects = DragDropHelper.GetInternalDragData(e.Data);
                if (fileObjects != null && fileObjects.Count > 0)
                {
                    // The effect is resolved from the allowed effects and modifier keys, as in
                    // DragOver; only Move or Copy does anything.
                    PerformInternalDrop(fileObjects, targetFolder,
                        DragDropHelper.GetDragEffect(e.AllowedEffects, e.KeyStates, true));
                }
            }
            else
            {
                // External drag & drop from other applications
                List<string> filePaths = DragDropHelper.GetFilePathsFromDragData(e.Data);
                if (filePaths != null && filePaths.Count > 0)
                {
                    // External drops are always copied, whatever effect the drag reports.
                    PerformExternalDrop(filePaths, targetFolder);
                }
            }

            e.Handled = true;
        }
        catch (Exception ex)
        {
            Logging.Internals.Log?.Error("Error during drop operation", ex);
            MessageBoxEx.Show(
                Properties.Resources.DragDrop_Error_OperationFailed,
                "O&O DiskCommander", MessageBoxButton.OK, MessageBoxImage.Error);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Returns null when DataContext is not a FileObject.
    /// </summary>
    private FileObject GetDropTargetFromDataContext()
    {
        // This control directly binds to a FileObject as DataContext
        return DataContext as FileObject;
    }

    private void PerformInternalDrop(FileObjectCollection fileObjects, FileObject targetFolder, DragDropEffects effect)
    {
        try
        {
            // Validate source and target
            if (!DragDropHelper.ValidateSourceAndTarget(FileObjectCollection.GetPaths(fileObjects), targetFolder.FullPath ?? ""))
                return;

            Logging.Internals.Log?.Info($"Internal drop: {fileObjects.Count} item(s) to {targetFolder.FullPath} with effect {effect}");

            // Perform the operation based on the effect
            if (effect == DragDropEffects.Move)
            {
                FileOperations.Move(fileObjects, targetFolder.FullPath!);
            }
            else if (effect == DragDropEffects.Copy)
            {
                FileOperations.Copy(fileObjects, targetFolder.FullPath!);
            }
        }
        catch (Exception ex)
        {
            Logging.Internals.Log?.Error("Error performing internal drop", ex);
            // Rethrown so the Drop handler logs it and shows the failure message.
            throw;
        }
    }

    private void PerformExternalDrop(List<string> filePaths, FileObject targetFolder)
    {
        try
        {
            // Validate source and target
            if (!DragDropHelper.ValidateSourceAndTarget(filePaths, targetFolder.FullPath))
                return;

            Logging.Internals.Log?.Info($"External drop: {filePaths.Count} item(s) to {targetFolder.FullPath}");

            // Use Windows shell operations for external files
            ShellFileOperation.Copy(filePaths, targetFolder.FullPath);
        }
        catch (Exception ex)
        {
            Logging.Internals.Log?.Error("Error performing external drop", ex);
            // Rethrown so the Drop handler logs it and shows the failure message.
            throw;
        }
    }

    #endregion

    /// <summary>
    /// Decides whether visual data is cleared when the DataContext changes
    /// </summary>
    /// <param name="newFileObject">The new FileObject being set as DataContext</param>
    /// <returns>True if the new FileObject has no children, otherwise False</returns>
    protected override bool ShouldClearVisualDataOnDataContextChange(FileObject newFileObject)
    {
        // Visual data is cleared only when the new folder has no children. newFileObject must not
        // be null.
        return !newFileObject.HasChildren;
    }
}
