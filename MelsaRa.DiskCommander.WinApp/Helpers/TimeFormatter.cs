using System;
using System.Globalization;
using MelsaRa.DiskCommander.WinApp.Properties;

namespace MelsaRa.DiskCommander.WinApp.Helpers;

/// <summary>
/// Texts for points in time and durations: "at 14:41" on the day itself, "on 3/4/2025" once the moment
/// is a day or more behind, how long ago something finished, and how long it ran.
/// </summary>
public static class TimeFormatter
{
    public static string FormatPointInTime(DateTimeOffset when)
        => FormatPointInTime(when, Resources.TimeFormatter_AtTime, Resources.TimeFormatter_OnDate);

    /// <param name="atTimeFormat">Takes the time of day as {0}; used while the moment is less than a day ago.</param>
    /// <param name="onDateFormat">Takes the date as {0}; used from a day on.</param>
    public static string FormatPointInTime(DateTimeOffset when, string atTimeFormat, string onDateFormat)
        => FormatPointInTime(when, atTimeFormat, onDateFormat, DateTimeOffset.Now, CultureInfo.CurrentCulture);

    internal static string FormatPointInTime(DateTimeOffset when, string atTimeFormat, string onDateFormat, DateTimeOffset now, CultureInfo culture)
    {
        DateTimeOffset local = when.ToLocalTime();
        return now - when < TimeSpan.FromDays(1)
            ? string.Format(culture, atTimeFormat, local.ToString(Resources.TimeFormatter_TimeFormat, culture))
            : string.Format(culture, onDateFormat, local.ToString(Resources.TimeFormatter_DateFormat, culture));
    }

    /// <summary>A moment given in UTC.</summary>
    public static string FormatPointInTimeUtc(DateTime? utc)
        => utc is { } value ? FormatPointInTime(new DateTimeOffset(DateTime.SpecifyKind(value, DateTimeKind.Utc))) : string.Empty;

    /// <summary>When something finished (UTC) with how long ago that was: "at 14:41 (5 minutes ago)"; empty for none.</summary>
    public static string FormatCompletionTime(DateTime? utc)
        => utc is { } value ? FormatCompletionTime(value, DateTimeOffset.UtcNow, CultureInfo.CurrentCulture) : string.Empty;

    internal static string FormatCompletionTime(DateTime utc, DateTimeOffset now, CultureInfo culture)
    {
        var when = new DateTimeOffset(DateTime.SpecifyKind(utc, DateTimeKind.Utc));
        return string.Format(culture, Resources.TimeFormatter_AtTimeWithRelative,
            FormatPointInTime(when, Resources.TimeFormatter_AtTime, Resources.TimeFormatter_OnDate, now, culture),
            FormatAgo(now - when, culture));
    }

    /// <summary>"just now", "1 minute ago", "5 hours ago", ... "2 years ago".</summary>
    internal static string FormatAgo(TimeSpan ago, CultureInfo culture)
    {
        if (ago < TimeSpan.FromMinutes(1))
            return Resources.TimeFormatter_JustNow;
        if (ago < TimeSpan.FromHours(1))
            return Count((int)ago.TotalMinutes, Resources.TimeFormatter_MinuteAgo, Resources.TimeFormatter_MinutesAgo, culture);
        if (ago < TimeSpan.FromDays(1))
            return Count((int)ago.TotalHours, Resources.TimeFormatter_HourAgo, Resources.TimeFormatter_HoursAgo, culture);
        if (ago < TimeSpan.FromDays(30))
            return Count((int)ago.TotalDays, Resources.TimeFormatter_DayAgo, Resources.TimeFormatter_DaysAgo, culture);
        if (ago < TimeSpan.FromDays(365))
            return Count((int)(ago.TotalDays / 30), Resources.TimeFormatter_MonthAgo, Resources.TimeFormatter_MonthsAgo, culture);
        return Count((int)(ago.TotalDays / 365), Resources.TimeFormatter_YearAgo, Resources.TimeFormatter_YearsAgo, culture);
    }

    private static string Count(int count, string one, string many, CultureInfo culture)
        => count == 1 ? one : string.Format(culture, many, count);

    /// <summary>"850 ms", "12.4 s", "3 min 05 s", "2 h 07 min".</summary>
    public static string FormatDuration(TimeSpan duration) => FormatDuration(duration, CultureInfo.CurrentCulture);

    internal static string FormatDuration(TimeSpan duration, CultureInfo culture)
    {
        if (duration < TimeSpan.FromSeconds(1))
            return string.Format(culture, Resources.TimeFormatter_DurationMilliseconds, (int)duration.TotalMilliseconds);
        if (duration < TimeSpan.FromMinutes(1))
            return string.Format(culture, Resources.TimeFormatter_DurationSeconds, duration.TotalSeconds);
        if (duration < TimeSpan.FromHours(1))
            return string.Format(culture, Resources.TimeFormatter_DurationMinutes, (int)duration.TotalMinutes, duration.Seconds);
        return string.Format(culture, Resources.TimeFormatter_DurationHours, (int)duration.TotalHours, duration.Minutes);
    }
}
