using MelsaRa.Shared.FileSystem;

namespace MelsaRa.DiskCommander.WinApp.Logic.Navigation;

/// <summary>A destination showing a result of the given kind for a target, in a lens.</summary>
public sealed record ResultDestination(ResultKind Kind, FileObject Target, AnalysisLens Lens = AnalysisLens.Overview) : Destination
{
    /// <summary>
    /// The folder a result shows is its target, so history and forgetting treat it like a location.
    /// </summary>
    public override FileObject Folder => Target;
}

/// <summary>A destination showing a tool.</summary>
public sealed record ToolDestination(ToolKind Tool) : Destination;

/// <summary>The Group Search Start page.</summary>
public sealed record GroupSearchDestination() : Destination;

/// <summary>No destination.</summary>
public sealed record NoDestination() : Destination;
