/*
 * Names the five clean-up actions offered for found duplicates, from moving to the recycle bin or
 * replacing with hardlinks to only marking.
 */
using System.Diagnostics.CodeAnalysis;

namespace MelsaRa.DiskCommander.WinApp.ViewModels
{
    /// <summary>
    /// The clean-up actions for duplicates.
    /// </summary>
    [SuppressMessage("Naming", "CA1720:Identifier contains type name", Justification = "S1P eKeepWrong action enum")]
    public enum DuplicatesCleanUpAction
    {
        RecycleBin,
        ReplaceWithHardlinks,
        MoveToFolder,
        DeletePermanently,
        Mark,
    }
}
