using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;
using MelsaRa.Shared.Lib.Base.Config;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.Shared.Lib.Install;

/// <summary>
/// The program's self-update: checks the update feed for a newer version, downloads and verifies
/// it into the staging directory, and installs it by starting the staged version as updater
/// (<see cref="SingleFileUpdate"/>) while the program ends.
/// </summary>
public sealed class AppUpdater
{
    /// <summary>The environment variable that sets the feed address for a run (for example one on this machine).</summary>
    public const string FeedVariable = "MELSARA_UPDATE_FEED";

    /// <summary>How long after a check the next one is due.</summary>
    public static readonly TimeSpan CheckInterval = TimeSpan.FromDays(1);

    private const string StageManifest = "stage.json";

    private sealed record Stage(Guid ProductId, string Version, string File, string Sha256);

    private readonly AppUpdateContext _context;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private Stage? _stage;

    public AppUpdater(AppUpdateContext context)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
    }

    /// <summary>
    /// The feed address used when the context names none: <see cref="FeedVariable"/> when set,
    /// else the vendor's feed.
    /// </summary>
    public static Uri DefaultFeedBaseUri { get; } =
        Uri.TryCreate(Environment.GetEnvironmentVariable(FeedVariable), UriKind.Absolute, out Uri? fromEnvironment)
            ? fromEnvironment
            : new Uri("https://www.melsara.com/update/");

    public Uri FeedBaseUri => _context.FeedBaseUri ?? DefaultFeedBaseUri;

    public AppUpdateState State { get; private set; }

    public AppUpdateOutcome LastOutcome { get; private set; }

    /// <summary>The newer version the feed offers; null when none is known.</summary>
    public Version? AvailableVersion { get; private set; }

    /// <summary>The product that replaces this one, when the feed says so.</summary>
    public string? SupersededBy { get; private set; }

    /// <summary>Raised (on any thread) when state or outcome change.</summary>
    public event EventHandler? StatusChanged;

    public bool UpdatesSuppressed => _context.UpdatesSuppressed?.Invoke() == true;

    /// <summary>Whether this copy can replace its own program file (a program file in a writable folder).</summary>
    public bool CanSelfUpdate
    {
        get
        {
            string? target = _context.TargetPath;
            if (target is null || !File.Exists(target)
                || Path.GetFileNameWithoutExtension(target).Equals("dotnet", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            try
            {
                string probe = Path.Combine(Path.GetDirectoryName(target)!, $".update-probe-{Guid.NewGuid():N}");
                using (new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose))
                {
                }
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// The check at start: runs when checks are on, not suppressed, and the last check is older
    /// than <see cref="CheckInterval"/>. When it is not due, a version staged earlier is offered again.
    /// </summary>
    public async Task<AppUpdateOutcome> CheckIfDueAsync(CancellationToken cancellationToken = default)
    {
        if (UpdatesSuppressed || _context.Settings?.UpdateCheckEnabled == false)
        {
            return LastOutcome;
        }

        if (_context.Settings?.LastUpdateCheckUtc is { } last && DateTime.UtcNow - last < CheckInterval)
        {
            if (LastOutcome == AppUpdateOutcome.NotVerified && FindStage() is { } stage)
            {
                _stage = stage;
                AvailableVersion = Version.Parse(stage.Version);
                Set(AppUpdateState.Staged, AppUpdateOutcome.ReadyToInstall);
            }
            return LastOutcome;
        }

        return await CheckNowAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Checks now (unless updates are suppressed), whatever the settings say; a check already running is waited for.</summary>
    public async Task<AppUpdateOutcome> CheckNowAsync(CancellationToken cancellationToken = default)
    {
        if (UpdatesSuppressed)
        {
            return LastOutcome;
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            AppUpdateOutcome outcome = await RunCheckAsync(cancellationToken).ConfigureAwait(false);
            Internals.Log?.Info("Update check at {0}: {1}{2}", FeedBaseUri, outcome, AvailableVersion is null ? "" : $" ({AvailableVersion})");
            RecordInSettings(outcome);
            Set(outcome == AppUpdateOutcome.ReadyToInstall ? AppUpdateState.Staged : AppUpdateState.Idle, outcome);
            return outcome;
        }
        catch (OperationCanceledException)
        {
            Set(AppUpdateState.Idle, LastOutcome);
            throw;
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<AppUpdateOutcome> RunCheckAsync(CancellationToken cancellationToken)
    {
        Set(AppUpdateState.Checking, LastOutcome);
        _stage = null;
        SupersededBy = null;

        var (entry, failure) = await UpdateFeed.ReadAsync(FeedBaseUri, _context.ProductId.ToString("D"), cancellationToken).ConfigureAwait(false);
        if (entry is null)
        {
            AvailableVersion = null;
            return failure == UpdateFeed.FeedFailure.Invalid ? AppUpdateOutcome.FeedInvalid : AppUpdateOutcome.CheckFailed;
        }

        if (!string.IsNullOrWhiteSpace(entry.SupersededBy))
        {
            AvailableVersion = null;
            SupersededBy = entry.SupersededBy;
            return AppUpdateOutcome.Superseded;
        }

        Version running = _context.RunningVersion;
        Version offered = entry.OfferedVersion!;
        if (offered <= running)
        {
            AvailableVersion = null;
            return AppUpdateOutcome.AlreadyCurrent;
        }

        AvailableVersion = offered;
        if (!CanSelfUpdate || entry.MinimumSelfUpdateVersion is { } minimum && running < minimum)
        {
            return AppUpdateOutcome.ManualUpdateRequired;
        }

        string folder = Path.Combine(_context.StagingDirectory, offered.ToString());
        var stage = new Stage(_context.ProductId, offered.ToString(), Path.Combine(folder, Path.GetFileName(_context.TargetPath!)), entry.Sha256);
        if (!File.Exists(stage.File) || !UpdateFeed.HashMatches(stage.File, stage.Sha256))
        {
            Set(AppUpdateState.Downloading, LastOutcome);
            switch (await UpdateFeed.DownloadAsync(entry, stage.File, cancellationToken).ConfigureAwait(false))
            {
                case UpdateFeed.FeedFailure.Unreachable:
                    return AppUpdateOutcome.AvailableNotReady;
                case UpdateFeed.FeedFailure.Invalid:
                    return AppUpdateOutcome.UpdateFailed;
            }
        }
        File.WriteAllText(Path.Combine(folder, StageManifest), JsonSerializer.Serialize(stage));

        _stage = stage;
        return AppUpdateOutcome.ReadyToInstall;
    }

    /// <summary>A check that reached the feed is recorded: its time and the newer version found.</summary>
    private void RecordInSettings(AppUpdateOutcome outcome)
    {
        if (_context.Settings is not { } settings || outcome is AppUpdateOutcome.CheckFailed)
        {
            return;
        }

        settings.LastUpdateCheckUtc = DateTime.UtcNow;
        settings.UpdateAvailableVersion = AvailableVersion?.ToString();
        _context.PersistSettings?.Invoke();
    }

    /// <summary>A staged version of this product, newer than the running one and still intact.</summary>
    private Stage? FindStage()
    {
        if (!Directory.Exists(_context.StagingDirectory))
        {
            return null;
        }

        return Directory.EnumerateDirectories(_context.StagingDirectory)
            .Select(ReadStage)
            .Where(s => s is not null && s.ProductId == _context.ProductId && Version.TryParse(s.Version, out var v) && v > _context.RunningVersion
                        && File.Exists(s.File) && UpdateFeed.HashMatches(s.File, s.Sha256))
            .OrderByDescending(s => Version.Parse(s!.Version))
            .FirstOrDefault();
    }

    private static Stage? ReadStage(string folder)
    {
        try
        {
            string manifest = Path.Combine(folder, StageManifest);
            return File.Exists(manifest) ? JsonSerializer.Deserialize<Stage>(File.ReadAllText(manifest)) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Starts the staged version as updater of this program; true when it runs, and the program
    /// must then end so that its file can be replaced.
    /// </summary>
    public bool StartInstall()
    {
        if (LastOutcome != AppUpdateOutcome.ReadyToInstall || _stage is not { } stage || _context.TargetPath is not { } target || UpdatesSuppressed)
        {
            return false;
        }

        try
        {
            if (!UpdateFeed.HashMatches(stage.File, stage.Sha256))
            {
                Internals.Log?.Error("The staged update {0} has changed; it is not installed", stage.File);
                _stage = null;
                Set(AppUpdateState.Idle, AppUpdateOutcome.UpdateFailed);
                return false;
            }

            var start = new ProcessStartInfo(stage.File) { UseShellExecute = false };
            foreach (string argument in new SingleFileUpdate(target, Environment.ProcessId).ToArguments())
            {
                start.ArgumentList.Add(argument);
            }
            using var _ = Process.Start(start);
            Internals.Log?.Info("Update to {0} started: {1}", stage.Version, stage.File);
            return true;
        }
        catch (Exception ex) when (ex is Win32Exception or IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            Internals.Log?.Error(ex, "Starting the update {0} failed", stage.File);
            Set(AppUpdateState.Staged, AppUpdateOutcome.UpdateFailed);
            return false;
        }
    }

    /// <summary>
    /// At the start of a program: when the arguments describe an update run
    /// (<see cref="SingleFileUpdate"/>), waits for the old program to end, replaces its file by
    /// this one, starts it and returns true (this run then ends); false for an ordinary start.
    /// </summary>
    public static bool TryRunAsUpdater(string[] args)
    {
        if (SingleFileUpdate.Parse(args) is not { } update)
        {
            return false;
        }

        Internals.Log?.Info("Installing the update over {0}", update.TargetPath);
        if (update.WaitForProcessId > 0)
        {
            try
            {
                using var old = Process.GetProcessById(update.WaitForProcessId);
                if (!old.WaitForExit(TimeSpan.FromMinutes(1)))
                {
                    Internals.Log?.Warning("The old program ({0}) is still running", update.WaitForProcessId);
                }
            }
            catch (ArgumentException)
            {
                // Already ended.
            }
        }

        if (Product.ExecutablePath is { } self)
        {
            update.Apply(self);
        }

        try
        {
            using var _ = Process.Start(new ProcessStartInfo(update.TargetPath) { UseShellExecute = false });
        }
        catch (Exception ex) when (ex is Win32Exception or IOException or InvalidOperationException)
        {
            Internals.Log?.Error(ex, "Starting {0} after the update failed", update.TargetPath);
        }
        return true;
    }

    /// <summary>
    /// At the start of a program: removes what an update left behind: the old program file, and
    /// staged versions that are installed, older, or not of this product.
    /// </summary>
    public static void CleanUpAfterStart(Guid productId, string stagingDirectory)
    {
        if (Product.ExecutablePath is { } self)
        {
            UpdateFeed.TryDelete(SingleFileUpdate.BackupPath(self));
        }

        if (!Directory.Exists(stagingDirectory))
        {
            return;
        }

        Version running = Product.VersionWithoutRevision ?? new Version(0, 0);
        foreach (string folder in Directory.EnumerateDirectories(stagingDirectory))
        {
            Stage? stage = ReadStage(folder);
            if (stage is null || stage.ProductId != productId || !Version.TryParse(stage.Version, out var version) || version <= running)
            {
                try
                {
                    Directory.Delete(folder, true);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    Internals.Log?.Debug(ex, "Removing the staged update {0} failed", folder);
                }
            }
        }
    }

    private void Set(AppUpdateState state, AppUpdateOutcome outcome)
    {
        State = state;
        LastOutcome = outcome;
        StatusChanged?.Invoke(this, EventArgs.Empty);
    }
}
