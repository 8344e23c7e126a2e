namespace MelsaRa.License.SharedLib.Data;

/// <summary>
/// The result of the last check for a new version of the program, kept in the program's settings.
/// </summary>
public class UpdateCheck
{
    /// <summary>Whether a newer version than the running one is offered.</summary>
    public bool IsUpdateAvailable { get; set; }

    /// <summary>Whether the check confirmed that the running version is the newest.</summary>
    public bool IsProductCurrent { get; set; }

    /// <summary>The version offered by the last check; null when none.</summary>
    public string? NewVersionAvailable { get; set; }
}
