/*
 * Immutable description of one network interface, built through init-only properties, with type
 * and status taken from System.Net.NetworkInformation enums.
 */
using System.Net;
using System.Net.NetworkInformation;

namespace MelsaRa.DeskInfo.Lib.Engine;

public sealed class NetworkAdapterInfo
{
    /// <summary>
    /// Defaults to an empty string, so Id and Name are never null unless explicitly assigned null.
    /// </summary>
    public string Id { get; init; } = string.Empty;

    public string Name { get; init; } = string.Empty;

    public string? Description { get; init; }

    public NetworkInterfaceType InterfaceType { get; init; }

    public OperationalStatus OperationalStatus { get; init; }

    /// <summary>
    /// Defaults to -1 when not initialized, so zero and unset remain distinguishable.
    /// </summary>
    public long SpeedBitsPerSecond { get; init; } = -1L;

    public PhysicalAddress? PhysicalAddress { get; init; }

    public string? MacAddress { get; init; }

    /// <summary>
    /// Nullable, so DHCP state can be true, false or unset.
    /// </summary>
    public bool? IsDhcpEnabled { get; init; }

    public string? DnsSuffix { get; init; }

    public bool IsActive { get; init; }

    /// <summary>
    /// Each address list starts as a shared empty array, so callers can enumerate without a null
    /// check unless null is assigned.
    /// </summary>
    public IReadOnlyList<IPAddress> UnicastAddresses { get; init; } = Array.Empty<IPAddress>();

    public IReadOnlyList<IPAddress> GatewayAddresses { get; init; } = Array.Empty<IPAddress>();

    public IReadOnlyList<IPAddress> DhcpServerAddresses { get; init; } = Array.Empty<IPAddress>();

    public IReadOnlyList<IPAddress> DnsServerAddresses { get; init; } = Array.Empty<IPAddress>();

    public IReadOnlyList<IPAddress> WinsServerAddresses { get; init; } = Array.Empty<IPAddress>();

    /// <summary>
    /// Traffic counters stay null when not supplied, unlike SpeedBitsPerSecond's sentinel.
    /// </summary>
    public long? BytesSent { get; init; }

    public long? BytesReceived { get; init; }
}
