/*
 * Gives a file's length. For non-virtual entries it is read from disk through a FileInfo on the
 * path returned by FileOps.PrependMaxPathPrefix. Virtual entries use the stored Size, and any
 * exception while reading yields 0.
 */
using MelsaRa.Shared.Lib.Base.FileEx;

namespace MelsaRa.DiskStat.FileSystem
{
    public class AbstractFileInfo
    {
        public long Length { get; }

        public AbstractFileInfo(AbstractFile file)
        {
            if (!file.IsVirtual)
            {
                try
                {
                    FileInfo fi = new FileInfo(FileOps.PrependMaxPathPrefix(file.FullPath));
                    Length = fi.Length;
                }
                catch
                {
                    Length = 0;
                }
            }
            else
            {
                Length = file.Size;
            }
        }
    }
}
