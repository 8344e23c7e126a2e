/*
 * Vendor codes 0 to 8, where Unknown at 0 is the default value of an unset field.
 */
namespace MelsaRa.DeskInfo.Lib.Engine
{
    public enum VirtualMachineVendor
    {
        Unknown = 0,
        HyperV = 1,
        VMware = 2,
        VirtualBox = 3,
        Qemu = 4,
        Kvm = 5,
        Bochs = 6,
        Xen = 7,
        Parallels = 8,
    }
}
