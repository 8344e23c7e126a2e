using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using MelsaRa.DiskCommander.WinApp.Logic;
using MelsaRa.DiskCommander.WinApp.Properties;
using static MelsaRa.Shared.Lib.Base.Logging.Internals;

namespace MelsaRa.DiskCommander.WinApp.Helpers;

/// <summary>
/// Drag and drop of files between the program's lists and trees and with Explorer: the drag data
/// (the file objects themselves inside the program, the paths for everyone else), the effect a drop
/// has, the menu of a right-button drag, and the checks before a drop.
/// </summary>
internal static class DragDropHelper
{
    /// <summary>The format of the program's own drag data (the file objects, in this process only).</summary>
    internal const string InternalFormat = "MelsaRa.DiskCommander.FileObjects";

    /// <summary>Set by the list that started a drag with the right button: the drop asks what to do.</summary>
    public static bool IsRightButtonDrag { get; set; }

    /// <summary>The data of a drag of <paramref name="fileObjects"/>: the objects and, for Explorer, their paths.</summary>
    public static DataObject CreateInternalDragData(FileObjectCollection fileObjects)
    {
        var data = new DataObject();
        data.SetData(InternalFormat, fileObjects);
        var paths = fileObjects.Where(file => !file.IsRemote && !file.IsArchiveEntry && !string.IsNullOrEmpty(file.FullPath))
            .Select(file => file.FullPath).ToArray();
        if (paths.Length > 0)
            data.SetData(DataFormats.FileDrop, paths);
        return data;
    }

    /// <summary>What a drag of <paramref name="fileObjects"/> may do: copy, move, and link for files on disk.</summary>
    public static DragDropEffects AllowedEffects(FileObjectCollection fileObjects)
    {
        if (fileObjects == null || fileObjects.Count == 0)
            return DragDropEffects.None;
        DragDropEffects effects = DragDropEffects.None;
        if (fileObjects.All(file => file.IsCopyAllowed))
            effects |= DragDropEffects.Copy;
        if (fileObjects.All(file => file.IsCutAllowed))
            effects |= DragDropEffects.Move;
        if (effects != DragDropEffects.None && fileObjects.All(file => !file.IsRemote && !file.IsArchiveOrArchiveEntry))
            effects |= DragDropEffects.Link;
        return effects;
    }

    public static bool IsInternalDrag(IDataObject data) => data?.GetDataPresent(InternalFormat) == true;

    public static FileObjectCollection? GetInternalDragData(IDataObject data) =>
        IsInternalDrag(data) ? data.GetData(InternalFormat) as FileObjectCollection : null;

    /// <summary>Whether the data carries paths of files or folders.</summary>
    public static bool IsValidDragData(IDataObject data) => data?.GetDataPresent(DataFormats.FileDrop) == true;

    public static List<string>? GetFilePathsFromDragData(IDataObject data) =>
        IsValidDragData(data) && data.GetData(DataFormats.FileDrop) is string[] paths ? paths.ToList() : null;

    /// <summary>A folder that takes dropped files (not a group and not read-only).</summary>
    public static bool IsValidDropTarget(FileObject? folder) =>
        folder != null && !folder.IsFile && folder.IsPasteAllowed;

    /// <summary>
    /// The effect of a drop: Ctrl copies, Shift moves, Ctrl+Shift or Alt links; without a key a drag inside the
    /// program moves and one from outside copies. Only an allowed effect is returned.
    /// </summary>
    public static DragDropEffects GetDragEffect(DragDropEffects allowed, DragDropKeyStates keys, bool isInternal)
    {
        bool control = (keys & DragDropKeyStates.ControlKey) != 0;
        bool shift = (keys & DragDropKeyStates.ShiftKey) != 0;
        bool alt = (keys & DragDropKeyStates.AltKey) != 0;
        DragDropEffects wanted = (control && shift) || alt ? DragDropEffects.Link
            : control ? DragDropEffects.Copy
            : shift ? DragDropEffects.Move
            : isInternal ? DragDropEffects.Move : DragDropEffects.Copy;
        if ((allowed & wanted) != 0)
            return wanted;
        if ((allowed & DragDropEffects.Copy) != 0)
            return DragDropEffects.Copy;
        return (allowed & DragDropEffects.Move) != 0 ? DragDropEffects.Move : DragDropEffects.None;
    }

    /// <summary>
    /// Whether the sources may go into <paramref name="targetPath"/>: a folder may not go into itself or a
    /// folder below it, and sources that already lie in the target have nowhere to go.
    /// </summary>
    public static bool ValidateSourceAndTarget(IReadOnlyCollection<string> sources, string targetPath)
    {
        if (sources == null || sources.Count == 0 || string.IsNullOrEmpty(targetPath))
            return false;
        string target = Path.TrimEndingDirectorySeparator(targetPath);
        foreach (string source in sources)
        {
            string path = Path.TrimEndingDirectorySeparator(source);
            if (string.Equals(path, target, StringComparison.OrdinalIgnoreCase)
                || target.StartsWith(path + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                Log?.Info("Drop refused: {0} cannot go into {1}", path, target);
                return false;
            }
        }
        return !sources.All(source => string.Equals(
            Path.TrimEndingDirectorySeparator(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(source)) ?? string.Empty),
            target, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The menu of a right-button drop: copy, move or link here, or cancel.</summary>
    public static ContextMenu DropMenu(FileObjectCollection files, FileObject target, DragDropEffects allowed, Action<DragDropEffects> chosen)
    {
        var menu = new ContextMenu { Placement = PlacementMode.MousePoint };
        void Add(string header, DragDropEffects effect)
        {
            if ((allowed & effect) == 0)
                return;
            var item = new MenuItem { Header = header };
            item.Click += (_, _) => chosen(effect);
            menu.Items.Add(item);
        }
        Add(Resources.DragDrop_Menu_CopyHere, DragDropEffects.Copy);
        Add(Resources.DragDrop_Menu_MoveHere, DragDropEffects.Move);
        Add(Resources.DragDrop_Menu_LinkHere, DragDropEffects.Link);
        menu.Items.Add(new Separator());
        menu.Items.Add(new MenuItem { Header = Resources.DragDrop_Menu_Cancel });
        return menu;
    }

    /// <summary>
    /// Runs <paramref name="action"/> once the drag has ended (DoDragDrop has returned), so a long copy does
    /// not hold up the drag; a failure is logged with <paramref name="errorMessage"/>.
    /// </summary>
    public static void AfterDrag(Action action, string errorMessage)
    {
        Dispatcher dispatcher = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
        dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Log?.Error(errorMessage, ex);
            }
        }));
    }
}
