namespace MelsaRa.Shared.Lib.Base.Settings;

/// <summary>The settings of a general settings page: language and view mode.</summary>
public interface IGeneralSettings
{
    /// <summary>The language code chosen by the user; empty for the system's.</summary>
    string Language { get; set; }

    SettingsBase.AppViewModeEnum AppViewMode { get; set; }
}
