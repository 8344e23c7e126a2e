using MelsaRa.DiskCommander.LibEngine;
using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.DiskCommander.LibUI;
using MelsaRa.Shared.FileSystem;
using MelsaRa.Shared.Lib.UI.MVVM;
using System;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;

namespace MelsaRa.DiskCommander.WinApp.ViewModels;

/// <summary>
/// One row in the snapshots list. Reads live totals straight off the
/// underlying <see cref="FileObject"/> so they refresh whenever the
/// engine ticks analysis state — no extra copy/cache to keep in sync.
/// </summary>
public sealed class SnapshotEntryVM : ObservableObject
{
    /// <summary>
    /// Created is captured once at construction, while the totals stay live; RefreshTotals does not
    /// touch WhenText, so a later change to AnalysisCreated is not shown.
    /// </summary>
    public SnapshotEntryVM(FileObject source, string groupKey, string driveName, SnapshotOrigin origin)
    {
        Source = source;
        GroupKey = groupKey;
        DriveName = driveName;
        Origin = origin;
        Created = source.AnalysisCreated;
        // Either link in the chain may be null, and then FilePath stays null instead of throwing.
        FilePath = source.GetVolume?.AbstractRootVolume?.DatabasePath;
    }

    public FileObject Source { get; }
    public string GroupKey { get; }
    public string DriveName { get; }
    public SnapshotOrigin Origin { get; }
    public DateTime? Created { get; }
    public bool HasTotals => Source.IsFolderAnalyzed;
    public long FileCount => Source.FileCount;
    public long FolderCount => Source.FolderCount;
    public long Size => Source.Size;
    // Database path of the underlying root volume; null when there is none.
    public string FilePath { get; }

    // Display-only mirrors of the totals, showing "—" for unknown values
    // rather than a misleading 0.
    public string WhenText => SnapshotsVM.FormatWhen(Created);
    /// <summary>
    /// Until the folder is analyzed, the raw counts may be zero or partial, so the text columns
    /// show a dash. Counts are grouped in the current culture, for example 12345 shows as "12,345"
    /// in en-US.
    /// </summary>
    public string FilesText => HasTotals ? FileCount.ToString("N0", CultureInfo.CurrentCulture) : "—";
    public string FoldersText => HasTotals ? FolderCount.ToString("N0", CultureInfo.CurrentCulture) : "—";
    public string SizeText => HasTotals ? DuplicatesWizardVM.FormatBytesText(Size) : "—";

    /// <summary>
    /// Re-publish the totals after the engine reports progress on the row,
    /// so the Files/Folders/Size columns repaint live during the load and
    /// when the load finishes.
    /// </summary>
    public void RefreshTotals()
    {
        // HasTotals comes first, so bindings that read it see the new state before the values and
        // texts that depend on it.
        RaisePropertyChanged(nameof(HasTotals));
        RaisePropertyChanged(nameof(FileCount));
        RaisePropertyChanged(nameof(FolderCount));
        RaisePropertyChanged(nameof(Size));
        RaisePropertyChanged(nameof(FilesText));
        RaisePropertyChanged(nameof(FoldersText));
        RaisePropertyChanged(nameof(SizeText));
    }

    /// <summary>
    /// File rows always count as saved. Any other origin reads as "not saved" exactly when CanSave
    /// holds.
    /// </summary>
    public string StateText => Origin switch
    {
        SnapshotOrigin.File => MelsaRa.DiskCommander.WinApp.Properties.Resources.Snapshots_State_Saved,
        _ => IsUnsaved
            ? MelsaRa.DiskCommander.WinApp.Properties.Resources.Snapshots_State_NotSaved
            : MelsaRa.DiskCommander.WinApp.Properties.Resources.Snapshots_State_SavedAutomatically
    };

    /// <summary>
    /// Saving is offered only for an analyzed auto-saved row while automatic saving of loaded
    /// drives is off. Turning that setting on hides the action and changes the row to "saved
    /// automatically".
    /// </summary>
    public bool CanSave => Origin == SnapshotOrigin.Live
                           && Source.IsFolderAnalyzed
                           && !SharedConfig.UserSettings.LoadedDrivesAutomaticSaveEnabled;

    // Alias that resolves to the same predicate as CanSave.
    public bool IsUnsaved => CanSave;
    /// <summary>
    /// Only file-origin rows that are virtual root volumes can be removed.
    /// </summary>
    public bool CanRemove => Origin == SnapshotOrigin.File && Source.IsVirtualAndRootVolume;
}
