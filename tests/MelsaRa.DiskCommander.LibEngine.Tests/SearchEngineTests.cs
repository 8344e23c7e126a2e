using System.Collections.Concurrent;
using MelsaRa.DiskCommander.LibEngine.Search;

namespace MelsaRa.DiskCommander.LibEngine.Tests;

/// <summary>Searches over a folder tree the test makes; without an index the engine walks it.</summary>
public sealed class SearchEngineTests : IDisposable
{
    /// <summary>
    /// Records every report at once into a thread-safe queue. Unlike Progress&lt;T&gt; it posts
    /// nothing to a synchronization context, so the queue is complete when RunAsync returns.
    /// </summary>
    private sealed class Collect<T> : IProgress<T>
    {
        public readonly ConcurrentQueue<T> Items = new();

        public void Report(T value) => Items.Enqueue(value);
    }

    /// <summary>
    /// A fresh folder for each test instance, so tests never see each other's files.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "DcSearch-" + Guid.NewGuid().ToString("N"));

    public SearchEngineTests()
    {
        Write("notes/todo.txt", "buy milk\nthe Needle is here\nnothing\nneedle again, needle");
        Write("notes/old/archive-note.txt", "no match in here");
        Write("notes/report.md", "Needle");
        Write("data/blob.bin", "needle\0\0\0binary");
        Write("data/big.txt", new string('x', 5000));
        Write("skip/needle.txt", "needle");
        Directory.CreateDirectory(Path.Combine(_root, "empty"));
    }

    public void Dispose() => Directory.Delete(_root, true);

    private void Write(string relative, string text)
    {
        string path = Path.Combine(_root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    private SearchQuery Parse(string text, SearchContentQuery? content = null, SearchExclusions? exclusions = null) =>
        SearchQueryParser.Parse(text, new SearchQueryParserOptions
        {
            Scope = new SearchScope { Kind = SearchScopeKind.Folder, Roots = [_root], Exclusions = exclusions ?? SearchExclusions.Default },
            Content = content
        }).Query;

    /// <summary>
    /// Sorted, because hits arrive in walk and batch order.
    /// </summary>
    private static string[] Names(SearchResultSet result) => result.Hits.Select(hit => hit.Name).Order(StringComparer.Ordinal).ToArray();

    [Fact]
    public async Task NameSearch_WalksTheTree_ReportsBatchesAndTheWalkedSource()
    {
        var engine = new SearchEngine(new SearchIndexService());
        var batches = new Collect<SearchBatch>();
        var statuses = new Collect<IReadOnlyList<SearchSourceStatus>>();

        using SearchResultSet result = await engine.RunAsync(Parse("*.txt -archive"), new SearchRunOptions { BatchSize = 1 }, batches, statuses);

        // "*.txt" also matches archive-note.txt, which "-archive" removes.
        Assert.Equal(new[] { "big.txt", "needle.txt", "todo.txt" }, Names(result));
        Assert.True(result.IsComplete);
        // The tree holds six files and five folders; the bound only checks that the walk went
        // through it.
        Assert.True(result.Examined >= 10);
        // BatchSize 1 sends every hit in its own batch, and together the batches carry all three.
        Assert.Equal(3, batches.Items.Sum(batch => batch.Hits.Count));
        SearchSourceStatus source = Assert.Single(result.Sources);
        Assert.True(source.Searched);
        Assert.Equal(3, source.Matched);
        Assert.NotEmpty(statuses.Items);
        SearchHit todo = result.Hits.Single(hit => hit.Name == "todo.txt");
        Assert.Equal(Path.Combine(_root, "notes", "todo.txt"), todo.FullPath);
        Assert.False(todo.IsDirectory);

        using SearchResultSet folders = await engine.RunAsync(Parse("kind:folders"));
        // The nested folder and the empty one are listed too.
        Assert.Equal(new[] { "data", "empty", "notes", "old", "skip" }, Names(folders));
    }

    [Fact]
    public async Task ExcludedFolders_AreNeitherEnteredNorReported()
    {
        var engine = new SearchEngine(new SearchIndexService());

        using SearchResultSet result = await engine.RunAsync(Parse("needle", exclusions: new SearchExclusions { PathFragments = ["skip"] }));

        // No hit here means the excluded folder was never entered.
        Assert.Empty(result.Hits);
    }

    [Fact]
    public async Task ContentSearch_KeepsFilesWithTheText_SkipsBinaryAndTooLargeOnes()
    {
        var engine = new SearchEngine(new SearchIndexService());
        var content = new Collect<SearchContentProgress>();
        // Of the six files, blob.bin is skipped as binary and big.txt as too large.
        // archive-note.txt lacks the word, which leaves three.
        var query = Parse("kind:files", new SearchContentQuery { Text = "needle", MaxFileSizeInBytes = 1000 });

        using SearchResultSet result = await engine.RunAsync(query, new SearchRunOptions { MaxMatchesPerFile = 1 }, onContent: content);

        Assert.Equal(new[] { "needle.txt", "report.md", "todo.txt" }, Names(result));
        ContentResult todo = result.ContentFor(Path.Combine(_root, "notes", "todo.txt"))!;
        Assert.Equal(3, todo.TotalMatches);
        // Lines are numbered from 1 and prefixed with their number.
        Assert.Equal(new[] { "2: the Needle is here" }, todo.Matches);
        Assert.Equal("utf-8", todo.EncodingName);
        Assert.Equal(6, result.Content.Candidates);
        Assert.Equal(1, result.Content.SkippedBinary);
        Assert.Equal(1, result.Content.SkippedTooLarge);
        Assert.Equal(3, result.Content.FilesWithMatches);
        // The last progress report equals the final tally.
        Assert.Equal(result.Content, content.Items.Last());

        using SearchResultSet exact = await engine.RunAsync(Parse("kind:files", new SearchContentQuery { Text = "Needle", CaseSensitive = true }));
        // The search is case-sensitive, so needle.txt with its lowercase text drops out.
        Assert.Equal(new[] { "report.md", "todo.txt" }, Names(exact));
    }

    [Fact]
    public void ContentMatcher_AllWordsNeedsEveryWord_AnInvalidPatternIsNotValid()
    {
        string file = Path.Combine(_root, "notes", "todo.txt");

        var all = new ContentMatcher(new SearchContentQuery { Text = "milk needle", Mode = SearchContentMode.AllWords });
        // One "milk" plus three "needle".
        Assert.Equal(4, all.Match(file, 10, default).TotalMatches);
        var missing = new ContentMatcher(new SearchContentQuery { Text = "milk bread", Mode = SearchContentMode.AllWords });
        // One missing word rejects the whole file.
        Assert.False(missing.Match(file, 10, default).HasMatch);
        var any = new ContentMatcher(new SearchContentQuery { Text = "milk bread", Mode = SearchContentMode.AnyOf });
        Assert.Equal(new[] { "1: buy milk" }, any.Match(file, 10, default).Matches);
        var word = new ContentMatcher(new SearchContentQuery { Text = "need", Mode = SearchContentMode.WholeWord });
        // "need" occurs only inside "needle", so a whole-word search finds nothing.
        Assert.False(word.Match(file, 10, default).HasMatch);

        // An unterminated character class.
        Assert.False(new ContentMatcher(new SearchContentQuery { Text = "[a-", Mode = SearchContentMode.RegularExpression }).IsValid);
        // A missing file comes back as a skip reason rather than an exception.
        Assert.Equal(ContentSkipReason.Unreadable,
            new ContentMatcher(new SearchContentQuery { Text = "x" }).Match(Path.Combine(_root, "missing.txt"), 10, default).SkipReason);
    }

    [Fact]
    public async Task NarrowerQuery_FiltersThePreviousCompleteResult()
    {
        var engine = new SearchEngine(new SearchIndexService());
        using SearchResultSet first = await engine.RunAsync(Parse("no"));
        Assert.Contains(first.Hits, hit => hit.Name == "notes");

        using SearchResultSet second = await engine.RunAsync(Parse("note"), new SearchRunOptions { Previous = first });

        Assert.True(second.WasNarrowed);
        Assert.Equal(new[] { "archive-note.txt", "notes" }, Names(second));
    }
}
