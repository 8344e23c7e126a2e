/*
 * Optional IPv4 and IPv6 addresses and a DNS name, each fixed once initialized.
 */
using System.Net;

namespace MelsaRa.DeskInfo.Lib.Engine;

public sealed class ExternalAddressInfo
{
    public IPAddress? IPv4Address { get; init; }

    public IPAddress? IPv6Address { get; init; }

    public string? DnsName { get; init; }
}
