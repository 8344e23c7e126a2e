using System.Diagnostics.CodeAnalysis;

namespace MelsaRa.DiskCommander.WinApp.ViewModels;

/// <summary>
/// Clean-up pane state: ready to clean, running (progress shown), completed (results shown).
/// </summary>
[SuppressMessage("Naming", "CA1720:Identifier contains type name", Justification = "S1P wizard state enum")]
public enum DuplicatesCleanUpState
{
    /// <summary>
    /// Sub-states used only while the page state is CleanUp, moving from Choose through Running to
    /// Completed.
    /// </summary>
    Choose,
    Running,
    Completed,
}
