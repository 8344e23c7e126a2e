using System.Diagnostics.CodeAnalysis;

namespace MelsaRa.DiskCommander.WinApp.ViewModels;

/// <summary>
/// The change filter of the compare result.
/// </summary>
[SuppressMessage("Naming", "CA1720:Identifier contains type name", Justification = "S1P compare-result ViewModel parity")]
public enum SnapshotChangeFilter
{
    /// <summary>
    /// All shows every change; each other member shows one change kind only.
    /// </summary>
    All,
    Added,
    Deleted,
    Modified,
    Unchanged,
}
