/*
 * Declares a cancellable search of listed archive paths; it returns hits and passes a count out
 * through examined.
 */
using System.Collections.Generic;
using System.Threading;

namespace MelsaRa.DiskCommander.LibEngine.Search;

public interface IArchiveSearch
{
    IReadOnlyList<SearchHit> Search(
        string volumeRoot,
        IReadOnlyList<string> archivePaths,
        SearchQuery query,
        CancellationToken cancellationToken,
        out long examined);
}
