namespace MelsaRa.DiskCommander.LibEngine.Search;

public enum SearchScopeKind
{
    Folder,
    FolderAndSubFolders,
    Drive,
    AllLocalDrives,
    AllDrives,
    MarkedSet,
    CustomRoots,
}

public enum SearchKind
{
    FilesAndFolders,
    FilesOnly,
    FoldersOnly,
}

public enum SearchTermKind
{
    Substring,
    Wildcard,
    Regex,
}

public enum SearchTermTarget
{
    Name,
    FullPath,
}

/// <summary>
/// AnyWord matches a file containing any term; AllWords requires every term.
/// </summary>
public enum SearchContentMode
{
    PlainText,
    WholeWord,
    Regex,
    AnyWord,
    AllWords,
}

public enum ContentSkipReason
{
    None,
    TooLarge,
    Binary,
    Unreadable,
}

/// <summary>
/// Logical compares data length; Allocated compares space reserved on disk.
/// </summary>
public enum SearchSizeBasis
{
    Logical,
    Allocated,
}

/// <summary>
/// Build state of a volume index; Unavailable marks a volume that cannot be indexed.
/// </summary>
public enum VolumeIndexState
{
    NotStarted,
    Building,
    Ready,
    Unavailable,
}
