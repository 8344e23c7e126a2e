namespace MelsaRa.Shared.Lib.DiskControls.BackupDestination;

/// <summary>
/// Relates a drive root path to the label shown for it in a removable-drive list.
/// </summary>
public sealed record RemovableDrive(string DisplayName, string RootPath);

/// <summary>
/// One volume the destination page can offer, with what it says about the volume's size and
/// contents, so the page can mark a suitable one, flag the source and warn about a target that is
/// too small.
/// </summary>
/// <remarks>
/// The page's host supplies these.
/// </remarks>
public sealed record DestinationDriveCandidate(
  string DisplayName,
  string RootPath,
  DestinationDriveKind Kind,
  long FreeSpace,
  long TotalSpace,
  bool HoldsBackupSource = false);
