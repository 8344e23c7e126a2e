namespace MelsaRa.Shared.UpdateManager.Library.Servicing
{
  /// <summary>
  /// Direction of the shared package batch path.
  /// </summary>
  internal enum PackageWorkKind
  {
    /// <summary>
    /// Install and Remove share one batch path; this picks the direction.
    /// </summary>
    Install,
    Remove
  }
}
