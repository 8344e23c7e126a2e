using System.IO.Compression;
using System.Text;

namespace MelsaRa.Shared.FileSystem.Tests;

/// <summary>A zip made by the test, browsed as folders and files below its file in a local folder.</summary>
public sealed class ArchiveFilesTests : IDisposable
{
    /// <summary>
    /// Whole seconds that are even, because zip entries store write times to two seconds.
    /// </summary>
    private static readonly DateTimeOffset Written = new(2023, 3, 4, 5, 6, 8, TimeSpan.Zero);

    private readonly string _folder = Directory.CreateTempSubdirectory("archive-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    private AbstractFile MakeZip(params string[] entries)
    {
        // The same path every call, with an upper-case extension. It is deleted first because the
        // zip is opened in create mode.
        var path = Path.Combine(_folder, "Pack.ZIP");
        File.Delete(path);
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            foreach (var name in entries)
            {
                var entry = zip.CreateEntry(name);
                entry.LastWriteTime = Written;
                // Names ending in "/" are folder entries and get no content.
                if (!name.EndsWith('/'))
                {
                    using var stream = entry.Open();
                    stream.Write(Encoding.UTF8.GetBytes("content of " + name));
                }
            }
        }
        // The folder object carries the absolute path as its Name and has no parent.
        var folder = new AbstractFile(AbstractObjectType.Folder, null) { Name = _folder, FileAttributes = FileAttributes.Directory };
        return new AbstractFile(AbstractObjectType.File, folder) { Name = "Pack.ZIP" };
    }

    private static List<AbstractFile> List(AbstractObject folder)
    {
        using var files = new AbstractFiles(folder, false, false);
        var list = new List<AbstractFile>();
        while (files.Find() is { } file)
            list.Add(file);
        return list.OrderBy(f => f.Name, StringComparer.Ordinal).ToList();
    }

    [Fact]
    public void A_zip_is_browsed_as_folders_and_files_and_an_entry_is_extracted()
    {
        // The two entries whose path climbs above the archive root appear at no level.
        var zip = MakeZip("readme.txt", "docs/", "docs/a.txt", "docs/deep/b.txt", "../evil.txt", "docs/../../up.txt");

        var root = List(zip);
        Assert.Equal(["docs", "readme.txt"], root.Select(f => f.Name));
        Assert.All(root, f => Assert.True(f.IsArchive));
        Assert.True(root[0].IsFolder);
        // Size is the uncompressed length of the entry.
        Assert.Equal("content of readme.txt".Length, root[1].Size);

        var docs = List(root[0]);
        Assert.Equal(["a.txt", "deep"], docs.Select(f => f.Name));
        // "deep" has no entry of its own and is listed only through "docs/deep/b.txt".
        Assert.Equal(["b.txt"], List(docs[1]).Select(f => f.Name));

        var target = Path.Combine(_folder, "a.txt");
        ArchiveFiles.ExtractFile(docs[0], target);
        Assert.Equal("content of docs/a.txt", File.ReadAllText(target));
        // The extracted file takes the entry's write time.
        Assert.Equal(Written.UtcDateTime, File.GetLastWriteTimeUtc(target));

        // An existing file is not overwritten, and a folder is no file to extract.
        Assert.Throws<IOException>(() => ArchiveFiles.ExtractFile(docs[0], target));
        Assert.Equal("content of docs/a.txt", File.ReadAllText(target));
        Assert.Throws<ArgumentException>(() => ArchiveFiles.ExtractFile(docs[1], Path.Combine(_folder, "deep")));
    }

    [Fact]
    public void A_rewritten_zip_is_read_again()
    {
        var zip = MakeZip("one.txt");
        Assert.Equal(["one.txt"], List(zip).Select(f => f.Name));

        // The same file object is listed again after the zip was rewritten, and the new entry must
        // show.
        MakeZip("one.txt", "two.txt");
        Assert.Equal(["one.txt", "two.txt"], List(zip).Select(f => f.Name));
    }
}
