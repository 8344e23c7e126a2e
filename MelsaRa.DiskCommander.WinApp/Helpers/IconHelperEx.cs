/*
 * Produces extra-large and jumbo images, which SHGetFileInfo cannot supply. It asks the shell for
 * an item's system image list index, then draws that index from the extra-large or jumbo image
 * list. Indexes are cached in IconCache by file type or folder kind, and the frozen ImageSources
 * are cached under keys that end with the size label and ":imgsrc". Each icon handle taken from an
 * image list is cloned into a managed Icon and then destroyed. Plain file icons and the computer
 * icon reuse IconReader, but the computer icon has its own cache key.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MelsaRa.Shared.Lib.Base.Support;
using MelsaRa.Shared.Lib.UI.Support.Icons;

namespace MelsaRa.DiskCommander.WinApp.Helpers;

public static class IconHelperEx
{
    /// <summary>
    /// These two interface IDs choose which image list interface SHGetImageList returns: GetXLIcon
    /// asks with the first and GetJumboIcon with the second.
    /// </summary>
    const string IID_IImageList = "46EB5926-582E-4017-9FDF-E8998DAA0950";
    const string IID_IImageList2 = "192B9D83-50FC-457B-90A0-2B82A8B5DAE1";

    const uint FILE_ATTRIBUTE_DIRECTORY = 0x10;
    const uint FILE_ATTRIBUTE_NORMAL = 0x80;
    const uint SHGFI_USEFILEATTRIBUTES = 0x10;
    const uint SHGFI_SYSICONINDEX = 0x4000;

    /// <summary>
    /// Follows the same rule as IconCache.CreateFolderIconKey but adds a size label. "C:\" resolves
    /// to its own root, so it gives "folder:drive:C::jumbo:imgsrc", while "C:\Temp" gives
    /// "folder:jumbo:imgsrc", which every ordinary folder shares. A path that GetFullPath rejects
    /// falls through the empty catch to the shared key.
    /// </summary>
    private static string CreateFolderImageSourceKey(string folderName, string sizeLabel)
    {
        if (!string.IsNullOrEmpty(folderName))
        {
            try
            {
                var fullPath = Path.GetFullPath(folderName);
                if (Path.GetPathRoot(fullPath) == fullPath)
                    return $"folder:drive:{fullPath.TrimEnd('\\')}:{sizeLabel}:imgsrc";
            }
            catch
            {
            }
        }

        return $"folder:{sizeLabel}:imgsrc";
    }

    static public ImageSource? FindIconForFilename(string fileName, IconReader.IconSize size)
    {
        var cacheKey = IconCache.CreateFileIconKey(fileName, size, false) + ":imgsrc";
        
        return IconCache.GetOrAddImageSource(cacheKey, () =>
        {
            var icon = IconReader.GetFileIcon(fileName, size, false);
            return icon == null ? null : ToImageSource(icon);
        });
    }

    static public ImageSource GetComputerIcon()
    {
        // This separate key keeps the image apart from IconHelper's computer entry.
        return IconCache.GetOrAddImageSource("special:computerex:imgsrc", () =>
        {
            return ToImageSource(IconReader.GetComputerIcon()!);
        })!;
    }

    static public ImageSource? FindJumboIconForFolder(string folderName)
    {
        // The unsafe check runs before any cache lookup, so such paths reach neither the shell nor
        // the cache.
        if (IconReader.IsShellIconLookupUnsafe(folderName))
            return IconHelper.GetDefaultDriveIcon();

        var cacheKey = CreateFolderImageSourceKey(folderName, "jumbo");
        
        return IconCache.GetOrAddImageSource(cacheKey, () =>
        {
            // Icon.FromHandle does not take ownership of the shell handle. The clone gives an Icon
            // with its own copy, so the raw handle can be destroyed straight away.
            var iconResource = GetJumboIcon(GetIconIndexForFolder(folderName));
            var icon = (Icon)Icon.FromHandle(iconResource).Clone();
            Shell32Ex.DestroyIcon(iconResource);
            return ToImageSource(icon);
        });
    }

    static public ImageSource? FindExtraLargeIconForFolder(string folderName)
    {
        if (IconReader.IsShellIconLookupUnsafe(folderName))
            return IconHelper.GetDefaultDriveIcon();

        var cacheKey = CreateFolderImageSourceKey(folderName, "extralarge");
        
        return IconCache.GetOrAddImageSource(cacheKey, () =>
        {
            var iconResource = GetXLIcon(GetIconIndexForFolder(folderName));
            var icon = (Icon)Icon.FromHandle(iconResource).Clone();
            Shell32Ex.DestroyIcon(iconResource);
            return ToImageSource(icon);
        });
    }

    static public ImageSource? FindJumboIconForFile(string fileName)
    {
        // Example: "notes.TXT" gives "file:index:.txt:jumbo:imgsrc", which all .txt files share,
        // while "setup.exe" is keyed on the path exactly as passed.
        var cacheKey = IconCache.CreateIconIndexKey(fileName, false) + ":jumbo:imgsrc";
        
        return IconCache.GetOrAddImageSource(cacheKey, () =>
        {
            var iconResource = GetJumboIcon(GetIconIndexForFile(fileName));
            // A zero handle means the image list returned no icon. Returning null leaves nothing
            // in the cache, so a later call tries again.
            if (iconResource == nint.Zero)
                return null;
            var icon = (Icon)Icon.FromHandle(iconResource).Clone();
            Shell32Ex.DestroyIcon(iconResource);
            return ToImageSource(icon);
        });
    }

    static public ImageSource? FindExtraLargeIconForFile(string fileName)
    {
        var cacheKey = IconCache.CreateIconIndexKey(fileName, false) + ":extralarge:imgsrc";
        
        return IconCache.GetOrAddImageSource(cacheKey, () =>
        {
            var iconResource = GetXLIcon(GetIconIndexForFile(fileName));
            if (iconResource == nint.Zero)
                return null;
            var icon = (Icon)Icon.FromHandle(iconResource).Clone();
            Shell32Ex.DestroyIcon(iconResource);
            return ToImageSource(icon);
        });
    }
    
    /// <summary>
    /// Returns a raw handle from the extra-large list, and the caller must destroy it. The handle
    /// stays zero if GetIcon writes nothing.
    /// </summary>
    static nint GetXLIcon(int iImage)
    {
        Shell32Ex.IImageList? spiml = null;
        var imageListIid = new Guid(IID_IImageList);
        MelsaRa.Shared.Lib.UI.Support.Icons.Shell32Ex.SHGetImageList(MelsaRa.Shared.Lib.UI.Support.Icons.Shell32Ex.ShellImageListSize.ExtraLarge, ref imageListIid!, ref spiml);
        nint hIcon = nint.Zero;
        spiml.GetIcon(iImage, 33/*ILD_TRANSPARENT | ILD_IMAGE*/, ref hIcon);

        return hIcon;
    }

    static int GetIconIndexForFolder(string pszFile)
    {
        // The key is "folder:index" for every folder that is not a drive root, so the first
        // folder's index is reused for all the others. The attributes flag with
        // FILE_ATTRIBUTE_DIRECTORY makes the shell take the index from the attribute rather than
        // from the folder on disk.
        return IconCache.GetOrAddIconIndex(IconCache.CreateIconIndexKey(pszFile, true), () =>
        {
            var shinfo = new Shell32Ex.SHFILEINFO();
            Shell32Ex.SHGetFileInfo(
                pszFile,
                FILE_ATTRIBUTE_DIRECTORY,
                ref shinfo,
                (uint)System.Runtime.InteropServices.Marshal.SizeOf(shinfo),
                SHGFI_SYSICONINDEX | SHGFI_USEFILEATTRIBUTES);

            return shinfo.iIcon;
        });
    }

    static int GetIconIndexForFile(string pszFile)
    {
        // Non-executables, and every file in the recovery environment, are looked up by name and
        // FILE_ATTRIBUTE_NORMAL alone. An executable outside that environment is read from disk to
        // find its own index, which is why its cache key holds the full path.
        return IconCache.GetOrAddIconIndex(IconCache.CreateIconIndexKey(pszFile, false), () =>
        {
            var shinfo = new Shell32Ex.SHFILEINFO();
            var extension = Path.GetExtension(pszFile)?.ToLowerInvariant() ?? string.Empty;
            var isExecutable = IconCache.IsExecutableExtension(extension);
            uint flags = SHGFI_SYSICONINDEX;
            uint dwAttributes = 0;

            if (!isExecutable || RecoveryEnvironment.AmIRecoveryEnvironment)
            {
                flags |= SHGFI_USEFILEATTRIBUTES;
                dwAttributes = FILE_ATTRIBUTE_NORMAL;
            }

            Shell32Ex.SHGetFileInfo(
                pszFile,
                dwAttributes,
                ref shinfo,
                (uint)System.Runtime.InteropServices.Marshal.SizeOf(shinfo),
                flags);

            return shinfo.iIcon;
        });
    }
    /// <summary>
    /// Works like GetXLIcon but uses the jumbo list, and the caller destroys the handle it returns.
    /// </summary>
    static nint GetJumboIcon(int iImage)
    {
        Shell32Ex.IImageList? spiml = null;
        var imageListIid = new Guid(IID_IImageList2);
        MelsaRa.Shared.Lib.UI.Support.Icons.Shell32Ex.SHGetImageList(MelsaRa.Shared.Lib.UI.Support.Icons.Shell32Ex.ShellImageListSize.Jumbo, ref imageListIid!, ref spiml);
        nint hIcon = nint.Zero;
        spiml.GetIcon(iImage, 33/*ILD_TRANSPARENT | ILD_IMAGE*/, ref hIcon);
        return hIcon;
    }
    /// <summary>
    /// Null passes through as null, so callers can pass a missing icon straight in. The image is
    /// frozen so the cache can hand it to any thread.
    /// </summary>
    static private ImageSource? ToImageSource(this Icon? icon)
    {
        if (icon != null)
        {
            ImageSource imageSource = Imaging.CreateBitmapSourceFromHIcon(
                icon.Handle,
                System.Windows.Int32Rect.Empty,
                BitmapSizeOptions.FromEmptyOptions());
            imageSource.Freeze();
            return imageSource;
        }
        else
            return null;
    }
}
