namespace MelsaRa.ShellConfig.Lib
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Threading;

    /// <summary>
    /// The physical network adapters with their IP configuration (WMI), and the wireless networks in
    /// reach (wlanapi). The WLAN service is started first when it is not running.
    /// </summary>
    public sealed class Network
    {
        #region Fields

        private const string Source = "Network";

        private const string WlanService = "WlanSvc";

        /// <summary>How long the WLAN service is given to come up.</summary>
        private static readonly TimeSpan ServiceStartTimeout = TimeSpan.FromSeconds(15);

        private const uint WlanClientVersion = 2;

        /// <summary>Size of WLAN_INTERFACE_INFO: the GUID, the description (256 WCHAR) and the state.</summary>
        private const int InterfaceInfoSize = 16 + 512 + 4;

        /// <summary>Size of WLAN_AVAILABLE_NETWORK; its DOT11_SSID starts after the 256-WCHAR profile name.</summary>
        private const int AvailableNetworkSize = 628;

        private const int SsidOffset = 512;

        #endregion

        #region Properties

        public List<NetworkDevice> NetworkDevices { get; } = new List<NetworkDevice>();

        /// <summary>The wireless networks in reach, each SSID once; hidden networks (no SSID) are left out.</summary>
        public List<WlanNetwork> NetworkIdentifiersSSID { get; } = new List<WlanNetwork>();

        #endregion

        #region Methods

        /// <summary>
        /// Both lists are cleared first, so a repeated scan replaces the previous result instead of
        /// adding to it.
        /// </summary>
        public void Scan()
        {
            NetworkDevices.Clear();
            NetworkIdentifiersSSID.Clear();

            // Adapters and configurations share the Index key.
            var configurations = new Dictionary<long, NetworkAdapterConfiguration>();
            foreach(var row in Wmi.Query(Wmi.CimV2, "SELECT Index, IPAddress FROM Win32_NetworkAdapterConfiguration"))
            {
                // IPAddress is null while the adapter has no address. If two rows share an Index,
                // the later row overwrites the earlier one.
                configurations[Wmi.Number(row, "Index")] = new NetworkAdapterConfiguration(row["IPAddress"] as string[]);
            }

            foreach(var row in Wmi.Query(Wmi.CimV2, "SELECT Index, Name FROM Win32_NetworkAdapter WHERE PhysicalAdapter = TRUE"))
            {
                // With no configuration row for this Index, configuration stays null and the
                // adapter is still listed.
                configurations.TryGetValue(Wmi.Number(row, "Index"), out var configuration);
                NetworkDevices.Add(new NetworkDevice(new NetworkAdapter(Wmi.Text(row, "Name") ?? "?"), configuration));
            }

            if(StartWlanService())
            {
                // Several interfaces can report the same SSID, so Distinct keeps one entry per
                // string (ordinal equality).
                foreach(var ssid in WirelessNetworks().Distinct())
                {
                    NetworkIdentifiersSSID.Add(new WlanNetwork(ssid));
                }
            }
        }

        /// <summary>
        /// Starts the WLAN service unless it runs; false when there is none (WinPE without its
        /// wireless component) or it does not come up.
        /// </summary>
        private static bool StartWlanService()
        {
            var query = "SELECT Name, State FROM Win32_Service WHERE Name = '" + WlanService + "'";
            // State is read inside the projection because Wmi.Query disposes each row once the
            // enumeration moves on. ToList finishes the query before the rows are inspected.
            var service = Wmi.Query(Wmi.CimV2, query).Select(row => Wmi.Text(row, "State")).ToList();
            if(service.Count == 0)
            {
                Diagnostics.Write(Diagnostics.Severity.Info, Source, "There is no WLAN service; wireless networks are not listed.");
                return false;
            }

            // The query filters on the service name, so only the first row is looked at.
            if(service[0] == "Running")
            {
                return true;
            }

            Diagnostics.Write(Diagnostics.Severity.Info, Source, "Starting the WLAN service.");
            // The service is queried again because the rows of the first query were disposed after
            // use, and StartService needs a live row.
            foreach(var row in Wmi.Query(Wmi.CimV2, query))
            {
                using(var result = row.InvokeMethod("StartService", null, null))
                {
                    // 10: the service is already running.
                    var code = Wmi.Number(result, "ReturnValue");
                    // Any return code other than 0 or 10 ends the attempt with a warning.
                    if(code != 0 && code != 10)
                    {
                        Diagnostics.Write(Diagnostics.Severity.Warning, Source, "The WLAN service could not be started (code " + code + ").");
                        return false;
                    }
                }
            }

            // A successful return code does not mean the service is running yet, so State is
            // polled every 500 ms until the deadline. For 15 s that is about 30 polls.
            var deadline = DateTime.UtcNow + ServiceStartTimeout;
            while(DateTime.UtcNow < deadline)
            {
                if(Wmi.Query(Wmi.CimV2, query).Any(row => Wmi.Text(row, "State") == "Running"))
                {
                    return true;
                }

                Thread.Sleep(500);
            }

            Diagnostics.Write(Diagnostics.Severity.Warning, Source, "The WLAN service did not start within " + ServiceStartTimeout.TotalSeconds + " seconds.");
            return false;
        }

        /// <summary>The SSIDs that every wireless interface sees.</summary>
        private static List<string> WirelessNetworks()
        {
            var ssids = new List<string>();
            // The negotiated version is discarded. On failure the method returns an empty list, so
            // Scan still reports the adapters.
            var error = WlanOpenHandle(WlanClientVersion, IntPtr.Zero, out _, out var client);
            if(error != 0)
            {
                Diagnostics.Write(Diagnostics.Severity.Warning, Source, "WlanOpenHandle failed (Windows error " + error + ").");
                return ssids;
            }

            try
            {
                // A failure here throws Win32Exception. The finally still closes the client
                // handle, and the exception leaves Scan.
                Check(WlanEnumInterfaces(client, IntPtr.Zero, out var interfaces), nameof(WlanEnumInterfaces));
                try
                {
                    // WLAN_INTERFACE_INFO_LIST: item count, current index, then the items.
                    var count = Marshal.ReadInt32(interfaces);
                    for(var i = 0; i < count; i++)
                    {
                        // Item i starts after the 8-byte header (count and current index) at 8 + i
                        // * 532, with the GUID as its first field. For example, the second
                        // interface is at offset 540.
                        var guid = Marshal.PtrToStructure<Guid>(interfaces + 8 + i * InterfaceInfoSize);
                        // An interface whose network list cannot be read is skipped, and the other
                        // interfaces are still scanned.
                        if(WlanGetAvailableNetworkList(client, ref guid, 0, IntPtr.Zero, out var networks) != 0)
                        {
                            continue;
                        }

                        try
                        {
                            var networkCount = Marshal.ReadInt32(networks);
                            for(var n = 0; n < networkCount; n++)
                            {
                                // The network list has the same 8-byte header, then 628-byte items
                                // with DOT11_SSID at 512. Network 1 is at 8 + 628 + 512 = 1148.
                                var ssid = networks + 8 + n * AvailableNetworkSize + SsidOffset;
                                // DOT11_SSID is a 4-byte length followed by a 32-byte buffer.
                                // Clamping to 32 keeps the copy inside that buffer.
                                var length = Math.Min(Marshal.ReadInt32(ssid), 32);
                                var bytes = new byte[length];
                                Marshal.Copy(ssid + 4, bytes, 0, length);
                                // A length of 0 is a hidden network, which is left out.
                                if(length > 0)
                                {
                                    // SSID bytes are decoded as UTF-8. Invalid sequences become
                                    // replacement characters rather than an error.
                                    ssids.Add(Encoding.UTF8.GetString(bytes));
                                }
                            }
                        }
                        finally
                        {
                            // The network list is freed even when reading it throws. The interface
                            // list and the handle are released afterwards, innermost first.
                            WlanFreeMemory(networks);
                        }
                    }
                }
                finally
                {
                    WlanFreeMemory(interfaces);
                }
            }
            finally
            {
                WlanCloseHandle(client, IntPtr.Zero);
            }

            return ssids;
        }

        /// <summary>
        /// Turns a non-zero WLAN return code into a Win32Exception that names the function.
        /// </summary>
        private static void Check(uint error, string function)
        {
            if(error != 0)
            {
                throw new System.ComponentModel.Win32Exception((int)error, function + " failed.");
            }
        }

        /// <summary>
        /// These functions return their error code directly, so no SetLastError is needed.
        /// </summary>
        [DllImport("wlanapi.dll")]
        private static extern uint WlanOpenHandle(uint clientVersion, IntPtr reserved, out uint negotiatedVersion, out IntPtr clientHandle);

        [DllImport("wlanapi.dll")]
        private static extern uint WlanCloseHandle(IntPtr clientHandle, IntPtr reserved);

        [DllImport("wlanapi.dll")]
        private static extern uint WlanEnumInterfaces(IntPtr clientHandle, IntPtr reserved, out IntPtr interfaceList);

        [DllImport("wlanapi.dll")]
        private static extern uint WlanGetAvailableNetworkList(IntPtr clientHandle, ref Guid interfaceGuid, uint flags, IntPtr reserved, out IntPtr availableNetworkList);

        [DllImport("wlanapi.dll")]
        private static extern void WlanFreeMemory(IntPtr memory);

        #endregion
    }

    /// <summary>A physical network adapter with its IP configuration, when it has one.</summary>
    public sealed class NetworkDevice
    {
        internal NetworkDevice(NetworkAdapter? adapter, NetworkAdapterConfiguration? configuration)
        {
            Adapter = adapter;
            Configuration = configuration;
        }

        public NetworkAdapter? Adapter { get; }

        public NetworkAdapterConfiguration? Configuration { get; }
    }

    /// <summary>The adapter (Win32_NetworkAdapter).</summary>
    public sealed class NetworkAdapter
    {
        internal NetworkAdapter(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    /// <summary>The adapter's IP configuration (Win32_NetworkAdapterConfiguration); no addresses while it is down.</summary>
    public sealed class NetworkAdapterConfiguration
    {
        internal NetworkAdapterConfiguration(string[]? ipAddress)
        {
            IPAddress = ipAddress;
        }

        public string[]? IPAddress { get; }
    }

    /// <summary>A wireless network in reach.</summary>
    public sealed class WlanNetwork
    {
        internal WlanNetwork(string ssid)
        {
            Ssid = ssid;
        }

        public string Ssid { get; }
    }
}
