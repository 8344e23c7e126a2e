namespace MelsaRa.Shared.UpdateManager.Library.Packages
{
  /// <summary>
  /// Classification of an update, derived from its facts.
  /// </summary>
  public enum UpdateKind
  {
    /// <summary>
    /// Cumulative update.
    /// </summary>
    CumulativeUpdate,

    /// <summary>
    /// Servicing stack update.
    /// </summary>
    ServicingStack,

    /// <summary>
    /// .NET Framework update.
    /// </summary>
    DotNetFramework,

    /// <summary>
    /// Normal single update/hotfix, no other class fits.
    /// </summary>
    Update,

    /// <summary>
    /// Enablement package, for example 21H1 to 21H2.
    /// </summary>
    EnablementPackage,

    /// <summary>
    /// Optional feature or language feature on demand.
    /// </summary>
    FeatureOnDemand,

    /// <summary>
    /// Language pack.
    /// </summary>
    LanguagePack,

    /// <summary>
    /// Driver package.
    /// </summary>
    Driver,

    /// <summary>
    /// Foundation package.
    /// </summary>
    Foundation,

    /// <summary>
    /// Edition change.
    /// </summary>
    Edition,

    /// <summary>
    /// No assignment possible.
    /// </summary>
    Other,

    /// <summary>
    /// Base foundation package; not produced by the classifier.
    /// </summary>
    BaseFoundation,

    /// <summary>
    /// Feature pack; not produced by the classifier.
    /// </summary>
    FeaturePack,

    /// <summary>
    /// Language feature on demand; not produced by the classifier.
    /// </summary>
    LanguageFeature
  }
}
