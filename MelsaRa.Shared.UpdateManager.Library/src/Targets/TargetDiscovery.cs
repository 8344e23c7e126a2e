using System.Diagnostics.CodeAnalysis;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.UpdateManager.Library.Servicing;
using MelsaRa.Shared.UpdateManager.Library.Support;
using MelsaRa.Shared.WinRE.Dism;

namespace MelsaRa.Shared.UpdateManager.Library.Targets;

/// <summary>
/// Finds the Windows installations that can be serviced on the current system.
/// </summary>
/// <remarks>
/// In a normal Windows environment the running system is the live target and the other Windows
/// volumes are offline targets. Under Windows PE the registry-published system root is added.
/// </remarks>
internal sealed class TargetDiscovery
{
    /// <summary>Registry key that holds the published system root.</summary>
    internal const string PublishedTargetKey = "SYSTEM";

    /// <summary>Value name with the published Windows directory below <see cref="PublishedTargetKey"/>.</summary>
    internal const string PublishedTargetValue = "TARGET_ROOT";

    private readonly ISystemEnvironment _environment;
    private readonly Func<string, object?[], string?> _text;

    /// <summary>
    /// Initializes a new instance of the <see cref="TargetDiscovery"/> class.
    /// </summary>
    /// <param name="environment">System access of the engine.</param>
    /// <param name="text">Translation function with resource lookup and format arguments.</param>
    internal TargetDiscovery(ISystemEnvironment environment, Func<string, object?[], string?> text)
    {
        _environment = environment ?? throw new ArgumentNullException(nameof(environment));
        _text = text ?? throw new ArgumentNullException(nameof(text));
    }

    /// <summary>
    /// Determines the local targets visible at the moment.
    /// </summary>
    /// <returns>The live system first (when available), then the remaining Windows volumes.</returns>
    internal IReadOnlyList<TargetInfo> FindLocalTargets(CancellationToken cancellationToken)
    {
        // The list starts with the live system, and the sorted offline volumes are appended
        // afterwards, so the live target always comes first.
        var offline = new List<TargetInfo>();

        var live = DescribeLive();

        if (live is not null)
            offline.Add(live);

        // Under Windows PE the running system is the PE environment and not a serviceable
        // installation, so no volume is excluded as the running system.
        var running = _environment.IsWindowsPE;
        var found = new List<TargetInfo>();

        foreach (var volume in _environment.GetFixedVolumes())
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Volumes whose root cannot be normalized are skipped.
            if (!TargetKeys.TryNormalizeRootPath(volume.RootPath, out var root))
                continue;

            // The volume ID given by the enumeration is preferred; the target asks the environment
            // for it only when normalization gives none.
            var volumeId = TargetKeys.NormalizeVolumeId(volume.VolumeId);

            // Outside Windows PE the running system is already listed as live target.
            if (!running && IsRunningSystem(root, volumeId))
                continue;

            // Volumes without the SOFTWARE hive are not Windows installations and are left out
            // entirely rather than listed as unavailable.
            if (!HasWindows(root))
                continue;

            var target = new OfflineWindowsTarget(root)
            {
                VolumeId = volumeId ?? _environment.GetVolumeId(root),
            };

            // A volume whose kernel file version cannot be read stays listed as available;
            // the version is only display information.
            found.Add(new TargetInfo
            {
                Target = target,
                IsAvailable = true,
                Os = DetectKernelVersion(root),
            });
        }

        cancellationToken.ThrowIfCancellationRequested();

        // Under Windows PE the registry-published system root is added unless a volume
        // already names the same target.
        if (running)
        {
            var published = FindPublishedTarget();

            // The published root is often also found as a fixed volume; matching by key or by
            // display path keeps it from appearing twice.
            if (published is not null
                && !found.Any(info => string.Equals(info.Target.Key, published.Key, StringComparison.OrdinalIgnoreCase)
                                        || string.Equals(info.Target.DisplayPath, published.DisplayPath, StringComparison.OrdinalIgnoreCase)))
            {
                found.Add(new TargetInfo
                {
                    Target = published,
                    IsAvailable = true,
                    Os = DetectKernelVersion(published.RootPath),
                });
            }
        }

        // Offline targets are sorted case-insensitively by display path so the order does not
        // depend on volume enumeration order.
        offline.AddRange(found.OrderBy(info => info.Target.DisplayPath, StringComparer.OrdinalIgnoreCase));

        return offline;
    }

    /// <summary>
    /// Describes the running system as live target.
    /// </summary>
    /// <returns>The live system target including its detected version, or <c>null</c> under Windows PE.</returns>
    /// <remarks>
    /// Under Windows PE there is no live target. A failure of the version reading degrades to a
    /// <c>null</c> version, never to exceptions.
    /// </remarks>
    internal TargetInfo? DescribeLive()
    {
        if (_environment.IsWindowsPE)
            return null;

        OsVersionInfo? os = null;

        try
        {
            // Any exception is caught here, unlike in DetectKernelVersion, so a failing live
            // reading never removes the live target.
            os = _environment.GetLiveOsVersion();
        }
        catch (Exception exception)
        {
            Internals.Log?.Warning(exception, "The version of the running Windows could not be read");
        }

        return new TargetInfo
        {
            Target = UpdateTarget.Live,
            IsAvailable = true,
            Os = os,
        };
    }

    /// <summary>
    /// Resolves the system installation named by the recovery registry. Entries that do not lead
    /// to a Windows installation are ignored.
    /// </summary>
    internal OfflineWindowsTarget? FindPublishedTarget()
    {
        if (!_environment.IsWindowsPE)
            return null;

        var windows = _environment.ReadRegistryString(PublishedTargetKey, PublishedTargetValue);

        if (string.IsNullOrWhiteSpace(windows))
            return null;

        if (!TryGetPublishedRoot(windows, out var root) || !HasWindows(root))
        {
            Internals.Log?.Info("The published target system {0} is no Windows installation that can be serviced; it is ignored.", windows);
            return null;
        }

        return new OfflineWindowsTarget(root)
        {
            VolumeId = _environment.GetVolumeId(root),
        };
    }

    /// <summary>
    /// Normalizes the published Windows directory to the root of its installation.
    /// </summary>
    /// <param name="windowsDirectory">The path in the registry note.</param>
    /// <param name="root">The normalized target root.</param>
    /// <returns><c>true</c>, when a root could be derived from a fully qualified <c>&lt;installation&gt;\Windows</c> path.</returns>
    internal static bool TryGetPublishedRoot(string windowsDirectory, [NotNullWhen(true)] out string? root)
    {
        root = null;

        // Registry values can carry surrounding whitespace or quotes; both are removed before the
        // path is checked.
        var directory = (windowsDirectory ?? string.Empty).Trim().Trim('"');

        // Only a fully qualified path ending in a folder named Windows is accepted; its parent
        // directory becomes the installation root, for example C:\Windows gives C:\.
        if (!Path.IsPathFullyQualified(directory)
            || !TargetKeys.TryNormalizeFolderPath(directory, out var normalizedDirectory)
            || !string.Equals(Path.GetFileName(normalizedDirectory), "Windows", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return TargetKeys.TryNormalizeRootPath(Path.GetDirectoryName(normalizedDirectory), out root);
    }

    /// <summary>
    /// Whether the root directory contains the SOFTWARE registry hive that marks a Windows installation.
    /// </summary>
    internal bool HasWindows(string root) =>
        _environment.FileExists(Path.Combine(root, "Windows", "System32", "config", "SOFTWARE"));

    /// <summary>
    /// Whether the volume or root is the running system itself.
    /// </summary>
    internal bool IsRunningSystem(string root, string? volumeId)
    {
        // Always compare normalized with normalized.
        var running = TargetKeys.TryNormalizeRootPath(_environment.RunningSystemRoot, out var runningRoot)
            ? runningRoot : _environment.RunningSystemRoot;

        if (string.Equals(root, running, StringComparison.OrdinalIgnoreCase))
            return true;

        // Without a volume ID only the path comparison applies; a different drive letter for the
        // same volume is then not detected.
        if (volumeId is null)
            return false;

        var runningVolume = _environment.GetVolumeId(running);

        return runningVolume is not null && string.Equals(volumeId, runningVolume, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Determines the target's version from its kernel file versions, degrading to <c>null</c>
    /// on read errors (logged) — the missing version is just a missing display detail, never a
    /// reason to hide the target.
    /// </summary>
    internal OsVersionInfo? DetectKernelVersion(string root)
    {
        try
        {
            return OsVersionDetector.FromKernelFiles(_environment, root);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            Internals.Log?.Info("The Windows version below {0} could not be read: {1}", root, exception.Message);

            return null;
        }
    }

    /// <summary>
    /// Builds a mounted-image target from the DISM mount information.
    /// </summary>
    /// <param name="mount">Mount entry from the backend.</param>
    /// <param name="isOwnedByEngine">Whether the processor started the mount.</param>
    internal static MountedImageTarget ToMountTarget(DismMountedImageInfo mount, bool isOwnedByEngine = false)
    {
        ArgumentNullException.ThrowIfNull(mount);

        string? imagePath = null;

        // Canonical form of the backing file without the device prefix; falls back to the
        // stripped raw form when it cannot be normalized.
        if (!string.IsNullOrWhiteSpace(mount.ImageFilePath))
        {
            var stripped = TargetKeys.StripDevicePrefix(mount.ImageFilePath);
            // When normalization fails the stripped raw path is kept, so a mount with a backing
            // file always reports some image path.
            imagePath = TargetKeys.TryNormalizeFilePath(stripped, out var normalized) ? normalized : stripped;
        }

        return new MountedImageTarget(ImageMountRegistry.NormalizePath(mount.MountPath))
        {
            ImageFilePath = imagePath,
            ImageIndex = imagePath is not null && mount.ImageIndex > 0 ? mount.ImageIndex : null,
            IsReadOnly = mount.MountMode == DismMountMode.ReadOnly,
            State = MapMountState(mount.MountStatus),
            IsOwnedByEngine = isOwnedByEngine,
        };
    }

    /// <summary>
    /// Builds the mounted image as discovered target including availability for the dialogs.
    /// </summary>
    /// <param name="target">The mounted image.</param>
    /// <param name="os">The version of the image determined so far (<c>null</c> when unknown).</param>
    internal TargetInfo DescribeMount(MountedImageTarget target, OsVersionInfo? os)
    {
        ArgumentNullException.ThrowIfNull(target);

        // Only an Ok mount is available; a remount need gets its own message and every other state
        // a generic one.
        var reason = target.State switch
        {
            MountState.Ok => null,
            MountState.NeedsRemount => _text("Image_NeedsRemount", []),
            _ => _text("Target_Unavailable", []),
        };

        return new TargetInfo
        {
            Target = target,
            IsAvailable = reason is null,
            UnavailableReason = reason,
            Os = os,
        };
    }

    /// <summary>
    /// Maps the DISM mount status to the mount state; every other value is invalid.
    /// </summary>
    internal static MountState MapMountState(DismMountStatus status) => status switch
    {
        DismMountStatus.Ok => MountState.Ok,
        DismMountStatus.NeedsRemount => MountState.NeedsRemount,
        _ => MountState.Invalid,
    };
}
