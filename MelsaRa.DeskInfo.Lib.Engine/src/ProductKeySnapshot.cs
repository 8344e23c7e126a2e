namespace MelsaRa.DeskInfo.Lib.Engine;

/// <summary>
/// The Windows and OEM product keys of the machine.
/// </summary>
public sealed record ProductKeySnapshot
{
    /// <summary>
    /// The key Windows is installed with, decoded from <c>DigitalProductId</c> under
    /// <c>HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion</c>.
    /// <c>null</c> when unreadable.
    /// </summary>
    public string? OsProductKey { get; init; }

    /// <summary>
    /// The firmware-resident OEM key, read from
    /// <c>SoftwareLicensingService.OA3xOriginalProductKey</c>. <c>null</c> when none is present.
    /// </summary>
    public string? OemProductKey { get; init; }
}
