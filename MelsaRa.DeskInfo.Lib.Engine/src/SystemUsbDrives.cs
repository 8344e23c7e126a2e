using System.Management;
using EnumerationOptions = System.Management.EnumerationOptions;
using System.Runtime.InteropServices;


namespace MelsaRa.DeskInfo.Lib.Engine {

    /// <summary>
    /// Caches the USB disk, partition and logical disk tree, built lazily on the first IsUSBDrive
    /// call and guarded by _cacheLock.
    /// </summary>
    internal class SystemUsbDrives : IDisposable {
        readonly string ComputerName = string.Empty;
        private List<UsbDeviceInfo>? USBDrives;
        private readonly object _cacheLock = new();
        private bool _disposed;


        internal SystemUsbDrives(string computerName = "") {
            // An empty name falls back to the local machine name, so the scope path always has a
            // host.
            ComputerName = string.IsNullOrEmpty(computerName) ? Environment.MachineName : computerName;
        }

        /// <summary>
        /// Drops the cached device tree so the next
        /// <see cref="IsUSBDrive(string)"/> call re-enumerates USB
        /// storage.
        /// </summary>
        public void Invalidate() {
            lock (_cacheLock) {
                USBDrives = null;
            }
        }

        public bool IsUSBDrive(string logicalDiskVolume) {
            List<UsbDeviceInfo> cached;
            lock (_cacheLock) {
                // Enumeration runs inside the lock, so concurrent callers wait for one build. If
                // GetUSBDrivesInfo throws, nothing is cached and the next call retries. The scan
                // below uses this reference outside the lock, so a later Invalidate does not
                // disturb it.
                cached = USBDrives ??= GetUSBDrivesInfo();
            }

            foreach (var device in cached) {
                foreach (var partition in device.Partitions) {
                    foreach (var logicalDisk in partition.LogicalDisks) {
                        // Volume names are compared case-insensitively.
                        if (string.Compare(logicalDiskVolume, logicalDisk.LogicalDiskVolume, true) == 0) {
                            return true;
                        }
                    }
                }
            }

            return false;
        }


        /// <summary>
        /// Releases the cached device tree. Safe to call multiple
        /// times.
        /// </summary>
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing) {
            // Later calls return here, so disposing more than once has no effect.
            if (_disposed) {
                return;
            }
            if (disposing) {
                lock (_cacheLock) {
                    USBDrives = null;
                }
            }
            _disposed = true;
        }

        /// <summary>
        /// Builds the forward-only <c>EnumerationOptions</c> used for the
        /// WMI queries; <paramref name="DeepScan"/> sets <c>EnumerateDeep</c>.
        /// </summary>
        /// <returns><c>EnumerationOptions</c></returns>
        private static EnumerationOptions GetEnumerationOptions(bool DeepScan) {
            // The results stream as they arrive and can be walked only once.
            return new EnumerationOptions {
                Rewindable = false, // Forward only enumeration
                ReturnImmediately = true,
                DirectRead = true,
                EnumerateDeep = DeepScan
            };
        }

        private static ConnectionOptions GetConnectionOptions(string userName, string password, string domain) {
            ConnectionOptions myConnection = new() {
                EnablePrivileges = true
            };
            myConnection.Timeout = ManagementOptions.InfiniteTimeout;
            myConnection.Authentication = AuthenticationLevel.PacketPrivacy;
            myConnection.Impersonation = ImpersonationLevel.Impersonate;
            myConnection.Username = userName;
            myConnection.Password = password;
            // The NTLMDOMAIN authority is set only when a domain is given.
            myConnection.Authority = !string.IsNullOrEmpty(domain)
               ? $"NTLMDOMAIN:{domain}"
               : string.Empty;
            return myConnection;
        }


        /// <summary>
        /// Checks if a <see cref="ManagementObject"/> (based on
        /// Win32_DiskDrive) represents a USB device with detailed criteria.
        /// </summary>
        /// <param name="diskDrive">The ManagementObject representing the disk drive.</param>
        /// <returns>True if it's a USB device (using advanced checks), false
        /// otherwise.</returns>
        private static bool IsUSBDevice(ManagementObject diskDrive) {
            if (diskDrive == null) {
                return false;
            }

            // Extract relevant properties
            string? pnpDeviceID = diskDrive.Properties["PNPDeviceID"]?.Value?.ToString();
            string? mediaType = diskDrive.Properties["MediaType"]?.Value?.ToString();

            // With no PNPDeviceID the device is never treated as USB.
            if (string.IsNullOrEmpty(pnpDeviceID)) {
                return false; // Cannot perform checks without PNPDeviceID
            }

            // 1. Basic PNPDeviceID Checks
            if (pnpDeviceID.StartsWith(@"USBSTOR\", StringComparison.OrdinalIgnoreCase) ||
                pnpDeviceID.StartsWith(@"USB\", StringComparison.OrdinalIgnoreCase)) {
                return true;
            }

            // 2. Check for SCSI USB (common scenario)
            if (pnpDeviceID.StartsWith(@"SCSI\", StringComparison.OrdinalIgnoreCase) &&
                pnpDeviceID.Contains("USB", StringComparison.OrdinalIgnoreCase)) {
                return true;
            }

            // 3. Media Type Check (indicative, but can be unreliable)
            if (pnpDeviceID.StartsWith(@"SCSI\", StringComparison.OrdinalIgnoreCase) &&
                 string.IsNullOrEmpty(mediaType) == false) {
                if (mediaType.Contains("Removable", StringComparison.OrdinalIgnoreCase) ||
                    mediaType.Contains("External", StringComparison.OrdinalIgnoreCase)) {
                    return true;
                }
            }

            // 4. (Advanced) Check for USB Hub in the device path.
            // This requires another query to Win32_PnPEntity, but can improve accuracy.
            if (pnpDeviceID.StartsWith(@"SCSI\", StringComparison.OrdinalIgnoreCase) &&
                IsConnectedViaUSB(pnpDeviceID)) {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Checks if a device is connected via a USB hub, using Win32_PnPEntity.
        /// This is an advanced check and can be slower than the other checks.
        /// </summary>
        /// <param name="pnpDeviceID">The PNPDeviceID of the disk drive or SCSI device.</param>
        /// <returns>True if the device is connected via a USB hub, false otherwise.</returns>
        private static bool IsConnectedViaUSB(string pnpDeviceID) {
            try {
                // Escape backslashes and quotes for the WMI query
                string escapedPnpDeviceID = pnpDeviceID.Replace(@"\", @"\\").Replace("'", @"\'");

                // Query the device itself to get its Service
                string queryService = $"SELECT DeviceID, Service FROM Win32_PnPEntity WHERE DeviceID = '{escapedPnpDeviceID}'";
                // No scope is given, so this query runs against the local default namespace, not
                // against ComputerName.
                using (ManagementObjectSearcher searcher = new(queryService)) {
                    foreach (ManagementObject deviceEntity in searcher.Get()) {
                        string? serviceName = deviceEntity["Service"]?.ToString();

                        // If the service is USBSTOR or contains "USB", it's a strong indicator
                        if (!string.IsNullOrEmpty(serviceName) &&
                            (serviceName.Equals("USBSTOR", StringComparison.OrdinalIgnoreCase) ||
                             serviceName.Contains("USB", StringComparison.OrdinalIgnoreCase))) {
                            deviceEntity.Dispose();
                            return true;
                        }

                        // Query associated USB devices to verify hub connection
                        string queryAssociators =
                            "ASSOCIATORS OF {Win32_PnPEntity.DeviceID='" + escapedPnpDeviceID + "'} " +
                            "WHERE ResultClass = Win32_PnPEntity";

                        using (ManagementObjectSearcher usbSearcher = new(new RelatedObjectQuery(queryAssociators))) {
                            foreach (ManagementObject relatedDevice in usbSearcher.Get()) {
                                string? relatedDeviceID = relatedDevice["DeviceID"]?.ToString();

                                // Check if the related device is a USB device
                                if (!string.IsNullOrEmpty(relatedDeviceID) &&
                                    (relatedDeviceID.StartsWith(@"USB\", StringComparison.OrdinalIgnoreCase) ||
                                     relatedDeviceID.Contains("USB", StringComparison.OrdinalIgnoreCase))) {
                                    relatedDevice.Dispose();
                                    deviceEntity.Dispose(); // Clean up deviceEntity too
                                    return true;
                                }
                                relatedDevice.Dispose();
                            }
                        }
                        deviceEntity.Dispose();
                    }
                }
            }
            catch (ManagementException) {
                // Treat a failed query as "not a USB device".
                return false;
            }
            catch (COMException) {
                return false;
            }
            return false; // No clear evidence of USB connection
        }

        public List<UsbDeviceInfo> GetUSBDrivesInfo(string userName = "", string password = "", string domain = "") {
            List<UsbDeviceInfo> Devices = new();
            ManagementScope mgmtscope;
            EnumerationOptions enumOptions;
            SelectQuery sq;

            // Credentials are used only when both user name and password are given; otherwise the
            // current identity connects.
            if (string.IsNullOrEmpty(userName) || string.IsNullOrEmpty(password)) {
                //using this constructor NO authentication is provided.
                mgmtscope = new ManagementScope($@"\\{ComputerName}\{WmiQuery.CimV2}");
            }
            else {
                ConnectionOptions connOptions = GetConnectionOptions(userName, password, domain);
                mgmtscope = new ManagementScope($@"\\{ComputerName}\{WmiQuery.CimV2}", connOptions);
            }

            enumOptions = GetEnumerationOptions(false);
            sq = new SelectQuery("SELECT Caption, DeviceID, FirmwareRevision, InterfaceType, MediaLoaded, MediaType, Model, Partitions, PNPDeviceID, SerialNumber, Size, Status, TotalCylinders, TotalHeads, TotalSectors, TotalTracks, TracksPerCylinder FROM Win32_DiskDrive");
            // Connecting first makes a connection failure throw here, before any enumeration. The
            // exception reaches the caller.
            mgmtscope.Connect();
            using (ManagementObjectSearcher searcher = new(mgmtscope, sq, enumOptions)) {
                foreach (ManagementObject usbStorage in searcher.Get().Cast<ManagementObject>()) {
                    // Non-USB disks are disposed at once and never enter the result.
                    if (!IsUSBDevice(usbStorage)) {
                        usbStorage.Dispose();
                        continue;
                    }
                    UsbDeviceInfo UsbDevice = new();
                    UsbDevice.GetDiskDriveInfo(usbStorage);

                    //Fetch the partitions of the disk drive
                    ObjectQuery oq = new RelatedObjectQuery(
                        $"Associators of {{Win32_DiskDrive.DeviceID='{usbStorage.Properties["DeviceID"].Value}'}} " +
                        $"WHERE AssocClass = Win32_DiskDriveToDiskPartition");
                    using (ManagementObjectSearcher partitionSearcher = new(mgmtscope, oq, enumOptions)) {
                        foreach (ManagementObject partition in partitionSearcher.Get().Cast<ManagementObject>()) {

                            UsbDevice.GetDiskPartitionInfo(partition);

                            //Fetch the logical disks on the partition
                            oq = new RelatedObjectQuery(
                                $"Associators of {{Win32_DiskPartition.DeviceID='{partition.Properties["DeviceID"].Value}'}} " +
                                $"WHERE AssocClass = CIM_LogicalDiskBasedOnPartition");
                            using (ManagementObjectSearcher logicalDeviceSearcher = new(mgmtscope, oq, enumOptions)) {
                                foreach (ManagementObject disk in logicalDeviceSearcher.Get().Cast<ManagementObject>()) {
                                    UsbDevice.GetLogicalDiskInfo(disk);
                                    disk.Dispose();
                                }
                            }
                            partition.Dispose();
                        }
                        // A USB disk is added even when it has no partitions; it then matches no
                        // volume in IsUSBDrive.
                        Devices.Add(UsbDevice);
                    }
                    usbStorage.Dispose();
                }
            }

            return Devices;
        }
    }
}
