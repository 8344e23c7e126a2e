using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using MelsaRa.DiskCommander.LibEngine;
using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.DiskCommander.WinApp.Licensing;
using MelsaRa.DiskCommander.WinApp.Logic;
using MelsaRa.DiskCommander.WinApp.Logic.Duplicates;
using MelsaRa.DiskCommander.WinApp.Properties;
using MelsaRa.Shared.Lib.UI.Converter;
using MelsaRa.Shared.Lib.UI.MVVM;

namespace MelsaRa.DiskCommander.WinApp.ViewModels;

public sealed class DuplicatePlacesVM : ObservableObject
{
    private const string ReferenceSuffix = "|ref";

    public ObservableCollection<DuplicatePlaceGroupVM> Groups { get; } = new();

    public IReadOnlyList<DuplicatePlaceCandidate> Candidates => _candidates;

    public IEnumerable<DuplicatePlaceRowVM> Rows => Groups.SelectMany(group => group.Rows);

    public IReadOnlyList<DuplicatePlaceRowVM> CheckedRows => Rows.Where(row => row.IsChecked).ToList();

    public bool HasChecked => Rows.Any(row => row.IsChecked);

    public string SummaryText
    {
        get
        {
            IReadOnlyList<DuplicatePlaceRowVM> checkedRows = CheckedRows;
            if (checkedRows.Count == 0)
                return Resources.Dup_Places_NoneAdded;

            int reused = checkedRows.Count(row => row.IsReused);
            return string.Format(CultureInfo.CurrentCulture,
                Resources.Dup_Places_Summary, checkedRows.Count, reused, checkedRows.Count - reused);
        }
    }

    private readonly Dictionary<string, (bool Checked, bool Reference)> _chosen = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Places the user added this session, by node. Remove puts an unticked folder here so it stays
    /// listed and can be ticked again.
    /// </summary>
    private readonly List<FileObject> _added = new();
    private readonly List<string> _networkFolders = new();
    private readonly HashSet<string> _withOnlineFiles = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DuplicateRemoteMode> _remoteModes = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _onlineChosen = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<DuplicatePlaceCandidate> _candidates = new();

    private bool _lastSearchTaken;
    private FileObject? _lastPreselect;
    private System.Windows.Threading.DispatcherTimer? _costTimer;
    private CancellationTokenSource? _costCancellation;
    private string _costSummaryText = string.Empty;

    public void Load(FileObject? preselect)
    {
        // Remember runs before Build because Build clears Groups. Without it, the ticks and modes
        // the user set on the current rows would be lost.
        Remember();
        Build(preselect);
    }

    private void Build(FileObject? preselect)
    {
        // The stored places from the last search are read only once per instance. A later Load
        // must not put back ticks the user has since removed.
        if (!_lastSearchTaken)
        {
            _lastSearchTaken = true;
            TakeLastSearch();
        }

        // Compared by reference, so opening for the same node again does not reset the ticks. Only
        // a different preselection, including a change to or from null, counts as new.
        bool newPreselection = !ReferenceEquals(preselect, _lastPreselect);
        _lastPreselect = preselect;

        // Arriving from a drive is a fresh choice: what was untouched before no longer applies. On a later visit it
        // is a place the user meant to keep, not this refresh's doing.
        if (newPreselection)
        {
            DuplicateSearchScope? scope = DuplicateSearchScope.Of(preselect);
            if (scope != null)
            {
                // Only the re-search's own saved choices remain.
                UntickAll();
                foreach (DuplicatePlace place in scope.Places)
                {
                    FileObject root = Live(place.Root);

                    KeepNetworkFolder(root);
                    Choose(root, isChecked: true, isReference: place.IsReference);
                }
            }
            else if (preselect != null && IsOffered(preselect))
            {
                UntickAll();

                KeepNetworkFolder(preselect);
                // A place that was a reference before stays a reference when preselected again. A
                // place seen for the first time starts as a normal place.
                Choose(preselect, isChecked: true, isReference: _chosen.TryGetValue(PathOf(preselect), out (bool isChecked, bool isReference) previous) && previous.isReference);
            }
        }

        Groups.Clear();
        _candidates.Clear();

        var drives = new DuplicatePlaceGroupVM(DuplicatePlaceKind.Drive, Resources.Dup_Places_Group_Drives);
        var network = new DuplicatePlaceGroupVM(DuplicatePlaceKind.Network, Resources.Dup_Places_Group_Network);
        var cloud = new DuplicatePlaceGroupVM(DuplicatePlaceKind.Cloud, Resources.Dup_Places_Group_Cloud);
        DuplicatePlaceGroupVM folders = new(DuplicatePlaceKind.Folder, Resources.Dup_Places_Group_Folders);
        DuplicatePlaceGroupVM remote = new(DuplicatePlaceKind.Remote, Resources.Dup_Places_Group_Remote);

        // A place is listed once. Volumes can sit inside more than one of the categories below, and a tick that landed
        // on the second appearance would be honoured but never drawn.
        var listed = new HashSet<FileObject>(ReferenceEqualityComparer.Instance);

        void Add(DuplicatePlaceGroupVM group, FileObject node, string detail)
        {
            if (!IsOffered(node) || !listed.Add(node))
                return;

            // Without the chargeable feature the place is not analysed: it goes to the candidate list as locked.
            bool locked = group.Kind == DuplicatePlaceKind.Network && !FeatureGate.IsUnlocked(PremiumFeature.NetworkDriveAnalysis)
                       || group.Kind == DuplicatePlaceKind.Remote && !FeatureGate.IsUnlocked(PremiumFeature.RemoteStorage);

            (bool isChecked, bool isReference) = _chosen.TryGetValue(PathOf(node), out (bool isChecked, bool isReference) selection) ? selection : (false, false);
            // An unticked place, and any locked one even if it was ticked, becomes a candidate
            // instead of a row. A locked place therefore never counts as checked.
            if (!isChecked || locked)
            {
                _candidates.Add(new DuplicatePlaceCandidate(group.Kind, node, detail, locked));
                return;
            }

            DuplicatePlaceRowVM row = new(this, node, group.Kind, detail, locked);
            // The remembered answer is used once the cloud place has been shown. Until then the
            // global setting decides.
            bool cloudWithOnline = _onlineChosen.Contains(PathOf(node))
                ? _withOnlineFiles.Contains(PathOf(node))
                : !SharedConfig.UserSettings.DuplicatesSkipCloudFiles;
            row.Set(isChecked, isReference, cloudWithOnline,
                _remoteModes.TryGetValue(PathOf(node), out DuplicateRemoteMode rememberedMode) ? rememberedMode : DuplicatePlace.DefaultRemoteMode(node));
            group.Rows.Add(row);
        }

        // What the tree already lists, without waiting on a drive that is asleep or a login that takes a moment.
        foreach (FileObject volume in Volumes(FileObject.LocalDrives))
            Add(drives, volume, DriveDetail(volume));

        foreach (FileObject volume in Volumes(FileObject.NetworkDrives))
            Add(network, volume, DriveDetail(volume));

        // Remote nodes go to the Remote group and everything else to Folders. Volumes are handled
        // by the drive loops.
        DuplicatePlaceGroupVM StorageGroup(FileObject node) => node.IsRemote ? remote : folders;

        // The network folders from the user's home and the ones kept, in the Network group.
        foreach (string path in NetworkFolders.FromHome().Concat(_networkFolders).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            FileObject? node = NetworkFolders.NodeFor(path);
            if (node != null)
                Add(network, node, PathOf(node));
        }

        foreach (string root in MelsaRa.DiskCommander.LibEngine.Engine.CloudFolders.SyncRootPaths())
        {
            if (!Directory.Exists(root))
                continue;

            FileObject? node = FileObject.Computer?.Find(root);
            if (node != null)
                Add(cloud, node, root);
        }

        FileObject? storages = FileObject.RemoteStoragesGroup;
        // The children are copied with ToList before filtering, so the loop works on a snapshot of
        // the loaded list.
        foreach (FileObject connection in (storages?.LoadedChildren ?? (IEnumerable<FileObject>)[]).ToList().Where(node => node.IsRemoteConnection))
            Add(remote, connection, RemoteDetail(connection));

        // A place that is not otherwise offered, such as the folder the dialog was opened for.
        if (preselect != null && DuplicateSearchScope.Of(preselect) == null && !preselect.IsVolume)
            Add(StorageGroup(preselect), preselect, preselect.FullPath ?? string.Empty);

        foreach (FileObject root in (DuplicateSearchScope.Of(preselect)?.Places
                     .Select(place => Live(place.Root))
                     .Where(root => !root.IsVolume) ?? []))
            Add(StorageGroup(root), root, root.FullPath ?? string.Empty);

        // A place added for this session. After the kept places, so a folder that is already listed keeps that
        // listing's selection.
        foreach (FileObject root in _added)
            Add(StorageGroup(root), root, root.FullPath ?? string.Empty);

        foreach (DuplicatePlaceGroupVM group in new[] { drives, network, cloud, remote, folders })
        {
            if (group.Rows.Count > 0)
                Groups.Add(group);
        }

        // Candidates are ordered by kind in the same sequence as the groups. OrderBy is stable, so
        // within one kind the order in which places were added is kept.
        List<DuplicatePlaceKind> order = new() { DuplicatePlaceKind.Drive, DuplicatePlaceKind.Network, DuplicatePlaceKind.Cloud, DuplicatePlaceKind.Remote, DuplicatePlaceKind.Folder };
        List<DuplicatePlaceCandidate> sorted = _candidates.OrderBy(candidate => order.IndexOf(candidate.Kind)).ToList();
        _candidates.Clear();
        _candidates.AddRange(sorted);
        RaisePropertyChanged(nameof(Candidates));

        RaisePropertyChanged(nameof(IsEmpty));
        OnRowChanged();
    }

    public bool IsEmpty => Groups.Count == 0;

    private void UntickAll()
    {
        // The keys are copied first because the dictionary is written to inside the loop. The
        // reference mark is kept; only the tick is cleared.
        foreach (string path in _chosen.Keys.ToList())
            _chosen[path] = (false, _chosen[path].Reference);
    }

    public void AddPlace(FileObject place)
    {
        if (!IsOffered(place))
            return;

        Remember();

        KeepNetworkFolder(place);
        Choose(place, isChecked: true, isReference: _chosen.TryGetValue(PathOf(place), out (bool isChecked, bool isReference) previous) && previous.isReference);
        Build(_lastPreselect);
    }

    public void Remove(DuplicatePlaceRowVM row)
    {
        Remember();

        // Unticking keeps the reference mark, so ticking the place again restores it.
        Choose(row.Root, isChecked: false, isReference: row.IsReference);

        // A folder, or a remote place that is not a connection, stays listed unticked so it can be ticked again.
        // Drives and connections come back from the tree on their own.
        if ((row.Kind == DuplicatePlaceKind.Folder
             || row.Kind == DuplicatePlaceKind.Remote && !row.Root.IsRemoteConnection)
            && !_added.Contains(row.Root))
        {
            _added.Add(row.Root);
        }

        Build(_lastPreselect);
    }

    /// <summary>
    /// Adds a folder of their own. Remembered for next time whether or not the search runs it: a normal search would
    /// otherwise come back as if it had never been offered anything.
    /// </summary>
    public void AddFolder(FileObject folder)
    {
        // A place that cannot be searched is not offered at all.
        if (!IsOffered(folder))
            return;

        // The folder is added before Remember and Choose. Load then runs Remember again on the old
        // rows, and the new folder has no row yet, so its tick set here is not overwritten.
        if (!_added.Contains(folder))
            _added.Add(folder);

        Remember();
        Choose(folder, isChecked: true, isReference: false);

        Load(_lastPreselect);
    }

    /// <summary>
    /// Adds a network folder by the path the file manager held. Returns whether it could be resolved, so the caller
    /// can say so: a typed path that goes nowhere is the same kind of mistake the picking sheet catches.
    /// </summary>
    public bool AddNetworkFolder(string path)
    {
        FileObject? node = NetworkFolders.NodeFor(path);
        if (node == null)
            return false;

        Remember();

        KeepNetworkFolder(node);
        Choose(node, isChecked: true, isReference: _chosen.TryGetValue(PathOf(node), out (bool isChecked, bool isReference) previous) && previous.isReference);
        Build(_lastPreselect);
        return true;
    }

    /// <summary>
    /// Keeps a network folder, so it is still offered next time.
    /// </summary>
    private void KeepNetworkFolder(FileObject node)
    {
        if (NetworkFolders.IsNetworkFolder(node) && !_networkFolders.Contains(PathOf(node), StringComparer.OrdinalIgnoreCase))
            _networkFolders.Add(PathOf(node));
    }

    /// <summary>
    /// Opens the add-place sheet with exactly these places ticked. For a link somewhere else in the program that
    /// offers to search them: the sheet then shows what it would search and can be told otherwise before it acts,
    /// which is the difference between an offer and a search that already ran.
    /// </summary>
    public void Open(IReadOnlyList<FileObject> places)
    {
        Remember();

        foreach (string path in _chosen.Keys.ToList())
            _chosen[path] = (false, _chosen[path].Reference);

        foreach (FileObject place in places.Where(IsOffered))
        {
            // A folder the file manager held is kept for next time, and stays even when closed without a search.
            // A volume is not: only the user's own added places persist like that.
            if (!place.IsVolume && !_added.Contains(place))
                _added.Add(place);

            KeepNetworkFolder(place);
            Choose(place, isChecked: true, isReference: _chosen.TryGetValue(PathOf(place), out (bool isChecked, bool isReference) previous) && previous.isReference);
        }

        // This is a clean open: no preselection applies. Setting it to null also keeps a later
        // AddPlace or Remove from bringing back an old preselection.
        _lastPreselect = null;
        Build(null);
    }

    /// <summary>
    /// The sheet stays open while licences arrive in the background, so the rows it drew at open time are the only
    /// ones from the moment a purchase goes through. Asked once, when a purchase is noticed.
    /// </summary>
    public void RefreshStates()
    {
        foreach (DuplicatePlaceRowVM row in Rows)
            row.RefreshState();

        RaisePropertyChanged(nameof(SummaryText));
    }

    /// <summary>
    /// What should be compared: the checked places, without one that is already searched through another.
    /// </summary>
    public IReadOnlyList<DuplicatePlace> SelectedPlaces() =>
        SearchedRows().Select(row =>
        {
            FileObject root = row.Root;
            bool isReference = row.IsReference;
            // The row's flag is inverted on the way out, so IncludeOnlineFiles on the row and the
            // value handed to DuplicatePlace mean opposite things. Rows other than cloud carry
            // null.
            bool? includeOnlineFiles = row.Kind == DuplicatePlaceKind.Cloud ? !row.IncludeOnlineFiles : null;
            DuplicateRemoteMode? remoteMode = row.Kind == DuplicatePlaceKind.Remote ? row.RemoteMode : null;
            return new DuplicatePlace(root, isReference, includeOnlineFiles, remoteMode);
        }).ToList();

    private IReadOnlyList<DuplicatePlaceRowVM> SearchedRows()
    {
        IReadOnlyList<DuplicatePlaceRowVM> rows = CheckedRows;

        // A checked place that lies in another checked place is left out, so the same files are
        // not walked twice. The same filter feeds the cost estimate, so rows and costs stay
        // aligned.
        return rows.Where(row => !rows.Any(other => !ReferenceEquals(other, row)
            && (row.Root.IsChildOf(other.Root) || NetworkFolders.LiesIn(row.Root, other.Root)))).ToList();
    }

    /// <summary>
    /// The checked place that already reaches this one: on its own disk when one contains it, or through a network
    /// path when it lies under a shared folder that is also ticked.
    /// </summary>
    internal DuplicatePlaceRowVM? ContainerOf(DuplicatePlaceRowVM row)
    {
        foreach (DuplicatePlaceRowVM other in Rows)
        {
            if (ReferenceEquals(other, row) || !other.IsChecked)
                continue;

            if (row.Root.IsChildOf(other.Root) || NetworkFolders.LiesIn(row.Root, other.Root))
                return other;
        }

        return null;
    }

    /// <summary>
    /// Checked places that are marked to be analysed again before the search.
    /// </summary>
    public IReadOnlyList<FileObject> PlacesToAnalyseAgain() => CheckedRows.Where(row => row.AnalyseAgain).Select(row => row.Root).ToList();

    /// <summary>
    /// The checked places, kept for next time, each by its path and marked when it is a reference.
    /// </summary>
    public void KeepForNextTime()
    {
        Remember();

        SharedConfig.UserSettings.DuplicateSearchPlaces =
            CheckedRows.Select(row => PathOf(row.Root) + (row.IsReference ? ReferenceSuffix : string.Empty)).ToList();

        // The decision to analyse again holds only for the round it was made in.
        foreach (DuplicatePlaceRowVM row in Rows)
            row.AnalyseAgain = false;
    }

    private void TakeLastSearch()
    {
        foreach (string stored in SharedConfig.UserSettings.DuplicateSearchPlaces ?? new List<string>())
        {
            // Example: "D:\Photos|ref" gives the path "D:\Photos" as a reference place. A stored
            // value that is only the suffix leaves an empty path, which is skipped.
            bool isReference = stored.EndsWith(ReferenceSuffix, StringComparison.Ordinal);
            string path = isReference ? stored[..^ReferenceSuffix.Length] : stored;

            if (path.Length == 0)
                continue;

            _chosen[path] = (true, isReference);

            // A kept network folder, as one the search added.
            string? folder = NetworkFolders.Normalize(path);
            if (folder != null)
            {
                if (!_networkFolders.Contains(folder, StringComparer.OrdinalIgnoreCase))
                    _networkFolders.Add(folder);
            }
            // Any other folder of the user's own is offered again. One the user does not have any more comes back
            // as nothing.
            else if (Directory.Exists(path))
            {
                FileObject? node = FileObject.Computer?.Find(path);
                if (node != null && !node.IsVolume && IsOffered(node) && !_added.Contains(node))
                    _added.Add(node);
            }
        }
    }

    private static string DriveDetail(FileObject volume)
    {
        string? space = volume.DriveSpaceText;
        return space == null ? volume.DriveTypeName : $"{volume.DriveTypeName} · {space}";
    }

    internal void OnRowChanged()
    {
        foreach (DuplicatePlaceRowVM row in Rows)
            row.RefreshState();

        RaisePropertyChanged(nameof(HasChecked));
        RaisePropertyChanged(nameof(SummaryText));
        ScheduleCostEstimate();
    }

    /// <summary>
    /// What the checked places are estimated to cost to walk. Empty when nothing the search pays for is among them,
    /// so a drives-only search says nothing rather than "0 bytes".
    /// </summary>
    public string CostSummaryText
    {
        get => _costSummaryText;
        private set
        {
            // This avoids raising change notifications when a recalculation gives the same text.
            if (value == _costSummaryText)
                return;

            _costSummaryText = value;
            RaisePropertyChanged(nameof(CostSummaryText));
            RaisePropertyChanged(nameof(HasCostSummary));
        }
    }

    public bool HasCostSummary => _costSummaryText.Length > 0;

    /// <summary>
    /// The estimate waits for a pause instead of running once per ticked box.
    /// </summary>
    private void ScheduleCostEstimate()
    {
        System.Windows.Threading.Dispatcher? dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher == null)
            return;

        // The timer is created once and reused. Stopping and starting it again on every change
        // restarts the 300 ms wait, so only the last change in a burst runs the estimate.
        _costTimer ??= new System.Windows.Threading.DispatcherTimer(TimeSpan.FromMilliseconds(300), System.Windows.Threading.DispatcherPriority.Background,
            (_, _) => { _costTimer.Stop(); EstimateCostsAsync(); }, dispatcher);

        _costTimer.Stop();
        _costTimer.Start();
    }

    public async Task EstimateCostsAsync()
    {
        // Any run still going is cancelled first. Its result is then dropped by the reference
        // check after the await.
        _costCancellation?.Cancel();

        List<DuplicatePlaceRowVM> rows = SearchedRows().ToList();
        bool network = rows.Any(row => row.Kind == DuplicatePlaceKind.Network);
        bool cloud = rows.Any(row => row.Kind == DuplicatePlaceKind.Cloud);
        bool remote = rows.Any(row => row.Kind == DuplicatePlaceKind.Remote);

        // Row texts are cleared straight away, so figures from an older selection are never shown
        // next to the new one.
        foreach (DuplicatePlaceRowVM anyRow in Rows)
            anyRow.CostText = string.Empty;

        if (!network && !cloud && !remote)
        {
            CostSummaryText = string.Empty;
            return;
        }

        // Only searched cloud rows with online files included count. The total download figure
        // below depends on this.
        bool anyOnline = rows.Any(row => row.Kind == DuplicatePlaceKind.Cloud && row.IncludeOnlineFiles);

        CostSummaryText = Resources.Dup_Cost_Estimating;
        // Each run owns its own source. A later run replaces _costCancellation and cancels this
        // one, and the reference check after the await tells the two apart.
        var cancellation = new CancellationTokenSource();
        _costCancellation = cancellation;

        IReadOnlyList<DuplicatePlace> places = SelectedPlaces();
        IReadOnlyList<DuplicatePlaceCost>? costs = await Task.Run(() => DuplicateCostEstimate.Compute(places, cancellation.Token));

        // Another one was set off while this one ran: the rows and the figures no longer belong to each other.
        if (costs == null || !ReferenceEquals(_costCancellation, cancellation))
            return;

        // Totals are paired with rows by position. This relies on Compute returning one cost per
        // place in the order SelectedPlaces gave, which follows SearchedRows. The loop stops at
        // the shorter of the two lists.
        long network0 = 0, download = 0, remoteDownload = 0;
        decimal usd = 0;
        bool hasUsd = false;
        for (int i = 0; i < costs.Count && i < rows.Count; i++)
        {
            DuplicatePlaceCost cost = costs[i];
            DuplicatePlaceRowVM row = rows[i];
            network0 += cost.NetworkBytes;
            download += cost.DownloadBytes;
            remoteDownload += cost.RemoteDownloadBytes;
            if (cost.EstimatedUsd is decimal spent) { usd += spent; hasUsd = true; }

            // A drive says what walking it moves. A remote storage says what checking it asks of the provider, which is
            // not the size of what is stored there; and a place that has not been listed yet cannot say what to expect,
            // because what the filter keeps is not known until it has.
            if (row.Kind == DuplicatePlaceKind.Remote)
            {
                row.CostText = RemoteCostText(row, cost);
            }
            else
            {
                // Network places and cloud places with online files have no figure until they are
                // analysed. Otherwise the download size is shown first, then the network size, and
                // nothing when both are zero.
                row.CostText = !row.Root.IsFolderAnalyzed && (row.Kind == DuplicatePlaceKind.Network || row.Kind == DuplicatePlaceKind.Cloud && row.IncludeOnlineFiles)
                    ? Resources.Dup_Cost_AfterAnalysis
                    : cost.DownloadBytes > 0 ? string.Format(CultureInfo.CurrentCulture, Resources.Dup_Cost_Download, Bytes(cost.DownloadBytes))
                    : cost.NetworkBytes > 0 ? string.Format(CultureInfo.CurrentCulture, Resources.Dup_Cost_Network, Bytes(cost.NetworkBytes))
                    : string.Empty;
            }
        }

        List<string> parts = new();
        // The network figure appears whenever a network place is searched, even when it is 0
        // bytes.
        if (network)
            parts.Add(string.Format(CultureInfo.CurrentCulture, Resources.Dup_Cost_Network, Bytes(network0)));

        // Cloud downloads count only when online files are included; remote downloads always count.
        long download0 = (anyOnline ? download : 0) + remoteDownload;
        parts.Add(download0 > 0
            ? string.Format(CultureInfo.CurrentCulture, Resources.Dup_Cost_Download, Bytes(download0))
            : Resources.Dup_Cost_NoDownload);

        if (hasUsd)
            parts.Add(string.Format(CultureInfo.CurrentCulture, Resources.Dup_Cost_Usd, usd));

        CostSummaryText = string.Join(" · ", parts);
    }

    private static string RemoteCostText(DuplicatePlaceRowVM row, DuplicatePlaceCost cost)
    {
        // A remote storage cannot be asked about before it has been listed: every file under it would count as
        // something to download.
        if (!row.Root.IsFolderAnalyzed)
            return Resources.Dup_Cost_RemoteAfterListing;

        string mode = row.RemoteMode switch
        {
            DuplicateRemoteMode.Checksums => string.Format(CultureInfo.CurrentCulture, Resources.Dup_Cost_RemoteChecksums,
                                                           cost.RemoteRequests.ToString("N0", CultureInfo.CurrentCulture)),
            DuplicateRemoteMode.Download => string.Format(CultureInfo.CurrentCulture, Resources.Dup_Cost_RemoteDownload,
                                                           Bytes(cost.RemoteDownloadBytes), cost.RemoteRequests.ToString("N0", CultureInfo.CurrentCulture)),
            _ => Resources.Dup_Cost_RemoteNothing,
        };

        // The price is left out in SizeAndName mode even when the estimate has one.
        return cost.EstimatedUsd is decimal usd && row.RemoteMode != DuplicateRemoteMode.SizeAndName
            ? $"{mode} · {string.Format(CultureInfo.CurrentCulture, Resources.Dup_Cost_Usd, usd)}"
            : mode;
    }

    private static string Bytes(long bytes) => Converter.ConvertBytes(bytes, digits: 2, trimTrailingZeros: true) ?? string.Empty;

    private void Remember()
    {
        foreach (DuplicatePlaceRowVM row in Rows)
        {
            _chosen[PathOf(row.Root)] = (row.IsChecked, row.IsReference);
            if (row.Kind == DuplicatePlaceKind.Remote)
                _remoteModes[PathOf(row.Root)] = row.RemoteMode;

            // A cloud place carries its answer forward whether ticked or not: the sheet is being rebuilt around it now,
            // but a place that comes back later must find the choice it made.
            if (row.Kind == DuplicatePlaceKind.Cloud)
                _onlineChosen.Add(PathOf(row.Root));

            // This runs for every kind of row. For rows that are not cloud it only clears or sets
            // the flag by path.
            if (row.IncludeOnlineFiles)
                _withOnlineFiles.Add(PathOf(row.Root));
            else
                _withOnlineFiles.Remove(PathOf(row.Root));
        }
    }

    private void Choose(FileObject node, bool isChecked, bool isReference) => _chosen[PathOf(node)] = (isChecked, isReference);

    /// <summary>
    /// The path is the key for every remembered choice. It falls back to the name, and then to an
    /// empty string, which all nodes without a name share.
    /// </summary>
    private static string PathOf(FileObject node) => node.FullPath ?? node.Name ?? string.Empty;

    private static FileObject? Live(FileObject place)
    {
        string path = PathOf(place);

        // A stored place stands for its path: the drive, network folder or folder found there now is used, and the
        // stored node only when none is.
        FileObject? live = Volumes(FileObject.LocalDrives).Concat(Volumes(FileObject.NetworkDrives)).FirstOrDefault(drive => string.Equals(PathOf(drive).TrimEnd('\\'), path.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                        ?? NetworkFolders.NodeFor(path);

        // The lookup order is drive, then network folder, then a folder that still exists on disk,
        // then the stored node itself. The result is never null, even though the return type
        // allows it.
        return live ?? (Directory.Exists(path) ? FileObject.Computer?.Find(path) : null) ?? place;
    }

    /// <summary>Whether a place may be offered for the search.</summary>
    private static bool IsOffered(FileObject node)
    {
        // For a remote node, only the remote storages group itself is excluded. For a local node,
        // it must be live data. Sub-roots, files and places that belong to a search scope are
        // never offered.
        var root = (node.IsRemote ? !node.IsRemoteStorages : node.IsLiveData)
                && node.IsSubRoot is false
                && node.IsFile is false;
        return root && DuplicateSearchScope.Of(node) == null;
    }

    /// <summary>What a place under "remote storages" is, by the connection it lives under.</summary>
    private static string RemoteDetail(FileObject connection) =>
        connection.RemoteStorageConnection?.IsS3 == true ? "S3" : "WebDAV";

    private static IEnumerable<FileObject> Volumes(FileObject? group) =>
        (group?.LoadedChildren ?? (IEnumerable<FileObject>)[]).ToList().Where(child => child.IsVolume);
}
