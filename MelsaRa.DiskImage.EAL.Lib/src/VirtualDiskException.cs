namespace MelsaRa.DiskImage.EAL.Lib
{
    /// <summary>
    /// A virtual disk (VHD/VHDX) could not be opened or created.
    /// </summary>
    public class VirtualDiskException : IOException
    {
        public VirtualDiskException(string message, Exception? innerException = null)
            : base(message, innerException)
        { }
    }
}
