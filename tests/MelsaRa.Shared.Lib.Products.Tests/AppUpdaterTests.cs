using System.Text;
using MelsaRa.Shared.Lib.Base.Settings;
using MelsaRa.Shared.Lib.Install;

namespace MelsaRa.Shared.Lib.Products.Tests;

/// <summary>The self-update's check, staging and install against a feed served from this machine.</summary>
public sealed class AppUpdaterTests : IDisposable
{
    /// <summary>
    /// The feed entry and build file names are built from this id in its "D" form.
    /// </summary>
    private static readonly Guid Product = new("bbb83a54-107e-48f8-a12e-5184332f1976");
    private readonly FeedServer _feed = new();
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "products-tests-" + Guid.NewGuid().ToString("N"));
    private readonly UpdateSettings _settings = new();
    /// <summary>
    /// Counts calls to PersistSettings.
    /// </summary>
    private int _saved;

    private sealed class UpdateSettings : IUpdateSettings
    {
        public bool UpdateCheckEnabled { get; set; } = true;
        public DateTime? LastUpdateCheckUtc { get; set; }
        public string? UpdateAvailableVersion { get; set; }
    }

    public AppUpdaterTests()
    {
        // The known text of the old program is checked again in its ".old" copy after the update.
        Directory.CreateDirectory(Path.GetDirectoryName(ProgramFile)!);
        File.WriteAllText(ProgramFile, "build 1.0");
    }

    public void Dispose()
    {
        _feed.Dispose();
        Directory.Delete(_dir, true);
    }

    private string Entry => Product.ToString("D");

    private string ProgramFile => Path.Combine(_dir, "app", "CheckAndRepair.exe");

    /// <summary>
    /// Each check gets its own staging folder, so what it left behind can be inspected on its own.
    /// </summary>
    private AppUpdater NewUpdater(Uri? feed = null, Func<bool>? suppressed = null, string staging = "staging") => new(new AppUpdateContext
    {
        ProductId = Product,
        Settings = _settings,
        PersistSettings = () => _saved++,
        StagingDirectory = Path.Combine(_dir, staging),
        UpdatesSuppressed = suppressed,
        FeedBaseUri = feed ?? _feed.BaseUri,
        CurrentVersion = new Version(1, 0),
        ExecutablePath = ProgramFile
    });

    [Fact]
    public async Task NewerVersion_IsStaged_OfferedAgainAtNextStart_AndReplacesTheProgram()
    {
        // Publish returns the bytes of the build the feed serves.
        byte[] build = _feed.Publish(Entry, "2.0.1");
        var updater = NewUpdater();

        Assert.Equal(AppUpdateOutcome.ReadyToInstall, await updater.CheckIfDueAsync());
        Assert.Equal(AppUpdateState.Staged, updater.State);
        Assert.Equal(new Version(2, 0, 1), updater.AvailableVersion);
        // Builds are staged as staging/<version>/<program file name>.
        string staged = Path.Combine(_dir, "staging", "2.0.1", "CheckAndRepair.exe");
        Assert.Equal(build, File.ReadAllBytes(staged));
        Assert.Equal("2.0.1", _settings.UpdateAvailableVersion);
        Assert.NotNull(_settings.LastUpdateCheckUtc);
        // A successful check saves the settings exactly once.
        Assert.Equal(1, _saved);

        // The next start within a day does not ask the feed, and offers the staged build again.
        int requests = _feed.Requests;
        var nextStart = NewUpdater();
        Assert.Equal(AppUpdateOutcome.ReadyToInstall, await nextStart.CheckIfDueAsync());
        // The feed got no request for the second start.
        Assert.Equal(requests, _feed.Requests);

        // The staged build, started as updater, replaces the program file and keeps the old one.
        var run = SingleFileUpdate.Parse(new SingleFileUpdate(ProgramFile, 4242).ToArguments().Concat(["--other"]).ToArray());
        Assert.NotNull(run);
        // The process id survives the round trip through ToArguments, and the appended argument is
        // ignored.
        Assert.Equal(4242, run.WaitForProcessId);
        Assert.True(run.Apply(staged));
        Assert.Equal(build, File.ReadAllBytes(ProgramFile));
        Assert.Equal("build 1.0", File.ReadAllText(ProgramFile + ".old"));
        // Arguments without the update switches give no update run.
        Assert.Null(SingleFileUpdate.Parse(["/offline"]));
    }

    [Fact]
    public async Task CheckOutcomes_FollowWhatTheFeedSays()
    {
        async Task<(AppUpdateOutcome Outcome, AppUpdater Updater)> Check(string staging, Uri? feed = null)
        {
            var updater = NewUpdater(feed, staging: staging);
            return (await updater.CheckNowAsync(), updater);
        }

        _feed.Publish(Entry, "1.0");
        var (outcome, updater) = await Check("current");
        // The same version is current, and no available version is recorded.
        Assert.Equal(AppUpdateOutcome.AlreadyCurrent, outcome);
        Assert.Null(updater.AvailableVersion);
        Assert.Null(_settings.UpdateAvailableVersion);

        // A minimum version above the running 1.0 requires a manual update, and nothing is staged.
        _feed.Publish(Entry, "2.0", minimumVersion: "1.5");
        (outcome, updater) = await Check("manual");
        Assert.Equal(AppUpdateOutcome.ManualUpdateRequired, outcome);
        Assert.Equal(new Version(2, 0), updater.AvailableVersion);
        Assert.False(Directory.Exists(Path.Combine(_dir, "manual")));

        _feed.Publish(Entry, "2.0", supersededBy: "ALRITRA Repair Suite");
        (outcome, updater) = await Check("superseded");
        Assert.Equal(AppUpdateOutcome.Superseded, outcome);
        Assert.Equal("ALRITRA Repair Suite", updater.SupersededBy);

        // A hash of zeros cannot match the build, so the check fails and no staged file is left.
        _feed.Publish(Entry, "2.0", sha256: new string('0', 64));
        (outcome, updater) = await Check("mismatch");
        Assert.Equal(AppUpdateOutcome.UpdateFailed, outcome);
        Assert.False(Directory.Exists(Path.Combine(_dir, "mismatch")) && Directory.EnumerateFiles(Path.Combine(_dir, "mismatch"), "*", SearchOption.AllDirectories).Any());

        _feed.Publish(Entry, "2.0");
        // The entry is present but its build file is missing.
        _feed.Put($"{Entry}-2.0.bin", (byte[]?)null);
        Assert.Equal(AppUpdateOutcome.AvailableNotReady, (await Check("missing-file")).Outcome);

        // A version that does not parse makes the feed invalid.
        _feed.Put(Entry + ".json", "{ \"version\": \"two\" }");
        Assert.Equal(AppUpdateOutcome.FeedInvalid, (await Check("invalid")).Outcome);

        // Unreachable: no entry, or no server. A failed check is not recorded as a check.
        _settings.LastUpdateCheckUtc = null;
        _feed.Put(Entry + ".json", (byte[]?)null);
        Assert.Equal(AppUpdateOutcome.CheckFailed, (await Check("no-entry")).Outcome);
        // The server is disposed to get an address where nothing listens.
        var closed = new FeedServer();
        Uri nowhere = closed.BaseUri;
        closed.Dispose();
        Assert.Equal(AppUpdateOutcome.CheckFailed, (await Check("no-server", nowhere)).Outcome);
        Assert.Null(_settings.LastUpdateCheckUtc);
    }

    [Fact]
    public async Task CheckAtStart_RunsOnlyWhenDueEnabledAndNotSuppressed()
    {
        _feed.Publish(Entry, "1.0");

        _settings.UpdateCheckEnabled = false;
        // Disabled, suppressed, or checked within the last hour all give NotVerified without
        // asking the feed. Suppression stops CheckNowAsync too.
        Assert.Equal(AppUpdateOutcome.NotVerified, await NewUpdater().CheckIfDueAsync());
        _settings.UpdateCheckEnabled = true;
        Assert.Equal(AppUpdateOutcome.NotVerified, await NewUpdater(suppressed: () => true).CheckIfDueAsync());
        Assert.Equal(AppUpdateOutcome.NotVerified, await NewUpdater(suppressed: () => true).CheckNowAsync());
        _settings.LastUpdateCheckUtc = DateTime.UtcNow.AddHours(-1);
        Assert.Equal(AppUpdateOutcome.NotVerified, await NewUpdater().CheckIfDueAsync());
        Assert.Equal(0, _feed.Requests);

        // Asked by the user, the check runs whatever the setting says; a day later it is due again.
        _settings.UpdateCheckEnabled = false;
        Assert.Equal(AppUpdateOutcome.AlreadyCurrent, await NewUpdater().CheckNowAsync());
        _settings.UpdateCheckEnabled = true;
        _settings.LastUpdateCheckUtc = DateTime.UtcNow.AddDays(-2);
        Assert.Equal(AppUpdateOutcome.AlreadyCurrent, await NewUpdater().CheckIfDueAsync());
        // Only the two checks after the comment reached the feed.
        Assert.Equal(2, _feed.Requests);
    }
}
