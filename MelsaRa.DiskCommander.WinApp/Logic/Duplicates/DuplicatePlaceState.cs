namespace MelsaRa.DiskCommander.WinApp.Logic.Duplicates;

/// <summary>
/// State of a duplicate reference place. Independent of the ResultTab state so
/// that a lazy place is not shown as empty or broken before its files were scanned.
/// </summary>
public enum DuplicatePlaceState
{
    /// <summary>Already present in the result, will be used as is.</summary>
    Reused,

    /// <summary>Selected, workload of the current scan not finished yet.</summary>
    Waiting,

    /// <summary>The files of the place are collected.</summary>
    Collecting,

    /// <summary>Fully collected and ready.</summary>
    Ready,

    /// <summary>A place of the current scan that will not be part of it (e.g. a second OneDrive account).</summary>
    Unavailable
}

/// <summary>How a remote duplicate reference place is compared, as agreed.</summary>
public enum DuplicateRemoteMode
{
    /// <summary>Checksum Explorer results first, then hash what is missing.</summary>
    Checksums,

    /// <summary>Explicit weaker fallback; name, size and modified time must match.</summary>
    SizeAndName,

    /// <summary>Stage as temporary copies and compare as local files.</summary>
    Download
}

/// <summary>
/// Visible phase of a duplicate scan, so the Duplicates tab is interpretable
/// while the places stream their results in.
/// </summary>
public enum DuplicateScanPhase
{
    /// <summary>
    /// CollectingCandidates is 0, so an unset phase reads as collecting candidates rather than
    /// completed.
    /// </summary>
    CollectingCandidates,
    ComparingContents,
    Completed
}

/// <summary>Kind of location that belongs to the program itself or to the current scan setup.</summary>
public enum OwnedLocation
{
    /// <summary>
    /// None is 0, the default, so an unassigned value means the location isn't one the program owns
    /// and isn't part of the scan setup.
    /// </summary>
    None,
    ProgramFolder,
    ProgramCache,
    TempFolder,
    ProgramFile,
    ProjectFolder,
    ReferencePlace
}
