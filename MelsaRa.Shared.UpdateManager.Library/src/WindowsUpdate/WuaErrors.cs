namespace MelsaRa.Shared.UpdateManager.Library.WindowsUpdate;

/// <summary>
/// A language-neutral text key and the arguments that fill it.
/// </summary>
internal readonly record struct WuaErrorText(string TextKey, IReadOnlyList<string> Arguments);

/// <summary>
/// Maps Windows Update Agent failures to the language-neutral texts shared with
/// the CBS and DISM-servicing domains.
/// </summary>
internal static class WuaErrors
{
    /// <summary>The Windows Update Client facility.</summary>
    private const int WindowsUpdateFacility = 36;

    // ---------------------------------------------------------------------------
    // Per-update result codes (IUpdateResult.Exception.Code, HResult)
    // ---------------------------------------------------------------------------

    // Windows Update defines its failure codes as HRESULTs even though they
    // travel in result codes, hence they are exposed as HRESULT-shaped values.

    /// <summary>The operation succeeded, but a restart is needed to finish it.</summary>
    internal const int RebootRequired = 0x00240005;

    /// <summary>The Windows Update service is not available.</summary>
    internal const int NoService = unchecked((int)0x80240001);

    /// <summary>The operation was cancelled.</summary>
    internal const int CallCancelled = unchecked((int)0x8024000B);

    /// <summary>Another installation is already in progress.</summary>
    internal const int InstallNotAllowed = unchecked((int)0x80240016);

    /// <summary>The update does not apply to this system.</summary>
    internal const int NotApplicable = unchecked((int)0x80240017);

    /// <summary>The Windows Update service is shutting down.</summary>
    internal const int ServiceStop = unchecked((int)0x8024001E);

    /// <summary>The operation needs an interactive user.</summary>
    internal const int NoInteractiveUser = unchecked((int)0x80240020);

    /// <summary>Every part of an operation failed.</summary>
    internal const int AllUpdatesFailed = unchecked((int)0x80240022);

    /// <summary>A license agreement was declined.</summary>
    internal const int EulasDeclined = unchecked((int)0x80240023);

    /// <summary>There is nothing to do.</summary>
    internal const int NoUpdate = unchecked((int)0x80240024);

    /// <summary>Uninstallation is not supported for the update.</summary>
    internal const int UninstallNotAllowed = unchecked((int)0x80240028);

    /// <summary>An operation was rejected because the agent is disabled.</summary>
    internal const int Disabled = unchecked((int)0x8024002E);

    /// <summary>A criteria string could not be parsed.</summary>
    internal const int InvalidCriteria = unchecked((int)0x80240032);

    /// <summary>Writing a per-machine update requires elevation.</summary>
    internal const int PerMachineUpdateAccessDenied = unchecked((int)0x80240044);

    /// <summary>Windows is being set up (OOBE or upgrade).</summary>
    internal const int SetupInProgress = unchecked((int)0x8024004A);

    /// <summary>Automatic updates are not configured on this system.</summary>
    internal const int AutomaticUpdatesNoService = unchecked((int)0x8024A000);

    /// <summary>A restart is in progress.</summary>
    internal const int RebootInProgress = unchecked((int)0x8024A007);

    /// <summary>
    /// The package itself reported a non-zero exit code.
    /// </summary>
    internal const int InstallerFailure = unchecked((int)0x8024200B);

    /// <summary>A download was not complete; it must resume.</summary>
    internal const int NeedAnotherDownload = unchecked((int)0x8024200D);

    /// <summary>An update could not be downloaded.</summary>
    internal const int NotDownloaded = unchecked((int)0x80246007);

    /// <summary>The download transfer service is unavailable.</summary>
    internal const int FailToConnectToBits = unchecked((int)0x80246008);

    /// <summary>The update content server is unavailable (HTTP).</summary>
    internal const int HttpServiceUnavailable = unchecked((int)0x80244022);

    /// <summary>The update content server name could not be resolved.</summary>
    internal const int NameNotResolved = unchecked((int)0x8024402C);

    // ---------------------------------------------------------------------------
    // Session / collection codes (surface as COMException.HResult)
    // ---------------------------------------------------------------------------

    /// <summary>An HTTP endpoint could not be reached.</summary>
    internal const int EndpointUnreachable = unchecked((int)0x80240438);

    /// <summary>A connection timed out.</summary>
    internal const int InternetTimeout = unchecked((int)0x80072EE2);

    /// <summary>A host name could not be resolved.</summary>
    internal const int InternetNameNotResolved = unchecked((int)0x80072EE7);

    /// <summary>The Windows Update service is disabled.</summary>
    internal const int ServiceDisabled = unchecked((int)0x80070422);

    /// <summary>
    /// No connection to the server could be made.
    /// </summary>
    internal const int InternetCannotConnect = unchecked((int)0x80072EFD);

    /// <summary>
    /// The connection to the server was ended abnormally.
    /// </summary>
    internal const int InternetConnectionAborted = unchecked((int)0x80072EFE);

    /// <summary>An unexpected failure inside the agent.</summary>
    internal const int Unexpected = unchecked((int)0x80240FFF);

    /// <summary>Access is denied.</summary>
    private const int AccessDenied = unchecked((int)0x80070005);

    /// <summary>A parameter was not valid.</summary>
    private const int InvalidArgument = unchecked((int)0x80070057);

    /// <summary>The RPC server is unavailable.</summary>
    private const int RpcServerUnavailable = unchecked((int)0x800706BA);

    /// <summary>An error occurred in the remote procedure call (RPC).</summary>
    private const int RpcCallFailed = unchecked((int)0x800706BE);

    /// <summary>The remote procedure call failed and did not execute.</summary>
    private const int RpcCallFailedDoNotExecute = unchecked((int)0x800706BF);

    /// <summary>The object has disconnected from its clients.</summary>
    private const int ObjectDisconnected = unchecked((int)0x80010108);

    /// <summary>The client is not connected to the server.</summary>
    private const int ObjectNotConnected = unchecked((int)0x800401FD);

    /// <summary>
    /// The text for a failure code, or null when the code is not a failure.
    /// Codes without a text of their own fall back to a generic one.
    /// </summary>
    internal static WuaErrorText? Describe(int errorCode)
    {
        // Non-negative codes carry no failure, RebootRequired among them, because its severity bit
        // is clear. A negative HRESULT is a failure, so a success that needs a restart gets no
        // text here.
        if (errorCode >= 0)
        {
            return null;
        }

        // Several agent codes share one key on purpose. All the HTTP, name resolution and WinINet
        // connection codes become "Wu_NoConnection", and AutomaticUpdatesNoService reuses
        // "Wu_ServiceUnavailable". So a new code only needs a key of its own when the reader would
        // act differently on it.
        string? key = errorCode switch
        {
            NoService => "Wu_ServiceUnavailable",
            CallCancelled => "Operation_Cancelled",
            InstallNotAllowed => "Wu_InstallerBusy",
            NotApplicable => "Wu_NotApplicable",
            ServiceStop => "Wu_ServiceStopping",
            NoInteractiveUser => "Wu_NeedsInteractiveUser",
            AllUpdatesFailed => "Wu_AllFailed",
            EulasDeclined => "Wu_LicenseDeclined",
            NoUpdate => "Wu_NothingToInstall",
            UninstallNotAllowed => "Wu_UninstallNotAllowed",
            Disabled => "Wu_DisabledByPolicy",
            InvalidCriteria => "Wu_InvalidCriteria",
            PerMachineUpdateAccessDenied => "Servicing_AccessDenied",
            SetupInProgress => "Wu_SetupInProgress",
            RebootInProgress => "Wu_RestartInProgress",
            InstallerFailure => "Wu_InstallerFailed",
            NeedAnotherDownload => "Wu_NeedsAnotherDownload",
            NotDownloaded => "Wu_NotDownloaded",
            FailToConnectToBits => "Wu_BitsUnavailable",
            HttpServiceUnavailable or NameNotResolved or EndpointUnreachable => "Wu_NoConnection",
            InternetTimeout or InternetNameNotResolved or InternetCannotConnect
                or InternetConnectionAborted => "Wu_NoConnection",
            ServiceDisabled => "Wu_ServiceDisabled",
            AutomaticUpdatesNoService => "Wu_ServiceUnavailable",
            _ => null,
        };

        // An unmapped failure is never dropped. It gets the generic key with the formatted code as
        // its only argument, so every negative input yields a text and null comes back only for
        // non-failures.
        return key is not null
            ? new WuaErrorText(key, [])
            : new WuaErrorText("Wu_Failed", [EngineTextCatalog.FormatErrorCode(errorCode)]);
    }

    /// <summary>
    /// True when the code comes from the Windows Update Client rather than
    /// from the installer underneath it.
    /// </summary>
    internal static bool IsWindowsUpdateCode(int errorCode)
        => ((errorCode >> 16) & 0x1FFF) == WindowsUpdateFacility;

    /// <summary>
    /// True when a per-update failure makes the whole batch pointless to
    /// continue.
    /// </summary>
    /// <remarks>
    /// An agent or service that is disabled, stopping or unavailable, an
    /// access denial, another installation, setup or restart in progress, and
    /// a lost connection between the agent and its service fail every
    /// remaining update alike.
    /// </remarks>
    internal static bool IsFatalForBatch(int errorCode)
        => errorCode is Disabled or AccessDenied or ServiceStop or NoService or ServiceDisabled
            || errorCode is PerMachineUpdateAccessDenied or InstallNotAllowed or SetupInProgress
            || errorCode is RebootInProgress or AutomaticUpdatesNoService
            || IsAgentDisconnected(errorCode);

    /// <summary>
    /// True when the error says the agent's connection to its service is gone.
    /// </summary>
    internal static bool IsAgentDisconnected(int errorCode)
        => errorCode is ObjectDisconnected or ObjectNotConnected or
            RpcServerUnavailable or RpcCallFailed or RpcCallFailedDoNotExecute;

    /// <summary>
    /// The error code behind an exception raised while driving the agent.
    /// </summary>
    /// <remarks>
    /// A COM error anywhere in the chain of inner exceptions wins. Otherwise
    /// an access denial, an invalid cast, a detached COM object, an
    /// out-of-memory condition or an invalid-argument error supplies its
    /// <c>HResult</c>; anything else yields null.
    /// </remarks>
    internal static int? TryGetErrorCode(Exception exception)
    {
        // The first pass walks the whole inner chain looking only for a COM error. A COMException
        // buried under a wrapper therefore beats a managed exception nearer the top.
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            if (current is System.Runtime.InteropServices.COMException comException)
            {
                return comException.HResult;
            }
        }

        // This second pass runs only when no COM error exists anywhere in the chain. The first
        // matching managed exception, from the outside inward, supplies its HResult.
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            // An ArgumentException counts only when its HResult is exactly E_INVALIDARG.
            // Subclasses such as ArgumentNullException carry their own HResult and fall through to
            // null.
            if (current is UnauthorizedAccessException
                or InvalidCastException
                or System.Runtime.InteropServices.InvalidComObjectException
                or OutOfMemoryException
                || (current is ArgumentException && current.HResult == WuaErrors.InvalidArgument))
            {
                return current.HResult;
            }
        }

        // Null means the exception carries no code worth reporting. Callers must handle it rather
        // than treat it as success or as zero.
        return null;
    }
}
