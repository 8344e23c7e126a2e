// Shows the controls of MelsaRa.Shared.Lib.DiskControls in one window, a tab each: the backup
// destinations list (add/edit dialogs and their connection test), the target file picker, the
// restore browser with its timeline over this program's own folder, the backup source picker, the
// drive selection grid and drive map over two sample disks, and the task detail cards.
// The destinations live in memory; the computer's drives are offered as candidates.
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MelsaRa.Shared.Lib.Base.Settings;
using MelsaRa.Shared.Lib.DiskControls.BackupDestination;
using MelsaRa.Shared.Lib.DiskControls.Drives;
using MelsaRa.Shared.Lib.DiskControls.FileBackup;
using MelsaRa.Shared.Lib.DiskControls.RestoreFiles;
using MelsaRa.Shared.Lib.DiskControls.TaskDetail;
using MelsaRa.Shared.Lib.UI.Controls;
using MelsaRa.Shared.Lib.UI.Support;

namespace DiskControlsDemo;

internal static class Program
{
    /// <summary>
    /// 1024^3 = 1,073,741,824 bytes, kept as long so products such as 512 * GB do not overflow int.
    /// </summary>
    private const long GB = 1024L * 1024 * 1024;

    [STAThread]
    private static void Main()
    {
        var app = new Application();
        var window = new Window { Title = "Disk controls", Width = 960, Height = 680 };
        new ResDictSwitch(window, []).ToggleResourceSheme(SettingsBase.AppViewModeEnum.System);

        var tabs = new TabControl { Margin = new Thickness(8) };
        Add(tabs, "Destinations", new BackupDestinationsControl(new DestinationStore(), new DemoEnvironment()) { EstimatedBackupSize = 40 * GB });
        Add(tabs, "Target file", TargetFile());
        Add(tabs, "Restore", Restore());
        Add(tabs, "Sources", Sources());
        Add(tabs, "Drives", Drives());
        Add(tabs, "Task detail", TaskDetail());
        window.Content = tabs;
        app.Run(window);
    }

    private static void Add(TabControl tabs, string header, UIElement content) =>
        tabs.Items.Add(new TabItem { Header = header, Content = new Border { Padding = new Thickness(12), Child = content } });

    private static UIElement TargetFile()
    {
        var picker = new SelectTargetFileControl();
        // Only ready drives are offered, because DriveInfo throws when sizes are read from a drive
        // that is not ready.
        picker.SetDestinations(DriveInfo.GetDrives().Where(d => d.IsReady).Select(d =>
            new SelectTargetFileControl.DestinationOption(d.Name, d.RootDirectory.FullName, d.TotalSize, d.AvailableFreeSpace, true)));
        picker.Init(Path.Combine(Path.GetTempPath(), "Backups", "Backup.bak"), 40UL * (ulong)GB);
        return picker;
    }

    private static UIElement Restore()
    {
        var timeline = new RestoreTimelineControl();
        var now = DateTime.Now;
        // Five points from two hours to forty days back, followed by the newest and oldest times.
        timeline.SetPoints([now.AddHours(-2), now.AddDays(-1), now.AddDays(-3), now.AddDays(-10), now.AddDays(-40)], now, now.AddDays(-40));
        var files = new RestoreFilesControl();
        files.Initialize(new FolderSource(AppContext.BaseDirectory), AppContext.BaseDirectory);
        // The dock is set before the timeline is added. With the default LastChildFill, the file
        // browser added last fills the rest of the panel.
        DockPanel.SetDock(timeline, Dock.Top);
        return new DockPanel { Children = { timeline, files } };
    }

    private static UIElement Sources() => new BackupSourcePicker
    {
        ItemsSource = new ObservableCollection<IBackupSource>(
            new[] { Environment.SpecialFolder.MyDocuments, Environment.SpecialFolder.MyPictures, Environment.SpecialFolder.Desktop }
                .Select(folder => new Source(Environment.GetFolderPath(folder)))),
    };

    private static UIElement Drives()
    {
        // Example: System (C:) uses 300 of 450 GB, so its FillGrade is 300*100/450 = 66 after
        // integer division. Recovery uses GB / 2 = 536,870,912 bytes.
        var disk0 = new DriveRow("System SSD", 512 * GB, null) { IsSystem = true };
        var disk1 = new DriveRow("USB Drive", 64 * GB, null);
        var rows = new ObservableCollection<DriveRow>
        {
            disk0, new DriveRow("System (C:)", 450 * GB, disk0, 300 * GB) { IsSystem = true }, new DriveRow("Recovery", 1 * GB, disk0, GB / 2),
            disk1, new DriveRow("Data (E:)", 64 * GB, disk1, 10 * GB),
        };
        var status = new TextBlock { Margin = new Thickness(0, 6, 0, 6) };
        var grid = new DriveSelectionControl { ItemsSource = rows, Height = 220 };
        var map = new DriveMapView();
        map.Init(rows);
        // Ticking in the grid refreshes both the status line and the map highlights.
        grid.CheckedChanged += (_, _) =>
        {
            // Only rows whose Selected is exactly true are listed. Partly checked rows (null) are
            // left out.
            status.Text = "Checked: " + string.Join(", ", rows.Where(r => r.Selected == true).Select(r => r.DisplayName));
            map.SyncHighlights();
        };
        // A selection in the map updates only the status line.
        map.SelectionChanged += (_, _) => status.Text = "Checked: " + string.Join(", ", rows.Where(r => r.Selected == true).Select(r => r.DisplayName));
        return new StackPanel { Children = { grid, status, map } };
    }

    private static UIElement TaskDetail() => new StackPanel
    {
        Children =
        {
            new TaskDetailHeaderCard
            {
                Title = "Documents backup", Detail = "Every day at 20:00", FootLabel = "Last run:", FootValue = DateTime.Now.AddDays(-1).ToString("g"),
                FootChipText = "Succeeded", FootChipTone = PillTone.Success, MetricLabel = "Size", MetricValue = "12.4 GB",
            },
            new TaskDetailRow { Glyph = "\uE8B7", Label = "Source", Value = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) },
            new TaskDetailRow { Glyph = "\uE8F1", Label = "Name (editable)", Value = "Documents backup", IsValueEditable = true, TrailingLabel = "Kept:", TrailingValue = "10 versions" },
        },
    };

    /// <summary>The host's stored destinations, in memory.</summary>
    private sealed class DestinationStore : IBackupDestinationService
    {
        private readonly List<BackupDestination> _stored = [];

        public List<BackupDestination> GetAll()
        {
            foreach (var destination in _stored)
            {
                // Folders and shares count as unavailable when their path root does not exist.
                // Every other type is always reported available.
                destination.Status = destination.Type is BackupDestinationType.LocalFolder or BackupDestinationType.NetworkShare && !Directory.Exists(Path.GetPathRoot(destination.PathOrUri))
                    ? BackupDestinationStatus.NotAvailable : BackupDestinationStatus.Available;
                destination.IsAvailable = destination.Status == BackupDestinationStatus.Available;
                // Space is filled in only for local folders on a ready lettered drive. DriveOf
                // returns null for UNC paths.
                if (destination.Type == BackupDestinationType.LocalFolder && DriveOf(destination.PathOrUri) is { IsReady: true } drive)
                    (destination.TotalSpace, destination.FreeSpace) = (drive.TotalSize, drive.AvailableFreeSpace);
            }
            // The stored ones in their order, then the drives not stored yet as candidates.
            var candidates = DriveInfo.GetDrives()
                .Where(d => d.IsReady && d.DriveType is DriveType.Removable or DriveType.Network && _stored.All(s => s.PathOrUri != d.Name))
                .Select(d => new BackupDestination
                {
                    Id = d.Name, Name = d.Name, PathOrUri = d.Name, TotalSpace = d.TotalSize, FreeSpace = d.AvailableFreeSpace,
                    Type = d.DriveType == DriveType.Network ? BackupDestinationType.NetworkShare : BackupDestinationType.LocalFolder,
                    Status = BackupDestinationStatus.Available, IsAvailable = true,
                });
            // Stored destinations come first, ordered by Priority, followed by the candidates.
            return [.. _stored.OrderBy(d => d.Priority), .. candidates];
        }

        public void Add(BackupDestination destination)
        {
            destination.IsConfigured = true;
            // A new destination goes last, and the first one added becomes primary.
            destination.Priority = _stored.Count;
            destination.IsPrimary |= _stored.Count == 0;
            _stored.Add(destination);
            // SetPrimary clears IsPrimary on all the others, so only one destination stays
            // primary.
            if (destination.IsPrimary) SetPrimary(destination.Id);
        }

        public void Update(BackupDestination destination)
        {
            var index = _stored.FindIndex(d => d.Id == destination.Id);
            // An unknown Id is treated as a new destination.
            if (index < 0) { Add(destination); return; }
            _stored[index] = destination;
            if (destination.IsPrimary) SetPrimary(destination.Id);
        }

        /// <summary>
        /// Removing leaves gaps in Priority. OrderBy still keeps the order, and MovePriority
        /// renumbers.
        /// </summary>
        public void Remove(string id) => _stored.RemoveAll(d => d.Id == id);

        public void SetPrimary(string id) => _stored.ForEach(d => d.IsPrimary = d.Id == id);

        public void MovePriority(string id, int direction)
        {
            // The direction is -1 for up and +1 for down. A move past either end, or an unknown
            // Id, changes nothing. Afterwards priorities are renumbered 0..n-1.
            var ordered = _stored.OrderBy(d => d.Priority).ToList();
            var index = ordered.FindIndex(d => d.Id == id);
            var other = index + direction;
            if (index < 0 || other < 0 || other >= ordered.Count) return;
            (ordered[index], ordered[other]) = (ordered[other], ordered[index]);
            for (var i = 0; i < ordered.Count; i++) ordered[i].Priority = i;
        }

        /// <summary>
        /// Nothing to save, because everything lives in memory.
        /// </summary>
        public void SaveChanges()
        {
        }
    }

    /// <summary>
    /// Returns null for UNC roots and empty roots, which DriveInfo cannot take.
    /// </summary>
    private static DriveInfo? DriveOf(string path) =>
        Path.GetPathRoot(path) is { Length: > 0 } root && !root.StartsWith(@"\\", StringComparison.Ordinal) ? new DriveInfo(root) : null;

    /// <summary>Folder browser, credentials in memory and the computer's drives.</summary>
    private sealed class DemoEnvironment : IBackupDestinationEnvironment
    {
        /// <summary>
        /// Credential keys are matched without regard to case.
        /// </summary>
        private readonly Dictionary<string, (string User, string Password)> _credentials = new(StringComparer.OrdinalIgnoreCase);

        public string? BrowseForFolder(string initialPath)
        {
            // If the path does not exist, an empty InitialDirectory lets the dialog choose where
            // to start.
            var dialog = new Microsoft.Win32.OpenFolderDialog { InitialDirectory = Directory.Exists(initialPath) ? initialPath : string.Empty };
            return dialog.ShowDialog() == true ? dialog.FolderName : null;
        }

        public IReadOnlyList<RemovableDrive> GetRemovableDrives() =>
            [.. DriveInfo.GetDrives().Where(d => d.IsReady && d.DriveType == DriveType.Removable).Select(d => new RemovableDrive(d.Name, d.RootDirectory.FullName))];

        public IReadOnlyList<DestinationDriveCandidate> GetDriveCandidates() =>
            [.. DriveInfo.GetDrives().Where(d => d.IsReady).Select(d => new DestinationDriveCandidate(
                d.Name, d.RootDirectory.FullName,
                d.DriveType switch { DriveType.Removable => DestinationDriveKind.Removable, DriveType.Network => DestinationDriveKind.Network, _ => DestinationDriveKind.Fixed },
                d.AvailableFreeSpace, d.TotalSize,
                HoldsBackupSource: string.Equals(d.Name, Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)), StringComparison.OrdinalIgnoreCase)))];

        public bool TryGetCredential(string credentialKey, out string username, out string password)
        {
            // On a miss, credential is (null, null). The lines below turn both into empty strings
            // and still return false.
            var found = _credentials.TryGetValue(credentialKey, out var credential);
            (username, password) = credential;
            username ??= string.Empty;
            password ??= string.Empty;
            return found;
        }

        public void SaveCredential(string credentialKey, string username, string password) => _credentials[credentialKey] = (username, password);

        // Windows connects a share when it is first used; the demo only asks whether it can be reached.
        public bool ConnectNetworkShare(string uncShareRoot, string username, string password) => Directory.Exists(uncShareRoot);

        public bool IsNetworkShareAccessible(string uncShareRoot) => Directory.Exists(uncShareRoot);
    }

    /// <summary>A folder offered as a backup source, with its file count and size.</summary>
    private sealed class Source(string path) : IBackupSource
    {
        private bool? _selected = true;
        /// <summary>
        /// Files are read once, at construction. Inaccessible folders are skipped and at most 5000
        /// files are counted. A missing folder gives 0 files and 0 bytes.
        /// </summary>
        private readonly FileInfo[] _files = Directory.Exists(path)
            ? new DirectoryInfo(path).EnumerateFiles("*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true }).Take(5000).ToArray()
            : [];

        public event PropertyChangedEventHandler? PropertyChanged;
        public string DisplayPath => path;
        public string SourcePath => path;
        public ImageSource Icon => MelsaRa.Shared.Lib.UI.Support.Icons.IconHelper.GetDefaultFolderIcon();
        public bool? Selected { get => _selected; set { _selected = value; PropertyChanged?.Invoke(this, new(nameof(Selected))); } }
        public long? FilesCount => _files.Length;
        /// <summary>
        /// Recomputed from the cached array on each read, so it stays consistent with FilesCount.
        /// </summary>
        public long? FilesLength => _files.Sum(f => f.Length);
        public bool IsCommon => true;
        public bool CanRemove => true;
    }

    /// <summary>A sample disk or partition.</summary>
    private sealed class DriveRow(string name, long size, DriveRow? parent, long used = 0) : IDriveRow
    {
        private bool? _selected = false;

        public event PropertyChangedEventHandler? PropertyChanged;
        public bool IsDrive => parent is null;
        public IDriveRow? ParentDrive => parent;
        public bool IsHidden => false;
        public bool IsIndented => parent is not null;
        public long SortIndex => 0;
        public string DisplayName => name;
        public ImageSource? Icon => MelsaRa.Shared.Lib.UI.Support.Icons.IconHelper.GetDefaultDriveIcon();
        public string TypeText => IsDrive ? "Disk" : "Partition";
        public string FileSystem => IsDrive ? string.Empty : "NTFS";
        public ulong Size => (ulong)size;
        public ulong? UsedSpace => IsDrive ? null : (ulong)used;
        public ulong? Free => IsDrive ? null : (ulong)(size - used);
        public long FillGrade => IsDrive || size == 0 ? 0 : used * 100 / size;
        public bool IsEmptyRegion => false;
        public bool IsSystem { get; init; }
        public string InfoTag => IsSystem && !IsDrive ? "Windows" : string.Empty;
        public string DriveModel => name;
        public string PartitionStyleText => IsDrive ? "GPT" : string.Empty;
        public bool? Selected { get => _selected; set { _selected = value; PropertyChanged?.Invoke(this, new(nameof(Selected))); } }
        public bool HasCheckBox => true;
        /// <summary>
        /// System rows show a checkbox but cannot be selected.
        /// </summary>
        public bool IsSelectable => !IsSystem;
        public string StatusText => IsSystem ? "System" : string.Empty;
        public PillTone StatusTone => PillTone.Warning;
        public string ToolTip => name;
    }

    /// <summary>A folder of this computer standing in for the contents of a backup.</summary>
    private sealed class FolderSource(string path) : IRestoreFileSource
    {
        public IRestoreFileNode? Root { get; private set; }
        public bool IsAlreadyLoaded => Root is not null;

        public void Build(IProgress<int> progress, CancellationToken token)
        {
            // Building the root node reads the whole folder tree at once, so progress jumps
            // straight to 100.
            Root = new FileNode(new DirectoryInfo(path), isRoot: true);
            progress.Report(100);
        }
    }

    private sealed class FileNode(FileSystemInfo info, bool isRoot = false) : IRestoreFileNode
    {
        /// <summary>
        /// Children are created recursively in the constructor, so one node holds its entire
        /// subtree.
        /// </summary>
        private readonly List<FileNode> _children = info is DirectoryInfo folder
            ? [.. folder.EnumerateFileSystemInfos().Select(child => new FileNode(child))]
            : [];
        private bool _selected;

        public string Name => info.Name;
        public string? FullPath => info.FullName;
        public long Length => info is FileInfo file ? file.Length : 0;
        public DateTime? CreationTime => info.CreationTime;
        public DateTime? ChildrenMaxCreationTime => _children.Count == 0 ? null : _children.Max(c => c.CreationTime);
        public long ChildrenFilesLength => _children.Sum(c => c.IsFile ? c.Length : c.ChildrenFilesLength);
        public bool IsRoot => isRoot;
        public bool IsVolume => false;
        public bool IsFolder => info is DirectoryInfo;
        public bool IsFile => !IsFolder;
        public bool IsSpecialParentFolder => false;
        public long ChildrenCount => _children.Count;
        public IEnumerable<IRestoreFileNode> Children => _children;

        public bool? IsSelected
        {
            get
            {
                // Files and empty folders keep their own flag. A folder with children reports true
                // or false when all children agree, and null when they differ.
                if (IsFile || _children.Count == 0) return _selected;
                var states = _children.Select(c => c.IsSelected).Distinct().ToList();
                return states.Count == 1 ? states[0] : null;
            }
            set
            {
                // Null is stored as false, and the value is pushed down to every descendant.
                _selected = value == true;
                _children.ForEach(c => c.IsSelected = _selected);
            }
        }

        public bool AtLeastOneChildSelected => _children.Any(c => c.IsSelected != false);

        public IReadOnlyList<IRestoreFileNode> AllSelectedChildren =>
            [.. _children.SelectMany(c => c.IsSelected == true ? [c] : c.AllSelectedChildren)];

        public long ChildrenFilesLengthEnabled =>
            _children.Sum(c => c.IsFile ? (c._selected ? c.Length : 0) : c.ChildrenFilesLengthEnabled);
    }
}
