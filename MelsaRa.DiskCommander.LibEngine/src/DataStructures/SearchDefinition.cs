namespace MelsaRa.DiskCommander.LibEngine.DataStructures;

public enum FilterPathLengthEnum
{
    None,
    Short,
    Medium,
    Long,
    VeryLong,
    ExtraLong,
}

/// <summary>
/// None means no size filter; the other values order buckets from Empty upward.
/// </summary>
public enum FilterSizeEnum
{
    None,
    Empty,
    Tiny,
    Small,
    Medium,
    Large,
    XLarge,
    XXLarge,
}

public enum FilterPatternModeEnum
{
    Contains,
    Wildcard,
    Regex,
}

public enum FilterScopeEnum
{
    CurrentFolder,
    AllSubFolders,
}

/// <summary>
/// Date ranges of the filter, counted in whole days back from today; None means no date filter.
/// </summary>
public enum FilterDateModifiedEnum
{
    None,
    Today,
    Yesterday,
    ThisWeek,
    LastWeek,
    ThisMonth,
    LastMonth,
    ThisYear,
    LastYear,
}
