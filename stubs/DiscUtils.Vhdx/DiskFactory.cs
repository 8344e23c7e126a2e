// Stand-in for the DiscUtils.Vhdx package (not served by the package registry): lets
// VirtualDisk.OpenDisk open .vhdx and .avhdx files once SetupHelper.RegisterAssembly has been
// called with this assembly.
using DiscUtils.Internal;

namespace DiscUtils.Vhdx
{
    /// <summary>
    /// DiscUtils reports the extensions .vhdx and .avhdx for VHDX as well; this stub adds nothing
    /// beyond what the attribute states.
    /// </summary>
    [VirtualDiskFactory("VHDX", ".vhdx,.avhdx")]
    internal sealed class DiskFactory : VirtualDiskFactory
    {
        public override string[] Variants => new[] { "fixed", "dynamic" };

        public override VirtualDiskTypeInfo GetDiskTypeInformation(string variant) => new()
        {
            Name = "VHDX",
            Variant = variant,
            CanBeHardDisk = true,
            DeterministicGeometry = true,
            PreservesBiosGeometry = false,
            CalcGeometry = c => Geometry.FromCapacity(c)
        };

        /// <summary>
        /// DiscUtils.Vhdx has a DiskBuilder that this method returns; this stub throws instead for
        /// every variant.
        /// </summary>
        public override DiskImageBuilder GetImageBuilder(string variant) =>
            throw new NotSupportedException("VHDX images are not built from streams here.");

        public override VirtualDisk CreateDisk(FileLocator locator, string variant, string path, VirtualDiskParameters diskParameters)
        {
            var stream = locator.Open(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
            return variant == "fixed"
                ? Disk.InitializeFixed(stream, Streams.Ownership.Dispose, diskParameters.Capacity)
                : Disk.InitializeDynamic(stream, Streams.Ownership.Dispose, diskParameters.Capacity);
        }

        public override VirtualDisk OpenDisk(string path, FileAccess access, bool useAsync) => new Disk(path, access);

        public override VirtualDisk OpenDisk(FileLocator locator, string path, FileAccess access) =>
            new Disk(locator.GetFullPath(path), access);

        public override VirtualDiskLayer OpenDiskLayer(FileLocator locator, string path, FileAccess access) =>
            new DiskImageFile(locator.Open(path, FileMode.Open, access, FileShare.Read), Streams.Ownership.Dispose, locator.GetFullPath(path));
    }
}
