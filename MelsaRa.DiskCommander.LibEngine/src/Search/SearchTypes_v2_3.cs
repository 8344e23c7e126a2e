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
    /// <summary>Any place the caller names by its roots.</summary>
    Any,
    /// <summary>The volumes of the given roots.</summary>
    Computer,
    /// <summary>The content catalogs only, no local volume.</summary>
    Catalog,
    /// <summary>Everywhere the caller hands catalogs for; no local volume of its own.</summary>
    Everywhere,
    /// <summary>The folder and its subfolders.</summary>
    FolderTree = FolderAndSubFolders,
    /// <summary>The marked items.</summary>
    Selection = MarkedSet,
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
    /// <summary>A plain name: a wildcard term where it holds * or ?, otherwise a substring.</summary>
    Name = Wildcard,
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
    Literal = PlainText,
    AnyOf = AnyWord,
    RegularExpression = Regex,
}

public enum ContentSkipReason
{
    None,
    TooLarge,
    Binary,
    Unreadable,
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
    /// <summary>The volume is walked directly, without an index.</summary>
    Walking,
    Indexing = Building,
    Indexed = Ready,
}
