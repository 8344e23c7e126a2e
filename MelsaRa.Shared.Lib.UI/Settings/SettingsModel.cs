using System.Globalization;
using MelsaRa.Shared.Lib.Base.Settings;
using MelsaRa.Shared.Lib.Base.Support;
using R = MelsaRa.Shared.Lib.UI.Properties.Resources;

namespace MelsaRa.Shared.Lib.UI.Settings;

/// <summary>The pages of a settings dialog and how the dialog looks; shown with <see cref="SettingsDialog.Show"/>.</summary>
public class SettingsModel
{
    public string? Title { get; set; }

    /// <summary>The help page of the dialog; 0 for none.</summary>
    public int HelpID { get; set; }

    /// <summary>The key of the page to open with; the first page when null or unknown.</summary>
    public string? InitialPageKey { get; set; }

    public double Height { get; set; } = 560;

    public double MinHeight { get; set; } = 420;

    public List<SettingsPage> Pages { get; } = [];

    /// <summary>Raised when the user confirms the dialog, before it closes.</summary>
    public event EventHandler? Committing;

    internal void RaiseCommitting() => Committing?.Invoke(this, EventArgs.Empty);

    /// <summary>Adds the page with the language and the view mode.</summary>
    public GeneralSettingsPage AddGeneralPage(IGeneralSettings settings, IEnumerable<string> languages, GeneralSettingsPageOptions? options = null)
    {
        var page = new GeneralSettingsPage(settings, languages, options ?? new GeneralSettingsPageOptions());
        Pages.Add(page);
        return page;
    }

    /// <summary>Adds the page with the program update check.</summary>
    public UpdateSettingsPage AddUpdatePage(IUpdateSettings settings, UpdateSettingsPageOptions? options = null)
    {
        var page = new UpdateSettingsPage(settings, options ?? new UpdateSettingsPageOptions());
        Pages.Add(page);
        return page;
    }

    /// <summary>Adds the page with the log settings.</summary>
    public SettingsPage AddLogPage(ILogSettings settings, LogSettingsPageOptions? options = null)
    {
        options ??= new LogSettingsPageOptions();
        var page = new SettingsPage("log", options.Header ?? R.Settings_Log, "\uE9F9");
        var log = new SettingsToggle
        {
            Key = "log.enabled",
            Title = options.LogTitle ?? R.Settings_LogEnabled,
            Description = options.LogDescription ?? R.Settings_LogEnabled_Info,
            Getter = () => settings.LogEnabled,
            Setter = v => settings.LogEnabled = v
        };
        if (settings.HasDiagnosticLog)
        {
            page.AddGroup(log, new SettingsToggle
            {
                Key = "log.diagnostic",
                Title = R.Settings_DiagnosticLog,
                Description = string.IsNullOrEmpty(settings.DiagnosticLogLocation)
                    ? R.Settings_DiagnosticLog_Info
                    : R.Settings_DiagnosticLog_Info + " " + settings.DiagnosticLogLocation,
                Getter = () => settings.DiagnosticLogEnabled,
                Setter = v => settings.DiagnosticLogEnabled = v
            });
        }
        else
        {
            page.AddGroup(log);
        }

        Pages.Add(page);
        return page;
    }
}

/// <summary>Options of the general page.</summary>
public class GeneralSettingsPageOptions
{
    /// <summary>The products hosting the program; a hosted program that follows the system takes their language and view mode.</summary>
    public SharedToolHosting? Hosting { get; set; }

    /// <summary>The language can be changed while this returns true (always when null).</summary>
    public Func<bool>? LanguageEnabledWhen { get; set; }

    /// <summary>A note under the language, e.g. why it is locked; none when it returns null.</summary>
    public Func<string?>? LanguageHint { get; set; }
}

/// <summary>The general page: language and view mode; tells afterwards what changed.</summary>
public class GeneralSettingsPage : SettingsPage
{
    private readonly IGeneralSettings _settings;
    private readonly string _initialLanguage;
    private readonly SettingsBase.AppViewModeEnum _initialViewMode;

    internal GeneralSettingsPage(IGeneralSettings settings, IEnumerable<string> languages, GeneralSettingsPageOptions options)
        : base("general", R.Settings_General, "\uE713")
    {
        _settings = settings;
        _initialLanguage = settings.Language ?? string.Empty;
        _initialViewMode = settings.AppViewMode;
        string? hosts = options.Hosting is { IsHosted: true } hosting ? hosting.HostDisplayNames : null;

        var language = new SettingsChoice
        {
            Key = "general.language",
            Title = R.Settings_Language,
            Description = options.LanguageHint?.Invoke() ?? (hosts == null
                ? R.Settings_Language_Info
                : string.Format(CultureInfo.CurrentCulture, R.Settings_Language_InfoHosted, hosts)),
            Getter = () => _settings.Language ?? string.Empty,
            Setter = v => _settings.Language = v as string ?? string.Empty,
            FallbackValue = string.Empty,
            EnabledWhen = options.LanguageEnabledWhen,
            ControlMinWidth = 180
        };
        foreach ((string code, string text) in LanguageOptions(languages, _initialLanguage))
        {
            language.Add(code, text);
        }

        var viewMode = new SettingsChoice
        {
            Key = "general.viewmode",
            Title = R.Settings_ViewMode,
            Description = hosts == null ? R.Settings_ViewMode_Info : string.Format(CultureInfo.CurrentCulture, R.Settings_ViewMode_InfoHosted, hosts),
            Getter = () => _settings.AppViewMode,
            Setter = v =>
            {
                if (v is SettingsBase.AppViewModeEnum mode)
                {
                    _settings.AppViewMode = mode;
                }
            },
            ControlMinWidth = 180
        };
        viewMode.Add(SettingsBase.AppViewModeEnum.System, R.Settings_ViewMode_System);
        viewMode.Add(SettingsBase.AppViewModeEnum.Light, R.Settings_ViewMode_Light);
        viewMode.Add(SettingsBase.AppViewModeEnum.Dark, R.Settings_ViewMode_Dark);

        AddGroup(language, viewMode);
    }

    /// <summary>Whether the language differs from the one the dialog started with.</summary>
    public bool LanguageChanged => !string.Equals(_settings.Language ?? string.Empty, _initialLanguage, StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether the view mode differs from the one the dialog started with.</summary>
    public bool ViewModeChanged => _settings.AppViewMode != _initialViewMode;

    /// <summary>
    /// The language list: the system default (empty code) first, then each language by its own
    /// name; the current language stays selectable even when it is not in the list.
    /// </summary>
    internal static List<(string Code, string Text)> LanguageOptions(IEnumerable<string> languages, string current)
    {
        var codes = new List<string>();
        foreach (string code in languages.Append(current))
        {
            if (!string.IsNullOrWhiteSpace(code) && !codes.Contains(code, StringComparer.OrdinalIgnoreCase))
            {
                codes.Add(code);
            }
        }

        var options = new List<(string, string)> { (string.Empty, R.LanguageUsed_Default) };
        options.AddRange(codes.Select(code => (code, SettingsBase.CapitalizeFirstLetter(SettingsBase.GetCultureName(code))))
            .OrderBy(o => o.Item2, StringComparer.CurrentCultureIgnoreCase));
        return options;
    }
}

/// <summary>Options of the update page.</summary>
public class UpdateSettingsPageOptions
{
    public string? Header { get; set; }

    /// <summary>Runs an update check now; the page offers the button only with it.</summary>
    public Action<ISettingsDialogHost>? CheckNow { get; set; }

    /// <summary>The state of the update check for the page; <see cref="UpdateSettingsPage.DescribeLastCheck"/> when null or when it returns null.</summary>
    public Func<string?>? DescribeStatus { get; set; }

    /// <summary>The settings the page edits; set when the page is added.</summary>
    internal IUpdateSettings? Settings { get; set; }
}

/// <summary>The update page: the automatic update check and "Check now".</summary>
public class UpdateSettingsPage : SettingsPage
{
    internal UpdateSettingsPage(IUpdateSettings settings, UpdateSettingsPageOptions options)
        : base("updates", options.Header ?? R.Settings_Updates, "\uE895")
    {
        options.Settings = settings;
        var enabled = new SettingsToggle
        {
            Key = "updates.enabled",
            Title = R.Settings_UpdateCheck,
            Description = R.Settings_UpdateCheck_Info,
            Getter = () => settings.UpdateCheckEnabled,
            Setter = v => settings.UpdateCheckEnabled = v
        };
        var status = new SettingsAction
        {
            Key = "updates.checknow",
            Title = R.Settings_UpdateStatus,
            Describe = () => options.DescribeStatus?.Invoke() ?? DescribeLastCheck(options),
            ButtonText = options.CheckNow != null ? R.Settings_CheckNow : null,
            Invoke = options.CheckNow
        };
        AddGroup(enabled, status);
    }

    /// <summary>When the update check last ran and what it found, as a sentence.</summary>
    public static string DescribeLastCheck(UpdateSettingsPageOptions options)
    {
        return DescribeLastCheck(options.Settings?.LastUpdateCheckUtc, options.Settings?.UpdateAvailableVersion);
    }

    internal static string DescribeLastCheck(DateTime? lastCheckUtc, string? availableVersion)
    {
        if (lastCheckUtc is not { } utc)
        {
            return R.Settings_NeverChecked;
        }

        DateTime local = DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime();
        string text = string.Format(CultureInfo.CurrentCulture, R.Settings_LastCheck, local.ToString("g", CultureInfo.CurrentCulture));
        return string.IsNullOrEmpty(availableVersion)
            ? text
            : text + " " + string.Format(CultureInfo.CurrentCulture, R.About_Update_Available, availableVersion);
    }
}

/// <summary>Options of the log page.</summary>
public class LogSettingsPageOptions
{
    public string? Header { get; set; }

    public string? LogTitle { get; set; }

    public string? LogDescription { get; set; }
}
