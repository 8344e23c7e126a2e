using System.Threading;

namespace MelsaRa.Shared.Lib.DiskControls.RestoreFiles;

/// <summary>
/// The restore file picker's data source, supplied by the app.
/// </summary>
public interface IRestoreFileSource
{
    /// <summary>
    /// Null until Build has filled it.
    /// </summary>
    IRestoreFileNode? Root { get; }

    /// <summary>
    /// When true, Build does not need to run again.
    /// </summary>
    bool IsAlreadyLoaded { get; }

    /// <summary>
    /// Populates <see cref="Root"/>, reporting progress and honouring cancellation.
    /// </summary>
    void Build(System.IProgress<int> progress, CancellationToken token);
}
