namespace MelsaRa.DiskCommander.WinApp.Logic.Marking;

/// <summary>
/// Pure marking decisions, WPF-free for headless tests, same pattern as
/// Navigation/NavigationState.cs. The search screen API is owned by
/// Logic/Search/SearchMarkingProfile.cs, this file holds what is shared.
/// </summary>
public enum MarkState
{
    /// <summary>Nothing below the folder is marked.</summary>
    None,

    /// <summary>Some, but not all, entries below the folder are marked.</summary>
    Partial,

    /// <summary>Every file below the folder is marked. A folder without files is never Full.</summary>
    Full
}
