/*
 * Keeps a capped log of file changes for display, with the newest entries last. When the user
 * setting enables it, the constructor subscribes to FileObject.FileChanged. Each event that passes
 * the pause and existence checks gets a size delta worked out locally if the sender reported 0,
 * then becomes a FileChangeLogItemVM appended to LogItems. Once the configured maximum is exceeded
 * the oldest entry is dropped, and Dispose detaches the handler again.
 */
using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.Shared.Lib.UI.MVVM;
using System;
using System.Collections.ObjectModel;
using System.IO;

namespace MelsaRa.DiskStat.WinApp.ViewModels
{
    public class FileChangeLogItemVM : ObservableObject
    {
        private DateTime _timestamp;
        private String _fileName = String.Empty;
        private String _filePath = String.Empty;
        private FileChangeType _changeType;
        private Int64 _size;
        private Int64 _sizeDelta;
        private String? _oldFileName;

        public DateTime Timestamp
        {
            get { return _timestamp; }
            set
            {
                _timestamp = value;
                RaisePropertyChanged("Timestamp");
            }
        }

        public String FileName
        {
            get { return _fileName; }
            set
            {
                _fileName = value;
                RaisePropertyChanged("FileName");
            }
        }

        public String FilePath
        {
            get { return _filePath; }
            set
            {
                _filePath = value;
                RaisePropertyChanged("FilePath");
            }
        }

        /// <summary>
        /// Also notifies ChangeTypeText, because that text is derived from this value.
        /// </summary>
        public FileChangeType ChangeType
        {
            get { return _changeType; }
            set
            {
                _changeType = value;
                RaisePropertyChanged("ChangeType");
                RaisePropertyChanged("ChangeTypeText");
            }
        }

        public Int64 Size
        {
            get { return _size; }
            set
            {
                _size = value;
                RaisePropertyChanged("Size");
            }
        }

        /// <summary>
        /// Also notifies SizeDeltaText, which is formatted from this value.
        /// </summary>
        public Int64 SizeDelta
        {
            get { return _sizeDelta; }
            set
            {
                _sizeDelta = value;
                RaisePropertyChanged("SizeDelta");
                RaisePropertyChanged("SizeDeltaText");
            }
        }

        public String? OldFileName
        {
            get { return _oldFileName; }
            set
            {
                _oldFileName = value;
                RaisePropertyChanged("OldFileName");
            }
        }

        /// <summary>
        /// Gives a localized caption per type, with an English fallback when the resource is null.
        /// </summary>
        public String ChangeTypeText
        {
            get
            {
                switch (ChangeType)
                {
                    case FileChangeType.Created:
                        return Properties.Resources.FileChangeLog_ChangeType_Created ?? "Created";
                    case FileChangeType.Modified:
                        return Properties.Resources.FileChangeLog_ChangeType_Modified ?? "Modified";
                    case FileChangeType.Deleted:
                        return Properties.Resources.FileChangeLog_ChangeType_Deleted ?? "Deleted";
                    case FileChangeType.Renamed:
                        return Properties.Resources.FileChangeLog_ChangeType_Renamed ?? "Renamed";
                    default:
                        return String.Empty;
                }
            }
        }

        /// <summary>
        /// Empty when there is no change; otherwise whole bytes with group separators and an
        /// explicit sign. For example, 1500 gives +1,500 and -300 gives -300, with separators
        /// following the current culture.
        /// </summary>
        public String SizeDeltaText
        {
            get
            {
                if (SizeDelta == 0)
                {
                    return String.Empty;
                }
                if (SizeDelta > 0)
                {
                    return $"+{SizeDelta:N0}";
                }
                return $"{SizeDelta:N0}";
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
        private ObservableCollection<FileChangeLogItemVM> _logItems = new ObservableCollection<FileChangeLogItemVM>();
        /// <summary>
        /// While true, incoming events are dropped, not queued.
        /// </summary>
        private Boolean _isPaused;
        private Int32 _itemsCount;

        public ObservableCollection<FileChangeLogItemVM> LogItems
        {
            get { return _logItems; }
            set
            {
                _logItems = value;
                RaisePropertyChanged("LogItems");
            }
        }

        public Boolean IsPaused
        {
            get { return _isPaused; }
            set
            {
                _isPaused = value;
                RaisePropertyChanged("IsPaused");
            }
        }

        /// <summary>
        /// Mirrors LogItems.Count after each add or clear.
        /// </summary>
        public Int32 ItemsCount
        {
            get { return _itemsCount; }
            set
            {
                _itemsCount = value;
                RaisePropertyChanged("ItemsCount");
            }
        }

        /// <summary>
        /// Subscribes only if the log is enabled when the view model is built; Dispose has to be
        /// called to detach the handler.
        /// </summary>
        public FileChangeLogVM()
        {
            if (SharedConfig.UserSettings.EnableFileChangeLog)
            {
                FileObject.FileChanged += new EventHandler<FileChangeEventArgs>(OnFileChanged);
            }
        }

        /// <summary>
        /// Searches from the end so the newest entry for a path is found. Each entry's path is
        /// rebuilt as folder, backslash and name, then compared ignoring case.
        /// </summary>
        private FileChangeLogItemVM? FindItem(String fullPath)
        {
            for (Int32 i = LogItems.Count - 1; i >= 0; i--)
            {
                FileChangeLogItemVM logItem = LogItems[i];
                if (String.Equals(logItem.FilePath + "\\" + logItem.FileName, fullPath, StringComparison.OrdinalIgnoreCase))
                {
                    return logItem;
                }
            }
            return null;
        }

        private void OnFileChanged(Object? sender, FileChangeEventArgs e)
        {
            if (IsPaused)
            {
                return;
            }

            // Drops events without a path, and any non-delete event whose file no longer exists.
            if (String.IsNullOrEmpty(e.FullPath) || (!File.Exists(e.FullPath) && e.ChangeType != WatcherChangeTypes.Deleted))
            {
                return;
            }

            Int64 fileSize = 0;

            // If the size delta is 0, it might not have been calculated at the source.
            // Let's try to calculate it here as a fallback.
            if (e.SizeDelta == 0)
            {
                try
                {
                    if (e.ChangeType == WatcherChangeTypes.Changed)
                    {
                        // A modified file's delta is its current length minus the size logged in
                        // its newest entry: 1000 logged and 1500 now gives 500. With no earlier
                        // entry the delta stays 0, but the current size is still recorded.
                        FileChangeLogItemVM? lastItem = FindItem(e.FullPath);
                        fileSize = new FileInfo(e.FullPath).Length;
                        if (lastItem != null)
                        {
                            e.SizeDelta = fileSize - lastItem.Size;
                        }
                    }
                    else if (e.ChangeType == WatcherChangeTypes.Created)
                    {
                        // A new file's delta is its whole length.
                        fileSize = new FileInfo(e.FullPath).Length;
                        e.SizeDelta = fileSize;
                    }
                    else if (e.ChangeType == WatcherChangeTypes.Deleted)
                    {
                        // A deleted file loses the size last logged for it; without an earlier
                        // entry the delta stays 0.
                        FileChangeLogItemVM? lastItem = FindItem(e.FullPath);
                        if (lastItem != null)
                        {
                            e.SizeDelta = -lastItem.Size;
                        }
                    }
                }
                catch
                {
                    // Ignore errors
                }
            }

            // Size is set only when the fallback ran for a Changed or Created event. Every other
            // entry stores 0, and later deltas for the same path are computed against that.
            FileChangeLogItemVM logItem = new FileChangeLogItemVM
            {
                Timestamp = DateTime.Now,
                FileName = Path.GetFileName(e.FullPath) ?? String.Empty,
                FilePath = Path.GetDirectoryName(e.FullPath) ?? String.Empty,
                ChangeType = e.ChangeType switch
                {
                    WatcherChangeTypes.Created => FileChangeLogItemVM.FileChangeType.Created,
                    WatcherChangeTypes.Deleted => FileChangeLogItemVM.FileChangeType.Deleted,
                    WatcherChangeTypes.Changed => FileChangeLogItemVM.FileChangeType.Modified,
                    WatcherChangeTypes.Renamed => FileChangeLogItemVM.FileChangeType.Renamed,
                    _ => FileChangeLogItemVM.FileChangeType.Modified
                },
                Size = fileSize,
                SizeDelta = e.SizeDelta,
                OldFileName = e.OldFileName
            };

            LogItems.Add(logItem);

            // Limit the number of items
            if (LogItems.Count > SharedConfig.UserSettings.MaxFileChangeLogItems)
            {
                // Removes just the oldest entry per event, so once the maximum is reached the log
                // stays at that length.
                LogItems.RemoveAt(0);
            }

            ItemsCount = LogItems.Count;
        }

        /// <summary>
        /// Also resets the count; later fallback deltas then have no earlier entry to work from.
        /// </summary>
        public void ClearLog()
        {
            LogItems.Clear();
            ItemsCount = 0;
        }

        /// <summary>
        /// Unsubscribes only when the setting is on at the moment Dispose runs.
        /// </summary>
        public void Dispose()
        {
            if (SharedConfig.UserSettings.EnableFileChangeLog)
            {
                FileObject.FileChanged -= OnFileChanged;
            }
        }
    }
}
