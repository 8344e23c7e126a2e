using System.Diagnostics.CodeAnalysis;

namespace MelsaRa.DiskCommander.WinApp.ViewModels
{
    /// <summary>
    /// How an entire group is marked when a mark-style action is applied.
    /// </summary>
    [SuppressMessage("Naming", "CA1720:Identifier contains type name", Justification = "Duplicates rule API parity")]
    public enum DuplicateSelectionRule
    {
        /// <summary>
        /// Every rule except Manual leaves exactly one copy per group unmarked; Manual presets
        /// nothing and leaves all marking to the user.
        /// </summary>
        KeepOriginalLocation,   // keep the original-location copy, mark the rest
        KeepNewest,             // mark all but the newest
        KeepOldest,             // mark all but the oldest
        Manual,                 // nothing is preset, the user marks by hand
    }
}
