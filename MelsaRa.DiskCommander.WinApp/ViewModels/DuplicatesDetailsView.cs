using System.Diagnostics.CodeAnalysis;

namespace MelsaRa.DiskCommander.WinApp.ViewModels;

/// <summary>
/// Which of the two duplicate lists is shown: the group list or the flat file list.
/// </summary>
[SuppressMessage("Naming", "CA1720:Identifier contains type name", Justification = "S1P widget-state enum")]
public enum DuplicatesDetailsView
{
    /// <summary>
    /// Groups shows one row per duplicate group; AllFiles lists every file flat.
    /// </summary>
    Groups,
    AllFiles,
}
