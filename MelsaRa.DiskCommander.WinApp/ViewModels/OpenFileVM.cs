/*
 * Describes one file held open by one process: the file's path, the owning process, a lock count
 * and a mark flag. Name, extension, type and containing folder derive from FilePath, and a drive
 * root such as C:\ is treated as a non-file with no extension or folder. The three file icons, the
 * process icon and the folder icon are created on first read and cached. Setting FilePath or
 * ProcessExecutablePath drops the matching cache and raises the change, so bound views read the
 * icons again. MatchesPath and MatchesDrive test the item against optional path and drive filters.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using MelsaRa.DiskCommander.WinApp.Helpers;
using MelsaRa.Shared.FileSystem;
using MelsaRa.Shared.Lib.UI.MVVM;

namespace MelsaRa.DiskCommander.WinApp.ViewModels;

/// <summary>
/// View model for an open file shown in the file opened-by window.
/// </summary>
public class OpenFileVM : ObservableObject
{
    private string _filePath = string.Empty;
    private int _processId;
    private string _processName = string.Empty;
    private string _processExecutablePath = string.Empty;
    private bool _isControlActive = true;
    private int _lockCount = 1;
    private bool _marked;
    /// <summary>
    /// Created on first read of any icon property and dropped when FilePath changes.
    /// </summary>
    private LazyIconLoader _iconLoader;

    public string FilePath
    {
        get => _filePath;
        set
        {
            SetProperty(ref _filePath, value);
            // Only an existing loader is reset; when none exists, the next icon read creates one
            // for the new path anyway.
            if (_iconLoader != null)
            {
                _iconLoader.Reset();
                _iconLoader = null;
                RaisePropertyChanged(nameof(IconPath));
                RaisePropertyChanged(nameof(IconPathExtraLarge));
                RaisePropertyChanged(nameof(IconPathJumbo));
            }
            _folderIconPathLoaded = false;
            _folderIconPath = null;
            RaisePropertyChanged(nameof(FolderIconPath));
        }
    }

    public string Name =>
        IsDriveRoot() ? _filePath.Substring(0, 3) : Path.GetFileName(_filePath);

    public string NameForSorting => Name;

    public string Extension => IsDriveRoot() ? string.Empty : Path.GetExtension(_filePath).ToLowerInvariant();

    public string FileTypeName => IsDriveRoot() ? string.Empty : FileObject.GetFileTypeName(Extension);

    public string TypeForSorting => FileTypeName;

    public ImageSource IconPath { get { EnsureIconLoader(); return _iconLoader?.IconPath; } }
    public ImageSource IconPathExtraLarge { get { EnsureIconLoader(); return _iconLoader?.IconPathExtraLarge; } }
    public ImageSource IconPathJumbo { get { EnsureIconLoader(); return _iconLoader?.IconPathJumbo; } }

    private void EnsureIconLoader()
    {
        if (_iconLoader == null)
            _iconLoader = new FileIconLoader(_filePath, IsDriveRoot());
    }

    /// <summary>
    /// Fixed values: this item reports no attributes and no category, and is always accessible.
    /// </summary>
    public bool IsHidden => false;
    public bool IsAccessible => true;
    public bool Ignored => false;
    public bool IsCompressed => false;
    public bool IsEncrypted => false;
    public bool IsCategoryWithFileTypeVisible => false;
    public string Category => string.Empty;
    public bool IsFile => !IsDriveRoot();

    private bool IsDriveRoot()
    {
        // Matches a path of exactly three characters with ':' and '\' in the second and third
        // places, such as C:\, or four characters with a further trailing '\'; the first character
        // is not checked.
        return !string.IsNullOrEmpty(_filePath) && _filePath.Length >= 3 && _filePath[1] == ':' && _filePath[2] == '\\' && (_filePath.Length == 3 || (_filePath.Length == 4 && _filePath[3] == '\\'));
    }

    public string OriginalPath
    {
        // Empty for a drive root, and also where GetDirectoryName returns null.
        get => IsDriveRoot() ? string.Empty : (Path.GetDirectoryName(_filePath) ?? string.Empty);
    }

    public int ProcessId
    {
        get => _processId;
        set => SetProperty(ref _processId, value);
    }

    public string ProcessName
    {
        get => _processName;
        set => SetProperty(ref _processName, value);
    }

    public string ProcessExecutablePath
    {
        get => _processExecutablePath;
        set
        {
            SetProperty(ref _processExecutablePath, value);
            // Clearing the cache makes the next read of ProcessIconPath look up the new
            // executable.
            _processIconPathLoaded = false;
            _processIconPath = null;
            RaisePropertyChanged(nameof(ProcessIconPath));
        }
    }

    public string ProcessInfo => $"{ProcessName} (PID: {ProcessId})";

    private ImageSource _processIconPath;
    private ImageSource _folderIconPath;
    private bool _processIconPathLoaded;
    private bool _folderIconPathLoaded;

    public ImageSource ProcessIconPath
    {
        get
        {
            // The lookup runs once per executable path; an empty or missing path, or a lookup that
            // yields nothing, falls back to the default file icon.
            if (!_processIconPathLoaded)
            {
                _processIconPathLoaded = true;
                if (!string.IsNullOrEmpty(_processExecutablePath) && File.Exists(_processExecutablePath))
                    _processIconPath = IconHelper.FindIconForFilename(_processExecutablePath, IconReader.IconSize.Small);
                if (_processIconPath == null)
                    _processIconPath = IconHelper.GetDefaultFileIcon();
            }
            return _processIconPath;
        }
    }

    public ImageSource FolderIconPath
    {
        get
        {
            // A drive root has no containing folder, so this returns null without caching
            // anything.
            if (string.IsNullOrEmpty(OriginalPath))
                return null;
            if (!_folderIconPathLoaded)
            {
                _folderIconPathLoaded = true;
                var dir = OriginalPath;
                // Falls back to the default folder icon when the directory no longer exists or the
                // lookup yields nothing.
                if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                    _folderIconPath = IconHelper.FindIconForFolder(dir, IconReader.IconSize.Small, false);
                if (_folderIconPath == null)
                    _folderIconPath = IconHelper.GetDefaultFolderIcon();
            }
            return _folderIconPath;
        }
    }

    public int LockCount
    {
        get => _lockCount;
        set => SetProperty(ref _lockCount, value);
    }

    public bool Marked
    {
        get => _marked;
        set => SetProperty(ref _marked, value);
    }

    public bool IsControlActive
    {
        get => _isControlActive;
        set => SetProperty(ref _isControlActive, value);
    }

    /// <summary>Normalized path for filtering (lowercase, backslash).</summary>
    public string NormalizedPath => _filePath.Replace('/', '\\').ToLowerInvariant();

    public bool MatchesPath(string? filterPath)
    {
        if (string.IsNullOrEmpty(filterPath))
            return true;
        // The filter gets a trailing backslash so matching stops at a folder boundary: "C:/Temp"
        // becomes "c:\temp\", which matches C:\Temp\a.txt but not C:\Temp2\a.txt or C:\Temp
        // itself.
        var filter = filterPath.Replace('/', '\\').ToLowerInvariant();
        if (!filter.EndsWith("\\"))
            filter += "\\";
        return NormalizedPath.StartsWith(filter);
    }

    public bool MatchesDrive(string? driveLetter)
    {
        if (string.IsNullOrEmpty(driveLetter))
            return true;
        if (_filePath.Length < 2)
            return false;
        var drive = _filePath.Substring(0, 2).ToUpperInvariant();
        var filter = driveLetter.Substring(0, Math.Min(2, driveLetter.Length)).ToUpperInvariant();
        // Both sides reduce to their first two characters, uppercased, and a one-letter filter
        // gets a colon. Example: "d" and "d:\x" both become "D:", matching D:\file.txt.
        return drive == (filter.Length == 1 ? filter + ":" : filter);
    }

    public static OpenFileVM FromOpenFileInfo(OpenFileInfo info, int lockCount = 1)
    {
        // Only the path and process fields are copied from info; the lock count comes from the
        // caller and is 1 by default.
        return new OpenFileVM
        {
            FilePath = info.FilePath,
            ProcessId = info.ProcessId,
            ProcessName = info.ProcessName,
            ProcessExecutablePath = info.ProcessExecutablePath,
            LockCount = lockCount
        };
    }
}
