namespace MelsaRa.DiskCommander.LibEngine.Search;

/// <summary>
/// A source the search engine asks besides the local volumes: a catalog of a drive that is not
/// connected, a loaded tree, a remote listing. It answers from its own data and never reads file
/// contents.
/// </summary>
public interface ISearchCatalog
{
    /// <summary>Names the source in the per-source status; also the key of its status row.</summary>
    string SourceKey { get; }

    /// <summary>Identifies what the catalog covers, so a changed set of catalogs can be told apart.</summary>
    string ScopeKey { get; }

    /// <summary>What the status row says about the source; null to show its index state instead.</summary>
    string Description { get; }

    /// <summary>Why a content search cannot be answered by this source.</summary>
    string ContentUnsupportedReason { get; }

    /// <summary>When the data of the catalog was taken.</summary>
    DateTime BuiltUtc { get; }

    /// <summary>
    /// Returns the entries matching the query; <paramref name="examined"/> counts the entries
    /// checked.
    /// </summary>
    IReadOnlyList<SearchHit> Search(SearchQuery query, CancellationToken cancellationToken, out long examined);
}

/// <summary>The entries a catalog answers with; an index means the same entry across every getter.</summary>
public interface ICatalogHitSource : ISearchHitSource
{
}
