namespace MelsaRa.DiskImage.EAL.Lib
{
    /// <summary>
    /// One file or folder of a virtual disk volume. FullPath is volume-relative with a leading
    /// backslash, for example "\dir\a.txt".
    /// </summary>
    public sealed class VirtualDiskFileEntry
    {
        public string Name { get; init; } = string.Empty;
        public string FullPath { get; init; } = string.Empty;
        public bool IsDirectory { get; init; }
        public long Length { get; init; }
        public FileAttributes Attributes { get; init; }
        public DateTime CreationTimeUtc { get; init; }
        public DateTime LastWriteTimeUtc { get; init; }
        public DateTime LastAccessTimeUtc { get; init; }
    }
}
