namespace MelsaRa.Shared.Lib.Base.Settings;

/// <summary>The settings of the program update check.</summary>
public interface IUpdateSettings
{
    /// <summary>Whether the update check runs.</summary>
    bool UpdateCheckEnabled { get; set; }

    /// <summary>When the last update check ran (UTC); null before the first.</summary>
    DateTime? LastUpdateCheckUtc { get; set; }

    /// <summary>The version found by the last check and not installed yet; null or empty for none.</summary>
    string? UpdateAvailableVersion { get; set; }
}
