namespace MelsaRa.ShellConfig.Lib
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;

    /// <summary>
    /// The devices and their drivers (WMI), and the WinPE start step that installs the driver
    /// packages of a folder (SetupAPI and newdev).
    /// </summary>
    public sealed class DriverLoader
    {
        #region Fields

        private const string Source = "DriverLoader";

        /// <summary>Where <see cref="MarkBootDriversLoaded"/> leaves its marker (HKLM).</summary>
        private const string MarkerKey = @"SOFTWARE\ALRITRA\ALRITRA ValnoLio";

        private const string MarkerValue = "BootDriversLoaded";

        /// <summary>CM_PROB_FAILED_INSTALL: the device is present and no driver is installed for it.</summary>
        private const int ProblemNoDriver = 28;

        private const uint SpostPath = 1;
        private const uint InstallFlagForce = 0x1;
        private const uint InstallFlagNonInteractive = 0x4;
        private const int ErrorNoMoreItems = 259;

        #endregion

        #region Properties

        /// <summary>
        /// The present devices, grouped by their PnP class name.
        /// </summary>
        public Dictionary<string, List<PnPDevice>> PnPClassNames_Device { get; } = new Dictionary<string, List<PnPDevice>>(StringComparer.OrdinalIgnoreCase);

        #endregion

        #region Methods

        /// <summary>
        /// Reads every present device (Win32_PnPEntity) with the driver service it runs on
        /// (Win32_SystemDriver); a device without a service has no driver.
        /// </summary>
        public void Scan()
        {
            PnPClassNames_Device.Clear();

            var drivers = new Dictionary<string, PnPDriver>(StringComparer.OrdinalIgnoreCase);
            foreach(var row in Wmi.Query(Wmi.CimV2, "SELECT Name, Description, State FROM Win32_SystemDriver"))
            {
                if(Wmi.Text(row, "Name") is { } name)
                {
                    drivers[name] = new PnPDriver(Wmi.Text(row, "Description") ?? name, Wmi.Text(row, "State") ?? "unknown");
                }
            }

            foreach(var row in Wmi.Query(Wmi.CimV2, "SELECT Name, DeviceID, PNPClass, Service FROM Win32_PnPEntity"))
            {
                var service = Wmi.Text(row, "Service");
                PnPDriver? driver = null;
                if(service != null && !drivers.TryGetValue(service, out driver))
                {
                    // A service that is no kernel driver (a user-mode driver host, for example) is
                    // still the device's driver.
                    driver = new PnPDriver(service, "unknown");
                }

                var className = Wmi.Text(row, "PNPClass") ?? "Unknown";
                if(!PnPClassNames_Device.TryGetValue(className, out var devices))
                {
                    PnPClassNames_Device[className] = devices = new List<PnPDevice>();
                }

                devices.Add(new PnPDevice(Wmi.Text(row, "Name") ?? Wmi.Text(row, "DeviceID") ?? "?", driver));
            }

            Diagnostics.Write(Diagnostics.Severity.Debug, Source, PnPClassNames_Device.Values.Sum(list => list.Count) + " device(s) in " + PnPClassNames_Device.Count + " class(es).");
        }

        /// <summary>
        /// Copies every INF below <paramref name="folder"/> into the driver store and installs it on
        /// the present devices it fits. A package that fails is logged and counted, and the next one
        /// is tried. With <paramref name="forceMatch"/> every device that is still without a driver
        /// is then forced against every staged package.
        /// </summary>
        /// <param name="folder">The folder of the driver packages.</param>
        /// <param name="forceMatch">Also force the packages on the devices still without a driver.</param>
        /// <param name="includeSubfolders">Take the INF files of all subfolders too, not only of the folder itself.</param>
        public static DriverLoadResult LoadDriversFrom(string folder, bool forceMatch, bool includeSubfolders)
        {
            var result = new DriverLoadResult();
            if(!Directory.Exists(folder))
            {
                Diagnostics.Write(Diagnostics.Severity.Warning, Source, "The driver folder " + folder + " does not exist; no driver was loaded.");
                return result;
            }

            var infs = Directory.EnumerateFiles(folder, "*.inf", includeSubfolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                                .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                                .ToList();
            result.Found = infs.Count;
            Diagnostics.Write(Diagnostics.Severity.Info, Source, infs.Count + " driver package(s) in " + folder + ".");

            var staged = new List<string>();
            foreach(var inf in infs)
            {
                try
                {
                    var buffer = new char[260];
                    if(!SetupCopyOEMInf(inf, null, SpostPath, 0, buffer, (uint)buffer.Length, out _, IntPtr.Zero))
                    {
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }

                    result.Staged++;
                    staged.Add(inf);
                    Diagnostics.Write(Diagnostics.Severity.Debug, Source, inf + " staged as " + new string(buffer).TrimEnd('\0') + ".");

                    if(DiInstallDriver(IntPtr.Zero, inf, 0, out var reboot))
                    {
                        result.Installed++;
                        result.RebootRequired |= reboot;
                        Diagnostics.Write(Diagnostics.Severity.Info, Source, inf + " installed.");
                    }
                    else
                    {
                        var error = Marshal.GetLastWin32Error();
                        if(error != ErrorNoMoreItems)
                        {
                            throw new Win32Exception(error);
                        }

                        // Staged, and no present device needs it: Windows takes it from the store
                        // when such a device arrives.
                        Diagnostics.Write(Diagnostics.Severity.Debug, Source, inf + ": no present device uses it.");
                    }
                }
                catch(Exception exception)
                {
                    result.Failed++;
                    Diagnostics.Write(Diagnostics.Severity.Warning, Source, inf + " could not be installed: " + exception.Message, exception);
                }
            }

            if(forceMatch && staged.Count > 0)
            {
                ForceMatch(staged, result);
            }

            Diagnostics.Write(Diagnostics.Severity.Info, Source, "found " + result.Found + ", staged " + result.Staged + ", installed " + result.Installed + ", failed " + result.Failed + ".");
            return result;
        }

        /// <summary>
        /// Notes that the boot drivers have been loaded, so that the step is not run again while
        /// this system runs.
        /// </summary>
        public static void MarkBootDriversLoaded(DriverLoadResult result)
        {
            using(var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(MarkerKey))
            {
                key.SetValue(MarkerValue, "found " + result.Found + ", staged " + result.Staged + ", installed " + result.Installed + ", failed " + result.Failed);
            }
        }

        /// <summary>
        /// Every device that is still without a driver, tried with each of its hardware IDs against
        /// every staged package, forced (INSTALLFLAG_FORCE); the first package that takes ends the
        /// device's turn.
        /// </summary>
        private static void ForceMatch(IReadOnlyList<string> packages, DriverLoadResult result)
        {
            foreach(var device in Wmi.Query(Wmi.CimV2, "SELECT Name, HardwareID FROM Win32_PnPEntity WHERE ConfigManagerErrorCode = " + ProblemNoDriver))
            {
                var name = Wmi.Text(device, "Name") ?? "?";
                var hardwareIds = device["HardwareID"] as string[] ?? Array.Empty<string>();

                var installed = false;
                foreach(var inf in packages)
                {
                    foreach(var hardwareId in hardwareIds)
                    {
                        if(UpdateDriverForPlugAndPlayDevices(IntPtr.Zero, hardwareId, inf, InstallFlagForce | InstallFlagNonInteractive, out var reboot))
                        {
                            result.Installed++;
                            result.RebootRequired |= reboot;
                            Diagnostics.Write(Diagnostics.Severity.Info, Source, name + ": forced " + inf + " (" + hardwareId + ").");
                            installed = true;
                            break;
                        }

                        Diagnostics.Write(Diagnostics.Severity.Debug, Source, name + ": " + inf + " does not take " + hardwareId + " (" + new Win32Exception(Marshal.GetLastWin32Error()).Message + ").");
                    }

                    if(installed)
                    {
                        break;
                    }
                }

                if(!installed)
                {
                    Diagnostics.Write(Diagnostics.Severity.Info, Source, name + " still has no driver.");
                }
            }
        }

        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetupCopyOEMInf(string sourceInfFileName, string? oemSourceMediaLocation, uint oemSourceMediaType, uint copyStyle,
                                                   [Out] char[] destinationInfFileName, uint destinationInfFileNameSize, out uint requiredSize, IntPtr destinationInfFileNameComponent);

        [DllImport("newdev.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool DiInstallDriver(IntPtr hwndParent, string infPath, uint flags, out bool needReboot);

        [DllImport("newdev.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool UpdateDriverForPlugAndPlayDevices(IntPtr hwndParent, string hardwareId, string fullInfPath, uint installFlags, out bool rebootRequired);

        #endregion
    }

    /// <summary>A present device and the driver it runs on, null when it has none.</summary>
    public sealed class PnPDevice
    {
        internal PnPDevice(string name, PnPDriver? driver)
        {
            Name = name;
            Driver = driver;
        }

        public string Name { get; }

        public PnPDriver? Driver { get; }
    }

    /// <summary>The driver service of a device: its description and its state (Running, Stopped, ...).</summary>
    public sealed class PnPDriver
    {
        internal PnPDriver(string description, string status)
        {
            Description = description;
            Status = status;
        }

        public string Description { get; }

        public string Status { get; }
    }

    /// <summary>What <see cref="DriverLoader.LoadDriversFrom"/> did: the INF files found, the packages staged,
    /// installed (forced ones included) and failed, and whether a driver asked for a reboot.</summary>
    public sealed class DriverLoadResult
    {
        public int Found { get; internal set; }

        public int Staged { get; internal set; }

        public int Installed { get; internal set; }

        public int Failed { get; internal set; }

        public bool RebootRequired { get; internal set; }
    }
}
