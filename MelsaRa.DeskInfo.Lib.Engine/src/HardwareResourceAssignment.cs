namespace MelsaRa.DeskInfo.Lib.Engine;

/// <summary>
/// One hardware resource (IRQ, DMA channel, I/O or memory range) held by one PnP device, from
/// Win32_PnPAllocatedResource.
/// </summary>
/// <param name="Type">The kind of resource.</param>
/// <param name="Start">Where the resource begins (the IRQ number, channel or start address).</param>
/// <param name="End">The end of a range, or <c>null</c> when unknown or not a range.</param>
/// <param name="Text">The resource as shown in the report ("IRQ 16", "0x000003F8-0x000003FF").</param>
/// <param name="Device">The owning device, or <c>null</c> when it has no PnP entry.</param>
/// <param name="DeviceId">The owning device's PnP device id.</param>
internal sealed record HardwareResourceAssignment(
    HardwareResourceType Type,
    ulong Start,
    ulong? End,
    string Text,
    PnpDevice? Device,
    string DeviceId);
