using System.Text;

namespace MelsaRa.DiskImage.EAL.Lib
{
    //! \brief One drive of the storage engine (or of an image or backup), held by its native handle.
    public class Drive : DiskImageObjectBase
    {
        internal Drive(IntPtr drive)
        {
            diskImageObject = drive;
        }

        public virtual string GetModel()
        {
            var sb = new StringBuilder(NativeMethods.STRINGBUILDER_INITIAL_SIZE);
            NativeMethods.GetDriveModel(diskImageObject, sb);
            return sb.ToString();
        }

        public virtual ulong GetSize()
        { return NativeMethods.GetDriveSize(diskImageObject); }
    }
}
