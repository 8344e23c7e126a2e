using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;

namespace MelsaRa.DeskInfo.Lib.Engine;

/// <summary>
/// Represents a consistent snapshot of the local network configuration.
/// </summary>
public sealed class NetworkSnapshot
{
    /// <summary>
    /// Gets the UTC time at which the snapshot was taken.
    /// </summary>
    public System.DateTime TimestampUtc { get; init; }

    /// <summary>
    /// Gets the host name of the computer.
    /// </summary>
    public string? HostName { get; init; }

    /// <summary>
    /// Gets the primary DNS suffix of the computer.
    /// </summary>
    public string? PrimaryDnsSuffix { get; init; }

    /// <summary>
    /// Gets all network adapters.
    /// </summary>
    public IReadOnlyList<NetworkAdapterInfo> Adapters { get; init; } = System.Array.Empty<NetworkAdapterInfo>();

    /// <summary>
    /// Gets the currently active network adapter, or <c>null</c> if none.
    /// </summary>
    public NetworkAdapterInfo? ActiveAdapter { get; init; }

    /// <summary>
    /// Gets the connection type of the active adapter, or <c>null</c> if unknown.
    /// </summary>
    public NetworkConnectionType? ConnectionType { get; init; }

    /// <summary>
    /// Gets a value indicating whether the connection is metered, or <c>null</c> if unknown.
    /// </summary>
    public bool? IsConnectionMetered { get; init; }

    /// <summary>
    /// Gets the local IPv4 address of the active connection, or <c>null</c> if not assigned.
    /// </summary>
    public IPAddress? IPv4AddressLocal { get; init; }

    /// <summary>
    /// Gets the local IPv4 subnet mask of the active connection, or <c>null</c> if not assigned.
    /// </summary>
    public IPAddress? IPv4SubnetMask { get; init; }

    /// <summary>
    /// Gets the local (non link-local) IPv6 address of the active connection, or <c>null</c> if not assigned.
    /// </summary>
    public IPAddress? IPv6AddressLocal { get; init; }

    /// <summary>
    /// Gets the link-local IPv6 address of the active connection, or <c>null</c> if not assigned.
    /// </summary>
    public IPAddress? IPv6AddressLinkLocal { get; init; }
}
