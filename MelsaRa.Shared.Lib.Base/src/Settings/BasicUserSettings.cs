using System.Xml.Serialization;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.Shared.Lib.Base.Settings;

/// <summary>
/// The user settings every application has: view mode, language, window position and log.
/// Applications derive their own settings from it, or read just these values from their
/// settings file with <see cref="Init"/> early at start.
/// </summary>
[Serializable]
[XmlRoot("Settings")]
public class BasicUserSettings : SettingsBase, IGeneralSettings
{
    private string? _configFilename;

    public AppViewModeEnum AppViewMode { get; set; }

    /// <summary>The language code chosen by the user ("en", "de", ...); empty for the system's.</summary>
    public string Language { get; set; } = string.Empty;

    /// <summary>The culture name for <see cref="Language"/>; empty when none is chosen.</summary>
    [XmlIgnore]
    public string LanguageCulture => ConvertLangCodeToCulture(Language);

    /// <summary>The placement of the main window as stored by the window.</summary>
    public string WindowPosition { get; set; } = string.Empty;

    public bool LogEnabled { get; set; }

    /// <summary>The lowest level written to the log (see <see cref="Log"/>).</summary>
    public int LogLevel { get; set; } = Log.LevelInfo;

    /// <summary>
    /// Reads these settings from the file (other elements of it are skipped) and remembers the
    /// file. Returns false and keeps the current values when it cannot be read.
    /// </summary>
    public bool Init(string configFilename)
    {
        _configFilename = configFilename;
        if (Load(typeof(BasicUserSettings), configFilename) is not BasicUserSettings stored)
        {
            return false;
        }

        AppViewMode = stored.AppViewMode;
        Language = stored.Language ?? string.Empty;
        WindowPosition = stored.WindowPosition ?? string.Empty;
        LogEnabled = stored.LogEnabled;
        LogLevel = stored.LogLevel;
        return true;
    }

    public override string GetConfigFilename() => _configFilename ?? string.Empty;
}
