/*
 * Reports what the library's scanners find for a set of configuration areas, or runs the one step
 * that changes the system: loading driver packages. Main checks for a help switch first, then
 * routes library diagnostics to the console, then either takes the loaddrivers branch or validates
 * the requested area names and hands each one, in the order given, to RunArea. Each area builds
 * its library object, calls Scan, and only then reads and prints that object's collections. The
 * exit code tells the caller the outcome: 0 on success, 1 when a scan or load throws, 2 for
 * unknown area names.
 */
namespace ShellConfigCMD
{
    using System;
    using System.Linq;

    using MelsaRa.ShellConfig.Lib;

    internal class Program
    {
        #region Fields

        /// <summary>
        /// Serves three roles: the list that area names are validated against, the run order when
        /// no arguments are given, and the choices shown in the usage text.
        /// </summary>
        private static readonly string[] AllAreas = { "drivers", "bitlocker", "volumes", "pagefile", "network", "target", "screen" };

        #endregion

        #region Methods

        /// <summary>
        /// Returns 0 after a help request or a completed run, 2 for unknown areas, and 1 when an
        /// exception escapes a scan or the driver load.
        /// </summary>
        private static int Main(string[] args)
        {
            // Help wins over everything else, so "volumes --help" only prints the usage and scans
            // nothing.
            if(args.Any(IsHelpSwitch))
            {
                PrintUsage();
                return 0;
            }

            // Set before any library object is created, so messages raised during Scan or
            // LoadDriversFrom reach the console instead of being lost.
            Diagnostics.Handler = WriteLibraryMessage;

            // "loaddrivers [folder] [--force-match]" - the WinPE step, not a report.
            if(args.Length > 0 && args[0].Equals("loaddrivers", StringComparison.OrdinalIgnoreCase))
            {
                // The folder is taken only from the second argument, and only when it is not a
                // switch. For "loaddrivers --force-match" the default folder is used and the
                // switch still takes effect.
                string folder = args.Length > 1 && !args[1].StartsWith("-") ? args[1] : DefaultDriverFolder;
                // The switch is found anywhere in the arguments, including before a folder.
                var forceMatch = args.Any(a => a.Equals("--force-match", StringComparison.OrdinalIgnoreCase));

                return LoadDrivers(folder, forceMatch);
            }

            // Arguments starting with "-" are dropped as switches. If only switches are given, the
            // array is empty, nothing is scanned, and the result is still 0.
            var requested = args.Length == 0
                                ? AllAreas
                                : args.Where(argument => !argument.StartsWith("-")).ToArray();

            // Matching ignores case, and RunArea lowercases the name, so "Network" is accepted and
            // runs. A name given twice is scanned twice.
            var unknown = requested.Where(area => !AllAreas.Contains(area, StringComparer.OrdinalIgnoreCase)).ToArray();

            if(unknown.Length > 0)
            {
                Console.Error.WriteLine("Unknown area(s): " + String.Join(", ", unknown));
                PrintUsage();
                return 2;
            }

            // The first exception ends the whole run, so the areas after the failing one are not
            // reported.
            try
            {
                foreach(var area in requested)
                {
                    RunArea(area);
                }

                return 0;
            }
            catch(Exception exception)
            {
                Console.Error.WriteLine();
                Console.Error.WriteLine("FAILED: " + exception.GetType().Name + ": " + exception.Message);
                // The stack trace goes to stderr along with the message, so a redirected report
                // keeps only the sections that succeeded.
                Console.Error.WriteLine(exception.StackTrace);

                return 1;
            }
        }

        /// <summary>
        /// Names arrive already validated by Main. Any name that did not match a case here would
        /// fall through the switch and print nothing.
        /// </summary>
        private static void RunArea(string area)
        {
            switch(area.ToLowerInvariant())
            {
                case "drivers":
                    Section("Devices and drivers");

                    var devices = new DriverLoader();
                    devices.Scan();

                    foreach(var group in devices.PnPClassNames_Device.OrderBy(entry => entry.Key))
                    {
                        Console.WriteLine("  [" + group.Key + "]");

                        foreach(var device in group.Value)
                        {
                            Console.WriteLine("    " + device.Name + ": " + (device.Driver?.Description ?? "NO DRIVER") + " (" + (device.Driver?.Status ?? "-") + ")");
                        }
                    }

                    break;

                case "bitlocker":
                    Section("Encryptable volumes");

                    var bitLocker = new BitLocker();
                    bitLocker.Scan();

                    foreach(var drive in bitLocker.Drives)
                    {
                        // DefaultIfEmpty makes a volume without key protectors print "none"
                        // instead of an empty list.
                        var protectors = string.Join(", ", drive.KeyProtectorIDs.Select(drive.GetKeyProtectorType).DefaultIfEmpty("none"));
                        Console.WriteLine("  " + drive.DisplayInfo + ": protection " + drive.Status + ", key protectors: " + protectors);
                    }

                    break;

                case "volumes":
                    Section("Volumes");

                    var volumes = new Partition();
                    volumes.Scan();

                    foreach(var volume in volumes.Partitions)
                    {
                        Console.WriteLine("  " + volume.DisplayInfo);
                    }

                    break;

                case "pagefile":
                    Section("Page files");

                    var pagefile = new Pagefile();
                    pagefile.Scan();

                    foreach(var setting in pagefile.Settings)
                    {
                        Console.WriteLine("  " + setting.Name + ": initial " + setting.InitialSize + " MB, maximum " + setting.MaximumSize + " MB");
                    }

                    break;

                case "network":
                    Section("Network");

                    var network = new Network();
                    network.Scan();

                    foreach(var adapter in network.NetworkDevices)
                    {
                        // If either Configuration or IPAddress is null, the lifted comparison null
                        // > 0 is false, so the adapter prints "no address" instead of throwing.
                        var addresses = adapter.Configuration?.IPAddress?.Length > 0
                                            ? string.Join(", ", adapter.Configuration.IPAddress)
                                            : "no address";

                        // The adapter name is read with ?., so a missing Adapter prints an empty
                        // name before the colon.
                        Console.WriteLine("  " + adapter.Adapter?.Name + ": " + addresses);
                    }

                    foreach(var ssid in network.NetworkIdentifiersSSID)
                    {
                        Console.WriteLine("  wireless: " + ssid.Ssid);
                    }

                    break;

                case "target":
                    Section("Windows installations");

                    var targets = new TargetSystem();
                    targets.Scan();

                    foreach(var system in targets.WindowsList)
                    {
                        Console.WriteLine("  " + system.Fullpath + ": build " + system.Build + ", " + system.Edition
                                          + ", " + system.InstallationType + ", installed " + system.InstallDateTime.ToString("yyyy-MM-dd"));

                        foreach(var device in system.MountedDevices)
                        {
                            Console.WriteLine("    " + device.MountPoint + " = " + device.Type + " " + device.PartitionIdentity);
                        }
                    }

                    break;

                case "screen":
                    Section("Display modes");

                    var screen = new Screen();
                    screen.Scan();

                    // Modes that differ only in refresh rate or other fields fall into one group.
                    // Groups are sorted by pixel count computed as long, for example 1920x1080
                    // gives 2073600. Resolutions with equal area keep their grouping order.
                    var resolutions = screen.ScreenList.GroupBy(mode => new { mode.Width, mode.Height, mode.BitsPerPixel })
                                            .OrderBy(group => (long)group.Key.Width * group.Key.Height)
                                            .ToList();

                    foreach(var group in resolutions)
                    {
                        // A group is marked active when any one of its modes is the current
                        // setting.
                        var active = group.Any(mode => mode.ActiveSetting);

                        // Each line collapses a group to its highest refresh rate and its mode
                        // count. For example, three 1920x1080 32bpp modes at 60, 75 and 144 Hz
                        // print "up to 144Hz (3 mode(s))".
                        Console.WriteLine("  " + group.Key.Width + "x" + group.Key.Height + " " + group.Key.BitsPerPixel + "bpp"
                                          + " up to " + group.Max(mode => mode.DisplayFrequency) + "Hz"
                                          + " (" + group.Count() + " mode(s))" + (active ? "  <- active" : String.Empty));
                    }

                    // The first count is every mode scanned; the second is the number of distinct
                    // width, height and depth groups printed above.
                    Console.WriteLine("  " + screen.ScreenList.Count + " mode(s) in " + resolutions.Count
                                      + " resolution(s); optimal settings active: " + screen.OptimalSettings);

                    break;
            }
        }

        private static void Section(string title)
        {
            Console.WriteLine();
            Console.WriteLine("=== " + title + " ===");
        }

        private static void WriteLibraryMessage(Diagnostics.Severity severity, string source, string message, Exception exception)
        {
            // Builds a prefix such as "[WARNING] [source] " from the upper-cased severity name and
            // the reporting source.
            var prefix = "[" + severity.ToString().ToUpperInvariant() + "] [" + source + "] ";

            // Relies on the enum order: every severity at or above Warning goes to stderr, so it
            // stays visible when stdout is redirected, as the usage text promises.
            if(severity >= Diagnostics.Severity.Warning)
            {
                Console.Error.WriteLine(prefix + message);
            }
            else
            {
                Console.WriteLine(prefix + message);
            }
        }

        private static bool IsHelpSwitch(string argument)
        {
            // The comparison is exact and case-sensitive; "--HELP" is not help, and Main then
            // drops it as a switch.
            return argument == "-h" || argument == "--help" || argument == "/?" || argument == "-?";
        }

        private const string DefaultDriverFolder = @"X:\TELVIVEX";

        /// <summary>
        /// Returns 0 once the loader returns, however many packages failed; only an exception
        /// yields 1.
        /// </summary>
        private static int LoadDrivers(string folder, bool forceMatch)
        {
            Section("Loading drivers from " + folder);

            try
            {
                var result = DriverLoader.LoadDriversFrom(folder, forceMatch, true);

                // It was run, so it must not be run a second time when it is needed again.
                if(String.Equals(folder.TrimEnd('\\'), DefaultDriverFolder, StringComparison.OrdinalIgnoreCase))
                {
                    DriverLoader.MarkBootDriversLoaded(result);
                }

                Console.WriteLine("  found     : " + result.Found);
                Console.WriteLine("  staged    : " + result.Staged);
                Console.WriteLine("  installed : " + result.Installed);
                Console.WriteLine("  failed    : " + result.Failed);

                // The reboot request is only reported, never acted on.
                if(result.RebootRequired)
                {
                    Console.WriteLine("  a driver asked for a reboot - ignored, WinPE has just started.");
                }

                return 0;
            }
            catch(Exception exception)
            {
                // Unlike Main, no stack trace is written here; this branch reports only the
                // exception type and message.
                Console.Error.WriteLine("FAILED: " + exception.GetType().Name + ": " + exception.Message);
                return 1;
            }
        }

        private static void PrintUsage()
        {
            // GetEntryAssembly can return null when the code is not started as a managed
            // executable, so a fixed name stands in for the usage lines.
            var name = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Name ?? "MelsaRa.ShellConfig.CmdLine";

            Console.WriteLine("Reports what the ShellConfig configuration areas find. Nothing is configured:");
            Console.WriteLine("the automation that assigns drive letters or changes the display mode is not run.");
            Console.WriteLine();
            Console.WriteLine("  " + name + " [" + String.Join("|", AllAreas) + "]");
            Console.WriteLine();
            Console.WriteLine("  Without arguments all areas are reported. Warnings and errors go to stderr,");
            Console.WriteLine("  so \"" + name + " > report.txt\" keeps them on screen.");
            Console.WriteLine();
            Console.WriteLine("  Note: the network area starts the WLAN service if it is not running.");
            Console.WriteLine();
            Console.WriteLine("  Exit codes: 0 = reported, 1 = a scan failed, 2 = wrong arguments.");
            Console.WriteLine();
            Console.WriteLine("Driver loading (this one DOES change the system):");
            Console.WriteLine();
            Console.WriteLine("  " + name + " loaddrivers [folder] [--force-match]");
            Console.WriteLine();
            Console.WriteLine("  Installs every driver package below <folder> (default X:\\TELVIVEX):");
            Console.WriteLine("  each INF is copied into the driver store and installed for the devices that");
            Console.WriteLine("  are present. This is what WinPE runs at startup so that the drivers added");
            Console.WriteLine("  to the medium are available. A package that cannot be installed is logged");
            Console.WriteLine("  and skipped - it never stops the boot.");
            Console.WriteLine();
            Console.WriteLine("  --force-match  additionally forces every device that still has no driver");
            Console.WriteLine("                 against every supplied package. Off by default: it costs");
            Console.WriteLine("                 devices x packages install attempts during startup, and it");
            Console.WriteLine("                 will install a driver that does not match. Staged packages");
            Console.WriteLine("                 are in the driver store, so Windows normally matches them.");
        }

        #endregion
    }
}
