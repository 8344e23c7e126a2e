/*
 * Media kinds where Hdd is 3, so Ssd is 4 and Scm is 5, and 1 and 2 are unnamed.
 */
namespace MelsaRa.DeskInfo.Lib.Engine
{
    public enum StorageMediaType
    {
        Unspecified = 0,
        Hdd = 3,
        Ssd,
        Scm,
    }
}
