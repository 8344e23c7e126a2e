using System.IO;

namespace MelsaRa.Shared.FileSystem
{
    public class ArchiveFile
    {
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// The original entry name is kept unnormalized, so it matches ZipArchive.GetEntry exactly
        /// for extraction.
        /// </summary>
        public string EntryName { get; set; } = string.Empty; // full path inside the .zip, e.g. "sub/readme.txt" (entry names always use forward slashes)
        public DateTime LastWriteTime { get; set; }
        public DateTime CreationTime { get; set; }
        public long Size { get; set; }
        public long SizeOnDisk { get; set; }
        public FileAttributes FileAttributes { get; set; }
        /// <summary>
        /// Folders are told apart only by the Directory flag; their Size stays 0.
        /// </summary>
        public bool IsDirectory => FileAttributes.HasFlag(FileAttributes.Directory);
    }
}
