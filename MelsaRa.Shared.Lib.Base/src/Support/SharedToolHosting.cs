using System.Xml;
using System.Xml.Linq;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Base.Settings;
using Microsoft.Win32;

namespace MelsaRa.Shared.Lib.Base.Support;

/// <summary>
/// Which products host a shared tool. A host product registers itself for the tool under
/// <c>HKCU\Software\MelsaRa\SharedTools\&lt;tool id&gt;\Hosts\&lt;host id&gt;</c> (values
/// <c>DisplayName</c> and <c>UserSettingsFile</c>, see <see cref="RegisterHost"/>). A hosted
/// tool presents itself as part of its hosts: it takes their language and view mode as long as
/// it has none of its own, and shows no promotions of other products.
/// </summary>
public sealed class SharedToolHosting
{
    internal const string RegistryPath = @"Software\MelsaRa\SharedTools";
    private const string HostsKey = "Hosts";
    private const string DisplayNameValue = "DisplayName";
    private const string UserSettingsFileValue = "UserSettingsFile";

    /// <summary>A registered host product.</summary>
    /// <param name="Id">The host's id.</param>
    /// <param name="DisplayName">The name shown to the user.</param>
    /// <param name="UserSettingsFile">The host's user settings file; may contain environment variables such as %LocalAppData%.</param>
    public sealed record Host(string Id, string DisplayName, string? UserSettingsFile);

    private readonly Lazy<(string? Language, SettingsBase.AppViewModeEnum? ViewMode)> _hostDefaults;

    internal SharedToolHosting(IEnumerable<Host> hosts)
    {
        Hosts = hosts.ToArray();
        _hostDefaults = new(ReadHostDefaults);
    }

    public IReadOnlyList<Host> Hosts { get; }

    /// <summary>Whether at least one product hosts the tool.</summary>
    public bool IsHosted => Hosts.Count > 0;

    /// <summary>The hosts' names, comma separated; empty when not hosted.</summary>
    public string HostDisplayNames => string.Join(", ", Hosts.Select(h => h.DisplayName));

    /// <summary>Promotions of other products are shown only by a tool that runs on its own.</summary>
    public bool PromotionsAllowed => !IsHosted;

    /// <summary>The hosts for a support text: "name (id)" each, or "none".</summary>
    public string SupportText => IsHosted ? string.Join("; ", Hosts.Select(h => $"{h.DisplayName} ({h.Id})")) : "none";

    /// <summary>Reads the hosts registered for the tool; none when nothing can be read.</summary>
    public static SharedToolHosting Read(string toolId)
    {
        ArgumentException.ThrowIfNullOrEmpty(toolId);
        var hosts = new List<Host>();
        if (OperatingSystem.IsWindows())
        {
            try
            {
                using var hostsKey = Registry.CurrentUser.OpenSubKey(Path.Combine(RegistryPath, toolId, HostsKey));
                foreach (var hostId in hostsKey?.GetSubKeyNames() ?? [])
                {
                    using var hostKey = hostsKey!.OpenSubKey(hostId);
                    var displayName = hostKey?.GetValue(DisplayNameValue) as string;
                    var settingsFile = hostKey?.GetValue(UserSettingsFileValue, null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
                    hosts.Add(new Host(hostId, string.IsNullOrWhiteSpace(displayName) ? hostId : displayName, settingsFile));
                }
            }
            catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
            {
                Internals.Log?.Warning(ex, "The hosts of {0} could not be read", toolId);
            }
        }
        return new SharedToolHosting(hosts);
    }

    /// <summary>Registers (or updates) a host product for the tool; done by the host when it offers the tool.</summary>
    public static void RegisterHost(string toolId, string hostId, string displayName, string? userSettingsFile)
    {
        ArgumentException.ThrowIfNullOrEmpty(toolId);
        ArgumentException.ThrowIfNullOrEmpty(hostId);
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Tool hosts are registered in the Windows registry.");
        }
        using var hostKey = Registry.CurrentUser.CreateSubKey(Path.Combine(RegistryPath, toolId, HostsKey, hostId));
        hostKey.SetValue(DisplayNameValue, displayName ?? hostId, RegistryValueKind.String);
        if (!string.IsNullOrEmpty(userSettingsFile))
        {
            hostKey.SetValue(UserSettingsFileValue, userSettingsFile, RegistryValueKind.ExpandString);
        }
    }

    /// <summary>
    /// Gives settings that could not be read from a file the hosts' language and view mode;
    /// not hosted, they stay as they are.
    /// </summary>
    public void ApplyDefaults(IGeneralSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var (language, viewMode) = _hostDefaults.Value;
        if (!string.IsNullOrEmpty(language))
        {
            settings.Language = language;
        }
        if (viewMode is { } mode)
        {
            settings.AppViewMode = mode;
        }
    }

    /// <summary>
    /// The culture for the tool's language: its own language when it has one, else its hosts'.
    /// Null when neither names a culture.
    /// </summary>
    public string? ResolveLanguageCulture(string? language)
    {
        var culture = SettingsBase.ConvertLangCodeToCulture(language);
        if (culture.Length == 0)
        {
            culture = SettingsBase.ConvertLangCodeToCulture(_hostDefaults.Value.Language);
        }
        return culture.Length > 0 ? culture : null;
    }

    /// <summary>The view mode to apply: the tool's own light or dark; when it follows the system, its hosts' mode.</summary>
    public SettingsBase.AppViewModeEnum ResolveViewMode(SettingsBase.AppViewModeEnum viewMode)
    {
        if (viewMode != SettingsBase.AppViewModeEnum.System)
        {
            return viewMode;
        }
        return _hostDefaults.Value.ViewMode ?? SettingsBase.AppViewModeEnum.System;
    }

    /// <summary>Language and view mode from the first host whose settings file names them.</summary>
    private (string? Language, SettingsBase.AppViewModeEnum? ViewMode) ReadHostDefaults()
    {
        foreach (var host in Hosts)
        {
            if (string.IsNullOrEmpty(host.UserSettingsFile))
            {
                continue;
            }
            var file = Environment.ExpandEnvironmentVariables(host.UserSettingsFile);
            try
            {
                if (!File.Exists(file))
                {
                    continue;
                }
                var defaults = ParseHostSettings(XDocument.Load(file));
                if (defaults.Language != null || defaults.ViewMode != null)
                {
                    return defaults;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or XmlException)
            {
                Internals.Log?.Warning(ex, "The settings of host {0} could not be read", host.Id);
            }
        }
        return (null, null);
    }

    /// <summary>Language and AppViewMode elements of a settings file (root element Settings).</summary>
    internal static (string? Language, SettingsBase.AppViewModeEnum? ViewMode) ParseHostSettings(XDocument document)
    {
        var root = document.Root;
        var language = root?.Element("Language")?.Value.Trim();
        SettingsBase.AppViewModeEnum? viewMode =
            Enum.TryParse(root?.Element("AppViewMode")?.Value.Trim(), true, out SettingsBase.AppViewModeEnum mode)
            && Enum.IsDefined(mode) ? mode : null;
        return (string.IsNullOrEmpty(language) ? null : language, viewMode);
    }
}
