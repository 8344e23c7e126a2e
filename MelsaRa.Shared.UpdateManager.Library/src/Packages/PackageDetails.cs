namespace MelsaRa.Shared.UpdateManager.Library.Packages;

/// <summary>
/// Everything DISM/WinRE reports about a package beyond the identity, lifecycle and classification the
/// package catalog already covers - text, restart requirement, authoring information and KB-article data.
/// </summary>
/// <remarks>
/// Together with the package catalog this is what answers two operational questions the catalog on its own cannot:
/// which KB article an update maps to, and whether applying it will really require a restart.
/// </remarks>
internal sealed record PackageDetails
{
    /// <summary>
    /// The human-readable name WinRE carries for the package. Empty in many cases, hence optional.
    /// </summary>
    public string? DisplayName { get; init; }


    /// <summary>
    /// A longer description of the package. Empty in many cases, hence optional.
    /// </summary>
    public string? Description { get; init; }


    /// <summary>
    /// The KB-article numbers that refer to this package - WinRE has no field for it, so they are
    /// taken from names, descriptions, the support URL and the custom properties.
    /// </summary>
    /// <remarks>
    /// Usually a package belongs to exactly one KB article - some packages refer to more than one, hence the list.
    /// </remarks>
    public IReadOnlyList<string> KbArticleIds { get; init; } = Array.Empty<string>();


    /// <summary>
    /// Whether applying the package forces a restart.
    /// </summary>
    public RestartBehavior Restart { get; init; }


    /// <summary>
    /// The product the package is meant for.
    /// </summary>
    public string? ProductName { get; init; }


    /// <summary>
    /// The product version the package was authored against, e.g. <c>10.0.26200.8755</c>.
    /// </summary>
    public string? ProductVersion { get; init; }


    /// <summary>
    /// The company that authored the package, e.g. <c>Microsoft Corporation</c>.
    /// </summary>
    public string? Company { get; init; }


    /// <summary>
    /// The support URL the package points at - for Microsoft's updates this is the KB-article page.
    /// </summary>
    public string? SupportInformation { get; init; }


    /// <summary>
    /// The capability the package provides, e.g. <c>Language.Basic~~~en-US~0.0.1.0</c> for a language pack.
    /// Empty for almost all updates.
    /// </summary>
    public string? CapabilityId { get; init; }


    /// <summary>
    /// The custom properties the package carries - where hardening tools stamp their KB article number and fix name.
    /// </summary>
    public IReadOnlyList<PackageProperty> Properties { get; init; } = Array.Empty<PackageProperty>();
}
