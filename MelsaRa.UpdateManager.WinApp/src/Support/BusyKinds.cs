using MelsaRa.UpdateManager.WinApp.Properties;
using MelsaRa.UpdateManager.WinApp.UI.Models;

namespace MelsaRa.UpdateManager.WinApp.UI.Support;

/// <summary>The operation a row's texts speak of.</summary>
internal enum ItemVerb
{
    Install,
    Remove,
    Undo,
    Hide,
    Unhide
}

/// <summary>What each kind of busy work allows: cancel, stop after the current item, closing.</summary>
internal static class BusyKinds
{
    /// <summary>
    /// The work that takes a cancel token: reading (targets, images, lists, history, searches)
    /// and the mount and the download, which leave nothing changed when cancelled.
    /// </summary>
    public static bool IsCancellable(BusyKind kind) => kind is BusyKind.DetectTargets or BusyKind.ReadImageInfo
        or BusyKind.Mount or BusyKind.Scan or BusyKind.Check or BusyKind.WuSearch or BusyKind.WuDownload
        or BusyKind.WuHistory;

    /// <summary>The batch runs: they stop after the item in progress, never in the middle of one.</summary>
    public static bool IsStoppable(BusyKind kind) => kind is BusyKind.Install or BusyKind.Remove
        or BusyKind.Undo or BusyKind.WuInstall;

    /// <summary>The work that changes the target; Windows must not end the session under it.</summary>
    public static bool IsServicing(BusyKind kind) => kind is BusyKind.Install or BusyKind.Remove
        or BusyKind.Undo or BusyKind.WuInstall or BusyKind.WuHide or BusyKind.Mount or BusyKind.ReMount
        or BusyKind.Unmount or BusyKind.Commit or BusyKind.Imaging or BusyKind.Cleanup or BusyKind.Repair;

    /// <summary>
    /// The question asked before a cancel, where the cancel throws away work already done (a
    /// partial download, a mount under way); null where the cancel needs no question.
    /// </summary>
    public static string? CancelConfirmText(BusyKind kind) => kind switch
    {
        BusyKind.WuDownload => Resources.Busy_Cancel_Download_Confirm,
        BusyKind.Mount => Resources.Busy_Cancel_Mount_Confirm,
        _ => null
    };
}
