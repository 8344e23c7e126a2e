using System.ComponentModel;
using System.Diagnostics;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.Shared.Lib.Base.Support;

/// <summary>Starts programs, optionally elevated.</summary>
public static class ProcessManager
{
    /// <summary>ERROR_CANCELLED: the user declined the elevation prompt.</summary>
    private const int ErrorCancelled = 1223;

    public class Parameters
    {
        /// <summary>Start elevated (the elevation prompt is shown).</summary>
        public bool RunAsAdmin { get; set; }

        /// <summary>
        /// The arguments, joined with spaces. An argument that contains white space and no quote
        /// is quoted; one that brings its own quotes is passed as it is.
        /// </summary>
        public string[]? Args { get; set; }
    }

    /// <summary>
    /// Starts the program. Returns the process, or null when the user declined the elevation
    /// prompt or no process was started.
    /// </summary>
    public static Process? StartProcess(string path, Parameters? parameters = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        parameters ??= new Parameters();

        var startInfo = new ProcessStartInfo(path, JoinArguments(parameters.Args))
        {
            UseShellExecute = true
        };
        if (parameters.RunAsAdmin)
        {
            startInfo.Verb = "runas";
        }

        try
        {
            Internals.Log?.Info("Starting '{0}' {1}{2}", path, startInfo.Arguments, parameters.RunAsAdmin ? " (elevated)" : string.Empty);
            return Process.Start(startInfo);
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == ErrorCancelled)
        {
            Internals.Log?.Info("Starting '{0}' was cancelled at the elevation prompt", path);
            return null;
        }
    }

    internal static string JoinArguments(string[]? args)
    {
        if (args == null || args.Length == 0)
        {
            return string.Empty;
        }
        return string.Join(" ", args.Select(a => a.Length == 0 ? "\"\"" : a.Any(char.IsWhiteSpace) && !a.Contains('"') ? "\"" + a + "\"" : a));
    }
}
