namespace MelsaRa.DiskCommander.WinApp.Logic.Navigation;

/// <summary>How an analysis result is shown. The folder table is one lens among many.</summary>
public enum AnalysisLens
{
    /// <summary>
    /// Only Overview is numbered explicitly. The rest follow in order, so inserting a member shifts
    /// every value after it.
    /// </summary>
    Overview = 0,
    LargestFiles,
    LargestFolders,
    Sunburst,
    TreeMap,
    FileTypes,
    Categories,
    UsedSpace,
    Duplicates,
    Age,
}

/// <summary>File list pane.</summary>
public enum FilePane
{
    Primary = 0,
    Secondary,
}

/// <summary>Kind of a result document.</summary>
public enum ResultKind
{
    Search = 0,
    Analysis,
    FilesInUse,
    Marked,
    Comparison,
    Security,
    /// <summary>A kept run of a clean-up task.</summary>
    Script,
}

/// <summary>Kind of a tool page.</summary>
public enum ToolKind
{
    FileChangeLog = 0,
    Tools,
}
