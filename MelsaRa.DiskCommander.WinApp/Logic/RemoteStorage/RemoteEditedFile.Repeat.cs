using System;
using System.Threading;
using MelsaRa.Shared.FileSystem;
using MelsaRa.Shared.Lib.Base.Storage;

namespace MelsaRa.DiskCommander.WinApp.Logic.RemoteStorage
{
    /// <summary>
    /// One file that is open for editing from a remote StorageBox.
    ///
    /// Every save is modelled as follows. The file is downloaded to a local copy. The registered
    /// program edits that copy. The finished copy is uploaded when the calm timer fires. The local
    /// copy is the working file until it is closed.
    /// </summary>
    internal sealed class RemoteEditedFile
    {
        public RemoteEditedFile(RemoteConnection connection, string relativePath, string localPath, FileStoreEntry baseline)
        {
            Connection = connection;
            RelativePath = relativePath;
            LocalPath = localPath;

            /* The version the file had when it was opened. It is checked before every write back, so a
               change made remotely is noticed instead of being overwritten. */
            Baseline = baseline;

            // A new file starts as Synced, because the working copy equals the downloaded remote
            // file until the program writes to it.
            State = RemoteEditState.Synced;
        }

        public RemoteConnection Connection { get; }

        /// <summary>
        /// Current remote path. The editor keeps this in step when the tree renames the file, so a save
        /// after a rename still writes back to the right place.
        /// </summary>
        public string RelativePath { get; set; }

        /// <summary>
        /// The working copy handed to the registered program.
        /// </summary>
        public string LocalPath { get; }

        /// <summary>
        /// The file name of the working copy.
        /// </summary>
        public string Name => System.IO.Path.GetFileName(LocalPath);

        /// <summary>
        /// What the remote file looked like when it was downloaded or last uploaded.
        /// </summary>
        public FileStoreEntry Baseline { get; set; }

        /// <summary>
        /// Synced, Uploading, Failed and Conflict are set by the editor. Any state other than
        /// Synced counts the file as unsaved.
        /// </summary>
        public RemoteEditState State { get; set; }

        /// <summary>
        /// Holds the exception of the last failed upload. It is cleared whenever the state changes
        /// again.
        /// </summary>
        public System.Exception Error { get; set; }

        /// <summary>
        /// The timestamp of the local copy as of the last upload (or as of the download). A later local
        /// write time or a different length means the program has changed the copy since.
        /// </summary>
        public DateTime UploadedWriteUtc { get; set; }

        /// <summary>
        /// The length of the working copy at the last upload. It is compared together with
        /// UploadedWriteUtc, since a save can leave the write time unchanged.
        /// </summary>
        public long UploadedLength { get; set; }

        /// <summary>
        /// Serializes every upload of this file.
        /// </summary>
        public SemaphoreSlim Gate { get; } = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Created on the first change event and re-armed by every later one, so only the last
        /// event of a burst starts an upload.
        /// </summary>
        public Timer Debounce { get; set; }

        public System.IO.FileSystemWatcher Watcher { get; set; }

        /// <summary>
        /// A display string for log messages, made of the connection name and the remote path.
        /// </summary>
        public string Address => Connection.Config.Name + "   " + RelativePath;
    }
}
