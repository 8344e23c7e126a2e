using MelsaRa.Shared.Lib.Base.Config;
using MelsaRa.Shared.Lib.Base.Settings;

namespace MelsaRa.Shared.Lib.Install;

/// <summary>What <see cref="AppUpdater"/> needs to know about the program it updates.</summary>
public sealed class AppUpdateContext
{
    /// <summary>The product; its feed entry is <c>{FeedBaseUri}{ProductId}.json</c>.</summary>
    public Guid ProductId { get; init; }

    /// <summary>Whether checks run, when the last ran, and the version found; written after each check.</summary>
    public IUpdateSettings? Settings { get; init; }

    /// <summary>Saves <see cref="Settings"/> after a check changed them.</summary>
    public Action? PersistSettings { get; init; }

    /// <summary>Where a downloaded version waits until it is installed.</summary>
    public string StagingDirectory { get; init; } = Path.Combine(Path.GetTempPath(), "MelsaRa", "Update");

    /// <summary>True while no update may be checked or installed (for example in the recovery environment).</summary>
    public Func<bool>? UpdatesSuppressed { get; init; }

    /// <summary>The address of the update feed; <see cref="AppUpdater.DefaultFeedBaseUri"/> when not set.</summary>
    public Uri? FeedBaseUri { get; init; }

    /// <summary>The running version; the program's version when not set.</summary>
    public Version? CurrentVersion { get; init; }

    /// <summary>The program file that an update replaces; the running program's file when not set.</summary>
    public string? ExecutablePath { get; init; }

    internal Version RunningVersion => CurrentVersion ?? Product.VersionWithoutRevision ?? new Version(0, 0);

    internal string? TargetPath => ExecutablePath ?? Product.ExecutablePath;
}
