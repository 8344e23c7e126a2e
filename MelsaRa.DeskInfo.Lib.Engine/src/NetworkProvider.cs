/*
 * Builds a point-in-time picture of the machine's networking and, separately, looks up the public
 * address through a configured web service. GetSnapshotAsync runs GetSnapshotCore on the thread
 * pool. That method reads the host and domain names and lists every adapter except loopback and
 * tunnel ones. It picks an active adapter, either the one matching the preferred description or
 * the one the routing table uses for 0.0.0.0. From there it derives the connection type, the local
 * IPv4 address, the IPv6 addresses, the subnet mask and the metered flag, and builds a
 * NetworkAdapterInfo for each adapter. Most failures are logged and leave the affected fields null
 * or empty, and the cancellation token is checked between stages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Windows.Networking.Connectivity;

namespace MelsaRa.DeskInfo.Lib.Engine;

/// <summary>
/// Provides network information through <see cref="NetworkInterface"/> and related APIs.
/// </summary>
public sealed class NetworkProvider
{
    #region Fields

    private readonly EngineOptions _options;
    private readonly IEngineLogger _log;
    /// <summary>
    /// A single static HttpClient serves every NetworkProvider instance, so its settings apply to
    /// all external-address requests.
    /// </summary>
    private static readonly HttpClient s_httpClient = new();

    #endregion

    #region Construction

    public NetworkProvider(EngineOptions options)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _log = _options.Logger;
        // Copied once at construction; setting the property later changes only this instance and
        // affects the next snapshot, not the options object.
        PreferredNetworkAdapterDescription = _options.PreferredNetworkAdapterDescription;
    }

    #endregion

    #region Properties

    /// <summary>
    /// Gets or sets the description of the network adapter to treat as the active adapter.
    /// The value is compared case-insensitively against <see cref="NetworkInterface.Description"/>.
    /// </summary>
    public string? PreferredNetworkAdapterDescription { get; set; }

    #endregion

    /// <summary>
    /// Gets the local <see cref="NetworkSnapshot"/> including connection, IP and adapter information.
    /// </summary>
    public Task<NetworkSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default)
        => Task.Run(() => GetSnapshotCore(cancellationToken), cancellationToken);

    /// <summary>
    /// Gets the external (public) IP address by querying the configured external-IP service.
    /// Returns <c>null</c> when no external-IP service is configured or the request fails.
    /// </summary>
    public async Task<IPAddress?> GetExternalIpAddressAsync(CancellationToken cancellationToken = default)
    {
        ExternalAddressInfo? info = await GetExternalAddressInfoAsync(cancellationToken).ConfigureAwait(false);
        // IPv4 is preferred over IPv6. A reply that carried only a DNS name yields null here even
        // though the info object is not null.
        return info?.IPv4Address ?? info?.IPv6Address;
    }

    /// <summary>
    /// Gets external (public) IPv4 address, IPv6 address and DNS name by querying the
    /// configured external-IP service. Returns <c>null</c> when no service is configured
    /// or the request fails.
    /// </summary>
    public async Task<ExternalAddressInfo?> GetExternalAddressInfoAsync(CancellationToken cancellationToken = default)
    {
        Uri? serviceUri = _options.ExternalIpServiceUri;
        if (serviceUri == null)
            return null;

        IPAddress? ipv4AddressExternal = null;
        IPAddress? ipv6AddressExternal = null;
        string? dnsNameExternal = null;

        try
        {
            string _response = await s_httpClient.GetStringAsync(serviceUri, cancellationToken).ConfigureAwait(false);

            foreach (string keyValue in _response.Split(["\r\n", "\n"], System.StringSplitOptions.RemoveEmptyEntries).ToList())
            {
                string[] keyValuePair = keyValue.Split([": "], System.StringSplitOptions.RemoveEmptyEntries);
                if (keyValuePair.Length == 2)
                {
                    switch (keyValuePair[0])
                    {
                        case "ipv4":
                            // IPAddress.Parse throws on malformed text. The general catch then
                            // logs it, and any fields parsed from earlier lines are still
                            // returned.
                            ipv4AddressExternal = System.Net.IPAddress.Parse(keyValuePair[1]);
                            break;
                        case "ipv6":
                            ipv6AddressExternal = System.Net.IPAddress.Parse(keyValuePair[1]);
                            break;
                        case "dns":
                            dnsNameExternal = keyValuePair[1];
                            break;
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Rethrown so a cancelled call surfaces as cancellation instead of being logged and
            // turned into a null result.
            throw;
        }
        catch (Exception ex)
        {
            _log.Warn("Error querying external IP address", ex);
        }

        // Null only when no recognised key was found; a partial reply still produces an object
        // with the missing fields null.
        if (ipv4AddressExternal == null && ipv6AddressExternal == null && dnsNameExternal == null)
            return null;

        return new ExternalAddressInfo
        {
            IPv4Address = ipv4AddressExternal,
            IPv6Address = ipv6AddressExternal,
            DnsName = dnsNameExternal
        };
    }

    private NetworkSnapshot GetSnapshotCore(CancellationToken cancellationToken)
    {
        // Taken before any querying, so the timestamp marks when collection started rather than
        // when it finished.
        System.DateTime _timestampUtc = System.DateTime.UtcNow;

        // Host / DNS properties
        string? _hostName = null;
        string? _primaryDnsSuffix = null;
        try
        {
            IPGlobalProperties ip = IPGlobalProperties.GetIPGlobalProperties();
            _hostName = ip.HostName;
            // Empty host and domain names are normalised to null, so consumers need only a null
            // check.
            if (string.IsNullOrEmpty(_hostName))
                _hostName = null;

            string? domain = ip.DomainName;
            if (string.IsNullOrEmpty(domain))
                domain = null;
            _primaryDnsSuffix = domain;
        }
        catch (Exception ex)
        {
            _log.Warn("Error reading IP global properties", ex);
        }

        // Cancellation checkpoints sit between stages. A cancelled token throws
        // OperationCanceledException out of the Task.Run started by GetSnapshotAsync.
        cancellationToken.ThrowIfCancellationRequested();

        // Adapters
        List<NetworkInterface> adapters;
        try
        {
            adapters = NetworkInterface.GetAllNetworkInterfaces()
                .Where(p => IsValidNetworkInterface(p))
                .ToList();
        }
        catch (Exception ex)
        {
            _log.Error("Error enumerating network interfaces", ex);
            // On failure the snapshot continues with no adapters instead of failing as a whole.
            adapters = new List<NetworkInterface>();
        }

        // GetActiveNetworkInterface enumerates the interfaces again on its own. The result is
        // therefore matched to the adapter list by Id further down, not by reference.
        NetworkInterface? _activeAdapter = GetActiveNetworkInterface();

        cancellationToken.ThrowIfCancellationRequested();

        IPAddress? _ipv4AddressLocal = null;
        NetworkConnectionType? _connectionType = null;
        try
        {
            if (_activeAdapter != null)
            {
                NetworkInterface netInterface = _activeAdapter;

                // Adapter types other than Wi-Fi and Ethernet leave the connection type null.
                if (netInterface.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                    _connectionType = NetworkConnectionType.WiFi;
                else if (netInterface.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                    _connectionType = NetworkConnectionType.Ethernet;

                // The filter ignores the address itself and only tests whether the active adapter
                // has at least one gateway. Without a gateway, no IPv4 address is taken. Otherwise
                // the last IPv4 unicast address in the list wins.
                foreach (UnicastIPAddressInformation ip2 in netInterface.GetIPProperties().UnicastAddresses
                    .Where(x => netInterface.GetIPProperties().GatewayAddresses.Count > 0))
                {
                    if (ip2.Address.AddressFamily == AddressFamily.InterNetwork)
                        _ipv4AddressLocal = ip2.Address;
                }
            }
        }
        catch (Exception ex)
        {
            _log.Error("Error updating IP address", ex);
            // Cleared so a value assigned before the exception does not reach the snapshot.
            _ipv4AddressLocal = null;
        }

        cancellationToken.ThrowIfCancellationRequested();

        IPAddress? _ipv6AddressLinkLocal = null;
        IPAddress? _ipv6AddressLocal = null;
        IPAddress? _ipv4SubnetMask = null;

        try
        {
            // This pass finds the up adapter that owns the chosen IPv4 address and takes the IPv6
            // addresses and subnet mask from it. When no IPv4 address was found, those three
            // fields stay null.
            foreach (NetworkInterface networkInterface in adapters)
            {
                if (networkInterface.OperationalStatus == OperationalStatus.Up)
                {
                    IPInterfaceProperties ipProperties = networkInterface.GetIPProperties();

                    foreach (UnicastIPAddressInformation unicastIPAddressInformation in ipProperties.UnicastAddresses)
                    {
                        // Both sides are reparsed from their text form before Equals, so the
                        // comparison is by address value.
                        IPAddress currentAddress = IPAddress.Parse(unicastIPAddressInformation.Address.ToString());

                        if (_ipv4AddressLocal != null && currentAddress.Equals(IPAddress.Parse(_ipv4AddressLocal.ToString())))
                        {
                            if (_activeAdapter == null)
                                _activeAdapter = networkInterface;

                            foreach (UnicastIPAddressInformation addressInfo in ipProperties.UnicastAddresses)
                            {
                                if (addressInfo.Address.AddressFamily == AddressFamily.InterNetworkV6)
                                {
                                    // An address in the link-local range is treated as
                                    // link-local. Any other IPv6 address counts as
                                    // local, and the last one seen wins.
                                    if (addressInfo.Address.IsIPv6LinkLocal)
                                        _ipv6AddressLinkLocal = addressInfo.Address;
                                    else if (!addressInfo.Address.Equals(_ipv6AddressLocal))
                                        _ipv6AddressLocal = addressInfo.Address;
                                }

                                // Only IPv4 entries whose suffix origin is not LinkLayerAddress
                                // supply the mask; when several qualify, the last one wins.
                                if (addressInfo.SuffixOrigin != SuffixOrigin.LinkLayerAddress &&
                                    addressInfo.Address.AddressFamily == AddressFamily.InterNetwork &&
                                    !addressInfo.IPv4Mask.Equals(_ipv4SubnetMask))
                                {
                                    _ipv4SubnetMask = addressInfo.IPv4Mask;
                                }
                            }
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _log.Warn("Error reading adapter addresses", ex);
        }

        cancellationToken.ThrowIfCancellationRequested();

        // Read through the WinRT connection profile rather than from the chosen adapter, so it
        // describes whatever profile Windows reports for internet access.
        bool? _connectionIsMetered = GetIsConnectionMetered();

        // Build adapter info
        var adapterInfos = new List<NetworkAdapterInfo>(adapters.Count);
        foreach (NetworkInterface networkInterface in adapters)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Each adapter's IsActive flag comes from comparing its Id with the active adapter's
            // Id.
            adapterInfos.Add(CreateAdapterInfo(networkInterface, _activeAdapter));
        }

        NetworkAdapterInfo? _activeAdapterInfo = null;
        if (_activeAdapter != null)
        {
            // The fallback builds the active adapter's info directly. It applies when the adapter
            // enumeration failed or the adapter set changed between the two enumerations.
            _activeAdapterInfo = adapterInfos.FirstOrDefault(a => a.Id == _activeAdapter.Id)
                ?? CreateAdapterInfo(_activeAdapter, _activeAdapter);
        }

        return new NetworkSnapshot
        {
            TimestampUtc = _timestampUtc,
            HostName = _hostName,
            PrimaryDnsSuffix = _primaryDnsSuffix,
            Adapters = adapterInfos,
            ActiveAdapter = _activeAdapterInfo,
            ConnectionType = _connectionType,
            IsConnectionMetered = _connectionIsMetered,
            IPv4AddressLocal = _ipv4AddressLocal,
            IPv4SubnetMask = _ipv4SubnetMask,
            IPv6AddressLocal = _ipv6AddressLocal,
            IPv6AddressLinkLocal = _ipv6AddressLinkLocal
        };
    }

    private NetworkAdapterInfo CreateAdapterInfo(NetworkInterface networkInterface, NetworkInterface? activeNetworkInterface)
    {
        PhysicalAddress? macAddress = null;
        string? formattedMacAddress = null;
        try
        {
            // PhysicalAddress.ToString gives hex digits without separators. The loop cuts them
            // into pairs, e.g. "001A2B3C4D5E" becomes "00:1A:2B:3C:4D:5E". An adapter with no
            // hardware address yields an empty string.
            macAddress = networkInterface.GetPhysicalAddress();
            string macAddressString = macAddress.ToString();

            var formatted = new List<string>();
            while (macAddressString.Length > 0)
            {
                formatted.Add(macAddressString.Substring(0, 2));
                macAddressString = macAddressString.Substring(2);
            }
            formattedMacAddress = string.Join(":", formatted);
        }
        catch (Exception ex)
        {
            _log.Warn($"Error reading physical address of adapter '{networkInterface.Name}'", ex);
        }

        // -1 stands for a speed that could not be read.
        long speed = -1;
        try
        {
            speed = networkInterface.Speed;
        }
        catch
        {
            // ignore
        }

        bool? _isDhcpEnabled = null;
        string? _dnsSuffix = null;
        // Lists default to empty so the result never carries null collections. If reading the
        // properties fails partway, lists filled before the failure are kept.
        IReadOnlyList<IPAddress> _unicastAddresses = System.Array.Empty<IPAddress>();
        IReadOnlyList<IPAddress> _gatewayAddresses = System.Array.Empty<IPAddress>();
        IReadOnlyList<IPAddress> _dhcpServerAddresses = System.Array.Empty<IPAddress>();
        IReadOnlyList<IPAddress> _dnsServerAddresses = System.Array.Empty<IPAddress>();
        IReadOnlyList<IPAddress> _winsServerAddresses = System.Array.Empty<IPAddress>();

        try
        {
            IPInterfaceProperties ipInterfaceProperties = networkInterface.GetIPProperties();
            _dnsSuffix = string.IsNullOrEmpty(ipInterfaceProperties.DnsSuffix) ? null : ipInterfaceProperties.DnsSuffix;
            _unicastAddresses = ipInterfaceProperties.UnicastAddresses.Select(u => u.Address).ToList();
            _gatewayAddresses = ipInterfaceProperties.GatewayAddresses.Select(g => g.Address).ToList();
            _dhcpServerAddresses = ipInterfaceProperties.DhcpServerAddresses.ToList();
            _dnsServerAddresses = ipInterfaceProperties.DnsAddresses.ToList();
            _winsServerAddresses = ipInterfaceProperties.WinsServersAddresses.ToList();

            try
            {
                // Read in its own try so that an adapter without usable IPv4 settings still
                // reports its other IP properties, with DHCP left unknown.
                _isDhcpEnabled = ipInterfaceProperties.GetIPv4Properties()?.IsDhcpEnabled;
            }
            catch
            {
                _isDhcpEnabled = null;
            }
        }
        catch (Exception ex)
        {
            _log.Warn($"Error reading IP properties of adapter '{networkInterface.Name}'", ex);
        }

        long? _bytesSent = null;
        long? _bytesReceived = null;
        try
        {
            // Traffic counters stay null when statistics cannot be read.
            IPInterfaceStatistics statistics = networkInterface.GetIPStatistics();
            _bytesSent = statistics.BytesSent;
            _bytesReceived = statistics.BytesReceived;
        }
        catch
        {
            // ignore
        }

        return new NetworkAdapterInfo
        {
            Id = networkInterface.Id,
            Name = networkInterface.Name,
            Description = networkInterface.Description,
            InterfaceType = networkInterface.NetworkInterfaceType,
            OperationalStatus = networkInterface.OperationalStatus,
            SpeedBitsPerSecond = speed,
            PhysicalAddress = macAddress,
            MacAddress = formattedMacAddress,
            IsDhcpEnabled = _isDhcpEnabled,
            DnsSuffix = _dnsSuffix,
            IsActive = networkInterface.Id == activeNetworkInterface?.Id,
            UnicastAddresses = _unicastAddresses,
            GatewayAddresses = _gatewayAddresses,
            DhcpServerAddresses = _dhcpServerAddresses,
            DnsServerAddresses = _dnsServerAddresses,
            WinsServerAddresses = _winsServerAddresses,
            BytesSent = _bytesSent,
            BytesReceived = _bytesReceived
        };
    }

    private NetworkInterface? GetActiveNetworkInterface()
    {
        // With a preferred description, only a case-insensitive match is returned. If none
        // matches, the result is null and the routing-based lookup is not tried.
        if (!string.IsNullOrEmpty(PreferredNetworkAdapterDescription))
        {
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces()
                .Where(p => IsValidNetworkInterface(p)).ToList())
            {
                if (string.Compare(adapter.Description, PreferredNetworkAdapterDescription, true) == 0)
                    return adapter;
            }
        }
        else
        {
            try
            {
                return GetBestNetworkInterface(IPAddress.Parse("0.0.0.0"));
            }
            catch (Exception ex)
            {
                _log.Error("Error getting best network interface", ex);
            }
        }

        return null;
    }

    private static NetworkInterface GetBestNetworkInterface(IPAddress remoteAddress)
    {
        uint destAddr = System.BitConverter.ToUInt32(remoteAddress.GetAddressBytes(), 0);

        uint interfaceIndex = 0;
        // A nonzero return from the native call is treated as an error code and raised as
        // NetworkInformationException.
        uint result = (uint)NetworkNativeMethods.GetBestInterface(destAddr, ref interfaceIndex);
        if (result != 0)
            throw new NetworkInformationException((int)result);

        var operationalAdapters = NetworkInterface.GetAllNetworkInterfaces()
            .Where(p => IsValidNetworkInterface(p)).ToList();

        NetworkInterface? bestNetworkInterface = null;

        foreach (NetworkInterface adapter in operationalAdapters)
        {
            // The routed interface is identified by matching its IPv4 interface index. Adapters
            // without IPv4 are skipped before GetIPv4Properties is called.
            if (adapter.Supports(NetworkInterfaceComponent.IPv4) &&
                adapter.GetIPProperties().GetIPv4Properties().Index == interfaceIndex)
            {
                bestNetworkInterface = adapter;
                break;
            }
        }

        // Fallback order: the routed adapter if it is up, else the first up adapter, else the
        // routed adapter even if down, else the first listed adapter. Only when the list is empty
        // does it throw.
        if (bestNetworkInterface != null && IsAdapterUp(bestNetworkInterface))
            return bestNetworkInterface;

        foreach (NetworkInterface adapter in operationalAdapters)
        {
            if (IsAdapterUp(adapter))
                return adapter;
        }

        if (bestNetworkInterface != null)
            return bestNetworkInterface;

        if (operationalAdapters.Count > 0)
            return operationalAdapters[0];

        throw new System.InvalidOperationException($"Could not find best interface for {remoteAddress}.");
    }

    private static bool IsAdapterUp(NetworkInterface adapter)
    {
        // Excludes loopback and tunnel types as well as checking status, so it can be used on any
        // adapter list.
        return adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
               adapter.NetworkInterfaceType != NetworkInterfaceType.Tunnel &&
               adapter.OperationalStatus == OperationalStatus.Up;
    }

    private static bool IsValidNetworkInterface(NetworkInterface networkInterface)
    {
        // Loopback and tunnel adapters are excluded from every adapter list and from
        // active-adapter selection.
        if (networkInterface.NetworkInterfaceType == NetworkInterfaceType.Loopback)
            return false;

        if (networkInterface.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
            return false;

        return true;
    }

    private static bool? GetIsConnectionMetered()
    {
        try
        {
            ConnectionCost? cost = Windows.Networking.Connectivity.NetworkInformation
                .GetInternetConnectionProfile()?.GetConnectionCost();

            NetworkCostType? costType = cost?.NetworkCostType;
            // No profile, no cost information, Unknown and Unrestricted all count as not metered.
            // Any other cost type counts as metered, and null is returned only when the WinRT call
            // throws.
            if (costType == null || costType == NetworkCostType.Unknown || costType == NetworkCostType.Unrestricted)
                return false;

            return true;
        }
        catch
        {
            return null;
        }
    }
}
