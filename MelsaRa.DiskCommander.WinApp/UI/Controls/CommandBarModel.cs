/*
 * Builds the command bar's list of command states for a destination and the result page shown on
 * it. For classifies the destination as home, location, tool or result of some kind, reads the
 * edition, backup, remembered drive and page state, and adds one immutable CommandState per
 * command in a fixed order. Each state carries visibility, enabled state and placement flags (See
 * more, menu only) for the bar to lay out. Nothing is kept between calls, so every call recomputes
 * the whole list.
 */
using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.DiskCommander.LibEngine.DataStructures;
using MelsaRa.DiskCommander.WinApp.Logic;
using MelsaRa.DiskCommander.WinApp.Logic.Navigation;
using MelsaRa.DiskCommander.WinApp.Logic.Results;
using MelsaRa.DiskCommander.WinApp.Properties;
using System.Collections.Generic;

namespace MelsaRa.DiskCommander.WinApp.UI.Controls
{
    /// <summary>
    /// One command's state on the current place: its label, whether it is shown and whether it runs.
    /// </summary>
    public sealed class CommandState
    {
        /// <summary>
        /// Only command, text and visibility are required; the defaults give a visible, enabled,
        /// non-destructive button with no icon. Several calls in For pass isEnabled positionally as
        /// the fourth argument.
        /// </summary>
        public CommandState(ShellCommand command, string text, bool isVisible,
                              bool isEnabled = true, bool isDestructive = false, string iconKey = null,
                              bool isPrimary = false, bool isInSeeMore = false, bool staysInSeeMore = false,
                              bool isInMenuOnly = false)
        {
            IsInMenuOnly = isInMenuOnly;
            Command = command;
            IsPrimary = isPrimary;
            Text = text;
            IsVisible = isVisible;
            IsEnabled = isEnabled;
            IsDestructive = isDestructive;
            IconKey = iconKey;
            IsInSeeMore = isInSeeMore;
            StaysInSeeMore = staysInSeeMore;
        }

        public ShellCommand Command { get; }
        public string Text { get; }
        public bool IsVisible { get; }
        public bool IsEnabled { get; }

        /// <summary>
        /// Whether the command is drawn as a destructive one.
        /// </summary>
        public bool IsDestructive { get; }

        /// <summary>
        /// Whether this command is the place's primary one.
        /// </summary>
        public bool IsPrimary { get; }

        /// <summary>
        /// The button's icon, as the drawing's key — null where the command carries none.
        /// </summary>
        public string IconKey { get; }

        /// <summary>
        /// Whether this command sits behind See more.
        /// </summary>
        public bool IsInSeeMore { get; }

        /// <summary>
        /// Whether this command keeps its place behind See more.
        /// </summary>
        public bool StaysInSeeMore { get; }

        /// <summary>
        /// Whether this command is listed in the menu only.
        /// </summary>
        public bool IsInMenuOnly { get; }
    }

    /// <summary>
    /// Lays out the command bar: every command's state for the destination shown and the result page on it.
    /// </summary>
    public static class CommandBarModel
    {
        /// <summary>
        /// current may be null: every read of it goes through ?. or a null check. A null page
        /// counts as not running, not finished and not saved, and its null State falls to the
        /// discard arm below, giving the Run again text.
        /// </summary>
        public static IReadOnlyList<CommandState> For(Destination destination, ResultPage current)
        {
            var result = destination as ResultDestination;
            bool isResult = result != null;
            bool isMarked = result != null && result.Kind == ResultKind.Marked;
            bool isHome = destination is HomeDestination;
            bool isComparison = result != null && result.Kind == ResultKind.Comparison;
            // Gates most analysis, report and drive commands; it is the negation of
            // Edition.IsValnoLio.
            bool isFullEdition = !Edition.IsValnoLio;
            var states = new List<CommandState>();

            // target is set only for a LocationDestination; a target on a mounted image volume
            // makes this a backup.
            FileObject target = (destination as LocationDestination)?.Target;
            bool isBackup = target?.MountedImageVolume != null;
            bool isGhost = RememberedDriveStore.GhostVolumeOf(target) != null;
            bool isTool = destination is ToolDestination;

            // The label reads Analyze all drives on home and Analyze elsewhere; hidden on results,
            // tools, backups and ghost volumes, and outside the full edition.
            states.Add(new CommandState(ShellCommand.FreeUpSpace,
                isHome ? Resources.Toolbar_AnalyzeAllDrives : Resources.Command_Analyze,
                !isResult && isFullEdition && !isBackup && !isGhost && !isTool));
            // Same rule as FreeUpSpace but also hidden on home, where FindOwnDuplicates shows
            // instead, so isHome makes the two exclusive.
            states.Add(new CommandState(ShellCommand.FindDuplicates, Resources.Toolbar_FindDuplicates,
                !isResult && isFullEdition && !isBackup && !isGhost && !isTool && !isHome));
            states.Add(new CommandState(ShellCommand.FindOwnDuplicates, Resources.Toolbar_FindOwnDuplicates,
                !isResult && isFullEdition && isHome));
            states.Add(new CommandState(ShellCommand.Report, Resources.Result_Report,
                !isResult && isFullEdition && !isTool, isInSeeMore: true, isInMenuOnly: true));
            // Shown exactly when the location's target sits on a mounted image.
            states.Add(new CommandState(ShellCommand.CloseBackup, Resources.Toolbar_CloseBackup, isBackup));

            FileObject resultTarget = result?.Target;
            // Restore is also offered on analysis results over a mounted image: the duplicates
            // lens here, the largest folders or files lenses below.
            bool isBackupDuplicates = result != null && (result.Kind == ResultKind.Analysis && result.Lens == AnalysisLens.Duplicates)
                && resultTarget?.MountedImageVolume != null;
            bool isBackupAnalysis = result != null && result.Kind == ResultKind.Analysis
                && (result.Lens == AnalysisLens.LargestFolders || result.Lens == AnalysisLens.LargestFiles)
                && resultTarget?.MountedImageVolume != null;
            bool canRestore = isBackup || isBackupDuplicates || isBackupAnalysis;
            // Null whenever restore is impossible, so the BackupRestore calls below then get null.
            FileObject restoreFolder = canRestore ? destination?.Folder : null;

            // Primary only while browsing the backup itself, not on its result pages.
            states.Add(new CommandState(ShellCommand.RestoreTo, Resources.Toolbar_RestoreTo, canRestore, isPrimary: isBackup));
            // Shown when the image volume has an original root; enabled (fourth argument) only
            // when CanRestoreToOriginal holds for the folder.
            states.Add(new CommandState(ShellCommand.RestoreToOriginal, Resources.Toolbar_RestoreToOriginal,
                canRestore && BackupRestore.OriginalRootOf(restoreFolder?.MountedImageVolume) != null,
                restoreFolder != null && BackupRestore.CanRestoreToOriginal(restoreFolder)));

            bool isLocation = destination is LocationDestination;
            bool isRemembering = isLocation && RememberedDriveStore.IsPending(target);
            RememberedDrive remembered = isLocation ? RememberedDriveStore.Of(target) : null;

            // While a remember is pending the label becomes Remembering and the button is disabled
            // through !isRemembering. It shows only on a location with no remembered record, and
            // only while pending or when the drive can be remembered.
            states.Add(new CommandState(ShellCommand.RememberDrive,
                isRemembering ? Resources.Toolbar_Remembering : Resources.Toolbar_RememberDrive,
                isLocation && remembered == null && (isRemembering || RememberedDriveStore.CanRemember(target)) && isFullEdition,
                !isRemembering, isInMenuOnly: true));
            // A toggle: when the record has RefreshOnConnect set, it offers Do not update instead.
            // Shown only on a ghost volume that has a record.
            states.Add(new CommandState(ShellCommand.UpdateWhenConnected,
                remembered?.RefreshOnConnect == true ? Resources.Toolbar_DoNotUpdateWhenConnected : Resources.Toolbar_UpdateWhenConnected,
                isGhost && remembered != null && isFullEdition,
                isInSeeMore: true, staysInSeeMore: true, isInMenuOnly: true));
            // Shown whenever a record exists, ghost volume or not.
            states.Add(new CommandState(ShellCommand.ForgetDrive, Resources.Toolbar_ForgetDrive,
                remembered != null && isFullEdition,
                isInSeeMore: true, staysInSeeMore: true, isInMenuOnly: true));

            // On results and tools, Open and Connect move behind See more.
            bool opensInSeeMore = isResult || isTool;
            // Shown when disk image support is on or in the full edition; Connect and See more are
            // always visible.
            states.Add(new CommandState(ShellCommand.Open, Resources.Home_Open,
                SharedConfig.EnableDiskImageSupport || isFullEdition,
                isInSeeMore: opensInSeeMore, isInMenuOnly: true));
            states.Add(new CommandState(ShellCommand.Connect, Resources.Toolbar_Connect, true,
                isInSeeMore: opensInSeeMore, isInMenuOnly: true));
            states.Add(new CommandState(ShellCommand.SeeMore, Resources.Toolbar_SeeMore, true));

            // Open gives Start, Running gives Cancel with the stop icon, and any other state gives
            // Run again; a running page also makes the button destructive.
            bool isRunning = current?.IsRunning ?? false;
            (string runText, string runIcon) = current?.State switch
            {
                ResultState.Open => (Resources.Result_Start, "AnalyzeDiskPath"),
                ResultState.Running => (Resources.Result_Cancel, "CmdStopPath"),
                _ => (Resources.Result_RunAgain, "AnalyzeDiskPath")
            };
            // Hidden on marked results.
            states.Add(new CommandState(ShellCommand.ResultRun, runText, isResult && !isMarked,
                isDestructive: isRunning, iconKey: runIcon));

            // Finished means any state past Open and Running, which includes Cancelled and
            // Failed. Completed leaves those two out.
            bool isFinished = current != null
                && current.State != ResultState.Open && current.State != ResultState.Running;
            bool isCompleted = isFinished
                && current.State != ResultState.Cancelled && current.State != ResultState.Failed;
            bool isSecurity = result != null && result.Kind == ResultKind.Security;
            // Keep moves behind See more for duplicates analyses and files in use results.
            bool keepInSeeMore = result != null
                && ((result.Kind == ResultKind.Analysis && result.Lens == AnalysisLens.Duplicates) || result.Kind == ResultKind.FilesInUse);
            bool isSaved = current?.IsSaved == true;

            // The label turns to Saved once saved; enabled when the page completed or is already
            // saved; hidden on marked, comparison and security results.
            states.Add(new CommandState(ShellCommand.ResultKeep,
                isSaved ? Resources.Save_Saved : Resources.Result_Keep,
                isResult && !isMarked && !isComparison && !isSecurity && isFullEdition,
                isCompleted || isSaved, isInSeeMore: keepInSeeMore));

            FileObject location = current?.Location;
            // Only analysis pages whose location is null or not IsVirtualAndRootVolume; enabled
            // only once completed, not after cancel or failure.
            states.Add(new CommandState(ShellCommand.ResultSaveAs, Resources.Result_SaveAs,
                isResult && isFullEdition && current != null && current.Kind == ResultKind.Analysis
                    && (location == null || !location.IsVirtualAndRootVolume),
                isCompleted, isInSeeMore: true));
            // Visibility on results is left to Main.Content.CanUnload for the page.
            states.Add(new CommandState(ShellCommand.ResultUnload, Resources.Kept_Unload,
                isResult && Main.Content.CanUnload(current), isInSeeMore: true));
            // && binds tighter than ||, so this reads: a saved analysis page, or any security
            // result. Enabled once finished, which includes cancelled and failed pages.
            states.Add(new CommandState(ShellCommand.ResultCompare, Resources.Result_Compare,
                isResult && (current != null && current.Kind == ResultKind.Analysis && current.IsSaved || isSecurity),
                isFinished));
            // On comparisons it is enabled only once completed; on other results it is always
            // enabled.
            states.Add(new CommandState(ShellCommand.ResultReport, Resources.Result_Report,
                isResult && isFullEdition, !isComparison || isCompleted,
                isInSeeMore: result != null && result.Kind == ResultKind.FilesInUse));
            // Offered on every result page except marked ones.
            states.Add(new CommandState(ShellCommand.ResultClose, Resources.Result_CloseResult, isResult && !isMarked));

            // The list comes back in the order the states were added.
            return states;
        }
    }
}
