using System.Diagnostics;

namespace MelsaRa.DeskInfo.Lib.Engine;

/// <summary>
/// Debug lines about the process's memory use, written to the engine logger; the sampling code
/// calls it around its queries to see where memory grows.
/// </summary>
internal static class MemoryDiagnostics
{
    internal static IEngineLogger Logger { get; set; } = NullEngineLogger.Instance;

    /// <summary>Logs the message with the managed heap size and the process working set.</summary>
    internal static void Log(string message)
    {
        long managed = GC.GetTotalMemory(false);
        long workingSet;
        using (Process process = Process.GetCurrentProcess())
        {
            workingSet = process.WorkingSet64;
        }
        Logger.Debug($"{message} (managed {managed / 1024} KB, working set {workingSet / 1024} KB)");
    }
}
