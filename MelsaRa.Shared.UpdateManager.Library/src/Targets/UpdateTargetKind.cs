namespace MelsaRa.Shared.UpdateManager.Library.Targets
{
  /// <summary>
  /// What is serviced.
  /// </summary>
  public enum UpdateTargetKind
  {
    /// <summary>
    /// Running system.
    /// </summary>
    Live,

    /// <summary>
    /// Offline Windows installation (e.g. <c>D:\Windows</c>).
    /// </summary>
    OfflineWindows,

    /// <summary>
    /// Directory of a mounted image.
    /// </summary>
    MountedImage,

    /// <summary>
    /// Image file as target (wim, vhd, vhdx, esd, other).
    /// </summary>
    ImageFile,

    /// <summary>
    /// The name of <see cref="MountedImage"/> that imported 1.x history gives a folder target.
    /// </summary>
    Directory = MountedImage,

    /// <summary>
    /// The name of <see cref="ImageFile"/> that imported 1.x history gives an image file target.
    /// </summary>
    Wim = ImageFile
  }
}
