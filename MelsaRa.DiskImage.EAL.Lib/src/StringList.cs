using System.Text;

namespace MelsaRa.DiskImage.EAL.Lib
{
    //! \brief Reads a native string list; the list stays owned by the caller, who frees it.
    public class StringList
    {
        private readonly IntPtr stringList;

        public StringList(IntPtr nativeStringList)
        {
            stringList = nativeStringList;
        }

        public ulong GetStringListSize()
        { return NativeMethods.GetStringListSize(stringList); }

        public string GetStringFromList(ulong index)
        {
            var sb = new StringBuilder(NativeMethods.STRINGBUILDER_INITIAL_SIZE);
            NativeMethods.GetStringFromList(stringList, index, sb);
            return sb.ToString();
        }
    }
}
