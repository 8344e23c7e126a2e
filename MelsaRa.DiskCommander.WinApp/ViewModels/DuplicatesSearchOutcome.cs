using System.Diagnostics.CodeAnalysis;

namespace MelsaRa.DiskCommander.WinApp.ViewModels;

/// <summary>
/// How the duplicates search ended, for the waiting pane.
/// </summary>
[SuppressMessage("Naming", "CA1720:Identifier contains type name", Justification = "S1P results enum parity")]
public enum DuplicatesSearchOutcome
{
    /// <summary>
    /// Covers only searches that found nothing; Failed takes every case other than an empty result
    /// or a cancel.
    /// </summary>
    None,       // completed with nothing found
    Cancelled,  // cancelled by the user
    Failed,     // everything else
}
