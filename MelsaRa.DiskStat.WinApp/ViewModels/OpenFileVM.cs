/*
 * Backs one row of the open-files view: a locked file path, the process holding it, and its lock
 * count. Icons load lazily on first read and are cached. Changing FilePath or
 * ProcessExecutablePath drops the related cache and raises notifications, so the next read looks
 * the icon up again. MatchesPath and MatchesDrive give case-insensitive prefix tests for filtering
 * rows, and FromOpenFileInfo builds a row through the normal setters.
 */
using System;
using System.IO;
using System.Windows.Media;
using MelsaRa.DiskStat.WinApp.Helpers;
using MelsaRa.Shared.Lib.UI.MVVM;

namespace MelsaRa.DiskStat.WinApp.ViewModels;

/// <summary>
/// ViewModel for a row in the Open Files view
/// </summary>
public class OpenFileVM : ObservableObject
{
    private string _filePath = string.Empty;
    private int _processId;
    private string _processName = string.Empty;
    private string _processExecutablePath = string.Empty;
    private bool _isControlActive = true;
    private bool _marked;
    /// <summary>
    /// A new row counts one lock until LockCount is set.
    /// </summary>
    private int _lockCount = 1;

    /// <summary>
    /// The icon loader is created on the first icon read and discarded when the path changes; the
    /// two flags record whether an icon lookup has already run.
    /// </summary>
    private LazyIconLoader? _iconLoader;
    private ImageSource? _processIconPath;
    private ImageSource? _folderIconPath;
    private bool _processIconPathLoaded;
    private bool _folderIconPathLoaded;

    #region Properties for binding

    public string FilePath
    {
        get => _filePath;
        set
        {
            SetProperty(ref _filePath, value);
            // The icon notifications fire only if a loader exists; otherwise no icon has been read
            // yet, so there is nothing to refresh.
            if (_iconLoader != null)
            {
                _iconLoader.Reset();
                _iconLoader = null;
                RaisePropertyChanged(nameof(IconPath));
                RaisePropertyChanged(nameof(IconPathExtraLarge));
                RaisePropertyChanged(nameof(IconPathJumbo));
            }
            // Reset folder icon path loading flag
            _folderIconPathLoaded = false;
            _folderIconPath = null;
            RaisePropertyChanged(nameof(FolderIconPath));
        }
    }

    /// <summary>
    /// File meta info
    /// </summary>
    public string Name => IsDriveRoot() ? _filePath.Substring(0, 3) : Path.GetFileName(_filePath);
    /// <summary>
    /// The name doubles as the sort key; for a drive root it is the first three characters, such as
    /// "D:\".
    /// </summary>
    public string NameForSorting => Name;

    #region IconPath

    public ImageSource? IconPath
    {
        get
        {
            EnsureIconLoader();
            return _iconLoader?.IconPath;
        }
    }

    public ImageSource? IconPathExtraLarge
    {
        get
        {
            EnsureIconLoader();
            return _iconLoader?.IconPathExtraLarge;
        }
    }

    public ImageSource? IconPathJumbo
    {
        get
        {
            EnsureIconLoader();
            return _iconLoader?.IconPathJumbo;
        }
    }

    private void EnsureIconLoader()
    {
        if (_iconLoader == null)
        {
            // The loader is built from the current path and its drive-root status, so it must be
            // rebuilt after FilePath changes, which the setter does by nulling it.
            _iconLoader = new FileIconLoader(_filePath, IsDriveRoot());
        }
    }

    #endregion

    /// <summary>
    /// Open-file rows always report these fixed values.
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
        // Matches "D:\" and also "D:\\" with a doubled trailing backslash, but not "D:" or "D:\x".
        return !string.IsNullOrEmpty(_filePath) &&
               _filePath.Length >= 3 &&
               _filePath[1] == ':' &&
               _filePath[2] == '\\' &&
               (_filePath.Length == 3 || (_filePath.Length == 4 && _filePath[3] == '\\'));
    }

    /// <summary>
    /// Path.GetDirectoryName can return null, which becomes empty here.
    /// </summary>
    public string OriginalPath => IsDriveRoot() ? string.Empty : (Path.GetDirectoryName(_filePath) ?? string.Empty);

    /// <summary>
    /// Process metadata
    /// </summary>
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
            _processIconPathLoaded = false;
            _processIconPath = null;
            RaisePropertyChanged(nameof(ProcessIconPath));
        }
    }

    /// <summary>
    /// For example, "app (PID: 42)".
    /// </summary>
    public string ProcessInfo => $"{ProcessName} (PID: {ProcessId})";

    public ImageSource? ProcessIconPath
    {
        get
        {
            if (!_processIconPathLoaded)
            {
                // The flag is set before the lookup, so a missing or failed icon is not searched
                // for again; the default icon then fills the gap.
                _processIconPathLoaded = true;
                if (!string.IsNullOrEmpty(_processExecutablePath) && File.Exists(_processExecutablePath))
                {
                    _processIconPath = IconHelper.FindIconForFilename(_processExecutablePath, IconReader.IconSize.Small);
                }

                // Fallback to default application icon
                _processIconPath ??= IconHelper.GetDefaultFileIcon();
            }
            return _processIconPath;
        }
    }

    /// <summary>
    /// Folder icon for the file's parent directory
    /// </summary>
    public ImageSource? FolderIconPath
    {
        get
        {
            // For drive roots or files without a directory, OriginalPath returns empty
            if (string.IsNullOrEmpty(OriginalPath))
            {
                // This early return caches nothing, so rows with no parent folder never touch the
                // file system.
                return null;
            }

            if (!_folderIconPathLoaded)
            {
                _folderIconPathLoaded = true;
                string? folderPath = OriginalPath;
                if (!string.IsNullOrEmpty(folderPath) && Directory.Exists(folderPath))
                {
                    _folderIconPath = IconHelper.FindIconForFolder(folderPath, IconReader.IconSize.Small, false);
                }
                // Fallback to default folder icon
                _folderIconPath ??= IconHelper.GetDefaultFolderIcon();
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

    #endregion

    #region Filtering methods

    /// <summary>
    /// Get normalized file path in lowercase with backslashes
    /// </summary>
    public string NormalizedPath => _filePath.Replace('/', '\\').ToLowerInvariant();

    /// <summary>
    /// Check if file path matches the specified path filter
    /// </summary>
    public bool MatchesPath(string filterPath)
    {
        if (string.IsNullOrEmpty(filterPath))
        {
            return true;
        }

        // Slashes and case are normalized the same way as NormalizedPath, so "C:/Data" and
        // "c:\data" compare as equal.
        var normalizedFilter = filterPath.Replace('/', '\\').ToLowerInvariant();

        // Ensure both paths are comparable (add backslash if missing)
        if (!normalizedFilter.EndsWith("\\"))
        {
            // The trailing separator keeps "c:\data" from matching "c:\database\x.txt"; it still
            // matches "c:\data\x.txt".
            normalizedFilter += "\\";
        }

        return NormalizedPath.StartsWith(normalizedFilter);
    }

    /// <summary>
    /// Check if file path matches the specified drive letter
    /// </summary>
    /// <param name="driveLetter">Drive letter with colon (e.g., "F:" or "C:")</param>
    public bool MatchesDrive(string driveLetter)
    {
        if (string.IsNullOrEmpty(driveLetter))
        {
            return true;
        }

        // File path should start with drive letter like "F:\..." or "C:\..."
        if (_filePath.Length < 2)
        {
            return false;
        }

        var filePathDrive = _filePath.Substring(0, 2).ToUpperInvariant();
        // Only the first two characters count, so "f:\" matches "F:\x.txt", but a bare "F" becomes
        // "F" and never equals a two-character "F:".
        var filterDrive = driveLetter.Substring(0, Math.Min(2, driveLetter.Length)).ToUpperInvariant();

        return filePathDrive == filterDrive;
    }

    #endregion

    #region Factory methods

    /// <summary>
    /// Create new OpenFileVM from OpenFileInfo
    /// </summary>
    public static OpenFileVM FromOpenFileInfo(OpenFileInfo info, int lockCount = 1)
    {
        // The initializer runs the property setters, so FilePath and ProcessExecutablePath also
        // reset their icon caches on the new row.
        return new OpenFileVM
        {
            FilePath = info.FilePath,
            ProcessId = info.ProcessId,
            ProcessName = info.ProcessName,
            ProcessExecutablePath = info.ProcessExecutablePath,
            LockCount = lockCount
        };
    }

    #endregion
}
