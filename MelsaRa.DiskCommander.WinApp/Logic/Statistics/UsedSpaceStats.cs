using System;
using System.Collections.Generic;

namespace MelsaRa.DiskCommander.WinApp.Logic.Statistics;

/// <summary>
/// What the files created on one calendar day (CreationDate, time of day dropped) add: their
/// size on disk and count, in FileCategoryStatsList. An entry holds only that day's additions,
/// not the totals up to that day.
/// </summary>
public class UsedSpaceStats
{
    public DateTime CreationDate { get; set; }
    public List<FileCategoryStats> FileCategoryStatsList { get; set; } = [];
}
