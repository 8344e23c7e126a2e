using System;
using System.Collections.Generic;

namespace MelsaRa.Shared.Lib.DiskControls.BackupDestination;

/// <summary>
/// Supplies the environment services the backup destination page needs, so the page logic can be
/// exercised under test without an operating system folder dialog or a credential store.
/// </summary>
/// <remarks>
/// The host owns how destination passwords are protected and shared; it supplies the stored
/// credentials (see <see cref="TryGetCredential"/>) and receives (see
/// <see cref="SaveCredential"/>) each password from the destination page.
/// </remarks>
public interface IBackupDestinationEnvironment
{
  /// <summary>
  /// Shows a folder browser seeded with <paramref name="initialPath"/>.
  /// </summary>
  /// <returns>The selected path, or <see langword="null"/> when none was chosen.</returns>
  string? BrowseForFolder(string initialPath);

  /// <summary>
  /// Lists the removable drives that can host a backup. The order is the order shown.
  /// </summary>
  /// <remarks>
  /// Kept for callers that only ever need removable targets. The destination page asks for every
  /// plugged-in volume through <see cref="GetDriveCandidates"/>, so it can show a real
  /// <see cref="DriveRecommendation"/>.
  /// </remarks>
  IReadOnlyList<RemovableDrive> GetRemovableDrives();

  /// <summary>
  /// Retrieves a stored credential together with its username and returns whether one existed.
  /// </summary>
  bool TryGetCredential(string credentialKey, out string username, out string password);

  /// <summary>
  /// Stores a credential together with its username.
  /// </summary>
  void SaveCredential(string credentialKey, string username, string password);

  /// <summary>
  /// Makes sure the machine is connected to the SMB share behind <paramref name="uncShareRoot"/>,
  /// using the given credentials for a password-authenticated share.
  /// </summary>
  /// <remarks>
  /// <para>
  /// Returns <see langword="true"/> when a connection was made and <see langword="false"/> when no
  /// connection could be made.
  /// </para>
  /// <para>
  /// This method only establishes a connection. It does not test whether the share is actually
  /// usable; that is <see cref="IsNetworkShareAccessible"/>, which is a separate, read-only check.
  /// </para>
  /// </remarks>
  bool ConnectNetworkShare(string uncShareRoot, string username, string password);

  /// <summary>
  /// Gets a value indicating whether the SMB share behind <paramref name="uncShareRoot"/> can
  /// currently be read and written without connecting to it.
  /// </summary>
  /// <remarks>
  /// This is checked after <see cref="ConnectNetworkShare"/>, not instead of it. Implementations
  /// must not establish a connection themselves.
  /// </remarks>
  bool IsNetworkShareAccessible(string uncShareRoot);

  /// <summary>
  /// Lists every volume that could host a backup, with what the page needs to recommend one.
  /// </summary>
  /// <remarks>
  /// Defaults to an empty list. The destination page uses this instead of
  /// <see cref="GetRemovableDrives"/> so it can mark a suitable volume, flag the one holding the
  /// source and warn about a target that is too small.
  /// </remarks>
  IReadOnlyList<DestinationDriveCandidate> GetDriveCandidates()
  {
    // Hosts that do not override this report no candidates at all, so the page then has no volume
    // to recommend, flag or warn about. Implementations compile without it because this is a
    // default interface member.
    return Array.Empty<DestinationDriveCandidate>();
  }

  /// <summary>
  /// The help section the destination page opens for its Help button.
  /// </summary>
  int HelpID => 0;
}
