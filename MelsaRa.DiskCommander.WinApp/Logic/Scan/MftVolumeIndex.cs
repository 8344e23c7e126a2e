using System.Collections.Concurrent;
using System.IO;
using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.DiskCommander.LibEngine.MftScan;
using MelsaRa.Shared.FileSystem;

namespace MelsaRa.DiskCommander.WinApp.Logic.Scan;

/// <summary>
/// The live MFT index of one volume. <see cref="FillChildren"/> serves the children of a folder
/// during a <c>FileObject</c> scan from the index instead of the disk.
/// </summary>
public sealed class MftVolumeIndex {
  private readonly MftScanResult Result;

  public string VolumeRoot => Result.VolumeRoot;

  private readonly ConcurrentDictionary<FileObject, ulong> FolderFrns = new();

  internal MftVolumeIndex(MftScanResult result) {
    Result = result;
  }

  /// <summary>
  /// Returns false when the folder must be read from disk instead; true once the index served it,
  /// even if cancelled partway.
  /// </summary>
  internal bool FillChildren(FileObjectCollection target, FileObject parent, FileObject.ScanTracker scanTracker) {
    if (!parent.IsNativeNode || parent.IsFile) {
      return false;
    }

    // The volume root has the fixed reference 5; other folders are found by the reference remembered
    // for them or by their path. A folder the index doesn't know falls back to disk.
    ulong frn;
    if (parent.IsVolume) {
      frn = 5;
    } else if (!FolderFrns.TryRemove(parent, out frn) && !Result.TryGetDirectoryFrn(parent.FullPath, out frn)) {
      return false;
    }

    // A reference absent from the store sends the folder back to the disk read.
    if (Result.Store.IndexOfFrn(frn) < 0) {
      return false;
    }

    // Excluded cloud objects are checked per child, only while exclusion is on.
    var parentPath = SharedConfig.UserSettings.CloudFolders.IsExcluded ? parent.FullPath : null;

    foreach (var entry in Result.GetChildren(frn)) {
      if (scanTracker?.IsCancelled == true) {
        return true;
      }

      // Volume metafiles are never listed as children.
      if (Result.IsMetafile(entry)) {
        continue;
      }

      var isDirectory = entry.IsDirectory;
      var name = SharedNames.Share(entry.Name);

      // The cloud exclusion check runs per child on the combined path, only when exclusion is on.
      if (parentPath != null && SharedConfig.UserSettings.CloudFolders.IsCloudObjectExcluded(System.IO.Path.Combine(parentPath, name), isDirectory)) {
        continue;
      }

      // Folders get zero size here; their sizes come from their own children.
      var folder = new FileObject(
        parent,
        name,
        isDirectory,
        entry.FileAttributes,
        entry.CreationTimeUtc,
        entry.LastWriteTimeUtc,
        isDirectory ? 0 : entry.Size,
        isDirectory ? 0 : entry.AllocatedSize
      );

      if (isDirectory) {
        // Remember the reference: the navigation into this folder resolves its children from the index.
        FolderFrns[folder] = entry.Frn;
      }

      target.Add(folder);
    }

    return true;
  }
}
