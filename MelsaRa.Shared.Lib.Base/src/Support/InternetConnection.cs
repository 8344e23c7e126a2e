using System.Net.NetworkInformation;

namespace MelsaRa.Shared.Lib.Base.Support;

/// <summary>Tells whether the machine has a network connection that can reach beyond itself.</summary>
public static class InternetConnection
{
    /// <summary>
    /// True when a network interface other than loopback and tunnels is up and has a default
    /// gateway (a route out of the local machine).
    /// </summary>
    public static bool IsConnected
    {
        get
        {
            try
            {
                if (!NetworkInterface.GetIsNetworkAvailable())
                {
                    return false;
                }
                return NetworkInterface.GetAllNetworkInterfaces().Any(n =>
                    n.OperationalStatus == OperationalStatus.Up
                    && n.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
                    && n.GetIPProperties().GatewayAddresses.Any(g => !g.Address.Equals(System.Net.IPAddress.Any)));
            }
            catch (NetworkInformationException)
            {
                return false;
            }
        }
    }
}
