using System.Diagnostics.CodeAnalysis;

namespace MelsaRa.DiskCommander.WinApp.ViewModels;

/// <summary>
/// Phase of a duplicates scan: folder analysis, collecting candidates, comparing contents, completed.
/// </summary>
[SuppressMessage("Naming", "CA1720:Identifier contains type name", Justification = "S1P enum parity")]
public enum DuplicatesScanStage
{
    /// <summary>
    /// Numbered explicitly in scan order, so a later stage always has a larger value than an
    /// earlier one.
    /// </summary>
    FolderAnalysis = 0,
    CollectingCandidates = 1,
    ComparingContents = 2,
    Completed = 3,
}
