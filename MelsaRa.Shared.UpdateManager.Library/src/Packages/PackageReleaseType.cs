namespace MelsaRa.Shared.UpdateManager.Library.Packages
{
  /// <summary>
  /// The DISM ReleaseType value.
  /// </summary>
  public enum PackageReleaseType
  {
    /// <summary>
    /// Critical update (<c>Critical Update</c>).
    /// </summary>
    CriticalUpdate,

    /// <summary>
    /// Driver update (<c>Driver</c>).
    /// </summary>
    Driver,

    /// <summary>
    /// Enablement package (<c>Feature Pack</c>).
    /// </summary>
    FeaturePack,

    /// <summary>
    /// Hotfix (<c>Hotfix</c>).
    /// </summary>
    Hotfix,

    /// <summary>
    /// Security update (<c>Security Update</c>).
    /// </summary>
    SecurityUpdate,

    /// <summary>
    /// Software update (<c>Software Update</c>).
    /// </summary>
    SoftwareUpdate,

    /// <summary>
    /// Update (<c>Update</c>).
    /// </summary>
    Update,

    /// <summary>
    /// Update rollup (<c>Update Rollup</c>).
    /// </summary>
    UpdateRollup,

    /// <summary>
    /// Language pack (<c>Language Pack</c>).
    /// </summary>
    LanguagePack,

    /// <summary>
    /// Foundation (<c>Foundation</c>).
    /// </summary>
    Foundation,

    /// <summary>
    /// Service pack (<c>Service Pack</c>).
    /// </summary>
    ServicePack,

    /// <summary>
    /// Product (<c>Product</c>).
    /// </summary>
    Product,

    /// <summary>
    /// Local pack (<c>Local Pack</c>).
    /// </summary>
    LocalPack,

    /// <summary>
    /// Values not mapped.
    /// </summary>
    Other,

    /// <summary>
    /// On-demand pack (<c>OnDemand Pack</c>).
    /// </summary>
    OnDemandPack,

    /// <summary>
    /// No release type known; not a DISM value.
    /// </summary>
    None = -1
  }
}
