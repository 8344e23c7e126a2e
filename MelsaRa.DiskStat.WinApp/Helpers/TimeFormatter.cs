using System;
using System.Globalization;
using MelsaRa.DiskStat.WinApp.Properties;

namespace MelsaRa.DiskStat.WinApp.Helpers;

/// <summary>
/// How long ago a moment was, in words for the status bar.
/// </summary>
internal static class TimeFormatter
{
    /// <summary>
    /// "just now" under a minute, minutes under an hour, hours under a day, then the date and
    /// time; null without a moment.
    /// </summary>
    public static string? FormatTimeAgo(DateTime? when) => FormatTimeAgo(when, DateTime.Now);

    internal static string? FormatTimeAgo(DateTime? when, DateTime now)
    {
        if (when is not { } time)
        {
            return null;
        }

        TimeSpan elapsed = now - time;
        if (elapsed < TimeSpan.FromMinutes(1))
        {
            return Resources.TimeAgo_JustNow;
        }
        if (elapsed < TimeSpan.FromHours(1))
        {
            int minutes = (int)elapsed.TotalMinutes;
            return minutes == 1 ? Resources.TimeAgo_OneMinute : string.Format(CultureInfo.CurrentCulture, Resources.TimeAgo_Minutes, minutes);
        }
        if (elapsed < TimeSpan.FromDays(1))
        {
            int hours = (int)elapsed.TotalHours;
            return hours == 1 ? Resources.TimeAgo_OneHour : string.Format(CultureInfo.CurrentCulture, Resources.TimeAgo_Hours, hours);
        }

        return string.Format(CultureInfo.CurrentCulture, Resources.TimeAgo_OnDate, time.ToString("g", CultureInfo.CurrentCulture));
    }
}
