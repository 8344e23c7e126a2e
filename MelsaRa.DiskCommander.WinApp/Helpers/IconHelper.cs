/*
 * Turns shell icons into frozen WPF ImageSources for the UI. File and folder lookups go through
 * IconReader, which caches System.Drawing icons. The converted image is cached again in IconCache
 * under the same key plus an ":imgsrc" suffix, so a repeated lookup needs no shell call and no
 * conversion. Stock document, folder and drive icons serve as fallbacks and are built fresh on
 * every call. The computer icon and the packaged network image are kept after first use.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MelsaRa.Shared.Lib.UI.Support.Icons;

namespace MelsaRa.DiskCommander.WinApp.Helpers;
public static class IconHelper
{
    private const uint StockIconDocument = 1;
    private const uint StockIconFolder = 3;
    private const uint StockIconDrive = 8;

    /// <summary>
    /// Lazy delays loading the packed resource until first use, and freezing lets the one shared
    /// image be used from any thread.
    /// </summary>
    private static readonly Lazy<ImageSource> NetworkIcon = new(() =>
    {
        var source = new BitmapImage(new Uri("pack://application:,,,/MelsaRa.Shared.Lib.Images;component/Resources/icons/networkdrives.png"));
        source.Freeze();
        return source;
    });

    static public ImageSource? FindIconForFilename(string fileName, IconReader.IconSize size)
    {
        // Example: "Photo.JPG" at Small gives "file:.jpg:Small:False:imgsrc", which every .jpg
        // shares, while "tool.exe" is keyed on its full name. A null result is not cached, so the
        // shell is asked again on the next call.
        var cacheKey = IconCache.CreateFileIconKey(fileName, size, false) + ":imgsrc";
        
        return IconCache.GetOrAddImageSource(cacheKey, () =>
        {
            var icon = IconReader.GetFileIcon(fileName, size, false);
            return icon == null ? null : ToImageSource(icon);
        });
    }

    /// <summary>
    /// Finds file-type icon by extension. Names without an extension and executables
    /// get the default file icon, as does any extension the shell has no icon for.
    /// </summary>
    static public ImageSource FindIconForFileType(string fileName, IconReader.IconSize size)
    {
        // The null guard sends a null name down to the default icon. An extension shorter than two
        // characters has no type after the dot, as with "" for "readme".
        var extension = System.IO.Path.GetExtension(fileName ?? string.Empty);
        if (extension.Length < 2)
            return GetDefaultFileIcon();

        if (IconCache.IsExecutableExtension(extension.ToLowerInvariant()))
            return GetDefaultFileIcon();

        // The made-up name "file" plus the extension keys the lookup on the type alone, so
        // "C:\a\report.PDF" and "b.pdf" share one cache entry. GetFileIcon asks the shell by
        // attribute for non-executables, so no such file has to exist.
        return FindIconForFilename("file" + extension, size) ?? GetDefaultFileIcon();
    }

    static public ImageSource GetComputerIcon()
    {
        return IconCache.GetOrAddImageSource("special:computer:imgsrc", () =>
        {
            var icon = IconReader.GetComputerIcon();
            return icon == null ? null : ToImageSource(icon);
        })!;
    }

    static public ImageSource GetDrivesIcon()
    {
        return new BitmapImage(new Uri("pack://application:,,,/Resources/icons/drives16.png"));
    }

    static public ImageSource GetNetworkIcon()
    {
        // Return network drive icon using cached Lazy
        return NetworkIcon.Value;
    }

    static public ImageSource? FindIconForFolder(string folderName, IconReader.IconSize size, bool link)
    {
        // Shell32 icon lookup on corrupted/inaccessible volumes throws uncommittable
        // SEHExceptions that crash the process. Bail early if the path is unsafe.
        if (IconReader.IsShellIconLookupUnsafe(folderName))
            return GetDefaultDriveIcon();

        // Unsafe paths get the stock drive icon rather than a folder icon. Every folder that is
        // not a drive root shares one key per size and overlay, so they all show the same image.
        var cacheKey = IconCache.CreateFolderIconKey(folderName, size, link) + ":imgsrc";
        
        return IconCache.GetOrAddImageSource(cacheKey, () =>
        {
            var icon = IconReader.GetFolderIcon(folderName, size, link);
            return icon == null ? null : ToImageSource(icon);
        });
    }

    static public ImageSource GetDefaultDriveIcon()
    {
        return GetStockIcon(StockIconDrive);
    }

    static public ImageSource GetDefaultFolderIcon()
    {
        return GetStockIcon(StockIconFolder);
    }

    static public ImageSource GetDefaultFileIcon()
    {
        return GetStockIcon(StockIconDocument);
    }

    /// <summary>
    /// Builds a new image on every call, and the using block disposes the stock icon once it has
    /// been converted.
    /// </summary>
    private static ImageSource GetStockIcon(uint type)
    {
        using Icon icon = DefaultIcons.GetStockIconSmall(type);
        return icon.ToImageSource();
    }

    /// <summary>
    /// The Icon is not disposed here because the icons passed in come from IconReader's cache and
    /// are handed out again by later lookups.
    /// </summary>
    private static ImageSource ToImageSource(this Icon icon)
    {
        ImageSource imageSource = Imaging.CreateBitmapSourceFromHIcon(
            icon.Handle,
            System.Windows.Int32Rect.Empty,
            BitmapSizeOptions.FromEmptyOptions());
        imageSource.Freeze();
        return imageSource;
    }
    static public ImageSource ToImageSource(this Bitmap bitmap)
    {
        // GetHicon makes a new icon handle that this method owns. The finally block destroys it
        // even when the conversion throws, so no handle is left behind per call.
        var hIcon = bitmap.GetHicon();
        try
        {
            ImageSource imageSource = Imaging.CreateBitmapSourceFromHIcon(
                hIcon,
                System.Windows.Int32Rect.Empty,
                BitmapSizeOptions.FromEmptyOptions());
            imageSource.Freeze();
            return imageSource;
        }
        finally
        {
            DestroyIcon(hIcon);
        }
    }

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DestroyIcon(IntPtr hIcon);
}
