using System.Diagnostics;
using System.Globalization;
using System.Linq;
using MelsaRa.Shared.Lib.Base;
using MelsaRa.Shared.UpdateManager.Library.History;
using MelsaRa.Shared.UpdateManager.Library.Packages;
using MelsaRa.Shared.UpdateManager.Library.Results;
using MelsaRa.Shared.UpdateManager.Library.Servicing;
using MelsaRa.Shared.UpdateManager.Library.Support;
using MelsaRa.Shared.UpdateManager.Library.Targets;
using MelsaRa.Shared.UpdateManager.Library.WindowsUpdate;
using MelsaRa.Shared.WinRE.Dism;
using Logging = MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.Shared.UpdateManager.Library;

/// <summary>
///     Executes servicing operations on Windows targets through DISM and the Windows Update Agent.
/// </summary>
public sealed partial class UpdateManagerEngine : IDisposable
{
    private const string CompanyName = "Contoso";
    private const string WindowsUpdateServiceName = "wuauserv";
    private const string WsusScanFileName = "WSUSSCAN.cab";
    private const string EmptyPackageFileMessage = "A package file path is null or empty.";
    private const string EmptyPackageNameMessage = "A package name is null or empty.";
    private const string EmptyUpdateIdMessage = "An update id is null or empty.";

    private readonly IUpdateManagerCallbacks _callbacks;
    private readonly EngineServices _services;
    private readonly string _dataRoot;
    private readonly HistoryStore _history;
    private readonly ImageMountRegistry _mounts;
    private readonly TargetDiscovery _discovery;
    private readonly Lazy<string> _operator;
    private int _disposed;
    private PackageDetailCache _detailCache;
    private int _extendedInfoFallbackLogged;
    private WindowsUpdateOperations? _windowsUpdate;

    private readonly object _windowsUpdateSync = new();

    /// <summary>Initializes the engine with the live system services.</summary>
    /// <param name="callbacks">
    ///     The host callbacks that receive progress, status, terminating error, telemetry and history
    ///     reports.
    /// </param>
    /// <param name="options">Engine configuration; default values are used when omitted.</param>
    /// <exception cref="ArgumentNullException"><paramref name="callbacks" /> is <see langword="null" />.</exception>
    public UpdateManagerEngine(IUpdateManagerCallbacks callbacks, UpdateManagerOptions? options = null)
        : this(
            callbacks ?? throw new ArgumentNullException(nameof(callbacks)),
            options ?? new UpdateManagerOptions(),
            EngineServices.CreateLive()
        )
    {
    }

    /// <summary>
    /// The public constructor reaches this one with live services; the null checks repeat here
    /// because internal callers can pass their own services.
    /// </summary>
    internal UpdateManagerEngine(
        IUpdateManagerCallbacks callbacks,
        UpdateManagerOptions options,
        EngineServices services)
    {
        _callbacks = callbacks ?? throw new ArgumentNullException(nameof(callbacks));
        Options = options ?? throw new ArgumentNullException(nameof(options));
        _services = services ?? throw new ArgumentNullException(nameof(services));

        // A negative timeout is only allowed as Timeout.InfiniteTimeSpan (-1 ms); any other
        // negative value is rejected here.
        if (options.ServicingLockTimeout < TimeSpan.Zero
            && options.ServicingLockTimeout != Timeout.InfiniteTimeSpan)
            throw new ArgumentException("ServicingLockTimeout must not be negative.", nameof(options));
        // The limit matches the int millisecond timeouts of the wait APIs; for example 25 days is
        // 2,160,000,000 ms, above int.MaxValue (2,147,483,647), and is rejected.
        if (options.ServicingLockTimeout != Timeout.InfiniteTimeSpan)
            if (options.ServicingLockTimeout.TotalMilliseconds > int.MaxValue)
                throw new ArgumentException(
                    "ServicingLockTimeout must not exceed int.MaxValue milliseconds (about 24.8 days); use Timeout.InfiniteTimeSpan to wait without limit.",
                    nameof(options));
        // A cap of zero would leave every target with an empty history, so at least one entry per
        // target is required.
        if (options.MaxHistoryEntriesPerTarget < 1)
            throw new ArgumentException("MaxHistoryEntriesPerTarget must be at least 1.", nameof(options));
        // The product name also replaces #APPNAME# in every engine text, so a blank value is
        // rejected before any text is built.
        if (string.IsNullOrWhiteSpace(options.ProductName))
            throw new ArgumentException(
                "ProductName is required (it is the Windows Update ClientApplicationID).",
                nameof(options));

        // The data root is resolved once here; the history store and the mount registry are both
        // created under it.
        _dataRoot = DataDirectories.ResolveRoot(options.DataDirectory);

        _history = new HistoryStore(
            _dataRoot,
            options.MaxHistoryEntriesPerTarget,
            services.Time,
            services.TrustedBaseForTests,
            services.ProtectDataDirectoriesForTests);
        _mounts = new ImageMountRegistry(
            _dataRoot,
            services.Time,
            services.TrustedBaseForTests,
            services.ProtectDataDirectoriesForTests);
        _discovery = new TargetDiscovery(services.SystemEnvironment, Text);
        // Lazy so that the operator lookup runs only when a history entry is first written, and at
        // most once for the engine's lifetime.
        _operator = new Lazy<string>(() =>
            string.IsNullOrWhiteSpace(Options.OperatorName)
                ? _services.SystemEnvironment.CurrentOperator
                : Options.OperatorName.Trim());
    }

    /// <summary>Gets the configuration the engine operates with.</summary>
    public UpdateManagerOptions Options { get; }

    /// <summary>Gets the path of the DISM log (<c>dism.log</c>) inside the engine's data folder, or <see langword="null" /> when the log folder is not trusted.</summary>
    public string? DismLogFilePath
    {
        // The log folder is checked on every read, so the path can switch between a value and null
        // while the engine lives.
        get
        {
            string logs = DataDirectories.Logs(_dataRoot);
            bool protect = DataDirectories.RequiresProtection(_services.ProtectDataDirectoriesForTests);
            return DataDirectories.IsTrustedExisting(logs, _services.TrustedBaseForTests, protect)
                ? Path.Combine(logs, "dism.log")
                : null;
        }
    }

    /// <summary>Gets the path of the component based servicing log (<c>Logs\CBS\CBS.log</c>).</summary>
    public string CbsLogFilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Windows, Environment.SpecialFolderOption.DoNotVerify),
        "Logs", "CBS", "CBS.log");

    /// <summary>Determines the capabilities the host has where the engine is running.</summary>
    /// <returns>The environment description. Never throws for an untrusted data folder; that is a capability.</returns>
    public EngineEnvironment GetEnvironment()
    {
        ThrowIfDisposed();
        ISystemEnvironment system = _services.SystemEnvironment;
        bool winPE = system.IsWindowsPE;
        bool elevated = system.IsElevated;

        OsVersionInfo? live = null;
        // Under Windows PE the live version is not read and stays null, as does Windows Update
        // availability.
        if (!winPE)
        {
            try
            {
                live = system.GetLiveOsVersion();
            }
            catch (Exception ex)
            {
                // A failed version read is only logged, so the environment report is still
                // returned with LiveOs left null.
                Logging.Internals.Log?.Warning(ex, "The version of the running Windows could not be read");
            }
        }

        // The data root is passed both as the folder to create and as its root.
        bool directoryReady = DataDirectories.TryEnsure(
            _dataRoot,
            _dataRoot,
            _services.TrustedBaseForTests,
            DataDirectories.RequiresProtection(_services.ProtectDataDirectoriesForTests));
        // An untrusted data folder is reported through IsDataDirectoryTrusted rather than thrown,
        // so callers can still read the other capabilities.
        if (!directoryReady)
            Logging.Internals.Log?.Warning(
                "The data folder {0} is not trusted; the history is disabled.",
                _dataRoot);

        bool updateAvailable = false;
        if (!winPE)
            try
            {
                updateAvailable = !system.IsServiceDisabled(WindowsUpdateServiceName);
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Warning(ex, "The start type of the Windows Update service could not be read");
                updateAvailable = true;
            }

        return new EngineEnvironment
        {
            IsElevated = elevated,
            IsWindowsPE = winPE,
            LiveOs = live,
            DataDirectory = _dataRoot,
            IsDataDirectoryTrusted = directoryReady,
            HistoryIsVolatile = winPE,
            WindowsUpdateAvailable = updateAvailable
        };
    }

    /// <summary>Reads the restart state of the running Windows.</summary>
    /// <returns>The state; under Windows PE the request is rejected as not supported.</returns>
    public EngineResult<LiveRestartState> GetLiveRestartState()
    {
        ThrowIfDisposed();
        // The Windows PE check happens inside Run, so a throwing restart reader still comes back
        // as a failed result instead of an exception.
        return Run("GetLiveRestartState", stopwatch => _services.SystemEnvironment.IsWindowsPE
            ? EngineResult<LiveRestartState>.Rejected(OperationOutcome.NotSupported, stopwatch.Elapsed,
                Text("Target_Unavailable"))
            : EngineResult<LiveRestartState>.Succeeded(
                RestartStateReader.Read(_services.SystemEnvironment), stopwatch.Elapsed, null));
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // The exchange makes Dispose idempotent and thread-safe: only the first caller releases
        // the Windows Update objects.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;
        DisposeWindowsUpdate();
        Logging.Internals.Log?.Debug("UpdateManagerEngine disposed.");
    }

    internal string Text(string key, params object[] args)
    {
        // Tokens are resolved in both the English text and the localized one, so a host
        // translation may also use #APPNAME# and #COMPANY#.
        string english = ResolveTokens(EngineTextCatalog.Get(key));
        string template;
        try
        {
            // A host that returns null falls back to English; a host that throws is logged and
            // English is used.
            template = ResolveTokens(_callbacks.Localize(key, english) ?? english);
        }
        catch (Exception ex)
        {
            Logging.Internals.Log?.Warning(ex, "Localizing {0} failed; English used", key);
            template = english;
        }

        // Without arguments the template is returned unformatted, so literal braces in it are kept
        // as they are.
        if (args.Length == 0)
            return template;

        try
        {
            return string.Format(CultureInfo.CurrentCulture, template, args);
        }
        catch (FormatException ex)
        {
            // A localized template must never destroy progress reporting.
            Logging.Internals.Log?.Warning(ex, "The text {0} has invalid placeholders; English used", key);
            // The English template is tried with the same arguments; if it is also malformed, the
            // raw English text is returned without arguments.
            try
            {
                return string.Format(CultureInfo.CurrentCulture, english, args);
            }
            catch (FormatException)
            {
                return english;
            }
        }
    }

    private string ResolveTokens(string text)
        => text.Replace("#APPNAME#", Options.ProductName, StringComparison.Ordinal)
            .Replace("#COMPANY#", CompanyName, StringComparison.Ordinal);

    /// <summary>
    ///     Runs an operation body and converts every unexpected exception into a <see cref="EngineResult{T}" />
    ///     carrying the failure. Rejections are returned by the body itself.
    /// </summary>
    private EngineResult<T> Run<T>(
        string operationName,
        Func<Stopwatch, EngineResult<T>> body,
        bool windowsUpdate = false,
        bool traceExceptions = true)
    {
        // The stopwatch is passed to the body so that its results carry the duration up to the
        // moment they are created.
        var stopwatch = Stopwatch.StartNew();
        try
        {
            return body(stopwatch);
        }
        catch (OperationCanceledException)
        {
            Logging.Internals.Log?.Info($"{operationName}: cancelled after {stopwatch.Elapsed}.");
            return EngineResult<T>.Cancelled(stopwatch.Elapsed);
        }
        catch (Exception ex)
        {
            // Without tracing, the exception text stays out of the log and the status callback;
            // the result still carries the exception.
            string message = DescribeFailure(ex, windowsUpdate);
            ReportFailure(operationName, message, null, traceExceptions ? ex : null, GetErrorCode(ex, windowsUpdate));
            return EngineResult<T>.Failed(stopwatch.Elapsed, message, ex, GetErrorCode(ex, windowsUpdate));
        }
    }

    private EngineResult Run(
        string operationName,
        Func<Stopwatch, EngineResult> body,
        bool windowsUpdate = false)
    {
        var stopwatch = Stopwatch.StartNew();
        try
        {
            return body(stopwatch);
        }
        catch (OperationCanceledException)
        {
            Logging.Internals.Log?.Info($"{operationName}: cancelled after {stopwatch.Elapsed}.");
            return EngineResult.Cancelled(stopwatch.Elapsed);
        }
        catch (Exception ex)
        {
            string message = ReportFailure(operationName, ex, windowsUpdate);
            return EngineResult.Failed(stopwatch.Elapsed, message, ex, GetErrorCode(ex, windowsUpdate));
        }
    }

    /// <summary>
    ///     Runs a batch body like <see cref="Run(string, Func{Stopwatch, EngineResult}, bool)" /> but returns an
    ///     escaping cancellation or failure as a batch that was not started.
    /// </summary>
    private BatchResult RunBatch(
        string operationName,
        OperationType operation,
        UpdateTarget? target,
        Func<Stopwatch, BatchResult> body,
        bool windowsUpdate = false)
    {
        // Same handling as Run, but an escaping exception is returned as a batch that was not
        // started, with the operation and target attached.
        var stopwatch = Stopwatch.StartNew();
        try
        {
            return body(stopwatch);
        }
        catch (OperationCanceledException)
        {
            Logging.Internals.Log?.Info($"{operationName}: cancelled after {stopwatch.Elapsed}.");
            return BatchResult.NotStarted(operation, target, OperationOutcome.Cancelled,
                Text("Operation_Cancelled"), stopwatch.Elapsed, null, null);
        }
        catch (Exception ex)
        {
            string message = ReportFailure(operationName, ex, windowsUpdate);
            return BatchResult.NotStarted(operation, target, OperationOutcome.Failed, message,
                stopwatch.Elapsed, ex, GetErrorCode(ex, windowsUpdate));
        }
    }

    /// <summary>
    ///     Logs an escaping failure, notifies the host (<c>OnStatusTextChanged</c> with the details,
    ///     <c>OnError</c>) and returns the localized summary that rides to the caller in the <see cref="EngineResult" />
    ///     instead of being thrown.
    /// </summary>
    /// <param name="operationName">The public operation name, e.g. "InstallSolution".</param>
    /// <param name="ex">The escaping failure.</param>
    /// <param name="windowsUpdate">Whether Windows Update Agent error codes are possible (Update Manager operations).</param>
    private string ReportFailure(string operationName, Exception ex, bool windowsUpdate)
    {
        string message = DescribeFailure(ex, windowsUpdate);
        ReportFailure(operationName, message, null, ex, GetErrorCode(ex, windowsUpdate));
        return message;
    }

    /// <summary>
    ///     Core of the failure reporting: writes the failure to the log and notifies the host
    ///     (<c>OnStatusTextChanged</c> with the exception details, <c>OnError</c> with the caller facing summary).
    /// </summary>
    /// <param name="operationName">The public operation name, e.g. "InstallSolution".</param>
    /// <param name="message">The localized message for the host.</param>
    /// <param name="englishMessage">
    ///     The English message appended to the log entry; <see langword="null" /> or empty appends nothing.
    /// </param>
    /// <param name="exception">The escaping exception, if any.</param>
    /// <param name="errorCode">The error code, if any.</param>
    private void ReportFailure(
        string operationName,
        string message,
        string? englishMessage,
        Exception? exception = null,
        int? errorCode = null)
    {
        // The code is formatted through the text catalog so that the log shows the same code form
        // as the host messages.
        string code = errorCode.HasValue ? " (" + EngineTextCatalog.FormatErrorCode(errorCode.Value) + ")" : string.Empty;
        string english = string.IsNullOrEmpty(englishMessage) ? string.Empty : ": " + englishMessage;
        if (exception is null)
            Logging.Internals.Log?.Error(operationName + " failed" + code + english);
        else
            Logging.Internals.Log?.Error(exception, operationName + " failed" + code + english);

        // The full exception text can hold internal details, so it goes only to the status
        // callback; OnError gets the short localized message.
        if (exception is not null)
        {
            // The technical details go to the status text, the summary to the error callback.
            InvokeCallback(() => _callbacks.OnStatusTextChanged(exception.ToString()), "OnStatusTextChanged");
        }

        // Every callback goes through InvokeCallback, so a throwing host cannot replace the
        // operation's outcome with its own exception.
        InvokeCallback(() => _callbacks.OnError(message, Text("Error_Title")), "OnError");
    }

    /// <summary>Reports a condition that stops an operation without being an exception and returns it as a failed result.</summary>
    private EngineResult<T> Fail<T>(
        string operation,
        Stopwatch stopwatch,
        string textKey,
        object[]? args = null,
        Exception? exception = null,
        int? errorCode = null)
    {
        args ??= [];
        // The host gets the localized message while the log gets the English one, so the log stays
        // readable whatever language the host uses.
        string message = Text(textKey, args);
        ReportFailure(operation, message,
            ServicingScope.EnglishText(textKey, args), exception, errorCode);
        return EngineResult<T>.Failed(stopwatch.Elapsed, message, exception, errorCode);
    }

    /// <summary>Reports a condition that stops an operation without being an exception and returns it as a failed result.</summary>
    private EngineResult Fail(
        string operation,
        Stopwatch stopwatch,
        string textKey,
        object[]? args = null,
        Exception? exception = null,
        int? errorCode = null)
    {
        args ??= [];
        string message = Text(textKey, args);
        ReportFailure(operation, message,
            ServicingScope.EnglishText(textKey, args), exception, errorCode);
        return EngineResult.Failed(stopwatch.Elapsed, message, exception, errorCode);
    }

    /// <summary>
    /// Rejections are logged at Info level and never reach the host's error callback.
    /// </summary>
    private static EngineResult<T> Reject<T>(
        string operation,
        Stopwatch stopwatch,
        OperationOutcome outcome,
        string message)
    {
        Logging.Internals.Log?.Info($"{operation}: {outcome}.");
        return EngineResult<T>.Rejected(outcome, stopwatch.Elapsed, message);
    }

    private static EngineResult Reject(
        string operation,
        Stopwatch stopwatch,
        OperationOutcome outcome,
        string message)
    {
        Logging.Internals.Log?.Info($"{operation}: {outcome}.");
        return EngineResult.Rejected(outcome, stopwatch.Elapsed, message);
    }

    private EngineResult<T> FromScopeFailure<T>(string operation, Stopwatch stopwatch, EngineResult failure)
    {
        ReportScopeFailure(operation, failure);
        return EngineResult<T>.FromFailure(failure, stopwatch.Elapsed);
    }

    private EngineResult FromScopeFailure(string operation, Stopwatch stopwatch, EngineResult failure)
    {
        ReportScopeFailure(operation, failure);
        return failure.WithDuration(stopwatch.Elapsed);
    }

    /// <summary>
    ///     Host notification for a scope resolution failure: a genuinely failed scope is reported like any other
    ///     failure, any other outcome only reaches the log.
    /// </summary>
    private void ReportScopeFailure(string operationName, EngineResult failure)
    {
        // Only a Failed scope outcome reaches OnError; outcomes such as cancellation or not
        // supported are only logged.
        if (failure.Outcome == OperationOutcome.Failed)
            ReportFailure(operationName, failure.ErrorMessage ?? Text("OperationFailed"), null,
                failure.Exception, failure.ErrorCode);
        else
            Logging.Internals.Log?.Info($"{operationName}: {failure.Outcome}.");
    }

    /// <summary>Opens a DISM host scope without a target.</summary>
    private EngineResult<DismHostScope> OpenHostScope(
        CancellationToken cancellationToken,
        TimeSpan? lockTimeout = null)
        => DismHostScope.Open(
            _services,
            Options,
            cancellationToken,
            lockTimeout,
            heldLock: null,
            text: Text);

    /// <summary>
    ///     Opens the servicing scope of a resolved target with the access the operation requires.
    /// </summary>
    /// <param name="target">The resolved target.</param>
    /// <param name="access">The access the operation requires.</param>
    /// <param name="cancellationToken">Interrupts waiting for the lock.</param>
    /// <param name="heldLock">An already held servicing lock for the target, if any.</param>
    private EngineResult<ServicingScope> OpenServicingScope(
        UpdateTarget target,
        ServicingAccess access,
        CancellationToken cancellationToken,
        IDisposable? heldLock = null)
        => ServicingScope.Open(
            _services,
            Options,
            target,
            access,
            cancellationToken,
            heldLock,
            Text);

    /// <summary>Raises <c>OnProgressChanged</c> with a clamped fraction (non finite to 0).</summary>
    private void RaiseProgress(double fraction)
    {
        // NaN or infinity becomes 0 and other values are clamped to 0..1; for example 1.7 becomes
        // 1 and -0.2 becomes 0.
        double safe = double.IsFinite(fraction) ? Math.Clamp(fraction, 0d, 1d) : 0d;
        InvokeCallback(() => _callbacks.OnProgressChanged(safe), nameof(IUpdateManagerCallbacks.OnProgressChanged));
    }

    /// <summary>Raises <c>OnStepChanged</c>.</summary>
    private void RaiseStepChanged(int current, int total, string description)
        => InvokeCallback(() => _callbacks.OnStepChanged(current, total, description),
            nameof(IUpdateManagerCallbacks.OnStepChanged));

    /// <summary>Raises <c>OnItemStarted</c>.</summary>
    private void RaiseItemStarted(string item)
        => InvokeCallback(() => _callbacks.OnItemStarted(item),
            nameof(IUpdateManagerCallbacks.OnItemStarted));

    /// <summary>Raises <c>OnItemCompleted</c> with the outcome of an ended item.</summary>
    private void RaiseItemCompleted(OperationItemResult result)
        => InvokeCallback(() => _callbacks.OnItemCompleted(result),
            nameof(IUpdateManagerCallbacks.OnItemCompleted));

    /// <summary>Creates the progress aggregator for a batch of <paramref name="total" /> items.</summary>
    private BatchProgress CreateBatchProgress(int total)
        => new(RaiseProgress, total);

    /// <summary>Trimmed configured operator, or the current operator of the system environment.</summary>
    /// <remarks>
    ///     Resolved at most once per engine, so a slow account lookup cannot stall every write operation.
    /// </remarks>
    private string OperatorName => _operator.Value;

    /// <summary>Creates a history entry for one item of an operation batch on a target.</summary>
    private OperationHistoryEntry NewHistoryEntry(
        UpdateTarget target,
        string batchId,
        OperationType operation,
        ItemOutcome outcome,
        string? item)
        => new()
        {
            EntryId = Guid.NewGuid(),
            BatchId = batchId,
            TimestampUtc = _services.Time.GetUtcNow(),
            Operation = operation,
            Outcome = outcome,
            TargetKey = target.Key,
            TargetKind = target.Kind,
            TargetDisplayPath = target.DisplayPath,
            Operator = OperatorName,
            Host = Options.HostName,
            ProductVersion = string.IsNullOrWhiteSpace(Options.ProductVersion)
                ? null
                : Options.ProductVersion,
            Item = item
        };

    /// <summary>Appends history entries of one target, reporting but never throwing the write failure.</summary>
    /// <returns>Whether the history was updated.</returns>
    private bool RecordHistory(UpdateTarget target, params OperationHistoryEntry[] entries)
    {
        // Only ArgumentException is caught here; other exceptions from the store pass on to the
        // enclosing Run.
        try
        {
            return _history.Append(HistoryTargetRecord.From(target), entries);
        }
        catch (ArgumentException ex)
        {
            Logging.Internals.Log?.Warning(ex, "History entries for target {0} not recorded", target.Key);
            return false;
        }
    }

    /// <summary>Maps a failure to a short localized summary without internal terms.</summary>
    private string DescribeFailure(Exception ex, bool windowsUpdate = false)
    {
        // The DISM session and access failures are checked before any error code, so their fixed
        // messages win even when a code is present.
        if (ex is DismInitializationException)
            return Text("Servicing_DismInitFailed");

        if (ex is DismSessionException)
            return Text("Target_SessionFailed");

        if (ex is UnauthorizedAccessException)
            return Text("Servicing_AccessDenied");

        int? code = GetErrorCode(ex, windowsUpdate);
        if (code is not { } errorCode)
            return Text("OperationFailed");

        // Update operations: the WUA error codes first (their numbers would otherwise fall through to DISM).
        if (windowsUpdate || WuaErrors.IsWindowsUpdateCode(errorCode))
        {
            WuaErrorText? wuaText = WuaErrors.Describe(errorCode);
            return wuaText is { } T
                ? Text(T.TextKey, [.. T.Arguments])
                : Text("OperationFailed");
        }

        DismErrorMapping mapping = DismErrors.Describe(errorCode);
        return Text(mapping.TextKey, [.. mapping.TextArguments]);
    }

    /// <summary>
    /// For Windows Update operations a WUA code takes precedence and a DISM code is only the
    /// fallback.
    /// </summary>
    private static int? GetErrorCode(Exception ex, bool windowsUpdate)
        => windowsUpdate
            ? WuaErrors.TryGetErrorCode(ex) ?? DismErrors.TryGetErrorCode(ex)
            : DismErrors.TryGetErrorCode(ex);

    /// <summary>Invokes a host callback, isolating a host callback exception from the operation's outcome.</summary>
    private static void InvokeCallback(Action callback, string name)
    {
        try
        {
            callback();
        }
        catch (Exception ex)
        {
            Logging.Internals.Log?.Warning(ex, "The host callback {0} failed", name);
        }
    }

    private Task<T> RunOnWorker<T>(Func<T> operation)
    {
        ThrowIfDisposed();
        // LongRunning keeps long blocking servicing calls off the shared thread pool, and
        // CancellationToken.None makes sure the task always starts, so cancellation is left to the
        // operation itself.
        return Task.Factory.StartNew(
            operation,
            CancellationToken.None,
            TaskCreationOptions.DenyChildAttach | TaskCreationOptions.LongRunning,
            TaskScheduler.Default);
    }

    /// <summary>
    ///     Normalizes a target to its canonical identity: an offline Windows root with the formatted root path and
    ///     the current volume id, a mounted image with formatted mount and image file paths, an image file with its
    ///     formatted path.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="target" /> is <see langword="null" />.</exception>
    internal UpdateTarget NormalizeTarget(UpdateTarget target)
    {
        ArgumentNullException.ThrowIfNull(target);
        switch (target)
        {
            case OfflineWindowsTarget offline:
                // A root that cannot be normalized keeps its original text, so the operation's own
                // validation can report it.
                string normalizedRoot = TargetKeys.TryNormalizeRootPath(
                    TargetKeys.StripDevicePrefix(offline.RootPath),
                    out string formatted)
                    ? formatted
                    : offline.RootPath;
                string? normalizedVolume = TargetKeys.NormalizeVolumeId(offline.VolumeId);
                // The volume id is read at the root path that has already been normalized.
                string? liveVolume = TargetKeys.NormalizeVolumeId(
                    _services.SystemEnvironment.GetVolumeId(normalizedRoot));
                // A changed volume is only logged; the current volume still takes over the key.
                if (normalizedVolume is not null && liveVolume is not null
                    && !string.Equals(normalizedVolume, liveVolume, StringComparison.Ordinal))
                    Logging.Internals.Log?.Info(
                        $"Target {normalizedRoot}: the volume changed ({normalizedVolume} -> {liveVolume}); the current volume decides the key.");
                return offline with
                {
                    RootPath = normalizedRoot,
                    // A volume at the folder decides the key, otherwise the captured description is kept.
                    VolumeId = liveVolume ?? normalizedVolume
                };
            case MountedImageTarget mounted:
                return mounted with
                {
                    MountPath = ImageMountRegistry.NormalizePath(mounted.MountPath),
                    ImageFilePath = NormalizeImageFilePath(mounted.ImageFilePath)
                };
            case ImageFileTarget imageFile:
                // Unlike the mounted case, the image file path falls back to the original value
                // when normalizing gives null, for example for a blank path.
                return imageFile with
                {
                    ImageFilePath = NormalizeImageFilePath(imageFile.ImageFilePath)
                        ?? imageFile.ImageFilePath
                };
            // Other target kinds are returned unchanged.
            default:
                return target;
        }
    }

    /// <summary>Formats an image file path, leaving an unparsable path unchanged (the operation's validation reports it).</summary>
    private static string? NormalizeImageFilePath(string? imageFilePath)
        => string.IsNullOrWhiteSpace(imageFilePath)
            ? imageFilePath
            : TargetKeys.TryNormalizeFilePath(
                TargetKeys.StripDevicePrefix(imageFilePath),
                out string normalized)
                ? normalized
                : imageFilePath;

    /// <summary>Throws after disposal.</summary>
    private void ThrowIfDisposed()
        => ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);

    /// <summary>Rejects an unmounted image file as a servicing target.</summary>
    private static void ThrowIfImageFile(UpdateTarget target,
        [System.Runtime.CompilerServices.CallerArgumentExpression(nameof(target))] string parameterName = "")
    {
        ArgumentNullException.ThrowIfNull(target, parameterName);
        if (target is ImageFileTarget)
            throw new ArgumentException(
                "An image file must be mounted with MountImage before it can be serviced.",
                parameterName);
    }

    /// <summary>Reads the operation history of a target.</summary>
    /// <param name="target">The target whose history is read.</param>
    /// <param name="query">Optional filter; <c>MaxEntries</c> must be at least 1 when set.</param>
    /// <returns>The history view, with a warning when the history store was damaged.</returns>
    public EngineResult<HistoryView> GetHistory(UpdateTarget target, HistoryQuery? query = null)
    {
        ArgumentNullException.ThrowIfNull(target);
        // The query is checked before the disposal check, so an invalid argument throws even on a
        // disposed engine.
        if (query?.MaxEntries is < 1)
            throw new ArgumentOutOfRangeException(nameof(query), query.MaxEntries, "MaxEntries must be at least 1.");
        ThrowIfDisposed();
        return Run("GetHistory", stopwatch =>
        {
            // The target is normalized before the history lookup, so different spellings of the
            // same path share one history key.
            UpdateTarget resolved = ResolveHistoryTarget(NormalizeTarget(target));
            HistoryView view = _history.Query(resolved.Key, query);
            return EngineResult<HistoryView>.Succeeded(view, stopwatch.Elapsed,
                HistoryWarning(view.Status, view.CorruptCopyPath));
        });
    }
}
