using System.ComponentModel;
using System.Diagnostics;
using System.Security;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Base.Support;
using MelsaRa.Shared.Lib.Install;
using MelsaRa.Shared.Lib.Products.Interaction;
using R = MelsaRa.Shared.Lib.Products.Properties.Resources;

namespace MelsaRa.Shared.Lib.Products;

/// <summary>A tool of the family as a host program installs and starts it.</summary>
public sealed record ToolDefinition(string Id, string ProductName, string ExecutableName);

/// <summary>The host program that offers tools, and where tools come from and go to.</summary>
public sealed class ToolHostContext
{
    /// <summary>The id under which the host registers with each tool it starts.</summary>
    public string HostId { get; init; } = string.Empty;

    public string HostDisplayName { get; init; } = string.Empty;

    /// <summary>The host's version: the startup pass runs once per version.</summary>
    public Version HostVersion { get; init; } = new();

    /// <summary>The host's settings file, handed to the tools (language, view mode).</summary>
    public string? HostUserSettingsFile { get; init; }

    /// <summary>Where downloads wait, and the startup pass notes its last version.</summary>
    public string StagingPath { get; init; } = Path.Combine(Path.GetTempPath(), "MelsaRa", "Tools");

    /// <summary>The folder of a tool (by id); null: the local application data folder, MelsaRa\Tools\&lt;id&gt;.</summary>
    public Func<string, string?>? GetProductDirectory { get; init; }

    /// <summary>The address of the feed the tools are downloaded from; null: <see cref="AppUpdater.DefaultFeedBaseUri"/>.</summary>
    public Uri? DownloadBaseUri { get; init; }

    /// <summary>True while no tool may be downloaded (an edition that must not reach the network).</summary>
    public Func<bool>? UpdatesSuppressed { get; init; }

    /// <summary>Asks the user and reports failures; null: no questions (installs are allowed) and no reports.</summary>
    public IToolInteraction? Interaction { get; init; }
}

/// <summary>
/// Installs, updates and starts the tools a host program offers. A tool that is not installed is
/// downloaded from the update feed (<c>{feed}{tool id}.json</c>), verified and copied into its
/// folder; the host registers itself with each tool it starts (<see cref="SharedToolHosting"/>).
/// </summary>
public sealed class ToolManager
{
    private const string VersionSuffix = ".version";

    private readonly ToolHostContext _context;
    private readonly Dictionary<string, ToolDefinition> _tools = new(StringComparer.OrdinalIgnoreCase);

    public ToolManager(ToolHostContext context, IEnumerable<ToolDefinition> tools)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        foreach (ToolDefinition tool in tools ?? throw new ArgumentNullException(nameof(tools)))
        {
            _tools[tool.Id] = tool;
        }
    }

    /// <summary>Raised (on any thread) when a tool was installed or updated; the argument is its id.</summary>
    public event EventHandler<string>? ToolChanged;

    private Uri FeedBaseUri => _context.DownloadBaseUri ?? AppUpdater.DefaultFeedBaseUri;

    private bool Suppressed => _context.UpdatesSuppressed?.Invoke() == true;

    private ToolDefinition Find(string toolId) =>
        _tools.TryGetValue(toolId, out var tool) ? tool : throw new ArgumentException($"The tool {toolId} is not offered.", nameof(toolId));

    private string GetProductDirectory(string toolId) =>
        _context.GetProductDirectory?.Invoke(toolId)
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelsaRa", "Tools", toolId);

    /// <summary>The tool's program file (installed or not).</summary>
    public string GetExecutablePath(string toolId) => Path.Combine(GetProductDirectory(toolId), Find(toolId).ExecutableName);

    public bool IsInstalled(string toolId) => _tools.ContainsKey(toolId) && File.Exists(GetExecutablePath(toolId));

    /// <summary>Whether the tool can be downloaded now: it is offered and downloads are not suppressed.</summary>
    public bool CanAcquire(string toolId) => _tools.ContainsKey(toolId) && !Suppressed;

    /// <summary>
    /// Starts the tool; one that is not installed is first installed, when it can be acquired and
    /// the user agrees. False when the tool was not started.
    /// </summary>
    public async Task<bool> StartAsync(string toolId, CancellationToken cancellationToken = default)
    {
        ToolDefinition tool = Find(toolId);
        if (!IsInstalled(toolId))
        {
            if (!CanAcquire(toolId))
            {
                _context.Interaction?.ShowFailure(tool, string.Format(R.Tool_NotAvailable, tool.ProductName));
                return false;
            }

            if (_context.Interaction is { } interaction && !interaction.ConfirmInstall(tool))
            {
                return false;
            }

            if (!await InstallAsync(tool, cancellationToken).ConfigureAwait(false))
            {
                _context.Interaction?.ShowFailure(tool, string.Format(R.Tool_InstallFailed, tool.ProductName));
                return false;
            }
        }

        Register(tool);
        try
        {
            using var _ = Process.Start(new ProcessStartInfo(GetExecutablePath(toolId)) { UseShellExecute = false });
            return true;
        }
        catch (Exception ex) when (ex is Win32Exception or IOException or InvalidOperationException)
        {
            Internals.Log?.Error(ex, "Starting the tool {0} failed", tool.Id);
            _context.Interaction?.ShowFailure(tool, string.Format(R.ToolError_LaunchFailed, tool.ProductName));
            return false;
        }
    }

    /// <summary>
    /// The check at the host's start, once per host version: the host registers with every
    /// installed tool, and installed tools are updated when the feed offers a newer version.
    /// </summary>
    public async Task RunStartupPassAsync(CancellationToken cancellationToken = default)
    {
        string marker = Path.Combine(_context.StagingPath, $"{_context.HostId}.tools");
        string hostVersion = _context.HostVersion.ToString();
        if (File.Exists(marker) && File.ReadAllText(marker).Trim() == hostVersion)
        {
            return;
        }

        foreach (ToolDefinition tool in _tools.Values.Where(t => IsInstalled(t.Id)))
        {
            Register(tool);
            if (!Suppressed)
            {
                await UpdateAsync(tool, cancellationToken).ConfigureAwait(false);
            }
        }

        Directory.CreateDirectory(_context.StagingPath);
        File.WriteAllText(marker, hostVersion);
    }

    /// <summary>Installs the tool's newest version from the feed; false when it could not be read, downloaded or copied.</summary>
    internal async Task<bool> InstallAsync(ToolDefinition tool, CancellationToken cancellationToken)
    {
        var (entry, failure) = await UpdateFeed.ReadAsync(FeedBaseUri, tool.Id, cancellationToken).ConfigureAwait(false);
        if (entry is null)
        {
            Internals.Log?.Warning("The feed entry of the tool {0} is not usable ({1})", tool.Id, failure);
            return false;
        }

        return await InstallAsync(tool, entry, cancellationToken).ConfigureAwait(false);
    }

    private async Task<bool> InstallAsync(ToolDefinition tool, UpdateFeedEntry entry, CancellationToken cancellationToken)
    {
        string staged = Path.Combine(_context.StagingPath, tool.Id, tool.ExecutableName);
        if (await UpdateFeed.DownloadAsync(entry, staged, cancellationToken).ConfigureAwait(false) != UpdateFeed.FeedFailure.None)
        {
            Internals.Log?.Warning("Downloading the tool {0} failed", tool.Id);
            return false;
        }

        try
        {
            string target = GetExecutablePath(tool.Id);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(staged, target, true);
            File.WriteAllText(target + VersionSuffix, entry.OfferedVersion!.ToString());
            UpdateFeed.TryDelete(staged);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Internals.Log?.Error(ex, "Installing the tool {0} failed", tool.Id);
            return false;
        }

        Internals.Log?.Info("Tool {0} {1} installed", tool.Id, entry.Version);
        ToolChanged?.Invoke(this, tool.Id);
        return true;
    }

    /// <summary>Installs a newer version of an installed tool, when the feed offers one.</summary>
    private async Task UpdateAsync(ToolDefinition tool, CancellationToken cancellationToken)
    {
        var (entry, _) = await UpdateFeed.ReadAsync(FeedBaseUri, tool.Id, cancellationToken).ConfigureAwait(false);
        if (entry?.OfferedVersion is { } offered && offered > InstalledVersion(tool))
        {
            await InstallAsync(tool, entry, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>The version noted at the tool's install; 0.0 when none is noted.</summary>
    private Version InstalledVersion(ToolDefinition tool)
    {
        string file = GetExecutablePath(tool.Id) + VersionSuffix;
        return File.Exists(file) && Version.TryParse(File.ReadAllText(file).Trim(), out var version) ? version : new Version(0, 0);
    }

    private void Register(ToolDefinition tool)
    {
        try
        {
            SharedToolHosting.RegisterHost(tool.Id, _context.HostId, _context.HostDisplayName, _context.HostUserSettingsFile);
        }
        catch (Exception ex) when (ex is PlatformNotSupportedException or UnauthorizedAccessException or IOException or SecurityException)
        {
            Internals.Log?.Debug(ex, "Registering with the tool {0} failed", tool.Id);
        }
    }
}
