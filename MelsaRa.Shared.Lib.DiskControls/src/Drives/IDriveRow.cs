using System.ComponentModel;
using System.Windows.Media;
using MelsaRa.Shared.Lib.UI.Controls;

namespace MelsaRa.Shared.Lib.DiskControls.Drives;

/// <summary>
/// One row in a drive list.
/// </summary>
public interface IDriveRow : INotifyPropertyChanged
{
    // Grouping / visibility
    bool IsDrive { get; }
    /// <summary>
    /// Parent drive row for partition rows; null when there is none.
    /// </summary>
    IDriveRow? ParentDrive { get; }
    bool IsHidden { get; }
    bool IsIndented { get; }
    long SortIndex { get; }

    // Always-shown columns
    string DisplayName { get; }
    ImageSource? Icon { get; }
    string TypeText { get; }
    string FileSystem { get; }
    ulong Size { get; }
    ulong? UsedSpace { get; }
    ulong? Free { get; }
    /// <summary>
    /// Fill level of the drive.
    /// </summary>
    long FillGrade { get; }

    bool IsEmptyRegion { get; }

    bool IsSystem { get; }

    string InfoTag { get; }

    string DriveModel { get; }

    /// <summary>"GPT" or "MBR", or empty when unknown.</summary>
    string PartitionStyleText { get; }

    /// <summary>
    /// Tri-state check; null is the indeterminate state.
    /// </summary>
    bool? Selected { get; set; }
    bool HasCheckBox { get; }
    bool IsSelectable { get; }

    string StatusText { get; }

    /// <summary>Tone for <see cref="StatusText"/>.</summary>
    PillTone StatusTone { get; }

    string ToolTip { get; }
}
