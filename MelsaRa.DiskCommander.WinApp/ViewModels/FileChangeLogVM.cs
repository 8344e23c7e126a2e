/*
 * Keeps a rolling on-screen log of file changes. When the user settings enable the log,
 * FileChangeLogVM subscribes to FileObject.FileChanged in its constructor and unsubscribes in
 * Dispose. Each event becomes a FileChangeLogItemVM appended to LogItems. When the sender supplies
 * no size delta, one is worked out from the newest earlier entry for the same path. The item
 * raises notifications for its derived text properties along with the raw values they read, and
 * the list is trimmed from the front once it passes the configured maximum.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.IO;
using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.DiskCommander.WinApp.Properties;
using MelsaRa.Shared.Lib.UI.MVVM;

namespace MelsaRa.DiskCommander.WinApp.ViewModels;

public class FileChangeLogItemVM : ObservableObject
{
    private DateTime _timestamp;
    private FileChangeType _changeType;
    private string _fileName = string.Empty;
    private string _filePath = string.Empty;
    private long _size;
    private long _sizeDelta;
    private string? _oldFileName;

    public DateTime Timestamp
    {
        get => _timestamp;
        set
        {
            _timestamp = value;
            RaisePropertyChanged(nameof(Timestamp));
            // TimestampText is computed from Timestamp, so it has to be raised here for bindings
            // to refresh.
            RaisePropertyChanged(nameof(TimestampText));
        }
    }

    public string TimestampText
    {
        get
        {
            // An unset timestamp shows as blank instead of a formatted year-one date.
            if (Timestamp == default) return string.Empty;
            // The conversion to DateTimeOffset uses the local offset for Local or Unspecified
            // kinds and a zero offset for Utc.
            var timestampAsDateTimeOffset = (DateTimeOffset)Timestamp;
            return Helpers.TimeFormatter.FormatPointInTime(timestampAsDateTimeOffset);
        }
    }

    public string FileName
    {
        get => _fileName;
        set
        {
            _fileName = value;
            RaisePropertyChanged(nameof(FileName));
        }
    }

    public string FilePath
    {
        get => _filePath;
        set
        {
            _filePath = value;
            RaisePropertyChanged(nameof(FilePath));
        }
    }

    public FileChangeType ChangeType
    {
        get => _changeType;
        set
        {
            _changeType = value;
            RaisePropertyChanged(nameof(ChangeType));
            RaisePropertyChanged(nameof(ChangeTypeText));
        }
    }

    public long Size
    {
        get => _size;
        set
        {
            _size = value;
            RaisePropertyChanged(nameof(Size));
        }
    }

    public long SizeDelta
    {
        get => _sizeDelta;
        set
        {
            _sizeDelta = value;
            RaisePropertyChanged(nameof(SizeDelta));
            RaisePropertyChanged(nameof(SizeDeltaText));
        }
    }

    public string? OldFileName
    {
        get => _oldFileName;
        set
        {
            _oldFileName = value;
            RaisePropertyChanged(nameof(OldFileName));
        }
    }

    public string ChangeTypeText
    {
        get
        {
            // A missing resource string falls back to the English literal.
            return ChangeType switch
            {
                FileChangeType.Created => Resources.FileChangeLog_ChangeType_Created ?? "Created",
                FileChangeType.Modified => Resources.FileChangeLog_ChangeType_Modified ?? "Modified",
                FileChangeType.Deleted => Resources.FileChangeLog_ChangeType_Deleted ?? "Deleted",
                FileChangeType.Renamed => Resources.FileChangeLog_ChangeType_Renamed ?? "Renamed",
                _ => string.Empty
            };
        }
    }

    public string SizeDeltaText
    {
        get
        {
            if (SizeDelta == 0) return string.Empty;
            // N0 follows the current culture and already prints the minus sign. In en-US, 1234
            // gives "+1,234" and -512 gives "-512".
            return SizeDelta > 0 ? $"+{SizeDelta:N0}" : $"{SizeDelta:N0}";
        }
    }

    public enum FileChangeType
    {
        Created,
        Modified,
        Deleted,
        Renamed
    }
}

public class FileChangeLogVM : ObservableObject, IDisposable
{
    private ObservableCollection<FileChangeLogItemVM> _logItems = new();
    private bool _isPaused;
    private int _itemsCount;

    public ObservableCollection<FileChangeLogItemVM> LogItems
    {
        get => _logItems;
        set
        {
            _logItems = value;
            RaisePropertyChanged(nameof(LogItems));
        }
    }

    public bool IsPaused
    {
        get => _isPaused;
        set
        {
            _isPaused = value;
            RaisePropertyChanged(nameof(IsPaused));
        }
    }

    public int ItemsCount
    {
        get => _itemsCount;
        set
        {
            _itemsCount = value;
            RaisePropertyChanged(nameof(ItemsCount));
        }
    }

    public FileChangeLogVM()
    {
        // The setting is read only here; Dispose reads it again before it detaches the handler.
        if (SharedConfig.UserSettings.EnableFileChangeLog)
        {
            FileObject.FileChanged += OnFileChanged;
        }
    }

    private FileChangeLogItemVM? FindItem(string fullPath)
    {
        // Searching from the end returns the newest entry for the path, so deltas are measured
        // against the last size that was logged.
        for (int i = LogItems.Count - 1; i >= 0; i--)
        {
            var item = LogItems[i];
            // Rebuilds the full path from the two stored parts and compares it without regard to
            // case.
            var itemPath = (item.FilePath + "\\" + item.FileName);
            if (string.Equals(itemPath, fullPath, StringComparison.OrdinalIgnoreCase))
            {
                return item;
            }
        }
        return null;
    }

    private void OnFileChanged(object? sender, FileChangeEventArgs e)
    {
        // While paused, events are dropped, not queued.
        if (IsPaused) return;
        if (string.IsNullOrEmpty(e.FullPath)) return;
        // Non-delete events for paths that no longer exist are skipped, for example a file that
        // was created and removed before this handler ran.
        if (!File.Exists(e.FullPath) && e.ChangeType != System.IO.WatcherChangeTypes.Deleted) return;

        var size = 0L;
        // A delta the sender already supplied is trusted; the current Size is still recorded.
        if (e.SizeDelta == 0)
        {
            // Changed subtracts the newest logged Size (1,500 bytes now against 1,000 logged gives
            // +500), Created counts the whole length, and Deleted negates the last logged size.
            // Without an earlier entry, Changed and Deleted keep 0, and Renamed always keeps size
            // and delta at 0. Errors from FileInfo are swallowed, leaving whatever values were
            // reached.
            try
            {
                if (e.ChangeType == System.IO.WatcherChangeTypes.Changed)
                {
                    var existing = FindItem(e.FullPath);
                    size = new FileInfo(e.FullPath).Length;
                    if (existing != null)
                    {
                        // This writes into the shared event args, so any handler that runs later
                        // sees the computed delta.
                        e.SizeDelta = size - existing.Size;
                    }
                }
                else if (e.ChangeType == System.IO.WatcherChangeTypes.Created)
                {
                    size = new FileInfo(e.FullPath).Length;
                    e.SizeDelta = size;
                }
                else if (e.ChangeType == System.IO.WatcherChangeTypes.Deleted)
                {
                    var existing = FindItem(e.FullPath);
                    if (existing != null)
                    {
                        e.SizeDelta = -existing.Size;
                    }
                }
            }
            catch { }
        }
        else if (e.ChangeType != System.IO.WatcherChangeTypes.Deleted)
        {
            try
            {
                size = new FileInfo(e.FullPath).Length;
            }
            catch { }
        }

        // The timestamp is local time. A WatcherChangeTypes value not listed, such as a combined
        // flag value, is logged as Modified.
        var item = new FileChangeLogItemVM
        {
            Timestamp = DateTime.Now,
            FileName = Path.GetFileName(e.FullPath) ?? string.Empty,
            FilePath = Path.GetDirectoryName(e.FullPath) ?? string.Empty,
            ChangeType = e.ChangeType switch
            {
                System.IO.WatcherChangeTypes.Created => FileChangeLogItemVM.FileChangeType.Created,
                System.IO.WatcherChangeTypes.Deleted => FileChangeLogItemVM.FileChangeType.Deleted,
                System.IO.WatcherChangeTypes.Changed => FileChangeLogItemVM.FileChangeType.Modified,
                System.IO.WatcherChangeTypes.Renamed => FileChangeLogItemVM.FileChangeType.Renamed,
                _ => FileChangeLogItemVM.FileChangeType.Modified
            },
            Size = size,
            SizeDelta = e.SizeDelta,
            OldFileName = e.OldFileName
        };

        LogItems.Add(item);

        // Keep only the configured number of items
        if (LogItems.Count > SharedConfig.UserSettings.MaxFileChangeLogItems)
        {
            // Each event adds one item and removes at most one, so with a maximum of 500 the 501st
            // add drops the oldest entry. If the maximum is lowered, the list shrinks by only one
            // item per event.
            LogItems.RemoveAt(0);
        }

        // ItemsCount is a separate copy that must be set after every change to LogItems; the
        // LogItems setter does not update it.
        ItemsCount = LogItems.Count;
    }

    public void ClearLog()
    {
        LogItems.Clear();
        ItemsCount = 0;
    }

    public void Dispose()
    {
        if (SharedConfig.UserSettings.EnableFileChangeLog)
        {
            FileObject.FileChanged -= OnFileChanged;
        }
    }
}

/// <summary>
/// SizeDelta is settable so that the log handler can fill it in when the sender leaves it at 0.
/// </summary>
public class FileChangeEventArgs : EventArgs
{
    public string FullPath { get; set; } = string.Empty;
    public WatcherChangeTypes ChangeType { get; set; }
    public long SizeDelta { get; set; }
    public string? OldFileName { get; set; }
}
