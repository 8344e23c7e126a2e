using MelsaRa.Shared.Lib.UI.MVVM;

namespace MelsaRa.DiskStat.WinApp.Logic.Statistics;

/// <summary>
/// Totals of one group of file types for the chart legend.
/// </summary>
public class FileTypeGroupStats : ObservableObject
{
    public enum GroupType
    {
        Images,
        Videos,
        Audio,
        Documents,
        Apps,
        System,
        UserData,
        WastedSpace
    }

    /// <summary>
    /// Only Group and GroupName are set on construction; the totals start at zero.
    /// </summary>
    public GroupType Group { get; set; }
    public string GroupName { get; set; } = string.Empty;
    public long SizeOnDisk { get; set; }
    public long FileCount { get; set; }
    /// <summary>
    /// Not computed here; whoever fills the legend sets it.
    /// </summary>
    public double PercentageOfTotal { get; set; }

    public FileTypeGroupStats(GroupType group, string groupName)
    {
        Group = group;
        GroupName = groupName;
    }
}
