using MelsaRa.Shared.Lib.Products.Catalog;
using MelsaRa.Shared.Lib.Products.Interaction;

namespace MelsaRa.Shared.Lib.Products.Tests;

/// <summary>Installing, updating and starting the tools a host offers, from a feed served on this machine.</summary>
public sealed class ToolManagerTests : IDisposable
{
    private readonly FeedServer _feed = new();
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "tools-tests-" + Guid.NewGuid().ToString("N"));
    private readonly Answers _user = new();
    private bool _suppressed;

    /// <summary>The user, as the tool manager asks him.</summary>
    private sealed class Answers : IToolInteraction
    {
        public bool Agree;
        public readonly List<string> Failures = [];
        public bool ConfirmInstall(ToolDefinition tool) => Agree;
        public void ShowFailure(ToolDefinition tool, string message) => Failures.Add(message);
    }

    public void Dispose()
    {
        _feed.Dispose();
        if (Directory.Exists(_dir))
        {
            Directory.Delete(_dir, true);
        }
    }

    /// <summary>
    /// Each call builds a new manager over the same folders and the same feed. Anything it
    /// remembers between calls must therefore be on disk. hostVersion drives the
    /// once-per-host-version update rule.
    /// </summary>
    private ToolManager NewManager(string hostVersion = "5.0") => new(new ToolHostContext
    {
        HostId = "QuareTo",
        HostDisplayName = "ALRITRA DiskCommander",
        HostVersion = Version.Parse(hostVersion),
        StagingPath = Path.Combine(_dir, "download"),
        GetProductDirectory = id => Path.Combine(_dir, "tools", id),
        DownloadBaseUri = _feed.BaseUri,
        UpdatesSuppressed = () => _suppressed,
        Interaction = _user
    }, new[] { ProductCatalog.SystemCleaner, ProductCatalog.VisualDisk }.Select(t => t.Tool));

    [Fact]
    public async Task Start_InstallsAMissingToolWhenTheUserAgrees()
    {
        byte[] build = _feed.Publish("SystemCleaner", "3.1");
        var manager = NewManager();
        var changed = new List<string>();
        manager.ToolChanged += (_, id) => changed.Add(id);

        // Without the user's agreement the manager returns false and never contacts the feed, so
        // the request count stays 0.
        Assert.False(await manager.StartAsync("SystemCleaner"));
        Assert.False(manager.IsInstalled("SystemCleaner"));
        Assert.Equal(0, _feed.Requests);

        _user.Agree = true;
        await manager.StartAsync("SystemCleaner");
        Assert.True(manager.IsInstalled("SystemCleaner"));
        Assert.Equal(build, File.ReadAllBytes(manager.GetExecutablePath("SystemCleaner")));
        // ToolChanged fired once, and only for the tool that was installed.
        Assert.Equal(["SystemCleaner"], changed);
        Assert.False(manager.IsInstalled("VisualDisk"));

        // No download under an edition that must not reach the network; an installed tool stays startable.
        _suppressed = true;
        Assert.False(manager.CanAcquire("VisualDisk"));
        Assert.False(await manager.StartAsync("VisualDisk"));
        Assert.Contains(_user.Failures, f => f.Contains("not available"));
        Assert.False(manager.IsInstalled("VisualDisk"));
    }

    [Fact]
    public async Task StartupPass_UpdatesInstalledToolsOncePerHostVersion()
    {
        // This installs 1.0 first, so the startup pass below has an older installed version to
        // update to 1.1.
        _feed.Publish("VisualDisk", "1.0");
        _user.Agree = true;
        var manager = NewManager();
        await manager.StartAsync("VisualDisk");
        Assert.True(manager.IsInstalled("VisualDisk"));

        byte[] newer = _feed.Publish("VisualDisk", "1.1");
        await manager.RunStartupPassAsync();
        Assert.Equal(newer, File.ReadAllBytes(manager.GetExecutablePath("VisualDisk")));

        // With host version 5.0 unchanged, a fresh manager's startup pass makes no request, even
        // though 1.2 is now published.
        int requests = _feed.Requests;
        _feed.Publish("VisualDisk", "1.2");
        await NewManager().RunStartupPassAsync();
        Assert.Equal(requests, _feed.Requests);
        await NewManager("5.1").RunStartupPassAsync();
        // Publishing again returns the same bytes, because the file content depends only on name
        // and version. Under host version 5.1 the pass runs again and installs 1.2.
        Assert.Equal(_feed.Publish("VisualDisk", "1.2"), File.ReadAllBytes(manager.GetExecutablePath("VisualDisk")));
    }
}
