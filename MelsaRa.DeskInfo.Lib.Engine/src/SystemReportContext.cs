using System.Collections.Concurrent;
using System.Security.Principal;

namespace MelsaRa.DeskInfo.Lib.Engine;

/// <summary>
/// What the section readers of one report share: the engine and its providers, the log, whether
/// the process runs elevated, and a cache of reads that several sections use.
/// </summary>
internal sealed class SystemReportContext
{
    private readonly ConcurrentDictionary<string, Lazy<object?>> _shared = new(StringComparer.Ordinal);

    public SystemReportContext(DeskInfoEngine engine)
    {
        Engine = engine ?? throw new ArgumentNullException(nameof(engine));
        Log = engine.Options.Logger;
        IsAdministrator = ReadIsAdministrator();
    }

    public DeskInfoEngine Engine { get; }

    public IEngineLogger Log { get; }

    public bool IsAdministrator { get; }

    /// <summary>
    /// The value stored under <paramref name="key"/>, created by <paramref name="factory"/> on
    /// first use. Concurrent callers wait for the one read; its result, or its exception, is what
    /// every later caller of the report gets.
    /// </summary>
    public T GetShared<T>(string key, Func<CancellationToken, T> factory, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Lazy<object?> entry = _shared.GetOrAdd(key,
            _ => new Lazy<object?>(() => factory(cancellationToken), LazyThreadSafetyMode.ExecutionAndPublication));
        return (T)entry.Value!;
    }

    /// <summary>
    /// Blocks a reader until a provider task ends; the task's own exception is thrown, not an
    /// AggregateException, and cancellation stops the wait.
    /// </summary>
    public static T Wait<T>(Task<T> task, CancellationToken cancellationToken)
        => task.WaitAsync(cancellationToken).GetAwaiter().GetResult();

    private static bool ReadIsAdministrator()
    {
        if (!OperatingSystem.IsWindows())
            return false;
        try
        {
            using WindowsIdentity identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
