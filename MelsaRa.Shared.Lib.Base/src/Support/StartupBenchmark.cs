using System.Diagnostics;
using System.Globalization;
using System.Text;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.Shared.Lib.Base.Support;

/// <summary>
/// Measures the start of an application: each milestone is recorded with the time since the
/// process started, and <see cref="LogReport"/> writes the timeline to the log.
/// </summary>
public static class StartupBenchmark
{
    public enum Milestone
    {
        ProcessEntry,
        ConfigurationLoaded,
        SingleInstanceChecked,
        LanguageInitialized,
        SplashShown,
        ReadyForMainWindow,
        PreLicensingCheckEnded,
        PreInitializeComponentEnded,
        InitializeComponentEnded,
        ConstructorEnded,
        MainWindowShown,
        RenderingReady,
        PostLicensingCheckEnded,
        ContentInitializeEnded,
        App_Startup,
        App_Configuration_Initialized,
        App_PreStartupChecks,
        App_Init_Localization,
        App_Init_Splashscreen,
        App_Init_SharedConfig,
        App_Init_Window,
        MainWindowBegin,
        MainWindowInitializeComponent,
        MainWindowAppLicensing,
        MainWindowEnd,
        MainWindowWindowLoadedBegin,
        MainWindowWindowLoadedAppLicensing,
        MainWindowWindowLoadedEnd
    }

    private static readonly object _sync = new();
    private static readonly List<(string Name, TimeSpan Elapsed)> _milestones = [];
    private static readonly Stopwatch _clock = Stopwatch.StartNew();
    private static readonly TimeSpan _offset = TimeSinceProcessStart();

    public static void RecordMilestone(Milestone milestone) => RecordMilestone(milestone.ToString());

    /// <summary>Records a milestone; the same name may be recorded more than once.</summary>
    public static void RecordMilestone(string name)
    {
        var elapsed = _offset + _clock.Elapsed;
        lock (_sync)
        {
            _milestones.Add((name, elapsed));
        }
    }

    /// <summary>The milestones recorded so far, in order, with the time since the process started.</summary>
    private static IReadOnlyList<(string Name, TimeSpan Elapsed)> Milestones
    {
        get { lock (_sync) { return _milestones.ToArray(); } }
    }

    /// <summary>Writes the timeline to the log: each milestone, its time and the time since the previous one.</summary>
    public static void LogReport()
    {
        var milestones = Milestones;
        if (Internals.Log == null || milestones.Count == 0)
        {
            return;
        }

        var report = new StringBuilder("Startup timeline:");
        TimeSpan previous = TimeSpan.Zero;
        foreach (var (name, elapsed) in milestones)
        {
            report.AppendLine().AppendFormat(CultureInfo.InvariantCulture, "  {0,8:F0} ms  (+{1,6:F0} ms)  {2}",
                elapsed.TotalMilliseconds, (elapsed - previous).TotalMilliseconds, name);
            previous = elapsed;
        }
        Internals.Log.Info(report.ToString());
    }

    private static TimeSpan TimeSinceProcessStart()
    {
        try
        {
            using var process = Process.GetCurrentProcess();
            var sinceStart = DateTime.Now - process.StartTime;
            return sinceStart > TimeSpan.Zero ? sinceStart : TimeSpan.Zero;
        }
        catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException or System.ComponentModel.Win32Exception)
        {
            return TimeSpan.Zero;
        }
    }
}
