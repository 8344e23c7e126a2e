using MelsaRa.DiskCommander.WinApp.Logic.Results;
using MelsaRa.Shared.FileSystem;

namespace MelsaRa.DiskCommander.WinApp.Logic.Navigation;

/// <summary>Helpers for the analysis results and their places.</summary>
public static class FreeUpSpace
{
    /// <summary>Whether a kind is the analysis.</summary>
    public static bool IsPass(ResultKind kind) => kind == ResultKind.Analysis;

    /// <summary>Whether two analysis results are of the same place: the same location, the same
    /// container file and path, or the same non-empty path.</summary>
    public static bool SameResult(ResultPage a, ResultPage b)
    {
        // Only analysis results can match; any other kind never matches, even itself.
        if (!IsPass(a.Kind) || !IsPass(b.Kind)) return false;

        // The same place object, or both null, matches at once without comparing paths.
        if (ReferenceEquals(a.Location, b.Location)) return true;

        // Places inside a container file match only by the same file and the same path.
        string? fileA = FileOf(a.Location);
        string? fileB = FileOf(b.Location);
        // If only one side is inside a container file, they never match; both must name the same
        // file and path, ignoring case.
        if (fileA is not null || fileB is not null) return fileA is not null && fileB is not null
            && string.Equals(fileA, fileB, StringComparison.OrdinalIgnoreCase)
            && string.Equals(a.LocationPath, b.LocationPath, StringComparison.OrdinalIgnoreCase);

        // An empty path matches nothing, so two results with no path are not taken as the same
        // place.
        return a.LocationPath.Length > 0 && string.Equals(a.LocationPath, b.LocationPath, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The kind a lens names, every lens the analysis.</summary>
    public static ResultKind KindOf(AnalysisLens lens) => ResultKind.Analysis;

    /// <summary>The lens a destination names.</summary>
    public static AnalysisLens LensOf(ResultDestination destination) => destination.Lens;

   /// <summary>The file behind a place of an open container, a virtual, a backup, or a disk image,
    /// or null for any other place.</summary>
    private static string? FileOf(FileObject? place)
    {
        // Only a virtual place, a disk image or a disk backup has a file behind it; any other
        // place gives null and is compared by path.
        if (place is null || (!place.IsVirtual && !place.IsDiskImage && !place.IsDiskBackup)) return null;
        // Null when there is no root volume.
        return place.AbstractRootVolume?.DatabasePath;
    }

    /// <summary>The place a kind is analyzed for, the given place.</summary>
    public static FileObject? LocationOf(ResultKind kind, FileObject? place) => place;

    /// <summary>Whether a result is past its open state.</summary>
    public static bool HasRun(ResultPage? page)
        => page is not null && page.State != ResultState.Open;

    /// <summary>Whether an open analysis result that is not waiting has a live place that is not
    /// analyzed and has no scan running or scheduled.</summary>
    public static bool WaitsForStart(ResultPage? page, FileObject? place)
        => page is not null && page.Kind == ResultKind.Analysis && page.State == ResultState.Open && !page.IsWaiting
        && place is not null && place.IsLiveData && !place.IsFolderAnalyzed && !place.IsScanRunningOrScheduled;
}
