using System.Globalization;
using System.Text.RegularExpressions;

namespace MelsaRa.Shared.CheckAndRepair.Library;

/// <summary>
/// Reads what DISM, SFC, chkdsk and reagentc print. DISM runs with /English; the other tools print
/// in the system language, so their English messages are read first and their exit codes decide
/// where no message is recognised.
/// </summary>
internal static partial class ToolOutput
{
    // "[====  42.5%   ]" (DISM), "Verification 42% complete." (SFC), "... Stage: 80%; Total: 42%; ETA: ..." (chkdsk).
    [GeneratedRegex(@"Total:\s*(\d+(?:[.,]\d+)?)\s*%")]
    private static partial Regex TotalPercent();

    [GeneratedRegex(@"(\d+(?:[.,]\d+)?)\s*%")]
    private static partial Regex Percent();

    // The progress bar DISM puts in front of its message on the same line.
    [GeneratedRegex(@"^\s*\[[=\s]*\d+(?:[.,]\d+)?%[=\s]*\]")]
    private static partial Regex ProgressBar();

    [GeneratedRegex(@"^Error:\s*(\S+)", RegexOptions.Multiline)]
    private static partial Regex DismError();

    [GeneratedRegex(@"^\s*Version\s*:\s*(\d+\.\d+\.\d+)", RegexOptions.Multiline)]
    private static partial Regex WimVersion();

    /// <summary>The progress a line reports, from 0 to 1; null when it reports none.</summary>
    public static double? ReadProgress(string line)
    {
        Match match = TotalPercent().Match(line);
        if (!match.Success)
        {
            match = Percent().Match(line);
        }
        if (!match.Success || !double.TryParse(match.Groups[1].Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double percent))
        {
            return null;
        }
        return Math.Clamp(percent / 100, 0, 1);
    }

    /// <summary>The message of a line without its progress: empty for a line that only reports progress.</summary>
    public static string StatusText(string line)
    {
        Match bar = ProgressBar().Match(line);
        if (bar.Success)
        {
            return line[bar.Length..].Trim();
        }
        return ReadProgress(line) is null ? line.Trim() : string.Empty;
    }

    /// <summary>DISM /Cleanup-Image /ScanHealth (check) or /RestoreHealth (repair).</summary>
    public static CheckResult ReadDism(string output, int exitCode, TimeSpan duration)
    {
        if (Contains(output, "No component store corruption detected") || Contains(output, "The restore operation completed successfully"))
        {
            return Passed(duration);
        }
        if ((Line(output, "The component store is repairable") ?? Line(output, "The component store cannot be repaired")) is { } damage)
        {
            return new CheckResult { HasInconsistencies = true, Duration = duration, ErrorMessage = damage };
        }

        Match error = DismError().Match(output);
        if (error.Success)
        {
            // The explanation follows the error line, up to the note where the log is.
            IEnumerable<string> explanation = Lines(output[(error.Index + error.Length)..])
                .TakeWhile(l => !l.StartsWith("The DISM log file", StringComparison.OrdinalIgnoreCase));
            return CheckResult.Failed(duration, string.Join(" ", explanation.Prepend("Error " + error.Groups[1].Value + ":")), null);
        }
        return ByExitCode("DISM", output, exitCode, duration);
    }

    /// <summary>sfc /verifyonly (check) or /scannow (repair).</summary>
    public static CheckResult ReadSfc(string output, int exitCode, TimeSpan duration)
    {
        if (Contains(output, "did not find any integrity violations") || Contains(output, "found corrupt files and successfully repaired them"))
        {
            return Passed(duration);
        }
        if ((Line(output, "found integrity violations") ?? Line(output, "unable to fix some of them")) is { } damage)
        {
            return new CheckResult { HasInconsistencies = true, Duration = duration, ErrorMessage = damage };
        }
        if ((Line(output, "Windows Resource Protection could not") ?? Line(output, "system repair pending") ?? Line(output, "must be an administrator")) is { } failure)
        {
            return CheckResult.Failed(duration, failure, null);
        }
        return ByExitCode("SFC", output, exitCode, duration);
    }

    /// <summary>
    /// chkdsk, read-only or with /scan (check), or with /f (repair). Its exit codes: 0 no errors,
    /// 1 errors fixed, 2 clean-up done or left undone without /f, 3 errors left unfixed or the
    /// volume could not be checked.
    /// </summary>
    public static CheckResult ReadChkdsk(string output, int exitCode, bool repair, TimeSpan duration)
    {
        if (Contains(output, "found no problems") || Contains(output, "made corrections to the file system")
            || Contains(output, "does not need to be checked") || Contains(output, "will be checked the next time the system restarts"))
        {
            return Passed(duration);
        }
        if ((Line(output, "Cannot open volume") ?? Line(output, "Access Denied")) is { } failure)
        {
            return CheckResult.Failed(duration, failure, null);
        }
        if (Line(output, "found problems") is { } damage)
        {
            return new CheckResult { HasInconsistencies = true, Duration = duration, ErrorMessage = damage };
        }
        return exitCode switch
        {
            0 or 1 => Passed(duration),
            2 when repair => Passed(duration),
            2 or 3 => new CheckResult { HasInconsistencies = !repair, Duration = duration, ErrorMessage = $"chkdsk ended with exit code {exitCode}." },
            _ => ByExitCode("chkdsk", output, exitCode, duration)
        };
    }

    /// <summary>
    /// reagentc /info: enabled when its status reads "Enabled" or, in another language, when it
    /// names a location for the recovery environment (a disabled one has none).
    /// </summary>
    public static (bool Enabled, string? Location) ReadReAgentInfo(string output)
    {
        string? status = null;
        string? location = null;
        foreach (string line in Lines(output))
        {
            int colon = line.IndexOf(':');
            if (colon < 0)
            {
                continue;
            }
            string label = line[..colon].Trim();
            string value = line[(colon + 1)..].Trim();
            if (label.Equals("Windows RE status", StringComparison.OrdinalIgnoreCase))
            {
                status = value;
            }
            else if (location is null && value.StartsWith(@"\\?\GLOBALROOT\", StringComparison.OrdinalIgnoreCase))
            {
                location = value;
            }
        }
        bool enabled = status is null ? location is not null : status.Equals("Enabled", StringComparison.OrdinalIgnoreCase);
        return (enabled, location);
    }

    /// <summary>
    /// The Windows version of an image, from dism /Get-WimInfo; null when it names none. The last
    /// "Version" line is the image's: the first is DISM's own.
    /// </summary>
    public static Version? ReadWimVersion(string output)
    {
        Match? match = WimVersion().Matches(output).LastOrDefault();
        return match is null ? null : Version.Parse(match.Groups[1].Value);
    }

    /// <summary>"size free" in bytes, the last line the partition query prints; null without one.</summary>
    public static (long Size, long Free)? ReadPartitionSpace(string output)
    {
        string[] parts = Lines(output).LastOrDefault()?.Split(' ', StringSplitOptions.RemoveEmptyEntries) ?? [];
        return parts.Length == 2 && long.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out long size)
            && long.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out long free)
            ? (size, free)
            : null;
    }

    /// <summary>The last line that is more than progress, for a message.</summary>
    public static string? LastMessage(string output)
    {
        return Lines(output).Select(StatusText).LastOrDefault(l => l.Length > 0);
    }

    private static CheckResult ByExitCode(string tool, string output, int exitCode, TimeSpan duration)
    {
        if (exitCode == 0)
        {
            return Passed(duration);
        }
        string message = $"{tool} ended with exit code 0x{exitCode:X8}.";
        return CheckResult.Failed(duration, LastMessage(output) is { } last ? $"{message} {last}" : message, null);
    }

    private static CheckResult Passed(TimeSpan duration) => new() { Success = true, Duration = duration };

    private static bool Contains(string output, string text) => output.Contains(text, StringComparison.OrdinalIgnoreCase);

    /// <summary>The message of the first line that contains <paramref name="text"/>, or null.</summary>
    private static string? Line(string output, string text)
    {
        return Lines(output).Where(l => l.Contains(text, StringComparison.OrdinalIgnoreCase)).Select(StatusText).FirstOrDefault();
    }

    private static IEnumerable<string> Lines(string output)
    {
        return output.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }
}
