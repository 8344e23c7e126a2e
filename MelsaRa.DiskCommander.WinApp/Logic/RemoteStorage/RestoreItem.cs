using MelsaRa.Shared.FileSystem;
using MelsaRa.Shared.Lib.Base.Storage;

namespace MelsaRa.DiskCommander.WinApp.Logic.RemoteStorage;

/// <summary>An archived object of a remote storage that can be restored for reading.</summary>
internal sealed record RestoreItem(
    RemoteConnection Connection,
    string RelativePath,
    string Name,
    long Size,
    string? StorageClass,
    string? ArchiveStatus,
    bool? RestoreInProgress)
{
    /// <summary>The item of a listed entry.</summary>
    public static RestoreItem Of(RemoteConnection connection, FileStoreEntry entry) =>
        new(connection, entry.RelativePath, System.IO.Path.GetFileName(entry.RelativePath.TrimEnd('/', '\\')),
            entry.Length, entry.StorageClass, entry.ArchiveStatus, entry.RestoreInProgress);

    /// <summary>
    /// A restore from an archive storage class keeps its copy for a number of days; objects moved into an
    /// archive tier (they carry an archive status) come back for good and take no days.
    /// </summary>
    public bool NeedsDays => string.IsNullOrEmpty(ArchiveStatus);
}
