using System.Text.Json;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Utilities.Common;

namespace MelsaRa.SafeErase.WinApp.UI.Operation;

/// <summary>
/// When each kind of trace was last erased, for the start page's status card; kept as JSON in
/// the settings folder and written after each successful cleanup.
/// </summary>
public sealed class CleanupHistory
{
    public const string FileName = "CleanupHistory.json";

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public DateTime? BrowserData { get; set; }

    public DateTime? WindowsData { get; set; }

    public DateTime? RecycleBin { get; set; }

    /// <summary>The last free-space erase of each volume ("C:").</summary>
    public Dictionary<string, DateTime> FreeSpace { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The newest free-space erase of any volume; null when none was.</summary>
    public DateTime? FreeSpaceLatest => FreeSpace.Count == 0 ? null : FreeSpace.Values.Max();

    /// <summary>The newest cleanup of any kind; null when nothing was ever erased.</summary>
    public DateTime? Latest => new[] { BrowserData, WindowsData, RecycleBin, FreeSpaceLatest }.Max();

    public static string FilePath => Path.Combine(SharedGlobals.SettingsFolder, FileName);

    /// <summary>Reads the history; an empty one when the file is missing or unreadable.</summary>
    public static CleanupHistory Load()
    {
        try
        {
            if (File.Exists(FilePath) && JsonSerializer.Deserialize<CleanupHistory>(File.ReadAllText(FilePath), JsonOptions) is { } history)
            {
                history.FreeSpace = new Dictionary<string, DateTime>(history.FreeSpace ?? [], StringComparer.OrdinalIgnoreCase);
                return history;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            CommonUtilities.LogException(ex);
        }

        return new CleanupHistory();
    }

    /// <summary>Writes the history; a failure is only logged.</summary>
    public void Save()
    {
        try
        {
            Directory.CreateDirectory(SharedGlobals.SettingsFolder);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, JsonOptions));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            CommonUtilities.LogException(ex);
        }
    }

    /// <summary>Notes the areas of a finished run as erased at <paramref name="time"/>.</summary>
    public void Record(CleanupAreas areas, DateTime time)
    {
        if (areas.BrowserData)
        {
            BrowserData = time;
        }

        if (areas.WindowsData)
        {
            WindowsData = time;
        }

        if (areas.RecycleBin)
        {
            RecycleBin = time;
        }

        foreach (string volume in areas.FreeSpace)
        {
            FreeSpace[volume] = time;
        }
    }

    /// <summary>Calendar days from <paramref name="time"/> to <paramref name="now"/>; 0 for today or a later date.</summary>
    public static int DaysSince(DateTime time, DateTime now) => Math.Max((now.Date - time.Date).Days, 0);

    /// <summary>
    /// An area is due when it was never erased, or when its last erase is at least
    /// <paramref name="interval"/> days old; an interval of 0 or less turns the reminder off.
    /// </summary>
    public static bool IsDue(DateTime? last, int interval, DateTime now) =>
        last is not { } time || interval > 0 && DaysSince(time, now) >= interval;
}
