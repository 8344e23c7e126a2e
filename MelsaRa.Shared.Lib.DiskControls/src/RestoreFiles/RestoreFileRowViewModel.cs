/*
 * Wraps a restore-tree node for display as a row, passing on its flags, name, sizes and times, and
 * adding values for sorting and hiding. Selection is read from and written to the node, except on
 * the special parent-folder row. The icon is chosen once, on first read, and then cached.
 */
using System;
using MelsaRa.Shared.Lib.UI.MVVM;
using MelsaRa.Shared.Lib.UI.Support.Icons;

namespace MelsaRa.Shared.Lib.DiskControls.RestoreFiles;

public class RestoreFileRowViewModel : ObservableObject
{
    private System.Windows.Media.ImageSource? _iconPath;
    private bool _iconChecked;

    public IRestoreFileNode Node { get; }

    public RestoreFileRowViewModel(IRestoreFileNode node) { Node = node; }

    public bool IsRoot => Node.IsRoot;
    public bool IsFolder => Node.IsFolder;
    public bool IsVolume => Node.IsVolume;
    public bool IsFile => Node.IsFile;
    public bool IsSpecialParentFolder => Node.IsSpecialParentFolder;
    public bool IsFileLengthHidden => IsSpecialParentFolder || !IsFile;
    public string Name => Node.Name;
    public string? FullPath => Node.FullPath;
    /// <summary>
    /// The "0" prefix for non-files and "1" for files sorts folders and volumes before files, e.g.
    /// "0Docs" before "1a.txt".
    /// </summary>
    public string NameForSorting => IsFile ? "1" + Name : "0" + Name;
    public long Length => Node.Length;
    public long? ChildrenCount => IsFolder ? Node.ChildrenCount : null;
    /// <summary>
    /// A non-folder falls back to its own length.
    /// </summary>
    public long? ChildrenLength => IsFolder ? Node.ChildrenFilesLength : Node.Length;
    public DateTime? CreationTime
    {
        get
        {
            // A root or volume shows the latest creation time among its children.
            // DateTime.MinValue is returned as null.
            DateTime? tTime = Node.IsRoot || Node.IsVolume ? Node.ChildrenMaxCreationTime : Node.CreationTime;
            return tTime == DateTime.MinValue ? null : tTime;
        }
    }
    public bool? IsSelected
    {
        get => IsSpecialParentFolder ? null : Node.IsSelected;
        set
        {
            if (IsSpecialParentFolder) return;
            if (IsSelected != value)
            {
                // A null value is stored as false.
                Node.IsSelected = value is true;
                RaisePropertyChanged(nameof(IsSelected));
            }
        }
    }

    public void RaiseIsSelectedChanged() => RaisePropertyChanged(nameof(IsSelected));

    public System.Windows.Media.ImageSource? IconPath
    {
        get
        {
            // The flag is set even when no kind matches, so such a node keeps a null icon and is
            // not checked again.
            if (!_iconChecked)
            {
                if (IsVolume) _iconPath = IconHelper.GetDefaultDriveIcon();
                else if (IsFolder) _iconPath = IconHelper.GetDefaultFolderIcon();
                else if (IsFile) _iconPath = IconHelper.GetDefaultFileIcon();
                _iconChecked = true;
            }
            return _iconPath;
        }
    }
}
