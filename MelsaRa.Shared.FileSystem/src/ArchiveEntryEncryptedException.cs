using System.IO;

namespace MelsaRa.Shared.FileSystem
{
    /// <summary>
    /// Raised when an archive entry cannot be extracted because it is encrypted.
    /// </summary>
    public class ArchiveEntryEncryptedException : IOException
    {
        /// <summary>
        /// In-archive path of the entry, kept so callers can report it without parsing the message.
        /// </summary>
        public string EntryPath { get; }

        public ArchiveEntryEncryptedException(string entryPath)
            : base("The archive entry is encrypted: " + entryPath)
        {
            EntryPath = entryPath;
        }
    }
}
