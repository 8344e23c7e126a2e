using MelsaRa.SafeErase.Function.Utilities.Common;

namespace MelsaRa.SafeErase.WinApp.UI.Fortress;

/// <summary>Where the logs of a Fortress-mode run are written and where they are copied to.</summary>
public sealed class FortressLogRun
{
    /// <summary>The folder the run writes its report, complete log and erasure record to; empty when none could be made.</summary>
    public string Folder { get; init; } = string.Empty;

    /// <summary>The folder is on the boot medium (kept), not on the RAM disk (lost at shutdown).</summary>
    public bool IsOnTarget { get; init; }

    /// <summary>The network share the logs are copied to when the run has ended; empty for none.</summary>
    public string ShareFolder { get; init; } = string.Empty;

    /// <summary>What went wrong while the folders were prepared; shown in the protocol.</summary>
    public List<string> Problems { get; } = [];
}

/// <summary>What a copy of the logs did: the files copied and those that failed.</summary>
public sealed record FortressCopyResult(int Copied, IReadOnlyList<string> Failed);

/// <summary>The outcome of a copy: <see cref="Result"/> when it ran, <see cref="Error"/> when it could not start.</summary>
public sealed record FortressCopyOutcome(bool Success, FortressCopyResult? Result, string? Error);

/// <summary>Prepares the log folder of a Fortress-mode run and copies its logs.</summary>
public static class FortressLogs
{
    /// <summary>The run whose logs the "Save logs" dialog copies; set by <see cref="Prepare"/>.</summary>
    public static FortressLogRun? Current { get; private set; }

    /// <summary>
    /// Makes a folder for the run below <paramref name="baseFolder"/> (the boot medium when
    /// <paramref name="isOnTarget"/>, else the RAM disk) and remembers the run as <see cref="Current"/>.
    /// </summary>
    public static FortressLogRun Prepare(string baseFolder, bool isOnTarget, string? shareFolder, DateTime start)
    {
        string folder = Path.Combine(baseFolder, "SafeEraseLogs", start.ToString("yyyyMMdd_HHmmss", System.Globalization.CultureInfo.InvariantCulture));
        var problems = new List<string>();
        try
        {
            Directory.CreateDirectory(folder);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            problems.Add($"The log folder {folder} could not be created: {ex.Message}");
            folder = string.Empty;
        }

        var run = new FortressLogRun { Folder = folder, IsOnTarget = isOnTarget && folder.Length > 0, ShareFolder = shareFolder ?? string.Empty };
        run.Problems.AddRange(problems);
        Current = run;
        return run;
    }

    /// <summary>Copies the run's logs to its share folder (a subfolder named after the computer).</summary>
    public static async Task<FortressCopyOutcome> CopyRunToShareAsync(FortressLogRun run)
    {
        if (string.IsNullOrEmpty(run.ShareFolder))
        {
            return new FortressCopyOutcome(false, null, "No share folder is set.");
        }

        return await Task.Run(() => CopyRun(run, Path.Combine(run.ShareFolder, Environment.MachineName)));
    }

    /// <summary>
    /// Copies every file of the run's folder (with its subfolders) into <paramref name="destination"/>;
    /// succeeds when at least one file was copied and none failed.
    /// </summary>
    public static FortressCopyOutcome CopyRun(FortressLogRun run, string destination)
    {
        if (string.IsNullOrEmpty(run.Folder) || !Directory.Exists(run.Folder))
        {
            return new FortressCopyOutcome(false, null, null);
        }

        string target = Path.Combine(destination, Path.GetFileName(Path.TrimEndingDirectorySeparator(run.Folder)));
        try
        {
            Directory.CreateDirectory(target);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            CommonUtilities.LogException(ex);
            return new FortressCopyOutcome(false, null, ex.Message);
        }

        int copied = 0;
        List<string> failed = [];
        foreach (string file in Directory.EnumerateFiles(run.Folder, "*", SearchOption.AllDirectories))
        {
            string relative = Path.GetRelativePath(run.Folder, file);
            try
            {
                string copy = Path.Combine(target, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
                File.Copy(file, copy, true);
                copied++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                CommonUtilities.LogException(ex);
                failed.Add(relative);
            }
        }

        return new FortressCopyOutcome(copied > 0 && failed.Count == 0, new FortressCopyResult(copied, failed), null);
    }
}
