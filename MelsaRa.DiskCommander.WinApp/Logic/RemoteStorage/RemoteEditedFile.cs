using System;
using System.IO;
using System.Threading;
using MelsaRa.Shared.FileSystem;
using MelsaRa.Shared.Lib.Base.Storage;
using MelsaRa.Shared.Lib.UI.Dialogs;

namespace MelsaRa.DiskCommander.WinApp.Logic.RemoteStorage;

/// <summary>One cloud file that is being edited — where its copy is, what it is based on, and what became of it.</summary>
internal sealed class RemoteEditedFile
{
    public RemoteEditedFile(RemoteConnection connection, string relativePath, string localPath, FileStoreEntry? baseline)
    {
        Connection = connection;
        RelativePath = relativePath;
        LocalPath = localPath;
        Baseline = baseline;
    }

    /// <summary>
    /// The connection is fixed for the edit's life; only the path and baseline may change later.
    /// </summary>
    public RemoteConnection Connection { get; }

    /// <summary>Relative to the storage's root — the key against which the same file is found again after a re-login.</summary>
    public string RelativePath { get; internal set; }

    /// <summary>The editor's own copy underneath the cache.</summary>
    public string LocalPath { get; }

    /// <summary>What the cloud looked like when the editing started — the entry every later comparison is against.</summary>
    public FileStoreEntry? Baseline { get; internal set; }

    /// <summary>The address shown in the dialogs — the host's file-system address, like everywhere else in the program.</summary>
    public string Address => RemoteConnection.CombinePath(Connection.FullPath, RelativePath.Replace('\\', '/'));

    public string Name => Path.GetFileName(LocalPath);

    public RemoteEditState State { get; internal set; }

    public Exception? Error { get; internal set; }

    /// <summary>What went up last — the watcher sees the file again when the entry is written back.</summary>
    internal DateTime UploadedWriteUtc;
    /// <summary>
    /// Kept with the write time so the watcher can tell its own write-back from a new edit by the
    /// editor.
    /// </summary>
    internal long UploadedLength;

    /// <summary>Collects the writes the editor makes in sequence into one upload.</summary>
    internal Timer? Debounce;

    /// <summary>The editor's directory is watched by itself — a watcher can only follow a directory as a whole.</summary>
    internal FileSystemWatcher? Watcher;

    /// <summary>
    /// Lets one operation at a time work on this file, so a debounced upload and another pass do
    /// not interleave.
    /// </summary>
    internal readonly SemaphoreSlim Gate = new(1, 1);
}
