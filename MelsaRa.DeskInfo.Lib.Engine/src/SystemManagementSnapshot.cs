using System;

namespace MelsaRa.DeskInfo.Lib.Engine;

/// <summary>
/// Fasst verwaltungs- und domänenbezogene daten zusammen: domänenzugehörigkeit, azure ad-join, letztes windows-update, ausstehender neustart, windows-aktivierungsstatus und akkuwerte. exchange online und sharepoint online werden nicht erfasst.
/// </summary>
public sealed record SystemManagementSnapshot
{
    // domain join

    /// <summary>
    /// Null, wenn die information nicht verfugbar ist (bei fehlendem wmi-zugriff).
    /// </summary>
    public bool? PartOfDomain { get; init; }

    /// <summary>
    /// Null, wenn nicht in einer domanne bzw. die information nicht verfugbar ist.
    /// </summary>
    public string? DomainName { get; init; }

    /// <summary>
    /// Null, wenn nicht in einer arbeitsgruppe bzw. die information nicht verfugbar ist.
    /// </summary>
    public string? WorkgroupName { get; init; }

    /// <summary>
    /// Ob diese maschine azure ad-joined ist; heuristisch aus registry-indikatoren gelesen.
    /// </summary>
    public bool IsAzureAdJoined { get; init; }

    // windows update

    /// <summary>
    /// Null, wenn der wert nicht verfugbar ist.
    /// </summary>
    public string? LastWindowsUpdateHotfixId { get; init; }

    /// <summary>
    /// Null, wenn der wert nicht verfugbar ist.
    /// </summary>
    public DateTime? LastWindowsUpdateInstalledOn { get; init; }

    /// <summary>
    /// False both when no pending-restart key exists and when the registry could not be read.
    /// </summary>
    public bool IsRebootPending { get; init; }

    // windows licensing — aus SoftwareLicensingProduct.LicenseStatus; null, wenn nicht erfassbar.
    public WindowsLicenseStatus? LicenseStatus { get; init; }

    // battery — desktops ohne akku liefern null.
    /// <summary>
    /// Design-kapazitat des akkus in mwh; null fur desktops ohne akku.
    /// </summary>
    public ulong? BatteryDesignedCapacityMilliwattHours { get; init; }

    /// <summary>
    /// Volle kapazitat des akkus in mwh; null fur desktops ohne akku.
    /// </summary>
    public ulong? BatteryFullChargedCapacityMilliwattHours { get; init; }
}
