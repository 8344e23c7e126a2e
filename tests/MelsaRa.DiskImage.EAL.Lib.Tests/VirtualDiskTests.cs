using System.Text;
using DiscUtils;
using DiscUtils.Ntfs;
using DiscUtils.Partitions;
using MelsaRa.DiskImage.EAL.Lib;

namespace MelsaRa.DiskImage.EAL.Lib.Tests;

public sealed class VirtualDiskTests : IDisposable
{
    private const long MiB = 1024 * 1024;
    private readonly string _folder = Directory.CreateTempSubdirectory("eal-vhd-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>
    /// Creates a dynamic disk through VirtualDiskHandler with one NTFS partition holding
    /// \docs\hello.txt.
    /// </summary>
    private string CreateNtfsDisk(string extension, byte[] content)
    {
        string path = Path.Combine(_folder, "disk" + extension);
        using var handler = new VirtualDiskHandler();
        // The file of a dynamic disk grows only as data is written to it.
        handler.CreateDynamicDisk(path, 64 * MiB);
        BiosPartitionTable.Initialize(handler.Disk!, WellKnownPartitionType.WindowsNtfs);
        // The partition table set up above holds one partition, so its volume is the first in the
        // list.
        var volume = handler.GetVolumeManager().GetLogicalVolumes()[0];
        using var ntfs = NtfsFileSystem.Format(volume, "EALTEST");
        ntfs.CreateDirectory("docs");
        // Using declarations are disposed in reverse order: the file, then the file system, then
        // the handler. The content therefore reaches NTFS before the disk closes.
        using var file = ntfs.OpenFile(@"docs\hello.txt", FileMode.Create, FileAccess.Write);
        file.Write(content);
        return path;
    }

    [Theory]
    [InlineData(".vhd", DiskImageEAL.ImageFormat.VHDImage)]
    [InlineData(".vhdx", DiskImageEAL.ImageFormat.VHDXImage)]
    public void VirtualDiskImageIsBrowsedAndAFileExtracted(string extension, DiskImageEAL.ImageFormat format)
    {
        // "virtual disk content " is 21 bytes, and 21 × 5000 = 105,000 bytes. That is far more
        // than fits in a 1 KB NTFS file record, so the data lies in clusters.
        byte[] content = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("virtual disk content ", 5000)));
        string path = CreateNtfsDisk(extension, content);

        using var image = ImageInformation.Create(path);
        Assert.NotNull(image);
        Assert.True(image.IsVirtualDisk);
        Assert.Equal(format, image.GetImageFormat());

        var drive = image.GetDriveList().Get(0);
        var volumes = drive.GetVolumeList();
        Assert.Equal(1u, volumes.GetCount());
        Assert.Equal(DiskImageEAL.FileSystemType.NTFS, volumes.Get(0).GetFilesystem());
        Assert.Equal("EALTEST", volumes.Get(0).GetLabel());

        var tree = image.GetFileTree(0);
        var docs = Assert.Single(tree.Children, c => c.Name == "docs");
        Assert.True(docs.Entry.uiFileType.HasFlag(DiskImageEAL.FileSystemEntryType.IsDirectory));
        var hello = Assert.Single(docs.Children);
        Assert.Equal("hello.txt", hello.Name);
        Assert.Equal((ulong)content.Length, hello.Entry.ullFileSize);

        var fileSystem = image.GetVolumeFileSystem(0)!;
        // Passing -1 lists the root directory.
        var (docsId, docsEntry) = Assert.Single(fileSystem.GetDirectoryEntries(-1), e => e.entry.Name == "docs");
        Assert.True(docsEntry.IsDirectory);
        var (helloId, helloEntry) = Assert.Single(fileSystem.GetDirectoryEntries(docsId));
        Assert.Equal(@"\docs\hello.txt", helloEntry.FullPath);

        string target = Directory.CreateDirectory(Path.Combine(_folder, "out")).FullName;
        Assert.Equal(0u, fileSystem.ExtractFile(helloId, target));
        // The extracted file keeps its name (taken with Windows path rules, so on other systems
        // the whole "\docs\hello.txt" becomes the name).
        string extracted = Assert.Single(Directory.GetFiles(target));
        Assert.EndsWith("hello.txt", extracted);
        Assert.Equal(content, File.ReadAllBytes(extracted));
        Assert.Equal(2u, fileSystem.ExtractFile(12345, target));
    }
}
