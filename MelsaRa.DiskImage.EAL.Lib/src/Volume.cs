using System.Text;

namespace MelsaRa.DiskImage.EAL.Lib
{
    //! \brief One volume of the storage engine (or of an image or backup), held by its native handle.
    public class Volume : DiskImageObjectBase
    {
        internal Volume(IntPtr volume)
        {
            diskImageObject = volume;
        }

        public virtual ulong GetOffset()
        { return NativeMethods.GetVolumeOffset(diskImageObject); }

        public virtual string GetLabel()
        {
            // The native call writes into this buffer, and its capacity
            // (STRINGBUILDER_INITIAL_SIZE) limits how many characters the label can take.
            var sb = new StringBuilder(NativeMethods.STRINGBUILDER_INITIAL_SIZE);
            NativeMethods.GetDriveVolumeLabel(diskImageObject, sb);
            return sb.ToString();
        }

        public virtual ulong GetFreeSpace()
        { return NativeMethods.GetVolumeFreeSpace(diskImageObject); }

        public virtual ulong GetSize()
        { return NativeMethods.GetVolumeSize(diskImageObject); }

        public virtual int GetID()
        { return NativeMethods.GetVolumeID(diskImageObject); }

        public virtual string GetName()
        {
            // The same buffer limit as in GetLabel applies to the name.
            var sb = new StringBuilder(NativeMethods.STRINGBUILDER_INITIAL_SIZE);
            NativeMethods.GetDriveVolumeName(diskImageObject, sb);
            return sb.ToString();
        }

        public virtual DiskImageEAL.FileSystemType GetFilesystem()
        { return (DiskImageEAL.FileSystemType)NativeMethods.GetVolumeFileSystemType(diskImageObject); }

        public virtual bool IsSystemVolume()
        { return NativeMethods.IsSystemVolume(diskImageObject); }

        public virtual bool IsActiveOSVolume()
        { return NativeMethods.IsActiveOSVolume(diskImageObject); }
    }
}
