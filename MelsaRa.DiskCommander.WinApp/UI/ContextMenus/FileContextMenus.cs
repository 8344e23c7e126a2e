/*
 * Builds the right-click menus for the file grids, the folder tree and the tree map, and handles
 * the commands those menus run. A right-click on a row selects it and wraps its item in a
 * one-element collection. GetContextMenu then picks a builder by ContextMenuType, and that builder
 * adds only the entries the item's flags allow. Grid menus also get CSV export, and in one edition
 * ForEdition removes analysis-bound entries and any separators left dangling. A new menu is built
 * on each request, so labels and enabled states match the item at that moment, and several lambdas
 * capture the clicked item at build time. Most click handlers find their target through the menu
 * item's DataContext, the grid or tree selection, or the grid the menu was placed on, and then
 * forward the work to the Content shell in _shell.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using MelsaRa.DiskCommander.WinApp.Logic;
using MelsaRa.DiskCommander.WinApp.Main;
using MelsaRa.DiskCommander.WinApp.Properties;
using MelsaRa.DiskCommander.WinApp.UI.Controls;
using MelsaRa.Shared.FileSystem;
using MelsaRa.Shared.FileSystem.Abstraction.System;
using static MelsaRa.Shared.Lib.Base.Logging.Internals;
using MelsaRa.Shared.Lib.UI.Dialogs;
using System.Diagnostics;
using System.IO;
using System.Linq;
using MelsaRa.DiskCommander.WinApp.Licensing;
using MelsaRa.DiskCommander.WinApp.Logic.Navigation;
using MelsaRa.DiskCommander.WinApp.Dialogs;
using MelsaRa.DiskCommander.WinApp.Logic.RemoteStorage;
using System.Windows;
using MelsaRa.Shared.Lib.UI.Support;
using System.Windows.Controls;
using System.Windows.Input;
using ContextMenu = System.Windows.Controls.ContextMenu;
using MenuItem = System.Windows.Controls.MenuItem;
using ItemCollection = System.Collections.IEnumerable;
using DataGrid = System.Windows.Controls.DataGrid;
using DataGridRow = System.Windows.Controls.DataGridRow;
using MelsaRa.DiskCommander.LibEngine.Configuration;
using Config = MelsaRa.Shared.FileSystem.Config;

namespace MelsaRa.DiskCommander.WinApp.UI.ContextMenus;

/// <summary>
/// Holds no state besides the shell reference; every menu is built anew each time one is requested.
/// </summary>
public sealed class FileContextMenus
{
    /// <summary>
    /// Every builder and click handler reaches the grids, tree, tree map and file operations
    /// through this shell, which is set once in the constructor.
    /// </summary>
    private readonly Content _shell;

    public FileContextMenus(Content shell)
    {
        _shell = shell;
    }

    /// <summary>
    /// The selection of whichever grid the shell reports as selected, which is not necessarily the
    /// grid the menu opened on; it is null when no grid is selected, and grid handlers pass that
    /// null straight on to the file operations.
    /// </summary>
    private FileObjectCollection? SelectedItems => _shell.SelectedDataGrid?.SelectedItemsClean;

    /// <summary>
    /// Public entry for right-clicks on rows, accepting both DataGridRow and ListViewItem senders;
    /// it selects the clicked element, then builds a fresh menu for its bound item and assigns it
    /// to that element's ContextMenu, so the menu reflects the item's flags as of this click.
    /// </summary>
    public void DataGridRow_MouseRightButtonUp(DataGrid dataGrid, ContextMenuType contextMenuType, object sender, MouseButtonEventArgs e)
    {
        // For a supported sender exactly one of these casts succeeds; when both fail, or no grid
        // is given, the method returns without touching any menu.
        var row = sender as DataGridRow;
        var listItem = sender as ListViewItem;
        if (dataGrid is null ||
            row is null && listItem is null)
        {
            return;
        }

        // From here on both element types are handled as a FrameworkElement, because only
        // DataContext, IsSelected and ContextMenu are needed.
        var fe = (FrameworkElement?) row ?? listItem;
        if (fe is null)
        {
            return;
        }

        // Selecting first puts the clicked item into its grid's selection, which the
        // selection-based handlers such as Mark and Unmark read later.
        if (row is not null)
        {
            row.IsSelected = true;
        }
        else if (listItem is not null)
        {
            listItem.IsSelected = true;
        }

        // File-type statistics rows are bound to FileObjectType rather than FileObject, so they
        // need their own collection type; BuildContextMenu casts to the matching collection, and a
        // mismatch there would throw.
        if (contextMenuType == ContextMenuType.DataGridRow_FileTypeStats)
        {
            // A row bound to anything else gets no new menu and keeps whatever ContextMenu it
            // already had.
            if (fe.DataContext is not FileObjectType fileObjectType)
            {
                return;
            }

            fe.ContextMenu = GetContextMenu(contextMenuType, new FileObjectTypeCollection { fileObjectType });
        }
        else
        {
            if (fe.DataContext is not FileObject fileObject)
            {
                return;
            }

            // The single clicked item goes into a one-element collection because BuildContextMenu
            // reads only index 0.
            fe.ContextMenu = GetContextMenu(contextMenuType, new FileObjectCollection { fileObject });
        }
    }

    /// <summary>
    /// On a right-click on the grid background, the menu targets the shell's command folder rather
    /// than a row item, so no items are passed.
    /// </summary>
    private void DataGrid_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is not DataGrid dataGrid)
        {
            return;
        }

        dataGrid.ContextMenu = GetContextMenu(ContextMenuType.DataGrid, null);
    }

    /// <summary>
    /// Background menu of a grid: Explore, plus Paste and New folder for the folder passed in; a
    /// null folder leaves Paste disabled and omits New folder.
    /// </summary>
    private ContextMenu GetContextMenuForDataGrid(FileObject? selectedFolder)
    {
        var contextMenu = new ContextMenu();

        contextMenu.Items.Add(CreateMenuItem(Resources.Menu_Explore, null, Menu_Explore_OnClick));

        contextMenu.Items.Add(new Separator());

        // Paste needs both the folder's permission and the file operations' CanPaste; if either is
        // false the entry stays visible but disabled.
        contextMenu.Items.Add(CreateMenuItem(Resources.Menu_Paste, "CmdPastePath", Menu_ShellPaste_OnClick, selectedFolder?.IsPasteAllowed == true && _shell.Files.CanPaste));
        if (selectedFolder?.IsNewFolderAllowed == true)
        {
            contextMenu.Items.Add(CreateMenuItem(Resources.Menu_Edit_NewFolder, "CreateFolderPath", Menu_Edit_NewFolder_OnClick, selectedFolder?.IsNewFolderAllowed ?? false));
        }

        return contextMenu;
    }

    /// <summary>
    /// Grid row menu for an item inside an opened backup image: restore,
    /// copy path, analyze and mark — no write verbs.
    /// </summary>
    private ContextMenu GetContextMenuForBackupRow(FileObject fileObject)
    {
        var contextMenu = new ContextMenu();

        // The restore and copy-path commands receive no item from this menu; only Restore to
        // original is checked against the clicked item, and it stays visible but disabled when
        // that check fails.
        contextMenu.Items.Add(CreateMenuItem(Resources.Toolbar_RestoreTo, "CmdCopyPath", (_, _) => _shell.RestoreTo()));
        contextMenu.Items.Add(CreateMenuItem(Resources.Toolbar_RestoreToOriginal, null, (_, _) => _shell.RestoreToOriginal(),
            BackupRestore.CanRestoreToOriginal(fileObject)));

        contextMenu.Items.Add(CreateMenuItem(Resources.Toolbar_CopyPath, null, (_, _) => _shell.CopyBackupPaths()));

        contextMenu.Items.Add(new Separator());

        contextMenu.Items.Add(CreateMenuItem(Resources.Menu_Analyze, "AnalyzeDiskPath", Menu_AnalyzeDrive_OnClick));

        contextMenu.Items.Add(new Separator());

        // Mark appears unless Marked is true and Unmark unless it is false, so only a value that
        // is neither shows both; these entries use the selection handlers and so act on every
        // selected row of the grid.
        if (fileObject.Marked != true)
        {
            contextMenu.Items.Add(CreateMenuItem(Resources.Menu_Mark, "SelectPath", Menu_MarkSelection_OnClick));
        }

        if (fileObject.Marked != false)
        {
            contextMenu.Items.Add(CreateMenuItem(Resources.Menu_Unmark, "CmdRemoveSelectionPath", Menu_UnmarkSelection_OnClick));
        }

        return contextMenu;
    }

    /// <summary>
    /// Grid row menu for the catalogue content of a remembered drive: copy path,
    /// analyze and mark only — never a write command.
    /// </summary>
    private ContextMenu GetContextMenuForCatalogRow(FileObject fileObject)
    {
        var contextMenu = new ContextMenu();

        // Copy path calls the same shell command as in backup rows and gets no item from this
        // menu.
        contextMenu.Items.Add(CreateMenuItem(Resources.Toolbar_CopyPath, "CmdCopyPath", (_, _) => _shell.CopyBackupPaths()));

        contextMenu.Items.Add(new Separator());

        contextMenu.Items.Add(CreateMenuItem(Resources.Menu_Analyze, "AnalyzeDiskPath", Menu_AnalyzeDrive_OnClick));

        contextMenu.Items.Add(new Separator());

        if (fileObject.Marked != true)
        {
            contextMenu.Items.Add(CreateMenuItem(Resources.Menu_Mark, "SelectPath", Menu_MarkSelection_OnClick));
        }

        if (fileObject.Marked != false)
        {
            contextMenu.Items.Add(CreateMenuItem(Resources.Menu_Unmark, "CmdRemoveSelectionPath", Menu_UnmarkSelection_OnClick));
        }

        return contextMenu;
    }

    /// <summary>
    /// Tree menu for a remembered drive's catalogue node: expand/collapse, copy path,
    /// analyze and mark; on the volume itself also the update toggle, thumbnail
    /// removal and forgetting the drive.
    /// </summary>
    private ContextMenu GetContextMenuForCatalogNode(FileObject fileObject)
    {
        var contextMenu = new ContextMenu();

        // Unlike the regular tree menu, this one always offers exactly one of Expand or Collapse,
        // because any IsExpanded value other than true counts as collapsed.
        if (fileObject.IsExpanded == true)
        {
            contextMenu.Items.Add(CreateMenuItem(Resources.Menu_Collapse, "CollapsePath", Menu_Collapse_OnClick));
        }
        else
        {
            contextMenu.Items.Add(CreateMenuItem(Resources.Menu_Expand, "ExpandPath", Menu_Expand_OnClick));
        }

        contextMenu.Items.Add(new Separator());

        // Copies this node's own full path, captured when the menu is built, rather than asking
        // the shell for a selection.
        contextMenu.Items.Add(CreateMenuItem(Resources.Toolbar_CopyPath, "CmdCopyPath", (_, _) => ClipboardEx.CopyTo(fileObject.FullPath, false)));

        contextMenu.Items.Add(CreateMenuItem(Resources.Menu_Analyze, "AnalyzeDiskPath", Menu_AnalyzeDrive_OnClick));

        contextMenu.Items.Add(new Separator());

        // Tree nodes mark only the node itself through its DataContext, not a grid selection.
        if (fileObject.Marked != true)
        {
            contextMenu.Items.Add(CreateMenuItem(Resources.Menu_Mark, "SelectPath", Menu_Mark_OnClick));
        }

        if (fileObject.Marked != false)
        {
            contextMenu.Items.Add(CreateMenuItem(Resources.Menu_Unmark, "CmdRemoveSelectionPath", Menu_Unmark_OnClick));
        }

        // Only the volume itself carries the remembered-drive commands.
        if (fileObject.IsVolume &&
            RememberedDriveStore.Of(fileObject) is { } rememberedDrive)
        {
            contextMenu.Items.Add(new Separator());
            // The label names the opposite of the stored setting, and the click negates the value
            // it reads at click time; since a new menu is built for each opening, label and action
            // agree. Example: with RefreshOnConnect true the label is the do-not-update text and
            // the click stores false.
            contextMenu.Items.Add(CreateMenuItem(rememberedDrive.RefreshOnConnect
                ? Resources.Toolbar_DoNotUpdateWhenConnected
                : Resources.Toolbar_UpdateWhenConnected, "RefreshPath",
                (_, _) => RememberedDriveStore.SetRefreshOnConnect(rememberedDrive, !rememberedDrive.RefreshOnConnect)));
            // Thumbnail removal is offered only while thumbnails are kept; this menu has no entry
            // to start keeping them, unlike the regular tree menu.
            if (rememberedDrive.KeepThumbnails)
            {
                contextMenu.Items.Add(CreateMenuItem(
                    Resources.Thumbnails_RemoveVerb,
                    null,
                    (_, _) => _shell.RemoveThumbnails(rememberedDrive)));
            }

            contextMenu.Items.Add(CreateMenuItem(Resources.Toolbar_ForgetDrive, "DiscardPath",
                (_, _) => _shell.ForgetDrive(rememberedDrive)));
        }

        return contextMenu;
    }

    /// <summary>
    /// Main row menu for the file list. Backup-image items and catalogue content are checked first
    /// and return their own restricted menus, so none of the write entries below are reached for
    /// them; the backup check runs first, so an item that meets both conditions gets the backup
    /// menu.
    /// </summary>
    private ContextMenu GetContextMenuForDataGridRow(FileObject fileObject)
    {
        // Items inside an opened backup image get the read-only backup menu.
        if (fileObject?.MountedImageVolume is not null)
        {
            return GetContextMenuForBackupRow(fileObject);
        }

        // Catalogue content of a remembered drive: navigate, analyze, copy — never write.
        if (RememberedDriveStore.GhostVolumeOf(fileObject) is not null)
        {
            return GetContextMenuForCatalogRow(fileObject);
        }

        var contextMenu = new ContextMenu();

        // The label depends on the file type through OpenLabelOf, while enabling depends only on
        // IsOpenAllowed; a null item gets a disabled entry.
        contextMenu.Items.Add(CreateMenuItem(OpenLabelOf(fileObject), "MenuImportPath", Menu_Open_OnClick, fileObject?.IsOpenAllowed ?? false));

        // Open in other pane, in split view only.
        if (_shell.IsSplitView &&
            fileObject is { } openInOtherPaneTarget &&
            (openInOtherPaneTarget.IsFolder || openInOtherPaneTarget.IsVolumeOrSubRoot) &&
            !openInOtherPaneTarget.IsRoot)
        {
            // Offered only for folders, volumes or sub-roots that are not the root; the target is
            // captured, so the other pane opens this item even if the selection changes before the
            // click.
            contextMenu.Items.Add(CreateMenuItem(Resources.ContextMenu_OpenInOtherPane, "SplitViewPath",
                (_, _) => _shell.OpenInOtherPane(openInOtherPaneTarget),
                openInOtherPaneTarget.IsOpenAllowed));
        }

        // Remote-storage file: open it or download it.
        if (fileObject is { IsRemote: true, IsFile: true } remoteStorageFile)
        {
            // Remote files get the open-with and download entries in addition to the regular Open;
            // both receive the captured remote item.
            contextMenu.Items.Add(CreateMenuItem(Resources.RemoteEdit_Menu_OpenWith, null,
                (_, _) => RemoteFileOpener.Open(remoteStorageFile, true)));
            contextMenu.Items.Add(CreateMenuItem(Resources.RemoteEdit_Menu_DownloadTo, null,
                (_, _) => RemoteFileOpener.DownloadTo(remoteStorageFile)));
        }

        // The connection's own root carries no restore verb.
        if (fileObject is { IsRemote: true, IsRemoteConnection: false })
        {
            // The restore acts on the whole selection only when the clicked item belongs to it,
            // otherwise on the clicked item alone. Example: with A and B selected, right-clicking
            // B gives [A, B], while right-clicking C, which is not selected, gives [C]. The list
            // is taken now, so later selection changes do not alter what is restored.
            var selection = SelectedItems?.ToList() is { } existing && existing.Contains(fileObject)
                ? existing
                : [fileObject];
            // The entry is left out, not disabled, when the backend reports that this selection
            // cannot be restored.
            if (RemoteArchiveCommands.CanRestore(selection))
            {
                contextMenu.Items.Add(CreateMenuItem(Properties.Resources.RemoteArchive_Menu_RequestRestore, null,
                    (_, _) => RemoteArchiveCommands.RequestRestore(selection)));
            }
        }

        // Disk images the app opens itself can also be handed to Windows.
        if (fileObject is { IsFile: true, IsReadOnly: false } opensInWindows &&
            MainWindow.IsDiskImageFile(opensInWindows.FullPath) &&
            MainWindow.IsOpenableInApp(opensInWindows.FullPath))
        {
            // Shown only for writable files that are both disk images and openable by the app,
            // alongside the app's own Open verb, whose label then names a backup or a snapshot.
            contextMenu.Items.Add(CreateMenuItem(Resources.Menu_OpenWithWindows, null, Menu_OpenWithWindows_OnClick));
        }

        // Explore is enabled only for items whose IsReadOnly is explicitly false; a null item
        // yields null, which also disables it.
        contextMenu.Items.Add(CreateMenuItem(Resources.Menu_Explore, "ExplorerPath", Menu_Explore_OnClick, fileObject?.IsReadOnly == false));

        AppendPinItem(contextMenu, fileObject);

        // Archive entries and remote files skip analysis and the duplicate search; a null item
        // still gets both, since null != true holds and null does not match the remote-file
        // pattern.
        if (fileObject?.IsArchiveEntry != true &&
            (fileObject is not { IsRemote: true, IsFile: true })) // analyzing a remote file is meaningless
        {
            contextMenu.Items.Add(new Separator());
            contextMenu.Items.Add(CreateMenuItem(Resources.Menu_Analyze, "AnalyzeDiskPath", Menu_AnalyzeDrive_OnClick));
            AppendFindDuplicatesItem(contextMenu, fileObject);
        }

        contextMenu.Items.Add(new Separator());

        // For a null item Marked reads as null, so both Mark and Unmark appear.
        if (fileObject?.Marked != true)
        {
            contextMenu.Items.Add(CreateMenuItem(Resources.Menu_Mark, "SelectPath", Menu_MarkSelection_OnClick));
        }

        if (fileObject?.Marked != false)
        {
            contextMenu.Items.Add(CreateMenuItem(Resources.Menu_Unmark, "CmdRemoveSelectionPath", Menu_UnmarkSelection_OnClick));
        }

        contextMenu.Items.Add(new Separator());

        // Copy, Cut and Delete also require the shell to report a file or folder selected in a
        // grid, because their handlers act on the grid selection rather than on this row.
        contextMenu.Items.Add(CreateMenuItem(Resources.Menu_Copy, "CmdCopyPath", Menu_ShellCopy_OnClick, fileObject?.IsCopyAllowed == true && _shell.IsAnyFileOrFolderSelectedInDataGrid));
        contextMenu.Items.Add(CreateMenuItem(Resources.Menu_Cut, "CmdCutPath", Menu_ShellCut_OnClick, fileObject?.IsCutAllowed == true && _shell.IsAnyFileOrFolderSelectedInDataGrid));
        contextMenu.Items.Add(CreateMenuItem(Resources.Menu_Paste, "CmdPastePath", Menu_ShellPaste_OnClick, fileObject?.IsPasteAllowed == true && _shell.Files.CanPaste));

        if (fileObject?.IsRenameAllowed == true)
        {
            contextMenu.Items.Add(CreateMenuItem(Resources.Menu_Edit_Rename, "RenamePath", Menu_Edit_Rename_OnClick));
        }

        contextMenu.Items.Add(new Separator());

        contextMenu.Items.Add(CreateMenuItem(Resources.Menu_Edit_Delete, "CmdDeletePath", Menu_ShellDelete_OnClick, fileObject?.IsDeleteAllowed == true && _shell.IsAnyFileOrFolderSelectedInDataGrid));
        // Permanent delete uses exactly the same enabling rule and icon as the normal delete; only
        // the handler differs.
        contextMenu.Items.Add(CreateMenuItem(Resources.Menu_Edit_DeletePermanently, "CmdDeletePath", Menu_ShellDeletePermanently_OnClick, fileObject?.IsDeleteAllowed == true && _shell.IsAnyFileOrFolderSelectedInDataGrid));

        if (fileObject?.IsNewFolderAllowed == true)
        {
            contextMenu.Items.Add(CreateMenuItem(Resources.Menu_Edit_NewFolder, "CreateFolderPath", Menu_Edit_NewFolder_OnClick));
        }

        if (fileObject?.IsPropertiesAllowed == true)
        {
            contextMenu.Items.Add(new Separator());
            contextMenu.Items.Add(CreateMenuItem(Resources.Menu_Edit_Properties, "PropertiesPath", Menu_Edit_Properties_OnClick));
        }

        return contextMenu;
    }

    /// <summary>The Open verb's label: snapshot or backup for files the app
    /// opens itself, plain Open otherwise.</summary>
    private static string OpenLabelOf(FileObject? fileObject)
    {
        // Example: a writable file that the app can open and that Config reports as a database
        // file gets the snapshot label, and the same kind of file failing that test gets the
        // backup label; a folder, a read-only file or null gets plain Open. When
        // Edition.IsValnoLio is set, the snapshot label is in ForEdition's removal list, so that
        // Open entry disappears entirely.
        if (fileObject is not { IsFile: true, IsReadOnly: false } openIt ||
            !MainWindow.IsOpenableInApp(openIt.FullPath))
        {
            return Resources.Menu_Open;
        }

        return Config.IsDatabaseFile(openIt.FullPath)
            ? Resources.Menu_OpenSnapshot
            : Resources.Menu_OpenBackup;
    }

    /// <summary>
    /// The type-statistics menu holds only Mark and Unmark, which act on the grid selection;
    /// BuildContextMenu adds CSV export afterwards.
    /// </summary>
    private ContextMenu GetContextMenuForDataGridRow_FileTypeStats(FileObjectType? item)
    {
        var contextMenu = new ContextMenu();

        if (item?.Marked != true)
        {
            contextMenu.Items.Add(CreateMenuItem(Resources.Menu_Mark, "SelectPath", Menu_MarkSelection_OnClick));
        }

        if (item?.Marked != false)
        {
            contextMenu.Items.Add(CreateMenuItem(Resources.Menu_Unmark, "CmdRemoveSelectionPath", Menu_UnmarkSelection_OnClick));
        }

        return contextMenu;
    }

    /// <summary>
    /// Filtered-file rows get Open, Explore and the clipboard and delete verbs, but no Paste, New
    /// folder, analysis or pin entries.
    /// </summary>
    private ContextMenu GetContextMenuForDataGridRow_FilteredFiles(FileObject? fileObject)
    {
        var contextMenu = new ContextMenu();

        contextMenu.Items.Add(CreateMenuItem(Resources.Menu_Open, "MenuImportPath", Menu_Open_OnClick, fileObject?.IsOpenAllowed ?? false));
        contextMenu.Items.Add(CreateMenuItem(Resources.Menu_Explore, "ExplorerPath", Menu_Explore_OnClick, fileObject?.IsReadOnly == false));

        contextMenu.Items.Add(new Separator());

        if (fileObject?.Marked != true)
        {
            contextMenu.Items.Add(CreateMenuItem(Resources.Menu_Mark, "SelectPath", Menu_MarkSelection_OnClick));
        }

        if (fileObject?.Marked != false)
        {
            contextMenu.Items.Add(CreateMenuItem(Resources.Menu_Unmark, "CmdRemoveSelectionPath", Menu_UnmarkSelection_OnClick));
        }

        contextMenu.Items.Add(new Separator());

        contextMenu.Items.Add(CreateMenuItem(Resources.Menu_Copy, "CmdCopyPath", Menu_ShellCopy_OnClick, fileObject?.IsCopyAllowed == true && _shell.IsAnyFileOrFolderSelectedInDataGrid));
        contextMenu.Items.Add(CreateMenuItem(Resources.Menu_Cut, "CmdCutPath", Menu_ShellCut_OnClick, fileObject?.IsCutAllowed == true && _shell.IsAnyFileOrFolderSelectedInDataGrid));

        if (fileObject?.IsRenameAllowed == true)
        {
            contextMenu.Items.Add(CreateMenuItem(Resources.Menu_Edit_Rename, "RenamePath", Menu_Edit_Rename_OnClick));
        }

        contextMenu.Items.Add(new Separator());

        contextMenu.Items.Add(CreateMenuItem(Resources.Menu_Edit_Delete, "CmdDeletePath", Menu_ShellDelete_OnClick, fileObject?.IsDeleteAllowed == true && _shell.IsAnyFileOrFolderSelectedInDataGrid));
        contextMenu.Items.Add(CreateMenuItem(Resources.Menu_Edit_DeletePermanently, "CmdDeletePath", Menu_ShellDeletePermanently_OnClick, fileObject?.IsDeleteAllowed == true && _shell.IsAnyFileOrFolderSelectedInDataGrid));

        if (fileObject?.IsPropertiesAllowed == true)
        {
            contextMenu.Items.Add(new Separator());
            contextMenu.Items.Add(CreateMenuItem(Resources.Menu_Edit_Properties, "PropertiesPath", Menu_Edit_Properties_OnClick));
        }

        return contextMenu;
    }

    private ContextMenu GetContextMenuForDataGridRow_Duplicates(FileObject? fileObject)
    {
        var contextMenu = new ContextMenu();

        // Here Open is enabled by IsReadOnly being false, not by IsOpenAllowed as in the main row
        // menu.
        contextMenu.Items.Add(CreateMenuItem(Resources.Menu_Open, "MenuImportPath", Menu_Open_OnClick, fileObject?.IsReadOnly == false));
        contextMenu.Items.Add(CreateMenuItem(Resources.Menu_Explore, "ExplorerPath", Menu_Explore_OnClick, fileObject?.IsReadOnly == false));

        contextMenu.Items.Add(new Separator());
        if (fileObject?.Marked != true)
        {
            contextMenu.Items.Add(CreateMenuItem(Resources.Menu_Mark, "SelectPath", Menu_MarkSelection_OnClick));
        }

        if (fileObject?.Marked != false)
        {
            contextMenu.Items.Add(CreateMenuItem(Resources.Menu_Unmark, "CmdRemoveSelectionPath", Menu_UnmarkSelection_OnClick));
        }

        contextMenu.Items.Add(new Separator());
        // Both batch-marking entries act on the shell's selected folder, not on this row; only the
        // originals variant goes through FeatureGate, which may show an upgrade prompt instead of
        // running.
        contextMenu.Items.Add(CreateMenuItem(Resources.Menu_BatchProcessing_MarkAllDuplicateFiles, "CmdSelectDuplicatesPath", Menu_MarkAllDuplicates_Click));
        contextMenu.Items.Add(CreateMenuItem(Resources.Menu_BatchProcessing_MarkAllOriginalFiles, "CmdSelectOriginalsPath", Menu_MarkAllOriginals_Click));
        // Batch delete depends on two static flags on FileObject rather than on this row: it
        // appears only when no item is read-only and at least one is marked, and it deletes the
        // marked files, not the selection.
        if (!FileObject.IsAnyItemReadOnly &&
            FileObject.IsAnyItemMarked)
        {
            contextMenu.Items.Add(new Separator());
            contextMenu.Items.Add(CreateMenuItem(Resources.Menu_BatchProcessing_Delete, "CmdDeletePath", Menu_BatchProcessing_Delete_OnClick));
        }

        if (fileObject?.IsPropertiesAllowed == true)
        {
            contextMenu.Items.Add(new Separator());
            contextMenu.Items.Add(CreateMenuItem(Resources.Menu_Edit_Properties, "PropertiesPath", Menu_Edit_Properties_OnClick));
        }

        return contextMenu;
    }

    /// <summary>
    /// Public entry for tree nodes; the edition filter runs on the finished menu.
    /// </summary>
    public ContextMenu? GetContextMenuForTreeViewItem(FileObject? fileObject)
        => ForEdition(BuildContextMenuForTreeViewItem(fileObject));

    /// <summary>The light edition has no analysis engine: every entry bound to it is
    /// removed, then the separators left without a section.</summary>
    private static ContextMenu? ForEdition(ContextMenu? contextMenu)
    {
        // A menu passes through unchanged unless Edition.IsValnoLio is set; a null menu always
        // passes through.
        if (contextMenu is null || !Edition.IsValnoLio)
        {
            return contextMenu;
        }

        // Entries are matched by header text, so any entry whose label equals one of these strings
        // is removed whatever handler it carries, while an entry with a different label stays even
        // if it calls the same feature.
        var analysisBound = new HashSet<string>
        {
            Resources.Menu_Analyze,
            Resources.Menu_Actions_Duplicates,
            Resources.Toolbar_RememberDrive,
            Resources.Toolbar_ForgetDrive,
            Resources.Thumbnails_KeepVerb,
            Resources.Thumbnails_RemoveVerb,
            Resources.TabItem_OpenFiles,
            Resources.Menu_Explore,
            Resources.Menu_Edit_Properties,
            Resources.Menu_PinToHome,
            Resources.Menu_UnpinFromHome,
            Resources.Menu_OpenSnapshot,
            Resources.Menu_Snapshot_Unload,
            Resources.Toolbar_UpdateWhenConnected,
            Resources.Toolbar_DoNotUpdateWhenConnected,
            Resources.Menu_ExportCsv,
        };
        // The matches are copied into a list first, because Items cannot be modified while it is
        // being enumerated.
        foreach (var item in contextMenu.Items.OfType<MenuItem>()
                                        .Where(item => item.Header is string header && analysisBound.Contains(header))
                                        .ToList())
        {
            contextMenu.Items.Remove(item);
        }

        // The scan runs from the end, so RemoveAt never shifts an index not yet visited, and last
        // is recomputed against the current count, so trailing separators are removed one by one.
        // Example: [Open, Sep, Analyze, Sep, Copy] loses Analyze above and becomes [Open, Sep,
        // Sep, Copy]; at index 2 that separator follows another and is removed, leaving [Open,
        // Sep, Copy], whose remaining separator is kept.
        for (int i = contextMenu.Items.Count - 1; i >= 0; i--)
        {
            var isSeparator = contextMenu.Items[i] is Separator;
            var first = i == 0;
            var last = i == contextMenu.Items.Count - 1;
            // afterSeparator looks at the item before, which has not been visited yet, so of two
            // adjacent separators the later one is removed and the earlier survives unless it is
            // first or last.
            var afterSeparator = i > 0 && contextMenu.Items[i - 1] is Separator;

            // a separator cannot divide a section that is no longer there
            if (isSeparator && (first || last || afterSeparator))
            {
                contextMenu.Items.RemoveAt(i);
            }
        }

        return contextMenu;
    }

    /// <summary>
    /// Adds the find-duplicates entry when duplicates can be searched for in the item.
    /// </summary>
    private void AppendFindDuplicatesItem(ContextMenu contextMenu, FileObject? fileObject)
    {
        // Nothing is added when Content reports that the item cannot be searched.
        if (!Content.CanFindDuplicatesIn(fileObject))
        {
            return;
        }

        // The item is captured at build time, so the search runs on the right-clicked item even if
        // the selection changes before the click.
        var clicked = fileObject;
        contextMenu.Items.Add(CreateMenuItem(Resources.Menu_Actions_Duplicates, "CmdSearchForDuplicatesPath",
            (_, _) => _shell.FindDuplicatesFromMenu(clicked)));
    }

    /// <summary>The Pin/Unpin to Home entry; absent for items without a home key.</summary>
    private void AppendPinItem(ContextMenu contextMenu, FileObject? fileObject)
    {
        // The key both decides whether the entry is offered and is the value passed to Pin or
        // Unpin; the label reflects the pinned state at build time.
        var key = HomeFolders.KeyOf(fileObject);
        if (key is null)
        {
            return;
        }

        contextMenu.Items.Add(HomeFolders.IsPinned(key)
            ? CreateMenuItem(Resources.Menu_UnpinFromHome, null, (_, _) => HomeFolders.Unpin(key))
            : CreateMenuItem(Resources.Menu_PinToHome, null, (_, _) => HomeFolders.Pin(key)));
    }

    /// <summary>
    /// Regular tree menu. Catalogue nodes of remembered drives go first to their own menu;
    /// everything else is built in sections whose presence depends on the node's flags, with
    /// separators added between them.
    /// </summary>
    private ContextMenu? BuildContextMenuForTreeViewItem(FileObject? fileObject)
    {
        // Catalogue content of a remembered drive: navigate, analyze, copy — never write.
        if (RememberedDriveStore.GhostVolumeOf(fileObject) is not null)
        {
            return GetContextMenuForCatalogNode(fileObject!);
        }

        var contextMenu = new ContextMenu();

        // Expand and Collapse are checked separately, so a null node gets neither, and the menu
        // then starts with the separator below.
        if (fileObject?.IsExpanded == true)
        {
            contextMenu.Items.Add(CreateMenuItem(Resources.Menu_Collapse, "CollapsePath", Menu_Collapse_OnClick));
        }

        if (fileObject?.IsExpanded == false)
        {
            contextMenu.Items.Add(CreateMenuItem(Resources.Menu_Expand, "ExpandPath", Menu_Expand_OnClick));
        }

        contextMenu.Items.Add(new Separator());

        contextMenu.Items.Add(CreateMenuItem(Resources.Menu_Open, "MenuImportPath", Menu_Open_OnClick, fileObject?.IsOpenAllowed ?? false));
        contextMenu.Items.Add(CreateMenuItem(Resources.Menu_Explore, "ExplorerPath", Menu_Explore_OnClick, fileObject?.IsReadOnly == false));
        AppendPinItem(contextMenu, fileObject);

        // Archives, archive entries and the remote-storages root skip analysis and the duplicate
        // search.
        if (fileObject?.IsArchiveOrArchiveEntry != true &&
            fileObject?.IsRemoteStorages != true) // the remote storages root lists connections, not a filesystem
        {
            contextMenu.Items.Add(new Separator());
            contextMenu.Items.Add(CreateMenuItem(Resources.Menu_Analyze, "AnalyzeDiskPath", Menu_AnalyzeDrive_OnClick));
            AppendFindDuplicatesItem(contextMenu, fileObject);
        }

        if (fileObject?.CanHaveFilesInUse == true)
        {
            // Files in use runs the navigation's general check and does not receive this node.
            contextMenu.Items.Add(CreateMenuItem(Resources.TabItem_OpenFiles, null, Menu_FilesInUse_OnClick));
        }

        if (DriveInformationDialog.CanShowFor(fileObject))
        {
            var clicked = fileObject;
            // The node is captured so the dialog opens for the right-clicked drive, with the main
            // window as owner.
            contextMenu.Items.Add(CreateMenuItem(Resources.TabItem_DiskInformation, "ViewDiskInformationPath",
                (_, _) => DriveInformationDialog.ShowFor(clicked, MainWindow.Instance)));
        }

        if (fileObject?.IsVirtualAndRootVolume == true)
        {
            contextMenu.Items.Add(new Separator());
            // Unloading a virtual root volume uses the same handler as closing a mounted backup,
            // which removes the item from the main window's loaded files.
            contextMenu.Items.Add(CreateMenuItem(Resources.Menu_Snapshot_Unload, null, Menu_Snapshot_Unload_OnClick));
        }

        // The three remote cases are exclusive and checked in this order: the storages root offers
        // Add; a connection offers refresh, edit, disconnect and remove; any other remote node
        // that is not a file offers refresh and, where the backend allows it, restore.
        if (fileObject?.IsRemoteStorages == true)
        {
            contextMenu.Items.Add(new Separator());
            contextMenu.Items.Add(CreateMenuItem(Resources.RemoteStorage_Menu_Add, "PlusPath", (_, _) => RemoteStorageCommands.Add()));
        }
        else if (fileObject?.IsRemoteConnection == true)
        {
            var connection = fileObject;

            contextMenu.Items.Add(new Separator());
            // ReloadRemoteAsync is started from the click, and the handler does not await its
            // task.
            contextMenu.Items.Add(CreateMenuItem(Resources.RemoteStorage_Menu_Refresh, null,
                (_, _) => connection.ReloadRemoteAsync()));
            contextMenu.Items.Add(CreateMenuItem(Resources.RemoteStorage_Menu_Edit, null,
                (_, _) => RemoteStorageCommands.Edit(connection)));
            contextMenu.Items.Add(CreateMenuItem(Resources.RemoteStorage_Menu_Disconnect, null,
                (_, _) => RemoteStorageCommands.Disconnect(connection)));
            contextMenu.Items.Add(CreateMenuItem(Resources.RemoteStorage_Menu_Remove, "MinusPath",
                (_, _) => RemoteStorageCommands.Remove(connection)));
        }
        else if (fileObject is { IsRemote: true, IsFile: false })
        {
            // A remote folder: refresh, and restore where the backend allows it.
            var folder = fileObject;
            contextMenu.Items.Add(new Separator());
            contextMenu.Items.Add(CreateMenuItem(Resources.RemoteStorage_Menu_Refresh, null,
                (_, _) => folder.ReloadRemoteAsync()));
            // Restore is checked and requested for this folder alone, unlike the grid row menu,
            // which can use the whole selection.
            if (RemoteArchiveCommands.CanRestore([folder]))
            {
                contextMenu.Items.Add(CreateMenuItem(Resources.RemoteArchive_Menu_RequestRestore, null,
                    (_, _) => RemoteArchiveCommands.RequestRestore([folder])));
            }
        }

        // Open backup needs both the loaded-images node and disk image support switched on in
        // SharedConfig.
        if (fileObject?.IsLoadedImages == true &&
            SharedConfig.EnableDiskImageSupport)
        {
            contextMenu.Items.Add(new Separator());
            contextMenu.Items.Add(CreateMenuItem(Resources.Pane_OpenBackup, null, (_, _) => MainWindow.Instance?.LoadDiskImageFile()));
        }

        // Only non-virtual volumes reach the remembered-drive entries: a remembered one can toggle
        // thumbnails or be forgotten, while one not yet remembered can be remembered when
        // CanRemember allows it and nothing is pending.
        if (fileObject?.IsVolume == true &&
            fileObject is { IsVirtual: false })
        {
            if (RememberedDriveStore.Find(fileObject.AbstractRootVolume) is { } remembered)
            {
                contextMenu.Items.Add(new Separator());
                // Exactly one thumbnail verb is shown, chosen by the stored KeepThumbnails flag.
                contextMenu.Items.Add(remembered.KeepThumbnails
                    ? CreateMenuItem(Resources.Thumbnails_RemoveVerb, null, (_, _) => _shell.RemoveThumbnails(remembered))
                    : CreateMenuItem(Resources.Thumbnails_KeepVerb, null, (_, _) => _shell.KeepThumbnails(remembered)));
                contextMenu.Items.Add(CreateMenuItem(Resources.Toolbar_ForgetDrive, null, (_, _) => _shell.ForgetDrive(remembered)));
            }
            else if (RememberedDriveStore.CanRemember(fileObject) &&
                     !RememberedDriveStore.IsPending(fileObject))
            {
                // Offered only where CanRemember allows it and nothing is pending yet.
                var drive = fileObject;
                contextMenu.Items.Add(new Separator());
                contextMenu.Items.Add(CreateMenuItem(Resources.Toolbar_RememberDrive, "SaveDiskAnalysisPath", (_, _) => _shell.RememberDrive(drive)));
            }
        }

        // Closing a mounted backup uses the same handler as unloading a snapshot.
        if (fileObject?.IsMountedImageVolume == true)
        {
            contextMenu.Items.Add(new Separator());
            contextMenu.Items.Add(CreateMenuItem(Resources.Toolbar_CloseBackup, null, Menu_Snapshot_Unload_OnClick));
        }

        contextMenu.Items.Add(new Separator());

        // Tree marking acts on the node taken from the DataContext, not on a selection.
        if (fileObject?.Marked != true)
        {
            contextMenu.Items.Add(CreateMenuItem(Resources.Menu_Mark, "SelectPath", Menu_Mark_OnClick));
        }

        if (fileObject?.Marked != false)
        {
            contextMenu.Items.Add(CreateMenuItem(Resources.Menu_Unmark, "CmdRemoveSelectionPath", Menu_Unmark_OnClick));
        }

        contextMenu.Items.Add(new Separator());

        // The tree's copy, cut, delete, rename and properties handlers act on the tree's selected
        // item, while enabling here is judged on the right-clicked node; a null node disables
        // them.
        contextMenu.Items.Add(CreateMenuItem(Resources.Menu_Copy, "CmdCopyPath", Menu_ShellCopy_TreeView_OnClick, fileObject?.IsCopyAllowed ?? false));
        contextMenu.Items.Add(CreateMenuItem(Resources.Menu_Cut, "CmdCutPath", Menu_ShellCut_TreeView_OnClick, fileObject?.IsCutAllowed ?? false));
        contextMenu.Items.Add(CreateMenuItem(Resources.Menu_Paste, "CmdPastePath", Menu_ShellPaste_TreeView_OnClick, fileObject?.IsPasteAllowed == true && _shell.Files.CanPaste));

        if (fileObject?.IsRenameAllowed == true)
        {
            contextMenu.Items.Add(CreateMenuItem(Resources.Menu_Edit_Rename, "RenamePath", Menu_Edit_Rename_TreeView_OnClick));
        }

        contextMenu.Items.Add(new Separator());

        // The tree offers only the normal delete, not the permanent one.
        contextMenu.Items.Add(CreateMenuItem(Resources.Menu_Edit_Delete, "CmdDeletePath", Menu_ShellDelete_TreeView_OnClick, fileObject?.IsDeleteAllowed ?? false));

        if (fileObject?.IsNewFolderAllowed == true)
        {
            contextMenu.Items.Add(CreateMenuItem(Resources.Menu_Edit_NewFolder, "CreateFolderPath", Menu_Edit_NewFolder_TreeView_OnClick));
        }

        if (fileObject?.IsPropertiesAllowed == true)
        {
            contextMenu.Items.Add(new Separator());
            contextMenu.Items.Add(CreateMenuItem(Resources.Menu_Edit_Properties, "PropertiesPath", Menu_Edit_Properties_TreeView_OnClick));
        }

        return contextMenu;
    }

    /// <summary>
    /// Tree-map menu: most handlers take the item from the menu item's DataContext, but Explore
    /// uses the tree map's own selected item; there is no Paste, New folder or CSV export.
    /// </summary>
    private ContextMenu? GetContextMenuForTreeMapItem(FileObject? fileObject)
    {
        var contextMenu = new ContextMenu();

        contextMenu.Items.Add(CreateMenuItem(Resources.Menu_Open, "MenuImportPath", Menu_Open_TreeMap_OnClick, fileObject?.IsReadOnly == false));
        contextMenu.Items.Add(CreateMenuItem(Resources.Menu_Explore, "ExplorerPath", Menu_Explore_TreeMap_OnClick, fileObject?.IsReadOnly == false));

        contextMenu.Items.Add(new Separator());
        if (fileObject?.Marked != true)
        {
            contextMenu.Items.Add(CreateMenuItem(Resources.Menu_Mark, "SelectPath", Menu_Mark_TreeMap_OnClick));
        }

        if (fileObject?.Marked != false)
        {
            contextMenu.Items.Add(CreateMenuItem(Resources.Menu_Unmark, "CmdRemoveSelectionPath", Menu_Unmark_TreeMap_OnClick));
        }

        contextMenu.Items.Add(new Separator());

        contextMenu.Items.Add(CreateMenuItem(Resources.Menu_Copy, "CmdCopyPath", Menu_ShellCopy_TreeMap_OnClick, fileObject?.IsCopyAllowed ?? false));
        contextMenu.Items.Add(CreateMenuItem(Resources.Menu_Cut, "CmdCutPath", Menu_ShellCut_TreeMap_OnClick, fileObject?.IsCutAllowed ?? false));

        if (fileObject?.IsRenameAllowed == true)
        {
            contextMenu.Items.Add(CreateMenuItem(Resources.Menu_Edit_Rename, "RenamePath", Menu_Edit_Rename_TreeMap_OnClick));
        }

        contextMenu.Items.Add(new Separator());

        contextMenu.Items.Add(CreateMenuItem(Resources.Menu_Edit_Delete, "CmdDeletePath", Menu_ShellDelete_TreeMap_OnClick, fileObject?.IsDeleteAllowed ?? false));

        if (fileObject?.IsPropertiesAllowed == true)
        {
            contextMenu.Items.Add(new Separator());
            contextMenu.Items.Add(CreateMenuItem(Resources.Menu_Edit_Properties, "PropertiesPath", Menu_Edit_Properties_TreeMap_OnClick));
        }

        return contextMenu;
    }

    /// <summary>
    /// Public entry for every menu type; the edition filter runs last, so it also removes the CSV
    /// entry, whose label is in its list.
    /// </summary>
    public ContextMenu? GetContextMenu(ContextMenuType contextMenuType, ItemCollection? fileObjects)
        => ForEdition(BuildContextMenu(contextMenuType, fileObjects));

    /// <summary>
    /// Appends the CSV export entry to a grid menu.
    /// </summary>
    private ContextMenu? AppendCsvExport(ContextMenu? contextMenu)
    {
        // A null menu stays null, so unknown menu types never gain an export entry.
        if (contextMenu is null)
        {
            return null;
        }

        contextMenu.Items.Add(new Separator());
        // The click goes straight to the export handler on the shell's Exports object.
        contextMenu.Items.Add(CreateMenuItem(Resources.Menu_ExportCsv, "MenuExportPath", _shell.Exports.Menu_ExportCsv_OnClick));

        return contextMenu;
    }

    private ContextMenu? BuildContextMenu(ContextMenuType contextMenuType, ItemCollection? fileObjects)
    {
        // The grid background needs no items because it targets the shell's command folder; it is
        // checked before the null test, so a null collection is accepted here.
        if (contextMenuType == ContextMenuType.DataGrid)
        {
            return AppendCsvExport(GetContextMenuForDataGrid(_shell.CommandFolder));
        }

        // For row, tree and tree-map menus, a null collection yields no menu.
        if (fileObjects is null)
        {
            return null;
        }

        // Each case reads only the first item and casts to the collection type its caller created,
        // so an empty collection or a mismatched type throws. Tree and tree-map menus get no CSV
        // export, and unknown types give null.
        switch (contextMenuType)
        {
            case ContextMenuType.DataGridRow:
                return AppendCsvExport(GetContextMenuForDataGridRow(((FileObjectCollection) fileObjects)[0]));
            case ContextMenuType.DataGridRow_FilteredFiles:
                return AppendCsvExport(GetContextMenuForDataGridRow_FilteredFiles(((FileObjectCollection) fileObjects)[0]));
            case ContextMenuType.DataGridRow_FileTypeStats:
                return AppendCsvExport(GetContextMenuForDataGridRow_FileTypeStats(((FileObjectTypeCollection) fileObjects)[0]));
            case ContextMenuType.DataGridRow_Duplicates:
                return AppendCsvExport(GetContextMenuForDataGridRow_Duplicates(((FileObjectCollection) fileObjects)[0]));
            case ContextMenuType.TreeView:
                return BuildContextMenuForTreeViewItem(((FileObjectCollection) fileObjects)[0]);
            case ContextMenuType.TreeMap:
                return GetContextMenuForTreeMapItem(((FileObjectCollection) fileObjects)[0]);
            default:
                return null;
        }
    }

    /// <summary>
    /// Every menu entry is created here. An icon key must name a DataTemplate in the shell's
    /// resources: FindResource throws when the key is missing, and the cast fails for any other
    /// type. A null enabled flag leaves IsEnabled at its default, so the entry stays clickable.
    /// </summary>
    private MenuItem CreateMenuItem(string header, string? iconPath, RoutedEventHandler routedEventHandler, bool? enabled = null)
    {
        var menuItem = new MenuItem
                       {
                           Header = header
                       };

        if (iconPath != null)
        {
            menuItem.Icon = new ContentControl
                            {
                                ContentTemplate = (DataTemplate) _shell.FindResource(iconPath),
                                Width = 16,
                                Height = 16
                            };
        }

        if (enabled is not null)
        {
            menuItem.IsEnabled = enabled.Value;
        }

        // The handler is subscribed through its Invoke method, once per new MenuItem.
        menuItem.Click += routedEventHandler.Invoke;

        return menuItem;
    }

    /// <summary>
    /// The target comes from the menu item's DataContext, which WPF inherits from the element the
    /// menu is attached to; a context that is not a FileObject becomes null, and Menu_Open then
    /// does nothing.
    /// </summary>
    private void Menu_Open_OnClick(object sender, RoutedEventArgs e)
    {
        var fileObject = ((MenuItem) sender).DataContext as FileObject;
        Menu_Open(fileObject, Content.SelectedFolderSourceType.DataGrid);
    }

    private void Menu_OpenWithWindows_OnClick(object sender, RoutedEventArgs e)
    {
        var fileObject = ((MenuItem) sender).DataContext as FileObject;
        // The error box appears only when the shell open fails; a null item does nothing.
        if (fileObject is not null &&
            !LongPathLauncher.OpenWithShell(fileObject.FullPath))
        {
            MessageBoxEx.Show(string.Format(Resources.Content_OpenFileOrFolderInList_Error_Message, fileObject.FullPath),
                              Resources.Content_OpenFileOrFolderInList_Error_Title,
                              MessageBoxButton.OK,
                              MessageBoxImage.Error,
                              false);
        }
    }

    private void Menu_Open_TreeMap_OnClick(object sender, RoutedEventArgs e)
    {
        var fileObject = ((MenuItem) sender).DataContext as FileObject;
        if (fileObject is not null)
        {
            Menu_Open(fileObject, Content.SelectedFolderSourceType.TreeMap);
        }
    }

    /// <summary>
    /// Folders navigate first, except when the source is the grid and the secondary pane is active;
    /// every non-null item then goes to OpenFileOrFolderInList. Example: a folder opened from the
    /// grid while IsSecondaryActive is true skips Navigate and only calls OpenFileOrFolderInList,
    /// while the same folder opened from the tree map also navigates.
    /// </summary>
    private void Menu_Open(FileObject? fileObject, Content.SelectedFolderSourceType selectedFolderSource)
    {
        if (fileObject is not null)
        {
            if (fileObject.IsFolder)
            {
                if (selectedFolderSource != Content.SelectedFolderSourceType.DataGrid || !_shell.IsSecondaryActive)
                {
                    _shell.Navigate(new LocationDestination(fileObject));
                }
            }

            _shell.OpenFileOrFolderInList(fileObject, selectedFolderSource);
        }
    }

    /// <summary>
    /// Shows properties for the selection of the selected grid, which may be null.
    /// </summary>
    private void Menu_Edit_Properties_OnClick(object sender, RoutedEventArgs e)
    {
        _shell.Files.ShowProperties(SelectedItems);
    }

    /// <summary>
    /// An empty collection is passed on when the tree has no selection.
    /// </summary>
    private void Menu_Edit_Properties_TreeView_OnClick(object sender, RoutedEventArgs e)
    {
        var fileObjects = new FileObjectCollection();
        if (_shell.DiskCommanderTree?.SelectedItem is not null)
        {
            fileObjects.Add(_shell.DiskCommanderTree.SelectedItem);
        }

        _shell.Files.ShowProperties(fileObjects);
    }

    private void Menu_Edit_Properties_TreeMap_OnClick(object sender, RoutedEventArgs e)
    {
        if (((MenuItem) sender).DataContext is FileObject fileObject)
        {
            var fileObjects = new FileObjectCollection();
            fileObjects.Add(fileObject);
            _shell.Files.ShowProperties(fileObjects);
        }
    }

    /// <summary>
    /// Acts on the tree's selected item, not on the node the menu was built for.
    /// </summary>
    private void Menu_Expand_OnClick(object sender, RoutedEventArgs e)
    {
        _shell.DiskCommanderTree.IsSelectedItemExpanded = true;
    }

    private void Menu_Collapse_OnClick(object sender, RoutedEventArgs e)
    {
        _shell.DiskCommanderTree.IsSelectedItemExpanded = false;
    }

    /// <summary>
    /// A null MainWindow.Instance makes the click do nothing.
    /// </summary>
    private void Menu_Snapshot_Unload_OnClick(object sender, RoutedEventArgs e)
    {
        var fileObject = ((MenuItem) sender).DataContext as FileObject;
        if (fileObject is not null)
        {
            // Snapshots and mounted backups close like loaded files.
            MainWindow.Instance?.RemoveFile(fileObject);
        }
    }

    /// <summary>
    /// Wraps the single DataContext item in an array, so only the right-clicked node is marked.
    /// </summary>
    private void Menu_Mark_OnClick(object sender, RoutedEventArgs e)
    {
        _shell.MarkRows(new[] {((MenuItem) sender).DataContext}, true);
    }

    private void Menu_Mark_TreeMap_OnClick(object sender, RoutedEventArgs e)
    {
        _shell.MarkRows(new[] {((MenuItem) sender).DataContext}, true);
    }

    /// <summary>
    /// Marks every selected row of the grid the menu was opened on; when that grid cannot be found,
    /// null goes to MarkRows.
    /// </summary>
    private void Menu_MarkSelection_OnClick(object sender, RoutedEventArgs e)
    {
        _shell.MarkRows(GridOfContextMenu(sender)?.SelectedItems, true);
    }

    private void Menu_Unmark_OnClick(object sender, RoutedEventArgs e)
    {
        _shell.MarkRows(new[] {((MenuItem) sender).DataContext}, false);
    }

    /// <summary>The grid the context menu was opened on.</summary>
    private SortKeepingDataGrid? GridOfContextMenu(object sender)
    {
        // The menu item must be a direct child of a ContextMenu whose PlacementTarget is set; the
        // grid is found by walking up from that target, so for a row menu it is the row's own grid
        // even when another grid is the selected one.
        return sender is MenuItem {Parent: ContextMenu contextMenu} &&
               contextMenu.PlacementTarget is {} placementTarget
            ? _shell.GetParent<SortKeepingDataGrid>(placementTarget)
            : null;
    }

    private void Menu_Unmark_TreeMap_OnClick(object sender, RoutedEventArgs e)
    {
        _shell.MarkRows(new[] {((MenuItem) sender).DataContext}, false);
    }

    /// <summary>
    /// Deletes the marked files that FileObjectCollection collects, regardless of the row or
    /// selection that opened the menu.
    /// </summary>
    public void Menu_BatchProcessing_Delete_OnClick(object sender, RoutedEventArgs e)
    {
        _shell.Files.Delete(FileObjectCollection.GetMarkedFiles(true));
    }

    public void Menu_MarkAllOriginals_Click(object sender, RoutedEventArgs e)
    {
        // Marking all originals is a premium automation feature.
        FeatureGate.RunOrPromptUpgrade(PremiumFeature.DuplicateAutomation, () =>
            _shell.SelectedFolder?.MarkAllDuplicates(true, null));
    }

    /// <summary>
    /// Unlike marking originals, this command is not gated.
    /// </summary>
    public void Menu_MarkAllDuplicates_Click(object sender, RoutedEventArgs e)
    {
        _shell.SelectedFolder?.MarkAllDuplicates(null, true);
    }

    private void Menu_UnmarkSelection_OnClick(object sender, RoutedEventArgs e)
    {
        _shell.MarkRows(GridOfContextMenu(sender)?.SelectedItems, false);
    }

    private void Menu_Explore_OnClick(object sender, RoutedEventArgs e)
    {
        var fileObject = ((MenuItem) sender).DataContext as FileObject;
        Menu_Explore(fileObject);
    }

    /// <summary>
    /// Explore from the tree map uses the tree map's selected item rather than the DataContext.
    /// </summary>
    private void Menu_Explore_TreeMap_OnClick(object sender, RoutedEventArgs e)
    {
        Menu_Explore(_shell.TreeMapControl.SelectedItem);
    }

    /// <summary>
    /// A null item falls back to the shell's command folder. A file opens its containing directory
    /// and a folder opens itself; for example, D:\Photos\img.jpg gives D:\Photos. Nothing happens
    /// when that directory does not exist.
    /// </summary>
    private void Menu_Explore(FileObject? fileObject)
    {
        fileObject ??= _shell.CommandFolder;
        if (fileObject is not null)
        {
            var pathToDirectoryCandidate = fileObject.IsFile ? Path.GetDirectoryName(fileObject.FullName) : fileObject.FullName;
            if (pathToDirectoryCandidate is not null && AbstractOperations.DirectoryExists(pathToDirectoryCandidate))
            {
                try
                {
                    // With UseShellExecute the directory path is handed to the Windows shell,
                    // which opens it in a folder window; a failure is only logged, and the user
                    // sees no message.
                    Process.Start(new ProcessStartInfo(pathToDirectoryCandidate) {UseShellExecute = true});
                }
                catch (Exception exception)
                {
                    Log?.Error("FileContextMenus.Menu_Explore", exception);
                }
            }
        }
    }

    /// <summary>
    /// The clicked node is not passed on; the check runs for whatever the navigation targets.
    /// </summary>
    private void Menu_FilesInUse_OnClick(object sender, RoutedEventArgs e)
    {
        // The same files-in-use check as the navigation entry.
        MainWindow.Instance?.DiskCommanderNavigation.RunFilesInUse();
    }

    /// <summary>
    /// Analysis takes the item from the DataContext; a null context does nothing.
    /// </summary>
    private void Menu_AnalyzeDrive_OnClick(object sender, RoutedEventArgs e)
    {
        var fileObject = ((MenuItem) sender).DataContext as FileObject;
        if (fileObject is not null)
        {
            _shell.AnalyzeFromMenu(fileObject);
        }
    }

    /// <summary>
    /// Returns null unless the sender is a row inside a DataGrid. The list starts with the row's
    /// own item, then adds each item selected in the file list's grid that is not already present,
    /// so the clicked item comes first and appears once.
    /// </summary>
    private List<FileObject>? GetContextMenuItems(object sender, MouseButtonEventArgs e)
    {
        if (sender is not DataGridRow row)
        {
            return null;
        }

        var dataGrid = _shell.GetParent<DataGrid>((DependencyObject) e.OriginalSource);
        if (dataGrid is null)
        {
            return null;
        }

        dataGrid.SelectedItems.Add(row);
        var list = new List<FileObject> {(FileObject) row.DataContext};
        foreach (FileObject item in _shell.FileListControl.DataGrid!.SelectedItems)
        {
            if (!list.Contains(item))
            {
                list.Add(item);
            }
        }

        return list;
    }

    /// <summary>
    /// Grid delete acts on the selected grid's whole selection, not only on the right-clicked row.
    /// </summary>
    private void Menu_ShellDelete_OnClick(object sender, RoutedEventArgs e)
    {
        _shell.Files.Delete(SelectedItems);
    }

    private void Menu_ShellDeletePermanently_OnClick(object sender, RoutedEventArgs e)
    {
        _shell.Files.DeletePermanently(SelectedItems);
    }

    /// <summary>
    /// Tree-map delete, copy and cut wrap the DataContext item in a new one-item collection; a null
    /// item does nothing.
    /// </summary>
    private void Menu_ShellDelete_TreeMap_OnClick(object sender, RoutedEventArgs e)
    {
        var fileObject = ((MenuItem) sender).DataContext as FileObject;
        if (fileObject is not null)
        {
            var fileObjects = new FileObjectCollection();
            fileObjects.Add(fileObject);
            _shell.Files.Delete(fileObjects);
        }
    }

    /// <summary>
    /// Grid copy and cut act on the selected grid's selection, which may be null.
    /// </summary>
    private void Menu_ShellCopy_OnClick(object sender, RoutedEventArgs e)
    {
        _shell.Files.Copy(SelectedItems);
    }

    private void Menu_ShellCopy_TreeMap_OnClick(object sender, RoutedEventArgs e)
    {
        var fileObject = ((MenuItem) sender).DataContext as FileObject;
        if (fileObject is not null)
        {
            var fileObjects = new FileObjectCollection();
            fileObjects.Add(fileObject);
            _shell.Files.Copy(fileObjects);
        }
    }

    private void Menu_ShellCut_OnClick(object sender, RoutedEventArgs e)
    {
        _shell.Files.Cut(SelectedItems);
    }

    private void Menu_ShellCut_TreeMap_OnClick(object sender, RoutedEventArgs e)
    {
        var fileObject = ((MenuItem) sender).DataContext as FileObject;
        if (fileObject is not null)
        {
            var fileObjects = new FileObjectCollection();
            fileObjects.Add(fileObject);
            _shell.Files.Cut(fileObjects);
        }
    }

    /// <summary>
    /// Tree cut, delete and copy act on the tree's selected item; with no selection, an empty
    /// collection is still passed on.
    /// </summary>
    private void Menu_ShellCut_TreeView_OnClick(object sender, RoutedEventArgs e)
    {
        var fileObjects = new FileObjectCollection();
        if (_shell.DiskCommanderTree?.SelectedItem is not null)
        {
            fileObjects.Add(_shell.DiskCommanderTree.SelectedItem);
        }

        _shell.Files.Cut(fileObjects);
    }

    /// <summary>
    /// Paste takes no target from the menu, and both paste handlers make the same call.
    /// </summary>
    private void Menu_ShellPaste_OnClick(object sender, RoutedEventArgs e)
    {
        _shell.Files.Paste();
    }

    private void Menu_ShellDelete_TreeView_OnClick(object sender, RoutedEventArgs e)
    {
        var fileObjects = new FileObjectCollection();
        if (_shell.DiskCommanderTree?.SelectedItem is not null)
        {
            fileObjects.Add(_shell.DiskCommanderTree.SelectedItem);
        }

        _shell.Files.Delete(fileObjects);
    }

    private void Menu_ShellCopy_TreeView_OnClick(object sender, RoutedEventArgs e)
    {
        var fileObjects = new FileObjectCollection();
        if (_shell.DiskCommanderTree?.SelectedItem is not null)
        {
            fileObjects.Add(_shell.DiskCommanderTree.SelectedItem);
        }

        _shell.Files.Copy(fileObjects);
    }

    private void Menu_ShellPaste_TreeView_OnClick(object sender, RoutedEventArgs e)
    {
        _shell.Files.Paste();
    }
    /// <summary>
    /// Both New folder handlers make the same call, with no target from the menu.
    /// </summary>
    private void Menu_Edit_NewFolder_OnClick(object sender, RoutedEventArgs e)
    {
        _shell.Files.NewFolder();
    }

    private void Menu_Edit_NewFolder_TreeView_OnClick(object sender, RoutedEventArgs e)
    {
        _shell.Files.NewFolder();
    }

    private void Menu_Edit_Rename_OnClick(object sender, RoutedEventArgs e)
    {
        // Inline rename in the active pane's grid.
        _shell.GetActiveFilesControl()?.StartInplaceRenameForSelectedItem();
    }

    /// <summary>
    /// Tree rename passes the tree's selected item to the rename operation instead of starting an
    /// inline edit.
    /// </summary>
    private void Menu_Edit_Rename_TreeView_OnClick(object sender, RoutedEventArgs e)
    {
        _shell.Files.Rename(_shell.DiskCommanderTree.SelectedItem);
    }

    /// <summary>
    /// Tree-map rename uses the DataContext item and ignores a null one.
    /// </summary>
    private void Menu_Edit_Rename_TreeMap_OnClick(object sender, RoutedEventArgs e)
    {
        var fileObject = ((MenuItem) sender).DataContext as FileObject;
        if (fileObject is not null)
        {
            _shell.Files.Rename(fileObject);
        }
    }
}
