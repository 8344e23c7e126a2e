namespace MelsaRa.ValnoLio.DeviceManager.WinApp;

/// <summary>
/// Which entries are listed.
/// </summary>
public enum Listing
{
    /// <summary>Services and drivers</summary>
    All,
    /// <summary>Services only</summary>
    Services,
    /// <summary>Drivers only</summary>
    Drivers
}
