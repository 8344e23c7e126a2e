namespace MelsaRa.DeskInfo.Lib.Engine;

/// <summary>
/// Immutable point-in-time view of the virtual machine state.
/// </summary>
public sealed record VirtualMachineSnapshot
{
    /// <summary>
    /// Indicates whether the environment is determined to be a virtual machine.
    /// </summary>
    public bool IsVirtualMachine { get; init; }

    /// <summary>
    /// The identified hypervisor vendor.
    /// </summary>
    public VirtualMachineVendor Vendor { get; init; }

    /// <summary>
    /// The vendor name of the virtual machine (e.g. "VMware", "Oracle", "Microsoft").
    /// </summary>
    public string? VendorName { get; init; }

    /// <summary>
    /// The specific virtual platform model/product (e.g. "VMware Virtual Platform").
    /// </summary>
    public string? Product { get; init; }

    /// <summary>
    /// The version of the guest tools/additions installed on the guest system.
    /// </summary>
    public string? GuestToolsVersion { get; init; }

    /// <summary>
    /// Indicates whether the system hypervisor is present.
    /// </summary>
    public bool? HypervisorPresent { get; init; }

    /// <summary>
    /// Descriptive name of detected guest tools (e.g. "VMware Tools", "Hyper-V Integration Services").
    /// </summary>
    public string? GuestTools { get; init; }

    /// <summary>
    /// The CPUID hypervisor vendor identification string (up to 12 bytes, e.g. "VMwareVMware", "Microsoft Hv").
    /// </summary>
    public string? HypervisorVendorId { get; init; }

    /// <summary>
    /// Indicates whether the system runs in the Hyper-V root partition.
    /// </summary>
    public bool? HyperVRootPartition { get; init; }

    #region RAW DATA FIELDS

    /// <summary>
    /// Raw BIOS manufacturer from Win32_BIOS.
    /// </summary>
    public string? RawBiosManufacturer { get; init; }

    /// <summary>
    /// Raw SMBIOS BIOS Version from Win32_BIOS.
    /// </summary>
    public string? RawSmbiosBiosVersion { get; init; }

    /// <summary>
    /// Raw BIOS Version from Win32_BIOS.
    /// </summary>
    public string? RawBiosVersion { get; init; }

    /// <summary>
    /// Raw system manufacturer from Win32_ComputerSystem.
    /// </summary>
    public string? RawSystemManufacturer { get; init; }

    /// <summary>
    /// Raw system model from Win32_ComputerSystem.
    /// </summary>
    public string? RawSystemModel { get; init; }

    #endregion
}
