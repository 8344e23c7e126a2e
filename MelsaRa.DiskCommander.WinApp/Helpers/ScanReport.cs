using System;
using System.Collections.Generic;
using System.Globalization;
using MelsaRa.DiskCommander.WinApp.Logic;
using MelsaRa.DiskCommander.WinApp.Properties;
using MelsaRa.Shared.Lib.UI.Converter;

namespace MelsaRa.DiskCommander.WinApp.Helpers;

/// <summary>The one-line summaries of an analysis: what a place holds, and what a scan found and how long it took.</summary>
internal static class ScanReport
{
    /// <summary>"12,345 files · 678 folders · 3.4 GB" of an analyzed place.</summary>
    public static string BuildFacts(FileObject place) =>
        Facts(place.FileCount, place.FolderCount, place.SizeOnDisk, CultureInfo.CurrentCulture);

    /// <summary>
    /// The totals of a scan with its duration: the time so far while it runs, the time it took once it
    /// finished.
    /// </summary>
    public static string BuildDetails(ApplicationStateInfo info, FileObject.ScanTotals totals, bool running)
    {
        CultureInfo culture = CultureInfo.CurrentCulture;
        var parts = new List<string>();
        if (totals.HasCounts)
            parts.Add(Facts(totals.FileCount, totals.FolderCount, totals.SizeOnDisk, culture));
        if (running && info.OperationStartedTime is { } started)
            parts.Add(string.Format(culture, Resources.StatusBar_Details_Elapsed,
                TimeFormatter.FormatDuration(DateTime.UtcNow - DateTime.SpecifyKind(started, DateTimeKind.Utc))));
        else if (!running && info.LastAnalysisDuration is { } duration)
            parts.Add(string.Format(culture, Resources.StatusBar_Details_Duration, TimeFormatter.FormatDuration(duration)));
        return string.Join(" · ", parts);
    }

    /// <summary>Whether the state is that of a running scan (the drives are being read).</summary>
    public static bool IsScanRunning(ApplicationStateInfo info) => info.State == ApplicationState.Scanning;

    internal static string Facts(long files, long folders, long bytes, CultureInfo culture) =>
        string.Join(" · ",
            string.Format(culture, Resources.StatusBar_Details_Files, files.ToString("N0", culture)),
            string.Format(culture, Resources.StatusBar_Details_Folders, folders.ToString("N0", culture)),
            Converter.ConvertBytes(bytes, 2, true) ?? string.Empty);
}
