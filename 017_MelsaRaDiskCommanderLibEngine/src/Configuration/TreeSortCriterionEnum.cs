namespace MelsaRa.DiskCommander.LibEngine.Configuration;

/// <summary>
/// Lowercase member names, so the text form of each value is lowercase.
/// </summary>
public enum TreeSortCriterionEnum
{
    name,
    size,
    modified
}
