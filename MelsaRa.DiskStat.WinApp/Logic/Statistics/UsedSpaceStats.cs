using System;
using System.Collections.Generic;

namespace MelsaRa.DiskStat.WinApp.Logic.Statistics;

/// <summary>
/// A snapshot of the per-category totals taken at CreationDate.
/// </summary>
public class UsedSpaceStats
{
    public DateTime CreationDate { get; set; }
    public List<FileCategoryStats> FileCategoryStatsList { get; set; } = [];
}
