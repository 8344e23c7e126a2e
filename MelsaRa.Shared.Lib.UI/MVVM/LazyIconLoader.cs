using System.Runtime.InteropServices;
using System.Windows.Media;
using MelsaRa.Shared.Lib.UI.Support.Icons;

namespace MelsaRa.Shared.Lib.UI.MVVM;

/// <summary>
/// Loads an item's icon in three sizes on first use and keeps them until <see cref="Reset"/>, so a
/// list only asks the shell for the icons of the rows it shows.
/// </summary>
public abstract class LazyIconLoader
{
    private readonly Lazy<ImageSource?>[] _icons = new Lazy<ImageSource?>[3];

    protected LazyIconLoader()
    {
        Reset();
    }

    /// <summary>The small (16 px) icon.</summary>
    public ImageSource? IconPath => _icons[0].Value;

    /// <summary>The extra large (48 px) icon.</summary>
    public ImageSource? IconPathExtraLarge => _icons[1].Value;

    /// <summary>The jumbo (256 px) icon.</summary>
    public ImageSource? IconPathJumbo => _icons[2].Value;

    /// <summary>Forgets the loaded icons; they are loaded again when next asked for.</summary>
    public void Reset()
    {
        _icons[0] = new Lazy<ImageSource?>(() => LoadIcon(Shell32Ex.ShellImageListSize.Small));
        _icons[1] = new Lazy<ImageSource?>(() => LoadIcon(Shell32Ex.ShellImageListSize.ExtraLarge));
        _icons[2] = new Lazy<ImageSource?>(() => LoadIcon(Shell32Ex.ShellImageListSize.Jumbo));
    }

    /// <summary>Loads the icon in the size; null when there is none.</summary>
    protected abstract ImageSource? LoadIcon(Shell32Ex.ShellImageListSize size);
}

/// <summary>The shell icons of a file, folder or drive root.</summary>
public class FileIconLoader : LazyIconLoader
{
    private const uint SHGFI_SYSICONINDEX = 0x4000;
    private const uint SHGFI_USEFILEATTRIBUTES = 0x10;
    private const uint FILE_ATTRIBUTE_DIRECTORY = 0x10;
    private const uint FILE_ATTRIBUTE_NORMAL = 0x80;
    private const int ILD_TRANSPARENT = 1;

    private static readonly Guid ImageListGuid = new("46EB5926-582E-4017-9FDF-E8998DAA0950");

    private readonly string _path;
    private readonly bool _isDriveRoot;

    public FileIconLoader(string path, bool isDriveRoot)
    {
        _path = path ?? string.Empty;
        _isDriveRoot = isDriveRoot;
    }

    protected override ImageSource? LoadIcon(Shell32Ex.ShellImageListSize size)
    {
        if (IconReader.IsShellIconLookupUnsafe(_path, _isDriveRoot))
        {
            return _isDriveRoot ? IconHelper.GetDefaultDriveIcon() : null;
        }

        try
        {
            int index = IconIndex();
            if (index < 0)
            {
                return null;
            }

            Guid guid = ImageListGuid;
            Shell32Ex.IImageList? list = null;
            if (Shell32Ex.SHGetImageList(size, ref guid, ref list) != 0 || list == null)
            {
                return null;
            }

            IntPtr hIcon = IntPtr.Zero;
            if (list.GetIcon(index, ILD_TRANSPARENT, ref hIcon) != 0 || hIcon == IntPtr.Zero)
            {
                return null;
            }

            try
            {
                return IconHelper.FromIconHandle(hIcon);
            }
            finally
            {
                Shell32Ex.DestroyIcon(hIcon);
            }
        }
        catch (COMException)
        {
            return null;
        }
    }

    /// <summary>The index of the item's icon in the system image list; files and folders by their name, drives from the drive.</summary>
    private int IconIndex()
    {
        var info = new Shell32Ex.SHFILEINFO();
        bool folder = _isDriveRoot || Directory.Exists(_path);
        uint flags = SHGFI_SYSICONINDEX | (_isDriveRoot ? 0 : SHGFI_USEFILEATTRIBUTES);
        IntPtr result = Shell32Ex.SHGetFileInfo(_path, folder ? FILE_ATTRIBUTE_DIRECTORY : FILE_ATTRIBUTE_NORMAL, ref info,
            (uint)Marshal.SizeOf(info), flags);
        return result == IntPtr.Zero ? -1 : info.iIcon;
    }
}
