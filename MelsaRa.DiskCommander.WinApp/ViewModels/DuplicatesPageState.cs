namespace MelsaRa.DiskCommander.WinApp.ViewModels;

/// <summary>
/// The wizard pane the duplicates page shows. The clean-up pane has its own
/// <see cref="DuplicatesCleanUpState"/> sub-states.
/// </summary>
public enum DuplicatesPageState
{
    /// <summary>
    /// Wizard panes in the order the user moves through them; CleanUp has its own sub-states.
    /// </summary>
    Scope,      // scope and options
    Scanning,   // the running scan
    Review,     // the found duplicates
    CleanUp,    // the clean-up sub-wizard
}
