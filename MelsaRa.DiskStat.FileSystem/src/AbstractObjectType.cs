/*
 * Lists the kinds of node that an analysed file-system tree can hold.
 */
namespace MelsaRa.DiskStat.FileSystem;

public enum AbstractObjectType
{
    None,
    Root,
    Folder,
    File,
    Volume,
    Computer,
    LocalDrives,
    NetworkDrives,
    CloudRootFolder,
    LoadedAnalyses,
    LoadedImages,
    LoadedImagesFileObject,
}
