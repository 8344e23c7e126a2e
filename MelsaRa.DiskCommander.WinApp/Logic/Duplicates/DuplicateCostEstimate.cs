using System.Threading;

namespace MelsaRa.DiskCommander.WinApp.Logic.Duplicates;

/// <summary>What searching one place costs: bytes read over the network, downloads, and requests to a remote storage.</summary>
public sealed record DuplicatePlaceCost(long NetworkBytes, long DownloadBytes, long RemoteDownloadBytes, long RemoteRequests, decimal? EstimatedUsd);

/// <summary>
/// Estimates from the analyzed tree what comparing the places would move: the files that have a partner
/// of the same size are the ones read.
/// </summary>
public static class DuplicateCostEstimate
{
    /// <summary>Price of 1,000 read requests to an S3 storage, in US dollars.</summary>
    internal const decimal PricePerThousandRequests = 0.0004m;

    /// <summary>Price of one GiB downloaded from an S3 storage, in US dollars.</summary>
    internal const decimal PricePerGiB = 0.09m;

    /// <summary>One cost per place, in the order given; null when cancelled.</summary>
    public static IReadOnlyList<DuplicatePlaceCost>? Compute(IReadOnlyList<DuplicatePlace> places, CancellationToken cancellationToken)
    {
        try
        {
            var files = places.Select(place => Files(place, cancellationToken)).ToList();
            // Only sizes that occur more than once across all places are compared by content.
            var sizes = files.SelectMany(list => list).GroupBy(file => file.Size)
                .Where(group => group.Count() > 1).Select(group => group.Key).ToHashSet();

            var costs = new List<DuplicatePlaceCost>(places.Count);
            for (int i = 0; i < places.Count; i++)
            {
                DuplicatePlace place = places[i];
                var compared = files[i].Where(file => sizes.Contains(file.Size)).ToList();
                long bytes = compared.Sum(file => file.Size);
                if (place.Root.IsRemote)
                {
                    long requests = place.RemoteMode == DuplicateRemoteMode.SizeAndName ? 0 : compared.Count;
                    long download = place.RemoteMode == DuplicateRemoteMode.Download ? bytes : 0;
                    decimal? usd = place.Root.RemoteStorageConnection?.IsS3 == true
                        ? requests * PricePerThousandRequests / 1000m + download * PricePerGiB / (1024m * 1024 * 1024)
                        : null;
                    costs.Add(new DuplicatePlaceCost(0, 0, download, requests, usd));
                }
                else
                {
                    bool network = place.Root.GetVolumeOrSubRoot?.AbstractRootVolume?.IsNetwork == true || NetworkFolders.IsNetworkFolder(place.Root);
                    long online = place.SkipCloudFiles ? 0 : compared.Where(file => file.IsContentStoredRemotely).Sum(file => file.Size);
                    costs.Add(new DuplicatePlaceCost(network ? bytes : 0, online, 0, 0, null));
                }
            }
            return costs;
        }
        catch (OperationCanceledException)
        {
            return null;
        }
    }

    /// <summary>The analyzed files below the root of a place.</summary>
    private static List<FileObject> Files(DuplicatePlace place, CancellationToken cancellationToken)
    {
        var result = new List<FileObject>();
        var stack = new Stack<FileObject>();
        stack.Push(place.Root);
        while (stack.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            FileObject folder = stack.Pop();
            foreach (FileObject child in (folder.LoadedChildren ?? (IEnumerable<FileObject>)[]).ToList())
            {
                if (child.IsFile)
                {
                    if (child.Size > 0)
                        result.Add(child);
                }
                else if (!child.IsReparsePoint)
                {
                    stack.Push(child);
                }
            }
        }
        return result;
    }
}
