using MelsaRa.Shared.Lib.DiskControls.Properties;
using MelsaRa.Shared.Lib.UI.Controls;

namespace MelsaRa.Shared.Lib.DiskControls.BackupDestination;

/// <summary>
/// Gives volumes recommendation tags on the backup target list: the recommended disks, the one
/// holding the source, and the ones without room for this backup.
/// </summary>
/// <remarks>
/// A pure function of the volume's kind, the space left on it, and whether it holds the backup
/// source, so it can be tested without a machine with exactly that disk and room attached. Space
/// decides first: a volume with no room for the backup is no use whatever it is. The volume holding
/// the source is flagged next. Any other volume is recommended unless it is of the default kind,
/// which is only marked as suitable.
/// Colours stay with WPF: the UI assigns a theme brush set to each tag this returns.
/// </remarks>
internal static class DriveRecommendations
{
  public static DriveRecommendation Evaluate(DestinationDriveKind kind, long freeSpace, bool holdsBackupSource, long proposedBackupSize)
  {
    // A proposed size of zero or less counts as unknown, and the space test is skipped. For
    // example, 10 GB free against a 12 GB backup gives NotEnoughSpace, but against a size of 0 it
    // passes.
    if (proposedBackupSize > 0 && freeSpace < proposedBackupSize)
      return DriveRecommendation.NotEnoughSpace;

    // This comes after the space test, so a source volume that is also too small is tagged
    // NotEnoughSpace rather than SameAsSource.
    if (holdsBackupSource)
      return DriveRecommendation.SameAsSource;

    // The default kind gets only Suitable, which ApplyTag shows as empty text in the neutral tone.
    return kind != default(DestinationDriveKind) ? DriveRecommendation.Recommended : DriveRecommendation.Suitable;
  }

  /// <summary>
  /// Shows the read-only tag pill for a volume's recommendation.
  /// </summary>
  public static void ApplyTag(BackupDestinationItemViewModel item, DriveRecommendation recommendation)
  {
    (string Text, PillTone Tone) tag = recommendation switch
    {
      DriveRecommendation.Recommended => (Resources.BackupDestinations_Drive_Tag_Recommended, PillTone.Success),
      DriveRecommendation.SameAsSource => (Resources.BackupDestinations_Drive_Tag_SameAsSource, PillTone.Warning),
      DriveRecommendation.NotEnoughSpace => (Resources.BackupDestinations_Drive_Tag_NotEnoughSpace, PillTone.Danger),
      _ => (string.Empty, PillTone.Neutral)
    };

    // Both fields are always overwritten, so an item that is evaluated again loses its previous
    // tag.
    item.TagText = tag.Text;
    item.TagTone = tag.Tone;
  }
}
