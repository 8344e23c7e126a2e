namespace MelsaRa.Shared.UpdateManager.Library.Packages;

/// <summary>
/// A custom property of a package. Hardening tools stamp their KB article number and fix name in here,
/// which is why this is a useful source for telling our own fixes apart from Microsoft's updates.
/// </summary>
public sealed record PackageProperty( string? Name, string? Value, string? Path );
