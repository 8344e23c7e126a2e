/*
 * A file-tree node built on TreeNode<FileTree> that pairs a display name with one FILESYSTEM_ENTRY
 * value.
 */
using static MelsaRa.DiskImage.EAL.Lib.DiskImageEAL;

namespace MelsaRa.DiskImage.EAL.Lib
{
    public class FileTree : TreeNode<FileTree>
    {
        public string Name { get; set; } = string.Empty;

        public FILESYSTEM_ENTRY Entry { get => entry; set => entry = value; }

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private FILESYSTEM_ENTRY entry = default;
    }
}
