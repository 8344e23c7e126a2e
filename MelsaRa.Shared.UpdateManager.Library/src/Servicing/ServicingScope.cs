using System;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.UpdateManager.Library.Results;
using MelsaRa.Shared.UpdateManager.Library.Support;
using MelsaRa.Shared.UpdateManager.Library.Targets;
using MelsaRa.Shared.WinRE.Dism;

namespace MelsaRa.Shared.UpdateManager.Library.Servicing
{
    /// <summary>The access a servicing session needs.</summary>
    internal enum ServicingAccess
    {
        /// <summary>Read-only access (listing, capability probing).</summary>
        Read,
        /// <summary>Read-write access (operations).</summary>
        Write
    }

    /// <summary>
    /// A host with a live session, scoped to one operation.
    /// </summary>
    /// <remarks>
    /// WHY a scope, not two fields: a session without its host cannot read error context,
    /// and a host without its session is unusable. Carrying both behind one disposal
    /// removes the "Dispose forgot half the pair" failure mode. Sessions are disposed
    /// before the host they borrow is released.
    /// </remarks>
    internal sealed class ServicingScope : System.IDisposable
    {
        /// <summary>The DISM error code reported when the target is the running Windows.</summary>
        private const int RunningSystemErrorCode = unchecked((int)0xC004000E);

        private readonly DismHostScope _hostScope;
        /// <summary>
        /// Set to null on dispose, which is how Session detects use after disposal.
        /// </summary>
        private IDismImageSession? _session;
        private bool _disposed;

        private ServicingScope(UpdateTarget target, DismHostScope hostScope, IDismImageSession session)
        {
            Target = target;
            _hostScope = hostScope;
            _session = session;
        }

        /// <summary>Gets the live session; object-disposed after <see cref="Dispose"/>.</summary>
        internal IDismImageSession Session => _session ?? throw new System.ObjectDisposedException(nameof(ServicingScope));

        /// <summary>Gets the host that owns the session.</summary>
        internal IDismHost Host => _disposed ? throw new System.ObjectDisposedException(nameof(ServicingScope)) : _hostScope.Host;

        /// <summary>Gets the target the session serves.</summary>
        internal UpdateTarget Target { get; }

        /// <summary>
        /// Opens the host and a session for <paramref name="target"/>, refusing the states
        /// that would be unsafe to write into.
        /// </summary>
        internal static EngineResult<ServicingScope> Open(
            EngineServices services,
            UpdateManagerOptions options,
            UpdateTarget target,
            ServicingAccess access,
            System.Threading.CancellationToken cancellationToken,
            System.IDisposable? heldLock = null,
            System.Func<string, object[], string>? text = null)
        {
            System.ArgumentNullException.ThrowIfNull(services, nameof(services));
            System.ArgumentNullException.ThrowIfNull(options, nameof(options));
            System.ArgumentNullException.ThrowIfNull(target, nameof(target));
            // Rejections need message text even when the caller supplies no localizer.
            text ??= EnglishText;

            // Every path below needs elevation, so this is checked before any target test.
            if (!services.SystemEnvironment.IsElevated)
            {
                return EngineResult<ServicingScope>.Rejected(OperationOutcome.NotElevated, System.TimeSpan.Zero, text("Servicing_NotElevated", System.Array.Empty<object>()));
            }

            switch (target)
            {
                case ImageFileTarget:
                    // A programming error, not a target state: callers must mount the file and
                    // pass the mounted target.
                    throw new System.ArgumentException("An image file must be mounted before it can be serviced.", nameof(target));
                // WinPE has no live Windows to service, so a live target there is unavailable
                // rather than unsupported.
                case LiveTarget when services.SystemEnvironment.IsWindowsPE:
                    return EngineResult<ServicingScope>.Rejected(OperationOutcome.TargetUnavailable, System.TimeSpan.Zero, text("Target_Unavailable", System.Array.Empty<object>()));
            }

            // Cheap filesystem re-checks: an offline target or mount decided by the probe
            // can be gone by the time servicing starts, and opening a session on an
            // absent path would surface as a low-level DISM error.
            if (target is MountedImageTarget mountTarget)
            {
                if (mountTarget.IsReadOnly && access == ServicingAccess.Write)
                {
                    return EngineResult<ServicingScope>.Rejected(OperationOutcome.NotSupported, System.TimeSpan.Zero, text("Image_ReadOnlyMount", System.Array.Empty<object>()));
                }
                if (mountTarget.State == MountState.NeedsRemount)
                {
                    return EngineResult<ServicingScope>.Rejected(OperationOutcome.TargetUnavailable, System.TimeSpan.Zero, text("Image_NeedsRemount", System.Array.Empty<object>()));
                }
                if (mountTarget.State == MountState.Invalid || !services.SystemEnvironment.DirectoryExists(mountTarget.MountPath))
                {
                    return EngineResult<ServicingScope>.Rejected(OperationOutcome.TargetUnavailable, System.TimeSpan.Zero, text("Target_Unavailable", System.Array.Empty<object>()));
                }
            }
            else if (target is OfflineWindowsTarget offlineTarget && !services.SystemEnvironment.DirectoryExists(offlineTarget.RootPath))
            {
                return EngineResult<ServicingScope>.Rejected(OperationOutcome.TargetUnavailable, System.TimeSpan.Zero, text("Target_Unavailable", System.Array.Empty<object>()));
            }

            // Runs after the existence checks because it needs a path that can be normalized and
            // resolved to a volume.
            if (IsRunningSystem(services.SystemEnvironment, target, text))
            {
                Internals.Log?.Info("Target {0} ({1}) is the running Windows; offline servicing refused.", target.Key, target.DisplayPath);
                return EngineResult<ServicingScope>.Rejected(OperationOutcome.NotSupported, System.TimeSpan.Zero, text("Target_RunningSystemIsLive", System.Array.Empty<object>()));
            }

            // The host scope takes or reuses the servicing lock, so everything above runs without
            // holding it.
            EngineResult<DismHostScope> hostResult = DismHostScope.Open(
                services,
                options,
                cancellationToken,
                options.ServicingLockTimeout,
                heldLock,
                text);
            if (!hostResult.Success || hostResult.Value is null)
            {
                return EngineResult<ServicingScope>.FromFailure(hostResult, System.TimeSpan.Zero);
            }
            DismHostScope hostScope = hostResult.Value;

            // Ownership of hostScope passes to the new scope only on success; every early return
            // or throw before that disposes it in the finally.
            bool transferred = false;
            try
            {
                // DISM's own listing can report a mount as read-only or unhealthy even
                // when the checks above pass.
                if (target is MountedImageTarget listed)
                {
                    EngineResult<ServicingScope>? rejected = CheckListedMount(hostScope.Host, listed, access, text);
                    if (rejected is not null)
                    {
                        return rejected;
                    }
                }

                IDismImageSession session;
                try
                {
                    // Mounted and offline targets both open an offline session on their path; any
                    // other target gets the online session.
                    session = target switch
                    {
                        OfflineWindowsTarget offline => hostScope.Host.OpenOfflineSession(
                            offline.RootPath,
                            false),
                        MountedImageTarget mounted => hostScope.Host.OpenOfflineSession(
                            mounted.MountPath,
                            false),
                        _ => hostScope.Host.OpenOnlineSession(false)
                    };
                }
                catch (DismSessionException ex)
                {
                    int? win32 = DismErrors.TryGetErrorCode(ex);
                    Internals.Log?.Error(ex, "DISM session for target {0} ({1}) could not be opened: {2}",
                        target.Key, target.DisplayPath, DismHostScope.SafeLastError(hostScope.Host));
                    // This error code means the target is the running Windows: a refusal,
                    // distinct from a target that disappeared between the probe and this session.
                    if (win32 == RunningSystemErrorCode)
                    {
                        return EngineResult<ServicingScope>.Rejected(
                            OperationOutcome.NotSupported, System.TimeSpan.Zero, text("Target_RunningSystemIsLive", System.Array.Empty<object>()), ex, win32);
                    }
                    return EngineResult<ServicingScope>.Rejected(
                        OperationOutcome.TargetUnavailable, System.TimeSpan.Zero, text("Target_SessionFailed", System.Array.Empty<object>()), ex, win32);
                }

                var scope = new ServicingScope(target, hostScope, session);
                transferred = true;
                return EngineResult<ServicingScope>.Succeeded(scope, System.TimeSpan.Zero);
            }
            finally
            {
                if (!transferred)
                {
                    hostScope.Dispose();
                }
            }
        }

        /// <summary>
        /// Decides whether the target is the Windows that runs this engine right now.
        /// </summary>
        private static bool IsRunningSystem(
            ISystemEnvironment environment,
            UpdateTarget target,
            System.Func<string, object[], string> text)
        {
            string? rootPath = target switch
            {
                OfflineWindowsTarget offline => offline.RootPath,
                MountedImageTarget mounted => mounted.MountPath,
                _ => null
            };
            // Live targets have no root path and are meant to be the running system, so they are
            // never refused here.
            if (rootPath is null || environment.IsWindowsPE)
            {
                // Inside WinPE there is no running Windows to protect.
                return false;
            }

            // A path that cannot be normalized cannot be matched against the running system, so
            // the target is not refused.
            if (!TargetKeys.TryNormalizeRootPath(rootPath, out string normalized))
            {
                return false;
            }
            string? volumeId = TargetKeys.NormalizeVolumeId(environment.GetVolumeId(normalized));
            return new TargetDiscovery(environment, text).IsRunningSystem(normalized, volumeId);
        }

        /// <summary>
        /// Returns a rejection when the image mounted at the target's path is not
        /// servicable, or <c>null</c> when it is, when it is not listed or when the
        /// listing could not say.
        /// </summary>
        private static EngineResult<ServicingScope>? CheckListedMount(
            IDismHost host,
            MountedImageTarget target,
            ServicingAccess access,
            System.Func<string, object[], string> text)
        {
            DismMountedImageInfo? mounted;
            try
            {
                // Only the first listed image with the same mount path is checked.
                mounted = System.Linq.Enumerable.FirstOrDefault(
                    host.GetMountedImages(),
                    info => ImageMountRegistry.SamePath(info.MountPath, target.MountPath));
            }
            catch (DismLayerException ex)
            {
                // The listing is advisory here: an unavailable listing falls back to the checks already made.
                Internals.Log?.Info("The mounted images could not be listed for {0}: {1}",
                    target.MountPath, ex.Message);
                return null;
            }
            if (mounted is null)
            {
                return null;
            }
            // Read access to a read-only mount is allowed; only writes are refused.
            if (mounted.MountMode == DismMountMode.ReadOnly && access == ServicingAccess.Write)
            {
                Internals.Log?.Info("Mount {0} is read-only; write refused.", target.MountPath);
                return EngineResult<ServicingScope>.Rejected(OperationOutcome.NotSupported, System.TimeSpan.Zero, text("Image_ReadOnlyMount", System.Array.Empty<object>()));
            }
            MountState state = TargetDiscovery.MapMountState(mounted.MountStatus);
            if (state == MountState.Ok)
            {
                return null;
            }
            Internals.Log?.Info("Mount {0} is {1}; servicing refused.", target.MountPath, state);
            // NeedsRemount gets its own message; every other unhealthy state is reported as
            // unavailable.
            return state == MountState.NeedsRemount
                ? EngineResult<ServicingScope>.Rejected(OperationOutcome.TargetUnavailable, System.TimeSpan.Zero, text("Image_NeedsRemount", System.Array.Empty<object>()))
                : EngineResult<ServicingScope>.Rejected(OperationOutcome.TargetUnavailable, System.TimeSpan.Zero, text("Target_Unavailable", System.Array.Empty<object>()));
        }

        /// <inheritdoc/>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            // Set first so that Host throws once disposal has begun, even if disposing the session
            // or host fails.
            _disposed = true;

            // Sessions first: a session that outlives its host is a dangling COM object.
            DismHostScope.DisposeQuietly(_session, "DISM session");
            _session = null;
            // Releases the host last, and with it any lock the host scope took.
            _hostScope.Dispose();
        }

        internal static string EnglishText(string key, object[]? args = null)
        {
            args ??= System.Array.Empty<object>();
            string format = EngineTextCatalog.Get(key)
                .Replace("#APPNAME#", new UpdateManagerOptions().ProductName, System.StringComparison.Ordinal)
                .Replace("#COMPANY#", "Contoso", System.StringComparison.Ordinal);
            // With no arguments the text is returned as it is, so braces in it are never parsed as
            // format items.
            return args.Length == 0 ? format : string.Format(System.Globalization.CultureInfo.CurrentCulture, format, args);
        }
    }
}
