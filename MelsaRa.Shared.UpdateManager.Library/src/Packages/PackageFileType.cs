namespace MelsaRa.Shared.UpdateManager.Library.Packages
{
  /// <summary>
  /// Type of an update file.
  /// </summary>
  public enum PackageFileType
  {
    /// <summary>
    /// Cabinet file.
    /// </summary>
    Cab,

    /// <summary>
    /// Microsoft update package.
    /// </summary>
    Msu,

    /// <summary>
    /// Neither recognized.
    /// </summary>
    Unknown,

    /// <summary>
    /// The name of <see cref="Unknown"/> that a file not yet classified carries.
    /// </summary>
    None = Unknown
  }
}
