using System;
using System.Collections.Generic;
using System.Linq;

namespace MelsaRa.ValnoLio.DeviceManager;

/// <summary>
/// Whether a database entry is a driver or a service.
/// </summary>
public enum EntryKind
{
    Driver,
    Service,
}

/// <summary>
/// The start type of a driver or service, as its <c>Start</c> value stores it.
/// </summary>
public enum StartType : uint
{
    Boot = 0,
    System = 1,
    Automatic = 2,
    Manual = 3,
    Disabled = 4,
}

/// <summary>
/// One driver or service of an offline Windows installation, and what its start type and location on
/// the disk are - every field is what the hive says.
/// </summary>
public sealed record ServiceEntry(
    string Name,
    string DisplayName,
    string Description,
    EntryKind Kind,
    uint? Type,
    uint StartValue,
    bool DelayedAutoStart,
    bool TriggerStart,
    string ImagePath,
    string ServiceDll,
    string File,
    bool FileMissing,
    string LogOnAs,
    string Group,
    IReadOnlyList<string> DependOnService,
    IReadOnlyList<string> DependOnGroup)
{
    /// <summary>What the start type means - 0 Boot, 1 System, 2 Automatic, 3 Manual, 4 Disabled.</summary>
    public StartType Start => (StartType)StartValue;

    /// <summary>Whether the start type is one of the five <see cref="StartType"/> values.</summary>
    public bool HasKnownStart => StartValue <= 4;

    /// <summary>
    /// Whether this entry may be given this start type.
    /// </summary>
    /// <remarks>
    /// Boot (0) and System (1) are start types of drivers; a service can not have them.
    /// </remarks>
    public bool Allows(StartType start) => Kind == EntryKind.Driver || start is not (StartType.Boot or StartType.System);
    /// <summary>Whether this is a driver that is loaded at boot or system start.</summary>
    public bool IsBootCritical => Kind == EntryKind.Driver && StartValue <= 1;
}

/// <summary>
/// The drivers and services of an offline installation, read out of its <c>SYSTEM</c> hive.
/// </summary>
public sealed record ServiceSnapshot(
    string WindowsDirectory,
    string SystemHive,
    string ControlSet,
    IReadOnlyList<ServiceEntry> Entries,
    IReadOnlyList<string> Warnings)
{
    /// <summary>The entry of this name, or <see langword="null"/> when there is none - names are compared without regard to case.</summary>
    public ServiceEntry Find(string name)
        => Entries.FirstOrDefault(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>The entries that name this one in their <c>DependOnService</c>, in database order.</summary>
    public IReadOnlyList<ServiceEntry> RequiredBy(string name)
        => Entries.Where(e => e.DependOnService.Contains(name, StringComparer.OrdinalIgnoreCase)).ToList();
}
