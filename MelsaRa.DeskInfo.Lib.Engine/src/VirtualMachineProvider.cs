using System.Management;
using Microsoft.Win32;

namespace MelsaRa.DeskInfo.Lib.Engine;

/// <summary>
/// Provider per il rilevamento della macchina virtuale.
/// </summary>
public sealed class VirtualMachineProvider
{
    private readonly IEngineLogger _log;
    private static readonly object _cacheLock = new();
    private static VirtualMachineSnapshot? _cachedSnapshot;

    public VirtualMachineProvider(EngineOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        _log = options.Logger;
    }

    /// <summary>
    /// Ottiene un'istantanea dello stato di virtualizzazione del sistema.
    /// </summary>
    public Task<VirtualMachineSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default)
    {
        return Task.Run(() =>
        {
            // Cancellation is checked only before the lock is taken. Once detection starts, it
            // runs to completion, and a waiting caller may still be blocked inside the lock after
            // its token is cancelled.
            cancellationToken.ThrowIfCancellationRequested();
            
            lock (_cacheLock)
            {
                // The cache is static, so every provider instance shares the first result for the
                // life of the process, and later calls never probe again. Because every probe
                // swallows its own errors, a partial result from a failed first run stays cached
                // too. The lock also means concurrent first calls run detection only once.
                return _cachedSnapshot ??= DetectVirtualMachine();
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Mutable accumulator used while the VM environment is examined. The WMI, registry
    /// and CPUID probes below fill it in; <see cref="ToSnapshot"/> freezes it into the
    /// immutable <see cref="VirtualMachineSnapshot"/> when the run completes.
    /// </summary>
    internal sealed class DetectionState
    {
        public bool IsVirtualMachine;
        public VirtualMachineVendor Vendor = VirtualMachineVendor.Unknown;
        public string? VendorName;
        public string? Product;
        public string? Version;
        public bool? HypervisorPresent;

        public string? GuestTools;
        public string? CpuidHypervisorVendor;
        public bool? HyperVRootPartition;

        public string? RawBiosManufacturer;
        public string? RawSmbiosBiosVersion;
        public string? RawBiosVersion;
        public string? RawSystemManufacturer;
        public string? RawSystemModel;
    }

    /// <summary>
    /// Freezes the mutable detection accumulator into an immutable snapshot.
    /// </summary>
    internal static VirtualMachineSnapshot ToSnapshot(DetectionState state) => new()
    {
        IsVirtualMachine = state.IsVirtualMachine,
        Vendor = state.Vendor,
        VendorName = state.VendorName,
        Product = state.Product,
        GuestToolsVersion = state.Version,
        HypervisorPresent = state.HypervisorPresent,
        GuestTools = state.GuestTools,
        HypervisorVendorId = state.CpuidHypervisorVendor,
        HyperVRootPartition = state.HyperVRootPartition,
        RawBiosManufacturer = state.RawBiosManufacturer,
        RawSmbiosBiosVersion = state.RawSmbiosBiosVersion,
        RawBiosVersion = state.RawBiosVersion,
        RawSystemManufacturer = state.RawSystemManufacturer,
        RawSystemModel = state.RawSystemModel,
    };

    private VirtualMachineSnapshot DetectVirtualMachine()
    {
        var state = new DetectionState();

        try
        {
            // The probes run on a dedicated thread.
            var thread = new Thread(() =>
            {
                try
                {
                    // Order matters because later probes overwrite earlier ones. The
                    // Win32_ComputerSystem verdict replaces the BIOS verdict whenever it matches.
                    // The CPUID probe then fills in a vendor only while it is still Unknown.
                    CheckBIOSInfo(state);
                    CheckComputerSystem(state);
                    CheckCpuidHypervisor(state);
                    CheckHypervisor(state);
                    // Must run after the vendor checks above: the Hyper-V service query
                    // depends on the vendor detected so far.
                    CheckGuestTools(state);
                }
                catch
                {
                    // Ignore individual check failures
                }
            });
            // Join blocks the thread-pool thread that Task.Run uses until every probe has
            // finished, so the returned task completes only after detection ends.
            thread.Start();
            thread.Join();
        }
        catch (Exception ex)
        {
            // This runs only if the thread itself fails to start or join. Probe failures are
            // caught inside the thread and never reach this point.
            _log.Debug($"VirtualMachineProvider: detection failed: {ex.Message}");
        }

        // The snapshot is always returned, even when every probe failed, in which case it holds
        // only the default values.
        return ToSnapshot(state);
    }

    /// <summary>
    /// Applies the verdict of a Win32_BIOS query to the mutable detection state.
    /// Exposed for testing so the fingerprinting rules can be exercised with synthetic strings.
    /// </summary>
    internal static void ApplyBiosInfo(DetectionState state, string? biosManufacturer, string? smbiosBiosVersion, string? biosVersionRaw)
    {
        // The raw values are stored exactly as received, before lowercasing, so the snapshot shows
        // the original casing.
        state.RawBiosManufacturer = biosManufacturer;
        state.RawSmbiosBiosVersion = smbiosBiosVersion;
        state.RawBiosVersion = biosVersionRaw;

        // WMI may return null for these fields; treat missing data as "no evidence".
        var manufacturer = state.RawBiosManufacturer?.ToLower() ?? string.Empty;
        var smbiosVersion = state.RawSmbiosBiosVersion?.ToLower() ?? string.Empty;
        var biosVersion = state.RawBiosVersion?.ToLower() ?? string.Empty;

        // The first matching branch wins, so a string that contains both "vmware" and "xen" is
        // classified as VMware. Matching is on substrings of the lowercased text, so "Xen"
        // anywhere in a field is enough.
        if (manufacturer.Contains("vmware") || smbiosVersion.Contains("vmware") || biosVersion.Contains("vmware"))
        {
            state.IsVirtualMachine = true;
            state.Vendor = VirtualMachineVendor.VMware;
            state.VendorName = "VMware";
            state.Product = "VMware Virtual Platform";
        }
        else if (manufacturer.Contains("innotek") || manufacturer.Contains("virtualbox") || smbiosVersion.Contains("vbox") || biosVersion.Contains("vbox"))
        {
            state.IsVirtualMachine = true;
            state.Vendor = VirtualMachineVendor.VirtualBox;
            state.VendorName = "Oracle";
            state.Product = "VirtualBox";
        }
        else if (manufacturer.Contains("qemu") || smbiosVersion.Contains("qemu") || biosVersion.Contains("qemu"))
        {
            state.IsVirtualMachine = true;
            state.Vendor = VirtualMachineVendor.Qemu;
            state.VendorName = "QEMU";
            state.Product = "QEMU Virtual Machine";
        }
        else if (manufacturer.Contains("bochs") || smbiosVersion.Contains("bochs") || biosVersion.Contains("bochs"))
        {
            state.IsVirtualMachine = true;
            state.Vendor = VirtualMachineVendor.Bochs;
            state.VendorName = "Bochs";
            state.Product = "Bochs Virtual Machine";
        }
        else if (manufacturer.Contains("xen") || smbiosVersion.Contains("xen") || biosVersion.Contains("xen"))
        {
            state.IsVirtualMachine = true;
            state.Vendor = VirtualMachineVendor.Xen;
            state.VendorName = "Xen";
            state.Product = "Xen Virtual Machine";
        }
    }

    private static void CheckBIOSInfo(DetectionState state)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT Manufacturer, SMBIOSBIOSVersion, Version FROM Win32_BIOS");
            // If WMI returns several rows, each one is applied in turn, and the last matching row
            // decides the vendor fields.
            foreach (ManagementObject obj in searcher.Get())
            {
                ApplyBiosInfo(state, obj["Manufacturer"]?.ToString(), obj["SMBIOSBIOSVersion"]?.ToString(), obj["Version"]?.ToString());
                obj.Dispose();
            }
        }
        catch
        {
            // Ignore WMI failures
        }
    }

    /// <summary>
    /// Applies the verdict of a Win32_ComputerSystem query to the mutable detection
    /// state. Exposed for testing so the fingerprinting rules can be exercised with
    /// synthetic strings.
    /// </summary>
    internal static void ApplyComputerSystem(DetectionState state, string? systemManufacturer, string? systemModel)
    {
        state.RawSystemManufacturer = systemManufacturer;
        state.RawSystemModel = systemModel;

        var manufacturer = state.RawSystemManufacturer?.ToLower() ?? string.Empty;
        var model = state.RawSystemModel?.ToLower() ?? string.Empty;

        // Hyper-V: "Microsoft Corporation" + "Virtual Machine".
        if (manufacturer.Contains("microsoft") && model.Contains("virtual"))
        {
            state.IsVirtualMachine = true;
            state.Vendor = VirtualMachineVendor.HyperV;
            state.VendorName = "Microsoft";
            state.Product = "Hyper-V";
        }
        else if (manufacturer.Contains("vmware") || model.Contains("vmware"))
        {
            state.IsVirtualMachine = true;
            state.Vendor = VirtualMachineVendor.VMware;
            state.VendorName = "VMware";
            // When the model is not one of the two known VMware strings, the lowercased model text
            // itself becomes the product. For example, "VMware20,1" is reported as "vmware20,1".
            state.Product = model.Contains("vmware virtual platform") || model.Contains("vmware7") ? "VMware Virtual Platform" : model;
        }
        else if (manufacturer.Contains("innotek") || (manufacturer.Contains("oracle") && model.Contains("virtualbox")))
        {
            state.IsVirtualMachine = true;
            state.Vendor = VirtualMachineVendor.VirtualBox;
            state.VendorName = "Oracle";
            state.Product = "VirtualBox";
        }
        else if (manufacturer.Contains("qemu") || model.Contains("qemu") || manufacturer.Contains("red hat") || model.Contains("kvm"))
        {
            state.IsVirtualMachine = true;
            // Within this branch, a KVM model or a Red Hat manufacturer takes precedence over
            // plain QEMU. So "QEMU" with "Standard PC (KVM)" reports KVM.
            if (model.Contains("kvm") || manufacturer.Contains("red hat"))
            {
                state.Vendor = VirtualMachineVendor.Kvm;
                state.VendorName = "Red Hat";
                state.Product = "KVM";
            }
            else
            {
                state.Vendor = VirtualMachineVendor.Qemu;
                state.VendorName = "QEMU";
                state.Product = "QEMU Virtual Machine";
            }
        }
        else if (manufacturer.Contains("parallels"))
        {
            state.IsVirtualMachine = true;
            state.Vendor = VirtualMachineVendor.Parallels;
            state.VendorName = "Parallels";
            state.Product = "Parallels Virtual Machine";
        }
    }

    private static void CheckComputerSystem(DetectionState state)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT Manufacturer, Model FROM Win32_ComputerSystem");
            foreach (ManagementObject obj in searcher.Get())
            {
                ApplyComputerSystem(state, obj["Manufacturer"]?.ToString(), obj["Model"]?.ToString());
                obj.Dispose();
            }
        }
        catch
        {
            // Ignore WMI failures
        }
    }

    private static void CheckHypervisor(DetectionState state)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT HypervisorPresent FROM Win32_ComputerSystem");
            foreach (ManagementObject obj in searcher.Get())
            {
                // A missing or non-boolean property is read as false, so HypervisorPresent is
                // never null once the query returns a row.
                var isHypervisorPresent = obj["HypervisorPresent"] as bool? ?? false;
                state.HypervisorPresent = isHypervisorPresent;

                // Hypervisor present but no vendor fingerprint: leave Vendor as Unknown rather than guessing.
                if (isHypervisorPresent && state.IsVirtualMachine && string.IsNullOrEmpty(state.VendorName))
                {
                    state.Vendor = VirtualMachineVendor.Unknown;
                }
                obj.Dispose();
            }
        }
        catch
        {
            // Ignore WMI failures
        }
    }

    private static void CheckCpuidHypervisor(DetectionState state)
    {
        try
        {
            // When the native probe cannot run, the CPUID fields stay null and the WMI verdict
            // stands on its own.
            if (!NativeCpuProbe.TryReadHypervisorVendor(out var vendorId, out var present))
            {
                return;
            }

            // Only probe the root-partition flag for the vendor it applies to (Hyper-V).
            bool? rootPartition = null;
            // The root-partition flag is read only for the Microsoft signature. For all other
            // vendors it stays null.
            if (present && IsMicrosoftHypervisor(vendorId) && NativeCpuProbe.TryReadHyperVRootPartition(out var isRoot))
            {
                rootPartition = isRoot;
            }

            ApplyCpuidHypervisor(state, vendorId, present, rootPartition);
        }
        catch
        {
            // Ignore native probe failures
        }
    }

    private static bool IsMicrosoftHypervisor(string? vendorId)
    {
        // Microsoft Hyper-V reports "Microsoft Hv" in the leaf-0x40000000 string (padded to 12 bytes).
        return vendorId?.Contains("Microsoft Hv", StringComparison.OrdinalIgnoreCase) == true;
    }

    /// <summary>
    /// Applies the verdict of the CPUID hypervisor-vendor probe to the mutable detection state.
    /// Exposed for testing so the vendor signatures can be exercised with synthetic strings.
    /// </summary>
    internal static void ApplyCpuidHypervisor(DetectionState state, string? vendorId, bool present, bool? rootPartition)
    {
        // The vendor string and root flag are recorded even when no hypervisor is reported, so the
        // raw values remain visible in the snapshot.
        state.CpuidHypervisorVendor = vendorId;
        state.HyperVRootPartition = rootPartition;

        if (!present || string.IsNullOrEmpty(vendorId))
        {
            return;
        }

        if (vendorId.Contains("VMware", StringComparison.OrdinalIgnoreCase))
        {
            state.IsVirtualMachine = true;
            // A VMware signature always marks the machine as a VM, but it replaces the vendor only
            // when WMI left it Unknown. An earlier WMI classification is kept.
            if (state.Vendor == VirtualMachineVendor.Unknown)
            {
                state.Vendor = VirtualMachineVendor.VMware;
                state.VendorName ??= "VMware";
                state.Product ??= "VMware Virtual Platform";
            }
        }
        else if (state.Vendor == VirtualMachineVendor.Unknown)
        {
            // Fill in a vendor only when the WMI probes did not already classify the VM.
            if (IsMicrosoftHypervisor(vendorId))
            {
                // Only an explicit false counts. True means this OS is the Hyper-V root partition
                // rather than a guest, and null means the flag could not be read, so neither marks
                // a VM.
                if (rootPartition == false)
                {
                    state.IsVirtualMachine = true;
                    state.Vendor = VirtualMachineVendor.HyperV;
                    state.VendorName ??= "Microsoft";
                    state.Product ??= "Hyper-V";
                }
            }
            else if (vendorId.Contains("KVMKVM", StringComparison.OrdinalIgnoreCase))
            {
                state.IsVirtualMachine = true;
                state.Vendor = VirtualMachineVendor.Kvm;
                state.VendorName ??= "Red Hat";
                state.Product ??= "KVM";
            }
            else if (vendorId.Contains("TCGTCG", StringComparison.OrdinalIgnoreCase))
            {
                state.IsVirtualMachine = true;
                state.Vendor = VirtualMachineVendor.Qemu;
                state.VendorName ??= "QEMU";
                state.Product ??= "QEMU Virtual Machine";
            }
            else if (vendorId.Contains("XenVMM", StringComparison.OrdinalIgnoreCase))
            {
                state.IsVirtualMachine = true;
                state.Vendor = VirtualMachineVendor.Xen;
                state.VendorName ??= "Xen";
                state.Product ??= "Xen Virtual Machine";
            }
            else if (vendorId.Contains("VBoxVBox", StringComparison.OrdinalIgnoreCase))
            {
                state.IsVirtualMachine = true;
                state.Vendor = VirtualMachineVendor.VirtualBox;
                state.VendorName ??= "Oracle";
                state.Product ??= "VirtualBox";
            }
            else if (vendorId.Contains("prl hyperv", StringComparison.OrdinalIgnoreCase) || vendorId.Contains("lrpepyh", StringComparison.OrdinalIgnoreCase))
            {
                state.IsVirtualMachine = true;
                state.Vendor = VirtualMachineVendor.Parallels;
                state.VendorName ??= "Parallels";
                state.Product ??= "Parallels Virtual Machine";
            }
            else
            {
                // An unrecognised hypervisor signature still marks the machine as a VM, with
                // Vendor left as Unknown.
                state.IsVirtualMachine = true;
            }
        }
    }

    /// <summary>
    /// Identifies the guest-tools / integration-services component the host is running,
    /// from installed or running services and, for VMware and VirtualBox, from the registry.
    /// </summary>
    private static void CheckGuestTools(DetectionState state)
    {
        try
        {
            // The first installed tool package wins, so a machine with both VMware and VirtualBox
            // services reports VMware Tools.
            if (CheckServiceExists("VMTools") || CheckServiceExists("VmToolsd"))
            {
                state.GuestTools = "VMware Tools";
            }
            else if (CheckServiceExists("VBoxService"))
            {
                state.GuestTools = "VirtualBox Guest Additions";
            }
            else if (CanBeHyperVGuest(state) &&
                     (CheckServiceRunning("vmicheartbeat") || CheckServiceRunning("vmicguestinterface")))
            {
                state.GuestTools = "Hyper-V Integration Services";
            }
            else if (CheckServiceExists("QEMU-GA"))
            {
                state.GuestTools = "QEMU Guest Agent";
            }
            else if (CheckServiceExists("prl_tools"))
            {
                state.GuestTools = "Parallels Tools";
            }

            // VMware Tools version is also recorded in the registry.
            if (string.IsNullOrEmpty(state.GuestTools) ||
                (state.GuestTools == "VMware Tools" && string.IsNullOrEmpty(state.Version)))
            {
                try
                {
                    using var vmwareKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\VMware, Inc.\VMware Tools");
                    // InstallPath is required before the tools are accepted. ProductVersion is
                    // optional and leaves Version unset when absent.
                    if (vmwareKey?.GetValue("InstallPath") != null)
                    {
                        state.GuestTools = "VMware Tools";
                        if (vmwareKey.GetValue("ProductVersion") is { } version)
                        {
                            state.Version = version.ToString() ?? string.Empty;
                        }
                    }
                }
                catch { }
            }

            // VirtualBox version is also recorded in the registry.
            if (string.IsNullOrEmpty(state.GuestTools) ||
                (state.GuestTools == "VirtualBox Guest Additions" && string.IsNullOrEmpty(state.Version)))
            {
                try
                {
                    using var vboxKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Oracle\VirtualBox Guest Additions");
                    if (vboxKey?.GetValue("Version") is { } version)
                    {
                        state.GuestTools = "VirtualBox Guest Additions";
                        state.Version = version.ToString() ?? string.Empty;
                    }
                }
                catch { }
            }
        }
        catch
        {
            // No probe is allowed to fail the whole detection (see DetectVirtualMachine).
        }
    }

    /// <summary>
    /// The Hyper-V integration services are only accepted as guest tools when the vendor
    /// detected so far is Hyper-V or still unknown.
    /// </summary>
    private static bool CanBeHyperVGuest(DetectionState state) =>
        state.Vendor is VirtualMachineVendor.HyperV or VirtualMachineVendor.Unknown;

    /// <summary>
    /// Whether a Windows service with the exact given name is installed.
    /// Uses the Win32_Service object path ("Win32_Service.Name='…'") as the canonical
    /// way to test for a service by name without enumerating every service on the host.
    /// </summary>
    private static bool CheckServiceExists(string serviceName)
    {
        // The object returned by GetService is disposed here, so only its existence is used.
        using var mo = GetService(serviceName);
        return mo != null;
    }

    /// <summary>
    /// Whether the named service is currently in the Running state.
    /// </summary>
    private static bool CheckServiceRunning(string serviceName)
    {
        try
        {
            using var serviceObject = GetService(serviceName);
            if (serviceObject != null)
            {
                var obj = serviceObject["State"]?.ToString();
                // The state is compared without regard to case. Any other state, or a missing
                // value, counts as not running.
                return string.Equals(obj, "Running", StringComparison.OrdinalIgnoreCase);
            }
        }
        catch { }
        return false;
    }
    
    /// <summary>
    /// Retrieves an existing Windows service via WMI using the Win32_Service object path.
    /// </summary>
    private static ManagementObject? GetService(string serviceName)
    {
        try
        {
            // Validate service name to prevent WMI injection
            if (string.IsNullOrEmpty(serviceName) || !System.Text.RegularExpressions.Regex.IsMatch(serviceName, @"^[a-zA-Z0-9_-]+$"))
            {
                return null;
            }
            
            // Escape apostrophes if any were somehow accepted
            var safeName = serviceName.Replace("'", "''");
            
            var mo = new ManagementObject("Win32_Service.Name='" + safeName + "'");
            try
            {
                // Get throws when no service has that name. The object is then disposed and null
                // is returned, which is how a missing service is detected.
                mo.Get();
                return mo;
            }
            catch
            {
                mo.Dispose();
                throw;
            }
        }
        catch { }
        return null;
    }
}
