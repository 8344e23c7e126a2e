using System.Globalization;
using System.Text;

namespace MelsaRa.SafeErase.WinApp.OOSEReport;

/// <summary>
/// The text of a support code: one line with the product and run, one per disk and one per
/// error, so that support can read the case from a photo of the screen.
/// </summary>
public static class SupportQrPayload
{
    /// <summary>The longest error text kept on a line.</summary>
    public const int MaxMessageLength = 80;

    /// <summary>
    /// Builds the payload of at most <paramref name="maxLength"/> characters. The run and disk
    /// lines always stay; when they leave no room, the oldest errors are left out first, and a
    /// last line tells how many were left out.
    /// </summary>
    public static string Build(SupportRunInfo info, int maxLength)
    {
        ArgumentNullException.ThrowIfNull(info);
        var head = new StringBuilder();
        head.Append(Invariant($"{info.Product} {info.Version} {info.Edition}"));
        if (!string.IsNullOrEmpty(info.Environment))
        {
            head.Append(' ').Append(info.Environment);
        }

        head.Append('\n').Append(Invariant(
            $"S:{info.Start:yyyyMMddHHmm} D:{(long)info.Duration.TotalSeconds} M:{info.Method} R:{info.Status} E:{info.ErrorCount} L:{info.Logs}"));
        foreach (SupportDisk disk in info.Disks)
        {
            head.Append('\n').Append(Invariant(
                $"K{disk.DiskId}:{disk.Result}:{disk.ErrorCode:X}:{disk.Size / 1_000_000_000}GB:{disk.Bus}{(disk.IsSsd ? ":SSD" : string.Empty)}:{disk.Name}"));
        }

        List<string> errors = [.. info.Errors.Select(error => Invariant($"X{error.DiskId}:{error.Code:X}:{Shorten(error.Message)}"))];
        string text = Join(head.ToString(), errors, 0);
        int dropped = 0;
        while (text.Length > maxLength && dropped < errors.Count)
        {
            dropped++;
            text = Join(head.ToString(), errors, dropped);
        }

        return text.Length > maxLength ? text[..Math.Max(maxLength, 0)] : text;
    }

    private static string Join(string head, List<string> errors, int dropped)
    {
        var text = new StringBuilder(head);
        foreach (string error in errors.Skip(dropped))
        {
            text.Append('\n').Append(error);
        }

        if (dropped > 0)
        {
            text.Append('\n').Append(Invariant($"X+{dropped}"));
        }

        return text.ToString();
    }

    private static string Shorten(string message)
    {
        string line = message.ReplaceLineEndings(" ").Trim();
        return line.Length > MaxMessageLength ? line[..MaxMessageLength] : line;
    }

    private static string Invariant(FormattableString text) => text.ToString(CultureInfo.InvariantCulture);
}
