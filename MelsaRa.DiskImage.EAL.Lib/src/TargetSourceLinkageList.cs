namespace MelsaRa.DiskImage.EAL.Lib
{
    //! \brief The native list that links each restore or clone target to its source.
    public class TargetSourceLinkageList : DiskImageObjectBase
    {
        internal IntPtr targetSourceLinkageList = IntPtr.Zero;

        internal TargetSourceLinkageList(IntPtr linkageList)
        {
            diskImageObject = linkageList;
            targetSourceLinkageList = linkageList;
        }
    }
}
