using System.Globalization;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.Shared.Lib.Install;

/// <summary>
/// A run of the program that installs itself: the staged new version is started with
/// <c>--apply-update &lt;program file&gt; --wait-pid &lt;id&gt;</c>, waits for the old program to end,
/// and copies itself over the program file.
/// </summary>
public sealed class SingleFileUpdate
{
    public const string ApplySwitch = "--apply-update";
    public const string WaitSwitch = "--wait-pid";

    public SingleFileUpdate(string targetPath, int waitForProcessId)
    {
        TargetPath = targetPath;
        WaitForProcessId = waitForProcessId;
    }

    /// <summary>The program file the update replaces.</summary>
    public string TargetPath { get; }

    /// <summary>The process of the old program, which must end first; 0 for none.</summary>
    public int WaitForProcessId { get; }

    /// <summary>The update run the arguments describe, or null when they describe an ordinary start.</summary>
    public static SingleFileUpdate? Parse(string[]? args)
    {
        if (args is null)
        {
            return null;
        }

        int apply = Array.FindIndex(args, a => string.Equals(a, ApplySwitch, StringComparison.OrdinalIgnoreCase));
        if (apply < 0 || apply + 1 >= args.Length || string.IsNullOrWhiteSpace(args[apply + 1]))
        {
            return null;
        }

        int pid = 0;
        int wait = Array.FindIndex(args, a => string.Equals(a, WaitSwitch, StringComparison.OrdinalIgnoreCase));
        if (wait >= 0 && (wait + 1 >= args.Length || !int.TryParse(args[wait + 1], NumberStyles.None, CultureInfo.InvariantCulture, out pid)))
        {
            return null;
        }

        return new SingleFileUpdate(args[apply + 1], pid);
    }

    /// <summary>The arguments that start this update run.</summary>
    public IReadOnlyList<string> ToArguments() =>
        [ApplySwitch, TargetPath, WaitSwitch, WaitForProcessId.ToString(CultureInfo.InvariantCulture)];

    /// <summary>
    /// Replaces the program file by <paramref name="sourceFile"/>. The old file is kept beside it
    /// (<c>.old</c>, removed at the next start) and put back when the copy fails.
    /// </summary>
    public bool Apply(string sourceFile)
    {
        string backup = BackupPath(TargetPath);
        try
        {
            if (File.Exists(TargetPath))
            {
                File.Move(TargetPath, backup, true);
            }
            File.Copy(sourceFile, TargetPath, false);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Internals.Log?.Error(ex, "Replacing {0} failed", TargetPath);
            try
            {
                if (!File.Exists(TargetPath) && File.Exists(backup))
                {
                    File.Move(backup, TargetPath);
                }
            }
            catch (Exception restoreEx) when (restoreEx is IOException or UnauthorizedAccessException)
            {
                Internals.Log?.Error(restoreEx, "Restoring {0} failed", TargetPath);
            }
            return false;
        }
    }

    internal static string BackupPath(string targetPath) => targetPath + ".old";
}
