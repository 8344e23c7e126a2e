namespace MelsaRa.DiskImage.EAL.Lib
{
    /// <summary>Specifies the type of virtual disk.</summary>
    public enum VirtualDiskType
    {
        /// <summary>Unknown or unidentified disk type.</summary>
        Unknown,
        /// <summary>Fixed-size disk with all space pre-allocated.</summary>
        Fixed,
        /// <summary>Dynamically expanding disk that allocates space as needed.</summary>
        Dynamic,
        /// <summary>Differencing disk that stores changes relative to a parent disk.</summary>
        Differencing
    }
}
