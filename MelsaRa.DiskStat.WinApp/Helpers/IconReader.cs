using System.Runtime.InteropServices;
using MelsaRa.Shared.Lib.Base.Support;
using MelsaRa.Shared.Lib.UI.Support.Icons;

using Shell32Ref = MelsaRa.DiskStat.WinApp.Helpers.Shell32;
using User32Ref = MelsaRa.DiskStat.WinApp.Helpers.User32;

namespace MelsaRa.DiskStat.WinApp.Helpers;
/// <summary>
/// Wraps SHGetFileInfo. Each returned Icon is a clone cached in IconCache, and the shell's handle
/// is destroyed after copying.
/// </summary>
public static class IconReader
{
    /// <summary>
    /// These are the app's own values, not shell flags; the lookup methods map them to flags.
    /// </summary>
    public enum IconSize
    {
        Large = 0,
        Small = 1,
        ExtraLarge = 2,
        Jumbo = 3,
    }

    /// <summary>
    /// The flags are combined with +=, which matches bitwise OR only because each bit is added at
    /// most once.
    /// </summary>
    private const uint BASIC_ICON_FLAGS = 0x100;
    private const uint USE_FILE_ATTRIBUTE_FLAG = 0x10;
    private const uint PIDL_FLAG = 0x8;
    private const uint LINK_OVERLAY_FLAG = 0x8000;
    private const uint SMALL_ICON_FLAG = 0x1;
    private const uint LARGE_ICON_FLAG = 0x0;
    // SHGetFileInfo has no flag for icons above the large size (0x2 is SHGFI_OPENICON, 0x4
    // SHGFI_SHELLICONSIZE); extra-large and jumbo icons come from the system image list
    // (IconHelperEx), so here they get the large icon.
    private const uint EXTRA_LARGE_ICON_FLAG = LARGE_ICON_FLAG;
    private const uint JUMBO_ICON_FLAG = LARGE_ICON_FLAG;
    private const uint FILE_ATTRIBUTE_DIRECTORY = 0x10;
    private const uint FILE_ATTRIBUTE_NORMAL = 0x80;

    public static System.Drawing.Icon? GetFileIcon(string name, IconSize size, bool linkOverlay)
    {
        var cacheKey = IconCache.CreateFileIconKey(name, size, linkOverlay);
        
        return IconCache.GetOrAddIcon(cacheKey, () =>
        {
            Shell32Ref.Shfileinfo shinfo = new Shell32Ref.Shfileinfo();

            uint flags = BASIC_ICON_FLAGS;
            var isExecutable = IconCache.IsExecutableExtension(Path.GetExtension(name)?.ToLowerInvariant() ?? string.Empty);

            // Same rule as IconHelperEx.GetIconIndexForFile: only executables outside the recovery
            // environment are read from the file.
            if (!isExecutable || RecoveryEnvironment.AmIRecoveryEnvironment)
                flags += USE_FILE_ATTRIBUTE_FLAG;
            if (linkOverlay)
                flags += LINK_OVERLAY_FLAG;


            // Any size other than Small requests the large icon here. The cache key still includes
            // the requested size, so each size gets its own entry.
            if (size == IconSize.Small)
                flags += SMALL_ICON_FLAG;
            else
                flags += LARGE_ICON_FLAG;

            Shell32Ref.SHGetFileInfo(
                name,
                FILE_ATTRIBUTE_NORMAL,
                ref shinfo,
                (uint)System.Runtime.InteropServices.Marshal.SizeOf(shinfo),
                flags);

            // A zero handle means no icon was produced; returning null leaves the key uncached.
            if (shinfo.hIcon != IntPtr.Zero)
            {
                var icon = (System.Drawing.Icon)System.Drawing.Icon.FromHandle(shinfo.hIcon).Clone();
                User32Ref.DestroyIcon(shinfo.hIcon);
                return icon;
            }
            else
                return null;
        });
    }

    public static System.Drawing.Icon? GetFolderIcon(string name, IconSize size, bool linkOverlay)
    {
        var cacheKey = IconCache.CreateFolderIconKey(name, size, linkOverlay);
        
        return IconCache.GetOrAddIcon(cacheKey, () =>
        {
            // Checked inside the factory too, because this method can be called without
            // IconHelper's check.
            if (IsShellIconLookupUnsafe(name))
                return null;

            Shell32Ref.Shfileinfo shinfo = new Shell32Ref.Shfileinfo();

            uint flags = BASIC_ICON_FLAGS + USE_FILE_ATTRIBUTE_FLAG;

            if (linkOverlay)
                flags += LINK_OVERLAY_FLAG;
            switch (size)
            {
                case IconSize.Small:
                    flags += SMALL_ICON_FLAG;
                    break;
                case IconSize.ExtraLarge:
                    flags += EXTRA_LARGE_ICON_FLAG;
                    break;
                case IconSize.Jumbo:
                    flags += JUMBO_ICON_FLAG;
                    break;
                default:
                    flags += LARGE_ICON_FLAG;
                    break;
            }

            IntPtr retVal = Shell32Ref.SHGetFileInfo(
                name,
                FILE_ATTRIBUTE_DIRECTORY,
                ref shinfo,
                (uint)System.Runtime.InteropServices.Marshal.SizeOf(shinfo),
                flags);

            // A zero return means the call failed; when it is nonzero, hIcon is used without a
            // separate check.
            if (retVal == IntPtr.Zero)
                return null;

            var icon = (System.Drawing.Icon)System.Drawing.Icon.FromHandle(shinfo.hIcon).Clone();

            User32Ref.DestroyIcon(shinfo.hIcon);

            return icon;
        });
    }

    public static bool IsShellIconLookupUnsafe(string name)
    {
        return MelsaRa.Shared.Lib.UI.Support.Icons.IconReader.IsShellIconLookupUnsafe(name, true);
    }

    public static System.Drawing.Icon? GetComputerIcon()
    {
        return GetSpecialFolderIcon(Environment.SpecialFolder.MyComputer, IconSize.Small);
    }

    public static System.Drawing.Icon? GetSpecialFolderIcon(Environment.SpecialFolder specialFolder, IconSize size)
    {
        var cacheKey = IconCache.CreateSpecialFolderIconKey(specialFolder, size);
        
        return IconCache.GetOrAddIcon(cacheKey, () =>
        {
            // PIDL_FLAG makes SHGetFileInfo read its first argument as an item ID list instead of
            // a path.
            uint flags = BASIC_ICON_FLAGS + PIDL_FLAG;
            IntPtr ppidl = IntPtr.Zero;
            try
            {
                switch (size)
                {
                    case IconSize.Small:
                        flags += SMALL_ICON_FLAG;
                        break;
                    case IconSize.ExtraLarge:
                        flags += EXTRA_LARGE_ICON_FLAG;
                        break;
                    case IconSize.Jumbo:
                        flags += JUMBO_ICON_FLAG;
                        break;
                    default:
                        flags += LARGE_ICON_FLAG;
                        break;
                }

                // SHGetFolderLocation allocates ppidl; the finally block frees it on every path,
                // including the early returns.
                var hresult = Shell32Ref.SHGetFolderLocation(IntPtr.Zero, (int)specialFolder, IntPtr.Zero, 0, out ppidl);

                if (hresult.IsFailure)
                    return null;

                Shell32Ref.Shfileinfo psfi = new Shell32Ref.Shfileinfo();
                if (Shell32Ref.SHGetFileInfo(
                    ppidl,
                    FILE_ATTRIBUTE_NORMAL,
                    ref psfi,
                    (uint)System.Runtime.InteropServices.Marshal.SizeOf(psfi),
                    flags) == IntPtr.Zero)
                    return null;
                else
                {
                    System.Drawing.Icon retVal = (System.Drawing.Icon)System.Drawing.Icon.FromHandle(psfi.hIcon).Clone();
                    User32Ref.DestroyIcon(psfi.hIcon);
                    return retVal;
                }
            }
            finally
            {
                // ppidl stays zero when no list was allocated, and there is nothing to free.
                if (ppidl != IntPtr.Zero)
                    Shell32Ref.ILFree(ppidl);
            }
        });
    }
}
