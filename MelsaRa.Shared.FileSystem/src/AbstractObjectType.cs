/*
 * Names the kinds of entry an abstract object can be; values are implicit ints counting from zero.
 */
namespace MelsaRa.Shared.FileSystem;

public enum AbstractObjectType : int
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
    RemoteStorages,
    RemoteConnection
}
