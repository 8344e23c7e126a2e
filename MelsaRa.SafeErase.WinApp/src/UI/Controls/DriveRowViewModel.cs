using System.ComponentModel;
using System.Windows.Media;
using MelsaRa.SafeErase.Function.Browser.Configuration;
using MelsaRa.SafeErase.Function.Browser.Configuration.Models;
using MelsaRa.Shared.Lib.DiskControls.Drives;
using MelsaRa.Shared.Lib.UI.Controls;

namespace MelsaRa.SafeErase.WinApp.UI.Controls;

/// <summary>
/// A row of the drive list over a <see cref="DiskPartition"/>: the check box writes the model's
/// selection (a disk's selection ticks its partitions), and the row repeats the model's changes.
/// In free-space mode only volumes have a check box.
/// </summary>
public sealed class DriveRowViewModel : IDriveRow
{
    private readonly bool _freeSpace;
    private readonly bool _noMedium;

    /// <param name="readyRemovableDrives">The removable drives ("E:") that hold a medium, when <paramref name="mediaInfoFetched"/>.</param>
    /// <param name="mediaInfoFetched">Whether the ready removable drives were read; otherwise every drive counts as ready.</param>
    public DriveRowViewModel(DiskPartition partition, bool freeSpace, List<string> readyRemovableDrives, bool mediaInfoFetched)
    {
        Partition = partition;
        _freeSpace = freeSpace;
        _noMedium = mediaInfoFetched && partition.Item?.DiskType == XmlDiskType.Usb && partition.VolumeLetter is { } letter
            && !readyRemovableDrives.Contains(letter, StringComparer.OrdinalIgnoreCase);
        partition.PropertyChanged += (_, e) =>
        {
            PropertyChanged?.Invoke(this, e);
            if (e.PropertyName == nameof(DiskPartition.IsSelectable))
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StatusText)));
            }
        };
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public DiskPartition Partition { get; }

    /// <summary>The row is a whole disk.</summary>
    public bool IsDisk => Partition.IsDrive;

    public bool IsDrive => Partition.IsDrive;

    /// <summary>The row of the partition's disk.</summary>
    public DriveRowViewModel? ParentDrive { get; set; }

    IDriveRow? IDriveRow.ParentDrive => ParentDrive;

    public bool IsHidden => false;

    public bool IsIndented => !IsDrive;

    public long SortIndex { get; set; }

    public string DisplayName => Partition.Name;

    public ImageSource? Icon => null;

    public string? VolumeLetter => Partition.VolumeLetter;

    public string TypeText => Partition.Item switch
    {
        EraseTargets.DiskTarget disk => string.Join(" ", new[] { disk.StorageBusType, DiskTypeText(disk.DiskType) }.Where(part => part.Length > 0)),
        EraseTargets.PartitionTarget => "Partition",
        _ => Resources.Properties.Strings.Drives_Unpartitioned,
    };

    public string FileSystem => (Partition.Item as EraseTargets.PartitionTarget)?.FileSystem ?? string.Empty;

    public ulong Size => Partition.Size;

    public ulong? UsedSpace => Partition.Free is { } free && free <= Size ? Size - free : null;

    public ulong? Free => Partition.Free;

    public long FillGrade => UsedSpace is { } used && Size > 0 ? (long)(used * 100.0 / Size) : 0;

    public bool IsEmptyRegion => Partition.Item is null;

    /// <summary>The disk or volume of the running Windows, or one it needs to start.</summary>
    public bool IsSystem => Partition.Item switch
    {
        EraseTargets.DiskTarget disk => disk.IsOnlyDestructableOffline,
        EraseTargets.PartitionTarget volume => volume.IsSystemDrive || volume.IsOnlyDestructableOffline,
        _ => false,
    };

    public string InfoTag => Partition.Item is EraseTargets.PartitionTarget { Label.Length: > 0 } volume && !DisplayName.Contains(volume.Label) ? volume.Label : string.Empty;

    public string DriveModel => (Partition.Item as EraseTargets.DiskTarget)?.DiskName ?? string.Empty;

    public string PartitionStyleText => string.Empty;

    public bool? Selected
    {
        get => Partition.Selected;
        set => Partition.Selected = value;
    }

    public bool HasCheckBox => Partition.Item is not null && (!_freeSpace || !IsDrive);

    public bool IsSelectable => Partition.IsSelectable && !_noMedium;

    public string StatusText => _noMedium ? "No medium"
        : IsSystem ? "System"
        : string.Empty;

    public PillTone StatusTone => IsSystem && !Partition.IsSelectable ? PillTone.Warning : PillTone.Neutral;

    public string ToolTip => IsSystem && !Partition.IsSelectable
        ? "Windows runs from this drive or needs it to start; it can only be erased from the boot medium."
        : string.Empty;

    private static string DiskTypeText(XmlDiskType type) => type switch
    {
        XmlDiskType.SolidStateDrive => "SSD",
        XmlDiskType.HardDisk => "HDD",
        XmlDiskType.Usb => "USB",
        _ => string.Empty,
    };
}
