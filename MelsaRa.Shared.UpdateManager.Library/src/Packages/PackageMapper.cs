using MelsaRa.Shared.WinRE.Dism;

namespace MelsaRa.Shared.UpdateManager.Library.Packages;

/// <summary>
/// Translates the WinRE/DISM data model into the shared package domain model and bundles the individual
/// answers into one <see cref="PackageDetails"/> / <see cref="InstalledUpdate"/> value.
/// </summary>
/// <remarks>
/// The mapping rules live here, not in the reader, so that the reading code and the interpretation
/// can each be understood and changed independently.
/// </remarks>
internal static class PackageMapper
{
    // A package may carry this instead of a real display name.
    // Treated as "absent" instead of being presented to the user.
    private const string PlaceholderDisplayName = "default";

    /// <summary>
    /// Both models use the DISM wire values, so the state is carried over unchanged.
    /// </summary>
    internal static PackageState MapState( DismPackageFeatureState state )
        => ( PackageState )( int )state;


    /// <summary>
    /// Both models use the DISM wire values, so the release type is carried over unchanged.
    /// </summary>
    internal static PackageReleaseType MapReleaseType( DismReleaseType releaseType )
        => ( PackageReleaseType )( int )releaseType;


    /// <summary>
    /// An unset timestamp is reported as <c>default( DateTime )</c>, which is not a legitimate install time.
    /// </summary>
    internal static DateTimeOffset? MapInstallTime( DateTime installTime )
        => installTime == default
            ? null
            : new DateTimeOffset( DateTime.SpecifyKind( installTime, DateTimeKind.Utc ) );


    /// <summary>
    /// Translates the restart requirement. Only <c>Reboot</c> mandates a restart - <c>Possible</c>
    /// is surfaced separately, because whether a reboot is actually needed then depends on the situation.
    /// </summary>
    internal static RestartBehavior MapRestart( DismRestartType restart )
        => restart switch
        {
            DismRestartType.No       => RestartBehavior.Never,
            DismRestartType.Possible => RestartBehavior.Possible,
            DismRestartType.Reboot   => RestartBehavior.Required,
            _                        => RestartBehavior.Unknown
        };


    /// <summary>
    /// Derives whether and how a package can be handed to a removal call, from its rank and its lifecycle state.
    /// </summary>
    internal static RemovalHint GetRemovalHint( UpdateKind kind, PackageState state )
    {
        // Feature packs and base foundations are never offered for removal, whatever their state.
        if( kind is UpdateKind.FeaturePack or UpdateKind.BaseFoundation )
            return RemovalHint.NotRemovable;

        // A servicing stack update replaces the component that services the others - pulling it removes
        // the guarantee that the remaining packages can still be serviced.
        if( kind == UpdateKind.ServicingStack )
            return RemovalHint.ProbablyPermanent;

        // A package already marked for uninstall only needs the restart, so it is not offered for
        // removal again.
        return state == PackageState.UninstallPending
            ? RemovalHint.PendingRestart
            : RemovalHint.Removable;
    }


    /// <summary>
    /// Finds the KB-article numbers that refer to the same update across name, display name, description,
    /// the support URL and all custom properties - the first match wins, duplicates are dropped.
    /// </summary>
    internal static IReadOnlyList<string> ExtractKbArticleIds(
        string? packageName,
        string? displayName,
        string? description,
        string? supportInformation,
        IEnumerable<PackageProperty>? properties )
    {
        var ids = new List<string>();
        // Linear duplicate check keeps the first-seen order; the lists are small, so a set is not
        // needed.
        void add( IEnumerable<string> found )
        {
            foreach( var id in found )
                if( !ids.Contains( id ) )
                    ids.Add( id );
        }

        add( KbArticle.FindAll( packageName ) );
        add( KbArticle.FindAll( displayName ) );
        add( KbArticle.FindAll( description ) );

        // The support URL has no fixed schema - scan it and the custom properties as well
        // (the hardening tools put the KB there as a direct property).
        var supportId = KbArticle.FromSupportUrl( supportInformation );
        // The support URL yields at most one id, wrapped so it goes through the same duplicate
        // filter.
        if( supportId is not null )
            add( [ supportId ] );

        if( properties is not null )
            foreach( var property in properties )
            {
                // Hardening tools may put the KB number in either the value or the name, so both
                // are scanned.
                add( KbArticle.FindAll( property.Value ) );
                add( KbArticle.FindAll( property.Name ) );
            }

        return ids;
    }


    /// <summary>
    /// Builds the rich package details from a reader result, including the KB-article numbers.
    /// </summary>
    internal static PackageDetails ToDetails( DismPackageInfo info )
    {
        ArgumentNullException.ThrowIfNull( info );

        // Materialised once so the same array feeds both the KB scan and the stored Properties.
        var properties = info.CustomProperties
            .Select( property => new PackageProperty( property.Name, property.Value, property.Path ) )
            .ToArray();

        return new PackageDetails
        {
            DisplayName = EmptyToNull( info.DisplayName ),
            Description = EmptyToNull( info.Description ),
            KbArticleIds = ExtractKbArticleIds( info.PackageName, info.DisplayName, info.Description, info.SupportInformation, properties ),
            Restart = MapRestart( info.RestartRequired ),
            ProductName = EmptyToNull( info.ProductName ),
            ProductVersion = EmptyToNull( info.ProductVersion ),
            Company = EmptyToNull( info.Company ),
            SupportInformation = EmptyToNull( info.SupportInformation ),
            CapabilityId = EmptyToNull( info.CapabilityId ),
            Properties = properties
        };
    }


    /// <summary>
    /// Builds an update from a <see cref="DismPackage"/> read from a mounted WinRE image,
    /// including the identity, KB-article detection and removal hint.
    /// </summary>
    internal static InstalledUpdate FromPackage( DismPackage package, PackageDetails? details = null, string? installClient = null )
    {
        ArgumentNullException.ThrowIfNull( package );

        // A bare package carries no feature list, so an empty one is passed instead of null.
        return Map(
            package.PackageName,
            MapState( package.PackageState ),
            MapReleaseType( package.ReleaseType ),
            package.InstallTime,
            details, installClient,
            Array.Empty<PackageFeature>() );
    }


    /// <summary>
    /// Builds an update from a live <see cref="DismPackageInfo"/>, including its installed features.
    /// </summary>
    internal static InstalledUpdate FromPackageInfo( DismPackageInfo info )
    {
        ArgumentNullException.ThrowIfNull( info );

        // Each feature keeps its own state because a package can be only partly installed.
        var features = info.Features
            .Select( feature => new PackageFeature( feature.FeatureName, MapState( feature.State ) ) )
            .ToArray();

        return Map(
            info.PackageName,
            MapState( info.PackageState ),
            MapReleaseType( info.ReleaseType ),
            info.InstallTime,
            ToDetails( info ),
            EmptyToNull( info.InstallClient ),
            features );
    }


    /// <summary>
    /// Describes the content of a package file.
    /// </summary>
    internal static PackageFileContent ToFileContent( string fileName, DismPackageInfo info )
    {
        ArgumentNullException.ThrowIfNull( info );

        // The file name is kept as given while the package name is nulled when blank.
        return new PackageFileContent
        {
            FileName = fileName,
            PackageName = EmptyToNull( info.PackageName ),
            State = MapState( info.PackageState ),
            Applicable = info.Applicable,
            Kind = PackageClassifier.Classify( info.PackageName, MapReleaseType( info.ReleaseType ) ),
            Restart = MapRestart( info.RestartRequired )
        };
    }


    private static InstalledUpdate Map(
        string packageName,
        PackageState state,
        PackageReleaseType releaseType,
        DateTime installTime,
        PackageDetails? details,
        string? installClient,
        IReadOnlyList<PackageFeature> features )
    {
        var kind = PackageClassifier.Classify( packageName, releaseType );
        // Details that found no KB number fall back to scanning the bare package name, so packages
        // read without details still get an id.
        var kbIds = details?.KbArticleIds is { Count: > 0 } detailsIds ? detailsIds : KbArticle.FindAll( packageName );

        return new InstalledUpdate
        {
            PackageName = packageName,
            Identity = PackageIdentity.TryParse( packageName, out var identity ) ? identity : null,

            KbArticleId = kbIds.Count > 0 ? kbIds[ 0 ] : null,
            RelatedKbArticleIds = kbIds,

            DisplayName = details?.DisplayName,
            Description = details?.Description,

            Kind = kind,
            ReleaseType = releaseType,
            State = state,

            InstalledUtc = MapInstallTime( installTime ),

            Restart = details?.Restart ?? RestartBehavior.Unknown,
            Removal = GetRemovalHint( kind, state ),

            ProductName = details?.ProductName,
            ProductVersion = details?.ProductVersion,
            Company = details?.Company,
            InstallClient = installClient,
            SupportInformation = details?.SupportInformation,
            CapabilityId = details?.CapabilityId,

            Properties = details?.Properties ?? Array.Empty<PackageProperty>(),
            Features = features,

            HasDetails = details is not null
        };
    }


    /// <summary>
    /// Picks the most user-friendly name available, ignoring the placeholder a package may carry.
    /// </summary>
    internal static string? GetTitle( string? displayName, string? description )
    {
        // The placeholder is compared trimmed and case-insensitively, so " Default " is skipped
        // too.
        if( !string.IsNullOrWhiteSpace( displayName ) && !displayName.Trim().Equals( PlaceholderDisplayName, StringComparison.OrdinalIgnoreCase ) )
            return displayName.Trim();

        // The description is the fallback title when no real display name exists.
        if( !string.IsNullOrWhiteSpace( description ) )
            return description.Trim();

        // Null when both inputs are blank or only the placeholder is present.
        return null;
    }


    /// <summary>
    /// Blank text becomes null but non-blank text is kept untrimmed.
    /// </summary>
    private static string? EmptyToNull( string? text )
        => string.IsNullOrWhiteSpace( text ) ? null : text;
}
