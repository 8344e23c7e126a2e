using MelsaRa.DiskCommander.LibEngine.MftScan;
using MelsaRa.DiskCommander.LibEngine.Search;

namespace MelsaRa.DiskCommander.LibEngine.Tests;

public class MftIndexTests
{
    /// <summary>
    /// NTFS times are stored as FILETIME values.
    /// </summary>
    private static readonly long Created = new DateTime(2023, 3, 1, 8, 0, 0, DateTimeKind.Utc).ToFileTimeUtc();
    private static readonly long Written = new DateTime(2024, 1, 2, 9, 30, 0, DateTimeKind.Utc).ToFileTimeUtc();

    private static MftRecordData Parse(byte[] record)
    {
        Assert.True(MftRecordParser.ApplyFixups(record));
        Assert.True(MftRecordParser.TryParse(record, out MftRecordData data));
        return data;
    }

    [Fact]
    public void Parser_ReadsNameParentTimesAttributesAndSizes()
    {
        // Namespace 2 is the DOS short name, and the parser picks the long name over it. Sizes
        // come from the unnamed data stream, not from the named Zone.Identifier stream.
        MftRecordData file = Parse(new MftRecords()
            .StandardInformation(Created, Written, (uint)(FileAttributes.Archive | FileAttributes.Hidden))
            .FileName(16, "REPORT~1.TXT", nameSpace: 2)
            .FileName(16, "Quarterly report.txt")
            .NonResidentData(5000, 8192)
            .NonResidentData(99, 4096, streamName: "Zone.Identifier")
            .Build());

        Assert.True(file.InUse);
        Assert.False(file.IsDirectory);
        Assert.Equal(0UL, file.BaseFrn);
        Assert.Equal("Quarterly report.txt", file.Name);
        Assert.Equal(16UL, file.ParentFrn);
        Assert.Equal(Created, file.CreationTimeFiletime);
        Assert.Equal(Written, file.LastWriteTimeFiletime);
        Assert.Equal((uint)(FileAttributes.Archive | FileAttributes.Hidden), file.Attributes);
        Assert.Equal(5000, file.DataSize);
        Assert.Equal(8192, file.DataAllocatedSize);

        // Resident data has a size equal to its value length and no allocated size.
        MftRecordData small = Parse(new MftRecords().FileName(5, "a.txt").ResidentData(300).Build());
        Assert.Equal(300, small.DataSize);
        Assert.Equal(0, small.DataAllocatedSize);

        MftRecordData folder = Parse(new MftRecords(directory: true).FileName(5, "Data").Build());
        Assert.True(folder.IsDirectory);
        Assert.False(folder.HasData);

        // An extension record carries the FRN of its base record.
        MftRecordData extension = Parse(new MftRecords(baseFrn: 40).NonResidentData(1, 2).Build());
        Assert.Equal(40UL, extension.BaseFrn);
    }

    [Fact]
    public void Fixups_RejectATornWriteAndAForeignSignature()
    {
        // The last word of sector 2 no longer matches the check word.
        Assert.False(MftRecordParser.ApplyFixups(new MftRecords().FileName(5, "a").Build(tornWrite: true)));

        byte[] record = new MftRecords().FileName(5, "a").Build();
        // Replacing the F of "FILE" breaks the signature.
        record[0] = (byte)'B';
        Assert.False(MftRecordParser.ApplyFixups(record));
    }

    [Fact]
    public void DataRuns_DecodeSignedDeltasAndSkipSparseRuns()
    {
        // 0x10 clusters at 0x100, a sparse run of 4, then 0x08 clusters 0x10 back (LCN 0xF0).
        byte[] attribute = new byte[64 + 12];
        // The word at offset 32 is where the run list starts.
        attribute[32] = 64;
        // In each header byte the low nibble gives the length size and the high nibble the offset
        // size. 0x01 has no offset, so that run is sparse. 0xF0 is signed, giving -0x10, so 0x100
        // - 0x10 = 0xF0.
        new byte[] { 0x21, 0x10, 0x00, 0x01, 0x01, 0x04, 0x11, 0x08, 0xF0, 0x00 }.CopyTo(attribute, 64);

        List<MftExtent> extents = MftRecordParser.DecodeDataRuns(attribute, 0, attribute.Length);

        Assert.Equal(new[] { new MftExtent(0x100, 0x10), new MftExtent(0xF0, 0x08) }, extents);
    }

    /// <summary>An index built from made-up records the way the scanner builds it.</summary>
    internal static MftScanResult BuildIndex(string volumeRoot)
    {
        // FRN 0 is the $MFT metafile and 5 is the root. 22 is not in use and is skipped. Attribute
        // 0x400 marks 21 as a reparse point.
        var records = new (ulong Frn, byte[] Record)[]
        {
            (0, new MftRecords().FileName(5, "$MFT").NonResidentData(1 << 20, 1 << 20).Build()),
            (5, new MftRecords(directory: true).FileName(5, ".").Build()),
            (16, new MftRecords(directory: true).FileName(5, "Data").Build()),
            (17, new MftRecords().StandardInformation(Created, Written, 0x20).FileName(16, "report.txt").ResidentData(600).Build()),
            (18, new MftRecords().FileName(16, "photo.jpg").NonResidentData(3000, 4096).Build()),
            (19, new MftRecords(directory: true).FileName(5, "Other").Build()),
            (20, new MftRecords().FileName(19, "report.doc").NonResidentData(10000, 12288).Build()),
            (21, new MftRecords().StandardInformation(0, 0, 0x400).FileName(19, "link.txt").NonResidentData(777, 4096).Build()),
            (22, new MftRecords(inUse: false).FileName(16, "deleted.txt").Build()),
        };
        var builder = new MftEntryStoreBuilder(64);
        foreach ((ulong frn, byte[] record) in records)
        {
            MftRecordData data = Parse(record);
            if (!data.InUse)
            {
                continue;
            }
            // Records without a data stream, such as folders, get zero sizes.
            builder.Add(frn, data.ParentFrn, data.Name, data.NameNamespace, data.IsDirectory, data.Attributes,
                data.CreationTimeFiletime, data.LastWriteTimeFiletime,
                data.HasData ? data.DataSize : 0, data.HasData ? data.DataAllocatedSize : 0);
        }
        return new MftScanResult(volumeRoot, builder.Build());
    }

    [Fact]
    public void Index_ResolvesPathsChildrenAndFolderTotals()
    {
        MftScanResult index = BuildIndex(@"E:\");

        // Nine records minus the one not in use gives 8.
        Assert.Equal(8, index.Count);
        MftEntry report = index.FromFrn(17);
        Assert.True(report.IsValid);
        Assert.Equal("report.txt", report.Name);
        Assert.Equal(@"E:\Data\report.txt", index.GetFullPath(report));
        Assert.Equal(600, report.Size);
        Assert.Equal(new DateTime(2024, 1, 2, 9, 30, 0, DateTimeKind.Utc), report.LastWriteTimeUtc);
        Assert.False(index.FromFrn(22).IsValid);

        // Lookup ignores case and accepts a trailing separator.
        Assert.True(index.TryGetDirectoryFrn(@"e:\data\", out ulong data));
        Assert.Equal(16UL, data);
        var names = new List<string>();
        foreach (MftEntry child in index.GetChildren(16))
        {
            names.Add(child.Name);
        }
        Assert.Equal(new[] { "report.txt", "photo.jpg" }, names);
        Assert.Equal(3, index.GetChildren(MftScanResult.RootFrn).Count); // $MFT, Data and Other; not the root itself

        Assert.True(index.IsMetafile(index.FromFrn(0)));
        Assert.False(index.IsMetafile(report));

        Dictionary<ulong, MftFolderTotals> totals = index.ComputeFolderTotals();
        // Totals use Size, not allocated size: 600 + 3000 = 3600.
        Assert.Equal(3600, totals[16].Size);
        // The reparse point counts as a file without bytes.
        Assert.Equal(2, totals[19].FileCount);
        Assert.Equal(10000, totals[19].Size);
        // $MFT is left out of the root totals: 4 files, and 3600 + 10000 = 13600 bytes.
        Assert.Equal(4, totals[5].FileCount);
        Assert.Equal(13600, totals[5].Size);
    }

    [Fact]
    public async Task InvalidatedIndex_IsNotLeasedAgain_NorInstalledByAnEarlierBuild_AndAnAdoptedOneSurvivesOldLeases()
    {
        // After Invalidate no lease is handed out. Disposing the old lease must not drop the index
        // adopted later.
        var service = new SearchIndexService();
        service.Adopt("/", BuildIndex("/"));
        SearchIndexLease old = service.TryAcquire("/");
        service.Invalidate("/");
        Assert.Null(service.TryAcquire("/"));
        service.Adopt("/", BuildIndex("/"));
        old.Dispose();
        using (SearchIndexLease adopted = service.TryAcquire("/"))
            Assert.NotNull(adopted);

        using var started = new ManualResetEventSlim();
        using var finish = new ManualResetEventSlim();
        // The scan blocks until released, so Invalidate lands mid-build. The finished index is
        // then discarded and the state goes back to NotStarted.
        service.ScanForTest = root => { started.Set(); finish.Wait(); return BuildIndex(root); };
        Task<SearchIndexLease> building = service.AcquireAsync("/b");
        started.Wait();
        service.Invalidate("/b");
        finish.Set();
        Assert.Null(await building);
        Assert.Equal(VolumeIndexState.NotStarted, service.GetStatus("/b").State);
    }

    [Fact]
    public async Task Search_ServedByAnAdoptedIndex_KeepsToTheScopeAndSkipsMetafiles()
    {
        var service = new SearchIndexService();
        MftScanResult index = BuildIndex("/");
        service.Adopt("/", index);
        var engine = new SearchEngine(service);
        // The Folder scope leaves out report.doc under /Other.
        SearchQuery query = SearchQueryParser.Parse("report", new SearchQueryParserOptions
        {
            Scope = new SearchScope { Kind = SearchScopeKind.Folder, Roots = ["/Data"] }
        }).Query;

        using SearchResultSet result = await engine.RunAsync(query);

        SearchHit hit = Assert.Single(result.Hits);
        Assert.Equal("report.txt", hit.Name);
        Assert.Equal(600, hit.Size);
        Assert.True(result.IsComplete);
        SearchSourceStatus source = Assert.Single(result.Sources);
        Assert.Equal(VolumeIndexState.Indexed, source.IndexState);
        Assert.True(source.Searched);
        Assert.Equal(1, source.Matched);

        using SearchResultSet everywhere = await engine.RunAsync(SearchQueryParser.Parse("*", new SearchQueryParserOptions
        {
            Scope = new SearchScope { Kind = SearchScopeKind.Drive, Roots = ["/"] }
        }).Query);
        Assert.DoesNotContain(everywhere.Hits, h => h.Name == "$MFT" || h.Name == ".");
        // All 8 entries minus $MFT and the root leave 6.
        Assert.Equal(6, everywhere.Count);
    }
}
