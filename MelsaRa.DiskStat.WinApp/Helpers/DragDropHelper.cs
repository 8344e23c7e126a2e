using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using MelsaRa.DiskStat.WinApp.Logic;
using static MelsaRa.Shared.Lib.Base.Logging.Internals;

namespace MelsaRa.DiskStat.WinApp.Helpers;

/// <summary>
/// Drag and drop of files between the program's lists and trees and with Explorer: the drag data
/// (the file objects themselves inside the program, the paths for everyone else), the effect a drop
/// has, and the checks before a drop. Joined from DiskCommander.
/// </summary>
internal static class DragDropHelper
{
    /// <summary>The format of the program's own drag data (the file objects, in this process only).</summary>
    internal const string InternalFormat = "MelsaRa.DiskStat.FileObjects";

    /// <summary>The data of a drag of <paramref name="fileObjects"/>: the objects and, for Explorer, their paths.</summary>
    public static DataObject CreateInternalDragData(FileObjectCollection fileObjects)
    {
        var data = new DataObject();
        data.SetData(InternalFormat, fileObjects);
        var paths = fileObjects.Where(file => !string.IsNullOrEmpty(file.FullPath))
            .Select(file => file.FullPath).ToArray();
        if (paths.Length > 0)
            data.SetData(DataFormats.FileDrop, paths);
        return data;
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
}
