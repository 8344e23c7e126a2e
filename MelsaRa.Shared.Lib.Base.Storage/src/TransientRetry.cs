using System.Net;
using System.Net.Http;
using System.Net.Sockets;

namespace MelsaRa.Shared.Lib.Base.Storage;

/// <summary>
/// Retries a request that failed on the wire rather than in the store — the dropped
/// connection a long sync eventually meets. The two work kinds are not
/// uniformly safe to repeat, so the caller chooses whether to: every state-reading
/// request (a read, a probe, a tree) is side-effect-free, while an upload or a move may
/// have already landed its write without a reply. <c>cancellationToken</c>
/// is the caller's host token, deliberately <i>not</i> the retried operation's own
/// deadline: if the whole operation shares one timeout and an attempt eats it, retrying
/// under that same <c>CancellationToken</c> would still be cancelled.
/// Shared by both clients.
/// </summary>
internal static class TransientRetry {
    /// <summary>
    /// Runs <paramref name="attempt"/>, repeating it after a transient failure, at most
    /// the endpoint's retry count: a store hiccups without being abandoned, within the
    /// ceiling a sync polls under.
    /// </summary>
    public static T Run<T>(StorageEndpoint endpoint,
                           CancellationToken cancellationToken,
                           Func<T> attempt) {
        // failures counts attempts that have already failed, so attempt runs at most
        // TransientRetries + 1 times. Zero or a negative count gives exactly one attempt, because
        // the filter below is then false from the start.
        for (var failures = 0; ; failures++) {
            try {
                // The filter runs before the stack unwinds, so a permanent error, or the last
                // allowed failure, propagates unchanged with its original stack.
                return attempt();
            } catch (Exception ex) when (failures < endpoint.TransientRetries
                                         && IsTransient(ex, cancellationToken)) {
                // After the window closed (a sync's `finally` has already run) there is
                // nothing left to retry — surface the failure rather than sleep on it.
                Wait(DelayBefore(failures, endpoint.RetryDelay), cancellationToken);
            }
        }
    }

    /// <summary>Runs a void <paramref name="attempt"/> through the shared retry loop.</summary>
    public static void Run(StorageEndpoint endpoint,
                           CancellationToken cancellationToken,
                           Action attempt) => Run(endpoint, cancellationToken, () => {
                               // The void overload reuses the generic loop. The true it returns is
                               // a placeholder and is discarded.
                               attempt();
                               return true;
                           });

    /// <summary>
    /// A failure of the connection or the exchange as opposed to a refusal — the store
    /// never saw the request, or keeps no promise about it. Used by the WebDAV and S3
    /// clients (and their <c>IsWorthResuming</c> classifiers).
    /// </summary>
    public static bool IsTransient(Exception ex, CancellationToken cancellationToken) {
        // The host is going away; retrying into a disposed process helps nobody.
        if (cancellationToken.IsCancellationRequested) return false;

        // The first matching case wins, so the order below decides the outcome whenever an
        // exception fits more than one case.
        switch (ex) {
            // A full store stays full — resending cannot help. Must lead the
            // checks below: its S3 wire code would otherwise read as a transient fault.
            case FileStoreFullException:
                return false;
            // Fossils reports an abort as its own timeout error: the upload
            // ran out of time. Retry, not resume — the next pass overwrites the file
            // whole, and the photo leaves the work queue rather than growing it.
            case FileStoreException { IsTimeout: true }:
                return true;
            // A store without an HTTP code, matched as the wire stated it; the S3 codes
            // name faults a re-sent request tends to clear — checked before the status, a
            // store may send either.
            case FileStoreException { ErrorCode:
                "RequestTimeout" or "SlowDown" or "InternalError" or "ServiceUnavailable" }:
                return true;
            // The { } pattern matches only when a status was actually received. A 429 or 503 is
            // retried, while a 403 or 404 falls through to default and is final.
            case FileStoreException { StatusCode: { } code } when
                code is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests
                       or HttpStatusCode.InternalServerError or HttpStatusCode.BadGateway
                       or HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout:
                return true;
            // The caller's own token, surfaced as a timeout — retrying would outlive it.
            case OperationCanceledException:
                // This is reached only while the caller's token is still unset, so a cancellation
                // from any other source is final here. IsWorthResuming still counts it for
                // resuming.
                return false;
            // HttpClient.Timeout surfaces exactly as a transport failure, so telling it
            // apart from a connection that simply dropped is the cancellation check's
            // job. A refused *TLS handshake* — this host's store certificate —
            // a refused authentication, a failed proxy tunnel
            // and an exceeded configuration limit are the permanent failures in the set:
            // every retry meets the same refusal again.
            case HttpRequestException { InnerException: var inner } httpError
                when !IsCancellation(inner) &&
                     httpError.HttpRequestError is not (
                    HttpRequestError.SecureConnectionError
                    or HttpRequestError.UserAuthenticationError
                    or HttpRequestError.ProxyTunnelError
                    or HttpRequestError.ConfigurationLimitExceeded):
                return true;
            // TcpClient's connect timeout (WebDAV and S3, both TcpClient-backed),
            // wrapped in an IOException by HttpClient or the S3 factory. No fault code rides
            // these.
            case IOException { InnerException: SocketException }:
                // A bare SocketException that is not wrapped in an IOException does not match this
                // case and ends up in default.
                return true;
            // Anything unlisted, including store refusals that carry no listed code or status, is
            // treated as permanent.
            default:
                return false;
        }
    }

    /// <summary>
    /// Whether a transfer that failed mid-stream can <i>continue</i> rather than restart:
    /// <see cref="IsTransient"/>, plus any cancellation, whether requested on
    /// the token or wearing an <see cref="OperationCanceledException"/> — the application
    /// hosting the library cancelling or timing out its own deadline.
    /// </summary>
    public static bool IsWorthResuming(Exception ex, CancellationToken cancellationToken) =>
        cancellationToken.IsCancellationRequested
        || IsCancellation(ex)
        || IsTransient(ex, CancellationToken.None);

    /// <summary>
    /// The pause before attempt <paramref name="failures"/>+1 — ×4 per consecutive
    /// failure, capped at an hour. Each successful attempt resets the count in the
    /// backup loop, so a hiccup every few hours stays one patient retry; only a run
    /// damned on its first request climbs toward the cap.
    /// </summary>
    public static TimeSpan DelayBefore(int failures, TimeSpan baseDelay) {
        // A zero or negative base delay makes retries back-to-back. Wait still checks the token
        // between them.
        if (baseDelay <= TimeSpan.Zero)
            return TimeSpan.Zero;
        // The exponent is capped at 8 so the power stays bounded before the hour cap applies. With
        // 2 s the delays run 2 s, 8 s, 32 s, and from failures = 6 onward 8192 s clamps to 3600 s.
        var factor = Math.Pow(4, Math.Min(failures, 8));
        // The multiplication happens in double, so a large base times 4^8 cannot overflow long
        // before the cap brings it back into range.
        return TimeSpan.FromTicks(
            (long)Math.Min(baseDelay.Ticks * factor, TimeSpan.FromHours(1).Ticks));
    }

    /// <summary>
    /// Rests between attempts, able to wear off: a cancellation is raised rather than
    /// slept through, so a retried request whose own window is closed ends the run
    /// rather than dragging it on.
    /// </summary>
    private static void Wait(TimeSpan delay, CancellationToken cancellationToken) {
        // WaitOne returns as soon as the token is cancelled. Its result is ignored because the
        // throw below reports the cancellation either way.
        if (delay > TimeSpan.Zero)
            cancellationToken.WaitHandle.WaitOne(delay);
        cancellationToken.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Walks the whole InnerException chain, so a cancellation wrapped at any depth counts. This is
    /// what separates an HttpClient timeout from a dropped connection.
    /// </summary>
    private static bool IsCancellation(Exception? ex) {
        while (ex is not null) {
            if (ex is OperationCanceledException)
                return true;
            // Only InnerException is followed, so the other members of an AggregateException are
            // never visited.
            ex = ex.InnerException;
        }
        return false;
    }
}
