/*
 * Builds the folder lists for a home view. Special known folders are resolved through shell32,
 * pinned folders and group keys are read from SharedConfig.UserSettings, and recently visited
 * folders are gathered from the same settings. Special folders count as pinned unless they are
 * recorded as unpinned, while other folders count as pinned only when they are listed. NoteVisit
 * delays recording through a timer, so only folders the user stays in reach RecentFolders. Every
 * comparison goes through SamePath's normalization. Each list change raises Changed so that
 * listeners rebuild, and shell icons are cached per path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.DiskCommander.WinApp.Helpers;
using MelsaRa.DiskCommander.WinApp.Logic.Duplicates;
using MelsaRa.Shared.Lib.Base.Support;

namespace MelsaRa.DiskCommander.WinApp.Logic.Navigation
{
    internal static class HomeFolders
    {
        /// <summary>
        /// Raised with a null sender by Pin, Unpin and Refresh. Forget raises it only when
        /// something was removed, and Record raises it only when the newest entry changed.
        /// </summary>
        public static event EventHandler? Changed;

        internal sealed record SpecialFolder(string Path, string Name);

        /// <summary>
        /// Key is stored in the pinned and recent lists in place of a path. Node, Name and Icon are
        /// delegates, so the current node, text and image are fetched on each call rather than once
        /// when the class loads.
        /// </summary>
        private sealed record PinnableGroup(string Key, Func<FileObject?> Node, Func<string> Name, Func<ImageSource?> Icon);

        private static readonly Guid[] SpecialFolderIds =
        [
            new Guid("B4BFCC3A-DB2C-424C-B029-7FE99A87C641"), // Desktop
            new Guid("374DE290-123F-4565-9164-39C4925E467B"), // Downloads
            new Guid("FDD39AD0-238F-46AF-ADB4-6C85480369C7"), // Documents
            new Guid("33E28130-4E1E-4676-835A-98395C3BC3BB"), // Pictures
            new Guid("4BD8D571-6D19-48D3-BE97-422220080E43"), // Music
            new Guid("18989B1D-99B5-455B-841C-AB7C74E4DDFC")  // Videos
        ];

        /// <summary>
        /// Every key starts with "#", which lets Recent keep group keys that are not fully
        /// qualified paths. GroupOf matches keys ignoring case.
        /// </summary>
        private static readonly PinnableGroup[] Groups =
        [
            new PinnableGroup("#Computer", () => FileObject.Computer, () => Properties.Resources.Computer, IconHelper.GetComputerIcon),
            new PinnableGroup("#LocalDrives", () => FileObject.LocalDrives, () => Properties.Resources.LocalDrives, IconHelper.GetDefaultDriveIcon),
            new PinnableGroup("#NetworkDrives", () => FileObject.NetworkDrives, () => Properties.Resources.NetworkDrives, IconHelper.GetNetworkIcon),
            new PinnableGroup("#Snapshots", () => FileObject.LoadedSnapshots, () => Properties.Resources.LoadedDrives, IconHelper.GetDefaultDriveIcon),
            new PinnableGroup("#Backups", () => FileObject.MountedDrives, () => Properties.Resources.Tree_Backups, IconHelper.GetDefaultDriveIcon),
            new PinnableGroup("#RememberedDrives", () => FileObject.RememberedDrivesGroup, () => Properties.Resources.Tree_RememberedDrives, IconHelper.GetDefaultDriveIcon),
            new PinnableGroup("#RemoteStorages", () => FileObject.RemoteStoragesGroup, () => Properties.Resources.Tree_RemoteStorages, IconHelper.GetNetworkIcon)
        ];

        private static readonly TimeSpan VisitDelay = TimeSpan.FromSeconds(2);
        internal static readonly TimeSpan NetworkTimeout = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Created by the first recordable NoteVisit and reused afterwards. _pendingVisit holds the
        /// path that the next tick will record.
        /// </summary>
        private static DispatcherTimer? _visitTimer;
        private static string? _pendingVisit;
        private static List<SpecialFolder>? _special;

        /// <summary>
        /// Resolved on first read and then cached, including the empty list returned in the
        /// recovery environment.
        /// </summary>
        public static IReadOnlyList<SpecialFolder> Special =>
            _special ??= ResolveSpecialFolders();

        public static IEnumerable<SpecialFolder> PinnedSpecial =>
            Special.Where(special => !Contains(SharedConfig.UserSettings.UnpinnedSpecialFolders, special.Path));

        /// <summary>
        /// Special folders are excluded because their pinned state lives in UnpinnedSpecialFolders,
        /// not in this list.
        /// </summary>
        public static IEnumerable<string> Pinned =>
            SharedConfig.UserSettings.PinnedFolders.Where(path => !IsSpecial(path));

        /// <summary>
        /// Keeps group keys, fully qualified paths and UNC paths, drops anything pinned, and caps
        /// the count at MaxHomeFolders minus the non-special pinned count. With MaxHomeFolders 10
        /// and 3 pinned folders, at most 7 recent folders show. With 12 pinned, Math.Max yields 0
        /// instead of a negative Take.
        /// </summary>
        public static IEnumerable<string> Recent =>
            SharedConfig.UserSettings.RecentFolders
                .Where(path => IsGroup(path) || Path.IsPathFullyQualified(path) || path.StartsWith(@"\\", StringComparison.Ordinal))
                .Where(path => !IsPinned(path))
                .Take(Math.Max(0, SharedConfig.UserSettings.MaxHomeFolders - Pinned.Count()));

        /// <summary>
        /// Lets callers make listeners rebuild without changing any list.
        /// </summary>
        public static void Refresh() => Changed?.Invoke(null, EventArgs.Empty);

        private static PinnableGroup? GroupOf(FileObject? node) =>
            node == null ? null : Groups.FirstOrDefault(group => group.Node() == node);

        private static PinnableGroup? GroupOf(string? key) =>
            key == null ? null : Groups.FirstOrDefault(group => string.Equals(group.Key, key, StringComparison.OrdinalIgnoreCase));

        public static bool IsGroup(string key) => GroupOf(key) != null;

        /// <summary>
        /// Group nodes map to their "#" key and pinnable folders to their full path. Anything else
        /// maps to null, which CanPin reads as not pinnable.
        /// </summary>
        public static string? KeyOf(FileObject? node)
        {
            PinnableGroup? group = GroupOf(node);
            if (group != null)
                return group.Key;
            return CanPinFolder(node) ? node!.FullPath : null;
        }

        /// <summary>
        /// Reverses KeyOf. A group key returns its node, which may itself be null. A UNC path is
        /// looked up through NetworkFolders within NetworkTimeout and is rejected if it resolves to
        /// a file. Any other path must exist as a directory before FileObject.Computer is searched.
        /// </summary>
        public static async Task<FileObject?> FindAsync(string key)
        {
            PinnableGroup? group = GroupOf(key);
            if (group != null)
                return group.Node();

            if (NetworkFolders.IsUncPath(key))
            {
                FileObject? remote = await NetworkFolders.FindAsync(key, NetworkTimeout);
                return remote is { IsFile: false } ? remote : null;
            }

            return Directory.Exists(key) ? FileObject.Computer?.Find(key) : null;
        }

        public static bool CanPin(FileObject? node) => KeyOf(node) != null;

        // only a real folder can be pinned: no roots, no loaded images,
        // no archives, virtual or remote nodes
        private static bool CanPinFolder(FileObject? folder)
        {
            // The property pattern fails for null, so a null folder is never pinnable.
            return folder is
            {
                IsFolder: true,
                IsRootOrSubRoot: false,
                IsLoadedImages: false,
                IsVirtual: false,
                IsArchiveOrArchiveEntry: false,
                IsRemote: false,
                MountedImageVolume: null
            }
            && RememberedDriveStore.GhostVolumeOf(folder) == null
            && DuplicateSearchScope.Of(folder) == null
            && !string.IsNullOrEmpty(folder.FullPath);
        }

        // recent keeps volumes out
        private static bool CanRecord(FileObject? folder)
        {
            // The null-forgiving operator holds because CanPinFolder already matched folder
            // against a non-null pattern.
            return CanPinFolder(folder) && !folder!.IsVolume;
        }

        public static bool IsPinned(string? path)
        {
            if (path == null)
                return false;
            // Special folders count as pinned unless UnpinnedSpecialFolders lists them. Any other
            // path counts only if PinnedFolders holds it, with both lookups going through
            // SamePath.
            return IsSpecial(path)
                ? !Contains(SharedConfig.UserSettings.UnpinnedSpecialFolders, path)
                : Contains(SharedConfig.UserSettings.PinnedFolders, path);
        }

        public static bool IsSpecial(string? path)
        {
            return path != null && Special.Any(special => SamePath(special.Path, path));
        }

        public static void Pin(string path)
        {
            // The early return keeps the lists free of duplicates and skips the save and the event
            // when nothing would change.
            if (IsPinned(path))
                return;

            // Pinning a special folder removes its unpinned exception instead of adding it to
            // PinnedFolders, so Pinned never lists it.
            if (IsSpecial(path))
                SharedConfig.UserSettings.UnpinnedSpecialFolders.RemoveAll(unpinned => SamePath(unpinned, path));
            else
                SharedConfig.UserSettings.PinnedFolders.Add(Normalize(path));

            // Settings are written before listeners are told.
            SharedConfig.UserSettings.Save(false);
            Changed?.Invoke(null, EventArgs.Empty);
        }

        public static void Unpin(string path)
        {
            if (!IsPinned(path))
                return;

            // Unpinning a special folder records an exception rather than touching PinnedFolders.
            if (IsSpecial(path))
                SharedConfig.UserSettings.UnpinnedSpecialFolders.Add(Normalize(path));
            else
                SharedConfig.UserSettings.PinnedFolders.RemoveAll(pinned => SamePath(pinned, path));

            SharedConfig.UserSettings.Save(false);
            Changed?.Invoke(null, EventArgs.Empty);
        }

        public static void Forget(string path)
        {
            // Removes every entry equal to path under SamePath.
            if (SharedConfig.UserSettings.RecentFolders.RemoveAll(recent => SamePath(recent, path)) > 0)
                Changed?.Invoke(null, EventArgs.Empty);
        }

        // debounced: only a folder that stays current for the delay counts as visited
        public static void NoteVisit(FileObject folder)
        {
            // any change of the currently browsed folder replaces or cancels
            // the pending visit while the delay runs
            _pendingVisit = CanRecord(folder) ? folder.FullPath : null;
            // A folder that may not be recorded stops the timer, so any earlier pending folder is
            // dropped as well.
            if (_pendingVisit == null)
            {
                _visitTimer?.Stop();
                return;
            }

            if (_visitTimer == null)
            {
                // The tick handler closes over the static fields, so this single timer serves
                // every later call.
                _visitTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = VisitDelay };
                _visitTimer.Tick += (_, _) =>
                {
                    _visitTimer.Stop();
                    if (_pendingVisit != null)
                    {
                        Record(_pendingVisit);
                        _pendingVisit = null;
                    }
                };
            }
            // Stop followed by Start restarts the interval. Visiting A at 0 s and B at 1 s records
            // only B, at 3 s.
            _visitTimer.Stop();
            _visitTimer.Start();
        }

        /// <summary>
        /// Moves path to the front of RecentFolders in normalized form after removing every equal
        /// entry.
        /// </summary>
        private static void Record(string path)
        {
            List<string> recent = SharedConfig.UserSettings.RecentFolders;
            // Revisiting the newest entry does nothing and raises no event.
            if (recent.Count > 0 && SamePath(recent[0], path))
                return;

            recent.RemoveAll(entry => SamePath(entry, path));
            recent.Insert(0, Normalize(path));
            // At least 20 entries are kept, or twice MaxHomeFolders when that is larger. With
            // MaxHomeFolders 15 the list is cut to 30, which leaves room for Recent to skip pinned
            // entries.
            int keep = Math.Max(20, SharedConfig.UserSettings.MaxHomeFolders * 2);
            if (recent.Count > keep)
                recent.RemoveRange(keep, recent.Count - keep);
            Changed?.Invoke(null, EventArgs.Empty);
        }

        public static string NameOf(string path)
        {
            // Falls back from the group name to the special folder's display name and then to the
            // last path segment. For "C:\" that segment is empty, so the path itself is returned.
            PinnableGroup? group = GroupOf(path);
            if (group != null)
                return group.Name();
            SpecialFolder? special = Special.FirstOrDefault(special => SamePath(special.Path, path));
            return special?.Name ?? (Path.GetFileName(Path.TrimEndingDirectorySeparator(path)) is { Length: > 0 } name ? name : path);
        }

        // always a network resource: UNC path or a mapped network drive
        public static bool IsNetworkPath(string path)
        {
            // Group keys such as "#NetworkDrives" are never treated as paths.
            if (IsGroup(path))
                return false;
            if (path.StartsWith(@"\\", StringComparison.Ordinal))
                return true;
            try
            {
                // A root that DriveInfo rejects with ArgumentException is reported as not being a
                // network path.
                string? root = Path.GetPathRoot(path);
                return root != null && new DriveInfo(root).DriveType == DriveType.Network;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        public static bool SamePath(string one, string other)
        {
            // Both sides lose surrounding whitespace and a trailing separator and are compared
            // ignoring case, so "C:\Data\ " equals "c:\data". Null on either side gives false.
            return one != null && other != null &&
                string.Equals(Normalize(one), Normalize(other), StringComparison.OrdinalIgnoreCase);
        }

        private static bool Contains(IEnumerable<string> paths, string path)
        {
            return path != null && paths.Any(entry => SamePath(entry, path));
        }

        private static string Normalize(string path)
        {
            // A root such as "C:\" keeps its separator because TrimEndingDirectorySeparator leaves
            // roots intact.
            return Path.TrimEndingDirectorySeparator(path.Trim());
        }

        private static List<SpecialFolder> ResolveSpecialFolders()
        {
            var result = new List<SpecialFolder>();
            if (RecoveryEnvironment.AmIRecoveryEnvironment)
                return result; // never touch user folders from the Windows recovery environment
            foreach (Guid id in SpecialFolderIds)
            {
                // The foreach variable is read-only, so it is copied to a local that can be passed
                // by ref.
                Guid folderId = id;
                // A folder is kept only when the call returns 0 (S_OK), the path is non-empty and
                // the directory exists. The result follows the order of SpecialFolderIds, with
                // missing folders skipped.
                if (SHGetKnownFolderPath(ref folderId, 0, IntPtr.Zero, out string? path) == 0 && !string.IsNullOrEmpty(path) && Directory.Exists(path))
                    result.Add(new SpecialFolder(Normalize(path), DisplayNameOf(path)));
            }
            return result;
        }

        private static string DisplayNameOf(string path)
        {
            var info = new ShFileInfo();
            // SHGFI_DISPLAYNAME asks only for the name. A zero return or an empty name falls back
            // to the last path segment, and then to the whole path.
            return SHGetFileInfo(path, 0, ref info, (uint)Marshal.SizeOf<ShFileInfo>(), SHGFI_DISPLAYNAME) != IntPtr.Zero && !string.IsNullOrEmpty(info.szDisplayName)
                ? info.szDisplayName!
                : (Path.GetFileName(Path.TrimEndingDirectorySeparator(path)) is { Length: > 0 } name ? name : path);
        }

        /// <summary>
        /// Keyed by the path exactly as given, ignoring case. Null results are stored too, so a
        /// path without an icon is not queried again.
        /// </summary>
        private static readonly Dictionary<string, ImageSource?> Icons = new(StringComparer.OrdinalIgnoreCase);

        // DestroyIcon comes from user32: it frees any HICON, shell icons included,
        // so the returned handle can never leak
        [DllImport("user32.dll", EntryPoint = "DestroyIcon")]
        private static extern bool DestroyIcon(nint hIcon);

        [DllImport("shell32.dll", EntryPoint = "SHGetFileInfo", CharSet = CharSet.Unicode)]
        private static extern nint SHGetFileInfo(string pszPath, uint dwFileAttributes, ref ShFileInfo psfi, uint cbFileInfo, uint uFlags);

        [DllImport("shell32.dll", EntryPoint = "SHGetKnownFolderPath", CharSet = CharSet.Unicode)]
        private static extern int SHGetKnownFolderPath(ref Guid rfid, uint dwFlags, nint hToken, [MarshalAs(UnmanagedType.LPWStr)] out string? ppszPath);

        private const uint SHGFI_ICON = 0x100;
        private const uint SHGFI_SMALLICON = 0x1;
        private const uint SHGFI_DISPLAYNAME = 0x200;

        public static ImageSource? IconOf(string path)
        {
            // Group icons come from their delegate and are not cached here.
            if (GroupOf(path) is { } group)
                return group.Icon();
            // Neither case is cached, so it is checked again on every call.
            if (IsNetworkPath(path) || RecoveryEnvironment.AmIRecoveryEnvironment)
                return null; // avoid expensive network round trips
            if (Icons.TryGetValue(path, out ImageSource? cached))
                return cached;

            ImageSource? icon = null;
            var info = new ShFileInfo();
            if (SHGetFileInfo(path, 0, ref info, (uint)Marshal.SizeOf<ShFileInfo>(), SHGFI_ICON | SHGFI_SMALLICON) != IntPtr.Zero && info.hIcon != IntPtr.Zero)
            {
                try
                {
                    // The bitmap is built from the icon handle, which is then destroyed in
                    // finally. Freeze makes the image immutable and usable from other threads.
                    var bitmap = Imaging.CreateBitmapSourceFromHIcon(info.hIcon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                    bitmap.Freeze();
                    icon = bitmap;
                }
                finally
                {
                    DestroyIcon(info.hIcon);
                }
            }
            Icons[path] = icon;
            return icon;
        }

        /// <summary>
        /// Mirrors the native SHFILEINFOW layout. cbFileInfo is computed from Marshal.SizeOf of
        /// this struct, so the fixed string buffer sizes decide how much the shell call may fill.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct ShFileInfo
        {
            public IntPtr hIcon;
            public int iIcon;
            public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string? szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string? szTypeName;
        }
    }
}
