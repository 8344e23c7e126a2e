using System.Collections.ObjectModel;
using System.Globalization;
using MelsaRa.DiskCommander.WinApp.Logic.Duplicates;
using MelsaRa.DiskCommander.WinApp.Properties;
using MelsaRa.Shared.Lib.UI.MVVM;

namespace MelsaRa.DiskCommander.WinApp.ViewModels;

/// <summary>A heading of the places list (drives, network, cloud, remote, folders) with its rows.</summary>
public sealed class DuplicatePlaceGroupVM
{
    public DuplicatePlaceGroupVM(DuplicatePlaceKind kind, string title)
    {
        Kind = kind;
        Title = title;
    }

    public DuplicatePlaceKind Kind { get; }
    public string Title { get; }
    public ObservableCollection<DuplicatePlaceRowVM> Rows { get; } = new();
}

/// <summary>A place offered to be added to the search (not ticked, or locked in this edition).</summary>
public sealed record DuplicatePlaceCandidate(DuplicatePlaceKind Kind, FileObject Root, string Detail, bool IsLocked)
{
    public string Name => Root.Name ?? Root.FullPath ?? string.Empty;
}

/// <summary>A ticked place of the search: its settings and what will happen to it.</summary>
public sealed class DuplicatePlaceRowVM : ObservableObject
{
    private readonly DuplicatePlacesVM _owner;
    private bool _isChecked;
    private bool _isReference;
    private bool _includeOnlineFiles;
    private DuplicateRemoteMode _remoteMode;
    private bool _analyseAgain;
    private string _costText = string.Empty;
    private string _stateText = string.Empty;

    public DuplicatePlaceRowVM(DuplicatePlacesVM owner, FileObject root, DuplicatePlaceKind kind, string detail, bool locked)
    {
        _owner = owner;
        Root = root;
        Kind = kind;
        Detail = detail;
        IsLocked = locked;
    }

    public FileObject Root { get; }
    public DuplicatePlaceKind Kind { get; }
    public string Detail { get; }
    public bool IsLocked { get; }
    public string Name => Root.Name ?? Root.FullPath ?? string.Empty;

    public bool IsChecked
    {
        get => _isChecked;
        set { if (SetProperty(ref _isChecked, value)) _owner.OnRowChanged(); }
    }

    /// <summary>A reference place: its copies are kept, the others are compared against them.</summary>
    public bool IsReference
    {
        get => _isReference;
        set { if (SetProperty(ref _isReference, value)) _owner.OnRowChanged(); }
    }

    /// <summary>Cloud places: files kept only online are read too (downloaded).</summary>
    public bool IncludeOnlineFiles
    {
        get => _includeOnlineFiles;
        set { if (SetProperty(ref _includeOnlineFiles, value)) _owner.OnRowChanged(); }
    }

    public DuplicateRemoteMode RemoteMode
    {
        get => _remoteMode;
        set { if (SetProperty(ref _remoteMode, value)) _owner.OnRowChanged(); }
    }

    /// <summary>The place is analyzed again before the search although an analysis exists.</summary>
    public bool AnalyseAgain
    {
        get => _analyseAgain;
        set { if (SetProperty(ref _analyseAgain, value)) RefreshState(); }
    }

    /// <summary>The analysis there is used as it is.</summary>
    public bool IsReused => Root.IsFolderAnalyzed && !_analyseAgain;

    public string CostText
    {
        get => _costText;
        set => SetProperty(ref _costText, value);
    }

    public string StateText
    {
        get => _stateText;
        private set => SetProperty(ref _stateText, value);
    }

    /// <summary>Takes the settings of the row without telling the list (it is being built).</summary>
    public void Set(bool isChecked, bool isReference, bool includeOnlineFiles, DuplicateRemoteMode remoteMode)
    {
        _isChecked = isChecked;
        _isReference = isReference;
        _includeOnlineFiles = includeOnlineFiles;
        _remoteMode = remoteMode;
        RefreshState();
    }

    public void RefreshState()
    {
        StateText =
            IsLocked ? Resources.Dup_Places_State_Premium
            : _owner.ContainerOf(this) is { } container ? string.Format(CultureInfo.CurrentCulture, Resources.Dup_Places_State_PartOf, container.Name)
            : DuplicateScanService.IsExcluded(Root) ? Resources.Dup_Places_State_Excluded
            : Root.IsScanRunningOrScheduled ? Resources.Dup_Places_State_Running
            : _analyseAgain ? Resources.Dup_Places_State_Again
            : Root.IsFolderAnalyzed || Root.IsRemote ? Resources.Dup_Places_State_Reused
            : Resources.Dup_Places_State_Collect;
        RaisePropertyChanged(nameof(IsReused));
    }
}
