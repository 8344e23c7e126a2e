using MelsaRa.Shared.Lib.UI.MVVM;
using System;

namespace MelsaRa.DiskStat.WinApp.Logic.Cleanup;

/// <summary>
/// One file or folder found by the cleanup scan. Only IsSelected changes after creation; the list
/// checkbox binds to it and the cleaner totals listen for its change.
/// </summary>
public class CleanableItem : ObservableObject
{
    private bool _isSelected;

    public CleanableItem(string fullPath, long sizeOnDisk, CleanableItemCategory category, RiskLevel riskLevel, bool isDirectory)
    {
        FullPath = fullPath;
        SizeOnDisk = sizeOnDisk;
        Category = category;
        RiskLevel = riskLevel;
        IsDirectory = isDirectory;
    }

    public string FullPath { get; }
    public long SizeOnDisk { get; }
    public CleanableItemCategory Category { get; }
    public RiskLevel RiskLevel { get; }
    public bool IsDirectory { get; }
    public string Description { get; set; }
    public long FileCount { get; set; }
    public DateTime LastModified { get; set; }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }
}
