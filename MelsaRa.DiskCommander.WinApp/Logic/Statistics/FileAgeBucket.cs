namespace MelsaRa.DiskCommander.WinApp.Logic.Statistics;

/// <summary>
/// Time buckets of the file age statistics, relative to the last modified date.
/// The order is from most recent to oldest.
/// </summary>
public enum FileAgeBucket
{
    /// <summary>
    /// Declared order gives values 0 to 6 from newest to oldest.
    /// </summary>
    Last7Days,
    Last30Days,
    Last3Months,
    Last12Months,
    OneToTwoYears,
    TwoToFiveYears,
    OverFiveYears
}
