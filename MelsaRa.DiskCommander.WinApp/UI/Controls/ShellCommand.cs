using System.Diagnostics.CodeAnalysis;

namespace MelsaRa.DiskCommander.WinApp.UI.Controls;

/// <summary>
/// The verbs the shell executes for its menu entries and toolbar buttons.
/// </summary>
[SuppressMessage("Naming", "CA1720:Identifier contains type name", Justification = "S1P command-vocabulary parity")]
public enum ShellCommand
{
    /// <summary>Space&gt;Free up space.</summary>
    FreeUpSpace,

    /// <summary>Space&gt;Find duplicates.</summary>
    FindDuplicates,

    /// <summary>Space&gt;Find own duplicates, in file-system mode.</summary>
    FindOwnDuplicates,

    /// <summary>The Results-menu report wizard (requires a loaded result).</summary>
    Report,

    /// <summary>Closes the loaded backup catalog.</summary>
    CloseBackup,

    /// <summary>Restores the loaded catalog to a folder.</summary>
    RestoreTo,

    /// <summary>Restores the loaded catalog to its original location.</summary>
    RestoreToOriginal,

    /// <summary>Turns on the selected remembered drive's remember-it setting.</summary>
    RememberDrive,

    /// <summary>Turns on the selected remembered drive's update-when-connected setting.</summary>
    UpdateWhenConnected,

    /// <summary>Forgets the selected remembered drive.</summary>
    ForgetDrive,

    /// <summary>Opens the selected entry.</summary>
    Open,

    /// <summary>Connects via the selected network share's address.</summary>
    Connect,

    /// <summary>The folder security view for the selected entry's folder.</summary>
    Security,

    /// <summary>Navigates into the selected folder-shaped entry.</summary>
    SeeMore,

    /// <summary>Result&gt;Run.</summary>
    ResultRun,

    /// <summary>Result&gt;Keep: marks the loaded catalog permanent.</summary>
    ResultKeep,

    /// <summary>Result&gt;Save as: saves a copy of the loaded catalog elsewhere.</summary>
    ResultSaveAs,

    /// <summary>Result&gt;Unload: unloads the current result.</summary>
    ResultUnload,

    /// <summary>Result&gt;Report.</summary>
    ResultReport,

    /// <summary>Result&gt;Compare: the old-vs.-new result comparison.</summary>
    ResultCompare,

    /// <summary>Result&gt;Close.</summary>
    ResultClose,
}
