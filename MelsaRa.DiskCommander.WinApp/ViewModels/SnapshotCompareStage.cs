using System.Diagnostics.CodeAnalysis;

namespace MelsaRa.DiskCommander.WinApp.ViewModels;

/// <summary>
/// The comparison job's phase, rendered by the pane's phase log.
/// </summary>
[SuppressMessage("Naming", "CA1720:Identifier contains type name", Justification = "S1P compare-stage ViewModel parity")]
public enum SnapshotCompareStage
{
    /// <summary>
    /// Same numbering as ComparisonPhase, 0 to 4, so values can be mapped between the two by
    /// number.
    /// </summary>
    LoadOlder = 0,   // load first result
    LoadNewer = 1,   // load second result
    Compare = 2,
    Build = 3,
    Completed = 4,
}
