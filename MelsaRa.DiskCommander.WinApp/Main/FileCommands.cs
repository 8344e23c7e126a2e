using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.DiskCommander.WinApp.Dialogs;
using MelsaRa.DiskCommander.WinApp.Logic;
using MelsaRa.DiskCommander.WinApp.Logic.RemoteStorage;
using MelsaRa.DiskCommander.WinApp.Properties;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support;

namespace MelsaRa.DiskCommander.WinApp.Main;

/// <summary>
/// The edit commands of the window (clipboard, delete, rename, new folder, properties, the other
/// pane) on the items a caller passes, with the folder the commands act on taken from the content.
/// Remote items go to the remote storage operations, local ones to the shell file operations.
/// </summary>
public sealed class FileCommands
{
    /// <summary>
    /// The clipboard format Explorer reads to tell a cut from a copy; it holds a 4-byte integer of
    /// the DragDropEffects value.
    /// </summary>
    private const string PreferredDropEffect = "Preferred DropEffect";

    /// <summary>The new folder dialog's last choice of changing into the created folder (this session).</summary>
    private static bool _changeIntoCreatedFolder;
    private readonly Content _content;

    public FileCommands(Content content)
    {
        _content = content;
    }

    /// <summary>
    /// These are always true; the checks on the items are made inside each command.
    /// </summary>
    public bool CanCopy => true;
    public bool CanCut => true;
    public bool CanDelete => true;
    public bool CanRename => true;
    public bool CanCreateFolder => true;

    /// <summary>The shell properties exist for items on disk only.</summary>
    public bool CanShowProperties => _content.CommandFolder is { IsRemote: false, IsArchiveOrArchiveEntry: false };

    /// <summary>Whether the clipboard holds files.</summary>
    public bool CanPaste
    {
        get
        {
            try
            {
                // The clipboard can be held open by another process; that shows as not pasteable
                // instead of failing.
                return Clipboard.ContainsFileDropList();
            }
            catch (COMException)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// A target that is one of the items, or lies inside one, is refused. For example, copying C:\A
    /// into C:\A\B is not allowed.
    /// </summary>
    public bool CanCopyToOtherPane(FileObjectCollection? items) =>
        items is { Count: > 0 } && items.All(p => p.IsCopyAllowed) && _content.OtherPaneFolder is { IsPasteAllowed: true } target
        && !items.Any(p => p == target || target.IsSameOrChildOf(p));

    /// <summary>
    /// items is not null here, since the copy check is true only for a non-empty collection.
    /// </summary>
    public bool CanMoveToOtherPane(FileObjectCollection? items) =>
        CanCopyToOtherPane(items) && items!.All(p => p.IsCutAllowed);

    public void Copy(FileObjectCollection? items) => ToClipboard(items, DragDropEffects.Copy);

    public void Cut(FileObjectCollection? items) => ToClipboard(items, DragDropEffects.Move);

    /// <summary>Puts the paths on the clipboard, with the drop effect Explorer reads for cut or copy.</summary>
    private static void ToClipboard(FileObjectCollection? items, DragDropEffects effect)
    {
        if (items is not { Count: > 0 })
            return;
        var paths = new StringCollection();
        paths.AddRange(FileObjectCollection.GetPaths(items).ToArray());
        var data = new DataObject();
        data.SetFileDropList(paths);
        // Written as a little-endian int: Copy is 1 and Move is 2.
        data.SetData(PreferredDropEffect, new MemoryStream(BitConverter.GetBytes((int)effect)));
        // true keeps the data on the clipboard after the application exits.
        Clipboard.SetDataObject(data, true);
    }

    /// <summary>Copies or moves (after a cut) the files of the clipboard into the command folder.</summary>
    public void Paste()
    {
        FileObject? target = _content.CommandFolder;
        if (target == null || !CanPaste)
            return;
        if (!target.IsPasteAllowed)
        {
            MessageBoxEx.Show(Resources.PasteToReadOnlyFolder_Error_Msg, Resources.PasteToReadOnlyFolder_Error_Title,
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        List<string> paths = Clipboard.GetFileDropList().Cast<string>().ToList();
        // A move needs at least 4 bytes carrying the Move flag; files put there without a drop
        // effect are copied.
        bool move = Clipboard.GetData(PreferredDropEffect) is MemoryStream stream && stream.Length >= 4
            && ((DragDropEffects)BitConverter.ToInt32(stream.ToArray(), 0)).HasFlag(DragDropEffects.Move);

        if (target.IsRemote)
        {
            RemoteTransferCommands.Upload(paths, target);
            return;
        }
        // Paths for which no file object can be made are dropped without notice.
        var sources = new FileObjectCollection(paths
            .Select(path => FileObjectCollection.CreateNewFileObjectFromPath(path, target))
            .Where(p => p != null)!);
        if (move)
        {
            FileOperations.Move(sources, target.FullPath);
            // A cut is pasted once.
            Clipboard.Clear();
        }
        else
        {
            FileOperations.Copy(sources, target.FullPath);
        }
    }

    public void Delete(FileObjectCollection? items) => DeleteItems(items, permanently: false);

    public void DeletePermanently(FileObjectCollection? items) => DeleteItems(items, permanently: true);

    private static void DeleteItems(FileObjectCollection? items, bool permanently)
    {
        // If any one item may not be deleted, nothing is asked and nothing is deleted.
        if (items is not { Count: > 0 } || !items.All(p => p.IsDeleteAllowed))
            return;

        // The permanent question has one-item and many-item wordings; the recycle-bin question
        // also names both items when there are exactly two.
        string question = permanently
            ? items.Count == 1
                ? string.Format(Resources.DeletePermanently_One_Msg, items[0].Name)
                : string.Format(Resources.DeletePermanently_Many_Msg, items.Count)
            : items.Count == 1
                ? string.Format(Resources.DeleteFileOneFile_Msg, items[0].Name)
                : items.Count == 2
                    ? string.Format(Resources.DeleteMoreThanOneFile2_Msg, items[0].Name, items[1].Name)
                    : string.Format(Resources.DeleteMoreThanOneFileN_Msg, items.Count);
        if (MessageBoxEx.Show(question, Resources.ApplicationName, MessageBoxButton.YesNo,
                permanently ? MessageBoxImage.Warning : MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        // Remote objects have no recycle bin: they are removed from their storage.
        if (items.All(p => p.IsRemote))
        {
            RemoteFileOperations.Delete(items.ToList());
            return;
        }
        try
        {
            using (new WaitCursor())
            {
                if (permanently)
                    FileOperations.DeletePermanently(items);
                else
                    FileOperations.Delete(items);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // FileOperations has reported the failure to the user already.
        }
    }

    /// <summary>Asks for a new name of one item, then renames it.</summary>
    public void Rename(FileObject? item)
    {
        if (item == null || !item.IsRenameAllowed)
            return;
        string? newName = ResultGroupNameDialog.Ask(Application.Current?.MainWindow,
            item.IsFile ? Resources.RenameDialog_File_Title : Resources.RenameDialog_Folder_Title,
            item.Name ?? string.Empty,
            string.Format(item.IsFile ? Resources.RenameDialog_File_Info : Resources.RenameDialog_Folder_Info, ValidPaths.ForbiddenCharacters));
        if (newName != null && newName != item.Name)
            RenameTo(item, newName);
    }

    /// <summary>Renames one item to <paramref name="newName"/> in its folder.</summary>
    public void RenameTo(FileObject item, string newName)
    {
        // Trimmed before the checks, so a name of only spaces is ignored and surrounding spaces do
        // not count as a change.
        newName = newName.Trim();
        if (item == null || string.IsNullOrEmpty(newName) || newName == item.Name)
            return;
        if (item.IsRemote)
        {
            RemoteFileOperations.Rename(item, newName);
            return;
        }
        // Files and folders are checked by the same name rule.
        if (!ValidPaths.IsValidDirectoryName(newName))
        {
            MessageBoxEx.Show(string.Format(Resources.RenameDialog_Folder_Info, ValidPaths.ForbiddenCharacters),
                Resources.RenameDialog_Error_Title, MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        // The extensions are compared ordinally and ignoring case.
        if (item.IsFile
            && !string.Equals(item.Extension, Path.GetExtension(newName), StringComparison.OrdinalIgnoreCase)
            && MessageBoxEx.Show(Resources.RenameDialog_ExtensionChanged_Text, Resources.RenameDialog_ExtensionChanged_Title,
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        string source = item.FullPath;
        // For a root path GetDirectoryName gives null, and the new name is combined with an empty
        // string.
        string target = Path.Combine(Path.GetDirectoryName(source) ?? string.Empty, newName);
        try
        {
            // The folder watcher renames the node once the file system reports it.
            if (item.IsFile)
                File.Move(source, target);
            else
                Directory.Move(source, target);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBoxEx.Show(string.Format(Resources.RenameDialog_Error_Msg, item.Name, ex.Message),
                Resources.RenameDialog_Error_Title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>Marks the items, or unmarks them where they are marked already.</summary>
    public void Mark(FileObjectCollection? items)
    {
        if (items is { Count: > 0 })
            _content.ToggleRows(items);
    }

    /// <summary>Creates a folder in the command folder, named in the new folder dialog.</summary>
    public void NewFolder()
    {
        FileObject? parent = _content.CommandFolder;
        if (parent == null || !parent.IsNewFolderAllowed)
            return;
        // A remote folder is created with the choice remembered from the last dialog; no dialog is
        // shown for it.
        bool changeInto = _changeIntoCreatedFolder;
        if (parent.IsRemote)
        {
            RemoteFileOperations.NewFolder(parent, changeInto, folder => _content.SelectFolder(folder));
            return;
        }
        var dialog = new NewFolderDialog(parent.FullPath, changeInto) { Owner = Window.GetWindow(_content) };
        if (dialog.ShowDialog() != true)
            return;
        // The choice is remembered only when the dialog is confirmed, and even if the creation
        // below then fails.
        _changeIntoCreatedFolder = dialog.ChangeIntoCreatedFolder;
        try
        {
            // CreateDirectory does not fail when the folder already exists.
            Directory.CreateDirectory(dialog.NewFolderPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBoxEx.Show(string.Format(Resources.NewFolderDialog_Error_Msg, dialog.NewFolderPath, ex.Message),
                Resources.NewFolderDialog_Error_Title, MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        if (dialog.ChangeIntoCreatedFolder)
            _content.NavigateToPathAsync(dialog.NewFolderPath);
    }

    /// <summary>Opens the shell properties of the items.</summary>
    public void ShowProperties(FileObjectCollection? items)
    {
        if (items is not { Count: > 0 } || !CanShowProperties)
            return;
        // At most 16 property windows are opened, however many items are passed.
        foreach (string path in FileObjectCollection.GetPaths(items).Take(16))
            SHObjectProperties(IntPtr.Zero, ShopFilePath, path, null);
    }

    public void CopyToOtherPane(FileObjectCollection? items) => ToOtherPane(items, move: false);

    public void MoveToOtherPane(FileObjectCollection? items) => ToOtherPane(items, move: true);

    private void ToOtherPane(FileObjectCollection? items, bool move)
    {
        if (!(move ? CanMoveToOtherPane(items) : CanCopyToOtherPane(items)))
            return;
        FileObject target = _content.OtherPaneFolder;
        // Decided before the shell operations are tried, so remote items never reach the shell.
        if (RemoteTransferCommands.Concerns(items!, target))
        {
            RemoteTransferCommands.Transfer(items!.ToList(), target, move);
            return;
        }
        if (move)
            FileOperations.Move(items!, target.FullPath);
        else
            FileOperations.Copy(items!, target.FullPath);
    }

    /// <summary>
    /// The Win32 value SHOP_FILEPATH: the object name is a file path.
    /// </summary>
    private const uint ShopFilePath = 2;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern bool SHObjectProperties(IntPtr hwnd, uint shopObjectType, string objectName, string? propertyPage);
}
