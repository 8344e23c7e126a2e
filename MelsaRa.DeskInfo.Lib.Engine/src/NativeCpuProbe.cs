using System.Runtime.Intrinsics.X86;
using System.Text;

namespace MelsaRa.DeskInfo.Lib.Engine;

/// <summary>
/// Reads the hypervisor facts the CPU reports through CPUID (x86 and x64 only).
/// </summary>
internal static class NativeCpuProbe
{
    private const int HypervisorPresentBit = 1 << 31;   // CPUID.1:ECX[31]
    private const int HypervisorVendorLeaf = 0x40000000;
    private const int HyperVFeaturesLeaf = 0x40000003;
    private const int CreatePartitionsBit = 1 << 0;     // HV partition privilege mask, EBX[0]

    /// <summary>
    /// The hypervisor-present bit and the 12-character vendor signature of leaf 0x40000000 (e.g.
    /// "Microsoft Hv", "VMwareVMware"); false when CPUID is not available.
    /// </summary>
    public static bool TryReadHypervisorVendor(out string? vendorId, out bool present)
    {
        vendorId = null;
        present = false;
        if (!X86Base.IsSupported)
            return false;

        (_, _, int ecx, _) = X86Base.CpuId(1, 0);
        present = (ecx & HypervisorPresentBit) != 0;
        if (present)
        {
            (_, int ebx, int ecx2, int edx) = X86Base.CpuId(HypervisorVendorLeaf, 0);
            byte[] bytes = new byte[12];
            BitConverter.TryWriteBytes(bytes.AsSpan(0, 4), ebx);
            BitConverter.TryWriteBytes(bytes.AsSpan(4, 4), ecx2);
            BitConverter.TryWriteBytes(bytes.AsSpan(8, 4), edx);
            string text = Encoding.ASCII.GetString(bytes).TrimEnd('\0', ' ');
            vendorId = text.Length == 0 ? null : text;
        }
        return true;
    }

    /// <summary>
    /// Whether this OS is the Hyper-V root partition: only the root holds the CreatePartitions
    /// privilege (leaf 0x40000003, EBX bit 0).
    /// </summary>
    public static bool TryReadHyperVRootPartition(out bool isRoot)
    {
        isRoot = false;
        if (!X86Base.IsSupported)
            return false;

        (int maxLeaf, _, _, _) = X86Base.CpuId(HypervisorVendorLeaf, 0);
        if (maxLeaf < HyperVFeaturesLeaf)
            return false;

        (_, int ebx, _, _) = X86Base.CpuId(HyperVFeaturesLeaf, 0);
        isRoot = (ebx & CreatePartitionsBit) != 0;
        return true;
    }
}
