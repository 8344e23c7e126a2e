namespace MelsaRa.DiskCommander.WinApp.ViewModels;

public enum ComparisonPhase
{
    /// <summary>
    /// Numbered explicitly, so stored or compared integer values stay stable if members are
    /// reordered.
    /// </summary>
    LoadOlder = 0,   // load first result
    LoadNewer = 1,   // load second result
    Compare = 2,
    Build = 3,
    Completed = 4,
}
