namespace MelsaRa.Shared.UpdateManager.Library.Packages;

/// <summary>
/// A feature a package provides, together with the state of that single feature.
/// A package can be installed entirely or only partially - the feature level state says how far it got.
/// </summary>
public sealed record PackageFeature( string? Name, PackageState State );
